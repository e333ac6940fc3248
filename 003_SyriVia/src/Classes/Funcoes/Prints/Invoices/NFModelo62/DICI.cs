/*
 * Renders records of type NFModelo62_DICI as HTML and PDF through DefaultPrints, either as a
 * paginated list or as a single-record detail page. The list constructor calls GetBody, then
 * passes the lazy page sequence from GetHTMLList, a page count and the progress callback to
 * GetListPDF. The detail constructor calls GetBody, fills _bodyFull in GetHTMLDetail, then calls
 * GetStruct, GetHTML and GetPDF in that order. Only the detail path sets HTML; the list path
 * leaves it empty.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.Prints;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62
{
    public class DICI
    {
        int _totalPorPagina;
        List<NFModelo62_DICI> _lista;
        NFModelo62_DICI _item;
        Empresas _empresa;
        Prints.DefaultPrints _defaultPrints;
        bool _landscape;
        string _logoPrints = "";
        string _bodyFull = "";
        string _titulo = "";

        public byte[] PDF;
        /// <summary>
        /// Stays empty after the list constructor, because only the detail constructor assigns it.
        /// </summary>
        public string HTML = "";

        public DICI(List<NFModelo62_DICI> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            // Rows per page: 10 in landscape, 15 in portrait.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos DICI (Modelo 62)";
            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());

            _defaultPrints.GetBody();
            if (progress != null)
            {
                progress(0, _lista.Count, "Preparando os arquivos DICI da listagem...");
            }
            // Ceiling division gives the page count: 23 portrait items give (23 + 14) / 15 = 2
            // pages. Math.Max returns 1 for an empty list, which matches the single blank page
            // GetHTMLList yields in that case.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }

        public DICI(NFModelo62_DICI item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do DICI (Modelo 62)";
            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");

            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// An iterator, so rows are built only while GetListPDF enumerates the result. Each yielded
        /// string is one finished page with the header repeated.
        /// </summary>
        IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int totalPorPagina = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder rows = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checks for cancellation before each item, so a cancelled render stops between
                // rows with OperationCanceledException.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();

                rows.AppendLine(GetHTMLListItem(item));
                totalPorPagina++;
                countReal++;

                if (totalPorPagina == _totalPorPagina)
                {
                    string html = $"<table class='pagina-{pagina}'><thead>{GetHTMLListHeader()}</thead><tbody>{rows.ToString()}</tbody></table>";
                    // The last argument is true only while items remain after this page.
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);
                    // The page number advances only if more items follow. With 30 portrait items
                    // it goes to 2 after item 15 and stays 2 after item 30, and the empty buffer
                    // then adds no extra page.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    rows = new StringBuilder();
                    totalPorPagina = 0;
                }
            }

            // Emits the trailing partial page, such as items 16–23 of 23, marked as the last page.
            if (!string.IsNullOrEmpty(rows.ToString()))
            {
                string html = $"<table><thead>{GetHTMLListHeader()}</thead><tbody>{rows.ToString()}</tbody></table>";
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }

            // With no items, one empty page numbered 1 is yielded, so the PDF still has a page.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        string GetHTMLListHeader()
        {
            return "<tr><td>Descrição</td><td class='text-center' width='80px'>Mês</td><td class='text-center' width='80px'>Ano</td><td class='text-center' width='120px'>Gerado</td><td class='text-center' width='50px'>Status</td></tr>";
        }

        string GetHTMLListItem(NFModelo62_DICI item)
        {
            // A null description becomes empty. Anything longer than 50 characters is cut to 50
            // and "..." is added.
            string descricao = item.Descricao ?? "";
            if (descricao.Length > 50)
            {
                descricao = descricao.Substring(0, 50) + "...";
            }
            string status = item.Cancelado ? "Cancelado" : "Ativo";

            return $"<tr><td>{descricao}</td><td class='text-center'>{item.Mes_Str}</td><td class='text-center'>{item.Ano}</td><td class='text-center'><b>{item.GeradoEm}</b><br />{item.GeradoPor}</td><td class='text-center'><div class='status'>{status}</div></td></tr>";
        }

        void GetHTMLDetail()
        {
            string html = "<table style='width:100%; border-collapse:collapse;'>" +
                         "<tr><td style='padding:8px; font-weight:bold;'>Descrição</td><td style='padding:8px;'>[DESCRICAO]</td></tr>" +
                         "<tr><td style='padding:8px; font-weight:bold;'>Referência</td><td style='padding:8px;'>[REFERENCIA]</td></tr>" +
                         "<tr><td style='padding:8px; font-weight:bold;'>Gerado em</td><td style='padding:8px;'>[GERADO_EM]</td></tr>" +
                         "<tr><td style='padding:8px; font-weight:bold;'>Gerado por</td><td style='padding:8px;'>[GERADO_POR]</td></tr>" +
                         "<tr><td style='padding:8px; font-weight:bold;'>Status</td><td style='padding:8px;'>[STATUS]</td></tr>" +
                         "[CANCELADA_DATA]" +
                         "</table>";

            // Fills each placeholder with the single item's values. The reference becomes month
            // text, a slash and the year.
            html = html
                .Replace("[DESCRICAO]", _item.Descricao ?? "")
                .Replace("[REFERENCIA]", _item.Mes_Str + "/" + _item.Ano.ToString())
                .Replace("[GERADO_EM]", _item.GeradoEm)
                .Replace("[GERADO_POR]", _item.GeradoPor)
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo");

            // The cancellation row is added only for cancelled items. Otherwise the placeholder is
            // replaced with nothing so it does not show in the output.
            if (_item.Cancelado)
            {
                html = html.Replace("[CANCELADA_DATA]", "<tr><td style='padding:8px; font-weight:bold;'>Cancelado em</td><td style='padding:8px;'>" + _item.DataCancelada_Str + "</td></tr>");
            }
            else
            {
                html = html.Replace("[CANCELADA_DATA]", "");
            }

            _bodyFull += _defaultPrints.GetBodyContent(html, "1", false);
            // A detail print is always one page, so the total-pages placeholder is set to 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", "1");
        }
    }
}
