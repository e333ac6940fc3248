/*
 * Builds the HTML fragments for outgoing e-mails and sends those e-mails. The plan and API helpers
 * turn EmpresasPlanos and EmpresasPlanosAPIs records into labels, sort keys and price lines for a
 * new-sale message. The HTML helpers build a training paragraph, footer, topic grid, summary list
 * and comparison table, mostly by filling templates through AplicarPlaceholdersEmail. The send
 * methods build a MailMessage and set its recipients, or a fixed test list under homologação or
 * debug. They wrap the subject and body in the standard layout, hand the message to
 * SharedSmtpDispatcher, and return "true" or the exception's message. Each synchronous overload
 * blocks on its async counterpart.
 */
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Returns the API line for a new-sale summary. An API already stored on the plan wins:
        /// with DescricaoAPI "API Pessoas" and ValorAPI 50 the result is "API Pessoas por " plus
        /// the formatted value. Otherwise a fallback is picked from apisDisponiveis for plans that
        /// accept one. Every other path returns "Sem API.", including a stored description with a
        /// zero or negative value.
        /// </summary>
        private static string ObterResumoApiPlanoNovaVenda(EmpresasPlanos plano, List<EmpresasPlanosAPIs> apisDisponiveis)
        {
            string apiDescricao = (plano?.DescricaoAPI ?? string.Empty).Trim();
            decimal apiValor = plano?.ValorAPI ?? 0;

            // A non-blank stored description settles the result here, so the fallback list is
            // never consulted or changed for such plans.
            if (!string.IsNullOrWhiteSpace(apiDescricao))
            {
                if (apiDescricao.Equals("Sem API", StringComparison.OrdinalIgnoreCase) || apiValor <= 0)
                    return "Sem API.";

                return $"{apiDescricao} por {FormatarValorMonetarioEmail(apiValor)}";
            }

            // The fallback only applies to plan types that accept an API and needs a non-empty
            // list. Otherwise the result is the fixed "Sem API." text.
            if (!PlanoAceitaApiNovaVenda(plano) || apisDisponiveis == null || apisDisponiveis.Count == 0)
                return "Sem API.";

            EmpresasPlanosAPIs apiSelecionada = SelecionarApiFallbackNovaVenda(plano, apisDisponiveis);
            if (apiSelecionada == null)
                return "Sem API.";

            // Removes the chosen entry from the caller's list, so a later call that passes the
            // same list cannot pick that entry again. The list is consumed across calls.
            apisDisponiveis.Remove(apiSelecionada);
            return $"{ObterDescricaoApiNovaVenda(apiSelecionada)} por {FormatarValorMonetarioEmail(apiSelecionada.Valor)}";
        }

        /// <summary>
        /// Accepts the plan when PlanoID is 2 or 3, or when TipoPlano, trimmed and compared
        /// ignoring case, is NFE55, NFE5565 or NFE62. A null plan is rejected.
        /// </summary>
        private static bool PlanoAceitaApiNovaVenda(EmpresasPlanos plano)
            => plano != null && (plano.PlanoID == 2 ||
                                 plano.PlanoID == 3 ||
                                 string.Equals((plano.TipoPlano ?? string.Empty).Trim(), "NFE55", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals((plano.TipoPlano ?? string.Empty).Trim(), "NFE5565", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals((plano.TipoPlano ?? string.Empty).Trim(), "NFE62", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Chooses the fallback API. For PlanoID 2 or type NFE55/NFE5565 it prefers the first entry
        /// IsApiPessoasNovaVenda matches and falls back to the first entry. Every other plan,
        /// including PlanoID 3 and NFE62, takes the first entry. Returns null for a null plan or an
        /// empty list.
        /// </summary>
        private static EmpresasPlanosAPIs SelecionarApiFallbackNovaVenda(EmpresasPlanos plano, List<EmpresasPlanosAPIs> apisDisponiveis)
        {
            if (plano == null || apisDisponiveis == null || apisDisponiveis.Count == 0)
                return null;

            if (plano.PlanoID == 2 ||
                string.Equals((plano.TipoPlano ?? string.Empty).Trim(), "NFE55", StringComparison.OrdinalIgnoreCase) ||
                string.Equals((plano.TipoPlano ?? string.Empty).Trim(), "NFE5565", StringComparison.OrdinalIgnoreCase))
            {
                return apisDisponiveis.FirstOrDefault(api => IsApiPessoasNovaVenda(api))
                       ?? apisDisponiveis.FirstOrDefault();
            }

            return apisDisponiveis.FirstOrDefault();
        }

        /// <summary>
        /// An API matches when PlanoAPIID is 2 or when its display description contains "PESSOAS",
        /// ignoring case. An inactive API gets the description "Sem API", so it can only match
        /// through the ID.
        /// </summary>
        private static bool IsApiPessoasNovaVenda(EmpresasPlanosAPIs api)
        {
            if (api == null)
                return false;

            string descricaoApi = ObterDescricaoApiNovaVenda(api);
            return api.PlanoAPIID == 2 || descricaoApi.IndexOf("PESSOAS", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Counts below 999999999 print as a number: 500 gives "500 Notas". That value or any
        /// higher one gives the unlimited text.
        /// </summary>
        private static string ObterQuantidadePlanoNovaVenda(int quantidade)
            => quantidade < 999999999 ? $"{quantidade} Notas" : "Quantidade ilimitada";

        /// <summary>
        /// Sort key for listing plans. The trimmed, upper-cased TipoPlano is checked first and
        /// PlanoID only when the type is unknown. TipoPlano " nfse " with PlanoID 1 yields 5, not
        /// 1. A null plan, or an unknown type with an ID outside 1–5, sorts last as 99.
        /// </summary>
        private static int ObterOrdemPlanoNovaVenda(EmpresasPlanos plano)
        {
            if (plano == null)
                return 99;

            switch ((plano.TipoPlano ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "NF2122":
                    return 1;
                case "NFE55":
                case "NFE5565":
                    return 2;
                case "NFE62":
                    return 3;
                case "NFFATURA":
                    return 4;
                case "NFSE":
                    return 5;
            }

            switch (plano.PlanoID)
            {
                case 1:
                    return 1;
                case 2:
                    return 2;
                case 3:
                    return 3;
                case 4:
                    return 4;
                case 5:
                    return 5;
                default:
                    return 99;
            }
        }

        /// <summary>
        /// Uses the same precedence as the sort key: known TipoPlano, then PlanoID 1–5, then
        /// trimmed DescricaoPlano, then trimmed Nome, then the numeric ID. For example, PlanoID 7
        /// with no type, a blank description and Nome " Básico " gives "Básico".
        /// </summary>
        private static string ObterDescricaoPlanoNovaVenda(EmpresasPlanos plano)
        {
            if (plano == null)
                return "Sem plano contratado";

            switch ((plano.TipoPlano ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "NF2122":
                    return "Modelo 21/22";
                case "NFE55":
                case "NFE5565":
                    return "Modelo 55";
                case "NFE62":
                    return "Modelo 62";
                case "NFFATURA":
                    return "Nota Fatura";
                case "NFSE":
                    return "NFSe";
            }

            switch (plano.PlanoID)
            {
                case 1:
                    return "Modelo 21/22";
                case 2:
                    return "Modelo 55";
                case 3:
                    return "Modelo 62";
                case 4:
                    return "Nota Fatura";
                case 5:
                    return "NFSe";
            }

            string descricaoPlano = (plano.DescricaoPlano ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(descricaoPlano))
                return descricaoPlano;

            if (!string.IsNullOrWhiteSpace(plano.Nome))
                return plano.Nome.Trim();

            return plano.PlanoID.ToString();
        }

        /// <summary>
        /// Display name for an API. A null or inactive API gives "Sem API" (without the period used
        /// in the summary line). NomePlanoAPI is preferred over DescricaoPlanoAPI, and when both
        /// are blank the ID is used, e.g. "API 4".
        /// </summary>
        private static string ObterDescricaoApiNovaVenda(EmpresasPlanosAPIs api)
        {
            if (api == null || !api.Ativo)
                return "Sem API";

            string descricao = !string.IsNullOrWhiteSpace(api.NomePlanoAPI)
                ? api.NomePlanoAPI
                : api.DescricaoPlanoAPI;

            if (string.IsNullOrWhiteSpace(descricao))
                descricao = $"API {api.PlanoAPIID}";

            return descricao.Trim();
        }

        /// <summary>
        /// Wraps conteudoHtml, inserted as given, in a centred 450px table cell. The caller must
        /// pass markup that is ready to embed. paddingBottom sets only the bottom spacing and
        /// defaults to 18px.
        /// </summary>
        private static string MontarParagrafoTreinamentoHtml(string conteudoHtml, int paddingBottom = 18)
            => $@"<table role=""presentation"" width=""450"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:450px;max-width:450px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""left"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:14px;line-height:24px;color:#666666;padding:0 0 {paddingBottom}px 0;"">
            {conteudoHtml}
        </td>
    </tr>
</table>";

        /// <summary>
        /// Builds the fixed training-email footer: a divider, a thank-you line, a contact paragraph
        /// and a contact card. The chat link comes from Utils.GetPublicSiteUrl and is computed once
        /// here for both places that link to it.
        /// </summary>
        private static string MontarRodapeTreinamentoHtml()
        {
            string chatUrl = Utils.GetPublicSiteUrl("Livezilla/chat.php", 8443);
            return $@"<table role=""presentation"" width=""450"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:450px;max-width:450px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td style=""border-top:1px solid #EAEAEA;font-size:0;line-height:0;padding:0 0 20px 0;"">&nbsp;</td>
    </tr>
</table>

<table role=""presentation"" width=""450"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:450px;max-width:450px;margin:0 auto;border-collapse:collapse;"">
    <tr>
        <td align=""center"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;line-height:26px;color:#333333;font-weight:700;padding:0 0 18px 0;"">
            Obrigado por escolher a ValbeVo!
        </td>
    </tr>
</table>

<div>
    <table role=""presentation"" width=""450"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
           style=""width:450px;max-width:450px;margin:0 auto;border-collapse:collapse;"">
        <tr>
            <td align=""center"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:14px;line-height:24px;color:#666666;padding:0 0 20px 0;"">
                Caso tenha alguma dúvida, entre em contato com o suporte através do e-mail
                <a href=""mailto:suporte@empresa.example"" target=""_blank"" style=""color:#3056D3;text-decoration:none;font-weight:600;"">suporte@empresa.example</a>
                ou no telefone (11) 5555-0100 ou no Whatsapp (11) 95555-0101 ou no Chat Online clicando
                <a href=""{chatUrl}"" target=""_blank"" style=""color:#3056D3;text-decoration:none;font-weight:600;"">aqui</a>.
            </td>
        </tr>
    </table>

    <table role=""presentation"" width=""350"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
           style=""width:350px;max-width:350px;margin:0 auto;background-color:#F9FAFC;border:1px solid #EAF0F6;border-radius:12px;border-collapse:separate;"">
        <tr>
            <td align=""center"" style=""padding:20px;"">
                <p style=""margin:0 0 2px 0;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:16px;font-weight:700;color:#222222;"">ValbeVo</p>
                <p style=""margin:0 0 15px 0;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:12px;color:#888888;text-transform:uppercase;letter-spacing:0.5px;"">Departamento de Suporte</p>
                <p style=""margin:0 0 8px 0;"">
                    <a href=""{chatUrl}"" target=""_blank"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#3056D3;font-size:14px;font-weight:500;text-decoration:none;"">Chat Online</a>
                </p>
                <p style=""margin:0 0 8px 0;"">
                    <a href=""mailto:suporte@empresa.example"" target=""_blank"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#3056D3;font-size:14px;font-weight:500;text-decoration:none;"">suporte@empresa.example</a>
                </p>
                <p style=""margin:0 0 8px 0;"">
                    <a href=""tel:1155550100"" target=""_blank"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#3056D3;font-size:14px;font-weight:500;text-decoration:none;"">Fixo: +55 11 5555-0100</a>
                </p>
                <p style=""margin:0;"">
                    <a href=""https://api.whatsapp.com/send?phone=5511955550101&text=QUERO%20INFORMA%C3%87%C3%95ES%20SOBRE%20O%20SUPORTE""
                       target=""_blank"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#3056D3;font-size:14px;font-weight:500;text-decoration:none;"">Whatsapp: +55 11 95555-0101</a>
                </p>
            </td>
        </tr>
    </table>
</div>";
        }

        /// <summary>
        /// Builds the two-column "training content" box. Returns an empty string when no usable
        /// topic remains, so the caller can drop the section.
        /// </summary>
        private static string MontarConteudoTreinamentoHtml(IEnumerable<string> topicosTreinamento)
        {
            // A null sequence counts as empty. Blank topics are dropped and the rest trimmed.
            // Duplicates that differ only in case are removed, keeping the first occurrence in its
            // original position.
            List<string> topicos = (topicosTreinamento ?? Enumerable.Empty<string>())
                .Where(topico => !string.IsNullOrWhiteSpace(topico))
                .Select(topico => topico.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (topicos.Count == 0)
                return string.Empty;

            StringBuilder colunaEsquerda = new StringBuilder();
            StringBuilder colunaDireita = new StringBuilder();

            // Topics alternate between columns: with five topics the left column gets the 1st, 3rd
            // and 5th and the right column the 2nd and 4th. The left column is never shorter.
            bool usarColunaEsquerda = true;
            foreach (string topico in topicos)
            {
                StringBuilder destino = usarColunaEsquerda ? colunaEsquerda : colunaDireita;
                // Each topic goes through TextoSeguro with an empty fallback before it is placed
                // in its diamond-bulleted row.
                destino.Append($"<div style=\"font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding:0 12px 8px 0;\">&#9830; <span>{TextoSeguro(topico, string.Empty)}</span></div>");
                usarColunaEsquerda = !usarColunaEsquerda;
            }

            return $@"<table role=""presentation"" width=""450"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""center""
       style=""width:450px;max-width:450px;margin:0 auto 18px auto;border-collapse:separate;background-color:#F9FAFC;border:1px solid #EAF0F6;border-radius:12px;"">
    <tr>
        <td align=""center"" style=""font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:18px;line-height:24px;color:#333333;font-weight:700;padding:18px 18px 12px 18px;"">
            Conteúdo do Treinamento
        </td>
    </tr>
    <tr>
        <td style=""padding:0 18px 18px 18px;"">
            <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" border=""0"" style=""border-collapse:collapse;"">
                <tr>
                    <td width=""50%"" valign=""top"" style=""padding-right:12px;"">{colunaEsquerda.ToString()}</td>
                    <td width=""50%"" valign=""top"" style=""padding-left:12px;"">{colunaDireita.ToString()}</td>
                </tr>
            </table>
        </td>
    </tr>
</table>";
        }

        /// <summary>
        /// Renders the person's six role flags through SimNao in a fixed order on one line. A null
        /// person gives "-".
        /// </summary>
        private static string ClassificacaoPessoa(Pessoas pessoa)
        {
            if (pessoa == null)
                return "-";

            return $"Cliente: {SimNao(pessoa.Cliente)}; Fornecedor: {SimNao(pessoa.Fornecedor)}; Funcionario: {SimNao(pessoa.Funcionario)}; Transportadora: {SimNao(pessoa.Transportadora)}; Contador: {SimNao(pessoa.Contador)}; Internacional: {SimNao(pessoa.Internacional)}";
        }

        /// <summary>
        /// Returns "-" when there is no company, NFSE is off or the collection type is blank. "A",
        /// ignoring case, means "A recolher". Any other non-blank value, e.g. "R", is shown as
        /// "Retido na fonte".
        /// </summary>
        private static string TipoRecolhimentoNfseSeguro(Empresas empresa)
        {
            if (empresa == null || !empresa.NFSE || string.IsNullOrWhiteSpace(empresa.NFSETipoRecolhimento))
                return "-";

            return string.Equals(empresa.NFSETipoRecolhimento, "A", StringComparison.OrdinalIgnoreCase)
                ? "A recolher"
                : "Retido na fonte";
        }

        /// <summary>
        /// Renders each label/value pair through the row template, with "-" for missing text. The
        /// joined rows go into [LINHAS_HTML] of the list template, so zero items still produce the
        /// list wrapper with no rows.
        /// </summary>
        private static string MontarResumoHtml(params (string Rotulo, string Valor)[] itens)
        {
            StringBuilder linhas = new StringBuilder();
            foreach ((string rotulo, string valor) in itens)
                linhas.Append(AplicarPlaceholdersEmail("EmailResumoListaLinha.html",
                    ("[ROTULO]", TextoSeguro(rotulo, "-")),
                    ("[VALOR]", TextoSeguro(valor, "-"))));

            return AplicarPlaceholdersEmail("EmailResumoLista.html",
                ("[LINHAS_HTML]", linhas.ToString()));
        }

        /// <summary>
        /// Works like the summary list but with three columns per row (field, old value, new
        /// value), each defaulting to "-", filled into the comparison row and table templates.
        /// </summary>
        private static string MontarTabelaComparacao(params (string Campo, string Antigo, string Novo)[] campos)
        {
            StringBuilder linhas = new StringBuilder();
            foreach ((string campo, string antigo, string novo) in campos)
                linhas.Append(AplicarPlaceholdersEmail("EmailTabelaComparacaoLinha.html",
                    ("[CAMPO]", TextoSeguro(campo, "-")),
                    ("[ANTIGO]", TextoSeguro(antigo, "-")),
                    ("[NOVO]", TextoSeguro(novo, "-"))));

            return AplicarPlaceholdersEmail("EmailTabelaComparacao.html",
                ("[LINHAS_HTML]", linhas.ToString()));
        }

        /// <summary>
        /// The caller's placeholder pairs come first and the prebuilt summary and table HTML are
        /// appended after them. Both fragments go through HtmlLivre because they are already
        /// markup.
        /// </summary>
        private static string AplicarTemplateResumoTabela(string arquivo, string resumoHtml, string tabelaHtml, params (string Placeholder, string Valor)[] placeholders)
        {
            List<(string, string)> valores = new List<(string, string)>(placeholders)
            {
                ("[RESUMO_HTML]", HtmlLivre(resumoHtml)),
                ("[TABELA_HTML]", HtmlLivre(tabelaHtml))
            };

            return AplicarPlaceholdersEmail(arquivo, valores.ToArray());
        }

        /// <summary>
        /// Same as AplicarTemplateResumoTabela but with only the table fragment appended to the
        /// caller's pairs.
        /// </summary>
        private static string AplicarTemplateTabela(string arquivo, string tabelaHtml, params (string Placeholder, string Valor)[] placeholders)
        {
            List<(string, string)> valores = new List<(string, string)>(placeholders)
            {
                ("[TABELA_HTML]", HtmlLivre(tabelaHtml))
            };

            return AplicarPlaceholdersEmail(arquivo, valores.ToArray());
        }

        /// <summary>
        /// Adds the "[HOMOLOGAÇÃO]" prefix whenever Utils.Homologacao or Utils.Debug is set.
        /// Otherwise the subject passes through unchanged.
        /// </summary>
        public static string FormatarAssuntoPadrao(string emailDestinatario, string assunto)
            => Utils.Homologacao || Utils.Debug ? "[HOMOLOGAÇÃO] " + assunto : assunto;

        /// <summary>
        /// Fills the standard layout _EmailPadrao. string.Replace changes every occurrence of each
        /// placeholder, and title and body are inserted as given, so body must already be HTML.
        /// </summary>
        public static string FormatarCorpoPadrao(string emailDestinatario, string titulo, string body)
            => _EmailPadrao
                .Replace("[TITULO]", titulo)
                .Replace("[MENSAGEM]", body)
                .Replace("[URLSITE]", Utils.GetPublicSiteBaseUrl())
                .Replace("[URLSYSTEM]", Utils.pathSistema);

        /// <summary>
        /// Single-block audit message. The title falls back to "Auditoria do suporte" and the
        /// multi-line message to "Sem detalhes informados." through the TextoSeguro helpers.
        /// </summary>
        public static string FormatoEmailAuditoriaSuporte(string titulo, string mensagem)
            => $@"<div style=""text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#333333;"">
	<h2 style=""margin:0 0 18px 0;font-size:24px;line-height:30px;text-align:center;color:#111111;"">{TextoSeguro(titulo, "Auditoria do suporte")}</h2>
	<div style=""padding:18px 20px;border:1px solid #DDE5EF;border-radius:10px;background-color:#F8FAFC;font-size:14px;line-height:22px;word-break:break-word;"">{TextoSeguroMultilinha(mensagem, "Sem detalhes informados.")}</div>
</div>";

        /// <summary>
        /// Two-block audit message, each block with its own heading. Every heading and body has its
        /// own fallback text, so blank arguments still produce a complete layout.
        /// </summary>
        public static string FormatoEmailAuditoriaSuporte(string titulo, string tituloPrimeiroBloco, string primeiroBloco, string tituloSegundoBloco, string segundoBloco)
            => $@"<div style=""text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#333333;"">
	<h2 style=""margin:0 0 18px 0;font-size:24px;line-height:30px;text-align:center;color:#111111;"">{TextoSeguro(titulo, "Auditoria do suporte")}</h2>
	<div style=""margin-bottom:14px;padding:18px 20px;border:1px solid #DDE5EF;border-radius:10px;background-color:#F8FAFC;font-size:14px;line-height:22px;word-break:break-word;"">
		<h3 style=""margin:0 0 10px 0;font-size:17px;line-height:23px;color:#173B67;"">{TextoSeguro(tituloPrimeiroBloco, "Responsável")}</h3>
		{TextoSeguroMultilinha(primeiroBloco, "Sem detalhes informados.")}
	</div>
	<div style=""padding:18px 20px;border:1px solid #DDE5EF;border-radius:10px;background-color:#F8FAFC;font-size:14px;line-height:22px;word-break:break-word;"">
		<h3 style=""margin:0 0 10px 0;font-size:17px;line-height:23px;color:#173B67;"">{TextoSeguro(tituloSegundoBloco, "Dados da operação")}</h3>
		{TextoSeguroMultilinha(segundoBloco, "Sem detalhes informados.")}
	</div>
</div>";

        /// <summary>
        /// Synchronous entry point: blocks the calling thread until EnviarAsync completes and
        /// returns its string result unchanged.
        /// </summary>
        public static string Enviar(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, List<Attachment> attachments = null, string emailCopiaOculta = null)
            => EnviarAsync(emailDestinatario, address_origem, displayname_origem, assunto, titulo, body, attachments, emailCopiaOculta).GetAwaiter().GetResult();

        /// <summary>
        /// Sends one message and returns "true" on success or the caught exception's message.
        /// Callers must compare the returned text rather than expect an exception. The steps: set
        /// the TLS protocols, load the account, set recipients, wrap subject and body, add
        /// attachments, dispatch.
        /// </summary>
        public static async Task<string> EnviarAsync(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, List<Attachment> attachments = null, string emailCopiaOculta = null)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
                // affects every other connection the process opens afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                EmailEnviarEmail conta = new EmailEnviarEmail();
                // GetEmailClass supplies the account whose ConfigurationPath feeds the account
                // store used at dispatch.
                conta = GetEmailClass(conta);
                
                using (MailMessage mail = new MailMessage())
                {
                    // In homologação or debug the real recipients and blind copies are ignored
                    // entirely and only the fixed test list receives the message.
                    if (Utils.Homologacao || Utils.Debug)
                    {         
                        mail.To.Add(new MailAddress("teste1@empresa.example"));
                        mail.To.Add(new MailAddress("teste2@empresa.example"));
                        mail.To.Add(new MailAddress("teste3@empresa.example"));
                        mail.To.Add(new MailAddress("teste4@empresa.example"));
                        mail.To.Add(new MailAddress("teste5@empresa.example"));
                    }
                    else
                    {
                        AddEmailAddresses(mail.To, emailDestinatario);
                        // The fixed contact address and then emailCopiaOculta are added as blind
                        // copies. mail.To is passed as the third argument of AddEmailAddresses.
                        AddEmailAddresses(mail.Bcc, "contato@empresa.example", mail.To);
                        AddEmailAddresses(mail.Bcc, emailCopiaOculta, mail.To);
                    }

                    // CriarRemetente combines the loaded account with the requested origin address
                    // and display name to build the From address.
                    MailAddress mailAddress = CriarRemetente(conta, address_origem, displayname_origem);
                    mail.Subject = FormatarAssuntoPadrao(emailDestinatario, assunto);
                    mail.SubjectEncoding = Encoding.UTF8;
                    mail.From = mailAddress;
                    mail.IsBodyHtml = true;
                    mail.BodyEncoding = Encoding.UTF8;
                    // The body is wrapped in the standard layout, so body is the inner HTML only.
                    mail.Body = FormatarCorpoPadrao(emailDestinatario, titulo, body);

                    if (attachments != null && attachments.Count > 0)
                    {
                        // Attachments are added as they are. Disposing the MailMessage at the end
                        // of the using block also disposes each of them, so the caller's
                        // Attachment objects cannot be reused after this call.
                        foreach (Attachment attachment in attachments)
                        {
                            mail.Attachments.Add(attachment);
                        }
                    }

                    // A new store and dispatcher are created for every send. ConfigureAwait(false)
                    // lets the continuation run without the captured context.
                    EmailAccountFileStore accountStore = new EmailAccountFileStore(conta.ConfigurationPath);
                    SharedSmtpDispatcher dispatcher = new SharedSmtpDispatcher(accountStore);
                    await dispatcher.SendAsync(mail).ConfigureAwait(false);
                    return "true";
                }
            }
            catch (Exception ex)
            {
                // Any failure is caught here, for example a malformed address rejected by
                // MailAddress or a dispatch error, and only its message is returned.
                return ex.Message;
            }
        }

        /// <summary>
        /// Overload chain: these forms default adicionarCopiaOcultaContato to true and
        /// emailCopiaOculta to null, and all end in the full async overload.
        /// </summary>
        public static string EnviarPadraoSemOculto(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, List<Attachment> attachments = null)
            => EnviarPadraoSemOculto(emailDestinatario, address_origem, displayname_origem, assunto, titulo, body, true, attachments);

        /// <summary>
        /// Synchronous form that blocks on the async overload with the same arguments.
        /// </summary>
        public static string EnviarPadraoSemOculto(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, bool adicionarCopiaOcultaContato, List<Attachment> attachments = null)
            => EnviarPadraoSemOcultoAsync(emailDestinatario, address_origem, displayname_origem, assunto, titulo, body, adicionarCopiaOcultaContato, attachments).GetAwaiter().GetResult();

        public static Task<string> EnviarPadraoSemOcultoAsync(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, List<Attachment> attachments = null)
            => EnviarPadraoSemOcultoAsync(emailDestinatario, address_origem, displayname_origem, assunto, titulo, body, true, attachments);

        public static Task<string> EnviarPadraoSemOcultoAsync(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, bool adicionarCopiaOcultaContato, List<Attachment> attachments = null)
            => EnviarPadraoSemOcultoAsync(emailDestinatario, address_origem, displayname_origem, assunto, titulo, body, adicionarCopiaOcultaContato, attachments, null);

        /// <summary>
        /// Same flow and return contract as EnviarAsync. Outside test mode,
        /// AdicionarDestinatariosPadrao sets the To list and the optional contact copy, and
        /// AdicionarCopiasOcultas adds emailCopiaOculta.
        /// </summary>
        public static async Task<string> EnviarPadraoSemOcultoAsync(string emailDestinatario, string address_origem, string displayname_origem, string assunto, string titulo, string body, bool adicionarCopiaOcultaContato, List<Attachment> attachments, string emailCopiaOculta)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                EmailEnviarEmail conta = new EmailEnviarEmail();
                conta = GetEmailClass(conta);
                
                using (MailMessage mail = new MailMessage())
                {
                    if (Utils.Homologacao || Utils.Debug)
                    {         
                        mail.To.Add(new MailAddress("teste1@empresa.example"));
                        mail.To.Add(new MailAddress("teste2@empresa.example"));
                        mail.To.Add(new MailAddress("teste3@empresa.example"));
                        mail.To.Add(new MailAddress("teste4@empresa.example"));
                        mail.To.Add(new MailAddress("teste5@empresa.example"));
                    }
                    else
                    {
                        AdicionarDestinatariosPadrao(mail, emailDestinatario, adicionarCopiaOcultaContato);
                        AdicionarCopiasOcultas(mail, emailCopiaOculta);
                    }

                    MailAddress mailAddress = CriarRemetente(conta, address_origem, displayname_origem);
                    mail.Subject = FormatarAssuntoPadrao(emailDestinatario, assunto);
                    mail.SubjectEncoding = Encoding.UTF8;
                    mail.From = mailAddress;
                    mail.IsBodyHtml = true;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.Body = FormatarCorpoPadrao(emailDestinatario, titulo, body);
                    
                    if (attachments != null && attachments.Count > 0)
                    {
                        foreach (Attachment attachment in attachments)
                        {
                            mail.Attachments.Add(attachment);
                        }
                    }

                    EmailAccountFileStore accountStore = new EmailAccountFileStore(conta.ConfigurationPath);
                    SharedSmtpDispatcher dispatcher = new SharedSmtpDispatcher(accountStore);
                    await dispatcher.SendAsync(mail).ConfigureAwait(false);
                    return "true";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static void AdicionarDestinatariosPadrao(MailMessage mail, string emailDestinatario, bool adicionarCopiaOcultaContato)
        {
            string[] destinatarios = (emailDestinatario ?? string.Empty)
                .Replace(",", ";")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string destinatario in destinatarios)
                mail.To.Add(new MailAddress(destinatario.Trim()));

            // The contact address is added as a blind copy only when no recipient equals it,
            // ignoring case. With no recipients at all, All returns true and the copy is still
            // added.
            if (adicionarCopiaOcultaContato)
            {
                bool destinatarioIgualContato = destinatarios.All(email =>
                    !email.Trim().Equals("contato@empresa.example", StringComparison.OrdinalIgnoreCase));

                if (destinatarioIgualContato)
                    mail.Bcc.Add(new MailAddress("contato@empresa.example"));
            }
        }

        /// <summary>
        /// Synchronous form that blocks until the async layout-and-send completes.
        /// </summary>
        public static string EnviarSemAnexoSemOcultoComLayoutPadrao(string emailDestinatario, string assunto, string titulo, string mensagem)
            => EnviarSemAnexoSemOcultoComLayoutPadraoAsync(emailDestinatario, assunto, titulo, mensagem).GetAwaiter().GetResult();

        /// <summary>
        /// Wraps the message in the financial layout (_EmailPadraoFinanceiro) rather than the
        /// standard one. The title falls back to a default name through TextoSeguro and the message
        /// goes through HtmlLivre. The fully built HTML is then handed to
        /// EnviarSemAnexoSemOcultoAsync as the body.
        /// </summary>
        public static async Task<string> EnviarSemAnexoSemOcultoComLayoutPadraoAsync(string emailDestinatario, string assunto, string titulo, string mensagem)
        {
            string tituloSeguro = TextoSeguro(titulo, "ValbeVo");
            string corpo = _EmailPadraoFinanceiro
                .Replace("[TITULO]", tituloSeguro)
                .Replace("[MENSAGEM]", HtmlLivre(mensagem))
                .Replace("[URLSITE]", Utils.GetPublicSiteBaseUrl())
                .Replace("[URLSYSTEM]", Utils.pathSistema);

            return await EnviarSemAnexoSemOcultoAsync(emailDestinatario, assunto, corpo).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous form that blocks on EnviarSemAnexoSemOcultoAsync and returns its result, for
        /// callers that already have a complete body.
        /// </summary>
        public static string EnviarSemAnexoSemOculto(string emailDestinatario, string assunto, string mensagem)
            => EnviarSemAnexoSemOcultoAsync(emailDestinatario, assunto, mensagem).GetAwaiter().GetResult();
    }
}
