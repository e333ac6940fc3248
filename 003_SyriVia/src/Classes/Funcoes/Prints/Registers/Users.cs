/*
 * Prints user records, either as a paged list PDF or as a single-user detail page. The list
 * constructor hands DefaultPrints.GetListPDF a lazily built sequence of page fragments and checks
 * the render cancellation token once per user. The detail constructor builds labelled sections
 * with DetailPrintHelper and inserts their HTML into an embedded template. It then calls GetBody,
 * GetStruct, GetHTML and GetPDF in that order. Both views insert a word joiner before the '@' of a
 * login.
 */
using System;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using SyncNFe_PDF;
using CadastroUsers = SyriVia.Classes.AcessoDados.Cadastros.Users;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Users
    {
        int _totalPorPagina = 0;
        List<CadastroUsers> _lista = null;
        CadastroUsers _item = null;
        AcessoDados.Cadastros.Empresas _empresa = null;
        DefaultPrints _defaultPrints = null;
        bool _landscape;
        string _logoPrints = "";
        List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();
        public byte[] PDF;
        string _bodyFull = "";
        string _titulo = "";
        public string HTML = "";

        public Users(
            List<CadastroUsers> lista,
            AcessoDados.Cadastros.Empresas empresa,
            bool landscape,
            string logoPrints,
            Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem de Cadastro de Usuários";
            _logoPrints = logoPrints;

            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Ceiling division: 31 users in landscape gives (31 + 9) / 10 = 4 pages; no users
            // gives 1.
            int totalPaginasEstimado = Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina);

            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), totalPaginasEstimado, progress);
        }

        public Users(
            CadastroUsers item,
            AcessoDados.Cadastros.Empresas empresa,
            bool landscape,
            string logoPrints)
        {
            // The detail page is always portrait, and the same _landscape value later reaches
            // DetailPrintHelper.BuildContent.
            _landscape = false;
            _totalPorPagina = 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Usuário";
            _logoPrints = logoPrints;
            // Sections are built before GetHTMLDetail runs, because it reads _detailSections.
            _detailSections = BuildDetailSections();

            // The detail output is one record, so the count passed is "1".
            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Pages the users like the invoice list, but with no total row: full pages, a shorter
        /// remainder page, or one empty page when the list is empty.
        /// </summary>
        IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder items = new();

            foreach (CadastroUsers item in _lista)
            {
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                items.AppendLine(GetHTMLListItem(item));

                count++;
                countReal++;

                if (count == _totalPorPagina)
                {
                    string table =
                        $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{items}</tbody>
                    </table>";

                    yield return _defaultPrints.GetListPageContent(table, pagina.ToString(), countReal < _lista.Count);

                    // Advances only when users remain, so the remainder page gets the next number.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;

                    items = new();
                    count = 0;
                }
            }

            // Example: 32 users in portrait give pages of 15, 15 and 2.
            if (!string.IsNullOrEmpty(items.ToString()))
            {
                string table =
                    $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{items}</tbody>
                    </table>";

                yield return _defaultPrints.GetListPageContent(table, pagina.ToString(), false);
            }

            // An empty list yields one page with no table.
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
                    <td>Nome</td>
                    <td>Login</td>
                    <td>Nível de Acesso</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(CadastroUsers user)
        {
            string login = user.Login;
            int atIndex = login.IndexOf('@');
            string loginQuebravel = atIndex > 0 ? login.Insert(atIndex, "\u2060") : login;
            // word-break: break-all within a 300px box lets long names and logins wrap at any
            // character.
            string style = @"style=""display:inline-block;max-width:300px;white-space:normal;word-break:break-all;""";

            return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{user.UserID}</td>
                    <td><span {style}><h4 class='dataTable-item-title'>{WebUtility.HtmlEncode(user.Nome)}</h4><p class=dataTable-item-1>{WebUtility.HtmlEncode(user.CNPJCPF)}</p></span></td>
                    <td><span {style}>{WebUtility.HtmlEncode(loginQuebravel)}</span></td>
                    <td>{WebUtility.HtmlEncode(user.TipoAcesso_Str)}</td>
                    <td class='text-center dataTable-item-1'><b>{WebUtility.HtmlEncode(user.GeradoEm)}</b> <br />{WebUtility.HtmlEncode(user.GeradoPor)}</td>
                    <td class='text-center'><div class='status'>{(user.Ativo ? "Ativo" : "Desativado")}</div></td>
                </tr>
            ";
        }

        private void GetHTMLDetail()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Registers.Users.Detail.html")).ReadToEnd();

            // The whole detail body comes from DetailPrintHelper, placed at the template's single
            // placeholder.
            html = html.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildContent(_detailSections, _landscape));

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            List<DetailPrintSection> sections = new();
            // A null _item falls back to a new empty CadastroUsers, so the section rows are still
            // built.
            CadastroUsers item = _item ?? new CadastroUsers();

            DetailPrintSection section = DetailPrintHelper.AddSection(sections, "Dados gerais");
            DetailPrintHelper.AddRow(section, "Status", item.Ativo ? "Ativo" : "Desativado");
            DetailPrintHelper.AddRow(section, "Código", item.UserID.ToString());
            DetailPrintHelper.AddRow(section, "Nome", item.Nome);
            DetailPrintHelper.AddRow(section, GetDocumentoLabel(item.CNPJCPF), item.CNPJCPF);

            DetailPrintSection access = DetailPrintHelper.AddSection(sections, "Acesso");
            DetailPrintHelper.AddRow(access, "Login", FormatLoginForPrint(item.Login));
            DetailPrintHelper.AddRow(access, "Nível de acesso", item.TipoAcesso_Str);

            DetailPrintSection audit = DetailPrintHelper.AddSection(sections, "Auditoria");
            DetailPrintHelper.AddRow(audit, "Gerado em", item.GeradoEm);
            DetailPrintHelper.AddRow(audit, "Gerado por", item.GeradoPor);

            return sections;
        }

        private static string GetDocumentoLabel(string documento)
        {
            // Chooses the label by digit count: "123.456.789-09" has 11 digits and gives "CPF", 14
            // digits give "CNPJ", and null or empty input gives 0 digits and "CPF".
            return ExtractDigits(documento).Length <= 11 ? "CPF" : "CNPJ";
        }

        private static string ExtractDigits(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder digits = new();
            foreach (char current in value)
            {
                if (char.IsDigit(current))
                {
                    digits.Append(current);
                }
            }

            return digits.ToString();
        }

        private static string FormatLoginForPrint(string login)
        {
            if (string.IsNullOrEmpty(login))
            {
                return string.Empty;
            }

            int atIndex = login.IndexOf('@');

            // Same word-joiner insertion as the list rows, applied after null or empty logins have
            // been turned into "".
            return atIndex > 0 ? login.Insert(atIndex, "\u2060") : login;
        }
    }
}
