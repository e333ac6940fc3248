/*
 * Wraps an authorized national NFS-e XML into an HTML page that carries two things: a rendered SVG
 * of the DANFSe for display, and the matching PDF embedded as base64 in a meta tag. Render checks
 * the XML against the remittance's identity before building anything. ReadNativePdf later pulls
 * the PDF back out of that HTML, and NotaFiscalService.RenderHtmlToPdf tries it before any
 * HTML-to-PDF conversion. Both XML checks go through Parse.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Services.Billet;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios
{
    public static class NationalMonthlyPrint
    {
        /// <summary>
        /// Render writes this exact prefix, and ReadNativePdf searches for the same text, so the
        /// two must stay identical or the embedded PDF is never found.
        /// </summary>
        private const string PdfMarker = "<meta name=\"syncnfe-national-pdf\" content=\"";

        /// <summary>
        /// Matches by local name only, so an infNFSe element in any namespace counts; malformed XML
        /// makes Parse throw instead of returning false.
        /// </summary>
        public static bool IsNational(string xml)
            => !string.IsNullOrWhiteSpace(xml) && Parse(xml).Descendants().Any(x => x.Name.LocalName == "infNFSe");

        public static string Render(NFSeCampinas_RPSRemessa remittance, NFSeCampinas_RPSRetorno returned)
        {
            // Throws when either the return record or its authorized XML is null.
            var xml = returned?.XmlAutorizado ?? throw new InvalidOperationException("XML Nacional autorizado não encontrado.");
            var amounts = AuthorizedNfseAmounts.ParseForFiscalPersistence(xml);
            // The competence date falls back to the date part of the RPS emission date when it is
            // missing.
            amounts.ValidateIdentity(remittance.CPFCNPJPrestador, remittance.CPFCNPJTomador, remittance.NumeroRPS,
                remittance.SerieRPS, remittance.CompetenciaFaturamento ?? remittance.DataEmissaoRPS.Date);
            var document = NationalDanfseDocument.Render(xml, remittance.Cancelada, remittance.TipoAmbiente);
            var netAfterIssRetention = AuthorizedNfseAmounts.NationalMonthlyNet(xml);
            // The note starts empty when the amount is withheld; a mismatch between the two net
            // values then appends the divergence text, formatted in pt-BR (for example 1234.5 as
            // "1.234,50").
            var note = amounts.Withheld ? "" : "Não destacado no XML";
            if (netAfterIssRetention != amounts.Net)
                note += " Divergência no retorno fiscal: líquido recebido " + amounts.Net.ToString("N2", new System.Globalization.CultureInfo("pt-BR")) + "; valor após a retenção de ISS " + netAfterIssRetention.ToString("N2", new System.Globalization.CultureInfo("pt-BR")) + ". XML autorizado preservado.";
            // The note is escaped and placed in a hidden aside, so it stays in the markup without
            // showing on the page.
            return "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"/>" +
                "<meta name=\"syncnfe-national-pdf\" content=\"" + Convert.ToBase64String(document.Pdf) + "\"/>" +
                "<title>DANFSe Nacional</title>" +
                "<style>html,body{margin:0;background:white}svg{display:block;width:210mm;height:297mm;margin:auto}@page{size:A4;margin:0}</style></head><body data-layout=\"nfse-nacional-mensal\">" +
                document.Svg + "<aside hidden>" + SecurityElement.Escape(note) + "</aside></body></html>";
        }

        public static byte[] ReadNativePdf(string html)
        {
            if (html is null) return null;
            var i = html.IndexOf(PdfMarker, StringComparison.Ordinal);
            if (i < 0) return null;
            i += PdfMarker.Length;
            var end = html.IndexOf('"', i);
            // Rejects an empty payload and any payload over 20,000,000 base64 characters before
            // decoding it.
            if (end <= i || end - i > 20000000) throw new InvalidDataException("PDF do DANFSe inválido.");
            var pdf = Convert.FromBase64String(html[i..end]);
            // The decoded bytes must begin with the "%PDF-" header, otherwise the data is refused.
            if (pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8)) throw new InvalidDataException("PDF do DANFSe inválido.");
            return pdf;
        }

        private static XDocument Parse(string xml)
        {
            // Rejects DTDs, resolves no external resources, and caps the input at 10,000,000
            // characters.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10000000 });
            return XDocument.Load(reader);
        }
    }
}
