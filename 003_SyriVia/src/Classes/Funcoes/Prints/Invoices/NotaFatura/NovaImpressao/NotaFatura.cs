/*
 * Renders one nota fatura as a single HTML document, and as a PDF unless the caller opts out. The
 * constructor fills the header template with company, client and note data. It then cuts the items
 * into pages of fixed size, padding each page with blank rows and putting the grand total only on
 * the last. Each page is a copy of the filled template cut down to its body content by
 * ExtractBodyContent. WrapBody then places all pages inside one body of that template, so the
 * output has a single head and body. TryGetBodyBounds finds the offsets both helpers rely on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura;
using SyncNFe_PDF;
using NotaFaturaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NotaFatura.NovaImpressao
{
    public class NotaFatura
    {
        /// <summary>
        /// Rows per page; it drives the page count, the slicing and the blank-row padding.
        /// </summary>
        const int LINHAS_POR_PAGINA = 20;
        
        public string HTML { get; private set; }
        public byte[] PDF { get; private set; }
        /// <summary>
        /// Always at least 1, even when there are no items.
        /// </summary>
        public int PageCount { get; private set; }

        public NotaFatura(NotaFaturaDados item, List<NotaFatura_Itens> itens, Empresas empresa, string logo, bool renderPdf = true)
        {
            // A null list is treated as empty, which later yields one page with no item table.
            itens = itens ?? new List<NotaFatura_Itens>();

            Assembly assembly = Assembly.GetExecutingAssembly();

            string templateHeader;
            // The using blocks dispose the resource streams once each template is read.
            using (Stream stream = assembly.GetManifestResourceStream("SyriVia.Html.Invoices.NotaFatura.NovaImpressao.Header.html"))
            using (StreamReader reader = new StreamReader(stream))
                templateHeader = reader.ReadToEnd();

            string templateItensHeader;
            using (Stream stream = assembly.GetManifestResourceStream("SyriVia.Html.Invoices.NotaFatura.NovaImpressao.ItensHeader.html"))
            using (StreamReader reader = new StreamReader(stream))
                templateItensHeader = reader.ReadToEnd();

            // Fills the placeholders shared by all pages once, and leaves [ITENS],
            // [TOTALREGISTROS], [PAG] and [PAGTOT] for each page. A null or empty logo yields no
            // img tag. The client address is joined as "Rua A", "10", "Sala 2" giving "Rua A, 10
            // Sala 2".
            templateHeader = templateHeader
                   .Replace("[LOGO]", string.IsNullOrEmpty(logo) ? string.Empty : "<img src='" + WebUtility.HtmlEncode(logo) + "' style='border-width:0px;' height='60px' />")
                   .Replace("[TITULO]", "Nota Fatura")
                   .Replace("[EMPRESA]", WebUtility.HtmlEncode(empresa.RazaoSocial))
                   .Replace("[EMPENDRECOCOMPLETO]", WebUtility.HtmlEncode(empresa.LogradouroCompleto))
                   .Replace("[EMPFONE]", WebUtility.HtmlEncode(empresa.Telefone))
                   .Replace("[SAC]", WebUtility.HtmlEncode(empresa.Sac))
                   .Replace("[EMPCNPJ]", WebUtility.HtmlEncode(empresa.CNPJ))
                   .Replace("[EMPIE]", WebUtility.HtmlEncode(empresa.IE))
                   .Replace("[EMPSITE]", WebUtility.HtmlEncode(empresa.Site))
                   .Replace("[EMPEMAIL]", WebUtility.HtmlEncode(empresa.EmailContato))
                   .Replace("[STATUS]", item.Cancelado ? "CANCELADA" : "ACEITA")
                   .Replace("[NUMERONF]", item.NumeroNF.ToString())
                   .Replace("[DATAEMISSAO]", WebUtility.HtmlEncode(item.DataEmissao_Str))
                   .Replace("[DATAPRESTA]", WebUtility.HtmlEncode(item.DataPrestacao_Str))
                   .Replace("[CLIENTE]", WebUtility.HtmlEncode(item.RazaoSocial))
                   .Replace("[CLICNPJ]", WebUtility.HtmlEncode(item.CNPJCPF))
                   .Replace("[CLILOGRADOURO]", WebUtility.HtmlEncode(item.Endereco + (string.IsNullOrEmpty(item.Numero) ? "" : ", " + item.Numero) + (string.IsNullOrEmpty(item.Complemento) ? "" : " " + item.Complemento)))
                   .Replace("[CLIBAIRRO]", WebUtility.HtmlEncode(item.Bairro))
                   .Replace("[CLICIDADE]", WebUtility.HtmlEncode(item.Municipio))
                   .Replace("[CLIUF]", WebUtility.HtmlEncode(item.UF))
                   .Replace("[CLICEP]", WebUtility.HtmlEncode(item.CEP))
                   .Replace("[OBS]", WebUtility.HtmlEncode(item.Observacao ?? string.Empty));

            // Example: 45 items give Ceiling(2.25) = 3 pages; 0 items give 0, raised to 1.
            int totalPaginas = Math.Max(1, (int)Math.Ceiling(itens.Count / (double)LINHAS_POR_PAGINA));
            PageCount = totalPaginas;

            int paginaAtual = 1;
            StringBuilder bodyBuilder = new StringBuilder();

            // s takes the values 0, 20, 40, ..., and Skip/Take slices that page's items; with no
            // items the loop body never runs.
            for (int s = 0; s < itens.Count; s += LINHAS_POR_PAGINA)
            {
                List<NotaFatura_Itens> itensPagina = itens.Skip(s).Take(LINHAS_POR_PAGINA).ToList();

                StringBuilder itensHtml = new StringBuilder();
                itensHtml.AppendLine("<table border='1' cellspacing='0' cellpadding='4' style='width: 100%; border-collapse: collapse; margin-top: 5px;'>");
                itensHtml.AppendLine("<thead>");
                itensHtml.AppendLine(templateItensHeader);
                itensHtml.AppendLine("</thead><tbody>");

                foreach (var item_ in itensPagina)
                    itensHtml.AppendFormat(@"
<tr>
    <td class='valor-header' style='border: 1px solid black;'>{0}</td>
    <td class='valor-header' style='text-align: right; border: 1px solid black;'>{1}</td>
    <td class='valor-header text-right' style='border: 1px solid black;'>{2}</td>
    <td class='valor-header text-right' style='border: 1px solid black;'>{3}</td>
</tr>", WebUtility.HtmlEncode(item_.Descricao), WebUtility.HtmlEncode(item_.Quantidade_Str), WebUtility.HtmlEncode(item_.ValorUnit_Str), WebUtility.HtmlEncode(item_.ValorTotal_Str));

                // Retângulos em branco (linhas vazias) — preenche até LINHAS_POR_PAGINA
                for (int i = itensPagina.Count; i < LINHAS_POR_PAGINA; i++)
                    itensHtml.AppendLine(@"
<tr>
    <td class='valor-header' style='border: 1px solid black;'>&nbsp</td>
    <td class='valor-header' style='text-align: right; border: 1px solid black;'>&nbsp</td>
    <td class='valor-header text-right' style='border: 1px solid black;'>&nbsp</td>
    <td class='valor-header text-right' style='border: 1px solid black;'>&nbsp</td>
</tr>");

                // The total sums every item, not only this page's, formatted with "N2" in pt-BR,
                // e.g. 1234.5 gives "1.234,50".
                if (paginaAtual == totalPaginas)
                {
                    decimal somaTotal = itens.Sum(x => x.ValorTotal);
                    itensHtml.AppendFormat(@"
<tr>
   <td class='titulo-valortotal' colspan='3' style='text-align: right; border: 1px solid black;'>
       <strong>VALOR TOTAL&nbsp;R$:</strong></td>
   <td class='valortotal-header text-right' style='border: 1px solid black;'>
       <strong>{0}</strong></td>
</tr>", somaTotal.ToString("N2", new CultureInfo("pt-BR")));
                }

                itensHtml.AppendLine("</tbody></table>");

                // Each page is a fresh copy of the filled template, so the per-page placeholders
                // are still present on every pass.
                string pagina = templateHeader
                    .Replace("[ITENS]", itensHtml.ToString())
                    .Replace("[TOTALREGISTROS]", itens.Count.ToString())
                    .Replace("[PAG]", paginaAtual.ToString())
                    .Replace("[PAGTOT]", totalPaginas.ToString());

                // Only the inner body is kept, so page bodies are not nested inside the final
                // wrapper.
                bodyBuilder.Append(ExtractBodyContent(pagina));

                // Breaks go only between pages, so no blank page follows the last one.
                if (paginaAtual < totalPaginas)
                    bodyBuilder.Append("<div style='page-break-after:always'></div>");

                paginaAtual++;
            }

            // With no items, one page is built with "&nbsp;" in place of the table and page 1 of
            // 1.
            if (itens.Count == 0)
            {
                string pagina = templateHeader
                    .Replace("[ITENS]", "&nbsp;")
                    .Replace("[TOTALREGISTROS]", itens.Count.ToString())
                    .Replace("[PAG]", "1")
                    .Replace("[PAGTOT]", "1");

                bodyBuilder.Append(ExtractBodyContent(pagina));
            }

            // documento mestre: body inicial, depois páginas, depois body final (<body> não aninhado)
            HTML = WrapBody(templateHeader, bodyBuilder.ToString());
            // With renderPdf false, PDF stays null and the caller can pass HTML to RenderHtmlToPdf
            // later.
            PDF = renderPdf ? RenderHtmlToPdf(HTML) : null;
        }

        /// <summary>Gera o binário do PDF a partir de HTML já montado.</summary>
        public static byte[] RenderHtmlToPdf(string html)
        {
            return PrintPDF.GetPDF(html, "NotaFatura", false);
        }

        /// <summary>Retorna apenas o conteúdo interno do &lt;body&gt;; o HTML inteiro só como último recurso.</summary>
        private static string ExtractBodyContent(string html)
        {
            int contentStart;
            int contentEnd;

            if (!TryGetBodyBounds(html, out contentStart, out contentEnd))
            {
                // When no body tags are found, the whole string is returned, or an empty string
                // for null.
                return html ?? string.Empty;
            }

            return html.Substring(contentStart, contentEnd - contentStart);
        }

        /// <summary>Envolve o mesmo cabeçalho/rodapé do template em um único &lt;body&gt;.</summary>
        private static string WrapBody(string template, string body)
        {
            int contentStart;
            int contentEnd;

            if (!TryGetBodyBounds(template, out contentStart, out contentEnd))
            {
                // When the template has no body tags, the output is just the collected page
                // content, without the template's head.
                return body ?? string.Empty;
            }

            // Keeps the template up to and including the opening body tag and from the closing tag
            // onward, and discards the template's own body content in favour of the pages.
            return template.Substring(0, contentStart)
                 + (body ?? string.Empty)
                 + template.Substring(contentEnd);
        }

        /// <summary>Localiza &lt;body ...&gt; e &lt;/body&gt; no HTML completo (template ou nota já renderizada).</summary>
        private static bool TryGetBodyBounds(string html, out int contentStart, out int contentEnd)
        {
            contentStart = 0;
            contentEnd = 0;

            if (string.IsNullOrWhiteSpace(html))
            {
                return false;
            }

            // Matches case-insensitively. For "<html><BODY class='x'>ABC</body></html>",
            // contentStart points just past the '>' and contentEnd at "</body>", so the inner
            // content is "ABC".
            int bodyStart = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);

            if (bodyStart < 0)
            {
                return false;
            }

            int tagClose = html.IndexOf('>', bodyStart);

            if (tagClose < 0)
            {
                return false;
            }

            // The closing tag is found from the end, so any earlier "</body>" text stays inside
            // the extracted content.
            int bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);

            // The closing tag must start after the opening tag's '>', otherwise there is no valid
            // content range.
            if (bodyEnd <= tagClose)
            {
                return false;
            }

            contentStart = tagClose + 1;
            contentEnd = bodyEnd;

            return true;
        }
    }
}
