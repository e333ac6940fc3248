/*
 * Sends NF-e messages to SEFAZ web services as SOAP 1.2 HTTPS POSTs authenticated with a client
 * certificate. Most public operations strip the XML declaration, pick a SOAP action URI and a WSDL
 * namespace suffix, and call EnviarRequisicaoAsync, which splices the XML text into the Envelope
 * template. NFeRetRecepcaoEvento instead parses the XML and builds the envelope as UTF-8 bytes
 * with XmlWriter through EnviarEventoAsync. Both senders require certificate and url to be set,
 * apply timeout only when positive, and reject empty or non-XML replies. Each call creates and
 * disposes its own HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SyriVia;
using NFModelo5565_lib;
using System.Xml;

    /// <summary>
    /// Comunicação com os serviços web da NF-e
    /// </summary>
    public class NFeWS
    {
        /// <summary>
        /// Timeout da requisição em milisegundos (0 = padrão do sistema/HttpClient)
        /// </summary>
        public int timeout { get; set; }

        /// <summary>
        /// Certificado digital para comunicação SSL
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 certificate { get; set; }

        #region NfeWS3
        /// <summary>
        /// Must be set before any call. An empty or non-absolute value is passed unchanged to
        /// HttpRequestMessage.
        /// </summary>
        public string url { get; set; } = "";

        public async Task<string> NFeConsulta(string xml)
        {
            // Removes only this exact declaration text. A declaration with single quotes,
            // different casing or extra attributes stays in the string and ends up inside
            // nfeDadosMsg.
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeConsultaProtocolo4/nfeConsultaNF";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeConsultaProtocolo4");
        }
        public async Task<string> NFeRecepcaoEvento(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento";
            // This message goes out as raw XML, like the other operations.
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeRecepcaoEvento4");
        }
        public async Task<string> NFeRecepcaoLote(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4/AutorizacaoLote";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeAutorizacao4");
        }
        public async Task<string> NFeStatusServico(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4/nfeStatusServicoNF";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeStatusServico4");
        }
        public async Task<string> NFeInutilizacao(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4/nfeInutilizacaoNF";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeInutilizacao4");
        }
        public async Task<string> NFeRetRecepcao(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRetAutorizacao4/RetAutorizacaoLote";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeRetAutorizacao4");
        }
        /// <summary>
        /// Sends exactly the same action and namespace as NFeConsultaDest, so the two methods
        /// produce identical requests.
        /// </summary>
        public async Task<string> NFeDownloadNF(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeDistribuicaoDFe");
        }
        public async Task<string> NFeConsultaDest(string xml)
        {
            xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
            string soapAction = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse";
            return await EnviarRequisicaoAsync(xml, soapAction, "NFeDistribuicaoDFe");
        }

        /// <summary>
        /// Uses the same action and namespace as NFeRecepcaoEvento, but the XML is parsed rather
        /// than string-trimmed. The declaration, and anything else outside the root element, is
        /// dropped.
        /// </summary>
        public async Task<string> NFeRetRecepcaoEvento(string xml)
        {
             xml = NormalizarXmlAreaDadosUtf8(xml);
            string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento";
            return await EnviarEventoAsync(xml, soapAction, "NFeRecepcaoEvento4");
        }

        #endregion

        #region "Métodos Privados"

        private async Task<string> EnviarRequisicaoAsync(string xml, string soapAction, string xmlnsLocal)
        {
            try
            {


                // Process-wide setting, assigned again on every call.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                if (certificate == null)
                {
                    throw new InvalidOperationException("Certificado digital NFe não informado para comunicação com a SEFAZ.");
                }

                // With Manual selection only the certificate added next is offered to the server
                // during the TLS handshake.
                using var handler = new System.Net.Http.HttpClientHandler
                {
                    ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual
                };

                handler.ClientCertificates.Add(certificate);

                // The XML is inserted as unescaped text, so it must be a well-formed fragment. For
                // example, "NFeStatusServico4" yields nfeDadosMsg with xmlns
                // ".../nfe/wsdl/NFeStatusServico4".
                var envelope = Envelope(xmlnsLocal).Replace("[msgNF]", xml);

                using var client = new System.Net.Http.HttpClient(handler);
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, GetServiceEndpoint(url));

                // Zero or negative keeps HttpClient's default timeout of 100 seconds.
                if (timeout > 0)
                {
                    client.Timeout = TimeSpan.FromMilliseconds(timeout);
                }

                // SOAP 1.2 carries the action as a quoted "action" parameter of the Content-Type
                // header. The header created by StringContent is therefore replaced with
                // application/soap+xml, charset utf-8 and that parameter.
                request.Content = new System.Net.Http.StringContent(envelope, System.Text.Encoding.UTF8);
                request.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/soap+xml");
                request.Content.Headers.ContentType.CharSet = "utf-8";
                request.Content.Headers.ContentType.Parameters.Add(
                    new System.Net.Http.Headers.NameValueHeaderValue("action", $"\"{soapAction}\""));

                using var response = await client.SendAsync(request).ConfigureAwait(false);

                // A non-2xx status throws HttpRequestException before the body is read, so the
                // content of a fault reply is not returned to the caller.
                response.EnsureSuccessStatusCode();

                var retorno = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ValidarRespostaXml(retorno, "NFe");

                return retorno;
            }
            catch
            {
                throw;
            }      
        }

        /// <summary>
        /// Same flow as EnviarRequisicaoAsync, except the body is a byte array from
        /// MontarEnvelopeSoapEventoUtf8.
        /// </summary>
        private async Task<string> EnviarEventoAsync(string xml, string soapAction, string xmlnsLocal)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            if (certificate == null)
            {
                throw new InvalidOperationException("Certificado digital NFe não informado para comunicação com a SEFAZ.");
            }

            using var handler = new System.Net.Http.HttpClientHandler
            {
                ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual
            };

            handler.ClientCertificates.Add(certificate);
            using var client = new System.Net.Http.HttpClient(handler);
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post,
                GetServiceEndpoint(url));

            if (timeout > 0)
            {
                client.Timeout = TimeSpan.FromMilliseconds(timeout);
            }

            // ByteArrayContent sends the XmlWriter output byte for byte. UTF8Encoding(false) keeps
            // a byte-order mark out of the body.
            request.Content = new System.Net.Http.ByteArrayContent(
                MontarEnvelopeSoapEventoUtf8(xml, xmlnsLocal));
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/soap+xml");
            request.Content.Headers.ContentType.CharSet = "utf-8";
            request.Content.Headers.ContentType.Parameters.Add(
                new System.Net.Http.Headers.NameValueHeaderValue("action", $"\"{soapAction}\""));

            using var response = await client.SendAsync(request).ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            string retorno = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            ValidarRespostaXml(retorno, "evento NFe");

            return retorno;
        }

        private static string Envelope(string xmlnsLocal)
        {
            // "[msgNF]" is the placeholder that EnviarRequisicaoAsync replaces with the message
            // XML.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?><soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope""><soap12:Body><nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/{xmlnsLocal}"">[msgNF]</nfeDadosMsg></soap12:Body></soap12:Envelope>";
        }

        private static string GetServiceEndpoint(string configuredUrl)
        {
            if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Query, "?wsdl", StringComparison.OrdinalIgnoreCase))
            {
                return configuredUrl;
            }

            return new UriBuilder(uri)
            {
                Query = string.Empty,
                Fragment = string.Empty
            }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Checks only that the reply is non-blank and well-formed XML; SEFAZ status codes inside
        /// it are not examined. A null XmlResolver keeps parsing from fetching external resources.
        /// </summary>
        private static void ValidarRespostaXml(string retorno, string operacao)
        {
            if (string.IsNullOrWhiteSpace(retorno))
            {
                throw new InvalidOperationException(
                    $"Resposta vazia da SEFAZ na operação {operacao}.");
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(retorno);
            }
            catch (XmlException ex)
            {
                throw new InvalidOperationException(
                    $"A SEFAZ retornou conteúdo não XML na operação {operacao}.",
                    ex);
            }
        }

        private static string NormalizarXmlAreaDadosUtf8(string xml)
        {
            // Fails early with ArgumentException on null or blank input. Malformed XML makes
            // LoadXml throw XmlException.
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new ArgumentException("O XML da área de dados não pode ser vazio.", nameof(xml));
            }

            // PreserveWhitespace keeps the element's whitespace as sent, so its text is not
            // reformatted by the round trip.
            XmlDocument doc = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };

            doc.LoadXml(xml);

            string xmlNormalizado = doc.DocumentElement?.OuterXml;

            if (xmlNormalizado == null)
            {
                throw new XmlException("O XML da área de dados não possui elemento raiz.");
            }

            return xmlNormalizado;
        }

        /// <summary>
        /// Parses the XML again and writes it node by node into a SOAP 1.2 envelope. The output
        /// holds a UTF-8 declaration, the soap12 Envelope and Body with xsi and xsd declarations,
        /// and nfeDadosMsg in the given namespace.
        /// </summary>
        private static byte[] MontarEnvelopeSoapEventoUtf8(string xml, string xmlnsLocal)
        {
            XmlDocument conteudoDados = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };

            conteudoDados.LoadXml(xml);

            if (conteudoDados.DocumentElement == null)
            {
                throw new XmlException("O XML do evento não possui elemento raiz.");
            }

            using MemoryStream stream = new MemoryStream();

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false,
                Indent = false,
                CloseOutput = false
            };

            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();

                writer.WriteStartElement(
                    "soap12",
                    "Envelope",
                    "http://www.w3.org/2003/05/soap-envelope");

                writer.WriteAttributeString(
                    "xmlns",
                    "xsi",
                    null,
                    "http://www.w3.org/2001/XMLSchema-instance");

                writer.WriteAttributeString(
                    "xmlns",
                    "xsd",
                    null,
                    "http://www.w3.org/2001/XMLSchema");

                writer.WriteStartElement(
                    "soap12",
                    "Body",
                    "http://www.w3.org/2003/05/soap-envelope");

                // No prefix is given, so the writer emits a default xmlns declaration on
                // nfeDadosMsg. The copied root element keeps its own namespace.
                writer.WriteStartElement(
                    "nfeDadosMsg",
                    $"http://www.portalfiscal.inf.br/nfe/wsdl/{xmlnsLocal}");

                conteudoDados.DocumentElement.WriteTo(writer);

                writer.WriteEndElement(); // nfeDadosMsg
                writer.WriteEndElement(); // Body
                writer.WriteEndElement(); // Envelope

                writer.WriteEndDocument();
            }

            // Called after the writer's using block has ended, so all output has been flushed.
            // CloseOutput false leaves the stream open for ToArray.
            return stream.ToArray();
        }

        /// <summary>
        /// Encodes the text as UTF-8, compresses it with GZip and returns Base64; null is treated
        /// as an empty string. leaveOpen true lets output be read after the GZip stream is
        /// disposed. That disposal must come first so the compressed trailer is written.
        /// </summary>
        private static string Compacta(string text)
        {
            var sourceBytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (var output = new System.IO.MemoryStream())
            {
                using (var zip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress, true))
                {
                    zip.Write(sourceBytes, 0, sourceBytes.Length);
                }

                return Convert.ToBase64String(output.ToArray());
            }
        }
        #endregion
    }
