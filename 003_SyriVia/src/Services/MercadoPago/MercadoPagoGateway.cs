/*
 * Creates, queries, refunds or cancels MercadoPago payments and looks up card installments. It
 * also turns MercadoPago status codes into Portuguese messages. Each public operation accepts any
 * object, converts it through JSON into a typed request and validates it. It then builds a fresh
 * Endpoints client from that request's access token and sandbox flag and stores it in _endpoints,
 * which the private lookup helpers reuse. Card payments may first resolve a payment method and
 * issuer from the card BIN before posting; PIX payments skip that step. MPException errors pass
 * through unchanged, and any other exception is rethrown as an MPException with 500 and
 * "unexpected_error".
 */
using Newtonsoft.Json;
using SyriVia.Models.Enums;
using SyriVia.Models;
using SyriVia.Models.Funcoes;
using SyriVia.Services.MercadoPago.Objetos.Installments;
using SyriVia.Services.MercadoPago.Requests;
using SyriVia.Services.MercadoPago.SDK;
using SyriVia.Services.PagSeguro.Objetos.Charges;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Globalization;

namespace SyriVia.Services.MercadoPago
{
    /// <summary>
    /// Its only instance state is _endpoints; the status tables and the two status-description
    /// methods are static and need no instance.
    /// </summary>
    public class MercadoPagoGateway
    {
        /// <summary>
        /// Uses the default comparer, so matching is case-sensitive: "approved" is found,
        /// "APPROVED" falls through to "Status desconhecido." in ObterDescricaoStatus.
        /// </summary>
        private static readonly Dictionary<string, string> _statusDescricao = new()
        {
            { "approved", "Pagamento aprovado." },
            { "authorized", "Pagamento autorizado." },
            { "in_process", "Pagamento em analise." },
            { "pending", "Pagamento pendente." },
            { "rejected", "Pagamento recusado." },
            { "cancelled", "Pagamento cancelado." },
            { "refunded", "Pagamento reembolsado." },
            { "charged_back", "Pagamento estornado." }
        };

        /// <summary>
        /// Matches case-insensitively, unlike _statusDescricao, and is read only by
        /// ObterDescricaoStatusDetalhado to explain why a card payment was refused.
        /// </summary>
        private static readonly Dictionary<string, string> _statusDetalheDescricao = new(StringComparer.OrdinalIgnoreCase)
        {
            { "cc_rejected_bad_filled_card_number", "Numero do cartao invalido." },
            { "cc_rejected_bad_filled_date", "Data de validade do cartao invalida." },
            { "cc_rejected_bad_filled_security_code", "Codigo de seguranca (CVV) invalido." },
            { "cc_rejected_bad_filled_other", "Dados do cartao preenchidos incorretamente." },
            { "cc_rejected_call_for_authorize", "Banco emissor requer autorizacao do portador." },
            { "cc_rejected_card_disabled", "Cartao desabilitado para compras online." },
            { "cc_rejected_duplicated_payment", "Pagamento duplicado." },
            { "cc_rejected_insufficient_amount", "Saldo ou limite insuficiente." },
            { "cc_rejected_invalid_installments", "Quantidade de parcelas invalida." },
            { "cc_rejected_max_attempts", "Numero maximo de tentativas atingido." },
            { "cc_rejected_blacklist", "Pagamento recusado por bloqueio de seguranca." },
            { "cc_rejected_high_risk", "Pagamento recusado por risco de fraude." },
            { "cc_rejected_other_reason", "Pagamento recusado. O banco nao informou o motivo." }
        };

        /// <summary>
        /// Set by each public method just after credentials are checked and then used by
        /// ResolverPaymentMethodIdAsync and ResolverIssuerIdAsync, so those helpers only work once
        /// a public method has set it in the same flow; one instance holds a single client at a
        /// time.
        /// </summary>
        private SyriVia.Services.MercadoPago.SDK.Endpoints _endpoints;

