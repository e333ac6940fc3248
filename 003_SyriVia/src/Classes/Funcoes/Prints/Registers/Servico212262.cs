/*
 * Builds printable reports for service records: a paged list or a one-record detail sheet, from
 * either ServicosModelo2122 or ServicosModelo62 input. Model 62 input is first turned into
 * ServicosModelo2122 by Modelo2122, so a single set of rendering methods serves both models. Each
 * constructor does all the work. It stores its inputs, creates a DefaultPrints for the company,
 * orientation, logo, title and record count, and calls GetBody. List constructors then pass the
 * lazily built pages of GetHTMLList to GetListPDF. Detail constructors fill _bodyFull through
 * GetHTMLDetail, then call GetStruct, GetHTML and GetPDF in that order.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    /// <summary>
    /// Results are read from the public HTML and PDF fields once construction returns; no further
    /// call is needed or offered.
    /// </summary>
    public class Servico212262
    {
        private string _logoPrints = "";

        /// <summary>
        /// Rows per list page: 10 in landscape, 15 in portrait. The same value cuts rows into
        /// tables in GetHTMLList and sets the page count passed to GetListPDF, so the two always
        /// agree.
        /// </summary>
        private int _totalPorPagina;

        /// <summary>
        /// Detail-sheet body, built only by GetHTMLDetail and handed to GetStruct; list
        /// constructors never touch it.
        /// </summary>
        private string _bodyFull = "";
        private string _titulo = "";

        /// <summary>
        /// The rows and the single record that all rendering methods read; each constructor sets
        /// exactly one of the two, so list methods need _lista and GetHTMLDetail needs _item.
        /// </summary>
        List<ServicosModelo2122> _lista;
        ServicosModelo2122 _item;

        List<ServicosModelo62> _lista2;
        ServicosModelo62 _item2;

        AcessoDados.Cadastros.Empresas _empresa;

        /// <summary>
        /// Set only by the detail constructors; after a list constructor it keeps its empty initial
        /// value.
        /// </summary>
        public string HTML = "";

        DefaultPrints _defaultPrints;


        private bool _landscape;

        /// <summary>
        /// Assigned by every constructor, from GetListPDF for lists and GetPDF for detail sheets.
        /// </summary>
        public byte[] PDF;


        // The list and detail sheets read _lista and _item, so a model 62 service gives them the fields both service models share.
        private static ServicosModelo2122 Modelo2122(ServicosModelo62 item) => new ServicosModelo2122 { Codigo = item.Codigo, Descricao = item.Descricao, Unidade = item.UnidadeStr, ValorSugerido = item.ValorSugerido, TipoAssinante = item.TipoAssinante, TipoUtilizacao = item.TipoUtilizacao, AliquotaPISPASEP = item.AliquotaPISPASEP, AliquotaCOFINS = item.AliquotaCOFINS, Ativo = item.Ativo, Cadastro = item.Cadastro, DataCadastro = item.DataCadastro };

        public Servico212262(List<ServicosModelo62> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // Portrait pages are taller, so they take 15 rows where landscape takes 10.
            _totalPorPagina = landscape ? 10 : 15;

            _lista2 = lista;
            // Every model 62 service is converted once here. List columns that the conversion does
            // not copy, such as Modelo or GeradoEm, show whatever ServicosModelo2122 yields when
            // those members are left unset.
            _lista = lista.Select(Modelo2122).ToList();
            _empresa = empresa;
            _titulo = "Listagem dos Serviços Modelo 21/22";
            _logoPrints = logoPrints;

            // The record count goes to DefaultPrints as text; detail constructors pass "1".
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            // Every constructor calls GetBody right after creating DefaultPrints, before any page
            // content or structure is requested from it.
            _defaultPrints.GetBody();

            // Ceiling division gives the page count: 23 rows in portrait give (23 + 14) / 15 = 2,
            // and 30 rows give 2. An empty list gives 0, which Math.Max raises to 1, matching the
            // one empty page GetHTMLList yields. GetHTMLList is an iterator, so its body runs only
            // while GetListPDF enumerates it, and _defaultPrints must already be set at that
            // point.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), null, null);
        }

        public Servico212262(ServicosModelo62 item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _item2 = item;
            _item = Modelo2122(item);
            _empresa = empresa;
            _titulo = "Dados do Serviço Modelo 21/22";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Must run before GetStruct, because it is the only thing that fills _bodyFull.
            GetHTMLDetail();

            // GetStruct receives the body first; GetHTML and GetPDF are read after it.
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        public Servico212262(List<ServicosModelo2122> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Serviços Modelo 21/22";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Same page arithmetic as the model 62 list constructor; with landscape, 10 rows give
            // (10 + 9) / 10 = 1 page.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), null, null);
        }

        public Servico212262(ServicosModelo2122 item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Serviço Modelo 21/22";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Fills _bodyFull from _item before GetStruct reads it.
            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Yields one HTML block per page. Rows gather in itensHTML; every _totalPorPagina rows
        /// they are closed into a table and yielded. Trace for 23 rows in portrait: row 15 yields
        /// page "1" with more-pages true and moves to page 2, and the last 8 rows come out of the
        /// trailing block as page "2". For exactly 15 rows, page "1" is yielded with more-pages
        /// false, the builder is emptied, and nothing else is yielded.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            var i = 0;
            var countReal = 0;
            var pagina = 1;

            var itensHTML = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked once per row, so a cancelled render stops with
                // OperationCanceledException partway through GetListPDF's enumeration.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                itensHTML.AppendLine(GetHTMLListItem(item));

                i += 1;
                countReal += 1;

                if (i == _totalPorPagina)
                {
                    // Full pages get a 'pagina-N' class on the table; the trailing partial page's
                    // table has no class.
                    var itemHTML = String.Format(@"<table class='pagina-" + pagina + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), itensHTML.ToString());

                    // The third argument tells DefaultPrints whether rows remain after this page;
                    // it is false only when this full page holds the last row.
                    yield return _defaultPrints.GetListPageContent(itemHTML, pagina.ToString(), (countReal < _lista.Count ? true : false));

                    // The page number advances only when rows remain, so the trailing block never
                    // reuses a number already yielded for a page with rows.
                    pagina = (countReal < _lista.Count ? pagina + 1 : pagina);
                    itensHTML = new StringBuilder();
                    i = 0;
                }
            }

            // A non-empty builder means a partial last page; after a full last page the builder
            // was just reset, so this block is skipped.
            if (!String.IsNullOrEmpty(itensHTML.ToString()))
            {
                var itemHTML = String.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), itensHTML.ToString());

                yield return _defaultPrints.GetListPageContent(itemHTML, pagina.ToString(), false);
            }

            // With no rows, neither block above yields anything, so one empty page numbered "1" is
            // produced to match the page count of 1.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        /// <summary>
        /// Seven columns, in the same order as the cells of GetHTMLListItem; changing one means
        /// changing both.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return String.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Descrição</td>
                    <td style='text-align: right;' width='100px'>Valor Sugerido</td>
                    <td class='text-center' width='120px'>Aliquota de ICMS</td>
                    <td class='text-center' width='70px'>Modelo</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// The "Gerado" cell shows GeradoEm in bold above GeradoPor. Every value is HTML-encoded
        /// except the status, which is one of two fixed words chosen from Ativo.
        /// </summary>
        private string GetHTMLListItem(ServicosModelo2122 item)
        {
            return String.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{0}</td>
                    <td>{1}</td>
                    <td style='text-align: right;'>{2}</td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center'>{4}</td>
                    <td class='text-center dataTable-item-1'><b>{5}</b><br />{6}</td>
                    <td class='text-center'><div class='status'>{7}</div></td>
                </tr>
            ", Enc(item.Codigo), Enc(item.Descricao), Enc(item.ValorSugeridoStr), Enc(item.AliquotaICMS_Str), Enc(item.Modelo),
                    Enc(item.GeradoEm),
                    Enc(item.GeradoPor),
                    (item.Ativo ? "Ativo" : "Desativado")
            );
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string and formats other values with their own
        /// ToString. HtmlEncode then escapes markup, so "A&amp;B&lt;" becomes
        /// "A&amp;amp;B&amp;lt;". The final ?? keeps the result non-null.
        /// </summary>
        private static string Enc(object? value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value)) ?? "";
        }

        /// <summary>
        /// Reads the embedded detail template and fills its bracketed placeholders from _item.
        /// Several placeholders are replaced twice: first by a table row that contains the same
        /// token again, then by the encoded value. This lets optional rows appear or not in the
        /// template's fixed positions. If the resource is not found the stream is null and the
        /// StreamReader constructor throws.
        /// </summary>
        private void GetHTMLDetail()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = String.Format("SyriVia.Html.Registers.Servicos.Detail.html");
            var stream = assembly.GetManifestResourceStream(resourceName);
            var content = new StreamReader(stream!).ReadToEnd();

            // Order matters here. string.Replace does not rescan the text it inserts, so the row
            // added for [TIPO_ISENCAO] still holds its own [TIPO_ISENCAO] token, and the next
            // Replace fills it. Swapping the two calls would leave the bare token in the output.
            content = content.Replace("[CODIGO]", Enc(_item.Codigo))
                             .Replace("[DESCRICAO]", Enc(_item.Descricao))
                             .Replace("[QUANTIDADE_FAT]", Enc(_item.QtdeFaturadaStr))
                             .Replace("[VALOR_SUGERIDO]", Enc(_item.ValorSugeridoStr))
                             .Replace("[MODELO]", Enc(_item.Modelo))
                             .Replace("[TIPO_ASSINANTE]", Enc(_item.TipoAssinanteStr))
                             .Replace("[TIPO_UTILIZACAO]", Enc(_item.TipoUtilizacaoStr))
                             .Replace("[CST]", Enc(_item.CST))
                             .Replace("[UNIDADE]", Enc(_item.Unidade))
                             .Replace("[CLASSIFICACAO]", Enc(_item.ClassificacaoModelo2122_Desc))
                             .Replace("[TIPO_ISENCAO]", $@"<tr>
                    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tipo de Isenção/Redução:</td>
                    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TIPO_ISENCAO]</td>
                </tr>")
                             .Replace("[TIPO_ISENCAO]", Enc(_item.TipoIsencaoStr))
                             .Replace("[ALIQUOTA_FEDERAIS]", Enc(_item.AliqValorAproxTribFederaisStr))
                             .Replace("[ALIQUOTA_ESTADUAIS]", Enc(_item.AliqValorAproxTribEstaduaisStr))
                             .Replace("[ALIQUOTA_MUNICIPAIS]", Enc(_item.AliqValorAproxTribMunicipaisStr))
                             .Replace("[GERADOEM]", Enc(_item.GeradoEm))
                             .Replace("[GERADOPOR]", Enc(_item.GeradoPor))
                             .Replace("[STATUS]", (_item.Ativo ? "Ativo" : "Desativado"))
                ;

            // Picks one of three tax layouts. A value of 1 shows ICMS, PIS/PASEP and COFINS. A
            // value of 2, or the exempt ModeloStr label, shows only the tax model. Any other value
            // also adds Redução BC. Because 1 is tested first, it wins even when ModeloStr carries
            // the exempt label.
            if (_item.IncideBaseCalculoOrServIsento == 1)
            {
                content = content.Replace("[MODELO_TRIB]", $@"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Modelo de Tributação:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[MODELO_TRIB]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de ICMS:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_ICMS]</td>
</tr>
<tr>
  
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de PIS/PASEP:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_PISPASEP]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de COFINS:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_COFINS]</td>
</tr>
")
                            .Replace("[MODELO_TRIB]", Enc(_item.ModeloStr))
                            .Replace("[ALIQUOTA_ICMS]", Enc(_item.AliquotaICMS_Str))
                            .Replace("[ALIQUOTA_PISPASEP]", Enc(_item.AliquotaPISPASEP_Str))
                            .Replace("[ALIQUOTA_COFINS]", Enc(_item.AliquotaCOFINS_Str))
                ;
            }
            else if (_item.IncideBaseCalculoOrServIsento == 2 || _item.ModeloStr == "Serviço Isento de Imposto")
            {
                // Only [MODELO_TRIB] is replaced in this branch; the aliquot placeholders are
                // filled only in the other two branches.
                content = content.Replace("[MODELO_TRIB]", $@"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Modelo de Tributação:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[MODELO_TRIB]</td>
</tr>
")
               .Replace("[MODELO_TRIB]", Enc(_item.ModeloStr))
               ;
            }
            else
            {
                // Same rows as the first branch, with Redução BC added between ICMS and PIS/PASEP.
                content = content.Replace("[MODELO_TRIB]", $@"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Modelo de Tributação:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[MODELO_TRIB]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de ICMS:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_ICMS]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Redução BC:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[REDUCAO]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de PIS/PASEP:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_PISPASEP]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Alíquota de COFINS:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[ALIQUOTA_COFINS]</td>
</tr>
")
                            .Replace("[MODELO_TRIB]", Enc(_item.ModeloStr))
                            .Replace("[ALIQUOTA_ICMS]", Enc(_item.AliquotaICMS_Str))
                            .Replace("[REDUCAO]", Enc(_item.ReducaoBC_Str))
                            .Replace("[ALIQUOTA_PISPASEP]", Enc(_item.AliquotaPISPASEP_Str))
                            .Replace("[ALIQUOTA_COFINS]", Enc(_item.AliquotaCOFINS_Str))
                ;
            }

            // Exact, case-sensitive match: only the label "Sem SICI/DICI" gets the single
            // band-type row; any other value, null included, gets all eight SICI/DICI rows.
            if (_item.GrupoSiciBandaStr == "Sem SICI/DICI")
            {
                content = content.Replace("[TIPO_BANDA]", $@"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tipo de Banda:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TIPO_BANDA]</td>
</tr>")
                                .Replace("[TIPO_BANDA]", Enc(_item.GrupoSiciBandaStr))
                                ;
            }
            else
            {
                content = content.Replace("[TIPO_BANDA]", $@"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tipo de Banda:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TIPO_BANDA]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Quantidade de Banda:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[QTD_BANDA]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Banda Dedicada:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[BANDA_DEDICADA]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tecnologia SICI:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TECNO_SICI]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tipo do Produto:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TIPO_PRODUTO]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Meio de Acesso:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[MEIO_ACESSO]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tipo de Atendimento:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TIPO_ATENDIMENTO]</td>
</tr>
<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Tecnologia DICI:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[TECNO_DICI]</td>
</tr>")
                                .Replace("[TIPO_BANDA]", Enc(_item.GrupoSiciBandaStr))
                                .Replace("[QTD_BANDA]", Enc(_item.QtdeSiciBanda))
                                .Replace("[BANDA_DEDICADA]", Enc(_item.QtdeSiciBandaDedicadaStr))
                                .Replace("[TECNO_SICI]", Enc(_item.GrupoSiciTecnologiaStr))
                                .Replace("[TIPO_PRODUTO]", Enc(_item.GrupoDiciTipoProdutoStr))
                                .Replace("[MEIO_ACESSO]", Enc(_item.GrupoDiciMeioAcessoStr))
                                .Replace("[TIPO_ATENDIMENTO]", Enc(_item.GrupoDiciTipoAtendimentoStr))
                                .Replace("[TECNO_DICI]", Enc(_item.GrupoDiciTipoTecnologiaStr))
                                ;
            }

            // The detail sheet is always one page: it is numbered "1", marked as having no
            // following page, and [PAGINATOTAL] in the body becomes "1" after GetBodyContent has
            // produced it.
            var page = 1;
            _bodyFull += _defaultPrints.GetBodyContent(content, page.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", page.ToString());
        }
    }
}
