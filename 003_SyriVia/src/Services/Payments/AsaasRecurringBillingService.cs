/*
 * Charges stored credit-card tokens through Asaas for receivables due for renewal, then settles
 * each resulting payment. ExecuteAsync resolves the default Asaas gateway and loads the eligible
 * receivables. For each one it loads the customer, skips customers without an Asaas customer code
 * or card token, builds a one-item payment request and passes the gateway response to
 * PaymentSettlementService. Outcomes are sorted into the Renewed, NotRenewed and MissingCard lists
 * on the result, and only exceptions make the run unsuccessful.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using SyriVia.Services.Asaas;
using SyriVia.Services.Asaas.Requests;
using SyriVia.Services.PagSeguro.Objetos.Charges;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UsuarioBO = SyriVia.BusinessObject.UsuarioBO;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.Payments;

public class AsaasRecurringBillingService
{
    private readonly UsuarioBO _usuario;
    private readonly Classes.AcessoBanco.Financeiro.ContasReceber _dtContasReceber;
    private readonly Classes.AcessoBanco.Cadastros.Pessoas _dtPessoas;
    private readonly SyncAsaasGatewayResolver _syncAsaasGatewayResolver;
    private readonly PaymentSettlementService _paymentSettlementService;

    /// <summary>
    /// Without a user, an internal system user built from the Utils sync ids is used. It is kept
    /// and shared with all four dependencies.
    /// </summary>
    public AsaasRecurringBillingService(UsuarioBO usuario = null)
    {
        _usuario = usuario ?? new UsuarioBO
        {
            EmpresaID = Utils.SyncEmpresaID,
            UserID = Utils.SyncUserIDSistema,
            UserNome = "Console Financeiro Asaas",
            Login = "financeiro.asaas@empresa.example",
            IP = "127.0.0.1",
            Ativo = true,
            Confirmado = true
        };

        _dtContasReceber = new Classes.AcessoBanco.Financeiro.ContasReceber(_usuario);
        _dtPessoas = new Classes.AcessoBanco.Cadastros.Pessoas(_usuario);
        _syncAsaasGatewayResolver = new SyncAsaasGatewayResolver(_usuario);
        _paymentSettlementService = new PaymentSettlementService(_usuario);
    }

    public async Task<AsaasRecurringBillingResult> ExecuteAsync()
    {
        var result = new AsaasRecurringBillingResult();
        // A failed resolution ends the run before any receivable is read and returns the
        // resolver's message.
        var gatewayResolution = _syncAsaasGatewayResolver.ResolveDefault();

        if (!gatewayResolution.Success)
        {
            result.Success = false;
            result.Message = gatewayResolution.Message;
            return result;
        }

        var gateway = gatewayResolution.Gateway;

        result.GatewayPagamentoID = gateway.GatewayPagamentoID;
        result.GatewaySandbox = gateway.Sandbox;

        // A null list is treated as empty. An empty list returns early with only the message set.
        var contas = _dtContasReceber.SelectForGerarPagamentoCartaoSync() ?? new List<Classes.AcessoDados.Financeiro.ContasReceber>();
        if (!contas.Any())
        {
            result.Message = "Nenhum recebimento elegível para renovação via cartão hoje.";
            return result;
        }

        var gatewayClient = new AsaasGateway();

        // Each receivable is handled on its own; a missing customer, missing card or exception
        // only records that item and the loop goes on.
        foreach (var conta in contas)
        {
            var pessoa = _dtPessoas.SelectByID(conta.PessoaID);
            if (pessoa == null || pessoa.PessoaID <= 0)
            {
                result.NotRenewed.Add(new FinanceiroRecurringResumoItem
                {
                    Conta = conta,
                    Motivo = "Pessoa não localizada",
                    Detalhe = "Não foi possível carregar os dados do cliente."
                });
                continue;
            }

            // Both the Asaas customer code and the card token are required. When both are missing,
            // the detail reports the customer code.
            if (string.IsNullOrWhiteSpace(pessoa.CodigoClienteASAAS) || string.IsNullOrWhiteSpace(pessoa.CreditCardTokenClienteASAAS))
            {
                result.MissingCard.Add(new FinanceiroRecurringResumoItem
                {
                    Pessoa = pessoa,
                    Conta = conta,
                    Motivo = "Sem token/cartão",
                    Detalhe = string.IsNullOrWhiteSpace(pessoa.CodigoClienteASAAS)
                        ? "Cliente Asaas não configurado."
                        : "Token do cartão Asaas não configurado."
                });
                continue;
            }

            try
            {
                var createPaymentRequest = BuildAsaasPaymentRequest(conta, pessoa, gateway);
                var response = await gatewayClient.CriarPagamentoAsync(createPaymentRequest, PagamentoTipo.CREDIT_CARD);
                // A response that is not already a JObject is round-tripped through JSON, so the
                // normalizer and the settlement both receive a JObject.
                var payload = response as JObject ?? JObject.Parse(JsonConvert.SerializeObject(response));
                var normalizedStatus = PaymentStatusNormalizer.Normalize((int)GatewayTipo.Asaas, PagamentoTipo.CREDIT_CARD, payload);

                // MatchedConta and the lookup tie the settlement to this exact receivable by id,
                // entry number and the external id from the response. Duplicate settlement is
                // turned off for this source.
                var settlementResult = await _paymentSettlementService.ApplyAsync(new PaymentSettlementRequest
                {
                    GatewayTipo = (int)GatewayTipo.Asaas,
                    PaymentType = PagamentoTipo.CREDIT_CARD,
                    Source = PaymentProcessingSource.RecurringBilling,
                    Gateway = gateway,
                    MatchedConta = conta,
                    Pessoa = pessoa,
                    Lookup = new PaymentSettlementLookup
                    {
                        ContaReceberId = conta.ContaReceberID,
                        NumeroLancamento = conta.NumeroLancamento,
                        PagamentoGatewayGuid = normalizedStatus.ExternalId
                    },
                    Status = normalizedStatus,
                    Payload = payload,
                    EnableDuplicateSettlement = false
                });

                // Renewed only on a successful and confirmed settlement. A successful but
                // unconfirmed one is listed as not renewed with the settlement message and adds no
                // error.
                if (settlementResult.Success && settlementResult.PaymentConfirmed)
                {
                    result.Renewed.Add(settlementResult);
                }
                else
                {
                    result.NotRenewed.Add(new FinanceiroRecurringResumoItem
                    {
                        Pessoa = pessoa,
                        Conta = conta,
                        Motivo = "Cobrança não confirmada",
                        Detalhe = settlementResult.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are the only entries added to Errors, so they alone make Success
                // false below.
                result.Errors.Add(ex.Message);
                result.NotRenewed.Add(new FinanceiroRecurringResumoItem
                {
                    Pessoa = pessoa,
                    Conta = conta,
                    Motivo = "Erro na cobrança",
                    Detalhe = ex.Message
                });
            }
        }

        result.Success = result.Errors.Count == 0;
        result.Message = $"Asaas recorrente finalizado. Renovados: {result.Renewed.Count}. Não renovados: {result.NotRenewed.Count}. Sem token/cartão: {result.MissingCard.Count}.";
        return result;
    }

    private static CreatePaymentRequest BuildAsaasPaymentRequest(
        Classes.AcessoDados.Financeiro.ContasReceber conta,
        Classes.AcessoDados.Cadastros.Pessoas pessoa,
        Classes.AcessoDados.Cadastros.GatewayPagamentos gateway)
    {
        // Asks the calculator for an overdue adjustment using the customer's boleto daily interest
        // and fine percentages. When it reports one, its value and due date replace the
        // receivable's own.
        var adjustment = BillingOverdueChargeAdjustmentCalculator.Calculate(
            conta.Valor,
            conta.DataVencimento,
            conta.Parcela,
            pessoa?.BoletoPercentualJurosDiaAtraso,
            pessoa?.BoletoPercentualMultaAtraso);

        // The amount is sent in cents, rounded half away from zero; e.g. 123.455 becomes 12345.5
        // and rounds to 12346.
        var unitAmount = Convert.ToInt32(Math.Round((adjustment.HasAdjustment ? adjustment.AdjustedValue : conta.Valor) * 100, 0, MidpointRounding.AwayFromZero));
        // Without an adjustment, a due date already past is replaced by today; e.g. a receivable
        // due on the 3rd, charged on the 10th, is sent with the 10th.
        var dueDate = adjustment.HasAdjustment
            ? adjustment.AdjustedDueDate
            : (conta.DataVencimento.Date < DateTime.Today ? DateTime.Today : conta.DataVencimento.Date);

        // Document, phone and postal code keep only digits through Utils.FiltraNumeros, and null
        // address parts become empty strings. The order reference is NumeroLancamento, or the
        // receivable id when that is blank. A single installment is requested.
        return new CreatePaymentRequest
        {
            NomeSistema = "ValbeVo",
            UrlNotificacaoSistema = Utils.GetPaymentNotificationUrl(GatewayTipo.Asaas, PagamentoTipo.CREDIT_CARD),
            Cliente = new Clientes
            {
                NomeCompleto = !string.IsNullOrWhiteSpace(pessoa.RazaoSocial) ? pessoa.RazaoSocial : pessoa.NomeFantasia,
                Documento = Utils.FiltraNumeros(pessoa.CNPJCPF),
                Email = pessoa.Email ?? string.Empty,
                Telefone = Utils.FiltraNumeros(pessoa.Telefone ?? string.Empty),
                Celular = Utils.FiltraNumeros(pessoa.Celular ?? string.Empty)
            },
            EnderecoCliente = new ClientesEnderecos
            {
                Endereco = pessoa.Logradouro ?? string.Empty,
                Numero = pessoa.Numero ?? string.Empty,
                Complemento = pessoa.Complemento ?? string.Empty,
                Bairro = pessoa.Bairro ?? string.Empty,
                Cidade = pessoa.Municipio ?? string.Empty,
                UF = pessoa.UF ?? string.Empty,
                CEP = Utils.FiltraNumeros(pessoa.CEP ?? string.Empty)
            },
            ItensPedido = new List<Item>
            {
                new()
                {
                    // The receivable id is the item reference. Name and description use the
                    // description, or the installment label when it is blank, cut to 100 and 255
                    // characters.
                    reference_id = conta.ContaReceberID.ToString(),
                    name = Truncate(!string.IsNullOrWhiteSpace(conta.Descricao) ? conta.Descricao : conta.Parcela, 100),
                    description = Truncate(!string.IsNullOrWhiteSpace(conta.Descricao) ? conta.Descricao : conta.Parcela, 255),
                    quantity = 1,
                    unit_amount = unitAmount
                }
            },
            CredenciaisAsaas = new CredentialsRequest
            {
                AccessToken = gateway.ApiKey ?? string.Empty,
                Sandbox = gateway.Sandbox,
                WebhookAuthToken = gateway.ApiSecret ?? string.Empty
            },
            CustomerIdAsaas = pessoa.CodigoClienteASAAS,
            CreditCardToken = pessoa.CreditCardTokenClienteASAAS,
            ReferenciaPedido = !string.IsNullOrWhiteSpace(conta.NumeroLancamento) ? conta.NumeroLancamento : conta.ContaReceberID.ToString(),
            QuantidadeParcelas = 1,
            DataVencimento = dueDate
        };
    }

    /// <summary>
    /// Blank or whitespace-only input returns empty. Longer values are cut to the first maxLength
    /// characters with nothing appended.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
