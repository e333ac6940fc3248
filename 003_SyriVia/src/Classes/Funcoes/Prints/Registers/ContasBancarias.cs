/*
 * Renders bank account prints in two modes: a paginated list of accounts, or a one-page detail
 * sheet for one account. The list constructor gives DefaultPrints.GetListPDF a lazily produced
 * sequence of page fragments plus the page count. The detail constructor fills an embedded HTML
 * template, collects it in _bodyFull and passes it to GetStruct before reading HTML and PDF.
 * Pagination uses 10 rows per page in landscape and 15 in portrait.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class ContasBancarias
    {
        private int _totalPorPagina;
        private string _logoPrints = "";
        private bool _landscape;
        private List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> _lista;
        private SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias _item;
        private AcessoDados.Cadastros.Empresas _empresa;

        private DefaultPrints _defaultPrints;
        public byte[] PDF;

        private string _bodyFull = "";
        public string HTML = "";

        private string _titulo = "";

        public ContasBancarias(List<SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Contas Bancárias";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            // The page count is a ceiling with a floor of 1. For example, 31 accounts in portrait
            // give (31 + 14) / 15 = 3, and an empty list gives 1.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }

        public ContasBancarias(SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _item = item;
            _empresa = empresa;
            _titulo = "Dados da Contas Bancária";
            _logoPrints = logoPrints;

            // The record-count label is fixed at "1", since the detail shows a single account.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// A lazy iterator: it runs only as GetListPDF enumerates it, checking cancellation per row
        /// and yielding one fragment each time _totalPorPagina rows are collected.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int controle = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder itens = new StringBuilder();
            foreach (var item in _lista)
            {
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                itens.AppendLine(GetHTMLListItem(item));
                controle++;
                countReal++;

                if (controle == _totalPorPagina)
                {
                    var html = string.Format(@"<table class='pagina-" + pagina + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", this.GetHTMLListHeader(), itens.ToString());
                    // The third argument is true only when rows remain after this page.
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);
                    // The page number does not advance after the final full page. That way, with
                    // exactly 15 rows in portrait, the page is numbered 1 and no second page
                    // follows.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    itens = new StringBuilder();
                    controle = 0;
                }
            }

            // Any leftover rows, fewer than a full page, become the last page. With 20 rows in
            // portrait this is page 2 with 5 rows.
            if (!string.IsNullOrEmpty(itens.ToString()))
            {
                var html = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", this.GetHTMLListHeader(), itens.ToString());
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }

            // An empty list still yields one blank page, matching the page count of 1.
            if (_lista.Count == 0)
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
        }

        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Banco</td>
                    <td>Nome Agência</td>
                    <td>Agência</td>
                    <td>Conta</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// The bank column reads item.Banco, while the detail sheet shows BancoCarteira. The
        /// generation date and author share one cell.
        /// </summary>
        private string GetHTMLListItem(SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias item)
        {
            return string.Format(@"
                <tr>
                    <td style='width: 50px;'>{0}</td>
                    <td><h4 class='dataTable-item-title'>{1}</h4></td>
                    <td>{2}</td>
                    <td>{3}</td>
                    <td>{4}</td>    
                    <td class='text-center dataTable-item-1'><b>{5}</b><br />{6}</td>
                    <td class='text-center'><div class='status'>{7}</div></td>
                </tr>
            ", item.Codigo, item.Banco, item.NomeAgencia, item.Agencia, item.Conta, item.GeradoEm, item.GeradoPor, item.Ativo ? "Ativo" : "Desativado");
        }

        private void GetHTMLDetail()
        {
            // Reads the detail template from the embedded resources and substitutes each bracketed
            // placeholder with the matching account field.
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Registers.ContasBancarias.Detail.html"))).ReadToEnd();

            html = html.Replace("[CODIGO]", _item.Codigo)
                .Replace("[BANCOCARTEIRA]", _item.BancoCarteira)
                .Replace("[NOMEAGENCIA]", _item.NomeAgencia)
                .Replace("[AGENCIA]", _item.Agencia)
                .Replace("[CONTA]", _item.Conta)
                .Replace("[GERADOEM]", _item.GeradoEm)
                .Replace("[GERADOPOR]", _item.GeradoPor)
                .Replace("[STATUS]", _item.Ativo ? "Ativo" : "Desativado");

            // The detail is always one page, so [PAGINATOTAL] becomes 1.
            int contadorPag = 1;
            this._bodyFull += _defaultPrints.GetBodyContent(html, contadorPag.ToString(), false);
            this._bodyFull = this._bodyFull.Replace("[PAGINATOTAL]", contadorPag.ToString());
        }
    }
}
