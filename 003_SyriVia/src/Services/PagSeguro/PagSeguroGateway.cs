/*
 * Sends card-charge and PIX requests to PagSeguro and turns the answers and status codes into
 * values the rest of the program can use. Each public operation takes an untyped request object
 * and round-trips it through JSON into a specific request type, then validates the payload and the
 * credentials it carries. It then builds a new Endpoints instance into the shared _endpoints field
 * and sends the call along a route produced by MetodosApi. Card flows build Endpoints from the
 * token, or from email and token for the XML calls. PIX flows first load a client certificate
 * through CarregarCertificadoValidado and pass email, token and certificate. Failures surface as
 * PSException with an HTTP-like code, and the static helpers map status codes to Portuguese
 * descriptions, format installment plans and parse transaction XML.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges;
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.PagSeguro.Objetos.PIX;
using SyriVia.Services.PagSeguro.Requests;
using SyriVia.Services.PagSeguro.SDK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace SyriVia.Services.PagSeguro
{
    /// <summary>
    /// Credentials arrive inside each request rather than through a constructor, so one instance
    /// can serve different accounts call by call. The only instance state is _endpoints, which
    /// every public API method overwrites before it is used.
    /// </summary>
    public class PagSeguroGateway
    {
        /// <summary>
        /// Reassigned at the start of each request-sending method and read later in that same call,
        /// across awaits. It therefore holds the connection settings of whichever call assigned it
        /// last.
        /// </summary>
        private Endpoints _endpoints = null;

        /// <summary>
        /// Keys are the PIX charge status strings returned by the PIX API. ObterDescricaoStatusPix
        /// reads this table, and CancelarPagamentoAsync compares against the same literals (ATIVA,
        /// CONCLUIDA, REMOVIDA_PELO_USUARIO_RECEBEDOR).
        /// </summary>
        private static readonly Dictionary<string, string> _statusPixDescricao = new()
        {
            { "ATIVA", "Cobrança criada." },
            { "CONCLUIDA", "Cobrança paga (não aceita novo pagamento)." },
            { "REMOVIDA_PELO_USUARIO_RECEBEDOR", "Cobrança removida pelo usuário recebedor." },
            { "REMOVIDA_PELO_PSP", "Cobrança removida pela PagSeguro." }
        };

        // Mapeamento dos status de cobrança
        private static readonly Dictionary<string, string> _statusChargeDescricao = new()
        {
            { "AUTHORIZED", "Cobrança pré-autorizada." },
            { "PAID", "Cobrança paga (capturada)." },
            { "IN_ANALYSIS", "Pagamento em análise de risco (cartão de crédito)." },
            { "DECLINED", "Cobrança negada pelo PagSeguro ou emissor." },
            { "CANCELED", "Cobrança cancelada." }
        };
        /// <summary>
        /// Maps a numeric transaction status to a charge status name from _statusChargeDescricao.
        /// Several codes collapse into one name: 3 and 4 both become PAID, 2 and 5 become
        /// IN_ANALYSIS, and 6, 7 and 9 become CANCELED.
        /// ObterDescricaoStatusChargePorStatusTransacao uses the original number to tell those
        /// cases apart again.
        /// </summary>
        private static readonly Dictionary<int, string> _statusTransacaoParaCharge = new()
        {
            { 1, "AUTHORIZED" },
            { 2, "IN_ANALYSIS" },
            { 3, "PAID" },
            { 4, "PAID" },
            { 5, "IN_ANALYSIS" },
            { 6, "CANCELED" }, // Estornado
            { 7, "CANCELED" }, // Cancelado
            { 8, "DECLINED" }, // Debitado não pago
            { 9, "CANCELED" }  // Retenção temporária
        };

        /// <summary>
        /// Any tipoPagamento other than PIX is treated as a card charge, and the enum name itself
        /// is sent as payment_method.type. Card amounts go out in centavos as integers, while PIX
        /// amounts go out as decimal reais in a string. The result is whatever
        /// Endpoints.RequestAsync returns, passed back unchanged.
        /// </summary>
        public async Task<object> CriarPagamentoAsync(object requestData, SyriVia.Models.Enums.PagamentoTipo tipoPagamento)
        {
            // A PSException raised below passes through as is. Any other exception thrown while
            // building or sending the payload becomes a 500 "unexpected_error" carrying the
            // original message.
            try
            {
                // ============================
                // TRATAMENTO DE DADOS DE ENTRADA
                // ============================
                if (requestData == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                // Converte para JSON e desserializa para o objeto específico
                var requestJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(requestJson))
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                // The serialize-then-deserialize round trip lets callers pass an anonymous object,
                // a dictionary or a CreatePaymentRequest. Only properties whose JSON names match
                // CreatePaymentRequest survive. Deserializing the JSON literal null yields null,
                // which the next check turns into a 400.
                var request = JsonConvert.DeserializeObject<CreatePaymentRequest>(requestJson);
                if (request == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                // Validações comuns
                if (request.Cliente == null || request.ItensPedido == null || !request.ItensPedido.Any())
                    throw new PSException(422, "unprocessable_entity",
                        "Cliente ou itens não informados.");

                // Credentials come from the request body itself, so each call may target a
                // different PagSeguro account or environment.
                var cred = request.CredenciaisPagSeguro;
                if (cred == null)
                    throw new PSException(400, "bad_request",
                        "Credenciais do PagSeguro não informadas.");

                // ============================
                // SWITCH PRINCIPAL (TIPO PAGAMENTO)
                // ============================

                if (tipoPagamento != SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- CARTÃO: CHARGE ----------------
                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para CHARGE não informadas.");

                    // Card charges build Endpoints from the token and the sandbox flag only. The
                    // email is just part of the presence check above.
                    _endpoints = new Endpoints(cred.Token, cred.Sandbox);

                    // Desempacotar campos comuns para uso em CHARGE
                    var cliente = request.Cliente;
                    var enderecoCliente = request.EnderecoCliente;
                    var itensPedido = request.ItensPedido;
                    var criptografia = request.CartaoCriptografado;
                    var nomeTitular = request.NomeTitularCartao;
                    var referenciaPedido = request.ReferenciaPedido;
                    var referenciaPedidoPadrao = request.ReferenciaPedidoPadrao;
                    var parcelas = request.QuantidadeParcelas;
                    var parcelasComJuros = request.ParcelasComJuros;
                    var valorTotalJuros = request.ValorTotalJuros;

                    // Yields digits only, so the Substring calls below split it by position: the
                    // first two digits become the area code and the rest, cut to nine, the number.
                    // For example, "(11) 98765-4321" gives "11987654321", which becomes area "11"
                    // and number "987654321".
                    string telefone = ObterTelefone(cliente);

                    // Every text field is cut to the length the code allows for it: 30 for the
                    // name, 255 for the email and 14 for the digits-only document. In sandbox mode
                    // the customer's email is replaced by a fixed literal, and otherwise it is
                    // lower-cased.
                    var customer = new SyriVia.Services.PagSeguro.Objetos.Charges.Customer
                    {
                        name = Models.Funcoes.StringUtils.Truncate(cliente.NomeCompleto, 30),
                        email = Models.Funcoes.StringUtils.Truncate(cred.Sandbox ? "email@test.com" : cliente.Email.ToLower(), 255),
                        tax_id = Models.Funcoes.StringUtils.Truncate(
                            Models.Funcoes.StringUtils.FiltraNumeros(cliente.Documento), 14),
                        phones = new List<Phone>
                        {
                            new Phone
                            {
                                // Country code is fixed, so every phone is sent as Brazilian and
                                // typed MOBILE.
                                country = "55",
                                area = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(telefone).Substring(0, 2), 2),
                                number = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(telefone).Substring(2), 9),
                                type = "MOBILE"
                            }
                        }
                    };

                    // Postal code is reduced to digits and capped at 8, and a null complement
                    // becomes an empty string before truncation. Country is fixed to "BRA".
                    var address = new Address
                    {
                        street = Models.Funcoes.StringUtils.Truncate(enderecoCliente.Endereco, 160),
                        number = Models.Funcoes.StringUtils.Truncate(enderecoCliente.Numero, 20),
                        complement = Models.Funcoes.StringUtils.Truncate(enderecoCliente.Complemento ?? "", 40),
                        locality = Models.Funcoes.StringUtils.Truncate(enderecoCliente.Bairro, 60),
                        city = Models.Funcoes.StringUtils.Truncate(enderecoCliente.Cidade, 90),
                        region_code = Models.Funcoes.StringUtils.Truncate(enderecoCliente.UF, 3),
                        country = "BRA",
                        postal_code = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(enderecoCliente.CEP), 8)
                    };

                    // capture = true asks PagSeguro to authorize and capture in one request, and
                    // store = false keeps the card from being saved. The card travels only as the
                    // encrypted string taken from the request. The holder document is the
                    // customer's document, cleaned the same way as tax_id above.
                    var paymentMethod = new PaymentMethod
                    {
                        type = tipoPagamento.ToString(),
                        installments = parcelas,
                        capture = true,
                        card = new Card
                        {
                            encrypted = criptografia,
                            store = false
                        },
                        soft_descriptor = Models.Funcoes.StringUtils.Truncate(request.NomeSistema, 13), // PagSeguro limita a 13 caracteres
                        holder = new Holder
                        {
                            name = Models.Funcoes.StringUtils.Truncate(nomeTitular, 30),
                            tax_id = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(cliente.Documento), 14)
                        }
                    };

                    // The total in centavos is the sum of quantity times unit_amount plus the
                    // parsed interest total. For example, two items at 5000 and one at 2500 with
                    // ValorTotalJuros "340" give 10000 + 2500 + 340 = 12840.
                    int valor = itensPedido.Sum(i => i.quantity * i.unit_amount) + Models.Funcoes.StringUtils.ParseInt(valorTotalJuros);

                    SyriVia.Services.PagSeguro.Objetos.Charges.Fees fees = null;
                    // Fees are attached only when an interest total was sent and is not the
                    // literal "0". Otherwise amount.fees stays null and is serialized as such.
                    if (!string.IsNullOrWhiteSpace(valorTotalJuros) && valorTotalJuros != "0")
                    {
                        // The buyer's interest block repeats the same total already added into
                        // valor, together with the number of installments that carry interest.
                        fees = new SyriVia.Services.PagSeguro.Objetos.Charges.Fees
                        {
                            buyer = new Buyer
                            {
                                interest = new SyriVia.Services.PagSeguro.Objetos.Charges.Interest()
                                {
                                    installments = Models.Funcoes.StringUtils.ParseInt(parcelasComJuros),
                                    total = Models.Funcoes.StringUtils.ParseInt(valorTotalJuros)
                                }
                            }
                        };
                    }

                    var amount = new Amount
                    {
                        value = valor,
                        currency = "BRL",
                        fees = fees
                    };

                    // The reference falls back to ReferenciaPedidoPadrao only when
                    // ReferenciaPedido is null; an empty string is kept. Exactly one notification
                    // URL is registered, cut to 2048 characters.
                    var charge = new Charge
                    {
                        reference_id = Models.Funcoes.StringUtils.Truncate(referenciaPedido ?? referenciaPedidoPadrao, 200),
                        description = "Compra de Ingressos",
                        amount = amount,
                        payment_method = paymentMethod,
                        notification_urls = new List<string> { Models.Funcoes.StringUtils.Truncate(request.UrlNotificacaoSistema, 2048) }
                    };

                    // The full payload, including customer name, document and address, is written
                    // to standard output before sending.
                    var jsonEnviado = JsonConvert.SerializeObject(charge, Newtonsoft.Json.Formatting.Indented);
                    Console.WriteLine($"Payload enviado para PagSeguro:\n{jsonEnviado}");



                    // MetodosApi supplies the URL and the HTTP method as a string, and the method
                    // is wrapped in HttpMethod for the request.
                    var route = MetodosApi.CriarCobranca();
                    return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), charge);
                }
                else if (tipoPagamento == SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- PIX ----------------
                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token) && string.IsNullOrEmpty(cred.PixChave) && string.IsNullOrEmpty(cred.PixCertificadoCaminho) && string.IsNullOrEmpty(cred.PixCertificadoSenha))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para PIX não informadas.");

                    // Usar emails dinâmicos para credenciais
                    string pixEmail = cred.Email;
                    string pixToken = cred.Token;
                    var certPath = cred.PixCertificadoCaminho;
                    var certPass = cred.PixCertificadoSenha;

                    // Loaded before Endpoints is built. A missing, expired or unreadable
                    // certificate stops the call with a PSException before any network request is
                    // made.
                    var cert = CarregarCertificadoValidado(certPath, certPass);

                    _endpoints = new Endpoints(pixEmail, pixToken, cert, cred.Sandbox);

                    var cliente = request.Cliente;
                    // Converts centavos to reais with decimal arithmetic so no binary rounding
                    // creeps in. For example, 3 × 1999 becomes 3 × 19.99 = 59.97, later sent as
                    // "59.97".
                    var valorOriginal = request.ItensPedido.Sum(i => i.quantity * (i.unit_amount / 100m)); // PIX usa valor decimal
                    var chavePIX = cred.PixChave;
                    // The txid is generated fresh for every call: a GUID without hyphens, which is
                    // 32 hex characters. It does not come from the request, so the caller learns
                    // it only from the API response.
                    var referenciaPedidoPadrao = Guid.NewGuid().ToString().Replace("-", "");

                    var itensPedido = request.ItensPedido;
                    var infoAdicionais = new List<InfoAdicionais>();
                    foreach (var item in itensPedido)
                    {
                        // Each item becomes one additional-info entry, with the name cut to 50
                        // characters and a pt-BR amount text cut to 200. For example, 2 units at
                        // 15000 centavos give "2 de 150,00".
                        infoAdicionais.Add(new InfoAdicionais { nome = Models.Funcoes.StringUtils.Truncate(item.name, 50), valor = Models.Funcoes.StringUtils.Truncate(item.quantity + " de " + ((decimal)item.unit_amount / 100m).ToString("#,##0.00", new System.Globalization.CultureInfo("pt-BR")), 200) });
                    }

                    // The charge expires after 1800 seconds (30 minutes). A document with exactly
                    // 11 digits is sent as cpf, and any other length goes into cnpj. The amount is
                    // formatted with invariant culture so the decimal separator is always a dot.
                    var pix = new PIX
                    {
                        calendario = new Calendario
                        {
                            expiracao = "1800"
                        },
                        devedor = Models.Funcoes.StringUtils.FiltraNumeros(cliente.Documento).Length != 11
                           ? new Devedor { cnpj = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(cliente.Documento), 14), nome = Models.Funcoes.StringUtils.Truncate(cliente.NomeCompleto, 200) }
                           : new Devedor { cpf = Models.Funcoes.StringUtils.Truncate(Models.Funcoes.StringUtils.FiltraNumeros(cliente.Documento), 11), nome = Models.Funcoes.StringUtils.Truncate(cliente.NomeCompleto, 200) },
                        valor = new Valor
                        {
                            original = valorOriginal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        },
                        chave = chavePIX,
                        solicitacaoPagador = Models.Funcoes.StringUtils.Truncate("Venda de Ingresso", 140),
                        infoAdicionais = infoAdicionais
                    };

                    var jsonEnviado = JsonConvert.SerializeObject(pix, Newtonsoft.Json.Formatting.Indented);
                    Console.WriteLine($"Payload enviado para PagSeguro:\n{jsonEnviado}");


                    // The generated txid becomes part of the route, which is what lets the PIX
                    // charge be queried and cancelled later by that id.
                    var route = MetodosApi.PixCriarCobranca(referenciaPedidoPadrao);
                    return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), pix);
                }

                throw new PSException(400, "bad_request",
                    "Tipo de pagamento não informado ou inválido.");
            }
            catch (PSException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PSException(500, "unexpected_error", ex.Message ?? "");
            }
        }

        /// <summary>
        /// request.id means the charge id for cards and the txid for PIX. Both branches send no
        /// body and return the raw API response.
        /// </summary>
        public async Task<object> ConsultarPagamentoAsync(object requestData, SyriVia.Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                // ============================
                // TRATAMENTO DE DADOS DE ENTRADA
                // ============================
                if (requestData == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(requestJson))
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var request = JsonConvert.DeserializeObject<ConsultPaymentRequest>(requestJson);

                if (request == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var cred = request.CredenciaisPagSeguro;
                if (cred == null)
                    throw new PSException(400, "bad_request",
                        "Credenciais do PagSeguro não informadas.");

                // ============================
                // SWITCH PRINCIPAL (TIPO PAGAMENTO)
                // ============================

                if (tipoPagamento != SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- CHARGE ----------------
                    if (string.IsNullOrEmpty(request.id))
                        throw new PSException(422, "unprocessable_entity", "ChargeID não informado.");

                    // Same presence rule as creation: either email or token is enough to pass
                    // here.
                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para CHARGE não informadas.");

                    // A fresh card-side Endpoints is built from the token, replacing whatever a
                    // previous call left in _endpoints.
                    _endpoints = new Endpoints(cred.Token, cred.Sandbox);

                    var route = MetodosApi.ConsultarCobranca(request.id);
                    return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), null);
                }
                else if (tipoPagamento == SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- PIX ----------------
                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token) && string.IsNullOrEmpty(cred.PixChave) && string.IsNullOrEmpty(cred.PixCertificadoCaminho) && string.IsNullOrEmpty(cred.PixCertificadoSenha))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para PIX não informadas.");

                    // The txid check runs after the credential check, so a request missing both
                    // reports the credentials first.
                    if (string.IsNullOrEmpty(request.id))
                        throw new PSException(422, "unprocessable_entity", "txid não informado.");



                    // Usar emails dinâmicos para credenciais
                    string pixEmail = cred.Email;
                    string pixToken = cred.Token;
                    var certPath = cred.PixCertificadoCaminho;
                    var certPass = cred.PixCertificadoSenha;

                    // The certificate is reloaded from disk and revalidated on every PIX query.
                    var cert = CarregarCertificadoValidado(certPath, certPass);

                    _endpoints = new Endpoints(pixEmail, pixToken, cert, cred.Sandbox);

                    var route = MetodosApi.PixConsultarCobranca(request.id);
                    return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), null);
                }

                throw new PSException(400, "bad_request",
                    "Tipo de pagamento não informado ou inválido.");
            }
            catch (PSException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PSException(500, "unexpected_error", ex.Message ?? "");
            }
        }

        /// <summary>
        /// For cards, reads the charge first and either returns it as it is or sends a refund for
        /// request.valor in centavos. For PIX, reads the charge and then removes it while it is
        /// still unpaid, or asks for a devolução once it has been paid. For PIX, request.valor of
        /// zero or less means refund the full original amount, while for cards zero is rejected.
        /// </summary>
        public async Task<object> CancelarPagamentoAsync(object requestData, SyriVia.Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                // ============================
                // TRATAMENTO DE DADOS DE ENTRADA
                // ============================
                if (requestData == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(requestJson))
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                // ============================
                // SWITCH PRINCIPAL (TIPO PAGAMENTO)
                // ============================

                if (tipoPagamento != SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- CHARGE ----------------
                    var request = JsonConvert.DeserializeObject<RefundChargePaymentRequest>(requestJson)
                        ?? throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                    var cred = request.CredenciaisPagSeguro
                        ?? throw new PSException(400, "bad_request",
                        "Credenciais do PagSeguro não informadas.");

                    if (string.IsNullOrEmpty(request.id))
                        throw new PSException(422, "unprocessable_entity", "ChargeID não informado.");

                    // Only zero is rejected here, and the value is sent as given in centavos.
                    if (request.valor == 0)
                        throw new PSException(422, "unprocessable_entity", "valor não informado.");

                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para CHARGE não informadas.");

                    _endpoints = new Endpoints(cred.Token, cred.Sandbox);

                    // Buscar status atual antes de cancelar
                    var routeConsulta = MetodosApi.ConsultarCobranca(request.id);
                    // Looking the charge up before cancelling makes the operation idempotent. A
                    // repeated cancel returns the current state instead of sending a second
                    // refund.
                    var responseConsulta = await _endpoints.RequestAsync((routeConsulta.Url, new HttpMethod(routeConsulta.Method)), null);

                    // Re-serializing and deserializing into Charge lets status and amount.summary
                    // be read whatever runtime type RequestAsync returned.
                    var charge = responseConsulta != null
                        ? JsonConvert.DeserializeObject<Charge>(JsonConvert.SerializeObject(responseConsulta))
                        : null;

                    if (charge == null)
                        throw new PSException(500, "unexpected_error",
                            "Falha ao consultar o status da cobrança para devolver.");

                    // Se já estiver cancelado, retorna imediatamente (idempotente)
                    if (string.Equals(charge.status, "CANCELLED", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(charge.status, "CANCELED", StringComparison.OrdinalIgnoreCase))
                    {
                        return responseConsulta;
                    }

                    // Se já foi reembolsado (ou existe valor refunded no summary), retorna imediatamente
                    if (string.Equals(charge.status, "REFUNDED", StringComparison.OrdinalIgnoreCase)
                        || (charge.amount?.summary?.refunded ?? 0) > 0)
                    {
                        // Any refunded amount in the summary stops the flow. For example, with 500
                        // of 10000 already refunded, a new request returns the consult response
                        // and sends no further refund.
                        return responseConsulta;
                    }

                    // Body para chamada
                    var requestBody = new
                    {
                        amount = new
                        {
                            value = request.valor
                        }
                    };

                    // Agora chama em cancelar
                    routeConsulta = MetodosApi.CancelarCobranca(request.id);
                    // The body carries only amount.value in centavos, so the same call serves full
                    // and partial refunds depending on request.valor.
                    return await _endpoints.RequestAsync((routeConsulta.Url, new HttpMethod(routeConsulta.Method)), requestBody);
                }
                else if (tipoPagamento == SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // ---------------- PIX ----------------
                    var request = JsonConvert.DeserializeObject<RefundPixPaymentRequest>(requestJson);

                    // The PIX cancel request has its own shape, deserialized from the same JSON,
                    // so the card and PIX branches accept different fields.
                    if (request == null)
                        throw new PSException(400, "bad_request",
                            "Não foi possível interpretar os dados de entrada.");

                    var cred = request.CredenciaisPagSeguro;
                    if (cred == null)
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro não informadas.");

                    if (string.IsNullOrEmpty(cred.Email) && string.IsNullOrEmpty(cred.Token) && string.IsNullOrEmpty(cred.PixChave) && string.IsNullOrEmpty(cred.PixCertificadoCaminho) && string.IsNullOrEmpty(cred.PixCertificadoSenha))
                        throw new PSException(400, "bad_request",
                            "Credenciais do PagSeguro para PIX não informadas.");

                    if (string.IsNullOrEmpty(request.id))
                        throw new PSException(422, "unprocessable_entity", "txid não informado.");

                    // Usar emails dinâmicos para credenciais
                    string pixEmail = cred.Email;
                    string pixToken = cred.Token;
                    var certPath = cred.PixCertificadoCaminho;
                    var certPass = cred.PixCertificadoSenha;

                    var cert = CarregarCertificadoValidado(certPath, certPass);

                    _endpoints = new Endpoints(pixEmail, pixToken, cert, cred.Sandbox);

                    // Buscar pagamento original
                    var routeConsulta = MetodosApi.PixConsultarCobranca(request.id);
                    var responseOriginal = await _endpoints.RequestAsync((routeConsulta.Url, new HttpMethod(routeConsulta.Method)), null);

                    // An empty answer from the consult is reported as 404 before any parsing.
                    if (responseOriginal == null)
                        throw new PSException(404, "not_found", "Pagamento não encontrado.");

                    string jsonOriginal = JsonConvert.SerializeObject(responseOriginal);
                    // The response is reparsed into PIXResponse so that status, the pix list and
                    // its devolucoes can be inspected.
                    var pagamentoOriginal = JsonConvert.DeserializeObject<PIXResponse>(jsonOriginal)
                        ?? throw new PSException(500, "unexpected_error", "Não foi possível interpretar a resposta do pagamento PIX.");

                    if (string.Equals(pagamentoOriginal.status, "REMOVIDA_PELO_USUARIO_RECEBEDOR", StringComparison.OrdinalIgnoreCase))
                    {
                        // An already removed charge returns the parsed PIXResponse rather than the
                        // raw response object that other branches return.
                        return pagamentoOriginal;
                    }

                    // Looks at every devolução of every received payment, treating null lists as
                    // empty. A single DEVOLVIDO entry anywhere makes the call return without a new
                    // request.
                    bool jaTemDevolucao = pagamentoOriginal.pix?.SelectMany(p => p.devolucoes ?? new List<Devolucao>())
                       .Any(d => d.status == "DEVOLVIDO") == true;

                    if (jaTemDevolucao)
                    {
                        return pagamentoOriginal;
                    }

                    bool semTransacoes = (pagamentoOriginal.pix == null || pagamentoOriginal.pix.Count == 0);
                    // Only an ATIVA charge with no payments is removed, by sending status
                    // REMOVIDA_PELO_USUARIO_RECEBEDOR to the cancel route. A CONCLUIDA charge with
                    // payments gets a devolução, and every other combination ends in 422.
                    if (string.Equals(pagamentoOriginal.status, "ATIVA", StringComparison.OrdinalIgnoreCase) && semTransacoes)
                    {
                        // Se a cobrança está ativa mas sem pagamentos, podemos cancelar
                        var bodyCancel = new
                        {
                            status = "REMOVIDA_PELO_USUARIO_RECEBEDOR"
                        };
                        routeConsulta = MetodosApi.PixCancelarCobranca(request.id);
                        return await _endpoints.RequestAsync((routeConsulta.Url, new HttpMethod(routeConsulta.Method)), bodyCancel);
                    }
                    else if (string.Equals(pagamentoOriginal.status, "CONCLUIDA", StringComparison.OrdinalIgnoreCase) && !semTransacoes)
                    {
                        // Se foi concluída, solicitar devolução

                        var endToEndId = pagamentoOriginal.pix?.FirstOrDefault()?.endToEndId;
                        // Only the first payment in the pix list is refunded. Its endToEndId is
                        // required to build the devolução route.
                        if (string.IsNullOrEmpty(endToEndId))
                            throw new PSException(422, "unprocessable_entity", "EndToEndId não encontrado na cobrança para devolução.");

                        // Obter o valor original do pagamento (caso o informado seja <= 0)
                        int valorFinal;
                        // When no positive value is sent, the charge's original amount string is
                        // parsed with invariant culture and converted to centavos. For example,
                        // "59.97" becomes 59.97 × 100 = 5997. An unparsable or missing value
                        // yields 0 and hits the check below.
                        if (request.valor <= 0)
                        {
                            var valorOriginalDecimal = decimal.TryParse(pagamentoOriginal.valor?.original,
                                                                        System.Globalization.NumberStyles.Number,
                                                                        System.Globalization.CultureInfo.InvariantCulture,
                                                                        out var v) ? v : 0m;
                            valorFinal = (int)(valorOriginalDecimal * 100); // converte para centavos
                        }
                        else
                        {
                            valorFinal = request.valor;
                        }

                        if (valorFinal <= 0)
                        {
                            throw new PSException(422, "unprocessable_entity", "Valor da devolução não informado nem encontrado na cobrança.");
                        }

                        // Centavos are turned back into a two-decimal string for the PIX API. For
                        // example, 5997 becomes "59.97".
                        var valorFormatado = ((decimal)valorFinal / 100.0m).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

                        // Body para chamada
                        var requestBody = new
                        {
                            valor = valorFormatado
                        };

                        // Chama para devolver
                        routeConsulta = MetodosApi.PixSolicitarDevolucao(endToEndId, request.id);
                        // The devolução route combines the payment's endToEndId with the charge
                        // txid from the request.
                        var responseDevolvido = await _endpoints.RequestAsync((routeConsulta.Url, new HttpMethod(routeConsulta.Method)), requestBody);
                        // Parses the text form of the response, which works when RequestAsync
                        // returns a JSON token whose ToString is the JSON text.
                        var devolucao = responseDevolvido != null
                            ? JsonConvert.DeserializeObject<Devolucao>(responseDevolvido.ToString())
                            : null;

                        // DEVOLVIDO returns the devolução response as is. EM_PROCESSAMENTO reruns
                        // ConsultarPagamentoAsync with the same request and type, which reads id
                        // and credentials from it, and so returns the charge state instead.
                        // NAO_REALIZADO gives 422 with the reason, and anything else, including a
                        // null parse, gives 400.
                        if (devolucao?.status == "DEVOLVIDO")
                        {
                            return responseDevolvido;
                        }
                        else if (devolucao?.status == "EM_PROCESSAMENTO")
                        {
                            // Faz consulta novamente para verificar status
                            return await ConsultarPagamentoAsync(request, tipoPagamento);
                        }
                        else if (devolucao?.status == "NAO_REALIZADO")
                        {
                            throw new PSException(422, "unprocessable_entity", $"Devolução rejeitada: {devolucao?.motivo ?? "motivo não informado"}.");
                        }
                        else
                        {
                            throw new PSException(400, "bad_request", $"Devolução falhou. Status: {devolucao?.status ?? "desconhecido"} - Motivo: {devolucao?.motivo ?? "não informado"}");
                        }
                    }
                    else
                    {
                        // Já foi cancelada, branco ou faltando informações
                        throw new PSException(422, "unprocessable_entity", $"Ação inválida para o status atual da cobrança: {pagamentoOriginal.status}");
                    }
                }

                throw new PSException(400, "bad_request",
                    "Tipo de pagamento não informado ou inválido.");
            }
            catch (Exception ex) when (ex is not PSException)
            {
                // The exception filter lets every PSException propagate untouched, the same effect
                // as the explicit rethrow in the other methods. Only unexpected exceptions are
                // wrapped as 500.
                throw new PSException(500, "unexpected_error", ex.Message ?? "");
            }
        }

        /// <summary>
        /// Resolves an incoming notification to the current payment data. For cards, the
        /// notificationCode is exchanged for transaction XML, returned as the XmlDocument from
        /// RequestXmlAsync. For PIX, the txId from the webhook body is looked up as a charge and
        /// the JSON response is returned.
        /// </summary>
        public async Task<object> ConsultarNotificacaoAsync(object requestData, SyriVia.Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                if (requestData == null)
                    throw new PSException(400, "bad_request", "Dados de entrada ausentes.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(requestJson))
                    throw new PSException(400, "bad_request", "Não foi possível interpretar os dados de entrada.");

                if (tipoPagamento != SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    // Fluxo atual para cartões (posted form do Checkout/site)
                    var request = JsonConvert.DeserializeObject<NotificationChargeRequest>(requestJson)
                        ?? throw new PSException(400, "bad_request", "Não foi possível interpretar os dados de entrada.");

                    var cred = request.CredenciaisPagSeguro
                        ?? throw new PSException(400, "bad_request", "Credenciais do PagSeguro não informadas.");

                    if (string.IsNullOrEmpty(request.notificationCode))
                        throw new PSException(400, "bad_request", "notificationCode não informado.");

                    if (string.IsNullOrEmpty(request.notificationType))
                        throw new PSException(400, "bad_request", "notificationType não informado.");

                    // Unlike creation and query, this path requires both email and token, because
                    // the XML lookup uses both.
                    if (string.IsNullOrEmpty(cred.Email) || string.IsNullOrEmpty(cred.Token))
                        throw new PSException(400, "bad_request", "Credenciais do PagSeguro para CHARGE não informadas.");

                    // The three-argument constructor combines email, token and sandbox flag, the
                    // credential form used by both XML calls here and in ConsultarSessionId.
                    _endpoints = new Endpoints(cred.Email, cred.Token, cred.Sandbox);

                    var route = MetodosApi.ConsultarPagamentoPorNotificationCodeXml(request.notificationCode);
                    // The route also carries an Accept value, so the XML variant of the request is
                    // used.
                    return await _endpoints.RequestXmlAsync((route.Url, new HttpMethod(route.Method), route.Accept), null);
                }
                else if (tipoPagamento == SyriVia.Models.Enums.PagamentoTipo.PIX)
                {
                    var request = JsonConvert.DeserializeObject<NotificationPixRequest>(requestJson);
                    if (request == null)
                        throw new PSException(400, "bad_request", "Não foi possível interpretar os dados de entrada.");

                    var cred = request.CredenciaisPagSeguro
                        ?? throw new PSException(400, "bad_request", "Credenciais do PagSeguro não informadas.");

                    // PIX usa JSON: busca txid dentro do body PIXNotification
                    var pixNotif = request.PIXNotification
                        ?? throw new PSException(400, "bad_request", "Não foi possível interpretar o JSON da notificação PIX.");

                    // Both txId and endToEndId must be present, although only txId is used to look
                    // the charge up.
                    if (pixNotif == null || string.IsNullOrEmpty(pixNotif.txId) || string.IsNullOrEmpty(pixNotif.endToEndId))
                        throw new PSException(400, "bad_request", "Dados obrigatórios da notificação PIX ausentes.");

                    // Validar credenciais PIX
                    if (string.IsNullOrEmpty(cred.Email) || string.IsNullOrEmpty(cred.Token) ||
                        string.IsNullOrEmpty(cred.PixCertificadoCaminho) || string.IsNullOrEmpty(cred.PixCertificadoSenha))
                        throw new PSException(400, "bad_request", "Credenciais do PagSeguro para PIX não informadas.");

                    var cert = CarregarCertificadoValidado(cred.PixCertificadoCaminho, cred.PixCertificadoSenha);

                    _endpoints = new Endpoints(cred.Email, cred.Token, cert, cred.Sandbox);

                    var route = MetodosApi.PixConsultarCobranca(pixNotif.txId);
                    return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), null);
                }

                throw new PSException(400, "bad_request", "Tipo de pagamento inválido ou conteúdo da notificação incompatível.");
            }
            catch (Exception ex) when (ex is not PSException)
            {
                throw new PSException(500, "unexpected_error", "Erro interno: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks PagSeguro for installment options for a total in centavos and the card's first six
        /// digits. The credit flag is true only for CREDIT_CARD, and the caller's maximum
        /// installment limits are passed through unchanged.
        /// </summary>
        public async Task<object> ConsultarParcelamentoAsync(object requestData, SyriVia.Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                // ============================
                // TRATAMENTO DE DADOS DE ENTRADA
                // ============================
                if (requestData == null)
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(requestJson))
                    throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var request = JsonConvert.DeserializeObject<ConsultInstallmentsRequest>(requestJson)
                    ?? throw new PSException(400, "bad_request",
                        "Não foi possível interpretar os dados de entrada.");

                var cred = request.CredenciaisPagSeguro
                    ?? throw new PSException(400, "bad_request",
                        "Credenciais do PagSeguro não informadas.");

                if (string.IsNullOrEmpty(cred.Email) || string.IsNullOrEmpty(cred.Token))
                    throw new PSException(400, "bad_request",
                        "Credenciais do PagSeguro para CHARGE não informadas.");

                if (request.ValorTotal <= 0)
                    throw new PSException(422, "unprocessable_entity", "Valor total não informado ou inválido.");

                if (string.IsNullOrWhiteSpace(request.CartaoBin))
                    throw new PSException(422, "unprocessable_entity", "BIN do cartão não informado.");

                // Extrai apenas os 6 primeiros dígitos
                var bin = Models.Funcoes.StringUtils.FiltraNumeros(request.CartaoBin);
                // The BIN is cleaned to digits before measuring. For example, "1234 5678" becomes
                // "12345678", which passes and is cut to "123456".
                if (bin.Length < 6)
                    throw new PSException(422, "unprocessable_entity", "BIN do cartão deve conter pelo menos 6 dígitos.");
                bin = bin.Substring(0, 6);

                _endpoints = new Endpoints(cred.Token, cred.Sandbox);

                // Monta URL da requisição
                var route = MetodosApi.ConsultarParcelamento(
                    credito: tipoPagamento == SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD,
                    valorCentavos: request.ValorTotal,
                    cartaoBin: bin,
                    maxParcelas: request.MaximoParcelas,
                    maxParcelasSemJuros: request.MaximoParcelasSemJuros
                );

                // Executa a requisição
                return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), null);
            }
            catch (Exception ex) when (ex is not PSException)
            {
                throw new PSException(500, "unexpected_error", "Erro ao consultar parcelamento: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches a session id through the XML API with email and token. It returns an anonymous
        /// object whose single property session_id holds the text of the first id element.
        /// </summary>
        public async Task<object> ConsultarSessionId(object requestData)
        {
            try
            {
                if (requestData == null)
                    throw new PSException(400, "bad_request", "Dados não informados.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                var request = JsonConvert.DeserializeObject<ConsultSessionRequest>(requestJson)
                    ?? throw new PSException(400, "bad_request", "Não foi possível interpretar as credenciais.");

                var cred = request.CredenciaisPagSeguro;
                if (cred == null)
                    throw new PSException(400, "bad_request", "Credenciais do PagSeguro não informadas.");

                if (string.IsNullOrWhiteSpace(cred.Email) || string.IsNullOrWhiteSpace(cred.Token))
                    throw new PSException(400, "bad_request", "Credenciais PagSeguro inválidas.");

                // Cria endpoint com o token do cliente
                _endpoints = new Endpoints(cred.Email, cred.Token, cred.Sandbox);

                // Monta rota da API
                var route = MetodosApi.ObterSessionIdXml();

                // Envia requisição
                var response = await _endpoints.RequestXmlAsync((route.Url, new HttpMethod(route.Method), route.Accept), null);

                // Extrai o ID da resposta XML (<session><id>...</id></session>)
                var id = response.GetElementsByTagName("id")
                                 .Cast<XmlNode>()
                                 .FirstOrDefault()?.InnerText;

                // A response without a non-blank id element is treated as a server-side failure
                // (500), not a bad request.
                if (string.IsNullOrWhiteSpace(id))
                    throw new PSException(500, "unexpected_error", "SessionID não encontrado na resposta.");

                return new { session_id = id };
            }
            catch (Exception ex) when (ex is not PSException)
            {
                throw new PSException(500, "unexpected_error", "Erro ao consultar SessionID: " + ex.Message);
            }
        }

        /// <summary>
        /// Reuses ConsultSessionRequest only for its credentials. Email and token must both be
        /// non-blank, yet only the token goes into Endpoints. It posts a body with type "card" to
        /// the public-key route and returns the raw response.
        /// </summary>
        public async Task<object> ConsultarPublicKey(object requestData)
        {
            try
            {
                if (requestData == null)
                    throw new PSException(400, "bad_request", "Dados não informados.");

                var requestJson = JsonConvert.SerializeObject(requestData);
                var request = JsonConvert.DeserializeObject<ConsultSessionRequest>(requestJson)
                    ?? throw new PSException(400, "bad_request", "Não foi possível interpretar as credenciais.");

                var cred = request.CredenciaisPagSeguro;
                if (cred == null)
                    throw new PSException(400, "bad_request", "Credenciais do PagSeguro não informadas.");

                if (string.IsNullOrWhiteSpace(cred.Email) || string.IsNullOrWhiteSpace(cred.Token))
                    throw new PSException(400, "bad_request", "Credenciais PagSeguro inválidas.");

                // Cria endpoint com o token do cliente
                _endpoints = new Endpoints(cred.Token, cred.Sandbox);

                // Monta rota da API
                var route = MetodosApi.GerarChavePublica();

                var body = new
                {
                    type = "card"
                };

                // Envia requisição
                return await _endpoints.RequestAsync((route.Url, new HttpMethod(route.Method)), body);
            }
            catch (Exception ex) when (ex is not PSException)
            {
                throw new PSException(500, "unexpected_error", "Erro ao consultar SessionID: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the phone as digits only, or a fixed digit string when the customer has none.
        /// That string is shaped to survive the two-digit area split in CriarPagamentoAsync.
        /// </summary>
        private string ObterTelefone(SyriVia.Services.PagSeguro.Requests.Clientes Cliente)
        {
            if (string.IsNullOrEmpty(Cliente.Telefone))
                return "19999999999";
            return Models.Funcoes.StringUtils.FiltraNumeros(Cliente.Telefone);
        }

        /// <summary>
        /// Resolves the path against AppContext.BaseDirectory after converting both slash kinds to
        /// the platform separator. This way, configured paths written with either separator work on
        /// any OS. If the normalized path is already rooted, Path.Combine returns it unchanged.
        /// </summary>
        private static X509Certificate2 CarregarCertificadoValidado(string caminho, string senha)
        {
            try
            {
                var caminhoRelativo = caminho.Replace('/', System.IO.Path.DirectorySeparatorChar)
                                             .Replace('\\', System.IO.Path.DirectorySeparatorChar);
                var caminhoCompleto = System.IO.Path.Combine(AppContext.BaseDirectory, caminhoRelativo);

                if (!System.IO.File.Exists(caminhoCompleto))
                    throw new PSException(404, "not_found",
                        $"Certificado PagSeguro não encontrado em: {caminhoCompleto}");

                // Loads the PFX with its private key into the machine key set, marked exportable
                // and persisted. A wrong password or a corrupt file raises CryptographicException,
                // which is handled below.
                var cert = new X509Certificate2(
                    caminhoCompleto,
                    senha,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                );

                // validade
                var diasRestantes = (cert.NotAfter - DateTime.Now).TotalDays;
                // Measured against local time. An expired certificate stops the call with 400. One
                // expiring within 10 days only logs a warning with the days rounded up, so 2.3
                // days prints "3 dias", while 1 day prints the singular.
                if (diasRestantes <= 0)
                    throw new PSException(400, "bad_request", $"Credenciais do PagSeguro para PIX com erro, Certificado PagSeguro vencido em: {cert.NotAfter:dd/MM/yyyy}.");
                else if (diasRestantes <= 10)
                {
                    var diasRestantesArredondado = (int)Math.Ceiling(diasRestantes);
                    Console.WriteLine($"Certificado PagSeguro para PIX vence em: {diasRestantesArredondado} dia{(diasRestantesArredondado == 1 ? "" : "s")} ({cert.NotAfter:dd/MM/yyyy})");
                }

                return cert;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Only cryptographic load failures become 401. The 404 for a missing file and the
                // 400 for expiry are PSExceptions already and pass through unchanged.
                throw new PSException(
                    401,
                    "unauthorized",
                    "Falha ao carregar certificado PagSeguro: senha incorreta ou arquivo inválido. Detalhe: " + ex.Message
                );
            }
        }

        /// <summary>
        /// A null status is looked up as an empty key, so both null and unknown values return
        /// "Status desconhecido." instead of throwing.
        /// </summary>
        public static string ObterDescricaoStatusPix(string status)
        {
            if (_statusPixDescricao.TryGetValue(status ?? string.Empty, out var descricao))
                return descricao;
            return "Status desconhecido.";
        }

        /// <summary>
        /// Same lookup for card charge statuses, with the same fallback for null or unmapped input.
        /// </summary>
        public static string ObterDescricaoStatusCharge(string status)
        {
            if (_statusChargeDescricao.TryGetValue(status ?? string.Empty, out var descricao))
                return descricao;
            return "Status desconhecido.";
        }

        /// <summary>
        /// Maps the number to a charge status and appends a detail only for codes 6, 8 and 9. For
        /// example, 6 returns "CANCELED - Cobrança cancelada. (Devolvida)" and 7 returns "CANCELED
        /// - Cobrança cancelada.". Code 3 returns "PAID - Cobrança paga (capturada).", and a number
        /// outside 1–9 returns "Status desconhecido.".
        /// </summary>
        public static string ObterDescricaoStatusChargePorStatusTransacao(int statusTransacao)
        {
            if (_statusTransacaoParaCharge.TryGetValue(statusTransacao, out var chargeStatus))
            {
                // Checar se há descrição no dicionário para o status Charge
                if (_statusChargeDescricao.TryGetValue(chargeStatus, out var descricao))
                {
                    var detalhe = "";

                    if (statusTransacao == 6)
                        detalhe = "Devolvida";
                    else if (statusTransacao == 8)
                        detalhe = "Debitado";
                    else if (statusTransacao == 9)
                        detalhe = "Retenção temporária";

                    // Se detalhe não for vazio, inclua no retorno
                    if ((chargeStatus == "CANCELED" && statusTransacao != 7 || chargeStatus == "DECLINED") && !string.IsNullOrEmpty(detalhe))
                        return $"{chargeStatus} - {descricao} ({detalhe})";

                    // Codes without a detail, such as 1 to 5 and 7, get just "STATUS -
                    // description".
                    return chargeStatus + " - " + descricao;
                }

                return "Status desconhecido. (" + chargeStatus + ")";
            }

            return "Status desconhecido.";
        }

        /// <summary>
        /// Takes the JObject returned by an installments query and turns its credit-card plans into
        /// display items. Each item has a pt-BR Text and the installment count as Value. It returns
        /// an empty list when there is no credit_card section or no plan at all, and a non-JObject
        /// input raises 400.
        /// </summary>
        public async Task<List<object>> ObterParcelasDisponiveisAsync(object responseData)
        {
            try
            {
                if (responseData is not JObject json)
                    throw new PSException(400, "bad_request", "Formato de resposta inválido.");

                var parsedResponse = json.ToObject<InstallmentsResponse>();
                if (parsedResponse?.payment_methods == null ||
                    !parsedResponse.payment_methods.TryGetValue("credit_card", out var creditCardOptions))
                    return new List<object>();

                // Only the first entry, in dictionary order, that has at least one plan is used.
                // If none qualifies, the default pair has a null Value and the method returns an
                // empty list.
                var firstCard = creditCardOptions.FirstOrDefault(x => x.Value?.installment_plans?.Any() == true);
                if (firstCard.Value == null)
                    return new List<object>();

                var lista = new List<object>();
                var culture = new System.Globalization.CultureInfo("pt-BR");

                foreach (var plano in firstCard.Value.installment_plans)
                {
                    string texto;

                    // Singular wording only for exactly one installment. For example, 3 plans of
                    // 3333 centavos give "3 parcelas de R$ 33,33".
                    if (plano.installments != 1)
                    {
                        texto = $"{plano.installments} parcelas de R$ {((decimal)plano.installment_value / 100m).ToString("N2", culture)}";
                    }
                    else
                    {
                        texto = $"{plano.installments} parcela de R$ {((decimal)plano.installment_value / 100m).ToString("N2", culture)}";
                    }

                    // Interest-free plans are labelled as such. Other plans show the buyer's total
                    // interest only when it is positive, for example 450 centavos gives " - com
                    // juros de R$ 4,50".
                    if (plano.interest_free == true)
                    {
                        texto += " - sem juros";
                    }
                    else
                    {
                        var totalJuros = plano.amount?.fees?.buyer?.interest?.total ?? 0;
                        if (totalJuros > 0)
                            texto += " - com juros de R$ " + ((decimal)totalJuros / 100m).ToString("N2", culture);
                    }

                    // Value carries the installment count so a selection can be fed back as
                    // QuantidadeParcelas when creating the charge.
                    lista.Add(new
                    {
                        Text = texto,
                        Value = plano.installments
                    });
                }

                return lista;
            }
            catch (Exception ex) when (ex is not PSException)
            {
                throw new PSException(500, "unexpected_error", "Erro ao processar parcelas: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-reads the XmlDocument through its OuterXml so XmlSerializer can map it onto
        /// TransactionXml. A mismatched root type makes the serializer throw
        /// InvalidOperationException, and this method does not convert that into PSException.
        /// </summary>
        public static SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges.TransactionXml? ParseTransactionXml(System.Xml.XmlDocument xmlDoc)
        {
            var serializer = new XmlSerializer(typeof(SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges.TransactionXml));
            using var reader = new StringReader(xmlDoc.OuterXml);
            return serializer.Deserialize(reader) as SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges.TransactionXml;
        }
    }
}
