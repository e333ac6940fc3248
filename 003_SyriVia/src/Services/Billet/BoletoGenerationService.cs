/*
 * Generates a boleto for one receivable. It loads and checks the receivable, payer, company and
 * chosen bank account or gateway, builds a local Boletos row, and reserves a number and inserts
 * that row before any external call. It then registers the boleto through a gateway, an online
 * bank registration, or local slip calculation. On success the row is updated with the provider's
 * identifiers. On failure the row is deleted, or kept with a recovery SQL file when the external
 * outcome is unknown or cleanup fails. One boleto instance and one BoletoContexto are shared and
 * mutated across all stages, and the retry helpers confirm each write by reselecting the row by
 * its GUID.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Billet;
using SyriVia.Models.Enums;
using SyriVia.Models.Funcoes;
using SyriVia.Services.Asaas;
using SyriVia.Services.Asaas.Requests;
using SyriVia.Services.Boletos;
using SyriVia.Services.TorveDor;
using SyriVia.Services.TorveDor.Requests;
using SyriVia.Services.Payments;
using SyriVia.Services.RegistrosOnlineBancarios;
using AcessoBancoCadastros = SyriVia.Classes.AcessoBanco.Cadastros;
using AcessoBancoFinanceiro = SyriVia.Classes.AcessoBanco.Financeiro;
using PagSeguroItem = SyriVia.Services.PagSeguro.Objetos.Charges.Item;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.Billet
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;

    public partial class BoletoGenerationService : IBoletoGenerationService
    {
        /// <summary>
        /// Optional sink for timing messages, called with a category and a message; when it is
        /// null, LogStage writes nothing.
        /// </summary>
        private readonly Action<string, string> _log;
        /// <summary>
        /// Bank code that turns on three behaviours: the bank-specific flag passed to
        /// BoletoNumberReservation.Next, the duplicate nosso número retry loop, and the sanity
        /// check on returned nosso número values.
        /// </summary>
        private const int CodigoBancoBradesco = 237;
        /// <summary>
        /// Largest digit count accepted for a nosso número returned for that bank.
        /// FormatPayerDocumentForStorage also uses this constant as its length test for
        /// 11-character documents.
        /// </summary>
        private const int BradescoNossoNumeroMaxDigits = 11;
        /// <summary>
        /// A returned nosso número equal to this value is treated as invalid, and the locally
        /// reserved number is kept instead.
        /// </summary>
        private const string BradescoNossoNumeroSentinela = "99999999999";
        /// <summary>
        /// Delay before each attempt in the retry helpers. There are four attempts: the first runs
        /// at once, then after 1 s, 3 s and 5 s, so a helper waits up to 9 s in total before giving
        /// up.
        /// </summary>
        private static readonly int[] PersistenceRetryDelaysMilliseconds = { 0, 1000, 3000, 5000 };

        /// <summary>
        /// Outcome of a retry helper: either success with the reselected row, or failure carrying
        /// the last error message seen across all attempts.
        /// </summary>
        private sealed class LocalPersistenceAttempt
        {
            public bool Success { get; private set; }

            public string Message { get; private set; }

            public Boletos PersistedBoleto { get; private set; }

            /// <summary>
            /// DeletePreliminaryBoletoAsync passes null here, because a successful delete leaves no
            /// row to return.
            /// </summary>
            public static LocalPersistenceAttempt CreateSuccess(Boletos persistedBoleto)
            {
                return new LocalPersistenceAttempt
                {
                    Success = true,
                    PersistedBoleto = persistedBoleto
                };
            }

            public static LocalPersistenceAttempt CreateFailure(string message)
            {
                return new LocalPersistenceAttempt
                {
                    Success = false,
                    Message = message
                };
            }
        }

        /// <summary>
        /// For callers without a logger; it behaves the same as passing null, which silences
        /// LogStage.
        /// </summary>
        public BoletoGenerationService() : this(null) { }
        public BoletoGenerationService(Action<string, string> log)
        {
            _log = log;
        }

        /// <summary>
        /// Runs the whole pipeline in order: context and origin checks, charge adjustment and
        /// boleto assembly, number reservation and local insert, external registration, then the
        /// final local update. Expected failures come back as a result with FailureStage,
        /// ExternalCreationState, LocalPersistenceCompleted and PersistencePending set, so the
        /// caller can tell whether a local row or external boleto may exist. Exceptions thrown by
        /// CarregarContexto, by the up-front due-date step or by the up-front MontarBoleto are not
        /// caught and propagate to the caller.
        /// </summary>
        public async Task<BoletoGenerationResult> GenerateAsync(BoletoGenerationRequest request, UsuarioBO usuario)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // EmpresaID is required because every lookup and the number reservation are scoped to
            // the user's company.
            if (usuario == null || !usuario.EmpresaID.HasValue) throw new InvalidOperationException("Usuario nao inicializado para geracao do boleto.");

            // The stopwatch is restarted after each LogStage call, so every logged duration covers
            // only its own stage.
            var totalWatch = Stopwatch.StartNew();
            var contexto = CarregarContexto(request, usuario);
            // ValidarOrigem reports problems as a result rather than throwing, so the check ends
            // generation before anything is written.
            var originValidation = ValidarOrigem(request, contexto);
            if (!originValidation.Success)
            {
                return originValidation;
            }

            // For own billing this stays an empty placeholder until the reservation callback
            // replaces it. It still gives the later checks on boleto.GUID and BoletoID an object
            // to read.
            var boleto = new Boletos();

            // Own billing is when the user's company is Utils.SyncEmpresaID. Its value comes from
            // NfseBillingStore, so its charge and boleto are built later, inside the reservation
            // callback.
            var ownBilling = Convert.ToInt32(usuario.EmpresaID) == Utils.SyncEmpresaID;
            if (!ownBilling)
            {
                var chargeAdjustment = BuildChargeAdjustment(request, contexto);
                // This may write a new due date to the receivable before the boleto exists; a
                // failure stops generation and reports the stage as a due-date adjustment.
                var dueDateUpdateResult = EnsureContaReceberDueDateAdjustment(contexto, chargeAdjustment, usuario);
                if (!dueDateUpdateResult.Success)
                {
                    dueDateUpdateResult.FailureStage = "Ajuste de vencimento";
                    return dueDateUpdateResult;
                }

                // MontarBoleto throws when no positive value can be found; outside own billing
                // that exception is not caught in this method.
                boleto = MontarBoleto(request, contexto, usuario, chargeAdjustment);
                // Values are truncated to column sizes before the insert, so overlong payer data
                // does not make the insert fail.
                NormalizeBoletoForPersistence(boleto);
            }

            // Set by TryReuseExistingBoleto when an existing boleto should be returned instead of
            // creating a new one; it is checked first after the reservation stage.
            BoletoGenerationResult reused = null;
            var dtBoletos = new AcessoBancoFinanceiro.Boletos(usuario);
            var recoveryService = new BoletoGenerationRecoveryService(usuario);
            ErrorComando insertResult = null;
            string persistenceMessage = null;

            LogStage(request.ContaReceberID, "Preparação", totalWatch);
            totalWatch.Restart();
            try
            {
                // Gateway origins outside own billing have no bank number to reserve, so the row
                // is inserted directly without going through BoletoNumberReservation.
                if (!ownBilling && contexto.ContaBancaria == null)
                {
                    insertResult = dtBoletos.Insert(ref boleto);
                }
                else
                {
                    // The reservation is keyed by company and bank account, using 0 when a gateway
                    // is the origin. Whatever the callback returns becomes insertResult, and any
                    // exception it throws is caught below and becomes persistenceMessage.
                    insertResult = BoletoNumberReservation.Execute(Convert.ToInt32(usuario.EmpresaID), contexto.ContaBancaria?.ContaBancariaID ?? 0, () =>
                    {
                        decimal? fiscalValue = null;
                        if (ownBilling)
                        {
                            // PrepareNewBoleto receives a reuse callback and a preparation
                            // callback. When it returns false, this callback returns null and
                            // nothing is inserted, so reused, if it was set, is returned after
                            // this stage.
                            if (!NfseBillingStore.PrepareNewBoleto(
                                    request.ContaReceberID,
                                    Convert.ToInt32(usuario.EmpresaID),
                                    () => TryReuseExistingBoleto(request, usuario, dtBoletos, ref reused),
                                    () =>
                                    {
                                        // The context is reloaded under the reservation, so the
                                        // availability check and the fiscal value use current
                                        // receivable data. The outer contexto is replaced, and
                                        // every later stage uses this fresh copy.
                                        contexto = CarregarContexto(request, usuario);
                                        // A settled or cancelled receivable, or one whose status
                                        // is not AReceber, aborts with an exception; the catch
                                        // below turns it into a failure message.
                                        if (contexto.ContaReceber.Quitado || contexto.ContaReceber.Cancelado == true || contexto.ContaReceber.Status != (int)ContasReceber.StatusConta.AReceber)
                                        {
                                            throw new InvalidOperationException("A cobrança não está disponível para emissão de boleto.");
                                        }

                                        // The fiscal value takes priority over the request value
                                        // and over CalcularValorDocumento, both in
                                        // BuildChargeAdjustment and in MontarBoleto.
                                        fiscalValue = NfseBillingStore.ResolveValue(contexto.Pessoa.PessoaID, contexto.ContaReceber.Valor, contexto.ContaReceber.Parcela);
                                    }))
                            {
                                return null;
                            }

                            var chargeAdjustment = BuildChargeAdjustment(request, contexto, fiscalValue);
                            var dueDateUpdateResult = EnsureContaReceberDueDateAdjustment(contexto, chargeAdjustment, usuario);
                            if (!dueDateUpdateResult.Success)
                            {
                                // Inside the callback a failure must throw rather than return a
                                // result, so the reservation is abandoned and the catch below
                                // records the message.
                                throw new InvalidOperationException(dueDateUpdateResult.Message);
                            }

                            boleto = MontarBoleto(request, contexto, usuario, chargeAdjustment, fiscalValue);
                            NormalizeBoletoForPersistence(boleto);
                        }

                        // Only bank-account origins get a reserved nosso número; gateway boletos
                        // keep the document number that MontarBoleto assigned.
                        if (contexto.ContaBancaria != null)
                        {
                            // Next receives the account's starting number and a flag telling it
                            // whether this is the bank with the 11-digit numbering rule.
                            boleto.NossoNumero = BoletoNumberReservation.Next(
                                Convert.ToInt32(usuario.EmpresaID),
                                contexto.ContaBancaria.ContaBancariaID,
                                contexto.ContaBancaria.NumeroIniciaBoleto,
                                contexto.CodigoBanco == CodigoBancoBradesco);
                        }

                        // The insert runs inside the callback right after the number is taken. A
                        // failed insert, or a missing ID or GUID, throws so that Execute's caller
                        // sees an exception instead of a half-done reservation.
                        var result = dtBoletos.Insert(ref boleto);
                        if (result?.Success != true || boleto.BoletoID <= 0 || !boleto.GUID.HasValue)
                        {
                            throw new InvalidOperationException(result?.Mensagem ?? "Não foi possível persistir a reserva do boleto.");
                        }

                        return result;
                    });
                }
                // A message is kept even when the insert succeeded, so a later failure can report
                // what the data layer said.
                if (!string.IsNullOrWhiteSpace(insertResult?.Mensagem))
                {
                    persistenceMessage = insertResult.Mensagem;
                }
            }
            catch (Exception ex)
            {
                // Clearing reused discards any reuse result found before a later step threw, so
                // the failure is reported instead of a stale boleto.
                insertResult = null;
                reused = null;
                persistenceMessage = ex.Message;
            }

            LogStage(request.ContaReceberID, "Numeração e inserção local", totalWatch);
            if (reused != null) return reused;
            // Nothing was inserted and the boleto has no identity, so there is no local row to
            // recover and a plain failure is returned.
            if (insertResult == null && !boleto.GUID.HasValue)
            {
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = persistenceMessage,
                    ExternalCreationState = BoletoExternalCreationState.NotAttempted,
                    FailureStage = "Preparação fiscal e reserva local"
                };
            }
            // An insert was attempted but did not confirm an ID and GUID. The data is saved as
            // recovery SQL, and the external call is never made.
            if (insertResult?.Success != true || boleto.BoletoID <= 0 || !boleto.GUID.HasValue)
            {
                var recoveryLog = await recoveryService.SaveAsync(boleto, null, "Inserção inicial", string.IsNullOrWhiteSpace(persistenceMessage) ? "Não foi possível inserir o boleto local antes da geração externa." : persistenceMessage);
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = AppendRecoveryMessage(string.IsNullOrWhiteSpace(persistenceMessage) ? "Não foi possível inserir o boleto local antes da geração externa." : persistenceMessage, recoveryLog),
                    BoletoGuid = boleto.GUID,
                    ExternalCreationState = BoletoExternalCreationState.NotAttempted,
                    LocalPersistenceCompleted = false,
                    PersistencePending = false,
                    FailureStage = "Inserção inicial",
                    RecoverySqlPath = recoveryLog?.FilePath
                };
            }

            totalWatch.Restart();
            BoletoGenerationResult generationResult;
            try
            {
                // Dispatch order: gateway, then online bank registration, then local calculation.
                // ValidarOrigem has already made sure that exactly one of gateway or bank account
                // is set.
                if (contexto.Gateway != null)
                {
                    generationResult = await GerarViaGatewayAsync(request, contexto, boleto);
                }
                else if (TemRegistroOnlineContaBancaria(contexto.ContaBancaria))
                {
                    generationResult = await GerarViaRegistroOnlineContaComRecuperacaoAsync(contexto, boleto, dtBoletos);
                }
                else
                {
                    generationResult = await GerarViaContaBancariaAsync(contexto, boleto);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping a generator marks creation as Unknown, because the
                // provider may have created the boleto before the failure surfaced.
                generationResult = new BoletoGenerationResult
                {
                    Success = false,
                    Message = ex.Message,
                    ExternalCreationState = BoletoExternalCreationState.Unknown
                };
            }
            LogStage(request.ContaReceberID, "Registro externo", totalWatch);

            if (generationResult == null)
            {
                // A null result is treated like an exception: whether the provider created the
                // boleto is unknown.
                generationResult = new BoletoGenerationResult
                {
                    Success = false,
                    Message = "O provedor não retornou o resultado da geração do boleto.",
                    ExternalCreationState = BoletoExternalCreationState.Unknown
                };
            }

            if (!generationResult.Success)
            {
                // A failing generator that left the state Unspecified is taken as NotCreated,
                // which allows the local row to be deleted below.
                if (generationResult.ExternalCreationState == BoletoExternalCreationState.Unspecified)
                {
                    generationResult.ExternalCreationState = BoletoExternalCreationState.NotCreated;
                }

                generationResult.BoletoID = boleto.BoletoID;
                generationResult.BoletoGuid = boleto.GUID;
                generationResult.LocalPersistenceCompleted = false;
                generationResult.FailureStage = generationResult.ExternalCreationState == BoletoExternalCreationState.Unknown
                    ? "Retorno externo incerto"
                    : "Geração no banco/gateway";

                // When the outcome is Unknown, the local row is kept rather than deleted so it can
                // be reconciled with the provider. The recovery SQL includes any provider id that
                // came back.
                if (generationResult.ExternalCreationState == BoletoExternalCreationState.Unknown)
                {
                    var recoveryLog = await recoveryService.SaveAsync(boleto, null, generationResult.FailureStage, generationResult.Message, generationResult.GuidBoleto);
                    generationResult.PersistencePending = true;
                    generationResult.RecoverySqlPath = recoveryLog?.FilePath;
                    generationResult.Message = AppendRecoveryMessage(generationResult.Message, recoveryLog);
                    return generationResult;
                }

                ErrorComando deleteResult;
                try
                {
                    // Known not created, so the preliminary row is removed. If the delete
                    // succeeds, BoletoID is cleared in the result to show that no local row
                    // remains.
                    deleteResult = dtBoletos.Delete(boleto.GUID.Value);
                    if (deleteResult?.Success == true)
                    {
                        generationResult.BoletoID = null;
                        generationResult.PersistencePending = false;
                        return generationResult;
                    }

                    generationResult.Message += $" Falha ao remover o boleto local: {deleteResult?.Mensagem ?? "erro não informado"}.";
                }
                catch (Exception ex)
                {
                    generationResult.Message += $" Falha ao remover o boleto local: {ex.Message}.";
                }

                // The delete failed, so the row still exists without an external boleto; a
                // recovery file is written and the result is marked PersistencePending.
                var cleanupRecoveryLog = await recoveryService.SaveAsync(boleto, null, "Limpeza após falha de geração", generationResult.Message, generationResult.GuidBoleto);
                generationResult.PersistencePending = true;
                generationResult.RecoverySqlPath = cleanupRecoveryLog?.FilePath;
                generationResult.Message = AppendRecoveryMessage(generationResult.Message, cleanupRecoveryLog);
                return generationResult;
            }

            // From here on the boleto exists externally. Any later failure must keep the local row
            // and set PersistencePending, never delete it.
            generationResult.ExternalCreationState = BoletoExternalCreationState.Created;
            // For bank 237, a returned number such as 123456789012 (12 digits) is rejected and the
            // reserved number is kept. A returned 00000012345 (11 digits) is used as it came.
            boleto.NossoNumero = ResolveNossoNumeroParaPersistencia(contexto.CodigoBanco, generationResult.NossoNumero, boleto.NossoNumero);
            // For bank-account origins the locally calculated digitable line replaces a returned
            // line that is missing or malformed.
            boleto.LinhaDigitavel = ResolveLinhaDigitavelParaPersistencia(contexto, boleto, generationResult);
            boleto.GUIDBoleto = Coalesce(generationResult.GuidBoleto, boleto.GUIDBoleto);
            // Link priority: the provider's link, then any existing link, then the internal print
            // link, which is built only for bank-account origins.
            boleto.Link = Coalesce(generationResult.LinkBoleto, boleto.Link, BuildInternalPrintLink(boleto.GUID, contexto.ContaBancaria != null));
            // Replaces the preliminary "GeracaoEmAndamento" status with the provider's status, or
            // "Gerado" when the provider returned none.
            boleto.Status = Coalesce(generationResult.Status, "Gerado");
            boleto.DataModifica = DateTime.Now;
            boleto.ModificaID = usuario.UserID;

            // Normalized again because values returned by the provider can be longer than the
            // column limits.
            NormalizeBoletoForPersistence(boleto);

            ErrorComando updateResult = null;
            string updateMessage = null;
            totalWatch.Restart();
            try
            {
                updateResult = dtBoletos.Update(boleto);
                if (!string.IsNullOrWhiteSpace(updateResult?.Mensagem))
                {
                    updateMessage = updateResult.Mensagem;
                }
            }
            catch (Exception ex)
            {
                updateMessage = ex.Message;
            }
            LogStage(request.ContaReceberID, "Persistência final", totalWatch);

            // The boleto exists externally but the local update failed, so the row is kept. The
            // recovery SQL captures the final values the row should hold.
            if (updateResult?.Success != true)
            {
                var failureMessage = string.IsNullOrWhiteSpace(updateMessage) ? "O boleto foi gerado externamente, mas não foi possível atualizar o registro local." : updateMessage;
                var recoveryLog = await recoveryService.SaveAsync(boleto, null, "Persistência final", failureMessage, generationResult.GuidBoleto);
                generationResult.Success = false;
                generationResult.Message = AppendRecoveryMessage(failureMessage, recoveryLog);
                generationResult.BoletoID = boleto.BoletoID;
                generationResult.BoletoGuid = boleto.GUID;
                generationResult.LocalPersistenceCompleted = false;
                generationResult.PersistencePending = true;
                generationResult.FailureStage = "Persistência final";
                generationResult.RecoverySqlPath = recoveryLog?.FilePath;
                return generationResult;
            }

            // Each result field falls back to what was persisted. The public link is resolved from
            // the row's GUID together with the chosen link.
            generationResult.BoletoID = boleto.BoletoID;
            generationResult.BoletoGuid = boleto.GUID;
            generationResult.GuidBoleto = Coalesce(generationResult.GuidBoleto, boleto.GUIDBoleto);
            generationResult.NossoNumero = boleto.NossoNumero;
            generationResult.LinhaDigitavel = Coalesce(generationResult.LinhaDigitavel, boleto.LinhaDigitavel);
            generationResult.LinkBoleto = PublicBilletUrlHelper.ResolvePublicUrl(boleto.GUID, Coalesce(generationResult.LinkBoleto, boleto.Link));
            generationResult.Status = Coalesce(generationResult.Status, boleto.Status);
            generationResult.DataVencimento = generationResult.DataVencimento ?? boleto.DataVencimento;
            generationResult.LocalPersistenceCompleted = true;
            generationResult.PersistencePending = false;
            return generationResult;
        }

        private void LogStage(int contaReceberId, string stage, Stopwatch watch)
        {
            // _log is read once into a local before the null check and the call. Output looks like
            // "ContaReceberID 42: Preparação em 153 ms.".
            var log = _log;
            if (log == null) return;

            log("BOLETOS/TEMPO", $"ContaReceberID {contaReceberId}: {stage} em {watch.Elapsed.TotalMilliseconds:F0} ms.");
        }

        /// <summary>
        /// Inserts the preliminary row without duplicating it. The row is reselected by GUID before
        /// and after each Insert, so an earlier attempt that did land despite reporting an error
        /// counts as success. After four attempts it fails with the last message seen from Insert
        /// or from its exception.
        /// </summary>
        private static async Task<LocalPersistenceAttempt> EnsurePreliminaryBoletoAsync(AcessoBancoFinanceiro.Boletos dtBoletos, Boletos boleto)
        {
            var lastMessage = "Não foi possível registrar o boleto internamente.";

            foreach (var delay in PersistenceRetryDelaysMilliseconds)
            {
                if (delay > 0) await Task.Delay(delay);

                var persisted = TrySelectByGuid(dtBoletos, boleto.GUID);
                if (persisted != null) return LocalPersistenceAttempt.CreateSuccess(persisted);

                try
                {
                    var result = dtBoletos.Insert(ref boleto);
                    if (!string.IsNullOrWhiteSpace(result?.Mensagem)) lastMessage = result.Mensagem;
                }
                catch (Exception ex)
                {
                    lastMessage = ex.Message;
                }

                persisted = TrySelectByGuid(dtBoletos, boleto.GUID);
                if (persisted != null) return LocalPersistenceAttempt.CreateSuccess(persisted);
            }

            return LocalPersistenceAttempt.CreateFailure(lastMessage);
        }

        /// <summary>
        /// Writes the final boleto fields and, when adjustedContaDueDate has a value, the
        /// receivable's due date, in one SQL transaction. Success is decided only by reselecting
        /// the row and comparing it through IsFinalPersistenceConfirmed, both before and after each
        /// attempt, so a write that already landed is not repeated.
        /// </summary>
        private static async Task<LocalPersistenceAttempt> FinalizeGeneratedBoletoAsync(Boletos boleto, DateTime? adjustedContaDueDate, UsuarioBO usuario, AcessoBancoFinanceiro.Boletos dtBoletos)
        {
            var lastMessage = "Não foi possível persistir os dados finais do boleto.";

            foreach (var delay in PersistenceRetryDelaysMilliseconds)
            {
                if (delay > 0) await Task.Delay(delay);

                var persisted = TrySelectByGuid(dtBoletos, boleto.GUID);
                if (IsFinalPersistenceConfirmed(persisted, boleto, adjustedContaDueDate, usuario))
                {
                    return LocalPersistenceAttempt.CreateSuccess(persisted);
                }

                try
                {
                    var connection = new Connection();
                    // XACT_ABORT plus TRY/CATCH roll back both updates if either fails. THROW
                    // 50001 or 50002 fires when an UPDATE touches anything other than exactly one
                    // row, so a missing boleto or receivable aborts the whole transaction.
                    connection.ComandoSQL.CommandText = @"
                        SET XACT_ABORT ON;
                        BEGIN TRY
                            BEGIN TRANSACTION;

                            UPDATE dbo.Boletos
                            SET NossoNumero = @NossoNumero,
                                LinhaDigitavel = @LinhaDigitavel,
                                GUIDBoleto = @GUIDBoleto,
                                Link = @Link,
                                Status = @Status,
                                DataVencimento = @DataVencimento,
                                ValorDocumento = @ValorDocumento,
                                ModificaID = @ModificaID,
                                DataModifica = @DataModifica
                            WHERE GUID = @GUID;

                            IF @@ROWCOUNT <> 1
                                THROW 50001, 'Boleto preliminar não encontrado para finalização.', 1;

                            IF @AtualizarVencimento = 1
                            BEGIN
                                UPDATE dbo.ContasReceber
                                SET DataVencimento = @DataVencimentoConta
                                WHERE ContaReceberID = @ContaReceberID;

                                IF @@ROWCOUNT <> 1
                                    THROW 50002, 'Conta a receber não encontrada para atualizar o vencimento.', 1;
                            END;

                            COMMIT TRANSACTION;
                        END TRY
                        BEGIN CATCH
                            IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                            THROW;
                        END CATCH;";
                    // Null NossoNumero and LinhaDigitavel are stored as empty strings, while null
                    // GUIDBoleto and Link become NULL; Status defaults to "Gerado" and
                    // DataModifica to the current time.
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@NossoNumero", boleto.NossoNumero ?? string.Empty));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@LinhaDigitavel", boleto.LinhaDigitavel ?? string.Empty));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@GUIDBoleto", (object)boleto.GUIDBoleto ?? DBNull.Value));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@Link", (object)boleto.Link ?? DBNull.Value));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@Status", boleto.Status ?? "Gerado"));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", boleto.DataVencimento));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDocumento", boleto.ValorDocumento ?? (object)DBNull.Value));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", boleto.ModificaID ?? (object)DBNull.Value));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@DataModifica", boleto.DataModifica ?? DateTime.Now));
                    // boleto.GUID.Value throws when GUID is null; the catch below turns that into
                    // lastMessage, and the attempt is retried.
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", boleto.GUID.Value));
                    // Sent as a bit: 1 only when an adjusted due date was supplied, which turns on
                    // the ContasReceber update in the batch.
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@AtualizarVencimento", adjustedContaDueDate.HasValue));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimentoConta", (object)adjustedContaDueDate ?? DBNull.Value));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", boleto.ContaReceberID));

                    var result = connection.ExecutaComando();
                    if (!string.IsNullOrWhiteSpace(result?.Mensagem)) lastMessage = result.Mensagem;
                }
                catch (Exception ex)
                {
                    lastMessage = ex.Message;
                }

                persisted = TrySelectByGuid(dtBoletos, boleto.GUID);
                if (IsFinalPersistenceConfirmed(persisted, boleto, adjustedContaDueDate, usuario))
                {
                    return LocalPersistenceAttempt.CreateSuccess(persisted);
                }
            }

            return LocalPersistenceAttempt.CreateFailure(lastMessage);
        }

        /// <summary>
        /// Treats an absent row as success, checking before and after each Delete. A row that is
        /// already gone succeeds at once, and one that outlives four delete attempts fails with the
        /// last message.
        /// </summary>
        private static async Task<LocalPersistenceAttempt> DeletePreliminaryBoletoAsync(AcessoBancoFinanceiro.Boletos dtBoletos, Guid boletoGuid)
        {
            var lastMessage = "Não foi possível remover o registro preliminar do boleto.";

            foreach (var delay in PersistenceRetryDelaysMilliseconds)
            {
                if (delay > 0) await Task.Delay(delay);

                if (TrySelectByGuid(dtBoletos, boletoGuid) == null)
                {
                    return LocalPersistenceAttempt.CreateSuccess(null);
                }

                try
                {
                    var result = dtBoletos.Delete(boletoGuid);
                    if (!string.IsNullOrWhiteSpace(result?.Mensagem)) lastMessage = result.Mensagem;
                }
                catch (Exception ex)
                {
                    lastMessage = ex.Message;
                }

                if (TrySelectByGuid(dtBoletos, boletoGuid) == null)
                {
                    return LocalPersistenceAttempt.CreateSuccess(null);
                }
            }

            return LocalPersistenceAttempt.CreateFailure(lastMessage);
        }

        /// <summary>
        /// Best-effort status write that stops at the first successful command. Failed results and
        /// exceptions are swallowed, and after four attempts it returns without telling the caller
        /// whether anything was written.
        /// </summary>
        private static async Task TrySetOperationalStatusAsync(Guid boletoGuid, string status)
        {
            foreach (var delay in PersistenceRetryDelaysMilliseconds)
            {
                if (delay > 0) await Task.Delay(delay);

                try
                {
                    var connection = new Connection();
                    connection.ComandoSQL.CommandText = @"UPDATE dbo.Boletos SET Status = @Status, DataModifica = GETDATE() WHERE GUID = @GUID;";
                    // Truncated to 50 characters, the same limit NormalizeBoletoForPersistence
                    // applies to Status.
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@Status", Truncate(status, 50)));
                    connection.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", boletoGuid));
                    var result = connection.ExecutaComando();
                    if (result?.Success == true) break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The row must exist with a positive ID. Each expected string field is compared only when
        /// the expected value is non-blank. When a due-date change is expected, the receivable is
        /// reloaded and only the date part is compared; a read error returns false, which makes the
        /// caller try again.
        /// </summary>
        private static bool IsFinalPersistenceConfirmed(Boletos persisted, Boletos expected, DateTime? adjustedContaDueDate, UsuarioBO usuario)
        {
            if (persisted == null || persisted.BoletoID <= 0) return false;
            if (!MatchesWhenExpected(expected.GUIDBoleto, persisted.GUIDBoleto)) return false;
            if (!MatchesWhenExpected(expected.NossoNumero, persisted.NossoNumero)) return false;
            if (!MatchesWhenExpected(expected.LinhaDigitavel, persisted.LinhaDigitavel)) return false;
            if (!MatchesWhenExpected(expected.Link, persisted.Link)) return false;
            if (!adjustedContaDueDate.HasValue) return true;

            try
            {
                var conta = new AcessoBancoFinanceiro.ContasReceber(usuario).SelectByID(expected.ContaReceberID);
                return conta != null && conta.DataVencimento.Date == adjustedContaDueDate.Value.Date;
            }
            catch
            {
                return false;
            }
        }

        private static bool MatchesWhenExpected(string expected, string actual)
        {
            // For example, expected " abc " matches actual "ABC", and a blank expected value
            // matches anything, including null.
            return string.IsNullOrWhiteSpace(expected) || string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the row only when it has a positive ID and exactly the requested GUID. A null
        /// GUID, a lookup exception or a mismatched row all give null, which callers read as "not
        /// persisted".
        /// </summary>
        private static Boletos TrySelectByGuid(AcessoBancoFinanceiro.Boletos dtBoletos, Guid? boletoGuid)
        {
            if (!boletoGuid.HasValue) return null;

            try
            {
                var persisted = dtBoletos.SelectByGUID(boletoGuid.Value);
                return persisted != null && persisted.BoletoID > 0 && persisted.GUID.HasValue && persisted.GUID.Value == boletoGuid.Value ? persisted : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the column size limits. Truncate turns null into an empty string, while
        /// TruncateNullable keeps null, so GUIDBoleto, Status, Descricao and Link can stay NULL.
        /// </summary>
        private static void NormalizeBoletoForPersistence(Boletos boleto)
        {
            if (boleto == null) return;

            boleto.NomeSacado = Truncate(boleto.NomeSacado, 255);
            boleto.CPFCNPJSacado = Truncate(boleto.CPFCNPJSacado, 50);
            boleto.EnderecoSacado = Truncate(boleto.EnderecoSacado, 255);
            boleto.NumeroSacado = Truncate(boleto.NumeroSacado, 255);
            boleto.ComplementoSacado = Truncate(boleto.ComplementoSacado, 255);
            boleto.BairroSacado = Truncate(boleto.BairroSacado, 255);
            boleto.CidadeSacado = Truncate(boleto.CidadeSacado, 100);
            boleto.EstadoSacado = Truncate(boleto.EstadoSacado, 2);
            boleto.CepSacado = Truncate(boleto.CepSacado, 15);
            boleto.NumeroDocumento = Truncate(boleto.NumeroDocumento, 255);
            boleto.NossoNumero = Truncate(boleto.NossoNumero, 100);
            boleto.LinhaDigitavel = Truncate(boleto.LinhaDigitavel, 255);
            boleto.GUIDBoleto = TruncateNullable(boleto.GUIDBoleto, 255);
            boleto.Status = TruncateNullable(boleto.Status, 50);
            boleto.Descricao = TruncateNullable(boleto.Descricao, 255);
            boleto.Link = TruncateNullable(boleto.Link, 255);
            boleto.EmailSacado = Truncate(boleto.EmailSacado, 255);
            boleto.TelefoneSacado = Truncate(boleto.TelefoneSacado, 255);
        }

        private static string Truncate(string value, int maxLength)
        {
            // For example, Truncate("SPX", 2) gives "SP" and Truncate(null, 2) gives "".
            var normalized = value ?? string.Empty;
            return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength);
        }

        private static string TruncateNullable(string value, int maxLength)
        {
            if (value == null) return null;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// The recovery file path wins over the recovery error. For example, "Erro X" with FilePath
        /// r.sql becomes "Erro X SQL de recuperação: r.sql"; a blank message is replaced by a
        /// generic failure text.
        /// </summary>
        private static string AppendRecoveryMessage(string message, BoletoGenerationRecoveryLogResult recovery)
        {
            var baseMessage = string.IsNullOrWhiteSpace(message) ? "Falha na geração do boleto." : message.Trim();
            if (!string.IsNullOrWhiteSpace(recovery?.FilePath))
            {
                return baseMessage + " SQL de recuperação: " + recovery.FilePath;
            }

            if (!string.IsNullOrWhiteSpace(recovery?.Error))
            {
                return baseMessage + " " + recovery.Error;
            }

            return baseMessage;
        }

        #region [ Contexto ]

        /// <summary>
        /// Every loaded record must belong to the user's company, otherwise an
        /// InvalidOperationException is thrown. The bank account and gateway are loaded only when
        /// their requested ID is positive, and CodigoBanco is derived from the account's bank, or 0
        /// when there is no account.
        /// </summary>
        private static BoletoContexto CarregarContexto(BoletoGenerationRequest request, UsuarioBO usuario)
        {
            var contaReceberBO = new AcessoBancoFinanceiro.ContasReceber(usuario);
            var pessoaBO = new AcessoBancoCadastros.Pessoas(usuario);
            var empresaBO = new AcessoBancoCadastros.Empresas(usuario);
            var contaBancariaBO = new AcessoBancoCadastros.ContasBancarias(usuario);
            var gatewayBO = new AcessoBancoCadastros.GatewayPagamentos(usuario);

            var contaReceber = contaReceberBO.SelectByID(request.ContaReceberID);
            if (contaReceber == null || contaReceber.EmpresaID != Convert.ToInt32(usuario.EmpresaID))
                throw new InvalidOperationException("Conta a receber nao encontrada para a empresa atual.");

            var pessoa = pessoaBO.SelectByID(contaReceber.PessoaID);
            if (pessoa == null) throw new InvalidOperationException("Sacado nao encontrado para a conta a receber informada.");

            var empresaAtual = empresaBO.SelectByID(Convert.ToInt32(usuario.EmpresaID));
            if (empresaAtual == null) throw new InvalidOperationException("Empresa nao encontrada para a geracao do boleto.");

            ContasBancarias contaBancaria = null;
            if (request.ContaBancariaID.HasValue && request.ContaBancariaID.Value > 0)
            {
                contaBancaria = contaBancariaBO.SelectByID(request.ContaBancariaID.Value);
                if (contaBancaria == null || contaBancaria.EmpresaID != Convert.ToInt32(usuario.EmpresaID))
                    throw new InvalidOperationException("Conta bancaria nao encontrada para a empresa atual.");
            }

            GatewayPagamentos gateway = null;
            if (request.GatewayPagamentoID.HasValue && request.GatewayPagamentoID.Value > 0)
            {
                gateway = gatewayBO.SelectByID(request.GatewayPagamentoID.Value);
                if (gateway == null || gateway.EmpresaID != Convert.ToInt32(usuario.EmpresaID))
                    throw new InvalidOperationException("Gateway nao encontrado para a empresa atual.");
            }

            return new BoletoContexto
            {
                ContaReceber = contaReceber,
                Pessoa = pessoa,
                Empresa = empresaAtual,
                ContaBancaria = contaBancaria,
                CodigoBanco = ResolveCodigoBancoContaBancaria(contaBancaria),
                Gateway = gateway
            };
        }

        /// <summary>
        /// Requires exactly one origin. When OrigemCobrancaTipo is given, it must name that origin
        /// ("ContaBancaria" or "Gateway", trimmed and case-insensitive). An account with online
        /// registration also needs TipoRegistroOnline above 0. Failure results leave
        /// ExternalCreationState at its default.
        /// </summary>
        private static BoletoGenerationResult ValidarOrigem(BoletoGenerationRequest request, BoletoContexto contexto)
        {
            var temConta = contexto.ContaBancaria != null;
            var temGateway = contexto.Gateway != null;

            if (temConta == temGateway)
            {
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = "Selecione exatamente uma origem de cobranca: conta bancaria ou gateway."
                };
            }

            if (!string.IsNullOrWhiteSpace(request.OrigemCobrancaTipo))
            {
                var origemInformada = request.OrigemCobrancaTipo.Trim();
                if (temConta && !origemInformada.Equals("ContaBancaria", StringComparison.OrdinalIgnoreCase))
                {
                    return new BoletoGenerationResult
                    {
                        Success = false,
                        Message = "A origem informada nao corresponde a conta bancaria selecionada."
                    };
                }

                if (temGateway && !origemInformada.Equals("Gateway", StringComparison.OrdinalIgnoreCase))
                {
                    return new BoletoGenerationResult
                    {
                        Success = false,
                        Message = "A origem informada nao corresponde ao gateway selecionado."
                    };
                }
            }

            if (temConta && contexto.ContaBancaria?.RegistroOnline == true && contexto.ContaBancaria.TipoRegistroOnline <= 0)
            {
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = "A conta bancaria esta com registro online ativo, mas sem provider configurado."
                };
            }

            return new BoletoGenerationResult { Success = true };
        }

        /// <summary>
        /// Base value priority: fiscalValue, then a positive request.ValorDocumento, then
        /// CalcularValorDocumento. The due date comes from the request unless it is
        /// default(DateTime), and the rates come from the request or else the payer's boleto
        /// defaults.
        /// </summary>
        private static BillingOverdueChargeAdjustment BuildChargeAdjustment(BoletoGenerationRequest request, BoletoContexto contexto, decimal? fiscalValue = null)
        {
            var ajusteValido = fiscalValue ?? (request.ValorDocumento > 0
                ? request.ValorDocumento
                : CalcularValorDocumento(contexto.ContaReceber, contexto.Pessoa, contexto.Empresa));
            var dataVencimentoAjuste = request.DataVencimento != default(DateTime) ? request.DataVencimento : contexto.ContaReceber.DataVencimento;

            return BillingOverdueChargeAdjustmentCalculator.Calculate(
                ajusteValido,
                dataVencimentoAjuste,
                contexto.ContaReceber.Parcela,
                request.PercentualJurosDiaAtraso ?? contexto.Pessoa.BoletoPercentualJurosDiaAtraso,
                request.PercentualMultaAtraso ?? contexto.Pessoa.BoletoPercentualMultaAtraso);
        }

        /// <summary>
        /// Does nothing when no due-date update is required or the dates already match by day.
        /// Otherwise it saves the new date and also updates the in-memory receivable, so
        /// MontarBoleto and later stages see the adjusted date.
        /// </summary>
        private static BoletoGenerationResult EnsureContaReceberDueDateAdjustment(BoletoContexto contexto, BillingOverdueChargeAdjustment chargeAdjustment, UsuarioBO usuario)
        {
            if (contexto?.ContaReceber == null || chargeAdjustment?.ShouldUpdateContaReceberDueDate != true)
            {
                return new BoletoGenerationResult { Success = true };
            }

            if (contexto.ContaReceber.DataVencimento.Date == chargeAdjustment.AdjustedDueDate.Date)
            {
                return new BoletoGenerationResult { Success = true };
            }

            var contaReceberBO = new AcessoBancoFinanceiro.ContasReceber(usuario);
            if (contaReceberBO.AtualizarDataVencimento(contexto.ContaReceber.ContaReceberID, chargeAdjustment.AdjustedDueDate))
            {
                contexto.ContaReceber.DataVencimento = chargeAdjustment.AdjustedDueDate;
                return new BoletoGenerationResult { Success = true };
            }

            return new BoletoGenerationResult
            {
                Success = false,
                Message = "Nao foi possivel atualizar o vencimento do lancamento para gerar o boleto."
            };
        }

        private static Boletos MontarBoleto(BoletoGenerationRequest request, BoletoContexto contexto, UsuarioBO usuario, BillingOverdueChargeAdjustment chargeAdjustment, decimal? fiscalValue = null)
        {
            // With an adjustment, the value, rates, interest, fine and due date all come from the
            // calculator, and the rates are zeroed for system purchases. Without one, each is
            // derived from the request or from the payer.
            var aplicarArredondamentoComercial = chargeAdjustment?.HasAdjustment == true;
            var valor = aplicarArredondamentoComercial
                ? chargeAdjustment.AdjustedValue
                : fiscalValue ?? (request.ValorDocumento > 0
                    ? request.ValorDocumento
                    : CalcularValorDocumento(contexto.ContaReceber, contexto.Pessoa, contexto.Empresa));

            // Any value at or below zero, including a zero fiscal value, aborts before a row is
            // built.
            if (valor <= 0)
                throw new InvalidOperationException("Nao existe valor valido para gerar o boleto.");

            var percentualJuros = aplicarArredondamentoComercial
                ? chargeAdjustment.IsSystemPurchase ? 0 : chargeAdjustment.AppliedDailyInterestPercent
                : request.PercentualJurosDiaAtraso ?? contexto.Pessoa.BoletoPercentualJurosDiaAtraso;
            var percentualMulta = aplicarArredondamentoComercial
                ? chargeAdjustment.IsSystemPurchase ? 0 : chargeAdjustment.AppliedFinePercent
                : request.PercentualMultaAtraso ?? contexto.Pessoa.BoletoPercentualMultaAtraso;
            // Values are floored to cents, not rounded. For example, 123.45 at 1% gives 1.2345,
            // times 100 is 123.45, floored to 123, so the result is 1.23.
            var juros = aplicarArredondamentoComercial ? chargeAdjustment.DailyInterestValue : Math.Floor(valor * (percentualJuros / 100m) * 100m) / 100m;
            var multa = aplicarArredondamentoComercial ? chargeAdjustment.FineValue : Math.Floor(valor * (percentualMulta / 100m) * 100m) / 100m;
            var vencimento = aplicarArredondamentoComercial
                ? chargeAdjustment.AdjustedDueDate
                : request.DataVencimento != default(DateTime) ? request.DataVencimento : contexto.ContaReceber.DataVencimento;
            // Document number priority: the trimmed request number, then the receivable's
            // NumeroLancamento, then the receivable ID as text.
            var numeroDocumento = !string.IsNullOrWhiteSpace(request.NumeroDocumento)
                ? request.NumeroDocumento.Trim()
                : !string.IsNullOrWhiteSpace(contexto.ContaReceber.NumeroLancamento)
                    ? contexto.ContaReceber.NumeroLancamento
                    : contexto.ContaReceber.ContaReceberID.ToString();

            var numeroDocumentoSeguro = numeroDocumento;
            var enderecoSacado = !string.IsNullOrWhiteSpace(request.Endereco) ? request.Endereco : contexto.Pessoa.Logradouro;
            // Bank-account boletos start with an empty nosso número, which GenerateAsync fills
            // from the reservation; gateway boletos reuse the document number.
            var nossoNumero = contexto.ContaBancaria != null ? string.Empty : numeroDocumentoSeguro;

            var boleto = new Boletos
            {
                EmpresaID = contexto.ContaReceber.EmpresaID,
                PessoaID = contexto.ContaReceber.PessoaID,
                NomeSacado = Coalesce(request.Sacado, contexto.Pessoa.RazaoSocial, contexto.Pessoa.NomeFantasia),
                CPFCNPJSacado = FormatPayerDocumentForStorage(request.Documento, contexto.Pessoa.CNPJCPF),
                EnderecoSacado = enderecoSacado ?? string.Empty,
                NumeroSacado = Coalesce(request.Numero, contexto.Pessoa.Numero),
                ComplementoSacado = Coalesce(request.Complemento, contexto.Pessoa.Complemento),
                BairroSacado = Coalesce(request.Bairro, contexto.Pessoa.Bairro),
                CidadeSacado = Coalesce(request.Cidade, contexto.Pessoa.Municipio),
                EstadoSacado = Coalesce(request.UF, contexto.Pessoa.UF),
                CepSacado = Coalesce(request.CEP, contexto.Pessoa.CEP),
                DataDocumento = DateTime.Today,
                DataVencimento = vencimento,
                NumeroDocumento = numeroDocumentoSeguro,
                ValorDocumento = valor,
                NossoNumero = nossoNumero,
                LinhaDigitavel = string.Empty,
                ComRegistro = true,
                ContaBancariaID = contexto.ContaBancaria?.ContaBancariaID,
                GatewayPagamentoID = contexto.Gateway?.GatewayPagamentoID,
                ContaReceberID = contexto.ContaReceber.ContaReceberID,
                ValorRecebidoRetorno = contexto.ContaReceber.ValorRecebidoRetorno,
                ValorAntigo = contexto.ContaReceber.ValorAntigo,
                PercentualJurosDiaAtraso = percentualJuros,
                ValorJurosDiaAtraso = juros,
                PercentualMultaAtraso = percentualMulta,
                ValorMultaAtraso = multa,
                PercentualDesconto = 0,
                ValorOutrosAcrescimos = 0,
                CadastroID = usuario.UserID.Value,
                ModificaID = usuario.UserID,
                DataModifica = DateTime.Now,
                Cancelado = false,
                Status = "GeracaoEmAndamento",
                Descricao = Coalesce(request.Instrucoes, contexto.ContaReceber.Descricao, contexto.ContaReceber.Parcela),
                Link = string.Empty,
                RegistroOnline = contexto.Gateway != null || TemRegistroOnlineContaBancaria(contexto.ContaBancaria),
                TipoRegistroOnline = contexto.Gateway != null
                    ? ResolverTipoRegistroOnline(contexto.Gateway.Tipo)
                    : TemRegistroOnlineContaBancaria(contexto.ContaBancaria) ? contexto.ContaBancaria.TipoRegistroOnline : 0,
                EmailSacado = Coalesce(request.Email, contexto.Pessoa.Email),
                TelefoneSacado = Coalesce(request.Telefone, contexto.Pessoa.Telefone, contexto.Pessoa.Celular),
                GUID = Guid.NewGuid(),
                GUIDBoleto = string.Empty
            };

            return boleto;
        }

        /// <summary>
        /// The request document is used only when its normalized form looks like a document: 11
        /// characters that are all digits, or 14 characters whose last two are digits. Otherwise
        /// the payer's stored document wins, with the request as fallback. For example, a
        /// normalized request of length 3 is ignored in favour of the payer's document.
        /// </summary>
        internal static string FormatPayerDocumentForStorage(string requestDocument, string personDocument)
        {
            var requestDigits = Utils.NormalizarDocumentoAlfanumerico(requestDocument);
            var requestLooksLikeDocument =
                (requestDigits.Length == BradescoNossoNumeroMaxDigits && requestDigits.All(char.IsDigit))
                || (requestDigits.Length == 14 && requestDigits.Skip(12).All(char.IsDigit));

            var sourceDocument = requestLooksLikeDocument
                ? requestDocument
                : Coalesce(personDocument, requestDocument);

            return Utils.FormatarDocumentoCpfCnpjAlfanumerico(sourceDocument);
        }

        #endregion

        #region [ Origens de geracao ]

        /// <summary>
        /// Makes no remote call: PrepararBoleto computes the slip data, and the result is wrapped
        /// in a completed task. An exception from PrepararBoleto reaches GenerateAsync's catch and
        /// is marked Unknown.
        /// </summary>
        private static async Task<BoletoGenerationResult> GerarViaContaBancariaAsync(BoletoContexto contexto, Boletos boleto)
        {
            var service = new BoletoBancarioService();
            var build = service.PrepararBoleto(contexto.Empresa, contexto.Pessoa, contexto.ContaBancaria, boleto);

            return await Task.FromResult(new BoletoGenerationResult
            {
                Success = true,
                Message = "Boleto bancario gerado com sucesso.",
                LinhaDigitavel = build.LinhaDigitavel,
                Barcode = build.Barcode,
                LinkBoleto = build.Link,
                NossoNumero = build.NossoNumero,
                DataVencimento = build.DataVencimento,
                Status = "Gerado",
                ExternalCreationState = BoletoExternalCreationState.Created
            });
        }

        private static async Task<BoletoGenerationResult> GerarViaRegistroOnlineContaAsync(BoletoContexto contexto, Boletos boleto)
        {
            var service = new RegistroOnlineBancarioService();
            // The remote result is mapped field by field. A failure is reported as NotCreated,
            // which lets GenerateAsync delete the local row, and a missing due date falls back to
            // the boleto's own.
            var result = await service.RegistrarAsync(new RegistrarBoletoBancoRequest
            {
                Empresa = contexto.Empresa,
                Sacado = contexto.Pessoa,
                ContaBancaria = contexto.ContaBancaria,
                CodigoBanco = contexto.CodigoBanco.ToString(),
                Boleto = boleto
            });

            return new BoletoGenerationResult
            {
                Success = result.Success,
                Message = result.Message,
                ExternalErrorCode = result.ExternalErrorCode,
                LinhaDigitavel = result.LinhaDigitavel,
                Barcode = result.Barcode,
                LinkBoleto = result.LinkBoleto,
                GuidBoleto = result.GuidBoleto,
                NossoNumero = result.NossoNumero,
                DataVencimento = result.DataVencimento ?? boleto.DataVencimento,
                Status = Coalesce(result.Status, result.Success ? "Gerado" : string.Empty),
                ExternalCreationState = result.Success
                    ? BoletoExternalCreationState.Created
                    : BoletoExternalCreationState.NotCreated
            };
        }

        /// <summary>
        /// The duplicate recovery loop runs only for accounts with TipoRegistroOnline 1 at bank
        /// 237; every other case makes a single attempt. After each failure, the policy decides
        /// whether to skip the blocked number, reserve the next one, save it to the local row and
        /// try again.
        /// </summary>
        private static async Task<BoletoGenerationResult> GerarViaRegistroOnlineContaComRecuperacaoAsync(BoletoContexto contexto, Boletos boleto, AcessoBancoFinanceiro.Boletos dtBoletos)
        {
            var shouldRetryEmailWaitingDuplicate = contexto?.ContaBancaria != null
                && contexto.ContaBancaria.TipoRegistroOnline == 1
                && contexto.CodigoBanco == CodigoBancoBradesco;

            if (!shouldRetryEmailWaitingDuplicate)
            {
                var simpleResult = await GerarViaRegistroOnlineContaAsync(contexto, boleto);
                simpleResult.GenerationAttemptCount = 1;
                return simpleResult;
            }

            // Kept for the limit-exceeded message, which reports both the first number and the
            // last number tried.
            var firstNossoNumero = boleto.NossoNumero;
            var ignoredNossoNumeros = new List<string>();
            var attemptCount = 0;

            while (true)
            {
                attemptCount++;
                var result = await GerarViaRegistroOnlineContaAsync(contexto, boleto);
                result.GenerationAttemptCount = attemptCount;
                // Each result gets its own copy of the list, so numbers added on later iterations
                // do not change results already built.
                result.IgnoredNossoNumeros = ignoredNossoNumeros.ToList();

                if (result.Success)
                {
                    if (ignoredNossoNumeros.Any())
                    {
                        var finalNossoNumero = Coalesce(result.NossoNumero, boleto.NossoNumero);
                        result.Message = BradescoDuplicateBoletoRecoveryPolicy.BuildSuccessMessage(finalNossoNumero, ignoredNossoNumeros);
                    }

                    return result;
                }

                // CanRetry receives the count of numbers already skipped, which is what bounds the
                // otherwise endless loop.
                if (!BradescoDuplicateBoletoRecoveryPolicy.CanRetry(result, ignoredNossoNumeros.Count))
                {
                    if (BradescoDuplicateBoletoRecoveryPolicy.IsDuplicateTitleError(result))
                    {
                        result.Message = BradescoDuplicateBoletoRecoveryPolicy.BuildLimitExceededMessage(
                            firstNossoNumero,
                            boleto.NossoNumero,
                            attemptCount,
                            result.Message);
                    }

                    return result;
                }

                var bloqueadoNossoNumero = boleto.NossoNumero;
                // A candidate that would exceed the 11-digit limit stops the loop with a message
                // rather than sending an invalid number.
                if (!BradescoDuplicateBoletoRecoveryPolicy.TryGetNextNossoNumero(bloqueadoNossoNumero, out var nextNossoNumero))
                {
                    result.Message = $"O Bradesco informou que o nosso número {bloqueadoNossoNumero} já está cadastrado, " +
                                     "mas não foi possível avançar a numeração dentro do limite de 11 dígitos.";
                    return result;
                }

                // The blocked number is recorded before the new reservation, so the error message
                // below also lists it if that reservation fails.
                ignoredNossoNumeros.Add(bloqueadoNossoNumero);

                try
                {
                    // Execute's return value is discarded. Next is given the candidate as a long
                    // and the bank flag, and the local row is updated before the next
                    // registration, so the row always holds the number about to be sent.
                    BoletoNumberReservation.Execute(boleto.EmpresaID, contexto.ContaBancaria.ContaBancariaID, () =>
                    {
                        boleto.NossoNumero = BoletoNumberReservation.Next(
                            boleto.EmpresaID,
                            contexto.ContaBancaria.ContaBancariaID,
                            contexto.ContaBancaria.NumeroIniciaBoleto,
                            true,
                            long.Parse(nextNossoNumero));
                        boleto.DataModifica = DateTime.Now;
                        NormalizeBoletoForPersistence(boleto);

                        var updateResult = dtBoletos.Update(boleto);
                        if (updateResult?.Success != true)
                            throw new InvalidOperationException(updateResult?.Mensagem ?? "Falha ao persistir a nova reserva.");
                        return updateResult;
                    });
                }
                catch (Exception ex)
                {
                    // The in-memory number is restored to the one last sent, because the new
                    // reservation could not be completed.
                    boleto.NossoNumero = bloqueadoNossoNumero;
                    result.IgnoredNossoNumeros = ignoredNossoNumeros.ToList();
                    result.Message = $"O Bradesco informou que o nosso número {bloqueadoNossoNumero} já está cadastrado, " +
                                     $"mas não foi possível preparar a nova tentativa com o número {nextNossoNumero}: {ex.Message}";
                    return result;
                }
            }
        }

        /// <summary>
        /// Selects the provider by gateway type. Unsupported types return NotCreated, so
        /// GenerateAsync deletes the local row instead of keeping it for recovery.
        /// </summary>
        private static async Task<BoletoGenerationResult> GerarViaGatewayAsync(BoletoGenerationRequest request, BoletoContexto contexto, Boletos boleto)
        {
            var tipoGateway = (GatewayTipo)contexto.Gateway.Tipo;

            switch (tipoGateway)
            {
                case GatewayTipo.Asaas:
                    return await GerarViaAsaasAsync(contexto, boleto);
                case GatewayTipo.TorveDor:
                    return await GerarViaTorveDorAsync(request, contexto, boleto);
                default:
                    return new BoletoGenerationResult
                    {
                        Success = false,
                        Message = "O gateway selecionado ainda nao possui emissao de boleto implementada no V2.",
                        ExternalCreationState = BoletoExternalCreationState.NotCreated
                    };
            }
        }

        #endregion

        #region [ Asaas / TorveDor ]

        /// <summary>
        /// Builds the request from the payer record rather than from the boleto's payer fields.
        /// Each output field is read from the top level or from a nested "boleto" object, and any
        /// exception is reported as Unknown, since the charge may already exist.
        /// </summary>
        private static async Task<BoletoGenerationResult> GerarViaAsaasAsync(BoletoContexto contexto, Boletos boleto)
        {
            try
            {
                var request = new CreatePaymentRequest
                {
                    NomeSistema = "SyncNFe",
                    UrlNotificacaoSistema = Utils.GetPaymentNotificationUrl((GatewayTipo)contexto.Gateway.Tipo, PagamentoTipo.BOLETO),
                    Cliente = new Clientes
                    {
                        NomeCompleto = Coalesce(contexto.Pessoa.RazaoSocial, contexto.Pessoa.NomeFantasia),
                        Documento = StringUtils.FiltraNumeros(contexto.Pessoa.CNPJCPF),
                        Email = contexto.Pessoa.Email ?? string.Empty,
                        Telefone = StringUtils.FiltraNumeros(contexto.Pessoa.Telefone ?? string.Empty),
                        Celular = StringUtils.FiltraNumeros(contexto.Pessoa.Celular ?? string.Empty)
                    },
                    EnderecoCliente = new ClientesEnderecos
                    {
                        Endereco = contexto.Pessoa.Logradouro ?? string.Empty,
                        Numero = contexto.Pessoa.Numero ?? string.Empty,
                        Complemento = contexto.Pessoa.Complemento ?? string.Empty,
                        Bairro = contexto.Pessoa.Bairro ?? string.Empty,
                        Cidade = contexto.Pessoa.Municipio ?? string.Empty,
                        UF = contexto.Pessoa.UF ?? string.Empty,
                        CEP = StringUtils.FiltraNumeros(contexto.Pessoa.CEP ?? string.Empty)
                    },
                    ItensPedido = new List<PagSeguroItem>
                    {
                        new PagSeguroItem
                        {
                            reference_id = boleto.ContaReceberID.ToString(),
                            name = StringUtils.Truncate(Coalesce(boleto.Descricao, boleto.NumeroDocumento), 100),
                            description = StringUtils.Truncate(Coalesce(boleto.Descricao, boleto.NumeroDocumento), 255),
                            quantity = 1,
                            unit_amount = Convert.ToInt32(Math.Round((boleto.ValorDocumento ?? 0m) * 100m, 0, MidpointRounding.AwayFromZero))
                        }
                    },
                    CredenciaisAsaas = new SyriVia.Services.Asaas.Requests.CredentialsRequest
                    {
                        AccessToken = contexto.Gateway.ApiKey ?? string.Empty,
                        Sandbox = contexto.Gateway.Sandbox,
                        WebhookAuthToken = contexto.Gateway.ApiSecret ?? string.Empty
                    },
                    CustomerIdAsaas = contexto.Pessoa.CodigoClienteASAAS,
                    ReferenciaPedido = BuildAsaasBoletoReference(contexto.ContaReceber, boleto.NumeroDocumento),
                    QuantidadeParcelas = 1,
                    DataVencimento = boleto.DataVencimento
                };

                var paymentResult = await new AsaasGateway().CriarPagamentoAsync(request, PagamentoTipo.BOLETO);
                // The gateway may return a JObject or any other object; anything else is
                // serialized and parsed back into a JObject so the lookups below work the same
                // way.
                var payment = paymentResult as JObject ?? JObject.Parse(JsonConvert.SerializeObject(paymentResult));

                return new BoletoGenerationResult
                {
                    Success = true,
                    Message = "Boleto gerado com sucesso via Asaas.",
                    LinhaDigitavel = payment["identificationField"]?.ToString() ?? payment["boleto"]?["identificationField"]?.ToString(),
                    Barcode = payment["barCode"]?.ToString() ?? payment["boleto"]?["barCode"]?.ToString(),
                    LinkBoleto = payment["bankSlipUrl"]?.ToString() ?? payment["invoiceUrl"]?.ToString(),
                    GuidBoleto = payment["id"]?.ToString(),
                    NossoNumero = payment["nossoNumero"]?.ToString() ?? payment["boleto"]?["nossoNumero"]?.ToString(),
                    Status = payment["status"]?.ToString(),
                    DataVencimento = boleto.DataVencimento,
                    ExternalCreationState = BoletoExternalCreationState.Created
                };
            }
            catch (Exception ex)
            {
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = ex.Message,
                    ExternalCreationState = BoletoExternalCreationState.Unknown
                };
            }
        }

        /// <summary>
        /// A "Compra do Sistema" installment uses the bare document number. Otherwise, for example,
        /// receivable 42 with NumeroLancamento "L-7" gives "CRec42|L-7"; Invariant keeps the number
        /// free of culture formatting.
        /// </summary>
        private static string BuildAsaasBoletoReference(ContasReceber conta, string numeroDocumento)
        {
            if (string.Equals(conta.Parcela?.Trim(), "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
            {
                return numeroDocumento;
            }

            return FormattableString.Invariant($"CRec{conta.ContaReceberID}|{Coalesce(conta.NumeroLancamento, numeroDocumento)}");
        }

        /// <summary>
        /// Uses the boleto's already normalized payer fields, and the local GUID as the reference.
        /// MaxOverdueDays comes from the account's PrazoVencimento when it is positive, else 29.
        /// Fine and interest percentages at or below zero are sent as 0.
        /// </summary>
        private static async Task<BoletoGenerationResult> GerarViaTorveDorAsync(BoletoGenerationRequest request, BoletoContexto contexto, Boletos boleto)
        {
            try
            {
                var gateway = new TorveDorGateway();
                var createChargeRequest = new CreateChargeRequest
                {
                    CredenciaisTorveDor = new SyriVia.Services.TorveDor.Requests.CredentialsRequest
                    {
                        AccessToken = contexto.Gateway.ApiKey ?? string.Empty,
                        Sandbox = contexto.Gateway.Sandbox
                    },
                    Description = Coalesce(boleto.Descricao, boleto.NumeroDocumento),
                    Reference = boleto.GUID?.ToString() ?? boleto.NumeroDocumento,
                    Amount = boleto.ValorDocumento ?? 0,
                    DueDate = boleto.DataVencimento,
                    PaymentInstallments = 1,
                    PaymentTypes = "AVULSO",
                    NotifyPayer = true,
                    NotificationUrl = string.Empty,
                    PayerName = boleto.NomeSacado ?? string.Empty,
                    PayerDocumentNumber = StringUtils.FiltraNumeros(boleto.CPFCNPJSacado ?? string.Empty),
                    PayerEmail = boleto.EmailSacado ?? string.Empty,
                    PayerPhone = StringUtils.FiltraNumeros(boleto.TelefoneSacado ?? string.Empty),
                    PayerAddressStreet = boleto.EnderecoSacado ?? string.Empty,
                    PayerAddressNumber = boleto.NumeroSacado ?? string.Empty,
                    PayerAddressComplement = boleto.ComplementoSacado ?? string.Empty,
                    PayerAddressNeighborhood = boleto.BairroSacado ?? string.Empty,
                    PayerAddressCity = boleto.CidadeSacado ?? string.Empty,
                    PayerAddressState = boleto.EstadoSacado ?? string.Empty,
                    PayerAddressPostcode = StringUtils.FiltraNumeros(boleto.CepSacado ?? string.Empty),
                    MaxOverdueDays = contexto.ContaBancaria?.PrazoVencimento > 0 ? contexto.ContaBancaria.PrazoVencimento : 29,
                    Fine = boleto.PercentualMultaAtraso > 0 ? boleto.PercentualMultaAtraso : 0m,
                    Interest = boleto.PercentualJurosDiaAtraso > 0 ? boleto.PercentualJurosDiaAtraso : 0m
                };

                var chargeResponse = await gateway.CriarPagamentoAsync(createChargeRequest);
                var charge = chargeResponse as JObject ?? JObject.Parse(JsonConvert.SerializeObject(chargeResponse));

                // Four paths with different casing are tried, because the payment may be nested
                // under Data or returned at the top level.
                var paymentToken = charge.SelectToken("Data.Payments[0]")
                    ?? charge.SelectToken("data.payments[0]")
                    ?? charge.SelectToken("Payments[0]")
                    ?? charge.SelectToken("payments[0]");

                // Without a payment object the charge may still have been created, so the outcome
                // is Unknown and the local row is kept.
                if (!(paymentToken is JObject payment))
                {
                    return new BoletoGenerationResult
                    {
                        Success = false,
                        Message = "Retorno do TorveDor nao contem o boleto gerado.",
                        ExternalCreationState = BoletoExternalCreationState.Unknown
                    };
                }

                return new BoletoGenerationResult
                {
                    Success = true,
                    Message = "Boleto gerado com sucesso via TorveDor.",
                    LinhaDigitavel = TorveDorLinhaDigitavel.Resolver(payment),
                    Barcode = payment["BarcodeNumber"]?.ToString(),
                    LinkBoleto = payment["Link"]?.ToString(),
                    GuidBoleto = payment["Guid"]?.ToString() ?? charge.SelectToken("Data.Guid")?.ToString(),
                    NossoNumero = payment["OurNumber"]?.ToString(),
                    Status = payment["Status"]?.ToString() ?? charge.SelectToken("Data.Status")?.ToString(),
                    DataVencimento = payment["DueDate"]?.Value<DateTime?>() ?? boleto.DataVencimento,
                    ExternalCreationState = BoletoExternalCreationState.Created
                };
            }
            catch (Exception ex)
            {
                return new BoletoGenerationResult
                {
                    Success = false,
                    Message = ex.Message,
                    ExternalCreationState = BoletoExternalCreationState.Unknown
                };
            }
        }

        #endregion

        #region [ Auxiliares ]

        /// <summary>
        /// The own company always bills the full value. A payer whose EmpresaOrigemID is the
        /// current company gets the ISS discount when NFSE is enabled; for example, 1000 at 5%
        /// becomes 950.
        /// </summary>
        private static decimal CalcularValorDocumento(ContasReceber conta, Pessoas pessoa, Empresas empresaAtual)
        {
            var valor = conta.Valor;

            if (empresaAtual.EmpresaID == Utils.SyncEmpresaID)
                return valor;

            if (pessoa.EmpresaOrigemID.HasValue && pessoa.EmpresaOrigemID.Value == empresaAtual.EmpresaID)
            {
                if (empresaAtual.NFSE && empresaAtual.NFSEDescontoISS > 0)
                    valor -= valor * (empresaAtual.NFSEDescontoISS / 100m);
            }

            return valor;
        }

        private static int ResolverTipoRegistroOnline(int gatewayTipo)
        {
            // Maps GatewayTipo.TorveDor to 11 and every other gateway type to 0.
            return gatewayTipo == (int)GatewayTipo.TorveDor ? 11 : 0;
        }

        private static bool TemRegistroOnlineContaBancaria(ContasBancarias contaBancaria)
        {
            return contaBancaria?.RegistroOnline == true;
        }

        /// <summary>
        /// Parses the digits of the bank's Codigo. It returns 0 when there is no account, no bank,
        /// no code, or when the digits don't parse to a positive int; for example, "033" gives 33.
        /// The bank lookup is made with a null user.
        /// </summary>
        private static int ResolveCodigoBancoContaBancaria(ContasBancarias contaBancaria)
        {
            if (contaBancaria == null) return 0;

            var bancosBO = new AcessoBancoCadastros.Bancos(null);
            var banco = bancosBO.SelectByID(contaBancaria.BancoID);
            if (!string.IsNullOrWhiteSpace(banco?.Codigo) && int.TryParse(Utils.FiltraNumeros(banco.Codigo), out var codigoBanco) && codigoBanco > 0)
                return codigoBanco;

            return 0;
        }

        private static string ResolveNossoNumeroParaPersistencia(int codigoBanco, string nossoNumeroGerado, string fallback)
        {
            // Only bank 237 checks the returned number: a blank one falls through to the general
            // rule, and an invalid one prefers the reserved fallback.
            if (codigoBanco == CodigoBancoBradesco)
            {
                var nossoNumeroGeradoDigits = Utils.FiltraNumeros(nossoNumeroGerado ?? string.Empty);
                if (IsNossoNumeroBradescoInvalido(nossoNumeroGeradoDigits))
                    return Coalesce(fallback, nossoNumeroGerado);
            }

            return Coalesce(nossoNumeroGerado, fallback);
        }

        private static string ResolveLinhaDigitavelParaPersistencia(BoletoContexto contexto, Boletos boleto, BoletoGenerationResult resultadoGeracao)
        {
            // The provider's line is preferred, with the boleto's current line as fallback.
            var linhaDigitavelOriginal = Coalesce(resultadoGeracao?.LinhaDigitavel, boleto?.LinhaDigitavel);

            if (contexto?.ContaBancaria == null)
                return linhaDigitavelOriginal;

            // The line is recalculated locally for every bank-account origin, even when the
            // returned line is valid; a calculation error gives an empty string.
            var linhaDigitavelLocalCalculada = BuildLinhaDigitavelLocal(contexto, boleto);

            // Se a linha retornada veio inválida, usa sempre a calculada local.
            if (IsLinhaDigitavelInvalida(linhaDigitavelOriginal))
                return Coalesce(linhaDigitavelLocalCalculada, linhaDigitavelOriginal);

            // A valid returned line is kept, and the local one is used only when the returned line
            // is blank.
            return Coalesce(linhaDigitavelOriginal, linhaDigitavelLocalCalculada);
        }

        /// <summary>
        /// A blank value is not invalid here; it has more than 11 digits or equals the sentinel to
        /// be rejected.
        /// </summary>
        private static bool IsNossoNumeroBradescoInvalido(string digits)
        {
            if (string.IsNullOrWhiteSpace(digits))
                return false;

            return digits.Length > BradescoNossoNumeroMaxDigits
                || string.Equals(digits, BradescoNossoNumeroSentinela, StringComparison.Ordinal);
        }

        private static string BuildLinhaDigitavelLocal(BoletoContexto contexto, Boletos boleto)
        {
            if (contexto?.ContaBancaria == null || contexto.Empresa == null || boleto == null)
                return string.Empty;

            try
            {
                var service = new BoletoBancarioService();
                var build = service.PrepararBoleto(contexto.Empresa, contexto.Pessoa, contexto.ContaBancaria, boleto);
                return build?.LinhaDigitavel ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsLinhaDigitavelInvalida(string linhaDigitavel)
        {
            // Invalid when there are fewer than 44 digits, or when all digits are the same. For
            // example, 47 zeros is invalid because only one distinct digit appears.
            var digits = Utils.FiltraNumeros(linhaDigitavel ?? string.Empty);

            if (string.IsNullOrWhiteSpace(digits))
                return true;

            if (digits.Length < 44)
                return true;

            var distinctCount = digits.Distinct().Count();
            return distinctCount == 1;
        }

        private static string BuildInternalPrintLink(Guid? boletoGuid, bool origemContaBancaria)
        {
            // Gateways supply their own links, so no internal print link is built for them.
            if (!origemContaBancaria)
            {
                return string.Empty;
            }

            return PublicBilletUrlHelper.BuildAbsolute(boletoGuid);
        }

        /// <summary>
        /// Returns the first non-blank value, or an empty string when there is none, so callers
        /// never receive null.
        /// </summary>
        private static string Coalesce(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        #endregion

        #region [ Contexto ]

        /// <summary>
        /// Holds the records loaded by CarregarContexto. EnsureContaReceberDueDateAdjustment
        /// mutates the receivable's due date in place, and GenerateAsync replaces the whole
        /// instance for own billing.
        /// </summary>
        private sealed class BoletoContexto
        {
            public ContasReceber ContaReceber { get; set; }
            public Pessoas Pessoa { get; set; }
            public Empresas Empresa { get; set; }
            public ContasBancarias ContaBancaria { get; set; }
            public int CodigoBanco { get; set; }
            public GatewayPagamentos Gateway { get; set; }
        }

        #endregion
    }
}
