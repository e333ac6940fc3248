/*
 * Takes gateway payment notifications and already identified receivables through one path: the
 * route gives gateway and payment type, the JSON body is reduced to the charge object,
 * PaymentStatusNormalizer turns it into a status, and the lazily built PaymentSettlementService
 * applies it. Webhook calls first check dbo.ReativacaoV1Bloqueios and, while a lock is open, store
 * the envelope in dbo.ReativacaoV1Eventos instead. ReplayLegacyReactivationEventsAsync later feeds
 * those stored envelopes back through the same path with storing turned off.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using SyriVia.Services.PlanAdditions;

namespace SyriVia.Services.Payments;

/// <summary>
/// Handles the gateways' payment notifications: the route names gateway and payment type, the body
/// is normalized (PaymentStatusNormalizer) and applied (PaymentSettlementService); an Asaas payment of
/// a temporary plan addition goes to PlanAdditionService first. While a V1 reactivation holds a lock,
/// incoming notifications are kept in dbo.ReativacaoV1Eventos and replayed once it is released.
/// </summary>
public sealed class PaymentNotificationService : IPaymentNotificationService
{
    private const string RoutePrefix = "Payments/Notification/";
    private readonly UsuarioBO _usuario;
    private PaymentSettlementService? _settlement;

    /// <summary>
    /// Without a user, settlements run as the sync system user of the sync company, so the
    /// settlement layer always receives an acting user.
    /// </summary>
    public PaymentNotificationService(UsuarioBO? usuario = null)
    {
        _usuario = usuario ?? new UsuarioBO
        {
            EmpresaID = Utils.SyncEmpresaID,
            UserID = Utils.SyncUserIDSistema,
            UserNome = "Notificações de pagamento",
            Login = "notificacoes.pagamento@empresa.example",
            IP = "127.0.0.1",
            Ativo = true,
            Confirmado = true
        };
    }

    // Built on first use: its data access opens the database, which a rejected notification never needs.
    private PaymentSettlementService Settlement => _settlement ??= new PaymentSettlementService(_usuario);

    public Task<PaymentNotificationProcessResult> ProcessNotificationAsync(PaymentNotificationEnvelope envelope)
        => ProcessAsync(envelope, preserveWhileLocked: true);

    public async Task<PaymentReconciliationResult> ReconcileKnownPaymentAsync(ContasReceber conta, Pessoas pessoa, Empresas empresa,
        GatewayPagamentos gateway, PagamentoTipo paymentType, JObject payload, PaymentProcessingSource source)
    {
        if (conta == null)
            return new PaymentReconciliationResult { Success = false, Message = "Conta a receber não informada.", Payload = payload };

        // A missing gateway falls back to the type stored on the receivable, so the normalizer
        // still knows which payload layout to read.
        int gatewayTipo = gateway?.Tipo ?? conta.PagamentoGateway;
        var status = PaymentStatusNormalizer.Normalize(gatewayTipo, paymentType, payload ?? new JObject());
        // The lookup is pinned to the caller's ContaReceberID and NumeroLancamento, and the
        // external id from the normalized status fills both guid fields.
        var result = await Settlement.ApplyAsync(new PaymentSettlementRequest
        {
            GatewayTipo = gatewayTipo,
            PaymentType = paymentType,
            Source = source,
            Gateway = gateway,
            MatchedConta = conta,
            Pessoa = pessoa,
            Empresa = empresa,
            Lookup = new PaymentSettlementLookup
            {
                ContaReceberId = conta.ContaReceberID,
                GuidBoleto = status.ExternalId,
                PagamentoGatewayGuid = status.ExternalId,
                NumeroLancamento = conta.NumeroLancamento
            },
            Status = status,
            Payload = payload ?? new JObject()
        });

        return new PaymentReconciliationResult
        {
            Success = result.Success,
            IgnoredWithoutLocalTarget = result.IgnoredWithoutLocalTarget,
            DuplicateStatus = result.DuplicateStatus,
            StatusChanged = result.StatusChanged,
            PaymentConfirmed = result.PaymentConfirmed,
            Message = result.Message,
            Payload = result.Payload
        };
    }

    /// <summary>
    /// Processes the notifications kept while a reactivation was locked, oldest first. Those that fail
    /// stay for a later run; a second concurrent replay returns at once (session application lock).
    /// </summary>
    public async Task ReplayLegacyReactivationEventsAsync()
    {
        // Pooling is off so that disposing the connection really ends the SQL session, which
        // releases the session-owned application lock taken below; a pooled connection would keep
        // the session, and the lock, alive.
        var builder = new SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString()) { Pooling = false };
        using var cn = new SqlConnection(builder.ConnectionString);
        cn.Open();
        // LockTimeout=0 makes sp_getapplock return at once; a negative result means another
        // session holds the lock, so this run leaves the pending events to it.
        using (var gate = Command(cn, @"
DECLARE @r INT;
EXEC @r=sys.sp_getapplock @Resource=N'ValbeVo.ReativacaoV1.Eventos',@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0;
SELECT @r;"))
            if (Convert.ToInt32(gate.ExecuteScalar()) < 0) return;

        // All pending rows are loaded before processing because the UPDATE below reuses this
        // connection, which cannot run a command while a reader is still open on it.
        var rows = new DataTable();
        using (var command = Command(cn, "SELECT EventoID,Envelope FROM dbo.ReativacaoV1Eventos WHERE ProcessadoEm IS NULL ORDER BY EventoID"))
        using (var reader = command.ExecuteReader())
            rows.Load(reader);

        foreach (DataRow row in rows.Rows)
        {
            var envelope = JsonConvert.DeserializeObject<PaymentNotificationEnvelope>((string)row["Envelope"]);
            // preserveWhileLocked is false here so a replayed envelope is applied, not stored back
            // in the event table.
            var result = await ProcessAsync(envelope!, preserveWhileLocked: false);
            // A failed event keeps ProcessadoEm NULL and is picked up by the next run; each
            // success is marked right away, so an interruption only repeats unmarked rows.
            if (!result.Success)
                continue;
            using var mark = Command(cn, "UPDATE dbo.ReativacaoV1Eventos SET ProcessadoEm=SYSUTCDATETIME() WHERE EventoID=@id", ("@id", row["EventoID"]));
            mark.ExecuteNonQuery();
        }
    }

    private async Task<PaymentNotificationProcessResult> ProcessAsync(PaymentNotificationEnvelope envelope, bool preserveWhileLocked)
    {
        // A null envelope or a route without a known gateway and payment type is rejected before
        // any database access.
        if (envelope == null || !TryParseRoute(envelope.Route, out var gateway, out var paymentType))
            return BadRequest("invalid_route", "Rota de notificação sem gateway e tipo de pagamento reconhecidos.");

        JObject body;
        try
        {
            // An empty or blank body is read as {} so it still reaches normalization.
            body = JObject.Parse(string.IsNullOrWhiteSpace(envelope.RawBody) ? "{}" : envelope.RawBody);
        }
        catch (JsonException)
        {
            return BadRequest("invalid_payload", "Corpo da notificação não é um JSON válido.");
        }

        // Only the webhook path checks for reactivation locks, and only after route and body are
        // valid, so malformed notifications are never stored.
        if (preserveWhileLocked && PreserveWhileLocked(envelope))
            return new PaymentNotificationProcessResult { Success = true, Message = "Notificação preservada para processamento após a reativação.", ResponsePayload = new { received = true } };

        // Asaas wraps the payment in "payment", GalaxPay the transaction in "Transaction"; other
        // gateways send the charge itself.
        var payment = body["payment"] as JObject ?? body["Transaction"] as JObject ?? body;

        // An Asaas payment whose externalReference marks a plan addition goes to
        // PlanAdditionService; when it is not recognized there, the notification continues to the
        // normal settlement below.
        if (gateway == GatewayTipo.Asaas && PlanAdditionService.IsPlanAdditionReference(payment["externalReference"]?.ToString()))
        {
            var addition = await new PlanAdditionService(_usuario).TryProcessPaymentAsync(payment, null!);
            if (addition.Recognized)
                return new PaymentNotificationProcessResult { Success = addition.Success, Message = addition.Message, ResponsePayload = new { received = true } };
        }

        var status = PaymentStatusNormalizer.Normalize((int)gateway, paymentType, payment);
        // The lookup offers every key the status carries: Reference as boleto guid when it parses
        // as a Guid and as NumeroLancamento, ExternalId as both gateway guids; Reference "123"
        // gives BoletoGuid null and NumeroLancamento "123".
        var settlement = await Settlement.ApplyAsync(new PaymentSettlementRequest
        {
            GatewayTipo = (int)gateway,
            PaymentType = paymentType,
            Source = PaymentProcessingSource.Webhook,
            Envelope = envelope,
            Lookup = new PaymentSettlementLookup
            {
                BoletoGuid = Guid.TryParse(status.Reference, out var guid) ? guid : null,
                GuidBoleto = status.ExternalId,
                NumeroLancamento = status.Reference,
                PagamentoGatewayGuid = status.ExternalId
            },
            Status = status,
            Payload = payment
        });

        // The reply payload is { received = true } even when settlement fails; failure shows only
        // in Success and the settlement_failed code.
        return new PaymentNotificationProcessResult
        {
            Success = settlement.Success,
            ErrorCode = settlement.Success ? null : "settlement_failed",
            Message = settlement.Message,
            ResponsePayload = new { received = true }
        };
    }

    /// <summary>"…/Payments/Notification/Asaas/PIX" gives Asaas and PIX (names or numbers).</summary>
    internal static bool TryParseRoute(string route, out GatewayTipo gateway, out PagamentoTipo paymentType)
    {
        gateway = default;
        paymentType = default;
        // ".../Payments/Notification/Asaas/PIX/?a=1" loses its query and trailing slash, leaving
        // "Asaas" and "PIX" as the two parts; a third segment makes parts.Length 3 and fails.
        var path = (route ?? string.Empty).Split('?')[0].TrimEnd('/');
        int index = path.IndexOf(RoutePrefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return false;
        var parts = path.Substring(index + RoutePrefix.Length).Split('/');
        // Enum.IsDefined is needed because Enum.TryParse also accepts any numeric text, so a
        // number outside the enum would otherwise parse.
        return parts.Length == 2
               && Enum.TryParse(parts[0], true, out gateway) && Enum.IsDefined(typeof(GatewayTipo), gateway)
               && Enum.TryParse(parts[1], true, out paymentType) && Enum.IsDefined(typeof(PagamentoTipo), paymentType);
    }

    /// <summary>
    /// Keeps the notification while any reactivation lock is open; false (nothing kept) otherwise or
    /// when the lock table does not exist. A repeated notification is kept once.
    /// </summary>
    private static bool PreserveWhileLocked(PaymentNotificationEnvelope envelope)
    {
        using var cn = new SqlConnection(Connection.ResolveEffectiveConnectionString());
        cn.Open();
        // When the lock table does not exist the query returns 0, so notifications go straight to
        // settlement.
        using (var locks = Command(cn, @"
IF OBJECT_ID(N'dbo.ReativacaoV1Bloqueios',N'U') IS NULL SELECT 0;
ELSE SELECT COUNT(*) FROM dbo.ReativacaoV1Bloqueios WHERE Liberado=0;"))
            if (Convert.ToInt32(locks.ExecuteScalar()) == 0) return false;

        // The hash covers the whole serialized envelope, route, headers, body and remote address
        // included, so only an identical delivery counts as a repeat.
        var json = JsonConvert.SerializeObject(envelope);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        using var insert = Command(cn, @"
IF NOT EXISTS(SELECT 1 FROM dbo.ReativacaoV1Eventos WITH(UPDLOCK,HOLDLOCK) WHERE HashEnvelope=@hash)
 INSERT dbo.ReativacaoV1Eventos(HashEnvelope,Envelope) VALUES(@hash,@envelope);", ("@hash", hash), ("@envelope", json));
        insert.ExecuteNonQuery();
        // True is returned also when the envelope was already stored, so a repeated delivery is
        // acknowledged without processing.
        return true;
    }

    /// <summary>
    /// Null parameter values become DBNull so SQL NULL is sent; the 120-second timeout applies to
    /// every command built here.
    /// </summary>
    private static SqlCommand Command(SqlConnection cn, string sql, params (string Name, object Value)[] values)
    {
        var command = new SqlCommand(sql, cn) { CommandTimeout = 120 };
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// IsBadRequest separates malformed notifications from settlement failures, which carry the
    /// settlement_failed code instead.
    /// </summary>
    private static PaymentNotificationProcessResult BadRequest(string code, string message) =>
        new() { Success = false, IsBadRequest = true, ErrorCode = code, Message = message };
}
