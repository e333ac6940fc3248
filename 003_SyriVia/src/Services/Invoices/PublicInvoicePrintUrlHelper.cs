/*
 * Builds absolute links to three invoice print views, each through BuildUrl. A missing guid or
 * Guid.Empty yields an empty string. Otherwise the upper-cased id is appended as the id query
 * parameter and the path is combined with Utils.pathSistema.
 */
using System;

namespace SyriVia.Services.Invoices
{
    public static class PublicInvoicePrintUrlHelper
    {
        public static string BuildModel55Url(Guid? guid)
        {
            return BuildUrl("Invoices/Model55/PrintViewOut", guid);
        }

        public static string BuildModel62Url(Guid? guid)
        {
            return BuildUrl("Invoices/Model62/PrintViewOut", guid);
        }

        public static string BuildModelServiceUrl(Guid? guid)
        {
            return BuildUrl("Invoices/ModelServiceInvoice/PrintViewModel", guid);
        }

        private static string BuildUrl(string path, Guid? guid)
        {
            if (!guid.HasValue || guid.Value == Guid.Empty)
            {
                return string.Empty;
            }

            // Guid.ToString gives lowercase hex with hyphens, and upper-casing turns it into the
            // uppercase form. Escaping leaves these characters unchanged.
            string relative = $"{path}?id={Uri.EscapeDataString(guid.Value.ToString().ToUpperInvariant())}";
            return Utils.CombineUrl(Utils.pathSistema, relative);
        }
    }
}
