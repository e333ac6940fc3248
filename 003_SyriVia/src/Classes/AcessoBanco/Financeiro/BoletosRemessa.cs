/*
 * Reads and writes rows of the BoletosRemessa table through one Connection whose command object
 * every method reuses: each call clears the parameters, sets new SQL text and then runs it.
 * Insert, Update and Delete need the user object given to the constructor. Before writing, they
 * build a readable audit text. After a successful write they pass that text, with the user's
 * company, id and IP, to the Logs class and ignore any failure there. Update and Delete first read
 * the current row by GUID so the text can describe the old state, and all three selects map rows
 * through FillClasse.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Financeiro;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    #region BoletosRemessa
    public class BoletosRemessa
    {
        /// <summary>
        /// Every method overwrites this connection's single command text and parameter list, so two
        /// calls on one instance must not run at the same time.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// May be null; the write methods then return a failed ErrorComando with LinhasAfetadas =
        /// -1 without touching the database, while the selects never read it.
        /// </summary>
        private readonly UsuarioBO _userBO;

        /// <summary>
        /// Lower-cased into the change lines built by getLogUpdate.
        /// </summary>
        const string strItem = "Remessa de Boleto";

        /// <summary>
        /// Holds the key of the last row created by Insert; it is reset to 0 before each insert, so
        /// after a failed insert it reads 0.
        /// </summary>
        private long _remessaID;
        public long _RemessaID { get { return _remessaID; } set { this._remessaID = value; } }

        public BoletosRemessa(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #region Métodos Comuns
        /// <summary>
        /// On success the passed object gets the new RemessaID and the stored GUID, both read back
        /// from the OUTPUT clause.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }

            // The log text is built before the insert from the caller's Descricao; a null
            // Descricao produces empty quotes in the message.
            var log = getLogInsert(classe.Descricao);

            // Because the statement returns the inserted RemessaID and GUID through OUTPUT, it is
            // run with ExecutaSelect below rather than ExecutaComando. DataCadastro comes from the
            // server's GETDATE(), not from the object.
            var ssql = Utils.Get_InsertSQL_DBCCCHECKIDENT("BoletosRemessa", "RemessaID",
                @"INSERT INTO BoletosRemessa
                                    (EmpresaID, Descricao, Finalizado, FinalizadoID, DataFinalizado, SequenciaArquivo, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado, GUID)
                                    OUTPUT INSERTED.RemessaID, INSERTED.GUID
                                    VALUES
                                    (@EmpresaID, @Descricao, @Finalizado, @FinalizadoID, @DataFinalizado, @SequenciaArquivo, @ContaBancariaID, @CadastroID, GETDATE(), @ModificaID, @DataModifica, @Cancelado, @CanceladoID, @DataCancelado, @GUID)");

            // Clearing is needed because the shared command may still hold parameters from an
            // earlier call on this instance.
            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = ssql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            // Nullable values are turned into DBNull.Value, because a SqlParameter whose Value is
            // a C# null is treated as not supplied and the command would fail.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Finalizado", classe.Finalizado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FinalizadoID", classe.FinalizadoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFinalizado", classe.DataFinalizado ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SequenciaArquivo", classe.SequenciaArquivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", classe.ContaBancariaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", classe.ModificaID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", classe.DataModifica ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado ?? (object)DBNull.Value));
            // If the caller left GUID null, a fresh one is generated here; the value actually
            // stored is copied back into classe.GUID after the insert.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID ?? Guid.NewGuid()));

            _remessaID = 0;

            ErrorComando ec = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ec);

            // The key and GUID are copied back only when the query succeeded and returned a row;
            // otherwise ec is returned with _remessaID still 0 and the object unchanged.
            if (ec.Success && dt != null && dt.Rows.Count > 0)
            {
                _remessaID = Convert.ToInt64(dt.Rows[0]["RemessaID"]);
                classe.RemessaID = Convert.ToInt64(dt.Rows[0]["RemessaID"]);
                classe.GUID = (Guid)dt.Rows[0]["GUID"];

                // A failure while logging, including a null EmpresaID or UserID on the user
                // object, is swallowed, so the insert's own result is still returned.
                try
                {
                    SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs();
                    SyriVia.Classes.AcessoDados.Logs classeLogs = new SyriVia.Classes.AcessoDados.Logs();

                    classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                    classeLogs.CadastroID = _userBO.UserID.Value;
                    classeLogs.IDTabela = classe.RemessaID;
                    classeLogs.Tabela = "BoletosRemessa";
                    classeLogs.Tela = "BoletosRemessa";
                    classeLogs.Log = log;
                    classeLogs.IP = _userBO.IP;
                    objLog.Insert(classeLogs);
                }
                catch
                {
                }
            }

            return ec;
        }

        /// <summary>
        /// Rows are matched by GUID, so classe.GUID must be set; .Value below throws before any
        /// database work when it is null. EmpresaID, CadastroID and DataCadastro are never changed
        /// by this statement.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }

            // Busca o antigo para montar o log
            var oldClasse = this.SelectByGUID(classe.GUID.Value);
            // The old row must be read before the command is reset below, since SelectByGUID uses
            // the same shared command. If no row exists, getLogUpdate returns an empty string.
            var log = getLogUpdate(oldClasse, classe);

            var ssql =
                @"UPDATE BoletosRemessa SET
                                    Descricao = @Descricao,
                                    Finalizado = @Finalizado,
                                    FinalizadoID = @FinalizadoID,
                                    DataFinalizado = @DataFinalizado,
                                    SequenciaArquivo = @SequenciaArquivo,
                                    ContaBancariaID = @ContaBancariaID,
                                    ModificaID = @ModificaID,
                                    DataModifica = @DataModifica,
                                    Cancelado = @Cancelado,
                                    CanceladoID = @CanceladoID,
                                    DataCancelado = @DataCancelado
                                  WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = ssql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Finalizado", classe.Finalizado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FinalizadoID", classe.FinalizadoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFinalizado", classe.DataFinalizado ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SequenciaArquivo", classe.SequenciaArquivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", classe.ContaBancariaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", classe.ModificaID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", classe.DataModifica ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado ?? (object)DBNull.Value));
            // This is the same GUID that was used to read the old row, so the log compares against
            // the row being updated.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

            ErrorComando ec = _cn.ExecutaComando();

            // A log is written only when a row actually changed; an unknown GUID gives zero
            // affected rows and no log. If no tracked field differed, the log text is empty.
            if (ec.LinhasAfetadas > 0)
            {
                try
                {
                    SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs();
                    SyriVia.Classes.AcessoDados.Logs classeLogs = new SyriVia.Classes.AcessoDados.Logs();

                    classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                    classeLogs.CadastroID = _userBO.UserID.Value;
                    // The logged id is the RemessaID held by the caller's object, not the one read
                    // from the database.
                    classeLogs.IDTabela = classe.RemessaID;
                    classeLogs.Tabela = "BoletosRemessa";
                    classeLogs.Tela = "BoletosRemessa";
                    classeLogs.Log = log;
                    classeLogs.IP = _userBO.IP;
                    objLog.Insert(classeLogs);
                }
                catch
                {
                }
            }

            return ec;
        }

        /// <summary>
        /// Deletes by GUID and logs the removal only if a row was actually deleted.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }

            // The row is read before deleting so that its description and key still exist for the
            // log; if it is missing, the GUID text is used in the message instead.
            var oldClasse = this.SelectByGUID(GUID);
            var log = getLogDelete(oldClasse != null ? oldClasse.Descricao : GUID.ToString());

            // The operands are written in reverse order, but the comparison matches the same rows
            // as GUID = @GUID.
            var ssql = @"DELETE FROM BoletosRemessa WHERE @GUID = GUID";

            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = ssql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando ec = _cn.ExecutaComando();

            if (ec.LinhasAfetadas > 0)
            {
                // Inserir o log caso tenha sido delatado
                try
                {
                    SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs();
                    SyriVia.Classes.AcessoDados.Logs classeLogs = new SyriVia.Classes.AcessoDados.Logs();

                    classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                    classeLogs.CadastroID = _userBO.UserID.Value;
                    // When the row was not found beforehand, the log records id 0.
                    classeLogs.IDTabela = oldClasse != null ? oldClasse.RemessaID : 0;
                    classeLogs.Tabela = "BoletosRemessa";
                    classeLogs.Tela = "BoletosRemessa";
                    classeLogs.Log = log;
                    classeLogs.IP = _userBO.IP;
                    objLog.Insert(classeLogs);
                }
                catch
                {
                }
            }

            return ec;
        }

        /// <summary>
        /// Returns null when the query fails or finds no row. NOLOCK lets the read see uncommitted
        /// changes from other transactions.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa SelectByID(long remessaID)
        {
            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = @"SELECT RemessaID, GUID, EmpresaID, Descricao, Finalizado, FinalizadoID, DataFinalizado, SequenciaArquivo, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRemessa WITH (NOLOCK)
                                        WHERE RemessaID = @RemessaID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaID", remessaID));

            ErrorComando ec = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ec);

            if (!ec.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            return FillClasse(dt.Rows[0]);
        }

        /// <summary>
        /// Used by Update and Delete to capture the current state before they write; it returns
        /// null on failure or when there is no match.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa SelectByGUID(Guid GUID)
        {
            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = @"SELECT RemessaID, GUID, EmpresaID, Descricao, Finalizado, FinalizadoID, DataFinalizado, SequenciaArquivo, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRemessa WITH (NOLOCK)
                                        WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando ec = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ec);

            if (!ec.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            return FillClasse(dt.Rows[0]);
        }

        /// <summary>
        /// Always returns a list: it is empty when the query fails or the company has no
        /// remittances. The query has no ORDER BY, so row order is not defined.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa> SelectByEmpresa(int empresaID)
        {
            _cn.ComandoSQL.Parameters.Clear();

            _cn.ComandoSQL.CommandText = @"SELECT RemessaID, GUID, EmpresaID, Descricao, Finalizado, FinalizadoID, DataFinalizado, SequenciaArquivo, ContaBancariaID, CadastroID, DataCadastro, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado
                                        FROM BoletosRemessa WITH (NOLOCK)
                                        WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            ErrorComando ec = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ec);

            List<SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa> lista = new List<SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa>();

            if (ec.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    lista.Add(FillClasse(row));
                }
            }

            return lista;
        }

        /// <summary>
        /// Columns declared non-nullable on the object are converted directly, so a DBNull in
        /// EmpresaID, ContaBancariaID, CadastroID or DataCadastro throws. Nullable columns become
        /// null, and the two flag columns read DBNull as false. Descricao turns DBNull into an
        /// empty string, because DBNull.ToString() returns "".
        /// </summary>
        private SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa FillClasse(DataRow row)
        {
            return new SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa
            {
                RemessaID = Convert.ToInt64(row["RemessaID"]),
                GUID = row.Table.Columns.Contains("GUID") && row["GUID"] != DBNull.Value ? (Guid?)Guid.Parse(row["GUID"].ToString()) : null,
                EmpresaID = Convert.ToInt32(row["EmpresaID"]),
                Descricao = row["Descricao"].ToString(),
                Finalizado = row["Finalizado"] != DBNull.Value && (bool)row["Finalizado"],
                FinalizadoID = row["FinalizadoID"] != DBNull.Value ? (int?)Convert.ToInt32(row["FinalizadoID"]) : null,
                DataFinalizado = row["DataFinalizado"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["DataFinalizado"]) : null,
                SequenciaArquivo = row["SequenciaArquivo"] != DBNull.Value ? (int?)Convert.ToInt32(row["SequenciaArquivo"]) : null,
                ContaBancariaID = Convert.ToInt32(row["ContaBancariaID"]),
                CadastroID = Convert.ToInt32(row["CadastroID"]),
                DataCadastro = Convert.ToDateTime(row["DataCadastro"]),
                ModificaID = row["ModificaID"] != DBNull.Value ? (int?)Convert.ToInt32(row["ModificaID"]) : null,
                DataModifica = row["DataModifica"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["DataModifica"]) : null,
                Cancelado = row["Cancelado"] != DBNull.Value && (bool)row["Cancelado"],
                CanceladoID = row["CanceladoID"] != DBNull.Value ? (int?)Convert.ToInt32(row["CanceladoID"]) : null,
                DataCancelado = row["DataCancelado"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["DataCancelado"]) : null
            };
        }
        #endregion

        #region Log
        /// <summary>
        /// Produces a single sentence naming the remittance, used as the audit text for Insert.
        /// </summary>
        private string getLogInsert(string descricao)
        {
            var log = new StringBuilder();
            log.Append("Remessa de Boleto '" + descricao + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Only Descricao, Finalizado, SequenciaArquivo and ContaBancariaID are compared; changes
        /// to other fields add no line. Example: Descricao "A" to "B" plus Finalizado False to True
        /// yields the header "Remessa de Boleto 'B' alterado:" followed by two change lines. The
        /// flags print as True/False, and a null sequence prints as empty quotes.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa OLD, SyriVia.Classes.AcessoDados.Financeiro.BoletosRemessa NEW)
        {
            var log = new StringBuilder();

            // If either side is null, nothing is compared and the result stays empty.
            if (OLD != null && NEW != null)
            {
                if (OLD.Descricao != NEW.Descricao)
                {
                    log.Append("Descrição da " + strItem.ToLower() + " alterada de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
                }
                if (OLD.Finalizado != NEW.Finalizado)
                {
                    log.Append("Status de finalização da " + strItem.ToLower() + " alterado de '" + OLD.Finalizado + "' para '" + NEW.Finalizado + "'.\n");
                }
                if (OLD.SequenciaArquivo != NEW.SequenciaArquivo)
                {
                    log.Append("Sequência da " + strItem.ToLower() + " alterada de '" + OLD.SequenciaArquivo + "' para '" + NEW.SequenciaArquivo + "'.\n");
                }
                if (OLD.ContaBancariaID != NEW.ContaBancariaID)
                {
                    log.Append("Conta bancária da " + strItem.ToLower() + " alterada de '" + OLD.ContaBancariaID + "' para '" + NEW.ContaBancariaID + "'.\n");
                }
            }

            // The header naming the new description is put in front only when at least one change
            // line was written, so an unchanged record gives an empty string rather than a bare
            // header.
            if (log.ToString() != "")
            {
                log.Insert(0, "Remessa de Boleto '" + (NEW != null ? NEW.Descricao : string.Empty) + "' alterado:\n");
            }

            return log.ToString();
        }

        /// <summary>
        /// Receives either the stored description or, when the row could not be read, the GUID text
        /// chosen by Delete.
        /// </summary>
        private string getLogDelete(string descricao)
        {
            var log = new StringBuilder();
            log.Append("Remessa de Boleto '" + descricao + "' removido.");
            return log.ToString();
        }
        #endregion
    }
    #endregion
}
