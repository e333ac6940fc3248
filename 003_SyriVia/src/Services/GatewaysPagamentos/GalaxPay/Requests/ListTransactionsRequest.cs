namespace SyriVia.Services.GatewaysPagamentos.GalaxPay.Requests
{
    /// <summary>
    /// GalaxPay API credentials (Galax ID and Galax Hash) and the environment they belong to.
    /// </summary>
    public class CredentialsRequest
    {
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public bool Sandbox { get; set; }
    }

    /// <summary>
    /// One page of transactions: payment-day window, status filter, offset and page size.
    /// </summary>
    public class ListTransactionsRequest
    {
        public CredentialsRequest? Credenciais { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string Status { get; set; } = string.Empty;
        public int StartAt { get; set; }
        public int Limit { get; set; } = 100;
    }
}
