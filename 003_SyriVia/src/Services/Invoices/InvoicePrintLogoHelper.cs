/*
 * Turns a configured logo location into a value an image `src` can use: a base64 data URL built
 * from a local file, an absolute http(s) URL, or an empty string. Print resolution inlines local
 * files. Email resolution builds a public URL from publicBaseUrl when the file exists on the
 * server and its path sits under Files/ or wwwroot/; otherwise it falls back to inlining.
 * ResolvePhysicalPath locates local files. It takes the path normalized by ExtractRelativePath and
 * tries it against the ordered list of roots from GetCandidateRoots, and the first existing file
 * wins. No state is kept between calls, and each call queries the file system again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyriVia.Services.Invoices;

/// <summary>
/// Resolve o logo do cabeçalho das impressões DANFE/DANFSE.
/// Empresa de teste: TestCompanyLogoRelativePath.
/// Demais empresas: configuredPath (imagens do usuário).
/// </summary>
public static class InvoicePrintLogoHelper
{
    /// <summary>
    /// This path is resolved like any other relative path, so if no candidate root contains it the
    /// test company gets an empty logo.
    /// </summary>
    public const string TestCompanyLogoRelativePath = "wwwroot/img/logotipos/logo-prints.png";

    /// <summary>
    /// For a test company, configuredPath is ignored completely.
    /// </summary>
    public static string ResolvePrintLogo(bool isTestCompany, string configuredPath, string contentRootPath = null)
    {
        return ToEmbeddableImageSource(isTestCompany
            ? TestCompanyLogoRelativePath
            : configuredPath, contentRootPath);
    }

    /// <summary>
    /// Logo do cabeçalho HTML dos e-mails DANFE/DANFSE.
    /// Prioriza URL absoluta pública para clientes que ignoram src="data:..." no header.
    /// </summary>
    public static string ResolveEmailLogo(bool isTestCompany, string configuredPath, string contentRootPath = null, string publicBaseUrl = null)
    {
        // The test company never gets a public URL; its email logo is inlined as a data URL, or is
        // empty when the file is not found.
        if (isTestCompany)
        {
            return ToEmbeddableImageSource(TestCompanyLogoRelativePath, contentRootPath);
        }

        return ToEmailImageSource(configuredPath, contentRootPath, publicBaseUrl);
    }

    /// <summary>
    /// Resolve logo com fallback (ex.: PrintConfig.LogoPath).
    /// </summary>
    public static string ResolveLogoSource(string configuredPath, string fallbackPath, string contentRootPath = null)
    {
        // A configured path whose file is missing and which is not http(s) produces an empty
        // string, so control falls through to fallbackPath.
        var logo = ToEmbeddableImageSource(configuredPath, contentRootPath);
        if (!string.IsNullOrWhiteSpace(logo))
        {
            return logo;
        }

        logo = ToEmbeddableImageSource(fallbackPath, contentRootPath);
        if (!string.IsNullOrWhiteSpace(logo))
        {
            return logo;
        }

        return string.Empty;
    }

    /// <summary>
    /// Converte path relativo em data URL (PDF) ou mantém URL absoluta/data URL recebida.
    /// </summary>
    public static string ToEmbeddableImageSource(string configuredPath, string contentRootPath = null)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return string.Empty;
        }

        // Data URLs pass through untouched. An http(s) source reaches the URL check below because
        // ExtractRelativePath returns null for it, so no physical path is found.
        var source = configuredPath.Trim();
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        var physicalPath = ResolvePhysicalPath(source, contentRootPath);
        if (!string.IsNullOrWhiteSpace(physicalPath) && File.Exists(physicalPath))
        {
            // The extension is lowercased before matching, e.g. "logo.JPG" gives image/jpeg.
            // Unlisted extensions give application/octet-stream.
            var mimeType = ResolveMimeType(Path.GetExtension(physicalPath));
            var base64 = Convert.ToBase64String(File.ReadAllBytes(physicalPath));
            return $"data:{mimeType};base64,{base64}";
        }

        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        // A relative path that exists under no root and is not an absolute URL yields an empty
        // logo.
        return string.Empty;
    }

    /// <summary>
    /// Prioriza URL absoluta pública (Files/...) para <img src> em e-mail,
    /// desde que o arquivo exista no servidor.
    /// Só embute base64 se a URL pública não estiver configurada.
    /// </summary>
    public static string ToEmailImageSource(string configuredPath, string contentRootPath = null, string publicBaseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
            return string.Empty;

        var source = configuredPath.Trim();
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return source;
        // Absolute URLs are returned without checking whether they can be reached.
        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return source;

        var physicalPath = ResolvePhysicalPath(source, contentRootPath);
        // A missing local file returns empty here, before publicBaseUrl is considered, so no URL
        // is ever built for a file that is absent from the server.
        var fileExists = !string.IsNullOrWhiteSpace(physicalPath) && File.Exists(physicalPath);
        if (!fileExists)
            return string.Empty;

        var relativePath = ExtractRelativePath(source);
        if (!string.IsNullOrWhiteSpace(publicBaseUrl) && !string.IsNullOrWhiteSpace(relativePath))
        {
            // Example: "~/wwwroot/Files/1/logo.png" becomes relative path "Files/1/logo.png"; with
            // base "B/", the result is "B/Files/1/logo.png". Another: "wwwroot/img/a.png" gives
            // urlPath "img/a.png" and the result "B/img/a.png".
            var urlPath = relativePath.Replace('\\', '/').TrimStart('/');
            if (urlPath.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase))
                urlPath = urlPath["wwwroot/".Length..];

            // The second test uses relativePath before "wwwroot/" was stripped. Paths like
            // "1/23/logo.png" match neither test and are inlined.
            if (urlPath.StartsWith("Files/", StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase))
            {
                return publicBaseUrl.Trim().TrimEnd('/') + "/" + urlPath;
            }
        }

        // Reached when no publicBaseUrl is set or the path is not public; the existing file is
        // embedded as a data URL.
        return ToEmbeddableImageSource(source, contentRootPath);
    }

    /// <summary>
    /// Returns the full path of an existing file, or null.
    /// </summary>
    private static string ResolvePhysicalPath(string configuredPath, string contentRootPath)
    {
        var path = configuredPath.Trim();

        // A rooted path that does not exist is not rejected; its part from Files/ or wwwroot/
        // onward is still tried against each root.
        if (Path.IsPathRooted(path) && File.Exists(path))
        {
            return Path.GetFullPath(path);
        }

        var relativePath = ExtractRelativePath(path);
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        foreach (var root in GetCandidateRoots(contentRootPath))
        {
            var candidate = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // Caminho sem wwwroot (ex.: "1/23/logo.png") — imagens do cliente ficam em wwwroot/
            if (!relativePath.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase) &&
                !relativePath.StartsWith("Files/", StringComparison.OrdinalIgnoreCase))
            {
                // For each root, the direct candidate and then the wwwroot variant are tried
                // before moving to the next root, so earlier roots take precedence.
                var withWwwroot = Path.GetFullPath(Path.Combine(root, "wwwroot", relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (File.Exists(withWwwroot))
                {
                    return withWwwroot;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// List order sets precedence: contentRootPath, current directory, base directory, then its
    /// ancestors, each followed by their System siblings.
    /// </summary>
    private static IEnumerable<string> GetCandidateRoots(string contentRootPath)
    {
        var roots = new List<string>();

        AddRoot(roots, contentRootPath);
        AddRoot(roots, Directory.GetCurrentDirectory());
        AddRoot(roots, AppContext.BaseDirectory);

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The walk goes at most eight levels up from the base directory, or stops earlier at the
        // filesystem root.
        for (var index = 0; index < 8 && directory != null; index++)
        {
            AddRoot(roots, directory.FullName);
            AddSystemRoots(roots, directory.FullName);
            directory = directory.Parent;
        }

        // ToList takes a snapshot because AddSystemRoots appends to roots; enumerating the live
        // list while adding would throw.
        foreach (var existing in roots.ToList())
        {
            AddSystemRoots(roots, existing);
        }

        // Distinct keeps the first occurrence, so precedence survives deduplication.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static void AddRoot(ICollection<string> roots, string path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // GetFullPath collapses "..", so "X/../System" matches other spellings of the same
            // directory during Distinct.
            roots.Add(Path.GetFullPath(path));
        }
    }

    private static void AddSystemRoots(ICollection<string> roots, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Any exception while building the System paths is swallowed, and those roots are simply
        // skipped for that path.
        try
        {
            var full = Path.GetFullPath(path);
            AddRoot(roots, Path.Combine(full, "System"));
            AddRoot(roots, Path.Combine(full, "..", "System"));
        }
        catch
        {
            // caminho inválido — ignora
        }
    }

    private static string ExtractRelativePath(string path)
    {
        var normalized = (path ?? string.Empty).Replace('\\', '/').Trim();
        if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (normalized.StartsWith("~/", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        normalized = normalized.TrimStart('/');

        // "Files/" is checked before "wwwroot/" and is found anywhere in the string. Example:
        // "C:/app/wwwroot/Files/x.png" becomes "Files/x.png".
        var filesIndex = normalized.IndexOf("Files/", StringComparison.OrdinalIgnoreCase);
        if (filesIndex >= 0)
        {
            return normalized[filesIndex..];
        }

        var wwwrootIndex = normalized.IndexOf("wwwroot/", StringComparison.OrdinalIgnoreCase);
        if (wwwrootIndex >= 0)
        {
            return normalized[wwwrootIndex..];
        }

        // Null or blank input becomes an empty string, which ResolvePhysicalPath treats as no
        // path.
        return normalized;
    }

    private static string ResolveMimeType(string extension)
    {
        return (extension ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }
}
