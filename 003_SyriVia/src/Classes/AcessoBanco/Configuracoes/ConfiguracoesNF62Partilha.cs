/*
 * Reads and writes rows of the ConfiguracoesNF62Partilha table for the company of the user passed
 * to the constructor, and adds an entry to Logs after each successful insert, update or delete.
 * Every public method first checks that user object: without it the writes return an ErrorComando
 * with LinhasAfetadas -1, and the reads return null. All SQL goes through the one Connection made
 * in the constructor; each method sets CommandText on its shared ComandoSQL, adds its parameters,
 * then calls ExecutaComando or ExecutaSelect. Update and Delete first load the current row with
 * SelectByID, both to stop on ids outside the user's company and to build the log text before the
 * row changes. Failures while writing the log are swallowed, so the returned ErrorComando reflects
 * only the data command.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Configuracoes;
using System.Linq;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    /// <summary>
    /// Each instance holds its own connection and user, so one instance serves the caller that
    /// created it.
    /// </summary>
    public class ConfiguracoesNF62Partilha
    {
        /// <summary>
        /// Shared by every method; SelectByID runs on it inside Update and Delete before those
        /// methods set their own command text and parameters.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP; a null value makes every public method stop at its
        /// first check.
        /// </summary>
        UsuarioBO _userBO;
        /// <summary>
        /// Holds the identity returned by the last Insert; Insert resets it to 0 first, so it stays
        /// 0 when the insert returns no row.
        /// </summary>
        int _configuracoesNF62PartilhaID;
        public int _ConfiguracoesNF62PartilhaID
        {
            get
            {
                return _configuracoesNF62PartilhaID;
            }
            set
            {
                _configuracoesNF62PartilhaID = value;
            }
        }

        /// <summary>
        /// Label used at the start of each log message built by the getLog helpers.
        /// </summary>
        private string strItem = "ConfiguracoesNF62Partilha";

        /// <summary>
        /// The user is optional here, but no query or write runs until one is supplied.
        /// </summary>
        public ConfiguracoesNF62Partilha(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Returns LinhasAfetadas 0 and Success false, with no message, when the id does not exist
        /// for the user's company, because SelectByID filters on EmpresaID too.
        /// </summary>
        public ErrorComando Delete(long ConfiguracoesNF62PartilhaID)
        {
            if (_userBO != null)
            {
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha configuracoesNF62Partilha = SelectByID(ConfiguracoesNF62PartilhaID);
                if (configuracoesNF62Partilha == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false };
                // The log text is built from the row read before deletion, since after the DELETE
                // the UFDest value can no longer be read.
                string LOG = getLogDelete(configuracoesNF62Partilha.UFDest);

                // The EmpresaID condition limits the delete to the user's own company even if the
                // id belongs to another one.
                string comandoSQL = string.Format(@"DELETE FROM ConfiguracoesNF62Partilha WHERE @ConfiguracoesNF62PartilhaID = ConfiguracoesNF62PartilhaID AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracoesNF62PartilhaID", ConfiguracoesNF62PartilhaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                ErrorComando error = _cn.ExecutaComando();

                // A log entry is written only when a row was actually removed; zero affected rows
                // return the ErrorComando untouched.
                if (error.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is caught and ignored, so the result of
                    // the delete is returned anyway.
                    try
                    {
                        Logs logBO = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = configuracoesNF62Partilha.ConfiguracoesNF62PartilhaID;
                        logs.Tabela = "ConfiguracoesNF62Partilha";
                        logs.Tela = "ConfiguracoesNF62Partilha";
                        logs.Log = LOG;
                        logs.IP = _userBO.IP;
                        logBO.Insert(logs);
                    }
                    catch { }
                }
                return error;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Fills the new identity back into classe.ConfiguracoesNF62PartilhaID and into the
        /// _ConfiguracoesNF62PartilhaID property when the insert returns a row.
        /// </summary>
        public ErrorComando Insert(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha classe)
        {
            if (_userBO != null)
            {
                // The log text uses UFDest as the name shown, e.g. "ConfiguracoesNF62Partilha 'SP'
                // inserido." for UFDest "SP".
                string LOG = getLogInsert(classe.UFDest);

                // The OUTPUT INSERTED clause makes the INSERT return the new identity as a result
                // row, which is why the command runs through ExecutaSelect below.
                string comandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNF62Partilha", "ConfiguracoesNF62PartilhaID", string.Format(@"
					INSERT INTO ConfiguracoesNF62Partilha 
					(ConfiguracaoID, EmpresaID, UFDest, IEUFDest, AliquotaICMSDest, AliquotaFCPDest, CadastroID) 
					OUTPUT INSERTED.ConfiguracoesNF62PartilhaID 
					VALUES 
					(@ConfiguracaoID, @EmpresaID, @UFDest, @IEUFDest, @AliquotaICMSDest, @AliquotaFCPDest, @CadastroID)
					"));

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoID", classe.ConfiguracaoID));
                // EmpresaID and CadastroID come from the logged user, not from classe, so any
                // values set on the object for these are ignored.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFDest", classe.UFDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEUFDest", classe.IEUFDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMSDest", classe.AliquotaICMSDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaFCPDest", classe.AliquotaFCPDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset before running so a failed insert leaves 0 rather than the id of an
                // earlier call.
                _configuracoesNF62PartilhaID = 0;
                ErrorComando error = new ErrorComando();
                DataTable data = _cn.ExecutaSelect(ref error);
                if (error.Success && data != null && data.Rows.Count > 0)
                {
                    // The value is parsed from its text form, so the column can arrive as any
                    // numeric type that prints as an integer.
                    _configuracoesNF62PartilhaID = int.Parse(data.Rows[0]["ConfiguracoesNF62PartilhaID"].ToString());
                    classe.ConfiguracoesNF62PartilhaID = int.Parse(data.Rows[0]["ConfiguracoesNF62PartilhaID"].ToString());

                    try
                    {
                        Logs logBO = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.ConfiguracoesNF62PartilhaID;
                        logs.Tabela = "ConfiguracoesNF62Partilha";
                        logs.Tela = "ConfiguracoesNF62Partilha";
                        logs.Log = LOG;
                        logs.IP = _userBO.IP;
                        logBO.Insert(logs);
                    }
                    catch { }
                }
                return error;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Stops with LinhasAfetadas 0 and Success false when SelectByID finds no row for this id
        /// in the user's company.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha classe)
        {
            if (_userBO != null)
            {
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha configuracoesNF62Partilha = SelectByID(classe.ConfiguracoesNF62PartilhaID);
                if (configuracoesNF62Partilha == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false };
                // Compares the stored row with the incoming one now, before the UPDATE runs, so
                // the log records old and new values.
                string LOG = getLogUpdate(configuracoesNF62Partilha, classe);

                // All columns are overwritten, including CadastroID and DataCadastro, so classe
                // must carry their current values or they change too.
                string comandoSQL = string.Format(@"
						UPDATE ConfiguracoesNF62Partilha SET 
						ConfiguracaoID = @ConfiguracaoID, 
						EmpresaID = @EmpresaID, 
						UFDest = @UFDest, 
						IEUFDest = @IEUFDest, 
						AliquotaICMSDest = @AliquotaICMSDest, 
						AliquotaFCPDest = @AliquotaFCPDest, 
						CadastroID = @CadastroID, 
						DataCadastro = @DataCadastro
						WHERE ConfiguracoesNF62PartilhaID = @ConfiguracoesNF62PartilhaID AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoID", classe.ConfiguracaoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFDest", classe.UFDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEUFDest", classe.IEUFDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMSDest", classe.AliquotaICMSDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaFCPDest", classe.AliquotaFCPDest));
                // Unlike Insert, CadastroID here is taken from classe rather than from the logged
                // user.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracoesNF62PartilhaID", classe.ConfiguracoesNF62PartilhaID));

                ErrorComando error = _cn.ExecutaComando();

                // As in Delete, the log is written only when the UPDATE changed at least one row.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logBO = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        // The log points to the id of the row read before the update, which equals
                        // the id used in the WHERE clause.
                        logs.IDTabela = configuracoesNF62Partilha.ConfiguracoesNF62PartilhaID;
                        logs.Tabela = "ConfiguracoesNF62Partilha";
                        logs.Tela = "ConfiguracoesNF62Partilha";
                        logs.Log = LOG;
                        logs.IP = _userBO.IP;
                        logBO.Insert(logs);
                    }
                    catch { }
                }
                return error;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }


        /// <summary>
        /// Returns one page of the company's rows for a paged grid and writes recordsTotal and
        /// recordsFiltered back into the datatable model passed in.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> lConfiguracoesNF62Partilha = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha>();

            StringBuilder comandoSQL = new StringBuilder();

            // Shared FROM and WHERE text, used both for the total count and for the page query, so
            // both count the same rows.
            var queryFilter = @"       FROM ConfiguracoesNF62Partilha cp WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = cp.CadastroID
                                WHERE cp.EmpresaID = @EmpresaID 
                                ";
            // When the caller has no total yet (recordsTotal 0), a count is run once in the same
            // batch; otherwise the cached number is written into the SELECT as a literal and no
            // extra count runs.
            if(datatable.recordsTotal == 0)
            {
                comandoSQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                comandoSQL.AppendLine($"{queryFilter}); ");
            }

            // COUNT_BIG(1) OVER() counts all rows matched by the filter before OFFSET and FETCH
            // cut the page; with 57 rows, start 20 and length 10, the query returns rows 21 to 30
            // and every row carries 57 in both count columns.
            comandoSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                cp.ConfiguracoesNF62PartilhaID, cp.ConfiguracaoID, cp.UFDest, cp.IEUFDest, cp.AliquotaICMSDest, cp.AliquotaFCPDest,
				cp.DataCadastro, uc.Nome as Cadastro 
                ");
            comandoSQL.AppendLine($"{queryFilter}");

            //ORDER BY
            if (datatable.order != null && datatable.order.Count > 0)
            {
                // Only the first sort entry is used; its column index picks the column whose data
                // name becomes the ORDER BY field.
                Order order = datatable.order[0];
                var coluna = datatable.columns[order.column];
                string campoOrdenacao = coluna.data;
                // A column named "GUID", a null name, or a name with anything other than letters,
                // digits, underscores and dots falls back to sorting by the id column.
                if (coluna.data == "GUID" || campoOrdenacao == null || !Regex.IsMatch(campoOrdenacao, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                    campoOrdenacao = "cp.ConfiguracoesNF62PartilhaID";
                // Any direction other than "desc" in any letter case becomes ASC.
                string direcao = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                comandoSQL.AppendLine($"ORDER BY {campoOrdenacao} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                comandoSQL.AppendLine("ORDER BY cp.ConfiguracoesNF62PartilhaID ASC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            // Start and Length go in as parameters, so OFFSET skips start rows and FETCH returns
            // at most length rows.
            _cn.ComandoSQL.CommandText = comandoSQL.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            ErrorComando error = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref error);
            // When the page is empty or the query fails, the list is returned empty and the counts
            // in the model are left as they were.
            if (error.Success && data != null && data.Rows.Count > 0)
            {
                foreach (DataRow row in data.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha configuracoesNF62Partilha = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha();
                    configuracoesNF62Partilha.ConfiguracoesNF62PartilhaID = (int)row["ConfiguracoesNF62PartilhaID"];
                    configuracoesNF62Partilha.ConfiguracaoID = (long)row["ConfiguracaoID"];
                    configuracoesNF62Partilha.UFDest = row["UFDest"].ToString();
                    configuracoesNF62Partilha.IEUFDest = row["IEUFDest"].ToString();
                    configuracoesNF62Partilha.AliquotaICMSDest = (decimal)row["AliquotaICMSDest"];
                    configuracoesNF62Partilha.AliquotaFCPDest = (decimal)row["AliquotaFCPDest"];
                    // Cadastro holds the name of the user who registered the row, taken from the
                    // join with Users.
                    configuracoesNF62Partilha.Cadastro = row["Cadastro"].ToString();
                    configuracoesNF62Partilha.DataCadastro = (DateTime)row["DataCadastro"];
                    lConfiguracoesNF62Partilha.Add(configuracoesNF62Partilha);
                }
                // The counts are read from the first row only, since every row of the page carries
                // the same two values.
                datatable.recordsTotal = data.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = data.Rows[0]["Resultados"].GetValue<long>(0);
            }

            return lConfiguracoesNF62Partilha;
        }

        /// <summary>
        /// Filters by the EmpresaID argument rather than the logged user's company, though a user
        /// is still required to run.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> SelectByEmpresaID(int EmpresaID, bool usarNoLock = true)
        {
            if (_userBO == null)
                return null;

            // Passing usarNoLock false removes the NOLOCK hint, so the read waits for committed
            // data.
            string noLock = usarNoLock == true ? "WITH (NOLOCK)" : String.Empty;

            string comandoSQL = $@"
				SELECT ConfiguracoesNF62PartilhaID, ConfiguracaoID, EmpresaID, UFDest, IEUFDest, AliquotaICMSDest, AliquotaFCPDest, CadastroID, DataCadastro  
			    FROM ConfiguracoesNF62Partilha {noLock}
				WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            ErrorComando error = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref error);

            // Only the read without NOLOCK turns a failed query into an exception; with NOLOCK a
            // failure just returns null.
            if (!usarNoLock && !error.Success)
            {
                throw new InvalidOperationException("Não foi possível consultar as partilhas da empresa.");
            }

            // An empty result returns null, not an empty list, so callers must check for null.
            if (error.Success && data != null && data.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> listConfiguracoesNF62Partilha = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha>();
                foreach (DataRow row in data.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha configuracoesNF62Partilha = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha();
                    configuracoesNF62Partilha.ConfiguracoesNF62PartilhaID = (int)row["ConfiguracoesNF62PartilhaID"];
                    configuracoesNF62Partilha.ConfiguracaoID = (long)row["ConfiguracaoID"];
                    configuracoesNF62Partilha.EmpresaID = (int)row["EmpresaID"];
                    configuracoesNF62Partilha.UFDest = row["UFDest"].ToString();
                    configuracoesNF62Partilha.IEUFDest = row["IEUFDest"].ToString();
                    configuracoesNF62Partilha.AliquotaICMSDest = (decimal)row["AliquotaICMSDest"];
                    configuracoesNF62Partilha.AliquotaFCPDest = (decimal)row["AliquotaFCPDest"];
                    configuracoesNF62Partilha.CadastroID = (int)row["CadastroID"];
                    configuracoesNF62Partilha.DataCadastro = (DateTime)row["DataCadastro"];
                    listConfiguracoesNF62Partilha.Add(configuracoesNF62Partilha);
                }
                return listConfiguracoesNF62Partilha;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no user is set, when the query fails, or when the id does not belong
        /// to the user's company.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha SelectByID(long ConfiguracoesNF62PartilhaID)
        {
            if (_userBO == null)
                return null;

            string comandoSQL = string.Format(@"
				SELECT ConfiguracoesNF62PartilhaID, ConfiguracaoID, EmpresaID, UFDest, IEUFDest, AliquotaICMSDest, AliquotaFCPDest, CadastroID, DataCadastro 
			    FROM ConfiguracoesNF62Partilha WITH (NOLOCK)  
				WHERE ConfiguracoesNF62PartilhaID = @ConfiguracoesNF62PartilhaID AND EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracoesNF62PartilhaID", ConfiguracoesNF62PartilhaID));
            // The company filter comes from the logged user, which is what lets Update and Delete
            // stop on ids of other companies.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            ErrorComando error = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref error);
            if (error.Success && data != null && data.Rows.Count > 0)
            {
                // Only the first row is read; the id and company pair is used as the lookup key,
                // and any further rows are ignored.
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha()
                {
                    ConfiguracoesNF62PartilhaID = int.Parse(data.Rows[0]["ConfiguracoesNF62PartilhaID"].ToString()),
                    ConfiguracaoID = (long)data.Rows[0]["ConfiguracaoID"],
                    EmpresaID = (int)data.Rows[0]["EmpresaID"],
                    UFDest = data.Rows[0]["UFDest"].ToString(),
                    IEUFDest = data.Rows[0]["IEUFDest"].ToString(),
                    AliquotaICMSDest = (decimal)data.Rows[0]["AliquotaICMSDest"],
                    AliquotaFCPDest = (decimal)data.Rows[0]["AliquotaFCPDest"],
                    CadastroID = (int)data.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)data.Rows[0]["DataCadastro"]
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one object per returned row with the same mapping as SelectByEmpresaID, or
        /// returns null when no row comes back.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            // The WHERE clause compares a column named XYZ with the argument, passed as a
            // parameter; no company filter is applied.
            string comandoSQL = string.Format(@"
				SELECT ConfiguracoesNF62PartilhaID, ConfiguracaoID, EmpresaID, UFDest, IEUFDest, AliquotaICMSDest, AliquotaFCPDest, CadastroID, DataCadastro, 
			    FROM ConfiguracoesNF62Partilha WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando error = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref error);
            if (error.Success && data != null && data.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha> listConfiguracoesNF62Partilha = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha>();
                foreach (DataRow row in data.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha configuracoesNF62Partilha = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha();
                    configuracoesNF62Partilha.ConfiguracoesNF62PartilhaID = int.Parse(row["ConfiguracoesNF62PartilhaID"].ToString());
                    configuracoesNF62Partilha.ConfiguracaoID = (long)row["ConfiguracaoID"];
                    configuracoesNF62Partilha.EmpresaID = (int)row["EmpresaID"];
                    configuracoesNF62Partilha.UFDest = row["UFDest"].ToString();
                    configuracoesNF62Partilha.IEUFDest = row["IEUFDest"].ToString();
                    configuracoesNF62Partilha.AliquotaICMSDest = (decimal)row["AliquotaICMSDest"];
                    configuracoesNF62Partilha.AliquotaFCPDest = (decimal)row["AliquotaFCPDest"];
                    configuracoesNF62Partilha.CadastroID = (int)row["CadastroID"];
                    configuracoesNF62Partilha.DataCadastro = (DateTime)row["DataCadastro"];
                    listConfiguracoesNF62Partilha.Add(configuracoesNF62Partilha);
                }
                return listConfiguracoesNF62Partilha;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The Nome argument receives UFDest from Delete, giving e.g. "ConfiguracoesNF62Partilha
        /// 'RJ' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder LOG = new StringBuilder();
            LOG.Append(strItem + " '" + Nome + "' excluído.");
            return LOG.ToString();
        }

        /// <summary>
        /// Same pattern as getLogDelete with "inserido." at the end; Insert passes UFDest as the
        /// name.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder LOG = new StringBuilder();
            LOG.Append(strItem + " '" + Nome + "' inserido.");
            return LOG.ToString();
        }

        /// <summary>
        /// Adds one line per field that differs between the stored row and the new one, and returns
        /// an empty string when nothing differs.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesNF62Partilha NEW)
        {
            StringBuilder LOG = new StringBuilder();
                    // Each line lowercases the label, so a change of AliquotaICMSDest from 17 to
                    // 18 adds "AliquotaICMSDest do configuracoesnf62partilha alterado de '17' para
                    // '18'.".
                    if (OLD.ConfiguracaoID != NEW.ConfiguracaoID)
                    {
                        LOG.Append("ConfiguracaoID do " + strItem.ToLower() + " alterado de '" + OLD.ConfiguracaoID.ToString() + "' para '" + NEW.ConfiguracaoID.ToString() + "'.\n");
                    }
                    if (OLD.EmpresaID != NEW.EmpresaID)
                    {
                        LOG.Append("EmpresaID do " + strItem.ToLower() + " alterado de '" + OLD.EmpresaID.ToString() + "' para '" + NEW.EmpresaID.ToString() + "'.\n");
                    }
                    // String fields use the string != operator, which compares the text, not the
                    // object reference.
                    if (OLD.UFDest != NEW.UFDest)
                    {
                        LOG.Append("UFDest do " + strItem.ToLower() + " alterado de '" + OLD.UFDest + "' para '" + NEW.UFDest + "'.\n");
                    }
                    if (OLD.IEUFDest != NEW.IEUFDest)
                    {
                        LOG.Append("IEUFDest do " + strItem.ToLower() + " alterado de '" + OLD.IEUFDest + "' para '" + NEW.IEUFDest + "'.\n");
                    }
                    if (OLD.AliquotaICMSDest != NEW.AliquotaICMSDest)
                    {
                        LOG.Append("AliquotaICMSDest do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaICMSDest.ToString() + "' para '" + NEW.AliquotaICMSDest.ToString() + "'.\n");
                    }
                    if (OLD.AliquotaFCPDest != NEW.AliquotaFCPDest)
                    {
                        LOG.Append("AliquotaFCPDest do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaFCPDest.ToString() + "' para '" + NEW.AliquotaFCPDest.ToString() + "'.\n");
                    }
                    if (OLD.CadastroID != NEW.CadastroID)
                    {
                        LOG.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
                    }
                    // DataCadastro is printed with DateTime.ToString, so its text follows the
                    // current culture.
                    if (OLD.DataCadastro != NEW.DataCadastro)
                    {
                        LOG.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
                    }
            // The header is added only when some field changed, e.g. "ConfiguracoesNF62Partilha
            // '5' alterado:" followed by the change lines for id 5.
            if (LOG.ToString() != "")
            {
                LOG.Insert(0, strItem + " '" + NEW.ConfiguracoesNF62PartilhaID.ToString() + "' alterado:\n");
            }
            return LOG.ToString();
        }

        /// <summary>
        /// Produces a status text such as "Status do ConfiguracoesNF62Partilha 'SP' alterado para
        /// 'ATIVO'." when Ativo is true, and 'INATIVO' otherwise.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder LOG = new StringBuilder();
            LOG.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo == true ? "ATIVO" : "INATIVO") + "'.");
            return LOG.ToString();
        }
    }
}
