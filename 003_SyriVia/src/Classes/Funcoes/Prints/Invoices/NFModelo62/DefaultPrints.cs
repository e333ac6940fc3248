/*
 * Builds the printable HTML for an NFCom document from embedded HTML templates by replacing
 * bracketed tokens with encoded invoice, issuer, recipient and total values, and can then turn
 * that HTML into a PDF. A caller first calls GetBody, which loads the body template and fills in
 * the watermark and header. It then passes detail markup to GetBodyContent and hands the result to
 * GetStruct. GetStruct wraps everything in the page structure with font, CSS classes and footers.
 * GetHTML and GetPDF read the stored result. The instance fields _body and _htmlFull carry state
 * between these calls, so the calls must run in this order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Net;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using SyriVia.Enuns;
using SyriVia.BusinessObject;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62
{
    /// <summary>
    /// Holds one invoice together with its print options, and keeps the partly built HTML between
    /// calls, so each instance serves a single print job.
    /// </summary>
    public class DefaultPrints
    {
        /// <summary>
        /// Token placed inside body markup (see GetContinuationBody) that GetStruct swaps for the
        /// rendered footer, so continuation pages can repeat the footer even when the global
        /// [FOOTER] is left out.
        /// </summary>
        internal const string PageFooterMarker = "[PAGE_FOOTER]";
        private const int DefaultWindowsDpi = 96;
        private static readonly decimal DefaultPdfZoomFactor = 1.255m;
        private static readonly decimal DefaultLayoutWidthPercent = 97.58m;
        private bool _landscape;
        private string _logoPrints = "";
        /// <summary>
        /// Body template after GetBody has filled the watermark and header; GetBodyContent reads
        /// it, so it is empty until GetBody runs.
        /// </summary>
        private string _body = "";
        /// <summary>
        /// Complete page set by GetStruct; GetHTML and GetPDF return it, and it stays empty if
        /// GetStruct has not been called.
        /// </summary>
        private string _htmlFull = "";
        private string _titulo = "";
        private Empresas _empresa;
        private SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 _item;
        private UsuarioBO _usuario;
        private string _pathTempWeb = "";
        /// <summary>
        /// Used for every currency value so totals print as "R$ 1.234,50" whatever the thread
        /// culture is.
        /// </summary>
        private readonly CultureInfo _ptBr = new CultureInfo("pt-BR");
        private readonly int _fonteImpressao;
        private readonly int _modeloImpressao;
        private readonly bool _ocultarPeriodoDanfe;

        public DefaultPrints(Empresas empresa, UsuarioBO usuario, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 item, bool landscape, string logoPrints, string titulo, string pathTempWeb, int fonteImpressao = 1, int modeloImpressao = 1, bool ocultarPeriodoDanfe = false)
        {
            _modeloImpressao = modeloImpressao;
            _ocultarPeriodoDanfe = ocultarPeriodoDanfe;
            // A blank logo source gives an empty framed span so the header cell keeps its layout;
            // otherwise the value is placed as-is into the img src attribute.
            _logoPrints = string.IsNullOrWhiteSpace(logoPrints) ? "<span class='logo-frame-62'>&nbsp;</span>" : string.Format("<img id='img1' class='logo-image-62' src='{0}' alt='Logo empresa' />", logoPrints);
            _landscape = landscape;
            _titulo = titulo;
            _empresa = empresa;
            _usuario = usuario;
            _item = item;
            _pathTempWeb = pathTempWeb;
            _fonteImpressao = fonteImpressao;
        }

        /// <summary>
        /// Maps the font option to a CSS font-family list: 2 gives Arial, 3 gives Tahoma, and every
        /// other value, including the default 1, gives Times New Roman.
        /// </summary>
        internal static string ResolveFontFamily(int fonteImpressao)
        {
            switch (fonteImpressao)
            {
                case 2:
                    return "Arial, Helvetica, sans-serif";
                case 3:
                    return "Tahoma, Verdana, Arial, sans-serif";
                default:
                    return "\"Times New Roman\", Times, serif";
            }
        }

        /// <summary>
        /// Only model 2 selects the compact profile; any other value falls back to the default
        /// layout class.
        /// </summary>
        internal static string ResolveLayoutProfileClass(int modeloImpressao)
        {
            return modeloImpressao == 2 ? "layout-compact-v1" : "layout-default-v1";
        }

        internal static string ResolveOrientationProfileClass(bool landscape)
        {
            return landscape ? "orientation-landscape" : "orientation-portrait";
        }

        /// <summary>
        /// Decides whether a landscape page needs the denser footer style. Portrait always returns
        /// false. In landscape, more than 8 estimated lines of complementary info, or more than 3
        /// of the fiscal message or the Anatel text, turns it on.
        /// </summary>
        internal static bool ShouldUseDenseLandscapeFooter(int modeloImpressao, bool landscape, string infoComplementares, string mensagemFiscal, string informacoesAnatel)
        {
            if (!landscape)
            {
                return false;
            }

            return CountFooterTextLines(infoComplementares) > 8
                   || CountFooterTextLines(mensagemFiscal) > 3
                   || CountFooterTextLines(informacoesAnatel) > 3;
        }

        /// <summary>
        /// Estimates how many printed lines a footer text takes as the larger of its real line
        /// count and its length divided by 90, rounded up. Example: 200 characters with one newline
        /// gives 2 explicit lines, and (200+89)/90 = 3 wrapped lines, so the result is 3. Blank
        /// text gives 0.
        /// </summary>
        private static int CountFooterTextLines(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            // Line endings are unified before splitting so CRLF pairs are not counted twice, and
            // trimming stops trailing newlines from adding empty lines.
            var normalized = value.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            var explicitLines = normalized.Split(new[] { '\n' }, StringSplitOptions.None).Length;
            var estimatedWrappedLines = (normalized.Length + 89) / 90;
            return Math.Max(explicitLines, estimatedWrappedLines);
        }

        /// <summary>
        /// Builds the space-separated body class list that GetStruct puts into [BODY_CLASS].
        /// Example: model 1 in landscape with a 9-line observation gives "layout-default-v1
        /// orientation-landscape footer-dense-v1".
        /// </summary>
        private string ResolveBodyClass()
        {
            var classes = new[]
            {
                ResolveLayoutProfileClass(_modeloImpressao),
                ResolveOrientationProfileClass(_landscape)
            };

            var denseLandscapeFooter = ShouldUseDenseLandscapeFooter(_modeloImpressao, _landscape, _item?.Observacao, _item?.InfoAdFisco, _item?.InfoAdAnatel);
            // The dense footer class is added only outside the compact model, even when the line
            // counts would call for it.
            if (_modeloImpressao != 2 && denseLandscapeFooter)
            {
                classes = classes.Concat(new[] { "footer-dense-v1" }).ToArray();
            }

            return string.Join(" ", classes.Where(c => !string.IsNullOrWhiteSpace(c)));
        }

        internal static decimal ResolvePdfZoomFactor(int appliedDpi)
        {
            return 1.255m;
        }

        /// <summary>
        /// Converts a DPI into a scale relative to 96. For example, 120 gives 1.25 and 144 gives
        /// 1.5, while zero, negative values and anything above 300 give 1.
        /// </summary>
        internal static decimal ResolveLayoutScale(int appliedDpi)
        {
            if (appliedDpi <= 0 || appliedDpi > 300)
            {
                return 1m;
            }

            return appliedDpi / (decimal)DefaultWindowsDpi;
        }

        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Splits the access key into groups of four characters separated by thin-space entities so
        /// the long key wraps readably. Example: "123456789" becomes
        /// "1234&amp;#8201;5678&amp;#8201;9". Each group is HTML-encoded separately, and a blank
        /// key gives an empty string.
        /// </summary>
        private static string FormatChaveAcesso(string chave)
        {
            var valor = Safe(chave);
            if (valor.Length == 0)
            {
                return string.Empty;
            }

            var blocos = new StringBuilder();
            for (var i = 0; i < valor.Length; i += 4)
            {
                if (i > 0)
                {
                    blocos.Append("&#8201;");
                }

                blocos.Append(WebUtility.HtmlEncode(valor.Substring(i, Math.Min(4, valor.Length - i))));
            }

            return blocos.ToString();
        }

        /// <summary>
        /// Turns plain text into HTML line breaks. Line endings are unified, runs of newlines
        /// collapse into one so blank lines vanish, and each newline becomes &lt;br /&gt;. Callers
        /// encode the text first; because the encoding leaves newlines alone, the inserted tags
        /// survive.
        /// </summary>
        private static string NormalizeHtmlText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            while (normalized.Contains("\n\n"))
            {
                normalized = normalized.Replace("\n\n", "\n");
            }

            return normalized.Replace("\n", "<br />");
        }

        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Reads the competence as YYYYMM digits and prints it as year/month. Example: "1234-56"
        /// keeps digits "123456" and gives "1234/56". Digits past the sixth are ignored, and fewer
        /// than six digits fall back to the trimmed, encoded original.
        /// </summary>
        private static string FormatCompetenciaReferencia(string competencia)
        {
            string digits = DigitsOnly(competencia);
            if (digits.Length < 6)
            {
                return WebUtility.HtmlEncode(Safe(competencia));
            }

            return digits.Substring(0, 4) + "/" + digits.Substring(4, 2);
        }

        /// <summary>
        /// Same digit reading as FormatCompetenciaReferencia but in month/year order, so "123456"
        /// gives "56/1234". With fewer than six digits it returns &amp;nbsp; for blank input,
        /// otherwise the untrimmed original, encoded.
        /// </summary>
        private static string FormatCompetenciaMesAno(string competencia)
        {
            string digits = DigitsOnly(competencia);
            if (digits.Length < 6)
            {
                return string.IsNullOrWhiteSpace(competencia) ? "&nbsp;" : WebUtility.HtmlEncode(competencia);
            }

            return digits.Substring(4, 2) + "/" + digits.Substring(0, 4);
        }

        /// <summary>
        /// Prints the service period as "start a end" when both dates exist, only the known date
        /// when one is missing, and &amp;nbsp; when both are missing so the table cell keeps its
        /// height.
        /// </summary>
        private static string FormatPeriodoPrestacao(DateTime? inicio, DateTime? fim)
        {
            if (!inicio.HasValue && !fim.HasValue)
            {
                return "&nbsp;";
            }

            string inicioDataStr = inicio.HasValue ? inicio.Value.ToString("dd/MM/yyyy") : string.Empty;
            string fimDataStr = fim.HasValue ? fim.Value.ToString("dd/MM/yyyy") : string.Empty;

            if (string.IsNullOrWhiteSpace(inicioDataStr))
            {
                return fimDataStr;
            }

            if (string.IsNullOrWhiteSpace(fimDataStr))
            {
                return inicioDataStr;
            }

            return inicioDataStr + " a " + fimDataStr;
        }

        /// <summary>
        /// Any value up to one day after DateTime.MinValue counts as unset and prints empty; this
        /// is why callers pass MinValue as the null default.
        /// </summary>
        private static string FormatDateTimeOrEmpty(DateTime dateTime)
        {
            if (dateTime <= DateTime.MinValue.AddDays(1))
            {
                return string.Empty;
            }

            return dateTime.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Prefers the recipient's own IE. If that is blank, IndicadorIE 2 prints "ISENTO" and 9
        /// prints "NÃO CONTRIBUINTE". Any other case, including a null recipient, prints
        /// &amp;nbsp;.
        /// </summary>
        private static string ResolveIECliente(NFModelo62_Destinatario destinatario)
        {
            if (destinatario == null)
            {
                return "&nbsp;";
            }

            string ie = Safe(destinatario.IE);
            if (!string.IsNullOrWhiteSpace(ie))
            {
                return WebUtility.HtmlEncode(ie);
            }

            if (destinatario.IndicadorIE == 2)
            {
                return "ISENTO";
            }

            if (destinatario.IndicadorIE == 9)
            {
                return "NÃO CONTRIBUINTE";
            }

            return "&nbsp;";
        }

        /// <summary>
        /// Shows the consumer code when one exists; otherwise it shows the internal ID only when
        /// that is positive, and &amp;nbsp; in every other case, including a null recipient.
        /// </summary>
        private static string ResolveCodigoCliente(NFModelo62_Destinatario destinatario)
        {
            string codigoConsumidor = Safe(destinatario?.CodigoConsumidor);
            if (!string.IsNullOrWhiteSpace(codigoConsumidor))
            {
                return WebUtility.HtmlEncode(codigoConsumidor);
            }

            return destinatario != null && destinatario.ID > 0 ? destinatario.ID.ToString() : "&nbsp;";
        }

        /// <summary>
        /// Picks the public consultation portal by issuer state after trimming and upper-casing it.
        /// Only MG has a separate homologation host, used when ambiente is not 1. MS and MT ignore
        /// the environment, and every other or missing state uses the shared default portal.
        /// </summary>
        private static string UrlLinkConsultaPublicaSefaz(string uf, int ambiente)
        {
            string ufNormalizado = (uf ?? string.Empty).Trim().ToUpperInvariant();
            switch (ufNormalizado)
            {
                case "MG":
                    return ambiente != 1 ? @"https://hportalnfcom.fazenda.mg.gov.br/" : @"https://portalnfcom.fazenda.mg.gov.br/";
                case "MS":
                    return @"https://www.dfe.ms.gov.br/nfcom/consulta";
                case "MT":
                    return @"https://www.sefaz.mt.gov.br/nfcom-ext-fe/resumo?useGet=true";
                default:
                    return @"https://dfe-portal.svrs.rs.gov.br/NFCom/Consulta";
            }
        }

        /// <summary>
        /// Returns up to two div lines: e-mail, then both phones joined by " / ". A line is left
        /// out when its values are blank, so no contact data gives an empty string.
        /// </summary>
        private string GetCompanyContactsHtml()
        {
            var linhas = new StringBuilder();
            string email = Safe(_empresa?.EmailContato);
            if (email.Length > 0)
            {
                linhas.Append("<div class='issuer-contact-line-62'><b>E-mail:</b> ")
                    .Append(WebUtility.HtmlEncode(email))
                    .Append("</div>");
            }

            string telefone1 = FormatCompanyPhone(_empresa?.Telefone);
            string telefone2 = FormatCompanyPhone(_empresa?.Celular);
            if (telefone1.Length > 0 || telefone2.Length > 0)
            {
                linhas.Append("<div class='issuer-contact-line-62'>");
                if (telefone1.Length > 0)
                {
                    linhas.Append("<b>Telefone 1:</b> ").Append(WebUtility.HtmlEncode(telefone1));
                }

                if (telefone1.Length > 0 && telefone2.Length > 0)
                {
                    linhas.Append(" / ");
                }

                if (telefone2.Length > 0)
                {
                    linhas.Append("<b>Telefone 2:</b> ").Append(WebUtility.HtmlEncode(telefone2));
                }

                linhas.Append("</div>");
            }

            return linhas.ToString();
        }

        /// <summary>
        /// Masks the digits of the phone; if the mask gives nothing, the trimmed raw text is kept
        /// so the number is not lost.
        /// </summary>
        private static string FormatCompanyPhone(string value)
        {
            string raw = Safe(value);
            string formatted = Utils.MascaraTelefone(DigitsOnly(raw));
            return string.IsNullOrEmpty(formatted) ? raw : formatted;
        }

        /// <summary>
        /// Fills the embedded header template. Each bracket token is replaced by an encoded value,
        /// or by &amp;nbsp; or empty where data is missing, so a null invoice still produces a
        /// complete header.
        /// </summary>
        private string GetHeader()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Invoices.Model62.NotaFiscal.DefaultPrints.Header.html");
            StreamReader reader = new StreamReader(stream);
            string html = reader.ReadToEnd();

            string competenciaFaturamento = _item?.Faturamento?.CompetenciaFaturamento ?? string.Empty;
            // In contingency emission the protocol slot shows a pending-authorization notice, and
            // the authorization time on the next line is left blank.
            string numeroProtocolo = (_item?.TipoEmissao == (int)TipoEmissao.Contingencia) ? "EMITIDO EM CONTINGÊNCIA Pendente de autorização" : Safe(_item?.Envio?.NumeroProtocolo);
            string dataHoraAutorizacao = _item?.TipoEmissao != (int)TipoEmissao.Contingencia
                ? FormatDateTimeOrEmpty(_item?.Envio?.DataAprovacao ?? DateTime.MinValue)
                : string.Empty;
            string qrCodeHtml = "";
            // The QR code appears only for a document marked as sent with a non-blank QR URL, and
            // only if the image conversion returns data; otherwise the token becomes empty.
            if (_item?.Enviada == true)
            {
                if (!string.IsNullOrWhiteSpace(_item.Envio?.QRCodeURLNota))
                {
                    string imgB64 = Utils.QrcodeToStringBase64(_item.Envio.QRCodeURLNota);
                    if (!string.IsNullOrWhiteSpace(imgB64))
                    {
                        qrCodeHtml = "<img class='qr-code-image-62' alt='QR Code da NFCom' src='data:image/png;base64," + imgB64 + "' width='112' height='112' style='width:112px;height:auto;max-width:100%;max-height:112px;display:block;margin:0 auto;' />";
                    }
                }
            }

            string ambiente = _item?.TipoAmbiente == (int)TipoAmbiente.Homologacao ? "Homologação" : "Produção";
            DateTime dataVenc = _item?.Faturamento?.DataVencimento ?? DateTime.MinValue;
            string dataVencimentoStr = dataVenc > DateTime.MinValue.AddDays(1) ? dataVenc.ToString("dd/MM/yyyy") : string.Empty;
            bool modeloCompacto = _modeloImpressao == 2;
            string destinatarioFone = Safe(_item?.Destinatario?.Telefone);
            // The compact model prints the recipient phone as stored, while the default model
            // applies the phone mask.
            destinatarioFone = string.IsNullOrWhiteSpace(destinatarioFone) ? "&nbsp;" : WebUtility.HtmlEncode(modeloCompacto ? destinatarioFone : Utils.MascaraTelefone(destinatarioFone));
            var totalsSnapshot = NFModelo62TotalsCalculator.Calculate(_item?.Itens);
            // Prefers the total recalculated from the items and falls back to the stored
            // product/service total only when the calculator reports no items.
            decimal totalPagar = totalsSnapshot.HasItems ? totalsSnapshot.TotalNF : (_item?.Totais?.Total_Prod_Serv ?? 0m);

            string periodoVisibility = _ocultarPeriodoDanfe ? "display:none;" : string.Empty;

            // The two-column colgroup is added only in landscape with the non-compact model; in
            // every other case the token is removed.
            return html.Replace("[HEADER_COLUMNS]", _landscape && !modeloCompacto ? "<colgroup><col style='width:18%;' /><col style='width:82%;' /></colgroup>" : string.Empty)
                        .Replace("[LOGO]", _logoPrints)
                        .Replace("[EMPRESA]", WebUtility.HtmlEncode(Safe(_item?.Emitente?.Razao)))
                        .Replace("[EMP_END]", WebUtility.HtmlEncode(_item?.Emitente?.Logradouro + ", " + _item?.Emitente?.Numero + (string.IsNullOrWhiteSpace(_item?.Emitente?.Complemento) ? "" : ", " + _item.Emitente.Complemento) + " " + _item?.Emitente?.Bairro + ", " + _item?.Emitente?.CEP + " - " + _item?.Emitente?.Municipio + ", " + _item?.Emitente?.UF))
                        .Replace("[CNPJ]", WebUtility.HtmlEncode(Safe(_item?.Emitente?.CNPJCPF)))
                        .Replace("[IE]", WebUtility.HtmlEncode(Safe(_item?.Emitente?.IE)))
                        .Replace("[DESTINATARIO]", WebUtility.HtmlEncode(Safe(_item?.Destinatario?.Razao)))
                        .Replace("[DEST_CNPJ]", WebUtility.HtmlEncode(Safe(_item?.Destinatario?.CNPJCPF)))
                        .Replace("[DEST_END]", WebUtility.HtmlEncode(_item?.Destinatario?.Logradouro + " " + _item?.Destinatario?.Numero + (string.IsNullOrWhiteSpace(_item?.Destinatario?.Complemento) ? "" : ", " + _item.Destinatario.Complemento) + " " + _item?.Destinatario?.Bairro + ", " + _item?.Destinatario?.CEP + " - " + _item?.Destinatario?.Municipio + ", " + _item?.Destinatario?.UF))
                        .Replace("[DEST_IE]", ResolveIECliente(_item?.Destinatario))
                        .Replace("[DEST_CODIGO]", ResolveCodigoCliente(_item?.Destinatario))
                        .Replace("[DEST_FONE]", destinatarioFone)
                        .Replace("[COMPETENCIA]", FormatCompetenciaMesAno(competenciaFaturamento))
                        .Replace("[QR_CODE_NOTA]", qrCodeHtml)
                        .Replace("[NF]", (_item?.NumeroNF ?? 0).ToString("D9"))
                        .Replace("[SERIE]", (_item?.Serie ?? 0).ToString("D3"))
                        .Replace("[DATA_EMISSAO]", (_item?.DataEmissao ?? DateTime.MinValue).ToString("dd/MM/yyyy HH:mm:ss"))
                        .Replace("[NUMERO_PROTOCOLO]", WebUtility.HtmlEncode(Safe(numeroProtocolo)))
                        .Replace("[DATA_HORA_AUTORIZACAO]", Safe(dataHoraAutorizacao))
                        .Replace("[CHAVE]", FormatChaveAcesso(_item?.Envio?.Chave))
                        .Replace("[PERIODO_VISIBILIDADE]", periodoVisibility)
                        .Replace("[PERIODO]", FormatPeriodoPrestacao(_item?.Faturamento?.PeriodoUsoInicial, _item?.Faturamento?.PeriodoUsoFinal))
                        .Replace("[AMBIENTE]", ambiente)
                        .Replace("[REFERENCIA]", FormatCompetenciaReferencia(competenciaFaturamento))
                        .Replace("[DATA_VENCIMENTO]", dataVencimentoStr)
                        .Replace("[TOTAL_PAGAR]", totalPagar.ToString("C", _ptBr))
                        .Replace("[HOMOLOGACAO]", _item?.TipoAmbiente == (int)TipoAmbiente.Homologacao ? "" : "display:none;")
                        .Replace("[EMP_CONTATOS]", GetCompanyContactsHtml());
        }

        /// <summary>
        /// Returns the path of the watermark image: the not-sent image when the document is unsent,
        /// replaced by the cancelled image when Cancelado is true. No temp path, or neither
        /// condition, gives an empty string.
        /// </summary>
        private string ResolveWatermarkPath()
        {
            string path = "";
            if (!string.IsNullOrEmpty(_pathTempWeb))
            {
                if (_item != null && _item.Enviada == false)
                    path = Path.Combine(_pathTempWeb, "NFeNaoEnviada.png");
                if (_item != null && _item.Cancelado != null)
                {
                    if (bool.Parse(_item.Cancelado.ToString()))
                        path = Path.Combine(_pathTempWeb, "NFeCancelada.png");
                }
            }
            return path;
        }

        /// <summary>
        /// Homologation documents always get a text watermark, whose newlines become &lt;br /&gt;,
        /// in place of any image. Other documents get the image chosen by ResolveWatermarkPath, or
        /// nothing when no path is found.
        /// </summary>
        private string GetWatermarkHtml()
        {
            if (_item != null && _item.TipoAmbiente == (int)TipoAmbiente.Homologacao)
            {
                string text = HomologationWatermark.Resolve("NFCom", true, _item.Enviada, _item.Cancelado == true);
                return "<div class='marca-dagua-wrapper'><span class='marca-dagua-texto'>" + text.Replace("\n", "<br />") + "</span></div>";
            }

            string path = ResolveWatermarkPath();
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            return "<div class='marca-dagua-wrapper'><img class='marca-dagua-nf' src='" + WebUtility.HtmlEncode(path) + "' alt=\"Marca d'água\" /></div>";
        }

        /// <summary>
        /// Builds the body for a continuation page. [PAG] and [PAGTOT] stay as literal tokens,
        /// since this class does not replace them. The [PAGE_FOOTER] marker is filled with the
        /// footer when the result is passed to GetStruct inside bodyFull.
        /// </summary>
        internal string GetContinuationBody()
        {
            return "<div class='principal'>" + GetWatermarkHtml() + "<div class='container-print-62'>" +
                "<div class='continuation-heading'><b>NFCom " + _item.NumeroNF.ToString() + " - Serie " + _item.Serie.ToString() + " - Pagina [PAG]/[PAGTOT]</b><br />" + WebUtility.HtmlEncode(_item.Emitente?.Razao) + " - CNPJ " + WebUtility.HtmlEncode(_item.Emitente?.CNPJCPF) + "<br />Informacoes complementares e avisos (continuacao)</div>" +
                "[PAGE_FOOTER]</div></div>";
        }

        /// <summary>
        /// Must run before GetBodyContent, because it stores the filled template in _body.
        /// </summary>
        public string GetBody()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Invoices.Model62.NotaFiscal.DefaultPrints.Body.html");
            StreamReader reader = new StreamReader(stream);
            _body = reader.ReadToEnd();
            _body = _body.Replace("[MARCA_DAGUA]", GetWatermarkHtml())
                .Replace("[HEADER]", GetHeader());

            return _body;
        }

        /// <summary>
        /// Wraps the finished body in the page template and stores it in _htmlFull. [BODY] is
        /// replaced before PageFooterMarker, so markers inside the body content are filled too.
        /// With includeGlobalFooter false, [FOOTER] is emptied but per-page footers remain.
        /// </summary>
        public void GetStruct(string bodyFull, bool includeGlobalFooter = true)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Invoices.Model62.NotaFiscal.DefaultPrints.Struct.html");
            StreamReader reader = new StreamReader(stream);
            string html = reader.ReadToEnd();
            // Scale is fixed at 1 here, so the width comes out as 97.58 and the margin as 8.
            // Invariant culture keeps "." as the decimal separator that CSS needs.
            decimal layoutScale = 1m;
            string layoutScaleValue = layoutScale.ToString("0.###", CultureInfo.InvariantCulture);
            string layoutWidthValue = (DefaultLayoutWidthPercent / layoutScale).ToString("0.###", CultureInfo.InvariantCulture);
            string bodyHorizontalMarginValue = (8m * layoutScale).ToString("0.###", CultureInfo.InvariantCulture);
            string footerHtml = GetFooter();

            _htmlFull = html.Replace("[TITULO]", _titulo + Utils.TituloFiles)
                .Replace("[FONTE_IMPRESSAO]", ResolveFontFamily(_fonteImpressao))
                .Replace("[BODY_CLASS]", ResolveBodyClass())
                .Replace("[LAYOUT_SCALE]", layoutScaleValue)
                .Replace("[LAYOUT_WIDTH]", layoutWidthValue)
                .Replace("[BODY_HORIZONTAL_MARGIN]", bodyHorizontalMarginValue)
                .Replace("[BODY]", bodyFull)
                .Replace(PageFooterMarker, footerHtml)
                .Replace("[FOOTER]", includeGlobalFooter ? footerHtml : string.Empty);
        }

        /// <summary>
        /// Inserts the detail markup into the body kept by GetBody; before GetBody runs this
        /// returns an empty string.
        /// </summary>
        public string GetBodyContent(string content)
        {
            return _body.Replace("[DETAIL]", content);
        }

        private string GetFooter()
        {
            return GetPageFooter(_item?.Observacao, _item?.InfoAdFisco, _item?.InfoAdAnatel);
        }

        /// <summary>
        /// Fills the footer template with totals and texts. The three texts are HTML-encoded first
        /// and then get their newlines converted, so user text cannot add markup but still keeps
        /// its line breaks.
        /// </summary>
        internal string GetPageFooter(string observation, string fiscalMessage, string anatelInfo)
        {
            observation = WebUtility.HtmlEncode(observation);
            fiscalMessage = WebUtility.HtmlEncode(fiscalMessage);
            anatelInfo = WebUtility.HtmlEncode(anatelInfo);
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Invoices.Model62.NotaFiscal.DefaultPrints.Footer.html");
            StreamReader reader = new StreamReader(stream);
            string html = reader.ReadToEnd();

            decimal valorIsento = 0m;
            if (_item?.Itens != null)
            {
                // The exempt value is the sum of ValorTotal over items whose ICMS CST is ISENTA;
                // null items and items without ICMS data are skipped.
                valorIsento = _item.Itens
                    .Where(i => i != null && i.Itens_ICMS != null && i.Itens_ICMS.CST == eTributacaoICMS.ISENTA)
                    .Sum(i => i.ValorTotal);
            }

            // The footer link uses the document's own QR URL only when both the access key and
            // that URL are present. Otherwise it uses the state portal, and a null invoice counts
            // as production.
            string urlLinkConsultaPublica = (
                string.IsNullOrWhiteSpace(_item?.Envio?.Chave)
                || string.IsNullOrWhiteSpace(_item?.Envio?.QRCodeURLNota)
            ) ? UrlLinkConsultaPublicaSefaz(_item?.Emitente?.UF, _item?.TipoAmbiente ?? (int)TipoAmbiente.Producao)
              : _item.Envio.QRCodeURLNota;

            NFModelo62CalculatedTotals totalsSnapshot = NFModelo62TotalsCalculator.Calculate(_item?.Itens);
            bool hasCalculatedItems = totalsSnapshot.HasItems;

            // Each total comes from the item recalculation when it has items, and from the stored
            // totals otherwise, so all footer figures come from the same source.
            decimal totalNota = hasCalculatedItems ? totalsSnapshot.TotalNF : (_item?.Totais?.Total_NF ?? 0);
            decimal baseCalculoIcms = hasCalculatedItems ? totalsSnapshot.TotalICMSBase : (_item?.Totais?.BaseCalculo_ICMS ?? 0);
            decimal valorIcms = hasCalculatedItems ? totalsSnapshot.TotalICMSValor : (_item?.Totais?.Valor_ICMS ?? 0);
            decimal valorFcp = hasCalculatedItems ? totalsSnapshot.TotalFCP : (_item?.Totais?.Valor_FCP ?? 0);
            decimal outro = hasCalculatedItems ? totalsSnapshot.TotalOutros : (_item?.Totais?.OUTRO ?? 0);
            decimal pis = hasCalculatedItems ? totalsSnapshot.TotalPIS : (_item?.Totais?.PIS ?? 0);
            decimal cofins = hasCalculatedItems ? totalsSnapshot.TotalCOFINS : (_item?.Totais?.COFINS ?? 0);
            decimal valFust = hasCalculatedItems ? totalsSnapshot.TotalFUST : (_item?.Totais?.Valor_FUST ?? 0);
            decimal valFunttel = hasCalculatedItems ? totalsSnapshot.TotalFUNTTEL : (_item?.Totais?.Valor_FUNTTEL ?? 0);

            // The ICMS shown includes FCP: ICMS 100 plus FCP 20 prints as R$ 120,00.
            decimal valorIcmsHtml = (valorIcms + valorFcp);

            html = html.Replace("[TOTAL_NOTA]", totalNota.ToString("C", _ptBr))
                        .Replace("[TOT_NOTA]", totalNota.ToString("C", _ptBr))
                        .Replace("[TOT_BC]", baseCalculoIcms.ToString("C", _ptBr))
                        .Replace("[VAL_ICMS]", valorIcmsHtml.ToString("C", _ptBr))
                        .Replace("[VAL_ISENTO]", valorIsento.ToString("C", _ptBr))
                        .Replace("[VAL_OUTROS]", outro.ToString("C", _ptBr))
                        .Replace("[VAL_PIS]", pis.ToString("C", _ptBr))
                        .Replace("[VAL_COFINS]", cofins.ToString("C", _ptBr))
                        .Replace("[VAL_FUST]", valFust.ToString("C", _ptBr))
                        .Replace("[VAL_FUNTTEL]", valFunttel.ToString("C", _ptBr))
                        .Replace("[RESERVA_FISCO]", "")
                        .Replace("[INFO_COMPLEMENTARES]", NormalizeHtmlText(observation))
                        .Replace("[MENSAGEMFISCAL]", NormalizeHtmlText(fiscalMessage))
                        .Replace("[INFORMAÇÕESANATEL_COBRANÇA]", NormalizeHtmlText(anatelInfo))
                        .Replace("[INFORMACOESANATEL_COBRANCA]", NormalizeHtmlText(anatelInfo))
                        .Replace("[LINK_WS_RODAPE]", WebUtility.HtmlEncode(urlLinkConsultaPublica));

            return html;
        }

        public string GetHTML()
        {
            return _htmlFull;
        }

        /// <summary>
        /// Renders the HTML stored by GetStruct; calling it earlier renders an empty string.
        /// </summary>
        public byte[] GetPDF()
        {
            return RenderHtmlToPdf(_htmlFull, _titulo + Utils.TituloFiles, _landscape);
        }

        /// <summary>
        /// Works out the render scale from the DPI compensation and the layout in use, then passes
        /// the HTML, title and orientation with fixed numeric settings to the PDF generator.
        /// </summary>
        public static byte[] RenderHtmlToPdf(string html, string title, bool landscape)
        {
            decimal? pdfScale = ResolvePdfRenderScale(html, PdfDpiCompensation.ResolveRenderScale());

            return PrintPDF.GetPDF(html, title, landscape, true, 1.255m, pdfScale, 5m);
        }

        /// <summary>
        /// Compact layouts, found by the presence of their class name in the HTML, get no scale. A
        /// null html makes IndexOf yield null, the comparison fails, and the DPI scale is returned.
        /// </summary>
        internal static decimal? ResolvePdfRenderScale(string html, decimal? dpiRenderScale)
        {
            if (html?.IndexOf("layout-compact-v1", StringComparison.Ordinal) >= 0)
            {
                return null;
            }

            return dpiRenderScale;
        }
    }
}
