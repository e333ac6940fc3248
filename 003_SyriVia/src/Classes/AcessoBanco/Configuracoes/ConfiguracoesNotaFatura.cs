/*
 * Reads and writes rows of the ConfiguracoesNotaFatura table for the current user's company
 * through one shared Connection, and records a Logs entry after each successful insert, update or
 * delete. Every public method first checks the user passed to the constructor; without one, writes
 * return a failed ErrorComando and reads return null. Update and Delete read the stored row
 * through SelectByGUID before changing it, so the log can carry the row's ID and, for updates, a
 * field-by-field diff built by getLogUpdate. SelectDataToDatatable builds a paged, filtered and
 * sorted query for a grid request and writes the total and filtered counts back onto that request.
 * Exceptions raised while writing a log are caught, so they never change the result that is
 * returned.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    public class ConfiguracoesNotaFatura
    {
        /// <summary>
        /// One Connection is shared by every method: each sets CommandText on the same ComandoSQL
        /// and adds its parameters before executing. Update and Delete also run their SelectByGUID
        /// through it before their own command.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies the EmpresaID that scopes inserts, updates, deletes and the grid query, and the
        /// UserID and IP written into logs; when null, every method refuses to run.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        private long _configuracaoNotaFaturaID;

        /// <summary>
        /// Holds the ID read back by the most recent Insert on this instance. Only Insert sets it,
        /// and it resets it to 0 first.
        /// </summary>
        public long _ConfiguracaoNotaFaturaID
        {
            get { return _configuracaoNotaFaturaID; }
            set { _configuracaoNotaFaturaID = value; }
        }

        /// <summary>
        /// Label that starts every log text built in the LOGS region; getLogUpdate lowercases it
        /// inside each per-field line.
        /// </summary>
        const string strItem = "Configurações de Notas Fatura";

        /// <summary>
        /// The user is optional only so the object can be built; without it, every write returns
        /// LinhasAfetadas -1 and every read returns null.
        /// </summary>
        public ConfiguracoesNotaFatura(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Read before the DELETE because afterwards the row, and with it the ID logged as
                // IDTabela, no longer exists.
                var antes = SelectByGUID(GUID);
                var log = getLogDelete();
                // The EmpresaID condition limits the delete to the user's company, so a GUID that
                // belongs to another company affects 0 rows and no log is written.
                string _sql = $@"DELETE FROM ConfiguracoesNotaFatura WHERE @GUID = GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = _sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

                var retorno = _cn.ExecutaComando(false);

                // A log is written only when at least one row was actually removed.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        // Any exception while building or inserting the log is caught below, so a
                        // logging failure never turns a successful delete into a failed one.
                        var _logBO = new Logs(null);
                        var _log = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO!.EmpresaID!.Value,
                            CadastroID = _userBO!.UserID!.Value,
                            IDTabela = antes.ConfiguracaoNotaFaturaID,
                            Tabela = "ConfiguracoesNotaFatura",
                            Tela = "Configurações de Nota Fatura",
                            Log = log,
                            IP = _userBO!.IP
                        };
                        _logBO.Insert(_log);
                    }
                    catch
                    {
                        // silencia logs
                    }
                }

                return retorno;
            }
            else
            {
                // LinhasAfetadas of -1 marks a call that was refused, which keeps it distinct from
                // a command that ran and matched 0 rows.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        public ErrorComando Insert(ref AcessoDados.Configuracoes.ConfiguracoesNotaFatura classe)
        {
            if (_userBO != null)
            {
                string log = getLogInsert();

                // OUTPUT INSERTED returns the new identity and GUID as a result row, which is why
                // this runs through ExecutaSelect rather than ExecutaComando. GUID and
                // DataCadastro are not sent, so their stored values are produced on the database
                // side.
                string sqlInsert = $@"
					INSERT INTO ConfiguracoesNotaFatura 
					(EmpresaID, NumeroIncial, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID) 
					OUTPUT INSERTED.ConfiguracaoNotaFaturaID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @NumeroIncial, @ObservacaoPadrao, @CasasDecimaisQtde, @CasasDecimaisValorUnit, @CadastroID)
					";

                // The statement actually sent is whatever Utils.Get_InsertSQL_DBCCCHECKIDENT
                // builds around sqlInsert for this table and identity column.
                string _sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNotaFatura", "ConfiguracaoNotaFaturaID", sqlInsert);
                _cn.ComandoSQL.CommandText = _sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset before executing, so a failed insert, or one that returns no row, leaves 0
                // here and not the ID from an earlier Insert on this instance.
                this._configuracaoNotaFaturaID = 0;

                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);

                //retorna valores do SQL para o ID
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID is copied both to this instance and, through ref, to the caller's
                    // object. The GUID is copied to the caller as well, so that object can be
                    // passed straight to Update, which matches rows by GUID.
                    this._configuracaoNotaFaturaID = long.Parse(dt.Rows[0]["ConfiguracaoNotaFaturaID"].ToString());
                    classe.ConfiguracaoNotaFaturaID = long.Parse(dt.Rows[0]["ConfiguracaoNotaFaturaID"].ToString());
                    // This is an unboxing cast, so the column must come back as a
                    // uniqueidentifier.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        var _logBO = new Logs(null);
                        var _log = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO!.UserID.Value,
                            IDTabela = classe.ConfiguracaoNotaFaturaID,
                            Tabela = "ConfiguracoesNotaFatura",
                            Tela = "Configurações de Nota Fatura",
                            Log = log,
                            IP = _userBO!.IP
                        };
                        _logBO.Insert(_log);
                    }
                    catch
                    {
                        // silencia logs
                    }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        public ErrorComando Update(AcessoDados.Configuracoes.ConfiguracoesNotaFatura classe)
        {
            if (_userBO != null)
            {
                // classe.GUID must have a value, because .Value throws on an empty nullable. The
                // stored row is read first so that getLogUpdate can compare the old values with
                // the new ones.
                var antes = SelectByGUID(classe.GUID.Value);
                var log = getLogUpdate(antes, classe);

                // EmpresaID and CadastroID are not in the SET list, so the owning company and the
                // creator stay unchanged. Rows of other companies are not matched.
                string _sql = $@"
						UPDATE ConfiguracoesNotaFatura SET 
						NumeroIncial = @NumeroIncial, 
						ObservacaoPadrao = @ObservacaoPadrao, 
						CasasDecimaisQtde = @CasasDecimaisQtde, 
						CasasDecimaisValorUnit = @CasasDecimaisValorUnit
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = _sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));

                var retorno = _cn.ExecutaComando(false);

                // A log is written only when a row changed. If no compared field differed,
                // getLogUpdate returns an empty string and the entry is still inserted with that
                // empty text.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _logBO = new Logs(null);
                        var _log = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO!.EmpresaID!.Value,
                            CadastroID = _userBO!.UserID!.Value,
                            IDTabela = antes.ConfiguracaoNotaFaturaID,
                            Tabela = "ConfiguracoesNotaFatura",
                            Tela = "Configurações de Nota Fatura",
                            Log = log.ToString(),
                            IP = _userBO!.IP
                        };
                        _logBO.Insert(_log);
                    }
                    catch
                    {
                        // silencia logs
                    }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Serves a grid request in three steps: it turns the request's column filters, paging and
        /// ordering into one parameterised query, maps each returned row to an entity, and writes
        /// the counts back into datatable.
        /// </summary>
        public List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                // Returns null rather than an empty list when there is no user.
                return null;
            }

            List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura> lst = new List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura>();

            System.Text.StringBuilder SQL = new System.Text.StringBuilder();

            // Collects the raw search text of the "Ativo" column, if that column is present and
            // has search text; it stays "" otherwise.
            var ativo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    ativo = string.Join(",", new[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") });
                }
            }

            // The comma-separated text is split into separate values, and each value gets its own
            // numbered parameter. For example, "1,0" becomes @Ativo0 and @Ativo1, which produces "
            // AND Ativo in (@Ativo0,@Ativo1)".
            string[] ativoValores = string.IsNullOrEmpty(ativo) ? new string[0] : ativo.Split(',');
            var ativoParametros = new List<string>();
            for (int i = 0; i < ativoValores.Length; i++)
            {
                ativoParametros.Add("@Ativo" + i);
            }

            // With no values, no Ativo condition is added at all, rather than an empty IN list.
            ativo = ativoParametros.Count == 0 ? "" : " AND Ativo in (" + string.Join(",", ativoParametros) + ")";

            // This FROM/WHERE text is shared by the count query and the page query, so both see
            // the same filters. An empty NumeroIncial search is bound as "", which turns the
            // pattern into '%%' and matches every non-null value. A search of "12" matches 12, 120
            // or 312.
            string WHERE = $@"       FROM ConfiguracoesNotaFatura WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {ativo}
                                AND (@NumeroIncial IS NULL OR NumeroIncial LIKE '%' + @NumeroIncial + '%' )
                                ";

            // recordsTotal of 0 means no total is known yet, so it is counted in SQL. Otherwise
            // the known value is pasted into the SELECT as a literal and the extra count is
            // skipped.
            if (datatable.recordsTotal == 0)
            {
                SQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                SQL.AppendLine($"{WHERE}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the full
            // filtered count and not the size of the page.
            SQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoNotaFaturaID, GUID, EmpresaID, NumeroIncial, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID, DataCadastro 
                ");
            SQL.AppendLine(WHERE);

            if (datatable.order.Count > 0)
            {
                var campo = new BusinessObject.Order();

                campo = datatable.order[0];
                // order[0].column is an index into columns, so the sort applies to the grid column
                // at that position.
                var coluna = datatable.columns[campo.column];

                var campoOrderBy = coluna.data;

                if (coluna.data == "GUID") campoOrderBy = "ConfiguracaoNotaFaturaID";

                // A column name cannot be passed as a parameter, so it is pasted only if it is a
                // plain identifier. Anything else, such as "Nome; x" or a null name, falls back to
                // the ID.
                if (campoOrderBy == null || !System.Text.RegularExpressions.Regex.IsMatch(campoOrderBy, "^[A-Za-z_][A-Za-z0-9_]*$")) campoOrderBy = "ConfiguracaoNotaFaturaID";

                // The comparison is case-insensitive: "desc" gives DESC, while "asc" or any other
                // text gives ASC.
                var direcao = campo.dir.ToUpper() == "DESC" ? "DESC" : "ASC";

                SQL.AppendLine($"ORDER BY {campoOrderBy} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH needs an ORDER BY, so one is always appended; here it sorts by the
                // first selected column.
                SQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = SQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // @Start is the number of rows to skip and @Length is the page size. With start 20 and
            // length 10, rows 21 to 30 of the sorted result are returned.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroIncial", (datatable.columns.Find(x => x.data == "NumeroIncial").search.value == null ? "" : datatable.columns.Find(x => x.data == "NumeroIncial").search.value.Trim()));
            for (int i = 0; i < ativoValores.Length; i++)
            {
                // Each value is trimmed, so "1, 0" binds "1" and "0".
                _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, ativoValores[i].Trim());
            }

            var retorno = new ErrorComando();
            var dtr = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dtr != null && dtr.Rows.Count > 0)
            {
                // The (int), (Guid) and (DateTime) casts unbox, so each column must come back as
                // exactly that type. A NULL ObservacaoPadrao becomes "" through DBNull.ToString.
                foreach (System.Data.DataRow dr in dtr.Rows)
                {
                    AcessoDados.Configuracoes.ConfiguracoesNotaFatura item = new AcessoDados.Configuracoes.ConfiguracoesNotaFatura()
                    {
                        ConfiguracaoNotaFaturaID = long.Parse(dr["ConfiguracaoNotaFaturaID"].ToString()),
                        GUID = (Guid)dr["GUID"],
                        EmpresaID = (int)dr["EmpresaID"],
                        NumeroIncial = (int)dr["NumeroIncial"],
                        ObservacaoPadrao = dr["ObservacaoPadrao"].ToString(),
                        CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"],
                        CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"],
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"]
                    };
                    lst.Add(item);
                }

                // Both counts are read from the first row, because every row carries the same
                // values. When the page is empty, the request keeps its previous counts.
                datatable.recordsTotal = dtr.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dtr.Rows[0]["Resultados"].GetValue<long>(0);
            }


            // The list is empty, not null, when the query fails or returns no rows.
            return lst;

        }

        /// <summary>
        /// Returns the row with this ID, or null when there is no user, the query fails or nothing
        /// matches. It uses the same mapping and cast rules as the grid rows.
        /// </summary>
        public AcessoDados.Configuracoes.ConfiguracoesNotaFatura SelectByID(long ConfiguracaoNotaFaturaID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string _sql = $@"
				SELECT ConfiguracaoNotaFaturaID, GUID, EmpresaID, NumeroIncial, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID, DataCadastro
			    FROM ConfiguracoesNotaFatura WITH (NOLOCK)  
				WHERE ConfiguracaoNotaFaturaID = @ConfiguracaoNotaFaturaID";
            _cn.ComandoSQL.CommandText = _sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ConfiguracaoNotaFaturaID", ConfiguracaoNotaFaturaID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Configuracoes.ConfiguracoesNotaFatura()
                {
                    ConfiguracaoNotaFaturaID = long.Parse(dt.Rows[0]["ConfiguracaoNotaFaturaID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    NumeroIncial = (int)dt.Rows[0]["NumeroIncial"],
                    ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString(),
                    CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"],
                    CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Update and Delete call this to get the stored state of the row before they change it. It
        /// returns null under the same conditions as SelectByID.
        /// </summary>
        public AcessoDados.Configuracoes.ConfiguracoesNotaFatura SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string _sql = $@"
				SELECT ConfiguracaoNotaFaturaID, GUID, EmpresaID, NumeroIncial, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID, DataCadastro
				FROM ConfiguracoesNotaFatura WITH (NOLOCK) 
				WHERE GUID = @GUID";
            _cn.ComandoSQL.CommandText = _sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Configuracoes.ConfiguracoesNotaFatura()
                {
                    ConfiguracaoNotaFaturaID = long.Parse(dt.Rows[0]["ConfiguracaoNotaFaturaID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    NumeroIncial = (int)dt.Rows[0]["NumeroIncial"],
                    ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString(),
                    CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"],
                    CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Works as a get-or-create for the company given as the argument, not the user's own
        /// company. If that company has no row, one is inserted with only EmpresaID and CadastroID,
        /// and the select that follows then finds it.
        /// </summary>
        public AcessoDados.Configuracoes.ConfiguracoesNotaFatura SelectByEmpresaID(long EmpresaID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string _sql = $@"
				IF NOT EXISTS (SELECT 1 FROM ConfiguracoesNotaFatura WITH (NOLOCK) WHERE EmpresaID = @EmpresaID)
				BEGIN
					INSERT INTO ConfiguracoesNotaFatura (EmpresaID, CadastroID)
					VALUES (@EmpresaID, @CadastroID)
				END

				SELECT ConfiguracaoNotaFaturaID, GUID, EmpresaID, NumeroIncial, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID, DataCadastro
				FROM ConfiguracoesNotaFatura WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = _sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
            // CadastroID is used only when the row has to be created, and it records the current
            // user as the creator.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", _userBO.UserID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                // Only the ID and GUID are filled in. Callers that need the other fields should
                // load the row with SelectByGUID. If the company has several rows, only the first
                // one returned is used.
                return new AcessoDados.Configuracoes.ConfiguracoesNotaFatura()
                {
                    ConfiguracaoNotaFaturaID = long.Parse(dt.Rows[0]["ConfiguracaoNotaFaturaID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                };
            }

            return null;
        }

        /// <summary>
        /// Unlike SelectDataToDatatable, this returns null instead of an empty list when nothing
        /// matches.
        /// </summary>
        public List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }

            string _sql = $@"
				SELECT ConfiguracaoNotaFaturaID, GUID, EmpresaID, NumeroIncial, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, CadastroID, DataCadastro
			    FROM ConfiguracoesNotaFatura WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = _sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura> lst = new List<AcessoDados.Configuracoes.ConfiguracoesNotaFatura>();

                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    AcessoDados.Configuracoes.ConfiguracoesNotaFatura item = new AcessoDados.Configuracoes.ConfiguracoesNotaFatura()
                    {
                        ConfiguracaoNotaFaturaID = long.Parse(dr["ConfiguracaoNotaFaturaID"].ToString()),
                        GUID = (Guid)dr["GUID"],
                        EmpresaID = (int)dr["EmpresaID"],
                        NumeroIncial = (int)dr["NumeroIncial"],
                        ObservacaoPadrao = dr["ObservacaoPadrao"].ToString(),
                        CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"],
                        CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"],
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"]
                    };
                    lst.Add(item);
                }
                return lst;
            }

            return null;
        }

        #region LOGS
        /// <summary>
        /// Descricao para os Logs que serão utilizados em caso de exclusão
        /// </summary>
        private string getLogDelete()
        {
            // Always returns the same fixed text, with no per-row detail; the deleted row's ID
            // goes into the log separately as IDTabela.
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            log.Append($"{strItem} excluída.");
            return log.ToString();
        }

        /// <summary>
        /// Descricao para os Logs que serão utilizados em caso de inserção
        /// </summary>
        private string getLogInsert()
        {
            // Always returns the same fixed text; Insert builds it before running the statement,
            // and it is logged only if a row comes back.
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            log.Append($"{strItem} inserida.");
            return log.ToString();
        }

        /// <summary>
        /// Descricao para os Logs que serão utilizados em caso de alteração
        /// </summary>
        private string getLogUpdate(AcessoDados.Configuracoes.ConfiguracoesNotaFatura OLD, AcessoDados.Configuracoes.ConfiguracoesNotaFatura NEW)
        {
            // Each line it adds records one changed field, and the result is "" when none of the
            // four compared fields differ.
            System.Text.StringBuilder log = new System.Text.StringBuilder();

            // Only these four editable columns are compared. EmpresaID, CadastroID and
            // DataCadastro are not updated, so they are never part of the diff.
            if (OLD.NumeroIncial != NEW.NumeroIncial)
            {
                log.Append($"NumeroIncial do {strItem.ToLower()} alterado de '{OLD.NumeroIncial}' para '{NEW.NumeroIncial}'.\n");
            }
            if (OLD.ObservacaoPadrao != NEW.ObservacaoPadrao)
            {
                log.Append($"ObservacaoPadrao do {strItem.ToLower()} alterado de '{OLD.ObservacaoPadrao}' para '{NEW.ObservacaoPadrao}'.\n");
            }
            if (OLD.CasasDecimaisQtde != NEW.CasasDecimaisQtde)
            {
                log.Append($"CasasDecimaisQtde do {strItem.ToLower()} alterado de '{OLD.CasasDecimaisQtde}' para '{NEW.CasasDecimaisQtde}'.\n");
            }
            if (OLD.CasasDecimaisValorUnit != NEW.CasasDecimaisValorUnit)
            {
                log.Append($"CasasDecimaisValorUnit do {strItem.ToLower()} alterado de '{OLD.CasasDecimaisValorUnit}' para '{NEW.CasasDecimaisValorUnit}'.\n");
            }

            // The header is added only when at least one field changed. For example, changing
            // NumeroIncial from 1 to 5 yields "Configurações de Notas Fatura
            // alterada:\nNumeroIncial do configurações de notas fatura alterado de '1' para
            // '5'.\n".
            if (log.ToString() != "")
            {
                log.Insert(0, $"{strItem} alterada:\n");
            }

            return log.ToString();
        }
        #endregion
    }
}
