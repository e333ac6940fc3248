/*
 * Input for an installment-options lookup: credentials, card BIN, total, brand and limits.
 * MaximoParcelas defaults to 12 when unset.
 */
namespace SyriVia.Services.Asaas.Requests
{
    public class ConsultInstallmentsRequest
    {
        public CredentialsRequest CredenciaisAsaas { get; set; }
        public string CartaoBin { get; set; } = string.Empty;
        public decimal ValorTotal { get; set; }
        public int MaximoParcelas { get; set; } = 12;
        public string CardBrand { get; set; }
        public int MaximoParcelasSemJuros { get; set; }
    }
}
