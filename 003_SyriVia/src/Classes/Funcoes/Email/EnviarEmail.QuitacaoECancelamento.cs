/*
 * Builds the HTML bodies of the installment-release, settlement, cancellation, reactivation,
 * grouping and plan-change e-mails. Each public method names an HTML template and hands
 * AplicarPlaceholdersEmail (or AplicarTemplateResumoTabela) a set of tag/value pairs. Plain values
 * go through TextoSeguro or TextoSeguroMultilinha with a fallback, and prebuilt HTML fragments go
 * through HtmlLivre. Overloads that take loose strings either fill the same template with fewer
 * fields or wrap the strings in an Empresas object and delegate to the richer overload. Private
 * helpers build the cancellation paragraphs, the bulleted plan-item lists and the requester name
 * read from free-text notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Fills the installment-release template from loose values. The nullable company ID and
        /// every text field get "-" as the fallback. Only the notes go through the multiline
        /// variant, so line breaks in observacoes are handled differently from the single-line
        /// fields.
        /// </summary>
        public static string FormatoEmailLiberarParcela(string empresa,
            int? empresaID,
            string cnpj,
            string parcela,
            string valor,
            string observacoes)
        {
            return AplicarPlaceholdersEmail("EmailLiberarParcela.html",
                ("[EMPRESA]", TextoSeguro(empresa, "-")),
                ("[EMPRESA_ID]", TextoSeguro(empresaID, "-")),
                ("[CNPJ]", TextoSeguro(cnpj, "-")),
                ("[PARCELA]", TextoSeguro(parcela, "-")),
                ("[VALOR]", TextoSeguro(valor, "-")),
                ("[OBSERVACOES]", TextoSeguroMultilinha(observacoes, "-")));
        }

        /// <summary>
        /// Variant for a person payer: it uses its own template and sends only name, document,
        /// installment and amount.
        /// </summary>
        public static string FormatoEmailLiberarParcelaPagadorPessoa(string nome, string documento, string parcela, string valor)
        {
            return AplicarPlaceholdersEmail("EmailLiberarParcelaPagadorPessoa.html",
                ("[NOME]", TextoSeguro(nome, "-")),
                ("[DOCUMENTO]", TextoSeguro(documento, "-")),
                ("[PARCELA]", TextoSeguro(parcela, "-")),
                ("[VALOR]", TextoSeguro(valor, "-")));
        }

        /// <summary>
        /// Lightweight settlement overload that fills the same template as the Empresas overload.
        /// Fields it cannot know are passed as null so each tag still gets its "-" fallback.
        /// [EMPRESA] and [RAZAO_SOCIAL] both receive the company string, and [PARCELA] and
        /// [PERIODO] both receive the installment text.
        /// </summary>
        public static string FormatoEmailQuitarMensalidade(string empresa, string parcela, DateTime dataQuitacao, string valor, DateTime? vencimento = null, string conferente = null)
        {
            return AplicarPlaceholdersEmail("EmailQuitarMensalidade.html",
                ("[EMPRESA]", TextoSeguro(empresa, "-")),
                ("[DIA]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[EMPRESA_ID]", TextoSeguro(null, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresa, "-")),
                ("[NOME_FANTASIA]", TextoSeguro(null, "-")),
                ("[TIPO_EMPRESA]", TextoSeguro(null, "-")),
                ("[CNPJ]", TextoSeguro(null, "-")),
                ("[IE]", TextoSeguro(null, "-")),
                ("[IM]", TextoSeguro(null, "-")),
                ("[SITE]", TextoSeguro(null, "-")),
                ("[EMAIL_CONTATO]", TextoSeguro(null, "-")),
                ("[TELEFONE]", TextoSeguro(null, "-")),
                ("[CELULAR]", TextoSeguro(null, "-")),
                ("[TELEFONE_CONTATO]", TextoSeguro(null, "-")),
                ("[SAC]", TextoSeguro(null, "-")),
                ("[ENDERECO]", TextoSeguro(null, "-")),
                ("[SIST_TRIBUTACAO]", TextoSeguro(null, "-")),
                ("[LOGIN_SISTEMA]", TextoSeguro(null, "-")),
                ("[PARCELA]", TextoSeguro(parcela, "-")),
                ("[PERIODO]", TextoSeguro(parcela, "-")),
                ("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento ?? DateTime.MinValue, false), "-")),
                ("[NUMERO_BOLETO]", TextoSeguro(null, "-")),
                ("[CONFERENTE]", TextoSeguro(conferente, "-")),
                ("[DATA_QUITACAO]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[USUARIO]", TextoSeguro(null, "-")),
                ("[VALOR_RECEBIDO]", TextoSeguro(valor, "-")),
                ("[VALOR]", TextoSeguro(valor, "-")));
        }

        /// <summary>
        /// Full settlement overload that reads every company tag from the Empresas record. When
        /// empresa is null, each null-conditional read yields null and the tag falls back to "-".
        /// The address and tax-regime helpers are the ones reused from the welcome e-mail.
        /// </summary>
        public static string FormatoEmailQuitarMensalidade(
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            string parcela,
            string conferente,
            string numeroBoleto,
            DateTime dataQuitacao,
            string usuario,
            string valorRecebido)
        {
            return AplicarPlaceholdersEmail("EmailQuitarMensalidade.html",
                ("[EMPRESA]", TextoSeguro(empresa?.RazaoSocial, "-")),
                ("[DIA]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[EMPRESA_ID]", TextoSeguro(empresa?.EmpresaID, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresa?.RazaoSocial, "-")),
                ("[NOME_FANTASIA]", TextoSeguro(empresa?.NomeFantasia, "-")),
                ("[TIPO_EMPRESA]", TextoSeguro(TipoEmpresaSeguro(empresa?.TipoEmpresa), "-")),
                ("[CNPJ]", TextoSeguro(empresa?.CNPJ, "-")),
                ("[IE]", TextoSeguro(empresa?.IE, "-")),
                ("[IM]", TextoSeguro(empresa?.IM, "-")),
                ("[SITE]", TextoSeguro(empresa?.Site, "-")),
                ("[EMAIL_CONTATO]", TextoSeguro(empresa?.EmailContato, "-")),
                ("[TELEFONE]", TextoSeguro(empresa?.Telefone, "-")),
                ("[CELULAR]", TextoSeguro(empresa?.Celular, "-")),
                ("[TELEFONE_CONTATO]", TextoSeguro(empresa?.Fax, "-")),
                ("[SAC]", TextoSeguro(empresa?.Sac, "-")),
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(empresa, null), "-")),
                ("[SIST_TRIBUTACAO]", TextoSeguro(ObterSistemaTributacaoBemVindo(empresa), "-")),
                ("[LOGIN_SISTEMA]", TextoSeguro(empresa?.EmailContato, "-")),
                ("[PARCELA]", TextoSeguro(parcela, "-")),
                ("[PERIODO]", TextoSeguro(parcela, "-")),
                ("[VENCIMENTO]", TextoSeguro(null, "-")),
                ("[NUMERO_BOLETO]", TextoSeguro(numeroBoleto, "-")),
                ("[CONFERENTE]", TextoSeguro(conferente, "-")),
                ("[DATA_QUITACAO]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[USUARIO]", TextoSeguro(usuario, "-")),
                ("[VALOR_RECEBIDO]", TextoSeguro(valorRecebido, "-")),
                ("[VALOR]", TextoSeguro(valorRecebido, "-")));
        }

        /// <summary>
        /// Grouped-settlement overload that receives ready summary and table HTML. Both dates are
        /// taken from DateTime.Now at call time. The table HTML is placed in [PARCELA] and the
        /// summary HTML in [USUARIO]. Each goes through HtmlLivre with the "-" text as its
        /// fallback.
        /// </summary>
        public static string FormatoEmailQuitarMensalidadeAgrupados(string agrupamento,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarPlaceholdersEmail("EmailQuitarMensalidadeAgrupados.html",
                ("[AGRUPAMENTO]", TextoSeguro(agrupamento, "-")),
                ("[DIA]", TextoSeguro(DataSegura(DateTime.Now, true), "-")),
                ("[PESSOA_ID_PAGADORA]", TextoSeguro(null, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(agrupamento, "-")),
                ("[NOME_FANTASIA]", TextoSeguro(null, "-")),
                ("[TIPO_EMPRESA]", TextoSeguro(null, "-")),
                ("[CNPJ]", TextoSeguro(null, "-")),
                ("[IE]", TextoSeguro(null, "-")),
                ("[PARCELA]", HtmlLivre(tabelaHtml, TextoSeguro(null, "-"))),
                ("[NUMERO_BOLETO]", TextoSeguro(null, "-")),
                ("[CONFERENTE]", TextoSeguro(null, "-")),
                ("[DATA_QUITACAO]", TextoSeguro(DataSegura(DateTime.Now, true), "-")),
                ("[USUARIO]", HtmlLivre(resumoHtml, TextoSeguro(null, "-"))),
                ("[VALOR_RECEBIDO]", TextoSeguro(null, "-")));
        }

        /// <summary>
        /// Grouped-settlement overload driven by the paying Pessoas record. Its tags mirror the
        /// Empresas overload but read CNPJCPF and IERG, and it omits [VENCIMENTO], [PERIODO] and
        /// [VALOR]. A null pagador makes every payer tag fall back to "-".
        /// </summary>
        public static string FormatoEmailQuitarMensalidadeAgrupados(
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pagador,
            string parcela,
            string conferente,
            string numeroBoleto,
            DateTime dataQuitacao,
            string usuario,
            string valorRecebido)
        {
            return AplicarPlaceholdersEmail("EmailQuitarMensalidadeAgrupados.html",
                ("[AGRUPAMENTO]", TextoSeguro(pagador?.RazaoSocial, "-")),
                ("[DIA]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[PESSOA_ID_PAGADORA]", TextoSeguro(pagador?.PessoaID, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(pagador?.RazaoSocial, "-")),
                ("[NOME_FANTASIA]", TextoSeguro(pagador?.NomeFantasia, "-")),
                ("[TIPO_EMPRESA]", TextoSeguro(TipoEmpresaSeguro(Convert.ToString(pagador?.TipoEmpresa)), "-")),
                ("[CNPJ]", TextoSeguro(pagador?.CNPJCPF, "-")),
                ("[IE]", TextoSeguro(pagador?.IERG, "-")),
                ("[PARCELA]", TextoSeguro(parcela, "-")),
                ("[NUMERO_BOLETO]", TextoSeguro(numeroBoleto, "-")),
                ("[CONFERENTE]", TextoSeguro(conferente, "-")),
                ("[DATA_QUITACAO]", TextoSeguro(DataSegura(dataQuitacao, true), "-")),
                ("[USUARIO]", TextoSeguro(usuario, "-")),
                ("[VALOR_RECEBIDO]", TextoSeguro(valorRecebido, "-")));
        }

        /// <summary>
        /// Zero-value settlement notice. Both HTML fragments get string.Empty as the fallback, so a
        /// missing fragment leaves its area blank instead of showing "-".
        /// </summary>
        public static string FormatoEmailQuitarMensalidadeZerada(string titulo,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarPlaceholdersEmail("EmailQuitarMensalidadeZerada.html",
                ("[TITULO]", TextoSeguro(titulo, "-")),
                ("[RESUMO_HTML]", HtmlLivre(resumoHtml, string.Empty)),
                ("[TABELA_HTML]", HtmlLivre(tabelaHtml, string.Empty)));
        }

        /// <summary>
        /// Same three-tag shape as the zero-value notice, filled into the installment-exemption
        /// template.
        /// </summary>
        public static string FormatoEmailIsencaoParcela(string titulo,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarPlaceholdersEmail("EmailIsencaoParcela.html",
                ("[TITULO]", TextoSeguro(titulo, "-")),
                ("[RESUMO_HTML]", HtmlLivre(resumoHtml, string.Empty)),
                ("[TABELA_HTML]", HtmlLivre(tabelaHtml, string.Empty)));
        }

        /// <summary>
        /// The whole message body is built here as HTML and inserted through HtmlLivre. The system
        /// link falls back to "#" when Utils.pathSistema gives nothing.
        /// </summary>
        public static string FormatoEmailClienteCancelado(string empresa, string cnpj, bool clienteSafado, string solicitante)
        {
            return AplicarPlaceholdersEmail("EmailClienteCancelado.html",
                ("[MENSAGEM_CANCELAMENTO]", HtmlLivre(MontarMensagemClienteCanceladoHtml(empresa, cnpj, clienteSafado, solicitante), string.Empty)),
                ("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
        }

        /// <summary>
        /// Older call shape: the requester is recovered from a "Solicitante:" line in the notes. It
        /// then delegates with an empty CNPJ and clienteSafado set to false, so the result is the
        /// requested-cancellation wording.
        /// </summary>
        public static string FormatoEmailClienteCancelado(string empresa,
            DateTime dataCancelamento,
            string motivo,
            string observacoes)
        {
            string solicitante = ExtrairSolicitanteCancelamentoLegado(observacoes);
            return FormatoEmailClienteCancelado(empresa, string.Empty, false, solicitante);
        }

        /// <summary>
        /// Picks one of two paragraph sets by clienteSafado. When it is false, the set is five
        /// paragraphs about a requested cancellation, ending with a blue note. When it is true, the
        /// set is six paragraphs about an automatic cancellation for open installments, ending with
        /// a red note. Company, CNPJ and requester pass through TextoSeguro with an empty fallback
        /// before being put between strong tags, while the fixed sentences carry their own markup.
        /// </summary>
        private static string MontarMensagemClienteCanceladoHtml(string empresa, string cnpj, bool clienteSafado, string solicitante)
        {
            string empresaSegura = TextoSeguro(empresa, string.Empty);
            string cnpjSeguro = TextoSeguro(cnpj, string.Empty);
            string solicitanteSeguro = TextoSeguro(solicitante, string.Empty);

            StringBuilder mensagem = new StringBuilder();

            if (!clienteSafado)
            {
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    $"Caro usuário, estamos enviando esse comunicado para informar a solicitação feita pelo(a) senhor(a) <strong>{solicitanteSeguro}</strong> em nome da Empresa <strong>{empresaSegura}</strong> CNPJ <strong>{cnpjSeguro}</strong> referente ao cancelamento."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "Cancelamento efetuado, sua empresa não tem mais nenhuma pendência com a Sync NFe."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "<strong>Importante:</strong> antes do sistema ser bloqueado, <strong>faça o backup das suas notas fiscais</strong>. Após o bloqueio, <strong>não será possível recuperá-las pelo sistema</strong>."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "Se precisar voltar por algum motivo, pode nos procurar, gostaríamos muito de ter você como cliente novamente."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "O cancelamento foi realizado através de contato feito com o nosso financeiro, e confirmada por e-mail.", "blue"));
            }
            else
            {
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    $"Caro usuário, estamos enviando esse comunicado para informar o cancelamento automático referente a Empresa <strong>{empresaSegura}</strong> CNPJ <strong>{cnpjSeguro}</strong>."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "Estamos cancelando automaticamente o sistema de sua empresa pois a mesma possui algumas mensalidades em aberto."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "<strong>Importante:</strong> antes do sistema ser bloqueado, <strong>faça o backup das suas notas fiscais</strong>. Após o bloqueio, <strong>não será possível recuperá-las pelo sistema</strong>."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "Como não recebemos nenhum comunicado sobre o motivo do atraso, estaremos cancelando o seu sistema pelos motivos citados a cima."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "Caso não haja a regularização do saldo devedor, todos os seus dados serão excluídos no prazo de 30 dias."));
                mensagem.Append(MontarParagrafoClienteCanceladoHtml(
                    "O cancelamento foi realizado por falta de contato / acordo.", "red"));
            }

            return mensagem.ToString();
        }

        /// <summary>
        /// Wraps text in a styled paragraph. The text is inserted as given, so callers pass
        /// already-processed values. ultimo drops the 14px bottom margin, and the calls here leave
        /// it false. A null or blank cor gives #666666. Otherwise the value, such as "blue", is
        /// written straight into the CSS color.
        /// </summary>
        private static string MontarParagrafoClienteCanceladoHtml(string texto, string cor = null, bool ultimo = false)
        {
            string margin = ultimo ? "0" : "0 0 14px 0";
            string colorCss = string.IsNullOrWhiteSpace(cor) ? "#666666" : cor;

            return $"<p style=\"margin:{margin};font-size:14px;line-height:22px;text-align:justify;color:{colorCss};\">{texto}</p>";
        }

        /// <summary>
        /// Scans the notes line by line and returns the text after the first line that starts with
        /// "Solicitante:", ignoring case. Empty notes or no matching line give string.Empty. For
        /// example, "Motivo: atraso\r\n  SOLICITANTE: Financeiro \n" gives "Financeiro".
        /// </summary>
        private static string ExtrairSolicitanteCancelamentoLegado(string observacoes)
        {
            if (string.IsNullOrWhiteSpace(observacoes))
            {
                return string.Empty;
            }

            // "\r\n" is listed before "\n" so Windows line endings split cleanly, and empty lines
            // are dropped. A lone "\r" does not split.
            string[] linhas = observacoes.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string linha in linhas)
            {
                // Leading spaces are trimmed first so an indented "Solicitante:" line still
                // matches.
                string texto = linha.Trim();
                if (texto.StartsWith("Solicitante:", StringComparison.OrdinalIgnoreCase))
                {
                    return texto.Substring("Solicitante:".Length).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Internal cancellation notice. The summary and table handling is left to
        /// AplicarTemplateResumoTabela, and only the company name is passed as an extra tag.
        /// </summary>
        public static string FormatoEmailClienteCanceladoInterno(string empresa,
            string resumoHtml,
            string tabelaHtml)
        {
            return AplicarTemplateResumoTabela("EmailClienteCanceladoInterno.html", resumoHtml, tabelaHtml,
                ("[EMPRESA]", TextoSeguro(empresa, "-")));
        }

        /// <summary>
        /// Wraps the company string into a new Empresas with both RazaoSocial and NomeFantasia set
        /// to it, and passes the plan as planoFallback. The due-day and total stay null, so their
        /// tags show "-".
        /// </summary>
        public static string FormatoEmailClienteReativacao(string empresa,
            string plano,
            DateTime dataReativacao)
        {
            return FormatoEmailClienteReativacao(
                new SyriVia.Classes.AcessoDados.Cadastros.Empresas
                {
                    RazaoSocial = empresa,
                    NomeFantasia = empresa
                },
                dataReativacao,
                plano);
        }

        /// <summary>
        /// Starts from the tag list built by MontarPlaceholdersDadosNovaVenda and appends the
        /// reactivation-only tags to it before filling the template.
        /// </summary>
        public static string FormatoEmailClienteReativacao(
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            DateTime dataReativacao,
            string planoFallback = null,
            int? vencimentoTodoDia = null, string totalReativacao = null)
        {
            List<(string, string)> valores = MontarPlaceholdersDadosNovaVenda(empresa, dataReativacao, planoFallback, null);
            valores.Add(("[DATA_REATIVACAO]", TextoSeguro(DataSegura(dataReativacao, false), "-")));
            // The due day skips TextoSeguro. A value such as 10 becomes "10", and null becomes
            // "-".
            valores.Add(("[VENCIMENTO_TODO_DIA]", vencimentoTodoDia.HasValue ? vencimentoTodoDia.Value.ToString() : "-"));
            valores.Add(("[TOTAL_REATIVACAO]", TextoSeguro(totalReativacao, "-")));
            valores.Add(("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
            return AplicarPlaceholdersEmail("EmailClienteReativacao.html", valores.ToArray());
        }

        /// <summary>
        /// Same wrapping as the reactivation overload above: both company names are set to the
        /// given string, and the plan and receipts table are left null.
        /// </summary>
        public static string FormatoEmailReativacaoInterno(string empresa, string usuario, DateTime data, string observacoes)
        {
            return FormatoEmailReativacaoInterno(
                new SyriVia.Classes.AcessoDados.Cadastros.Empresas
                {
                    RazaoSocial = empresa,
                    NomeFantasia = empresa
                },
                usuario,
                data,
                observacoes);
        }

        /// <summary>
        /// Reuses the new-sale tag list and adds the user, the multiline notes and the receipts
        /// table.
        /// </summary>
        public static string FormatoEmailReativacaoInterno(
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            string usuario,
            DateTime data,
            string observacoes,
            string planoFallback = null,
            string recebimentosTabelaHtml = null)
        {
            List<(string, string)> valores = MontarPlaceholdersDadosNovaVenda(empresa, data, planoFallback, null);
            valores.Add(("[USUARIO]", TextoSeguro(usuario, "-")));
            valores.Add(("[OBSERVACOES]", TextoSeguroMultilinha(observacoes, "-")));
            // The receipts table is inserted as given when it is not blank. It does not pass
            // through HtmlLivre or TextoSeguro, and a blank or null value gives "-".
            valores.Add(("[RECEBIMENTOS_TABELA]", string.IsNullOrWhiteSpace(recebimentosTabelaHtml) ? "-" : recebimentosTabelaHtml));
            return AplicarPlaceholdersEmail("EmailReativacaoInterno.html", valores.ToArray());
        }

        /// <summary>
        /// Internal notice that a company was grouped under a payer. The proportional-billing
        /// answer comes in already as text.
        /// </summary>
        public static string FormatoEmailAgrupamentoClienteSyncInterno(string pagador,
            string agrupado,
            string solicitante,
            string cobrarProporcional,
            string usuario,
            DateTime data)
        {
            return AplicarPlaceholdersEmail("EmailAgrupamentoClienteSyncInterno.html",
                ("[PAGADOR]", TextoSeguro(pagador, "-")),
                ("[AGRUPADO]", TextoSeguro(agrupado, "-")),
                ("[SOLICITANTE]", TextoSeguro(solicitante, "-")),
                ("[COBRAR_PROPORCIONAL]", TextoSeguro(cobrarProporcional, "-")),
                ("[USUARIO]", TextoSeguro(usuario, "-")),
                ("[DATA]", TextoSeguro(DataSegura(data, true), "-")));
        }

        /// <summary>
        /// Same tags and inputs as the grouping notice, filled into the removal template.
        /// </summary>
        public static string FormatoEmailRemocaoAgrupamentoClienteSyncInterno(string pagador,
            string agrupado,
            string solicitante,
            string cobrarProporcional,
            string usuario,
            DateTime data)
        {
            return AplicarPlaceholdersEmail("EmailRemocaoAgrupamentoClienteSyncInterno.html",
                ("[PAGADOR]", TextoSeguro(pagador, "-")),
                ("[AGRUPADO]", TextoSeguro(agrupado, "-")),
                ("[SOLICITANTE]", TextoSeguro(solicitante, "-")),
                ("[COBRAR_PROPORCIONAL]", TextoSeguro(cobrarProporcional, "-")),
                ("[USUARIO]", TextoSeguro(usuario, "-")),
                ("[DATA]", TextoSeguro(DataSegura(data, true), "-")));
        }

        /// <summary>
        /// Simple plan-change notice. The plans and values come in preformatted, each with a "-"
        /// fallback.
        /// </summary>
        public static string FormatoEmailClienteAlteracaoPlano(string empresa,
            string planoAnterior,
            string valorAnterior,
            string novoPlano,
            string novoValor)
        {
            return AplicarPlaceholdersEmail("EmailClienteAlteracaoPlano.html",
                ("[EMPRESA]", TextoSeguro(empresa, "-")),
                ("[PLANO_ANTERIOR]", TextoSeguro(planoAnterior, "-")),
                ("[VALOR_ANTERIOR]", TextoSeguro(valorAnterior, "-")),
                ("[NOVO_PLANO]", TextoSeguro(novoPlano, "-")),
                ("[NOVO_VALOR]", TextoSeguro(novoValor, "-")));
        }

        /// <summary>
        /// A null dados is replaced by a default instance so the property reads below do not throw.
        /// Every tag then shows its fallback or "Não informado". The item lists are not wrapped in
        /// TextoSeguro because MontarItensAlteracaoPlanoHtml treats each item itself.
        /// </summary>
        public static string FormatoEmailClienteAlteracaoPlanoDetalhado(PlanoAlteracaoEmailDados dados)
        {
            if (dados == null)
            {
                dados = new PlanoAlteracaoEmailDados();
            }

            return AplicarPlaceholdersEmail("EmailClienteAlteracaoPlanoDetalhado.html",
                ("[SOLICITANTE]", TextoSeguro(dados.Solicitante, "-")),
                ("[EMPRESA]", TextoSeguro(dados.Empresa, "-")),
                ("[CNPJ]", TextoSeguro(dados.CNPJ, "-")),
                ("[DATA_CONTRATACAO]", TextoSeguro(DataSegura(dados.DataContratacao, false), "-")),
                ("[DATA_ALTERACAO]", TextoSeguro(DataSegura(dados.DataAlteracao, false), "-")),
                ("[ITENS_ANTERIORES]", MontarItensAlteracaoPlanoHtml(dados.ItensAnteriores)),
                ("[ALTERACOES]", MontarItensAlteracaoPlanoHtml(dados.Alteracoes)),
                ("[ITENS_ATUAIS]", MontarItensAlteracaoPlanoHtml(dados.ItensAtuais)),
                ("[TOTAL_ANTERIOR]", TextoSeguro(FormatarValorMonetarioEmail(dados.TotalAnterior), "-")),
                ("[TOTAL_ATUAL]", TextoSeguro(FormatarValorMonetarioEmail(dados.TotalAtual), "-")),
                ("[BLOCO_FINANCEIRO]", MontarBlocoFinanceiroAlteracaoPlanoHtml(dados)));
        }

        /// <summary>
        /// Temporary-addition billing e-mail. The quantity uses pt-BR "N0", so 1234 becomes
        /// "1.234". The amount goes through FormatarValorMonetarioEmail, and the payment URL falls
        /// back to "#".
        /// </summary>
        public static string FormatoEmailClienteCobrancaAdicaoTemporaria(string empresa, string cnpj, DateTime dataAdicao, string modelo, int quantidade, decimal valor, string urlCobranca, string pixCopiaCola)
        {
            return AplicarPlaceholdersEmail("EmailClienteCobrancaAdicaoTemporaria.html",
                ("[EMPRESA]", TextoSeguro(empresa, "-")),
                ("[CNPJ]", TextoSeguro(cnpj, "-")),
                ("[DATA_ADICAO]", TextoSeguro(DataSegura(dataAdicao, false), "-")),
                ("[MODELO]", TextoSeguro(modelo, "-")),
                ("[QUANTIDADE]", TextoSeguro(quantidade.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), "-")),
                ("[VALOR]", TextoSeguro(FormatarValorMonetarioEmail(valor), "-")),
                ("[URLCOBRANCA]", TextoSeguro(urlCobranca, "#")),
                ("[PIX_COPIA_COLA]", TextoSeguro(pixCopiaCola, "-")));
        }

        /// <summary>
        /// Activation notice for a temporary model. Each nullable date is formatted by
        /// EmailDateFormatter with "-" for null, and the result also passes through TextoSeguro.
        /// </summary>
        public static string FormatoEmailClienteModeloTemporarioAtivado(string empresa,
            string cnpj,
            string modelo,
            int quantidade,
            DateTime? dataAtivacao,
            DateTime? dataExpiracao)
        {
            return AplicarPlaceholdersEmail("EmailClienteModeloTemporarioAtivado.html",
                ("[EMPRESA]", TextoSeguro(empresa, "-")),
                ("[CNPJ]", TextoSeguro(cnpj, "-")),
                ("[MODELO]", TextoSeguro(modelo, "-")),
                ("[QUANTIDADE]", TextoSeguro(quantidade.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), "-")),
                ("[DATA_ATIVACAO]", TextoSeguro(EmailDateFormatter.FormatDate(dataAtivacao, "-"), "-")),
                ("[DATA_EXPIRACAO]", TextoSeguro(EmailDateFormatter.FormatDate(dataExpiracao, "-"), "-")));
        }

        /// <summary>
        /// Renders each non-blank item as a styled div prefixed by a bullet entity. A null or
        /// all-blank list yields one "Não informado" bullet, so the tag is never left empty. For
        /// example, ["Plano A", " ", null] gives one div, for "Plano A".
        /// </summary>
        private static string MontarItensAlteracaoPlanoHtml(IEnumerable<string> itens)
        {
            List<string> itensValidos = (itens ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (itensValidos.Count == 0)
            {
                itensValidos.Add("Não informado");
            }

            StringBuilder html = new StringBuilder();
            foreach (string item in itensValidos)
            {
                html.Append("<div style=\"font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding:0 0 7px 0;text-align:left;\">&bull; ");
                // Only the item text goes through TextoSeguro. The surrounding div markup is
                // appended as is.
                html.Append(TextoSeguro(item, "-"));
                html.Append("</div>");
            }

            return html.ToString();
        }
    }
}
