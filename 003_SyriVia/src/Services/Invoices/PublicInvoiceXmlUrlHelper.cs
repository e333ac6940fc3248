/*
 * Builds the absolute Model 62 XML download link. It returns an empty string unless authorized is
 * true and the guid is present and not Guid.Empty.
 */
using System;

namespace SyriVia.Services.Invoices
{
    public static class PublicInvoiceXmlUrlHelper
    {
        public static string BuildModel62Url(Guid? guid, bool authorized)
        {
            if (!authorized || !guid.HasValue || guid.Value == Guid.Empty)
            {
                return string.Empty;
            }

            string relative = $"Invoices/Model62/DownloadXmlOut?id={Uri.EscapeDataString(guid.Value.ToString().ToUpperInvariant())}";
            return Utils.CombineUrl(Utils.pathSistema, relative);
        }
    }
}
