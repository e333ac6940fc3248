/*
 * Renders one A4 DANFSe page as both a PDF byte array and a matching SVG string from an authorized
 * NFS-e XML. Print data can also be used: it is first turned into the same XML shape by
 * CreatePreviewXml. The private Render finds infNFSe and infDPS, reads them with
 * namespace-agnostic lookups (Child, Path, Value, Find), formats values with small text helpers,
 * and draws every block at fixed coordinates through the nested Canvas, which writes each drawing
 * call into SVG markup as well. Layout runs top to bottom through a running y offset shared by
 * local functions, and separator lines are held back until the next section begins. Content that
 * would reach the bottom receipt strip makes Render throw instead of adding a page.
 */
using Newtonsoft.Json.Linq;
using QRCoder;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SyriVia.Services.Billet;
using SyriVia.Services.Invoices;
using SyriVia.Services.Invoices.Nacional;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios;

/// <summary>Renderiza o DANFSe v2.0 em paridade com o layout oficial.</summary>
public static class NationalDanfseDocument
{
    /// <summary>
    /// Brazilian culture for dates, money ("N2", dot thousands and comma decimals) and percentages;
    /// XML values themselves are always parsed with the invariant culture.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Left is the inner left margin and Column the width of one of four equal layout columns, in
    /// points; 4 * Column ≈ 578.27, the width of the header fill and of every separator line.
    /// </summary>
    private const double Left = 8.503937007874, Column = 144.566929133858;
    /// <summary>
    /// Height of one label/value row; each Section call moves y down by exactly this amount.
    /// </summary>
    private const double RowHeight = 19.0742;

    /// <summary>
    /// Entry point for an authorized XML, which must carry a valid access key. The environment
    /// comes from storedEnvironment if given, then from the presentation note, and otherwise from
    /// tpAmb inside the XML.
    /// </summary>
    public static (byte[] Pdf, string Svg) Render(string authorizedXml, bool cancelled,
        int? storedEnvironment = null, string? watermark = null, string? serviceDescriptionFallback = null,
        NationalPrintData? presentationData = null)
        => Render(authorizedXml, cancelled, storedEnvironment ?? presentationData?.Nota?.Ambiente,
            watermark, serviceDescriptionFallback, presentationData, presentationData?.Nota, false);

    /// <summary>
    /// Preview entry point: the XML is built from the print data, and the page counts as cancelled
    /// only when Nota.Cancelada is true. A missing or malformed key is allowed here and prints as
    /// "-" with no QR code.
    /// </summary>
    public static (byte[] Pdf, string Svg) Render(NationalPrintData data, string? watermark = null)
        => Render(CreatePreviewXml(data), data?.Nota?.Cancelada == true, data?.Nota?.Ambiente,
            watermark, null, null, data?.Nota, true);

