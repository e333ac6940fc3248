using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Models.Enums;
using SyriVia.Services.Reactivation;
using SyriVia.Services.Commercial;
using AcessoBanco = SyriVia.Classes.AcessoBanco;

namespace SyriVia.Services.Payments;
using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;

public class PaymentSettlementService
{
    /// <summary>
    /// Result of ApplyGroupedSettlement. Success starts as true so that an outcome returned by one
    /// of its early exits, when nothing was attempted, does not fail the settlement transaction.
    /// Applied is true only when the call succeeded and at least one row was settled or normalized.
    /// </summary>
    private sealed class GroupedSettlementOutcome
    {
        public bool Executed { get; set; }
        public bool Applied { get; set; }
        public bool Success { get; set; } = true;
        public int Count { get; set; }
        public int NormalizedCount { get; set; }
        public string Message { get; set; }
    }
    /// <summary>
    /// Recipient constants hold semicolon-separated lists. JoinEmailRecipients splits, trims and
    /// deduplicates them when they are combined with customer addresses.
    /// </summary>
    private const string InternalSalesEmail = "suporte@valbevo.example;comercial@valbevo.example;financeiro@valbevo.example";
    private const string InternalFinanceEmail = "financeiro@valbevo.example";
    private const string CommercialEmail = "comercial@valbevo.example";
    private const string DefaultSenderEmail = "noreply@valbevo.example";
    private const string DefaultSenderName = "ValbeVo";
    /// <summary>
    /// Action codes are stored in the log's AcaoAplicada column. PaymentConfirmedAction and
    /// GatewayPaymentForAlreadySettledAction are also read back through ExistsSuccessfulAction, so
    /// changing their text stops earlier log rows from being recognised. ResolveAction returns the
    /// same literal as PaymentConfirmedAction, and the two must stay equal.
    /// </summary>
    private const string GatewayPaymentForAlreadySettledAction = "gateway_payment_for_already_settled_conta";
    private const string PaymentConfirmedAction = "pagamento_confirmado";
    private const string SettledPaymentStatePreservedAction = "estado_pago_preservado";
    private const string PreviouslyConfirmedPaymentStateRepairedAction = "estado_pagamento_confirmado_reparado";
    private const string AsaasBoletoLinkConflictAction = "divergencia_vinculo_boleto_asaas";
    /// <summary>
    /// All data-access objects and the training service are built from this single user in the
    /// constructor, so every read, write and log row in one instance runs under the same identity.
    /// </summary>
    private readonly UsuarioBO _usuario;
    private readonly AcessoBanco.Cadastros.Pessoas _dtPessoas;
    private readonly AcessoBanco.Cadastros.Empresas _dtEmpresas;
    private readonly AcessoBanco.Cadastros.Users _dtUsers;
    private readonly AcessoBanco.Cadastros.GatewayPagamentos _dtGatewayPagamentos;
    private readonly AcessoBanco.Financeiro.ContasReceber _dtContasReceber;
    private readonly AcessoBanco.Financeiro.Boletos _dtBoletos;
    private readonly AcessoBanco.Financeiro.PagamentoLogs _dtPagamentoLogs;
    private readonly AutomaticTrainingService _automaticTrainingService;

    /// <summary>
    /// Used by background callers that have no logged-in user; chains to the technical user built
    /// by CreateTechnicalUser.
    /// </summary>
    public PaymentSettlementService()
        : this(CreateTechnicalUser())
    {
    }

    public PaymentSettlementService(UsuarioBO usuario)
    {
        // A null user falls back to the technical user, so _usuario is never null after
        // construction and log rows always get a CadastroID and an IP fallback.
        _usuario = usuario ?? CreateTechnicalUser();
        _dtPessoas = new AcessoBanco.Cadastros.Pessoas(_usuario);
        _dtEmpresas = new AcessoBanco.Cadastros.Empresas(_usuario);
        _dtUsers = new AcessoBanco.Cadastros.Users(_usuario);
        _dtGatewayPagamentos = new AcessoBanco.Cadastros.GatewayPagamentos(_usuario);
        _dtContasReceber = new AcessoBanco.Financeiro.ContasReceber(_usuario);
        _dtBoletos = new AcessoBanco.Financeiro.Boletos(_usuario);
        _dtPagamentoLogs = new AcessoBanco.Financeiro.PagamentoLogs(_usuario);
        _automaticTrainingService = new AutomaticTrainingService(_usuario);
    }