        /// <summary>
        /// Validates the request and builds a payer object and an additional_info object with items
        /// and buyer data shared by both branches. Card payments (any type other than PIX) need a
        /// card token, may resolve payment method and issuer, and post with installments. PIX posts
        /// a 30-minute expiring charge. Validation order matters: input shape, then client and
        /// items, then access token, then a positive total, then card data.
        /// </summary>
        public async Task<Object> CriarPagamentoAsync(Object requestData, Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                if (requestData == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }
                // Serializing and deserializing lets callers pass an anonymous object, dictionary
                // or JObject whose JSON shape matches CreatePaymentRequest; properties that don't
                // match are dropped and missing ones keep their defaults.
                string dadosJson = JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(dadosJson))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }

                CreatePaymentRequest request = JsonConvert.DeserializeObject<CreatePaymentRequest>(dadosJson);
                if (request == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }
                // A null client, null item list or empty list fails with 422 before credentials
                // are even read.
                if (request.Cliente == null || request.ItensPedido == null || !request.ItensPedido.Any())
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "Cliente ou itens nao informados.");
                }
                var credenciais = request.CredenciaisMercadoPago;
                if (credenciais == null || string.IsNullOrWhiteSpace(credenciais.AccessToken))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Credenciais do MercadoPago nao informadas.");
                }
                // Must come before any ResolverXxx call below, since those helpers send their
                // lookups through _endpoints.
                _endpoints = new Services.MercadoPago.SDK.Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                // Amounts are in cents; the casts make each product and the sum run in 64-bit.
                // Items at 2500 x 2 and 1000 x 1 give 6000 cents, which becomes 60.00 on the next
                // line.
                long totalCentavos = request.ItensPedido.Sum(i => (long)i.unit_amount * (long)i.quantity);
                decimal valorTotal = Math.Round((decimal)totalCentavos / 100m, 2, MidpointRounding.AwayFromZero);
                // A zero total (e.g. all quantities 0) or a negative one stops the payment with
                // 422.
                if (valorTotal <= 0)
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "Valor total invalido.");
                }

                string documentoCliente = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(request.Cliente.Documento);
                // Only a filtered document of exactly 14 characters is labeled CNPJ; 11
                // characters, any other length, or an empty value are sent as CPF.
                string tipoDocumento = documentoCliente.Length == 14 ? "CNPJ" : "CPF";
                JObject payer = new JObject
                {
                    ["email"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.Cliente.Email, 255),
                    ["identification"] = new JObject
                    {
                        ["type"] = tipoDocumento,
                        ["number"] = documentoCliente
                    }
                };

                // Each address field is added only when present, and the whole address is attached
                // to payer only if at least one field was added.
                if (request.EnderecoCliente != null)
                {
                    JObject addressPayer = new JObject();
                    string cepFiltrado = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(request.EnderecoCliente.CEP ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(cepFiltrado))
                    {
                        addressPayer["zip_code"] = cepFiltrado;
                    }

                    if (!string.IsNullOrWhiteSpace(request.EnderecoCliente.Endereco))
                    {
                        addressPayer["street_name"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.EnderecoCliente.Endereco, 255);
                    }

                    string numeroEndereco = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(request.EnderecoCliente.Numero ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(numeroEndereco))
                    {
                        // A number that parses as an int goes out as a JSON number; one that
                        // doesn't (for instance too long for int) is sent as the filtered string.
                        if (int.TryParse(numeroEndereco, out int numeroInt))
                        {
                            addressPayer["street_number"] = numeroInt;
                        }
                        else
                        {
                            addressPayer["street_number"] = numeroEndereco;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(request.EnderecoCliente.Bairro))
                    {
                        addressPayer["neighborhood"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.EnderecoCliente.Bairro, 255);
                    }

                    if (!string.IsNullOrWhiteSpace(request.EnderecoCliente.Cidade))
                    {
                        addressPayer["city"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.EnderecoCliente.Cidade, 255);
                    }

                    if (!string.IsNullOrWhiteSpace(request.EnderecoCliente.UF))
                    {
                        // The state abbreviation is passed to Truncate with a limit of 2.
                        addressPayer["federal_unit"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.EnderecoCliente.UF, 2);
                    }

                    if (addressPayer.HasValues)
                    {
                        payer["address"] = addressPayer;
                    }
                }

                // Kept outside the name block because payerInfo in additional_info reuses the same
                // first and last name further down.
                string? primeiroNome = null;
                string? ultimoNome = null;

                string nomeCompletoPayer = request.Cliente.NomeCompleto;
                // Only the sandbox PIX case overrides the name; card payments and production PIX
                // use the client's real name.
                if (credenciais.Sandbox && tipoPagamento == PagamentoTipo.PIX)
                {
                    // No PIX em sandbox o nome do pagador define o status final do pagamento de teste.
                    nomeCompletoPayer = "APRO APRO";
                }

                if (!string.IsNullOrWhiteSpace(nomeCompletoPayer))
                {
                    // The name is split on single spaces with empty pieces dropped, so "  A  B C "
                    // gives first name "A" and last name "B C" (rejoined below with single
                    // spaces); a one-word name sets only first_name.
                    string[] partesNome = nomeCompletoPayer.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (partesNome.Length > 0)
                    {
                        primeiroNome = partesNome[0];
                        payer["first_name"] = SyriVia.Models.Funcoes.StringUtils.Truncate(primeiroNome, 255);
                        if (partesNome.Length > 1)
                        {
                            ultimoNome = string.Join(" ", partesNome.Skip(1));
                            payer["last_name"] = SyriVia.Models.Funcoes.StringUtils.Truncate(ultimoNome, 255);
                        }
                    }
                }

                JArray itensInfo = new JArray();
                foreach (var item in request.ItensPedido)
                {
                    // unit_price converts cents to currency units per item, e.g. unit_amount 1999
                    // becomes 19.99; quantity is sent as is.
                    JObject itemObj = new JObject
                    {
                        ["id"] = item.reference_id ?? string.Empty,
                        ["title"] = SyriVia.Models.Funcoes.StringUtils.Truncate(item.name ?? string.Empty, 255),
                        ["quantity"] = item.quantity,
                        ["unit_price"] = Math.Round((decimal)item.unit_amount / 100m, 2, MidpointRounding.AwayFromZero)
                    };
                    // Description falls back to the item name, and is omitted when both are null
                    // or blank.
                    string descricaoItem = item.description ?? item.name ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(descricaoItem))
                    {
                        itemObj["description"] = SyriVia.Models.Funcoes.StringUtils.Truncate(descricaoItem, 255);
                    }

                    // Items without a category_id are sent with category "tickets".
                    string categoriaItem = !string.IsNullOrWhiteSpace(item.category_id) ? item.category_id : "tickets";
                    itemObj["category_id"] = categoriaItem;

                    // A null or MinValue event date yields null from FormatarDataEvento, so
                    // event_date is left out.
                    string dataEventoFormatada = FormatarDataEvento(item.event_date);
                    if (!string.IsNullOrWhiteSpace(dataEventoFormatada))
                    {
                        itemObj["event_date"] = dataEventoFormatada;
                    }

                    itensInfo.Add(itemObj);
                }

                JObject additionalInfo = new JObject
                {
                    ["items"] = itensInfo
                };

                // payerInfo is a separate object from payer; it is attached under additional_info
                // only if at least one field below was set.
                JObject payerInfo = new JObject();
                if (!string.IsNullOrWhiteSpace(primeiroNome))
                {
                    payerInfo["first_name"] = SyriVia.Models.Funcoes.StringUtils.Truncate(primeiroNome, 255);
                }
                if (!string.IsNullOrWhiteSpace(ultimoNome))
                {
                    payerInfo["last_name"] = SyriVia.Models.Funcoes.StringUtils.Truncate(ultimoNome, 255);
                }

                // The mobile number is preferred; the landline is used only when the mobile is
                // null or blank, and a null landline becomes empty.
                string telefoneFonte = !string.IsNullOrWhiteSpace(request.Cliente.Celular) ? request.Cliente.Celular : request.Cliente.Telefone;
                if (telefoneFonte is null) telefoneFonte = string.Empty;
                string telefoneNumerico = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(telefoneFonte);
                // A filtered phone of 11 characters such as 11987654321 gives area_code 11 and
                // number 987654321; fewer than 10 characters sends no phone at all.
                if (telefoneNumerico.Length >= 10)
                {
                    var phoneObj = new JObject
                    {
                        ["area_code"] = telefoneNumerico.Substring(0, 2),
                        ["number"] = telefoneNumerico.Substring(2)
                    };
                    payerInfo["phone"] = phoneObj;
                    // The same phone object is placed both in payer and in additional_info.payer.
                    payer["phone"] = phoneObj;
                }

                if (!string.IsNullOrWhiteSpace(request.AuthenticationType))
                {
                    payerInfo["authentication_type"] = request.AuthenticationType;
                }

                // DateTime.MinValue is treated like an absent value here, matching the check
                // inside FormatarDataEvento.
                if (request.RegistrationDate.HasValue && request.RegistrationDate.Value != DateTime.MinValue)
                {
                    payerInfo["registration_date"] = FormatarDataEvento(request.RegistrationDate);
                }

                if (request.IsPrimeUser.HasValue)
                {
                    payerInfo["is_prime_user"] = request.IsPrimeUser.Value;
                }

                if (request.IsFirstPurchaseOnline.HasValue)
                {
                    payerInfo["is_first_purchase_online"] = request.IsFirstPurchaseOnline.Value;
                }

                if (request.LastPurchase.HasValue && request.LastPurchase.Value != DateTime.MinValue)
                {
                    payerInfo["last_purchase"] = FormatarDataEvento(request.LastPurchase);
                }

                if (payerInfo.HasValues)
                {
                    additionalInfo["payer"] = payerInfo;
                }

                // Every type other than PIX takes the card branch and returns from inside it, so
                // the PIX code below runs only for PIX.
                if (tipoPagamento != PagamentoTipo.PIX)
                {
                    if (string.IsNullOrWhiteSpace(request.CardToken))
                    {
                        throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "Token do cartao nao informado.");
                    }
                    // BIN is cut to its first 6 characters; a BIN shorter than 6 is kept but then
                    // disables both lookups below.
                    string cardBinNormalizado = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(request.CardBin ?? string.Empty);
                    if (cardBinNormalizado.Length >= 6)
                    {
                        cardBinNormalizado = cardBinNormalizado.Substring(0, 6);
                    }
                    string paymentMethodId = request.PaymentMethodId;
                    // An explicit PaymentMethodId wins; otherwise it is looked up by BIN. With
                    // neither, the payment fails with 422 before any charge is sent.
                    if (string.IsNullOrWhiteSpace(paymentMethodId) && cardBinNormalizado.Length >= 6)
                    {
                        paymentMethodId = await ResolverPaymentMethodIdAsync(cardBinNormalizado, valorTotal, credenciais.PublicKey);
                    }
                    if (string.IsNullOrWhiteSpace(paymentMethodId))
                    {
                        throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "PaymentMethodId nao encontrado para o cartao.");
                    }

                    int? issuerId = request.IssuerId;
                    // A failed issuer lookup is swallowed and issuer_id is simply omitted from the
                    // request instead of aborting the payment.
                    if (!issuerId.HasValue && cardBinNormalizado.Length >= 6)
                    {
                        try
                        {
                            issuerId = await ResolverIssuerIdAsync(paymentMethodId, cardBinNormalizado, credenciais.PublicKey);
                        }
                        catch
                        {
                            issuerId = null;
                        }
                    }
                    // installments is at least 1, so 0 or a negative count becomes 1;
                    // statement_descriptor is passed to Truncate with a limit of 22.
                    JObject paymentRequest = new JObject
                    {
                        ["transaction_amount"] = valorTotal,
                        ["token"] = request.CardToken,
                        ["description"] = "Compra de Ingressos",
                        ["installments"] = Math.Max(request.QuantidadeParcelas, 1),
                        ["payment_method_id"] = paymentMethodId,
                        ["notification_url"] = request.UrlNotificacaoSistema,
                        ["external_reference"] = request.ReferenciaPedido,
                        ["statement_descriptor"] = SyriVia.Models.Funcoes.StringUtils.Truncate(request.NomeSistema, 22),
                        ["payer"] = payer,
                        ["additional_info"] = additionalInfo
                    };
                    if (issuerId.HasValue)
                    {
                        paymentRequest["issuer_id"] = issuerId.Value;
                    }
                    var metodoCartao = SyriVia.Services.MercadoPago.SDK.MetodosApi.CriarPagamento();

                    // A new key is generated on every call, so calling this method again for the
                    // same order sends a different idempotency key.
                    Dictionary<string, string> headersCartao = new()
                    {
                        { "X-Idempotency-Key", Guid.NewGuid().ToString("N") }
                    };
                    // The device id, when given, goes out as a session header on the card request.
                    if (!string.IsNullOrWhiteSpace(request.DeviceId))
                    {
                        headersCartao["X-meli-session-id"] = request.DeviceId;
                    }

                    return await _endpoints.RequestAsync(metodoCartao, paymentRequest, headersCartao);
                }

                // Expiration is 30 minutes after the current UTC time and is written with a
                // literal Z suffix, so it stays in UTC whatever the server's time zone.
                DateTime dataExpiracao = DateTime.UtcNow.AddMinutes(30);
                JObject paymentPix = new JObject
                {
                    ["transaction_amount"] = valorTotal,
                    ["description"] = "Compra de Ingressos",
                    ["payment_method_id"] = "pix",
                    ["notification_url"] = request.UrlNotificacaoSistema,
                    ["external_reference"] = request.ReferenciaPedido,
                    ["date_of_expiration"] = dataExpiracao.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    ["payer"] = payer,
                    ["additional_info"] = additionalInfo
                };
                var metodoPix = SyriVia.Services.MercadoPago.SDK.MetodosApi.CriarPagamento();

                // PIX uses the same create-payment method and header rules as the card branch, but
                // no token, installments, issuer or statement descriptor.
                Dictionary<string, string> headersPix = new()
                {
                    { "X-Idempotency-Key", Guid.NewGuid().ToString("N") }
                };
                if (!string.IsNullOrWhiteSpace(request.DeviceId))
                {
                    headersPix["X-meli-session-id"] = request.DeviceId;
                }

                return await _endpoints.RequestAsync(metodoPix, paymentPix, headersPix);
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
                // MPException instances, including the validation errors above and API errors,
                // keep their original code and message.
                throw;
            }
            catch (System.Exception ex)
            {
                // Any other failure (JSON conversion, null reference, network) is reported as 500
                // with the original exception's message.
                throw new Services.MercadoPago.SDK.MPException(500, "unexpected_error", ex.Message);
            }
        }

        /// <summary>
        /// Requires a PaymentId and an access token, builds a fresh client and returns whatever the
        /// consult call returns for that payment.
        /// </summary>
        public async Task<Object> ConsultarPagamentoAsync(Object requestData, Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                if (requestData == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Dados de entrada ausentes.");
                }
                string dadosJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(dadosJson))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }

                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ConsultPaymentRequest>(dadosJson);
                if (request == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }
                if (string.IsNullOrWhiteSpace(request.PaymentId))
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "PaymentId nao informado.");
                }
                var credenciais = request.CredenciaisMercadoPago;
                if (credenciais == null || string.IsNullOrWhiteSpace(credenciais.AccessToken))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Credenciais do MercadoPago nao informadas.");
                }
                _endpoints = new Services.MercadoPago.SDK.Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                var metodo = SyriVia.Services.MercadoPago.SDK.MetodosApi.ConsultarPagamento(request.PaymentId);
                return await _endpoints.RequestAsync(metodo);
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new Services.MercadoPago.SDK.MPException(500, "unexpected_error", ex.Message);
            }
        }

        /// <summary>
        /// Tries a refund first and, if that call raises MPException, falls back to cancelling the
        /// same payment. Valor is in cents and optional; without it the refund call is sent with no
        /// body.
        /// </summary>
        public async Task<Object> CancelarPagamentoAsync(Object requestData, Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                if (requestData == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Dados de entrada ausentes.");
                }
                string dadosJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(dadosJson))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }

                RefundPaymentRequest request = JsonConvert.DeserializeObject<RefundPaymentRequest>(dadosJson);
                if (request == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }
                if (string.IsNullOrWhiteSpace(request.PaymentId))
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "PaymentId nao informado.");
                }
                var credenciais = request.CredenciaisMercadoPago;
                if (credenciais == null || string.IsNullOrWhiteSpace(credenciais.AccessToken))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Credenciais do MercadoPago nao informadas.");
                }
                _endpoints = new Services.MercadoPago.SDK.Endpoints(credenciais.AccessToken, credenciais.Sandbox);
                object? valorReembolso = null;
                if (request.Valor.HasValue && request.Valor.Value > 0)
                {
                    // Cents become currency units, e.g. Valor 1550 sends {"amount": 15.50}; null,
                    // zero or negative leaves the body null.
                    decimal valorReembolsoDecimal = Math.Round((decimal)request.Valor.Value / 100m, 2, MidpointRounding.AwayFromZero);
                    valorReembolso = new { amount = valorReembolsoDecimal };
                }
                try
                {
                    var metodo = SyriVia.Services.MercadoPago.SDK.MetodosApi.ReembolsarPagamento(request.PaymentId);
                    return await _endpoints.RequestAsync(metodo, valorReembolso);
                }
                catch (SyriVia.Services.MercadoPago.SDK.MPException)
                {
                    // Any MPException from the refund triggers this cancel request with status
                    // "cancelled"; if the cancel also throws MPException, it propagates through
                    // the outer rethrow.
                    var metodoCancel = SyriVia.Services.MercadoPago.SDK.MetodosApi.CancelarPagamento(request.PaymentId);
                    return await _endpoints.RequestAsync(metodoCancel, new { status = "cancelled" });
                }
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new Services.MercadoPago.SDK.MPException(500, "unexpected_error", ex.Message);
            }
        }

        /// <summary>
        /// Validates total and BIN, then asks for installment options for the first 6 characters of
        /// the filtered BIN; PaymentMethodId may be null and is passed through unchanged.
        /// </summary>
        public async Task<Object> ConsultarParcelamentoAsync(Object requestData, Models.Enums.PagamentoTipo tipoPagamento)
        {
            try
            {
                if (requestData == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Dados de entrada ausentes.");
                }
                string dadosJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                if (string.IsNullOrEmpty(dadosJson))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }

                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ConsultInstallmentsRequest>(dadosJson);
                if (request == null)
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Nao foi possivel interpretar os dados de entrada.");
                }

                var credenciais = request.CredenciaisMercadoPago;
                if (credenciais == null || string.IsNullOrWhiteSpace(credenciais.AccessToken))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Credenciais do MercadoPago nao informadas.");
                }

                if (request.ValorTotal <= 0)
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "Valor total nao informado ou invalido.");
                }

                if (string.IsNullOrWhiteSpace(request.CartaoBin))
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "BIN do cartao nao informado.");
                }

                string cardBinNormalizado = SyriVia.Models.Funcoes.StringUtils.FiltraNumeros(request.CartaoBin);
                // The BIN length is checked after filtering, so input with fewer than 6 remaining
                // characters fails even if the raw text was longer.
                if (cardBinNormalizado.Length < 6)
                {
                    throw new Services.MercadoPago.SDK.MPException(422, "unprocessable_entity", "BIN do cartao deve conter pelo menos 6 digitos.");
                }
                cardBinNormalizado = cardBinNormalizado.Substring(0, 6);

                _endpoints = new Services.MercadoPago.SDK.Endpoints(credenciais.AccessToken, credenciais.Sandbox);

                var metodo = SyriVia.Services.MercadoPago.SDK.MetodosApi.ConsultarParcelamento(
                    request.ValorTotal,
                    cardBinNormalizado,
                    request.PaymentMethodId,
                    credenciais.PublicKey
                );

                return await _endpoints.RequestAsync(metodo);
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new Services.MercadoPago.SDK.MPException(500, "unexpected_error", ex.Message);
            }
        }

        /// <summary>
        /// Expects the JArray returned by an installments query and turns each payer cost of the
        /// first entry into an object with texto and valor (the installment count). A non-array
        /// input fails with 400; a missing or empty payer_costs returns an empty list.
        /// </summary>
        public async Task<List<object>> ObterParcelasDisponiveisAsync(Object responseData)
        {
            try
            {
                if (!(responseData is JArray responseArray))
                {
                    throw new Services.MercadoPago.SDK.MPException(400, "bad_request", "Formato de resposta invalido.");
                }

                var responseList = responseArray.ToObject<List<MercadoPagoInstallmentsResponse>>();
                // Only the first entry of the response is used; payer costs of any further entries
                // are ignored.
                var payerCosts = responseList?.FirstOrDefault()?.payer_costs;

                if (payerCosts == null || payerCosts.Count == 0)
                {
                    return new List<object>();
                }

                // With pt-BR formatting, 3 installments of 33.33 totaling 99.99 become "3x de R$
                // 33,33 (Total R$ 99,99)"; a recommended_message from the API replaces this text
                // when it is not blank.
                var culture = new System.Globalization.CultureInfo("pt-BR");
                var lista = new List<object>();
                foreach (var parcela in payerCosts)
                {
                    string texto;
                    if (string.IsNullOrWhiteSpace(parcela.recommended_message))
                    {
                        texto = string.Format(
                            culture,
                            "{0}x de R$ {1:N2} (Total R$ {2:N2})",
                            parcela.installments,
                            parcela.installment_amount,
                            parcela.total_amount
                        );
                    }
                    else
                    {
                        texto = parcela.recommended_message;
                    }

                    // Mensagens com taxa zero recebem sufixo de "sem juros"
                    if (parcela.installment_rate == 0 && !texto.Contains("sem juros", StringComparison.OrdinalIgnoreCase))
                    {
                        texto += " - sem juros";
                    }

                    // valor holds the installment count, so a selection from this list can be sent
                    // back as QuantidadeParcelas.
                    lista.Add(new
                    {
                        texto,
                        valor = parcela.installments
                    });
                }

                return lista;
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new Services.MercadoPago.SDK.MPException(500, "unexpected_error", ex.Message);
            }
        }

        /// <summary>
        /// Tries two lookups in order and returns the first payment method id found, or null. It
        /// relies on _endpoints already being set by CriarPagamentoAsync.
        /// </summary>
        private async Task<string?> ResolverPaymentMethodIdAsync(string bin, decimal amount, string? publicKey)
        {
            if (string.IsNullOrWhiteSpace(bin))
            {
                return null;
            }

            try
            {
                // First lookup: the installments query with no payment method id; the first
                // entry's payment_method_id is used if it is not blank. Only MPException is
                // swallowed here, so other errors escape to the caller.
                var metodoParcelamento = SyriVia.Services.MercadoPago.SDK.MetodosApi.ConsultarParcelamento(amount, bin, null, publicKey);
                var parcelamentoResponse = await _endpoints.RequestAsync(metodoParcelamento) as JArray;
                if (parcelamentoResponse != null && parcelamentoResponse.Count > 0)
                {
                    var metodoPagamento = parcelamentoResponse.FirstOrDefault()?["payment_method_id"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(metodoPagamento))
                    {
                        return metodoPagamento;
                    }
                }
            }
            catch (SyriVia.Services.MercadoPago.SDK.MPException)
            {
            }

            // Second lookup by BIN; exceptions here are not caught locally and reach
            // CriarPagamentoAsync's handlers.
            var metodo = SyriVia.Services.MercadoPago.SDK.MetodosApi.BuscarPaymentMethodPorBin(bin, publicKey);
            var response = await _endpoints.RequestAsync(metodo);

            if (response is not JObject jObject)
            {
                return null;
            }

            var results = jObject["results"] as JArray;
            if (results == null || results.Count == 0)
            {
                return null;
            }

            // A credit card result is preferred, then a debit card; if neither type is present,
            // the first result's id is returned.
            var metodoCredito = results.FirstOrDefault(r => string.Equals(r["payment_type_id"]?.ToString(), "credit_card", StringComparison.OrdinalIgnoreCase));
            if (metodoCredito == null)
            {
                metodoCredito = results.FirstOrDefault(r => string.Equals(r["payment_type_id"]?.ToString(), "debit_card", StringComparison.OrdinalIgnoreCase));
            }

            return metodoCredito?["id"]?.ToString() ?? results.FirstOrDefault()?["id"]?.ToString();
        }

        /// <summary>
        /// Returns the id of the first issuer for this payment method and BIN as an int, or null
        /// when inputs are blank, the response is not an array, or the array is empty. Uses
        /// _endpoints set by the caller.
        /// </summary>
        private async Task<int?> ResolverIssuerIdAsync(string? paymentMethodId, string bin, string? publicKey)
        {
            if (string.IsNullOrWhiteSpace(paymentMethodId) || string.IsNullOrWhiteSpace(bin))
            {
                return null;
            }

            var metodo = SyriVia.Services.MercadoPago.SDK.MetodosApi.BuscarIssuer(paymentMethodId, bin, publicKey);
            var response = await _endpoints.RequestAsync(metodo) as JArray;
            return response?.FirstOrDefault()?["id"]?.ToObject<int?>();
        }

        /// <summary>
        /// Produces an ISO-8601 local time with milliseconds and offset, e.g. ending in
        /// ".000-03:00"; null and MinValue return null so callers can skip the field.
        /// </summary>
        private static string FormatarDataEvento(DateTime? dataEvento)
        {
            if (!dataEvento.HasValue || dataEvento.Value == DateTime.MinValue)
            {
                return null;
            }

            DateTime dataLocal = dataEvento.Value;
            // Utc values get offset +00:00; Local and Unspecified values both get the server's
            // local offset for that moment, so the same Unspecified value can yield different
            // offsets on servers in different zones.
            DateTimeOffset offset = dataLocal.Kind == DateTimeKind.Utc
                ? new DateTimeOffset(dataLocal, TimeSpan.Zero)
                : new DateTimeOffset(dataLocal, TimeZoneInfo.Local.GetUtcOffset(dataLocal));

            return offset.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank or unknown status both yield "Status desconhecido."; the lookup is case-sensitive.
        /// </summary>
        public static string ObterDescricaoStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return "Status desconhecido.";
            }

            return _statusDescricao.TryGetValue(status, out var descricao)
                ? descricao
                : "Status desconhecido.";
        }

        /// <summary>
        /// Appends a reason to the base text, e.g. "rejected" with "cc_rejected_high_risk" gives
        /// "Pagamento recusado. (Pagamento recusado por risco de fraude.)". An unknown detail code
        /// is embedded in the fallback text, and a blank detail returns the base text alone.
        /// </summary>
        public static string ObterDescricaoStatusDetalhado(string status, string? statusDetail)
        {
            string descricaoBase = ObterDescricaoStatus(status);
            if (string.IsNullOrWhiteSpace(statusDetail))
            {
                return descricaoBase;
            }

            if (_statusDetalheDescricao.TryGetValue(statusDetail, out var descricaoDetalhada))
            {
                return $"{descricaoBase} ({descricaoDetalhada})";
            }

            return $"{descricaoBase} (Nao autorizado pelo MercadoPago. Codigo: {statusDetail}.)";
        }
    }
}
