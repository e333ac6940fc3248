/*
 * Builds printable product-record output in one of two ways. The list constructor pages products
 * into HTML tables, and GetListPDF consumes those lazily yielded pages to produce only a PDF. The
 * detail constructor turns one product into titled sections of label/value rows through
 * DetailPrintHelper. It may switch to landscape when the sections are long, then fills an embedded
 * template and produces both HTML and PDF. Both paths format the suggested price as pt-BR currency
 * with a configurable number of decimals, normalized once in the constructor.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Produtos
    {
        private int _totalPorPagina = 0;
        private List<ProdutosModelo5565> _lista;
        private ProdutosModelo5565 _item;
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private string _logoPrints = "";
        private bool _landscape;
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();
        private string _bodyFull = "";
        private string _titulo = "";
        /// <summary>
        /// Decimal places for the suggested price, kept within 2 to 9 by
        /// NormalizeValorSugeridoPrecision and read by FormatValorSugerido.
        /// </summary>
        private int _valorSugeridoPrecision = 2;
        public string HTML = "";
        public byte[] PDF;
        /// <summary>
        /// Row threshold passed to DetailPrintHelper.ShouldUseLandscape when the detail constructor
        /// picks its orientation.
        /// </summary>
        private const int DetailPortraitRowLimit = 22;

        //CONSTRUTOR DE LISTA
        public Produtos(List<ProdutosModelo5565> lista, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, int valorSugeridoPrecision = 2, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem de Cadastro dos Produtos Modelo 55";
            _logoPrints = logoPrints;
            // Precision is normalized before GetHTMLList runs, because the iterator formats prices
            // only while GetListPDF enumerates it.
            _valorSugeridoPrecision = NormalizeValorSugeridoPrecision(valorSugeridoPrecision);
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            // The page count is a ceiling division floored at 1. For example, 31 products at 10
            // per landscape page give (31 + 9) / 10 = 4, and an empty list gives 1.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        //CONSTRUTOR DE ITEM
        public Produtos(ProdutosModelo5565 item, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, int valorSugeridoPrecision = 2)
        {
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Produto Modelo 55";
            _logoPrints = logoPrints;
            // Precision must be set before BuildDetailSections, which formats the suggested price
            // with it.
            _valorSugeridoPrecision = NormalizeValorSugeridoPrecision(valorSugeridoPrecision);
            _detailSections = BuildDetailSections();
            // Orientation is chosen after the sections exist because ShouldUseLandscape inspects
            // them. A caller asking for landscape always gets it, and the result then drives
            // _totalPorPagina, DefaultPrints and BuildContent.
            _landscape = landscape || DetailPrintHelper.ShouldUseLandscape(_detailSections, DetailPortraitRowLimit);
            _totalPorPagina = _landscape ? 10 : 15;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        //MONTA O A TABELA - LISTAGEM MULTIPLOS
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int contador = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder body = new StringBuilder();
            foreach (var item in _lista)
            {
                // Checked once per product, so cancellation stops the render between rows by
                // throwing.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                body.AppendLine(GetHTMLListItem(item));
                contador++; countReal++;
                if (contador == _totalPorPagina)
                {
                    // Full pages get a table class carrying their page number, such as 'pagina-2';
                    // the partial trailing page below gets a plain table.
                    string content = $@"<table class='pagina-"+ pagina.ToString() +$@"'>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{body.ToString()}</tbody>
                    </table>";
                    // The last argument is true only when products remain after this page, and the
                    // page number advances only in that case.
                    yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), (countReal < _lista.Count));
                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;
                    body = new StringBuilder(); contador = 0;
                }
            }
            // Flushes leftover products as the last page; an exact multiple of the page size
            // leaves body empty and skips this.
            if (!string.IsNullOrEmpty(body.ToString()))
            {
                string content = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{body.ToString()}</tbody>
                    </table>";
                yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), false);
            }
            // With no products, one empty page numbered 1 is yielded, matching the page count of
            // 1.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Descrição</td>
                    <td style='text-align: right;' width='100px'>Valor Sugerido</td>
                    <td class='text-center' width='100px'>NCM</td>
                    <td class='text-center' width='70px'>Modelo</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ";
        }

        //CONSTROI O ITEM
        private string GetHTMLListItem(ProdutosModelo5565 item)
        {
            // Long descriptions are shortened by FormatDescricaoLista, and an empty NCM prints
            // "Não possui NCM".
            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{item.Codigo}</td>
                    <td>{FormatDescricaoLista(item.Descricao)}</td>
                    <td style='text-align: right;'>{FormatValorSugerido(item.ValorSugerido)}</td>
                    <td class='text-center'>{(string.IsNullOrEmpty(item.NCM) ? "Não possui NCM" : item.NCM)}</td>
                    <td class='text-center'>{item.Modelo}</td>
                    <td class='text-center dataTable-item-1'><b>{item.GeradoEm}</b><br />{item.GeradoPor}</td>
                    <td class='text-center'><div class='status'>{(item.Ativo ? "Ativo" : "Desativado")}</div></td>
                </tr>
            ";
        }

        private static string FormatDescricaoLista(string descricao)
        {
            if (string.IsNullOrEmpty(descricao))
                return string.Empty;

            // A 60-character description becomes its first 50 characters plus "...", while 50
            // characters or fewer are returned unchanged.
            return descricao.Length > 50 ? descricao.Substring(0, 50) + "..." : descricao;
        }

        private static int NormalizeValorSugeridoPrecision(int precision)
        {
            // Values outside 2 to 9 revert to 2: 0 becomes 2, 4 stays 4, and 10 becomes 2.
            if (precision < 2 || precision > 9)
                return 2;

            return precision;
        }

        private string FormatValorSugerido(decimal valor)
        {
            // A copy of pt-BR is changed so that the digit setting applies only to this call. For
            // example, with precision 3, 1234.5 formats as "R$ 1.234,500".
            var culture = (CultureInfo)new CultureInfo("pt-BR").Clone();
            culture.NumberFormat.CurrencyDecimalDigits = _valorSugeridoPrecision;
            return valor.ToString("C", culture);
        }

        private void GetHTMLDetail()
        {
            string content = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Registers.Produtos.Detail.html")).ReadToEnd();
            // BuildContent receives the final orientation, so its layout follows any automatic
            // switch to landscape.
            content = content.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildContent(_detailSections, _landscape));
            int page_atual = 1;
            _bodyFull += _defaultPrints.GetBodyContent(content, page_atual.ToString(), false);
            // The detail print is one page, so [PAGINATOTAL] becomes 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", page_atual.ToString());
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            var sections = new List<DetailPrintSection>();
            // A null _item falls back to a new default product, so each property read below has an
            // object.
            var produto = _item ?? new ProdutosModelo5565();

            var geral = DetailPrintHelper.AddSection(sections, "Dados gerais");
            DetailPrintHelper.AddRow(geral, "Status", produto.Ativo ? "Ativo" : "Desativado");
            DetailPrintHelper.AddRow(geral, "Código", produto.Codigo);
            DetailPrintHelper.AddRow(geral, "Descrição", produto.Descricao);
            DetailPrintHelper.AddRow(geral, "Modelo", Convert.ToString(produto.Modelo));
            DetailPrintHelper.AddRow(geral, "Unidade comercial", produto.Unidade_Descricao);
            DetailPrintHelper.AddRow(geral, "Possui unidade tributária", DetailPrintHelper.FormatBool(produto.UnidadeTribPossui));
            // The tributary unit description is passed only when UnidadeTribPossui is set;
            // otherwise an empty string goes to AddRow.
            DetailPrintHelper.AddRow(geral, "Unidade tributária", produto.UnidadeTribPossui ? produto.UnidadeTrib_Descricao : string.Empty);
            DetailPrintHelper.AddRow(geral, "Valor sugerido", FormatValorSugerido(produto.ValorSugerido));
            DetailPrintHelper.AddRow(geral, "NCM", produto.NCM);
            DetailPrintHelper.AddRow(geral, "CEST", produto.CEST);
            DetailPrintHelper.AddRow(geral, "Peso", FormatDecimal(produto.Peso));
            // The flag is the negation of IsSemGTIN, so a blank EAN or "SEM GTIN" reads "Não" and
            // the EAN/GTIN row receives "".
            DetailPrintHelper.AddRow(geral, "Possui código de barras", DetailPrintHelper.FormatBool(!IsSemGTIN(produto.EAN)));
            DetailPrintHelper.AddRow(geral, "EAN/GTIN", FormatGTIN(produto.EAN));
            DetailPrintHelper.AddRow(geral, "Origem", produto.Origem_Descricao);

            var configuracoes = DetailPrintHelper.AddSection(sections, "Configuração tributária");
            DetailPrintHelper.AddRow(configuracoes, "Categoria de ICMS", produto.CategoriaICMS_Descricao);
            DetailPrintHelper.AddRow(configuracoes, "Categoria de CBS/IBS 55/65", FormatCategoriaCBSIBS(produto));
            DetailPrintHelper.AddRow(configuracoes, "Alíquota de IPI", FormatPercent(produto.IPI_Aliquota));
            DetailPrintHelper.AddRow(configuracoes, "Alíquota de PIS", FormatPercent(produto.PIS_Aliquota));
            DetailPrintHelper.AddRow(configuracoes, "Alíquota de COFINS", FormatPercent(produto.COFINS_Aliquota));
            DetailPrintHelper.AddRow(configuracoes, "Alíquotas aproximadas", FormatPercent(produto.AliquotaAproximadaTributos));
            DetailPrintHelper.AddRow(configuracoes, "Fonte", produto.FonteAproximadaTributos);

            var combustiveis = DetailPrintHelper.AddSection(sections, "Combustíveis");
            DetailPrintHelper.AddRow(combustiveis, "Código ANP", produto.Codigo_ANP);
            DetailPrintHelper.AddRow(combustiveis, "Descrição ANP", produto.Descricao_ANP);
            DetailPrintHelper.AddRow(combustiveis, "Alíquota GNP", FormatPercent(produto.AliqGNP_ANP));
            DetailPrintHelper.AddRow(combustiveis, "Alíquota GNn", FormatPercent(produto.AliqGNn_ANP));
            DetailPrintHelper.AddRow(combustiveis, "Alíquota GNi", FormatPercent(produto.AliqGNi_ANP));
            DetailPrintHelper.AddRow(combustiveis, "Percentual mistura BioDiesel", FormatPercent(produto.Percentual_Mistura_BioDiesel));
            DetailPrintHelper.AddRow(combustiveis, "Indicador de importação", produto.Indicador_Importacao_Descricao);
            DetailPrintHelper.AddRow(combustiveis, "UF origem produtor/importador", produto.Indicador_UF_Origem_Descricao);
            DetailPrintHelper.AddRow(combustiveis, "Percentual originário da UF", FormatPercent(produto.Percentual_Origem_UF));

            var auditoria = DetailPrintHelper.AddSection(sections, "Auditoria");
            DetailPrintHelper.AddRow(auditoria, "Gerado em", produto.GeradoEm);
            DetailPrintHelper.AddRow(auditoria, "Gerado por", produto.GeradoPor);

            return sections;
        }

        private static string FormatCategoriaCBSIBS(ProdutosModelo5565 item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            // A stored description wins. Otherwise the numeric ID is shown in invariant form, and
            // without an ID the result is "".
            if (!string.IsNullOrWhiteSpace(item.CategoriaCBSIBS_Descricao))
            {
                return item.CategoriaCBSIBS_Descricao;
            }

            if (!item.CategoriaCBSIBSID.HasValue)
            {
                return string.Empty;
            }

            return item.CategoriaCBSIBSID.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatPercent(decimal value)
        {
            // en-US "F" gives two decimals with a point, so 12.5 becomes "12.50%".
            return value.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%";
        }

        private static string FormatDecimal(decimal value)
        {
            // pt-BR "F" uses a comma, so a weight of 1.25 prints "1,25", unlike the point used in
            // FormatPercent.
            return value.ToString("F", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private static string FormatGTIN(string value)
        {
            // Returns "" for a blank value or the "SEM GTIN" marker, and the code itself
            // otherwise.
            if (string.IsNullOrWhiteSpace(value) || IsSemGTIN(value))
            {
                return string.Empty;
            }

            return value;
        }

        private static bool IsSemGTIN(string value)
        {
            // The comparison trims and ignores case, so " sem gtin " counts as having no GTIN.
            return string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "SEM GTIN", StringComparison.OrdinalIgnoreCase);
        }
    }
}
