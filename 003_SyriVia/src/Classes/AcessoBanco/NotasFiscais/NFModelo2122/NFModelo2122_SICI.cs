/*
 * Reads and writes rows of the NFModelo2122_SICI table and records an audit entry after each
 * change that affected rows. Every method shares one Connection object: it sets the command text
 * on it, adds parameters and runs it. Delete, Update, UpdateCancelar and UpdateAprovar first call
 * SelectByGUID on that same connection to capture the row as stored, then run their own statement,
 * and only then insert a Logs row built by the private getLog helpers. The UsuarioBO given to the
 * constructor supplies EmpresaID, UserID and IP. Without it the write methods return a failed
 * ErrorComando and the methods that load or list rows return null, while SelectByCountAmf and
 * Update_NFModelo2122_Importada_SICIId_SetNUll run anyway.
 */
using SyriVia.BusinessObject;
using SICI_NFModelo2122 = SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    /// <summary>
    /// Each method reuses the ComandoSQL of the Connection made in the constructor, replacing its
    /// CommandText and adding its own parameters before running it, so a lookup and the statement
    /// that follows it run on the same command object.
    /// </summary>
    public class NFModelo2122_SICI
    {
        /// <summary>
        /// Created once per instance and shared by every query here, including the SelectByGUID
        /// lookups that the write methods run before their own statements.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// May be null. Its EmpresaID scopes the grid queries, and its UserID and IP fill the audit
        /// rows and Insert's CadastroID. Null makes every write return LinhasAfetadas -1 with
        /// Success false.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Holds the SICIID returned by the last Insert. Insert resets it to 0 before running, so
        /// after a failed insert _SICIID reads 0 rather than an earlier id.
        /// </summary>
        private int _siciID;

        public int _SICIID { get => _siciID; set => _siciID = value; }

        /// <summary>
        /// Prefix of every audit text, for example "SICI 'x' inserido.". getLogUpdate also
        /// lowercases it to "sici" inside each per-field change line.
        /// </summary>
        private string strItem = "SICI";

        /// <summary>
        /// userBO is optional, but an instance built without it can only count rows and clear
        /// NFModelo2122_Importada references; the other public methods refuse to run.
        /// </summary>
        public NFModelo2122_SICI(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with this GUID and logs it. Returns the ErrorComando from the DELETE, or
        /// a failure with LinhasAfetadas -1 when no user was given.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {

                // The row must be read before it is deleted, because its Descricao and SICIID are
                // needed for the audit entry. The GUID must match a row: the next line reads
                // Descricao from the loaded object.
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classeBD = SelectByGUID(GUID);

                string log = getLogDelete(classeBD.Descricao);

                string _strSql = string.Format(@"DELETE FROM NFModelo2122_SICI WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = _strSql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));


                ErrorComando erro = _cn.ExecutaComando(false);

                // Only a delete that removed a row writes an audit entry. A GUID that matched
                // nothing returns the ErrorComando unchanged, with no log.
                if (erro.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit row is swallowed, so the returned
                    // ErrorComando describes only the DELETE and a logging failure never undoes or
                    // masks it.
                    try
                    {
                        Logs cLog = new Logs();
                        AcessoDados.Logs dLog = new AcessoDados.Logs();
                        dLog.EmpresaID = _userBO.EmpresaID.Value;
                        dLog.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the lookup made before the delete, since the row no
                        // longer exists at this point.
                        dLog.IDTabela = classeBD.SICIID;
                        dLog.Tabela = "NFModelo2122_SICI";
                        dLog.Tela = "Notas Fiscais / Arquivo SICI";
                        dLog.Log = log;
                        dLog.IP = _userBO.IP;
                        cLog.Insert(dLog);
                    }
                    catch(Exception e) { }
                }

                return erro;
            }
            else
            {
                // LinhasAfetadas -1 separates "no user" from a statement that ran and matched zero
                // rows (0).
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }


        /// <summary>
        /// Inserts a new row. On success the ref object receives the SICIID and GUID produced by
        /// the database, and _siciID holds the same id.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classe)
        {

            if (_userBO != null)
            {
                // The audit text uses classe.Descricao, while the stored Descricao column receives
                // Descricao_Completa (see the parameter below), so the two can differ.
                string log = getLogInsert(classe.Descricao);

                // The OUTPUT clause returns the new SICIID and GUID as a result set. That is why
                // this statement runs through ExecutaSelect and the ids are read from the first
                // returned row rather than from an affected-row count.
                string _strSql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_SICI", "SICIID",
                    $@"
					INSERT INTO NFModelo2122_SICI 
					(EmpresaID, Descricao, Ano, Mes, NomeArquivo, Arquivo, CadastroID) 
					OUTPUT INSERTED.SICIID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @NomeArquivo, @Arquivo, @CadastroID)
					");
                _cn.ComandoSQL.CommandText = _strSql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Arquivo", classe.Arquivo));
                // CadastroID always comes from the logged-in user, never from classe; UserID must
                // have a value or .Value throws.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));


                // Reset before running, so a failure or an empty result leaves _SICIID at 0.
                _siciID = 0;
                ErrorComando erro = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref erro);

                // Only a returned row counts as success here. Without one, classe keeps its old
                // SICIID and GUID and no audit entry is written.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The value is parsed from its text form, so both _siciID and classe.SICIID
                    // get the same integer.
                    _siciID = int.Parse(dt.Rows[0]["SICIID"].ToString());
                    classe.SICIID = int.Parse(dt.Rows[0]["SICIID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        Logs cLog = new Logs();
                        AcessoDados.Logs dLog = new AcessoDados.Logs();
                        dLog.EmpresaID = _userBO.EmpresaID.Value;
                        dLog.CadastroID = _userBO.UserID.Value;
                        dLog.IDTabela = classe.SICIID;
                        dLog.Tabela = "NFModelo2122_SICI";
                        dLog.Tela = "Notas Fiscais / Arquivo SICI";
                        dLog.Log = log;
                        dLog.IP = _userBO.IP;
                        cLog.Insert(dLog);
                    }
                    catch (Exception e) { }
                }


                return erro;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }


        /// <summary>
        /// Rewrites the five editable columns of the row matched by classe.GUID. EmpresaID,
        /// CadastroID and the cancel and approve columns are left as stored. classe.GUID must hold
        /// a value, since .Value on an empty nullable throws InvalidOperationException.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classe)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classeBD = SelectByGUID(classe.GUID.Value);
                // The stored row is compared with the incoming one before the UPDATE runs. If
                // nothing differs, the log text is empty, yet an entry is still written when the
                // UPDATE affects a row.
                string log = getLogUpdate(classeBD, classe);

                string _strSql = string.Format(@"
						UPDATE NFModelo2122_SICI SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						NomeArquivo = @NomeArquivo, 
						Arquivo = @Arquivo
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = _strSql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                // Here Descricao is written from classe.Descricao, not from Descricao_Completa as
                // Insert does.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Arquivo", classe.Arquivo));

                ErrorComando erro = _cn.ExecutaComando(false);

                // Only an UPDATE that matched a row is logged. IDTabela is taken from the
                // pre-update lookup.
                if (erro.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs cLog = new Logs();
                        AcessoDados.Logs dLog = new AcessoDados.Logs();
                        dLog.EmpresaID = _userBO.EmpresaID.Value;
                        dLog.CadastroID = _userBO.UserID.Value;
                        dLog.IDTabela = classeBD.SICIID;
                        dLog.Tabela = "NFModelo2122_SICI";
                        dLog.Tela = "Notas Fiscais / Arquivo SICI";
                        dLog.Log = log;
                        dLog.IP = _userBO.IP;
                        cLog.Insert(dLog);
                    }
                    catch (Exception e) { }
                }

                return erro;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Marks the row as cancelled, storing who cancelled it (CanceladoID) and the server time
        /// from GETDATE(). The statement always sets Cancelado to 1; nothing here sets it back to
        /// 0.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classeBD = SelectByGUID(GUID);
                // The status word comes from inverting the stored flag before the update. A row
                // stored with Cancelado false logs "CANCELADO"; one already stored as true logs
                // "ATIVO", while the SQL still writes 1.
                string log = getLogUpdateCancelar(classeBD.Descricao, !classeBD.Cancelado);

                string _strSql = $@"
				UPDATE NFModelo2122_SICI SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID
				";
                _cn.ComandoSQL.CommandText = _strSql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CanceladoID", CanceladoID));

                // The row is identified only by GUID, so a GUID that matches nothing yields
                // LinhasAfetadas 0 and no audit entry.
                ErrorComando erro = _cn.ExecutaComando(false);

                if (erro.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs cLog = new Logs();
                        AcessoDados.Logs dLog = new AcessoDados.Logs();
                        dLog.EmpresaID = _userBO.EmpresaID.Value;
                        dLog.CadastroID = _userBO.UserID.Value;
                        dLog.IDTabela = classeBD.SICIID;
                        dLog.Tabela = "NFModelo2122_SICI";
                        dLog.Tela = "Notas Fiscais / Arquivo SICI";
                        dLog.Log = log;
                        dLog.IP = _userBO.IP;
                        cLog.Insert(dLog);
                    }
                    catch (Exception e) { }
                }

                return erro;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Marks the row as approved with the approver's id and the server time. Aprovada is always
        /// set to 1.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classeBD = SelectByGUID(GUID);
                // The log word is chosen from the inverted stored Cancelado flag, not from
                // Aprovada. A row with Cancelado false logs "APROVADO"; a cancelled row logs "NÃO
                // APROVADO", while the SQL still sets Aprovada to 1.
                string log = getLogUpdateAprovar(classeBD.Descricao, !classeBD.Cancelado);

                string _strSql = $@"
				UPDATE NFModelo2122_SICI SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";
                _cn.ComandoSQL.CommandText = _strSql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AprovadaID", AprovadaID));

                ErrorComando erro = _cn.ExecutaComando(false);

                if (erro.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs cLog = new Logs();
                        AcessoDados.Logs dLog = new AcessoDados.Logs();
                        dLog.EmpresaID = _userBO.EmpresaID.Value;
                        dLog.CadastroID = _userBO.UserID.Value;
                        dLog.IDTabela = classeBD.SICIID;
                        dLog.Tabela = "NFModelo2122_SICI";
                        dLog.Tela = "Notas Fiscais / Arquivo SICI";
                        dLog.Log = log;
                        dLog.IP = _userBO.IP;
                        cLog.Insert(dLog);
                    }
                    catch (Exception e) { }
                }

                return erro;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Serves one page of rows for a grid request. It reads filters from the per-column search
        /// values, builds one shared FROM/WHERE text, optionally counts, then selects the page with
        /// OFFSET/FETCH. It writes the totals back into the request object. It returns null only
        /// without a user, and an empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> ret = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI>();

            StringBuilder sb = new StringBuilder();

            // The Cancelado column's search value becomes an IN list on si.Cancelado; an absent
            // column, null search or empty value leaves the filter off.
            string Cancelado = "";
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
            {
                if (datatable.columns.Find(x => x.data == "Cancelado").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                    {
                        Cancelado = (string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue<string>("")));
                    }
                }
            }
            // Only entries that parse as integers survive, because the list is pasted into the SQL
            // text. Example: "1, x , 0" splits to "1","x","0", keeps "1" and "0", and becomes "
            // AND si.Cancelado IN (1,0)". An input with no integers gives "" and no clause.
            Cancelado = string.Join(",", Cancelado.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            Cancelado = string.IsNullOrEmpty(Cancelado) ? "" : " AND si.Cancelado IN (" + Cancelado + ")";

            // The start date comes from the DataCadastro column's search.value.
            DateTime? DataIni = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        DataIni = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>();
                    }
                }
            }

            // The end date comes from the same column's search.regex field rather than its value.
            // The text "false", in any case, is treated as no end date.
            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>();
                        }
                    }
                }
            }

            // Mes and Ano are each read as nullable ints from their columns' search values; an
            // absent column or empty value leaves them null and drops that clause.
            int? Mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
            {
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value))
                    {
                        Mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue<int?>();
                    }
                }
            }

            int? Ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
            {
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                    {
                        Ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue<int?>();
                    }
                }
            }

            // This FROM/WHERE text is used by both the count and the page query, so the two always
            // agree. Dates are inlined as yyyy-MM-dd literals compared with the date part of
            // DataCadastro, Mes and Ano are inlined from int values, and the free-text search also
            // runs LIKE against Mes and Ano.
            string commandText = $@"       FROM NFModelo2122_SICI si WITH (NOLOCK) 
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                                WHERE si.EmpresaID = @EmpresaID 
								{(DataIni == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes.HasValue ? "AND CAST(si.Mes AS INT) = '" + Mes.Value.ToString() + "'" : "")}
								{(Ano.HasValue ? "AND CAST(si.Ano AS INT) = '" + Ano.Value.ToString() + "'" : "")}
								{Cancelado}
                                AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR si.Descricao LIKE '%' + @Search + '%'
									OR si.Mes LIKE '%' + @Search + '%'
									OR si.Ano LIKE '%' + @Search + '%'
									)
                                ";

            // A recordsTotal of 0 means no count has been taken yet. A COUNT_BIG over the same
            // WHERE is then prepended into @QuantidadeTotal, so that "total" is the filtered count
            // at that moment. Later calls inline the caller's recordsTotal as a literal instead of
            // counting again.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine(commandText + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the number of
            // all matching rows, not the page size. With 57 matches and a length of 10, each of
            // the 10 returned rows carries Resultados 57.
            sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                si.SICIID,
				si.GUID,
				si.Descricao,
				si.Mes,
				si.Ano,
				si.Cancelado,
				si.DataCadastro,
				uc.Nome AS Cadastro 
            ");

            sb.AppendLine(commandText);

            // Only the first sort entry is used. order.column is an index into the columns list,
            // so an index outside it throws ArgumentOutOfRangeException. Without any sort entry
            // the query orders by position 1, the QuantidadeTotal column, which is the same on
            // every row.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column column = datatable.columns[order.column];

                string orderby = column.data;
                // Sorting by GUID is translated to sorting by si.SICIID.
                if (column.data == "GUID")
                    orderby = "si.SICIID";

                // The column name and the direction are pasted into the SQL, so both pass through
                // the GetOrder*Safe helpers first. @Start and @Length then select the page.
                sb.AppendLine($"ORDER BY {GetOrderColumnSafe(orderby)} {GetOrderDirSafe(order.dir)} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sb.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sb.ToString();
            // Every row returned belongs to the logged-in user's company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing or empty global search becomes "", which makes the "@Search = ''" branch
            // true and disables the free-text clause.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "" : "");
            // The request must contain a "Descricao" column with a non-null search object, or Find
            // returns null and this throws NullReferenceException. A null value is sent as "",
            // which does not trigger "@Descricao IS NULL", so LIKE '%%' runs and matches every
            // non-null Descricao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // With no rows the list stays empty and recordsTotal and recordsFiltered keep their
            // incoming values.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI item = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI();
                    item.SICIID = int.Parse(dr["SICIID"].ToString());
                    item.GUID = (Guid)dr["GUID"];
                    item.Descricao = dr["Descricao"].ToString();
                    // A database NULL turns into "" through ToString(), which is how nullable
                    // columns are detected and mapped to null here and in the other mappers.
                    item.Ano = dr["Ano"].ToString() == "" ? (int?)null : (int)dr["Ano"];
                    item.Mes = dr["Mes"].ToString() == "" ? (int?)null : (int)dr["Mes"];
                    item.Cancelado = (bool)dr["Cancelado"];
                    item.DataCadastro = (DateTime)dr["DataCadastro"];
                    item.Cadastro = dr["Cadastro"].ToString();

                    ret.Add(item);
                }

                // The totals are written back into the request object. Because recordsTotal is now
                // non-zero, passing the same object again skips the count query.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return ret;
        }

        /// <summary>
        /// Runs the same filters without paging, for printing, and returns the full set of columns,
        /// including NomeArquivo and Arquivo. The dynamic argument must expose Cancelado, DataIni,
        /// DataFim, Mes, Ano, Order, OrderColumn, Search and Descricao, since each is bound at
        /// runtime and a missing member throws.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null)
                return null;

            List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> ret = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI>();

            StringBuilder sb = new StringBuilder();

            string Cancelado = "";
            // Same integer-only IN list as in SelectDataToDatatable: for example "0" gives " AND
            // si.Cancelado in (0)", and anything with no integers gives no clause.
            if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado))
            {
                Cancelado = (string.Join(",", SNExtensions.GetValue<string>(datatable.Cancelado, "")));
            }
            Cancelado = string.Join(",", Cancelado.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            Cancelado = string.IsNullOrEmpty(Cancelado) ? "" : " AND si.Cancelado in (" + Cancelado + ")";

            // Unlike the paged grid, the date range arrives as two separate members, DataIni and
            // DataFim.
            DateTime? DataIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }

            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }

            int? Mes = null;
            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes))
            {
                Mes = SNExtensions.GetValue<int?>(datatable.Mes, null);
            }

            int? Ano = null;
            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano))
            {
                Ano = SNExtensions.GetValue<int?>(datatable.Ano, null);
            }


            string commandText = $@"       FROM NFModelo2122_SICI si WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                                WHERE si.EmpresaID = @EmpresaID 
								{(DataIni == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes.HasValue ? "AND CAST(si.Mes AS INT) = '" + Mes.Value.ToString() + "'" : "")}
								{(Ano.HasValue ? "AND CAST(si.Ano AS INT) = '" + Ano.Value.ToString() + "'" : "")}
								{Cancelado}
                                AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR si.Descricao LIKE '%' + @Search + '%'
									OR si.Mes LIKE '%' + @Search + '%'
									OR si.Ano LIKE '%' + @Search + '%'
								)
                                ";

            // No running total is carried over between calls, so the count is always computed over
            // the same WHERE text.
            sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sb.AppendLine(commandText + "); ");

            sb.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                si.SICIID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.NomeArquivo, si.Arquivo, si.CadastroID, si.DataCadastro, si.Cancelado, si.CanceladoID, 
				si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome as Cadastro
                ");

            sb.AppendLine(commandText);
            // A non-null Order supplies the direction and OrderColumn the column; both go through
            // the safe helpers. Without Order the result is sorted by position 1 ascending, the
            // constant QuantidadeTotal column.
            if (datatable.Order != null)
            {
                string coluna = datatable.OrderColumn;
                if (coluna == "GUID")
                    coluna = "si.SICIID";

                sb.AppendLine($"ORDER BY {GetOrderColumnSafe(coluna)} {GetOrderDirSafe((string)datatable.Order)} ");
            }
            else
                sb.AppendLine($"ORDER BY 1 ASC ");

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // A null or empty Search becomes "", which disables the free-text clause, as in the
            // paged grid.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? string.IsNullOrEmpty(datatable.Search) ? "" : datatable.Search.Trim() ?? "" : "");
            // A null Descricao is sent as "", which still runs LIKE '%%' and so keeps only rows
            // with a non-null Descricao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Every matching row is mapped. The count columns are selected, but nothing is written
            // back to the caller here.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI item = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI();
                    item.SICIID = int.Parse(dr["SICIID"].ToString());
                    item.GUID = (Guid)dr["GUID"];
                    item.EmpresaID = (int)dr["EmpresaID"];
                    item.Descricao = dr["Descricao"].ToString();
                    item.Ano = dr["Ano"].ToString() == "" ? (int?)null : (int)dr["Ano"];
                    item.Mes = dr["Mes"].ToString() == "" ? (int?)null : (int)dr["Mes"];
                    item.NomeArquivo = dr["NomeArquivo"].ToString();
                    item.Arquivo = dr["Arquivo"].ToString();
                    item.Cadastro = dr["Cadastro"].ToString();
                    item.CadastroID = (int)dr["CadastroID"];
                    item.DataCadastro = (DateTime)dr["DataCadastro"];
                    item.Cancelado = (bool)dr["Cancelado"];
                    item.CanceladoID = dr["CanceladoID"].ToString() == "" ? (int?)null : (int)dr["CanceladoID"];
                    item.DataCancelado = dr["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataCancelado"];
                    item.Aprovada = (bool)dr["Aprovada"];
                    item.AprovadaID = dr["AprovadaID"].ToString() == "" ? (int?)null : (int)dr["AprovadaID"];
                    item.DataAprovada = dr["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataAprovada"];

                    ret.Add(item);
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads one row by SICIID, with the creator's and the canceller's names from Users; returns null without a user
        /// or when no row matches. No EmpresaID filter is applied.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI SelectByID(int SICIID)
        {
            // Without a user, null is returned before any query runs.
            if (_userBO == null)
                return null;

            string _strSql = string.Format(@"
				SELECT 
				si.SICIID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.NomeArquivo, si.Arquivo, si.CadastroID, si.DataCadastro, 
				si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_SICI si WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = si.CanceladoID
				WHERE si.SICIID = @SICIID");
            _cn.ComandoSQL.CommandText = _strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@SICIID", SICIID));


            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // The creator is joined with INNER JOIN, so a row whose CadastroID has no Users row is
            // not found and null is returned. Cancelador becomes "" when CanceladoID is NULL,
            // because the LEFT JOIN yields NULL there.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classe = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI
                {
                    SICIID = int.Parse(dt.Rows[0]["SICIID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ano = dt.Rows[0]["Ano"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Ano"],
                    Mes = dt.Rows[0]["Mes"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Mes"],
                    NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                    Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataCancelado"],
                    Cancelador = dt.Rows[0]["Cancelador"].ToString(),
                    Aprovada = (bool)dt.Rows[0]["Aprovada"],
                    AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["AprovadaID"],
                    DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataAprovada"]

                };

                return classe;
            }

            return null;
        }

        /// <summary>
        /// Loads one row by GUID, with creator and canceller names, in the same shape as
        /// SelectByID. The write methods use it to capture the stored state before changing it. No
        /// EmpresaID filter is applied, and it returns null without a user or when nothing matches,
        /// including a row whose creator is missing from Users.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            string _strSql = string.Format(@"
				SELECT 
				si.SICIID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.NomeArquivo, si.Arquivo, si.CadastroID, si.DataCadastro, 
				si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_SICI si WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = si.CanceladoID
				WHERE si.GUID = @GUID");
            _cn.ComandoSQL.CommandText = _strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));


            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI classe = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI
                {
                    SICIID = int.Parse(dt.Rows[0]["SICIID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ano = dt.Rows[0]["Ano"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Ano"],
                    Mes = dt.Rows[0]["Mes"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Mes"],
                    NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                    Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataCancelado"],
                    Cancelador = dt.Rows[0]["Cancelador"].ToString(),
                    Aprovada = (bool)dt.Rows[0]["Aprovada"],
                    AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["AprovadaID"],
                    DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataAprovada"]

                };

                return classe;
            }

            return null;
        }

        /// <summary>
        /// Lists rows whose XYZ column equals the given value. No Users join is made, so Cadastro
        /// and Cancelador stay unset on the returned items.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            string _strSql = string.Format(@"
				SELECT 
				SICIID, GUID, EmpresaID, Descricao, Ano, Mes, NomeArquivo, Arquivo, CadastroID, DataCadastro, 
				Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_SICI WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = _strSql;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));


            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // It returns null both when nothing matches and when the query fails, unlike the grid
            // queries, which return an empty list.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI> ret = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI>();

                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI item = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI
                    {
                        SICIID = int.Parse(dr["SICIID"].ToString()),
                        GUID = (Guid)dr["GUID"],
                        EmpresaID = (int)dr["EmpresaID"],
                        Descricao = dr["Descricao"].ToString(),
                        Ano = dr["Ano"].ToString() == "" ? (int?)null : (int)dr["Ano"],
                        Mes = dr["Mes"].ToString() == "" ? (int?)null : (int)dr["Mes"],
                        NomeArquivo = dr["NomeArquivo"].ToString(),
                        Arquivo = dr["Arquivo"].ToString(),
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                        Cancelado = (bool)dr["Cancelado"],
                        CanceladoID = dr["CanceladoID"].ToString() == "" ? (int?)null : (int)dr["CanceladoID"],
                        DataCancelado = dr["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataCancelado"],
                        Aprovada = (bool)dr["Aprovada"],
                        AprovadaID = dr["AprovadaID"].ToString() == "" ? (int?)null : (int)dr["AprovadaID"],
                        DataAprovada = dr["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataAprovada"]

                    };

                    ret.Add(item);
                }

                return ret;

            }

            return null;
        }

        /// <summary>
        /// Counts the non-cancelled rows for one company, year and month. This method does not
        /// check for a user. An aggregate without GROUP BY always returns one row, so 0 comes back
        /// either for a real zero count or when the query fails.
        /// </summary>
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes)
        {
            string _strSql = string.Format($@"
            SELECT       Count(SICIID) as SICIID FROM         NFModelo2122_SICI WITH (NOLOCK)
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) 
            AND (Cancelado = 0)");
            _cn.ComandoSQL.CommandText = _strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mes", Mes));


            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // The count is returned under the alias SICIID and parsed from its text form.
                return int.Parse(dt.Rows[0]["SICIID"].ToString());
            }

            return 0;
        }

        /// <summary>
        /// Clears every reference to this SICIID in NFModelo2122_Importada, in the column chosen by
        /// Status. It writes no audit entry and does not check for a user.
        /// </summary>
        public bool Update_NFModelo2122_Importada_SICIId_SetNUll(int SICIId, SICI_NFModelo2122.RegistroControle.eStatus Status)
        {
            string _strSql = "";
            // Only eStatus.Normal targets SICIID_Normal; every other status value clears
            // SICIID_Substituta.
            if (Status == SICI_NFModelo2122.RegistroControle.eStatus.Normal)
            {
                _strSql = $@"UPDATE NFModelo2122_Importada SET SICIID_Normal = NULL WHERE SICIID_Normal = @SICIID";
            }
            else
            {
                _strSql = $@"UPDATE NFModelo2122_Importada SET SICIID_Substituta = NULL WHERE SICIID_Substituta = @SICIID";
            }

            _cn.ComandoSQL.CommandText = _strSql;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@SICIID", SICIId));

            // Returns true when at least one imported row was unlinked, and false when none
            // referenced this id or nothing was affected.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the column name unchanged only if it is non-empty and made of letters, digits,
        /// '_' and '.'. Anything else falls back to "1" (order by the first selected column).
        /// Example: "si.SICIID" passes through, while "Descricao desc" contains a space and becomes
        /// "1".
        /// </summary>
        private static string GetOrderColumnSafe(string coluna)
        {
            if (string.IsNullOrEmpty(coluna) || !coluna.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                return "1";

            return coluna;
        }

        /// <summary>
        /// Trims and uppercases the direction, so " desc " gives "DESC"; null or any other text
        /// gives "ASC".
        /// </summary>
        private static string GetOrderDirSafe(string dir)
        {
            return dir != null && dir.Trim().ToUpper() == "DESC" ? "DESC" : "ASC";
        }


        #region Logs
        /// <summary>
        /// Produces the audit text for a delete, for example "SICI 'x' excluído.", using the stored
        /// Descricao passed in.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");

            return (sb.ToString());
        }

        /// <summary>
        /// Produces the audit text for an insert from the Descricao the caller passes in.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' inserido.");

            return (sb.ToString());
        }

        /// <summary>
        /// Lists one line per changed field, each ending in "\n", comparing the stored row (OLD)
        /// with the incoming one (NEW). Example: if only Ano changed from 2021 to 2022, the result
        /// is the header "SICI 'd' alterado:\n" followed by "Ano do sici alterado de '2021' para
        /// '2022'.\n".
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI OLD, AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI NEW)
        {
            StringBuilder sb = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
                sb.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            if (OLD.Descricao != NEW.Descricao)
                sb.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            if (OLD.Ano != NEW.Ano)
                sb.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");
            if (OLD.Mes != NEW.Mes)
                sb.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");
            if (OLD.NomeArquivo != NEW.NomeArquivo)
                sb.Append("Nome do Arquivo " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");
            if (OLD.Arquivo != NEW.Arquivo)
                sb.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");

            // The header is prepended only when at least one field differed; otherwise an empty
            // string is returned.
            if (sb.ToString() != "")
            {
                sb.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }
            return (sb.ToString());
        }

        /// <summary>
        /// The caller decides the status: true writes "CANCELADO" and false writes "ATIVO".
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");

            return (sb.ToString());
        }

        /// <summary>
        /// The caller decides the status: true writes "APROVADO" and false writes "NÃO APROVADO".
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");

            return (sb.ToString());
        }


        #endregion
    }
}
