/*
 * Builds printable customer-record output in one of two ways. The list constructor produces a PDF
 * only. It streams paged HTML tables of records from GetHTMLList into DefaultPrints.GetListPDF,
 * and GetListPDF builds each page as it enumerates them. The detail constructor produces both HTML
 * and PDF for one record. BuildDetailSections turns the record into titled sections of labelled,
 * HTML-encoded rows. BuildDetailContent maps those sections to panels using the PanelSections
 * table and adds a header. GetHTMLDetail places the result in an embedded template. Both
 * constructors create DefaultPrints and call its GetBody before any page content is generated.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Pessoas
    {
        /// <summary>
        /// Rows per list page. Both constructors set it to 10 in landscape and 15 in portrait, and
        /// the list constructor also uses it as the divisor for the page count.
        /// </summary>
        private int _totalPorPagina = 0;
        private List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> _lista;
        private SyriVia.Classes.AcessoDados.Cadastros.Pessoas _item;
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private string _logoPrints = "";
        private bool _landscape;
        private List<DetailSection> _detailSections = new List<DetailSection>();
        /// <summary>
        /// Maps a detail section title to the key/value pair that BuildDetailContent hands to
        /// DetailPrintHelper.AddSection. The lookup is by exact title, so a section title must
        /// match one of these keys to get a pair.
        /// </summary>
        private readonly static Dictionary<string, KeyValuePair<string, string>> PanelSections = new Dictionary<string, KeyValuePair<string, string>>
        {
            { "Identificação", new KeyValuePair<string, string>("geral", "Nome, documento e tipo de pessoa.") },
            { "Inscrições", new KeyValuePair<string, string>("inscricoes", "Inscrições estadual e municipal.") },
            { "Contato", new KeyValuePair<string, string>("contato", "E-mail e telefones do cliente.") },
            { "Endereço", new KeyValuePair<string, string>("endereco", "Endereço cadastrado para o cliente.") },
            { "Classificação", new KeyValuePair<string, string>("classificacao", "Tipo de cliente e papéis no cadastro.") },
            { "Contrato", new KeyValuePair<string, string>("contrato", "Dados do contrato do cliente.") }
        };
        private string _bodyFull = "";
        private string _titulo = "";
        /// <summary>
        /// Only the detail constructor fills HTML; after the list constructor it stays empty and
        /// the result is in PDF alone.
        /// </summary>
        public string HTML = "";
        public byte[] PDF;
        public Pessoas(List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> lista, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem de Clientes";
            _logoPrints = logoPrints;
            // The record count is passed as text for the page heading, and GetBody runs before
            // GetHTMLList yields any page.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            // The page count is a ceiling division floored at 1. For example, 23 records at 15 per
            // page give (23 + 14) / 15 = 2, and an empty list gives 1, which matches the single
            // blank page GetHTMLList yields. GetHTMLList is an iterator, so its pages are built
            // only as GetListPDF enumerates them.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        public Pessoas(SyriVia.Classes.AcessoDados.Cadastros.Pessoas item, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Cliente";
            _logoPrints = logoPrints;
            // Sections are built from _item and _empresa before the layout fields are set, which
            // works because BuildDetailSections reads neither _landscape nor _totalPorPagina.
            _detailSections = BuildDetailSections();
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // GetHTMLDetail fills _bodyFull, which GetStruct needs, and GetStruct runs before
            // GetHTML and GetPDF read the assembled document.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Lazily yields one HTML page per _totalPorPagina records, each a table with the header
        /// repeated, followed by a partial page for any leftover records.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int contador = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder body = new StringBuilder();
            foreach (var item in _lista)
            {
                // The token is checked once per record, so a cancelled render stops between rows
                // with an OperationCanceledException.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                body.AppendLine(GetHTMLListItem(item));
                contador++; countReal++;
                if (contador == _totalPorPagina)
                {
                    string content = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{body.ToString()}</tbody>
                    </table>";
                    // The last argument is true only when records remain after this page. With
                    // exactly 30 records in portrait, the second full page passes false, and no
                    // trailing page follows because body is left empty.
                    yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), (countReal < _lista.Count));
                    // The page number advances only when another page will follow, so it holds the
                    // number of the page that the trailing block below would use.
                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;
                    body = new StringBuilder(); contador = 0;
                }
            }
            // Flushes the partial last page, for example the final 8 of 23 records as page 2.
            if (!string.IsNullOrEmpty(body.ToString()))
            {
                string content = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{body.ToString()}</tbody>
                    </table>";
                yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), false);
            }
            // With no records, neither block above yields anything, so a single empty page
            // numbered 1 is produced.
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
                    <td>Cliente</td>
                    <td>Contato</td>
                    <td class='text-center' width='120px'>Tipo</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ";
        }

        /// <summary>
        /// Builds one table row. The contact column joins only the non-empty numbers among Telefone
        /// and Celular with " • ", so a record with only Celular shows just that number.
        /// </summary>
        private string GetHTMLListItem(SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa)
        {
            var contatos = new List<string>();
            if (!string.IsNullOrEmpty(pessoa.Telefone)) contatos.Add(pessoa.Telefone);
            if (!string.IsNullOrEmpty(pessoa.Celular)) contatos.Add(pessoa.Celular);
            string telefones = string.Join(" • ", contatos);
            int atIndex = pessoa.Email.IndexOf('@');
            string emailInvisible = atIndex > 0 ? pessoa.Email.Insert(atIndex, "\u2060") : pessoa.Email;

            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{pessoa.PessoaID}</td>
                    <td>{"<h4 class='dataTable-item-title'>" + pessoa.RazaoSocial + "</h4><i>" + pessoa.NomeFantasia + "</i><br/><p class=dataTable-item-1>" + pessoa.CNPJCPF + "</p>"}</td>
                    <td><h4 class='dataTable-item-title'>{emailInvisible}</h4><i>{telefones}</i></td>
                    <td class='text-center'>{pessoa.TipoEmpresaStr}</td>
                    <td class='text-center dataTable-item-1'><b>{pessoa.GeradoEm}</b><br />{pessoa.GeradoPor}</td>
                    <td class='text-center'><div class='status'>{(pessoa.Ativo ? "Ativo" : "Desativado")}</div></td>
                </tr>
            ";
        }

        private void GetHTMLDetail()
        {
            // Loads the embedded detail template and replaces its [DETAIL_CONTENT] placeholder
            // with the panels built from _detailSections.
            string content = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Registers.Pessoas.Detail.html")).ReadToEnd();
            content = content.Replace("[DETAIL_CONTENT]", BuildDetailContent());
            int page_atual = 1;
            // The detail print is emitted as page 1 with false for a following page, and
            // [PAGINATOTAL] is then replaced with that same 1.
            _bodyFull += _defaultPrints.GetBodyContent(content, page_atual.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", page_atual.ToString());
        }

        private string BuildDetailContent()
        {
            // A null _item falls back to a new default record, so every property read below has an
            // object behind it.
            var cliente = _item ?? new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();
            var panels = new List<DetailPrintSection>();

            foreach (var sectionBase in _detailSections)
            {
                KeyValuePair<string, string> panelInfo;
                // The return value is ignored; when a title is not found, panelInfo keeps its
                // default pair with null key and value. The six titles produced by
                // BuildDetailSections are all keys of PanelSections.
                PanelSections.TryGetValue(sectionBase.Title, out panelInfo);

                var panel = DetailPrintHelper.AddSection(panels, sectionBase.Title, panelInfo.Key, panelInfo.Value);
                foreach (var row in sectionBase.Rows)
                    panel.Rows.Add(new DetailPrintRow(row.Label, row.ValueHtml));
            }

            // Header panel. For example, Codigo 7, blank RazaoSocial, TipoEmpresa 'F', CNPJCPF
            // "123.456.789-00" and blank NomeFantasia give the title "Cliente 7" and the summary
            // "Código 7 · CPF 123.456.789-00". Blank parts are dropped before joining, and the
            // note formats DataCadastro with the invariant culture.
            var panelContent = new DetailPrintPanel
            {
                Title = string.IsNullOrWhiteSpace(cliente.RazaoSocial) ? "Cliente " + cliente.Codigo : cliente.RazaoSocial,
                Summary = string.Join(" · ", (new[] {
                    "Código " + cliente.Codigo,
                    string.IsNullOrWhiteSpace(cliente.CNPJCPF) ? string.Empty : ResolveDocumentoLabel(cliente) + " " + cliente.CNPJCPF,
                    cliente.NomeFantasia
                }).Where(parte => !string.IsNullOrWhiteSpace(parte))),
                Status = cliente.Ativo ? "Ativo" : "Desativado",
                Note = "Cadastrado em " + cliente.DataCadastro.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) +
                       (string.IsNullOrWhiteSpace(cliente.GeradoPor) ? string.Empty : " por " + cliente.GeradoPor)
            };

            return DetailPrintHelper.BuildPanelContent(panelContent, panels);
        }

        /// <summary>
        /// Builds six sections in a fixed order, which sets the order of the panels. A TipoEmpresa
        /// of 'F' selects person labels; any other value selects company labels.
        /// </summary>
        private List<DetailSection> BuildDetailSections()
        {
            var sections = new List<DetailSection>();
            var cliente = _item ?? new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();

            var geral = AddSection(sections, "Identificação");
            AddRow(geral, "Status", cliente.Ativo ? "Cliente ativo" : "Cliente desativado");
            AddRow(geral, "Tipo de pessoa", ResolveTipoPessoa(cliente));
            AddRow(geral, ResolveDocumentoLabel(cliente), cliente.CNPJCPF);
            AddRow(geral, cliente.TipoEmpresa == 'F' ? "Nome completo" : "Razão social", cliente.RazaoSocial);
            AddRow(geral, cliente.TipoEmpresa == 'F' ? "Primeiro nome" : "Nome fantasia", cliente.NomeFantasia);
            // For 'F', IsProdutorRural is false, so the row reads "Não". For a rural producer it
            // reads "Sim". Other company records get no row at all.
            if (cliente.TipoEmpresa == 'F' || IsProdutorRural(cliente))
            {
                AddRow(geral, "Produtor rural", FormatBool(IsProdutorRural(cliente)));
            }

            var inscricoes = AddSection(sections, "Inscrições");
            // 'F' shows IERG as the RG. A rural producer shows it only as the state registration.
            // Every other record shows both registrations, each with a yes/no row that depends
            // only on whether the value is blank.
            if (cliente.TipoEmpresa == 'F')
            {
                AddRow(inscricoes, "RG", cliente.IERG);
            }
            else if (IsProdutorRural(cliente))
            {
                AddRow(inscricoes, "Inscrição estadual", cliente.IERG);
            }
            else
            {
                AddRow(inscricoes, "Inscrição estadual", cliente.IERG);
                AddRow(inscricoes, "Possui inscrição estadual", FormatBool(!string.IsNullOrWhiteSpace(cliente.IERG)));
                AddRow(inscricoes, "Inscrição municipal", cliente.IM);
                AddRow(inscricoes, "Possui inscrição municipal", FormatBool(!string.IsNullOrWhiteSpace(cliente.IM)));
            }

            var contato = AddSection(sections, "Contato");
            AddRow(contato, "E-mail", cliente.Email);
            AddRow(contato, "Telefone 1", cliente.Telefone);
            AddRow(contato, "Telefone 2", cliente.Celular);

            var endereco = AddSection(sections, "Endereço");
            AddRow(endereco, "CEP", cliente.CEP);
            AddRow(endereco, "Endereço", cliente.Logradouro);
            AddRow(endereco, "Número", cliente.Numero);
            AddRow(endereco, "Complemento", cliente.Complemento);
            AddRow(endereco, "Bairro", cliente.Bairro);
            // FirstFilled prefers the name field and falls back to the code field; if both are
            // blank, FormatText shows "Não informado".
            AddRow(endereco, "Cidade", FirstFilled(cliente.NomeMunicipio, cliente.Municipio));
            AddRow(endereco, "Estado", FirstFilled(cliente.UF_Str, cliente.UF));
            AddRow(endereco, "País", FirstFilled(cliente.NomePais, cliente.Pais));

            var classificacao = AddSection(sections, "Classificação");
            AddRow(classificacao, "Tipo de cliente", cliente.TipoClienteStr);
            AddRow(classificacao, "Classificação", BuildClassificacoes(cliente));
            // The Pagador row appears only when _empresa is set and its EmpresaID equals 1.
            if (_empresa != null && _empresa.EmpresaID == 1)
            {
                AddRow(classificacao, "Pagador", FormatBool(cliente.Pagador));
            }
            // The CRC and foreign-ID rows appear only when the matching Contador or Internacional
            // flag is set.
            if (cliente.Contador)
            {
                AddRow(classificacao, "CRC do contador", cliente.ContadorCRC);
            }
            if (cliente.Internacional)
            {
                AddRow(classificacao, "Identificação do estrangeiro", cliente.IDEstrangeiro);
            }

            var contrato = AddSection(sections, "Contrato");
            AddRow(contrato, "Número do contrato", cliente.NumeroContrato);
            // A null start date yields "" from FormatDate, which FormatText then shows as "Não
            // informado".
            AddRow(contrato, "Data inicial do contrato", FormatDate(cliente.DataInicioContrato));

            return sections;
        }

        private static DetailSection AddSection(List<DetailSection> sections, string title)
        {
            var section = new DetailSection(title);
            sections.Add(section);
            return section;
        }

        /// <summary>
        /// Every value passes through FormatText, so DetailRow.ValueHtml always holds encoded HTML
        /// rather than raw text.
        /// </summary>
        private static void AddRow(DetailSection section, string label, string value)
        {
            section.Rows.Add(new DetailRow(label, FormatText(value)));
        }

        private static string FormatText(string value)
        {
            // A blank value becomes "Não informado"; otherwise the value is trimmed, encoded, and
            // then line breaks become <br />. Encoding comes first so the inserted tags are not
            // escaped. Environment.NewLine is replaced before a lone "\n" so that "\r\n" yields
            // one break. For example, "a<b\nc" becomes "a&lt;b<br />c".
            return Encode(string.IsNullOrWhiteSpace(value) ? "Não informado" : value.Trim()).Replace(Environment.NewLine, "<br />").Replace("\n", "<br />");
        }

        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string FormatBool(bool value)
        {
            return value ? "Sim" : "Não";
        }

        private static string FormatDate(DateTime? value)
        {
            if (!value.HasValue)
                return string.Empty;

            return value.Value.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or "" when there is none or
        /// the array is null.
        /// </summary>
        private static string FirstFilled(params string[] values)
        {
            if (values == null)
                return string.Empty;

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return string.Empty;
        }

        private static string ResolveTipoPessoa(SyriVia.Classes.AcessoDados.Cadastros.Pessoas item)
        {
            if (item == null) return string.Empty;
            // The rural-producer check comes before TipoEmpresaStr, so a qualifying company record
            // shows "Produtor Rural" instead of its stored type text.
            if (IsProdutorRural(item)) return "Produtor Rural";
            return item.TipoEmpresaStr;
        }

        private static bool IsProdutorRural(SyriVia.Classes.AcessoDados.Cadastros.Pessoas item)
        {
            if (item == null) return false;
            var cnpjcpf = item.CNPJCPF ?? string.Empty;
            // True only for 'J' with a document shorter than 18 characters. A null document counts
            // as length 0 and qualifies, while a formatted CNPJ such as "00.000.000/0000-00",
            // which has 18 characters, does not.
            return item.TipoEmpresa == 'J' && cnpjcpf.Length < 18;
        }

        private static string ResolveDocumentoLabel(SyriVia.Classes.AcessoDados.Cadastros.Pessoas item)
        {
            if (item == null) return "Documento";
            var cnpjcpf = item.CNPJCPF ?? string.Empty;
            // 'J' with 18 or more characters gives "CNPJ", and 'F' gives "CPF". Anything else,
            // including a short 'J' document, gives "CPF/CNPJ".
            if (item.TipoEmpresa == 'J' && cnpjcpf.Length >= 18) return "CNPJ";
            if (item.TipoEmpresa == 'F') return "CPF";
            return "CPF/CNPJ";
        }

        /// <summary>
        /// Roles are listed in a fixed order: Cliente plus Fornecedor gives "Cliente, Fornecedor".
        /// With no flags set the result is "", which FormatText shows as "Não informado".
        /// </summary>
        private static string BuildClassificacoes(SyriVia.Classes.AcessoDados.Cadastros.Pessoas item)
        {
            if (item == null) return string.Empty;
            var classificacoes = new List<string>();

            if (item.Cliente) classificacoes.Add("Cliente");
            if (item.Fornecedor) classificacoes.Add("Fornecedor");
            if (item.Funcionario) classificacoes.Add("Funcionário");
            if (item.Transportadora) classificacoes.Add("Transportadora");
            if (item.Contador) classificacoes.Add("Contador");
            if (item.Internacional) classificacoes.Add("Internacional");

            return string.Join(", ", classificacoes);
        }

        /// <summary>
        /// Holds one section of the detail print. Its title is the key looked up in PanelSections,
        /// and its row list is filled after construction.
        /// </summary>
        private sealed class DetailSection
        {
            public DetailSection(string title)
            {
                Title = title;
                Rows = new List<DetailRow>();
            }

            public string Title { get; private set; }
            public List<DetailRow> Rows { get; private set; }
        }

        private sealed class DetailRow
        {
            /// <summary>
            /// The caller passes valueHtml already encoded; the class stores it as given.
            /// </summary>
            public DetailRow(string label, string valueHtml)
            {
                Label = label;
                ValueHtml = valueHtml;
            }

            public string Label { get; private set; }
            public string ValueHtml { get; private set; }
        }
    }
}
