/*
 * Classifies a stored public billet link as empty, internal, external HTTPS, external HTTP
 * redirect, or invalid external.
 */
namespace SyriVia.Services.Billet;

public enum PublicBilletStoredLinkKind
{
    Empty,
    Internal,
    ExternalHttps,
    ExternalHttpRedirect,
    InvalidExternal
}
