/*
 * Sends NFCom documents to the SEFAZ web services. Each public operation first resolves an
 * endpoint URL through getUrl, using a function key and the environment, version and UF fixed at
 * construction. It then builds an NFComWS with that URL, a timeout from the shared timeout policy
 * and the current Certificate, and awaits the matching call on it. getUrl throws before any
 * request is built if the fiscal environment policy refuses the environment or if no endpoint
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using NFModelo62_lib;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace NFModelo62_lib.SEFAZ
{
    public class IntegracaoSefazWs : NFModelo62_lib.SEFAZ.ISefazWS
    {

        private HttpClient _httpClient;
        private eAmbienteNFCom _ambiente;
        private string _versao;
        private string _uf;
        /// <summary>
        /// Endpoint table, loaded once in the constructor and searched by getUrl on every call.
        /// </summary>
        private List<SefazUrl> _urls;
        private X509Certificate2 _certificate;

        public IntegracaoSefazWs(eAmbienteNFCom ambiente, string versao, string uf)
        {
            _ambiente = ambiente;
            _versao = versao;
            // The UF is upper-cased here, so "mg" and "MG" give the same lookup.
            _uf = uf.ToUpper();
            _urls = SefazUrl.GetSefazList();
        }
        /// <summary>
        /// Each operation reads this when it builds its NFComWS, so set it before calling any
        /// operation. A later change affects only later calls.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        public async Task<string> Cancelamento(string cabecalho, string xml)
        {
           
            // Cancellation goes through the event-reception endpoint, selected by this key.
            string funcao = "recepcao_evento";

            NFComWS ws = new NFComWS()
            {
                funcao = eFuncao.NFComRecepcaoEvento,
                url = this.getUrl(funcao),
                timeout = SyriVia.Services.Fiscal.SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = this.Certificate,
            };
            return await ws.NFComRecepcaoEvento(xml).ConfigureAwait(false);
        }

        public async Task<string> Consulta(string cabecalho, string xml)
        {
            try
            {
                string funcao = "consulta";

                NFComWS ws = new NFComWS()
                {
                    funcao = eFuncao.Evento,
                    url = this.getUrl(funcao),
                    timeout = SyriVia.Services.Fiscal.SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                    certificate = this.Certificate,
                };
                return await ws.NFComConsulta(xml).ConfigureAwait(false);
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> RecepcaoLote(string cabecalho, string xml)
        {
            string funcao = "recepcao";

            NFComWS ws = new NFComWS()
            {
                funcao = eFuncao.NFComRecepcaoLote,
                url = this.getUrl(funcao),
                timeout = SyriVia.Services.Fiscal.SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = this.Certificate,
            };
            
            return await ws.NFComRecepcaoLote(xml).ConfigureAwait(false);
        }

        public async Task<string> StatusServico()
        {
            string funcao = "status_servico";

            NFComWS ws = new NFComWS()
            {
                funcao = eFuncao.Status,
                url = this.getUrl(funcao),
                timeout = SyriVia.Services.Fiscal.SefazRequestTimeoutPolicy.ResolveTimeoutMilliseconds(),
                certificate = this.Certificate,
            };
            // The status query sends only the environment, as its integer value, and no XML
            // payload.
            return await ws.NFComStatusServico((int)_ambiente).ConfigureAwait(false);
        }

        #region Métodos Privados

        private string getUrl(string funcao)
        {
            // The environment policy is checked before the URL lookup. A refused environment fails
            // with InvalidOperationException and never reaches the endpoint table.
            if (!SyriVia.Services.Fiscal.FiscalEnvironmentPolicy.CanProcess((int)_ambiente, false))
            {
                throw new InvalidOperationException("O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação.");
            }

            string url = SefazUrl.GetSefazUrl(_urls, _ambiente, _versao, _uf, funcao);
            // GetSefazUrl returns an empty string when no entry matches all four keys. The message
            // lists those keys so the missing combination can be found.
            if (url == string.Empty)
            {
                throw new Exception(string.Format("Tipo de emissão de NF-com não suportada.\nDetalhes:\nAmbiente:{0}\nVersão:{1}\nUF:{2}\nFunção:{3}",
                    _ambiente, _versao, _uf, funcao));
            }

                return url;

        }
        private XmlNode getNode(string xml)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xml);
            return xDoc.DocumentElement;
        }

        #endregion
    }


    /// <summary>
    /// Wraps a lower-level failure in a fixed connection-failure message and keeps the original
    /// exception as InnerException. Both constructors behave the same way.
    /// </summary>
    public class IntegrationException : Exception
    {
        public IntegrationException(System.Net.WebException e)
            : base("Foi impossível se conectar com os servidores do SEFAZ!", e)
        {

        }
        public IntegrationException(Exception e)
           : base("Foi impossível se conectar com os servidores do SEFAZ!", e)
        {

        }
    }
}
