/*
 * Bundles credentials, a card BIN (empty by default), an integer total and installment limits,
 * with the maximum defaulting to 12.
 */
namespace SyriVia.Services.PagSeguro.Requests
{
    public class ConsultInstallmentsRequest
    {
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
        public string CartaoBin { get; set; } = "";
        public int ValorTotal { get; set; }
        public int MaximoParcelas { get; set; } = 12;
        public int MaximoParcelasSemJuros { get; set; }

    }
}
