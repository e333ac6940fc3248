/*
 * Sends NFCom SOAP 1.2 requests to the SEFAZ endpoint in url, authenticating with the X509
 * certificate over TLS 1.2. The three operations that take XML strip the UTF-8 declaration and
 * place the payload into a shared envelope template; status builds its own payload. Each posts
 * with the action in both the SOAPAction header and the content type, and checks that the reply is
 * non-empty XML. Every call builds its own handler and client, so url, certificate and timeout
 * must be set first. Only the query unwraps its reply, and the lot payload is gzipped and
 * Base64-encoded first.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace NFModelo62_lib
{
    public class NFComWS
    {
        private static readonly TimeSpan TimeoutPadrao = TimeSpan.FromSeconds(90);

        public string url { get; set; } = "";

        public eFuncao funcao { get; set; }

        /// <summary>
        /// Milliseconds; values of zero or less fall back to TimeoutPadrao (90 s), so 30000 gives a
        /// 30-second limit.
        /// </summary>
        public int timeout { get; set; }
        public X509Certificate2 certificate { get; set; }

        private static void ConfigureTransportSecurity()
        {
            // Assigns a process-wide static setting, so it is shared by all instances; the handler
            // below also pins TLS 1.2 on its own.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            // Checked on every call, so a missing certificate fails before any network traffic,
            // with an InvalidOperationException the retry policy does not retry.
            if (certificate == null)
            {
                throw new InvalidOperationException("Certificado digital NFCom não informado para comunicação com a SEFAZ.");
            }

            // The Manual option makes the handler present the certificates in ClientCertificates;
            // the HttpClient built from it disposes the handler together with itself.
            return new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                SslProtocols = SslProtocols.Tls12,
                ClientCertificates = { certificate }
            };
        }

        private HttpClient CreateHttpClient(HttpClientHandler handler)
        {
            return new HttpClient(handler)
            {
                Timeout = timeout > 0
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeoutPadrao
            };
        }

        public async Task<string> NFComConsulta(string xml)
        {
            try
            {
                ConfigureTransportSecurity();

                // Only this exact double-quoted, lowercase declaration is removed; it has to go
                // because the message is embedded inside nfcomDadosMsg, where a second declaration
                // would make the envelope invalid XML.
                xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
                var handler = CreateHttpClientHandler();

                var soapAction = "http://www.portalfiscal.inf.br/nfcom/wsdl/NFComConsulta/nfcomConsultaNF";
                var strEnvelope = Envelope("http://www.portalfiscal.inf.br/nfcom/wsdl/NFComConsulta").Replace("[msgNF]", xml);

                using var client = CreateHttpClient(handler);
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                // SOAP 1.2 carries the action in the content-type action parameter added below;
                // the header is sent as well.
                request.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
                request.Content = new StringContent(strEnvelope, Encoding.UTF8, "application/soap+xml");
                // StringContent already set charset=utf-8, so the final header reads
                // application/soap+xml; charset=utf-8; action="<soapAction>".
                request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", "\"" + soapAction + "\""));

                using var response = await client.SendAsync(request).ConfigureAwait(false);
                // Any non-2xx status throws HttpRequestException, which
                // PoliticaTransmissaoNFCom.EhFalhaTransitoria treats as transient and retries.
                response.EnsureSuccessStatusCode();

                var responseWeb = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Throws InvalidOperationException for blank or non-XML replies; that type is not
                // in the transient list, so such replies are not retried.
                ValidarRespostaXml(responseWeb, "consulta NFCom");
                if (string.IsNullOrWhiteSpace(responseWeb))
                    throw new InvalidOperationException("Resposta vazia na consulta NFCom.");

                // If the reply holds nfcomResultMsg, its first element child is returned, e.g. an
                // envelope whose nfcomResultMsg wraps <ret .../> yields just <ret .../>; without
                // that element the whole reply comes back.
                var retConsulta = ExtractSoapPayloadOrOriginalXml(responseWeb, "nfcomResultMsg");
                if (string.IsNullOrWhiteSpace(retConsulta))
                    throw new InvalidOperationException("Resposta da consulta NFCom não contém o conteúdo retornado pelo serviço.");

                return retConsulta;
            }
            catch
            {
                // The catch clauses in these methods only rethrow with throw;, keeping the
                // original exception type and stack for the caller.
                throw;
            }
        }

        public async Task<string> NFComRecepcaoEvento(string xml)
        {
            try
            {
                ConfigureTransportSecurity();

                xml = xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", "");
                var handler = CreateHttpClientHandler();

                var soapAction = "http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcaoEvento/nfcomRecepcaoEvento";
                var strEnvelope = Envelope("http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcaoEvento")
                    .Replace("[msgNF]", xml)
                    .Replace("[Url_Xmlns]", soapAction);

                using var client = CreateHttpClient(handler);
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("SOAPAction", soapAction);
                request.Content = new StringContent(strEnvelope, Encoding.UTF8, "application/soap+xml");
                request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", "\"" + soapAction + "\""));

                using var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var rpEvento = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ValidarRespostaXml(rpEvento, "recepção de evento NFCom");

                if (string.IsNullOrWhiteSpace(rpEvento))
                    throw new InvalidOperationException("Resposta vazia na recepcao de evento NFCom.");

                return rpEvento;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<string> NFComRecepcaoLote(string xml)
        {
            try
            {
                ConfigureTransportSecurity();

                var handler = CreateHttpClientHandler();
                // The declaration is stripped before compression, so the compressed text starts
                // with the root element; the Base64 result then becomes the text content of
                // nfcomDadosMsg.
                var strCompacta = Compacta(xml.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", ""));

                var soapAction = "http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcao/nfcomRecepcao";
                var strEnvelope = Envelope("http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcao")
                    .Replace("[msgNF]", strCompacta)
                    .Replace("[Url_Xmlns]", soapAction);

                using var client = CreateHttpClient(handler);
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("SOAPAction", soapAction);
                request.Content = new StringContent(strEnvelope, Encoding.UTF8, "application/soap+xml");
                request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", "\"" + soapAction + "\""));

                using var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var retorno = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ValidarRespostaXml(retorno, "recepção de lote NFCom");
                if (string.IsNullOrWhiteSpace(retorno))
                    throw new InvalidOperationException("Resposta vazia na recepcao do lote NFCom.");

                return retorno;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (AuthenticationException)
            {
                throw;
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> NFComStatusServico(int tipoAmbiente = 2)
        {
            try
            {
                ConfigureTransportSecurity();

                var handler = CreateHttpClientHandler();

                var soapAction = "http://www.portalfiscal.inf.br/nfcom/wsdl/NFComStatusServico/nfcomStatusServicoNF";
                // The status request is built here rather than passed in; tipoAmbiente is
                // interpolated as-is, defaulting to 2.
                var strXml = $"<consStatServNFCom versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfcom\"><tpAmb>{tipoAmbiente}</tpAmb><xServ>STATUS</xServ></consStatServNFCom>";
                var strEnvelope = Envelope("http://www.portalfiscal.inf.br/nfcom/wsdl/NFComStatusServico")
                    .Replace("[msgNF]", strXml)
                    .Replace("[Url_Xmlns]", soapAction);

                using var client = CreateHttpClient(handler);
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("SOAPAction", soapAction);
                request.Content = new StringContent(strEnvelope, Encoding.UTF8, "application/soap+xml");
                request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", "\"" + soapAction + "\""));

                using var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var retorno = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ValidarRespostaXml(retorno, "status do serviço NFCom");
                if (string.IsNullOrWhiteSpace(retorno))
                    throw new InvalidOperationException("Resposta vazia no status do servico NFCom.");

                return retorno;
            }
            catch
            {
                throw;
            }
        }

        private static string Envelope(string bodyNamespace)
        {
            // A constant SOAP 1.2 template; callers fill [msgNF] with String.Replace, which
            // inserts the payload verbatim, so it must already be valid XML or Base64 text.
            return @"<?xml version=""1.0"" encoding=""utf-8""?><soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope""><soap12:Body><nfcomDadosMsg xmlns=""" + bodyNamespace + @""">[msgNF]</nfcomDadosMsg></soap12:Body></soap12:Envelope>";
        }

        private static string ExtractSoapPayloadOrOriginalXml(string xml, string responseElementLocalName)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);

            // local-name() ignores prefixes and namespaces, so the match works whatever prefix the
            // service uses; the first match in document order wins.
            var responseNode = document.SelectSingleNode($"//*[local-name()='{responseElementLocalName}']");
            if (responseNode == null)
                return xml;

            // Skips whitespace and text nodes to find the payload element; if there is none, the
            // inner text and markup are returned instead.
            var payloadNode = responseNode.ChildNodes.OfType<XmlNode>().FirstOrDefault(node => node.NodeType == XmlNodeType.Element);
            if (payloadNode != null)
                return payloadNode.OuterXml;

            return responseNode.InnerXml;
        }

        private static void ValidarRespostaXml(string retorno, string operacao)
        {
            if (string.IsNullOrWhiteSpace(retorno))
                throw new InvalidOperationException($"Resposta vazia da SEFAZ na operação {operacao}.");

            try
            {
                // With no resolver, external DTDs and entities referenced by the reply are not
                // fetched while parsing. The parsed document is discarded, so this only proves the
                // reply is well-formed.
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(retorno);
            }
            catch (XmlException ex)
            {
                // The XmlException is kept as the inner exception, so the parse position is still
                // available.
                throw new InvalidOperationException($"A SEFAZ retornou conteúdo não XML na operação {operacao}.", ex);
            }
        }

        private static String Compacta(string text)
        {
            // A null input is compressed as an empty string, yielding a short valid gzip of zero
            // bytes rather than an exception.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so ms survives disposing the GZipStream; the stream must be
                // closed before ToArray so the gzip footer is written, otherwise the data would be
                // truncated.
                using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    zipStream.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
