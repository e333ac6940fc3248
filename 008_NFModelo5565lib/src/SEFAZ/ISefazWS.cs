using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
namespace NFModelo5565_lib.SEFAZ
{
    /// <summary>
    /// Batch status codes returned by the service. Declaration order is not numeric; each member
    /// carries its returned code explicitly.
    /// </summary>
    public enum eStatusLote : int
    {
        /// <summary>
        /// 402 is outside the 10x range of the other statuses and marks a batch processed with
        /// errors.
        /// </summary>
        ProcessadoComErro = 402,
        LoteRecebido = 103,
        Processado = 104,
        EmProcessamento = 105,
        NaoLocalizado = 106,
        /// <summary>108: service paused for a short while; the emitter resends after 15 minutes.</summary>
        Suspenso = 108,
        /// <summary>100: the note's own authorisation code, read from a synchronous reply.</summary>
        Sucesso = 100,
        /// <summary>The emitter's names for a batch received but not yet processed (103) and processed (104).</summary>
        LOTE_NAO_PROCESSADO = LoteRecebido,
        LOTE_PROCESSADO = Processado,
        /// <summary>A processed batch whose protocols have been read.</summary>
        Concluido = Processado,
    }
    /// <summary>
    /// Contract for the tax authority's web services. Each call takes a SOAP header and an XML
    /// body, and returns the raw response XML as a string.
    /// </summary>
    public interface ISefazWS
    {
        /// <summary>
        /// Client certificate presented on each call. It must be set before any request is made.
        /// </summary>
        X509Certificate2 Certificate { get; set; }
        Task<string> Cancelamento(string cabecalho, string xml);
        Task<string> Consulta(string cabecalho, string xml);
        Task<string> Inutilizacao(string cabecalho, string xml);
        Task<string> RecepcaoLote(string cabecalho, string xml);
        
        /// <summary>
        /// Returns the processing result of a batch submitted through RecepcaoLote.
        /// </summary>
        Task<string> RetRecepcao(string cabecalho, string xml);
        Task<string> RetRecepcaoEvento(string cabecalho, string xml);
        /// <summary>
        /// The only operation without a header argument.
        /// </summary>
        Task<string> NfeConsultaDest(string xml);
        Task<string> NfeDownloadNF(string cabecalho, string xml);
        Task<string> StatusServico(string cabecalho, string xml);
    }
}
