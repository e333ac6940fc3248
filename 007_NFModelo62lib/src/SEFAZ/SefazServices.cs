using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;



namespace NFModelo62_lib.SEFAZ
{
    /// <summary>
    /// Contract for the tax authority's NFCom web services; each call returns the raw response
    /// text.
    /// </summary>
    public interface ISefazWS
    {
        /// <summary>
        /// The client certificate used by the calls; it must be set before any call that needs it.
        /// </summary>
        X509Certificate2 Certificate { get; set; }

        Task<string> Cancelamento(string cabecalho, string xml);

        Task<string> Consulta(string cabecalho, string xml);

        Task<string> RecepcaoLote(string cabecalho, string xml);

        Task<string> StatusServico();
    }

    /// <summary>
    /// Status do lote no evento 'NFComRecepcaoLote'.
    /// </summary>
    public enum eStatusLoteNFCom
    {
        /// <summary>
        /// The only authorising code; any other returned code is not an authorisation.
        /// </summary>
        Autorizado = 100,

        /// <summary>
        /// The batch is done: NFCom is answered at once, so a concluded batch is an authorised one.
        /// </summary>
        Concluido = Autorizado
    }
}
