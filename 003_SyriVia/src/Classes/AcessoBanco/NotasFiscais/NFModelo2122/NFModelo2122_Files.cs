/*
 * Reads, inserts, updates and deletes rows of the NFModelo2122_Files table through one shared
 * Connection, and writes an entry through Logs after each write that affects a row. Every public
 * method first checks that a user object was passed to the constructor. Without one, the write
 * methods return a failed ErrorComando with LinhasAfetadas -1, and SelectByID returns null. Update
 * and Delete call SelectByID first, which both confirms that the row exists and supplies the old
 * values for the log text built by the private getLog helpers. Insert also records the new key in
 * _ID and on the object passed in.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_Files
    {
        /// <summary>
        /// Created once per instance and shared by every method, each of which sets CommandText and
        /// adds parameters on its ComandoSQL before executing.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies the company, user and IP for log entries. When it is null, every public method
        /// refuses to run its SQL.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;

        private long _iD;
        /// <summary>
        /// Holds the key produced by the last Insert on this instance. It is 0 when that insert
        /// failed or returned no row.
        /// </summary>
        public long _ID
        {
            get { return _iD; }
            set { _iD = value; }
        }
        /// <summary>
        /// Prefix of every log message. getLogUpdate also uses it lowercased inside the sentence.
        /// </summary>
        private string strItem = "Arquivos Modelo 2122";

        public NFModelo2122_Files(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// A missing row gives LinhasAfetadas 0 and a missing user gives -1, so callers can tell
        /// the two failures apart.
        /// </summary>
        public ErrorComando Delete(long ID)
        {
            if (_userBO != null)
            {
                // SelectByID returns null when no row matches, so a missing ID returns a failed
                // result and the DELETE is never run.
                var OLD = SelectByID(ID);
                if (OLD == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Delete. Registro não encontrado."
                    };
                }
                // Built from the old Master before the row is removed. For a Master of "a.xml" it
                // reads "Arquivos Modelo 2122 'a.xml' excluído."
                string strLog = getLogDelete(OLD.Master);

                var comandoSQL = @"DELETE FROM NFModelo2122_Files WHERE @ID = ID";

                _cn.ComandoSQL.CommandText = string.Format(comandoSQL);
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));

                var error = _cn.ExecutaComando();

                // The log entry is written only when the DELETE actually removed a row.
                if (error.LinhasAfetadas > 0)
                {
                    // Any exception while logging is caught and ignored, including reading
                    // EmpresaID.Value or UserID.Value when they have no value. The returned result
                    // therefore reflects only the DELETE.
                    try
                    {
                        var logR = new Logs();
                        var log = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = OLD.ID,
                            Tabela = "NFModelo2122_Files",
                            Tela = "NFModelo2122_Files",
                            Log = strLog,
                            IP = _userBO.IP
                        };

                        logR.Insert(log);
                    }
                    catch
                    {

                    }
                }

                return error;
            }
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

        public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files classe)
        {
            if (_userBO != null)
            {
                // The insert message needs only Master, so it can be built before the row exists.
                string strLog = getLogInsert(classe.Master);

                // The OUTPUT INSERTED.ID clause returns the new key as a result row. That is why
                // ExecutaSelect is used here instead of ExecutaComando.
                var comandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_Files", "ID", $@"INSERT INTO NFModelo2122_Files 
									(EmpresaID, Master, Detalhe, Concluido, Sucesso, Erro, CadastroID) 
									OUTPUT INSERTED.ID
									VALUES 
									(@EmpresaID, @Master, @Detalhe, @Concluido, @Sucesso, @Erro, @CadastroID)");

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Master", classe.Master));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Detalhe", classe.Detalhe));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Concluido", classe.Concluido));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Sucesso", classe.Sucesso));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", classe.Erro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", classe.CadastroID));

                // Reset first so that _ID never keeps the key from an earlier insert when this one
                // fails or returns nothing.
                _iD = 0;
                var err = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref err);

                if (err.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // The key from the first returned row is copied to both _ID and classe.ID,
                        // so the caller's object carries its new key.
                        _iD = long.Parse(dt.Rows[0]["ID"].ToString());
                        classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());

                        // Logging failures are swallowed here too, leaving err unchanged.
                        try
                        {
                            var logR = new Logs();
                            var log = new AcessoDados.Logs()
                            {
                                EmpresaID = _userBO.EmpresaID.Value,
                                CadastroID = _userBO.UserID.Value,
                                IDTabela = classe.ID,
                                Tabela = "NFModelo2122_Files",
                                Tela = "NFModelo2122_Files",
                                Log = strLog,
                                IP = _userBO.IP
                            };

                            logR.Insert(log);
                        }
                        catch
                        {

                        }
                    }
                }

                // A successful command that returned no row still gives Success true, with _ID
                // left at 0.
                return err;
            }
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files classe)
        {
            if (_userBO != null)
            {
                // The old row must be read before the UPDATE runs so the log can show the values
                // before and after. A missing ID makes OLD null and a failed result is returned.
                var OLD = SelectByID(classe.ID);
                if (OLD == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Update. Registro não encontrado."
                    };
                }
                // Only fields that differ are listed. Changing Erro from "" to "timeout" adds the
                // line "Erro do arquivos modelo 2122 alterado de '' para 'timeout'." under a
                // header naming the new Master.
                string strLog = getLogUpdate(OLD, classe);

                // EmpresaID and CadastroID are not in the SET list, so Update never changes the
                // company or creator of a row, whatever classe holds.
                var comandoSQL = $@"
						UPDATE NFModelo2122_Files SET 
						Master = @Master, 
						Detalhe = @Detalhe, 
						Concluido = @Concluido, 
						Sucesso = @Sucesso, 
						Erro = @Erro
						WHERE ID = @ID";

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Master", classe.Master));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Detalhe", classe.Detalhe));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Concluido", classe.Concluido));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Sucesso", classe.Sucesso));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", classe.Erro));

                var error = _cn.ExecutaComando();

                // The log is written only when a row was updated. Its text can be empty when
                // getLogUpdate found no changed field.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logR = new Logs();
                        var log = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = OLD.ID,
                            Tabela = "NFModelo2122_Files",
                            Tela = "NFModelo2122_Files",
                            Log = strLog,
                            IP = _userBO.IP
                        };

                        logR.Insert(log);
                    }
                    catch
                    {

                    }
                }

                return error;
            }
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Returns null when no user is set, when the query fails or when no row matches. Update
        /// and Delete treat that null as "not found".
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files SelectByID(long ID)
        {
            if (_userBO == null)
            {
                return null;
            }

            // NOLOCK lets this read proceed without taking shared locks, so it can see uncommitted
            // data.
            string comandoSQL = $@"
				SELECT ID, EmpresaID, Master, Detalhe, Concluido, Sucesso, Erro, CadastroID, DataCadastro
				FROM NFModelo2122_Files WITH (NOLOCK)  
				WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // A DBNull column gives an empty string from ToString, so a null Concluido
                        // or Sucesso maps to null and a stored bit is cast to bool?. Null Master,
                        // Detalhe or Erro become "".
                        return new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files()
                        {
                            ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                            EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                            Master = dt.Rows[0]["Master"].ToString(),
                            Detalhe = dt.Rows[0]["Detalhe"].ToString(),
                            Concluido = (dt.Rows[0]["Concluido"].ToString() != "") ? ((bool?)(dt.Rows[0]["Concluido"])) : null,
                            Sucesso = (dt.Rows[0]["Sucesso"].ToString() != "") ? ((bool?)(dt.Rows[0]["Sucesso"])) : null,
                            Erro = dt.Rows[0]["Erro"].ToString(),
                            CadastroID = (int)dt.Rows[0]["CadastroID"],
                            DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Nome is the Master file name, quoted in the message.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var strLOG = new StringBuilder();

            strLOG.Append(strItem + " '" + Nome + "' excluído.");

            return strLOG.ToString();
        }

        private string getLogInsert(string Nome)
        {
            var strLOG = new StringBuilder();

            strLOG.Append(strItem + " '" + Nome + "' inserido.");

            return strLOG.ToString();
        }

        /// <summary>
        /// Compares the five editable fields in a fixed order and adds one line per difference. A
        /// bool? with no value prints as an empty string inside the quotes.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files OLD, AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files NEW)
        {
            var strLOG = new StringBuilder();

            if (OLD.Master != NEW.Master)
            {
                strLOG.Append("Arquivo Mestre do " + strItem.ToLower() + " alterado de '" + OLD.Master + "' para '" + NEW.Master + "'.\n");
            }
            if (OLD.Detalhe != NEW.Detalhe)
            {
                strLOG.Append("Arquivo Detalhes do " + strItem.ToLower() + " alterado de '" + OLD.Detalhe + "' para '" + NEW.Detalhe + "'.\n");
            }
            if (OLD.Concluido != NEW.Concluido)
            {
                strLOG.Append("Concluido do " + strItem.ToLower() + " alterado de '" + OLD.Concluido.ToString() + "' para '" + NEW.Concluido.ToString() + "'.\n");
            }
            if (OLD.Sucesso != NEW.Sucesso)
            {
                strLOG.Append("Sucesso do " + strItem.ToLower() + " alterado de '" + OLD.Sucesso.ToString() + "' para '" + NEW.Sucesso.ToString() + "'.\n");
            }
            if (OLD.Erro != NEW.Erro)
            {
                strLOG.Append("Erro do " + strItem.ToLower() + " alterado de '" + OLD.Erro + "' para '" + NEW.Erro + "'.\n");
            }

            // The header is added only when at least one field differed. If nothing changed, an
            // empty string is returned. If only Master went from "a.xml" to "b.xml", the result is
            // "Arquivos Modelo 2122 'b.xml' alterado:\n" followed by the Mestre line.
            if (strLOG.ToString() != "")
            {
                strLOG.Insert(0, strItem + " '" + NEW.Master + "' alterado:\n");
            }

            return strLOG.ToString();
        }
    }
}
