using SyriVia.Services.PagSeguro.Objetos.Charges;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;

namespace SyriVia.Services.PagSeguro.SDK
{
    /// <summary>
    /// Each instance is bound to one of three modes by the constructor used: REST with a Bearer
    /// token, legacy XML with email and token, or Pix over mutual TLS. The mode cannot change
    /// afterwards.
    /// </summary>
    public class Endpoints
    {
        private readonly HttpHelper _httpHelper;

        // Indicador do modo de requisição: JSON (API Pix/Pagamentos) ou XML (API Transacional/Legado)
        private readonly bool _hasXmlSupport;

        /// <summary>
        /// Construtor para chamadas de API REST (Pagamentos / Pix) via Token Bearer
        /// </summary>
        public Endpoints(string token, bool sandbox = false)
        {
            string urlBase = sandbox ? "https://sandbox.api.pagseguro.com" : "https://api.pagseguro.com";
            _httpHelper = new HttpHelper(urlBase, token, sandbox);
            _hasXmlSupport = false;
        }

        /// <summary>
        /// Construtor para chamadas de API XML (Transacional Legado) via Email e Token
        /// </summary>
        public Endpoints(string email, string token, bool sandbox = false)
        {
            // The trailing slash matters because the XML paths in MetodosApi are relative (for
            // example "v2/sessions"), so they are appended to this base.
            string urlBase = sandbox ? "https://ws.sandbox.pagseguro.uol.com.br/" : "https://ws.pagseguro.uol.com.br/";
            _httpHelper = new HttpHelper(urlBase, email, token, sandbox);
            _hasXmlSupport = true;
        }

        /// <summary>
        /// Construtor para autenticação Pix mTLS OAuth2
        /// </summary>
        public Endpoints(string clientId, string clientSecret, X509Certificate2 certificado, bool sandbox = false)
        {
            // The trailing slash is required because HttpHelper builds the OAuth2 URL by plain
            // concatenation with "pix/oauth2".
            string urlBase = sandbox ? "https://secure.sandbox.api.pagseguro.com/" : "https://secure.api.pagseguro.com/";
            // This constructor blocks while it fetches the OAuth2 token, and it throws PSException
            // if login fails. No instance exists until a token has been obtained.
            _httpHelper = new HttpHelper(urlBase, clientId, clientSecret, certificado, sandbox);
            _hasXmlSupport = false;
        }

        /// <summary>
        /// Executa uma requisição tradicional via JSON (API REST)
        /// </summary>
        public async Task<dynamic> RequestAsync((string, HttpMethod) metodoApi, object body)
        {
            // The tuple's method is an HttpMethod, while MetodosApi returns the method as a
            // string, so callers must convert it first.
            return await _httpHelper.SendRequestAsync(metodoApi.Item1, metodoApi.Item2, body);
        }

        /// <summary>
        /// Executa uma requisição via XML (API Transacional Legado)
        /// </summary>
        public async Task<XmlDocument> RequestXmlAsync((string url, HttpMethod metodo, string contentType) metodoApiXml, string body = null)
        {
            // The XML path needs the email and token query credentials that only the XML
            // constructor sets, so other modes are rejected here.
            if (!_hasXmlSupport)
                throw new InvalidOperationException("A instância atual do Endpoint não foi configurada para chamadas XML.");

            // The contentType part of the tuple is not passed on. SendXmlRequestAsync always sends
            // form-urlencoded.
            return await _httpHelper.SendXmlRequestAsync(metodoApiXml.url, metodoApiXml.metodo, body);
        }
    }
}
