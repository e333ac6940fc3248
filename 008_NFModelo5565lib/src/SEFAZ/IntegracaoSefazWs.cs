/*
 * Sends NF-e/NFC-e web-service requests to SEFAZ, picking the endpoint for the configured
 * environment, version and UF and signing calls with a client certificate. Each public operation
 * creates a new NFeWS client with a per-call timeout and the current certificate, then hands it
 * the caller's XML and returns the raw response string. Endpoint lookup goes through getUrl, which
 * checks the fiscal-environment policy and then searches the URL list loaded at construction. Set
 * Certificate before calling any operation, because every client is built from the value held at
 * call time.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using NFModelo5565_lib.SEFAZ;
using SyriVia.Services.Fiscal;

namespace NFModelo5565_lib.SEFAZ
{
    public class IntegracaoSefazWs : ISefazWS
    {
        private eAmbiente _ambiente;
        private string _versao;
        private string _uf;
        private string _ufparaAN;
        /// <summary>
        /// Loaded once per instance by either constructor, then searched by getUrl on every
        /// request.
        /// </summary>
        private System.Collections.Generic.List<SefazUrl> _urls;

        /// <summary>
        /// Shared by every request this instance sends and read each time a client is built, so
        /// changing it affects only later calls.
        /// </summary>
        private X509Certificate2 _certificate;

        /// <summary>
        /// Uppercases uf before storing it so the SefazUrl lookup compares it in upper case, and
        /// throws NullReferenceException when uf is null. This overload leaves _ufparaAN null and
        /// does not change the TLS settings.
        /// </summary>
        public IntegracaoSefazWs(eAmbiente ambiente, string versao, string uf)
        {
            _ambiente = ambiente;
            _versao = versao;
            _uf = uf.ToUpper();
            _urls = SefazUrl.GetSefazList();
        }

        /// <summary>
        /// Besides storing ufparaAN in upper case, it sets ServicePointManager.SecurityProtocol, a
        /// static setting that applies to every later ServicePointManager connection in the
        /// process, not only to this instance.
        /// </summary>
        public IntegracaoSefazWs(eAmbiente ambiente, string versao, string uf, string ufparaAN)
        {
            _ambiente = ambiente;
            _versao = versao;
            _uf = uf.ToUpper();
            _ufparaAN = ufparaAN.ToUpper();
            _urls = SefazUrl.GetSefazList();

            // Configurar protocolos TLS
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Reads and writes the same field the operations read as _certificate, so both forms give
        /// the same certificate.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        /// <summary>
        /// Resolves the endpoint for one operation key such as "status" or "envio". It checks the
        /// environment policy first, so a refused environment throws InvalidOperationException
        /// before any lookup or network call. Otherwise the URL comes from the stored list using
        /// environment, version, UF and that key.
        /// </summary>
        private string getUrl(string funcao)
        {
            if (!FiscalEnvironmentPolicy.CanProcess((int)_ambiente, false))
            {
                throw new InvalidOperationException(
                    "O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação.");
            }

            // Para NFCe, sempre usar a UF configurada (não o ufparaAN)
            string url = SefazUrl.GetSefazUrl(_urls, _ambiente, _versao, _uf, funcao);
            
            // An empty result means no entry matched. The exception text lists all four lookup
            // values so the unsupported combination can be read straight from the message.
            if (url == string.Empty)
            {
                throw new Exception(
                    string.Format("Tipo de emissão de NF-e não suportada.\nDetalhes:\nAmbiente:{0}\nVersão:{1}\nUF:{2}\nFunção:{3}",
                        _ambiente, _versao, _uf, funcao));
            }

            return url;
        }

        /// <summary>
        /// Parses the string and returns its root element. Malformed text makes LoadXml throw
        /// XmlException.
        /// </summary>
        private XmlNode getNode(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>
        /// The "cancelamento" key resolves to an endpoint that is called through NFeRecepcaoEvento.
        /// getUrl runs while the client is being built, so policy or lookup failures surface before
        /// anything is sent.
        /// </summary>
        public async Task<string> Cancelamento(string cabecalho, string xml)
        {
            string funcao = "cancelamento";

            var nfeWS = new NFeWS()
            {
                url = getUrl(funcao), 
                timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = Certificate
            };

            return await nfeWS.NFeRecepcaoEvento(xml);
        }

        /// <summary>
        /// Same pattern with the "consulta" key. The XML is passed to NFeConsulta unchanged.
        /// </summary>
        public async Task<string> Consulta(string cabecalho, string xml)
        {
            string funcao = "consulta";
            var nfeWS = new NFeWS()
            {
                url = getUrl(funcao), 
                timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = Certificate
            };
            return await nfeWS.NFeConsulta(xml);
        }

        public async Task<string> Inutilizacao(string cabecalho, string xml)
        {
            try
            {
                string funcao = "inutilizacao";
                var nfeWS = new NFeWS()
                {
                    url = getUrl(funcao), 
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = Certificate
                };
                
                return await nfeWS.NFeInutilizacao(xml);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the "envio" key for batch submission. The response from NFeRecepcaoLote is returned
        /// as received, without parsing.
        /// </summary>
        public async Task<string> RecepcaoLote(string cabecalho, string xml)
        {
            string funcao = "envio";
            var nfeWS = new NFeWS()
            {
                url = getUrl(funcao), 
                timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = _certificate
            };
            
            return await nfeWS.NFeRecepcaoLote(xml);
        }

        public async Task<string> StatusServico(string cabecalho, string xml)
        {
            try
            {
                string funcao = "status";
                var nfeWS = new NFeWS()
                {
                    url = getUrl(funcao), 
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = _certificate
                };
                
                return await nfeWS.NFeStatusServico(xml);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the "retorno" key to fetch the result of an earlier batch through NFeRetRecepcao.
        /// </summary>
        public async Task<string> RetRecepcao(string cabecalho, string xml)
        {
            try
            {
                string funcao = "retorno";
                var nfeWS = new NFeWS()
                {
                    url = getUrl(funcao), 
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = _certificate
                };
                
                return await nfeWS.NFeRetRecepcao(xml);
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> RetRecepcaoEvento(string cabecalho, string xml)
        {
            try
            {
                string funcao = "retornoEvento";
                var nfeWS = new NFeWS()
                {
                    url = getUrl(funcao), 
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = _certificate
                };
                
                return await nfeWS.NFeRetRecepcaoEvento(xml);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// This operation never calls getUrl, so neither the environment check nor the URL lookup
        /// runs. The client gets only the timeout and the certificate.
        /// </summary>
        public async Task<string> NfeConsultaDest(string xml)
        {
            try
            {
                return await new NFeWS()
                {
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = _certificate}.NFeConsultaDest(xml);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The "download" key resolves the endpoint used by NFeDownloadNF.
        /// </summary>
        public async Task<string> NfeDownloadNF(string cabecalho, string xml)
        {
            try
            {
                string funcao = "download";
                var nfeWS = new NFeWS()
                {
                    url = getUrl(funcao), 
                    timeout = SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = _certificate
                };
                
                return await nfeWS.NFeDownloadNF(xml);
            }
            catch
            {
                throw;
            }
        }
    }
}
