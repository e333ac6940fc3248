/*
 * Has the same fields as the preparation error request plus TentativaEnvioID, which ties the
 * reported failure to one attempt.
 */
namespace Emissor.Core.Models
{
    public sealed class FalhaTransmissaoFiscalRequest
    {
        public string Key { get; set; } = string.Empty;
        public long NotaFiscalID { get; set; }
        public long TentativaEnvioID { get; set; }
        public string Motivo { get; set; } = string.Empty;
    }
}
