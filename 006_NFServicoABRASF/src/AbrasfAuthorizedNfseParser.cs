/*
 * Turns an authorized ABRASF response into an AbrasfAuthorizedNfse record. It locates the CompNfse
 * element through AbrasfNfseComparer.GetCompNfse and then walks fixed child paths below it. Every
 * field is required: Child, Text, Long and Date each throw InvalidOperationException when an
 * element is absent, blank or unparsable, so Parse either returns a fully populated record or
 * fails.
 */
using System.Globalization;
using System.Xml;

namespace NFServicoABRASF;

/// <summary>
/// Immutable projection of an authorized ABRASF response.
/// </summary>
public sealed record AbrasfAuthorizedNfse(
    long NumeroLote,
    DateTime DataEnvioLote,
    int RetornoItem,
    string InscricaoPrestador,
    long NumeroNFe,
    string CodigoVerificacao,
    string RazaoSocialPrestador,
    string SerieRps,
    long NumeroRps,
    DateTime DataEmissaoRps);

public static class AbrasfAuthorizedNfseParser
{
    public static AbrasfAuthorizedNfse Parse(XmlDocument response)
    {
        ArgumentNullException.ThrowIfNull(response, nameof(response));
        var comp = AbrasfNfseComparer.GetCompNfse(response) ??
            throw new InvalidOperationException("O retorno ABRASF autorizado não contém CompNfse.");
        var nfse = Child(comp, "Nfse");
        var inf = Child(nfse, "InfNfse");
        var prestador = Child(inf, "PrestadorServico");
        var identificacaoPrestador = Child(prestador, "IdentificacaoPrestador");
        // Walks four nested levels to reach the RPS identification; a missing level throws, naming
        // the first absent element.
        var rps = Child(Child(Child(Child(inf, "DeclaracaoPrestacaoServico"),
            "InfDeclaracaoPrestacaoServico"), "Rps"), "IdentificacaoRps");
        var numeroNfse = Long(inf, "Numero");
        var emissao = Date(inf, "DataEmissao");
        // The NFS-e number fills both NumeroLote and NumeroNFe, DataEmissao fills both date
        // fields, and RetornoItem is fixed at 1.
        return new AbrasfAuthorizedNfse(
            numeroNfse,
            emissao,
            1,
            Text(identificacaoPrestador, "InscricaoMunicipal"),
            numeroNfse,
            Text(inf, "CodigoVerificacao"),
            Text(prestador, "RazaoSocial"),
            Text(rps, "Serie"),
            Long(rps, "Numero"),
            emissao);
    }

    /// <summary>
    /// Matches only direct children by local name, so namespace prefixes are ignored but a deeper
    /// element with the same name is not found.
    /// </summary>
    private static XmlNode Child(XmlNode parent, string localName) =>
        parent.SelectSingleNode("./*[local-name()='" + localName + "']") ??
        throw new InvalidOperationException("O retorno ABRASF não contém o campo obrigatório " + localName + ".");

    private static string Text(XmlNode parent, string localName)
    {
        // Trims before the blank check, so an element holding only spaces counts as empty and
        // throws.
        var value = Child(parent, localName).InnerText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("O retorno ABRASF contém o campo " + localName + " vazio.");
        return value;
    }

    private static long Long(XmlNode parent, string localName)
    {
        var value = Text(parent, localName);
        // NumberStyles.Integer with the invariant culture accepts an optional sign and surrounding
        // whitespace but no group separators or decimals, so "1.234" is rejected.
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            throw new InvalidOperationException($"O retorno ABRASF contém {localName} inválido: {value}.");
        return number;
    }

    private static DateTime Date(XmlNode parent, string localName)
    {
        var value = Text(parent, localName);
        // Tries pt-BR first, then invariant culture, so both ISO timestamps and day-first dates
        // such as "05/03/2024" are accepted.
        if (!DateTime.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.AllowWhiteSpaces, out var date) &&
            !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            throw new InvalidOperationException($"O retorno ABRASF contém {localName} inválida: {value}.");
        return date;
    }
}