    private static (byte[] Pdf, string Svg) Render(string authorizedXml, bool cancelled,
        int? storedEnvironment, string? watermark, string? serviceDescriptionFallback,
        NationalPrintData? presentationData, NotaImpresso? note, bool allowMissingAccessKey)
    {
        // DTDs are prohibited, no resolver is set and documents over 10,000,000 characters are
        // rejected; reading fails on any of these.
        using var reader = XmlReader.Create(new StringReader(authorizedXml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10_000_000 });
        var xml = XDocument.Load(reader);
        // The root may be infNFSe itself or contain it; Single throws when there is no infNFSe
        // descendant or more than one.
        var infNfse = xml.Root.Name.LocalName == "infNFSe" ? xml.Root : xml.Root.Descendants().Single(x => x.Name.LocalName == "infNFSe");
        // infDPS must occur exactly once anywhere under infNFSe, or Single throws.
        var infDps = infNfse.Descendants().Single(x => x.Name.LocalName == "infDPS");
        // values holds the amounts computed in the NFS-e, while dpsValues holds what the DPS
        // declared; the layout reads from both. Child returns null for a missing group, and every
        // helper passes null along, so absent data prints as "-".
        var values = Child(infNfse, "valores");
        var dpsValues = Child(infDps, "valores");
        var issqn = Path(dpsValues, "trib", "tribMun");
        var tribFed = Path(dpsValues, "trib", "tribFed");
        var pis = Child(tribFed, "piscofins");
        // ibs is the NFS-e level IBSCBS group and dpsIbs the DPS level one; most IBS/CBS fields
        // are read with Find, which searches at any depth.
        var ibs = Child(infNfse, "IBSCBS");
        var dpsIbs = Child(infDps, "IBSCBS");
        var keyValue = infNfse.Attribute("Id")?.Value;
        // Strips the "NFS" prefix of the Id attribute, so "NFS" followed by 50 digits leaves just
        // the 50-digit key.
        if (keyValue?.StartsWith("NFS", StringComparison.Ordinal) == true) keyValue = keyValue[3..];
        // A key counts as present only when it is exactly 50 ASCII digits.
        var hasKey = keyValue?.Length == 50 && keyValue.All(char.IsAsciiDigit);
        if (!allowMissingAccessKey && !hasKey) throw new InvalidDataException("Chave Nacional inválida para o DANFSe.");
        // In preview mode an invalid key is dropped so it prints as "-" and no QR code is
        // generated.
        if (!hasKey) keyValue = null;
        var municipalityCode = Value(infDps, "cLocEmi");
        // The name from xLocEmi wins; otherwise the name is looked up from the cLocEmi code, which
        // gives "-" for unknown codes.
        var municipality = First(Value(infNfse, "xLocEmi"), City(municipalityCode).Name);
        // Kept as text such as "1" or "2"; only "2" is later treated as homologation.
        var environment = storedEnvironment?.ToString(CultureInfo.InvariantCulture) ?? Value(infDps, "tpAmb")?.Trim();
        var number = Value(infNfse, "nNFSe");
        // Fonts must be registered before Canvas creates its first XFont.
        DanfseFontResources.EnsureRegistered();
        using var document = new PdfDocument();
        document.Info.Title = "DANFSe - NFS-e " + number;
        var page = document.AddPage();
        // A4 in points, the same 595 × 842 used by the SVG viewBox, so both outputs share one
        // coordinate system.
        page.Width = XUnit.FromPoint(595);
        page.Height = XUnit.FromPoint(842);
        // Closed explicitly before saving; the later Dispose does nothing because Close guards
        // itself.
        using var c = new Canvas(page);
        c.Box(5, 5, 585, 832, 1);
        // Header block
        c.Fill(Left, 5.669, 578.267716535432, 34.016);
        // The logo comes from the embedded assets; Resource throws if it is missing.
        c.Image(Resource("LogoNFSeHorizontal.png"), 11.9055, 10.3229, 115.6536, 22.9165);
        // Centered across the two middle columns, between the logo and the municipality block.
        c.Center("DANFSe v2.0", Left + Column, 20.77, 2 * Column, 9, true);
        c.Center("Documento Auxiliar da NFS-e", Left + Column, 31.119, 2 * Column, 9, true);
        // The state code always comes from the municipality lookup of cLocEmi, even when xLocEmi
        // supplied the name.
        c.Text("Município: " + municipality + " - " + City(municipalityCode).State, 445.606, 18.734, 8);
        c.Text("Ambiente Gerador: " + Text(Value(infNfse, "ambGer")), 445.606, 25.945, 6);
        c.Text("Tipo de Ambiente: " + Text(environment), 445.606, 32.736, 6);
        c.Line(39.935);

        // Access key, DPS identification and general data
        c.Text("CHAVE DE ACESSO DA NFS-e", 11.906, 51.003, 7, true);
        c.Text(Text(keyValue), 11.906, 58.939, 7);
        // LabelRow takes label/value pairs and puts pair k in column k.
        LabelRow(71.227, "NÚMERO DA NFS-e", number, "COMPETÊNCIA DA NFS-e", Date(Value(infDps, "dCompet")), "DATA E HORA DA EMISSÃO DA NFS-e", Date(Value(infNfse, "dhProc"), true));
        // TrimNumber drops leading zeros from a numeric series, so "00001" prints as "1".
        LabelRow(91.451, "NÚMERO DA DPS", Value(infDps, "nDPS"), "SÉRIE DA DPS", TrimNumber(Value(infDps, "serie")), "DATA E HORA DA EMISSÃO DA DPS", Date(Value(infDps, "dhEmi"), true));
        // Shades the first column behind the emitter row.
        c.Fill(Left, 105.107, Column, 20.224);
        // tpEmit codes 1–3 map to provider, taker and intermediary. For the status, the cancelled
        // flag wins over cStat "101" (substituted), and anything else is "generated". finNFSe is
        // taken from the DPS or from its IBSCBS group, with codes starting at 0.
        LabelRow(111.675, "EMITENTE DA NFS-e", Describe(Value(infDps, "tpEmit"), "Prestador", "Tomador", "Intermediário", firstCode: 1),
             "SITUAÇÃO DA NFS-e", cancelled ? "NFS-e Cancelada" : Value(infNfse, "cStat") == "101" ? "NFS-e Substituída" : "NFS-e Gerada",
             "FINALIDADE", Describe(First(Value(infDps, "finNFSe"), Value(dpsIbs, "finNFSe")), "NFS-e regular", "NFS-e de crédito", "NFS-e de débito", firstCode: 0));
        // The QR code is drawn only for a valid key and uses error-correction level M; its module
        // data is disposed after drawing.
        if (hasKey) using (var qrData = QRCodeGenerator.GenerateQrCode("https://www.nfse.gov.br/ConsultaPublica?tpc=1&chave=" + keyValue, QRCodeGenerator.ECCLevel.M)) {
            c.Qr(qrData, 491.9882, 50.9763 - 6.2121, 45);
            c.Text("A autenticidade desta NFS-e pode ser verificada", 445.606, 97.414, 6);
            c.Text("pela leitura deste código QR ou pela consulta da", 445.606, 104.206, 6);
            c.Text("chave de acesso no portal nacional da NFS-e", 445.606, 110.997, 6);
        }

        // Top of the next section; the local functions below capture y and move it down as they
        // draw.
        var y = 125.834;
        // Set by BeginSection and consumed by FlushSeparator. A separator is therefore drawn once
        // per section, and only when something is actually drawn after it.
        var sectionPending = false;
        void FlushSeparator()
        {
            // The line sits a quarter point above the section's top edge, so it is drawn over any
            // fill that was already painted there.
            if (sectionPending) c.Line(y - .25);
            sectionPending = false;
        }
        // Fields alternate label and value and must come in pairs, since fields[i + 1] is read for
        // every even i. Integer i / 2 selects the column; for example, i = 4 lands in column 2 at
        // about x = 301.
        void LabelRow(double baseline, params string[] fields)
        { for (var i = 0; i < fields.Length; i += 2) { c.Text(fields[i], 11.905437007874 + i / 2 * Column, baseline, 7, true); c.Text(Text(fields[i + 1]), 11.905437007874 + i / 2 * Column, baseline + 7.937, 7); } }
        void BeginSection() => sectionPending = true;
        // With a title, the shaded first column holds the title and the fields start at column 1;
        // without one, the fields start at column 0. Every field is one column wide minus 6.803 of
        // padding, except the last, which stretches to the right edge. For a title plus two
        // fields, the last field gets 4 - 1 - 1 = 2 columns.
        void Section(string title, params (string Label, string Content)[] fields)
        {
            var offset = title != null ? 1 : 0;
            // The fill is painted before the separator and the text so it stays behind both.
            if (title != null) c.Fill(Left, y, Column, RowHeight);
            FlushSeparator();
            if (title != null) c.Text(title, 11.905511811024, y + 6.5655, 7, true);
            for (var i = 0; i < fields.Length; i++)
            {
                var columnX = 11.905511811024 + (i + offset) * Column;
                c.Text(fields[i].Label, columnX, y + 5.6275, 6, true);
                // Text that is too wide for its width is cut by Canvas.Text and ends with "...".
                c.Text(Text(fields[i].Content), columnX, y + 13.3521, 7, false, (i == fields.Length - 1 ? 4 - i - offset : 1) * Column - 6.803);
            }
            y += RowHeight;
        }

        // Draws a title row with the document, registration and phone, then rows for
        // name/municipality/ZIP and address/e-mail. Element is the primary source and Fallback the
        // secondary one, for example the NFS-e emit group backed by the DPS prest group. The
        // address is taken from Element's enderNac or end, else from Fallback's end, and an inner
        // endNac is unwrapped if present.
        void Party(string TitleValue, XElement Element, XElement Fallback, bool Provider)
        {
            BeginSection();
            var Address = Child(Element, "enderNac") ?? Child(Element, "end") ?? Child(Fallback, "end");
            var AddressN = Child(Address, "endNac") ?? Address;
            var Cod = Value(AddressN, "cMun");
            // Each field is read from Element first, with Fallback used only when Element's value
            // is blank or missing.
            string PartyValue(string name) => First(Value(Element, name), Value(Fallback, name));
            // The first non-blank of CNPJ, CPF and NIF is printed.
            var partyDocument = First(PartyValue("CNPJ"), PartyValue("CPF"), PartyValue("NIF"));
            Section(TitleValue, ("CNPJ / CPF / NIF", FormatDocument(partyDocument)), ("Indicador Municipal (Inscrição)", PartyValue("IM")), ("Telefone", Phone(PartyValue("fone"))));
            // With no data source at all, only the title row with dashes and one "unidentified"
            // line are drawn, one row tall.
            if (Element == null && Fallback == null)
            {
                c.Text("CONSUMIDOR NÃO IDENTIFICADO", 11.905437007874, y + 13.352, 7);
                y += RowHeight;
                return;
            }
            c.Text("Nome / Nome Empresarial", 11.905437007874, y + 5.628, 6, true);
            c.Text(Text(PartyValue("xNome")), 11.905437007874, y + 13.352, 7, false, 282.330858267716);
            c.Text("Município / Sigla UF", 301.03929527559, y + 5.628, 6, true);
            // The UF in the address wins over the one looked up from the municipality code.
            c.Text(City(Cod).Name + " / " + First(Value(AddressN, "UF"), City(Cod).State), 301.03929527559, y + 13.352, 7);
            c.Text("Código IBGE / CEP", 445.606224409448, y + 5.628, 6, true);
            // A 7-character IBGE code gets a dot after its first two characters, so "1234567"
            // becomes "12.34567".
            c.Text((Cod?.Length == 7 ? Cod.Insert(2, ".") : Text(Cod)) + " / " + FormatZip(Value(AddressN, "CEP")), 445.606224409448, y + 13.352, 7);
            y += RowHeight;
            c.Text("Endereço", 11.905437007874, y + 5.628, 6, true);
            // Street, number, complement and district are joined with ", ", skipping blank parts.
            c.Text(Text(string.Join(", ", new[] {Value(Address, "xLgr"), Value(Address, "nro"), Value(Address, "xCpl"), Value(Address, "xBairro")}.Where(x => !string.IsNullOrWhiteSpace(x)))), 11.905437007874, y + 13.352, 7, false, 282.330858267716);
            c.Text("E-mail", 301.03929527559, y + 5.628, 6, true);
            c.Text(Text(PartyValue("email")), 301.03929527559, y + 13.352, 7, false, 282.330858267716);
            y += RowHeight;
            // Non-provider parties end after two rows, plus a half-point gap.
            if (!Provider) { y += .5; return; }
            // Tax-regime data is taken from the DPS fallback first, unlike the other fields, which
            // prefer Element.
            var RegTrib = Child(Fallback, "regTrib") ?? Child(Element, "regTrib");
            c.Text("Simples Nacional na Data de Competência", 11.905437007874, y + 5.628, 6, true);
            // opSimpNac codes 1–3 map to the three options; any other code prints "-".
            c.Text(Describe(Value(RegTrib, "opSimpNac"), "Não Optante", "Optante - Microempreendedor Individual (MEI)", "Optante - Microempresa ou Empresa de Pequeno Porte (ME/EPP)"), 11.905437007874, y + 13.352, 7, false, 137.763929133858);
            c.Text("Regime de Apuração Tributária pelo SN", 156.47236614173198, y + 5.628, 6, true);
            c.Text(Describe(Value(RegTrib, "regApTribSN"), "Regime de apuração dos tributos federais e municipal pelo Simples Nacional", "Regime de apuração dos tributos federais pelo Simples Nacional e municipal pelo regime normal", "Regime de apuração dos tributos federais e municipal pelo regime normal"), 156.47236614173198, y + 13.352, 7, false, 426.89778740157396);
            y += RowHeight; y += .5;
        }
        // A present party is drawn with Party as a non-provider. An absent one gets a single
        // centered "not identified" line only 8.423 points tall.
        void OptionalParty(string TitleValue, XElement Element)
        {
            if (Element != null) { Party(TitleValue, Element, null, false); return; }
            BeginSection();
            // Flushed directly because no Section call follows to do it.
            FlushSeparator();
            c.Center(TitleValue + " NÃO IDENTIFICADO NA NFS-e", Left, y + 6.454, 578.267716535432, 7);
            y += 8.423;
        }

        // The provider is read from the NFS-e emit group, with the DPS prest group as fallback.
        Party("PRESTADOR / FORNECEDOR", Child(infNfse, "emit"), Child(infDps, "prest"), true);
        // A taker with no toma group prints the unidentified-consumer line.
        Party("TOMADOR / ADQUIRENTE", Child(infDps, "toma"), null, false);
        // The DPS stores the effective destination under IBSCBS.
        OptionalParty("DESTINATÁRIO DA OPERAÇÃO", Child(dpsIbs, "dest"));
        OptionalParty("INTERMEDIÁRIO DA OPERAÇÃO", Child(infDps, "interm"));
        var service = Child(infDps, "serv");
        // Falls back to serv itself when there is no cServ wrapper.
        var serviceCode = Child(service, "cServ") ?? service;
        var provisionLocation = Path(infDps, "serv", "locPrest");
        var locationCode = Value(provisionLocation, "cLocPrestacao");
        var country = First(Value(provisionLocation, "cPaisPrestacao"), presentationData?.Servico?.CodigoPaisPrestacao);
        // The nature-of-operation line prefers the municipal tax description, then the national
        // one, then the note's own value.
        var natureza = First(Value(infNfse, "xTribMun"), Value(infNfse, "xTribNac"), presentationData?.Nota?.NaturezaOperacao);
        var descricao = First(Value(service, "xDescServ"), serviceDescriptionFallback, presentationData?.EffectiveServiceDescription());
        // A fallback rate is written with the invariant culture so that Percent can parse it back.
        var ratio = First(Value(values, "pAliqAplic"), DecimalText(presentationData?.Valores?.AliquotaISSQN));
        // The IBS incidence location comes from the NFS-e IBSCBS group, else from the presentation
        // values; the municipality and UF fall back to the lookup.
        var ibsLocation = First(Find(ibs, "cLocalidadeIncid"), presentationData?.Valores?.MunicipioIncidencia);
        var ibsMunicipality = First(Find(ibs, "xLocalidadeIncid"), City(ibsLocation).Name);
        var ibsState = First(Find(ibs, "UF"), City(ibsLocation).State);
        BeginSection();
        // FormatCode splits codes of the exact length into dotted groups, so a 6-digit "123456"
        // becomes "12.34.56" and a 9-digit NBS "123456789" becomes "1.2345.67.89".
        Section("SERVIÇO PRESTADO", ("Código de Tributação Nacional/Municipal", FormatCode(Value(serviceCode, "cTribNac"), 2, 2, 2) + " / " + Text(Value(serviceCode, "cTribMun"))), ("Código da NBS", FormatCode(Value(serviceCode, "cNBS"), 1, 4, 2, 2)), ("Local da Prestação / Sigla UF / País", Location(locationCode, Value(infNfse, "xLocPrestacao"), country)));
        y += 12.175;
        // Wrapped returns its height including one leading for the last line. Subtracting 8.5
        // makes y grow only by the extra lines: one line adds 0 and three lines add 17.
        y += c.Wrapped(natureza, 11.905511811024, y - 5.7223, 571.464716535432, 7, 8.5) - 8.5;
        c.Text("Descrição do Serviço", 11.905437007874, y + 5.627, 6, true);
        y += 13.352;
        // The description block advances y the same way as the nature line above.
        y += c.Wrapped(descricao, 11.905437007874, y, 571.464716535432, 7, 8.5) - 8.5;
        y += 6.222;
        BeginSection();
        // tribISSQN codes 1–4 map to the four options. The incidence place prefers cLocIncid and
        // otherwise uses the place of provision; no country is passed, so it prints "-".
        Section("TRIBUTAÇÃO MUNICIPAL (ISSQN)", ("Tipo de Tributação do ISSQN", Describe(Value(issqn, "tribISSQN"), "Operação Tributável", "Imunidade", "Exportação de Serviço", "Não Incidência")), ("Município / Sigla UF / País de Incidência do ISSQN", Location(First(Value(infNfse, "cLocIncid"), locationCode), Value(infNfse, "xLocIncid"))));
        Section(null, ("BC ISSQN", Money(values, "vBC")), ("Alíquota Aplicada", Percent(ratio)), ("Retenção do ISSQN", Describe(Value(issqn, "tpRetISSQN"), "Não Retido", "Retido pelo Tomador", "Retido pelo Intermediário")), ("ISSQN Apurado", Money(values, "vISSQN")));
        y += .5;
        BeginSection();
        // Social retentions add CSLL to PIS and COFINS, but PIS and COFINS count only when
        // tpRetPisCofins is "1".
        Section("TRIBUTAÇÃO FEDERAL (EXCETO CBS)", ("IRRF", Money(tribFed, "vRetIRRF")), ("Contribuição Previdenciária - Retida", Money(tribFed, "vRetCP")), ("Contribuições Sociais - Retidas", SocialRetentions(tribFed, pis)));
        Section(null, ("PIS - Débito Apuração Própria", Money(pis, "vPis")), ("COFINS - Débito Apuração Própria", Money(pis, "vCofins")), ("Descrição Contrib. Sociais - Retidas", RetentionDescription(Value(pis, "tpRetPisCofins"))));
        y += .5;
        BeginSection();
        Section("TRIBUTAÇÃO IBS/CBS", ("CST / cClassTrib", Text(Find(dpsIbs, "CST")) + " / " + Text(Find(dpsIbs, "cClassTrib"))), ("Indicador de Operação / Código IBGE Incidência / Município Incidência / Sigla UF", Text(Find(dpsIbs, "cIndOp")) + " / " + Text(ibsLocation) + " / " + Text(ibsMunicipality) + " / " + Text(ibsState)));
        // Missing amounts count as zero in this sum; for example, 10 + missing + 5 + 1.65 + 7.60
        // prints "R$ 24,25".
        Section(null, ("Exclusões e Reduções da Base de Cálculo", SumMoney(Value(Path(dpsValues, "vDescCondIncond"), "vDescIncond"), Find(ibs, "vCalcReeRepRes"), Value(values, "vISSQN"), Value(pis, "vPis"), Value(pis, "vCofins"))), ("Base de Cálculo Após Exclusões e Reduções", FindMoney(ibs, "vBC")), ("Red. Alíquota IBS / Red. Alíquota CBS", FindPercent(ibs, "pRedAliqUF") + " / " + FindPercent(ibs, "pRedAliqMun") + " / " + FindPercent(ibs, "pRedAliqCBS")), ("Alíquota - IBS UF / IBS Mun", FindPercent(ibs, "pIBSUF") + " / " + FindPercent(ibs, "pIBSMun")));
        Section(null, ("Alíq. Efetiva Municipal - IBS", FindPercent(ibs, "pAliqEfetMun")), ("Valor Apurado Municipal - IBS", FindMoney(ibs, "vIBSMun")), ("Alíq. Efetiva Estadual - IBS", FindPercent(ibs, "pAliqEfetUF")), ("Valor Apurado Estadual - IBS", FindMoney(ibs, "vIBSUF")));
        Section(null, ("Valor Total Apurado - IBS", FindMoney(ibs, "vIBSTot")), ("Alíquota - CBS", FindPercent(ibs, "pCBS")), ("Alíquota Efetiva - CBS", FindPercent(ibs, "pAliqEfetCBS")), ("Valor Total Apurado - CBS", FindMoney(ibs, "vCBS")));
        y += .5;
        // Shades the fourth column of the second total row, where the net value plus IBS/CBS
        // appears; it is painted first so the text overlays it.
        c.Fill(442.204724409448, y + 19.0742, Column, 19.0742);
        BeginSection();
        Section("VALOR TOTAL DA NFS-e", ("VALOR DA OPERAÇÃO / SERVIÇO", Money(Path(dpsValues, "vServPrest"), "vServ")), ("Desconto Incondicionado", Money(Path(dpsValues, "vDescCondIncond"), "vDescIncond")), ("Desconto Condicionado", Money(Path(dpsValues, "vDescCondIncond"), "vDescCond")));
        // A missing vTotNF prints "R$ 0,00" rather than "-".
        Section(null, ("Total das Retenções (ISSQN / Federais)", Money(values, "vTotalRet")), ("VALOR LÍQUIDO DA NFS-e", Money(values, "vLiq")), ("Total do IBS/CBS", SumMoney(Find(ibs, "vIBSTot"), Find(ibs, "vCBS"))), ("VALOR LÍQUIDO DA NFS-e + IBS/CBS", MoneyValue(First(Find(ibs, "vTotNF"), "0"))));
        y += .5;
        BeginSection();
        // The header is drawn by hand because this block has no fields for Section.
        FlushSeparator();
        c.Text("INFORMAÇÕES COMPLEMENTARES", 11.905511811024, y + 6.5655, 7, true);
        var totals = Path(dpsValues, "trib", "totTrib");
        // For each sphere, TotalTax prints the amount when it parses, else the percentage, else
        // "-".
        var supplementary = "Totais aproximados dos Tributos cfe. Lei n° 12.741/2012: " + $"Federais: {TotalTax(totals, "Fed")}; Estaduais: {TotalTax(totals, "Est")}; Municipais: {TotalTax(totals, "Mun")};";
        var providerComplement = Find(Path(infDps, "serv", "infoCompl"), "xInfComp");
        // The provider's complement goes first, on its own line, because Wrapped splits paragraphs
        // on "\n".
        if (!string.IsNullOrWhiteSpace(providerComplement)) supplementary = providerComplement + "\n" + supplementary;
        // BottomStaticY is the lowest point the text may reach; the receipt strip starts just
        // below it at BottomReceiptY.
        const double BottomStaticY = 792, BottomReceiptY = 796.304;
        // Wrapped draws the text while it measures it, so the block is already on the page when
        // the check runs. Overflow throws before anything is saved.
        if (y + 26.678 + c.Wrapped(supplementary, 11.905437007874, y + 26.678, 571.464716535432, 7, 8.5) > BottomStaticY) {
            throw new InvalidDataException("As informações do DANFSe excedem a área de impressão; revise a paginação antes de imprimir.");
        }
        // Three receipt boxes are drawn, and the last one spans two columns.
        for (var box = 0; box < 3; box++)
        {
            c.Receipt(9.004 + box * Column, BottomReceiptY, box == 2 ? 2 * Column : Column, 20.074);
        }
        c.Text("DATA CIENTIFICAÇÃO:", 12.9055, BottomReceiptY + 5.628, 6, true);
        c.Text("IDENTIFICAÇÃO E ASSINATURA", 157.4725, BottomReceiptY + 5.628, 6, true);
        c.Text("N° NFS-e / CHAVE NFS-e", 302.0395, BottomReceiptY + 5.628, 6, true);
        c.Text(Text(number) + " / " + Text(keyValue), 302.0395, BottomReceiptY + 13.352, 7);
        var isHomologation = environment == "2";
        // A watermark passed by the caller always replaces the resolved one.
        var effectiveWatermark = watermark ?? ResolveWatermark(isHomologation, cancelled, note);
        // Drawn last so it lies over all other content.
        if (!string.IsNullOrWhiteSpace(effectiveWatermark)) c.Watermark(effectiveWatermark, isHomologation);
        // Must run before Save so the SVG gets its closing tag and the graphics context is
        // released.
        c.Close();
        // Save's second argument leaves the memory stream open so ToArray can read it.
        using var ms = new MemoryStream(); document.Save(ms, false);
        return (ms.ToArray(), c.Svg);
    }

