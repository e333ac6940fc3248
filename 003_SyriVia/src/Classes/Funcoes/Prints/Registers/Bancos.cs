/*
 * Builds printable bank reports through DefaultPrints. The list constructor groups items into
 * fixed-size pages, feeds them lazily to GetListPDF and keeps only a PDF. The detail constructor
 * fills an embedded HTML template and keeps both HTML and PDF. Both constructors create
 * DefaultPrints and call GetBody before any page content is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Bancos
    {
        private int _totalPorPagina;

        private List<SyriVia.Classes.AcessoDados.Cadastros.Bancos> _lista;
        private SyriVia.Classes.AcessoDados.Cadastros.Bancos _item;
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        private string _logoPrints = "";

        private string _bodyFull = $"";
        private string _titulo = "";

        public string HTML = "";
        public byte[] PDF;

        /// <summary>
        /// Landscape pages hold 10 rows and portrait pages 15.
        /// </summary>
        public Bancos(List<SyriVia.Classes.AcessoDados.Cadastros.Bancos> lista, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Bancos";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // The page count is a ceiling division with a minimum of 1. With 23 items in portrait,
            // (23 + 14) / 15 = 2, and an empty list still reports one page.
            this.PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        public Bancos(SyriVia.Classes.AcessoDados.Cadastros.Bancos item, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;

            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Banco";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);

            this.HTML = _defaultPrints.GetHTML();
            this.PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// As an iterator, this runs only while its caller enumerates it, so the cancellation check
        /// happens during rendering, once per item.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder stringHTML = new StringBuilder();
            foreach (var item in _lista)
            {
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                stringHTML.AppendLine(GetHTMLListItem(item));
                count++;
                countReal++;
                if (count == _totalPorPagina)
                {
                    string html = $@"<table class='pagina-{pagina}'>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{stringHTML.ToString()}</tbody>
                    </table>";

                    // The last argument says whether more items follow this full page.
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);

                    // The page number advances only when items remain. With exactly 30 items in
                    // portrait, pagina stays at 2 and nothing more is emitted.
                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;
                    stringHTML = new StringBuilder();
                    count = 0;
                }
            }
            // A trailing partial page gets the current page number and a table without the
            // pagina-N class.
            if (!string.IsNullOrEmpty(stringHTML.ToString()))
            {
                string html = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{stringHTML.ToString()}</tbody>
                    </table>";
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }
            // An empty list still yields one blank page, so the document always has at least one
            // page.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Código</td>
                    <td>Nome</td>
                    <td class='text-center' width='120px'>Gerado</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(SyriVia.Classes.AcessoDados.Cadastros.Bancos item)
        {
            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{item.Codigo}</td>
                    <td><h4 class='dataTable-item-title'>{item.Nome}</h4></td>
                    <td class='text-center dataTable-item-1'><b>{item.GeradoEm}</b><br />{item.GeradoPor}</td>                    
                </tr>
            ";
        }

        private void GetHTMLDetail()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Registers.Bancos.Detail.html")).ReadToEnd();
            // A null field value passed to string.Replace removes its placeholder.
            html = html
                .Replace("[COD]", _item.Codigo)
                .Replace("[NOME]", _item.Nome)
                .Replace("[GERADOEM]", _item.GeradoEm)
                .Replace("[GERADOPOR]", _item.GeradoPor);

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
            // A detail report is always a single page, so the total is fixed at 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

    }
}
