/*
 * Reads and writes rows of the ContasReceber table through one shared Connection command, whose
 * text and parameters each method fills before it runs ExecutaComando, ExecutaSelect or a stored
 * procedure. Delete, Update and both text inserts need a UsuarioBO. When the database reports
 * affected or returned rows, they write an audit entry through Logs and swallow any failure there,
 * so the data result still reaches the caller. The inserts read the new ContaReceberID and GUID
 * back from an OUTPUT table variable and copy them onto the passed object and into
 * _contaReceberID. In the update SQL, a settled row (Quitado = 1) has its cancellation columns
 * cleared by the statement itself.
 */
using SyriVia.Classes.AcessoDados;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        internal const string UpdateCheckoutGatewaySql = @"
                UPDATE ContasReceber
                SET PagamentoGateway = @PagamentoGateway,
                    PagamentoGatewayGUID = @PagamentoGatewayGUID,
                    PagamentoGatewayStatus = @PagamentoGatewayStatus,
                    PagamentoGatewayStatusMensagem = @PagamentoGatewayStatusMensagem,
                    FormaPagamento = @FormaPagamento,
                    Status = @Status,
                    ValorRecebidoRetorno = @ValorRecebidoRetorno,
                    Quitado = @Quitado,
                    QuitadoID = @QuitadoID,
                    DataQuitado = @DataQuitado,
                    Cancelado = CASE WHEN @Quitado = 1 THEN 0 ELSE @Cancelado END,
                    CanceladoID = CASE WHEN @Quitado = 1 THEN NULL ELSE @CanceladoID END,
                    DataCancelado = CASE WHEN @Quitado = 1 THEN NULL ELSE @DataCancelado END
                WHERE GUID = @GUID";

        /// <summary>
        /// Every method below sets CommandText and adds parameters on this one ComandoSQL, so its
        /// command type and parameters carry over between calls. Only DeleteByPessoaID and
        /// UpdateDescricao clear Parameters before adding theirs.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// When this is null, Delete, both text inserts and Update return a failure with
        /// LinhasAfetadas -1 without touching the database. It also supplies EmpresaID, UserID and
        /// IP for the audit entries.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;
        private string strItem = "Contas a Receber";
        /// <summary>
        /// Holds the ID produced by the last insert call. Each insert resets it to 0 first, so it
        /// stays 0 when the insert returns no row.
        /// </summary>
        private int _contaReceberID;
        public int _ContaReceberID
        {
            get { return _contaReceberID; }
            set { _contaReceberID = value; }
        }
        /// <summary>
        /// Chains to the two-argument constructor with no connection string, so the default
        /// Connection is used.
        /// </summary>
        public ContasReceber(SyriVia.BusinessObject.UsuarioBO userBO = null)
            : this(userBO, null)
        {
        }

        public ContasReceber(SyriVia.BusinessObject.UsuarioBO userBO, string connectionString)
        {
            // A null, empty or whitespace connection string falls back to Connection's
            // parameterless constructor.
            _cn = string.IsNullOrWhiteSpace(connectionString) ? new Connection() : new Connection(connectionString);
            _userBO = userBO;
        }

        /// <summary>
        /// Turns a "succeeded but changed nothing" result into a failure. For example, Success true
        /// with LinhasAfetadas 0 and a blank Mensagem comes back as Success false with
        /// mensagemPadrao. A null result is replaced by a new failure carrying -1, and results that
        /// already failed pass through untouched.
        /// </summary>
        private static ErrorComando EnsureRowsAffected(ErrorComando retorno, string mensagemPadrao)
        {
            if (retorno == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = mensagemPadrao
                };
            }

            if (retorno.Success && retorno.LinhasAfetadas <= 0)
            {
                retorno.Success = false;
                // An existing message is kept, and the default only fills a blank one.
                if (string.IsNullOrWhiteSpace(retorno.Mensagem))
                {
                    retorno.Mensagem = mensagemPadrao;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Prefers the user's company and falls back to Utils.SyncEmpresaID when there is no user
        /// or the user has no EmpresaID.
        /// </summary>
        private int ResolveEmpresaID()
        {
            if (_userBO != null && _userBO.EmpresaID.HasValue)
                return Convert.ToInt32(_userBO.EmpresaID);

            return Convert.ToInt32(Utils.SyncEmpresaID);
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {

                // The row is loaded before the DELETE because its ContaReceberID is needed for the
                // log text and for IDTabela, and it can't be read once the row is gone.
                SyriVia.Classes.AcessoDados.Financeiro.ContasReceber classe = SelectByGUID(GUID);
                string LogComplemento = getLogDelete(classe.ContaReceberID.ToString());

                // "@GUID = GUID" is the same comparison as "GUID = @GUID"; it matches the single
                // row with that GUID.
                string strDelete = $@"DELETE FROM ContasReceber WHERE @GUID = GUID";

                _cn.ComandoSQL.CommandText = strDelete;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando result = _cn.ExecutaComando(false);

                // An audit entry is written only when a row was actually removed; a GUID that
                // matches nothing returns the result with no log.
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        Classes.AcessoBanco.Logs logBanco = new Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();
                        // EmpresaID.Value and UserID.Value throw when the user lacks those values,
                        // but inside this try the exception only skips the audit entry.
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.ContaReceberID;
                        logDados.Tabela = "ContasReceber";
                        logDados.Tela = "ContasReceber";
                        logDados.Log = LogComplemento;

                        logDados.IP = _userBO.IP;
                        logBanco.Insert(logDados);
                    }
                    catch { }
                }
                return result;

            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                }; ;
            }
        }

        /// <summary>
        /// Remove as contas sem vinculo com boleto nao cancelado da pessoa.
        /// </summary>
        public ErrorComando DeleteByPessoaID(long pessoaId)
        {
            // A non-positive ID returns an empty success and never reaches the database.
            if (pessoaId <= 0) return new ErrorComando { LinhasAfetadas = 0, Success = true, Mensagem = string.Empty };

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // Deletes the person's receivables unless a boleto still points at them and is not
            // cancelled. ISNULL treats a NULL Cancelado as not cancelled, so a conta whose only
            // boleto has Cancelado = 1 is deleted, while one whose boleto has Cancelado NULL is
            // kept. NOLOCK reads Boletos without taking shared locks.
            string strSQL = @"
                DELETE cr
                FROM ContasReceber cr
                WHERE cr.PessoaID = @PessoaID
                  AND NOT EXISTS (
                      SELECT 1
                      FROM Boletos b WITH (NOLOCK)
                      WHERE b.ContaReceberID = cr.ContaReceberID
                        AND ISNULL(b.Cancelado, 0) = 0
                  )";

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Runs the up_insContasReceberCompraSync stored procedure without needing a user or
        /// writing a log. ExecutaComando hands back the new ID through its out argument straight
        /// into _contaReceberID, which callers read via _ContaReceberID.
        /// </summary>
        public ErrorComando up_insContasReceberCompraSync(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber contareceber)
        {
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = "up_insContasReceberCompraSync";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", contareceber.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", contareceber.PessoaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", contareceber.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Documento", contareceber.Documento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataTitulo", contareceber.DataTitulo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", contareceber.DataVencimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", contareceber.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parcela", contareceber.Parcela));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", contareceber.CadastroID));
            // A FormaPagamento of 0 is sent as 1; any other value is sent as given, so 0 and 1
            // reach the procedure identically.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", contareceber.FormaPagamento == 0 ? 1 : contareceber.FormaPagamento));

            _contaReceberID = 0;
            ErrorComando retorno = _cn.ExecutaComando(false, out _contaReceberID);
            // Switches the shared command back to text so that later SQL-text calls on this
            // instance are not run as a procedure name.
            _cn.ComandoSQL.CommandType = CommandType.Text;

            return retorno;
        }

        /// <summary>
        /// Returns true only when at least one row changed. An unknown ContaReceberID and a failed
        /// command both give false, and the ErrorComando details are not passed on.
        /// </summary>
        public bool UpdateDescricao(int ContaReceberID, string Descricao)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            string strSQL = @"
            UPDATE ContasReceber SET Descricao = @Descricao
            WHERE  ContaReceberID = @ContaReceberID";


            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", ContaReceberID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Descricao));
            ErrorComando errorCommand = _cn.ExecutaComando(false);

            if (errorCommand.LinhasAfetadas > 0) { return true; } else { return false; }
        }

        /// <summary>
        /// Inserts a receivable and, unlike Insert, also sets Status, Quitado, QuitadoID and
        /// DataQuitado. CadastroID is taken from the object rather than from the logged-in user.
        /// </summary>
        public ErrorComando InsertPrimeiraLInhaAgrupado(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber contareceber)
        {

            if (_userBO != null)
            {

          
                string LogComplemento = getLogInsert(contareceber.ContaReceberID.ToString());
                string strInsert;
                // The OUTPUT clause captures the identity and GUID of the new row into @created,
                // and the final SELECT returns them as the result set. The body clears @created
                // first so that the SELECT yields only what the latest INSERT in the batch
                // produced.
                strInsert = "DECLARE @created TABLE(ContaReceberID int,GUID uniqueidentifier);\n" +
                   Utils.Get_InsertSQL_DBCCCHECKIDENT("ContasReceber", "ContaReceberID", @"DELETE FROM @created;
INSERT INTO ContasReceber
                       (EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Parcela, Valor, CadastroID, ContaOrigemID, Status, Quitado, QuitadoID, DataQuitado)
                        OUTPUT INSERTED.ContaReceberID, INSERTED.GUID INTO @created
                        VALUES
                       (@EmpresaID, @PessoaID, @Descricao, @Documento, @DataTitulo, @DataVencimento, @Parcela, @Valor, @CadastroID, @ContaOrigemID, @Status, @Quitado, @QuitadoID, @DataQuitado);
SELECT ContaReceberID,GUID FROM @created;");



                _cn.ComandoSQL.CommandText = strInsert;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", contareceber.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", contareceber.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", contareceber.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Documento", contareceber.Documento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataTitulo", contareceber.DataTitulo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", contareceber.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parcela", contareceber.Parcela));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", contareceber.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", contareceber.CadastroID));
                // A C# null as a SqlParameter value is not sent to the server, so DBNull.Value is
                // used to pass an explicit SQL NULL for a missing ContaOrigemID.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaOrigemID", contareceber.ContaOrigemID ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", contareceber.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quitado", contareceber.Quitado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuitadoID", contareceber.QuitadoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataQuitado", contareceber.DataQuitado));

                _contaReceberID = 0;
                ErrorComando result = new ErrorComando();
                DataTable dtQueue = _cn.ExecutaSelect(ref result);
                // The new ID and GUID are read only when the select succeeded and returned a row.
                // Otherwise the object keeps its old values and _contaReceberID stays 0.
                if (result.Success && dtQueue != null && dtQueue.Rows.Count > 0)
                {
                    // The ID is parsed from its text form, so the same int reaches both the
                    // instance field and the passed object, and the object also receives the
                    // database-generated GUID.
                    _contaReceberID = Int32.Parse(dtQueue.Rows[0]["ContaReceberID"].ToString());
                    contareceber.ContaReceberID = Int32.Parse(dtQueue.Rows[0]["ContaReceberID"].ToString());
                    contareceber.GUID = (Guid)dtQueue.Rows[0]["GUID"];
              

                    try
                    {
                        Classes.AcessoBanco.Logs logBanco = new Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = contareceber.ContaReceberID;
                        logDados.Tabela = "ContasReceber";
                        logDados.Tela = "ContasReceber";
                        logDados.Log = LogComplemento;

                        logDados.IP = _userBO.IP;
                        logBanco.Insert(logDados);

                       
                    }
                    catch { }
                }
                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                }; ;
            }
        }

        /// <summary>
        /// Inserts only the basic receivable columns, leaving status, settlement and the other
        /// columns to table defaults. Like the grouped insert, it copies the generated ID and GUID
        /// back onto the passed object and logs through Logs.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber classe)
        {

            if (_userBO != null)
            {
         
                string LogComplemento = getLogInsert(classe.ContaReceberID.ToString());
                string strInsert;

                strInsert = "DECLARE @created TABLE(ContaReceberID int,GUID uniqueidentifier);\n" +
                  Utils.Get_InsertSQL_DBCCCHECKIDENT("ContasReceber", "ContaReceberID", @"
                    DELETE FROM @created;
                    INSERT INTO ContasReceber 
                    (EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Parcela, Valor, CadastroID, ContaOrigemID)
                    OUTPUT INSERTED.ContaReceberID, INSERTED.GUID INTO @created
                    VALUES 
                    (@EmpresaID, @PessoaID, @Descricao, @Documento, @DataTitulo, @DataVencimento, @Parcela, @Valor, @CadastroID, @ContaOrigemID);
                    SELECT ContaReceberID,GUID FROM @created;
                    ");


                _cn.ComandoSQL.CommandText = strInsert;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
                // Null Descricao and Documento are sent as SQL NULL via DBNull, since a bare C#
                // null would leave the parameter unsent.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Documento", classe.Documento ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataTitulo", classe.DataTitulo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", classe.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parcela", classe.Parcela));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                // The creator is always the logged-in user here, whatever CadastroID the object
                // carries.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaOrigemID", classe.ContaOrigemID));
              

                _contaReceberID = 0;
                ErrorComando result = new ErrorComando();
                DataTable dtQueue = _cn.ExecutaSelect(ref result);
                if (result.Success && dtQueue != null && dtQueue.Rows.Count > 0)
                {
                    _contaReceberID = Int32.Parse(dtQueue.Rows[0]["ContaReceberID"].ToString());
                    classe.ContaReceberID = Int32.Parse(dtQueue.Rows[0]["ContaReceberID"].ToString());
                    classe.GUID = (Guid)dtQueue.Rows[0]["GUID"];
               

                    try
                    {
                        Classes.AcessoBanco.Logs logBanco = new Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.ContaReceberID;
                        logDados.Tabela = "ContasReceber";
                        logDados.Tela = "ContasReceber";
                        logDados.Log = LogComplemento;

                        logDados.IP = _userBO.IP;
                        logBanco.Insert(logDados);
                    }
                    catch { }
                }
                return result;

            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                }; ;
            }

        }

        /// <summary>
        /// Overwrites every listed column of the row matched by GUID with the object's values, so
        /// the object should hold the full current state; a partially filled object replaces stored
        /// values with its own. The log is written only when a row changed.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber classe)
        {
            if (_userBO != null)
            {
                // Both normalizations run before the old row is loaded and the log text is built,
                // so getLogUpdate compares the stored row against the already adjusted object.
                NormalizeCancellationWhenSettled(classe);
                NormalizeReceiptAmountBySettlementState(classe);
                // classe.GUID must have a value; GUID.Value throws InvalidOperationException when
                // it is null, before any SQL runs.
                var BObj = SelectByGUID(classe.GUID.Value);
                string LogComplemento = getLogUpdate(BObj, classe);


                // As in UpdateCheckoutGatewaySql, @Quitado = 1 forces Cancelado to 0 and clears
                // CanceladoID and DataCancelado, whatever cancellation values the object carries.
                // With Quitado 0, the object's cancellation values are stored as given.
                string strSQL = $@"
						UPDATE ContasReceber SET 
						ContaOrigemID = @ContaOrigemID, ContaDestinoID = @ContaDestinoID, EmpresaID = @EmpresaID, PessoaID = @PessoaID, Descricao = @Descricao, 
						Documento = @Documento, DataTitulo = @DataTitulo, DataVencimento = @DataVencimento, Valor = @Valor, ValorRecebidoRetorno = @ValorRecebidoRetorno, 
						ValorAntigo = @ValorAntigo, Parcela = @Parcela, Status = @Status, Origem = @Origem, Quitado = @Quitado, 
						QuitadoID = @QuitadoID, DataQuitado = @DataQuitado, Parcelado = @Parcelado, ParceladoID = @ParceladoID, 
						DataParcelado = @DataParcelado, Agrupado = @Agrupado, AgrupadoID = @AgrupadoID, DataAgrupado = @DataAgrupado, 
						Cancelado = CASE WHEN @Quitado = 1 THEN 0 ELSE @Cancelado END,
						CanceladoID = CASE WHEN @Quitado = 1 THEN NULL ELSE @CanceladoID END,
						DataCancelado = CASE WHEN @Quitado = 1 THEN NULL ELSE @DataCancelado END,
						CadastroID = @CadastroID, 
						DataCadastro = @DataCadastro, 
						PagamentoGateway = @PagamentoGateway, 
						PagamentoGatewayGUID = @PagamentoGatewayGUID, 
						PagamentoGatewayStatus = @PagamentoGatewayStatus, 
						PagamentoGatewayStatusMensagem = @PagamentoGatewayStatusMensagem, 
						FormaPagamento = @FormaPagamento
						WHERE GUID = @GUID";


                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaOrigemID", classe.ContaOrigemID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaDestinoID", classe.ContaDestinoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Documento", classe.Documento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataTitulo", classe.DataTitulo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", classe.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorRecebidoRetorno", classe.ValorRecebidoRetorno));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAntigo", classe.ValorAntigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parcela", classe.Parcela));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quitado", classe.Quitado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuitadoID", classe.QuitadoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataQuitado", classe.DataQuitado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parcelado", classe.Parcelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ParceladoID", classe.ParceladoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataParcelado", classe.DataParcelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Agrupado", classe.Agrupado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AgrupadoID", classe.AgrupadoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAgrupado", classe.DataAgrupado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGateway", classe.PagamentoGateway));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayGUID", classe.PagamentoGatewayGUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayStatus", classe.PagamentoGatewayStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayStatusMensagem", classe.PagamentoGatewayStatusMensagem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", classe.FormaPagamento));

                ErrorComando result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        Classes.AcessoBanco.Logs logBanco = new Classes.AcessoBanco.Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        // The audit entry takes its ID from the row loaded before the update
                        // rather than from the passed object.
                        logDados.IDTabela = BObj.ContaReceberID;
                        logDados.Tabela = "ContasReceber";
                        logDados.Tela = "ContasReceber";
                        logDados.Log = LogComplemento;

                        logDados.IP = _userBO.IP;
                        logBanco.Insert(logDados);
                    }
                    catch { }
                }
                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                }; ;
            }
        }
    }
}