    /// <summary>
    /// In homologation the text comes from HomologationWatermark.Resolve, and the note counts as
    /// sent unless Enviada is explicitly false. In production, cancellation wins over an unsent
    /// note, and a sent, active note gets no watermark.
    /// </summary>
    private static string ResolveWatermark(bool homologation, bool cancelled, NotaImpresso? note)
        => homologation
            ? HomologationWatermark.Resolve("NFS-e", true, note?.Enviada != false, cancelled)
            : cancelled ? "CANCELADA" : note?.Enviada == false ? "NFe NÃO ENVIADA" : null;

    /// <summary>
    /// Converts the print data into the same XML consumed by the official
    /// NFS-e print path.
    /// </summary>
    private static string CreatePreviewXml(NationalPrintData? data)
    {
        // Any other missing part of the data is allowed and simply produces empty elements.
        if (data?.Nota == null) throw new InvalidOperationException("Dados da nota indisponíveis para a prévia do DANFSe.");
        var n = data.Nota; var env = data.Envio; var prestador = data.Prestador; var tom = data.Tomador; var serv = data.Servico; var val = data.Valores; var ibs = data.IBSCBS;
        // Each provider field takes the Envio override when it is not null and otherwise the
        // Prestador record; an empty string in Envio still wins.
        var provider = new TomadorImpresso { Documento = prestador?.Documento, InscricaoMunicipal = env?.IMPrestador ?? prestador?.InscricaoMunicipal, RazaoSocial = env?.NomePrestador ?? prestador?.RazaoSocial, Telefone = env?.TelefonePrestador ?? prestador?.Telefone, Email = env?.EmailPrestador ?? prestador?.Email, Logradouro = env?.LogradouroPrestador ?? prestador?.Logradouro, Numero = env?.NumeroPrestador ?? prestador?.Numero, Complemento = env?.ComplementoPrestador ?? prestador?.Complemento, Bairro = env?.BairroPrestador ?? prestador?.Bairro, CEP = env?.CEPPrestador ?? prestador?.CEP, CodigoMunicipio = env?.MunicipioPrestador ?? prestador?.CodigoMunicipio };
        // The Id is added with the "NFS" prefix only for a valid 50-digit key, which Render strips
        // again; a null attribute is ignored by XElement.
        var infNfse = new XElement("infNFSe", env?.Chave?.Length == 50 && env.Chave.All(char.IsAsciiDigit) ? new XAttribute("Id", "NFS" + env.Chave) : null,
            E("xLocEmi", env?.LocalEmissao), E("ambGer", env?.AmbienteGerador),
            E("nNFSe", env?.NumeroNFSe), E("dhProc", env?.DataProcessamentoFiscal), E("cStat", env?.CodigoSituacao),
            PartyElement("emit", provider, true),
            new XElement("valores", E("vBC", env?.BaseISS), E("pAliqAplic", env?.AliquotaAplicada ?? val?.AliquotaISSQN), E("vISSQN", env?.ValorISS), E("vTotalRet", env?.TotalRetencoes), E("vLiq", env?.ValorLiquido)),
            new XElement("IBSCBS", E("cLocalidadeIncid", First(env?.IBSCBS_cLocalidadeIncid, val?.MunicipioIncidencia)), E("xLocalidadeIncid", First(env?.IBSCBS_xLocalidadeIncid, City(val?.MunicipioIncidencia).Name)), E("UF", City(First(env?.IBSCBS_cLocalidadeIncid, val?.MunicipioIncidencia)).State), E("vBC", env?.IBSCBS_vBC ?? ibs?.BaseCalculo), E("vIBSUF", env?.IBSCBS_vIBSUF ?? ibs?.ValorIBSUF), E("vIBSMun", env?.IBSCBS_vIBSMun ?? ibs?.ValorIBSMunicipio), E("vIBSTot", env?.IBSCBS_vIBSTot), E("vCBS", env?.IBSCBS_vCBS ?? ibs?.ValorCBS), E("vTotNF", env?.IBSCBS_vTotNF), E("pIBSUF", env?.IBSCBS_pIBSUF ?? ibs?.AliquotaIBSUF), E("pIBSMun", env?.IBSCBS_pIBSMun ?? ibs?.AliquotaIBSMunicipio), E("pCBS", env?.IBSCBS_pCBS ?? ibs?.AliquotaCBS), E("pRedAliqUF", env?.IBSCBS_pRedAliqUF), E("pRedAliqMun", env?.IBSCBS_pRedAliqMun), E("pRedAliqCBS", env?.IBSCBS_pRedAliqCBS), E("pAliqEfetUF", env?.IBSCBS_pAliqEfetUF), E("pAliqEfetMun", env?.IBSCBS_pAliqEfetMun), E("pAliqEfetCBS", env?.IBSCBS_pAliqEfetCBS), E("vCalcReeRepRes", env?.IBSCBS_vCalcReeRepRes)),
            E("xLocPrestacao", env?.LocalPrestacao), E("cLocIncid", First(env?.MunicipioIncidencia, val?.MunicipioIncidencia)), E("xLocIncid", env?.LocalIncidencia),
            E("xTribNac", env?.TributacaoNacional), E("xTribMun", First(env?.TributacaoMunicipal, n.NaturezaOperacao)),
            new XElement("infDPS", E("cLocEmi", n.CodigoMunicipioEmissao), E("tpAmb", n.Ambiente), E("nDPS", n.Numero), E("serie", n.Serie), E("dCompet", n.Competencia), E("dhEmi", n.DataEmissao), E("tpEmit", n.TipoEmitente), E("finNFSe", ibs?.FinalidadeNFSe ?? 0),
                new XElement("prest", E("CNPJ", prestador?.Documento), E("IM", prestador?.InscricaoMunicipal), new XElement("regTrib", E("opSimpNac", prestador?.OpcaoSimplesNacional), E("regApTribSN", prestador?.RegimeApuracaoTributosSN))),
                PartyElement("toma", tom, false),
                new XElement("serv", new XElement("cServ", E("cTribNac", serv?.CodigoTributacaoNacional), E("cTribMun", serv?.CodigoTributacaoMunicipal), E("cNBS", serv?.CodigoNBS)), new XElement("locPrest", string.IsNullOrWhiteSpace(serv?.CodigoPaisPrestacao) ? E("cLocPrestacao", serv?.CodigoMunicipioPrestacao) : E("cPaisPrestacao", serv.CodigoPaisPrestacao)), E("xDescServ", data.EffectiveServiceDescription()), new XElement("infoCompl", E("xInfComp", data.Informacoes?.InformacoesComplementares))),
                new XElement("valores", new XElement("vServPrest", E("vServ", val?.ValorServico)), new XElement("vDescCondIncond", E("vDescIncond", val?.DescontoIncondicionado), E("vDescCond", val?.DescontoCondicionado)), new XElement("trib", new XElement("tribMun", E("tribISSQN", val?.TributacaoISSQN), E("tpRetISSQN", val?.TipoRetencaoISSQN)), new XElement("tribFed", E("vRetIRRF", val?.RetencaoIR), E("vRetCP", val?.RetencaoCP), E("vRetCSLL", val?.RetencaoCSLL), new XElement("piscofins", E("vPis", val?.ValorPIS), E("vCofins", val?.ValorCOFINS), E("tpRetPisCofins", val?.TipoRetencaoPISCOFINS))), new XElement("totTrib", E("vTotTribFed", val?.TotalTributosFederais), E("vTotTribEst", val?.TotalTributosEstaduais), E("vTotTribMun", val?.TotalTributosMunicipais)))),
                new XElement("IBSCBS", E("CST", ibs?.CST), E("cClassTrib", ibs?.CodigoClassificacaoTributaria), E("cIndOp", ibs?.CodigoIndicadorOperacao), PartyElement("dest", data.Destinatario, false)),
                PartyElement("interm", data.Intermediario, false)));
        // The NFSe wrapper matches the authorized layout, where Render finds infNFSe by searching
        // descendants.
        return new XElement("NFSe", infNfse).ToString(SaveOptions.DisableFormatting);

        // A null party yields a null element, which LINQ to XML leaves out, so Render prints that
        // party as unidentified.
        static XElement PartyElement(string name, TomadorImpresso party, bool provider = false)
            => party == null ? null : new XElement(name, E("CNPJ", party.Documento), E("IM", party.InscricaoMunicipal), E("fone", party.Telefone), E("xNome", party.RazaoSocial), E("email", party.Email), AddressElement(provider ? "enderNac" : "end", party));

        // The UF is derived from the municipality lookup; unknown codes give "-".
        static XElement AddressElement(string name, TomadorImpresso party)
            => new(name, E("cMun", party?.CodigoMunicipio), E("UF", City(party?.CodigoMunicipio).State), E("CEP", party?.CEP), E("xLgr", party?.Logradouro), E("nro", party?.Numero), E("xCpl", party?.Complemento), E("xBairro", party?.Bairro));
    }

