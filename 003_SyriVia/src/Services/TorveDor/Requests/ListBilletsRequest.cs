/*
 * Filters and paging for listing billets: blank text filters, optional date bounds, and page 1 of
 * 100 by default.
 */
namespace SyriVia.Services.TorveDor.Requests
{
    public class ListBilletsRequest
    {
        public CredentialsRequest? CredenciaisTorveDor { get; set; }
        public string Search { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 100;
    }
}
