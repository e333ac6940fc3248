// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): an HttpListener on
// 127.0.0.1. A path holding /SefinNacional/ goes to the SEFIN REST routes (ServicoSefin); any other POST
// is a SOAP 1.2 call of SEFAZ: the message is the element inside nfeDadosMsg / nfcomDadosMsg (or, where
// the client gzips it, its base64 text), dispatched by its root (enviNFe, consReciNFe, consSitNFe,
// consStatServ, inutNFe, envEvento, NFCom, consSitNFCom, consStatServNFCom, eventoNFCom), and the answer
// goes back in nfeResultMsg / nfcomResultMsg of the same WSDL namespace. The paths of the address lists
// (SefazUrl data files) don't matter, so SYNCNFE_SEFAZ_URL_BASE can send every UF here. Every call is
// written to <dados>/Sefaz.log and the console.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Sefaz
{
    /// <summary>
    /// Iniciar starts the listener and a loop that hands each accepted request to the thread pool.
    /// Atender reads the body as UTF-8 and, under one lock it shares with the log, passes it either
    /// to ServicoSefin or to AtenderSoap. ServicoSefin gets environment 2 for paths holding
    /// /API/SefinNacional/ and 1 otherwise. AtenderSoap unwraps the message and calls the
    /// ServicoSefaz method named by its root. Any exception, on either kind of route, is answered
    /// with status 500 and a SOAP 1.2 Fault. Compactar and Descompactar are the UTF-8 gzip/base64
    /// pair both services use for XML carried in JSON or SOAP.
    /// </summary>
    public sealed class ServidorSefaz : IDisposable
    {
        public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        private readonly Configuracao _configuracao;
        private readonly HttpListener _listener = new();
        private readonly Registro _registro;
        private readonly ServicoSefaz _sefaz;
        private readonly ServicoSefin _sefin;
        private readonly object _sync = new();

        public ServidorSefaz(Configuracao configuracao)
        {
            _configuracao = configuracao;
            _registro = new Registro(configuracao.PastaDados);
            _sefaz = new ServicoSefaz(_registro);
            _sefin = new ServicoSefin(_registro);
            Endereco = $"http://127.0.0.1:{configuracao.Porta}/";
            _listener.Prefixes.Add(Endereco);
        }

        /// <summary>The base address (http://127.0.0.1:port/) the settings SYNCNFE_SEFAZ_URL_BASE and SYNCNFE_SEFIN_URL_BASE take.</summary>
        public string Endereco { get; }

        public void Iniciar()
        {
            _listener.Start();
            Task.Run(AceitarAsync);
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
        }

        internal static string Compactar(string xml)
        {
            var bytes = new UTF8Encoding(false).GetBytes(xml);
            using var saida = new MemoryStream();
            using (var gzip = new GZipStream(saida, CompressionMode.Compress, true))
                gzip.Write(bytes, 0, bytes.Length);
            return Convert.ToBase64String(saida.ToArray());
        }

        internal static string Descompactar(string base64)
        {
            using var entrada = new GZipStream(new MemoryStream(Convert.FromBase64String(base64.Trim())), CompressionMode.Decompress);
            using var leitor = new StreamReader(entrada, Encoding.UTF8);
            return leitor.ReadToEnd();
        }

        private async Task AceitarAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => Atender(contexto));
            }
        }

        private void Atender(HttpListenerContext contexto)
        {
            string caminho = contexto.Request.Url.AbsolutePath;
            string metodo = contexto.Request.HttpMethod;
            int status;
            string tipo, corpo, resumo;
            try
            {
                string pedido;
                using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    pedido = leitor.ReadToEnd();
                int sefin = caminho.IndexOf("/SefinNacional/", StringComparison.OrdinalIgnoreCase);
                lock (_sync)
                {
                    if (sefin >= 0)
                    {
                        int ambiente = caminho.IndexOf("/API/SefinNacional/", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 1;
                        (status, corpo) = _sefin.Atender(metodo, caminho.Substring(sefin + "/SefinNacional/".Length), ambiente, pedido);
                        tipo = "application/json; charset=utf-8";
                        resumo = status.ToString();
                    }
                    else
                    {
                        corpo = AtenderSoap(pedido, out resumo);
                        status = 200;
                        tipo = "application/soap+xml; charset=utf-8";
                    }
                }
            }
            catch (Exception ex)
            {
                status = 500;
                tipo = "application/soap+xml; charset=utf-8";
                resumo = "falha: " + ex.GetBaseException().Message;
                corpo = Falha(ex.GetBaseException().Message);
            }

            Log($"{metodo} {caminho} -> {status} {resumo}");
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(corpo);
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = tipo;
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
            catch (Exception)
            {
                // The client may have gone (time-out); nothing to answer then.
            }
        }

        private string AtenderSoap(string pedido, out string resumo)
        {
            var envelope = AssinaturaXml.Carregar(pedido);
            var ns = new XmlNamespaceManager(envelope.NameTable);
            ns.AddNamespace("soap", Soap12);
            var dadosMsg = envelope.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) as XmlElement
                           ?? throw new InvalidOperationException("Envelope SOAP 1.2 sem corpo.");
            var conteudo = dadosMsg.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            var mensagem = AssinaturaXml.Carregar(conteudo != null ? conteudo.OuterXml : Descompactar(dadosMsg.InnerText));
            string raiz = mensagem.DocumentElement.LocalName;

            XElement retorno = raiz switch
            {
                "enviNFe" => _sefaz.AutorizarLoteNFe(mensagem),
                "consReciNFe" => _sefaz.ConsultarReciboNFe(mensagem),
                "consSitNFe" => _sefaz.ConsultarNFe(mensagem),
                "consStatServ" => _sefaz.StatusNFe(mensagem),
                "inutNFe" => _sefaz.InutilizarNFe(mensagem),
                "envEvento" => _sefaz.EventosNFe(mensagem),
                "NFCom" => _sefaz.AutorizarNFCom(mensagem),
                "consSitNFCom" => _sefaz.ConsultarNFCom(mensagem),
                "consStatServNFCom" => _sefaz.StatusNFCom(mensagem),
                "eventoNFCom" => _sefaz.EventoNFCom(mensagem),
                _ => throw new InvalidOperationException("Mensagem não atendida por este serviço: " + raiz)
            };

            // The status of the answer (the note's, for a synchronous batch), for the log.
            var estados = retorno.Descendants().Where(e => e.Name.LocalName == "cStat").Select(e => e.Value);
            resumo = raiz + " cStat " + string.Join("/", estados);

            XNamespace soap = Soap12;
            var resposta = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap12),
                new XElement(soap + "Body",
                    new XElement(XNamespace.Get(dadosMsg.NamespaceURI) + dadosMsg.LocalName.Replace("DadosMsg", "ResultMsg"), retorno)));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + resposta.ToString(SaveOptions.DisableFormatting);
        }

        private static string Falha(string motivo)
        {
            XNamespace soap = Soap12;
            var falha = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap12),
                new XElement(soap + "Body",
                    new XElement(soap + "Fault",
                        new XElement(soap + "Code", new XElement(soap + "Value", "soap:Receiver")),
                        new XElement(soap + "Reason", new XElement(soap + "Text", new XAttribute(XNamespace.Xml + "lang", "pt-BR"), motivo)))));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + falha.ToString(SaveOptions.DisableFormatting);
        }

        private void Log(string linha)
        {
            string texto = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {linha}";
            Console.WriteLine(texto);
            lock (_sync)
            {
                try { File.AppendAllText(Path.Combine(_configuracao.PastaDados, "Sefaz.log"), texto + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }
}
