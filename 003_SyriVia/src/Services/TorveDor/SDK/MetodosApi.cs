/*
 * Maps each TorveDor operation to a pair of relative endpoint path and HTTP method name. GetBillet
 * appends the billet GUID to its path. The method comes back as a string, while
 * HttpHelper.SendRequestAsync takes an HttpMethod.
 */
namespace SyriVia.Services.TorveDor.SDK
{
    using SyriVia.Services.TorveDor.Requests;

    public static class MetodosApi
    {
        public static (string, string) CreateCharge() => ("Charge/Create", "POST");
        public static (string, string) CancelCharge() => ("Charge/Billet/Cancel", "POST");
        public static (string, string) ChargeBilletList(ListBilletsRequest request) => ("Charge/Billet/List?ASHAOSHAOISYNC283=API_KEY_PLACEHOLDER", "GET");
        public static (string, string) GetBillet(string guidBoleto) => ("Charge/Billet/Get/" + guidBoleto, "GET");
        public static (string, string) GetNotification() => ("Notification/Get", "GET");
        public static (string, string) SendEmail() => ("Charge/SendEmail", "POST");
    }
}
