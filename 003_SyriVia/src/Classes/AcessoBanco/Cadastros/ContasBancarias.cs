/*
 * Reads and writes rows of the ContasBancarias table for the company (EmpresaID) of the user held
 * in UsuarioBO, through one shared Connection whose command text and parameters each method sets
 * before running it. Delete, Update and UpdateAtivo first load the current row with SelectByGUID,
 * build an audit text from it, run their command, and write that text through the Logs class only
 * when at least one row changed. Insert reads the new identity and GUID back from the INSERT
 * itself. The list readers build filter, sort and paging SQL for grid, print and dropdown views,
 * and several readers derive a carteira code with ResolveCarteiraCodigo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data access for bank accounts; an instance is bound to one user and one connection for its
    /// whole life, so every query it runs is scoped to that user's EmpresaID unless a method says
    /// otherwise.
    /// </summary>
    public class ContasBancarias
    {
        /// <summary>
        /// Single connection wrapper shared by all methods of this instance; each method overwrites
        /// ComandoSQL.CommandText and appends to ComandoSQL.Parameters on this same command object
        /// before executing it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Current user: supplies EmpresaID for tenant filtering, UserID for CadastroID and log
        /// authorship, and IP for the audit log. When null, most methods return null or an
        /// ErrorComando with Success false instead of touching the database.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Holds the identity of the last row created by Insert on this instance; Insert resets it
        /// to 0 before running, so it stays 0 if the insert fails or returns no row.
        /// </summary>
        private int _contaBancariaID;
        public int _ContaBancariaID
        {
            get { return _contaBancariaID; }
            set { _contaBancariaID = value; }
        }

        /// <summary>
        /// Builds with the default connection; passing no user is allowed, but then only the
        /// methods that do not check _userBO (the by-ID core read, the existence check and the
        /// registro online list) can reach the database.
        /// </summary>
        public ContasBancarias(UsuarioBO userBO = null)
            : this(userBO, null)
        {

        }

        public ContasBancarias(UsuarioBO userBO, String connectionString)
        {
            // A null, empty or whitespace-only connection string falls back to the parameterless
            // Connection, so callers can pass an optional configuration value without checking it
            // first.
            _cn = String.IsNullOrWhiteSpace(connectionString) ? new Connection() : new Connection(connectionString);
            _userBO = userBO;
        }

        /// <summary>
        /// Label prefixed to every audit text produced by the log helpers at the end of the class;
        /// getLogUpdate also lowercases it inside each change sentence.
        /// </summary>
        private string strItem = "Contas Bancarias";
        /// <summary>
        /// Deletes the account with the given GUID only if it belongs to the current user's
        /// company, and returns the ErrorComando from the execution so callers can read
        /// LinhasAfetadas and Success.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before the DELETE because its NomeAgencia feeds the log text and
                // its ContaBancariaID becomes the log's IDTabela; after the delete the row can no
                // longer be read.
                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias contasBancarias = SelectByGUID(GUID);
                String pLog = getLogDelete(contasBancarias.NomeAgencia);

                /* Compor string de comando */
                String strSQLCommand = String.Format(
                @"DELETE FROM ContasBancarias WHERE @GUID = GUID AND EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // The EmpresaID condition makes a GUID from another company match nothing, so
                // LinhasAfetadas comes back 0 and no log entry is written.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

                /* Executa o ADO */
                SyriVia.ErrorComando errorComando = _cn.ExecutaComando();
                // The audit entry is written only when the delete actually removed a row; a GUID
                // that matched nothing returns the result as is without logging.
                if (errorComando.LinhasAfetadas > 0)
                {
                    // Logging is wrapped in an empty catch so a failure while writing the audit
                    // entry never changes the result returned for the delete itself.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs ACLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = contasBancarias.ContaBancariaID;
                        logs.Tabela = "ContasBancarias";
                        logs.Tela = "Cadastros/ContasBancarias";
                        logs.Log = pLog;
                        logs.IP = _userBO.IP;
                        ACLogs.Insert(logs);
                    }
                    catch
                    {
                    }
                }
                return errorComando;
            }
            else
            {
                // Without a user there is no EmpresaID to scope the command, so the call ends here
                // with LinhasAfetadas -1 and Success false and nothing is sent to the database.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a new account for the current company and, on success, writes the generated
        /// ContaBancariaID and GUID back into the caller's object through the ref parameter and
        /// into _ContaBancariaID.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe)
        {
            if (_userBO != null)
            {
                // The log text is built from the incoming object before the insert because only
                // the name is needed and it does not depend on the generated keys.
                String pLog = getLogInsert(classe.NomeAgencia);

                /* Compor string de comando */
                String strSQLCommand = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                "ContasBancarias",
                "ContaBancariaID",
                @"INSERT INTO ContasBancarias 
									(EmpresaID, BancoID, Agencia, NomeAgencia, Conta, NomeGerente, Telefone, Ativo, CadastroID, CarteiraID, Codigo, 
                                    AceitarPosVencimento, PrazoVencimento, PercentualMulta, JuroslMulta, ConcederDesconto, PrazoDesconto, ValorDesconto, 
                                    TipoArquivoFormato, EspecieDocumento, Descricao, NumeroIniciaBoleto, NumeroIniciaSequenciaRemessaBoleto, 
                                    RegistroOnline, TipoRegistroOnline, TokenApi, RegistroOnlineImpressaoDigitalCertificado, RegistroOnlineConfiguracaoJson) 
									OUTPUT INSERTED.ContaBancariaID, INSERTED.GUID 
									VALUES 
									(@EmpresaID, @BancoID, @Agencia, @NomeAgencia, @Conta, @NomeGerente, @Telefone, @Ativo, @CadastroID, @CarteiraID, @Codigo, 
                                     @AceitarPosVencimento, @PrazoVencimento, @PercentualMulta, @JuroslMulta, @ConcederDesconto, @PrazoDesconto, @ValorDesconto, 
                                     @TipoArquivoFormato, @EspecieDocumento, @Descricao, @NumeroIniciaBoleto, @NumeroIniciaSequenciaRemessaBoleto, 
                                     @RegistroOnline, @TipoRegistroOnline, @TokenApi, @RegistroOnlineImpressaoDigitalCertificado, @RegistroOnlineConfiguracaoJson)");
                // The INSERT carries an OUTPUT INSERTED clause returning ContaBancariaID and GUID,
                // which is why it is run below with ExecutaSelect and read as a one-row table
                // rather than through ExecutaComando.
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BancoID", classe.BancoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Agencia", classe.Agencia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeAgencia", classe.NomeAgencia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Conta", classe.Conta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeGerente", classe.NomeGerente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CarteiraID", classe.CarteiraID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AceitarPosVencimento", classe.AceitarPosVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PrazoVencimento", classe.PrazoVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualMulta", classe.PercentualMulta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@JuroslMulta", classe.JuroslMulta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConcederDesconto", classe.ConcederDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PrazoDesconto", classe.PrazoDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDesconto", classe.ValorDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoArquivoFormato", classe.TipoArquivoFormato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EspecieDocumento", classe.EspecieDocumento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIniciaBoleto", classe.NumeroIniciaBoleto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIniciaSequenciaRemessaBoleto", classe.NumeroIniciaSequenciaRemessaBoleto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnline", classe.RegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRegistroOnline", classe.TipoRegistroOnline));
                // A null TokenApi or RegistroOnlineConfiguracaoJson is stored as an empty string,
                // so these two columns receive '' rather than NULL when the object leaves them
                // unset.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TokenApi", classe.TokenApi ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnlineImpressaoDigitalCertificado", classe.RegistroOnlineImpressaoDigitalCertificado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnlineConfiguracaoJson", classe.RegistroOnlineConfiguracaoJson ?? string.Empty));

                // Reset before executing so a failed insert leaves 0 here instead of the identity
                // from an earlier insert on the same instance.
                _contaBancariaID = 0;

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                // Keys are copied only when the command succeeded and returned at least one row;
                // otherwise the object keeps whatever ContaBancariaID and GUID it had and the
                // ErrorComando explains the failure.
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            // The identity is parsed through ToString, which accepts the column
                            // whether it arrives as int or bigint, as long as the value fits in an
                            // int.
                            _contaBancariaID = int.Parse(table.Rows[0]["ContaBancariaID"].ToString());
                            classe.ContaBancariaID = int.Parse(table.Rows[0]["ContaBancariaID"].ToString());
                            classe.GUID = (Guid)table.Rows[0]["GUID"];
                            // As in Delete, an exception while writing the audit entry is
                            // swallowed so the caller still receives the successful insert result
                            // and the new keys.
                            try
                            {
                                SyriVia.Classes.AcessoBanco.Logs ACLogs = new Logs();
                                SyriVia.Classes.AcessoDados.Logs logs = new AcessoDados.Logs();
                                logs.EmpresaID = _userBO.EmpresaID.Value;
                                logs.CadastroID = _userBO.UserID.Value;
                                logs.IDTabela = classe.ContaBancariaID;
                                logs.Tabela = "ContasBancarias";
                                logs.Tela = "Cadastros/ContasBancarias";
                                logs.Log = pLog;
                                logs.IP = _userBO.IP;
                                ACLogs.Insert(logs);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                return errorComando;
            }
            else
            {
                // Returns a failed result without running anything; the caller's object is left
                // untouched, including its ContaBancariaID and GUID.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Overwrites every editable column of the account identified by classe.GUID within the
        /// current company; classe.GUID must have a value, and EmpresaID, CadastroID and
        /// DataCadastro are not part of the SET list.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe)
        {
            if (_userBO != null)
            {
                // The stored row is read first so getLogUpdate can compare old and new values
                // field by field and so the log can use the stored ContaBancariaID.
                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias OLD = SelectByGUID(classe.GUID.Value);
                // The change text is computed before the UPDATE runs; when no compared field
                // differs it is an empty string, and that empty text is still logged if the UPDATE
                // touched a row.
                String pLog = getLogUpdate(OLD, classe);

                /* Compor string de comando */
                String strSQLCommand = String.Format(
                @"
						UPDATE ContasBancarias SET 
						BancoID = @BancoID, 
						Agencia = @Agencia, 
						NomeAgencia = @NomeAgencia, 
						Conta = @Conta, 
						NomeGerente = @NomeGerente, 
						Telefone = @Telefone, 
						Ativo = @Ativo, 
						CarteiraID = @CarteiraID, 
						Codigo = @Codigo, 
						AceitarPosVencimento = @AceitarPosVencimento, 
						PrazoVencimento = @PrazoVencimento, 
						PercentualMulta = @PercentualMulta, 
						JuroslMulta = @JuroslMulta, 
						ConcederDesconto = @ConcederDesconto, 
						PrazoDesconto = @PrazoDesconto, 
						ValorDesconto = @ValorDesconto, 
						TipoArquivoFormato = @TipoArquivoFormato, 
						EspecieDocumento = @EspecieDocumento, 
						Descricao = @Descricao, 
                                                NumeroIniciaBoleto = @NumeroIniciaBoleto,
                                                NumeroIniciaSequenciaRemessaBoleto = @NumeroIniciaSequenciaRemessaBoleto,
                                                RegistroOnline = @RegistroOnline,
                                                TipoRegistroOnline = @TipoRegistroOnline,
                                                TokenApi = @TokenApi,
                                                RegistroOnlineImpressaoDigitalCertificado = @RegistroOnlineImpressaoDigitalCertificado,
                                                RegistroOnlineConfiguracaoJson = @RegistroOnlineConfiguracaoJson
                                                WHERE GUID = @GUID AND EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BancoID", classe.BancoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Agencia", classe.Agencia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeAgencia", classe.NomeAgencia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Conta", classe.Conta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeGerente", classe.NomeGerente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CarteiraID", classe.CarteiraID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AceitarPosVencimento", classe.AceitarPosVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PrazoVencimento", classe.PrazoVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualMulta", classe.PercentualMulta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@JuroslMulta", classe.JuroslMulta));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConcederDesconto", classe.ConcederDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PrazoDesconto", classe.PrazoDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDesconto", classe.ValorDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoArquivoFormato", classe.TipoArquivoFormato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EspecieDocumento", classe.EspecieDocumento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIniciaBoleto", classe.NumeroIniciaBoleto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIniciaSequenciaRemessaBoleto", classe.NumeroIniciaSequenciaRemessaBoleto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnline", classe.RegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRegistroOnline", classe.TipoRegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TokenApi", classe.TokenApi ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnlineImpressaoDigitalCertificado", classe.RegistroOnlineImpressaoDigitalCertificado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnlineConfiguracaoJson", classe.RegistroOnlineConfiguracaoJson ?? string.Empty));
                // GUID and EmpresaID are the only WHERE parameters, so the row to change is found
                // by GUID and never by the ContaBancariaID carried in classe.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

                /* Executa o ADO */
                SyriVia.ErrorComando errorComando = _cn.ExecutaComando();
                // Zero affected rows means the GUID did not match a row of this company; the
                // result is returned without an audit entry.
                if (errorComando.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs ACLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the row read before the update, so the log points at
                        // the stored record even if classe carries no ContaBancariaID.
                        logs.IDTabela = OLD.ContaBancariaID;
                        logs.Tabela = "ContasBancarias";
                        logs.Tela = "Cadastros/Contas Bancarias";
                        logs.Log = pLog;
                        logs.IP = _userBO.IP;
                        ACLogs.Insert(logs);
                    }
                    catch
                    {
                    }
                }
                return errorComando;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Toggles the Ativo flag of one account of the current company and logs the resulting
        /// status; calling it twice returns the account to its first state.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias OLD = SelectByGUID(GUID);
                // The log receives the negation of the stored flag, which is the state after the
                // toggle: a stored true is logged as INATIVO and a stored false as ATIVO.
                String pLog = getLogUpdateAtivo(OLD.NomeAgencia, !OLD.Ativo);

                /* Compor string de comando */
                String strSQLCommand = "UPDATE ContasBancarias SET Ativo = Ativo^1 WHERE GUID = @GUID AND EmpresaID = @EmpresaID";
                // Ativo^1 is a bitwise XOR done in SQL, flipping 1 to 0 and 0 to 1 in one
                // statement, so the new value does not depend on the value read above.
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

                /* Executa o ADO */
                ErrorComando errorComando = _cn.ExecutaComando();
                // As in the other write methods, the audit entry is only written when the toggle
                // hit a row, and logging errors are swallowed.
                if (errorComando.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs ACLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = OLD.ContaBancariaID;
                        logs.Tabela = "ContasBancarias";
                        logs.Tela = "Cadastros/ContasBancarias";
                        logs.Log = pLog;
                        logs.IP = _userBO.IP;
                        ACLogs.Insert(logs);
                    }
                    catch
                    {
                    }
                }
                return errorComando;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Serves one page of the bank account grid: reads column filters, global search, sort and
        /// paging from the posted model, runs one batch that counts and pages the rows, and writes
        /// recordsTotal and recordsFiltered back into the same model.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> classes = new List<AcessoDados.Cadastros.ContasBancarias>();
                StringBuilder SQLQTDTOTAL = new StringBuilder();


                #region Montar Params

                // The Ativo column's search value may hold a comma-separated list of flags; it is
                // turned into an IN list below.
                String _Ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        _Ativo = String.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") });
                    }
                }
                // Only pieces that parse as integers survive, each trimmed; for a search value of
                // "1, 0, x" this gives "1,0", and an input with no numeric piece gives an empty
                // string.
                _Ativo = String.Join(",", _Ativo.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
                // A non-empty list becomes a literal IN clause, for example " AND c.Ativo in
                // (1,0)"; an empty list adds no Ativo condition at all, so both active and
                // inactive accounts are returned.
                _Ativo = String.IsNullOrEmpty(_Ativo) ? "" : " AND c.Ativo in (" + _Ativo + ")";

                // The start of the DataCadastro range is taken from that column's search.value and
                // converted through GetValue; it stays null when the column, its search object or
                // the value is missing or empty.
                DateTime? _dtmIni = null;
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                {
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    {
                        if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        {
                            _dtmIni = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue(_dtmIni);
                        }
                    }
                }

                // The end of the range is carried in the same column's search.regex field; the
                // text "false", in any letter case, is treated as no end date.
                DateTime? _dtmFim = null;
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                {
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    {
                        if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        {
                            if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            {
                                _dtmFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue(_dtmFim);
                            }
                        }
                    }
                }

                #endregion

                #region Montar SQL
                // Shared FROM and WHERE text used both for the total count and for the page query,
                // so both see the same joins and filters. Dates are written as yyyy-MM-dd literals
                // and compared against CAST(DataCadastro AS DATE), so the time part of the stored
                // value is ignored and both range ends are inclusive.
                String _compartilhado = $@"       FROM ContasBancarias c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                INNER JOIN Bancos b WITH (NOLOCK) ON b.BancoID = c.BancoID
                                INNER JOIN BoletosCarteiras bc WITH (NOLOCK) ON bc.CarteiraID = c.CarteiraID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(_dtmIni == null ? "" : "AND CAST(c.DataCadastro AS DATE) >= '" + ((DateTime)_dtmIni).ToString("yyyy-MM-dd") + "'")}
                                {(_dtmFim == null ? "" : "AND CAST(c.DataCadastro AS DATE) <= '" + ((DateTime)_dtmFim).ToString("yyyy-MM-dd") + "'")}
                                {_Ativo}
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Banco IS NULL OR (b.Nome LIKE '%' + @Banco + '%' OR b.Codigo LIKE '%' + @Banco + '%' ) )
                                AND (@NomeAgencia IS NULL OR c.NomeAgencia LIKE '%' + @NomeAgencia + '%' )
                                AND (@Agencia IS NULL OR c.Agencia LIKE '%' + @Agencia + '%' )
                                AND (@Conta IS NULL OR c.Conta LIKE '%' + @Conta + '%' )
                                  AND (@Search = '' 
                                        OR c.Codigo LIKE '%' + @Search + '%' 
                                        OR b.Nome LIKE '%' + @Search + '%' 
                                        OR b.Codigo LIKE '%' + @Search + '%' 
                                        OR c.NomeAgencia LIKE '%' + @Search + '%' 
                                        OR c.Agencia LIKE '%' + @Search + '%' 
                                        OR c.Conta LIKE '%' + @Search + '%' 
                                    )
                                ";

                String SQLRetorno = "";
                SQLRetorno = _compartilhado;

                /* Montando SQL para execução de quantidade total retornado sem filtro */
                if (datatable.recordsTotal == 0)
                {
                    // Only on a request whose recordsTotal is 0 is a count batch prepended; it
                    // declares @QuantidadeTotal from the same FROM and WHERE text, so it counts
                    // the rows matching the current filters.
                    SQLQTDTOTAL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    SQLQTDTOTAL.AppendLine(SQLRetorno + "); ");
                }
                #endregion

                // The page query is appended to the same builder, so when the count was added the
                // database receives one batch whose DECLARE runs before the SELECT that reads
                // @QuantidadeTotal.
                StringBuilder strSqlCommand = SQLQTDTOTAL;
                // When the client already sent a non-zero recordsTotal, that number is echoed back
                // as a literal instead of recounting. COUNT_BIG(1) OVER() is evaluated before
                // OFFSET and FETCH, so every row of the page carries the number of rows that
                // passed the filters, not the page size.
                strSqlCommand.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                    COUNT_BIG(1) OVER() AS Resultados, 
                    c.ContaBancariaID, c.GUID, c.NomeAgencia, c.Agencia, c.Conta, c.Ativo,
                    b.Nome as BancoApelido, b.Codigo + ' ' + b.Nome + ' - ' + bc.Descricao as BancoCarteira,
                    bc.Descricao as CarteiraDescricao,
					uc.Nome as Cadastro, c.DataCadastro, c.Codigo
                ");

                strSqlCommand.AppendLine(SQLRetorno);

                // Only the first sort entry is used; its column index selects the grid column
                // whose data name becomes the ORDER BY expression.
                if (datatable.order.Count > 0)
                {
                    Order order = datatable.order[0];
                    Column column = datatable.columns[order.column];
                    String colum = column.data;
                    // The GUID column has no useful order, so sorting on it is mapped to the
                    // identity column instead.
                    if (column.data == "GUID")
                    {
                        colum = "c.ContaBancariaID";
                    }
                    // Any name with characters other than letters, digits, underscore or dot is
                    // replaced by the ordinal 1, meaning the first selected column; the same
                    // happens for a null name.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(colum ?? "", @"^[A-Za-z0-9_\.]+$"))
                    {
                        colum = "1";
                    }
                    // The direction can only come out as DESC or ASC; anything other than desc in
                    // any letter case sorts ascending.
                    String dir = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                    // OFFSET and FETCH need an ORDER BY, which is why both branches end with one;
                    // with start 20 and length 10 the query returns rows 21 to 30 of the sorted
                    // result.
                    strSqlCommand.AppendLine($"ORDER BY {colum} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    strSqlCommand.AppendLine($"ORDER BY 1 ASC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = strSqlCommand.ToString();
                // EmpresaID is added as the nullable value from the user object, unlike the write
                // methods, which cast EmpresaID.Value to long.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

                // A missing or empty global search is sent as '', which the @Search = '' test in
                // the WHERE text treats as no global search; a value is trimmed before use.
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : String.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");
                // Each column filter looks up its grid column by data name; a null search value
                // becomes '', and a present value is trimmed, so surrounding spaces typed in the
                // grid do not affect the LIKE match.
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Banco", datatable.columns.Find(x => x.data == "Banco").search.value == null ? "" : datatable.columns.Find(x => x.data == "Banco").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@NomeAgencia", datatable.columns.Find(x => x.data == "NomeAgencia").search.value == null ? "" : datatable.columns.Find(x => x.data == "NomeAgencia").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Agencia", datatable.columns.Find(x => x.data == "Agencia").search.value == null ? "" : datatable.columns.Find(x => x.data == "Agencia").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Conta", datatable.columns.Find(x => x.data == "Conta").search.value == null ? "" : datatable.columns.Find(x => x.data == "Conta").search.value.Trim() ?? "");

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                // The result is mapped only when the batch succeeded and returned rows; otherwise
                // an empty list is returned and the counts in the model are left as they were.
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            /* Retornar os dados como servir para a classe */
                            foreach (DataRow row in table.Rows)
                            {
                                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new AcessoDados.Cadastros.ContasBancarias();
                                classe.ContaBancariaID = int.Parse(row["ContaBancariaID"].ToString());
                                classe.GUID = (Guid)row["GUID"];
                                classe.Codigo = row["Codigo"].ToString();
                                classe.Banco = row["BancoApelido"].ToString();
                                classe.NomeAgencia = row["NomeAgencia"].ToString();
                                classe.Agencia = row["Agencia"].ToString();
                                classe.Conta = row["Conta"].ToString();
                                classe.Ativo = (bool)row["Ativo"];
                                classe.BancoCarteira = row["BancoCarteira"].ToString();
                                classe.CarteiraDescricao = row["CarteiraDescricao"].ToString();
                                // The carteira code is derived from text, not read from a column:
                                // digits at the start of the carteira description, else from the
                                // combined bank and carteira label.
                                classe.CarteiraCodigo = ResolveCarteiraCodigo(classe.CarteiraDescricao, classe.BancoCarteira);
                                classe.Cadastro = row["Cadastro"].ToString();
                                classe.DataCadastro = (DateTime)row["DataCadastro"];
                                classes.Add(classe);
                            }
                            // Both counts are read from the first row because every row carries
                            // the same values; QuantidadeTotal fills recordsTotal and the window
                            // count fills recordsFiltered for the grid's pager.
                            datatable.recordsTotal = table.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                            datatable.recordsFiltered = table.Rows[0]["Resultados"].GetValue((long)0);
                        }
                    }
                }
                return classes;
            }
            // Without a user there is no company to filter by, and the method returns null rather
            // than an empty list.
            return null;
        }

        /// <summary>
        /// Same filters and joins as the grid reader, but read from a dynamic object of named
        /// fields and without paging, so the whole filtered and sorted result is returned, for
        /// example for printing; CadastroID is also mapped here.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO != null)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> classes = new List<AcessoDados.Cadastros.ContasBancarias>();
                StringBuilder SQLQTDTOTAL = new StringBuilder();


                #region Montar Params

                String _Ativo = "";
                // Status plays the role of the grid's Ativo column filter: it is converted to text
                // and reduced to its integer pieces, so "1,0" filters both flags and a non-numeric
                // value adds no condition.
                if (datatable.Status != null)
                {
                    _Ativo = String.Join(",", new string[] { SNExtensions.GetValue<string>(datatable.Status, "") });
                }
                _Ativo = String.Join(",", _Ativo.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
                _Ativo = String.IsNullOrEmpty(_Ativo) ? "" : " AND c.Ativo in (" + _Ativo + ")";

                // DataIni and DataFim are separate fields here, unlike the grid reader, which
                // packs the end date into the regex field; an empty string leaves the bound null
                // and omits the condition.
                DateTime? _dtmIni = null;
                if (datatable.DataIni != null)
                {
                    if (!String.IsNullOrEmpty(datatable.DataIni))
                    {
                        _dtmIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
                    }
                }

                DateTime? _dtmFim = null;
                if (datatable.DataFim != null)
                {
                    if (!String.IsNullOrEmpty(datatable.DataFim))
                    {
                        _dtmFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
                    }
                }

                #endregion

                #region Montar SQL
                String _compartilhado = $@"       FROM ContasBancarias c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                INNER JOIN Bancos b WITH (NOLOCK) ON b.BancoID = c.BancoID
                                INNER JOIN BoletosCarteiras bc WITH (NOLOCK) ON bc.CarteiraID = c.CarteiraID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(_dtmIni == null ? "" : "AND CAST(c.DataCadastro AS DATE) >= '" + ((DateTime)_dtmIni).ToString("yyyy-MM-dd") + "'")}
                                {(_dtmFim == null ? "" : "AND CAST(c.DataCadastro AS DATE) <= '" + ((DateTime)_dtmFim).ToString("yyyy-MM-dd") + "'")}
                                {_Ativo}
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Banco IS NULL OR (b.Nome LIKE '%' + @Banco + '%' OR b.Codigo LIKE '%' + @Banco + '%' ) )
                                AND (@NomeAgencia IS NULL OR c.NomeAgencia LIKE '%' + @NomeAgencia + '%' )
                                AND (@Agencia IS NULL OR c.Agencia LIKE '%' + @Agencia + '%' )
                                AND (@Conta IS NULL OR c.Conta LIKE '%' + @Conta + '%' )
                                  AND (@Search = '' 
                                        OR c.Codigo LIKE '%' + @Search + '%' 
                                        OR b.Nome LIKE '%' + @Search + '%' 
                                        OR b.Codigo LIKE '%' + @Search + '%' 
                                        OR c.NomeAgencia LIKE '%' + @Search + '%' 
                                        OR c.Agencia LIKE '%' + @Search + '%' 
                                        OR c.Conta LIKE '%' + @Search + '%' 
                                    )
                                ";

                String SQLRetorno = "";
                SQLRetorno = _compartilhado;

                /* Montando SQL para execução de quantidade total retornado sem filtro */
                SQLQTDTOTAL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                // The count batch is always prepended here, since there is no client-side total to
                // reuse; @QuantidadeTotal is declared from the same filters as the list.
                SQLQTDTOTAL.AppendLine(SQLRetorno + "); ");
                #endregion

                StringBuilder strSqlCommand = SQLQTDTOTAL;
                strSqlCommand.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                  c.ContaBancariaID, c.GUID, c.NomeAgencia, c.Agencia, c.Conta, c.Ativo,
                    b.Nome as BancoApelido, b.Codigo + ' ' + b.Nome + ' - ' + bc.Descricao as BancoCarteira,
                    bc.Descricao as CarteiraDescricao,
					uc.Nome as Cadastro, c.CadastroID, c.DataCadastro, c.Codigo
                ");

                strSqlCommand.AppendLine(SQLRetorno);

                // Sorting is applied only when Order is set; OrderColumn goes through the same
                // GUID mapping and character check as in the grid reader, and no OFFSET or FETCH
                // follows, so all matching rows come back.
                if (datatable.Order != null)
                {
                    string colum = datatable.OrderColumn;
                    if (colum == "GUID")
                    {
                        colum = "c.ContaBancariaID";
                    }
                    if (!System.Text.RegularExpressions.Regex.IsMatch(colum ?? "", @"^[A-Za-z0-9_\.]+$"))
                    {
                        colum = "1";
                    }
                    string dir = ((string)datatable.Order).ToUpper() == "DESC" ? "DESC" : "ASC";
                    strSqlCommand.AppendLine($"ORDER BY {colum} {dir} ");
                }
                else
                {
                    strSqlCommand.AppendLine($"ORDER BY 1 ASC ");
                }

                _cn.ComandoSQL.CommandText = strSqlCommand.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

                // Null or empty search and filter fields become '', so unset fields in the dynamic
                // object behave like empty grid filters; set values are trimmed.
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search == null ? "" : String.IsNullOrEmpty(datatable.Search) ? "" : datatable.Search.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo == null ? "" : datatable.Codigo.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Banco", datatable.Banco == null ? "" : datatable.Banco.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@NomeAgencia", datatable.NomeAgencia == null ? "" : datatable.NomeAgencia.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Agencia", datatable.Agencia == null ? "" : datatable.Agencia.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Conta", datatable.Conta == null ? "" : datatable.Conta.Trim() ?? "");

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            /* Retornar os dados como servir para a classe */
                            foreach (DataRow row in table.Rows)
                            {
                                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new AcessoDados.Cadastros.ContasBancarias();
                                classe.ContaBancariaID = int.Parse(row["ContaBancariaID"].ToString());
                                classe.GUID = (Guid)row["GUID"];
                                classe.Codigo = row["Codigo"].ToString();
                                classe.Banco = row["BancoApelido"].ToString();
                                classe.NomeAgencia = row["NomeAgencia"].ToString();
                                classe.Agencia = row["Agencia"].ToString();
                                classe.Conta = row["Conta"].ToString();
                                classe.Ativo = (bool)row["Ativo"];
                                classe.BancoCarteira = row["BancoCarteira"].ToString();
                                classe.CarteiraDescricao = row["CarteiraDescricao"].ToString();
                                classe.CarteiraCodigo = ResolveCarteiraCodigo(classe.CarteiraDescricao, classe.BancoCarteira);
                                classe.Cadastro = row["Cadastro"].ToString();
                                // CadastroID is cast directly to int, so the column must hold an
                                // int value for this mapping to succeed.
                                classe.CadastroID = (int)row["CadastroID"];
                                classe.DataCadastro = (DateTime)row["DataCadastro"];
                                classes.Add(classe);
                            }
                        }
                    }
                }
                return classes;
            }
            // Returns null without a user, as the grid reader does.
            return null;
        }
        /// <summary>
        /// Public read by identity that adds the tenant rule after the fact: a row from another
        /// company is reported as not found by returning null, and without a user nothing is read.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias SelectByID(int ContaBancariaID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias conta = SelectByIDCore(ContaBancariaID);
                // Both sides are widened to long before comparing, so the check does not depend on
                // whether EmpresaID is held as int or long in either object.
                if (conta != null && (long)conta.EmpresaID != (long)_userBO.EmpresaID.Value)
                {
                    return null;
                }
                return conta;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Internal entry that skips the user and company check entirely; it works with a null
        /// _userBO and returns the account of any company for the given identity.
        /// </summary>
        internal SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias SelectByIDForPublicBillet(int ContaBancariaID)
        {
            return SelectByIDCore(ContaBancariaID);
        }

        /// <summary>
        /// Shared by-identity read with no EmpresaID condition; callers decide whether the company
        /// must match. It returns null when the query fails or finds nothing, including when the
        /// bank or carteira join has no match.
        /// </summary>
        private SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias SelectByIDCore(int ContaBancariaID)
        {
            /* Compor string de comando */
            String strSQLCommand = String.Format(@"
				SELECT c.*,
                        b.Nome as BancoApelido,
                        b.Codigo as BancoCodigo,
                        b.Codigo + ' ' + b.Nome + ' - ' + bc.Descricao as BancoCarteira,
                        bc.Descricao as CarteiraDescricao
				FROM ContasBancarias c WITH (NOLOCK)
                INNER JOIN Bancos b WITH (NOLOCK) ON b.BancoID = c.BancoID
                INNER JOIN BoletosCarteiras bc WITH (NOLOCK) ON bc.CarteiraID = c.CarteiraID
                WHERE c.ContaBancariaID = @ContaBancariaID");
            _cn.ComandoSQL.CommandText = strSQLCommand;

            /* Passar os parametros necessários para o ADO */
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", ContaBancariaID));

            /* Executa o ADO */
            ErrorComando errorComando = new ErrorComando();
            DataTable table = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias();
                        classe.ContaBancariaID = int.Parse(table.Rows[0]["ContaBancariaID"].ToString());
                        // The int casts here require those columns to hold non-null int values; a
                        // NULL would arrive as DBNull and the cast would throw.
                        classe.EmpresaID = (int)table.Rows[0]["EmpresaID"];
                        classe.BancoID = (int)table.Rows[0]["BancoID"];
                        classe.Banco = table.Rows[0]["BancoApelido"].ToString();
                        classe.BancoCodigo = table.Rows[0]["BancoCodigo"].ToString();
                        classe.BancoCarteira = table.Rows[0]["BancoCarteira"].ToString();
                        classe.CarteiraDescricao = table.Rows[0]["CarteiraDescricao"].ToString();
                        classe.CarteiraCodigo = ResolveCarteiraCodigo(classe.CarteiraDescricao, classe.BancoCarteira);
                        classe.Agencia = table.Rows[0]["Agencia"].ToString();
                        classe.NomeAgencia = table.Rows[0]["NomeAgencia"].ToString();
                        classe.Conta = table.Rows[0]["Conta"].ToString();
                        classe.NomeGerente = table.Rows[0]["NomeGerente"].ToString();
                        classe.Telefone = table.Rows[0]["Telefone"].ToString();
                        classe.Ativo = (bool)table.Rows[0]["Ativo"];
                        classe.CadastroID = (int)table.Rows[0]["CadastroID"];
                        classe.DataCadastro = (DateTime)table.Rows[0]["DataCadastro"];
                        classe.GUID = (Guid)table.Rows[0]["GUID"];
                        classe.CarteiraID = (int)table.Rows[0]["CarteiraID"];
                        classe.Codigo = table.Rows[0]["Codigo"].ToString();
                        classe.AceitarPosVencimento = (bool)table.Rows[0]["AceitarPosVencimento"];
                        classe.PrazoVencimento = (int)table.Rows[0]["PrazoVencimento"];
                        classe.PercentualMulta = (decimal)table.Rows[0]["PercentualMulta"];
                        classe.JuroslMulta = (decimal)table.Rows[0]["JuroslMulta"];
                        classe.ConcederDesconto = (bool)table.Rows[0]["ConcederDesconto"];
                        classe.PrazoDesconto = (int)table.Rows[0]["PrazoDesconto"];
                        classe.ValorDesconto = (decimal)table.Rows[0]["ValorDesconto"];
                        classe.TipoArquivoFormato = (int)table.Rows[0]["TipoArquivoFormato"];
                        classe.EspecieDocumento = table.Rows[0]["EspecieDocumento"].ToString();
                        classe.Descricao = table.Rows[0]["Descricao"].ToString();
                        classe.NumeroIniciaBoleto = table.Rows[0]["NumeroIniciaBoleto"].ToString();
                        classe.NumeroIniciaSequenciaRemessaBoleto = table.Rows[0]["NumeroIniciaSequenciaRemessaBoleto"].ToString();
                        // A database NULL arrives as DBNull, whose ToString is an empty string, so
                        // this test maps NULL to a null bool and any stored value to its boolean.
                        classe.RegistroOnline = table.Rows[0]["RegistroOnline"].ToString() == "" ? (bool?)null : (bool)table.Rows[0]["RegistroOnline"];
                        // TipoRegistroOnline uses the same NULL test but falls back to 0 instead
                        // of null, so a row without a type reads as type 0.
                        classe.TipoRegistroOnline = table.Rows[0]["TipoRegistroOnline"].ToString() == "" ? 0 : int.Parse(table.Rows[0]["TipoRegistroOnline"].ToString());
                        classe.TokenApi = table.Rows[0]["TokenApi"].ToString();
                        classe.RegistroOnlineImpressaoDigitalCertificado = table.Rows[0]["RegistroOnlineImpressaoDigitalCertificado"].ToString();
                        classe.RegistroOnlineConfiguracaoJson = table.Rows[0]["RegistroOnlineConfiguracaoJson"].ToString();
                        return classe;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Reads one full account by GUID within the current user's company, including the
        /// registering user's name; it returns null without a user, on failure, or when no row
        /// matches.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                /* Compor string de comando */
                String strSQLCommand = String.Format(@"
				SELECT c.*, 
                        b.Nome as BancoApelido, b.Codigo as BancoCodigo, b.Codigo + ' ' + b.Nome + ' - ' + bc.Descricao as BancoCarteira,
                        bc.Descricao as CarteiraDescricao,
					    uc.Nome as Cadastro, c.CadastroID, c.DataCadastro, c.Codigo
				FROM ContasBancarias c WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                INNER JOIN Bancos b WITH (NOLOCK) ON b.BancoID = c.BancoID
                INNER JOIN BoletosCarteiras bc WITH (NOLOCK) ON bc.CarteiraID = c.CarteiraID
				WHERE c.GUID = @GUID AND c.EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // Because EmpresaID is part of the WHERE clause, a GUID belonging to another
                // company yields null here, which is what keeps the write methods from loading
                // foreign rows for their logs.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias();
                            classe.ContaBancariaID = int.Parse(table.Rows[0]["ContaBancariaID"].ToString());
                            classe.EmpresaID = (int)table.Rows[0]["EmpresaID"];
                            classe.BancoID = (int)table.Rows[0]["BancoID"];
                            classe.Banco = table.Rows[0]["BancoApelido"].ToString();
                            classe.BancoCodigo = table.Rows[0]["BancoCodigo"].ToString();
                            classe.BancoCarteira = table.Rows[0]["BancoCarteira"].ToString();
                            classe.CarteiraDescricao = table.Rows[0]["CarteiraDescricao"].ToString();
                            classe.CarteiraCodigo = ResolveCarteiraCodigo(classe.CarteiraDescricao, classe.BancoCarteira);
                            classe.Agencia = table.Rows[0]["Agencia"].ToString();
                            classe.NomeAgencia = table.Rows[0]["NomeAgencia"].ToString();
                            classe.Conta = table.Rows[0]["Conta"].ToString();
                            classe.NomeGerente = table.Rows[0]["NomeGerente"].ToString();
                            classe.Telefone = table.Rows[0]["Telefone"].ToString();
                            classe.Ativo = (bool)table.Rows[0]["Ativo"];
                            classe.Cadastro = table.Rows[0]["Cadastro"].ToString();
                            classe.CadastroID = (int)table.Rows[0]["CadastroID"];
                            classe.DataCadastro = (DateTime)table.Rows[0]["DataCadastro"];
                            classe.GUID = (Guid)table.Rows[0]["GUID"];
                            classe.CarteiraID = (int)table.Rows[0]["CarteiraID"];
                            classe.Codigo = table.Rows[0]["Codigo"].ToString();
                            classe.AceitarPosVencimento = (bool)table.Rows[0]["AceitarPosVencimento"];
                            classe.PrazoVencimento = (int)table.Rows[0]["PrazoVencimento"];
                            classe.PercentualMulta = (decimal)table.Rows[0]["PercentualMulta"];
                            classe.JuroslMulta = (decimal)table.Rows[0]["JuroslMulta"];
                            classe.ConcederDesconto = (bool)table.Rows[0]["ConcederDesconto"];
                            classe.PrazoDesconto = (int)table.Rows[0]["PrazoDesconto"];
                            classe.ValorDesconto = (decimal)table.Rows[0]["ValorDesconto"];
                            classe.TipoArquivoFormato = (int)table.Rows[0]["TipoArquivoFormato"];
                            classe.EspecieDocumento = table.Rows[0]["EspecieDocumento"].ToString();
                            classe.Descricao = table.Rows[0]["Descricao"].ToString();
                            classe.NumeroIniciaBoleto = table.Rows[0]["NumeroIniciaBoleto"].ToString();
                            classe.NumeroIniciaSequenciaRemessaBoleto = table.Rows[0]["NumeroIniciaSequenciaRemessaBoleto"].ToString();
                            classe.RegistroOnline = table.Rows[0]["RegistroOnline"].ToString() == "" ? (bool?)null : (bool)table.Rows[0]["RegistroOnline"];
                            classe.TipoRegistroOnline = table.Rows[0]["TipoRegistroOnline"].ToString() == "" ? 0 : int.Parse(table.Rows[0]["TipoRegistroOnline"].ToString());
                            classe.TokenApi = table.Rows[0]["TokenApi"].ToString();
                            classe.RegistroOnlineImpressaoDigitalCertificado = table.Rows[0]["RegistroOnlineImpressaoDigitalCertificado"].ToString();
                            classe.RegistroOnlineConfiguracaoJson = table.Rows[0]["RegistroOnlineConfiguracaoJson"].ToString();
                            return classe;
                        }
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Fills a dropdown of active accounts of the current company: optionally filtered by typed
        /// text, and optionally extended by the currently selected account so it is still listed
        /// when it does not match the text.
        /// </summary>
        public List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SyriVia.BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO != null)
            {
                List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> classes = new List<SelectizeAjaxPostModelBOOutput>();
                StringBuilder strSqlCommand = new StringBuilder();
                // This method clears the parameter list before adding its own and forces a
                // plain-text command, so its parameters start from an empty collection.
                _cn.ComandoSQL.CommandType = CommandType.Text;
                _cn.ComandoSQL.Parameters.Clear();
                strSqlCommand.AppendLine($@"SELECT cb.ContaBancariaID,
                                           cb.Descricao,
                                           cb.Agencia,
                                           cb.Conta,
                                           cb.NomeAgencia,
                                           b.Nome AS Banco,
                                           b.Codigo,
                                           b.Codigo + ' - ' + b.Nome + ' Ag: ' + cb.Agencia + '  Conta: ' + cb.Conta + ' - ' + cb.NomeAgencia AS ContaDescricao
                                    FROM ContasBancarias cb WITH (NOLOCK)
                                    INNER JOIN Bancos b WITH (NOLOCK) ON cb.BancoID = b.BancoID
                                    WHERE cb.EmpresaID = @EmpresaID AND cb.Ativo = 1");
                // With no typed text the filter block is left out, and every active account of the
                // company is returned.
                if (!string.IsNullOrEmpty(selectize.inputText))
                {
                    // Each branch has its own COALESCE(@Text, '') = '' guard, so any single
                    // column, or the composed label, containing the text is enough for a row to
                    // pass.
                    strSqlCommand.AppendLine($@"AND (
                                        (COALESCE(@Text, '') = '' OR cb.Descricao LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR cb.Agencia LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR cb.Conta LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR cb.NomeAgencia LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR b.Nome LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR b.Codigo LIKE '%' + @Text + '%')
                                     OR (COALESCE(@Text, '') = '' OR (b.Codigo + ' - ' + b.Nome + ' Ag: ' + cb.Agencia + '  Conta: ' + cb.Conta + ' - ' + cb.NomeAgencia) LIKE '%' + @Text + '%')
                                     )");
                    _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
                }

                if (!string.IsNullOrEmpty(selectize.inputValue))
                {
                    // UNION removes duplicate rows, so when the selected account also matches the
                    // typed text it appears only once in the result.
                    strSqlCommand.AppendLine($@"UNION
                                    SELECT cb.ContaBancariaID,
                                           cb.Descricao,
                                           cb.Agencia,
                                           cb.Conta,
                                           cb.NomeAgencia,
                                           b.Nome AS Banco,
                                           b.Codigo,
                                           b.Codigo + ' - ' + b.Nome + ' Ag: ' + cb.Agencia + '  Conta: ' + cb.Conta + ' - ' + cb.NomeAgencia AS ContaDescricao
                                    FROM ContasBancarias cb WITH (NOLOCK)
                                    INNER JOIN Bancos b WITH (NOLOCK) ON cb.BancoID = b.BancoID
                                    WHERE cb.EmpresaID = @EmpresaID AND cb.Ativo = 1 AND cb.ContaBancariaID = @Value");
                    // @Value is the selected account's identity passed as text and compared to
                    // ContaBancariaID; the branch still requires the account to be active and in
                    // the same company.
                    _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
                }
                // ORDER BY after a UNION applies to the combined result, sorting the whole list by
                // the composed label.
                strSqlCommand.AppendLine("ORDER BY ContaDescricao");
                _cn.ComandoSQL.CommandText = strSqlCommand.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", (long)_userBO.EmpresaID.Value);

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            /* Retornar os dados como servidor para a classe */
                            foreach (DataRow row in table.Rows)
                            {
                                string descricao = row["Descricao"].ToString();
                                string contaDescricao = row["ContaDescricao"].ToString();
                                // The composed label is NULL in SQL Server when any of its parts
                                // is NULL, which arrives here as an empty string; the plain
                                // Descricao is then used as the shown text.
                                string text = !string.IsNullOrWhiteSpace(contaDescricao) ? contaDescricao : descricao;
                                
                                SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput classe = new SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput();
                                classe.Text = text;
                                classe.ID = row["ContaBancariaID"].ToString();
                                classes.Add(classe);
                            }
                            return classes;
                        }
                    }
                }
                // When the query fails or returns no rows, a single placeholder item with an empty
                // ID is returned, so the dropdown always receives at least one entry.
                if (classes == null || classes.Count == 0)
                {
                    classes.Add(new SelectizeAjaxPostModelBOOutput { Text = "Nenhuma conta bancária cadastrada!", ID = "" });
                }
                return classes;
            }
            return null;
        }
        /// <summary>
        /// Returns every row whose XYZ column equals the given value, without a company condition;
        /// null is returned both when nothing matches and when the query fails, never an empty
        /// list.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                /* Compor string de comando */
                String strSQLCommand = String.Format(@"
				SELECT ContaBancariaID, EmpresaID, BancoID, Agencia, NomeAgencia, Conta, NomeGerente, Telefone, Ativo, 
                CadastroID, DataCadastro, GUID, CarteiraID, Codigo, AceitarPosVencimento, PrazoVencimento, PercentualMulta, 
                JuroslMulta, ConcederDesconto, PrazoDesconto, ValorDesconto, TipoArquivoFormato, EspecieDocumento, Descricao,
                NumeroIniciaBoleto, NumeroIniciaSequenciaRemessaBoleto, RegistroOnline, TipoRegistroOnline, TokenApi, RegistroOnlineImpressaoDigitalCertificado, RegistroOnlineConfiguracaoJson
				FROM ContasBancarias WITH (NOLOCK)
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = strSQLCommand;

                /* Passar os parametros necessários para o ADO */
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                /* Executa o ADO */
                ErrorComando errorComando = new ErrorComando();
                DataTable table = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            /* Retornar os dados como servidor para a classe */
                            List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> classes = new List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias>();
                            foreach (DataRow row in table.Rows)
                            {
                                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias();
                                classe.ContaBancariaID = int.Parse(row["ContaBancariaID"].ToString());
                                classe.EmpresaID = (int)row["EmpresaID"];
                                classe.BancoID = (int)row["BancoID"];
                                classe.Agencia = row["Agencia"].ToString();
                                classe.NomeAgencia = row["NomeAgencia"].ToString();
                                classe.Conta = row["Conta"].ToString();
                                classe.NomeGerente = row["NomeGerente"].ToString();
                                classe.Telefone = row["Telefone"].ToString();
                                classe.Ativo = (bool)row["Ativo"];
                                classe.CadastroID = (int)row["CadastroID"];
                                classe.DataCadastro = (DateTime)row["DataCadastro"];
                                classe.GUID = (Guid)row["GUID"];
                                classe.CarteiraID = (int)row["CarteiraID"];
                                classe.Codigo = row["Codigo"].ToString();
                                classe.AceitarPosVencimento = (bool)row["AceitarPosVencimento"];
                                classe.PrazoVencimento = (int)row["PrazoVencimento"];
                                classe.PercentualMulta = (decimal)row["PercentualMulta"];
                                classe.JuroslMulta = (decimal)row["JuroslMulta"];
                                classe.ConcederDesconto = (bool)row["ConcederDesconto"];
                                classe.PrazoDesconto = (int)row["PrazoDesconto"];
                                classe.ValorDesconto = (decimal)row["ValorDesconto"];
                                classe.TipoArquivoFormato = (int)row["TipoArquivoFormato"];
                                classe.EspecieDocumento = row["EspecieDocumento"].ToString();
                                classe.Descricao = row["Descricao"].ToString();
                                classe.NumeroIniciaBoleto = row["NumeroIniciaBoleto"].ToString();
                                classe.NumeroIniciaSequenciaRemessaBoleto = row["NumeroIniciaSequenciaRemessaBoleto"].ToString();
                                classe.RegistroOnline = row["RegistroOnline"].ToString() == "" ? (bool?)null : (bool)row["RegistroOnline"];
                                classe.TipoRegistroOnline = row["TipoRegistroOnline"].ToString() == "" ? 0 : int.Parse(row["TipoRegistroOnline"].ToString());
                                classe.TokenApi = row["TokenApi"].ToString();
                                classe.RegistroOnlineImpressaoDigitalCertificado = row["RegistroOnlineImpressaoDigitalCertificado"].ToString();
                                classe.RegistroOnlineConfiguracaoJson = row["RegistroOnlineConfiguracaoJson"].ToString();
                                classes.Add(classe);
                            }
                            return classes;
                        }
                    }
                }
                // Reached on failure or zero rows; callers must test for null rather than for an
                // empty list.
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the active accounts of one company that have registro online enabled with
        /// TipoRegistroOnline 1 at one specific bank, found by its bank code, its BancoID or its
        /// name. It works without a user, so it can run outside a user request.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> SelectActiveBradescoRegistroOnlineList(int? empresaId = null)
        {
            // The company is chosen in this order: the argument, then the user's EmpresaID, then
            // Utils.SyncEmpresaID. For example, with no argument and no user, Utils.SyncEmpresaID
            // decides which company is read.
            int validEmpresaId = empresaId ?? (_userBO?.EmpresaID != null ? Convert.ToInt32(_userBO.EmpresaID) : Convert.ToInt32(Utils.SyncEmpresaID));
            string strSQLCommand = String.Format(@"
				SELECT c.*,
                       b.Nome as BancoApelido,
                       b.Codigo as BancoCodigo,
                       b.Codigo + ' ' + b.Nome + ' - ' + bc.Descricao as BancoCarteira,
                       bc.Descricao as CarteiraDescricao,
                       uc.Nome as Cadastro,
                       c.CadastroID,
                       c.DataCadastro,
                       c.Codigo
				FROM ContasBancarias c WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                INNER JOIN Bancos b WITH (NOLOCK) ON b.BancoID = c.BancoID
                INNER JOIN BoletosCarteiras bc WITH (NOLOCK) ON bc.CarteiraID = c.CarteiraID
				WHERE c.EmpresaID = @EmpresaID
                  AND c.Ativo = 1
                  AND ISNULL(c.RegistroOnline, 0) = 1
                  AND c.TipoRegistroOnline = @TipoRegistroOnline
                  AND (
                        b.Codigo = '237'
                     OR c.BancoID = 237
                     OR b.Nome LIKE '%Bradesco%'
                  )
                ORDER BY c.NomeAgencia, c.ContaBancariaID");

            _cn.ComandoSQL.CommandText = strSQLCommand;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", validEmpresaId));
            // The type is fixed to 1 here, so accounts with any other TipoRegistroOnline are never
            // returned by this method; ISNULL in the query treats a NULL RegistroOnline as
            // disabled.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRegistroOnline", 1));

            ErrorComando errorComando = new ErrorComando();
            DataTable table = _cn.ExecutaSelect(ref errorComando);
            // Failure, a null table and no rows all return an empty list, unlike most readers
            // above, which return null; callers can iterate the result without a null check.
            if (!errorComando.Success || table == null || table.Rows.Count == 0)
            {
                return new List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias>();
            }

            List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> classes = new List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias>();
            foreach (DataRow row in table.Rows)
            {
                SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias classe = new SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias();
                classe.ContaBancariaID = int.Parse(row["ContaBancariaID"].ToString());
                classe.EmpresaID = (int)row["EmpresaID"];
                classe.BancoID = (int)row["BancoID"];
                classe.Banco = row["BancoApelido"].ToString();
                classe.BancoCodigo = row["BancoCodigo"].ToString();
                classe.BancoCarteira = row["BancoCarteira"].ToString();
                classe.CarteiraDescricao = row["CarteiraDescricao"].ToString();
                classe.CarteiraCodigo = ResolveCarteiraCodigo(classe.CarteiraDescricao, classe.BancoCarteira);
                classe.Agencia = row["Agencia"].ToString();
                classe.NomeAgencia = row["NomeAgencia"].ToString();
                classe.Conta = row["Conta"].ToString();
                classe.NomeGerente = row["NomeGerente"].ToString();
                classe.Telefone = row["Telefone"].ToString();
                classe.Ativo = (bool)row["Ativo"];
                classe.Cadastro = row["Cadastro"].ToString();
                classe.CadastroID = (int)row["CadastroID"];
                classe.DataCadastro = (DateTime)row["DataCadastro"];
                classe.GUID = (Guid)row["GUID"];
                classe.CarteiraID = (int)row["CarteiraID"];
                classe.Codigo = row["Codigo"].ToString();
                classe.AceitarPosVencimento = (bool)row["AceitarPosVencimento"];
                classe.PrazoVencimento = (int)row["PrazoVencimento"];
                classe.PercentualMulta = (decimal)row["PercentualMulta"];
                classe.JuroslMulta = (decimal)row["JuroslMulta"];
                classe.ConcederDesconto = (bool)row["ConcederDesconto"];
                classe.PrazoDesconto = (int)row["PrazoDesconto"];
                classe.ValorDesconto = (decimal)row["ValorDesconto"];
                classe.TipoArquivoFormato = (int)row["TipoArquivoFormato"];
                classe.EspecieDocumento = row["EspecieDocumento"].ToString();
                classe.Descricao = row["Descricao"].ToString();
                classe.NumeroIniciaBoleto = row["NumeroIniciaBoleto"].ToString();
                classe.NumeroIniciaSequenciaRemessaBoleto = row["NumeroIniciaSequenciaRemessaBoleto"].ToString();
                classe.RegistroOnline = row["RegistroOnline"].ToString() == "" ? (bool?)null : (bool)row["RegistroOnline"];
                classe.TipoRegistroOnline = row["TipoRegistroOnline"].ToString() == "" ? 0 : int.Parse(row["TipoRegistroOnline"].ToString());
                classe.TokenApi = row["TokenApi"].ToString();
                classe.RegistroOnlineImpressaoDigitalCertificado = row["RegistroOnlineImpressaoDigitalCertificado"].ToString();
                classe.RegistroOnlineConfiguracaoJson = row["RegistroOnlineConfiguracaoJson"].ToString();
                classes.Add(classe);
            }

            return classes;
        }

        /// <summary>
        /// Derives a carteira code from text: the first run of digits in the carteira description,
        /// or, when that has none, the first run in the combined label. Because the combined label
        /// starts with the bank code, a description such as "Simples" paired with a label like "341
        /// X - Simples" yields "341".
        /// </summary>
        private static string ResolveCarteiraCodigo(string carteiraDescricao, string bancoCarteira)
        {
            string codigo = ExtractLeadingCarteiraDigits(carteiraDescricao);
            if (!string.IsNullOrWhiteSpace(codigo))
            {
                return codigo;
            }

            codigo = ExtractLeadingCarteiraDigits(bancoCarteira);
            // Returns an empty string, never null, when neither text contains a digit.
            return string.IsNullOrWhiteSpace(codigo)
                ? string.Empty
                : codigo;
        }

        /// <summary>
        /// Returns the first contiguous run of digits found in the text: characters before the
        /// first digit are skipped and the scan stops at the first non-digit after it. For "Cart.
        /// 09-A" the result is "09"; for text without digits, or null or blank input, it is empty.
        /// </summary>
        private static string ExtractLeadingCarteiraDigits(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            // Trimming does not change which digits are collected, since leading non-digits are
            // skipped anyway; char.IsDigit also accepts decimal digits from other Unicode scripts.
            string normalized = source.Trim();
            System.Text.StringBuilder digits = new System.Text.StringBuilder();
            foreach (char ch in normalized)
            {
                if (char.IsDigit(ch))
                {
                    digits.Append(ch);
                    continue;
                }

                // A non-digit ends the scan only once digits have been collected, which is what
                // keeps the result to the first run: "12a34" gives "12".
                if (digits.Length > 0)
                {
                    break;
                }
            }

            return digits.ToString();
        }
        /// <summary>
        /// Tells whether an account with exactly this agency and account number already exists;
        /// passing the GUID of the account being edited excludes that record, so saving it
        /// unchanged does not count as a duplicate. The check needs no user and does not filter by
        /// EmpresaID.
        /// </summary>
        public bool SelectByAgenciaContaExists(String Agencia, String Conta, Guid? GUID = null)
        {
            // The GUID condition is added to the text only when a GUID is given, and the matching
            // parameter is added below under the same test, so the two always appear together.
            String strSQLCommand = $@"
                                    SELECT ContaBancariaID 
                                    FROM ContasBancarias WITH (NOLOCK) 
                                    WHERE Agencia = @Agencia and Conta = @Conta 
                                    {(!GUID.HasValue ? "" : " AND GUID <> @GUID")}
                                ";
            _cn.ComandoSQL.CommandText = strSQLCommand;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Agencia", Agencia));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Conta", Conta));
            if (GUID.HasValue)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID.Value));
            }
            ErrorComando errorComando = new ErrorComando();
            DataTable table = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        return true;
                    }
                }
            }
            // A failed query also returns false, so an error is indistinguishable from no
            // duplicate found.
            return false;
        }

        #region Metodos de Log
        /// <summary>
        /// The delete text names the account by the NomeAgencia passed in, wrapped in single quotes
        /// after the strItem label.
        /// </summary>
        private string getLogDelete(String Nome)
        {
            StringBuilder pLog = new StringBuilder();
            pLog.Append(strItem + " '" + Nome + "' excluída.");
            return pLog.ToString();
        }
        private string getLogInsert(String Nome)
        {
            StringBuilder pLog = new StringBuilder();
            pLog.Append(strItem + " '" + Nome + "' inserido.");
            return pLog.ToString();
        }
        /// <summary>
        /// Builds a multi-line change report by comparing the stored row with the incoming one
        /// field by field; each difference adds one sentence ending in a newline, and unchanged
        /// fields add nothing.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias OLD, SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias NEW)
        {
            StringBuilder pLog = new StringBuilder();

            if (OLD.BancoID != NEW.BancoID)
            {
                // BancoID and CarteiraID are logged as raw identities, not as bank or carteira
                // names.
                pLog.Append("Identificação do Banco de " + strItem.ToLower() + " alterado de '" + OLD.BancoID.ToString() + "' para '" + NEW.BancoID.ToString() + "'.\n");
            }
            if (OLD.Agencia != NEW.Agencia)
            {
                pLog.Append("Agencia do " + strItem.ToLower() + " alterado de '" + OLD.Agencia + "' para '" + NEW.Agencia + "'.\n");
            }
            if (OLD.NomeAgencia != NEW.NomeAgencia)
            {
                pLog.Append("Nome da Agencia do " + strItem.ToLower() + " alterado de '" + OLD.NomeAgencia + "' para '" + NEW.NomeAgencia + "'.\n");
            }
            if (OLD.Conta != NEW.Conta)
            {
                pLog.Append("Conta do " + strItem.ToLower() + " alterado de '" + OLD.Conta + "' para '" + NEW.Conta + "'.\n");
            }
            if (OLD.NomeGerente != NEW.NomeGerente)
            {
                pLog.Append("Nome do(a) Gerente do " + strItem.ToLower() + " alterado de '" + OLD.NomeGerente + "' para '" + NEW.NomeGerente + "'.\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                pLog.Append("Telefone de " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
            if (OLD.Ativo != NEW.Ativo)
            {
                // The status sentence names the account by its stored NomeAgencia and states only
                // the new state as ATIVO or INATIVO.
                pLog.Append("Status de " + strItem + " '" + OLD.NomeAgencia + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");
            }
            if (OLD.CarteiraID != NEW.CarteiraID)
            {
                pLog.Append("Identificação da carteira de " + strItem.ToLower() + " alterado de '" + OLD.CarteiraID.ToString() + "' para '" + NEW.CarteiraID.ToString() + "'.\n");
            }
            if (OLD.Codigo != NEW.Codigo)
            {
                pLog.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            }
            if (OLD.AceitarPosVencimento != NEW.AceitarPosVencimento)
            {
                pLog.Append("Aceitar Pos Vencimento do " + strItem.ToLower() + " alterado de '" + OLD.AceitarPosVencimento.ToString() + "' para '" + NEW.AceitarPosVencimento.ToString() + "'.\n");
            }
            if (OLD.PrazoVencimento != NEW.PrazoVencimento)
            {
                pLog.Append("Prazo de Vencimento do " + strItem.ToLower() + " alterado de '" + OLD.PrazoVencimento.ToString() + "' para '" + NEW.PrazoVencimento.ToString() + "'.\n");
            }
            if (OLD.PercentualMulta != NEW.PercentualMulta)
            {
                pLog.Append("Percentual da Multa do " + strItem.ToLower() + " alterado de '" + OLD.PercentualMulta.ToString() + "' para '" + NEW.PercentualMulta.ToString() + "'.\n");
            }
            if (OLD.JuroslMulta != NEW.JuroslMulta)
            {
                pLog.Append("Juros de Multa de " + strItem.ToLower() + " alterado de '" + OLD.JuroslMulta.ToString() + "' para '" + NEW.JuroslMulta.ToString() + "'.\n");
            }
            if (OLD.ConcederDesconto != NEW.ConcederDesconto)
            {
                pLog.Append("Conceder Desconto de " + strItem.ToLower() + " alterado de '" + OLD.ConcederDesconto.ToString() + "' para '" + NEW.ConcederDesconto.ToString() + "'.\n");
            }
            if (OLD.PrazoDesconto != NEW.PrazoDesconto)
            {
                pLog.Append("Prazo de Desconto de " + strItem.ToLower() + " alterado de '" + OLD.PrazoDesconto.ToString() + "' para '" + NEW.PrazoDesconto.ToString() + "'.\n");
            }
            if (OLD.ValorDesconto != NEW.ValorDesconto)
            {
                pLog.Append("Valor de Desconto do " + strItem.ToLower() + " alterado de '" + OLD.ValorDesconto.ToString() + "' para '" + NEW.ValorDesconto.ToString() + "'.\n");
            }
            if (OLD.TipoArquivoFormato != NEW.TipoArquivoFormato)
            {
                pLog.Append("Tipo de Arquivo Formato de " + strItem.ToLower() + " alterado de '" + OLD.TipoArquivoFormato.ToString() + "' para '" + NEW.TipoArquivoFormato.ToString() + "'.\n");
            }
            if (OLD.EspecieDocumento != NEW.EspecieDocumento)
            {
                pLog.Append("Especie de Documento de " + strItem.ToLower() + " alterado de '" + OLD.EspecieDocumento + "' para '" + NEW.EspecieDocumento + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                pLog.Append("Descrição de " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.NumeroIniciaBoleto != NEW.NumeroIniciaBoleto)
            {
                pLog.Append("Numero Inicial do Boleto do " + strItem.ToLower() + " alterado de '" + OLD.NumeroIniciaBoleto + "' para '" + NEW.NumeroIniciaBoleto + "'.\n");
            }
            if (OLD.NumeroIniciaSequenciaRemessaBoleto != NEW.NumeroIniciaSequenciaRemessaBoleto)
            {
                pLog.Append("Numero Inicial da Sequencia de Remessa Boleto do " + strItem.ToLower() + " alterado de '" + OLD.NumeroIniciaSequenciaRemessaBoleto + "' para '" + NEW.NumeroIniciaSequenciaRemessaBoleto + "'.\n");
            }
            if (OLD.TipoRegistroOnline != NEW.TipoRegistroOnline)
            {
                pLog.Append("Tipo de Registro Online do " + strItem.ToLower() + " alterado de '" + OLD.TipoRegistroOnline.ToString() + "' para '" + NEW.TipoRegistroOnline.ToString() + "'.\n");
            }
            // For the API token and the JSON configuration the report only says that they changed,
            // without writing the old or new values into the log.
            if (OLD.TokenApi != NEW.TokenApi)
            {
                pLog.Append("Token API do " + strItem.ToLower() + " alterado.\n");
            }
            if (OLD.RegistroOnlineConfiguracaoJson != NEW.RegistroOnlineConfiguracaoJson)
            {
                pLog.Append("Configuracao JSON do registro online do " + strItem.ToLower() + " alterada.\n");
            }


            // The heading with the new NomeAgencia is inserted at position 0 only when at least
            // one change sentence exists, so an update with no compared change yields an empty
            // string rather than a bare heading.
            if (pLog.ToString() != "")
            {
                pLog.Insert(0, strItem + " '" + NEW.NomeAgencia + "' alterado:\n");
            }

            return pLog.ToString();
        }

        /// <summary>
        /// The Ativo argument is the state to report: UpdateAtivo passes the negated stored flag,
        /// so the text states the status after the toggle.
        /// </summary>
        private string getLogUpdateAtivo(String Nome, bool Ativo)
        {
            StringBuilder pLog = new StringBuilder();
            pLog.Append("Status de " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return pLog.ToString();
        }
        #endregion
    }
}
