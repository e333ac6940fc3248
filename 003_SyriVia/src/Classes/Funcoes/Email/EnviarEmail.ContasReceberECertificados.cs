/*
 * Builds the HTML bodies of internal and customer e-mails about plan changes, receivables
 * adjustments, digital certificates and training sessions. Almost every public method takes a
 * template file name and a list of placeholder/value pairs and hands them to
 * AplicarPlaceholdersEmail, or to AplicarTemplateResumoTabela when the message also carries a
 * summary block and a table that the caller has already built. Plain values go through TextoSeguro
 * or TextoSeguroMultilinha before they are inserted, and markup built here goes through HtmlLivre.
 * A few private helpers assemble HTML fragments in a StringBuilder, such as the financial
 * paragraph for a plan change and the company data card, and the public formatters then insert
 * those fragments. No state is shared between calls, so the methods can be called in any order.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using QRCoder;
using SyriVia.Classes.AcessoDados.Financeiro;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados;
using System.Net.Http;
using SyriVia.Classes.Funcoes.Certificados;


namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Builds the financial paragraph for a plan-change e-mail, choosing the wording from the
        /// three states of the nullable CobrarProporcional flag. When the flag is null and the new
        /// total is lower than the old one, it returns early with a single sentence. Every other
        /// path ends with a line break and a second sentence about the following due dates.
        /// </summary>
        private static string MontarBlocoFinanceiroAlteracaoPlanoHtml(PlanoAlteracaoEmailDados dados)
        {
            // An empty string here means there is no first due date, and the branches below use
            // that to leave out the "com vencimento em" clause instead of printing an empty date.
            string vencimentoReferencia = !dados.PrimeiroVencimento.HasValue ? string.Empty : DataSegura(dados.PrimeiroVencimento.Value);
            // Falls back to the current plan total when no first-instalment value was supplied;
            // for example, PrimeiroValor null and TotalAtual 150 give the formatted value of 150.
            string valorReferencia = FormatarValorMonetarioEmail(dados.PrimeiroValor ?? dados.TotalAtual);
            StringBuilder html = new StringBuilder();

            // Compares against true and false explicitly because the flag can also be null, and
            // null takes the third, neutral wording branch.
            if (dados.CobrarProporcional == true)
            {
                html.Append("A mensalidade");
                if (!string.IsNullOrWhiteSpace(vencimentoReferencia))
                {
                    html.Append(" com vencimento em <strong>").Append(TextoSeguro(vencimentoReferencia)).Append("</strong>");
                }

                html.Append(" será de <strong>")
                    .Append(TextoSeguro(valorReferencia))
                    .Append("</strong>. ");

                // In the prorated case the sentence also reports the prorated amount and the
                // number of days, so ValorProporcional and DiasProporcionais are expected to be
                // filled whenever CobrarProporcional is true.
                html.Append("Esse valor inclui o adicional proporcional de <strong>")
                    .Append(TextoSeguro(FormatarValorMonetarioEmail(dados.ValorProporcional)))
                    .Append("</strong>, referente a <strong>")
                    .Append(TextoSeguro(dados.DiasProporcionais))
                    .Append(" dias</strong>.");
            }
            else if (dados.CobrarProporcional == false)
            {
                html.Append("Não haverá cobrança proporcional. A mensalidade");
                if (!string.IsNullOrWhiteSpace(vencimentoReferencia))
                {
                    html.Append(" com vencimento em <strong>").Append(TextoSeguro(vencimentoReferencia)).Append("</strong>");
                }

                html.Append(" já será de <strong>")
                    .Append(TextoSeguro(valorReferencia))
                    .Append("</strong>.");
            }
            else
            {
                // A reduction with no proration decision, for example TotalAnterior 200 and
                // TotalAtual 150, gets only the new-value sentence and skips the second paragraph
                // below. A total that is equal or higher falls through to the "composição
                // atualizada" wording.
                if (dados.TotalAtual < dados.TotalAnterior)
                {
                    html.Append("Com a alteração do plano, o novo valor mensal será de <strong>")
                        .Append(TextoSeguro(valorReferencia))
                        .Append("</strong>");

                    if (!string.IsNullOrWhiteSpace(vencimentoReferencia))
                    {
                        html.Append(" a partir da mensalidade com vencimento em <strong>")
                            .Append(TextoSeguro(vencimentoReferencia))
                            .Append("</strong>");
                    }

                    html.Append(".");
                    // The early return skips the "<br />" and the next-due-date sentence, so a
                    // plan reduction produces one paragraph where the other paths produce two.
                    return html.ToString();
                }

                html.Append("A composição do plano foi atualizada sem cobrança proporcional. O valor mensal será de <strong>")
                    .Append(TextoSeguro(valorReferencia))
                    .Append("</strong>.");
            }

            // Reached by the prorated path, the non-prorated path and the null-flag path when the
            // total did not drop, so all three get the same closing sentence.
            html.Append("<br />");
            // With a next due date, the value shown is ProximoValor, or TotalAtual when
            // ProximoValor is null. Without one, the sentence states the plain TotalAtual as the
            // normal monthly value.
            if (dados.ProximoVencimento.HasValue)
            {
                html.Append("A partir de <strong>")
                    .Append(TextoSeguro(DataSegura(dados.ProximoVencimento.Value)))
                    .Append("</strong>, a mensalidade será de <strong>")
                    .Append(TextoSeguro(FormatarValorMonetarioEmail(dados.ProximoValor ?? dados.TotalAtual)))
                    .Append("</strong>.");
            }
            else
            {
                html.Append("O valor mensal normal do plano passa a ser de <strong>")
                    .Append(TextoSeguro(FormatarValorMonetarioEmail(dados.TotalAtual)))
                    .Append("</strong>.");
            }

            return html.ToString();
        }

        /// <summary>
        /// Removed resources go through the multiline variant of TextoSeguro, unlike the company
        /// and plan names, because that text may contain line breaks.
        /// </summary>
        public static string FormatoEmailClienteRemocaoPlano(string empresa, string plano, string recursosRemovidos)
        {
            return AplicarPlaceholdersEmail(
                "EmailClienteRemocaoPlano.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[PLANO]", TextoSeguro(plano)),
                ("[RECURSOS_REMOVIDOS]", TextoSeguroMultilinha(recursosRemovidos)));
        }

        /// <summary>
        /// The company ID is an int and is passed to a TextoSeguro overload that accepts it. The
        /// date uses DataSegura with its second argument set to true, as the other certificate and
        /// release e-mails do.
        /// </summary>
        public static string FormatoEmailLiberacaoContratoEmpresa(string empresa, int empresaID, string cnpj, DateTime data, string observacoes)
        {
            return AplicarPlaceholdersEmail(
                "EmailLiberacaoContratoEmpresa.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[EMPRESA_ID]", TextoSeguro(empresaID)),
                ("[CNPJ]", TextoSeguro(cnpj)),
                ("[DATA]", TextoSeguro(DataSegura(data, true))),
                ("[OBSERVACOES]", TextoSeguroMultilinha(observacoes)));
        }

        public static string FormatoEmailDesfazerLiberacao(string empresa, string motivo, string usuario, DateTime data)
        {
            return AplicarPlaceholdersEmail(
                "EmailDesfazerLiberacao.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[MOTIVO]", TextoSeguroMultilinha(motivo)),
                ("[USUARIO]", TextoSeguro(usuario)),
                ("[DATA]", TextoSeguro(DataSegura(data, true))));
        }

        /// <summary>
        /// The plan-change, receivables and other summary e-mails below share one shape: the caller
        /// supplies ready-made summary and table HTML, and this class adds only the template name
        /// and the header placeholders.
        /// </summary>
        public static string FormatoEmailAlteracaoEmpresaPlanoInterno(string empresa, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoEmpresaPlanoInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[EMPRESA]", TextoSeguro(empresa)));
        }

        public static string FormatoEmailAlteracaoEmpresaPlanoContasReceberInterno(string empresa, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoEmpresaPlanoContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[EMPRESA]", TextoSeguro(empresa)));
        }

        /// <summary>
        /// Overload for callers that have only a company name. It fills the same placeholders as
        /// the Empresas overload, but it sets the company-data block to an empty string so the
        /// template slot is still replaced.
        /// </summary>
        public static string FormatoEmailAlteracaoContasReceberInterno(string empresa, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[TITULO]", "Alteração de contas a receber"),
                ("[INTRODUCAO_HTML]", MontarIntroducaoAlteracaoContasReceber(empresa)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DADOS_EMPRESA_HTML]", string.Empty));
        }

        /// <summary>
        /// When empresa is null, the name placeholders receive TextoSeguro(null), and
        /// MontarDadosEmpresaContasReceberHtml returns an empty string, so the data card is left
        /// out.
        /// </summary>
        public static string FormatoEmailAlteracaoContasReceberInterno(Empresas empresa, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[TITULO]", "Alteração de contas a receber"),
                ("[INTRODUCAO_HTML]", MontarIntroducaoAlteracaoContasReceber(empresa?.RazaoSocial)),
                ("[EMPRESA]", TextoSeguro(empresa?.RazaoSocial)),
                ("[DADOS_EMPRESA_HTML]", HtmlLivre(MontarDadosEmpresaContasReceberHtml(empresa))));
        }

        /// <summary>
        /// Reuses the receivables-change template for zeroing and undoing a zeroing. Only the title
        /// and the introduction paragraph differ, and the desfazer flag chooses between them.
        /// </summary>
        public static string FormatoEmailZeramentoContasReceberInterno(Empresas empresa, string resumoHtml, string tabelaHtml, bool desfazer, DateTime vencimentoInicial)
        {
            // The company name and the start date are passed through TextoSeguro once here and
            // then placed directly inside the introduction markup and the [EMPRESA] slot, so they
            // are not processed a second time.
            string razaoSocial = TextoSeguro(empresa?.RazaoSocial);
            string dataInicial = TextoSeguro(DataSegura(vencimentoInicial));
            string titulo = desfazer ? "Zeramento de parcelas desfeito" : "Parcelas recorrentes zeradas";
            // The zeroing text states that the titles stay open with value R$ 0,00 and are not
            // settled. The undo text says the values were restored from the same starting due
            // date.
            string introducao = desfazer
                ? $"O zeramento das parcelas recorrentes da empresa <b style=\"color:#333333;\">{razaoSocial}</b> foi <b style=\"color:#333333;\">desfeito</b> a partir do vencimento <b style=\"color:#333333;\">{dataInicial}</b>. Os valores foram restaurados conforme o detalhamento abaixo."
                : $"As parcelas recorrentes da empresa <b style=\"color:#333333;\">{razaoSocial}</b> foram <b style=\"color:#333333;\">zeradas</b> a partir do vencimento <b style=\"color:#333333;\">{dataInicial}</b>. Esta operação não representa quitação nem recebimento bancário; os títulos permanecem em aberto com valor R$ 0,00.";

            return AplicarTemplateResumoTabela(
                "EmailAlteracaoContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[TITULO]", TextoSeguro(titulo)),
                ("[INTRODUCAO_HTML]", HtmlLivre(introducao)),
                ("[EMPRESA]", razaoSocial),
                ("[DADOS_EMPRESA_HTML]", HtmlLivre(MontarDadosEmpresaContasReceberHtml(empresa))));
        }

        /// <summary>
        /// Puts the escaped company name inside an inline-styled bold tag. The result is marked up
        /// HTML, which the callers insert directly as the introduction.
        /// </summary>
        private static string MontarIntroducaoAlteracaoContasReceber(string empresa)
        {
            return $"Um ajuste interno foi aplicado nos títulos de contas a receber da empresa <b style=\"color:#333333;\">{TextoSeguro(empresa)}</b>.";
        }

        /// <summary>
        /// Renders a fixed-width card with a label/value row for each company field. A null company
        /// returns an empty string so that callers can insert the result without checking.
        /// </summary>
        private static string MontarDadosEmpresaContasReceberHtml(Empresas empresa)
        {
            if (empresa == null)
            {
                return string.Empty;
            }

            // Every row is always emitted, even when its value is null; how a missing value
            // appears is left to TextoSeguro. An EmpresaID of zero or less is sent as null instead
            // of being printed.
            var dados = new (string Rotulo, string Valor)[]
            {
                ("EmpresaID", empresa.EmpresaID <= 0 ? null : empresa.EmpresaID.ToString(CultureInfo.InvariantCulture)),
                ("Razão Social", empresa.RazaoSocial),
                ("Nome Fantasia", empresa.NomeFantasia),
                ("CNPJ", empresa.CNPJ),
                ("IE", empresa.IE),
                ("IM", empresa.IM),
                ("Site", empresa.Site),
                ("E-mail de contato", empresa.EmailContato),
                ("Telefone", empresa.Telefone),
                ("Celular", empresa.Celular),
                ("Telefone de contato", empresa.Fax),
                ("SAC", empresa.Sac),
                ("Endereço", MontarEnderecoBemVindo(empresa)),
                ("Sistema tributação", ObterSistemaTributacaoBemVindo(empresa)),
                ("Login do sistema", empresa.EmailContato)
            };

            var html = new StringBuilder();
            // The outer 450px centred table with rounded borders makes the card. The inner table
            // holds the "Dados da empresa" heading row, which spans both columns.
            html.Append("<table role=\"presentation\" width=\"450\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" align=\"center\" style=\"width:450px;max-width:450px;margin:0 auto 20px auto;border-collapse:separate;background-color:#FFFFFF;border:1px solid #EAF0F6;border-radius:12px;\">");
            html.Append("<tr><td style=\"padding:18px;\">");
            html.Append("<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" align=\"left\" style=\"border-collapse:collapse;text-align:left;\">");
            html.Append("<tr><td colspan=\"2\" align=\"left\" style=\"padding:0 0 12px 0;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:15px;line-height:20px;color:#17324d;font-weight:700;text-align:left;\">Dados da empresa</td></tr>");

            // Item1 and Item2 are the Rotulo and Valor elements of the named tuple. Both pass
            // through TextoSeguro, so field values containing markup are not inserted as raw HTML.
            foreach (var dado in dados)
            {
                html.Append("<tr>");
                html.Append("<td align=\"left\" style=\"padding:6px 0;font-weight:600;color:#17324d;width:190px;vertical-align:top;text-align:left;\">");
                html.Append(TextoSeguro(dado.Item1));
                html.Append("</td>");
                html.Append("<td align=\"left\" style=\"padding:6px 0;color:#334155;vertical-align:top;text-align:left;\">");
                html.Append(TextoSeguro(dado.Item2));
                html.Append("</td>");
                html.Append("</tr>");
            }

            // Closes the inner table, then the card cell and row, then the outer table, in the
            // reverse order from how they were opened above.
            html.Append("</table>");
            html.Append("</td></tr>");
            html.Append("</table>");
            return html.ToString();
        }

        public static string FormatoEmailAlteracaoContasReceberAgrupadoInterno(string agrupamento, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoContasReceberAgrupadoInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[AGRUPAMENTO]", TextoSeguro(agrupamento)));
        }

        /// <summary>
        /// Overload for when only a name is known. It still supplies every placeholder of the
        /// template, with TextoSeguro(null) for the registration fields, so that no literal
        /// placeholder text is left in the message.
        /// </summary>
        public static string FormatoEmailAlteracaoValorContasReceberInterno(
            string empresa,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoValorContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresa)),
                ("[NOME_FANTASIA]", TextoSeguro(null)),
                ("[CNPJ]", TextoSeguro(null)),
                ("[IE]", TextoSeguro(null)),
                ("[IM]", TextoSeguro(null)),
                ("[SITE]", TextoSeguro(null)),
                ("[EMAIL_CONTATO]", TextoSeguro(null)),
                ("[TELEFONE]", TextoSeguro(null)),
                ("[CELULAR]", TextoSeguro(null)),
                ("[TELEFONE_CONTATO]", TextoSeguro(null)),
                ("[SAC]", TextoSeguro(null)),
                ("[ENDERECO]", TextoSeguro(null)),
                ("[SIST_TRIBUTACAO]", TextoSeguro(null)),
                ("[LOGIN_SISTEMA]", TextoSeguro(null)));
        }

        /// <summary>
        /// Fills the same placeholder set from an Empresas record. Each property is read with ?.,
        /// so a null company gives null values in every slot, and the address and tax regime come
        /// from the shared welcome-e-mail helpers.
        /// </summary>
        public static string FormatoEmailAlteracaoValorContasReceberInterno(
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoValorContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[EMPRESA]", TextoSeguro(empresa?.RazaoSocial)),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresa?.RazaoSocial)),
                ("[NOME_FANTASIA]", TextoSeguro(empresa?.NomeFantasia)),
                ("[CNPJ]", TextoSeguro(empresa?.CNPJ)),
                ("[IE]", TextoSeguro(empresa?.IE)),
                ("[IM]", TextoSeguro(empresa?.IM)),
                ("[SITE]", TextoSeguro(empresa?.Site)),
                ("[EMAIL_CONTATO]", TextoSeguro(empresa?.EmailContato)),
                ("[TELEFONE]", TextoSeguro(empresa?.Telefone)),
                ("[CELULAR]", TextoSeguro(empresa?.Celular)),
                ("[TELEFONE_CONTATO]", TextoSeguro(empresa?.Fax)),
                ("[SAC]", TextoSeguro(empresa?.Sac)),
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(empresa))),
                ("[SIST_TRIBUTACAO]", TextoSeguro(ObterSistemaTributacaoBemVindo(empresa))),
                ("[LOGIN_SISTEMA]", TextoSeguro(empresa?.EmailContato)));
        }

        /// <summary>
        /// Maps a Pessoas payer onto the company-oriented template. CNPJCPF fills [CNPJ], IERG
        /// fills [IE], and Email fills both the contact and login slots. SAC and tax regime have no
        /// payer equivalent and are sent as null.
        /// </summary>
        public static string FormatoEmailAlteracaoValorContasReceberInterno(
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pagador,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoValorContasReceberInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[EMPRESA]", TextoSeguro(pagador?.RazaoSocial)),
                ("[RAZAO_SOCIAL]", TextoSeguro(pagador?.RazaoSocial)),
                ("[NOME_FANTASIA]", TextoSeguro(pagador?.NomeFantasia)),
                ("[CNPJ]", TextoSeguro(pagador?.CNPJCPF)),
                ("[IE]", TextoSeguro(pagador?.IERG)),
                ("[IM]", TextoSeguro(pagador?.IM)),
                ("[SITE]", TextoSeguro(pagador?.Site)),
                ("[EMAIL_CONTATO]", TextoSeguro(pagador?.Email)),
                ("[TELEFONE]", TextoSeguro(pagador?.Telefone)),
                ("[CELULAR]", TextoSeguro(pagador?.Celular)),
                ("[TELEFONE_CONTATO]", TextoSeguro(pagador?.Fax)),
                ("[SAC]", TextoSeguro(null)),
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(null, pagador))),
                ("[SIST_TRIBUTACAO]", TextoSeguro(null)),
                ("[LOGIN_SISTEMA]", TextoSeguro(pagador?.Email)));
        }

        /// <summary>
        /// The pending-activation content is caller-built HTML and goes through HtmlLivre with an
        /// explicit null second argument. The title is passed through TextoSeguro.
        /// </summary>
        public static string FormatoEmailPendenciaAtivacao(string titulo, string conteudoHtml)
        {
            return AplicarPlaceholdersEmail(
                "EmailPendenciaAtivacao.html",
                ("[TITULO_PENDENCIA]", TextoSeguro(titulo)),
                ("[CONTEUDO_PENDENCIA]", HtmlLivre(conteudoHtml, null)));
        }

        /// <summary>
        /// Generic financial summary. The title, description and context are plain text for the
        /// header, and the summary and table HTML come from the caller.
        /// </summary>
        public static string FormatoEmailResumoFinanceiroInterno(string titulo, string descricao, string contexto, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailResumoFinanceiroInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[TITULO_RESUMO]", TextoSeguro(titulo)),
                ("[DESCRICAO_RESUMO]", TextoSeguro(descricao)),
                ("[CONTEXTO]", TextoSeguro(contexto)));
        }

        public static string FormatoEmailInadimplentesInterno(string periodo, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailInadimplentesInterno.html",
                resumoHtml,
                tabelaHtml,
                ("[PERIODO]", TextoSeguro(periodo)));
        }

        public static string FormatoEmailResumoPessoasEmpresaCliente(string contexto, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailResumoPessoasEmpresaCliente.html",
                resumoHtml,
                tabelaHtml,
                ("[CONTEXTO]", TextoSeguro(contexto)));
        }

        /// <summary>
        /// Short form that fills the identity fields with "-". It passes tipoCertificado both as
        /// the certificate name and as the type, and it uses the current time as the registration
        /// date.
        /// </summary>
        public static string FormatoEmailNovoCertificadoInterno(string empresa, string cnpj, string tipoCertificado, DateTime validade, string ambiente)
        {
            return FormatoEmailNovoCertificadoInterno("-", empresa, "-", cnpj, "-", tipoCertificado, "-", DateTime.Now, validade, tipoCertificado, ambiente);
        }

        /// <summary>
        /// The optional parameters default to type "A1" and environment "System". A missing
        /// validity date is shown as "-" rather than formatted.
        /// </summary>
        public static string FormatoEmailNovoCertificadoInterno(string empresaId, string razaoSocial, string nomeFantasia, string cnpj, string login, string certificado, string senha, DateTime dataCadastro, DateTime? validade = null, string tipoCertificado = "A1", string ambiente = "System")
        {
            return AplicarPlaceholdersEmail(
                "EmailNovoCertificadoInterno.html",
                ("[EMPRESA_ID]", TextoSeguro(empresaId)),
                ("[EMPRESA]", TextoSeguro(razaoSocial)),
                ("[RAZAO_SOCIAL]", TextoSeguro(razaoSocial)),
                ("[NOME_FANTASIA]", TextoSeguro(nomeFantasia)),
                ("[CNPJ]", TextoSeguro(cnpj)),
                ("[LOGIN]", TextoSeguro(login)),
                ("[CERTIFICADO]", TextoSeguro(certificado)),
                ("[SENHA]", TextoSeguro(senha)),
                ("[DATA_CADASTRO]", TextoSeguro(DataSegura(dataCadastro, true))),
                ("[TIPO_CERTIFICADO]", TextoSeguro(tipoCertificado)),
                ("[VALIDADE]", TextoSeguro(validade.HasValue ? DataSegura(validade.Value, true) : "-")),
                ("[AMBIENTE]", TextoSeguro(ambiente)));
        }

        /// <summary>
        /// Shortcut for a successful installation. It passes instalado true and a null validity, so
        /// the status e-mail shows "-" for validity and uses the fixed detail sentence.
        /// </summary>
        public static string FormatoEmailCertificadoInstaladoInterno(string empresa, DateTime dataInstalacao, string responsavel)
        {
            return FormatoEmailStatusCertificadoInterno(
                "-",
                empresa,
                "-",
                "-",
                "-",
                "-",
                dataInstalacao,
                true,
                null,
                responsavel,
                "Certificado instalado com sucesso.");
        }

        /// <summary>
        /// Success and failure use the same template, and the instalado flag changes only the title
        /// and the status text. The event date fills both [DATA_INSTALACAO] and [DATA_EVENTO], so
        /// either placeholder name in the template gets the same value.
        /// </summary>
        public static string FormatoEmailStatusCertificadoInterno(string empresaId, string razaoSocial, string nomeFantasia, string cnpj, string certificado, string senha, DateTime dataEvento, bool instalado, DateTime? validade, string responsavel, string detalhe)
        {
            string titulo = instalado ? "Certificado instalado" : "Certificado não instalado";
            string status = instalado ? "Instalado e configurado" : "Não instalado";

            return AplicarPlaceholdersEmail(
                "EmailCertificadoInstaladoInterno.html",
                ("[TITULO]", TextoSeguro(titulo)),
                ("[STATUS]", TextoSeguro(status)),
                ("[EMPRESA_ID]", TextoSeguro(empresaId)),
                ("[EMPRESA]", TextoSeguro(razaoSocial)),
                ("[RAZAO_SOCIAL]", TextoSeguro(razaoSocial)),
                ("[NOME_FANTASIA]", TextoSeguro(nomeFantasia)),
                ("[CNPJ]", TextoSeguro(cnpj)),
                ("[CERTIFICADO]", TextoSeguro(certificado)),
                ("[SENHA]", TextoSeguro(senha)),
                ("[DATA_INSTALACAO]", TextoSeguro(DataSegura(dataEvento, true))),
                ("[DATA_EVENTO]", TextoSeguro(DataSegura(dataEvento, true))),
                ("[VALIDADE]", TextoSeguro(validade.HasValue ? DataSegura(validade.Value, true) : "-")),
                ("[RESPONSAVEL]", TextoSeguro(responsavel)),
                ("[DETALHE]", TextoSeguroMultilinha(detalhe)));
        }

        /// <summary>
        /// When mensagem is null, empty or only whitespace, the default text for the chosen status
        /// is used instead. Either text goes through the multiline variant.
        /// </summary>
        public static string FormatoEmailStatusCertificadoCliente(string empresa, bool instalado, DateTime? validade, string mensagem)
        {
            string titulo = instalado ? "Certificado digital instalado" : "Não foi possível instalar o certificado";
            string status = instalado ? "Instalado" : "Não instalado";
            string texto = instalado
                ? "Seu certificado digital foi instalado e configurado com sucesso no ValbeVo."
                : "Não foi possível instalar o certificado digital enviado. Verifique as informações e envie novamente ou fale com o suporte.";

            return AplicarPlaceholdersEmail(
                "EmailCertificadoStatusCliente.html",
                ("[TITULO]", TextoSeguro(titulo)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[STATUS]", TextoSeguro(status)),
                ("[VALIDADE]", TextoSeguro(validade.HasValue ? DataSegura(validade.Value, true) : "-")),
                ("[MENSAGEM]", TextoSeguroMultilinha(string.IsNullOrWhiteSpace(mensagem) ? texto : mensagem)));
        }

        /// <summary>
        /// A null notice is replaced with a new default CertificadoValidadeAviso so that the
        /// property reads below do not throw.
        /// </summary>
        public static string FormatoEmailAvisoCertificadoDigitalCliente(string empresa, CertificadoValidadeAviso aviso)
        {
            if (aviso == null)
            {
                aviso = new CertificadoValidadeAviso();
            }

            return AplicarPlaceholdersEmail(
                "EmailAvisoCertificadoDigitalCliente.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[MENSAGEM]", aviso.MensagemHtml ?? string.Empty),
                ("[STATUS]", TextoSeguro(aviso.MensagemCurta)),
                ("[VALIDADE]", TextoSeguro(aviso.ValidadeFormatada)));
        }

        /// <summary>
        /// The date uses the one-argument DataSegura, and the hour is passed through as the caller
        /// formatted it.
        /// </summary>
        public static string FormatoEmailTreinamentoAgendado(
            string empresa,
            DateTime dataTreinamento,
            string horaTreinamento,
            string consultor,
            string urlTreinamento)
        {
            return AplicarPlaceholdersEmail(
                "EmailTreinamentoAgendado.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DATA_TREINAMENTO]", TextoSeguro(DataSegura(dataTreinamento))),
                ("[HORA_TREINAMENTO]", TextoSeguro(horaTreinamento)),
                ("[CONSULTOR]", TextoSeguro(consultor)),
                ("[URLTREINAMENTO]", TextoSeguro(urlTreinamento, "#")));
        }

        /// <summary>
        /// Builds the notice for a training session that could not be held because no one answered.
        /// The paragraphs are assembled here and then placed into the template as a single HTML
        /// block.
        /// </summary>
        public static string FormatoEmailTreinamentoSemContato(string responsavel, DateTime dataHoraAgendamentoAnterior)
        {
            // Each value is passed through TextoSeguro before it is interpolated into the
            // paragraph markup below, with string.Empty as the second argument.
            string responsavelSeguro = TextoSeguro(responsavel, string.Empty);
            string dataSegura = TextoSeguro(DataSegura(dataHoraAgendamentoAnterior), string.Empty);
            // Formats the time in 24-hour form, so 14:30 appears in the text as "14:30H" because
            // of the literal "H" that follows it.
            string horaSegura = TextoSeguro(dataHoraAgendamentoAnterior.ToString("HH:mm"), string.Empty);

            // Five paragraphs are concatenated in reading order. The last one carries the download
            // link and passes an extra argument, 24, to MontarParagrafoTreinamentoHtml, which the
            // other four do not.
            string paragrafos = MontarParagrafoTreinamentoHtml($"Caro usuário, estamos enviando esse comunicado para informar que o treinamento da(o) senhor(a) {responsavelSeguro} que foi agendado para o dia <strong style='color:#333333;'>{dataSegura}</strong> às <strong style='color:#333333;'>{horaSegura}H</strong> não foi concluído, apesar de ligarmos no número indicado, não fomos atendidos.")
                            + MontarParagrafoTreinamentoHtml("Informamos que para agendar um treinamento é necessário entrar em contato por telefone ou WhatsApp, informando a data, horário e se há disponibilidade para realizar ele.")
                            + MontarParagrafoTreinamentoHtml("<b>*</b> Caso esse treinamento não seja realizado em até 1 mês, ele será dispensado automaticamente.")
                            + MontarParagrafoTreinamentoHtml("O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.")
                            + MontarParagrafoTreinamentoHtml("Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br /><a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>", 24);

            // The paragraphs go through HtmlLivre, while the footer from
            // MontarRodapeTreinamentoHtml is inserted as returned.
            return AplicarPlaceholdersEmail(
                "EmailTreinamentoSemContato.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos)),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }
    }
}
