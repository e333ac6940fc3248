/*
 * Renders training records to PDF, either as a paged list table or as a one-page detail sheet. The
 * list path streams page fragments lazily to DefaultPrints, together with a page count that uses
 * the same page size. The detail path fills placeholders in an embedded HTML template with the
 * training data and the issuing company's identification block, and also exposes the resulting
 * HTML.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Globalization;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Treinamentos
    {
        private int _totalPorPagina;
        private List<AcessoDados.Cadastros.Treinamentos> _lista;
        private AcessoDados.Cadastros.Treinamentos _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private string _logoPrints = "";
        private bool _landscape;
        private string _bodyFull = "";
        private string _titulo = "";
        public byte[] PDF;
        public string HTML = "";

        public Treinamentos(List<AcessoDados.Cadastros.Treinamentos> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints,
            Action<int, int, string>? progress = null)
        {
            _landscape = landscape;
            // 10 rows per landscape page and 15 per portrait page; the ceiling formula below must
            // use the same size as GetHTMLList.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = $"Listagem de Treinamentos";
            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Ceiling division with a minimum of one page: 31 portrait rows give (31 + 14) / 15 =
            // 3.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina),
                progress: progress);
        }

        public Treinamentos(AcessoDados.Cadastros.Treinamentos item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {            
            // Orientation comes only from the argument here, because the detail template is a
            // fixed single page.
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Treinamento";
            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Iterator consumed by GetListPDF; each row checks the render cancellation token. Full
        /// pages are emitted when the row counter reaches the page size, then any remainder is
        /// emitted, and an empty list yields one blank page.
        /// </summary>
        IEnumerable<string> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int item = 0;
            int countReal = 0;
            int pagina = 1;

            StringBuilder sbListItem = new StringBuilder();

            foreach (var t in _lista)
            {
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sbListItem.AppendLine(GetHTMLListItem(t));
                item++;
                countReal++;
                if (item == _totalPorPagina)
                {
                    string tableContent = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                        GetHTMLListHeader(), sbListItem.ToString());

                    // The final flag is true only while rows remain after this page.
                    yield return _defaultPrints.GetListPageContent(tableContent, pagina.ToString(), countReal < _lista.Count);

                    // The page number stays put after the last full page, so an exact multiple of
                    // the page size does not skip a number.
                    pagina = (countReal < _lista.Count) ? (pagina + 1) : pagina;

                    sbListItem = new StringBuilder();
                    item = 0;
                }
            }

            if (!string.IsNullOrEmpty(sbListItem.ToString()))
            {
                string tableContent = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                        GetHTMLListHeader(), sbListItem.ToString());

                yield return _defaultPrints.GetListPageContent(tableContent, pagina.ToString(), false);
            }

            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        string GetHTMLListHeader()
        {
            string html = string.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td class='text-center'>Agendamento</td>
                    <td class='text-center'>Tipo</td>
                    <td>Razão Social(s)</td>
                    <td>Email</td>
                    <td width='200px'>Telefone</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>                    
                </tr>
            ");

            return html;
        }

        string GetHTMLListItem(AcessoDados.Cadastros.Treinamentos treinamento)
        {
            string emailContato = WebUtility.HtmlEncode(treinamento.EmailContato);
            int atIndex = emailContato.IndexOf('@');
            var softHyphenEmail = atIndex > 0
                ? emailContato.Insert(atIndex, "\u2060")
                : emailContato;

            string html = string.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td>{3}</td>
                    <td>{4}</td>
                    <td>{5}</td>
                    <td class='text-center dataTable-item-1'><b>{6}</b><br />{7}</td>
                    <td class='text-center'><div class='status' style='border-radius: 0 !important;'>{8}</div></td>
                </tr>
            ", 
                treinamento.TreinamentoID, 
                treinamento.DataHoraAgendamento?.ToString("dd/MM/yyyy<br>HH:mm:ss", CultureInfo.InvariantCulture), 
                Encode(treinamento.TipoDesc),
                Encode(treinamento.Empresa),
                softHyphenEmail,
                Encode(treinamento.Telefone),
                Encode(treinamento.GeradoEm), 
                Encode(treinamento.GeradoPor), 
                Encode(treinamento.STATUSDesc));

            return html;
        }

        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// Builds the company block and the topic list as newline-joined encoded text and converts
        /// the line breaks to &lt;br /&gt;. It then trims the topics and history to about 650
        /// characters and replaces each template placeholder in sequence. Missing optional values
        /// get fixed Portuguese fallback texts.
        /// </summary>
        void GetHTMLDetail()
        {
            #region FormatarEndereco
            StringBuilder Endereco = new StringBuilder();

            Endereco.AppendLine(Encode(_empresa.RazaoSocial));
            Endereco.AppendLine(Encode(_empresa.NomeFantasia));
            Endereco.AppendLine(Encode("CNPJ: " + _empresa.CNPJ));
            Endereco.AppendLine(Encode("IE: " + _empresa.IE));
            Endereco.AppendLine(Encode("Email: " + _empresa.EmailContato));
            Endereco.AppendLine(Encode("Telefones:" + _empresa.Telefone + " - " + _empresa.Celular + " - " + _empresa.Fax));
            Endereco.AppendLine(Encode("Sistema de tributação: " + _empresa.SistTributacao_Str));
            Endereco.AppendLine(Encode(_empresa.PlanoDoCliente));
            #endregion

            #region Área de treinamento
            StringBuilder arrayAreaTreinamento = new StringBuilder();
            // A null or empty topic collection leaves the builder empty, which later selects the
            // "Sem tópicos ensinados" fallback.
            if(_item.TreinamentosTopicosTreinamentos != null && _item.TreinamentosTopicosTreinamentos.Any())
            {
                foreach (var topicoTreinamento in _item.TreinamentosTopicosTreinamentos)
                {
                    arrayAreaTreinamento.AppendLine(Encode(topicoTreinamento.Descricao));
                }
            }
            #endregion

            // The 650-character test counts the text with its newline pairs, but the 647-character
            // cut is taken after they become <br />, so the kept text is measured in the converted
            // form.
            string arrayAreaTreinamentoHtml = arrayAreaTreinamento.ToString().Length > 650 ? arrayAreaTreinamento.ToString().Replace(Environment.NewLine, "<br />").Substring(0, 647) + "..." : arrayAreaTreinamento.ToString().Replace(Environment.NewLine, "<br />");
            string historico = WebUtility.HtmlEncode(_item.Historico);
            // The length test uses the raw history, while the cut applies to the encoded text with
            // <br /> tags.
            string historicoHtml = _item.Historico.Length > 650 ? historico.Replace(Environment.NewLine, "<br />").Substring(0, 647) + "..." : historico.Replace(Environment.NewLine, "<br />");
            
            StreamReader sr = new StreamReader(Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream(string.Format(@"SyriVia.Html.Registers.Treinamentos.Detail.html")));

            string html = sr.ReadToEnd();

            // Dates and times here use the current culture, and each missing value has its own
            // fallback text; extra phones gain a trailing <br/> only when not empty.
            html = html.Replace("[CODIGO]", _item.TreinamentoID.ToString())
                .Replace("[STATUS_TREINAMENTO]", Encode(_item.STATUSDesc))
                .Replace("[TIPO_TREINAMENTO]", Encode(_item.TipoDesc))
                .Replace("[EMPRESA]", Endereco.ToString().Replace(Environment.NewLine, "<br />"))
                .Replace("[DATA_AGENDAMENTO]", _item.DataHoraAgendamento?.ToString("dd/MM/yyyy") ?? "Sem data marcada")
                .Replace("[HORA_AGENDAMENTO]", _item.DataHoraAgendamento?.ToString("HH:mm") ?? "Sem hora marcada")
                .Replace("[HORA_INICIO]", _item.DataHoraAgendamentoInicio?.ToString("HH:mm") ?? "Sem hora marcada")
                .Replace("[HORA_FIM]", _item.DataHoraAgendamentoFim?.ToString("HH:mm") ?? "Sem hora marcada")
                .Replace("[RESP_TREINAMENTO]", string.IsNullOrEmpty(_item.ResponsavelTreinamento) ? "Sem responsável" : Encode(_item.ResponsavelTreinamento))
                .Replace("[RESP_FINANCEIRO]", string.IsNullOrEmpty(_item.ResponsavelFinanceiro) ? "Sem responsável" : Encode(_item.ResponsavelFinanceiro))
                .Replace("[TELEFONE_EXTRAS]", _item.TelefoneExtras == "" ? "" : Encode(_item.TelefoneExtras) + "<br/>")
                .Replace("[OBSERVACAO_INTERNA]", Encode(_item.ObservacaoInterna))
                .Replace("[TEXTO_CONCLUSAO]", Encode(_item.TextoConclusaoStatus))
                .Replace("[TOPICOS_ENSINADOS]", string.IsNullOrEmpty(arrayAreaTreinamentoHtml) ? "Sem tópicos ensinados" : arrayAreaTreinamentoHtml)
                .Replace("[HISTORICO]", historicoHtml);

            // The detail sheet is a single page, so the total-pages placeholder is set to 1.
            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);

            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }
    }
}
