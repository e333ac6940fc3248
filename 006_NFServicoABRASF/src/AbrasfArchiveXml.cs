/*
 * Parses ABRASF NFS-e response XML with DTDs prohibited and no XML resolver, then finds exactly
 * one InfNfse under an Nfse element. It extracts the provider CNPJ and municipal registration,
 * note number, verification code, RPS number, series and type, issue date, and the layout the note
 * came in. Read returns null when no note is present and throws InvalidDataException on structural
 * problems. Validate calls Read and compares that identity with a remittance record, throwing on
 * any mismatch. Child and Text match elements by local name, so namespace prefixes are ignored,
 * and turn a missing or blank element into an exception.
 */
using SyriVia;
using System.Security.Cryptography;
using System.Globalization;
using System.Xml;

namespace NFServicoABRASF;

public sealed record AbrasfXmlIdentity(string Cnpj, string Inscricao, long Numero, string Verificacao, long Rps, string Serie, int TipoRps, DateTime Emissao, string Formato);

public static class AbrasfArchiveXml
{
    public static XmlDocument Load(string xml)
    {
        using StringReader reader = new(xml);
        // Prohibit makes any DOCTYPE fail the parse, and the null resolver stops external entities
        // or schemas from being fetched.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader xr = XmlReader.Create(reader, settings);
        // Whitespace nodes are kept exactly as in the input rather than being normalized away.
        XmlDocument document = new() { PreserveWhitespace = true, XmlResolver = null };
        document.Load(xr);
        return document;
    }

    public static AbrasfXmlIdentity? Read(string xml)
    {
        XmlDocument document = Load(xml);
        // The descendant axis with local-name() finds Nfse/InfNfse at any depth and under any
        // namespace.
        XmlNodeList nodes = document.SelectNodes("//*[local-name()='Nfse']/*[local-name()='InfNfse']")!;
        if (nodes.Count == 0)
            return null;
        // More than one note is rejected outright rather than reading only the first.
        if (nodes.Count != 1)
            throw new InvalidDataException("O retorno contém mais de uma NFS-e.");
        XmlNode info = nodes[0]!;
        // A ListaNotaFiscal root puts IdentificacaoRps and Servico directly under InfNfse. Any
        // other layout must wrap Nfse in CompNfse, with both nested under
        // DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico.
        bool list = document.DocumentElement?.LocalName == "ListaNotaFiscal";
        if (!list && info.ParentNode?.ParentNode?.LocalName != "CompNfse")
            throw new InvalidDataException("Estrutura de NFS-e não reconhecida.");
        XmlNode provider = Child(Child(info, "PrestadorServico"), "IdentificacaoPrestador");
        XmlNode rps = list ? Child(info, "IdentificacaoRps") : Child(Child(Child(Child(info, "DeclaracaoPrestacaoServico"), "InfDeclaracaoPrestacaoServico"), "Rps"), "IdentificacaoRps");
        XmlNode values = Child(list ? Child(info, "Servico") : Child(Child(Child(info, "DeclaracaoPrestacaoServico"), "InfDeclaracaoPrestacaoServico"), "Servico"), "Valores");
        // The returned value is discarded; this call only requires ValorServicos to exist and be
        // non-empty, otherwise it throws.
        Text(values, "ValorServicos");
        // The CNPJ may be a direct child or sit under CpfCnpj; if absent the result is an empty
        // string, which Validate rejects because it requires 14 digits.
        string? cnpj = provider.SelectSingleNode("./*[local-name()='Cnpj'] | ./*[local-name()='CpfCnpj']/*[local-name()='Cnpj']")?.InnerText ?? "";
        // Layout tag: ListaNotaFiscal from the root name, otherwise ConsultaLote if any
        // ConsultarLoteRpsResposta element exists, else ConsultaRps.
        string formato = list ? "ListaNotaFiscal" : document.SelectSingleNode("//*[local-name()='ConsultarLoteRpsResposta']") is null ? "ConsultaRps" : "ConsultaLote";
        // .DateTime drops the offset and keeps the clock time as written, so 10:00-03:00 becomes
        // 10:00, not the UTC equivalent.
        DateTime e = DateTimeOffset.Parse(Text(info, "DataEmissao"), CultureInfo.InvariantCulture).DateTime;
        // Non-numeric Numero, RPS Numero or Tipo text makes the Parse calls throw FormatException
        // rather than InvalidDataException.
        return new AbrasfXmlIdentity(Digits(cnpj), Digits(Text(provider, "InscricaoMunicipal")), long.Parse(Text(info, "Numero"), CultureInfo.InvariantCulture), Text(info, "CodigoVerificacao"), long.Parse(Text(rps, "Numero"), CultureInfo.InvariantCulture), Text(rps, "Serie"), int.Parse(Text(rps, "Tipo"), CultureInfo.InvariantCulture), e, formato);
    }

    public static AbrasfXmlIdentity Validate(string xml, SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa remessa, long? numero = null, string? verificacao = null)
    {
        AbrasfXmlIdentity nota = Read(xml) ?? throw new InvalidDataException("Resposta sem a nota fiscal completa.");
        // TipoRPS must be a name or numeric string of eTipoCodRPS; Enum.Parse throws otherwise.
        int tipo = (int)Enum.Parse<Utils.eTipoCodRPS>(remessa.TipoRPS);
        // Registrations are compared after dropping non-digits and leading zeros, so "00123"
        // matches "123", but an all-zero value fails. Series is compared against the trimmed
        // remittance value. Numero and verificacao are only enforced when supplied.
        bool same = nota.Cnpj.Length == 14 && nota.Cnpj == Digits(remessa.CPFCNPJPrestador) && !string.IsNullOrEmpty(NormalizeRegistration(nota.Inscricao)) && NormalizeRegistration(nota.Inscricao) == NormalizeRegistration(remessa.InscricaoMunicipalPrestador) && nota.Rps == remessa.NumeroRPS && nota.Serie == remessa.SerieRPS?.Trim() && nota.TipoRps == tipo && nota.Numero > 0 && (!numero.HasValue || nota.Numero == numero.Value) && (string.IsNullOrWhiteSpace(verificacao) || nota.Verificacao == verificacao.Trim());
        if (!same)
            throw new InvalidDataException("A identidade da NFS-e recebida diverge da remessa autorizada.");
        return nota;
    }

    internal static string Digits(string? value)
    {
        // Keeps ASCII 0-9 only; for example "12.345/67-8" becomes "12345678", and null becomes "".
        return new string((value ?? "").Where(char.IsAsciiDigit).ToArray());
    }

    static string NormalizeRegistration(string? value) => Digits(value).TrimStart('0');

    static XmlNode Child(XmlNode node, string name)
    {
        // Only direct children are searched, so deeper matches do not count.
        return node.SelectSingleNode($"./*[local-name()='{name}']") ?? throw new InvalidDataException($"XML sem {name}.");
    }

    static string Text(XmlNode node, string name)
    {
        string value = Child(node, name).InnerText.Trim();
        // Whitespace-only text counts as empty and throws.
        return value.Length > 0 ? value : throw new InvalidDataException($"XML com {name} vazio.");
    }
}
