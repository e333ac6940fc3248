/*
 * Registers a boleto with the bank's online title-registration web service and returns a result
 * object instead of throwing. RegistrarAsync validates the request, reads the account's online
 * configuration and checks that the account belongs to bank 237. It then builds a JSON payload
 * from the company, account and boleto data. The payload is signed as an attached CMS SignedData
 * with SHA256withRSA, using a LocalMachine certificate found by thumbprint, and the signature is
 * checked locally before anything is sent. EnviarAsync posts the Base64 signature and reads JSON
 * from the root text of the XML reply, and MapearResultado turns the bank's error code into
 * success or failure. After every attempt, successful or not, SalvarDiagnosticoTentativa tries to
 * write the request, response, CMS and signature diagnostics to dated folders.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using SyriVia.Services.Billet;
using Utils = SyriVia.Utils;

namespace SyriVia.Services.RegistrosOnlineBancarios.Bradesco
{
    using Bancos = SyriVia.Classes.AcessoBanco.Cadastros.Bancos;
    using ContasBancarias = SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias;
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    /// <summary>
    /// Provider chosen for the RegistroOnlineContaTipo.Bradesco account type. Instances keep no
    /// state other than the HttpClient, so several registrations can share one instance.
    /// </summary>
    public class BradescoRegistroOnlineProvider : IRegistroOnlineBancarioProvider
    {
        /// <summary>
        /// EnviarAsync posts to this endpoint when the account config has Homologacao set, and to
        /// UrlProducao otherwise.
        /// </summary>
        private const string UrlHomologacao = "https://cobranca.bradesconetempresa.b.br/ibpjregistrotitulows/registrotitulohomologacao";
        private const string UrlProducao = "https://cobranca.bradesconetempresa.b.br/ibpjregistrotitulows/registrotitulo";
        /// <summary>
        /// ValidarBancoBradesco compares the resolved bank code with this value, and BuildPayload
        /// sends it as cdBanco.
        /// </summary>
        private const int CodigoBancoBradesco = 237;
        /// <summary>
        /// IsNossoNumeroRetornoInvalido uses this limit and the sentinel below to reject a number
        /// returned by the bank. When that happens, the boleto's own number is kept instead.
        /// </summary>
        private const int BradescoNossoNumeroMaxDigits = 11;
        private const string BradescoNossoNumeroSentinela = "99999999999";

        /// <summary>
        /// Client used by EnviarAsync. It is either the injected one or the process-wide shared
        /// one.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Created once per process and reused by every instance built with the parameterless
        /// constructor. Changing its defaults therefore affects all of those instances.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateHttpClient();

        public BradescoRegistroOnlineProvider()
            : this(SharedHttpClient)
        {
        }

        /// <summary>
        /// Accepts any HttpClient, for example one with a different handler. A null client is
        /// rejected at once.
        /// </summary>
        internal BradescoRegistroOnlineProvider(HttpClient httpClient)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public RegistroOnlineContaTipo Tipo => RegistroOnlineContaTipo.Bradesco;

        /// <summary>
        /// Any exception raised inside the try is turned into Success = false with the exception
        /// message, so callers only need to check the result. The locals are declared before the
        /// try so that the catch can log whatever was produced before the failure.
        /// </summary>
        public async System.Threading.Tasks.Task<RegistrarBoletoBancoResult> RegistrarAsync(RegistrarBoletoBancoRequest request)
        {
            string payloadJson = null;
            string rawResponse = null;
            BradescoSignatureResult signature = null;
            BradescoRegistroOnlineConfig config = null;

            try
            {
                // Must run first: FromContaBancaria and BuildPayload dereference ContaBancaria,
                // Empresa and Boleto without null checks. The bank check comes after the config is
                // read, so a config error is reported before a bank-code mismatch.
                ValidarRequest(request);
                config = BradescoRegistroOnlineConfig.FromContaBancaria(request.ContaBancaria);
                ValidarBancoBradesco(request);

                BradescoTituloRegistroRequest payload = BuildPayload(request);
                // NullValueHandling.Ignore leaves out the discount, fine and interest fields,
                // which stay null when their percentages are zero.
                payloadJson = JsonConvert.SerializeObject(payload, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // Exactly this serialized string is signed and logged, so the logged request file
                // matches the content inside the CMS byte for byte.
                signature = AssinarPayload(payloadJson, config.ThumbprintCertificado);

                // No cancellation is wired through. Only the HttpClient timeout limits how long
                // this call can take.
                var envio = await EnviarAsync(signature.PayloadAssinado, config.Homologacao, System.Threading.CancellationToken.None).ConfigureAwait(false);
                rawResponse = envio.RawResponse;
                var result = MapearResultado(envio.Response, request);
                // result.Success decides whether the files go to the Sucessos or the Erros folder,
                // even when the HTTP call itself succeeded.
                SalvarDiagnosticoTentativa(request, payloadJson, rawResponse, signature, result.Success, null);
                return result;
            }
            catch (Exception ex)
            {
                // When no response text was captured, the response file gets the exception type
                // name and message instead, so a failed attempt never leaves that file empty.
                SalvarDiagnosticoTentativa(request, payloadJson, string.IsNullOrWhiteSpace(rawResponse) ? ex.GetType().FullName + Environment.NewLine + ex.Message : rawResponse, signature, false, ex);
                return new RegistrarBoletoBancoResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Checks run in order, and the first rule that fails supplies the message the caller sees.
        /// A ValorDocumento of 0 or less, or a null one, is rejected before any payload is built.
        /// </summary>
        private static void ValidarRequest(RegistrarBoletoBancoRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("Request de registro online nao informado.");
            }
            if (request.Empresa == null)
            {
                throw new InvalidOperationException("Empresa nao informada para registro online do Bradesco.");
            }
            if (request.ContaBancaria == null)
            {
                throw new InvalidOperationException("Conta bancaria nao informada para registro online do Bradesco.");
            }
            if (request.Boleto == null)
            {
                throw new InvalidOperationException("Boleto nao informado para registro online do Bradesco.");
            }
            if (request.Boleto.ValorDocumento == null || request.Boleto.ValorDocumento.Value <= 0)
            {
                throw new InvalidOperationException("Valor do documento invalido para registro online do Bradesco.");
            }
        }

        private static void ValidarBancoBradesco(RegistrarBoletoBancoRequest request)
        {
            int codigoBanco = ResolverCodigoBanco(request);
            if (codigoBanco != CodigoBancoBradesco)
            {
                throw new InvalidOperationException("O provider Bradesco exige conta bancaria do banco 237.");
            }
        }

        /// <summary>
        /// Prefers the digits of request.CodigoBanco. Only when that part does not parse to a
        /// positive integer does it load the Bancos record by ContaBancaria.BancoID (0 when
        /// missing) and parse its Codigo. When both fail, it throws.
        /// </summary>
        private static int ResolverCodigoBanco(RegistrarBoletoBancoRequest request)
        {
            if (int.TryParse(Utils.FiltraNumeros(request?.CodigoBanco ?? string.Empty), out int codigo) && codigo > 0)
            {
                return codigo;
            }

            var banco = new Bancos(null).SelectByID(request?.ContaBancaria?.BancoID ?? 0);
            if (banco != null && int.TryParse(Utils.FiltraNumeros(banco.Codigo ?? string.Empty), out int codigoBanco) && codigoBanco > 0)
            {
                return codigoBanco;
            }

            throw new InvalidOperationException("Nao foi possivel determinar o codigo bancario da conta para o Bradesco.");
        }

        /// <summary>
        /// Builds the payload from three sources: the company supplies the beneficiary document,
        /// the account supplies nuNegociacao, and the boleto supplies the title and payer fields.
        /// Any missing payer document, invalid CEP or missing number throws before the payload is
        /// returned.
        /// </summary>
        private static BradescoTituloRegistroRequest BuildPayload(RegistrarBoletoBancoRequest request)
        {
            var empresa = request.Empresa;
            var contaBancaria = request.ContaBancaria;
            var boleto = request.Boleto;

            (string nuCPFCNPJ, string filialCPFCNPJ, string ctrlCPFCNPJ) = QuebrarDocumentoBeneficiario(empresa.CNPJ);

            // The ?? operator only skips null. An empty but non-null CPFCNPJSacado is therefore
            // not replaced by the sacado record's document, and it reaches the exception below.
            var cpfcnpjPagador = Utils.FiltraNumeros(boleto.CPFCNPJSacado ?? request.Sacado?.CNPJCPF ?? string.Empty);
            if (string.IsNullOrWhiteSpace(cpfcnpjPagador))
            {
                throw new InvalidOperationException("CPF/CNPJ do sacado nao informado para o registro online do Bradesco.");
            }

            // The payer address is taken as a whole from one source. If the boleto lacks any of
            // CEP, street or city, every address field comes from the company, so boleto and
            // company fields are never mixed.
            var usarEnderecoEmitente = UsarEnderecoEmitente(boleto);
            var cepPagador = usarEnderecoEmitente ? (empresa.CEP ?? string.Empty) : (boleto.CepSacado ?? string.Empty);
            var cepSomenteNumeros = Utils.FiltraNumeros(cepPagador);
            // Exactly 8 digits are required because the value is split 5 + 3 below. For example,
            // "12345678" becomes cepPagador "12345" and complementoCepPagador "678".
            if (cepSomenteNumeros.Length != 8)
            {
                throw new InvalidOperationException($"CEP do pagador invalido para o registro online do Bradesco. Valor recebido: '{cepPagador}'. Esperados 8 digitos.");
            }

            var nossoNumero = ResolverNossoNumero(boleto);

            // nuNegociacao is the 4-digit agency, seven zeros, then the 7-digit account, 18
            // characters in all. For example, agency "1234-5" and account "98765-4" give "1234" +
            // "0000000" + "0098765". The same number goes to nuTitulo and nuCliente. An unset
            // DataDocumento (MinValue) is sent as today's date. Text fields are cut to their
            // maximum lengths. A payer document of up to 11 digits gets indicator "1", and a
            // longer one gets "2".
            var payload = new BradescoTituloRegistroRequest
            {
                nuCPFCNPJ = nuCPFCNPJ,
                filialCPFCNPJ = filialCPFCNPJ,
                ctrlCPFCNPJ = ctrlCPFCNPJ,
                cdTipoAcesso = "2",
                idProduto = "09",
                nuNegociacao = $"{ObterAgenciaSemDigito(contaBancaria.Agencia)}0000000{ObterContaSemDigito(contaBancaria.Conta)}",
                cdBanco = CodigoBancoBradesco.ToString(),
                tpRegistro = "001",
                nuTitulo = nossoNumero,
                nuCliente = nossoNumero,
                dtEmissaoTitulo = (boleto.DataDocumento == DateTime.MinValue ? DateTime.Today : boleto.DataDocumento).ToString("dd.MM.yyyy"),
                dtVencimentoTitulo = boleto.DataVencimento.ToString("dd.MM.yyyy"),
                tpVencimento = "0",
                vlNominalTitulo = FormatMoneyToCents(boleto.ValorDocumento ?? 0),
                cdEspecieTitulo = "99",
                nomePagador = TakeMax(Coalesce(boleto.NomeSacado, request.Sacado?.RazaoSocial, request.Sacado?.NomeFantasia), 70),
                logradouroPagador = TakeMax(usarEnderecoEmitente ? (empresa.Logradouro ?? string.Empty) : (boleto.EnderecoSacado ?? string.Empty), 40),
                nuLogradouroPagador = TakeMax(usarEnderecoEmitente ? (empresa.Numero ?? string.Empty) : (boleto.NumeroSacado ?? string.Empty), 10),
                cepPagador = cepSomenteNumeros.Substring(0, 5),
                complementoCepPagador = cepSomenteNumeros.Substring(5, 3),
                bairroPagador = TakeMax(usarEnderecoEmitente ? (empresa.Bairro ?? string.Empty) : (boleto.BairroSacado ?? string.Empty), 40),
                municipioPagador = TakeMax(usarEnderecoEmitente ? (empresa.NomeMunicipio ?? string.Empty) : (boleto.CidadeSacado ?? string.Empty), 30),
                ufPagador = TakeMax(usarEnderecoEmitente ? (empresa.UF ?? string.Empty) : (boleto.EstadoSacado ?? string.Empty), 2),
                cdIndCpfcnpjPagador = cpfcnpjPagador.Length <= 11 ? "1" : "2",
                nuCpfcnpjPagador = cpfcnpjPagador
            };

            // PercentualDesconto is applied to the document value and the resulting amount is
            // sent through the money formatter. The discount runs until the due date.
            if (boleto.PercentualDesconto > 0)
            {
                // For example, a value of 100.00 at 10% gives a discount of 10.00, which is sent
                // as "1000". The discount deadline below is the due date itself.
                payload.vlDesconto1 = FormatMoneyToCents(ResolverValorDesconto(boleto, contaBancaria));
                payload.dataLimiteDesconto1 = boleto.DataVencimento.ToString("dd.MM.yyyy");
            }

            if (boleto.PercentualMultaAtraso > 0)
            {
                // Fine fields are set only for a positive percentage. A 2% fine is sent as
                // percentualMulta "200", and on a value of 150.00 vlMulta is 3.00, sent as "300".
                payload.qtdeDiasMulta = "001";
                payload.percentualMulta = FormatPercentToBankValue(boleto.PercentualMultaAtraso);
                payload.vlMulta = FormatMoneyToCents((boleto.PercentualMultaAtraso / 100m) * (boleto.ValorDocumento ?? 0));
            }

            if (boleto.PercentualJurosDiaAtraso > 0)
            {
                // Daily interest uses the same conversions, which cut off fractions. For example,
                // 0.033% becomes percentualJuros "3", and on 150.00 the amount of 0.0495 becomes
                // 4.95 cents and then vlJuros "4".
                payload.qtdeDiasJuros = "01";
                payload.percentualJuros = FormatPercentToBankValue(boleto.PercentualJurosDiaAtraso);
                payload.vlJuros = FormatMoneyToCents((boleto.PercentualJurosDiaAtraso / 100m) * (boleto.ValorDocumento ?? 0));
            }
            return payload;
        }

        /// <summary>
        /// Opening the LocalMachine store without a name opens its personal (My) store. Only a
        /// certificate whose thumbprint matches, ignoring case, and that has a private key is
        /// accepted. Anything else throws before any signing is attempted.
        /// </summary>
        private static BradescoSignatureResult AssinarPayload(string payloadJson, string thumbprint)
        {
            using (var store = new X509Store(StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                var certificado = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(item => string.Equals(item.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase) && item.HasPrivateKey);
                if (certificado == null)
                {
                    throw new InvalidOperationException("Certificado do Bradesco nao localizado no repositrio LocalMachine/My.");
                }
                if (certificado.PrivateKey == null)
                {
                    throw new InvalidOperationException("Chave privada nao localizada no certificado do Bradesco.");
                }

                var utf8 = new UTF8Encoding();
                // These UTF-8 bytes of the JSON are both the content that is signed and the bytes
                // ValidateCms compares against.
                var contentBytes = utf8.GetBytes(payloadJson ?? string.Empty);

                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

                SignerInfoGeneratorBuilder signerGeneratorBuilder = new SignerInfoGeneratorBuilder();
                ArrayList coletado = new ArrayList();
                // The private key's runtime type name is kept only for the diagnostics file.
                string modo = certificado.PrivateKey.GetType().FullName;

                // Converts the .NET private key into BouncyCastle parameters by exporting its
                // private parameters, so a key that cannot be exported fails here.
                AsymmetricKeyParameter keyspec = DotNetUtilities.GetKeyPair(certificado.PrivateKey).Private;

                Org.BouncyCastle.X509.X509Certificate x509Certificate = DotNetUtilities.FromX509Certificate(new System.Security.Cryptography.X509Certificates.X509Certificate(certificado.RawData));

                // One SHA256WithRSA signer is tied to this certificate. Its SignerID is what
                // ValidateCms later uses to find the certificate.
                generator.AddSignerInfoGenerator(
                  signerGeneratorBuilder.Build(new Asn1SignatureFactory("SHA256WithRSA", keyspec), x509Certificate));

                // The signer certificate is embedded in the CMS, so the signature carries the
                // certificate needed to verify it.
                coletado.Add(x509Certificate);

                IX509Store x509Certs = X509StoreFactory.Create(
                    "Certificate/Collection",
                    new X509CollectionStoreParameters(coletado));

                generator.AddCertificates(x509Certs);

                CmsProcessableByteArray conteudosign = new CmsProcessableByteArray(contentBytes);
                // Passing true encapsulates the content, producing an attached signature. The JSON
                // therefore travels inside the DER-encoded CMS instead of beside it.
                byte[] assinado = generator.Generate(conteudosign, true).GetEncoded();

                // The HTTP body is the UTF-8 bytes of this Base64 text, not the raw DER.
                string assinadoBase64 = Convert.ToBase64String(assinado);
                var validation = ValidateCms(assinado, contentBytes);
                // All three checks must pass. Otherwise nothing is sent, and the exception reaches
                // the catch in RegistrarAsync.
                if (!validation.ContentMatches || !validation.CertificateIncluded || !validation.SignatureValid)
                {
                    throw new InvalidOperationException("A validacao local da assinatura CMS do Bradesco falhou.");
                }
                // This is the only place where LocalValidation is set to "OK".
                return new BradescoSignatureResult
                {
                    PayloadAssinado = utf8.GetBytes(assinadoBase64),
                    CmsBase64 = assinadoBase64,
                    Diagnostics = new BradescoSignatureDiagnostics
                    {
                        JsonSha256 = ComputeSha256(contentBytes),
                        CmsSha256 = ComputeSha256(assinado),
                        BouncyCastleVersion = typeof(CmsSignedData).Assembly.GetName().Version?.ToString() ?? string.Empty,
                        PrivateKeyType = modo ?? string.Empty,
                        MaskedThumbprint = MaskThumbprint(certificado.Thumbprint),
                        ContentMatches = validation.ContentMatches,
                        CertificateIncluded = validation.CertificateIncluded,
                        SignatureValid = validation.SignatureValid,
                        DigestAlgorithm = validation.DigestAlgorithm,
                        EncryptionAlgorithm = validation.EncryptionAlgorithm,
                        LocalValidation = "OK"
                    }
                };
            }
        }

        /// <summary>
        /// Parses the CMS back and compares the embedded content with the expected bytes. For each
        /// signer, it stores the digest and encryption OIDs, so with several signers the last one's
        /// values remain. It sets CertificateIncluded if any embedded certificate matches the
        /// SignerID, and SignatureValid if any matching certificate's public key verifies the
        /// signature.
        /// </summary>
        private static BradescoCmsValidation ValidateCms(byte[] cmsBytes, byte[] expectedContent)
        {
            var signedData = new CmsSignedData(cmsBytes);
            var content = signedData.SignedContent?.GetContent() as byte[] ?? Array.Empty<byte>();
            var certStore = signedData.GetCertificates("Collection");
            var signerInfos = signedData.GetSignerInfos().GetSigners();
            var resultado = new BradescoCmsValidation
            {
                ContentMatches = content.SequenceEqual(expectedContent ?? Array.Empty<byte>())
            };
            foreach (SignerInformation signer in signerInfos)
            {
                resultado.DigestAlgorithm = signer.DigestAlgOid ?? string.Empty;
                resultado.EncryptionAlgorithm = signer.EncryptionAlgOid ?? string.Empty;
                foreach (Org.BouncyCastle.X509.X509Certificate certificado in certStore.GetMatches(signer.SignerID))
                {
                    resultado.CertificateIncluded = true;
                    if (signer.Verify(certificado.GetPublicKey()))
                    {
                        resultado.SignatureValid = true;
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// The SecurityProtocol assignment is process-wide, so it also affects other
        /// ServicePointManager connections. The body is read before EnsureSuccessStatusCode, which
        /// throws HttpRequestException for a non-2xx status. A reply that is not XML makes
        /// XDocument.Parse throw. The root element's text is taken as the JSON of the response.
        /// </summary>
        internal async System.Threading.Tasks.Task<(BradescoRegistroOnlineResponse Response, string RawResponse)> EnviarAsync(byte[] payloadAssinado, bool homologacao, CancellationToken cancellationToken)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var url = homologacao ? UrlHomologacao : UrlProducao;

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new ByteArrayContent(payloadAssinado ?? Array.Empty<byte>());
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                request.Content.Headers.ContentType.CharSet = "utf-8";
                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    var rawResponse = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    var jsonInterno = XDocument.Parse(rawResponse).Root?.Value;
                    var parsed = JsonConvert.DeserializeObject<BradescoRegistroOnlineResponse>(jsonInterno);
                    if (parsed == null)
                    {
                        throw new InvalidOperationException("Retorno do Bradesco nao pode ser interpretado.");
                    }
                    return (parsed, rawResponse);
                }
            }
        }

        /// <summary>
        /// The handler is disposed together with the client and sends the process's default
        /// credentials. Calls time out after 60 seconds.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var result = new HttpClient(new HttpClientHandler
            {
                UseDefaultCredentials = true
            }, disposeHandler: true);
            result.Timeout = TimeSpan.FromSeconds(60);
            return result;
        }

        /// <summary>
        /// Writes four files under
        /// BaseDirectory/FilesPrivate/Boletos/Bradesco/{Sucessos|Erros}/yyyyMMdd. Each name starts
        /// with a millisecond timestamp, the ContaReceberID, the nosso numero (or "sem_numero") and
        /// the boleto GUID (a new one if missing). All exceptions are swallowed, so logging can
        /// never change the registration result.
        /// </summary>
        private static void SalvarDiagnosticoTentativa(RegistrarBoletoBancoRequest request, string payloadJson, string rawResponse, BradescoSignatureResult signature, bool success, Exception exception)
        {
            try
            {
                var boleto = request?.Boleto;
                var contaReceberId = boleto?.ContaReceberID ?? 0;
                var nossoNumero = Utils.FiltraNumeros(boleto?.NossoNumero ?? string.Empty);
                if (string.IsNullOrWhiteSpace(nossoNumero))
                {
                    nossoNumero = "sem_numero";
                }
                var boletoGuid = boleto?.GUID ?? Guid.NewGuid();
                var baseDir = Path.Combine(AppContext.BaseDirectory, "FilesPrivate", "Boletos", "Bradesco", success ? "Sucessos" : "Erros", DateTime.Now.ToString("yyyyMMdd"));
                Directory.CreateDirectory(baseDir);
                var prefixo = DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "_CR_" + contaReceberId + "_NN_" + nossoNumero + "_" + boletoGuid;
                var utf8NoBom = new UTF8Encoding(false);
                File.WriteAllText(Path.Combine(baseDir, prefixo + "_request.json"), payloadJson ?? string.Empty, utf8NoBom);
                File.WriteAllText(Path.Combine(baseDir, prefixo + "_response.txt"), rawResponse ?? string.Empty, utf8NoBom);
                File.WriteAllText(Path.Combine(baseDir, prefixo + "_cms.b64.txt"), signature?.CmsBase64 ?? string.Empty, utf8NoBom);
                // When signing never finished, the file instead records the exception with
                // LocalValidation "Indisponivel". When signing succeeded, its diagnostics are
                // written unchanged, and any later exception appears only in the response file.
                var diagnosticoAssinatura = signature?.Diagnostics ?? new BradescoSignatureDiagnostics
                {
                    LocalValidation = "Indisponivel",
                    ErrorType = exception?.GetType().FullName ?? string.Empty,
                    ErrorMessage = exception?.Message ?? string.Empty
                };
                File.WriteAllText(Path.Combine(baseDir, prefixo + "_signature.json"), JsonConvert.SerializeObject(diagnosticoAssinatura, Formatting.Indented), utf8NoBom);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims the text and returns it unchanged if it starts with "{". Otherwise it parses the
        /// text as XML, HTML-decodes the root's text and trims it. For example,
        /// "&lt;r&gt;{...}&lt;/r&gt;" yields "{...}". Empty input or an empty result throws.
        /// </summary>
        private static string ExtrairJsonRetorno(string rawResponse)
        {
            var raw = (rawResponse ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new InvalidOperationException("Retorno vazio do Bradesco.");
            }
            if (raw.StartsWith("{"))
            {
                return raw;
            }
            var xml = XDocument.Parse(raw);
            var valor = System.Net.WebUtility.HtmlDecode(xml.Root?.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(valor))
            {
                throw new InvalidOperationException("Retorno XML do Bradesco sem conteudo JSON.");
            }
            return valor;
        }

        /// <summary>
        /// cdErro must parse as an integer; surrounding spaces are allowed. Text that does not
        /// parse fails and keeps the trimmed raw code. Only codes 0 and 5 count as success, and
        /// only when linhaDigitavel is present. A non-empty msgErro from the bank always takes
        /// priority over the default messages, even on success.
        /// </summary>
        internal static RegistrarBoletoBancoResult MapearResultado(BradescoRegistroOnlineResponse response, RegistrarBoletoBancoRequest request)
        {
            if (response == null)
            {
                return new RegistrarBoletoBancoResult
                {
                    Success = false,
                    Message = "Retorno do Bradesco vazio."
                };
            }

            int? erroNumerico = null;
            if (int.TryParse(response.cdErro, out int codigo))
            {
                erroNumerico = codigo;
            }

            if (erroNumerico == null)
            {
                return new RegistrarBoletoBancoResult
                {
                    Success = false,
                    Message = Coalesce(response.msgErro, "Codigo de retorno invalido do Bradesco."),
                    ExternalErrorCode = response.cdErro?.Trim() ?? string.Empty
                };
            }

            if (!(erroNumerico == 0 || erroNumerico == 5))
            {
                return new RegistrarBoletoBancoResult
                {
                    Success = false,
                    Message = Coalesce(response.msgErro, $"Bradesco retornou codigo {erroNumerico.Value}."),
                    ExternalErrorCode = erroNumerico.Value.ToString()
                };
            }

            if (string.IsNullOrWhiteSpace(response.linhaDigitavel))
            {
                return new RegistrarBoletoBancoResult
                {
                    Success = false,
                    Message = Coalesce(response.msgErro, "Bradesco retornou sucesso sem linha digitavel para persistencia."),
                    ExternalErrorCode = erroNumerico.Value.ToString()
                };
            }

            // Prefers the number the bank generated, falling back to the boleto's own number.
            var nossoNumero = ResolverNossoNumeroRetorno(response.nuTituloGerado, request.Boleto?.NossoNumero);
            return new RegistrarBoletoBancoResult
            {
                Success = true,
                Message = Coalesce(response.msgErro, "Boleto registrado com sucesso no Bradesco."),
                ExternalErrorCode = erroNumerico.Value.ToString(),
                NossoNumero = nossoNumero,
                LinhaDigitavel = response.linhaDigitavel ?? string.Empty,
                Barcode = response.cdBarras ?? string.Empty,
                LinkBoleto = BuildInternalPrintLink(request.Boleto?.GUID),
                Status = Coalesce(response.descStatusTitulo, response.statusTitulo, "Gerado"),
                DataVencimento = request.Boleto?.DataVencimento
            };
        }

        /// <summary>
        /// Returns true, meaning the company address is used, when the boleto or any of its CEP,
        /// street or city fields is null or blank.
        /// </summary>
        private static bool UsarEnderecoEmitente(Boletos boleto)
        {
            var cep = (boleto?.CepSacado ?? string.Empty).Trim();
            var endereco = (boleto?.EnderecoSacado ?? string.Empty).Trim();
            var cidade = (boleto?.CidadeSacado ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(cep) || string.IsNullOrWhiteSpace(endereco) || string.IsNullOrWhiteSpace(cidade);
        }

        private static (string NuCpfcnpj, string FilialCpfcnpj, string CtrlCpfcnpj) QuebrarDocumentoBeneficiario(string documento)
        {
            var digits = Utils.FiltraNumeros(documento ?? string.Empty);
            // An 11-digit document is a CPF: 9-digit base, branch "0000" and 2 check digits. A
            // 14-digit CNPJ splits into 8, 4 and 2 digits.
            if (digits.Length == 11)
            {
                return (digits.Substring(0, 9), "0000", digits.Substring(9, 2));
            }

            if (digits.Length == 14)
            {
                return (digits.Substring(0, 8), digits.Substring(8, 4), digits.Substring(12, 2));
            }

            // Any other length, such as 13 digits or an empty document, stops the registration.
            throw new InvalidOperationException("CNPJ/CPF da empresa invalido para registro online do Bradesco.");
        }

        /// <summary>
        /// Uses the digits of NossoNumero, or of NumeroDocumento when that yields nothing, and
        /// throws if both are empty. No padding or length check is done here.
        /// </summary>
        private static string ResolverNossoNumero(Boletos boleto)
        {
            var nossoNumero = Utils.FiltraNumeros(boleto?.NossoNumero ?? string.Empty);
            if (string.IsNullOrWhiteSpace(nossoNumero))
            {
                nossoNumero = Utils.FiltraNumeros(boleto?.NumeroDocumento ?? string.Empty);
            }

            if (string.IsNullOrWhiteSpace(nossoNumero))
            {
                throw new InvalidOperationException("Nosso numero/numero do documento nao informado para registro online do Bradesco.");
            }

            return nossoNumero;
        }

        /// <summary>
        /// Takes the returned number unless it is blank, longer than 11 digits or the sentinel; in
        /// those cases it returns the fallback digits, which may be empty. Parsing as long drops
        /// leading zeros, so "00000012345" becomes "12345".
        /// </summary>
        private static string ResolverNossoNumeroRetorno(string retornoBanco, string fallback)
        {
            var fallbackDigits = Utils.FiltraNumeros(fallback ?? string.Empty);
            var retornoDigits = Utils.FiltraNumeros(retornoBanco ?? string.Empty);
            if (string.IsNullOrWhiteSpace(retornoDigits) || IsNossoNumeroRetornoInvalido(retornoDigits))
            {
                return fallbackDigits;
            }

            if (long.TryParse(retornoDigits, out long valorNumerico))
            {
                return valorNumerico.ToString();
            }

            return retornoDigits;
        }

        private static bool IsNossoNumeroRetornoInvalido(string digits)
        {
            if (string.IsNullOrWhiteSpace(digits))
            {
                return true;
            }

            return digits.Length > BradescoNossoNumeroMaxDigits
                || string.Equals(digits, BradescoNossoNumeroSentinela, StringComparison.Ordinal);
        }

        /// <summary>
        /// The agency is reduced to 4 digits, and the account below to 7, with PadOrTrimLeft.
        /// </summary>
        private static string ObterAgenciaSemDigito(string agencia)
        {
            return PadOrTrimLeft(ObterNumeroSemDigito(agencia), 4);
        }

        private static string ObterContaSemDigito(string conta)
        {
            return PadOrTrimLeft(ObterNumeroSemDigito(conta), 7);
        }

        /// <summary>
        /// Treats the last digit as a check digit. If splitting on '-', '/' or space gives two or
        /// more parts, only the first part is kept; "1234-5" gives "1234", and "12 34-5" gives
        /// "12". Otherwise the last digit is dropped, so "12345" gives "1234". A single digit, or
        /// an empty value, is returned unchanged.
        /// </summary>
        private static string ObterNumeroSemDigito(string valor)
        {
            var raw = (valor ?? string.Empty).Trim();
            var partes = raw.Split(new[] { '-', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length >= 2)
            {
                return Utils.FiltraNumeros(partes[0]);
            }

            var digits = Utils.FiltraNumeros(raw);
            if (digits.Length > 1)
            {
                return digits.Substring(0, digits.Length - 1);
            }

            return digits;
        }

        /// <summary>
        /// Keeps the rightmost digits and pads zeros on the left. With length 4, "123" becomes
        /// "0123" and "123456" becomes "3456".
        /// </summary>
        private static string PadOrTrimLeft(string value, int length)
        {
            var digits = Utils.FiltraNumeros(value ?? string.Empty);
            if (digits.Length > length)
            {
                digits = digits.Substring(digits.Length - length, length);
            }
            return digits.PadLeft(length, '0');
        }

        /// <summary>
        /// Keeps the leftmost digits and pads zeros on the right. With length 5, "12" becomes
        /// "12000".
        /// </summary>
        private static string PadRightDigits(string value, int length)
        {
            var digits = Utils.FiltraNumeros(value ?? string.Empty);
            if (digits.Length > length)
            {
                digits = digits.Substring(0, length);
            }
            return digits.PadRight(length, '0');
        }

        /// <summary>
        /// Cuts text to maxLength characters; null becomes an empty string.
        /// </summary>
        private static string TakeMax(string value, int maxLength)
        {
            var text = value ?? string.Empty;
            if (text.Length <= maxLength)
            {
                return text;
            }
            return text.Substring(0, maxLength);
        }

        /// <summary>
        /// Multiplies by 100 and casts to int, which cuts off the remainder, so 10.999 becomes
        /// "1099" with no separator. Any value above 21,474,836.47 overflows the int cast and
        /// throws.
        /// </summary>
        private static string FormatMoneyToCents(decimal value)
        {
            return ((int)(value * 100m)).ToString();
        }

        /// <summary>
        /// Same conversion for percentages: 2.5 becomes "250", and 0.033 becomes "3".
        /// </summary>
        private static string FormatPercentToBankValue(decimal value)
        {
            return ((int)(value * 100m)).ToString();
        }

        /// <summary>
        /// A percentage discount is rounded to 2 places away from zero; for example, 123.45 at 3%
        /// is 3.7035, which becomes 3.70. Without one, the account's fixed ValorDesconto applies if
        /// ConcederDesconto is set. Otherwise the result is 0.
        /// </summary>
        private static decimal ResolverValorDesconto(Boletos boleto, ContasBancarias contaBancaria)
        {
            if (boleto != null && boleto.PercentualDesconto > 0 && boleto.ValorDocumento > 0)
            {
                return Math.Round(boleto.ValorDocumento.Value * (boleto.PercentualDesconto / 100m), 2, MidpointRounding.AwayFromZero);
            }

            if (contaBancaria != null && contaBancaria.ConcederDesconto && contaBancaria.ValorDesconto > 0)
            {
                return contaBancaria.ValorDesconto;
            }

            return 0m;
        }

        /// <summary>
        /// The print link comes from PublicBilletUrlHelper using only the boleto GUID.
        /// </summary>
        private static string BuildInternalPrintLink(Guid? boletoGuid)
        {
            return PublicBilletUrlHelper.BuildAbsolute(boletoGuid);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, or an empty string if there is
        /// none.
        /// </summary>
        private static string Coalesce(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// PayloadAssinado is the exact HTTP body. CmsBase64 is the same Base64 text, kept for the
        /// log file.
        /// </summary>
        private sealed class BradescoSignatureResult
        {
            public byte[] PayloadAssinado { get; set; }
            public string CmsBase64 { get; set; }
            public BradescoSignatureDiagnostics Diagnostics { get; set; }
        }

        /// <summary>
        /// Serialized as-is to the _signature.json file. ErrorType and ErrorMessage are only filled
        /// in the fallback built in SalvarDiagnosticoTentativa.
        /// </summary>
        private sealed class BradescoSignatureDiagnostics
        {
            public string JsonSha256 { get; set; }
            public string CmsSha256 { get; set; }
            public string BouncyCastleVersion { get; set; }
            public string PrivateKeyType { get; set; }
            public string MaskedThumbprint { get; set; }
            public bool ContentMatches { get; set; }
            public bool CertificateIncluded { get; set; }
            public bool SignatureValid { get; set; }
            public string DigestAlgorithm { get; set; }
            public string EncryptionAlgorithm { get; set; }
            public string LocalValidation { get; set; }
            public string ErrorType { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Flags produced by ValidateCms. AssinarPayload requires all three to be true before
        /// returning.
        /// </summary>
        private sealed class BradescoCmsValidation
        {
            public bool ContentMatches { get; set; }
            public bool CertificateIncluded { get; set; }
            public bool SignatureValid { get; set; }
            public string DigestAlgorithm { get; set; }
            public string EncryptionAlgorithm { get; set; }
        }

        /// <summary>
        /// Returns the hash as 64 uppercase hex characters without dashes. A null input is hashed
        /// as empty.
        /// </summary>
        private static string ComputeSha256(byte[] value)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(value ?? Array.Empty<byte>())).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Removes spaces first. A value of 8 characters or fewer becomes "****"; a longer one
        /// keeps its first and last 4 characters around "...".
        /// </summary>
        private static string MaskThumbprint(string thumbprint)
        {
            var valor = (thumbprint ?? string.Empty).Replace(" ", string.Empty);
            if (valor.Length <= 8)
            {
                return "****";
            }
            return valor.Substring(0, 4) + "..." + valor.Substring(valor.Length - 4);
        }
    }
}
