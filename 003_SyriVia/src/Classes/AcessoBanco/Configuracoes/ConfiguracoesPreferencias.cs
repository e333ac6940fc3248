/*
 * Reads and writes a company's preference row, made of two boolean flags, in the
 * ConfiguracoesPreferencias table, and records each successful write in an audit log. Every public
 * method needs a user object and first checks through OBJECT_ID that the table exists; without
 * either, writes return an error and reads return null. All SQL goes through one shared command
 * object on the instance's Connection. Delete and Update read the current row before changing it,
 * so the log can name its ID and its old values. Insert hands the new ID and GUID back through its
 * ref argument and the ConfiguracaoPreferenciaID property.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    /// <summary>
    /// Camada de acesso ao banco de dados - Configurações de Preferências
    /// </summary>
    public class ConfiguracoesPreferencias
    {
        /// <summary>
        /// Used by the existence check, as the Tabela value of every log entry, and as the table
        /// name passed to the identity helper in Insert.
        /// </summary>
        private const string TableName = "ConfiguracoesPreferencias";

        /// <summary>
        /// Created once per instance; every method sets CommandText on this same ComandoSQL and
        /// adds its parameters there, so calls on one instance run one after another through this
        /// object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies the company filter, the inserted EmpresaID and CadastroID, and the user and IP
        /// of log entries; when null, write methods return LinhasAfetadas -1 and selects return
        /// null.
        /// </summary>
        private UsuarioBO _userBO;

        private long _configuracaoPreferenciaID;
        /// <summary>
        /// Holds the ID of the row created by the last Insert; it is reset to 0 before each insert,
        /// so a failed insert leaves 0.
        /// </summary>
        public long _ConfiguracaoPreferenciaID
        {
            get { return _configuracaoPreferenciaID; }
            set { _configuracaoPreferenciaID = value; }
        }

        /// <summary>
        /// Written as the Tela of each log entry and used as the subject of the log messages.
        /// </summary>
        private string strItem = "Configurações de Preferências";

        /// <summary>
        /// userBO is optional, but without it no method touches the database.
        /// </summary>
        public ConfiguracoesPreferencias(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID; the row is read first so the log entry can still
        /// record its ID after the row is gone.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError("Delete");

                SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classeOld = SelectByGUID(GUID);

                string log = getLogDelete();

                // Comparing the parameter with the column in this order matches the same rows as
                // GUID = @GUID.
                string sqlWhere = string.Format(@"DELETE FROM ConfiguracoesPreferencias WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = sqlWhere;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando retorno = _cn.ExecutaComando(ignoreError: false);

                // A log entry is written only when a row was removed; a GUID matching nothing
                // returns ExecutaComando's result unchanged, with no log.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Any exception while logging is caught and dropped, so the delete result
                    // already obtained is returned either way.
                    try
                    {
                        Logs logAux = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = classeOld.ConfiguracaoPreferenciaID;
                        logClasse.Tabela = TableName;
                        logClasse.Tela = strItem;
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Company and creator come from _userBO, not from classe; only the two flags are taken
        /// from the argument, and on success classe receives the new ID and GUID.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classe)
        {
            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError("Insert");

                string log = getLogInsert();

                // The INSERT text, the table name and the identity column name are passed to
                // Utils.Get_InsertSQL_DBCCCHECKIDENT, whose result becomes the command; OUTPUT
                // INSERTED returns the new ID and GUID as a result set, which is why it is run
                // through ExecutaSelect.
                string sqlWhere = Utils.Get_InsertSQL_DBCCCHECKIDENT(TableName, "ConfiguracaoPreferenciaID", string.Format(@"
					INSERT INTO ConfiguracoesPreferencias
					(EmpresaID, TravaCNPJCPFPessoas, OcultarToursGuiados, CadastroID)
					OUTPUT INSERTED.ConfiguracaoPreferenciaID, INSERTED.GUID
					VALUES
					(@EmpresaID, @TravaCNPJCPFPessoas, @OcultarToursGuiados, @CadastroID)
					"));

                _cn.ComandoSQL.CommandText = sqlWhere;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TravaCNPJCPFPessoas", classe.TravaCNPJCPFPessoas));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OcultarToursGuiados", classe.OcultarToursGuiados));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _configuracaoPreferenciaID = 0;

                ErrorComando retorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref retorno);
                // Without a returned row the IDs stay unset, no log is written and the result is
                // returned as is.
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Going through ToString and long.Parse accepts the identity whether the
                    // column comes back as int or bigint.
                    _configuracaoPreferenciaID = long.Parse(dt.Rows[0]["ConfiguracaoPreferenciaID"].ToString());
                    classe.ConfiguracaoPreferenciaID = long.Parse(dt.Rows[0]["ConfiguracaoPreferenciaID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        Logs logAux = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = classe.ConfiguracaoPreferenciaID;
                        logClasse.Tabela = TableName;
                        logClasse.Tela = strItem;
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// The row is chosen by the user's EmpresaID, so the ID and GUID inside classe play no part
        /// in which row changes.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classe)
        {
            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError("Update");

                // The current values are needed for the change log; when the company has no row,
                // an error is returned and no UPDATE runs.
                SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classeOld = SelectByEmpresaID();
                if (classeOld == null)
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };

                // When neither flag changed this log is an empty string, yet the UPDATE still runs
                // and, if it touches a row, a log entry with empty text is written.
                string log = getLogUpdate(classeOld, classe);

                string query = string.Format(@"
						UPDATE ConfiguracoesPreferencias SET
						TravaCNPJCPFPessoas = @TravaCNPJCPFPessoas,
						OcultarToursGuiados = @OcultarToursGuiados
						WHERE EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TravaCNPJCPFPessoas", classe.TravaCNPJCPFPessoas));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OcultarToursGuiados", classe.OcultarToursGuiados));

                ErrorComando retorno = _cn.ExecutaComando(ignoreError: false);

                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logAux = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = classeOld.ConfiguracaoPreferenciaID;
                        logClasse.Tabela = TableName;
                        logClasse.Tela = strItem;
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Returns the preference row of the user's company, or null when there is no user, no
        /// table, a failed query or no row; when several rows match, only the first is read.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias SelectByEmpresaID()
        {
            if (_userBO == null) return null;
            if (!TableExists()) return null;

            string query = string.Format(@"
				SELECT ConfiguracaoPreferenciaID, GUID, EmpresaID,
				TravaCNPJCPFPessoas, OcultarToursGuiados, CadastroID, DataCadastro
			    FROM ConfiguracoesPreferencias WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            ErrorComando retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classe = new SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias();
                classe.ConfiguracaoPreferenciaID = long.Parse(dt.Rows[0]["ConfiguracaoPreferenciaID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                // EmpresaID and CadastroID are unboxed straight to int, so these columns must come
                // back as int or the cast throws InvalidCastException.
                classe.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                classe.TravaCNPJCPFPessoas = (bool)dt.Rows[0]["TravaCNPJCPFPessoas"];
                classe.OcultarToursGuiados = (bool)dt.Rows[0]["OcultarToursGuiados"];
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }

        /// <summary>
        /// Same mapping as SelectByEmpresaID, filtered by GUID instead; Delete uses it to get the
        /// row's ID for logging.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;
            if (!TableExists()) return null;

            string query = string.Format(@"
				SELECT ConfiguracaoPreferenciaID, GUID, EmpresaID,
				TravaCNPJCPFPessoas, OcultarToursGuiados, CadastroID, DataCadastro
			    FROM ConfiguracoesPreferencias WITH (NOLOCK)
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias classe = new SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias();
                classe.ConfiguracaoPreferenciaID = long.Parse(dt.Rows[0]["ConfiguracaoPreferenciaID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                classe.TravaCNPJCPFPessoas = (bool)dt.Rows[0]["TravaCNPJCPFPessoas"];
                classe.OcultarToursGuiados = (bool)dt.Rows[0]["OcultarToursGuiados"];
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }

        /// <summary>
        /// OBJECT_ID yields NULL for a name that does not exist, which the CASE turns into 0; a
        /// failed or empty query also counts as missing, so callers report the missing-table error.
        /// </summary>
        private bool TableExists()
        {
            string sql = @"
				SELECT CASE WHEN OBJECT_ID(@TableName) IS NULL THEN 0 ELSE 1 END AS Existe";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TableName", "dbo." + TableName));

            ErrorComando retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
                return false;

            // Comparing the text with "1" works whatever integer type the column is returned as.
            return dt.Rows[0]["Existe"].ToString() == "1";
        }

        /// <summary>
        /// Same error shape as the null-user errors: LinhasAfetadas -1, Success false, and a
        /// message naming the action and the table.
        /// </summary>
        private ErrorComando GetTableMissingError(string action)
        {
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = $"Erro ao processar a ação {action}. A tabela {TableName} não existe no banco de dados."
            };
        }

        /// <summary>
        /// The delete log holds only a fixed sentence, with no field values.
        /// </summary>
        private string getLogDelete()
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " excluída.");
            return Log.ToString();
        }

        private string getLogInsert()
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " inserida.");
            return Log.ToString();
        }

        /// <summary>
        /// Lists only the flags that differ. With TravaCNPJCPFPessoas going from false to true and
        /// the other unchanged, the result is "Configurações de Preferências
        /// alterada:\nTravaCNPJCPFPessoas do configurações de preferências alterado de 'False' para
        /// 'True'.\n".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias OLD, SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesPreferencias NEW)
        {
            StringBuilder Log = new StringBuilder();

            if (OLD.TravaCNPJCPFPessoas != NEW.TravaCNPJCPFPessoas)
                Log.Append("TravaCNPJCPFPessoas do " + strItem.ToLower() + " alterado de '" + OLD.TravaCNPJCPFPessoas.ToString() + "' para '" + NEW.TravaCNPJCPFPessoas.ToString() + "'.\n");
            if (OLD.OcultarToursGuiados != NEW.OcultarToursGuiados)
                Log.Append("OcultarToursGuiados do " + strItem.ToLower() + " alterado de '" + OLD.OcultarToursGuiados.ToString() + "' para '" + NEW.OcultarToursGuiados.ToString() + "'.\n");

            // The header is added only when at least one flag changed, so an update with no
            // changes yields "".
            if (Log.ToString() != "")
                Log.Insert(0, strItem + " alterada:\n");

            return Log.ToString();
        }
    }
}
