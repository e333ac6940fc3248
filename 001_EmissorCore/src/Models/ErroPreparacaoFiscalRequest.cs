/*
 * Request body that pairs a company key and a long NotaFiscalID with a free-text Motivo; the
 * strings start empty.
 */
namespace Emissor.Core.Models
{
    public sealed class ErroPreparacaoFiscalRequest
    {
        public string Key { get; set; } = string.Empty;
        public long NotaFiscalID { get; set; }
        public string Motivo { get; set; } = string.Empty;
    }
}
