/*
 * Renders a model 21/22 invoice and its item list to HTML and PDF, doing all the work in the
 * constructor. GetHTMLDetailWithItensList totals every item, computes the access key, then cuts
 * the items into pages of 20. Each page is built through its own DefaultPrints (GetBody,
 * GetBodyContent, GetStruct), so the header and footer repeat on every page, and the pages are
 * joined with page breaks into _bodyFull. The outer DefaultPrints then wraps _bodyFull in the
 * structure template, and HTML and PDF are read from it. Item rows differ for print models 2 and
 * 4, and invoice-wide totals are repeated on every page.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo2122.Modelos
{
	public class NotaFiscal
	{
		private NFModelo2122_Importada _item;
		private List<NFModelo2122_Importada_Itens> _listaItens;
		private Empresas _empresa;
		private ConfiguracoesNF2122 _config2122;
		private DefaultPrints _defaultPrints;
		private bool _landscape;
		/// <summary>
		/// Filled once by the constructor with the rendered PDF bytes.
		/// </summary>
		public byte[]? PDF;
		private string _bodyFull = "";
		private string _logoPrints = "";
		private string _titulo = "";
		public string HTML = "";

		public NotaFiscal(ConfiguracoesNF2122 config2122, NFModelo2122_Importada item, List<NFModelo2122_Importada_Itens> listaItens, Empresas empresa,
			bool landscape, string logoPrints)
		{
			this._landscape = landscape;
			this._item = item;
			this._listaItens = listaItens;
			this._empresa = empresa;
			this._logoPrints = logoPrints;
			_config2122 = config2122;

			_titulo = "SyncNF-e - Impressão da Nota Fiscal Modelo 21 / 22";
			// This instance only supplies the final structure wrapper around _bodyFull. Each
			// page's header, body and footer come from the per-page instances.
			_defaultPrints = new DefaultPrints(_config2122, _empresa, _item, _landscape, _logoPrints, _titulo);
			_defaultPrints.GetBody();
			// Must run before GetStruct, because it is what fills _bodyFull.
			GetHTMLDetailWithItensList();
			_defaultPrints.GetStruct(_bodyFull);

			// HTML and PDF come from the same _htmlFull, so the PDF is rendered during
			// construction.
			HTML = _defaultPrints.GetHTML();
			PDF = _defaultPrints.GetPDF();
		}

		private void GetHTMLDetailWithItensList()
		{
			int _maxItensPage = 20; //Quantidade máxima de itens por página
			int totalItens = _listaItens.Count;
			// Pages are rounded up: 45 items give 3 pages of 20, 20 and 5. An empty list gives 0
			// pages, so the page loop never runs and _bodyFull stays empty.
			int maxPages = (int)Math.Ceiling((decimal)totalItens / _maxItensPage);
			//Valores
			decimal valorTotal = 0;
			decimal valorTotalIsento = 0;
			decimal valorTotalOutros = 0;
			decimal valorBaseCalc = 0;
			decimal valorAliq = 0;
			decimal valorTotalICMS = 0;
			decimal valorTributosFederal = 0;
			decimal valorTributosEstadual = 0;
			decimal valorTributosMunicipal = 0;
			foreach (NFModelo2122_Importada_Itens item in _listaItens)
			{
				valorTotalOutros += item.OutrosValores;
				valorTotalIsento += item.ServIsento;
				valorBaseCalc += item.BaseCalculo;
				// The invoice total sums quantity supplied times unit value, while the item rows
				// add the discounts back on top of this product.
				valorTotal += (item.QtdeFornecida * item.ValorUnit);
				// The rate is overwritten rather than summed, so it ends as the last item's rate,
				// or 0 for an empty list.
				valorAliq = item.AliquotaICMS;
				valorTotalICMS += item.ICMS;
				valorTributosFederal += item.ValorAproxTribFederais;
				valorTributosEstadual += item.ValorAproxTribEstaduais;
				valorTributosMunicipal += item.ValorAproxTribMunicipais;
			}
			//Gera chave de acesso
			string chaveAcesso = "";
			// Issue years up to 2016 hash five fields, the last being base times the last rate
			// (base 100 at rate 18 gives 18). Later years hash seven fields, which add total ICMS,
			// the issue date and the issuer CNPJ, and pass ISO-8859-1 to GetMD5.
			if (DateTime.Parse(_item.DataEmissao.ToString()).Year <= 2016)
			{
				chaveAcesso =
					Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
					Utils.GetNumeros(_item.CNPJCPF, 14),
					Utils.GetNumeros(_item.NumeroNF.ToString(), 9),
					Utils.GetDecimal(valorTotal, 2, 12),
					Utils.GetDecimal(valorBaseCalc, 2, 12),
					Utils.GetDecimal(valorBaseCalc * (valorAliq / 100), 2, 12)));
			}
			else
			{
				chaveAcesso =
					Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
					Utils.GetNumeros(_item.CNPJCPF, 14),
					Utils.GetNumeros(_item.NumeroNF.ToString(), 9),
					Utils.GetDecimal(valorTotal, 2, 12),
					Utils.GetDecimal(valorBaseCalc, 2, 12),
					Utils.GetDecimal(valorTotalICMS, 2, 12),
					Utils.GetData(DateTime.Parse(_item.DataEmissao.ToString())),
					Utils.GetNumeros(_empresa.CNPJ, 14)), Encoding.GetEncoding("iso-8859-1"));
			}
			// DataPrestacao must hold a value here; .Value on an empty nullable throws
			// InvalidOperationException.
			string periodoPrest = _item.DataPrestacao.Value.ToString("dd/MM/yyyy", new CultureInfo("pt-BR"));
			// The default period is the month name from Utils.getMesPorExtenso followed by "/" and
			// the four-digit year.
			string periodoPrestExib = Utils.getMesPorExtenso(DateTime.Parse(_item.DataPrestacao.ToString()).ToString("MM"))
				+ DateTime.Parse(_item.DataPrestacao.ToString()).ToString("/yyyy");
			// Cancelado is turned to text and parsed back, so it must print as "True" or "False".
			string modoCancelado = (bool.Parse(_item.Cancelado.ToString()) ? "CANCELADA" : "ACEITA");
			// With the start/end option on and a final date present, models 2 and 4 show "start a
			// end" in dd/MM/yyyy; otherwise the month/year text is kept.
			if (_config2122.ModeloImpressao == 2 && _config2122.DataPrestacaoInicialFinal)
			{
				periodoPrestExib = (!_item.DataPrestacaoFinal.HasValue ? periodoPrestExib :
					periodoPrest + " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy"));
			}
			if (_config2122.ModeloImpressao == 4 && _config2122.DataPrestacaoInicialFinal)
			{
				periodoPrestExib = (!_item.DataPrestacaoFinal.HasValue ? periodoPrestExib :
					periodoPrest + " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy"));
			}

			StringBuilder body_FULL = new StringBuilder();
			//geração da página!
			for (int p = 1; p <= maxPages; p++)
			{
				StringBuilder resultItens = new StringBuilder();
				// Slice bounds for this page: for 45 items, page 3 covers indexes 40 to 44 (inicio
				// 40, fim 45).
				int inicio = (p - 1) * _maxItensPage;
				int fim = Math.Min(inicio + _maxItensPage, totalItens);
				for (int i = inicio; i < fim; i++)
				{
					NFModelo2122_Importada_Itens item = _listaItens[i];
					// Only the first item of each page gets the td-item-first class.
					string styleItems = (i == inicio ? "td-item-first" : "td-item-middle");
					// A fresh accumulator per item means each Create call starts with null fields,
					// so its first line gets no leading <br />.
					Itens_Modelos itensValor = new Itens_Modelos();
					// Models other than 2 and 4 add no item, padding or closing rows.
					if (_config2122.ModeloImpressao == 2)
					{
						CreateInvoiceItemsModel_2(itensValor, item);
						resultItens.Append(GetItemsModel_2(itensValor.Produto, itensValor.Valortotal, itensValor.BC, itensValor.Aliquota, styleItems));
						// The discount row is added after the item row with a fresh accumulator,
						// so the discount lines form their own row, joined with <br />.
						if (item.Desconto > 0 || item.DescontoIncondicional > 0)
						{
							styleItems = "td-item-middle";
							itensValor = new Itens_Modelos();
							CreateInvoiceItemsDiscountModel_2(itensValor, item);
							resultItens.Append(GetItemsModel_2(itensValor.Produto, itensValor.Valortotal, itensValor.BC, itensValor.Aliquota, styleItems));
						}
					}
					else if (_config2122.ModeloImpressao == 4)
					{
						CreateInvoiceItemsModel_4(itensValor, item);
						resultItens.Append(GetItemsModel_4(itensValor.Produto, itensValor.Qtd, itensValor.ValorUnit, itensValor.Valortotal, itensValor.BC, itensValor.Aliquota, styleItems));
						if (item.Desconto > 0 || item.DescontoIncondicional > 0)
						{
							styleItems = "td-item-middle";
							itensValor = new Itens_Modelos();
							CreateInvoiceItemsDiscountModel_4(itensValor, item);
							resultItens.Append(GetItemsModel_4(itensValor.Produto, itensValor.Qtd, itensValor.ValorUnit, itensValor.Valortotal, itensValor.BC, itensValor.Aliquota, styleItems));
						}
					}
				}
				if (!_config2122.ImpressaoSemLinhasItens)
				{
					// Padding counts items, not discount rows: 5 items with two discount rows get
					// 15 blank rows, giving 22 rows before the closing row.
					int b = (_maxItensPage - (fim - inicio));
					for (int i = 0; i < b; i++)
					{
						if (_config2122.ModeloImpressao == 2)
						{
							resultItens.Append(GetItemsModel_2("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "td-item-middle"));
						}
						else if (_config2122.ModeloImpressao == 4)
						{
							resultItens.Append(GetItemsModel_4("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "td-item-middle"));
						}
					}
				}

				// The closing td-item-last row is added even when padding is turned off.
				if (_config2122.ModeloImpressao == 2)
				{
					resultItens.Append(GetItemsModel_2("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "td-item-last"));
				}
				else if (_config2122.ModeloImpressao == 4)
				{
					resultItens.Append(GetItemsModel_4("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "td-item-last"));
				}

				//Lendo template do corpo
				String content = "";
				// Model 2 selects its own detail template and every other value selects model 4's.
				// The using blocks dispose the reader and the stream.
				using (Stream streamRead = Assembly.GetExecutingAssembly()
					.GetManifestResourceStream(_config2122.ModeloImpressao == 2 ? "SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.Modelo_2.Detail.html" :
						"SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.Modelo_4.Detail.html"))
				{
					using (StreamReader objReader = new StreamReader(streamRead))
					{
						content = objReader.ReadToEnd();
					}
				}
				// Totals, key, period, CFOP and status are invoice-wide, so every page shows the
				// same values. "C2" formats in the current culture's currency.
				content = content
					.Replace("[ITENS]", resultItens.ToString())
					.Replace("[BCICMSTOTAL]", valorBaseCalc.ToString("C2"))
					.Replace("[ICMSTOTAL]", valorTotalICMS.ToString("C2"))
					.Replace("[TOTALISENTO]", valorTotalIsento.ToString("C2"))
					.Replace("[TOTALOUTROS]", valorTotalOutros.ToString("C2"))
					.Replace("[TOTAL]", valorTotal.ToString("C2"))
					.Replace("[CHAVE]", chaveAcesso.Insert(4, ".").Insert(9, ".").Insert(14, ".").Insert(19, ".").Insert(24, ".").Insert(29, ".").Insert(34, "."))
					.Replace("[PERIODOPRESTA]", periodoPrestExib)
					.Replace("[CFOP]", WebUtility.HtmlEncode(_item.CFOP))
					.Replace("[STATUS]", modoCancelado);

				//Estrutura da página html + pdf
				DefaultPrints pageContent = new DefaultPrints(_config2122, _empresa, _item, _landscape, _logoPrints, _titulo);
				pageContent.GetBody();
				pageContent.GetStruct(pageContent.GetBodyContent(content));
				string body = pageContent.GetHTML();
				// After the page numbers are filled in, the literal "Paginas 1 / 1" becomes "Via
				// Unica", so only a single-page invoice whose template renders exactly that text
				// is relabelled.
				body = body.Replace("[PAG]", p.ToString()).Replace("[PAGTOT]", maxPages.ToString()).Replace("Paginas 1 / 1", "Via Unica");

				// A page-break div goes before every page except the first.
				if (p > 1)
				{
					body_FULL.Append("<div style='page-break-before:always'></div>");
				}
				body_FULL.Append(body);
			}
			_bodyFull = body_FULL.ToString();
		}

		/// <summary>
		/// Cell texts for one table row; each field starts null and collects lines separated by
		/// &lt;br /&gt;, so multi-line cells stay aligned across columns.
		/// </summary>
		public class Itens_Modelos
		{
			public string Produto;
			public string Qtd;
			public string ValorUnit;
			public string Valortotal;
			public string BC;
			public string Aliquota;
		}

		/// <summary>
		/// The total cell shows the value before discounts: quantity 2, unit 45 and discounts
		/// totalling 10 print 100. The base gets the discounts added back only when it equals
		/// quantity times unit; otherwise it is shown as stored.
		/// </summary>
		private void CreateInvoiceItemsModel_2(Itens_Modelos itensValor, NFModelo2122_Importada_Itens item)
		{
			itensValor.Produto +=
				(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;" + WebUtility.HtmlEncode(item.Descricao) :
					"<br />&nbsp;" + WebUtility.HtmlEncode(item.Descricao));
			itensValor.Valortotal +=
				(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + (((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional))).ToString("#,##0.#0") :
					"<br />&nbsp;" + (((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional))).ToString("#,##0.#0"));
			itensValor.BC +=
				(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" + (item.QtdeFornecida * item.ValorUnit == item.BaseCalculo ? (item.BaseCalculo + (item.Desconto + item.DescontoIncondicional)) : item.BaseCalculo).ToString("#,##0.#0") :
					"<br />&nbsp;" + (item.QtdeFornecida * item.ValorUnit == item.BaseCalculo ? (item.BaseCalculo + (item.Desconto + item.DescontoIncondicional)) : item.BaseCalculo).ToString("#,##0.#0"));
			itensValor.Aliquota +=
				(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" + item.AliquotaICMS.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.AliquotaICMS.ToString("#,##0.#0"));
		}

		/// <summary>
		/// Adds a conditional line and then an unconditional line when each is positive, and
		/// returns the number added (0, 1 or 2). The base and rate cells get blank lines so every
		/// column keeps the same line count.
		/// </summary>
		private int CreateInvoiceItemsDiscountModel_2(Itens_Modelos itensValor, NFModelo2122_Importada_Itens item)
		{
			int linhaDesc = 0;
			if (item.Desconto > 0)
			{
				itensValor.Produto +=
					(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")" :
					"<br />&nbsp;Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")");
				itensValor.Valortotal +=
					(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + item.Desconto.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.Desconto.ToString("#,##0.#0"));
				itensValor.BC +=
					(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Aliquota +=
					(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" :
					"<br />&nbsp;");

				linhaDesc++;
			}

			if (item.DescontoIncondicional > 0)
			{
				itensValor.Produto +=
					(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")" :
					"<br />&nbsp;Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")");
				itensValor.Valortotal +=
					(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + item.DescontoIncondicional.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.DescontoIncondicional.ToString("#,##0.#0"));
				itensValor.BC +=
					(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Aliquota +=
					(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" :
					"<br />&nbsp;");

				linhaDesc++;
			}
			return linhaDesc;
		}

		/// <summary>
		/// Model 4 spreads the discounts over the quantity supplied: unit 20, quantity 4 and
		/// discounts totalling 8 show a unit of 22 and a total of 88. When quantity is 0 the raw
		/// unit is shown to avoid division by zero. The quantity cell prints QtdeContratada, while
		/// the values use QtdeFornecida.
		/// </summary>
		private void CreateInvoiceItemsModel_4(Itens_Modelos itensValor, NFModelo2122_Importada_Itens item)
		{
			itensValor.Produto +=
				(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;" + WebUtility.HtmlEncode(item.Descricao) :
					"<br />&nbsp;" + WebUtility.HtmlEncode(item.Descricao));
			itensValor.ValorUnit +=
				(string.IsNullOrEmpty(itensValor.ValorUnit) ?
					"&nbsp;" + (item.QtdeFornecida == 0 ? item.ValorUnit : (item.ValorUnit + (item.Desconto + item.DescontoIncondicional) / item.QtdeFornecida)).ToString("#,##0.#0") :
					"<br />&nbsp;" + (item.QtdeFornecida == 0 ? item.ValorUnit : (item.ValorUnit + (item.Desconto + item.DescontoIncondicional) / item.QtdeFornecida)).ToString("#,##0.#0"));
			itensValor.Qtd +=
				(string.IsNullOrEmpty(itensValor.Qtd) ?
					"&nbsp;" + item.QtdeContratada.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.QtdeContratada.ToString("#,##0.#0"));
			itensValor.Valortotal +=
				(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + (((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0")) :
					"<br />&nbsp;" + (((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0")));
			itensValor.BC +=
				(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" + (item.QtdeFornecida * item.ValorUnit == item.BaseCalculo ? (item.BaseCalculo + (item.Desconto + item.DescontoIncondicional)) : item.BaseCalculo).ToString("#,##0.#0") :
					"<br />&nbsp;" + (item.QtdeFornecida * item.ValorUnit == item.BaseCalculo ? (item.BaseCalculo + (item.Desconto + item.DescontoIncondicional)) : item.BaseCalculo).ToString("#,##0.#0"));
			itensValor.Aliquota +=
				(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" + item.AliquotaICMS.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.AliquotaICMS.ToString("#,##0.#0"));
		}

		/// <summary>
		/// Same as the model 2 version, with blank unit and quantity lines added as well. Descricao
		/// must be non-null here because it is trimmed before encoding.
		/// </summary>
		private int CreateInvoiceItemsDiscountModel_4(Itens_Modelos itensValor, NFModelo2122_Importada_Itens item)
		{
			int linhaDesc = 0;
			if (item.Desconto > 0)
			{
				itensValor.Produto +=
					(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao.Trim()) + ")" :
					"<br />&nbsp;Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao.Trim()) + ")");
				itensValor.Valortotal +=
					(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + item.Desconto.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.Desconto.ToString("#,##0.#0"));
				itensValor.ValorUnit +=
					(string.IsNullOrEmpty(itensValor.ValorUnit) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Qtd +=
					(string.IsNullOrEmpty(itensValor.Qtd) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.BC +=
					(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Aliquota +=
					(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" :
					"<br />&nbsp;");

				linhaDesc++;
			}

			if (item.DescontoIncondicional > 0)
			{
				itensValor.Produto +=
					(string.IsNullOrEmpty(itensValor.Produto) ?
					"&nbsp;Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao.Trim()) + ")" :
					"<br />&nbsp;Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao.Trim()) + ")");
				itensValor.Valortotal +=
					(string.IsNullOrEmpty(itensValor.Valortotal) ?
					"&nbsp;" + item.DescontoIncondicional.ToString("#,##0.#0") :
					"<br />&nbsp;" + item.DescontoIncondicional.ToString("#,##0.#0"));
				itensValor.ValorUnit +=
					(string.IsNullOrEmpty(itensValor.ValorUnit) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Qtd +=
					(string.IsNullOrEmpty(itensValor.Qtd) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.BC +=
					(string.IsNullOrEmpty(itensValor.BC) ?
					"&nbsp;" :
					"<br />&nbsp;");
				itensValor.Aliquota +=
					(string.IsNullOrEmpty(itensValor.Aliquota) ?
					"&nbsp;" :
					"<br />&nbsp;");

				linhaDesc++;
			}
			return linhaDesc;
		}

		/// <summary>
		/// Builds one five-column row, with the product cell spanning two columns. Values are
		/// inserted unescaped, so callers pass text that is already encoded or &amp;nbsp;.
		/// </summary>
		private string GetItemsModel_2(string produto, string valortotal, string bc, string aliq, string styleItems)
		{
			StringBuilder resultItens = new StringBuilder();
			resultItens.AppendFormat(
				@"                
								<tr>
                                    <td class='td-item-detail {4}' colspan='2' style='border-right: solid 1px #ddd; font-size: 9pt;color: black;'>
                                        {0}
                                    </td>
                                    <td class='td-item-detail {4}' align='right' style='border-right: solid 1px #ddd; font-size: 9pt;color: black;'>
                                        {1}
                                    </td>
                                    <td class='td-item-detail {4}' align='right' style='border-right: solid 1px #ddd; font-size: 9pt;color: black;'>
                                        {2}
                                    </td>
                                    <td class='td-item-detail {4}' style='border-right: solid 1px #ddd; font-size: 9pt;color: black;'>
                                        {3}
                                    </td>
                                </tr>",
				produto, valortotal, bc, aliq, styleItems);
			return resultItens.ToString();
		}

		/// <summary>
		/// Builds one six-cell row with fixed pixel widths; the values are inserted unescaped, just
		/// as in the model 2 row.
		/// </summary>
		private string GetItemsModel_4(string produto, string qtd, string valorunit, string valortotal, string bc, string aliq, string styleItems)
		{
			StringBuilder resultItens = new StringBuilder();
			resultItens.AppendFormat(@"
		<tr>
			<td class='td-item-detail {6}' width='250px'>{0}</td>
			<td class='td-item-detail {6}' width='51px' align='right'>{1}</td>
			<td class='td-item-detail {6}' width='130px' align='right'>{2}</td>
			<td class='td-item-detail {6}' width='130px' align='right'>{3}</td>
			<td class='td-item-detail {6}' width='179px' align='right'>{4}</td>
			<td class='td-item-detail {6}' width='131px'>{5}</td>
		</tr>", produto, qtd, valorunit, valortotal, bc, aliq, styleItems);
			return resultItens.ToString();
		}
	}
}
