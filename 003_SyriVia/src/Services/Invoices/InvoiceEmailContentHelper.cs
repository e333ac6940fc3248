/*
 * Builds the HTML content and the XML attachment for e-mails that carry fiscal documents.
 * CreateXmlAttachment first looks on disk for the saved XML through ResolveXmlPath, which crosses
 * search roots, candidate file names and folder layouts. When nothing is found it falls back to
 * the caller's XmlDocument. The body builders produce 560-pixel table fragments: title, intro
 * sentence, optional homologation notice, a label/value data table, an attachment note and a
 * footer note. BuildStandardEmailLayout then wraps such a fragment in a full page with an optional
 * logo. Shared helpers format CNPJ/CPF numbers, currency and titles, and HTML-encode caller values
 * except labels and text passed explicitly as markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using SyriVia.Services.XmlFiscal;

namespace SyriVia.Services.Invoices;

/// <summary>
/// Keeps no fields, so every result depends only on the arguments and on the files present on disk.
/// </summary>
public static class InvoiceEmailContentHelper
{
    /// <summary>
    /// Returns an XML attachment for a fiscal document, or null when no saved file is found and the
    /// fallback document has no content. A saved file is preferred over fallbackDocument.
    /// fallbackFileName is both an extra name to search for and the attachment name in the fallback
    /// case. Callers must check for null before adding the result to a message.
    /// </summary>
    public static Attachment CreateXmlAttachment(
        XmlFiscalModelo modelo,
        string cnpj,
        string chave,
        System.Xml.XmlDocument fallbackDocument,
        string fallbackFileName,
        string contentRootPath = null,
        IEnumerable<string> extraSearchRoots = null,
        Action<string> log = null)
    {
        // CNPJ and access key are reduced to digits so masked input such as "12.345.678/0001-90"
        // matches folder and file names like "12345678000190".
        var normalizedCnpj = OnlyDigits(cnpj);
        var normalizedChave = OnlyDigits(chave);

        var xmlPath = ResolveXmlPath(
            modelo,
            normalizedCnpj,
            normalizedChave,
            fallbackFileName,
            contentRootPath,
            extraSearchRoots);

        // Reads the whole file into memory, and the attachment keeps the saved file's own name.
        if (!string.IsNullOrWhiteSpace(xmlPath) && File.Exists(xmlPath))
        {
            var fileName = Path.GetFileName(xmlPath);
            var bytes = File.ReadAllBytes(xmlPath);
            log?.Invoke($"XML fiscal localizado para e-mail: {xmlPath}");
            return CreateAttachment(bytes, fileName);
        }

        // A null document, or one whose OuterXml is blank, yields no attachment rather than an
        // empty file.
        var fallbackXml = fallbackDocument != null ? fallbackDocument.OuterXml : null;
        if (string.IsNullOrWhiteSpace(fallbackXml))
            return null;

        var finalFileName = ResolveFallbackFileName(modelo, normalizedChave, fallbackFileName);
        log?.Invoke($"XML fiscal salvo nao localizado; usando XML recebido no callback para {finalFileName}.");

        // The serialized document is encoded as UTF-8 to match the charset declared in
        // CreateAttachment.
        return CreateAttachment(Encoding.UTF8.GetBytes(fallbackXml), finalFileName);
    }

    /// <summary>
    /// Builds the inner HTML for an authorized invoice, or a cancelled one when cancelada is true;
    /// the result is meant to be passed as bodyHtml to BuildStandardEmailLayout. Blank arguments
    /// become defaults or show as "Nao informado" in the data table, and caller values are
    /// HTML-encoded. valorTotal is inserted as given, so it should already be formatted, for
    /// example with FormatCurrency.
    /// </summary>
    public static string BuildAuthorizedInvoiceBody(
        string invoiceLabel,
        string emitenteNome,
        string emitenteCnpj,
        string destinatarioNome,
        string numero,
        string serie,
        DateTime? dataEmissao,
        string valorTotal,
        string chave,
        bool homologacao = false,
        bool cancelada = false)
    {
        var documentLabel = FirstNonEmpty(invoiceLabel, "Nota fiscal");
        // Cancelled titles get the homologation suffix directly. Authorized ones go through
        // BuildAuthorizedInvoiceTitle, so label "NF-e" with homologacao true gives "NF-e
        // autorizada (HOMOLOGAÇÃO)".
        var title = cancelada
            ? ApplyHomologationSuffix($"{documentLabel} cancelada", homologacao)
            : BuildAuthorizedInvoiceTitle(documentLabel, homologacao);
        var emitenteLabel = FirstNonEmpty(emitenteNome, "a empresa emitente");
        // Only a 14-digit CNPJ is masked; any other value is kept trimmed, so the intro still
        // shows it unless it is blank.
        var cnpjLabel = FormatCnpj(emitenteCnpj);
        // The explicit dd/MM/yyyy pattern gives day/month/four-digit year whatever the server
        // culture is.
        var dataLabel = dataEmissao.HasValue
            ? dataEmissao.Value.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"))
            : "Nao informada";
        var valorLabel = string.IsNullOrWhiteSpace(valorTotal) ? "Nao informado" : valorTotal.Trim();
        // When the recipient is blank, the intro sentence ends right after the document label.
        var destinatarioParagrafo = string.IsNullOrWhiteSpace(destinatarioNome)
            ? string.Empty
            : $" para <strong style=\"color:#333333;\">{Html(destinatarioNome)}</strong>";

        // Sections run title, intro, optional homologation notice, data table, attachment note,
        // automatic-send notice. Outside homologation BuildHomologationNotice returns an empty
        // string, so its placeholder leaves only blank lines.
        return $@"
<!-- TITULO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""center"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:30px;line-height:36px;color:#000000;font-weight:700;padding:0 0 20px 0;"">
            {Html(title)}
        </td>
    </tr>
</table>

<!-- TEXTO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:25px;color:#111827;padding:0 0 20px 0;text-align:left;"">
            A empresa <strong style=""color:#333333;"">{Html(emitenteLabel)}</strong>{(string.IsNullOrWhiteSpace(cnpjLabel) ? string.Empty : $" - CNPJ <strong style=\"color:#333333;\">{Html(cnpjLabel)}</strong>")} {(cancelada ? "comunica o cancelamento da" : "emitiu uma")} {Html(documentLabel)}{destinatarioParagrafo}.
        </td>
    </tr>
</table>

{BuildHomologationNotice(homologacao)}

<!-- DADOS -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto 24px auto;border-collapse:collapse;background-color:#FFFFFF;border:1px solid #E5E7EB;text-align:left;"">
    {BuildRow("Emitente", emitenteLabel)}
    {BuildRow("CNPJ", cnpjLabel)}
    {BuildRow("N&uacute;mero", numero)}
    {BuildRow("S&eacute;rie", serie)}
    {BuildRow("Data de emiss&atilde;o", dataLabel)}
    {BuildRow("Valor total", valorLabel)}
    {BuildRow("Chave de acesso", chave)}
</table>

<!-- ANEXOS -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:25px;color:#111827;padding:0 0 28px 0;text-align:left;"">
            O PDF da impress&atilde;o e o XML autorizado completo est&atilde;o anexados a este e-mail.
        </td>
    </tr>
</table>

<!-- AVISO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:26px;color:#6B7280;padding:0;text-align:left;"">
            Este e-mail foi enviado automaticamente pelo sistema de emiss&atilde;o fiscal utilizado pela empresa emitente. N&atilde;o &eacute; necess&aacute;rio responder.
        </td>
    </tr>
</table>";
    }

    /// <summary>
    /// Generic variant for other fiscal documents, where the caller supplies the data rows and the
    /// attachment text. Keys of details and attachmentDescriptionHtml are inserted as markup
    /// without encoding, so they may contain entities such as &amp;aacute; and must be built as
    /// HTML by the caller. Row values are encoded by BuildRow.
    /// </summary>
    public static string BuildDocumentEmailBody(
        string title,
        string documentLabel,
        string emitenteNome,
        string emitenteCnpj,
        string destinatarioNome,
        IEnumerable<KeyValuePair<string, string>> details,
        string attachmentDescriptionHtml,
        bool homologacao = false)
    {
        // The title falls back from title to documentLabel to a fixed default before the suffix is
        // applied.
        var resolvedTitle = ApplyHomologationSuffix(FirstNonEmpty(title, documentLabel, "Documento fiscal"), homologacao);
        // Without documentLabel, the intro reuses the resolved title, suffix included.
        var document = FirstNonEmpty(documentLabel, resolvedTitle);
        var emitenteLabel = FirstNonEmpty(emitenteNome, "a empresa emitente");
        // FormatDocument also masks an 11-digit CPF, unlike the FormatCnpj used for invoices.
        var cnpjLabel = FormatDocument(emitenteCnpj);
        var destinatarioParagrafo = string.IsNullOrWhiteSpace(destinatarioNome)
            ? string.Empty
            : $" para <strong style=\"color:#333333;\">{Html(destinatarioNome)}</strong>";
        // Null details produce an empty data table; rows keep their enumeration order.
        var detailRows = string.Join(string.Empty, (details ?? Array.Empty<KeyValuePair<string, string>>()).Select(row => BuildRow(row.Key, row.Value)));
        var attachmentDescription = string.IsNullOrWhiteSpace(attachmentDescriptionHtml)
            ? "O PDF da impress&atilde;o est&aacute; anexo a este e-mail."
            : attachmentDescriptionHtml;

        return $@"
<!-- TITULO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""center"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:30px;line-height:36px;color:#000000;font-weight:700;padding:0 0 20px 0;"">
            {Html(resolvedTitle)}
        </td>
    </tr>
</table>

<!-- TEXTO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:25px;color:#111827;padding:0 0 20px 0;text-align:left;"">
            A empresa <strong style=""color:#333333;"">{Html(emitenteLabel)}</strong>{(string.IsNullOrWhiteSpace(cnpjLabel) ? string.Empty : $" - CNPJ <strong style=\"color:#333333;\">{Html(cnpjLabel)}</strong>")} encaminha a {Html(document)}{destinatarioParagrafo}.
        </td>
    </tr>
</table>

{BuildHomologationNotice(homologacao)}

<!-- DADOS -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto 24px auto;border-collapse:collapse;background-color:#FFFFFF;border:1px solid #E5E7EB;text-align:left;"">
    {detailRows}
</table>

<!-- ANEXOS -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:25px;color:#111827;padding:0 0 28px 0;text-align:left;"">
            {attachmentDescription}
        </td>
    </tr>
</table>

<!-- AVISO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:26px;color:#6B7280;padding:0;text-align:left;"">
            Este e-mail foi enviado automaticamente pelo sistema utilizado pela empresa emitente. N&atilde;o &eacute; necess&aacute;rio responder.
        </td>
    </tr>
</table>";
    }

    /// <summary>
    /// Wraps a body fragment in a complete HTML page: a grey background, a 600-pixel white card
    /// with an optional logo, and a footer. bodyHtml is inserted unencoded, so it should come from
    /// the Build...Body methods or equivalent markup. The title is encoded and falls back to a
    /// fixed name when blank.
    /// </summary>
    public static string BuildStandardEmailLayout(string title, string bodyHtml, string logoSource = null, string logoAlt = null)
    {
        var layoutTitle = Html(FirstNonEmpty(title, "ValbeVo"));
        var logoBlock = BuildLogoBlock(logoSource, logoAlt);

        // All formatting is carried by nested tables and inline styles. The font import sits
        // inside a !mso conditional comment, so clients that evaluate it skip the import and use
        // the Arial fallback in each font stack.
        return $@"<!DOCTYPE html>
<html lang=""pt-BR"" xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <meta http-equiv=""Content-Type"" content=""text/html; charset=UTF-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
    <meta name=""x-apple-disable-message-reformatting"" />
    <title>ValbeVo | {layoutTitle}</title>

    <!--[if !mso]><!-->
    <style type=""text/css"">
        @import url('https://fonts.googleapis.com/css2?family=Fira+Sans:wght@400;500;600;700&display=swap');
    </style>
    <!--<![endif]-->
</head>

<body style=""margin:0;padding:0;background-color:#F0F0F0;-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%;"">
    <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" border=""0"" bgcolor=""#F0F0F0"" style=""background-color:#F0F0F0;mso-table-lspace:0pt;mso-table-rspace:0pt;"">
        <tr>
            <td align=""center"" style=""padding:20px 10px;"">
                <table role=""presentation"" width=""600"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
                       style=""width:600px;max-width:600px;mso-table-lspace:0pt;mso-table-rspace:0pt;border-collapse:collapse;"">
                    <tr>
                        <td bgcolor=""#FFFFFF"" align=""center"" style=""background-color:#FFFFFF;padding:30px 20px;text-align:center;"">
                            {logoBlock}

                            {bodyHtml ?? string.Empty}
                        </td>
                    </tr>
                </table>

                <table role=""presentation"" width=""600"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
                       style=""width:600px;max-width:600px;mso-table-lspace:0pt;mso-table-rspace:0pt;border-collapse:collapse;"">
                    <tr>
                        <td align=""center"" style=""padding:7px 20px 0 20px;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:19px;color:#BBBBBB;"">
                            ValbeVo. Todos os direitos reservados.
                        </td>
                    </tr>
                    <tr>
                        <td align=""center"" style=""padding:0 20px 10px 20px;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:19px;color:#BBBBBB;"">
                            Este e-mail foi enviado automaticamente, sem necessidade de ser respondido.
                        </td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>
</body>
</html>";
    }

    /// <summary>
    /// Returns an empty string when no logo source is given, so the card starts directly with the
    /// body.
    /// </summary>
    private static string BuildLogoBlock(string logoSource, string logoAlt)
    {
        if (string.IsNullOrWhiteSpace(logoSource))
            return string.Empty;

        // Source and alt text are HTML-encoded so quotes or ampersands in them stay inside their
        // attributes.
        var source = Html(logoSource.Trim());
        var alt = Html(FirstNonEmpty(logoAlt, "Logotipo da empresa emitente"));

        return $@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" border=""0"" style=""border-collapse:collapse;"">
                                <tr>
                                    <td align=""center"" style=""padding:0 0 30px 0;"">
                                        <img src=""{source}""
                                             alt=""{alt}""
                                             border=""0""
                                             style=""display:block;width:auto;max-width:400px;max-height:140px;height:auto;outline:none;text-decoration:none;-ms-interpolation-mode:bicubic;"">
                                    </td>
                                </tr>
                            </table>";
    }

    /// <summary>
    /// Masks a 14-digit CNPJ, so "12345678000190" and "12.345.678/0001-90" both become
    /// "12.345.678/0001-90". Any other digit count returns the trimmed input, and null returns an
    /// empty string.
    /// </summary>
    public static string FormatCnpj(string value)
    {
        var digits = OnlyDigits(value);
        if (digits.Length != 14)
            return value?.Trim() ?? string.Empty;

        // Parsing to ulong and formatting with the custom pattern inserts the punctuation. The
        // zero placeholders keep leading zeros, so "01234567000189" gives "01.234.567/0001-89".
        return ulong.Parse(digits, CultureInfo.InvariantCulture).ToString(@"00\.000\.000\/0000\-00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Like FormatCnpj, but also masks 11 digits as a CPF, so "12345678901" becomes
    /// "123.456.789-01".
    /// </summary>
    public static string FormatDocument(string value)
    {
        var digits = OnlyDigits(value);
        if (digits.Length == 14)
            return ulong.Parse(digits, CultureInfo.InvariantCulture).ToString(@"00\.000\.000\/0000\-00", CultureInfo.InvariantCulture);

        if (digits.Length == 11)
            return ulong.Parse(digits, CultureInfo.InvariantCulture).ToString(@"000\.000\.000\-00", CultureInfo.InvariantCulture);

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// True only for the value 2; every other value returns false.
    /// </summary>
    public static bool IsHomologation(int tipoAmbiente) => tipoAmbiente == 2;

    public static string BuildAuthorizedInvoiceTitle(string invoiceLabel, bool homologacao = false)
        => ApplyHomologationSuffix($"{FirstNonEmpty(invoiceLabel, "Nota fiscal")} autorizada", homologacao);

    /// <summary>
    /// Appends " (HOMOLOGAÇÃO)" only in homologation, and only when the title does not already
    /// contain "homolog" in any case. Because of that check, applying it twice never doubles the
    /// suffix. A blank title becomes the default before the check.
    /// </summary>
    public static string ApplyHomologationSuffix(string title, bool homologacao = false)
    {
        var value = FirstNonEmpty(title, "Documento fiscal");
        if (!homologacao)
            return value;

        if (value.IndexOf("HOMOLOG", StringComparison.OrdinalIgnoreCase) >= 0)
            return value;

        return $"{value} (HOMOLOGAÇÃO)";
    }

    /// <summary>
    /// Uses pt-BR currency with two decimals, so 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public static string FormatCurrency(decimal value)
        => value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, so (" ", " NF-e ") gives
    /// "NF-e". With no such argument, or a null array, it returns an empty string, never null.
    /// </summary>
    public static string FirstNonEmpty(params string[] values)
    {
        return values?.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The MemoryStream is handed to the Attachment, which disposes it when the attachment is
    /// disposed, and the caller owns the attachment. Base64 transfer keeps the XML bytes intact
    /// over mail transport, and UTF-8 name encoding carries non-ASCII file names.
    /// </summary>
    private static Attachment CreateAttachment(byte[] bytes, string fileName)
    {
        var stream = new MemoryStream(bytes);
        var contentType = new ContentType("application/xml; charset=utf-8")
        {
            Name = fileName
        };

        return new Attachment(stream, contentType)
        {
            NameEncoding = Encoding.UTF8,
            TransferEncoding = TransferEncoding.Base64,
            ContentDisposition =
            {
                DispositionType = "attachment"
            }
        };
    }

    /// <summary>
    /// Returns the first existing path. It searches each root in turn, within it each file name,
    /// and within that each folder layout from BuildFileCandidates. Extra roots come before the
    /// resolver's roots, so a match there wins. If the scan finds nothing and a key is known, the
    /// path from XmlFiscalPathResolver.Resolve is tried last. Returns null when nothing exists.
    /// </summary>
    private static string ResolveXmlPath(
        XmlFiscalModelo modelo,
        string cnpj,
        string chave,
        string fallbackFileName,
        string contentRootPath,
        IEnumerable<string> extraSearchRoots)
    {
        // Names built from model and key come first, then fallbackFileName. Directory parts are
        // stripped so only the bare name is searched under each root. Distinct ignores case, so
        // names differing only in case are kept once, in their first spelling.
        var fileNames = BuildFileNames(modelo, chave)
            .Concat(new[] { fallbackFileName })
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(Path.GetFileName)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var root in BuildRoots(modelo, contentRootPath, extraSearchRoots))
        {
            foreach (var fileName in fileNames)
            {
                foreach (var candidate in BuildFileCandidates(root, cnpj, fileName, modelo))
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(chave))
        {
            // Extra roots are not passed here because the loop above already covered them.
            var specific = XmlFiscalPathResolver.Resolve(modelo, cnpj, chave, contentRootPath, Array.Empty<string>());
            if (!string.IsNullOrWhiteSpace(specific) && File.Exists(specific))
                return specific;
        }

        return null;
    }

    /// <summary>
    /// Lazily yields normalized roots, the caller's extra roots first. A blank root normalizes to
    /// null, and BuildFileCandidates then yields nothing for it. Duplicates are not removed, so a
    /// root may be scanned twice.
    /// </summary>
    private static IEnumerable<string> BuildRoots(XmlFiscalModelo modelo, string contentRootPath, IEnumerable<string> extraSearchRoots)
    {
        foreach (var extra in extraSearchRoots ?? Array.Empty<string>())
            yield return NormalizeRoot(extra);

        foreach (var root in XmlFiscalPathResolver.GetSearchRoots(modelo, contentRootPath, Array.Empty<string>()))
            yield return NormalizeRoot(root);
    }

    /// <summary>
    /// For root R, CNPJ C and name F, tries in order R/F, R/Temp/xml/F and R/temp/xml/F. When C is
    /// known it then tries R/C/F, R/xmls/C/F and R/guarda/C/F. For NFCom it adds the same three
    /// CNPJ layouts under R/NFCom.
    /// </summary>
    private static IEnumerable<string> BuildFileCandidates(string root, string cnpj, string fileName, XmlFiscalModelo modelo)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(fileName))
            yield break;

        yield return Path.Combine(root, fileName);
        yield return Path.Combine(root, "Temp", "xml", fileName);
        // Both spellings of the temp folder are listed so a lookup also matches on case-sensitive
        // file systems.
        yield return Path.Combine(root, "temp", "xml", fileName);

        if (!string.IsNullOrWhiteSpace(cnpj))
        {
            yield return Path.Combine(root, cnpj, fileName);
            yield return Path.Combine(root, "xmls", cnpj, fileName);
            yield return Path.Combine(root, "guarda", cnpj, fileName);
        }

        if (modelo == XmlFiscalModelo.NFCom62 && !string.IsNullOrWhiteSpace(cnpj))
        {
            yield return Path.Combine(root, "NFCom", cnpj, fileName);
            yield return Path.Combine(root, "NFCom", "xmls", cnpj, fileName);
            yield return Path.Combine(root, "NFCom", "guarda", cnpj, fileName);
        }
    }

    /// <summary>
    /// Without a key no name can be built, so only fallbackFileName is searched. For key K, NFCom
    /// yields NFcom_K.xml, NFCom_K.xml and NFe_K.xml; every other model yields NFe_K.xml and
    /// procNFe_K.xml.
    /// </summary>
    private static IEnumerable<string> BuildFileNames(XmlFiscalModelo modelo, string chave)
    {
        if (string.IsNullOrWhiteSpace(chave))
            yield break;

        if (modelo == XmlFiscalModelo.NFCom62)
        {
            yield return $"NFcom_{chave}.xml";
            yield return $"NFCom_{chave}.xml";
            yield return $"NFe_{chave}.xml";
            yield break;
        }

        yield return $"NFe_{chave}.xml";
        yield return $"procNFe_{chave}.xml";
    }

    /// <summary>
    /// fallbackFileName wins when it has a file-name part. Otherwise the name follows the model and
    /// uses the key when present: NFCom with key K gives "NFcom_K.xml", and without a key
    /// "NFCom.xml".
    /// </summary>
    private static string ResolveFallbackFileName(XmlFiscalModelo modelo, string chave, string fallbackFileName)
    {
        var fileName = Path.GetFileName(fallbackFileName ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(fileName))
            return fileName;

        if (modelo == XmlFiscalModelo.NFCom62)
            return string.IsNullOrWhiteSpace(chave) ? "NFCom.xml" : $"NFcom_{chave}.xml";

        return string.IsNullOrWhiteSpace(chave) ? "NFe.xml" : $"NFe_{chave}.xml";
    }

    /// <summary>
    /// labelHtml is written as markup so callers can pass entities like S&amp;eacute;rie. The value
    /// is encoded, and a blank value shows "Nao informado".
    /// </summary>
    private static string BuildRow(string labelHtml, string value)
    {
        return $@"
    <tr>
        <td style=""padding:11px 12px;width:158px;background-color:#F9FAFC;border:1px solid #E5E7EB;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:15px;line-height:21px;color:#526176;font-weight:400;text-align:left;vertical-align:middle;white-space:nowrap;"">{labelHtml}</td>
        <td style=""padding:11px 12px;background-color:#FFFFFF;border:1px solid #E5E7EB;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:15px;line-height:21px;color:#000000;font-weight:400;text-align:left;vertical-align:middle;word-break:break-word;"">{Html(string.IsNullOrWhiteSpace(value) ? "Nao informado" : value)}</td>
    </tr>";
    }

    /// <summary>
    /// Yields the warning banner only in homologation and an empty string otherwise.
    /// </summary>
    private static string BuildHomologationNotice(bool homologacao)
    {
        if (!homologacao)
            return string.Empty;

        return $@"
<!-- HOMOLOGACAO -->
<table role=""presentation"" width=""560"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:560px;max-width:560px;margin:0 auto 20px auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:15px;line-height:23px;color:#92400E;background-color:#FFF7ED;border:1px solid #FDBA74;padding:10px 12px;text-align:left;"">
            Este documento foi emitido em ambiente de HOMOLOGA&Ccedil;&Atilde;O e n&atilde;o possui validade fiscal.
        </td>
    </tr>
</table>";
    }

    /// <summary>
    /// Turns a root into an absolute path, resolving a relative one against the process working
    /// directory. If GetFullPath throws, for example on invalid characters, the trimmed text is
    /// used as is. Blank input gives null.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return null;

        try
        {
            return Path.GetFullPath(root.Trim());
        }
        catch
        {
            return root.Trim();
        }
    }

    /// <summary>
    /// Keeps only digit characters, so "12.345.678/0001-90" gives "12345678000190"; null or blank
    /// gives an empty string.
    /// </summary>
    private static string OnlyDigits(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// HTML-encodes a value for element text or attribute content, treating null as empty.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
