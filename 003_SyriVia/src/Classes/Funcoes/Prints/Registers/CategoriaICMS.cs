/*
 * Builds printable reports for ICMS categories through DefaultPrints. The list constructor pages
 * category rows like the other register prints and produces only a PDF. The detail constructor
 * builds summary sections, then splits the per-UF rate rows across pages and keeps both HTML and
 * PDF. The first detail page carries a header panel, the sections and the first part of the table;
 * later pages carry only continuation tables. Rates are formatted in pt-BR, with a dash shown for
 * zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class CategoriaICMS
    {
        private int _totalPorPagina;

        private List<CategoriaICMSModelo5565> _lista;
        private CategoriaICMSModelo5565 _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        private List<CategoriaICMSModelo5565_UFs> _listaItens;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        private string _logoPrints = "";
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();

        private string _bodyFull = $"";
        private string _titulo = "";

        public string HTML = "";
        public byte[] PDF;

        /// <summary>
        /// Paging matches the bank listing: 10 rows per landscape page, 15 per portrait page, and
        /// at least one page.
        /// </summary>
        public CategoriaICMS(List<CategoriaICMSModelo5565> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem das Categorias de ICMS Modelo 55";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            this.PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        /// <summary>
        /// A null UF list is replaced with an empty one, so the detail always renders, with a
        /// placeholder row.
        /// </summary>
        public CategoriaICMS(CategoriaICMSModelo5565 item, List<CategoriaICMSModelo5565_UFs> listaItens, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;

            _item = item;
            _listaItens = listaItens ?? new List<CategoriaICMSModelo5565_UFs>();
            _empresa = empresa;
            _titulo = "Dados da Categoria de ICMS Modelo 55";
            _logoPrints = logoPrints;
            // Runs after _item and _listaItens are assigned, because the sections read both,
            // including the UF count.
            _detailSections = BuildDetailSections();

            // Unlike the list report, the count handed to DefaultPrints here is the number of UF
            // rows.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());
            _defaultPrints.GetBody();
            GetHTMLDetailWithItensList();
            _defaultPrints.GetStruct(_bodyFull);

            this.HTML = _defaultPrints.GetHTML();
            this.PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Iterates lazily and checks cancellation once per category. A full page flags whether
        /// more follow, a trailing partial page is flagged as the last, and an empty list yields
        /// one blank page.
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

                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);

                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;
                    stringHTML = new StringBuilder();
                    count = 0;
                }
            }
            if (!string.IsNullOrEmpty(stringHTML.ToString()))
            {
                string html = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{stringHTML.ToString()}</tbody>
                    </table>";
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }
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
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ";
        }

        /// <summary>
        /// Each text field is HTML-encoded before insertion, and the description is shortened for
        /// the list.
        /// </summary>
        private string GetHTMLListItem(CategoriaICMSModelo5565 item)
        {
            return $@"
                <tr>
					<td class='text-center' style='width: 50px;'>{WebUtility.HtmlEncode(Convert.ToString(item.Codigo))}</td>
                    <td>{WebUtility.HtmlEncode(FormatDescricaoLista(item.Descricao))}</td>
                    <td class='text-center dataTable-item-1'><b>{WebUtility.HtmlEncode(Convert.ToString(item.GeradoEm))}</b><br />{WebUtility.HtmlEncode(Convert.ToString(item.GeradoPor))}</td>
                    <td class='text-center'><div class='status'>{(item.Ativo ? "Ativo" : "Desativado")}</div></td>
                </tr>
            ";
        }

        /// <summary>
        /// Keeps the first 50 characters and appends "..." only when the description is longer;
        /// null becomes empty.
        /// </summary>
        private string FormatDescricaoLista(string descricao)
        {
            if (string.IsNullOrEmpty(descricao)) return string.Empty;
            if (descricao.Length <= 50) return descricao;
            return descricao.Substring(0, 50) + "...";
        }

        private void GetHTMLDetail()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Registers.CategoriaICMS.Detail.html")).ReadToEnd();
            html = html.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildContent(_detailSections, _landscape));

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// The first detail page holds fewer UF rows because the panel and sections share it.
        /// Portrait pages take 18 rows, then 30; landscape pages take 11, then 18.
        /// </summary>
        private int UfsPrimeiraPagina => _landscape ? 11 : 18;
        private int UfsDemaisPaginas => _landscape ? 18 : 30;

        private void GetHTMLDetailWithItensList()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Registers.CategoriaICMS.Detail.html")).ReadToEnd();

            var pages = new List<List<CategoriaICMSModelo5565_UFs>>();
            int index = 0;
            // The do-while always produces at least one page, even for an empty list. With 40 UFs
            // in portrait, the pages take 18 and 22 rows, making 2 pages.
            do
            {
                int capacity = pages.Count == 0 ? UfsPrimeiraPagina : UfsDemaisPaginas;
                int take = Math.Max(0, Math.Min(capacity, _listaItens.Count - index));
                pages.Add(_listaItens.GetRange(index, take));
                index += take;
            } while (index < _listaItens.Count);

            for (int p = 0; p < pages.Count; p++)
            {
                StringBuilder stringHTML = new StringBuilder();
                foreach (var item in pages[p]) stringHTML.Append(GetHTMLDetailsItensListItem(item));
                // The placeholder row spans all 11 columns of the header.
                if (_listaItens.Count == 0)
                    stringHTML.Append("<tr><td colspan='11' class='text-center'>Nenhuma alíquota cadastrada.</td></tr>");

                // Only the first table gets the plain title and a subtitle; later ones are marked
                // as continuations.
                string section = DetailPrintHelper.BuildPanelTableSection(p == 0 ? "Alíquotas por UF" : "Alíquotas por UF (continuação)", "icms", p == 0 ? "Percentuais de ICMS, reduções e ad rem aplicados em cada UF." : null, GetHTMLDetailsItensListHeader(), stringHTML.ToString());
                string content = p == 0
                    ? DetailPrintHelper.BuildPanelContent(BuildDetailPanel(), _detailSections, section)
                    : DetailPrintHelper.BuildPanelContinuation(section);
                // Each page is numbered from 1 and flagged as having a following page except the
                // last one.
                _bodyFull += _defaultPrints.GetBodyContent(html.Replace("[DETAIL_CONTENT]", content), (p + 1).ToString(), p < pages.Count - 1);
            }
            // The total is filled in only after every page exists, replacing the placeholder
            // throughout the accumulated body.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pages.Count.ToString());
        }

        /// <summary>
        /// Uses an empty category when _item is null. The summary switches to singular for exactly
        /// one UF, so 3 gives "3 UFs com alíquota cadastrada". The " por ..." part is omitted when
        /// GeradoPor has no value.
        /// </summary>
        private DetailPrintPanel BuildDetailPanel()
        {
            CategoriaICMSModelo5565 item = _item ?? new CategoriaICMSModelo5565();
            int total = _listaItens.Count;
            return new DetailPrintPanel
            {
                Title = string.IsNullOrWhiteSpace(item.Descricao) ? "Categoria " + item.Codigo : item.Descricao,
                Summary = "Código " + item.Codigo + " · " + (total == 1 ? "1 UF com alíquota cadastrada" : total + " UFs com alíquota cadastrada"),
                Status = item.Ativo ? "Ativo" : "Desativado",
                Note = "Cadastrado em " + item.GeradoEm + (DetailPrintHelper.HasValue(item.GeradoPor) ? " por " + item.GeradoPor : string.Empty)
            };
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            var sections = new List<DetailPrintSection>();
            CategoriaICMSModelo5565 item = _item ?? new CategoriaICMSModelo5565();

            var geral = DetailPrintHelper.AddSection(sections, "Dados gerais", "geral", "Identificação e situação da categoria.");
            DetailPrintHelper.AddRow(geral, "Status", item.Ativo ? "Ativa" : "Desativada");
            DetailPrintHelper.AddRow(geral, "Código", item.Codigo);
            DetailPrintHelper.AddRow(geral, "Descrição", item.Descricao);
            DetailPrintHelper.AddRow(geral, "UFs cadastradas", _listaItens.Count.ToString());

            return sections;
        }

        /// <summary>
        /// pt-BR formatting gives decimal commas, for example 18 becomes "18,00".
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        private string GetHTMLDetailsItensListHeader()
        {
            return $@"
                <tr>
                    <td>UF</td>
                    <td class='text-center'>ICMS</td>
                    <td class='text-center'>Créd. SN</td>
                    <td class='text-center'>IVA</td>
                    <td class='text-center'>FCP</td>
                    <td class='text-center'>Redução</td>
                    <td class='text-center'>Red. ST</td>
                    <td class='text-center'>Red. CF</td>
                    <td class='text-center'>Zera BC</td>
                    <td class='text-center'>Zera BC ST</td>
                    <td class='text-center'>Ad rem</td>
                </tr>
            ";
        }

        private string GetHTMLDetailsItensListItem(CategoriaICMSModelo5565_UFs item)
        {
            return $@"
                <tr>
                    <td style='white-space: nowrap;'><span class='cell-forte'>{WebUtility.HtmlEncode(item.UF)}</span> <span style='color: #8a97a6;'>· {WebUtility.HtmlEncode(item.Estado)}</span></td>
                    <td class='text-center'><span class='cell-forte'>{Percentual(item.Aliquota)}</span></td>
                    <td class='text-center'>{Percentual(item.AliquotaCreditoSimplesNacional)}</td>
                    <td class='text-center'>{Percentual(item.IVA)}</td>
                    <td class='text-center'>{Percentual(item.AliquotaFCP)}</td>
                    <td class='text-center'>{Percentual(item.Reducao)}</td>
                    <td class='text-center'>{Percentual(item.ReducaoST)}</td>
                    <td class='text-center'>{SimNao(item.ReduzConsumidorFinal)}</td>
                    <td class='text-center'>{SimNao(item.ZerarBC)}</td>
                    <td class='text-center'>{SimNao(item.ZerarBCST)}</td>
                    <td class='text-center'>{FormatAdRem(item)}</td>
                </tr>
            ";
        }

        /// <summary>
        /// Zero shows a muted dash. Other values keep two to four decimals, so 12.5 becomes
        /// "12,50%".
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
        /// Shows a dash only when all three ad rem rates are zero and there is no reduction reason.
        /// Otherwise the base rate is always printed, even when it is zero, followed by only the
        /// non-zero extras.
        /// </summary>
        private string FormatAdRem(CategoriaICMSModelo5565_UFs item)
        {
            if (item.Aliquota_adRem_ICMS == 0 && item.Aliquota_adRem_ICMS_Reten == 0 && item.Aliquota_adRem_ICMS_Retido == 0 && string.IsNullOrWhiteSpace(item.Motivo_Reducao_AdRem))
                return "<span class='cell-sub'>—</span>";

            var parts = "<span class='cell-forte'>" + item.Aliquota_adRem_ICMS.ToString("0.00##", PtBr) + "</span>";
            if (item.Aliquota_adRem_ICMS_Reten != 0)
                parts += "<span class='cell-sub'>Retenção " + item.Aliquota_adRem_ICMS_Reten.ToString("0.00##", PtBr) + "</span>";
            if (item.Aliquota_adRem_ICMS_Retido != 0)
                parts += "<span class='cell-sub'>Retido " + item.Aliquota_adRem_ICMS_Retido.ToString("0.00##", PtBr) + "</span>";
            // The reduction line appears only when a reason is present, and it shows the
            // percentage alongside the reason text.
            if (!string.IsNullOrWhiteSpace(item.Motivo_Reducao_AdRem))
                parts += "<span class='cell-sub'>Redução " + item.Percentual_Reducao_Aliquota_AdRem.ToString("0.00##", PtBr) + "% · " + WebUtility.HtmlEncode(FormatMotivoReducaoAdRem(item.Motivo_Reducao_AdRem)) + "</span>";
            return parts;
        }

        /// <summary>
        /// Trims the code before matching, so " 1 " maps like "1". Any other non-blank value is
        /// returned as given, untrimmed, and blank or null gives "Não Informado".
        /// </summary>
        private string FormatMotivoReducaoAdRem(string motivo)
        {
            switch ((motivo ?? string.Empty).Trim())
            {
                case "1": return "Transporte coletivo de passageiros";
                case "9": return "Outros";
                default: if (!string.IsNullOrWhiteSpace(motivo)) return motivo; break;
            }
            return "Não Informado";
        }

    }
}
