/*
 * Wraps the Asaas payments API. Most request methods turn a loosely typed request object into a
 * typed request through a JSON round trip, check the credentials, and rebuild the shared
 * _endpoints client from them before making calls built by MetodosApi. Creating a payment finds or
 * creates the Asaas customer, builds the charge payload, and adds Pix QR code and boleto line data
 * to the response. Query, cancel, list and webhook paths reuse the same lookup, enrichment and
 * status normalization helpers. Manual card payments try to tokenize the card first and send raw
 * card data instead when tokenization is refused with a 403 forbidden error. Installment options
 * are computed locally with no API call.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SyriVia.Models.Enums;
using SyriVia.Models.Funcoes;
using SyriVia.Services.Asaas.Objetos;
using SyriVia.Services.Asaas.Requests;
using SyriVia.Services.Asaas.SDK;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.Asaas
{
    /// <summary>
    /// Holds one mutable _endpoints client, so each operation must set it from its own credentials
    /// before any helper that calls RequestAsync runs.
    /// </summary>
    public class AsaasGateway
    {
        /// <summary>
        /// Replaced by every method that validates credentials. Private helpers such as
        /// ResolverCustomerIdAsync, ConsultarPagamentoBaseAsync and the enrichment lookups read it
        /// without setting it, so they depend on the caller having assigned it first.
        /// </summary>
        private Endpoints _endpoints;

        public virtual async Task<object> CriarPagamentoAsync(object requestData, PagamentoTipo tipoPagamento)
        {
            try
            {
                var request = DeserializeRequest<CreatePaymentRequest>(requestData);

                // These checks run before credentials are validated, so a request with no customer
                // or no items fails with 422 even when credentials are missing too.
                if (request.Cliente == null || request.ItensPedido == null || !request.ItensPedido.Any())
                    throw new AsException(422, "invalid_payment", "Cliente ou itens nao informados.");

                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                // The client is rebuilt with this request's token and sandbox flag before the
                // customer lookup, because ResolverCustomerIdAsync calls the API through it.
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                var customerId = await ResolverCustomerIdAsync(request);
                // Item amounts are in cents and are converted to reais inside ObterValorTotal. A
                // zero or negative total is rejected here, before any payment is created.
                var totalAmount = ObterValorTotal(request.ItensPedido);
                if (totalAmount <= 0)
                    throw new AsException(422, "invalid_payment", "Valor total invalido.");

                var paymentData = new JObject
                {
                    ["customer"] = customerId,
                    ["billingType"] = ObterBillingType(tipoPagamento),
                    ["dueDate"] = ObterDataVencimento(request),
                    ["value"] = totalAmount,
                    ["description"] = ObterDescricaoPedido(request),
                    ["externalReference"] = StringUtils.Truncate(request.ReferenciaPedido ?? string.Empty, 255)
                };

                // A single installment or zero installments sends a plain charge. Otherwise the
                // per-installment value is rounded to cents, e.g. 100.00 over 3 gives 33.33 each,
                // and the total is not adjusted for the lost cent.
                if (request.QuantidadeParcelas > 1)
                {
                    paymentData["installmentCount"] = request.QuantidadeParcelas;
                    paymentData["installmentValue"] = Math.Round(totalAmount / request.QuantidadeParcelas, 2, MidpointRounding.AwayFromZero);
                }

                if (tipoPagamento == PagamentoTipo.CREDIT_CARD)
                {
                    // A stored token is preferred. The raw card and holder blocks are only
                    // required and sent when no token is present.
                    if (!string.IsNullOrWhiteSpace(request.CreditCardToken))
                    {
                        paymentData["creditCardToken"] = request.CreditCardToken;
                    }
                    else
                    {
                        if (request.CreditCard == null || request.CreditCardHolderInfo == null)
                            throw new AsException(422, "invalid_credit_card", "Cartao ou dados do titular nao informados.");

                        paymentData["creditCard"] = MontarCreditCardPayload(request.CreditCard);
                        paymentData["creditCardHolderInfo"] = MontarCreditCardHolderInfoPayload(request.CreditCardHolderInfo, request.Cliente, request.EnderecoCliente);
                        // When the caller supplies no client IP, the loopback address is sent in
                        // its place.
                        paymentData["remoteIp"] = string.IsNullOrWhiteSpace(request.RemoteIp) ? "127.0.0.1" : request.RemoteIp;
                    }
                }
                else if (tipoPagamento == PagamentoTipo.BOLETO)
                {
                    paymentData["postalService"] = false;
                }

                var metodoApi = MetodosApi.CriarPagamento();

                var responseObj = await _endpoints.RequestAsync(metodoApi, paymentData);

                var payment = ObterJObject(responseObj);
                // Records the customer id that was actually used, so
                // CriarPagamentoManualComCartaoAsync can read it back when its preparation step
                // did not produce one.
                payment["customerIdAsaasResolved"] = customerId;
                // Both the Pix QR code and the boleto line lookups are requested for a new
                // payment. Their failures are swallowed, so the created payment is still returned.
                await EnriquecerPagamentoAsync(payment, tipoPagamento, request.CredenciaisAsaas, includePixQrCode: true, includeBoletoIdentificationField: true);

                return payment;
            }
            catch (AsException)
            {
                // AsException is rethrown unchanged to keep its status code and error code. Any
                // other exception becomes a 500 asaas_error carrying only the message.
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        public async Task<object> ConsultarPagamentoAsync(object requestData, PagamentoTipo tipoPagamento)
        {
            try
            {
                var request = DeserializeRequest<ConsultPaymentRequest>(requestData);

                if (string.IsNullOrWhiteSpace(request.PaymentId))
                    throw new AsException(422, "invalid_payment", "PaymentId nao informado.");

                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);
                // The same lookup and enrichment path is used by CancelarPagamentoAsync, but here
                // the caller decides whether the QR code and boleto line are fetched.
                return await ConsultarPagamentoInternoAsync(request.PaymentId, tipoPagamento, request.IncludePixQrCode, request.IncludeBoletoIdentificationField);
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Prepares the card (tokenized or direct fallback), copies the result into paymentRequest,
        /// and runs the normal credit card creation. This method has no catch wrapper, so
        /// exceptions from preparation or creation propagate as thrown.
        /// </summary>
        public virtual async Task<AsaasManualCardPaymentResult> CriarPagamentoManualComCartaoAsync(CreatePaymentRequest paymentRequest, TokenizeCreditCardRequest tokenizationRequest)
        {
            if (paymentRequest == null)
                throw new AsException(422, "invalid_payment", "Dados do pagamento com cartão não informados.");

            if (tokenizationRequest == null)
                throw new AsException(422, "invalid_credit_card", "Dados do cartão não informados.");

            var preparation = await PrepararCartaoPagamentoManualAsync(tokenizationRequest);

            // Preparation always resolves a customer id before returning, so CriarPagamentoAsync
            // skips its own customer search and creation.
            paymentRequest.CustomerIdAsaas = preparation.CustomerIdAsaas;

            // In tokenized mode the raw card and holder data are cleared, so only the token
            // reaches the API. In fallback mode the token is cleared and the raw data from the
            // tokenization request is sent directly.
            if (preparation.Mode == AsaasManualCardPreparationMode.Tokenized)
            {
                paymentRequest.CreditCardToken = preparation.CreditCardToken;
                paymentRequest.CreditCard = null;
                paymentRequest.CreditCardHolderInfo = null;
            }
            else
            {
                paymentRequest.CreditCardToken = null;
                paymentRequest.CreditCard = tokenizationRequest.CreditCard;
                paymentRequest.CreditCardHolderInfo = tokenizationRequest.CreditCardHolderInfo;
                paymentRequest.RemoteIp = tokenizationRequest.RemoteIp;
            }

            // paymentRequest goes through the JSON round trip in DeserializeRequest, so the
            // mutations above must be done before this call to take effect.
            var paymentResponse = await CriarPagamentoAsync(paymentRequest, PagamentoTipo.CREDIT_CARD);
            // The result is normally a JObject. The serialize-and-parse branch covers any other
            // object shape.
            var paymentJson = paymentResponse as JObject ?? JObject.Parse(JsonConvert.SerializeObject(paymentResponse));
            var creditCard = paymentJson["creditCard"] as JObject;

            // Each field takes the first non-blank, trimmed value: preparation data first, then
            // the nested creditCard block of the payment, then top-level payment fields. In
            // fallback mode the preparation values are empty, so the card data comes from the
            // payment response.
            return new AsaasManualCardPaymentResult
            {
                PreparationMode = preparation.Mode,
                CustomerIdAsaas = FirstNonEmpty(
                    preparation.CustomerIdAsaas,
                    paymentJson["customerIdAsaasResolved"]?.ToString()),
                CreditCardToken = FirstNonEmpty(
                    preparation.CreditCardToken,
                    creditCard?["creditCardToken"]?.ToString(),
                    paymentJson["creditCardToken"]?.ToString()),
                CreditCardNumber = FirstNonEmpty(
                    preparation.CreditCardNumber,
                    creditCard?["creditCardNumber"]?.ToString(),
                    paymentJson["creditCardNumber"]?.ToString()),
                CreditCardBrand = FirstNonEmpty(
                    preparation.CreditCardBrand,
                    creditCard?["creditCardBrand"]?.ToString(),
                    paymentJson["creditCardBrand"]?.ToString()),
                TokenizationStatusCode = preparation.TokenizationStatusCode,
                TokenizationErrorCode = preparation.TokenizationErrorCode,
                PaymentResponse = paymentResponse
            };
        }

        public async Task<object> ListarPagamentosAsync(object requestData)
        {
            try
            {
                var request = DeserializeRequest<ListPaymentsRequest>(requestData);
                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                // Filters and paging values are passed through unchanged. Null or default values
                // are handled by MetodosApi.ListarPagamentos.
                var metodoApi = MetodosApi.ListarPagamentos(
                    request.DateFrom,
                    request.DateTo,
                    request.Status,
                    request.BillingType,
                    request.Offset,
                    request.Limit,
                    request.ExternalReference);
                var payload = await _endpoints.RequestAsync(metodoApi);
                var json = ObterJObject(payload);
                // The list response is returned as received from the API, plus the normalized
                // status fields on each object item under data.
                AdicionarStatusNormalizadoNosItens(json);
                return json;
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        public async Task<object> CancelarPagamentoAsync(object requestData, PagamentoTipo tipoPagamento)
        {
            try
            {
                var request = DeserializeRequest<RefundPaymentRequest>(requestData);
                if (string.IsNullOrWhiteSpace(request.PaymentId))
                    throw new AsException(422, "invalid_payment", "PaymentId nao informado.");

                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                // The current payment is fetched first, without QR code or boleto lookups, to
                // choose between returning, deleting and refunding.
                var pagamento = ObterJObject(await ConsultarPagamentoInternoAsync(request.PaymentId, tipoPagamento, includePixQrCode: false, includeBoletoIdentificationField: false));
                var status = pagamento["status"]?.ToString();

                // Payments already deleted, refunded or cancelled are returned as fetched, with
                // normalized status fields, and no further call is made.
                if (!string.IsNullOrWhiteSpace(status) &&
                    (status.Equals("DELETED", StringComparison.OrdinalIgnoreCase) ||
                     status.Equals("REFUNDED", StringComparison.OrdinalIgnoreCase) ||
                     status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)))
                {
                    return pagamento;
                }

                // Deletion is checked before refund, so a status that allows both is deleted
                // rather than refunded.
                if (AsaasErrosHelper.StatusPermiteExclusao(status))
                {
                    var metodoDelete = MetodosApi.DeletarPagamento(request.PaymentId);
                    // A delete with no body returns null, so an empty object is used and then
                    // filled in. The status defaults to DELETED when the API omits it.
                    var result = ObterJObject(await _endpoints.RequestAsync(metodoDelete) ?? new JObject());
                    result["paymentId"] = request.PaymentId;
                    result["status"] = result["status"] ?? "DELETED";
                    AdicionarStatusNormalizado(result);
                    return result;
                }

                // A status allowing neither deletion nor refund, including a missing status, is
                // rejected with 422. A null status shows as desconhecido in the message.
                if (!AsaasErrosHelper.StatusPermiteEstorno(status))
                    throw new AsException(422, "invalid_payment", $"Acao invalida para o status atual do pagamento: {status ?? "desconhecido"}");

                object body = null;
                // Valor is in cents: 2550 becomes 25.50 reais. When it is missing, zero or
                // negative, body stays null and the refund call carries no value.
                if (request.Valor.HasValue)
                {
                    var valorReais = request.Valor.Value / 100m;
                    if (valorReais > 0)
                    {
                        body = new
                        {
                            value = Math.Round(valorReais, 2, MidpointRounding.AwayFromZero)
                        };
                    }
                }

                // When an installment id is given, the whole installment plan is refunded instead
                // of the single payment id.
                var metodoApi = !string.IsNullOrWhiteSpace(request.InstallmentId)
                    ? MetodosApi.ReembolsarParcelamento(request.InstallmentId)
                    : MetodosApi.ReembolsarPagamento(request.PaymentId);
                var refundResult = ObterJObject(await _endpoints.RequestAsync(metodoApi, body) ?? new JObject());
                // Fields the API already returned are kept. Only missing paymentId and status are
                // filled, with the request id and REFUNDED.
                refundResult["paymentId"] = refundResult["paymentId"] ?? request.PaymentId;
                refundResult["status"] = refundResult["status"] ?? "REFUNDED";
                AdicionarStatusNormalizado(refundResult);
                return refundResult;
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so any exception is thrown when the
        /// method is called, not when the task is awaited. Only the credentials are validated; no
        /// API call is made.
        /// </summary>
        public Task<object> ConsultarParcelamentoAsync(object requestData, PagamentoTipo tipoPagamento)
        {
            try
            {
                var request = DeserializeRequest<ConsultInstallmentsRequest>(requestData);
                ValidarCredenciais(request.CredenciaisAsaas);

                if (request.ValorTotal <= 0)
                    throw new AsException(422, "invalid_payment", "Valor total nao informado ou invalido.");

                // The number of installments is capped by both the requested maximum and the brand
                // or BIN limit, and is never below 1. The interest-free count is clamped between 0
                // and that cap. Example: requested 12, brand limit 10 and 3 interest-free give
                // options 1 to 10, with 1 to 3 marked interest-free.
                var limiteBandeira = AsaasErrosHelper.ObterLimiteParcelasBandeira(request.CardBrand, request.CartaoBin);
                var maximoParcelas = Math.Max(1, Math.Min(request.MaximoParcelas, limiteBandeira));
                var maximoParcelasSemJuros = Math.Max(0, Math.Min(request.MaximoParcelasSemJuros, maximoParcelas));

                var resposta = new AsaasInstallmentsResponse
                {
                    brand = request.CardBrand ?? string.Empty,
                    amount = request.ValorTotal,
                    max_installments = maximoParcelas,
                    max_installments_without_interest = maximoParcelasSemJuros
                };

                for (var parcelas = 1; parcelas <= maximoParcelas; parcelas++)
                {
                    // Each installment is the total divided by the count, rounded to cents, e.g.
                    // 100.00 over 3 gives 33.33. total_amount always stays at the original total;
                    // no interest is added.
                    var valorParcela = Math.Round(request.ValorTotal / parcelas, 2, MidpointRounding.AwayFromZero);
                    // When the interest-free count is 0, this condition marks every option as
                    // interest-free.
                    var semJuros = parcelas <= maximoParcelasSemJuros || maximoParcelasSemJuros == 0;

                    // Amounts are formatted in pt-BR style, e.g. 1234.5 becomes 1.234,50. The
                    // singular word is used only for one installment.
                    var texto = parcelas == 1
                        ? $"{parcelas} parcela de R$ {valorParcela.ToString("N2", new CultureInfo("pt-BR"))}"
                        : $"{parcelas} parcelas de R$ {valorParcela.ToString("N2", new CultureInfo("pt-BR"))}";

                    if (semJuros)
                    {
                        texto += " - sem juros";
                    }

                    resposta.options.Add(new AsaasInstallmentOption
                    {
                        installments = parcelas,
                        installment_amount = valorParcela,
                        total_amount = request.ValorTotal,
                        interest_free = semJuros,
                        text = texto
                    });
                }

                return Task.FromResult((object)resposta);
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Expects the response built by ConsultarParcelamentoAsync, or any object with the same
        /// JSON shape. It reduces each option to a Text/Value pair for selection lists.
        /// </summary>
        public Task<List<object>> ObterParcelasDisponiveisAsync(object responseData)
        {
            try
            {
                var json = JsonConvert.SerializeObject(responseData);
                // Serializing null gives the text null, not blank. That text deserializes to null
                // and then falls into the empty-list return below.
                if (string.IsNullOrWhiteSpace(json))
                    throw new AsException(400, "invalid_payment", "Formato de resposta invalido.");

                var resposta = JsonConvert.DeserializeObject<AsaasInstallmentsResponse>(json);
                if (resposta?.options == null || resposta.options.Count == 0)
                    return Task.FromResult(new List<object>());

                return Task.FromResult(resposta.options
                    .Select<AsaasInstallmentOption, object>(x => new
                    {
                        Text = x.text,
                        Value = x.installments
                    })
                    .ToList());
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Validates an incoming webhook and then reloads the payment from the API, so the returned
        /// data comes from Asaas and not from the notification body.
        /// </summary>
        public async Task<object> ConsultarNotificacaoAsync(object requestData, PagamentoTipo? tipoPagamento = null)
        {
            try
            {
                var request = DeserializeRequest<NotificationPaymentRequest>(requestData);
                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);

                if (request.Notification == null)
                    throw new AsException(400, "invalid_payment", "Payload da notificacao nao informado.");

                // Token checks come before _endpoints is built and before any API call. A missing
                // configured token is a 400; a mismatched token is a 401. The comparison is exact
                // and case-sensitive.
                if (string.IsNullOrWhiteSpace(credenciais.WebhookAuthToken))
                    throw new AsException(400, "invalid_payment", "Auth token do webhook Asaas nao configurado.");

                if (!string.Equals(request.AsaasAccessToken, credenciais.WebhookAuthToken, StringComparison.Ordinal))
                    throw new AsException(401, "unauthorized", "Token do webhook Asaas invalido.");

                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                var paymentId = ObterPaymentIdDaNotificacao(request.Notification);
                if (string.IsNullOrWhiteSpace(paymentId))
                    throw new AsException(422, "invalid_payment", "PaymentId nao encontrado no payload da notificacao.");

                var pagamento = await ConsultarPagamentoBaseAsync(paymentId);
                // An explicit payment type wins. Otherwise it is taken from the fetched
                // billingType, and unknown values map to credit card.
                var tipoResolvido = tipoPagamento ?? ObterTipoPagamentoDoAsaas(pagamento["billingType"]?.ToString());
                await EnriquecerPagamentoAsync(pagamento, tipoResolvido, request.CredenciaisAsaas, includePixQrCode: true, includeBoletoIdentificationField: true);
                // Webhook details are added after enrichment, so they overwrite any same-named
                // fields returned by the API.
                pagamento["event"] = request.Notification.@event;
                pagamento["paymentId"] = paymentId;
                pagamento["webhookValidated"] = true;
                pagamento["notificationRaw"] = JObject.FromObject(request.Notification);

                return pagamento;
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Same tokenization steps as PrepararCartaoPagamentoManualAsync, but this returns the raw
        /// API response plus the resolved customer id. It never switches to a fallback on a 403.
        /// </summary>
        public async Task<object> TokenizarCartaoAsync(object requestData)
        {
            try
            {
                var request = DeserializeRequest<TokenizeCreditCardRequest>(requestData);

                if (request.CreditCard == null || request.CreditCardHolderInfo == null || request.Cliente == null)
                    throw new AsException(422, "invalid_credit_card", "Dados para tokenizacao do cartao nao informados.");

                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                // A customer id supplied by the caller is used as given. Otherwise one is found or
                // created through a temporary CreatePaymentRequest that carries only the customer,
                // address and credentials.
                var customerId = request.CustomerIdAsaas;
                if (string.IsNullOrWhiteSpace(customerId))
                {
                    var createPaymentLikeRequest = new CreatePaymentRequest
                    {
                        Cliente = request.Cliente,
                        EnderecoCliente = request.EnderecoCliente,
                        CustomerIdAsaas = request.CustomerIdAsaas,
                        CredenciaisAsaas = request.CredenciaisAsaas
                    };

                    customerId = await ResolverCustomerIdAsync(createPaymentLikeRequest);
                }

                var tokenPayload = new JObject
                {
                    ["customer"] = customerId,
                    ["creditCard"] = MontarCreditCardPayload(request.CreditCard),
                    ["creditCardHolderInfo"] = MontarCreditCardHolderInfoPayload(request.CreditCardHolderInfo, request.Cliente, request.EnderecoCliente),
                    ["remoteIp"] = string.IsNullOrWhiteSpace(request.RemoteIp) ? "127.0.0.1" : request.RemoteIp
                };

                var metodoApi = MetodosApi.TokenizarCartao();
                var responseObj = await _endpoints.RequestAsync(metodoApi, tokenPayload);
                var response = ObterJObject(responseObj);
                response["customerIdAsaasResolved"] = customerId;

                return response;
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// Callers must have set _endpoints first. The payment is fetched and then enriched with no
        /// credentials object passed.
        /// </summary>
        private async Task<JObject> ConsultarPagamentoInternoAsync(string paymentId, PagamentoTipo tipoPagamento, bool includePixQrCode, bool includeBoletoIdentificationField)
        {
            var payment = await ConsultarPagamentoBaseAsync(paymentId);
            await EnriquecerPagamentoAsync(payment, tipoPagamento, null, includePixQrCode, includeBoletoIdentificationField);
            return payment;
        }

        /// <summary>
        /// Returns Tokenized with the token and card details, or DirectFallback when tokenization
        /// is refused with a 403 forbidden error. Virtual, so subclasses can replace the
        /// preparation step.
        /// </summary>
        protected virtual async Task<AsaasManualCardPreparationResult> PrepararCartaoPagamentoManualAsync(TokenizeCreditCardRequest request)
        {
            // Declared outside the try so the catch filter can check whether a customer had
            // already been resolved when the failure happened.
            string customerId = null;

            try
            {
                if (request?.CreditCard == null || request.CreditCardHolderInfo == null || request.Cliente == null)
                    throw new AsException(422, "invalid_credit_card", "Dados para tokenização do cartão não informados.");

                var credenciais = ValidarCredenciais(request.CredenciaisAsaas);
                _endpoints = new Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                customerId = request.CustomerIdAsaas;
                if (string.IsNullOrWhiteSpace(customerId))
                {
                    var createPaymentLikeRequest = new CreatePaymentRequest
                    {
                        Cliente = request.Cliente,
                        EnderecoCliente = request.EnderecoCliente,
                        CustomerIdAsaas = request.CustomerIdAsaas,
                        CredenciaisAsaas = request.CredenciaisAsaas
                    };

                    customerId = await ResolverCustomerIdAsync(createPaymentLikeRequest);
                }

                var tokenPayload = new JObject
                {
                    ["customer"] = customerId,
                    ["creditCard"] = MontarCreditCardPayload(request.CreditCard),
                    ["creditCardHolderInfo"] = MontarCreditCardHolderInfoPayload(request.CreditCardHolderInfo, request.Cliente, request.EnderecoCliente),
                    ["remoteIp"] = string.IsNullOrWhiteSpace(request.RemoteIp) ? "127.0.0.1" : request.RemoteIp
                };

                var metodoApi = MetodosApi.TokenizarCartao();
                var responseObj = await _endpoints.RequestAsync(metodoApi, tokenPayload);
                var response = ObterJObject(responseObj);

                var token = response["creditCardToken"]?.ToString();
                // A successful response without a token is treated as a failure with 502. That
                // status is not 403, so it is rethrown rather than turned into a fallback.
                if (string.IsNullOrWhiteSpace(token))
                    throw new AsException(502, "invalid_credit_card_token", "Não foi possível tokenizar o cartão informado.");

                return new AsaasManualCardPreparationResult
                {
                    Mode = AsaasManualCardPreparationMode.Tokenized,
                    CustomerIdAsaas = customerId,
                    CreditCardToken = token,
                    CreditCardNumber = response["creditCardNumber"]?.ToString() ?? string.Empty,
                    CreditCardBrand = response["creditCardBrand"]?.ToString() ?? string.Empty
                };
            }
            catch (AsException ex) when (IsTokenizationPermissionDenied(ex) && !string.IsNullOrWhiteSpace(customerId))
            {
                return new AsaasManualCardPreparationResult
                {
                    Mode = AsaasManualCardPreparationMode.DirectFallback,
                    CustomerIdAsaas = customerId,
                    TokenizationStatusCode = ex.StatusCode,
                    TokenizationErrorCode = ResolveForbiddenErrorCode(ex)
                };
            }
            catch (AsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AsException(500, "asaas_error", ex.Message);
            }
        }

        /// <summary>
        /// True only for status 403 whose top-level error or any listed error code equals
        /// forbidden, ignoring case. A null exception gives false because the null-conditional
        /// status is not 403.
        /// </summary>
        public static bool IsTokenizationPermissionDenied(AsException exception)
        {
            if (exception?.StatusCode != 403)
                return false;

            return string.Equals(exception.Error, "forbidden", StringComparison.OrdinalIgnoreCase)
                   || exception.Errors?.Any(item => string.Equals(item?.Code, "forbidden", StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Returns forbidden for a top-level match, otherwise the code of the first matching error
        /// item as written, or an empty string when nothing matches.
        /// </summary>
        private static string ResolveForbiddenErrorCode(AsException exception)
        {
            if (string.Equals(exception?.Error, "forbidden", StringComparison.OrdinalIgnoreCase))
                return "forbidden";

            return exception?.Errors?.FirstOrDefault(item => string.Equals(item?.Code, "forbidden", StringComparison.OrdinalIgnoreCase))?.Code
                   ?? string.Empty;
        }

        private async Task<JObject> ConsultarPagamentoBaseAsync(string paymentId)
        {
            var metodoApi = MetodosApi.ConsultarPagamento(paymentId);

            var responseObj = await _endpoints.RequestAsync(metodoApi);
            return ObterJObject(responseObj);
        }

        /// <summary>
        /// Adds lookup data to the payment object in place. Both lookups need the payment id; the
        /// normalized status fields are added last in every case, even when there is no id.
        /// </summary>
        private async Task EnriquecerPagamentoAsync(JObject payment, PagamentoTipo tipoPagamento, CredentialsRequest credenciais, bool includePixQrCode, bool includeBoletoIdentificationField)
        {
            var paymentId = payment["id"]?.ToString();
            var billingType = payment["billingType"]?.ToString();
            var status = payment["status"]?.ToString();

            if (!string.IsNullOrWhiteSpace(paymentId))
            {
                // The QR code is skipped once the payment is received, confirmed or refunded.
                // SupportsPixQrCode also accepts boleto, so boleto payments get a QR code lookup
                // as well.
                if (SupportsPixQrCode(tipoPagamento, billingType) &&
                    includePixQrCode &&
                    !string.Equals(status, "RECEIVED", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(status, "CONFIRMED", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(status, "REFUNDED", StringComparison.OrdinalIgnoreCase))
                {
                    var pixQrCode = await ConsultarPixQrCodeAsync(paymentId);
                    if (pixQrCode != null)
                        payment["pixQrCode"] = pixQrCode;
                }

                if ((tipoPagamento == PagamentoTipo.BOLETO || string.Equals(billingType, "BOLETO", StringComparison.OrdinalIgnoreCase)) &&
                    includeBoletoIdentificationField)
                {
                    // Besides the full boleto object, the identification field, bar code and
                    // nossoNumero are copied to the top level. Null tokens are stored when the
                    // response lacks them.
                    var linhaDigitavel = await ConsultarLinhaDigitavelAsync(paymentId);
                    if (linhaDigitavel != null)
                    {
                        payment["boleto"] = linhaDigitavel;
                        payment["identificationField"] = linhaDigitavel["identificationField"];
                        payment["barCode"] = linhaDigitavel["barCode"];
                        payment["nossoNumero"] = linhaDigitavel["nossoNumero"];
                    }
                }
            }

            AdicionarStatusNormalizado(payment);
        }

        /// <summary>
        /// True when either the requested type or the billing type reported by Asaas is Pix or
        /// boleto. Credit card payments with a card billing type return false.
        /// </summary>
        internal static bool SupportsPixQrCode(PagamentoTipo tipoPagamento, string billingType)
        {
            return tipoPagamento == PagamentoTipo.PIX ||
                   tipoPagamento == PagamentoTipo.BOLETO ||
                   string.Equals(billingType, "PIX", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(billingType, "BOLETO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the raw Asaas status to an internal status, a message, and two booleans for
        /// purchase validated and payment made, using the tuple returned by AsaasErrosHelper. A
        /// missing status is passed as null.
        /// </summary>
        private void AdicionarStatusNormalizado(JObject payment)
        {
            var status = payment["status"]?.ToString();
            var resultado = AsaasErrosHelper.ObterStatusInterno(status);

            payment["statusInterno"] = resultado.Item1;
            payment["statusMensagem"] = resultado.Item2;
            payment["compraValidada"] = resultado.Item3;
            payment["pagamentoEfetuado"] = resultado.Item4;
        }

        private void AdicionarStatusNormalizadoNosItens(JObject payload)
        {
            // Both data and Data are accepted as the array key. A payload with neither is left
            // unchanged.
            var lista = payload["data"] as JArray ?? payload["Data"] as JArray;
            if (lista == null)
                return;

            // Non-object entries in the array are skipped.
            foreach (var item in lista.OfType<JObject>())
            {
                AdicionarStatusNormalizado(item);
            }
        }

        /// <summary>
        /// Any AsException from the lookup becomes null, so a failed QR code query never fails the
        /// main operation. Other exception types still propagate.
        /// </summary>
        private async Task<JObject> ConsultarPixQrCodeAsync(string paymentId)
        {
            try
            {
                var metodoApi = MetodosApi.ConsultarPixQrCode(paymentId);

                var responseObj = await _endpoints.RequestAsync(metodoApi);
                if (responseObj == null)
                    return null;

                return ObterJObject(responseObj);
            }
            catch (AsException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same policy as the QR code lookup: an AsException or an empty response gives null, and
        /// the payment is returned without boleto fields.
        /// </summary>
        private async Task<JObject> ConsultarLinhaDigitavelAsync(string paymentId)
        {
            try
            {
                var metodoApi = MetodosApi.ConsultarLinhaDigitavel(paymentId);

                var responseObj = await _endpoints.RequestAsync(metodoApi);
                if (responseObj == null)
                    return null;

                return ObterJObject(responseObj);
            }
            catch (AsException)
            {
                return null;
            }
        }

        /// <summary>
        /// Lookup order: an id given by the caller, then an existing customer found by document or
        /// email, then a newly created customer. Each step returns as soon as it yields an id.
        /// </summary>
        private async Task<string> ResolverCustomerIdAsync(CreatePaymentRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.CustomerIdAsaas))
                return request.CustomerIdAsaas;

            var documento = StringUtils.FiltraNumeros(request.Cliente.Documento);
            // The normalizer splits the customer email into a primary address and an
            // additional-addresses string. Only the primary one is used for searching.
            var emails = AsaasEmailNormalizer.NormalizeCustomerEmails(request.Cliente.Email);

            var customerExistente = await BuscarClienteExistenteAsync(documento, emails.PrimaryEmail);
            if (!string.IsNullOrWhiteSpace(customerExistente?.id))
                return customerExistente.id;

            // externalReference prefers the digits-only document, then the primary email, then the
            // order reference. An all-blank chain gives an empty string through FirstNonEmpty.
            var customerData = new JObject
            {
                ["name"] = StringUtils.Truncate(request.Cliente.NomeCompleto, 100),
                ["cpfCnpj"] = StringUtils.Truncate(documento, 18),
                ["externalReference"] = !string.IsNullOrWhiteSpace(documento)
                    ? StringUtils.Truncate(documento, 255)
                    : StringUtils.Truncate(FirstNonEmpty(emails.PrimaryEmail, request.ReferenciaPedido), 255),
                ["notificationDisabled"] = true
            };

            if (!string.IsNullOrWhiteSpace(emails.PrimaryEmail))
                customerData["email"] = StringUtils.Truncate(emails.PrimaryEmail, 255);
            if (!string.IsNullOrWhiteSpace(emails.AdditionalEmails))
                customerData["additionalEmails"] = StringUtils.Truncate(emails.AdditionalEmails, 255);

            var telefone = ObterTelefonePrincipal(request.Cliente);
            if (!string.IsNullOrWhiteSpace(telefone))
                customerData["phone"] = telefone;

            var celular = StringUtils.FiltraNumeros(request.Cliente.Celular);
            if (!string.IsNullOrWhiteSpace(celular))
                customerData["mobilePhone"] = celular;

            // Address fields are sent only when an address object exists. A null complement or
            // neighborhood is sent as an empty string.
            if (request.EnderecoCliente != null)
            {
                customerData["postalCode"] = StringUtils.Truncate(StringUtils.FiltraNumeros(request.EnderecoCliente.CEP), 8);
                customerData["address"] = StringUtils.Truncate(request.EnderecoCliente.Endereco, 255);
                customerData["addressNumber"] = StringUtils.Truncate(request.EnderecoCliente.Numero, 20);
                customerData["complement"] = StringUtils.Truncate(request.EnderecoCliente.Complemento ?? string.Empty, 50);
                customerData["province"] = StringUtils.Truncate(request.EnderecoCliente.Bairro ?? string.Empty, 100);
            }

            var metodoApi = MetodosApi.CriarCliente();

            var responseObj = await _endpoints.RequestAsync(metodoApi, customerData);
            var json = JsonConvert.SerializeObject(responseObj);
            var customer = JsonConvert.DeserializeObject<AsaasCustomerResponse>(json);

            // A creation response without an id becomes a 500 customer_not_found instead of
            // returning a blank id.
            if (string.IsNullOrWhiteSpace(customer?.id))
                throw new AsException(500, "customer_not_found", "Nao foi possivel resolver o cliente no Asaas.");

            return customer.id;
        }

        /// <summary>
        /// Searches by document when there is one and by email otherwise. The document search does
        /// not fall back to email when it finds no customer.
        /// </summary>
        private async Task<AsaasCustomerResponse> BuscarClienteExistenteAsync(string documento, string email)
        {
            if (!string.IsNullOrWhiteSpace(documento))
                return await BuscarClienteExistentePorFiltroAsync(documento, null);

            if (!string.IsNullOrWhiteSpace(email))
                return await BuscarClienteExistentePorFiltroAsync(null, email);

            return null;
        }

        private async Task<AsaasCustomerResponse> BuscarClienteExistentePorFiltroAsync(string documento, string email)
        {
            if (string.IsNullOrWhiteSpace(documento) && string.IsNullOrWhiteSpace(email))
                return null;

            // Asks for at most 20 matching customers, filtered by either document or email.
            var metodoApi = MetodosApi.ListarClientes(documento, email, 20);

            var responseObj = await _endpoints.RequestAsync(metodoApi);
            if (responseObj == null)
                return null;

            var json = JsonConvert.SerializeObject(responseObj);
            var resposta = JsonConvert.DeserializeObject<AsaasListResponse<AsaasCustomerResponse>>(json);
            if (resposta?.data == null || resposta.data.Count == 0)
                return null;

            // Prefers a non-deleted customer whose cpfCnpj digits equal the document. A null
            // deleted flag counts as not deleted. With an email search, any non-deleted customer
            // matches.
            var customer = resposta.data.FirstOrDefault(x =>
                !(x.deleted ?? false) &&
                (string.IsNullOrWhiteSpace(documento) || StringUtils.FiltraNumeros(x.cpfCnpj ?? string.Empty) == documento));

            // When no document match is found, the first non-deleted result is used, even if its
            // cpfCnpj differs. The result is null only when every result is deleted.
            return customer ?? resposta.data.FirstOrDefault(x => !(x.deleted ?? false));
        }

        /// <summary>
        /// unit_amount is in cents. Quantity 2 at 1050 and quantity 1 at 999 give 21.00 + 9.99 =
        /// 30.99 reais, rounded to two decimals.
        /// </summary>
        private static decimal ObterValorTotal(IEnumerable<SyriVia.Services.PagSeguro.Objetos.Charges.Item> itens)
        {
            return Math.Round(itens.Sum(i => i.quantity * (i.unit_amount / 100.0m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Only credit card, boleto and Pix are mapped. Any other type throws 422 before the
        /// payment request is sent.
        /// </summary>
        private static string ObterBillingType(PagamentoTipo tipoPagamento)
        {
            switch (tipoPagamento)
            {
                case PagamentoTipo.CREDIT_CARD:
                    return "CREDIT_CARD";
                case PagamentoTipo.BOLETO:
                    return "BOLETO";
                case PagamentoTipo.PIX:
                    return "PIX";
                default:
                    throw new AsException(422, "invalid_payment", "Tipo de pagamento nao suportado pelo Asaas.");
            }
        }

        /// <summary>
        /// Uses the requested due date when given, otherwise the Brasília date reached after
        /// PixExpirationSeconds from now, 1800 when not set. Only the date part is kept, formatted
        /// as yyyy-MM-dd.
        /// </summary>
        private static string ObterDataVencimento(CreatePaymentRequest request)
        {
            var vencimento = request.DataVencimento?.Date
                            ?? SyriVia.Models.Funcoes.Utils.ObterDataExpiracaoBrasilia(DateTime.UtcNow, request.PixExpirationSeconds ?? 1800).Date;

            return vencimento.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the first item's description, otherwise up to three non-blank item names joined by
        /// slashes. For names A, blank, B, C, D this gives A / B / C. The fixed default text is
        /// used when all are empty.
        /// </summary>
        private static string ObterDescricaoPedido(CreatePaymentRequest request)
        {
            if (request.ItensPedido == null || request.ItensPedido.Count == 0)
                return "Compra de Ingressos";

            var descricao = request.ItensPedido.FirstOrDefault()?.description;
            if (!string.IsNullOrWhiteSpace(descricao))
                return StringUtils.Truncate(descricao, 500);

            var nomes = request.ItensPedido
                .Select(x => x.name)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Take(3);

            var texto = string.Join(" / ", nomes);
            if (!string.IsNullOrWhiteSpace(texto))
                return StringUtils.Truncate(texto, 500);

            return "Compra de Ingressos";
        }

        /// <summary>
        /// Card number, month, year and CCV are reduced to digits. Month is cut to 2 characters,
        /// year to 4, CCV to 4, and the holder name to 100.
        /// </summary>
        private static JObject MontarCreditCardPayload(CreditCardData card)
        {
            return new JObject
            {
                ["holderName"] = StringUtils.Truncate(card.HolderName, 100),
                ["number"] = StringUtils.FiltraNumeros(card.Number),
                ["expiryMonth"] = StringUtils.Truncate(StringUtils.FiltraNumeros(card.ExpiryMonth), 2),
                ["expiryYear"] = StringUtils.Truncate(StringUtils.FiltraNumeros(card.ExpiryYear), 4),
                ["ccv"] = StringUtils.Truncate(StringUtils.FiltraNumeros(card.Ccv), 4)
            };
        }

        /// <summary>
        /// Each holder field falls back to the matching customer or address value when blank. The
        /// address may be null, which gives empty strings. Email is added only when a valid
        /// normalized address is found.
        /// </summary>
        private static JObject MontarCreditCardHolderInfoPayload(CreditCardHolderInfoData holder, Clientes cliente, ClientesEnderecos endereco)
        {
            var phone = !string.IsNullOrWhiteSpace(holder.Phone) ? holder.Phone : cliente.Telefone;
            var mobile = !string.IsNullOrWhiteSpace(holder.MobilePhone) ? holder.MobilePhone : cliente.Celular;
            var postalCode = !string.IsNullOrWhiteSpace(holder.PostalCode) ? holder.PostalCode : endereco?.CEP;
            var number = !string.IsNullOrWhiteSpace(holder.AddressNumber) ? holder.AddressNumber : endereco?.Numero;
            var complement = !string.IsNullOrWhiteSpace(holder.AddressComplement) ? holder.AddressComplement : endereco?.Complemento;
            var email = AsaasEmailNormalizer.NormalizeSingleEmail(holder.Email);
            if (string.IsNullOrWhiteSpace(email))
                email = AsaasEmailNormalizer.NormalizeSingleEmail(cliente.Email);

            var payload = new JObject
            {
                ["name"] = StringUtils.Truncate(!string.IsNullOrWhiteSpace(holder.Name) ? holder.Name : cliente.NomeCompleto, 100),
                ["cpfCnpj"] = StringUtils.Truncate(StringUtils.FiltraNumeros(!string.IsNullOrWhiteSpace(holder.CpfCnpj) ? holder.CpfCnpj : cliente.Documento), 18),
                ["postalCode"] = StringUtils.Truncate(StringUtils.FiltraNumeros(postalCode ?? string.Empty), 8),
                ["addressNumber"] = StringUtils.Truncate(number ?? string.Empty, 20),
                ["addressComplement"] = StringUtils.Truncate(complement ?? string.Empty, 50),
                ["phone"] = StringUtils.Truncate(StringUtils.FiltraNumeros(phone ?? string.Empty), 20),
                ["mobilePhone"] = StringUtils.Truncate(StringUtils.FiltraNumeros(mobile ?? string.Empty), 20)
            };

            if (!string.IsNullOrWhiteSpace(email))
                payload["email"] = StringUtils.Truncate(email, 255);

            return payload;
        }

        /// <summary>
        /// The landline is preferred over the mobile number, then reduced to at most 20 digits.
        /// Both blank give an empty string.
        /// </summary>
        private static string ObterTelefonePrincipal(Clientes cliente)
        {
            var telefone = !string.IsNullOrWhiteSpace(cliente.Telefone) ? cliente.Telefone : cliente.Celular;
            return StringUtils.Truncate(StringUtils.FiltraNumeros(telefone ?? string.Empty), 20);
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when there is none or the
        /// array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The notification's payment field may be a bare id string or an object with an id. Any
        /// other token type gives null.
        /// </summary>
        private static string ObterPaymentIdDaNotificacao(AsaasWebhookNotification notification)
        {
            if (notification.payment == null)
                return null;

            if (notification.payment.Type == JTokenType.String)
            {
                return notification.payment.ToString();
            }

            if (notification.payment.Type == JTokenType.Object)
            {
                return notification.payment["id"]?.ToString();
            }

            return null;
        }

        /// <summary>
        /// Trimmed, case-insensitive match. A null or unrecognized billing type maps to credit
        /// card.
        /// </summary>
        private static PagamentoTipo ObterTipoPagamentoDoAsaas(string billingType)
        {
            switch ((billingType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "PIX":
                    return PagamentoTipo.PIX;
                case "BOLETO":
                    return PagamentoTipo.BOLETO;
                default:
                    return PagamentoTipo.CREDIT_CARD;
            }
        }

        /// <summary>
        /// Only the presence of the access token is checked here. The webhook token and sandbox
        /// flag are checked by the methods that use them.
        /// </summary>
        private static CredentialsRequest ValidarCredenciais(CredentialsRequest credenciais)
        {
            if (credenciais == null || string.IsNullOrWhiteSpace(credenciais.AccessToken))
                throw new AsException(400, "invalid_access_token", "Credenciais do Asaas nao informadas.");

            return credenciais;
        }

        /// <summary>
        /// Serializes the input and deserializes it as T, so anonymous objects, dictionaries or
        /// other request classes with matching JSON fields are accepted. The result is always a new
        /// object, never the one passed in.
        /// </summary>
        private static T DeserializeRequest<T>(object requestData)
        {
            if (requestData == null)
                throw new AsException(400, "invalid_payment", "Dados de entrada ausentes.");

            var json = JsonConvert.SerializeObject(requestData);
            if (string.IsNullOrWhiteSpace(json))
                throw new AsException(400, "invalid_payment", "Nao foi possivel interpretar os dados de entrada.");

            var result = JsonConvert.DeserializeObject<T>(json);
            // Input that serializes to the JSON text null deserializes to null and is rejected
            // here with 400.
            if (result == null)
                throw new AsException(400, "invalid_payment", "Nao foi possivel interpretar os dados de entrada.");

            return result;
        }

        /// <summary>
        /// A null response gives a new empty object. An existing JObject is returned as the same
        /// instance, so fields added afterwards change that object. Anything else is converted with
        /// JObject.FromObject.
        /// </summary>
        private static JObject ObterJObject(object response)
        {
            if (response == null)
                return new JObject();

            if (response is JObject jObject)
                return jObject;

            return JObject.FromObject(response);
        }
    }
}
