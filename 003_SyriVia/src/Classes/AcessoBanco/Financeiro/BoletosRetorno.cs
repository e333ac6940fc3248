/*
 * Reads and writes rows of the BoletosRetorno table through one Connection object held per
 * instance, and writes an audit log entry after each successful insert, update or delete. Every
 * method clears the shared command's parameters and replaces its text before executing, so calls
 * on one instance must not overlap. Update and Delete run SelectByGUID first because that lookup
 * overwrites the command. Write methods need the UsuarioBO given to the constructor and return a
 * failure result without touching the database when it is null. Rows read back are mapped through
 * FillClasse, and log texts come from the getLog helpers.
 */
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public class BoletosRetorno
    {
        /// <summary>
        /// Lowercased into the field-change lines of getLogUpdate, where it reads "retorno de
        /// boleto".
        /// </summary>
        private const string strItem = "Retorno de Boleto";

        /// <summary>
        /// Single connection and command shared by every method of this instance; each method
        /// resets CommandText and Parameters before use.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Supplies the company, user ID and IP written into audit logs; when null, Insert, Update
        /// and Delete return LinhasAfetadas -1 with Success false.
        /// </summary>
        private readonly UsuarioBO? _userBO;

        private long _retornoID;
        /// <summary>
        /// Key of the row created by the last Insert call on this instance, or 0 when that insert
        /// returned no row.
        /// </summary>
        public long _RetornoID
        {
            get { return _retornoID; }
            set { _retornoID = value; }
        }

        public BoletosRetorno(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Inserts the row and writes the key and GUID read back from the OUTPUT clause into the
        /// caller's object, which is why it is passed by ref. DataCadastro comes from the server's
        /// GETDATE(), so the value in classe is not sent.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Financeiro.BoletosRetorno classe)
        {
            if (_userBO == null)
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };

            // The log text is built from the description as supplied, before the insert runs.
            string strLogInsert = getLogInsert(classe.Descricao);

            var strSql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                "BoletosRetorno", "RetornoID",
                @"INSERT INTO BoletosRetorno
                                    (EmpresaID, Descricao, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado, GUID)
                                    OUTPUT INSERTED.RetornoID, INSERTED.GUID
                                    VALUES
                                    (@EmpresaID, @Descricao, @ContaBancariaID, @CadastroID, GETDATE(), @ModificaID, @DataModifica, @Cancelado, @CanceladoID, @DataCancelado, @GUID)"
            );

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = strSql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", classe.ContaBancariaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", classe.ModificaID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", classe.DataModifica ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado ?? (object)DBNull.Value));
            // A null GUID gets a fresh one here; the stored value is read back into classe below
            // either way.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID ?? Guid.NewGuid()));

            // Reset before executing so a failed insert leaves _RetornoID at 0 instead of a
            // previous key.
            _retornoID = 0;

            var retorno = new ErrorComando();
            // The OUTPUT clause returns the new RetornoID and GUID as a result set, so the insert
            // runs through ExecutaSelect rather than ExecutaComando.
            var dt = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                _retornoID = Convert.ToInt64(dt.Rows[0]["RetornoID"]);
                classe.RetornoID = Convert.ToInt64(dt.Rows[0]["RetornoID"]);
                classe.GUID = (Guid)dt.Rows[0]["GUID"];

                // Logging failures are swallowed, including the InvalidOperationException from a
                // UsuarioBO whose EmpresaID or UserID is null, so the returned result reflects
                // only the insert.
                try
                {
                    Logs cLogs = new Logs();
                    var Log = new Classes.AcessoDados.Logs
                    {
                        EmpresaID = _userBO.EmpresaID!.Value,
                        CadastroID = _userBO.UserID!.Value,
                        IDTabela = classe.RetornoID,
                        Tabela = "BoletosRetorno",
                        Tela = "BoletosRetorno",
                        Log = strLogInsert,
                        IP = _userBO.IP
                    };
                    cLogs.Insert(Log);
                }
                catch { }
            }

            return retorno;
        }

        /// <summary>
        /// Updates the editable columns of the row matching classe.GUID; EmpresaID, CadastroID,
        /// DataCadastro and GUID are left unchanged. GUID must be set, since .Value on a null GUID
        /// throws before any SQL runs.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Financeiro.BoletosRetorno classe)
        {
            if (_userBO == null)
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };

            // The old row is fetched before this method's own SQL is set up, because SelectByGUID
            // reuses and clears the shared command. A missing row gives a null oldModel and an
            // empty log text.
            var oldModel = SelectByGUID(classe.GUID!.Value);
            string strLogUpdate = getLogUpdate(oldModel, classe);

            string strSql = @"UPDATE BoletosRetorno SET
                                    Descricao = @Descricao,
                                    ContaBancariaID = @ContaBancariaID,
                                    ModificaID = @ModificaID,
                                    DataModifica = @DataModifica,
                                    Cancelado = @Cancelado,
                                    CanceladoID = @CanceladoID,
                                    DataCancelado = @DataCancelado
                                  WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = strSql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", classe.ContaBancariaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", classe.ModificaID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", classe.DataModifica ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

            var retorno = _cn.ExecutaComando();

            // The log entry is written only when the UPDATE matched a row, and is written even
            // when getLogUpdate found no changed field, in which case its text is empty.
            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs cLogs = new Logs();
                    var Log = new Classes.AcessoDados.Logs
                    {
                        EmpresaID = _userBO.EmpresaID!.Value,
                        CadastroID = _userBO.UserID!.Value,
                        IDTabela = classe.RetornoID,
                        Tabela = "BoletosRetorno",
                        Tela = "BoletosRetorno",
                        Log = strLogUpdate,
                        IP = _userBO.IP
                    };
                    cLogs.Insert(Log);
                }
                catch { }
            }

            return retorno;
        }

        /// <summary>
        /// Deletes the row with the given GUID. As in Update, the existing row is read before the
        /// shared command is rebuilt, so its description and key can still go into the log after
        /// the row is gone.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null)
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };

            var model = SelectByGUID(GUID);
            // When no row matches, the GUID text is used as the description, and IDTabela falls
            // back to 0 below.
            string strLogDelete = getLogDelete(model != null ? model.Descricao : GUID.ToString());

            string strSql = "DELETE FROM BoletosRetorno WHERE @GUID = GUID";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var retorno = _cn.ExecutaComando();

            // A GUID with no matching row affects nothing, so no log entry is written.
            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs cLogs = new Logs();
                    var Log = new Classes.AcessoDados.Logs
                    {
                        EmpresaID = _userBO.EmpresaID!.Value,
                        CadastroID = _userBO.UserID!.Value,
                        IDTabela = model?.RetornoID ?? 0,
                        Tabela = "BoletosRetorno",
                        Tela = "BoletosRetorno",
                        Log = strLogDelete,
                        IP = _userBO.IP
                    };
                    cLogs.Insert(Log);
                }
                catch { }
            }

            return retorno;
        }

        // ----------------- SELECTS -----------------

        public Classes.AcessoDados.Financeiro.BoletosRetorno? SelectByID(long retornoID)
        {
            // Returns null when the query fails or finds no row, so callers cannot tell a missing
            // row from a database error. NOLOCK reads can return rows from uncommitted
            // transactions.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"SELECT RetornoID, GUID, EmpresaID, Descricao, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRetorno WITH (NOLOCK)
                                        WHERE RetornoID = @RetornoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RetornoID", retornoID));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (!ret.Success || dt == null || dt.Rows.Count == 0) return null;
            return FillClasse(dt.Rows[0]);
        }

        public Classes.AcessoDados.Financeiro.BoletosRetorno? SelectByGUID(Guid GUID)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"SELECT RetornoID, GUID, EmpresaID, Descricao, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRetorno WITH (NOLOCK)
                                        WHERE GUID = @GUID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (!ret.Success || dt == null || dt.Rows.Count == 0) return null;
            return FillClasse(dt.Rows[0]);
        }

        public List<Classes.AcessoDados.Financeiro.BoletosRetorno> SelectByEmpresa(int empresaID)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"SELECT RetornoID, GUID, EmpresaID, Descricao, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRetorno WITH (NOLOCK)
                                        WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            // The list starts empty and is returned empty on a failed query, never null.
            var lista = new List<Classes.AcessoDados.Financeiro.BoletosRetorno>();
            if (ret.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows) lista.Add(FillClasse(row));
            }
            return lista;
        }

        // ----------------- HELPERS -----------------

        private Classes.AcessoDados.Financeiro.BoletosRetorno FillClasse(DataRow row)
        {
            // RetornoID, EmpresaID, ContaBancariaID, CadastroID and DataCadastro are converted
            // without a DBNull check, so a null in any of them throws. A null Descricao becomes an
            // empty string through DBNull.ToString, and a null Cancelado becomes false. GUID is
            // read only if the column exists, which all three selects here include.
            var retorno = new Classes.AcessoDados.Financeiro.BoletosRetorno
            {
                RetornoID = Convert.ToInt64(row["RetornoID"]),
                GUID = row.Table.Columns.Contains("GUID") && row["GUID"] != DBNull.Value ? Guid.Parse(row["GUID"].ToString()!) : null,
                EmpresaID = Convert.ToInt32(row["EmpresaID"]),
                Descricao = row["Descricao"].ToString()!,
                ContaBancariaID = Convert.ToInt32(row["ContaBancariaID"]),
                CadastroID = Convert.ToInt32(row["CadastroID"]),
                DataCadastro = Convert.ToDateTime(row["DataCadastro"]),
                ModificaID = row["ModificaID"] != DBNull.Value ? Convert.ToInt32(row["ModificaID"]) : null,
                DataModifica = row["DataModifica"] != DBNull.Value ? Convert.ToDateTime(row["DataModifica"]) : null,
                Cancelado = row["Cancelado"] != DBNull.Value && (bool)row["Cancelado"],
                CanceladoID = row["CanceladoID"] != DBNull.Value ? Convert.ToInt32(row["CanceladoID"]) : null,
                DataCancelado = row["DataCancelado"] != DBNull.Value ? Convert.ToDateTime(row["DataCancelado"]) : null
            };

            return retorno;
        }

        #region Logs
        /// <summary>
        /// For example, description "Lote 7" gives "Retorno de Boleto 'Lote 7' inserido.".
        /// </summary>
        private string getLogInsert(string descricao)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append($"Retorno de Boleto '{descricao}' inserido.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Compares only Descricao and ContaBancariaID. Example: OLD Descricao "A", NEW "B", same
        /// account, gives the header "Retorno de Boleto 'B' alterado:\n" followed by "Descrição do
        /// retorno de boleto alterada de 'A' para 'B'.\n". With no differences, or with either
        /// model null, the result is an empty string.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Financeiro.BoletosRetorno? OLD, Classes.AcessoDados.Financeiro.BoletosRetorno? NEW)
        {
            StringBuilder sbLog = new StringBuilder();
            if (OLD != null && NEW != null)
            {
                if (OLD.Descricao != NEW.Descricao)
                    sbLog.Append($"Descrição do {strItem.ToLower()} alterada de '{OLD.Descricao}' para '{NEW.Descricao}'.\n");

                if (OLD.ContaBancariaID != NEW.ContaBancariaID)
                    sbLog.Append($"Conta bancária do {strItem.ToLower()} alterada de '{OLD.ContaBancariaID}' para '{NEW.ContaBancariaID}'.\n");
            }

            // The header is prepended only after change lines exist, so an unchanged record yields
            // no text at all, and the header names the new description.
            if (sbLog.ToString() != "")
                sbLog.Insert(0, $"Retorno de Boleto '{NEW?.Descricao}' alterado:\n");

            return sbLog.ToString();
        }

        /// <summary>
        /// Counterpart of getLogInsert; receives either the row's description or the GUID text from
        /// Delete.
        /// </summary>
        private string getLogDelete(string descricao)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append($"Retorno de Boleto '{descricao}' removido.");
            return sbLog.ToString();
        }
        #endregion
    }
}