    /// <summary>
    /// Guard order matters. Conflicts and deferred events are handled before any receivable is
    /// touched, and the duplicate and previous-confirmation checks must run before
    /// ApplyGatewayStatus overwrites the stored status they compare against.
    /// </summary>
    public async Task<PaymentSettlementResult> ApplyAsync(PaymentSettlementRequest request)
    {
        if (request == null)
        {
            return new PaymentSettlementResult { Success = false, Message = "Requisicao de liquidacao nao informada." };
        }

        // Missing parts are filled in on the caller's own request object so that later code can
        // dereference Status, Lookup and Payload without null checks.
        request.Status ??= new PaymentSettlementStatus();
        request.Lookup ??= new PaymentSettlementLookup();
        request.Payload ??= new JObject();

        var target = ResolveTarget(request);

        // A link conflict is logged with sucesso false and returned with the conflict text and the
        // matched receivable. Neither the receivable nor the boleto is written.
        if (target.LinkConflict != null)
        {
            await InsertStandaloneLogAsync(request.Envelope, request.GatewayTipo, request.PaymentType, target.MatchedConta, target.Boleto, AsaasBoletoLinkConflictAction, false, target.LinkConflict, request.Payload, request.Status);
            return new PaymentSettlementResult { Message = target.LinkConflict, Payload = request.Payload, MatchedConta = target.MatchedConta, Boleto = target.Boleto };
        }

        // The person id comes from the matched receivable, and the company id comes from the
        // resolved company first and the receivable second. When Preserve returns true the event
        // is kept for after reactivation and no log row is written here.
        if (SyriVia.Services.Reactivation.LegacyReactivationDeferredPayments.Preserve(request, target.MatchedConta?.PessoaID, target.Empresa?.EmpresaID ?? target.MatchedConta?.EmpresaID))
        {
            return new PaymentSettlementResult
            {
                Success = true,
                IgnoredWithoutLocalTarget = true,
                Message = "Evento preservado para processamento após a reativação.",
                Payload = request.Payload
            };
        }

        // Reached when no receivable was found or its id is zero or negative. The event is logged
        // as a successful "sem_vinculo_local" entry with whatever boleto was found.
        if (target.MatchedConta == null || target.MatchedConta.ContaReceberID <= 0)
        {
            await InsertStandaloneLogAsync(
                request.Envelope,
                request.GatewayTipo,
                request.PaymentType,
                null,
                target.Boleto,
                "sem_vinculo_local",
                true,
                "Pagamento valido, mas nenhum recebimento local foi localizado.",
                request.Payload,
                request.Status);

            // Success is false only for an Asaas boleto that arrives from CheckoutInitial or
            // Webhook. For example, an Asaas boleto reported by GatewayPolling, or a card payment
            // from any source, returns Success true.
            return new PaymentSettlementResult
            {
                Success = !IsAsaasBoleto(request.GatewayTipo, request.PaymentType) || request.Source is not (PaymentProcessingSource.CheckoutInitial or PaymentProcessingSource.Webhook),
                IgnoredWithoutLocalTarget = true,
                PaymentConfirmed = request.Status.PagamentoEfetuado,
                Message = "Pagamento recebido, mas nenhum recebimento local foi localizado.",
                Payload = request.Payload,
                Boleto = target.Boleto
            };
        }

        var appliedConta = target.MatchedConta;
        var boleto = target.Boleto;
        // The person and company resolved during target lookup are reused. Only missing ones are
        // loaded, the person by the receivable's PessoaID and the company by ResolveEmpresa.
        var pessoa = target.Pessoa ?? _dtPessoas.SelectByID(appliedConta.PessoaID);
        var empresa = target.Empresa ?? ResolveEmpresa(appliedConta, pessoa);
        // Without a gateway on the request, the first active gateway configured for the
        // receivable's company and the request's gateway type is used. This may be null, and
        // ApplyGatewayStatus then keeps the receivable's current gateway type.
        var gateway = request.Gateway ?? ResolveGatewayByConta(request.GatewayTipo, appliedConta);
        // Captured before ApplyGatewayStatus overwrites PagamentoGatewayStatus. The duplicate
        // checks compare the incoming status against it, and every log row below records it as
        // StatusAnterior.
        var previousStatus = appliedConta.PagamentoGatewayStatus;

        // For a polling or unknown source, a non-paid status on a receivable that is already
        // quitado must not wipe the confirmed payment data. The event is only logged, and the
        // result reports PaymentConfirmed true with the stored amount and date.
        if (ShouldPreserveSettledPaymentState(request.Source, appliedConta, request.Status))
        {
            await InsertProcessingLogAsync(
                appliedConta,
                boleto,
                request.PaymentType,
                request.Envelope,
                request.Status,
                previousStatus,
                SettledPaymentStatePreservedAction,
                true,
                "Conta j\u00e1 quitada. O status de uma cobran\u00e7a n\u00e3o paga n\u00e3o substituiu os dados do pagamento confirmado.",
                request.Payload,
                request.GatewayTipo);

            return new PaymentSettlementResult
            {
                Success = true,
                StatusChanged = false,
                PaymentConfirmed = true,
                SettledPaymentStatePreserved = true,
                Message = "Conta j\u00e1 quitada. O status de uma cobran\u00e7a n\u00e3o paga n\u00e3o substituiu os dados do pagamento confirmado.",
                Payload = request.Payload,
                MatchedConta = appliedConta,
                AppliedConta = appliedConta,
                Pessoa = pessoa,
                Empresa = empresa,
                Boleto = boleto,
                AppliedAmount = appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor,
                AppliedPaymentDate = appliedConta.DataQuitado
            };
        }

        // True only for asynchronous reconciliation sources when the receivable is already
        // quitado, the incoming status is paid, and a successful "pagamento_confirmado" log exists
        // for the same company, receivable, gateway type and external id. It bypasses the
        // duplicate-status skip and feeds CanUsePreviousPaymentConfirmation.
        var wasQuitado = IsAsynchronousReconciliationSource(request.Source) && appliedConta.Quitado && request.Status.PagamentoEfetuado && HasPreviouslyConfirmedSameGatewayPayment(request, appliedConta);
        // A notification is skipped as a duplicate when its internal status equals the stored one
        // and RequiresLocalPaymentRepair finds nothing missing, meaning the external id matches
        // and, for paid statuses, all settlement fields are filled.
        if (!wasQuitado && ShouldSkipDuplicateStatusUpdate(appliedConta, request.Status, previousStatus))
        {
            // Distinguishes a polling repeat of the very same payment, with the same status and
            // external id and no amount or date divergence, from other duplicates. It is reported
            // to the caller only and does not change the log.
            var alreadyProcessed = IsAlreadyProcessedSameGatewayPayment(request, appliedConta, previousStatus);
            await InsertProcessingLogAsync(
                appliedConta,
                boleto,
                request.PaymentType,
                request.Envelope,
                request.Status,
                previousStatus,
                "no_op_duplicate_status",
                true,
                "Notifica\u00e7\u00e3o duplicada. Nenhuma a\u00e7\u00e3o aplicada.",
                request.Payload,
                request.GatewayTipo);

            return new PaymentSettlementResult
            {
                Success = true,
                DuplicateStatus = true,
                AlreadyProcessedSameGatewayPayment = alreadyProcessed,
                StatusChanged = false,
                PaymentConfirmed = appliedConta.Quitado,
                Message = "Notifica\u00e7\u00e3o recebida sem altera\u00e7\u00e3o. O status j\u00e1 havia sido processado.",
                Payload = request.Payload,
                MatchedConta = appliedConta,
                AppliedConta = appliedConta,
                Pessoa = pessoa,
                Empresa = empresa,
                Boleto = boleto,
                AppliedAmount = appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor,
                AppliedPaymentDate = appliedConta.DataQuitado
            };
        }

        // A paid notification for a receivable that is already quitado and has a prior
        // confirmation log is accepted without a new settlement, provided the amount differs by no
        // more than 0.01 and the payment day matches the stored one.
        if (CanUsePreviousPaymentConfirmation(request.Source, appliedConta, request.Status, wasQuitado))
        {
            // Repair is needed when the stored gateway type or gateway status differs from the
            // incoming ones, or when RequiresLocalPaymentRepair finds a missing external id,
            // settlement flag, settler, date or received amount.
            var repairPreviouslyConfirmedState = RequiresPreviouslyConfirmedPaymentRepair(appliedConta, request.Status, gateway?.Tipo ?? request.GatewayTipo);

            if (repairPreviouslyConfirmedState)
            {
                // Fields are restored on the receivable. Existing QuitadoID and DataQuitado are
                // kept, and only missing ones are filled from the current user and the reported
                // payment date.
                ApplyGatewayStatus(appliedConta, gateway, request.PaymentType, request.Status);
                appliedConta.PagamentoGateway = gateway?.Tipo ?? request.GatewayTipo;
                appliedConta.Status = 1;
                appliedConta.Quitado = true;
                appliedConta.QuitadoID = appliedConta.QuitadoID ?? (int?)(_usuario?.UserID ?? Utils.SyncUserIDSistema);
                appliedConta.DataQuitado = appliedConta.DataQuitado ?? request.Status.PaymentDate ?? DateTime.Now;
                // Received amount: the reported paid amount when positive, else the stored
                // received amount when positive, else the face value. For example, PaidAmount
                // null, stored 0 and Valor 120 gives 120, while PaidAmount 150 gives 150.
                appliedConta.ValorRecebidoRetorno = request.Status.PaidAmount > 0 ? request.Status.PaidAmount.Value : (appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor);

                // The repair is written outside the settlement transaction used further down. A
                // failed write is logged with sucesso false and returned as Success false.
                var repairConta = _dtContasReceber.UpdateCheckoutGateway(appliedConta);
                if (!repairConta.Success)
                {
                    var repairError = string.IsNullOrWhiteSpace(repairConta.Mensagem) ? "Não foi possível restaurar os dados do pagamento já confirmado." : repairConta.Mensagem;
                    await InsertProcessingLogAsync(appliedConta, boleto, request.PaymentType, request.Envelope, request.Status, previousStatus, "erro_reparo_pagamento_confirmado", false, repairError, request.Payload, request.GatewayTipo);
                    return new PaymentSettlementResult { Success = false, Message = repairError, Payload = request.Payload, MatchedConta = appliedConta, AppliedConta = appliedConta, Pessoa = pessoa, Empresa = empresa, Boleto = boleto };
                }

                if (boleto != null && boleto.BoletoID > 0)
                {
                    UpdateBoleto(boleto, request.Status);
                }
            }

            // The message tells the caller whether the gateway data was rewritten or the event was
            // a plain repeat. The action code logged alongside follows the same choice.
            var duplicateMessage = repairPreviouslyConfirmedState
                ? "Pagamento já confirmado anteriormente. Os dados do gateway foram restaurados sem nova baixa."
                : "Pagamento já confirmado anteriormente. Nenhuma nova baixa foi aplicada.";

            await InsertProcessingLogAsync(
                appliedConta,
                boleto,
                request.PaymentType,
                request.Envelope,
                request.Status,
                previousStatus,
                repairPreviouslyConfirmedState ? PreviouslyConfirmedPaymentStateRepairedAction : "no_op_duplicate_status",
                true,
                duplicateMessage,
                request.Payload,
                request.GatewayTipo);

            return new PaymentSettlementResult
            {
                Success = true,
                DuplicateStatus = true,
                StatusChanged = repairPreviouslyConfirmedState,
                PaymentConfirmed = true,
                AlreadyProcessedSameGatewayPayment = true,
                PreviouslyConfirmedPaymentStateRepaired = repairPreviouslyConfirmedState,
                Message = duplicateMessage,
                Payload = request.Payload,
                MatchedConta = appliedConta,
                AppliedConta = appliedConta,
                Pessoa = pessoa,
                Empresa = empresa,
                Boleto = boleto,
                AppliedAmount = request.Status.PaidAmount > 0 ? request.Status.PaidAmount.Value : (appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor),
                AppliedPaymentDate = request.Status.PaymentDate ?? appliedConta.DataQuitado
            };
        }

        // Only GatewayPolling reaches this branch. It handles a paid report on a receivable that
        // is already quitado but that did not qualify above, for example because no prior
        // confirmation log exists or the amount or day diverges. Nothing is written to the
        // receivable, and the event is flagged for manual checking.
        if (IsGatewayPaymentForAlreadySettledConta(request, appliedConta))
        {
            // Looks for an earlier log row with the same action, gateway type and external id so
            // that the message can say whether the occurrence was already recorded. A new log row
            // is written in both cases.
            var repeatedGatewayPayment = HasAlreadyLoggedGatewayPaymentForAlreadySettledConta(request, appliedConta);
            var repeatedMessage = repeatedGatewayPayment
                ? "Pagamento recebido pelo gateway para conta já quitada anteriormente. Ocorrência já registrada para análise."
                : "Pagamento recebido pelo gateway para conta j\u00e1 quitada anteriormente. Validar se houve recebimento duplicado.";

            await InsertProcessingLogAsync(
                appliedConta,
                boleto,
                request.PaymentType,
                request.Envelope,
                request.Status,
                previousStatus,
                GatewayPaymentForAlreadySettledAction,
                true,
                repeatedMessage,
                request.Payload,
                request.GatewayTipo);

            return new PaymentSettlementResult
            {
                Success = true,
                StatusChanged = false,
                PaymentConfirmed = false,
                GatewayPaymentForAlreadySettledConta = true,
                RepeatedGatewayPaymentForAlreadySettledConta = repeatedGatewayPayment,
                Message = repeatedMessage,
                Payload = request.Payload,
                MatchedConta = appliedConta,
                AppliedConta = appliedConta,
                Pessoa = pessoa,
                Empresa = empresa,
                Boleto = boleto,
                AppliedAmount = request.Status.PaidAmount > 0 ? request.Status.PaidAmount.Value : (appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor),
                AppliedPaymentDate = request.Status.PaymentDate ?? appliedConta.DataQuitado
            };
        }

        var appliedToNextInstallment = false;
        var duplicatePaymentWithoutTarget = false;

        if (appliedConta == null || appliedConta.ContaReceberID <= 0)
        {
            appliedConta = target.MatchedConta;
        }

        // The person is reloaded when it is missing or belongs to someone other than the
        // receivable's PessoaID, so that e-mails and CRM updates go to the receivable's own payer.
        if (pessoa == null || pessoa.PessoaID != appliedConta.PessoaID)
        {
            if (appliedConta.PessoaID > 0)
            {
                pessoa = _dtPessoas.SelectByID(appliedConta.PessoaID);
            }
        }

        // The company is re-resolved when missing or when it has no valid id, using the same
        // person-first priority as ResolveEmpresa.
        if (empresa == null || empresa.EmpresaID <= 0 || appliedConta.EmpresaID != (target.MatchedConta?.EmpresaID ?? appliedConta.EmpresaID))
        {
            empresa = ResolveEmpresa(appliedConta, pessoa);
        }

        // Taken before Quitado is set below. It separates a first confirmation from a repeat for
        // cancellation clearing, grouped settlement, e-mails, the realtime notice, the action code
        // and the message.
        var wasPreviouslyQuitado = appliedConta.Quitado;

        // Gateway type, external id, internal status and status message are copied onto the
        // receivable before the settlement fields, so the same UpdateCheckoutGateway call persists
        // both.
        ApplyGatewayStatus(appliedConta, gateway, request.PaymentType, request.Status);

        // Only a paid status settles. Status 1 together with Quitado, QuitadoID, DataQuitado and a
        // positive received amount is exactly what RequiresLocalPaymentRepair checks for later.
        // Existing settler and date are not replaced.
        if (request.Status.PagamentoEfetuado)
        {
            appliedConta.Quitado = true;
            appliedConta.QuitadoID = appliedConta.QuitadoID ?? (int?)(_usuario?.UserID ?? Utils.SyncUserIDSistema);
            appliedConta.DataQuitado = appliedConta.DataQuitado ?? request.Status.PaymentDate ?? DateTime.Now;
            appliedConta.Status = 1;
            appliedConta.ValorRecebidoRetorno = request.Status.PaidAmount > 0 ? request.Status.PaidAmount.Value : (appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor);
        }

        // The first confirmation of a receivable clears any cancellation flags. A receivable that
        // was already quitado keeps its cancellation fields as they are.
        NormalizeCancellationAfterSettlement(
            appliedConta,
            request.Status.PagamentoEfetuado,
            wasPreviouslyQuitado);

        // Failures inside the scope are recorded in transactionError and transactionAction instead
        // of being thrown. Each later step runs only while no error is set, and Complete is
        // reached only when all steps succeeded.
        ErrorComando resultadoConta = null;
        ErrorComando resultadoBoleto = null;
        var groupedSettlement = new GroupedSettlementOutcome();
        string transactionError = null;
        string transactionAction = null;
        try
        {
            using (var transaction = Connection.BeginSharedSerializableTransactionScope())
            {
                resultadoConta = _dtContasReceber.UpdateCheckoutGateway(appliedConta);
                // Zero affected rows counts as a failure, just like a failed command, so an update
                // that matched no row does not let the boleto and grouped steps run.
                if (resultadoConta == null || !resultadoConta.Success || resultadoConta.LinhasAfetadas <= 0)
                {
                    var contaError = resultadoConta == null || string.IsNullOrWhiteSpace(resultadoConta.Mensagem) ? "Não foi possível atualizar a conta a receber." : resultadoConta.Mensagem;
                    transactionError = contaError;
                    transactionAction = "erro_update_conta";
                }

                if (transactionError == null && boleto != null && boleto.BoletoID > 0)
                {
                    // The boleto is written only when one is linked with a positive id. Its
                    // failure, including zero affected rows, leaves the scope uncompleted.
                    resultadoBoleto = UpdateBoleto(boleto, request.Status);
                    if (resultadoBoleto == null || !resultadoBoleto.Success || resultadoBoleto.LinhasAfetadas <= 0)
                    {
                        var boletoError = resultadoBoleto == null || string.IsNullOrWhiteSpace(resultadoBoleto.Mensagem) ? "Não foi possível atualizar o boleto da quitação." : resultadoBoleto.Mensagem;
                        transactionError = boletoError;
                        transactionAction = "erro_update_boleto";
                    }
                }

                if (transactionError == null)
                {
                    // Grouped settlement runs inside the same scope, so a failure there is treated
                    // like a failed receivable update. ApplyGroupedSettlement itself returns an
                    // untouched, successful outcome when grouping does not apply.
                    groupedSettlement = ApplyGroupedSettlement(appliedConta, request.Status, wasPreviouslyQuitado);
                    if (!groupedSettlement.Success)
                    {
                        var groupedError = string.IsNullOrWhiteSpace(groupedSettlement.Message) ? "Não foi possível aplicar a baixa das mensalidades agrupadas." : groupedSettlement.Message;
                        transactionError = groupedError;
                        transactionAction = "erro_baixa_agrupada";
                    }
                }

                if (transactionError == null)
                {
                    transaction.Complete();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the scope or its steps replaces an earlier recorded error. The
            // exception text is appended to a fixed prefix and logged under
            // "erro_transacao_quitacao".
            transactionError = "Não foi possível concluir a quitação de forma atômica. " + ex.Message;
            transactionAction = "erro_transacao_quitacao";
        }

        // On any transaction failure the event is logged with sucesso false and returned as
        // Success false, and no e-mail, CRM update or realtime notice is sent.
        if (transactionError != null)
        {
            await InsertProcessingLogAsync(
                appliedConta,
                boleto,
                request.PaymentType,
                request.Envelope,
                request.Status,
                previousStatus,
                transactionAction,
                false,
                transactionError,
                request.Payload,
                request.GatewayTipo);

            return new PaymentSettlementResult
            {
                Success = false,
                Message = transactionError,
                Payload = request.Payload,
                MatchedConta = appliedConta,
                AppliedConta = appliedConta,
                Pessoa = pessoa,
                Empresa = empresa,
                Boleto = boleto
            };
        }

        var emailWarning = string.Empty;
        // Activation e-mails depend only on the source and the "Compra do Sistema" parcel, not on
        // the payment status. A pending boleto or Pix checkout still triggers them, with the
        // payment link taken from the payload.
        if (request.Source == PaymentProcessingSource.CheckoutInitial && string.Equals(appliedConta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
        {
            emailWarning = await SafeRunAsync(() => SendCheckoutActivationEmailsAsync(request.PaymentType, appliedConta, pessoa, empresa, request.Payload), emailWarning);
        }

        // Follow-up actions run only for a first confirmation. A purchase receivable also updates
        // later due days, trainings and CRM before the welcome e-mails, while any other parcel
        // gets the monthly receipt e-mail.
        if (request.Status.PagamentoEfetuado && !wasPreviouslyQuitado)
        {
            if (string.Equals(appliedConta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
            {
                ApplyFirstInstallmentConclusion(pessoa, empresa);
                emailWarning = await SafeRunAsync(() => SendPurchasePaidEmailsAsync(appliedConta, pessoa, empresa), emailWarning);
            }
            else
            {
                emailWarning = await SafeRunAsync(() => SendMonthlyPaidEmailAsync(appliedConta, pessoa, request.PaymentType), emailWarning);
            }

            await PublishFinancialRealtimeAsync(appliedConta, pessoa, empresa);
        }
        else if (!request.Status.CompraValidada)
        {
            if (string.Equals(appliedConta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
            {
                emailWarning = await SafeRunAsync(() => SendPurchaseRejectedEmailAsync(appliedConta, pessoa, empresa, request.Status, request.Payload), emailWarning);
            }
            else
            {
                emailWarning = await SafeRunAsync(() => SendMonthlyRejectedEmailAsync(appliedConta, pessoa, request.Status, request.Payload), emailWarning);
            }
        }

        // For a first confirmation ResolveAction yields "pagamento_confirmado". That logged value
        // is what HasPreviouslyConfirmedSameGatewayPayment searches for on later polling runs.
        var action = ResolveAction(request.Status, wasPreviouslyQuitado, appliedToNextInstallment, duplicatePaymentWithoutTarget);
        var resultMessage = BuildResultMessage(appliedConta, request.Status, wasPreviouslyQuitado, appliedToNextInstallment, duplicatePaymentWithoutTarget);
        // The grouped-settlement summary and any e-mail warning are appended with single spaces,
        // so one message carries the full outcome into both the log row and the result.
        if (!string.IsNullOrWhiteSpace(groupedSettlement.Message))
        {
            resultMessage = $"{resultMessage} {groupedSettlement.Message}";
        }
        if (!string.IsNullOrWhiteSpace(emailWarning))
        {
            resultMessage = $"{resultMessage} {emailWarning}";
        }
        await InsertProcessingLogAsync(
            appliedConta,
            boleto,
            request.PaymentType,
            request.Envelope,
            request.Status,
            previousStatus,
            action,
            true,
            resultMessage,
            request.Payload,
            request.GatewayTipo);

        // StatusChanged is true on every path that reaches this point, including a status-only
        // update that did not settle anything.
        return new PaymentSettlementResult
        {
            Success = true,
            DuplicateStatus = false,
            StatusChanged = true,
            PaymentConfirmed = request.Status.PagamentoEfetuado,
            Message = resultMessage,
            Payload = request.Payload,
            AppliedToNextInstallment = appliedToNextInstallment,
            DuplicatePaymentWithoutTarget = duplicatePaymentWithoutTarget,
            MatchedConta = appliedConta,
            AppliedConta = appliedConta,
            Pessoa = pessoa,
            Empresa = empresa,
            Boleto = boleto,
            AppliedAmount = appliedConta.ValorRecebidoRetorno > 0 ? appliedConta.ValorRecebidoRetorno : appliedConta.Valor,
            AppliedPaymentDate = appliedConta.DataQuitado,
            GroupedSettlementApplied = groupedSettlement.Applied,
            GroupedSettlementCount = groupedSettlement.Count,
            GroupedSettlementNormalizedCount = groupedSettlement.NormalizedCount,
            GroupedSettlementMessage = groupedSettlement.Message
        };
    }

    /// <summary>
    /// Carrier for ResolveTarget and ResolveAsaasBoletoTarget. A non-null LinkConflict makes
    /// ApplyAsync log the conflict and stop before any write.
    /// </summary>
    internal sealed class TargetResolution
    {
        public ContasReceber MatchedConta { get; set; }
        public Boletos Boleto { get; set; }
        public Pessoas Pessoa { get; set; }
        public Empresas Empresa { get; set; }
        public string LinkConflict { get; set; }
    }

    /// <summary>
    /// Asaas boletos always take the external-id route, even when it finds nothing. Asaas Pix takes
    /// it only when a boleto row carries the external id, because requireBoleto is set, and
    /// otherwise falls through to the generic lookup.
    /// </summary>
    private TargetResolution ResolveTarget(PaymentSettlementRequest request)
    {
        var asaasBoleto = IsAsaasBoleto(request.GatewayTipo, request.PaymentType);
        if (asaasBoleto || IsAsaasPix(request.GatewayTipo, request.PaymentType))
        {
            // The request's receivable is offered as a fallback only for CheckoutInitial, where
            // the external id may not yet be stored on any row.
            var checkoutConta = request.Source == PaymentProcessingSource.CheckoutInitial ? request.MatchedConta : null;
            var asaasTarget = ResolveAsaasBoletoTarget(request.Status.ExternalId, checkoutConta, requireBoleto: !asaasBoleto);

            if (asaasBoleto || asaasTarget.Boleto != null)
            {
                if (asaasTarget.MatchedConta == null || asaasTarget.LinkConflict != null)
                {
                    return asaasTarget;
                }

                // The request's person and company are reused only when they belong to the
                // receivable the external id actually points to. Otherwise they are loaded for
                // that receivable.
                if (asaasTarget.MatchedConta.ContaReceberID == request.MatchedConta?.ContaReceberID)
                {
                    asaasTarget.Pessoa = request.Pessoa;
                    asaasTarget.Empresa = request.Empresa;
                }

                asaasTarget.Pessoa ??= _dtPessoas.SelectByID(asaasTarget.MatchedConta.PessoaID);
                asaasTarget.Empresa ??= ResolveEmpresa(asaasTarget.MatchedConta, asaasTarget.Pessoa);

                return asaasTarget;
            }
        }

        // Generic lookup order. The boleto comes from the request, then from Lookup.BoletoGuid,
        // then from Lookup.GuidBoleto. The receivable comes from the request, then its id, then
        // the gateway GUID, then the entry number, then the found boleto's ContaReceberID.
        var matchedConta = request.MatchedConta;
        var boleto = request.Boleto;

        if (boleto == null && request.Lookup.BoletoGuid.HasValue)
        {
            boleto = _dtBoletos.SelectByGUID(request.Lookup.BoletoGuid.Value);
        }

        if (boleto == null && !string.IsNullOrWhiteSpace(request.Lookup.GuidBoleto))
        {
            boleto = _dtBoletos.SelectByGUIDBoleto(request.Lookup.GuidBoleto);
        }

        if (matchedConta == null && request.Lookup.ContaReceberId.HasValue)
        {
            matchedConta = _dtContasReceber.SelectByID(request.Lookup.ContaReceberId.Value);
        }

        if (matchedConta == null && !string.IsNullOrWhiteSpace(request.Lookup.PagamentoGatewayGuid))
        {
            matchedConta = _dtContasReceber.SelectByPagamentoGatewayGUID(request.Lookup.PagamentoGatewayGuid);
        }

        if (matchedConta == null && !string.IsNullOrWhiteSpace(request.Lookup.NumeroLancamento))
        {
            matchedConta = _dtContasReceber.SelectByNumeroLancamento(request.Lookup.NumeroLancamento);
        }

        if ((matchedConta == null || matchedConta.ContaReceberID <= 0) && boleto != null && boleto.ContaReceberID > 0)
        {
            matchedConta = _dtContasReceber.SelectByID(boleto.ContaReceberID);
        }

        // For boleto payments without a boleto, the latest boleto of the found receivable is used
        // so that its status and payment date are updated too.
        if (boleto == null && matchedConta != null && matchedConta.ContaReceberID > 0 && request.PaymentType == PagamentoTipo.BOLETO)
        {
            boleto = _dtBoletos.SelectLatestByContaReceberID(matchedConta.ContaReceberID);
        }

        var pessoa = request.Pessoa;
        if (pessoa == null && matchedConta != null && matchedConta.PessoaID > 0)
        {
            pessoa = _dtPessoas.SelectByID(matchedConta.PessoaID);
        }

        // The company is null when neither a person nor a receivable with a company id was found.
        var empresa = request.Empresa ?? ResolveEmpresa(matchedConta, pessoa);

        return new TargetResolution
        {
            MatchedConta = matchedConta,
            Boleto = boleto,
            Pessoa = pessoa,
            Empresa = empresa
        };
    }

    internal static bool IsAsaasBoleto(int gatewayTipo, PagamentoTipo paymentType)
    {
        return gatewayTipo == (int)GatewayTipo.Asaas && paymentType == PagamentoTipo.BOLETO;
    }

    internal static bool IsAsaasPix(int gatewayTipo, PagamentoTipo paymentType)
    {
        return gatewayTipo == (int)GatewayTipo.Asaas && paymentType == PagamentoTipo.PIX;
    }

    /// <summary>
    /// Resolves a target by gateway payment id. A blank id returns an empty target, which
    /// ApplyAsync treats as having no local receivable. With requireBoleto set, an id unknown to
    /// boletos returns a target with no receivable, and ResolveTarget then uses the generic lookup.
    /// </summary>
    internal TargetResolution ResolveAsaasBoletoTarget(
        string externalId,
        ContasReceber checkoutConta = null,
        bool requireBoleto = false)
    {
        var target = new TargetResolution();
        if (string.IsNullOrWhiteSpace(externalId))
        {
            return target;
        }

        var normalizedExternalId = externalId.Trim();
        var boletos = _dtBoletos.SelectForSettlementByGatewayPaymentId(normalizedExternalId);
        // When several boleto rows share the external id, the first one is used, and the conflict
        // check below makes sure they all point to the same receivable.
        target.Boleto = boletos.FirstOrDefault();

        if (requireBoleto && target.Boleto == null)
        {
            return target;
        }

        var settlementLinks = _dtContasReceber.SelectSettlementLinksByGatewayPaymentId(normalizedExternalId);
        // Ambiguity is a conflict when boleto rows point to different receivables, or, with no
        // boleto, when more than one receivable link carries the id. For example, two links to
        // receivables 10 and 12 with no boleto give a conflict.
        if ((target.Boleto != null && boletos.Any(boleto => boleto.ContaReceberID != target.Boleto.ContaReceberID)) ||
            (target.Boleto == null && settlementLinks.Count > 1))
        {
            target.LinkConflict = "O ID do boleto do Asaas está vinculado a mais de um título. Baixa pendente de conferência.";
            return target;
        }

        // The receivable id comes from the boleto, else from the single receivable link. With
        // none, the checkout receivable is used as is, and it may be null.
        int? contaId = target.Boleto?.ContaReceberID ?? (settlementLinks.Count == 1 ? settlementLinks[0].contaReceberId : null);
        target.MatchedConta = contaId.HasValue ? _dtContasReceber.SelectByID(contaId.Value) : checkoutConta;

        // Links are value tuples, so FirstOrDefault yields one with quitado false when no match
        // exists. Testing quitado therefore also covers the not-found case.
        var settledLink = settlementLinks.FirstOrDefault(link => link.quitado && link.contaReceberId != contaId);
        if (settledLink.quitado)
        {
            // For example, if the boleto points to receivable 12 while link 10 for the same id is
            // already quitado, the settlement is held for checking.
            target.LinkConflict = $"O ID do boleto do Asaas já consta quitado no título {settledLink.contaReceberId}. Baixa pendente de conferência.";
        }
        else if (checkoutConta != null && contaId.HasValue && contaId.Value != checkoutConta.ContaReceberID)
        {
            target.LinkConflict = $"O ID retornado pelo Asaas já está vinculado ao título {contaId.Value}. Baixa pendente de conferência.";
        }

        return target;
    }

    /// <summary>
    /// The gateway type is kept when no gateway was resolved, and the external id is only replaced
    /// by a non-blank one. Status code and status message are always overwritten, even with empty
    /// values.
    /// </summary>
    private void ApplyGatewayStatus(ContasReceber conta, GatewayPagamentos gateway, PagamentoTipo paymentType, PaymentSettlementStatus status)
    {
        conta.PagamentoGateway = gateway?.Tipo ?? conta.PagamentoGateway;
        if (!string.IsNullOrWhiteSpace(status.ExternalId))
        {
            conta.PagamentoGatewayGUID = status.ExternalId;
        }
        conta.PagamentoGatewayStatus = status.StatusInterno;
        conta.PagamentoGatewayStatusMensagem = status.StatusMensagem;
        conta.FormaPagamento = ResolveFormaPagamento(conta.FormaPagamento, paymentType, gateway?.Tipo ?? conta.PagamentoGateway);
    }


    /// <summary>
    /// Runs only on a confirmed payment for a receivable that was not quitado before. A receivable
    /// cancelled earlier then loses its cancellation flag, settler and date.
    /// </summary>
    internal static void NormalizeCancellationAfterSettlement(
        ContasReceber conta,
        bool paymentConfirmed,
        bool wasQuitado)
    {
        if (conta == null || !paymentConfirmed || wasQuitado)
        {
            return;
        }

        conta.Cancelado = false;
        conta.CanceladoID = null;
        conta.DataCancelado = null;
    }
    private ContasReceber ResolveNextOpenContaReceber(ContasReceber conta)
    {
        return conta == null || !conta.ContaOrigemID.HasValue
            ? null
            : _dtContasReceber.SelectNextOpenByContaOrigemID(conta.ContaOrigemID.Value, conta.ContaReceberID);
    }

    /// <summary>
    /// Settles other monthly receivables of the same payer for the due month of this one. It
    /// applies only to a first paid confirmation of a non-purchase parcel whose payer appears in a
    /// payer grouping.
    /// </summary>
    private GroupedSettlementOutcome ApplyGroupedSettlement(ContasReceber conta, PaymentSettlementStatus status, bool wasQuitado)
    {
        var outcome = new GroupedSettlementOutcome();
        if (conta == null || conta.PessoaID <= 0 || status == null || !status.PagamentoEfetuado || wasQuitado)
        {
            return outcome;
        }

        if (string.Equals(conta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
        {
            return outcome;
        }

        if (!_dtContasReceber.ExistsPessoaPagadoraAgrupamento(conta.PessoaID))
        {
            return outcome;
        }

        // Uses the same settler and date fallbacks as ApplyAsync. These are normally already set
        // on the receivable because ApplyAsync fills them before the transaction starts.
        var quitadoID = conta.QuitadoID ?? _usuario?.UserID ?? Utils.SyncUserIDSistema;
        var dataQuitado = conta.DataQuitado ?? status.PaymentDate ?? DateTime.Now;
        // The query works by person, the receivable id, and the year and month of the receivable's
        // due date. A null result is reported as failure with count zero.
        var result = _dtContasReceber.UpdateQuitadoAgrupadoPorPagador(
            conta.PessoaID,
            conta.ContaReceberID,
            conta.DataVencimento.Year,
            conta.DataVencimento.Month,
            quitadoID,
            dataQuitado);

        outcome.Executed = true;
        outcome.Success = result != null && result.Success;
        outcome.Count = result?.SettledCount ?? 0;
        outcome.NormalizedCount = result?.NormalizedCount ?? 0;
        // For example, SettledCount 2 and NormalizedCount 0 give Applied true and the message "2
        // mensalidade(s) quitada(s) e 0 mensalidade(s) normalizada(s)". Zero and zero leave
        // Message null, so ApplyAsync appends nothing.
        outcome.Applied = outcome.Success && (outcome.Count > 0 || outcome.NormalizedCount > 0);

        if (!outcome.Success)
        {
            var detail = result == null || string.IsNullOrWhiteSpace(result.Mensagem)
                ? "erro não informado"
                : result.Mensagem;
            outcome.Message = "A baixa agrupada por pagador não foi aplicada. Detalhe: " + detail;
            return outcome;
        }

        if (outcome.Count > 0 || outcome.NormalizedCount > 0)
        {
            outcome.Message = "Baixa agrupada aplicada: " + outcome.Count.ToString() + " mensalidade(s) quitada(s) e " + outcome.NormalizedCount.ToString() + " mensalidade(s) normalizada(s).";
        }

        return outcome;
    }

    /// <summary>
    /// The person's origin company takes priority over the receivable's own EmpresaID. When neither
    /// has a positive id, the result is null.
    /// </summary>
    private Empresas ResolveEmpresa(ContasReceber conta, Pessoas pessoa)
    {
        if (pessoa != null && pessoa.EmpresaOrigemID is > 0)
        {
            return _dtEmpresas.SelectByID(pessoa.EmpresaOrigemID.Value);
        }

        if (conta?.EmpresaID > 0)
        {
            return _dtEmpresas.SelectByID(conta.EmpresaID);
        }

        return null;
    }

    /// <summary>
    /// Among the company's gateways of the requested type, the active one with the lowest id is
    /// chosen. A null list from the data layer is treated as empty and gives null.
    /// </summary>
    private GatewayPagamentos ResolveGatewayByConta(int gatewayTipo, ContasReceber conta)
    {
        if (conta == null || conta.EmpresaID <= 0)
        {
            return null;
        }

        var gateways = _dtGatewayPagamentos.SelectListByTipo(conta.EmpresaID, gatewayTipo) ?? [];
        return gateways
            .Where(item => item != null && item.Ativo)
            .OrderBy(item => item.GatewayPagamentoID)
            .FirstOrDefault();
    }

    /// <summary>
    /// After a first purchase payment, the person's later installments get the recurring due day
    /// derived from today's receivable calendar. Trainings and the CRM update need a known company.
    /// </summary>
    private void ApplyFirstInstallmentConclusion(Pessoas pessoa, Empresas empresa)
    {
        if (pessoa == null || pessoa.PessoaID <= 0)
        {
            return;
        }

        // This write runs after the settlement transaction, so a failure here does not undo the
        // settlement.
        _dtContasReceber.AtualizarDiaVencimentoProximasParcelas(pessoa.PessoaID, SaleReceivableCalendar.LegacyRecurringDueDay(ReceivableCalendar.Today));
        if (empresa != null)
        {
            _automaticTrainingService.EnsureAutomaticTrainingsByCompanyId(empresa.EmpresaID, "Treinamento inserido pelo pagamento aprovado");
            MarkCommercialSale(pessoa, empresa);
        }
    }


    /// <summary>
    /// Records the sale in the commercial CRM with status 10 and the paid flag, using the company's
    /// own contact data before the person's.
    /// </summary>
    private void MarkCommercialSale(Pessoas pessoa, Empresas empresa)
    {
        try
        {
            var comercialService = new CommercialCrmService(_usuario);
            comercialService.EnsureLeadAndAttendance(new CommercialCrmSource
            {
                PessoaID = pessoa?.PessoaID > 0 ? pessoa.PessoaID : null,
                EmpresaID = empresa?.EmpresaID > 0 ? empresa.EmpresaID : null,
                Cliente = FirstNonEmpty(empresa?.RazaoSocial, empresa?.NomeFantasia, pessoa?.NomeContato),
                Telefone = FirstNonEmpty(empresa?.Telefone, empresa?.Celular),
                CNPJCPF = empresa?.CNPJ,
                Email = empresa?.EmailContato,
                CidadeUF = BuildCityUf(empresa),
                Origem = "Venda Web",
                StatusComercial = 10,
                Pago = true,
                Vendedor = empresa?.Vendedor,
                Observacao = "Venda atualizada pelo pagamento aprovado.",
                DataAtendimento = DateTime.Now,
                AllowCreateLead = false,
                OverrideFinalStatus = true,
                RegistrarAtendimento = true
            });
        }
        catch
        {
            // Nao bloqueia checkout nem pagamento caso o CRM/comercial esteja temporariamente indisponivel.
        }
    }

    /// <summary>
    /// Returns "City - UF" when both parts are present, otherwise whichever one is non-blank
    /// (trimmed), or an empty string.
    /// </summary>
    private static string BuildCityUf(Empresas empresa)
    {
        if (empresa == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(empresa.NomeMunicipio) && !string.IsNullOrWhiteSpace(empresa.UF))
        {
            return $"{empresa.NomeMunicipio.Trim()} - {empresa.UF.Trim()}";
        }

        return FirstNonEmpty(empresa.NomeMunicipio, empresa.UF);
    }

    /// <summary>
    /// The raw gateway status is preferred over the internal message. The payment date is set only
    /// for paid statuses, and external id, link and typeable line are replaced only by non-blank
    /// values, so stored ones survive partial notifications.
    /// </summary>
    private ErrorComando UpdateBoleto(Boletos boleto, PaymentSettlementStatus status)
    {
        boleto.Status = !string.IsNullOrWhiteSpace(status.RawStatus) ? status.RawStatus : status.StatusMensagem;
        if (status.PagamentoEfetuado)
        {
            boleto.DataPagamento = status.PaymentDate ?? DateTime.Now;
        }
        if (!string.IsNullOrWhiteSpace(status.ExternalId))
        {
            boleto.GUIDBoleto = status.ExternalId;
        }
        if (!string.IsNullOrWhiteSpace(status.PaymentLink))
        {
            boleto.Link = status.PaymentLink;
        }
        if (!string.IsNullOrWhiteSpace(status.BoletoLine))
        {
            boleto.LinhaDigitavel = status.BoletoLine;
        }
        return _dtBoletos.Update(boleto);
    }

    /// <summary>
    /// Publishes "habilitation-paid" for a purchase parcel and "monthly-paid" otherwise. Without a
    /// company with a positive id nothing is published and a completed task is returned.
    /// </summary>
    private static Task PublishFinancialRealtimeAsync(ContasReceber conta, Pessoas pessoa, Empresas empresa)
    {
        if (conta == null || empresa == null || empresa.EmpresaID <= 0)
        {
            return Task.CompletedTask;
        }

        var isHabilitation = string.Equals(conta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase);
        return PaymentRealtimeNotificationBridge.PublishAsync(new PaymentRealtimeNotification
        {
            EmpresaID = empresa.EmpresaID,
            PessoaID = pessoa?.PessoaID,
            ContaReceberID = conta.ContaReceberID,
            Type = isHabilitation ? "habilitation-paid" : "monthly-paid"
        });
    }

    /// <summary>
    /// Needs both a company and a person, plus a user for that company. A new recovery GUID is
    /// stored for the user before the body is built, so the link in the e-mail matches the stored
    /// value.
    /// </summary>
    private async Task SendCheckoutActivationEmailsAsync(PagamentoTipo paymentType, ContasReceber conta, Pessoas pessoa, Empresas empresa, JObject payload)
    {
        if (empresa == null || pessoa == null)
        {
            return;
        }

        var user = _dtUsers.SelectByEmpresaID(empresa.EmpresaID);
        if (user == null || user.UserID <= 0)
        {
            return;
        }

        var recoverGuid = Guid.NewGuid();
        _dtUsers.UpdateRecuperar(recoverGuid, user.UserID);

        // The body is chosen by payment type. Boleto links come from invoiceUrl then bankSlipUrl,
        // and Pix links from invoiceUrl then link. Amounts use pt-BR currency formatting, and any
        // other type gets the plain activation body.
        var body = paymentType == PagamentoTipo.BOLETO
            ? EnviarEmail.FormatoEmailClienteAtivacaoBoleto(recoverGuid, empresa, conta.DataCadastro, conta.DataVencimento, conta.Valor.ToString("C2", new CultureInfo("pt-BR")), payload["invoiceUrl"]?.ToString() ?? payload["bankSlipUrl"]?.ToString() ?? string.Empty, pessoa.NomeContato)
            : paymentType == PagamentoTipo.PIX
                ? EnviarEmail.FormatoEmailClienteAtivacaoPix(recoverGuid, empresa, conta.DataCadastro, ResolvePixCheckoutExpiration(payload, conta.DataVencimento), conta.Valor.ToString("C2", new CultureInfo("pt-BR")), payload["invoiceUrl"]?.ToString() ?? payload["link"]?.ToString() ?? string.Empty, pessoa.NomeContato)
                : paymentType == PagamentoTipo.CREDIT_CARD
                    ? EnviarEmail.FormatoEmailClienteAtivacaoCartaoCredito(recoverGuid, empresa, "Cartao de Credito", conta.Valor.ToString("C2", new CultureInfo("pt-BR")), pessoa.NomeContato)
                    : EnviarEmail.FormatoEmailClienteAtivacao(recoverGuid, empresa, conta.DataCadastro, pessoa.NomeContato);

        var resultCliente = await EnviarEmailAsync(
            JoinEmailRecipients(user.Login, CommercialEmail, InternalFinanceEmail),
            DefaultSenderEmail,
            "ValbeVo",
            "Ativa\u00e7\u00e3o do Sistema - ValbeVo",
            "Ativa\u00e7\u00e3o do Sistema.",
            body);

        // The sender reports success as the string "true", compared case-insensitively. Anything
        // else is traced as a warning and not thrown, so the internal e-mail is still attempted.
        if (!string.Equals(resultCliente, "true", StringComparison.OrdinalIgnoreCase))
        {
            System.Diagnostics.Trace.TraceWarning("Erro ao enviar e-mail de ativação do checkout: " + resultCliente);
        }

        var internalBody = EnviarEmail.FormatoEmailNovaVanda(empresa, DateTime.Now);
        var resultInterno = await EnviarEmailAsync(InternalSalesEmail, DefaultSenderEmail, "ValbeVo", "Nova VANDA - ValbeVo", "Nova VANDA", internalBody);
        if (!string.Equals(resultInterno, "true", StringComparison.OrdinalIgnoreCase))
        {
            System.Diagnostics.Trace.TraceWarning("Erro ao enviar e-mail interno de nova venda: " + resultInterno);
        }
    }

    /// <summary>
    /// Pix expiry is read from pixQrCode.expirationDate, then the top-level expirationDate, then
    /// dueDate. When none parses, the receivable's due date is used.
    /// </summary>
    private static DateTime ResolvePixCheckoutExpiration(JObject payload, DateTime fallback)
    {
        return ParseDate(payload["pixQrCode"]?["expirationDate"]?.ToString())
               ?? ParseDate(payload["expirationDate"]?.ToString())
               ?? ParseDate(payload["dueDate"]?.ToString())
               ?? fallback;
    }

    /// <summary>
    /// Falls back to the company's legal name and contact e-mail when the person lacks them. The
    /// due day shown is the day of the person's first recurring receivable, or null when none
    /// exists or its date is the minimum value.
    /// </summary>
    private async Task SendPurchasePaidEmailsAsync(ContasReceber conta, Pessoas pessoa, Empresas empresa)
    {
        if (empresa == null || pessoa == null)
        {
            return;
        }

        var nomeContato = !string.IsNullOrWhiteSpace(pessoa.NomeContato) ? pessoa.NomeContato : empresa.RazaoSocial;
        var emailPessoa = !string.IsNullOrWhiteSpace(pessoa.Email) ? pessoa.Email : empresa.EmailContato;
        var user = _dtUsers.SelectByEmpresaID(empresa.EmpresaID);
        var habilitacao = pessoa.PessoaID > 0 ? _dtContasReceber.SelectFirstRecurringByPessoaID(pessoa.PessoaID) : null;

        var body = EnviarEmail.FormatoEmailClienteBemVindo(
            empresa,
            pessoa,
            conta,
            nomeContato,
            emailPessoa,
            habilitacao != null && habilitacao.DataVencimento != DateTime.MinValue ? habilitacao.DataVencimento.Day : (int?)null,
            Utils.GetPublicSiteLoginUrl(),
            user?.Login);

        await EnviarEmailAsync(JoinEmailRecipients(emailPessoa, CommercialEmail, InternalFinanceEmail), DefaultSenderEmail, "ValbeVo", "Bem Vindo - ValbeVo", "Bem vindo ao ValbeVo.", body);

        var internalBody = EnviarEmail.FormatoEmailCadastroConcluidoNovaVenda(
            empresa,
            empresa.PlanoDoCliente,
            ResolveFormaPagamentoLabel(conta.FormaPagamento),
            nomeContato,
            "Pagamento confirmado automaticamente.",
            string.Empty);

        await EnviarEmailAsync(InternalSalesEmail, DefaultSenderEmail, "ValbeVo", "Pagamento da Habilitação Confirmado - ValbeVo", "Pagamento da Habilitação Confirmado.", internalBody);
    }

    /// <summary>
    /// The retry link is the invoice or bank-slip URL from the payload, else the system's billing
    /// settings page.
    /// </summary>
    private async Task SendPurchaseRejectedEmailAsync(ContasReceber conta, Pessoas pessoa, Empresas empresa, PaymentSettlementStatus status, JObject payload)
    {
        if (empresa == null || pessoa == null)
        {
            return;
        }

        var retryLink = payload["invoiceUrl"]?.ToString() ?? payload["bankSlipUrl"]?.ToString() ?? Utils.CombineUrl(Utils.pathSistema, "Settings/Billing/Index");
        var body = EnviarEmail.FormatoEmailClientePagamentoCompraRecusada(
            !string.IsNullOrWhiteSpace(pessoa.NomeContato) ? pessoa.NomeContato : empresa.RazaoSocial,
            empresa.RazaoSocial,
            conta.Valor.ToString("C2", new CultureInfo("pt-BR")),
            status.StatusMensagem,
            retryLink);

        await EnviarEmailAsync(
            JoinEmailRecipients(!string.IsNullOrWhiteSpace(pessoa.Email) ? pessoa.Email : empresa.EmailContato, CommercialEmail, InternalFinanceEmail),
            DefaultSenderEmail,
            "ValbeVo",
            "Pagamento Ativacao do Sistema Recusado - ValbeVo",
            "Pagamento recusado.",
            body);
    }

    /// <summary>
    /// Sent only when the person has an e-mail. The company is resolved again here, and the name
    /// falls back through company legal and trade names to the person's own names and finally the
    /// e-mail itself.
    /// </summary>
    private async Task SendMonthlyPaidEmailAsync(ContasReceber conta, Pessoas pessoa, PagamentoTipo paymentType)
    {
        if (pessoa == null || string.IsNullOrWhiteSpace(pessoa.Email))
        {
            return;
        }

        var empresa = ResolveEmpresa(conta, pessoa);
        var razaoSocial = FirstNonEmpty(empresa?.RazaoSocial, empresa?.NomeFantasia, pessoa.RazaoSocial, pessoa.NomeFantasia, pessoa.Email);
        var cnpj = FirstNonEmpty(empresa?.CNPJ, pessoa.CNPJCPF);
        var periodo = EnviarEmail.ObterPeriodoMensalidadeEmail(conta);
        var abrangencia = EnviarEmail.ObterDescricaoMensalidadeEmail(conta);
        var valorPago = EnviarEmail.ObterValorPagoMensalidadeEmail(conta);
        var body = EnviarEmail.FormatoEmailClientePagamentoMensalidadeRecebida(
            razaoSocial,
            periodo,
            conta.DataQuitado ?? DateTime.Now,
            valorPago,
            abrangencia,
            cnpj,
            conta.DataVencimento,
            empresa,
            pessoa,
            null,
            ResolvePaymentTypeLabel(paymentType));

        await EnviarEmailAsync(
            JoinEmailRecipients(pessoa.Email, InternalFinanceEmail),
            DefaultSenderEmail,
            "ValbeVo",
            "Pagamento da Mensalidade Confirmado - ValbeVo",
            "Pagamento da Mensalidade Confirmado.",
            body);
    }

    /// <summary>
    /// The payer name shown is the person's legal name. The due date is formatted by
    /// EmailDateFormatter with "-" passed as its second argument, and it appears in both the
    /// subject and the body.
    /// </summary>
    private async Task SendMonthlyRejectedEmailAsync(ContasReceber conta, Pessoas pessoa, PaymentSettlementStatus status, JObject payload)
    {
        if (pessoa == null || string.IsNullOrWhiteSpace(pessoa.Email))
        {
            return;
        }

        var vencimento = EmailDateFormatter.FormatDate(conta.DataVencimento, "-");
        var empresa = pessoa.RazaoSocial;
        var body = EnviarEmail.FormatoEmailClientePagamentoMensalidadeRecusada(empresa, vencimento, conta.Valor.ToString("C2", new CultureInfo("pt-BR")), status.StatusMensagem, payload["invoiceUrl"]?.ToString() ?? payload["bankSlipUrl"]?.ToString() ?? Utils.CombineUrl(Utils.pathSistema, "Settings/Billing/Index"));
        await EnviarEmailAsync(JoinEmailRecipients(pessoa.Email, InternalFinanceEmail), DefaultSenderEmail, "ValbeVo", "Pagamento da Mensalidade do Sistema Recusada (Vencimento em: " + vencimento + ") - ValbeVo", "Pagamento recusado.", body);
    }

    private static Task<string> EnviarEmailAsync(string emailDestinatario, string addressOrigem, string displayNameOrigem, string assunto, string titulo, string body)
    {
        return EnviarEmail.EnviarAsync(
            emailDestinatario,
            addressOrigem,
            displayNameOrigem,
            assunto,
            titulo,
            body);
    }

    /// <summary>
    /// Commas are treated as separators too, blanks are dropped, and duplicates are removed
    /// case-insensitively while the first spelling is kept. For example, ("p,q", null, " P ")
    /// yields "p;q".
    /// </summary>
    private static string JoinEmailRecipients(params string[] recipients)
    {
        return string.Join(";",
            (recipients ?? Array.Empty<string>())
            .SelectMany(x => (x ?? string.Empty).Replace(",", ";").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds one log row from the receivable, boleto, envelope and status. Without a receivable
    /// the sync company id is used. The payload is stored compact, or the raw body when there is no
    /// payload. The insert runs synchronously before the method returns.
    /// </summary>
    private async Task InsertProcessingLogAsync(
        ContasReceber conta,
        Boletos boleto,
        PagamentoTipo paymentType,
        PaymentNotificationEnvelope envelope,
        PaymentSettlementStatus status,
        int? previousStatus,
        string action,
        bool sucesso,
        string mensagem,
        JObject payload,
        int gatewayTipo)
    {
        var log = new PagamentoLogs
        {
            EmpresaID = conta?.EmpresaID ?? Utils.SyncEmpresaID,
            ContaReceberID = conta?.ContaReceberID,
            BoletoID = boleto?.BoletoID,
            PessoaID = conta?.PessoaID,
            GatewayTipo = gatewayTipo,
            TipoPagamento = (int)paymentType,
            Rota = envelope?.Route ?? string.Empty,
            ContentType = envelope?.ContentType ?? "application/json",
            HeadersRelevantes = SerializeHeaders(envelope?.Headers),
            PayloadBruto = payload?.ToString(Formatting.None) ?? envelope?.RawBody,
            IdentificadorExterno = status?.ExternalId,
            ReferenciaPedido = status?.Reference,
            StatusAnterior = previousStatus?.ToString(CultureInfo.InvariantCulture),
            StatusNovo = status?.StatusInterno.ToString(CultureInfo.InvariantCulture),
            AcaoAplicada = action,
            Sucesso = sucesso,
            Mensagem = mensagem,
            IP = envelope?.RemoteIp ?? _usuario?.IP,
            CadastroID = _usuario?.UserID ?? Utils.SyncUserIDSistema
        };

        _dtPagamentoLogs.Insert(ref log);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Used where no earlier gateway status is relevant, so StatusAnterior is always left empty.
    /// </summary>
    private async Task InsertStandaloneLogAsync(
        PaymentNotificationEnvelope envelope,
        int gatewayTipo,
        PagamentoTipo paymentType,
        ContasReceber conta,
        Boletos boleto,
        string action,
        bool sucesso,
        string mensagem,
        JObject payload,
        PaymentSettlementStatus status)
    {
        await InsertProcessingLogAsync(conta, boleto, paymentType, envelope, status, null, action, sucesso, mensagem, payload, gatewayTipo);
    }

    /// <summary>
    /// Keeps every header with a non-blank key except Cookie and Set-Cookie (matched
    /// case-insensitively) and stores them as a JSON object. Null or empty input yields an empty
    /// string.
    /// </summary>
    private static string SerializeHeaders(IDictionary<string, string> headers)
    {
        if (headers == null || headers.Count == 0)
        {
            return string.Empty;
        }

        var relevant = headers
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !item.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase) && !item.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(item => item.Key, item => item.Value);

        return JsonConvert.SerializeObject(relevant);
    }

    /// <summary>
    /// Applies only to GatewayPolling. It needs a paid status on a quitado receivable, an unchanged
    /// internal status, the same external id, and no amount or payment-day divergence.
    /// </summary>
    private static bool IsAlreadyProcessedSameGatewayPayment(PaymentSettlementRequest request, ContasReceber conta, int? previousStatus)
    {
        if (request?.Source != PaymentProcessingSource.GatewayPolling ||
            conta == null ||
            request.Status == null)
        {
            return false;
        }

        if (!request.Status.PagamentoEfetuado || !conta.Quitado)
        {
            return false;
        }

        if (!previousStatus.HasValue || previousStatus.Value != request.Status.StatusInterno)
        {
            return false;
        }

        if (!HasSameGatewayExternalId(conta, request.Status.ExternalId))
        {
            return false;
        }

        return !HasRelevantAmountDivergence(conta, request.Status) &&
               !HasRelevantPaymentDateDivergence(conta, request.Status);
    }

    /// <summary>
    /// Different non-blank external ids on the receivable and the status always preserve the
    /// settled state. Otherwise chargeback, refund and internal statuses 5, 6 and 7 are let
    /// through, and only internal statuses 0, 1 and 4 are preserved.
    /// </summary>
    internal static bool ShouldPreserveSettledPaymentState(
        PaymentProcessingSource source,
        ContasReceber conta,
        PaymentSettlementStatus status)
    {
        if (!IsAsynchronousReconciliationSource(source) ||
            conta?.Quitado != true ||
            status == null ||
            status.PagamentoEfetuado)
        {
            return false;
        }

        var contaExternalId = (conta.PagamentoGatewayGUID ?? string.Empty).Trim();
        var statusExternalId = (status.ExternalId ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(contaExternalId) &&
            !string.IsNullOrWhiteSpace(statusExternalId) &&
            !string.Equals(contaExternalId, statusExternalId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IsActionablePostSettlementStatus(status))
        {
            return false;
        }

        return status.StatusInterno is 0 or 1 or 4;
    }

    /// <summary>
    /// Requires an asynchronous source, a quitado receivable, a paid status and a prior
    /// confirmation log. Any amount difference above 0.01, or a different payment day, rejects the
    /// shortcut.
    /// </summary>
    internal static bool CanUsePreviousPaymentConfirmation(
        PaymentProcessingSource source,
        ContasReceber conta,
        PaymentSettlementStatus status,
        bool hasPreviousPaymentConfirmation)
    {
        if (!IsAsynchronousReconciliationSource(source) ||
            conta?.Quitado != true ||
            status?.PagamentoEfetuado != true ||
            !hasPreviousPaymentConfirmation)
        {
            return false;
        }

        return !HasRelevantAmountDivergence(conta, status) &&
               !HasRelevantPaymentDateDivergence(conta, status);
    }

    /// <summary>
    /// Unknown counts as asynchronous, so events without a declared source get the same duplicate
    /// and preservation handling as polling.
    /// </summary>
    private static bool IsAsynchronousReconciliationSource(PaymentProcessingSource source)
    {
        return source is PaymentProcessingSource.Unknown or
            PaymentProcessingSource.BackgroundServicePolling or
            PaymentProcessingSource.GatewayPolling;
    }

    /// <summary>
    /// A different stored gateway type or gateway status always requires repair. When both match,
    /// the decision is left to RequiresLocalPaymentRepair.
    /// </summary>
    internal static bool RequiresPreviouslyConfirmedPaymentRepair(
        ContasReceber conta,
        PaymentSettlementStatus status,
        int gatewayTipo)
    {
        if (conta == null || status == null)
        {
            return false;
        }

        return conta.PagamentoGateway != gatewayTipo ||
               conta.PagamentoGatewayStatus != status.StatusInterno
            ? true
            : RequiresLocalPaymentRepair(conta, status);
    }

    /// <summary>
    /// Without a receivable id, company id or external id there is nothing to match against the
    /// log, so the result is false and no previous confirmation is assumed.
    /// </summary>
    private bool HasPreviouslyConfirmedSameGatewayPayment(
        PaymentSettlementRequest request,
        ContasReceber conta)
    {
        if (request == null ||
            conta == null ||
            conta.ContaReceberID <= 0 ||
            conta.EmpresaID <= 0 ||
            string.IsNullOrWhiteSpace(request.Status?.ExternalId))
        {
            return false;
        }

        return _dtPagamentoLogs.ExistsSuccessfulAction(
            conta.EmpresaID,
            conta.ContaReceberID,
            request.GatewayTipo,
            request.Status.ExternalId,
            PaymentConfirmedAction);
    }

    /// <summary>
    /// Internal statuses 5, 6 and 7, or a raw status containing CHARGEBACK or REFUND in any letter
    /// case, count as actionable after settlement.
    /// </summary>
    private static bool IsActionablePostSettlementStatus(PaymentSettlementStatus status)
    {
        if (status == null)
        {
            return false;
        }

        if (status.StatusInterno is 5 or 6 or 7)
        {
            return true;
        }

        var rawStatus = (status.RawStatus ?? string.Empty).Trim();
        return rawStatus.Contains("CHARGEBACK", StringComparison.OrdinalIgnoreCase)
               || rawStatus.Contains("REFUND", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks only at the source and the two paid flags. The earlier branches in ApplyAsync decide
    /// which of these events have already been handled.
    /// </summary>
    private static bool IsGatewayPaymentForAlreadySettledConta(PaymentSettlementRequest request, ContasReceber conta)
    {
        if (request?.Source != PaymentProcessingSource.GatewayPolling)
        {
            return false;
        }

        return request.Status?.PagamentoEfetuado == true && conta?.Quitado == true;
    }

    /// <summary>
    /// The external id may be null here, and the lookup is then made with a null id.
    /// </summary>
    private bool HasAlreadyLoggedGatewayPaymentForAlreadySettledConta(PaymentSettlementRequest request, ContasReceber conta)
    {
        if (request == null || conta == null || conta.EmpresaID <= 0)
        {
            return false;
        }

        return _dtPagamentoLogs.ExistsSuccessfulAction(
            conta.EmpresaID,
            conta.ContaReceberID,
            request.GatewayTipo,
            request.Status?.ExternalId,
            GatewayPaymentForAlreadySettledAction);
    }

    /// <summary>
    /// The incoming id is trimmed but the stored GUID is not, and the comparison ignores case. A
    /// blank incoming id never matches.
    /// </summary>
    private static bool HasSameGatewayExternalId(ContasReceber conta, string externalId)
    {
        return !string.IsNullOrWhiteSpace(externalId) && string.Equals(conta?.PagamentoGatewayGUID ?? string.Empty, externalId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The reference is the received amount when positive, else the face value. For example, stored
    /// 100.00 against a paid 100.01 is not a divergence, but 100.02 is. A missing or non-positive
    /// paid amount never diverges.
    /// </summary>
    private static bool HasRelevantAmountDivergence(ContasReceber conta, PaymentSettlementStatus status)
    {
        if (conta == null || status?.PaidAmount == null || status.PaidAmount.Value <= 0)
        {
            return false;
        }

        return Math.Abs((conta.ValorRecebidoRetorno > 0 ? conta.ValorRecebidoRetorno : conta.Valor) - status.PaidAmount.Value) > 0.01m;
    }

    /// <summary>
    /// Only calendar days are compared, so different times on the same day match. A missing date on
    /// either side counts as no divergence.
    /// </summary>
    private static bool HasRelevantPaymentDateDivergence(ContasReceber conta, PaymentSettlementStatus status)
    {
        if (conta?.DataQuitado == null || status?.PaymentDate == null)
        {
            return false;
        }

        return conta.DataQuitado.Value.Date != status.PaymentDate.Value.Date;
    }

    private static bool ShouldSkipDuplicateStatusUpdate(ContasReceber conta, PaymentSettlementStatus status, int? previousStatus)
    {
        if (!previousStatus.HasValue || status == null || previousStatus.Value != status.StatusInterno)
        {
            return false;
        }

        return !RequiresLocalPaymentRepair(conta, status);
    }

    /// <summary>
    /// A different non-blank external id always needs repair. For an unpaid status nothing else is
    /// checked. For a paid status, repair is needed unless Quitado, Status 1, QuitadoID,
    /// DataQuitado and a positive received amount are all present.
    /// </summary>
    private static bool RequiresLocalPaymentRepair(ContasReceber conta, PaymentSettlementStatus status)
    {
        if (conta == null || status == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(status.ExternalId) &&
            !string.Equals(conta.PagamentoGatewayGUID ?? string.Empty, status.ExternalId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!status.PagamentoEfetuado)
        {
            return false;
        }

        if (!conta.Quitado || conta.Status != 1)
        {
            return true;
        }

        if (!conta.QuitadoID.HasValue || !conta.DataQuitado.HasValue)
        {
            return true;
        }

        return conta.ValorRecebidoRetorno <= 0;
    }

    internal static int ResolveFormaPagamento(int formaPagamentoAtual, PagamentoTipo paymentType, int gatewayTipo)
    {
        return formaPagamentoAtual;
    }

    /// <summary>
    /// Label shown in the internal new-sale e-mail. Codes other than 1, 2 and 5 read "Pagamento
    /// online".
    /// </summary>
    private static string ResolveFormaPagamentoLabel(int formaPagamento)
    {
        return formaPagamento switch
        {
            1 => "Boleto",
            2 => "Cartao / PagSeguro",
            5 => "Cartao / Asaas",
            _ => "Pagamento online"
        };
    }

    private static string ResolvePaymentTypeLabel(PagamentoTipo paymentType)
    {
        return paymentType switch
        {
            PagamentoTipo.BOLETO => "Boleto bancário",
            PagamentoTipo.PIX => "Pix",
            PagamentoTipo.CREDIT_CARD => "Cartão de crédito",
            PagamentoTipo.DEBIT_CARD => "Cartão de débito",
            _ => "Pagamento online"
        };
    }

    private static DateTime? ParseDate(string value)
    {
        return PaymentDateParser.Parse(value);
    }

    /// <summary>
    /// Priority order: duplicate without target, then next installment, then first confirmation,
    /// then rejection, then a plain status update. BuildResultMessage follows the same order so
    /// that the action and the message agree.
    /// </summary>
    private static string ResolveAction(PaymentSettlementStatus status, bool wasQuitado, bool appliedToNextInstallment, bool duplicateWithoutTarget)
    {
        if (duplicateWithoutTarget)
        {
            return "pagamento_duplicado_sem_parcela";
        }

        if (appliedToNextInstallment)
        {
            return "pagamento_duplicado_proxima_parcela";
        }

        if (status.PagamentoEfetuado && !wasQuitado)
        {
            return "pagamento_confirmado";
        }

        if (!status.CompraValidada)
        {
            return "pagamento_recusado";
        }

        return "status_atualizado";
    }

    private static string BuildResultMessage(ContasReceber conta, PaymentSettlementStatus status, bool wasQuitado, bool appliedToNextInstallment, bool duplicateWithoutTarget)
    {
        if (duplicateWithoutTarget)
        {
            return "Pagamento duplicado identificado, mas nao existe proxima parcela em aberto para aplicar.";
        }

        if (appliedToNextInstallment)
        {
            return "Pagamento duplicado identificado e aplicado na proxima parcela em aberto.";
        }

        if (status.PagamentoEfetuado && !wasQuitado)
        {
            return string.Equals(conta.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase)
                ? "Pagamento confirmado e compra do sistema concluída."
                : "Pagamento confirmado com sucesso.";
        }

        if (!status.CompraValidada)
        {
            return "Status de pagamento atualizado para recusado/cancelado.";
        }

        return "Status do pagamento atualizado com sucesso.";
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all values are blank or
    /// the array is null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Catches any exception from the action and turns it into a warning string. Only the first
    /// warning is kept, so after two failed e-mails the message names the first failure.
    /// </summary>
    private static async Task<string> SafeRunAsync(Func<Task> action, string currentWarning)
    {
        try
        {
            if (action != null)
            {
                await action();
            }

            return currentWarning;
        }
        catch (Exception ex)
        {
            return string.IsNullOrWhiteSpace(currentWarning)
                ? "Houve erro ao enviar um dos e-mails automaticos: " + ex.Message
                : currentWarning;
        }
    }

    /// <summary>
    /// Identity for background processing, built from the sync company and system user ids. Its
    /// loopback IP is what log rows record when the envelope carries no remote IP.
    /// </summary>
    private static UsuarioBO CreateTechnicalUser()
    {
        return new UsuarioBO
        {
            EmpresaID = Utils.SyncEmpresaID,
            UserID = Utils.SyncUserIDSistema,
            UserNome = "Console Financeiro",
            Login = "financeiro.console@valbevo.example",
            IP = "127.0.0.1",
            Ativo = true,
            Confirmado = true,
            UserPrincipal = false
        };
    }
}
