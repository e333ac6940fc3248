/*
 * Builds the HTML of one printed page of a model 21/22 invoice from embedded HTML templates,
 * replacing bracketed placeholders with issuer, customer and invoice data. Callers must go in
 * order: GetBody fills the body template with header, service description and footer and leaves
 * [DETAIL] open. GetBodyContent then returns that body with the detail inserted, GetStruct wraps
 * the given body in the structure template into _htmlFull, and only then do GetHTML and GetPDF
 * return anything but an empty string. Print models 2 and 4 get extra word wrapping and table
 * markup.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo2122.Modelos
{
	public class DefaultPrints
	{
		private Empresas _empresa;
		private NFModelo2122_Importada _item;
		private ConfiguracoesNF2122 _config2122;
		private bool _landscape;
		private string _titulo = "";
		private string _logoPrints = "";
		private string _body = "";
		private string _htmlFull = "";

		public DefaultPrints(ConfiguracoesNF2122 config2122, Empresas empresa, NFModelo2122_Importada item,
			bool landscape, string logoPrints, string titulo)
		{
			this._empresa = empresa;
			this._item = item;
			this._landscape = landscape;
			this._titulo = titulo;
			_config2122 = config2122;
			// The logo value goes unchanged into the src attribute of a 60px-high img tag, which
			// later replaces [LOGO].
			this._logoPrints = string.Format("<img id='img1' src='{0}' style='border-width: 0px;' height='60px' />", logoPrints);
		}

		private string GetHeader()
		{
			// Modelo is compared as text: only "22" gives the telecom label and MODELO 22, and
			// every other value is printed as model 21.
			string tipoMod21 = (_item.Modelo.ToString() == "22" ? "Telecomunicação" : "Comunicação");
			string modelMod21 = (_item.Modelo.ToString() == "22" ? "MODELO 22" : "MODELO 21");
			// This Telefone-or-Celular text, falling back to Celular when Telefone is empty, stays
			// in use for any TelefonesIMP value other than 0, 1 or 2.
			string telefPrin = "Fone: " + (!string.IsNullOrEmpty(_empresa.Telefone) ? _empresa.Telefone : _empresa.Celular);
			if (_config2122.TelefonesIMP == 0)
			{
				telefPrin = "Fone: " + (!string.IsNullOrEmpty(_empresa.Telefone) ? _empresa.Telefone : _empresa.Celular);
			}
			else if (_config2122.TelefonesIMP == 1)
			{
				telefPrin = "SAC: " + _empresa.Sac;
			}
			else if (_config2122.TelefonesIMP == 2)
			{
				telefPrin = "Fone: " + (!string.IsNullOrEmpty(_empresa.Telefone) ? _empresa.Telefone : _empresa.Celular) + " - SAC: " + _empresa.Sac;
			}
			// The template is read from the assembly on every call. Data values are HtmlEncoded,
			// but the logo, the type and model labels, the number, the date and CustomerType are
			// inserted as they are because they are fixed text or markup. The complement is
			// appended only when it is not an empty string, and the issue date goes through
			// ToString and DateTime.Parse before being printed as dd/MM/yyyy.
			return (new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.DefaultPrints.Header.html")))).ReadToEnd()
				.Replace("[LOGO]", _logoPrints)
				.Replace("[EMPRESA]", WebUtility.HtmlEncode(_empresa.RazaoSocial))
				.Replace("[EMPENDREÇO]", WebUtility.HtmlEncode(_empresa.Logradouro + ", " + _empresa.Numero +
					(_empresa.Complemento == "" ? "" : " " + _empresa.Complemento)))
				.Replace("[EMPENDREÇO2]", WebUtility.HtmlEncode(_empresa.Bairro + " - " + _empresa.CEP + " - " + _empresa.NomeMunicipio + "/" + _empresa.UF))
				.Replace("[EMPFONE]", WebUtility.HtmlEncode(telefPrin))
				.Replace("[EMPSITE]", WebUtility.HtmlEncode(_empresa.Site))
				.Replace("[EMPEMAIL]", WebUtility.HtmlEncode(_empresa.EmailContato))
				.Replace("[TIPO]", tipoMod21)
				.Replace("[MODELO]", modelMod21)
				.Replace("[SERIE]", WebUtility.HtmlEncode(_item.Serie))
				.Replace("[NUMERONF]", _item.NumeroNF.ToString())
				.Replace("[DATAEMISSAO]", DateTime.Parse(_item.DataEmissao.ToString()).ToString("dd/MM/yyyy", new CultureInfo("pt-BR")))
				.Replace("[EMPCNPJ]", WebUtility.HtmlEncode(_empresa.CNPJ))
				.Replace("[EMPIE]", WebUtility.HtmlEncode(_empresa.IE))
				.Replace("[CLIENTE]", WebUtility.HtmlEncode(_item.RazaoSocial))
				.Replace("[CLILOGRADOURO]", WebUtility.HtmlEncode(_item.Endereco + ", " + _item.Numero + (_item.Complemento == "" ? "" : " " + _item.Complemento)))
				.Replace("[CLICEP]", WebUtility.HtmlEncode(_item.CEP))
				.Replace("[CLIBAIRRO]", WebUtility.HtmlEncode(_item.Bairro))
				.Replace("[CLICIDADE]", WebUtility.HtmlEncode(_item.Cidade))
				.Replace("[CLIUF]", WebUtility.HtmlEncode(_item.Estado))
				.Replace("[CLICNPJ]", WebUtility.HtmlEncode(_item.CNPJCPF))
				.Replace("[CLIIE]", WebUtility.HtmlEncode(_item.IERG))
				.Replace("[CLITIPO]", CustomerType());
		}

		/// <summary>
		/// Must run before GetBodyContent, which works on _body; [DETAIL] is left in place for the
		/// caller.
		/// </summary>
		public void GetBody()
		{
			//Lendo template do layout
			StreamReader objReader = new StreamReader(Assembly.GetExecutingAssembly()
				.GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.DefaultPrints.Body.html")));
			_body = objReader.ReadToEnd();
			//Dados
			_body =
				_body.Replace("[HEADER]", GetHeader())
				.Replace("[DISCRIMINACAO]", ServiceDescription())
				.Replace("[FOOTER]", GetFooter());
		}

		private string GetFooter()
		{
			// Null notes become empty, and the text is encoded before any <br /> is added so the
			// tags survive. Each blank-line pair collapses to one <br />, models 2 and 4 wrap at
			// 135 characters, and the remaining CRLFs then become <br />.
			string obsItem = WebUtility.HtmlEncode(_item.Observacao ?? "").Replace("\r\n\r\n", "<br />");
			if (_config2122.ModeloImpressao == 2 || _config2122.ModeloImpressao == 4)
			{
				obsItem = Utils.WordWrap(obsItem, 135);
			}
			obsItem = obsItem.Replace("\r\n", "<br />");
			return (new StreamReader(Assembly.GetExecutingAssembly()
				.GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.DefaultPrints.Footer.html"))))
				.ReadToEnd()
				.Replace("[OBS]", obsItem);
		}

		/// <summary>
		/// Returns a new string and leaves _body untouched, so the same body can be filled with
		/// different detail content.
		/// </summary>
		public string GetBodyContent(string content)
		{
			return _body.Replace("[DETAIL]", content);
		}

		/// <summary>
		/// Overwrites _htmlFull; the page title is _titulo followed by Utils.TituloFiles.
		/// </summary>
		public void GetStruct(string bodyFull)
		{
			//Lendo template de estrutura
			var content = (new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_2_4.DefaultPrints.Struct.html"))))
				.ReadToEnd();
			//Dados
			_htmlFull = content.Replace("[TITLE]", _titulo + Utils.TituloFiles)
				.Replace("[BODY]", bodyFull);
		}

		/// <summary>
		/// Codes "01" to "08" map to fixed labels, and any other code gives an empty string. For
		/// print models 2 and 4 a non-empty label is wrapped in a five-column table row.
		/// </summary>
		private string CustomerType()
		{
			string customerType = "";
			switch (_item.TipoCliente)
			{
				case "01": customerType = "Tipo: Comercial"; break;
				case "02": customerType = "Tipo: Industrial"; break;
				case "03": customerType = "Tipo: Residencial/Pessoa Física"; break;
				case "04": customerType = "Tipo: Produtor Rural"; break;
				case "05": customerType = "Tipo: Órgão da administração pública estadual direta e suas fundações e autarquias, " +
						"quando mantidas pelo poder público estadual e regidas por normas de direito público, " +
						"nos termos do Convênio ICMS 107/95"; break;
				case "06":
					customerType = "Tipo: Prestador de serviço de telecomunicação responsável pelo recolhimento " +
						"do imposto incidente sobre a cessão dos meios de rede do prestador do serviço ao usuário final, " +
						"nos termos do Convênio ICMS 17/13"; break;
				case "07": customerType = "Tipo: Missões Diplomáticas, Repartições Consulares e Organismos Internacionais, " +
						"nos termos do Convênio ICMS 158/94"; break;
				case "08": customerType = "Tipo: Igrejas e Templos de qualquer natureza"; break;
			}
			if (!string.IsNullOrEmpty(customerType))
			{
				if (_config2122.ModeloImpressao == 2 || _config2122.ModeloImpressao == 4)
				{
					customerType = "<tr><td class='tabletdtodas' colspan='5' align='center'>" + customerType + "</td></tr>";
				}
			}
			return customerType;
		}

		private string ServiceDescription()
		{
			// An empty or null description yields an empty string. Models other than 2 and 4
			// receive the encoded text with only the double line breaks converted, without
			// wrapping or the surrounding table.
			string serviceDescr = !string.IsNullOrEmpty(_item.DiscriminacaoServicosNF21) ? WebUtility.HtmlEncode(_item.DiscriminacaoServicosNF21).Replace("\r\n\r\n", "<br />") : "";
			if (!string.IsNullOrEmpty(serviceDescr))
			{
				if (_config2122.ModeloImpressao == 2 || _config2122.ModeloImpressao == 4)
				{
					serviceDescr = Utils.WordWrap(serviceDescr, 135);
					serviceDescr = serviceDescr.Replace("\r\n", "<br />");
					serviceDescr = getServiceDescription_Modelo_2_4(serviceDescr);
				}
			}
			return serviceDescr;
		}

		/// <summary>
		/// Wraps the already encoded and wrapped text in a rounded table under the "Discriminação
		/// dos Serviços" heading.
		/// </summary>
		private string getServiceDescription_Modelo_2_4(string texto)
		{
			return (
				@"<table class='table-round-corner' style='font-family: Arial, Helvetica Neue, Helvetica, sans-serif; color: #90949c; width: 100%;'>
                        <tr width='100%'>
                            <td class='tabletdtodas' colspan='5' style='font-size: 15px; width: 100%;'>
                            <strong>Discriminação dos Serviços:</strong><br />
                                <div style='font-size: 9px; width: 100%;table-layout: fixed;'>" + texto + @"</div>
                            </td>
                        </tr>
                     </table>"
			);
		}

		public string GetHTML()
		{
			return _htmlFull;
		}

		/// <summary>
		/// Renders whatever GetStruct last stored, so calling it earlier renders an empty document.
		/// </summary>
		public byte[] GetPDF()
		{
			return PrintPDF.GetPDF(_htmlFull, _titulo + Utils.TituloFiles, _landscape);
		}
	}
}
