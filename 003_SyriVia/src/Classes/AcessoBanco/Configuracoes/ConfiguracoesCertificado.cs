/*
 * Stores and reads the digital certificate settings rows of the ConfiguracoesCertificado table,
 * one company at a time, and writes an audit log entry after each successful insert, update or
 * delete. Each instance owns one Connection and one optional user. Every query fills the shared
 * _cn.ComandoSQL, setting its text and adding parameters, and then runs ExecutaComando or
 * ExecutaSelect, so calls on one instance must run one after another. Insert and Update hold the
 * handle from CertificateRuntimeState.AcquireMany for the whole call and call
 * CertificateIdentityRepository.EnsureInstalled before writing. Most methods return null, false or
 * a failed ErrorComando when no user was given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System.Data.Common;
using SyriVia.Classes.Funcoes.Certificados;
using ConfiguracoesCertificadoDados = SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesCertificado;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    /// <summary>
    /// Every read maps each row the same way. The integer columns EmpresaID and CadastroID are
    /// unboxed straight to int, and Certificado_Tamanho straight to long. A column that comes back
    /// as another SQL type throws InvalidCastException instead of being converted.
    /// </summary>
    public class ConfiguracoesCertificado
    {
        /// <summary>
        /// The connection is created in the constructor and shared by every method, so parameters
        /// and command text set by one call sit on the same command object that the next call uses.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for query filters and log entries. Null means no
        /// session, and most public methods then return null, false or a failed ErrorComando
        /// without touching the database.
        /// </summary>
        UsuarioBO _userBO;

        /// <summary>
        /// Holds the ID returned by the last Insert on this instance. It is reset to 0 before each
        /// insert runs, so a failed insert leaves it at 0.
        /// </summary>
        long _configuracaoCertificadoID;
        public long _ConfiguracaoCertificadoID { get => _configuracaoCertificadoID; set => _configuracaoCertificadoID = value; }

        /// <summary>
        /// This label is written to each log entry's Tela field and is also built into the text of
        /// the log messages, so changing it changes stored log text.
        /// </summary>
        string strItem = "Configurações de Certificado Digital";

        /// <summary>
        /// The user is optional so that callers without a session can still build the object. Only
        /// SelectByEmpresaID(long) works without one, because it is the only query method that does
        /// not check _userBO.
        /// </summary>
        public ConfiguracoesCertificado(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #region CRUD 
        /// <summary>
        /// Returns the ErrorComando from the delete command, or a failed result with LinhasAfetadas
        /// = -1 when there is no user. A GUID owned by another company matches no row and gives
        /// LinhasAfetadas = 0, which skips logging.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Dá certeza que ele está deletando apenas dados da mesma empresa do usuário logado.
                var obj = SelectByEmpresaID();
                // The log text is built before the delete runs. The row that supplies IDTabela for
                // the log is also read before the delete, because once the command runs that row
                // may no longer exist.
                var logs = getLogDelete();

                // The company filter is part of the WHERE clause, so a GUID alone can only delete
                // a row that belongs to the logged-in user's company.
                string SQL = @"DELETE FROM dbo.ConfiguracoesCertificado
                    WHERE EmpresaID = @EmpresaID
                      AND GUID = @GUID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                
                ErrorComando retorno = _cn.ExecutaComando();
                // A log entry is written only when a row was actually removed. For example,
                // LinhasAfetadas = 1 writes a log, while 0 (wrong GUID or wrong company) writes
                // none.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Só grava log se houve alteração
                    try
                    {
                        var logBO = new Logs();
                        var log = new Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the company's most recent configuration, as read
                        // before the delete, and not from a lookup by the GUID parameter.
                        log.IDTabela = obj.ConfiguracaoCertificadoID;
                        log.Tabela = "ConfiguracoesCertificado";
                        log.Tela = strItem;
                        log.Log = logs;
                        log.IP = _userBO.IP;
                        logBO.Insert(log);
                    }
                    catch
                    {
                        // Não deixa o Logs interromper o Delete!
                    }
                }
                // Failures while logging are swallowed above, so the result returned here reflects
                // only the DELETE command.
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// The parameter is passed by ref so that the caller's object receives the new
        /// ConfiguracaoCertificadoID and GUID read back from the database. On failure the caller's
        /// ID and GUID are left unchanged.
        /// </summary>
        public ErrorComando Insert(ref ConfiguracoesCertificadoDados classe)
        {
            if (_userBO != null)
            {
                // The using declaration keeps the handle for this thumbprint until Insert returns,
                // so installation, the INSERT and the log write all run while it is held. It is
                // acquired even when Thumbprint is null or blank.
                using var runtimeCertificadoLock = CertificateRuntimeState.AcquireMany(classe.Thumbprint);
                // Installation is attempted only for a non-blank thumbprint. A null or whitespace
                // value skips it, and the row is still inserted.
                if (!string.IsNullOrWhiteSpace(classe.Thumbprint))
                {
                    CertificateIdentityRepository.EnsureInstalled(classe.Thumbprint);
                }
                // The insert log text is fixed and does not depend on the values being inserted.
                var logs = getLogInsert();
                // The OUTPUT clause returns the new identity and GUID as a result row, so the
                // statement is run through ExecutaSelect rather than ExecutaComando. The table and
                // identity column names are handed to the Utils helper together with the INSERT
                // text, and the helper's result becomes the command text.
                string strSql = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesCertificado", "ConfiguracaoCertificadoID", $@"
					INSERT INTO ConfiguracoesCertificado 
					(EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho, Certificado,
					Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID)
					OUTPUT INSERTED.ConfiguracaoCertificadoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Certificado_Path, @Certificado_Nome, @Certificado_Extencao, @Certificado_Tamanho, @Certificado, 
					COALESCE(@Thumbprint, ''), @Senha, @CNPJMatriz, @Validade, @ErroCertificado, @CadastroID)
					");

                _cn.ComandoSQL.CommandText = strSql;

                // EmpresaID and CadastroID come from the session rather than from the object
                // passed in. This pins the new row to the logged-in company and user, and .Value
                // throws if either one is null.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Path", classe.Certificado_Path));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Nome", classe.Certificado_Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Extencao", classe.Certificado_Extencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Tamanho", classe.Certificado_Tamanho));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado", classe.Certificado));
                // A null thumbprint is sent as DBNull and turned into an empty string by COALESCE
                // in the SQL, so the stored column never receives NULL from this path.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Thumbprint", (object)classe.Thumbprint ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Senha", classe.Senha));
                // A null CNPJMatriz is stored as an empty string. The other text fields are passed
                // as they are.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJMatriz", classe.CNPJMatriz ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", classe.Validade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroCertificado", classe.ErroCertificado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // The ID is cleared before the query so that a failed or empty result can be
                // recognised by 0 afterwards.
                _ConfiguracaoCertificadoID = 0;
                var Retorno = new ErrorComando();
                // Success needs both Retorno.Success and at least one row. A command that succeeds
                // but returns no row leaves the IDs unset and skips logging.
                var dt = _cn.ExecutaSelect(ref Retorno);
                if (Retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The identity value is parsed from its string form. For example, a returned
                    // 42 becomes 42L in both the instance property and the caller's object.
                    _ConfiguracaoCertificadoID = long.Parse(dt.Rows[0]["ConfiguracaoCertificadoID"].ToString());
                    classe.ConfiguracaoCertificadoID = long.Parse(dt.Rows[0]["ConfiguracaoCertificadoID"].ToString());
                    // The GUID is produced by the database, so the caller can only learn it from
                    // this OUTPUT row.
                    classe.GUID = (Guid)(dt.Rows[0]["GUID"]);

                    #region [Insert Logs]
                    try
                    {
                        var logBO = new Logs();
                        var log = new Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ConfiguracaoCertificadoID;
                        log.Tabela = "ConfiguracoesCertificado";
                        log.Tela = strItem;
                        log.Log = logs;
                        log.IP = _userBO.IP;
                        logBO.Insert(log);
                    }
                    catch
                    {
                        // Não deixa o Logs interromper o Insert!
                    }
                    #endregion
                }

                // Logging failures are swallowed in the catch above, so the returned result
                // reflects only the INSERT.
                return Retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }


        /// <summary>
        /// Updates the row that matches both classe.GUID and the session company. The log compares
        /// the company's newest configuration row with the new values, and it is written only when
        /// a row changed.
        /// </summary>
        public ErrorComando Update(ConfiguracoesCertificadoDados classe)
        {
            if (_userBO != null)
            {
                // The company's current row is read before anything else, because its thumbprint
                // is needed for the handle and its values are needed for the change log. If the
                // company has no row, OLD is null and the next line throws NullReferenceException.
                var OLD = SelectByEmpresaID();
                // The handle covers both the old and the new thumbprint, so both are held for the
                // rest of the update.
                using var runtimeCertificadoLock = CertificateRuntimeState.AcquireMany(OLD.Thumbprint, classe.Thumbprint);
                // Installation happens only when a non-blank thumbprint differs from the stored
                // one. Resending the same thumbprint skips it.
                if (!string.IsNullOrWhiteSpace(classe.Thumbprint) && classe.Thumbprint != OLD.Thumbprint)
                {
                    CertificateIdentityRepository.EnsureInstalled(classe.Thumbprint);
                }
                // The change log is computed from the values before the update, so it reflects
                // what this call is about to change.
                var logs = getLogUpdate(OLD, classe);
                // Thumbprint uses COALESCE with its own column: a null parameter keeps the stored
                // value, while an empty string overwrites it. The WHERE clause ties the update to
                // the session company, so a GUID from another company updates nothing.
                string strSql = string.Format(@"
						UPDATE ConfiguracoesCertificado SET 
						Certificado_Path = @Certificado_Path, 
						Certificado_Nome = @Certificado_Nome, 
						Certificado_Extencao = @Certificado_Extencao, 
						Certificado_Tamanho = @Certificado_Tamanho, 
						Certificado = @Certificado, 
						Thumbprint = COALESCE(@Thumbprint, Thumbprint),
                        Senha = @Senha,
						CNPJMatriz = @CNPJMatriz,
						Validade = @Validade, 
						ErroCertificado = @ErroCertificado
						WHERE GUID = @GUID
						  AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = strSql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Path", classe.Certificado_Path));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Nome", classe.Certificado_Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Extencao", classe.Certificado_Extencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado_Tamanho", classe.Certificado_Tamanho));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado", classe.Certificado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Thumbprint", (object)classe.Thumbprint ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Senha", classe.Senha));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJMatriz", classe.CNPJMatriz ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", classe.Validade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroCertificado", classe.ErroCertificado));

                // LinhasAfetadas is used below to decide whether to log. An update that matched no
                // row returns a result with 0 and writes no log.
                ErrorComando retorno = _cn.ExecutaComando();
                if (retorno.LinhasAfetadas > 0)
                {
                    #region [Insert Logs]
                    try
                    {
                        var logBO = new Logs();
                        var log = new Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        // The log's IDTabela is the ID of the row read into OLD.
                        log.IDTabela = OLD.ConfiguracaoCertificadoID;
                        log.Tabela = "ConfiguracoesCertificado";
                        log.Tela = strItem;
                        log.Log = logs;
                        log.IP = _userBO.IP;
                        logBO.Insert(log);
                    }
                    catch
                    {
                        // Não deixa o Logs interromper o Update!
                    }
                    #endregion

                }
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }


        /// <summary>
        /// Serves a server-side paged grid. The request object is filled in by the query:
        /// recordsTotal and recordsFiltered are written back into it when at least one row is
        /// returned. Returns null when there is no user and an empty list when nothing matches.
        /// </summary>
        public List<ConfiguracoesCertificadoDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<ConfiguracoesCertificadoDados> lista = new List<ConfiguracoesCertificadoDados>();

                StringBuilder strSql = new StringBuilder();

                // The Ativo filter is built as literal SQL text. Only values that parse as long
                // reach the query, which keeps the text numeric.
                string Ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // Example: a search value of "1, 0,x" is split into "1", " 0" and "x";
                        // after trimming, only "1" and "0" pass TryParse, giving "1,0". If nothing
                        // survives, Ativo stays empty and no filter is added.
                        Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
                    }
                }
                // For example, "1,0" becomes " AND Ativo in (1,0)", and an empty string adds no
                // condition.
                Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

                // The same FROM/WHERE text is used for the total count and for the page, so both
                // apply identical filters. A @Certificado_Path of "" matches every non-null path,
                // because LIKE '%' + '' + '%' becomes LIKE '%%'.
                var FromWhere = @$"       FROM ConfiguracoesCertificado WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {Ativo}
                                AND (@Certificado_Path IS NULL OR Certificado_Path LIKE '%' + @Certificado_Path + '%' )
                                ";

                // The total is counted only when the caller sends recordsTotal = 0. Any other
                // value is reused as it is, which saves the extra COUNT on later pages.
                if (datatable.recordsTotal == 0)
                {
                    strSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    strSql.AppendLine(FromWhere + "); ");
                }
                // Each row carries two counts. QuantidadeTotal is either the declared variable or
                // the caller's number written in as a literal. COUNT_BIG(1) OVER() is evaluated
                // before OFFSET/FETCH, so it counts every filtered row, not just the rows on this
                // page.
                strSql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoCertificadoID, GUID, EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho, Certificado, Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID, DataCadastro
                {FromWhere}");


                // Only the first sort entry is used. Any further sort columns sent by the grid are
                // ignored.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    // order.column is an index into the columns list sent by the grid, not a
                    // column name.
                    var column = datatable.columns[order.column];
                    string coluna = column.data;
                    // A grid column bound to GUID is sorted by ConfiguracaoCertificadoID instead.
                    if (column.data == "GUID")
                    {
                        coluna = "ConfiguracaoCertificadoID";
                    }
                    // The column name is placed directly into ORDER BY, so only names in this list
                    // are accepted. Any other name, including Senha, falls back to
                    // ConfiguracaoCertificadoID.
                    string[] colunasPermitidas = { "ConfiguracaoCertificadoID", "EmpresaID", "Certificado_Path", "Certificado_Nome", "Certificado_Extencao", "Certificado_Tamanho", "Certificado", "Thumbprint", "CNPJMatriz", "Validade", "ErroCertificado", "CadastroID", "DataCadastro" };
                    if (!colunasPermitidas.Contains(coluna))
                    {
                        coluna = "ConfiguracaoCertificadoID";
                    }
                    // Only "asc" in any letter case sorts ascending. Any other value, including
                    // null or empty, gives DESC.
                    string direcao = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    // Paging is zero-based. For example, start = 20 and length = 10 return rows 21
                    // through 30 of the sorted result.
                    strSql.AppendLine($"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

                }
                else
                {
                    // With no sort requested, ORDER BY 1 sorts by the first selected column. That
                    // column holds the same total on every row, so the page order is not defined
                    // by any row value.
                    strSql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = strSql.ToString();

                // AddWithValue infers the SQL type from the value. A null EmpresaID is passed as a
                // null object.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");
                // A null column search is sent as "", which matches every non-null path as
                // described above. A non-null value is trimmed; for example, " abc " searches LIKE
                // '%abc%'.
                _cn.ComandoSQL.Parameters.AddWithValue("@Certificado_Path", datatable.columns.Find(x => x.data == "Certificado_Path").search.value == null ? "" : datatable.columns.Find(x => x.data == "Certificado_Path").search.value.Trim() ?? "");
                
                ErrorComando Retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref Retorno);
                // The paging counts are written back only when the page has rows. An empty page
                // leaves recordsTotal and recordsFiltered as the caller sent them.
                if (Retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow item in dt.Rows)
                    {
                        var c = new ConfiguracoesCertificadoDados();
                        c.ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString());
                        c.GUID = (Guid)(item["GUID"]);
                        c.EmpresaID = (int)item["EmpresaID"];
                        c.Certificado_Path = item["Certificado_Path"].ToString();
                        c.Certificado_Nome = item["Certificado_Nome"].ToString();
                        c.Certificado_Extencao = item["Certificado_Extencao"].ToString();
                        c.Certificado_Tamanho = (long)item["Certificado_Tamanho"];
                        c.Thumbprint = item["Thumbprint"].ToString();
                        c.Certificado = item["Certificado"].ToString();
                        c.Senha = item["Senha"].ToString();
                        c.CNPJMatriz = item["CNPJMatriz"].ToString();
                        // A NULL Validade comes back as DBNull, whose string form is "", so it
                        // maps to null. Any other value is unboxed as DateTime.
                        c.Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"];
                        c.ErroCertificado = item["ErroCertificado"].ToString();
                        c.CadastroID = (int)item["CadastroID"];
                        c.DataCadastro = (DateTime)item["DataCadastro"];
                        lista.Add(c);
                    }

                    // The counts are read from the first row, because every row of the result
                    // carries the same two values.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                }

                // The rows are added to the list in the order the SQL sorted them.
                return lista;
            }
            else
                return null;
        }

        /// <summary>
        /// Looks up a row by its numeric ID without adding the session company as a filter. A user
        /// is still required, and the method returns null when there is no user or no matching row.
        /// </summary>
        public ConfiguracoesCertificadoDados SelectByID(long ConfiguracaoCertificadoID)
        {
            if (_userBO != null)
            {
                // Of the single-row lookups, this is the only query whose WHERE clause does not
                // include EmpresaID.
                string strSql = string.Format(@"
				SELECT ConfiguracaoCertificadoID, GUID, EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho, 
				Certificado, Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID, DataCadastro
			    FROM ConfiguracoesCertificado WITH (NOLOCK)  
				WHERE ConfiguracaoCertificadoID = @ConfiguracaoCertificadoID");
                _cn.ComandoSQL.CommandText = strSql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoCertificadoID", ConfiguracaoCertificadoID));

                ErrorComando Retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref Retorno);
                if (Retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    return new ConfiguracoesCertificadoDados()
                    {
                        ConfiguracaoCertificadoID = long.Parse(dt.Rows[0]["ConfiguracaoCertificadoID"].ToString()),
                        GUID = (Guid)(dt.Rows[0]["GUID"]),
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Certificado_Path = dt.Rows[0]["Certificado_Path"].ToString(),
                        Certificado_Nome = dt.Rows[0]["Certificado_Nome"].ToString(),
                        Certificado_Extencao = dt.Rows[0]["Certificado_Extencao"].ToString(),
                        Certificado_Tamanho = (long)dt.Rows[0]["Certificado_Tamanho"],
                        Thumbprint = dt.Rows[0]["Thumbprint"].ToString(),
                        Certificado = dt.Rows[0]["Certificado"].ToString(),
                        Senha = dt.Rows[0]["Senha"].ToString(),
                        CNPJMatriz = dt.Rows[0]["CNPJMatriz"].ToString(),
                        Validade = dt.Rows[0]["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["Validade"],
                        ErroCertificado = dt.Rows[0]["ErroCertificado"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    };
                }

                return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Fetches one row by GUID inside the session company. A GUID that belongs to another
        /// company returns null, just like a missing one.
        /// </summary>
        public ConfiguracoesCertificadoDados SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                // The GUID and the company must both match, so this lookup cannot read another
                // company's row even when the GUID is known.
                string strSql = string.Format(@"
				SELECT ConfiguracaoCertificadoID, GUID, EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho, 
				Certificado, Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID, DataCadastro
			    FROM ConfiguracoesCertificado WITH (NOLOCK)
				WHERE GUID = @GUID
				  AND EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = strSql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                ErrorComando Retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref Retorno);
                if (Retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    return new ConfiguracoesCertificadoDados()
                    {
                        ConfiguracaoCertificadoID = long.Parse(dt.Rows[0]["ConfiguracaoCertificadoID"].ToString()),
                        GUID = (Guid)(dt.Rows[0]["GUID"]),
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Certificado_Path = dt.Rows[0]["Certificado_Path"].ToString(),
                        Certificado_Nome = dt.Rows[0]["Certificado_Nome"].ToString(),
                        Certificado_Extencao = dt.Rows[0]["Certificado_Extencao"].ToString(),
                        Certificado_Tamanho = (long)dt.Rows[0]["Certificado_Tamanho"],
                        Thumbprint = dt.Rows[0]["Thumbprint"].ToString(),
                        Certificado = dt.Rows[0]["Certificado"].ToString(),
                        Senha = dt.Rows[0]["Senha"].ToString(),
                        CNPJMatriz = dt.Rows[0]["CNPJMatriz"].ToString(),
                        Validade = dt.Rows[0]["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["Validade"],
                        ErroCertificado = dt.Rows[0]["ErroCertificado"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    };
                }

                return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Retorna a configuração de certificado mais recente da empresa atual da sessão.
        /// </summary>
        public ConfiguracoesCertificadoDados SelectByEmpresaID()
        {
            // A null EmpresaID becomes 0 through GetValueOrDefault, and the overload below returns
            // null for 0.
            if (_userBO != null)
                return SelectByEmpresaID((long)_userBO.EmpresaID.GetValueOrDefault());
            return null;
        }

        /// <summary>
        /// Works without a session user. Any company ID greater than zero can be queried directly.
        /// </summary>
        public ConfiguracoesCertificadoDados SelectByEmpresaID(long empresaID)
        {
            // Zero or negative IDs return null without querying. For example, an ID of 0 taken
            // from a null session company ends here.
            if (empresaID <= 0)
                return null;

            // TOP (1) combined with descending ID picks the highest ConfiguracaoCertificadoID, so
            // a company with several rows always gets its newest one.
            string strSql = string.Format(@"
			SELECT TOP (1) ConfiguracaoCertificadoID, GUID, EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho,
			Certificado, Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID, DataCadastro
		    FROM ConfiguracoesCertificado WITH (NOLOCK)
			WHERE EmpresaID = @EmpresaID
                ORDER BY ConfiguracaoCertificadoID DESC");
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            ErrorComando Retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Retorno);
            if (Retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return new ConfiguracoesCertificadoDados()
                {
                    ConfiguracaoCertificadoID = long.Parse(dt.Rows[0]["ConfiguracaoCertificadoID"].ToString()),
                    GUID = (Guid)(dt.Rows[0]["GUID"]),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Certificado_Path = dt.Rows[0]["Certificado_Path"].ToString(),
                    Certificado_Nome = dt.Rows[0]["Certificado_Nome"].ToString(),
                    Certificado_Extencao = dt.Rows[0]["Certificado_Extencao"].ToString(),
                    Certificado_Tamanho = (long)dt.Rows[0]["Certificado_Tamanho"],
                    Thumbprint = dt.Rows[0]["Thumbprint"].ToString(),
                    Certificado = dt.Rows[0]["Certificado"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    CNPJMatriz = dt.Rows[0]["CNPJMatriz"].ToString(),
                    Validade = dt.Rows[0]["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["Validade"],
                    ErroCertificado = dt.Rows[0]["ErroCertificado"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
            }

            return null;
        }

        /// <summary>
        /// Indica se existe configuração A1 para a empresa autenticada da sessão atual.
        /// Os parâmetros do comando são explicitamente limpos porque <see cref="Connection"/>
        /// reutiliza o mesmo objeto de comando entre consultas subsequentes.
        /// </summary>
        public bool ExisteParaEmpresaAutenticada()
        {
            // This method throws instead of returning false, so that "no session company" is not
            // mistaken for "no certificate configured".
            if (_userBO is null || _userBO.EmpresaID <= 0)
                throw new InvalidOperationException("A empresa autenticada é obrigatória para consultar o certificado A1.");

            // Parameters left by an earlier call are removed before the query, so @EmpresaID is
            // not added twice.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // READCOMMITTEDLOCK reads only committed rows, whereas the other lookups use NOLOCK. A
            // configuration that is still being written is therefore not counted here.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1) CAST(1 AS bit) AS Configurado
                  FROM ConfiguracoesCertificado WITH (READCOMMITTEDLOCK)
                 WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            try
            {
                ErrorComando retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref retorno);

                // A failed query raises DataException carrying the connection's message, or a
                // fixed text when the message is blank, so the caller can tell a failed query
                // apart from a company that has no row.
                if (!retorno.Success || dt is null)
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? "Falha ao consultar a configuração do certificado A1."
                        : retorno.Mensagem);

                // One row means configured. Zero rows returns false.
                return dt.Rows.Count > 0;
            }
            finally
            {
                // The finally block clears the parameters whether the query succeeds or throws, so
                // the next call on this instance starts with none.
                _cn.ComandoSQL.Parameters.Clear();
            }
        }

        /// <summary>
        /// Lists rows whose Certificado text is empty or whitespace and whose company is not
        /// cancelled. The result is an empty list on failure or when nothing matches, and null only
        /// when there is no user.
        /// </summary>
        public List<ConfiguracoesCertificadoDados> SelectByInstalarCertificados()
        {
            if (_userBO == null)
                return null;

            // The query is not filtered by the session company, so rows from every company are
            // returned, ordered by ID. A NULL Cancelada counts as not cancelled through ISNULL.
            const string strSql = @"
                SELECT cc.ConfiguracaoCertificadoID, cc.GUID, cc.EmpresaID, cc.Certificado_Path, cc.Certificado_Nome,
                       cc.Certificado_Extencao, cc.Certificado_Tamanho, cc.Certificado, cc.Thumbprint, cc.Senha, cc.CNPJMatriz, cc.Validade,
                       cc.ErroCertificado, cc.CadastroID, cc.DataCadastro
                  FROM ConfiguracoesCertificado cc WITH (NOLOCK)
                  INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                 WHERE ISNULL(LTRIM(RTRIM(cc.Certificado)), '') = ''
                   AND ISNULL(e.Cancelada, 0) = 0
                 ORDER BY cc.ConfiguracaoCertificadoID";

            // The command type is set explicitly on the shared command before the text is
            // assigned.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // A failed query and an empty result both give an empty list, so the caller cannot
            // tell them apart.
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
                return new List<ConfiguracoesCertificadoDados>();

            var lista = new List<ConfiguracoesCertificadoDados>();
            foreach (DataRow item in dt.Rows)
            {
                lista.Add(new ConfiguracoesCertificadoDados()
                {
                    ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString()),
                    GUID = (Guid)(item["GUID"]),
                    EmpresaID = (int)item["EmpresaID"],
                    Certificado_Path = item["Certificado_Path"].ToString(),
                    Certificado_Nome = item["Certificado_Nome"].ToString(),
                    Certificado_Extencao = item["Certificado_Extencao"].ToString(),
                    Certificado_Tamanho = (long)item["Certificado_Tamanho"],
                    Thumbprint = item["Thumbprint"].ToString(),
                    Certificado = item["Certificado"].ToString(),
                    Senha = item["Senha"].ToString(),
                    CNPJMatriz = item["CNPJMatriz"].ToString(),
                    Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"],
                    ErroCertificado = item["ErroCertificado"].ToString(),
                    CadastroID = (int)item["CadastroID"],
                    DataCadastro = (DateTime)item["DataCadastro"],
                });
            }

            return lista;
        }

        /// <summary>
        /// Lists rows from every company whose Validade is before the current server time and whose
        /// Certificado text is non-blank and not one of the listed marker texts. Company
        /// cancellation is not checked here.
        /// </summary>
        public List<ConfiguracoesCertificadoDados> SelectByCertificadosVencidos()
        {
            if (_userBO == null)
                return null;

            // GETDATE() includes the time of day, so a certificate that expires later today is not
            // yet listed. Rows with a NULL Validade are always excluded.
            const string strSql = @"
                SELECT cc.ConfiguracaoCertificadoID, cc.GUID, cc.EmpresaID, cc.Certificado_Path, cc.Certificado_Nome,
                       cc.Certificado_Extencao, cc.Certificado_Tamanho, cc.Certificado, cc.Thumbprint, cc.Senha, cc.CNPJMatriz, cc.Validade,
                       cc.ErroCertificado, cc.CadastroID, cc.DataCadastro
                  FROM ConfiguracoesCertificado cc WITH (NOLOCK)
                  INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                 WHERE cc.Validade IS NOT NULL
                   AND cc.Validade < GETDATE()
                   AND ISNULL(LTRIM(RTRIM(cc.Certificado)), '') <> ''
                   AND cc.Certificado NOT IN ('Certificado Removido', 'Certificado Vencido e Removido', 'Senha invalida.', 'Senha invalida')
                 ORDER BY cc.ConfiguracaoCertificadoID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // A failed query gives an empty list, the same as a query with no matches.
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
                return new List<ConfiguracoesCertificadoDados>();

            var lista = new List<ConfiguracoesCertificadoDados>();
            foreach (DataRow item in dt.Rows)
            {
                lista.Add(new ConfiguracoesCertificadoDados()
                {
                    ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString()),
                    GUID = (Guid)(item["GUID"]),
                    EmpresaID = (int)item["EmpresaID"],
                    Certificado_Path = item["Certificado_Path"].ToString(),
                    Certificado_Nome = item["Certificado_Nome"].ToString(),
                    Certificado_Extencao = item["Certificado_Extencao"].ToString(),
                    Certificado_Tamanho = (long)item["Certificado_Tamanho"],
                    Thumbprint = item["Thumbprint"].ToString(),
                    Certificado = item["Certificado"].ToString(),
                    Senha = item["Senha"].ToString(),
                    CNPJMatriz = item["CNPJMatriz"].ToString(),
                    Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"],
                    ErroCertificado = item["ErroCertificado"].ToString(),
                    CadastroID = (int)item["CadastroID"],
                    DataCadastro = (DateTime)item["DataCadastro"],
                });
            }

            return lista;
        }

        /// <summary>
        /// Lists certificates from non-cancelled companies that have a non-blank EmailContato and
        /// whose Validade date falls in a window around today. The results are sorted so that the
        /// earliest Validade comes first.
        /// </summary>
        public List<ConfiguracoesCertificadoDados> SelectByCertificadosEmAvisoValidade()
        {
            if (_userBO == null)
                return null;

            // The window is compared by date only. If today is day D, a Validade on D-5 or on D+60
            // is included and one on D-6 or D+61 is not. The listed marker texts are excluded
            // after trimming, while 'Certificado Vencido e Removido' rows stay in.
            const string strSql = @"
                SELECT cc.ConfiguracaoCertificadoID, cc.GUID, cc.EmpresaID, cc.Certificado_Path, cc.Certificado_Nome,
                       cc.Certificado_Extencao, cc.Certificado_Tamanho, cc.Certificado, cc.Thumbprint, cc.Senha, cc.CNPJMatriz, cc.Validade,
                       cc.ErroCertificado, cc.CadastroID, cc.DataCadastro
                  FROM ConfiguracoesCertificado cc WITH (NOLOCK)
                  INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                 WHERE cc.Validade IS NOT NULL
                   AND CAST(cc.Validade AS DATE) BETWEEN DATEADD(DAY, -5, CAST(GETDATE() AS DATE))
                                                     AND DATEADD(DAY, 60, CAST(GETDATE() AS DATE))
                   AND ISNULL(e.Cancelada, 0) = 0
                   AND ISNULL(LTRIM(RTRIM(e.EmailContato)), '') <> ''
                   AND (
                        ISNULL(LTRIM(RTRIM(cc.Certificado)), '') <> ''
                        OR cc.Certificado = 'Certificado Vencido e Removido'
                   )
                   AND ISNULL(LTRIM(RTRIM(cc.Certificado)), '') NOT IN ('Certificado Removido', 'Senha invalida.', 'Senha invalida')
                 ORDER BY cc.Validade, cc.ConfiguracaoCertificadoID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
                return new List<ConfiguracoesCertificadoDados>();

            var lista = new List<ConfiguracoesCertificadoDados>();
            foreach (DataRow item in dt.Rows)
            {
                lista.Add(new ConfiguracoesCertificadoDados()
                {
                    ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString()),
                    GUID = (Guid)(item["GUID"]),
                    EmpresaID = (int)item["EmpresaID"],
                    Certificado_Path = item["Certificado_Path"].ToString(),
                    Certificado_Nome = item["Certificado_Nome"].ToString(),
                    Certificado_Extencao = item["Certificado_Extencao"].ToString(),
                    Certificado_Tamanho = (long)item["Certificado_Tamanho"],
                    Thumbprint = item["Thumbprint"].ToString(),
                    Certificado = item["Certificado"].ToString(),
                    Senha = item["Senha"].ToString(),
                    CNPJMatriz = item["CNPJMatriz"].ToString(),
                    Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"],
                    ErroCertificado = item["ErroCertificado"].ToString(),
                    CadastroID = (int)item["CadastroID"],
                    DataCadastro = (DateTime)item["DataCadastro"],
                });
            }

            return lista;
        }

        /// <summary>
        /// Lista certificados ainda configurados para empresas canceladas.
        /// </summary>
        public List<ConfiguracoesCertificadoDados> SelectByCertificadosEmpresasCanceladas()
        {
            // Returns null only when there is no user. A failed query or no matches gives an empty
            // list.
            if (_userBO == null)
                return null;

            // Matches only companies whose Cancelada flag is exactly 1 and whose Certificado text
            // is non-blank and not one of the marker texts. The query covers every company and
            // does not use the session company.
            const string strSql = @"
                SELECT cc.ConfiguracaoCertificadoID, cc.GUID, cc.EmpresaID, cc.Certificado_Path, cc.Certificado_Nome,
                       cc.Certificado_Extencao, cc.Certificado_Tamanho, cc.Certificado, cc.Thumbprint, cc.Senha, cc.CNPJMatriz, cc.Validade,
                       cc.ErroCertificado, cc.CadastroID, cc.DataCadastro
                  FROM ConfiguracoesCertificado cc WITH (NOLOCK)
                  INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                 WHERE ISNULL(e.Cancelada, 0) = 1
                   AND ISNULL(LTRIM(RTRIM(cc.Certificado)), '') <> ''
                   AND cc.Certificado NOT IN ('Certificado Removido', 'Certificado Vencido e Removido', 'Senha invalida.', 'Senha invalida')
                 ORDER BY cc.ConfiguracaoCertificadoID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
                return new List<ConfiguracoesCertificadoDados>();

            var lista = new List<ConfiguracoesCertificadoDados>();
            foreach (DataRow item in dt.Rows)
            {
                lista.Add(new ConfiguracoesCertificadoDados()
                {
                    ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString()),
                    GUID = (Guid)(item["GUID"]),
                    EmpresaID = (int)item["EmpresaID"],
                    Certificado_Path = item["Certificado_Path"].ToString(),
                    Certificado_Nome = item["Certificado_Nome"].ToString(),
                    Certificado_Extencao = item["Certificado_Extencao"].ToString(),
                    Certificado_Tamanho = (long)item["Certificado_Tamanho"],
                    Thumbprint = item["Thumbprint"].ToString(),
                    Certificado = item["Certificado"].ToString(),
                    Senha = item["Senha"].ToString(),
                    CNPJMatriz = item["CNPJMatriz"].ToString(),
                    Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"],
                    ErroCertificado = item["ErroCertificado"].ToString(),
                    CadastroID = (int)item["CadastroID"],
                    DataCadastro = (DateTime)item["DataCadastro"],
                });
            }

            return lista;
        }

        /// <summary>
        /// Sets Certificado and Validade on a row chosen by ID and resets ErroCertificado to an
        /// empty string. Returns true when at least one row changed. There is no company filter,
        /// and the session user is only checked for null.
        /// </summary>
        public bool UpdateCertificadoA1(long ConfiguracaoCertificadoID, string Certificado, DateTime Validade)
        {
            if (_userBO == null)
                return false;

            // ErroCertificado is overwritten with '' on every call, so any earlier error text for
            // the row is cleared.
            const string strSql = @"
                UPDATE ConfiguracoesCertificado
                   SET Certificado = @Certificado,
                       Validade = @Validade,
                       ErroCertificado = ''
                 WHERE ConfiguracaoCertificadoID = @ConfiguracaoCertificadoID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoCertificadoID", ConfiguracaoCertificadoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado", Certificado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", Validade));

            // A missing ID returns false. This method writes no log.
            return _cn.ExecutaComando().LinhasAfetadas > 0;
        }

        /// <summary>
        /// Same as the overload above, except that the caller supplies ErroCertificado instead of
        /// having it cleared.
        /// </summary>
        public bool UpdateCertificadoA1(long ConfiguracaoCertificadoID, string Certificado, string ErroCertificado, DateTime Validade)
        {
            if (_userBO == null)
                return false;

            // All three columns are replaced together. Passing an empty ErroCertificado gives the
            // same result as the other overload.
            const string strSql = @"
                UPDATE ConfiguracoesCertificado
                   SET Certificado = @Certificado,
                       Validade = @Validade,
                       ErroCertificado = @ErroCertificado
                 WHERE ConfiguracaoCertificadoID = @ConfiguracaoCertificadoID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoCertificadoID", ConfiguracaoCertificadoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Certificado", Certificado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", Validade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroCertificado", ErroCertificado));

            return _cn.ExecutaComando().LinhasAfetadas > 0;
        }
        public List<ConfiguracoesCertificadoDados> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                string strSql = string.Format(@"
				SELECT ConfiguracaoCertificadoID, GUID, EmpresaID, Certificado_Path, Certificado_Nome, Certificado_Extencao, Certificado_Tamanho, 
				Certificado, Thumbprint, Senha, CNPJMatriz, Validade, ErroCertificado, CadastroID, DataCadastro
			    FROM ConfiguracoesCertificado WITH (NOLOCK)
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = strSql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando Retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref Retorno);
                if (Retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    var lista = new List<ConfiguracoesCertificadoDados>();
                    foreach (DataRow item in dt.Rows)
                    {
                        var c = new ConfiguracoesCertificadoDados();
                        c.ConfiguracaoCertificadoID = long.Parse(item["ConfiguracaoCertificadoID"].ToString());
                        c.GUID = (Guid)(item["GUID"]);
                        c.EmpresaID = (int)item["EmpresaID"];
                        c.Certificado_Path = item["Certificado_Path"].ToString();
                        c.Certificado_Nome = item["Certificado_Nome"].ToString();
                        c.Certificado_Extencao = item["Certificado_Extencao"].ToString();
                        c.Certificado_Tamanho = (long)item["Certificado_Tamanho"];
                        c.Thumbprint = item["Thumbprint"].ToString();
                        c.Certificado = item["Certificado"].ToString();
                        c.Senha = item["Senha"].ToString();
                        c.CNPJMatriz = item["CNPJMatriz"].ToString();
                        c.Validade = item["Validade"].ToString() == "" ? (DateTime?)null : (DateTime)item["Validade"];
                        c.ErroCertificado = item["ErroCertificado"].ToString();
                        c.CadastroID = (int)item["CadastroID"];
                        c.DataCadastro = (DateTime)item["DataCadastro"];
                        lista.Add(c);
                    }
                    return lista;
                }

                return null;
            }
            else
                return null;
        }
        #endregion

        #region [Logs]
        /// <summary>
        /// Returns the fixed delete message, "&lt;strItem&gt; excluída.".
        /// </summary>
        string getLogDelete()
        {
            var log = new System.Text.StringBuilder();
            log.Append(strItem + " excluída.");
            return log.ToString();
        }

        /// <summary>
        /// Returns the fixed insert message, "&lt;strItem&gt; inserida.".
        /// </summary>
        string getLogInsert()
        {
            var log = new System.Text.StringBuilder();
            log.Append(strItem + " inserida.");
            return log.ToString();
        }

        /// <summary>
        /// Builds one line per changed field. Path, name and password changes are logged without
        /// their values, while the other fields show the old and new values. Both objects must be
        /// non-null, and Thumbprint is not compared.
        /// </summary>
        string getLogUpdate(ConfiguracoesCertificadoDados OLD, ConfiguracoesCertificadoDados NEW)
        {
            var log = new System.Text.StringBuilder();
            // String fields are compared with != (ordinal), so a change only in letter case or in
            // surrounding spaces still counts as a change.
            if (OLD.Certificado_Path != NEW.Certificado_Path)
                log.Append("Arquivo do certificado alterado.\n");
            if (OLD.Certificado_Nome != NEW.Certificado_Nome)
                log.Append("Nome do arquivo do certificado alterado.\n");
            // Messages with values use the lower-cased strItem. For example, an extension changing
            // from "pfx" to "p12" logs "Certificado_Extencao do configurações de certificado
            // digital alterado de 'pfx' para 'p12'.".
            if (OLD.Certificado_Extencao != NEW.Certificado_Extencao)
                log.Append("Certificado_Extencao do " + strItem.ToLower() + " alterado de '" + OLD.Certificado_Extencao + "' para '" + NEW.Certificado_Extencao + "'.\n");
            if (OLD.Certificado_Tamanho != NEW.Certificado_Tamanho)
                log.Append("Certificado_Tamanho do " + strItem.ToLower() + " alterado de '" + OLD.Certificado_Tamanho + "' para '" + NEW.Certificado_Tamanho + "'.\n");
            if (OLD.Certificado != NEW.Certificado)
                log.Append("Certificado do " + strItem.ToLower() + " alterado de '" + OLD.Certificado + "' para '" + NEW.Certificado + "'.\n");
            if (OLD.Senha != NEW.Senha)
                log.Append("Senha do certificado alterada.\n");
            if (OLD.CNPJMatriz != NEW.CNPJMatriz)
                log.Append("CNPJMatriz do " + strItem.ToLower() + " alterado de '" + OLD.CNPJMatriz + "' para '" + NEW.CNPJMatriz + "'.\n");
            // Validade is compared as DateTime? values, so null against a date counts as a change,
            // and a null value appears as '' inside the message.
            if (OLD.Validade != NEW.Validade)
                log.Append("Validade do " + strItem.ToLower() + " alterado de '" + OLD.Validade + "' para '" + NEW.Validade + "'.\n");
            if (OLD.ErroCertificado != NEW.ErroCertificado)
                log.Append("ErroCertificado do " + strItem.ToLower() + " alterado de '" + OLD.ErroCertificado + "' para '" + NEW.ErroCertificado + "'.\n");
            // The header is added only when at least one line was written. With no changes the
            // method returns "", and Update still logs that empty text if the command affected a
            // row.
            if (log.ToString() != "")
                log.Insert(0, strItem + " alterada:\n");
            return log.ToString();
        }

        #endregion
    }
}
