/*
 * Reads and writes rows of the Boletos table through one Connection whose shared command each
 * method fills with text and parameters before running it. Delete, Insert, Update and
 * UpdateDueDateSnapshot need a user object. They build their audit text first, reading the row
 * before the change where they need it. They then run the statement and, when a row was touched or
 * returned, insert a Logs entry whose errors are swallowed. AtualizaBoletoRegistroOnline writes
 * without a user and without a log. Every lookup maps rows into the data object through
 * FillClasse, which copes with columns that only some queries join in.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using SyriVia.Classes.AcessoDados;
using System.Text;
using SyriVia.Classes;
using System.Linq;


namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public class Boletos
    {
        /// <summary>
        /// Lower-cased to "boleto" inside each change line of the update log, and used as-is in
        /// that log's heading.
        /// </summary>
        const string strItem = "Boleto";

        /// <summary>
        /// One connection per instance, and its single ComandoSQL is reused by every method. A call
        /// such as Delete first runs SelectByGUID and then rewrites CommandText on the same command
        /// for its own statement, so calls on one instance must not overlap.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for the audit rows. When it is null, every write
        /// method except AtualizaBoletoRegistroOnline returns a failed ErrorComando with
        /// LinhasAfetadas -1 and runs no SQL.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Only Insert sets this. It is reset to 0 before the insert runs and gets the new identity
        /// only when the OUTPUT row comes back, so it reads 0 after a failed insert.
        /// </summary>
        private long _boletoID;
        /// <summary>
        /// Public view of the key produced by the last Insert on this instance; other methods
        /// neither read nor change it.
        /// </summary>
        public long _BoletoID { get { return _boletoID; } set { _boletoID = value; } }



        /// <summary>
        /// With no user, the lookups and AtualizaBoletoRegistroOnline still work, but Delete,
        /// Insert, Update and UpdateDueDateSnapshot refuse to run.
        /// </summary>
        public Boletos(SyriVia.BusinessObject.UsuarioBO userBO = null)
            : this(userBO, null)
        {
        }

        /// <summary>
        /// A null, empty or whitespace-only connection string falls back to the parameterless
        /// Connection; any other value is passed through unchanged.
        /// </summary>
        public Boletos(SyriVia.BusinessObject.UsuarioBO userBO, string connectionString)
        {
            // IsNullOrWhiteSpace treats "   " the same as null, so a blank setting from
            // configuration still gets the default connection.
            _cn = string.IsNullOrWhiteSpace(connectionString)
                ? new Connection()
                : new Connection(connectionString);
            _userBO = userBO;
        }



        /// <summary>
        /// Deletes by GUID and audits the removal with the document number read beforehand. The
        /// result reports the affected row count, so an unknown GUID comes back with LinhasAfetadas
        /// 0 and writes no log.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            // The user is needed for the log row, so the check sits before any SQL runs.
            if (_userBO != null)
            {
                //Pega os dados para fazer log
                var classe = SelectByGUID(GUID);
                // The row is read before the DELETE because once it is gone neither
                // NumeroDocumento for the text nor BoletoID for IDTabela can be fetched. For an
                // unknown GUID, SelectByGUID gives an empty object, so the text reads "Boleto ''
                // removido." and no log is written anyway.
                var log = getLogDelete(classe.NumeroDocumento);

                // String.Format has no placeholders to fill here, and the operand order in "@GUID
                // = GUID" matches the same rows as "GUID = @GUID".
                string sql = String.Format(
                    "DELETE FROM Boletos WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando reports the affected rows, and the log below depends on that
                // count being positive.
                ErrorComando error = _cn.ExecutaComando(); //Não usar transação

                //Log
                if (error.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit, including .Value on a null EmpresaID
                    // or UserID, is discarded, so a logging failure never changes the delete
                    // result returned to the caller.
                    try
                    {
                        Logs _logDAO = new Logs();
                        var classeLog = new AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        // BoletoID comes from the row read before deletion, so the log still
                        // points at the key the row had.
                        classeLog.IDTabela = classe.BoletoID;
                        classeLog.Tabela = "Boletos";
                        classeLog.Tela = "Boletos";
                        classeLog.Log = log;
                        classeLog.IP = _userBO.IP;
                        _logDAO.Insert(classeLog);
                    }
                    catch { }
                }

                // The error object from the DELETE is returned unchanged; a failed log attempt
                // leaves no trace in it.
                return error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts one row with every column supplied by the caller and, through ref, writes the
        /// database-generated BoletoID and GUID back into the same object. The caller's object is
        /// updated only when the OUTPUT row is returned.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Financeiro.Boletos classe)
        {
            if (_userBO != null)
            {
                //Pega os dados para fazer log
                var log = getLogInsert(classe.NumeroDocumento);

                #region String SQL
                // The INSERT carries an OUTPUT clause that returns the new identity and GUID as a
                // result row. GUID is not in the column list, so its value is produced on the
                // database side. The text is handed to Utils.Get_InsertSQL_DBCCCHECKIDENT together
                // with the table and identity column names, and whatever that returns becomes the
                // command.
                string sqlComando = Utils.Get_InsertSQL_DBCCCHECKIDENT("Boletos", "BoletoID", @"
                    INSERT INTO Boletos
                    (EmpresaID, PessoaID, NomeSacado, CPFCNPJSacado, EnderecoSacado, NumeroSacado, ComplementoSacado, BairroSacado, CidadeSacado, EstadoSacado, CepSacado,
                    DataDocumento, DataVencimento, NumeroDocumento, ValorDocumento, NossoNumero, LinhaDigitavel, ComRegistro, ContaBancariaID, GatewayPagamentoID, ContaReceberID, RemessaID, RetornoID,
                    ValorRecebidoRetorno, ValorAntigo, PercentualJurosDiaAtraso, ValorJurosDiaAtraso, PercentualMultaAtraso, ValorMultaAtraso, PercentualDesconto, ValorOutrosAcrescimos,
                    CadastroID, ModificaID, DataModifica, Cancelado, CanceladoID, DataCancelado, CobreBemX_Agencia, CobreBemX_Conta, CobreBemX_Formato, CobreBemX_ArquivoLicenca, CobreBemX_CodigoCedente,
                    CobreBemX_OutroDadoConfiguracao1, CobreBemX_OutroDadoConfiguracao2, CobreBemX_InicioNossoNumero, CobreBemX_FimNossoNumero, CobreBemX_ProximoNossoNumero, CobreBemX_Demonstrativo,
                    CobreBemX_InstrucoesCaixa, CobreBemX_TipoDocumentoCobranca, CobreBemX_URLLogotipo, GUIDBoleto, Status, DataPagamento, Descricao, Link, RegistroOnline, TipoRegistroOnline, EmailSacado, TelefoneSacado)
                    OUTPUT INSERTED.BoletoID, INSERTED.GUID
                    VALUES
                    (@EmpresaID, @PessoaID, @NomeSacado, @CPFCNPJSacado, @EnderecoSacado, @NumeroSacado, @ComplementoSacado, @BairroSacado, @CidadeSacado, @EstadoSacado, @CepSacado,
                    @DataDocumento, @DataVencimento, @NumeroDocumento, @ValorDocumento, @NossoNumero, @LinhaDigitavel, @ComRegistro, @ContaBancariaID, @GatewayPagamentoID, @ContaReceberID, @RemessaID, @RetornoID,
                    @ValorRecebidoRetorno, @ValorAntigo, @PercentualJurosDiaAtraso, @ValorJurosDiaAtraso, @PercentualMultaAtraso, @ValorMultaAtraso, @PercentualDesconto, @ValorOutrosAcrescimos,
                    @CadastroID, @ModificaID, @DataModifica, @Cancelado, @CanceladoID, @DataCancelado, @CobreBemX_Agencia, @CobreBemX_Conta, @CobreBemX_Formato, @CobreBemX_ArquivoLicenca, @CobreBemX_CodigoCedente,
                    @CobreBemX_OutroDadoConfiguracao1, @CobreBemX_OutroDadoConfiguracao2, @CobreBemX_InicioNossoNumero, @CobreBemX_FimNossoNumero, @CobreBemX_ProximoNossoNumero, @CobreBemX_Demonstrativo,
                    @CobreBemX_InstrucoesCaixa, @CobreBemX_TipoDocumentoCobranca, @CobreBemX_URLLogotipo, @GUIDBoleto, @Status, @DataPagamento, @Descricao, @Link, @RegistroOnline, @TipoRegistroOnline, @EmailSacado, @TelefoneSacado)
                    ");
                #endregion
                _cn.ComandoSQL.CommandText = sqlComando;

                // EmpresaID, the dates, the flags, ContaReceberID, CadastroID and the fixed
                // amounts are sent as they are. Reference and nullable members become DBNull.Value
                // when null, so the column is written as SQL NULL rather than the parameter being
                // left without a value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID != null ? (object)classe.PessoaID : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeSacado", classe.NomeSacado != null ? (object)classe.NomeSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJSacado", classe.CPFCNPJSacado != null ? (object)classe.CPFCNPJSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnderecoSacado", classe.EnderecoSacado != null ? (object)classe.EnderecoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroSacado", classe.NumeroSacado != null ? (object)classe.NumeroSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComplementoSacado", classe.ComplementoSacado != null ? (object)classe.ComplementoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BairroSacado", classe.BairroSacado != null ? (object)classe.BairroSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CidadeSacado", classe.CidadeSacado != null ? (object)classe.CidadeSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EstadoSacado", classe.EstadoSacado != null ? (object)classe.EstadoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CepSacado", classe.CepSacado != null ? (object)classe.CepSacado : DBNull.Value));
                // DataDocumento and DataVencimento go through without a null check, so the object
                // must carry real dates; FillClasse also parses both unconditionally on the way
                // back.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDocumento", (object)classe.DataDocumento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", (object)classe.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumento", classe.NumeroDocumento != null ? (object)classe.NumeroDocumento : DBNull.Value));
                // The (object) cast boxes the nullable decimal, and a boxed null is a null
                // reference, so ?? turns a missing amount into DBNull.Value. Other nullable
                // members below use the same pattern.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDocumento", (object)classe.ValorDocumento ?? DBNull.Value ));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NossoNumero", classe.NossoNumero != null ? (object)classe.NossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@LinhaDigitavel", classe.LinhaDigitavel != null ? (object)classe.LinhaDigitavel : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComRegistro", (object)classe.ComRegistro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", (object)classe.ContaBancariaID ?? DBNull.Value ));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GatewayPagamentoID", (object)classe.GatewayPagamentoID ?? DBNull.Value ));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", (object)classe.ContaReceberID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaID", (object)classe.RemessaID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RetornoID", (object)classe.RetornoID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorRecebidoRetorno", (object)classe.ValorRecebidoRetorno));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAntigo", (object)classe.ValorAntigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualJurosDiaAtraso", (object)classe.PercentualJurosDiaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorJurosDiaAtraso", (object)classe.ValorJurosDiaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualMultaAtraso", (object)classe.PercentualMultaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorMultaAtraso", (object)classe.ValorMultaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDesconto", (object)classe.PercentualDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorOutrosAcrescimos", (object)classe.ValorOutrosAcrescimos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (object)classe.CadastroID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", (object)classe.ModificaID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", (object)classe.DataModifica ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", (object)classe.Cancelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", (object)classe.CanceladoID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", (object)classe.DataCancelado ?? DBNull.Value ));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Agencia", classe.CobreBemX_Agencia != null ? (object)classe.CobreBemX_Agencia : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Conta", classe.CobreBemX_Conta != null ? (object)classe.CobreBemX_Conta : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Formato", classe.CobreBemX_Formato != null ? (object)classe.CobreBemX_Formato : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_ArquivoLicenca", classe.CobreBemX_ArquivoLicenca != null ? (object)classe.CobreBemX_ArquivoLicenca : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_CodigoCedente", classe.CobreBemX_CodigoCedente != null ? (object)classe.CobreBemX_CodigoCedente : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_OutroDadoConfiguracao1", classe.CobreBemX_OutroDadoConfiguracao1 != null ? (object)classe.CobreBemX_OutroDadoConfiguracao1 : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_OutroDadoConfiguracao2", classe.CobreBemX_OutroDadoConfiguracao2 != null ? (object)classe.CobreBemX_OutroDadoConfiguracao2 : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_InicioNossoNumero", classe.CobreBemX_InicioNossoNumero != null ? (object)classe.CobreBemX_InicioNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_FimNossoNumero", classe.CobreBemX_FimNossoNumero != null ? (object)classe.CobreBemX_FimNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_ProximoNossoNumero", classe.CobreBemX_ProximoNossoNumero != null ? (object)classe.CobreBemX_ProximoNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Demonstrativo", classe.CobreBemX_Demonstrativo != null ? (object)classe.CobreBemX_Demonstrativo : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_InstrucoesCaixa", classe.CobreBemX_InstrucoesCaixa != null ? (object)classe.CobreBemX_InstrucoesCaixa : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_TipoDocumentoCobranca", classe.CobreBemX_TipoDocumentoCobranca != null ? (object)classe.CobreBemX_TipoDocumentoCobranca : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_URLLogotipo", classe.CobreBemX_URLLogotipo != null ? (object)classe.CobreBemX_URLLogotipo : DBNull.Value));
                // GUIDBoleto is a string kept apart from the table's own GUID. SelectByGUIDBoleto
                // and SelectForSettlementByGatewayPaymentId look rows up by it.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUIDBoleto", classe.GUIDBoleto != null ? (object)classe.GUIDBoleto : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status != null ? (object)classe.Status : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPagamento", (object)classe.DataPagamento ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao != null ? (object)classe.Descricao : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Link", classe.Link != null ? (object)classe.Link : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnline", (object)classe.RegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRegistroOnline", (object)classe.TipoRegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailSacado", classe.EmailSacado != null ? (object)classe.EmailSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefoneSacado", classe.TelefoneSacado != null ? (object)classe.TelefoneSacado : DBNull.Value));

                // Cleared before executing so that a failed insert cannot leave the key of an
                // earlier insert visible through _BoletoID.
                _boletoID = 0;
                ErrorComando error = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // produces a result set to read. Success and rows are checked before reading, so a
                // failure leaves the ref object untouched.
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The OUTPUT row has a single row with BoletoID and GUID; both are read as
                    // text and parsed into their types.
                    _boletoID = long.Parse(dt.Rows[0]["BoletoID"].ToString());
                    classe.BoletoID = long.Parse(dt.Rows[0]["BoletoID"].ToString());
                    // After this the caller's object carries the GUID that Update and Delete need
                    // to address the row.
                    classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());

                    //Log
                    try
                    {
                        Logs _logDAO = new Logs();
                        var classeLog = new AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        // IDTabela uses the identity just returned, so the audit points at the row
                        // created by this call.
                        classeLog.IDTabela = classe.BoletoID;
                        classeLog.Tabela = "Boletos";
                        classeLog.Tela = "Boletos";
                        classeLog.Log = log;
                        classeLog.IP = _userBO.IP; 
                        _logDAO.Insert(classeLog);
                    }
                    catch { }
                }

                // The error from ExecutaSelect is returned whatever happened to the log; its
                // LinhasAfetadas is whatever that method set.
                return error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites every editable column of the row matching classe.GUID. classe.GUID must have
        /// a value, because .Value on the next line throws InvalidOperationException otherwise.
        /// EmpresaID, CadastroID and DataCadastro are not in the SET list, so they keep their
        /// stored values.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Financeiro.Boletos classe)
        {
            if (_userBO != null)
            {
                //Pega os dados para fazer log
                var classeOLD = SelectByGUID(classe.GUID.Value);
                // The stored row is read before the UPDATE overwrites it; getLogUpdate compares it
                // with the incoming object to produce the change text.
                var log = getLogUpdate(classeOLD, classe);

                // The WHERE uses the GUID rather than BoletoID, so the caller's BoletoID plays no
                // part in choosing the row and is only used in the log below.
                string sql = String.Format(@"
                                UPDATE Boletos SET
                                PessoaID = @PessoaID,
                                NomeSacado = @NomeSacado,
                                CPFCNPJSacado = @CPFCNPJSacado,
                                EnderecoSacado = @EnderecoSacado,
                                NumeroSacado = @NumeroSacado,
                                ComplementoSacado = @ComplementoSacado,
                                BairroSacado = @BairroSacado,
                                CidadeSacado = @CidadeSacado,
                                EstadoSacado = @EstadoSacado,
                                CepSacado = @CepSacado,
                                DataDocumento = @DataDocumento,
                                DataVencimento = @DataVencimento,
                                NumeroDocumento = @NumeroDocumento,
                                ValorDocumento = @ValorDocumento,
                                NossoNumero = @NossoNumero,
                                LinhaDigitavel = @LinhaDigitavel,
                                ComRegistro = @ComRegistro,
                                ContaBancariaID = @ContaBancariaID,
                                GatewayPagamentoID = @GatewayPagamentoID,
                                ContaReceberID = @ContaReceberID,
                                RemessaID = @RemessaID,
                                RetornoID = @RetornoID,
                                ValorRecebidoRetorno = @ValorRecebidoRetorno,
                                ValorAntigo = @ValorAntigo,
                                PercentualJurosDiaAtraso = @PercentualJurosDiaAtraso,
                                ValorJurosDiaAtraso = @ValorJurosDiaAtraso,
                                PercentualMultaAtraso = @PercentualMultaAtraso,
                                ValorMultaAtraso = @ValorMultaAtraso,
                                PercentualDesconto = @PercentualDesconto,
                                ValorOutrosAcrescimos = @ValorOutrosAcrescimos,
                                ModificaID = @ModificaID,
                                DataModifica = @DataModifica,
                                Cancelado = @Cancelado,
                                CanceladoID = @CanceladoID,
                                DataCancelado = @DataCancelado,
                                CobreBemX_Agencia = @CobreBemX_Agencia,
                                CobreBemX_Conta = @CobreBemX_Conta,
                                CobreBemX_Formato = @CobreBemX_Formato,
                                CobreBemX_ArquivoLicenca = @CobreBemX_ArquivoLicenca,
                                CobreBemX_CodigoCedente = @CobreBemX_CodigoCedente,
                                CobreBemX_OutroDadoConfiguracao1 = @CobreBemX_OutroDadoConfiguracao1,
                                CobreBemX_OutroDadoConfiguracao2 = @CobreBemX_OutroDadoConfiguracao2,
                                CobreBemX_InicioNossoNumero = @CobreBemX_InicioNossoNumero,
                                CobreBemX_FimNossoNumero = @CobreBemX_FimNossoNumero,
                                CobreBemX_ProximoNossoNumero = @CobreBemX_ProximoNossoNumero,
                                CobreBemX_Demonstrativo = @CobreBemX_Demonstrativo,
                                CobreBemX_InstrucoesCaixa = @CobreBemX_InstrucoesCaixa,
                                CobreBemX_TipoDocumentoCobranca = @CobreBemX_TipoDocumentoCobranca,
                                CobreBemX_URLLogotipo = @CobreBemX_URLLogotipo,
                                GUIDBoleto = @GUIDBoleto,
                                Status = @Status,
                                DataPagamento = @DataPagamento,
                                Descricao = @Descricao,
                                Link = @Link,
                                RegistroOnline = @RegistroOnline,
                                TipoRegistroOnline = @TipoRegistroOnline,
                                EmailSacado = @EmailSacado,
                                TelefoneSacado = @TelefoneSacado
                                WHERE GUID = @GUID");
                // The parameter list mirrors Insert except EmpresaID and CadastroID, which the SET
                // clause does not touch.
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID != null ? (object)classe.PessoaID : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeSacado", classe.NomeSacado != null ? (object)classe.NomeSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJSacado", classe.CPFCNPJSacado != null ? (object)classe.CPFCNPJSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnderecoSacado", classe.EnderecoSacado != null ? (object)classe.EnderecoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroSacado", classe.NumeroSacado != null ? (object)classe.NumeroSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComplementoSacado", classe.ComplementoSacado != null ? (object)classe.ComplementoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BairroSacado", classe.BairroSacado != null ? (object)classe.BairroSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CidadeSacado", classe.CidadeSacado != null ? (object)classe.CidadeSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EstadoSacado", classe.EstadoSacado != null ? (object)classe.EstadoSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CepSacado", classe.CepSacado != null ? (object)classe.CepSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDocumento", (object)classe.DataDocumento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", (object)classe.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumento", classe.NumeroDocumento != null ? (object)classe.NumeroDocumento : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDocumento", (object)classe.ValorDocumento ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NossoNumero", classe.NossoNumero != null ? (object)classe.NossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@LinhaDigitavel", classe.LinhaDigitavel != null ? (object)classe.LinhaDigitavel : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComRegistro", (object)classe.ComRegistro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", (object)classe.ContaBancariaID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GatewayPagamentoID", (object)classe.GatewayPagamentoID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", (object)classe.ContaReceberID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaID", (object)classe.RemessaID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RetornoID", (object)classe.RetornoID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorRecebidoRetorno", (object)classe.ValorRecebidoRetorno));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAntigo", (object)classe.ValorAntigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualJurosDiaAtraso", (object)classe.PercentualJurosDiaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorJurosDiaAtraso", (object)classe.ValorJurosDiaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualMultaAtraso", (object)classe.PercentualMultaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorMultaAtraso", (object)classe.ValorMultaAtraso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDesconto", (object)classe.PercentualDesconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorOutrosAcrescimos", (object)classe.ValorOutrosAcrescimos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", (object)classe.ModificaID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", (object)classe.DataModifica ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", (object)classe.Cancelado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", (object)classe.CanceladoID ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", (object)classe.DataCancelado ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Agencia", classe.CobreBemX_Agencia != null ? (object)classe.CobreBemX_Agencia : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Conta", classe.CobreBemX_Conta != null ? (object)classe.CobreBemX_Conta : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Formato", classe.CobreBemX_Formato != null ? (object)classe.CobreBemX_Formato : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_ArquivoLicenca", classe.CobreBemX_ArquivoLicenca != null ? (object)classe.CobreBemX_ArquivoLicenca : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_CodigoCedente", classe.CobreBemX_CodigoCedente != null ? (object)classe.CobreBemX_CodigoCedente : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_OutroDadoConfiguracao1", classe.CobreBemX_OutroDadoConfiguracao1 != null ? (object)classe.CobreBemX_OutroDadoConfiguracao1 : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_OutroDadoConfiguracao2", classe.CobreBemX_OutroDadoConfiguracao2 != null ? (object)classe.CobreBemX_OutroDadoConfiguracao2 : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_InicioNossoNumero", classe.CobreBemX_InicioNossoNumero != null ? (object)classe.CobreBemX_InicioNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_FimNossoNumero", classe.CobreBemX_FimNossoNumero != null ? (object)classe.CobreBemX_FimNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_ProximoNossoNumero", classe.CobreBemX_ProximoNossoNumero != null ? (object)classe.CobreBemX_ProximoNossoNumero : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_Demonstrativo", classe.CobreBemX_Demonstrativo != null ? (object)classe.CobreBemX_Demonstrativo : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_InstrucoesCaixa", classe.CobreBemX_InstrucoesCaixa != null ? (object)classe.CobreBemX_InstrucoesCaixa : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_TipoDocumentoCobranca", classe.CobreBemX_TipoDocumentoCobranca != null ? (object)classe.CobreBemX_TipoDocumentoCobranca : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CobreBemX_URLLogotipo", classe.CobreBemX_URLLogotipo != null ? (object)classe.CobreBemX_URLLogotipo : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUIDBoleto", classe.GUIDBoleto != null ? (object)classe.GUIDBoleto : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status != null ? (object)classe.Status : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPagamento", (object)classe.DataPagamento ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao != null ? (object)classe.Descricao : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Link", classe.Link != null ? (object)classe.Link : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RegistroOnline", (object)classe.RegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRegistroOnline", (object)classe.TipoRegistroOnline));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailSacado", classe.EmailSacado != null ? (object)classe.EmailSacado : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefoneSacado", classe.TelefoneSacado != null ? (object)classe.TelefoneSacado : DBNull.Value));

                // Added last, although the order does not matter because SqlParameter binds by
                // name.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", (object)classe.GUID));
                // The log below runs only when at least one row matched the GUID.
                ErrorComando error = _cn.ExecutaComando();

                //Log
                if (error.LinhasAfetadas > 0)
                {
                    // Audit errors are swallowed exactly as in Insert and Delete. The log text may
                    // be empty when none of the compared fields changed, and it is still written.
                    try
                    {
                        Logs _logDAO = new Logs();
                        var classeLog = new AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        // IDTabela is taken from the incoming object, not from the row read before
                        // the change, so it is only correct if the caller's BoletoID matches the
                        // GUID.
                        classeLog.IDTabela = classe.BoletoID;
                        classeLog.Tabela = "Boletos";
                        classeLog.Tela = "Boletos";
                        classeLog.Log = log;
                        classeLog.IP = _userBO.IP; 
                        _logDAO.Insert(classeLog);
                    }
                    catch { }
                }

                return error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Rewrites only the due date, amount and modification stamp of a boleto that belongs to
        /// the user's company and has a payment gateway set. A boleto with a null or zero
        /// GatewayPagamentoID, or one from another company, leaves 0 rows affected and no log.
        /// </summary>
        public ErrorComando UpdateDueDateSnapshot(AcessoDados.Financeiro.Boletos classe)
        {
            // Same guard as the other writes, returning before any lookup runs.
            if (_userBO == null)
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao atualizar o espelho do boleto. UsuarioBO é NULL."
                };

            // Looked up by BoletoID rather than GUID. The stored row serves both as an existence
            // check and as the before state for the log.
            var classeOLD = SelectByID(classe.BoletoID);
            // SelectByID returns an empty object with BoletoID 0 when nothing matches, so this
            // test catches a missing row; the null check covers the object type's defaults as
            // well.
            if (classeOLD == null || classeOLD.BoletoID <= 0)
                return new ErrorComando()
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = "Boleto não encontrado para atualização do espelho."
                };

            // Built before the UPDATE so the old DataVencimento is still available. Example: 10/03
            // changed to 20/03 gives a heading line followed by "DataVencimento do boleto alterado
            // de '10/03...' para '20/03...'."
            var log = getLogUpdate(classeOLD, classe);
            // The EmpresaID filter uses the logged-in user's company, not the one on classe.
            // "GatewayPagamentoID > 0" is false for NULL, so rows without a gateway never match.
            _cn.ComandoSQL.CommandText = @"
                UPDATE Boletos
                SET DataVencimento = @DataVencimento,
                    ValorDocumento = @ValorDocumento,
                    ModificaID = @ModificaID,
                    DataModifica = @DataModifica
                WHERE BoletoID = @BoletoID
                  AND EmpresaID = @EmpresaID
                  AND GatewayPagamentoID > 0;";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", (object)classe.DataVencimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDocumento", (object)classe.ValorDocumento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", (object)classe.ModificaID ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", (object)classe.DataModifica ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BoletoID", (object)classe.BoletoID));
            // EmpresaID.Value throws when the user has no company; that happens outside any try,
            // so the exception reaches the caller.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)(long)_userBO.EmpresaID.Value));

            // LinhasAfetadas tells the caller whether the company and gateway filters matched; 0
            // here means the row exists but was filtered out.
            ErrorComando error = _cn.ExecutaComando();

            // Logging only follows a real change, so a call that the filters rejected leaves no
            // audit row.
            if (error.LinhasAfetadas > 0)
            {
                try
                {
                    Logs _logDAO = new Logs();
                    var classeLog = new AcessoDados.Logs()
                    {
                        EmpresaID = _userBO.EmpresaID.Value,
                        CadastroID = _userBO.UserID.Value,
                        IDTabela = classe.BoletoID,
                        Tabela = "Boletos",
                        Tela = "Boletos",
                        Log = log,
                        IP = _userBO.IP
                    };
                    _logDAO.Insert(classeLog);
                }
                catch { }
            }

            return error;
        }

        /// <summary>
        /// Stores the digitable line and sets RegistroOnline to 1 for one boleto, then reports
        /// whether any row was affected. It needs no user object and writes no log, so it works on
        /// an instance built without a user.
        /// </summary>
        public bool AtualizaBoletoRegistroOnline(long BoletoID, string LinhaDigitavel)
        {
            // The UPDATE aliases the table as b through a FROM clause. This form updates the same
            // single row a plain UPDATE Boletos would.
            string sql = String.Format(@"
            UPDATE b SET b.LinhaDigitavel = @LinhaDigitavel, b.RegistroOnline = 1 from Boletos b            
            WHERE b.BoletoID = @BoletoID");
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BoletoID", (object)BoletoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@LinhaDigitavel", (object)LinhaDigitavel));

            // An unknown BoletoID and a failed command both end up as false, since only a positive
            // affected count returns true.
            ErrorComando error = _cn.ExecutaComando();
            if (error.LinhasAfetadas > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Dirty read of one row by GUID. The row goes through FillClasse; when nothing matches,
        /// the result is a new empty object rather than null, so callers check its fields instead
        /// of comparing with null.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectByGUID(Guid GUID)
        {
            // NOLOCK lets the read go ahead while other transactions hold locks, at the cost of
            // possibly seeing uncommitted data.
            _cn.ComandoSQL.CommandText = @"
                        SELECT * FROM Boletos WITH (NOLOCK)
                        WHERE GUID = @GUID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", (object)GUID));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            // Only the first row is mapped; a GUID is expected to match at most one.
            if (dt != null && dt.Rows.Count > 0)
            {
                return FillClasse(dt.Rows[0]);
            }
            // Returning an empty object lets Delete and Update read NumeroDocumento without a null
            // check, though those fields are then null or default.
            return new AcessoDados.Financeiro.Boletos();
        }

        /// <summary>
        /// Same lookup as SelectByGUID, but a boleto counts as cancelled, and is skipped, when
        /// either its Cancelado flag is set or a DataCancelado is stored. A cancelled boleto
        /// therefore looks the same as an unknown one: an empty object.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectByGUIDForPublicBillet(Guid GUID)
        {
            // ISNULL treats a missing flag as not cancelled, so only an explicit 1 in Cancelado,
            // or any date in DataCancelado, excludes the row.
            _cn.ComandoSQL.CommandText = @"
                        SELECT TOP 1 * FROM Boletos WITH (NOLOCK)
                        WHERE GUID = @GUID
                          AND ISNULL(Cancelado, 0) = 0
                          AND DataCancelado IS NULL";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", (object)GUID));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (dt != null && dt.Rows.Count > 0)
            {
                return FillClasse(dt.Rows[0]);
            }
            return new AcessoDados.Financeiro.Boletos();
        }

        /// <summary>
        /// Dirty read of one row by its numeric key; a miss returns an empty object whose BoletoID
        /// is 0, which UpdateDueDateSnapshot relies on.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectByID(long BoletoID)
        {
            _cn.ComandoSQL.CommandText = @"
                        SELECT * FROM Boletos WITH (NOLOCK)
                        WHERE BoletoID = @BoletoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BoletoID", (object)BoletoID));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (dt != null && dt.Rows.Count > 0)
            {
                return FillClasse(dt.Rows[0]);
            }
            // Same empty-object convention as the GUID lookups.
            return new AcessoDados.Financeiro.Boletos();
        }

        /// <summary>
        /// Finds a boleto by its GUIDBoleto text. When several rows share the value, TOP 1 with the
        /// descending order picks the one with the highest BoletoID.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectByGUIDBoleto(string guidBoleto)
        {
            // Blank input returns the empty object at once, without touching the command.
            if (string.IsNullOrWhiteSpace(guidBoleto))
                return new AcessoDados.Financeiro.Boletos();

            _cn.ComandoSQL.CommandText = @"
                        SELECT TOP 1 * FROM Boletos WITH (NOLOCK)
                        WHERE GUIDBoleto = @GUIDBoleto
                        ORDER BY BoletoID DESC";
            // Trimmed before binding, so " abc " and "abc" look up the same row; the comparison
            // beyond that follows the column's collation.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUIDBoleto", (object)guidBoleto.Trim()));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (dt != null && dt.Rows.Count > 0)
                return FillClasse(dt.Rows[0]);

            return new AcessoDados.Financeiro.Boletos();
        }

        /// <summary>
        /// Dirty-read variant; a failed query simply yields null, just like no match.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectLatestByContaReceberID(int contaReceberId)
        {
            return SelectLatestByContaReceberIDCore(contaReceberId, true);
        }

        /// <summary>
        /// Returns every boleto whose GUIDBoleto equals the gateway payment id, newest first, with
        /// no filter on cancellation. A failed query throws instead of returning an empty list, so
        /// a caller can tell "none found" (empty list) from "could not look" (exception).
        /// </summary>
        internal List<AcessoDados.Financeiro.Boletos> SelectForSettlementByGatewayPaymentId(string paymentId)
        {
            // Sets the command type to text explicitly, so the statement runs as text whatever
            // type the shared command was last given.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT * FROM dbo.Boletos
                WHERE GUIDBoleto = @PaymentId
                ORDER BY BoletoID DESC";
            // Typed as VarChar, so the value is sent as a non-Unicode string.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PaymentId", SqlDbType.VarChar)
            {
                Value = paymentId
            });

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            // Only a failed result or a missing table throws; a successful query with zero rows
            // falls through to an empty list.
            if (!error.Success || dt == null)
            {
                throw new InvalidOperationException("Não foi possível localizar o boleto pelo ID do gateway: " + error.Mensagem);
            }

            var items = new List<AcessoDados.Financeiro.Boletos>();
            foreach (DataRow row in dt.Rows)
            {
                items.Add(FillClasse(row));
            }

            return items;
        }

        /// <summary>
        /// Reads without NOLOCK, so the query waits for locks and sees only committed data; a
        /// failed query throws instead of returning null.
        /// </summary>
        public AcessoDados.Financeiro.Boletos SelectLatestCommittedByContaReceberID(int contaReceberId)
        {
            return SelectLatestByContaReceberIDCore(contaReceberId, false);
        }

        /// <summary>
        /// Shared body of the two receivable lookups. It returns the newest non-cancelled boleto
        /// for a receivable, or null when there is none. useNoLock picks both the table hint and
        /// the error behaviour.
        /// </summary>
        private AcessoDados.Financeiro.Boletos SelectLatestByContaReceberIDCore(
            int contaReceberId,
            bool useNoLock)
        {
            // Example: useNoLock true makes the FROM read "Boletos WITH (NOLOCK)"; false leaves
            // "Boletos" with no hint.
            string tableHint = useNoLock ? " WITH (NOLOCK)" : string.Empty;
            _cn.ComandoSQL.CommandText = @"
                        SELECT TOP 1 * FROM Boletos" + tableHint + @"
                        WHERE ContaReceberID = @ContaReceberID
                          AND (Cancelado = 0 OR Cancelado IS NULL)
                        ORDER BY BoletoID DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", (object)contaReceberId));
            ErrorComando error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            // Only the committed variant turns a failure into an exception; the NOLOCK variant
            // goes on and returns null when no table came back.
            if (!useNoLock && !error.Success)
                throw new InvalidOperationException("Não foi possível verificar o boleto existente: " + error.Mensagem);

            if (dt != null && dt.Rows.Count > 0)
            {
                return FillClasse(dt.Rows[0]);
            }
            // Unlike the other single lookups, no match gives null here, so callers must
            // null-check.
            return null;
        }

        /// <summary>
        /// Matches boletos of one bank account by nosso número; the work, including trimming,
        /// de-duplication and batching, happens in SelectListByCampoContaBancaria.
        /// </summary>
        public List<AcessoDados.Financeiro.Boletos> SelectListByNossoNumerosContaBancaria(IEnumerable<string> nossosNumeros, int contaBancariaID)
        {
            return SelectListByCampoContaBancaria("NossoNumero", "NossoNumero", nossosNumeros, contaBancariaID);
        }

        /// <summary>
        /// Same as the nosso número lookup but matching NumeroDocumento.
        /// </summary>
        public List<AcessoDados.Financeiro.Boletos> SelectListByNumeroDocumentosContaBancaria(IEnumerable<string> numerosDocumentos, int contaBancariaID)
        {
            return SelectListByCampoContaBancaria("NumeroDocumento", "NumeroDocumento", numerosDocumentos, contaBancariaID);
        }

        /// <summary>
        /// Lists a company's boletos, newest first, with four fields of the linked receivable
        /// joined in. Each optional argument only adds a fixed WHERE fragment, so the values
        /// themselves still go in as parameters.
        /// </summary>
        public List<AcessoDados.Financeiro.Boletos> SelectListByEmpresaID(int empresaID, int? contaBancariaID = null, bool somenteNaoCancelados = false, bool somentePendentesRemessa = false)
        {
            // The LEFT JOIN keeps boletos without a receivable; their ContaReceber* columns come
            // back NULL, and FillClasse maps them to null, false or an empty string. Example:
            // contaBancariaID 7 with somenteNaoCancelados gives "WHERE b.EmpresaID = @EmpresaID
            // AND b.ContaBancariaID = @ContaBancariaID AND ISNULL(b.Cancelado, 0) = 0 ORDER BY
            // b.BoletoID DESC".
            _cn.ComandoSQL.CommandText = @"
                        SELECT b.*,
                               cr.Status AS ContaReceberStatus,
                               cr.Quitado AS ContaReceberQuitado,
                               cr.NumeroLancamento AS ContaReceberNumeroLancamento,
                               cr.DataVencimento AS ContaReceberDataVencimento
                        FROM Boletos b WITH (NOLOCK)
                        LEFT JOIN ContasReceber cr WITH (NOLOCK) ON cr.ContaReceberID = b.ContaReceberID
                        WHERE b.EmpresaID = @EmpresaID
                        " + (contaBancariaID.HasValue ? @" AND b.ContaBancariaID = @ContaBancariaID" : string.Empty) +
                        (somenteNaoCancelados ? " AND ISNULL(b.Cancelado, 0) = 0" : string.Empty) +
                        (somentePendentesRemessa ? " AND b.DataPagamento IS NULL AND b.RemessaID IS NULL" : string.Empty) + " ORDER BY b.BoletoID DESC";
            // Clears any parameters still on the shared command before this query's own are added,
            // so only @EmpresaID and, when given, @ContaBancariaID are bound.
            _cn.ComandoSQL.Parameters.Clear();
            if (contaBancariaID.HasValue)
                _cn.ComandoSQL.Parameters.Add("@ContaBancariaID", System.Data.SqlDbType.Int).Value = contaBancariaID.Value;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)empresaID));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            var items = new List<AcessoDados.Financeiro.Boletos>();
            // No table or no rows both give an empty list, never null.
            if (dt == null || dt.Rows.Count == 0)
                return items;

            foreach (DataRow row in dt.Rows)
            {
                items.Add(FillClasse(row));
            }

            return items;
        }

        /// <summary>
        /// Runs an IN query per batch of at most 500 values for one bank account, skipping
        /// cancelled rows, and concatenates the results. columnName goes straight into the SQL
        /// text, so it must come from the fixed callers above, never from outside input.
        /// </summary>
        private List<AcessoDados.Financeiro.Boletos> SelectListByCampoContaBancaria(
            string columnName,
            string parameterPrefix,
            IEnumerable<string> values,
            int contaBancariaID)
        {
            // Drops null and blank entries, trims the rest and removes duplicates ignoring case,
            // keeping the first spelling. Example: [" 123 ", "123", "", "abc", "ABC"] becomes
            // ["123", "abc"].
            var normalizedValues = (values ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var items = new List<AcessoDados.Financeiro.Boletos>();
            // An empty or all-blank input returns an empty list without any query.
            if (!normalizedValues.Any())
                return items;

            // Batches of 500. Example: 1200 values run at offsets 0, 500 and 1000 with batches of
            // 500, 500 and 200.
            for (var offset = 0; offset < normalizedValues.Count; offset += 500)
            {
                // Skip and Take re-enumerate the list each time, which is cheap here since
                // normalizedValues is already a List.
                var chunk = normalizedValues.Skip(offset).Take(500).ToList();
                var parameterNames = new List<string>();
                // Each batch adds the account parameter again alongside its own value parameters
                // before the batch query is run.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaBancariaID", (object)contaBancariaID));

                for (var index = 0; index < chunk.Count; index++)
                {
                    // Names restart at 0 in every batch. Example: the prefix "NossoNumero" gives
                    // @NossoNumero0 to @NossoNumero499, and the final batch of 200 stops at
                    // @NossoNumero199.
                    var parameterName = $"@{parameterPrefix}{index}";
                    parameterNames.Add(parameterName);
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter(parameterName, (object)chunk[index]));
                }

                // Only parameter names enter the IN list, never the values. Results from different
                // batches are appended batch by batch, so the overall list is ordered by BoletoID
                // only within each batch.
                _cn.ComandoSQL.CommandText = $@"
                        SELECT *
                        FROM Boletos WITH (NOLOCK)
                        WHERE ContaBancariaID = @ContaBancariaID
                          AND (Cancelado = 0 OR Cancelado IS NULL)
                          AND {columnName} IN ({string.Join(",", parameterNames)})
                        ORDER BY BoletoID DESC";

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                // A batch with no table or no rows is skipped rather than ending the loop, so
                // later batches still run.
                if (dt == null || dt.Rows.Count == 0)
                    continue;

                foreach (DataRow row in dt.Rows)
                {
                    items.Add(FillClasse(row));
                }
            }

            return items;
        }

        /// <summary>
        /// Maps one result row to the data object. Core columns are read directly and must exist.
        /// Columns that only some queries return, such as the ContaReceber* joins and the newer
        /// fields, are first checked with Columns.Contains, so the same mapper works for SELECT *
        /// and for the joined list.
        /// </summary>
        private AcessoDados.Financeiro.Boletos FillClasse(DataRow row)
        {
            var classe = new AcessoDados.Financeiro.Boletos();
            // Numbers and dates are read by converting to text and parsing, so a NULL in a column
            // parsed without a DBNull check, such as DataDocumento or ValorAntigo, throws a
            // FormatException.
            classe.BoletoID = long.Parse(row["BoletoID"].ToString());
            classe.EmpresaID = int.Parse(row["EmpresaID"].ToString());
            classe.PessoaID = row["PessoaID"] != DBNull.Value ? long.Parse(row["PessoaID"].ToString()) : (long?)null;
            // DBNull.ToString() is an empty string, so nullable text columns arrive as "" rather
            // than null; Insert and Update then send "" back instead of NULL.
            classe.NomeSacado = row["NomeSacado"].ToString();
            classe.CPFCNPJSacado = row["CPFCNPJSacado"].ToString();
            classe.EnderecoSacado = row["EnderecoSacado"].ToString();
            classe.NumeroSacado = row["NumeroSacado"].ToString();
            classe.ComplementoSacado = row["ComplementoSacado"].ToString();
            classe.BairroSacado = row["BairroSacado"].ToString();
            classe.CidadeSacado = row["CidadeSacado"].ToString();
            classe.EstadoSacado = row["EstadoSacado"].ToString();
            classe.CepSacado = row["CepSacado"].ToString();
            classe.DataDocumento = DateTime.Parse(row["DataDocumento"].ToString());
            classe.DataVencimento = DateTime.Parse(row["DataVencimento"].ToString());
            classe.NumeroDocumento = row["NumeroDocumento"].ToString();
            classe.ValorDocumento = row["ValorDocumento"] != DBNull.Value ? decimal.Parse(row["ValorDocumento"].ToString()) : (decimal?)null;
            classe.NossoNumero = row["NossoNumero"].ToString();
            classe.LinhaDigitavel = row["LinhaDigitavel"].ToString();

            // A direct cast: the column must hold a non-null bit, or the cast throws.
            classe.ComRegistro = (bool)row["ComRegistro"];
            classe.ContaBancariaID = row["ContaBancariaID"] != DBNull.Value ? int.Parse(row["ContaBancariaID"].ToString()) : (int?)null;
            // GatewayPagamentoID is guarded both for being absent from the result and for NULL,
            // and a missing value becomes null.
            classe.GatewayPagamentoID = row.Table.Columns.Contains("GatewayPagamentoID") && row["GatewayPagamentoID"] != DBNull.Value
                ? int.Parse(row["GatewayPagamentoID"].ToString())
                : (int?)null;
            classe.ContaReceberID = int.Parse(row["ContaReceberID"].ToString());
            // Present only in SelectListByEmpresaID's join; for other queries, and for boletos
            // with no receivable, it stays null.
            classe.ContaReceberStatus = row.Table.Columns.Contains("ContaReceberStatus") && row["ContaReceberStatus"] != DBNull.Value
                ? int.Parse(row["ContaReceberStatus"].ToString())
                : (int?)null;
            // True only when the column exists, is not NULL and holds true; every other case
            // collapses to false.
            classe.ContaReceberQuitado = row.Table.Columns.Contains("ContaReceberQuitado") && row["ContaReceberQuitado"] != DBNull.Value && (bool)row["ContaReceberQuitado"];
            classe.ContaReceberNumeroLancamento = row.Table.Columns.Contains("ContaReceberNumeroLancamento") && row["ContaReceberNumeroLancamento"] != DBNull.Value
                ? row["ContaReceberNumeroLancamento"].ToString()
                : string.Empty;
            classe.ContaReceberDataVencimento = row.Table.Columns.Contains("ContaReceberDataVencimento") && row["ContaReceberDataVencimento"] != DBNull.Value
                ? DateTime.Parse(row["ContaReceberDataVencimento"].ToString())
                : (DateTime?)null;
            classe.RemessaID = row["RemessaID"] != DBNull.Value ? int.Parse(row["RemessaID"].ToString()) : (int?)null;
            classe.RetornoID = row["RetornoID"] != DBNull.Value ? int.Parse(row["RetornoID"].ToString()) : (int?)null;
            classe.ValorRecebidoRetorno = decimal.Parse(row["ValorRecebidoRetorno"].ToString());
            classe.ValorAntigo = decimal.Parse(row["ValorAntigo"].ToString());
            classe.PercentualJurosDiaAtraso = decimal.Parse(row["PercentualJurosDiaAtraso"].ToString());
            classe.ValorJurosDiaAtraso = decimal.Parse(row["ValorJurosDiaAtraso"].ToString());
            classe.PercentualMultaAtraso = decimal.Parse(row["PercentualMultaAtraso"].ToString());
            classe.ValorMultaAtraso = decimal.Parse(row["ValorMultaAtraso"].ToString());
            classe.PercentualDesconto = decimal.Parse(row["PercentualDesconto"].ToString());
            classe.ValorOutrosAcrescimos = decimal.Parse(row["ValorOutrosAcrescimos"].ToString());
            classe.CadastroID = int.Parse(row["CadastroID"].ToString());
            classe.DataCadastro = DateTime.Parse(row["DataCadastro"].ToString());
            classe.ModificaID = row["ModificaID"] != DBNull.Value ? int.Parse(row["ModificaID"].ToString()) : (int?)null;
            classe.DataModifica = row["DataModifica"] != DBNull.Value ? (DateTime?)DateTime.Parse(row["DataModifica"].ToString()) : (DateTime?)null;
            // A NULL Cancelado is read as not cancelled, the same way the queries use
            // ISNULL(Cancelado, 0).
            classe.Cancelado = row["Cancelado"] != DBNull.Value ? (bool)row["Cancelado"] : false;
            classe.CanceladoID = row["CanceladoID"] != DBNull.Value ? int.Parse(row["CanceladoID"].ToString()) : (int?)null;
            classe.DataCancelado = row["DataCancelado"] != DBNull.Value ? (DateTime?)DateTime.Parse(row["DataCancelado"].ToString()) : (DateTime?)null;
            classe.CobreBemX_Agencia = row["CobreBemX_Agencia"].ToString();
            classe.CobreBemX_Conta = row["CobreBemX_Conta"].ToString();
            classe.CobreBemX_Formato = row["CobreBemX_Formato"].ToString();
            classe.CobreBemX_ArquivoLicenca = row["CobreBemX_ArquivoLicenca"].ToString();
            classe.CobreBemX_CodigoCedente = row["CobreBemX_CodigoCedente"].ToString();
            classe.CobreBemX_OutroDadoConfiguracao1 = row["CobreBemX_OutroDadoConfiguracao1"].ToString();
            classe.CobreBemX_OutroDadoConfiguracao2 = row["CobreBemX_OutroDadoConfiguracao2"].ToString();
            classe.CobreBemX_InicioNossoNumero = row["CobreBemX_InicioNossoNumero"].ToString();
            classe.CobreBemX_FimNossoNumero = row["CobreBemX_FimNossoNumero"].ToString();
            classe.CobreBemX_ProximoNossoNumero = row["CobreBemX_ProximoNossoNumero"].ToString();
            classe.CobreBemX_Demonstrativo = row["CobreBemX_Demonstrativo"].ToString();
            classe.CobreBemX_InstrucoesCaixa = row["CobreBemX_InstrucoesCaixa"].ToString();
            classe.CobreBemX_TipoDocumentoCobranca = row["CobreBemX_TipoDocumentoCobranca"].ToString();
            classe.CobreBemX_URLLogotipo = row["CobreBemX_URLLogotipo"].ToString();
            // A missing or NULL GUID gives null. Update would then throw on GUID.Value, so such an
            // object cannot be saved back with Update.
            classe.GUID = row.Table.Columns.Contains("GUID") && row["GUID"] != DBNull.Value
                ? Guid.Parse(row["GUID"].ToString())
                : (Guid?)null;
            // When the column exists, a NULL value becomes "" through ToString; only an absent
            // column gives null.
            classe.GUIDBoleto = row.Table.Columns.Contains("GUIDBoleto") ? row["GUIDBoleto"].ToString() : null;
            classe.Status = row.Table.Columns.Contains("Status") ? row["Status"].ToString() : null;
            classe.DataPagamento = row.Table.Columns.Contains("DataPagamento") && row["DataPagamento"] != DBNull.Value
                ? DateTime.Parse(row["DataPagamento"].ToString())
                : (DateTime?)null;
            classe.Descricao = row.Table.Columns.Contains("Descricao") ? row["Descricao"].ToString() : null;
            classe.Link = row.Table.Columns.Contains("Link") ? row["Link"].ToString() : null;
            classe.RegistroOnline = row.Table.Columns.Contains("RegistroOnline") && row["RegistroOnline"] != DBNull.Value && (bool)row["RegistroOnline"];
            // When the column is absent the value is 0; when present, its value is parsed as an
            // integer with no DBNull guard.
            classe.TipoRegistroOnline = row.Table.Columns.Contains("TipoRegistroOnline") ? int.Parse(row["TipoRegistroOnline"].ToString()) : 0;
            classe.EmailSacado = row.Table.Columns.Contains("EmailSacado") ? row["EmailSacado"].ToString() : null;
            classe.TelefoneSacado = row.Table.Columns.Contains("TelefoneSacado") ? row["TelefoneSacado"].ToString() : null;
            return classe;
        }

        /// <summary>
        /// Produces the audit text for an insert, e.g. "Boleto '123' inserido." for document number
        /// 123; a null number leaves the quotes empty.
        /// </summary>
        private string getLogInsert(string numeroDocumento)
        {
            var log = new StringBuilder();
            log.Append("Boleto '" + numeroDocumento + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Compares only NumeroDocumento, Status and DataVencimento, adding one line per changed
        /// field and putting a heading with the new document number in front. Example: Status "A"
        /// changed to "B" alone gives "Boleto '123' alterado:\nStatus do boleto alterado de 'A'
        /// para 'B'.\n". With no differences the result is "".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Financeiro.Boletos OLD, SyriVia.Classes.AcessoDados.Financeiro.Boletos NEW)
        {
            var log = new StringBuilder();

            // String comparison is by value, so "" against null counts as a change; that case
            // arises when one side comes from FillClasse and the other is null.
            if (OLD.NumeroDocumento != NEW.NumeroDocumento)
                log.Append("NumeroDocumento do " + strItem.ToLower() + " alterado de '" + OLD.NumeroDocumento + "' para '" + NEW.NumeroDocumento + "'.\n");
            if (OLD.Status != NEW.Status)
                log.Append("Status do " + strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n");
            if (OLD.DataVencimento != NEW.DataVencimento)
                log.Append("DataVencimento do " + strItem.ToLower() + " alterado de '" + OLD.DataVencimento.ToString() + "' para '" + NEW.DataVencimento.ToString() + "'.\n");

            // The heading is inserted at position 0 only when some change was found, so an
            // unchanged update produces an empty log text rather than a bare heading.
            if (log.ToString() != "")
                log.Insert(0, strItem + " '" + NEW.NumeroDocumento + "' alterado:\n");

            return log.ToString();
        }

        /// <summary>
        /// Audit text for a delete, e.g. "Boleto '123' removido.", built from the number Delete
        /// read before removing the row.
        /// </summary>
        private string getLogDelete(string numeroDocumento)
        {
            var log = new StringBuilder();
            log.Append("Boleto '" + numeroDocumento + "' removido.");
            return log.ToString();
        }

    }
}
