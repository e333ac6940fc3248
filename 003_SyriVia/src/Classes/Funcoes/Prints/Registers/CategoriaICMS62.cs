/*
 * Renders the ICMS model 62 category prints, either as a paginated list of categories or as a
 * detail page for one category followed by its per-state rate table. Each constructor does all the
 * work and leaves its result in the public PDF field; the detail constructor also fills HTML. The
 * list path gives DefaultPrints a lazily produced sequence of page fragments together with a
 * precomputed page count. The detail path adds every page to _bodyFull, patches in the total page
 * count, and only then passes the whole body to GetStruct before reading HTML and PDF. Row and
 * cell markup comes from this class, while cards, panels and icons come from DetailPrintHelper.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class CategoriaICMS62
    {
        /// <summary>
        /// Rows per list page: 10 in landscape and 15 in portrait. The same value also sets the
        /// page count passed to GetListPDF.
        /// </summary>
        private int _totalPorPagina;
        private string _logoPrints = "";
        private bool _landscape;
        private List<CategoriaICMSModelo62> _lista;
        private CategoriaICMSModelo62 _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        /// <summary>
        /// Per-UF rates shown in the detail print. The detail constructor turns a null argument
        /// into an empty list, so this field is never null on that path.
        /// </summary>
        private List<CategoriaICMSModelo62_UFs> _listaItens;
        /// <summary>
        /// Sections built once by BuildDetailSections and embedded only in the first detail page.
        /// </summary>
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();

        private DefaultPrints _defaultPrints;
        public byte[] PDF;

        private string _bodyFull = "";
        public string HTML = "";

        private string _titulo = "";

        public CategoriaICMS62(List<CategoriaICMSModelo62> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem das Categorias de ICMS Modelo 62";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            // The page count is a ceiling division with a floor of 1. For example, 23 items in
            // portrait give (23 + 14) / 15 = 2 pages, and 0 items give Math.Max(1, 0) = 1, which
            // matches the single blank page GetHTMLList yields for an empty list.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }

        public CategoriaICMS62(CategoriaICMSModelo62 item, List<CategoriaICMSModelo62_UFs> listaItens, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _item = item;
            // A null list becomes an empty one so that Count, GetRange and the "no rate"
            // placeholder row all work without null checks.
            _listaItens = listaItens ?? new List<CategoriaICMSModelo62_UFs>();
            _empresa = empresa;
            _titulo = "Dados da Categoria de ICMS Modelo 62";
            _logoPrints = logoPrints;
            // Sections must be built after _listaItens is assigned, because the "UFs cadastradas"
            // row reads its count, and before page assembly, because the first page embeds them.
            _detailSections = BuildDetailSections();

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());
            _defaultPrints.GetBody();
            // _bodyFull must be complete, with [PAGINATOTAL] already replaced, before GetStruct
            // receives it; HTML and PDF are read only after that.
            GetHTMLDetailWithItensList();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// An iterator method, so none of this body runs until GetListPDF enumerates it. Rows are
        /// collected until a page is full, then one page fragment is yielded and a new buffer is
        /// started.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int controle = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder itens = new StringBuilder();
            foreach (var item in _lista)
            {
                // Checks the render scope's cancellation token once per row, so a cancelled render
                // stops by throwing between rows.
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
                    // The third argument is true only while more rows remain after this page.
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);
                    // The page number advances only if rows remain. With 30 items in portrait,
                    // page 1 is yielded at row 15 and pagina becomes 2; at row 30 page 2 is
                    // yielded and pagina stays 2.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    itens = new StringBuilder();
                    controle = 0;
                }
            }

            // Yields the trailing partial page. With 23 items in portrait, rows 16–23 form page 2
            // here, marked as the last page.
            if (!string.IsNullOrEmpty(itens.ToString()))
            {
                var html = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", this.GetHTMLListHeader(), itens.ToString());
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }

            // An empty list still produces one empty page, so the output always has at least one
            // page.
            if (_lista.Count == 0)
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
        }

        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
					<td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Descrição</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// Builds one table row: the generation date and author are stacked in one cell, and the
        /// description is shortened by FormatDescricaoLista.
        /// </summary>
        private string GetHTMLListItem(CategoriaICMSModelo62 item)
        {
            return string.Format(@"
                <tr>
					<td class='text-center' style='width: 50px;'>{0}</td>
                    <td>{1}</td>
                    <td class='text-center dataTable-item-1'><b>{2}</b><br />{3}</td>
                    <td class='text-center'><div class='status'>{4}</div></td>
                </tr>
            ", item.Codigo, this.FormatDescricaoLista(item.Descricao), item.GeradoEm, item.GeradoPor, item.Ativo ? "Ativo" : "Desativado");
        }

        /// <summary>
        /// Null or empty input gives an empty string, text of up to 50 characters is returned
        /// unchanged, and longer text is cut. A 60-character description becomes its first 50
        /// characters plus "...", 53 characters in all.
        /// </summary>
        private string FormatDescricaoLista(string descricao)
        {
            if (string.IsNullOrEmpty(descricao))
                return string.Empty;

            if (descricao.Length <= 50)
                return descricao;

            return descricao.Substring(0, 50) + "...";
        }

        private void GetHTMLDetail()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Registers.CategoriaICMS62.Detail.html"))).ReadToEnd();
            html = html.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildContent(_detailSections, _landscape));

            int contadorPag = 1;
            this._bodyFull += _defaultPrints.GetBodyContent(html, contadorPag.ToString(), false);
            this._bodyFull = this._bodyFull.Replace("[PAGINATOTAL]", contadorPag.ToString());
        }

        /// <summary>
        /// The first detail page holds fewer UF rows than later pages (18 against 30 in portrait,
        /// 11 against 18 in landscape), because only the first page also carries the identification
        /// panel and the sections.
        /// </summary>
        private int UfsPrimeiraPagina
        {
            get { return _landscape ? 11 : 18; }
        }

        private int UfsDemaisPaginas
        {
            get { return _landscape ? 18 : 30; }
        }

        /// <summary>
        /// Splits the UF list into page-sized groups and renders each group as one page. Only page
        /// 1 gets the panel and sections; later pages get the bare continuation frame.
        /// [PAGINATOTAL] is then replaced with the group count.
        /// </summary>
        private void GetHTMLDetailWithItensList()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Registers.CategoriaICMS62.Detail.html"))).ReadToEnd();

            List<List<CategoriaICMSModelo62_UFs>> grupos = new List<List<CategoriaICMSModelo62_UFs>>();
            int index = 0;
            // The do-while always creates at least one group. With an empty list it adds a single
            // empty group (Math.Max keeps the size at 0). With 50 UFs in portrait the groups are
            // 18, 30 and 2.
            do
            {
                int linhasPagina = Math.Max(0, Math.Min(grupos.Count == 0 ? UfsPrimeiraPagina : UfsDemaisPaginas, _listaItens.Count - index));
                grupos.Add(_listaItens.GetRange(index, linhasPagina));
                index += linhasPagina;
            } while (index < _listaItens.Count);

            for (int i = 0; i < grupos.Count; i++)
            {
                StringBuilder itens = new StringBuilder();
                foreach (var item in grupos[i])
                {
                    itens.Append(GetHTMLDetailsItensListItem(item));
                }

                // Shown only when there are no UFs at all; colspan 8 spans the eight header
                // columns.
                if (_listaItens.Count == 0)
                {
                    itens.Append("<tr><td colspan='8' class='text-center'>Nenhuma alíquota cadastrada.</td></tr>");
                }

                var tabela = DetailPrintHelper.BuildPanelTableSection(
                    i == 0 ? "Alíquotas por UF" : "Alíquotas por UF (continuação)",
                    "icms",
                    i == 0 ? "Percentuais de ICMS, FCP, redução e diferimento aplicados em cada UF." : null,
                    GetHTMLDetailsItensListHeader(),
                    itens.ToString());

                // Page 1 wraps the table in the full panel with header, sections and note. Later
                // pages use only the card frame.
                var conteudo = i == 0
                    ? DetailPrintHelper.BuildPanelContent(BuildDetailPanel(), _detailSections, tabela)
                    : DetailPrintHelper.BuildPanelContinuation(tabela);

                // Page numbers are 1-based. The third argument is true on every page except the
                // last.
                this._bodyFull += _defaultPrints.GetBodyContent(html.Replace("[DETAIL_CONTENT]", conteudo), (i + 1).ToString(), i < grupos.Count - 1);
            }

            // The total is known only after the loop, so the placeholder is replaced across the
            // whole body at once.
            this._bodyFull = this._bodyFull.Replace("[PAGINATOTAL]", grupos.Count.ToString());
        }

        /// <summary>
        /// Resumo do topo do print da categoria cujo detalhe está sendo exibido.
        /// </summary>
        private DetailPrintPanel BuildDetailPanel()
        {
            // A null item falls back to an empty model, so the panel still renders. A blank
            // description makes the title "Categoria " plus the code, and the note adds " por ..."
            // only when GeradoPor has text.
            CategoriaICMSModelo62 registro = _item ?? new CategoriaICMSModelo62();
            int totalUfs = _listaItens.Count;

            return new DetailPrintPanel
            {
                Title = string.IsNullOrWhiteSpace(registro.Descricao) ? "Categoria " + registro.Codigo : registro.Descricao,
                Summary = "Código " + registro.Codigo + " · " + (totalUfs == 1 ? "1 UF com alíquota cadastrada" : totalUfs + " UFs com alíquota cadastrada"),
                Status = registro.Ativo ? "Ativo" : "Desativado",
                Note = "Cadastrado em " + registro.GeradoEm + (DetailPrintHelper.HasValue(registro.GeradoPor) ? " por " + registro.GeradoPor : string.Empty),
            };
        }

        /// <summary>
        /// Builds the single "geral" section. Each value goes through DetailPrintHelper.AddRow, so
        /// blank values print as "Não informado" and every value is HTML-encoded.
        /// </summary>
        private List<DetailPrintSection> BuildDetailSections()
        {
            var sections = new List<DetailPrintSection>();
            CategoriaICMSModelo62 registro = _item ?? new CategoriaICMSModelo62();

            var geral = DetailPrintHelper.AddSection(sections, "Dados gerais", "geral", "Identificação e situação da categoria.");
            // BuildPanelContent drops rows labelled "Status", so this row appears only in the
            // portrait/landscape ficha layouts. In the panel, status is shown by the header badge.
            DetailPrintHelper.AddRow(geral, "Status", registro.Ativo ? "Ativa" : "Desativada");
            DetailPrintHelper.AddRow(geral, "Código", registro.Codigo);
            DetailPrintHelper.AddRow(geral, "Descrição", registro.Descricao);
            DetailPrintHelper.AddRow(geral, "UFs cadastradas", _listaItens.Count.ToString());

            return sections;
        }

        private string GetHTMLDetailsItensListHeader()
        {
            return @"
                <tr>
                    <td>UF</td>
                    <td class='text-center'>ICMS</td>
                    <td class='text-center'>FCP</td>
                    <td class='text-center'>Redução</td>
                    <td class='text-center'>Diferimento</td>
                    <td class='text-center'>Base do diferimento</td>
                    <td class='text-center'>FCP no dif.</td>
                    <td class='text-center'>IE UF destino</td>
                </tr>
            ";
        }

        /// <summary>
        /// UF, state and IE are HTML-encoded. The three deferral columns show values only when
        /// DefinirDiferimento is set, otherwise they show dash or "Não" placeholders. A blank IE
        /// also prints a dash.
        /// </summary>
        private string GetHTMLDetailsItensListItem(CategoriaICMSModelo62_UFs item)
        {
            return string.Format(@"
                <tr>
                    <td style='white-space: nowrap;'><span class='cell-forte'>{0}</span> <span style='color: #8a97a6;'>· {1}</span></td>
                    <td class='text-center'><span class='cell-forte'>{2}</span></td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center'>{4}</td>
                    <td class='text-center'>{5}</td>
                    <td class='text-center'>{6}</td>
                    <td class='text-center'>{7}</td>
                    <td class='text-center'>{8}</td>
                </tr>
            ",
                WebUtility.HtmlEncode(item.UF),
                WebUtility.HtmlEncode(item.Estado),
                Percentual(item.Aliquota),
                Percentual(item.AliquotaFCP),
                Percentual(item.Reducao),
                item.DefinirDiferimento ? "<span class='cell-forte'>" + item.PercentualDiferimento.ToString("0.00##", PtBr) + "%</span>" : "<span class='cell-sub'>Não</span>",
                item.DefinirDiferimento ? FormatFormacaoBase(item.FormacaoBaseDiferimento) : "<span class='cell-sub'>—</span>",
                item.DefinirDiferimento ? SimNao(item.IncluirFCPDiferimento) : "<span class='cell-sub'>—</span>",
                string.IsNullOrWhiteSpace(item.IE_UF_Destino) ? "<span class='cell-sub'>—</span>" : WebUtility.HtmlEncode(item.IE_UF_Destino));
        }

        /// <summary>
        /// Zero prints as a dash. Other values use at least two and at most four decimals with a
        /// comma separator: 12 gives "12,00%", 4.5 gives "4,50%" and 1.2345 gives "1,2345%".
        /// </summary>
        private static string Percentual(decimal valor)
        {
            return valor == 0 ? "<span class='cell-sub'>—</span>" : valor.ToString("0.00##", PtBr) + "%";
        }

        private static string SimNao(bool valor)
        {
            return valor ? "<span class='cell-forte'>Sim</span>" : "<span class='cell-sub'>Não</span>";
        }

        /// <summary>
        /// Code 1 is "Normal" and code 2 is "Por dentro"; any other value, including 0, prints "Não
        /// informada".
        /// </summary>
        private static string FormatFormacaoBase(int formacao)
        {
            switch (formacao)
            {
                case 1:
                    return "Normal";
                case 2:
                    return "Por dentro";
                default:
                    return "<span class='cell-sub'>Não informada</span>";
            }
        }

        /// <summary>
        /// A fixed pt-BR culture gives comma decimals whatever the thread culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    }
}
