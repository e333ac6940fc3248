/*
 * Handles add-on plan contracts for a company: temporary 30-day additions paid through a gateway
 * charge, plus direct recording of permanent ones. A temporary addition is first saved locally in
 * a serializable transaction. A charge is then found or created at the gateway under the
 * addition's external reference, its data copied back to the row, and a charge email sent. Payment
 * notifications enter through TryProcessPaymentAsync, which records the payment and calls Activate
 * to link the plan to the company with an expiration 30 days after payment. RunMaintenanceAsync
 * expires due additions, retries activation of paid ones, and rebuilds charges for unpaid or
 * failed ones; errors starting with GroupReviewPrefix hold an item for manual review.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Models.Enums;
using SyriVia.Services.Asaas.Requests;
using System.Data;
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.Payments;
using System.Globalization;
using System.Net;
using System.Data.SqlClient;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.PlanAdditions;

public sealed class PlanAdditionService
{
    /// <summary>
    /// The external reference is this prefix followed by the addition GUID in "D" format, for
    /// example the prefix plus a 36-character hyphenated GUID. IsPlanAdditionReference checks for
    /// it to tell these gateway payments apart from others.
    /// </summary>
    public const string ExternalReferencePrefix = "PLANADD:";
    /// <summary>
    /// Error text stored with this prefix marks an addition for manual review. RequiresGroupReview
    /// detects it, and then ActivateInTransaction refuses to activate and RunMaintenanceAsync
    /// records the item as failed again instead of retrying it.
    /// </summary>
    internal const string GroupReviewPrefix = "AGRUPAMENTO: ";
    /// <summary>
    /// Semicolon-separated internal recipients. JoinEmails splits this list and merges it with the
    /// customer addresses; SendOperationalAlert sends only to these.
    /// </summary>
    private const string InternalEmail = "suporte@emissor.example;comercial@emissor.example;financeiro@emissor.example";
    private readonly UsuarioBO _usuario;
    private readonly Classes.AcessoBanco.Cadastros.EmpresasPlanosAdicoes _additions;
    private readonly Classes.AcessoBanco.Cadastros.EmpresasPlanos _companyPlans;
    private readonly Classes.AcessoBanco.Cadastros.Empresas _companies;
    private readonly Classes.AcessoBanco.Cadastros.Pessoas _people;
    private readonly Services.Asaas.SyncAsaasGatewayResolver _syncAsaasGatewayResolver;

    /// <summary>
    /// Every data-access object shares the same user. Without a caller-supplied user, the technical
    /// user from CreateTechnicalUser is used, and its UserID becomes CadastroID on every record
    /// this class inserts.
    /// </summary>
    public PlanAdditionService(UsuarioBO? usuario = null)
    {
        _usuario = usuario ?? CreateTechnicalUser();
        _additions = new Classes.AcessoBanco.Cadastros.EmpresasPlanosAdicoes(_usuario);
        _companyPlans = new Classes.AcessoBanco.Cadastros.EmpresasPlanos(_usuario);
        _companies = new Classes.AcessoBanco.Cadastros.Empresas(_usuario);
        _people = new Classes.AcessoBanco.Cadastros.Pessoas(_usuario);
        _syncAsaasGatewayResolver = new Services.Asaas.SyncAsaasGatewayResolver(_usuario);
    }

    public async Task<EmpresasPlanosAdicoes> CreateTemporaryAsync(TemporaryPlanAdditionRequest request)
    {
        // Request validation comes before any database or gateway work. A bad request throws
        // without leaving a row behind.
        ValidateRequest(request);
        ValidateGrouping(request.Empresa.EmpresaID, request.PessoaPagadoraAgrupamentoID);
        // A company may hold only one open temporary addition per plan. A second request for the
        // same PlanoID is rejected before any charge exists.
        if (_additions.SelectOpenTemporaryByCompany(request.Empresa.EmpresaID).Any(x => x.PlanoID == request.PlanoID))
            throw new InvalidOperationException("Já existe uma adição temporária pendente ou ativa para esse modelo.");

        // The gateway is resolved before the insert so its GatewayPagamentoID is stored on the
        // row. Maintenance later resolves that same gateway to recreate or re-read the charge.
        var gatewayResolution = _syncAsaasGatewayResolver.ResolveDefault(true);
        if (!gatewayResolution.Success)
            throw new InvalidOperationException(gatewayResolution.Message);

        var gateway = gatewayResolution.Gateway;

        var item = new EmpresasPlanosAdicoes
        {
            GUID = Guid.NewGuid(),
            EmpresaID = request.Empresa.EmpresaID,
            PessoaID = request.Pessoa.PessoaID,
            PessoaPagadoraAgrupamentoID = request.PessoaPagadoraAgrupamentoID,
            PlanoID = request.PlanoID,
            PlanoNome = request.PlanoNome,
            Email = request.Pessoa.Email,
            Vigencia = EmpresaPlanoAdicaoVigencia.Temporaria30Dias,
            Quantidade = request.Quantidade,
            ValorContratado = request.Valor,
            Solicitante = request.Solicitante.Trim(),
            Vendedor = request.Vendedor.Trim(),
            Status = EmpresaPlanoAdicaoStatus.CriandoCobranca,
            StatusPagamento = "PENDING",
            DataSolicitacao = DateTime.Now,
            DataVencimento = DateTime.Today,
            GatewayPagamentoID = gateway.GatewayPagamentoID,
            CadastroID = Convert.ToInt32(_usuario.UserID),
        };
        // The reference depends only on the GUID. Retries and maintenance therefore search the
        // gateway with the same value and find the charge already created instead of creating a
        // duplicate.
        item.ReferenciaExterna = ExternalReferencePrefix + item.GUID.ToString("D");

        // Only the grouping re-check and the insert run inside the serializable transaction. The
        // row is committed before the gateway is called, so a later failure still has an
        // EmpresaPlanoAdicaoID for MarkFailure and for maintenance to pick up.
        using (Connection.SharedConnectionScope scope = Connection.BeginSharedSerializableTransactionScope())
        {
            // The grouping and cancellation check is repeated inside the transaction. The
            // company's state can change between the first check and the insert.
            ValidateGrouping(item.EmpresaID, item.PessoaPagadoraAgrupamentoID);
            var insert = _additions.Insert(ref item);
            if (!insert.Success)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(insert.Mensagem)
                    ? "Não foi possível registrar a adição temporária."
                    : insert.Mensagem);

            scope.Complete();
        }

        // Any exception after the insert, including a failure to send the email, is recorded on
        // the row through MarkFailure and then rethrown to the caller.
        try
        {
            // If the gateway already lists a charge with this reference, that charge is reused and
            // re-queried. Otherwise a new single-instalment charge is created.
            var payload = await FindOrCreatePaymentAsync(item, request, gateway);
            ApplyGatewayPayload(item, payload);
            item.Status = EmpresaPlanoAdicaoStatus.AguardandoPagamento;
            item.UltimoErro = null;
            if (!_additions.UpdateGatewayData(item).Success)
                throw new InvalidOperationException("A cobrança foi criada, mas não foi possível salvar seus dados locais.");

            await SendChargeEmailAsync(item, request.Empresa, request.Pessoa);
            // The row is reloaded so the caller sees the stored values. If the reload finds
            // nothing, the in-memory item is returned instead.
            return _additions.SelectById(item.EmpresaPlanoAdicaoID, false) ?? item;
        }
        catch (Exception ex)
        {
            _additions.MarkFailure(item.EmpresaPlanoAdicaoID, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Records a permanent addition that is already paid for through an existing company plan and
    /// receivable. It is inserted as Ativo with no gateway call. When requestedAt is null, both the
    /// request and activation dates use the current time.
    /// </summary>
    public ErrorComando RegisterPermanent(int empresaId, long pessoaId, int planoId, int empresaPlanoId, int contaReceberId,
        int quantidade, decimal valor, decimal proporcional, string solicitante, string vendedor, DateTime? requestedAt = null)
    {
        var item = new EmpresasPlanosAdicoes
        {
            GUID = Guid.NewGuid(),
            EmpresaID = empresaId,
            PessoaID = pessoaId,
            PlanoID = planoId,
            EmpresaPlanoID = empresaPlanoId,
            ContaReceberID = contaReceberId,
            Vigencia = EmpresaPlanoAdicaoVigencia.Permanente,
            Quantidade = quantidade,
            ValorContratado = valor,
            ValorProporcional = proporcional,
            Solicitante = solicitante?.Trim() ?? string.Empty,
            Vendedor = vendedor?.Trim() ?? string.Empty,
            Status = EmpresaPlanoAdicaoStatus.Ativo,
            StatusPagamento = "AWAITING_RECEIPT",
            DataSolicitacao = requestedAt ?? DateTime.Now,
            DataAtivacao = requestedAt ?? DateTime.Now,
            CadastroID = Convert.ToInt32(_usuario.UserID),
        };
        item.ReferenciaExterna = ExternalReferencePrefix + item.GUID.ToString("D");
        return _additions.Insert(ref item);
    }

    /// <summary>
    /// Same as RegisterPermanent but for an API plan item. TipoItem is Api, PlanoAPIID is set
    /// instead of PlanoID, and Quantidade is fixed at 1.
    /// </summary>
    public ErrorComando RegisterPermanentApi(int empresaId, long pessoaId, int planoApiId, int contaReceberId,
        decimal valor, decimal proporcional, string solicitante, string vendedor, DateTime requestedAt)
    {
        var item = new EmpresasPlanosAdicoes
        {
            GUID = Guid.NewGuid(),
            EmpresaID = empresaId,
            PessoaID = pessoaId,
            TipoItem = EmpresaPlanoAdicaoTipo.Api,
            PlanoAPIID = planoApiId,
            ContaReceberID = contaReceberId,
            Vigencia = EmpresaPlanoAdicaoVigencia.Permanente,
            Quantidade = 1,
            ValorContratado = valor,
            ValorProporcional = proporcional,
            Solicitante = solicitante?.Trim() ?? string.Empty,
            Vendedor = vendedor?.Trim() ?? string.Empty,
            Status = EmpresaPlanoAdicaoStatus.Ativo,
            StatusPagamento = "AWAITING_RECEIPT",
            DataSolicitacao = requestedAt,
            DataAtivacao = requestedAt,
            CadastroID = Convert.ToInt32(_usuario.UserID),
        };
        item.ReferenciaExterna = ExternalReferencePrefix + item.GUID.ToString("D");
        return _additions.Insert(ref item);
    }

    public async Task<PlanAdditionPaymentProcessResult> TryProcessPaymentAsync(JObject payload, GatewayPagamentos gateway)
    {
        // Both camelCase and snake_case key names are accepted for the reference and the payment
        // id, and the first one present wins.
        var reference = payload?["externalReference"]?.ToString() ?? payload?["external_reference"]?.ToString();
        var paymentId = payload?["id"]?.ToString() ?? payload?["paymentId"]?.ToString();
        // A reference carrying the prefix is looked up directly. Otherwise the gateway payment id
        // is matched against the AsaasPagamentoID stored by ApplyGatewayPayload.
        var item = IsPlanAdditionReference(reference)
            ? _additions.SelectByExternalReference(reference!, false)
            : _additions.SelectByAsaasPaymentId(paymentId);
        // Only temporary plan additions are handled here. Recognized = false tells the caller this
        // payload belongs to something else, such as a permanent addition or an API item.
        if (item == null || item.Vigencia != EmpresaPlanoAdicaoVigencia.Temporaria30Dias || item.TipoItem != EmpresaPlanoAdicaoTipo.Plano)
            return new PlanAdditionPaymentProcessResult { Recognized = false, Success = false };

        // Any billing type other than PIX is treated as boleto when normalizing the status.
        var paymentType = ResolvePaymentType(payload);
        var settlement = PaymentStatusNormalizer.Normalize(
            (int)GatewayTipo.Asaas,
            paymentType,
            payload ?? new JObject());

        // An empty normalized status keeps the previous one. ApplyGatewayPayload then overwrites
        // it again if the payload has its own "status" field.
        item.StatusPagamento = string.IsNullOrWhiteSpace(settlement.RawStatus) ? item.StatusPagamento : settlement.RawStatus;
        ApplyGatewayPayload(item, payload);
        _additions.UpdateGatewayData(item);

        // An unpaid status is still a successful, recognized notification. The row's status and
        // charge data are updated, but nothing is activated.
        if (!settlement.PagamentoEfetuado)
            return new PlanAdditionPaymentProcessResult
            {
                Recognized = true,
                Success = true,
                Message = "Status da cobrança temporária atualizado.",
                Addition = item
            };

        // Example: if the normalizer reports no amount or 0, the contracted value is recorded as
        // paid. A missing payment date falls back to the current time, which also starts the
        // 30-day term.
        var paidAmount = settlement.PaidAmount.GetValueOrDefault() > 0 ? settlement.PaidAmount!.Value : item.ValorContratado;
        var paidAt = settlement.PaymentDate ?? DateTime.Now;
        _additions.MarkPaid(item.EmpresaPlanoAdicaoID, paidAmount, paidAt, settlement.RawStatus, payload?.ToString(Formatting.None));

        // Activate reloads the row by reference. An addition already Ativo or Expirado returns
        // Activated = false, so repeated notifications send no second activation email.
        var activation = Activate(item.ReferenciaExterna, paidAt);
        await SendActivationEmailIfNeededAsync(activation);
        return activation;
    }

    /// <summary>
    /// Each pending item is handled on its own. An exception is counted in Failed, added to Errors
    /// with the addition id, and stored through MarkFailure, and the loop moves on to the next
    /// item.
    /// </summary>
    public async Task<TemporaryPlanMaintenanceResult> RunMaintenanceAsync(DateTime? now = null)
    {
        // The optional now lets the caller fix the reference time. Every expiration and activation
        // in this run compares against that one value.
        var referenceTime = now ?? DateTime.Now;
        var result = new TemporaryPlanMaintenanceResult();
        var pending = _additions.SelectPendingMaintenance(referenceTime);
        foreach (var item in pending)
        {
            result.Processed++;
            try
            {
                // Items held for review are not retried. Rethrowing their stored message sends
                // them to the catch, which counts them as failed and stores the same message
                // again.
                if (RequiresGroupReview(item))
                    throw new InvalidOperationException(item.UltimoErro);

                // An active addition whose expiration has passed (DataExpiracao equal to or
                // earlier than the reference time) is expired. Expire reports false when it leaves
                // the link in place, and then nothing is counted.
                if (item.Status == EmpresaPlanoAdicaoStatus.Ativo && item.DataExpiracao <= referenceTime)
                {
                    if (Expire(item.EmpresaPlanoAdicaoID, referenceTime))
                        result.Expired++;
                    continue;
                }

                // This covers a paid addition whose activation never finished: waiting for
                // activation, or failed with a payment date but no linked plan and no expiration
                // date.
                bool pendingPayment = item.Status == EmpresaPlanoAdicaoStatus.PagoAguardandoAtivacao
                    || (item.Status == EmpresaPlanoAdicaoStatus.FalhaOperacional
                        && item.DataPagamento.HasValue && !item.EmpresaPlanoID.HasValue
                        && !(item.DataExpiracao.HasValue));
                if (pendingPayment)
                {
                    // The stored payment date is used so the 30 days count from payment, not from
                    // this run. Example: paid on day 1 and activated here on day 3, it still
                    // expires on day 31.
                    var activation = Activate(item.ReferenciaExterna, item.DataPagamento ?? referenceTime);
                    // Success without Activated means another path already processed the payment,
                    // so nothing is counted and no email is sent.
                    if (activation.Success && activation.Activated)
                    {
                        result.Activated++;
                        await SendActivationEmailIfNeededAsync(activation);
                    }
                    else if (!activation.Success)
                    {
                        throw new InvalidOperationException(activation.Message);
                    }

                    continue;
                }

                // A failed item that was paid, linked and given an expiration date now in the past
                // is expired like an active one.
                if (item.Status == EmpresaPlanoAdicaoStatus.FalhaOperacional
                    && item.DataPagamento.HasValue && item.EmpresaPlanoID.HasValue
                    && item.DataExpiracao.HasValue && item.DataExpiracao.Value <= referenceTime)
                {
                    if (Expire(item.EmpresaPlanoAdicaoID, referenceTime))
                        result.Expired++;
                    continue;
                }

                // Unpaid or failed charges are recovered by looking up the charge at the gateway
                // by reference. A new one is created only when none is found.
                if (item.Status == EmpresaPlanoAdicaoStatus.AguardandoPagamento
                    || item.Status == EmpresaPlanoAdicaoStatus.FalhaOperacional)
                {
                    var gatewayResolution = ResolveGatewayForRecovery(item.GatewayPagamentoID);
                    if (!gatewayResolution.Success)
                        throw new InvalidOperationException(gatewayResolution.Message);

                    var gateway = gatewayResolution.Gateway;
                    // A grouping failure found here is stored with the review prefix, so later
                    // runs hold the item instead of retrying it.
                    try { ValidateGrouping(item.EmpresaID, item.PessoaPagadoraAgrupamentoID); }
                    catch (InvalidOperationException ex) { throw new InvalidOperationException(GroupReviewPrefix + ex.Message); }
                    // A charge found here comes from the list result and is not re-queried. Pix
                    // fields the list omits keep their previous values in ApplyGatewayPayload.
                    var payment = await FindPaymentByReferenceAsync(item.ReferenciaExterna, gateway);
                    if (payment == null)
                    {
                        var chargeCompany = _companies.SelectByID(item.EmpresaID);
                        var chargePerson = _people.SelectByID(item.PessoaID);
                        if (chargeCompany == null || chargePerson == null)
                            throw new InvalidOperationException("Empresa ou pessoa financeira não localizada para recriar a cobrança.");
                        payment = await FindOrCreatePaymentAsync(item, new TemporaryPlanAdditionRequest
                        {
                            Empresa = chargeCompany,
                            Pessoa = chargePerson,
                            PessoaPagadoraAgrupamentoID = item.PessoaPagadoraAgrupamentoID,
                            PlanoID = item.PlanoID!.Value,
                            PlanoNome = item.PlanoNome,
                            Quantidade = item.Quantidade,
                            Valor = item.ValorContratado,
                            Solicitante = item.Solicitante,
                            Vendedor = item.Vendedor
                        }, gateway);
                    }

                    ApplyGatewayPayload(item, payment);
                    item.Status = EmpresaPlanoAdicaoStatus.AguardandoPagamento;
                    item.UltimoErro = null;
                    _additions.UpdateGatewayData(item);
                    // Recovered is counted once the charge data is saved, whether or not the email
                    // and payment check below succeed.
                    result.Recovered++;

                    var empresa = _companies.SelectByID(item.EmpresaID);
                    var pessoa = _people.SelectByID(item.PessoaID);
                    if (empresa != null && pessoa != null)
                        await SendChargeEmailAsync(item, empresa, pessoa);
                    // The current payload is run through the payment path at once. A charge
                    // already paid at the gateway is then activated in this same run instead of
                    // waiting for a notification.
                    await TryProcessPaymentAsync(payment, gateway);
                }
            }
            catch (Exception ex)
            {
                result.Failed++;
                result.Errors.Add($"Adição {item.EmpresaPlanoAdicaoID}: {ex.Message}");
                _additions.MarkFailure(item.EmpresaPlanoAdicaoID, ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Wraps the transactional activation and emails an internal alert on failure. Failures already
    /// held for group review and failures without a loaded addition raise no alert.
    /// </summary>
    private PlanAdditionPaymentProcessResult Activate(string reference, DateTime paidAt)
    {
        var result = ActivateInTransaction(reference, paidAt);
        if (!result.Success && result.Addition != null && !RequiresGroupReview(result.Addition))
            SendOperationalAlert(result.Addition, result.Message);
        return result;
    }

    /// <summary>
    /// Runs the whole activation in one serializable transaction. The paths that record a failure
    /// call Complete so the stored message persists. The other failure returns leave without
    /// calling Complete.
    /// </summary>
    private PlanAdditionPaymentProcessResult ActivateInTransaction(string reference, DateTime paidAt)
    {
        using (Connection.SharedConnectionScope scope = Connection.BeginSharedSerializableTransactionScope())
        {
            // The addition is read again inside the transaction by its external reference, so the
            // status checks below see the current row.
            var item = _additions.SelectByExternalReference(reference, true);
            if (item == null)
                return Failure("Adição temporária não localizada.");
            if (RequiresGroupReview(item))
                return Failure(item.UltimoErro, item);
            // An already active or expired addition ends successfully without changes. This keeps
            // repeated notifications and maintenance runs from linking a plan twice.
            if (item.Status == EmpresaPlanoAdicaoStatus.Ativo || item.Status == EmpresaPlanoAdicaoStatus.Expirado)
            {
                scope.Complete();
                return new PlanAdditionPaymentProcessResult
                {
                    Recognized = true,
                    Success = true,
                    Activated = false,
                    Addition = item,
                    Message = "Pagamento já processado."
                };
            }

            var company = _companies.SelectByID(item.EmpresaID);
            string? groupFailure = null;
            try { ValidateGrouping(item.EmpresaID, item.PessoaPagadoraAgrupamentoID); }
            catch (InvalidOperationException ex) { groupFailure = ex.Message; }
            // A missing or cancelled company, or a failed grouping check, is stored with the
            // review prefix and committed. The item then stays unactivated until someone reviews
            // it.
            if (company == null || company.Cancelada || company.CanceladaData != null || groupFailure != null)
            {
                var failure = GroupReviewPrefix + (groupFailure ?? "Pagamento recebido, mas a empresa está cancelada. O modelo não foi ativado.");
                _additions.MarkFailure(item.EmpresaPlanoAdicaoID, failure, item.StatusPagamento);
                scope.Complete();
                return Failure(failure, item);
            }

            // A company plan with the same PlanoID decides the path. If it is the link this
            // addition already points to, that link is reused; any other link means the plan is
            // held permanently, and no temporary access is added.
            var conflicting = (_companyPlans.SelectListByEmpresaID(item.EmpresaID) ?? new List<EmpresasPlanos>())
                .FirstOrDefault(x => x.PlanoID == item.PlanoID);
            int empresaPlanoId;
            if (conflicting != null)
            {
                if (item.EmpresaPlanoID == conflicting.EmpresaPlanoID)
                {
                    empresaPlanoId = conflicting.EmpresaPlanoID;
                }
                else
                {
                    var failure = "Pagamento recebido, mas o mesmo modelo já está ativo permanentemente. Nenhum acesso temporário foi criado.";
                    _additions.MarkFailure(item.EmpresaPlanoAdicaoID, failure, item.StatusPagamento);
                    scope.Complete();
                    return Failure(failure, item);
                }
            }
            else
            {
                // Without an existing link, the plan must still be active in the catalog. The
                // description falls back to the catalog name when it is blank.
                var catalog = (_companyPlans.SelectActiveCatalog() ?? new List<EmpresasPlanos.Planos>())
                    .FirstOrDefault(x => x.PlanoID == item.PlanoID && x.Ativo);
                if (catalog == null)
                    return Failure("O modelo contratado não está mais disponível no catálogo.", item);

                var vinculo = new EmpresasPlanos
                {
                    EmpresaID = item.EmpresaID,
                    PlanoID = item.PlanoID!.Value,
                    DescricaoPlano = !string.IsNullOrWhiteSpace(catalog.Descricao) ? catalog.Descricao : catalog.Nome,
                    TipoPlano = catalog.Tipo,
                    Quantidade = item.Quantidade,
                    Valor = 0,
                };
                var vinculoInsert = _companyPlans.Insert(ref vinculo);
                if (!vinculoInsert.Success)
                    return Failure(string.IsNullOrWhiteSpace(vinculoInsert.Mensagem)
                        ? "Não foi possível ativar o modelo temporário."
                        : vinculoInsert.Mensagem, item);

                empresaPlanoId = vinculo.EmpresaPlanoID;
            }

            // The expiration is stored as paidAt plus 30 days through CalculateExpiration,
            // together with the new link id.
            var activated = _additions.MarkActive(item.EmpresaPlanoAdicaoID, empresaPlanoId, paidAt, CalculateExpiration(paidAt));
            if (!activated.Success)
                return Failure("Não foi possível concluir o vínculo do modelo temporário.", item);

            scope.Complete();
            // After commit the row is read again. Activation counts only if the stored status is
            // Ativo and the stored link matches the one just used.
            item = _additions.SelectById(item.EmpresaPlanoAdicaoID, false) ?? item;
            if (item.Status != EmpresaPlanoAdicaoStatus.Ativo || item.EmpresaPlanoID != empresaPlanoId)
                return Failure("A ativação não foi persistida no estado esperado.", item);

            return new PlanAdditionPaymentProcessResult
            {
                Recognized = true,
                Success = true,
                Activated = true,
                Addition = item,
                Message = "Pagamento confirmado e modelo temporário ativado por 30 dias."
            };
        }
    }

    /// <summary>
    /// Returns true when the addition ends expired, or is already expired or missing. Returns false
    /// when it is not yet due or not eligible, or when its plan link was changed and left in place.
    /// </summary>
    private bool Expire(long id, DateTime now)
    {
        using (Connection.SharedConnectionScope scope = Connection.BeginSharedTransactionScope())
        {
            var item = _additions.SelectById(id, true);
            if (item == null || item.Status == EmpresaPlanoAdicaoStatus.Expirado)
            {
                scope.Complete();
                return true;
            }

            // Only active or failed additions that have a link and an expiration no later than now
            // are eligible. Any other state commits nothing and reports false.
            if ((item.Status != EmpresaPlanoAdicaoStatus.Ativo && item.Status != EmpresaPlanoAdicaoStatus.FalhaOperacional)
                || item.EmpresaPlanoID == null
                || item.DataExpiracao > now)
            {
                scope.Complete();
                return false;
            }

            var vinculo = _companyPlans.SelectByID(item.EmpresaPlanoID.Value);
            // A link now pointing at another company or plan, or with a non-zero value, is no
            // longer treated as the temporary one. It is kept, the addition is marked failed, and
            // an internal alert is sent.
            if (vinculo != null && (vinculo.EmpresaID != item.EmpresaID || vinculo.PlanoID != item.PlanoID || vinculo.Valor != 0))
            {
                var failure = "O vínculo do plano temporário foi alterado; nenhum plano foi removido automaticamente.";
                _additions.MarkFailure(item.EmpresaPlanoAdicaoID, failure);
                scope.Complete();
                SendOperationalAlert(item, failure);
                return false;
            }

            // If the link row is already gone, the addition is still marked expired.
            if (vinculo != null)
            {
                var delete = _companyPlans.Delete(vinculo.EmpresaPlanoID);
                // Throwing here leaves the scope without calling Complete. In maintenance, the
                // exception is counted as a failure for this item.
                if (!delete.Success)
                    throw new InvalidOperationException("Não foi possível remover o plano temporário expirado.");
            }

            var marked = _additions.MarkExpired(item.EmpresaPlanoAdicaoID, now);
            if (!marked.Success)
                throw new InvalidOperationException("O plano foi removido, mas a expiração não pôde ser registrada.");

            scope.Complete();
            // The expiration email is not awaited, so Expire returns without waiting for the send.
            _ = SendExpirationEmailAsync(item);
            return true;
        }
    }

    /// <summary>
    /// Reuses any gateway charge already listed under the addition's reference, re-queried for full
    /// details. Otherwise it builds a single PIX charge from the payer's registration data and the
    /// request values.
    /// </summary>
    private async Task<JObject> FindOrCreatePaymentAsync(EmpresasPlanosAdicoes item, TemporaryPlanAdditionRequest request, GatewayPagamentos gateway)
    {
        var existing = await FindPaymentByReferenceAsync(item.ReferenciaExterna, gateway);
        if (existing != null)
            return await EnrichPaymentAsync(existing, gateway);

        var paymentRequest = new CreatePaymentRequest
        {
            NomeSistema = "ValbeVo",
            UrlNotificacaoSistema = Utils.GetPaymentNotificationUrl(GatewayTipo.Asaas, PagamentoTipo.PIX),
            Cliente = new Clientes
            {
                NomeCompleto = !string.IsNullOrWhiteSpace(request.Pessoa.RazaoSocial) ? request.Pessoa.RazaoSocial : request.Pessoa.NomeFantasia,
                Documento = Utils.FiltraNumeros(request.Pessoa.CNPJCPF),
                Email = request.Pessoa.Email ?? string.Empty,
                Telefone = Utils.FiltraNumeros(request.Pessoa.Telefone ?? string.Empty),
                Celular = Utils.FiltraNumeros(request.Pessoa.Celular ?? string.Empty),
            },
            EnderecoCliente = new ClientesEnderecos
            {
                Endereco = request.Pessoa.Logradouro ?? string.Empty,
                Numero = request.Pessoa.Numero ?? string.Empty,
                Complemento = request.Pessoa.Complemento ?? string.Empty,
                Bairro = request.Pessoa.Bairro ?? string.Empty,
                Cidade = request.Pessoa.Municipio ?? string.Empty,
                UF = request.Pessoa.UF ?? string.Empty,
                CEP = Utils.FiltraNumeros(request.Pessoa.CEP ?? string.Empty),
            },
            ItensPedido = new List<Item>
            {
                new Item
                {
                    // The item reference is the bare GUID, while ReferenciaPedido below carries
                    // the prefixed external reference that lookups search for.
                    reference_id = item.GUID.ToString("D"),
                    name = Truncate("Adição temporária - " + request.PlanoNome, 100),
                    description = Truncate($"{request.PlanoNome} - {request.Quantidade} notas - acesso por 30 dias após o pagamento", 255),
                    quantity = 1,
                    unit_amount = Convert.ToInt32(Math.Round(request.Valor * 100, 0, MidpointRounding.AwayFromZero)),
                },
            },
            CredenciaisAsaas = Credentials(gateway),
            CustomerIdAsaas = request.Pessoa.CodigoClienteASAAS,
            ReferenciaPedido = item.ReferenciaExterna,
            QuantidadeParcelas = 1,
            DataVencimento = DateTime.Today,
        };

        var gatewayClient = new Services.Asaas.AsaasGateway();
        var result = await gatewayClient.CriarPagamentoAsync(paymentRequest, PagamentoTipo.PIX);
        // The gateway result is turned into a JObject, converting through JSON when it is some
        // other object type.
        return result as JObject ?? JObject.Parse(JsonConvert.SerializeObject(result));
    }

    /// <summary>
    /// Returns null when there is no gateway or reference. Otherwise it lists at most the first 10
    /// charges for the reference and returns the first one whose externalReference matches exactly,
    /// ignoring case.
    /// </summary>
    private async Task<JObject?> FindPaymentByReferenceAsync(string reference, GatewayPagamentos gateway)
    {
        if (gateway == null || string.IsNullOrWhiteSpace(reference))
            return null;

        var gatewayClient = new Services.Asaas.AsaasGateway();
        var listResult = await gatewayClient.ListarPagamentosAsync(new ListPaymentsRequest
        {
            CredenciaisAsaas = Credentials(gateway),
            ExternalReference = reference,
            Offset = 0,
            Limit = 10,
        });
        var payload = listResult as JObject ?? JObject.Parse(JsonConvert.SerializeObject(listResult));
        var data = payload["data"] as JArray;
        return data?.OfType<JObject>()
            .FirstOrDefault(x => string.Equals(x["externalReference"]?.ToString(), reference, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Re-queries a found charge by id to get its Pix QR code, and the boleto identification line
    /// when it is a boleto. A payment without an id is returned unchanged.
    /// </summary>
    private static async Task<JObject> EnrichPaymentAsync(JObject payment, GatewayPagamentos gateway)
    {
        var id = payment?["id"]?.ToString();
        if (string.IsNullOrWhiteSpace(id))
            return payment!;

        var type = ResolvePaymentType(payment);
        var gatewayClient = new Services.Asaas.AsaasGateway();
        var result = await gatewayClient.ConsultarPagamentoAsync(new ConsultPaymentRequest
        {
            PaymentId = id,
            IncludePixQrCode = true,
            IncludeBoletoIdentificationField = type == PagamentoTipo.BOLETO,
            CredenciaisAsaas = Credentials(gateway)
        }, type);
        return result as JObject ?? JObject.Parse(JsonConvert.SerializeObject(result));
    }

    /// <summary>
    /// A missing or unknown billingType is treated as boleto.
    /// </summary>
    private static PagamentoTipo ResolvePaymentType(JObject payment) =>
        string.Equals(payment?["billingType"]?.ToString(), "PIX", StringComparison.OrdinalIgnoreCase)
            ? PagamentoTipo.PIX
            : PagamentoTipo.BOLETO;

    /// <summary>
    /// Copies the gateway fields onto the addition. A field absent from the payload keeps its
    /// previous value, except PayloadGateway, which always takes the full payload.
    /// </summary>
    private static void ApplyGatewayPayload(EmpresasPlanosAdicoes item, JObject payload)
    {
        if (item == null || payload == null) return;
        item.AsaasPagamentoID = payload["id"]?.ToString() ?? item.AsaasPagamentoID;
        item.StatusPagamento = payload["status"]?.ToString() ?? item.StatusPagamento;
        item.LinkCobranca = payload["invoiceUrl"]?.ToString() ?? item.LinkCobranca;
        item.LinkBoleto = payload["bankSlipUrl"]?.ToString() ?? item.LinkBoleto;
        // The boleto line is taken from a top-level field first, then from a nested boleto object.
        item.LinhaDigitavel = payload["identificationField"]?.ToString()
            ?? payload.SelectToken("boleto.identificationField")?.ToString()
            ?? item.LinhaDigitavel;
        item.PixCopiaCola = payload.SelectToken("pixQrCode.payload")?.ToString() ?? item.PixCopiaCola;
        item.PixQrCodeBase64 = payload.SelectToken("pixQrCode.encodedImage")?.ToString() ?? item.PixQrCodeBase64;
        // The due date changes only when dueDate parses exactly as year-month-day. Any other
        // format keeps the previous date.
        if (DateTime.TryParseExact(payload["dueDate"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var due))
            item.DataVencimento = due;
        item.PayloadGateway = payload.ToString(Formatting.None);
    }

    /// <summary>
    /// An addition without a stored gateway uses the default gateway. Otherwise the gateway it was
    /// created with is resolved again.
    /// </summary>
    private Services.Asaas.SyncAsaasGatewayResolutionResult ResolveGatewayForRecovery(int? gatewayId)
    {
        if (!gatewayId.HasValue)
            return _syncAsaasGatewayResolver.ResolveDefault(true);
        return _syncAsaasGatewayResolver.ResolveExisting(gatewayId.Value, true);
    }

    /// <summary>
    /// Adds 30 calendar days and keeps the time of day from paidAt.
    /// </summary>
    internal static DateTime CalculateExpiration(DateTime paidAt) => paidAt.AddDays(30);

    /// <summary>
    /// A null gateway gives empty credentials with sandbox off.
    /// </summary>
    private static CredentialsRequest Credentials(GatewayPagamentos gateway) => new()
    {
        AccessToken = gateway?.ApiKey ?? string.Empty,
        WebhookAuthToken = gateway?.ApiSecret ?? string.Empty,
        Sandbox = gateway?.Sandbox ?? false,
    };

    private async Task SendChargeEmailAsync(EmpresasPlanosAdicoes item, Empresas empresa, Pessoas pessoa)
    {
        // Recipients are the addition's email, the payer's and the company's contact addresses,
        // plus the internal list, with case-insensitive duplicates removed.
        var email = JoinEmails(item.Email, pessoa?.Email, empresa?.EmailContato, InternalEmail);
        var url = Utils.CombineUrl(Utils.pathSistema, "CobrancaPlano/" + item.GUID.ToString("D"));
        var body = EnviarEmail.FormatoEmailClienteCobrancaAdicaoTemporaria(
            empresa?.RazaoSocial, empresa?.CNPJ, item.DataSolicitacao, item.PlanoNome, item.Quantidade,
            item.ValorContratado, url, item.PixCopiaCola);
        // For grouped payers, the email is prefixed with an HTML-encoded line naming the payer and
        // the company receiving the plan.
        if (item.PessoaPagadoraAgrupamentoID != null)
            body = "<p>Pagador: " + Html(pessoa?.RazaoSocial) + " · Empresa beneficiária: " + Html(empresa?.RazaoSocial) + "</p>" + body;
        await EnviarEmail.EnviarAsync(email, "noreply@emissor.example", "ValbeVo",
            "Cobrança da ativação temporária de modelo - ValbeVo", "Cobrança de ativação temporária.", body);
    }

    private async Task SendActivationEmailIfNeededAsync(PlanAdditionPaymentProcessResult result)
    {
        // Only a fresh, successful activation with a loaded addition sends this email. Repeat
        // processing returns Activated = false and skips it.
        if (result?.Success != true || !result.Activated || result.Addition == null) return;
        var item = result.Addition;
        var body = EnviarEmail.FormatoEmailClienteModeloTemporarioAtivado(
            item.EmpresaRazaoSocial, item.CNPJ, item.PlanoNome, item.Quantidade, item.DataAtivacao, item.DataExpiracao);
        // The payer's name is looked up by PessoaPagadoraAgrupamentoID, and a missing person
        // encodes as an empty string.
        if (item.PessoaPagadoraAgrupamentoID != null)
            body = "<p>Pagador: " + Html(_people.SelectByID(item.PessoaPagadoraAgrupamentoID.Value)?.RazaoSocial) + " · Empresa beneficiária: " + Html(item.EmpresaRazaoSocial) + "</p>" + body;
        await EnviarEmail.EnviarAsync(JoinEmails(item.Email, InternalEmail), "noreply@emissor.example", "ValbeVo",
            "Modelo temporário ativado - ValbeVo", "Modelo temporário ativado.", body);
    }

    private async Task SendExpirationEmailAsync(EmpresasPlanosAdicoes item)
    {
        var body = BuildExpirationEmailBody(item);
        if (item.PessoaPagadoraAgrupamentoID != null)
            body = "<p>Pagador: " + Html(_people.SelectByID(item.PessoaPagadoraAgrupamentoID.Value)?.RazaoSocial) + " · Empresa beneficiária: " + Html(item.EmpresaRazaoSocial) + "</p>" + body;
        await EnviarEmail.EnviarAsync(JoinEmails(item.Email, InternalEmail), "noreply@emissor.example", "ValbeVo",
            "Modelo temporário expirado - ValbeVo", "Modelo temporário expirado.", body);
    }

    /// <summary>
    /// Every inserted value is HTML-encoded, and a null item produces empty fields instead of
    /// throwing.
    /// </summary>
    internal static string BuildExpirationEmailBody(EmpresasPlanosAdicoes? item) =>
                    "<h2>Modelo temporário expirado</h2>" +
                    $"<p>Empresa: {Html(item?.EmpresaRazaoSocial)}</p>" +
                    $"<p>CNPJ: {Html(item?.CNPJ)}</p>" +
                    $"<p>Modelo: {Html(item?.PlanoNome)}</p>" +
                    "<p>O acesso temporário de 30 dias foi removido automaticamente.</p>";

    /// <summary>
    /// The alert send is not awaited, so the caller continues without its result.
    /// </summary>
    private static void SendOperationalAlert(EmpresasPlanosAdicoes item, string message) =>
        _ = EnviarEmail.EnviarAsync(InternalEmail, "noreply@emissor.example", "ValbeVo",
            "Falha operacional em adição temporária", "Falha operacional.",
            $"<p>Adição: {item?.EmpresaPlanoAdicaoID}</p><p>Empresa: {item?.EmpresaID}</p><p>{Html(message)}</p>");

    /// <summary>
    /// The check is ordinal and case-sensitive, so only errors written with GroupReviewPrefix
    /// exactly as defined count.
    /// </summary>
    internal static bool RequiresGroupReview(EmpresasPlanosAdicoes? item) =>
        item?.UltimoErro?.StartsWith(GroupReviewPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// With a payer id, the company must belong to that payer's group; otherwise it must be
    /// individual. In both cases the query must return exactly one company row that is not
    /// cancelled and has no cancellation date.
    /// </summary>
    private static void ValidateGrouping(int companyId, long? payerId)
    {
        if (payerId != null) CompanyGrouping.EnsureMember(companyId, payerId.Value);
        else CompanyGrouping.EnsureIndividual(companyId);

        var conn = new Connection();
        conn.ComandoSQL.CommandText = "SELECT EmpresaID FROM dbo.Empresas WHERE EmpresaID=@Company AND ISNULL(Cancelada,0)=0 AND CanceladaData IS NULL";
        conn.ComandoSQL.Parameters.Add(new SqlParameter("@Company", companyId));
        var error = new ErrorComando();
        var dt = conn.ExecutaSelect(ref error);
        if (!error.Success || dt == null || dt.Rows.Count != 1)
            throw new InvalidOperationException("Empresa indisponível ou cancelada. A contratação temporária exige conferência operacional antes de criar cobrança ou ativar o acesso.");
    }

    private static void ValidateRequest(TemporaryPlanAdditionRequest request)
    {
        if (request?.Empresa == null || request.Pessoa == null)
            throw new InvalidOperationException("Empresa ou responsável financeiro não localizado.");
        // && binds before ||, so the request is rejected if a payer is given but differs from
        // Pessoa.PessoaID, or if plan, quantity or value is zero or negative.
        if (request.PessoaPagadoraAgrupamentoID != null && request.Pessoa.PessoaID != request.PessoaPagadoraAgrupamentoID.Value || request.PlanoID <= 0 || request.Quantidade <= 0 || request.Valor <= 0)
            throw new InvalidOperationException("Modelo, quantidade ou valor inválido.");
        if (string.IsNullOrWhiteSpace(request.Solicitante) || string.IsNullOrWhiteSpace(request.Vendedor))
            throw new InvalidOperationException("Solicitante e vendedor são obrigatórios.");
    }

    /// <summary>
    /// A null or blank reference is not a plan addition. The prefix is matched ignoring case.
    /// </summary>
    public static bool IsPlanAdditionReference(string? reference) =>
        !string.IsNullOrWhiteSpace(reference) &&
        reference.StartsWith(ExternalReferencePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Recognized is true only when the addition was found, so a failure before lookup reads as
    /// unrecognized.
    /// </summary>
    private static PlanAdditionPaymentProcessResult Failure(string message, EmpresasPlanosAdicoes? item = null) => new()
    {
        Recognized = item != null,
        Success = false,
        Addition = item,
        Message = message,
    };

    /// <summary>
    /// Commas are treated as separators too. Each part is trimmed, parts without '@' are dropped,
    /// and two addresses that differ only in case collapse into one before joining with ';'.
    /// </summary>
    private static string JoinEmails(params string?[] values)
    {
        return string.Join(";", (values ?? Array.Empty<string?>())
            .SelectMany(x => (x ?? string.Empty).Replace(',', ';').Split(';', StringSplitOptions.RemoveEmptyEntries))
            .Select(x => x.Trim()).Where(x => x.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase));
    }
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    private static string HtmlAttribute(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Example: a 120-character name with max 100 keeps its first 100 characters. Null becomes
    /// empty, and strings within the limit are returned as they are.
    /// </summary>
    private static string Truncate(string? value, int max) => string.IsNullOrEmpty(value) || value.Length <= max ? value ?? string.Empty : value[..max];

    /// <summary>
    /// Identity used when no user is supplied. Its company and user ids come from the sync settings
    /// in Utils.
    /// </summary>
    private static UsuarioBO CreateTechnicalUser() => new()
    {
        EmpresaID = Utils.SyncEmpresaID,
        UserID = Utils.SyncUserIDSistema,
        UserNome = "Planos temporários",
        Login = "planos.temporarios@emissor.example",
        IP = "127.0.0.1",
        Ativo = true,
        Confirmado = true,
    };
}
