/*
 * Builds SPED record reports as PDF, either a paginated list of records or a detail page for one
 * record. Both constructors set up a DefaultPrints helper with the company, orientation, logo and
 * title, and call GetBody before any content is rendered. The list path passes the iterator
 * GetHTMLList to GetListPDF, so each page's HTML is built only when that sequence is enumerated.
 * The detail path fills an embedded HTML template, wraps it with GetStruct, and keeps both the
 * HTML and the PDF. In the list path, cancellation is checked once per record through
 * PdfRenderScope.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyncNFe_PDF;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo62
{
    public class SPED
    {
        #region Private Properties
        /// <summary>
        /// Rows per list page: 10 in landscape, 15 in portrait; it drives both the page split and
        /// the page count.
        /// </summary>
        private int _totalPorPagina;
        /// <summary>
        /// Assigned only by the list constructor.
        /// </summary>
        private List<NFModelo62_SPED> _lista;
        /// <summary>
        /// Assigned only by the detail constructor and read by GetHTMLDetail.
        /// </summary>
        private NFModelo62_SPED? _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;                
        private string _logoPrints = "";
        /// <summary>
        /// Holds the detail page markup that GetHTMLDetail builds, which is then passed to
        /// GetStruct.
        /// </summary>
        private string _bodyFull = "";
        private string _titulo = "";
        private bool _landscape;
        #endregion

        #region Public Properties
        public byte[] PDF;
        /// <summary>
        /// Set only by the detail constructor; for a list report it stays empty and only PDF is
        /// filled.
        /// </summary>
        public string HTML = "";
        #endregion

        #region Constructors
        /// <summary>
        /// Método construtor do relatório em PDF
        /// </summary>
        /// <param name="lista"></param>
        /// <param name="empresa"></param>
        /// <param name="landscape"></param>
        /// <param name="logoPrints"></param>
        public SPED(
            List<NFModelo62_SPED> lista,
            Empresas empresa,
            bool landscape,
            string logoPrints,
            Action<int, int, string>? progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos SPEDs";
            _logoPrints = logoPrints;

            // The last argument is the record count as text.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            progress?.Invoke(0, _lista.Count, "Preparando os arquivos SPED da listagem...");
            // The page count is a ceiling division: 23 records in portrait give (23 + 14) / 15 = 2
            // pages. An empty list gives 0, which Math.Max raises to 1, matching the single blank
            // page that GetHTMLList yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }
        /// <summary>
        /// Método construtor do relatório PDF
        /// </summary>
        /// <param name="item"></param>
        /// <param name="empresa"></param>
        public SPED(
            NFModelo62_SPED item,
            Empresas empresa,
            bool landscape,
            string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do SPED";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // This must run after GetBody and before GetStruct, because GetStruct consumes the
            // _bodyFull this call builds, and HTML and PDF are read only after that.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }
        #endregion

        #region Funções privadas
        private IEnumerable<string> GetHTMLList(Action<int, int, string>? progress = null)
        {
            // count is the number of rows on the current page and is reset per page; countReal is
            // the total number of records processed and decides whether more pages follow.
            int count = 0;
            int countReal = 0, pagina = 1;
            StringBuilder body = new StringBuilder();
            foreach (NFModelo62_SPED item in _lista)
            {
                // Cancelamento cooperativo a cada item.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();

                body.AppendLine(GetHTMLListItem(item));
                count++;
                countReal++;
                if (count == _totalPorPagina)
                {
                    // The doubled braces survive the interpolation as {0} and {1} for
                    // string.Format. Only full pages get the pagina-N class; the remainder table
                    // below has none.
                    string _reportContent = string.Format(@$"<table class='pagina-{pagina}'>
                            <thead>{{0}}</thead>
                            <tbody>{{1}}</tbody>
                    </table>", GetHTMLListHeader(), body.ToString());

                    // The third argument is true while records remain. With 30 records at 15 per
                    // page, record 15 gives 15 < 30, so true and the page advances to 2; record 30
                    // gives false, and the page number stays at 2.
                    yield return _defaultPrints.GetListPageContent(_reportContent, pagina.ToString(), countReal < _lista.Count); // Chama primeiro a página atual e depois incrementa o contador
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina; // Incrementa o contador de página se não for a última página
                    body = new StringBuilder(); // Limpa o conteúdo para a próxima página
                    count = 0; // Reseta o contador de itens na página
                }
            }

            // The body is non-empty only when a partial last page is left over. When the record
            // count is an exact multiple of the page size, the body was cleared after the last
            // full page, so no extra page is produced.
            if (!string.IsNullOrEmpty(body.ToString()))
            {
                string _reportContent = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), body.ToString());

                yield return _defaultPrints.GetListPageContent(_reportContent, pagina.ToString(), false); // Chama a última página com o conteúdo restante
            }

            // Se não houver itens na lista, retorna a página vazia
            if (_lista.Count == 0)
            {
                // An empty list produces one blank page numbered 1, which agrees with the minimum
                // page count of 1 computed in the constructor.
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false); // Chama a última página com conteúdo vazio
            }
        }
        /// <summary>
        /// The same header row is placed in the thead of every page table.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return (@$"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center'>Mês</td>
                    <td class='text-center'>Ano</td>
                    <td class='text-center'>Tipo</td>
                    <td class='text-center'>Perfil</td>
                    <td class='text-center'>Gerado em</td>
                    <td class='text-center'>Gerado por</td>
                    <td class='text-center'>Aprovado</td>
                    <td class='text-center'>Cancelado</td>
                </tr>
            ");
        }
        /// <summary>
        /// Builds one table row per record, with the approval and cancellation flags shown as Sim
        /// or Não.
        /// </summary>
        private string GetHTMLListItem(NFModelo62_SPED item)
        {
            return (@$"
                <tr>
                    <td>{item.Descricao}</td>
                    <td class='text-center'>{item.Mes_Str}</td>
                    <td class='text-center'>{item.Ano}</td>
                    <td class='text-center'>{item.Tipo_Str}</td>
                    <td class='text-center'>{item.Perfil}</td>
                    <td class='text-center'>{item.GeradoEm}</td>
                    <td class='text-center'>{item.GeradoPor}</td>
                    <td class='text-center'><div class='status'>{(item.Aprovada ? "Sim" : "Não")}</div></td>
                    <td class='text-center'><div class='status'>{(item.Cancelado ? "Sim" : "Não")}</div></td>
                </tr>
            ");
        }
        private void GetHTMLDetail()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The template is read from an embedded resource in the executing assembly.
            var streamReader = new StreamReader(assembly.GetManifestResourceStream($@"SyriVia.Html.Invoices.NFcom.SPED.Detail.html"));
            var html = streamReader.ReadToEnd();

            // Fills the fixed placeholders; the reference is built as month text, a slash and the
            // year.
            html = html.Replace("[DESCRICAO]", _item.Descricao)
                       .Replace("[GERADO_EM]", _item.GeradoEm)
                       .Replace("[GERADO_POR]", _item.GeradoPor)
                       .Replace("[APROVADA]", _item.Aprovada ? "Sim" : "Não")
                       .Replace("[CANCELADA]", _item.Cancelado ? "Sim" : "Não")
                       .Replace("[STATUS]", _item.Status)
                       .Replace("[REFERENCIA]", _item.Mes_Str + "/" + _item.Ano.ToString())
                       .Replace("[TIPO]", _item.Tipo_Str)
                       .Replace("[PERFIL]", _item.Perfil);

            // Each optional field is replaced in two steps. First the placeholder becomes a table
            // row that still contains the same placeholder, and the next Replace puts the value
            // into that row. If the steps were swapped, the value would be inserted first and the
            // row would never appear.
            if (_item.Aprovada)
            {
                html = html.Replace("[APROVADA_DATA]", @$"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Aprovado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[APROVADA_DATA]</td>
</tr>
").Replace("[APROVADA_DATA]", _item.DataAprovada_Str)
                .Replace("[APROVADA_RESPONSAVEL]", @$"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Aprovado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[APROVADA_RESPONSAVEL]</td>
</tr>
").Replace("[APROVADA_RESPONSAVEL]", _item.Aprovador);
            }
            else
            {
                // When the record is not approved, both placeholders are removed so the template
                // shows no approval rows.
                html = html.Replace("[APROVADA_DATA]", "")
                           .Replace("[APROVADA_RESPONSAVEL]", "");
            }

            // The cancellation rows follow the same two-step pattern as the approval rows.
            if (_item.Cancelado)
            {
                html = html.Replace("[CANCELADA_DATA]", @$"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
").Replace("[CANCELADA_DATA]", _item.DataCancelada_Str)
                .Replace("[CANCELADA_RESPONSAVEL]", @$"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
").Replace("[CANCELADA_RESPONSAVEL]", _item.Cancelador);
            }
            else
            {
                html = html.Replace("[CANCELADA_DATA]", "")
                           .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            // The detail report is always a single page, so 1 is used both as the page number and
            // as the total.
            int count = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, count.ToString(), false);
            // Any [PAGINATOTAL] token in the accumulated body is set to the fixed total of one
            // page.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", count.ToString());         
        }
        #endregion
    }
}