    /// <summary>
    /// Dates with an offset use the round-trip "O" format, plain dates keep only the day, and
    /// decimals use invariant text such as "1234.5". Null becomes an empty element, which later
    /// helpers treat as blank.
    /// </summary>
    private static XElement E(string name, object? value)
        => new(name, value switch { DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture), DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), decimal d => d.ToString(CultureInfo.InvariantCulture), _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty });
    /// <summary>
    /// Finds the first direct child by local name, ignoring namespaces; a null parent gives null.
    /// </summary>
    private static XElement Child(XElement p, string name) => p?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// Once a step is missing, every later step also yields null.
    /// </summary>
    private static XElement Path(XElement p, params string[] names) { foreach (var name in names) p = Child(p, name); return p; }
    private static string Value(XElement p, string name) => Child(p, name)?.Value;
    /// <summary>
    /// Unlike Child, this searches all descendants and returns the first match in document order.
    /// </summary>
    private static string Find(XElement p, string name) => p?.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
    /// <summary>
    /// Returns null when every value is null, empty or whitespace.
    /// </summary>
    private static string First(params string[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
    private static string Text(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
    /// <summary>
    /// Non-numeric values pass through Text unchanged, or as "-" when blank.
    /// </summary>
    private static string TrimNumber(string s) => long.TryParse(s, out var n) ? n.ToString(CultureInfo.InvariantCulture) : Text(s);
    // Municipality lookup built once from the embedded list.
    private static readonly Lazy<Dictionary<string, (string Name, string State)>> Cities = new(() => JArray.Parse(Utils.MunicipiosJson).GroupBy(x => (string)x["Codigo"]).ToDictionary(x => x.Key, x => ((string)x.First()["Nome"], (string)x.First()["UFSigla"])));
    /// <summary>
    /// Null or unknown codes give ("-", "-") instead of throwing.
    /// </summary>
    private static (string Name, string State) City(string code) => code != null && Cities.Value.TryGetValue(code, out var city) ? city : ("-", "-");
    /// <summary>
    /// The state always comes from the lookup; a missing country prints "-".
    /// </summary>
    private static string Location(string code, string name, string country = null) => First(name, City(code).Name) + " / " + City(code).State + " / " + Text(country);
    /// <summary>
    /// The parsed value keeps its own offset when formatted; text that cannot be parsed prints "-".
    /// </summary>
    private static string Date(string s, bool time = false) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v.ToString(time ? "dd/MM/yyyy HH:mm:ss" : "dd/MM/yyyy", Br) : "-";
    /// <summary>
    /// Code n selects option n - firstCode among at most four. For example, with firstCode 1, "3"
    /// picks c; codes outside the range, non-numeric codes and null options print "-".
    /// </summary>
    private static string Describe(string code, string a, string b = null, string c = null, string d = null, int firstCode = 1) => int.TryParse(code, out var n) && n - firstCode is >= 0 and < 4 ? Text(new[] { a, b, c, d }[n - firstCode]) : "-";
    /// <summary>
    /// For example, "1234.5" becomes "R$ 1.234,50"; unparseable or missing values print "-".
    /// </summary>
    private static string MoneyValue(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? "R$ " + n.ToString("N2", Br) : "-";
    private static string Money(XElement p, string n) => MoneyValue(Value(p, n));
    private static string FindMoney(XElement p, string n) => MoneyValue(Find(p, n));
    /// <summary>
    /// The number is printed as given, not multiplied, so "2.5" becomes "2,50%".
    /// </summary>
    private static string Percent(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString("0.00", Br) + "%" : "-";
    private static string DecimalText(decimal? value) => value?.ToString(CultureInfo.InvariantCulture);
    private static string Percentage(XElement p, string n) => Percent(Value(p, n));
    private static string FindPercent(XElement p, string n) => Percent(Find(p, n));
    // Treat a missing optional value as zero.
    private static string SumMoney(params string[] values) => "R$ " + values.Sum(x => decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0).ToString("N2", Br);
    /// <summary>
    /// Prints "-" only when both the CSLL value and the PIS/COFINS retention type are missing.
    /// </summary>
    private static string SocialRetentions(XElement f, XElement p) => Value(f, "vRetCSLL") != null || Value(p, "tpRetPisCofins") != null ? SumMoney(Value(f, "vRetCSLL"), Value(p, "tpRetPisCofins") == "1" ? Value(p, "vPis") : null, Value(p, "tpRetPisCofins") == "1" ? Value(p, "vCofins") : null) : "-";
    /// <summary>
    /// Retention type codes start at 0.
    /// </summary>
    private static string RetentionDescription(string value) => Describe(value, "PIS/COFINS/CSLL Não Retidos", "PIS/COFINS Retidos", firstCode: 0);
    /// <summary>
    /// The element names are built from the type suffix, for example vTotTribFed or pTotTribFed.
    /// </summary>
    private static string TotalTax(XElement p, string type) => First(MoneyValue(Find(p, "vTotTrib" + type)) == "-" ? null : MoneyValue(Find(p, "vTotTrib" + type)), Percent(Find(p, "pTotTrib" + type)));
    /// <summary>
    /// Only values with exactly eight digits are reformatted, so "12345678" becomes "12.345-678";
    /// anything else is printed as given.
    /// </summary>
    private static string FormatZip(string s) { var digits = new string((s ?? "").Where(char.IsAsciiDigit).ToArray()); return digits.Length != 8 ? Text(s) : digits[..2] + "." + digits.Substring(2, 3) + "-" + digits[5..]; }
    /// <summary>
    /// Blank documents and documents flagged as an unidentified customer print "-" instead of a
    /// masked value.
    /// </summary>
    private static string FormatDocument(string s) => string.IsNullOrWhiteSpace(s) || AuthorizedNfseAmounts.IsUnidentifiedCustomer(s) ? "-" : Text(Utils.MascaraDocumento(s));
    /// <summary>
    /// Ten or eleven digits are grouped from the end, so "12345678901" becomes "(12) 34567-8901";
    /// other lengths are printed as given.
    /// </summary>
    private static string Phone(string value) { var digits = new string((value ?? "").Where(char.IsAsciiDigit).ToArray()); return digits.Length is 10 or 11 ? "(" + digits[..2] + ") " + digits[2..^4] + "-" + digits[^4..] : Text(value); }
    /// <summary>
    /// Codes are split only when their length equals the sum of the widths; otherwise they are
    /// printed raw.
    /// </summary>
    private static string FormatCode(string s, params int[] widths) { if (s == null || s.Length != widths.Sum()) return Text(s); int offset = 0; return string.Join(".", widths.Select(w => { var part = s.Substring(offset, w); offset += w; return part; })); }
    /// <summary>
    /// Resources are looked up under the "SyriVia.Assets." prefix and copied fully into memory.
    /// </summary>
    private static byte[] Resource(string name) { using var stream = typeof(NationalDanfseDocument).Assembly.GetManifestResourceStream("SyriVia.Assets." + name) ?? throw new InvalidOperationException("Recurso do DANFSe não encontrado: " + name); using var memory = new MemoryStream(); stream.CopyTo(memory); return memory.ToArray(); }

    /// <summary>Geometry and SVG state for one A4 DANFSe page.</summary>
    private sealed class Canvas : IDisposable
    {
        private readonly XGraphics graphics;
        /// <summary>
        /// Fonts are cached by size and weight so each combination is created once per canvas.
        /// </summary>
        private readonly Dictionary<(double Size, bool Bold), XFont> fonts = new();
        /// <summary>
        /// The root uses the same 595 × 842 viewBox as the PDF page, so every coordinate is written
        /// unchanged.
        /// </summary>
        private readonly StringBuilder svg = new(@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 595 842"" class=""national-danfse-page"" role=""img"" aria-label=""DANFSe v2.0"">");
        private bool closed;
        public string Svg => svg.ToString();
        public Canvas(PdfPage page) => graphics = XGraphics.FromPdfPage(page);
        /// <summary>
        /// Formats numbers with up to four decimals and no trailing zeros.
        /// </summary>
        private static string N(double n) => n.ToString("0.####", CultureInfo.InvariantCulture);
        private XFont Font(double size, bool bold) => fonts.TryGetValue((size, bold), out var f) ? f : fonts[(size, bold)] = new XFont("ValbeVo DANFSe", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        /// <summary>
        /// The PDF and the SVG both receive the possibly shortened text, but the SVG names common
        /// system fonts instead of the embedded one.
        /// </summary>
        public void Text(string text, double x, double baseline, double size = 7, bool bold = false, double width = double.MaxValue)
        {
            text ??= "-"; var f = Font(size, bold); var measured = graphics.MeasureString(text, f);
            // Removes characters until the text plus "..." fits, then cuts back to the last space
            // so whole words are kept. For example, "Rua das Flores" might become "Rua das ...".
            if (measured.Width > width) { while (text.Length > 0 && (measured = graphics.MeasureString(text + "...", f)).Width > width) text = text[..^1]; var cut = text.LastIndexOf(' '); text = (cut > 0 ? text[..(cut + 1)] : text) + "..."; }
            var cursor = x;
            // Each word is placed on its own and the cursor moves by the measured width of the
            // word plus a space; hyphenated words are drawn fragment by fragment, each keeping its
            // hyphen.
            foreach (var word in text.Split(' '))
            {
                var wordCursor = cursor;
                var parts = word.Split('-');
                for (var fragment = 0; fragment < parts.Length; fragment++)
                {
                    var part = parts[fragment] + (fragment < parts.Length - 1 ? "-" : "");
                    graphics.DrawString(part, f, XBrushes.Black, wordCursor, baseline, XStringFormats.BaseLineLeft);
                    wordCursor += graphics.MeasureString(part, f).Width;
                }
                cursor += graphics.MeasureString(word + " ", f).Width;
            }
            svg.Append($@"<text x=""{N(x)}"" y=""{N(baseline)}"" font-family=""{(bold ? "Arial" : "Microsoft Sans Serif")}"" font-size=""{N(size)}""{(bold ? " font-weight=\"bold\"" : "")}>{System.Security.SecurityElement.Escape(text)}</text>");
        }
        /// <summary>
        /// Centers within width. No width limit is passed, so text wider than width starts left of
        /// x instead of being shortened.
        /// </summary>
        public void Center(string s, double x, double baseline, double width, double size, bool bold = false)
        { var f = Font(size, bold); Text(s, x + (width - graphics.MeasureString(s, f).Width) / 2, baseline, size, bold); }

        /// <summary>Draws wrapped text and returns the height used.</summary>
        public double Wrapped(string s, double x, double baseline, double width, double size, double leading)
        { double used = 0; foreach (var paragraph in TextValue(s).Replace("\r", "").Split('\n')) { var line = ""; foreach (var word in paragraph.Split(' ')) { var candidate = line.Length == 0 ? word : line + " " + word; if (line.Length > 0 && graphics.MeasureString(candidate, Font(size, false)).Width > width) { Text(line, x, baseline + used, size); used += leading; line = word; } else line = candidate; while (line.Length > 1 && graphics.MeasureString(line, Font(size, false)).Width > width) { var cut = line.Length - 1; while (cut > 1 && graphics.MeasureString(line[..cut], Font(size, false)).Width > width) cut--; Text(line[..cut], x, baseline + used, size); used += leading; line = line[cut..]; } } Text(line, x, baseline + used, size); used += leading; } return used; }
        private static string TextValue(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
        /// <summary>
        /// Spans from the left margin to the right edge, four columns wide.
        /// </summary>
        public void Line(double y) { const double Width = 0.5; graphics.DrawLine(new XPen(XColors.Black, Width), 8.503937007874, y, 586.771653543306, y); svg.Append($@"<path d=""M{N(Left)} {N(y)}H{N(586.771653543306)}"" stroke=""black"" stroke-width=""{N(Width)}""/>"); }
        public void Box(double x, double y, double w, double h, double thickness) { graphics.DrawRectangle(new XPen(XColors.Black, thickness), x, y, w, h); svg.Append($@"<rect x=""{N(x)}"" y=""{N(y)}"" width=""{N(w)}"" height=""{N(h)}"" fill=""none"" stroke=""black"" stroke-width=""{N(thickness)}""/>"); }
        /// <summary>
        /// Draws the two sides plus top and bottom edges that are raised half a point and extended
        /// half a point on each side.
        /// </summary>
        public void Receipt(double x, double y, double w, double h) { var pen = new XPen(XColors.Black, 1); graphics.DrawLine(pen, x, y, x, y + h); graphics.DrawLine(pen, x + w, y, x + w, y + h); graphics.DrawLine(pen, x - .5, y - .5, x + w + .5, y - .5); graphics.DrawLine(pen, x - .5, y + h - .5, x + w + .5, y + h - .5); svg.Append($@"<path d=""M{N(x)} {N(y)}v{N(h)}M{N(x + w)} {N(y)}v{N(h)}M{N(x - .5)} {N(y - .5)}h{N(w + 1)}M{N(x - .5)} {N(y + h - .5)}h{N(w + 1)}"" stroke=""black"" stroke-width=""1""/>"); }
        public void Fill(double x, double y, double w, double h) { graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(242, 242, 242)), x, y, w, h); svg.Append($@"<rect x=""{N(x)}"" y=""{N(y)}"" width=""{N(w)}"" height=""{N(h)}"" fill=""#f2f2f2""/>"); }
        /// <summary>
        /// The SVG embeds the bytes as a PNG data URI; both callers pass PNG data.
        /// </summary>
        public void Image(byte[] bytes, double x, double y, double w, double h)
        { using var stream = new MemoryStream(bytes); using var image = XImage.FromStream(stream); graphics.DrawImage(image, x, y, w, h); svg.Append($@"<image x=""{N(x)}"" y=""{N(y)}"" width=""{N(w)}"" height=""{N(h)}"" href=""data:image/png;base64,{Convert.ToBase64String(bytes)}""/>"); }
        public void Qr(QRCodeData code, double x, double y, double size)
        {
            // Skips the first and last two rows and columns of the module matrix and scales each
            // module to 10 × 10 pixels. Every pixel row starts with a filter byte of zero,
            // followed by three bytes per pixel; a 33-module matrix gives 290 px and 871 bytes per
            // row.
            var moduleSize = 10; var side = (code.ModuleMatrix.Count - 4) * moduleSize; var rgb = new byte[side * (side * 3 + 1)];
            // Dark modules become black (0) and light modules white (255) in all three channels.
            for (var row = 0; row < side; row++) for (var column = 0; column < side; column++) { var value = code.ModuleMatrix[row / moduleSize + 2][column / moduleSize + 2] ? (byte)0 : (byte)255; var offset = row * (side * 3 + 1) + 1 + column * 3; rgb[offset] = rgb[offset + 1] = rgb[offset + 2] = value; }
            // Writes one PNG chunk: a big-endian length, the type, the data, and then the CRC-32
            // that PNG requires over type and data.
            using var png = new MemoryStream(); void Chunk(string name, byte[] data) { var length = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, data.Length); png.Write(length); var type = Encoding.ASCII.GetBytes(name); png.Write(type); png.Write(data); uint crc = 0xffffffff; foreach (var b in type.Concat(data)) { crc ^= b; for (var i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320); } BinaryPrimitives.WriteUInt32BigEndian(length, ~crc); png.Write(length); }
            // After the PNG signature, IHDR declares an 8-bit RGB truecolor image; the remaining
            // header bytes stay zero.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); var ihdr = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(ihdr, side); BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), side); ihdr[8] = 8; ihdr[9] = 2; Chunk("IHDR", ihdr);
            // The zlib stream must be disposed before data is read so all compressed bytes are
            // flushed; leaveOpen keeps data usable.
            using (var data = new MemoryStream()) { using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true)) zlib.Write(rgb); Chunk("IDAT", data.ToArray()); }
            // The PNG is drawn scaled to a size × size square.
            Chunk("IEND", Array.Empty<byte>()); Image(png.ToArray(), x, y, size, size);
        }
        public void Watermark(string value, bool homologation)
        {
            // Drawing happens around the page center rotated by -14 degrees. The saved state is
            // restored afterwards so the transform does not affect later drawing.
            var lines = value.Split('\n'); var state = graphics.Save(); graphics.TranslateTransform(297.5, 421); graphics.RotateTransform(-14);
            // Translucent red with alpha 64; homologation uses larger type and line spacing.
            var font = Font(homologation ? 30.120 : 24, true); var brush = new XSolidBrush(XColor.FromArgb(64, 170, 0, 0)); var height = homologation ? 33.132 : 28;
            // Lines are centered on the origin; with two lines and a 28-point height, the offsets
            // are -14 and +14.
            for (var i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, brush, 0, (i - (lines.Length - 1) / 2.0) * height, XStringFormats.Center);
            graphics.Restore(state); var size = homologation ? "40.16" : "32";
            svg.Append(@"<text x=""297.5"" y=""421"" text-anchor=""middle"" transform=""rotate(-14 297.5 421)"" fill=""#aa0000"" opacity=""0.25"" font-family=""Arial, Helvetica, sans-serif"" font-size=""" + size + @""" font-weight=""bold"">");
            for (var i = 0; i < lines.Length; i++) if (homologation) { var y = 421.0 + (i - (lines.Length - 1) / 2.0) * height; svg.Append($@"<tspan x=""297.5"" y=""{N(y)}"">{System.Security.SecurityElement.Escape(lines[i])}</tspan>"); } else { var dy = (i - (lines.Length - 1) / 2.0) * 37.3333333333333; svg.Append($@"<tspan x=""297.5"" dy=""{N(dy)}"">{System.Security.SecurityElement.Escape(lines[i])}</tspan>"); }
            svg.Append("</text>");
        }
        /// <summary>
        /// Idempotent: the closing tag is appended once and the graphics are disposed once, so Svg
        /// should be read only after Close.
        /// </summary>
        public void Close() { if (closed) return; closed = true; svg.Append("</svg>"); graphics.Dispose(); }
        public void Dispose() => Close();
    }
}
