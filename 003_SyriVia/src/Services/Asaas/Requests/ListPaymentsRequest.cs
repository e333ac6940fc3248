namespace SyriVia.Services.Asaas.Requests
{
    /// <summary>
    /// Filters of one page of the payment list: payment-date window, status, billing type, external
    /// reference, offset and page size (MetodosApi.ListarPagamentos clamps the size to 1..100).
    /// </summary>
    public class ListPaymentsRequest
    {
        public CredentialsRequest CredenciaisAsaas { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string Status { get; set; }
        public string BillingType { get; set; }
        public string ExternalReference { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; } = 100;
    }
}
