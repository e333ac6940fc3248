/*
 * Builds the browser origins the local application accepts and checks incoming Origin values
 * against them. ForEnvironment joins a per-environment prefix with a fixed set of product
 * subdomains, and yields each host in a plain and a v2 form. Debug instead yields localhost and
 * loopback on a fixed list of ports, over both http and https. Current always materializes the
 * Prod list, so IsAllowed never accepts Debug, Homol or Sandbox origins. IsIntegrationAllowed
 * first accepts any http(s) URL on the two base domains or their subdomains, and otherwise falls
 * back to that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Services.Support
{
    /// <summary>
    /// Origens públicas aceitas pela aplicação local.
    ///
    /// Esta validação vale apenas para Origin/Referer enviados por navegadores ao host/porta
    /// deste aplicativo e impede que sites arbitrários consultem 127.0.0.1. A lista é derivada
    /// da própria matriz de hosts: novos produtos SelvaVo em subdomínios *.fiscal-portal.example entram
    /// sem exigir nova lista.
    /// </summary>
    public static class PublicDomainOrigins
    {
        /// <summary>
        /// Re-runs the generator and allocates a new array on every access, so IsAllowed pays this
        /// cost on each call.
        /// </summary>
        public static string[] Current => ForEnvironment("Prod").ToArray();

        public static IEnumerable<string> ForEnvironment(string environment)
        {
            if (environment == "Debug")
            {
                foreach (var host in new[] { "localhost", "127.0.0.1" })
                {
                    foreach (var port in new[] { "", ":3000", ":5173", ":5000", ":5001", ":5042", ":7042", ":2149", ":44363" })
                    {
                        yield return "http://" + host + port;
                        yield return "https://" + host + port;
                    }
                }
                yield break;
            }

            // Any unrecognized name, including Prod, gets an empty prefix. Example: Homol with
            // product api gives host homologacao-api, which yields homologacao-api.<base> and
            // v2-homologacao-api.<base>. The empty product gives the bare base domain and
            // v2.<base>.
            var prefix = environment == "Homol" ? "homologacao" : environment == "Sandbox" ? "sandbox" : "";
            foreach (var product in new[] { "", "system", "api", "api-integracoes", "api-interna", "webservice" })
            {
                var host = prefix.Length == 0 ? product : prefix + (product.Length == 0 ? "" : "-" + product);
                yield return "https://" + (host.Length == 0 ? "" : host + ".") + "fiscal-portal.example";
                yield return "https://v2" + (host.Length == 0 ? "" : "-" + host) + ".fiscal-portal.example";
            }
            // Only Prod adds the www host; the Homol and Sandbox lists have no www entry.
            if (environment == "Prod")
                yield return "https://www.fiscal-portal.example";
        }

        public static bool IsAllowed(string origin) =>
            Current.Contains(origin, StringComparer.OrdinalIgnoreCase);

        public static bool IsIntegrationAllowed(string origin)
        {
            // Relative strings, null and schemes other than http or https are rejected before any
            // host check.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return false;

            var host = uri.Host;
            if (host.Equals("fiscal-portal.example", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".fiscal-portal.example", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("fiscal-portal-alt.example", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".fiscal-portal-alt.example", StringComparison.OrdinalIgnoreCase))
                return true;

            return IsAllowed(origin);
        }
    }
}
