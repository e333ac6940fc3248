/*
 * Renders a printable HTML page for a Campinas ABRASF service invoice from the RPS record, its
 * items, the return record and the company. Render first looks for exactly one authorized InfNfse
 * in the returned XML that matches the RPS. Each printed value then comes from that XML when
 * present, and otherwise falls back to the RPS, the return record or the registered provider
 * profile. Text values fill bracketed placeholders in an embedded template, HTML-encoded; images,
 * the QR code and fonts are inserted raw afterwards. The helpers match XML elements by local name
 * only, so namespaces are ignored, and they format documents, zip codes, registrations, phones and
 * money for pt-BR.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SyriVia.Services.Invoices;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios;

public static class CampinasAbrasfPrint
{
    /// <summary>
    /// Culture used for money and rate formatting, so amounts print as "1.234,56".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Built once, on the first City call. A null deserialization becomes an empty list, so lookups
    /// then fall back to the supplied names and codes.
    /// </summary>
    private static readonly Lazy<List<AcessoDados.Cadastros.Municipios>> Cities = new(() =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<List<AcessoDados.Cadastros.Municipios>>(Utils.MunicipiosJson) ?? []);

    /// <summary>
    /// rps is dereferenced directly and must not be null, while items and returned may be null.
    /// Throws InvalidDataException when the returned XML does not match this RPS uniquely, and
    /// InvalidOperationException when the template resource is missing.
    /// </summary>
    public static string Render(AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa rps,
        List<AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens> items,
        AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno returned, AcessoDados.Cadastros.Empresas company, string providerLogo)
    {
        // Null when there is no authorized XML; every later Child, Desc and Value call tolerates a
        // null parent and yields null or an empty string.
        var xml = ReadAuthorizedInvoice(returned?.XmlAutorizado, rps);
        // Desc searches all descendants, so the declaration is found at any depth under InfNfse;
        // Child only looks at direct children.
        var inf = Desc(xml, "InfDeclaracaoPrestacaoServico");
        var prestador = Child(xml, "PrestadorServico");
        var prestadorId = Child(prestador, "IdentificacaoPrestador");
        var tomador = Child(inf, "Tomador");
        var tomadorId = Child(tomador, "IdentificacaoTomador");
        var servico = Child(inf, "Servico");
        var valores = Child(servico, "Valores");
        var comp = Child(xml, "ValoresNfse");
        var rpsId = Child(Child(inf, "Rps"), "IdentificacaoRps");
        // Counts as authorized if the XML matched or the return record carries a positive number;
        // this drives the "E" series, the QR code and the status banner.
        var returnedAuth = xml is not null || returned?.NumeroNFe > 0;
        var registered = CampinasProviderProfile.Resolve(company, rps.EmpresaID);
        var provider = CampinasProviderProfile.AppliesTo(rps.EmpresaID);
        // Without an authorization, companies covered by the provider profile are printed as
        // Simples Nacional.
        var simples = Value(inf, "OptanteSimplesNacional") == "1" || (!returnedAuth && provider);
        // Without XML, every TipoRecolhimento other than 'A' is treated as ISS retained by the
        // taker.
        var issRetido = xml is not null ? Value(servico, "IssRetido") == "1" : rps.TipoRecolhimento != 'A';
        var gross = Number(valores, "ValorServicos", items?.Sum(i => i.ValorTotal) ?? 0m);
        var deductions = Number(valores, "ValorDeducoes");
        var unconditional = Number(valores, "DescontoIncondicionado");
        var conditional = Number(valores, "DescontoCondicionado");
        // Fallback example: gross 1000, deductions 100, unconditional discount 50 gives a base of
        // 850 when BaseCalculo is absent.
        var basis = Number(comp, "BaseCalculo", gross - deductions - unconditional);
        // Precedence is ValoresNfse, then Valores, then gross times the RPS rate; for example 1000
        // × 2 / 100 = 20.
        var iss = Number(comp, "ValorIss", Number(valores, "ValorIss", gross * rps.AliquotaAtividade / 100));
        var issRetainedValue = issRetido ? Number(valores, "ValorIssRetido", iss) : 0m;
        var pis = Number(valores, "ValorPis", rps.ValorPIS);
        var cofins = Number(valores, "ValorCofins", rps.ValorCOFINS);
        var inss = Number(valores, "ValorInss", rps.ValorINSS);
        var ir = Number(valores, "ValorIr", rps.ValorIR);
        var csll = Number(valores, "ValorCsll", rps.ValorCSLL);
        var other = Number(valores, "OutrasRetencoes");
        // ISS enters the total only when retained; the federal retentions are always added.
        var totalTax = issRetainedValue + pis + cofins + inss + ir + csll + other;
        // Fallback example: gross 1000, retentions 120, unconditional 50, conditional 30 gives a
        // net value of 800.
        var netValue = Number(comp, "ValorLiquidoNfse", gross - totalTax - unconditional - conditional);

        // First returns the first non-blank argument, trimmed; the trailing "-" is the printed
        // placeholder when nothing is known.
        var number = First(Value(xml, "Numero"), returned?.NumeroNFe.ToString(), "-");
        var verification = First(Value(xml, "CodigoVerificacao"), returned?.CodigoVerificacao, "-");
        // Companies under the provider profile take the registered CNPJ ahead of the RPS value;
        // other companies use the RPS value first.
        var document = First(Document(prestadorId), provider ? registered.CNPJ : rps.CPFCNPJPrestador, registered.CNPJ);
        var registration = First(Value(prestadorId, "InscricaoMunicipal"),
            returned?.InscricaoPrestador, provider ? registered.IM : rps.InscricaoMunicipalPrestador, registered.IM);
        // An RPS number of zero is skipped so the return record or "-" is used instead.
        var rpsNumber = First(Value(rpsId, "Numero"), rps.NumeroRPS > 0 ? rps.NumeroRPS.ToString() : null,
            returned?.NumeroRPS.ToString(), "-");
        var rpsSeries = First(Value(rpsId, "Serie"), rps.SerieRPS, returned?.SerieRPS, "-");
        var incidenceCode = First(Value(servico, "CodigoMunicipio"), rps.MunicipioPrestacao.ToString());
        var incidence = City(incidenceCode, registered?.NomeMunicipio, registered?.UF);
        var takerDocument = First(Document(tomadorId), rps.CPFCNPJTomador);
        // This document value switches the taker block to the unidentified title and blanks every
        // taker field with "-".
        var anonymousTaker = takerDocument == "77777777777";
        var activity = First(Value(servico, "CodigoCnae"), rps.CodigoAtividade);
        // Defaults the service item to "01.03" when the XML does not state one.
        var service = First(Value(servico, "ItemListaServico"), "01.03");
        // An empty address later suppresses the QR code entirely.
        var address = returnedAuth && verification != "-"
            ? BuildAuthenticationUrl(rps.TipoAmbiente, document, registration, number, verification) : "";
        var providerName = First(Value(prestador, "RazaoSocial"), returned?.RazaoSocialPrestador,
            provider ? registered.RazaoSocial : rps.RazaoSocialPrestador, registered.RazaoSocial, "-");
        var providerAddress = Address(Child(prestador, "Endereco"), CampinasProviderProfile.Address(registered));
        var providerCity = AddressCity(Child(prestador, "Endereco"), registered?.NomeMunicipio, registered?.UF);
        var providerZip = Zip(First(Value(Child(prestador, "Endereco"), "Cep"), registered?.CEP));
        var providerEmail = ContactValue(prestador, "Email", registered?.EmailContato);
        var providerPhone = Phone(ContactValue(prestador, "Telefone",
            provider ? registered?.Telefone : First(rps.DDDPrestador + rps.TelefonePrestador, registered?.Telefone)));

        // The template is an embedded resource, so a renamed or excluded HTML file fails here at
        // run time.
        using var template = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Invoices.NFSeMunicipios.NFServicoAbrasf.html")
                       ?? throw new InvalidOperationException("Template de impressão ABRASF ausente.");
        using var reader = new StreamReader(template, System.Text.Encoding.UTF8);
        var html = reader.ReadToEnd();
        var values = new Dictionary<string, string>
        {
            ["NUMERO"] = number,
            ["SERIE"] = returnedAuth ? "E" : "-",
            ["VERIFICACAO"] = verification,
            ["EMISSAO"] = Date(Value(xml, "DataEmissao"), returned?.DataEmissaoRPS, "dd/MM/yyyy HH:mm:ss"),
            ["COMPETENCIA"] = Date(Value(inf, "Competencia"), rps.CompetenciaFaturamento ?? rps.DataEmissaoRPS, "MM/yyyy"),
            ["DATA_RPS"] = Date(Value(rpsId, "DataEmissao"), rps.DataEmissaoRPS, "dd/MM/yyyy"),
            ["RPS"] = rpsNumber,
            ["SERIE_RPS"] = rpsSeries,
            ["PRESTADOR_DOCUMENTO"] = FormatDocument(document),
            ["PRESTADOR_NOME"] = providerName,
            ["PRESTADOR_IM"] = Registration(registration),
            ["PRESTADOR_ENDERECO"] = providerAddress,
            ["PRESTADOR_MUNICIPIO"] = providerCity,
            ["PRESTADOR_CEP"] = providerZip,
            ["PRESTADOR_EMAIL"] = providerEmail,
            ["PRESTADOR_TELEFONE"] = providerPhone,
            ["TOMADOR_TITULO"] = anonymousTaker ? "TOMADOR DO SERVIÇO NÃO IDENTIFICADO" : "TOMADOR DO SERVIÇO",
            ["TOMADOR_DOCUMENTO"] = anonymousTaker ? "-" : FormatDocument(takerDocument),
            ["TOMADOR_NOME"] = anonymousTaker ? "-" : First(Value(tomador, "RazaoSocial"), rps.RazaoSocialTomador, "-").ToUpperInvariant(),
            ["TOMADOR_IM"] = anonymousTaker ? "-" : Registration(tomador is not null ? Value(tomadorId, "InscricaoMunicipal") : rps.InscricaoMunicipalTomador),
            ["TOMADOR_ENDERECO"] = anonymousTaker ? "-" : Address(Child(tomador, "Endereco"), $"{rps.TipoLogradouroTomador} {rps.LogradouroTomador} {rps.NumeroEnderecoTomador} {rps.ComplementoEnderecoTomador} {rps.BairroTomador}"),
            ["TOMADOR_MUNICIPIO"] = anonymousTaker ? "-" : AddressCity(Child(tomador, "Endereco"), rps.CidadeTomadorDescricao, rps.UF),
            ["TOMADOR_CEP"] = anonymousTaker ? "-" : Zip(tomador is not null ? Value(Child(tomador, "Endereco"), "Cep") : rps.CEPTomador),
            ["TOMADOR_EMAIL"] = anonymousTaker ? "-" : ContactValue(tomador, "Email", rps.EmailTomador),
            ["TOMADOR_TELEFONE"] = anonymousTaker ? "-" : Phone(ContactValue(tomador, "Telefone", rps.DDDTomador + rps.TelefoneTomador)),
            ["ATIVIDADE"] = Activity(activity),
            ["SERVICO"] = Service(service),
            ["LOCAL"] = incidence,
            ["PAIS"] = "BRASIL",
            ["DESCRICAO"] = First(Value(servico, "Discriminacao"), rps.DescricaoRPS, string.Join("\n",
                items?.Select(i => i.DiscriminacaoServico) ?? [])),
            ["SIMPLES_AVISO"] = simples ? "DOCUMENTO EMITIDO POR ME OU EPP OPTANTE PELO SIMPLES NACIONAL" : "",
            ["SIMPLES"] = xml is null ? "-" : simples ? "OPTANTE" : "NÃO OPTANTE",
            ["EXIGIBILIDADE"] = Exigibility(First(Value(servico, "ExigibilidadeISS"), "1")),
            ["INCIDENCIA"] = City(First(Value(servico, "MunicipioIncidencia"), incidenceCode), registered?.NomeMunicipio, registered?.UF),
            ["RESPONSAVEL"] = issRetido ? "TOMADOR DO SERVIÇO" : "PRESTADOR DO SERVIÇO",
            ["RETIDO"] = issRetido ? "RETIDO" : "NÃO RETIDO",
            ["REGIME"] = simples ? "SIMPLES NACIONAL" : Regime(Value(inf, "RegimeEspecialTributacao")),
            ["BRUTO"] = Money(gross),
            ["DEDUCOES"] = Money(deductions),
            ["BASE"] = Money(basis),
            ["INCONDICIONAL"] = Money(unconditional),
            ["CONDICIONAL"] = Money(conditional),
            ["ALIQUOTA"] = simples ? "*****" : Number(valores, "Aliquota", rps.AliquotaAtividade).ToString("0.##", Br),
            ["ISS"] = simples ? "*****" : Money(iss),
            ["ISS_RETIDO"] = Money(issRetainedValue),
            ["PIS"] = Money(pis),
            ["COFINS"] = Money(cofins),
            ["INSS"] = Money(inss),
            ["IR"] = Money(ir),
            ["CSLL"] = Money(csll),
            ["OUTRAS"] = Money(other),
            ["RETENCOES"] = Money(totalTax),
            ["LIQUIDO"] = Money(netValue),
            ["COMPLEMENTARES"] = Value(xml, "OutrasInformacoes"),
            ["STATUS"] = rps.Cancelada ? "NFS-e CANCELADA" : !returnedAuth ? "RPS — SEM AUTORIZAÇÃO DE NFS-e" : "",
            ["CANCELAMENTO"] = rps.Cancelada ? $"{rps.CanceladaData:dd/MM/yyyy HH:mm:ss} — {rps.CanceladaMotivo}" : ""
        };
        // Only placeholders named in the dictionary are replaced here; null values print as empty.
        // The image, QR and font placeholders are left for the raw replacements below, so their
        // markup is not encoded.
        foreach (var item in values)
            html = html.Replace("[" + item.Key + "]", WebUtility.HtmlEncode(item.Value ?? ""));
        // A caller-supplied logo is inserted as given; provider-profile companies without one get
        // the embedded logo.
        var companyLogo = string.IsNullOrWhiteSpace(providerLogo) ? "" : providerLogo;
        if (string.IsNullOrWhiteSpace(companyLogo) && provider)
            companyLogo = ImageTag(CampinasPrintAssets.SyncProviderLogoDataUri, "Logo SyncNFe");
        // The QR image encodes the authentication URL; the same URL is also printed as encoded
        // text.
        return html.Replace("[BRASAO]", ImageTag(CampinasPrintAssets.CrestDataUri, "Brasão de Campinas"))
            .Replace("[LOGO_PRESTADOR]", companyLogo)
            .Replace("[QRCODE]", string.IsNullOrEmpty(address) ? "" : "<img alt='QR Code de autenticidade' src='data:image/png;base64," + Utils.QrcodeToStringBase64(address) + "' />")
            .Replace("[QR_URL]", WebUtility.HtmlEncode(address))
            .Replace("[FONT_REGULAR]", CampinasPrintAssets.RegularFontDataUri)
            .Replace("[FONT_BOLD]", CampinasPrintAssets.BoldFontDataUri);
    }

    /// <summary>
    /// Returns null for blank input. Parses with DTDs prohibited and no resolver, then keeps
    /// InfNfse elements whose provider document digits, registration (ignoring leading zeros, so
    /// "001234-5" equals "12345"), RPS number, series and taker document match the RPS. The taker
    /// check is skipped for the unidentified-taker document. Zero or several matches throw.
    /// </summary>
    public static XElement? ReadAuthorizedInvoice(string? xml, AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa rps)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        using var sr = new StringReader(xml);
        using var reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var matches = XDocument.Load(reader).Descendants().Where(e => e.Name.LocalName == "InfNfse").Where(i =>
        {
            var identificacaoRps = Desc(i, "IdentificacaoRps");
            var identificacaoPrestador = Desc(i, "IdentificacaoPrestador");
            var identificacaoTomador = Desc(i, "IdentificacaoTomador");
            return Digits(Document(identificacaoPrestador)) == Digits(rps.CPFCNPJPrestador)
                   && Digits(Value(identificacaoPrestador, "InscricaoMunicipal")).TrimStart('0')
                       == Digits(rps.InscricaoMunicipalPrestador).TrimStart('0')
                   && Value(identificacaoRps, "Numero") == rps.NumeroRPS.ToString(CultureInfo.InvariantCulture)
                   && Value(identificacaoRps, "Serie") == rps.SerieRPS
                   && (rps.CPFCNPJTomador == "77777777777" || Digits(Document(identificacaoTomador)) == Digits(rps.CPFCNPJTomador));
        }).ToList();
        return matches.Count == 1 ? matches[0]
            : throw new InvalidDataException("XML autorizado não corresponde unicamente ao prestador, tomador e RPS da impressão.");
    }

    /// <summary>
    /// Environment 1 selects the production host and any other value the homologation host.
    /// Document and registration are reduced to digits; number and verification code are
    /// percent-escaped as path segments.
    /// </summary>
    public static string BuildAuthenticationUrl(int environment, string document, string registration,
        string number, string verification)
    {
        var host = environment == 1 ? "novanfse.campinas.sp.gov.br" : "homol-rps.ima.sp.gov.br";
        return "https://" + host + "/notafiscal-ws/servico/notafiscal/autenticacao/cpfCnpj/"
               + Digits(document) + "/inscricaoMunicipal/" + Digits(registration) + "/numeroNota/"
               + Uri.EscapeDataString(number) + "/codigoVerificacao/" + Uri.EscapeDataString(verification);
    }

    private static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    private static XElement? Desc(XElement? e, string name) => e?.Descendants().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// Yields an empty string, never null, when the parent or child is missing, which is what First
    /// and the parsers rely on.
    /// </summary>
    private static string Value(XElement? e, string name) => Child(e, name)?.Value.Trim() ?? "";
    /// <summary>
    /// Prefers a Cnpj anywhere below the element over a Cpf.
    /// </summary>
    private static string Document(XElement? e) => First(Desc(e, "Cnpj")?.Value, Desc(e, "Cpf")?.Value);
    private static string First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Invariant parsing with NumberStyles.Any reads a comma as a group separator, not a decimal
    /// mark; blank or unparsable text returns the fallback.
    /// </summary>
    private static decimal Number(XElement? e, string name, decimal fallback = 0) =>
        decimal.TryParse(Value(e, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    private static string Money(decimal value) => "R$ " + value.ToString("N2", Br);
    /// <summary>
    /// A fallback date is used only when its year is after 1900, so default DateTime values print
    /// "-".
    /// </summary>
    private static string Date(string value, DateTime? fallback, string format) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString(format)
            : fallback?.Year > 1900 ? fallback.Value.ToString(format) : "-";
    private static string ContactValue(XElement? parent, string name, string? fallback) => First(Value(Child(parent, "Contato"), name), fallback, "-");
    private static string ImageTag(string source, string alternativeText) => $"<img src='{WebUtility.HtmlEncode(source)}' alt='{WebUtility.HtmlEncode(alternativeText)}' />";
    /// <summary>
    /// Only 11 or 14 digits are masked; anything else prints as given, or "-" when blank.
    /// </summary>
    private static string FormatDocument(string value) { var d = Digits(value); return d.Length is 11 or 14 ? Utils.MascaraDocumento(d) : First(value, "-"); }
    /// <summary>
    /// Eight digits such as "13010000" become "13010-000"; other lengths print as given.
    /// </summary>
    private static string Zip(string value) { var d = Digits(value); return d.Length == 8 ? d.Insert(5, "-") : First(value, "-"); }
    /// <summary>
    /// Empty or all-zero input prints "-". Nine digits "123456789" become "12.345.678-9"; other
    /// lengths split off the last digit, so "12345" becomes "1234-5".
    /// </summary>
    private static string Registration(string value)
    {
        var d = Digits(value);
        return d.TrimStart('0').Length == 0 ? "-" : d.Length == 9 ? d[..2] + "." + d.Substring(2, 3) + "." + d.Substring(5, 3) + "-" + d[8]
            : d.Length > 1 ? d.Insert(d.Length - 1, "-") : d;
    }
    /// <summary>
    /// "551932345678" loses the 55 prefix and prints "(19) 3234-5678"; an 11-digit "19987654321"
    /// prints "(19) 98765-4321". Other lengths print bare digits, and empty input prints "-".
    /// </summary>
    private static string Phone(string value)
    {
        var d = Digits(value);
        if (d.Length == 12 && d.StartsWith("55")) d = d[2..];
        if (d.Length == 11 && d.StartsWith("0")) d = d[1..];
        return d.Length is 10 or 11 ? "(" + d[..2] + ") " + d.Substring(2, d.Length - 6) + "-" + d[^4..]
            : d.Length > 0 ? d : "-";
    }
    /// <summary>
    /// Whitespace is collapsed so blank parts of the interpolated RPS fallback do not leave gaps;
    /// the result is uppercased.
    /// </summary>
    private static string Address(XElement? address, string fallback)
    {
        var value = address is null ? First(fallback, "-") : string.Join(" ", new[] { Value(address, "Endereco"), Value(address, "Numero"), Value(address, "Complemento"), Value(address, "Bairro") }.Where(s => s != ""));
        return Regex.Replace(value, "\\s+", " ").Trim().ToUpperInvariant();
    }
    /// <summary>
    /// The state comes from the XML Uf first, then the supplied value, and " BRASIL" is always
    /// appended.
    /// </summary>
    private static string AddressCity(XElement? address, string? fallback, string? uf) => City(Value(address, "CodigoMunicipio"), fallback, First(Value(address, "Uf"), uf)) + " BRASIL";
    /// <summary>
    /// Looks the code up in the municipality list. The name falls back to the supplied name, then
    /// the code itself; the state falls back to the supplied one, giving for example "CAMPINAS /
    /// SP".
    /// </summary>
    private static string City(string? code, string? fallback, string? uf)
    {
        var city = Cities.Value.FirstOrDefault(c => c.Codigo == code);
        return (First(city?.Nome, fallback, code, "-") + " / " + First(city?.UFSigla, uf, "-")).ToUpperInvariant();
    }
    /// <summary>
    /// Only these two activity codes get a descriptive label; other codes print raw.
    /// </summary>
    private static string Activity(string? code) => code is "631190001" or "6311900"
        ? "6311-9/00-01 - TRATAMENTO DE DADOS, PROVEDORES DE SERVICOS DE APLICACAO E SERVICOS DE HOSPEDAGEM NA INTERNET"
        : First(code, "-");
    /// <summary>
    /// Comparing digits lets both "01.03" and "0103" match.
    /// </summary>
    private static string Service(string? code) => Digits(code) == "0103"
        ? "01.03 - PROCESSAMENTO, ARMAZENAMENTO OU HOSPEDAGEM DE DADOS, TEXTOS, IMAGENS, VÍDEOS, PÁGINAS ELETRÔNICAS, APLICATIVOS E SISTEMAS DE INFORMAÇÃO, ENTRE OUTROS FORMATOS, E CONGÊNERES."
        : First(code, "-");
    /// <summary>
    /// Maps codes 1 to 7 to labels and unknown codes to "-"; Render passes "1" when the XML has no
    /// value.
    /// </summary>
    private static string Exigibility(string code) => code switch { "1" => "EXIGÍVEL", "2" => "NÃO INCIDÊNCIA", "3" => "ISENÇÃO", "4" => "EXPORTAÇÃO", "5" => "IMUNIDADE", "6" => "SUSPENSA POR DECISÃO JUDICIAL", "7" => "SUSPENSA POR PROCESSO ADMINISTRATIVO", _ => "-" };
    /// <summary>
    /// Render uses this only when the provider is not in Simples Nacional; missing or unknown codes
    /// print "-".
    /// </summary>
    private static string Regime(string code) => code switch { "1" => "MICROEMPRESA MUNICIPAL", "2" => "ESTIMATIVA", "3" => "SOCIEDADE DE PROFISSIONAIS", "4" => "COOPERATIVA", "5" => "MICROEMPRESÁRIO INDIVIDUAL", "6" => "MICROEMPRESÁRIO E EMPRESA DE PEQUENO PORTE", _ => "-" };
}
