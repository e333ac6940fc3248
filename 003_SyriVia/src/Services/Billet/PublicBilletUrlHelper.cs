/*
 * Builds and interprets public billet links. A non-empty guid maps to the canonical route under
 * the system base URL. A stored link is classified as empty, internal (canonical or legacy route
 * ending in a non-empty guid), external HTTPS, external HTTP or invalid. ResolvePublicUrl prefers
 * an internal route, built from the given guid or from one parsed out of the stored link, and
 * falls back to the stored link only when it is HTTPS.
 */
using System;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services.Billet;

namespace SyriVia.Services.Billet
{
    public static class PublicBilletUrlHelper
    {
        public const string CanonicalRoutePrefix = "/Boleto/";
        public const string LegacyRoutePrefix = "/MenuSync/Financial/Boletos/Print/";

        public static string BuildRelative(Guid? guid)
        {
            // A null or empty guid yields an empty string, which the other builders treat as "no
            // internal link".
            return guid.HasValue && guid.Value != Guid.Empty ? CanonicalRoutePrefix + guid.Value : string.Empty;
        }

        public static string BuildAbsolute(Guid? guid)
        {
            return BuildAbsolute(guid, Utils.pathSistema);
        }

        public static string BuildAbsolute(Guid? guid, string systemBaseUrl)
        {
            var relativeUrl = BuildRelative(guid);
            if (!string.IsNullOrWhiteSpace(relativeUrl))
            {
                // The leading slash is removed so CombineUrl appends the route to the base URL.
                return Utils.CombineUrl(systemBaseUrl, relativeUrl.TrimStart('/'));
            }

            return string.Empty;
        }

        public static string ResolvePublicUrl(Guid? guid, string storedLink)
        {
            // An explicit guid wins; otherwise a guid from a canonical or legacy stored link is
            // used, so legacy links are rewritten to the canonical route.
            var effectiveGuid = guid.HasValue && guid.Value != Guid.Empty
                ? guid
                : TryGetInternalBilletGuid(storedLink, out var parsedGuid) ? parsedGuid : (Guid?)null;

            var url = BuildAbsolute(effectiveGuid);
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            // HTTP stored links are not returned here; only ExternalHttps passes
            // TryGetExternalUrl.
            return TryGetExternalUrl(storedLink, out var externalUrl) ? externalUrl : string.Empty;
        }

        public static bool IsInternalPrintLink(string link)
        {
            return TryGetInternalBilletGuid(link, out _);
        }

        public static bool IsInternalPrintLink(string link, Guid guid)
        {
            // An empty guid never matches, even when the link parses.
            return guid != Guid.Empty &&
                   TryGetInternalBilletGuid(link, out var parsedGuid) &&
                   parsedGuid == guid;
        }

        public static bool TryGetExternalUrl(string storedLink, out string externalUrl)
        {
            return ClassifyStoredLink(storedLink, out externalUrl) == PublicBilletStoredLinkKind.ExternalHttps;
        }

        public static PublicBilletStoredLinkKind ClassifyStoredLink(string storedLink, out string externalUrl)
        {
            externalUrl = string.Empty;

            var link = (storedLink ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(link))
            {
                return PublicBilletStoredLinkKind.Empty;
            }

            if (IsInternalPrintLink(link))
            {
                return PublicBilletStoredLinkKind.Internal;
            }

            // Rejects relative or unparsable links, links without a host, links with user info,
            // and hosts of unknown type.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
                string.IsNullOrWhiteSpace(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                uri.HostNameType == UriHostNameType.Unknown)
            {
                return PublicBilletStoredLinkKind.InvalidExternal;
            }

            // The trimmed link is reported for both HTTPS and HTTP; other schemes clear it again
            // below.
            externalUrl = link;

            if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return PublicBilletStoredLinkKind.ExternalHttps;
            }

            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return PublicBilletStoredLinkKind.ExternalHttpRedirect;
            }

            externalUrl = string.Empty;
            return PublicBilletStoredLinkKind.InvalidExternal;
        }

        public static bool TryGetInternalBilletGuid(string link, out Guid guid)
        {
            guid = Guid.Empty;
            if (string.IsNullOrWhiteSpace(link))
            {
                return false;
            }

            var path = GetPath(link);
            return TryGetGuidFromPath(path, CanonicalRoutePrefix, out guid) ||
                   TryGetGuidFromPath(path, LegacyRoutePrefix, out guid);
        }

        /// <summary>
        /// The prefix match ignores case, and the rest must be a single segment parsing to a
        /// non-empty guid; "/Boleto/&lt;guid&gt;/extra" fails because of the slash.
        /// </summary>
        private static bool TryGetGuidFromPath(string path, string prefix, out Guid guid)
        {
            guid = Guid.Empty;
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var guidText = path.Substring(prefix.Length);
            return guidText.IndexOf('/') < 0 &&
                   Guid.TryParse(guidText, out guid) &&
                   guid != Guid.Empty;
        }

        /// <summary>
        /// Reduces a link to its path: absolute URIs use AbsolutePath, other text is cut at '?' or
        /// '#', a leading slash is added and trailing slashes are removed, e.g.
        /// "Boleto/&lt;guid&gt;/?x=1" becomes "/Boleto/&lt;guid&gt;".
        /// </summary>
        private static string GetPath(string link)
        {
            var path = link.Trim();
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
            {
                path = uri.AbsolutePath;
            }
            else
            {
                path = path.Split('?', '#')[0];
            }

            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                path = "/" + path;
            }

            return path.TrimEnd('/');
        }
    }
}
