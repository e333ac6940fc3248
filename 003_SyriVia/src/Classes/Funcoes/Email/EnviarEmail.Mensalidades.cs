/*
 * Builds the HTML bodies of the billing e-mails: monthly-fee slips, payment confirmations and
 * refusals, changes of payment method, due day or fee amount, new-sale registration and new-client
 * summaries. Each public method gathers its values, passes plain text through TextoSeguro or
 * TextoSeguroMultilinha, and hands placeholder/value pairs with a template file name to
 * AplicarPlaceholdersEmail or its table variants. A few values are HTML assembled here and
 * inserted as is, such as the payment-method line and the due-date financial block. The
 * ContasReceber helpers derive period, amount and description strings that callers can feed into
 * these templates. Nothing here keeps state between calls.
 */
using System;
using System.Text;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.MenuSync;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Fills the refused-purchase template. Only the reason goes through TextoSeguroMultilinha,
        /// so a reason written over several lines is treated differently from the single-line
        /// fields; the payment URL is passed with "#" as a second argument.
        /// </summary>
        public static string FormatoEmailClientePagamentoCompraRecusada(
            string nome,
            string empresa,
            string valor,
            string motivo,
            string urlPagamento)
        {
            return AplicarPlaceholdersEmail(
                "EmailPagamentoCompraRecusada.html",
                ("[NOME]", TextoSeguro(nome)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[VALOR]", TextoSeguro(valor)),
                ("[MOTIVO]", TextoSeguroMultilinha(motivo)),
                ("[URLPAGAMENTO]", TextoSeguro(urlPagamento, "#")));
        }

        /// <summary>
        /// Fills the new-sale registration template from one Empresas record plus the sale details,
        /// and passes tabelaHtml to AplicarTemplateTabela. Every field read uses ?. so a null
        /// empresa does not throw here; the helper calls still receive that null. [LOGIN_SISTEMA]
        /// repeats EmailContato and [TELEFONE_CONTATO] comes from Fax. [PLANO] is HTML from
        /// MontarResumoPlanoPagamentoConfirmadoHtml and skips TextoSeguro.
        /// </summary>
        public static string FormatoEmailCadastroConcluidoNovaVenda(
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            string plano,
            string formaPagamento,
            string responsavel,
            string observacoes,
            string tabelaHtml)
        {
            return AplicarTemplateTabela(
                "EmailCadastroConcluidoNovaVenda.html",
                tabelaHtml,
                ("[VENDEDOR]", TextoSeguro(empresa?.Vendedor)),
                ("[EMPRESA_ID]", TextoSeguro(empresa?.EmpresaID)),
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
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(empresa, null))),
                ("[SIST_TRIBUTACAO]", TextoSeguro(ObterSistemaTributacaoBemVindo(empresa))),
                ("[LOGIN_SISTEMA]", TextoSeguro(empresa?.EmailContato)),
                ("[SEGUIMENTO]", TextoSeguro(ObterDescricaoSeguimentoEmpresa(empresa))),
                ("[SEGUIMENTO_OUTRO]", TextoSeguro(ObterDescricaoSeguimentoOutro(empresa))),
                ("[PLANO]", MontarResumoPlanoPagamentoConfirmadoHtml(empresa, plano)),
                ("[FORMA_PAGAMENTO]", TextoSeguro(formaPagamento)),
                ("[RESPONSAVEL]", TextoSeguro(responsavel)),
                ("[OBSERVACOES]", TextoSeguroMultilinha(observacoes)));
        }

        /// <summary>
        /// Builds the new-sale data confirmation. Each field takes the first non-blank value from a
        /// fixed priority list built from the buyer (pessoa), the company and an optional separate
        /// payer. When mensalidadesSuspensas is true, the due-day placeholder gets a fixed
        /// explanation instead of the computed day.
        /// </summary>
        public static string FormatoEmailConfirmacaoDadosNovaVenda(
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa,
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa,
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pagador,
            FinanceInfo vencimento,
            bool mensalidadesSuspensas = false)
        {
            // With no separate payer, the buyer's own record is used for the payer's document,
            // e-mail and phone, so those fields fall back to the buyer first.
            var pagadorCadastro = pagador ?? pessoa;

            // Company name prefers a legal name (person, then company) over a trade name. For
            // example, a blank pessoa.RazaoSocial and an empresa.RazaoSocial of "Loja X" give
            // "Loja X".
            string razaoSocial = PrimeiroTextoConfirmacaoNovaVenda(
                pessoa?.RazaoSocial,
                empresa?.RazaoSocial,
                pessoa?.NomeFantasia,
                empresa?.NomeFantasia);

            string cnpj = PrimeiroTextoConfirmacaoNovaVenda(
                pessoa?.CNPJCPF,
                empresa?.CNPJ);

            string comprador = PrimeiroTextoConfirmacaoNovaVenda(
                pessoa?.NomeContato,
                pessoa?.RazaoSocial,
                empresa?.RazaoSocial);

            // With an explicit payer, its own names come first and pessoa.NomePagador is only a
            // fallback. Without one, NomePagador leads, then the buyer's and company's legal
            // names. Both lists end with razaoSocial, so the payer name is blank only when that is
            // blank too.
            string nomePagador = pagador != null
                ? PrimeiroTextoConfirmacaoNovaVenda(
                    pagadorCadastro?.RazaoSocial,
                    pagadorCadastro?.NomeFantasia,
                    pessoa?.NomePagador,
                    razaoSocial)
                : PrimeiroTextoConfirmacaoNovaVenda(
                    pessoa?.NomePagador,
                    pessoa?.RazaoSocial,
                    empresa?.RazaoSocial,
                    razaoSocial);

            // Ends with the buyer's cnpj resolved above, so the payer's document repeats the
            // buyer's when the payer record has none.
            string cnpjPagador = PrimeiroTextoConfirmacaoNovaVenda(
                pagadorCadastro?.CNPJCPF,
                cnpj);

            string emailPagador = PrimeiroTextoConfirmacaoNovaVenda(
                pagadorCadastro?.Email,
                pessoa?.Email,
                empresa?.EmailContato);

            // Landline is preferred over mobile within each record, and the payer record is
            // checked before the buyer and then the company.
            string telefonePagador = PrimeiroTextoConfirmacaoNovaVenda(
                pagadorCadastro?.Telefone,
                pagadorCadastro?.Celular,
                pessoa?.Telefone,
                pessoa?.Celular,
                empresa?.Telefone,
                empresa?.Celular);

            string dataCompra = FormatarDataCompraConfirmacaoNovaVenda(pessoa, empresa);
            string diaVencimento = FormatarDiaVencimentoConfirmacaoNovaVenda(vencimento);

            return AplicarPlaceholdersEmail(
                "EmailConfirmacaoDadosNovaVenda.html",
                ("[COMPRADOR]", TextoSeguro(comprador)),
                ("[RAZAO_SOCIAL]", TextoSeguro(razaoSocial)),
                ("[CNPJ]", TextoSeguro(cnpj)),
                ("[PAGADOR]", TextoSeguro(nomePagador)),
                ("[CNPJ_PAGADOR]", TextoSeguro(cnpjPagador)),
                ("[EMAIL_PAGADOR]", TextoSeguro(emailPagador)),
                ("[TELEFONE_PAGADOR]", TextoSeguro(telefonePagador)),
                ("[PENDENCIA_ATIVACAO]", mensalidadesSuspensas
                    ? "Sim — mensalidades suspensas até a resolução."
                    : "Não há pendência ativa."),
                ("[DIA_VENCIMENTO]", TextoSeguro(mensalidadesSuspensas
                    ? "Mensalidades suspensas por pendência de ativação. A primeira parcela será cobrada normalmente. As próximas mensalidades ficam zeradas até a resolução, sem cobrança retroativa. Após a resolução, o vencimento será recalculado pelas faixas atuais e a cobrança retomará no mês seguinte."
                    : diaVencimento)),
                ("[DATA_COMPRA]", TextoSeguro(dataCompra)),
                ("[VENDEDOR]", TextoSeguro(empresa?.Vendedor)),
                ("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed; a null array
        /// or no usable value gives an empty string. Example: (null, "  ", " Ana ") returns "Ana".
        /// </summary>
        private static string PrimeiroTextoConfirmacaoNovaVenda(params string[] valores)
        {
            foreach (var valor in valores ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// DateTime.MinValue counts as "no date": the person's registration date wins, then the
        /// company's, else an empty string.
        /// </summary>
        private static string FormatarDataCompraConfirmacaoNovaVenda(
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa,
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa)
        {
            if (pessoa != null && pessoa.DataCadastro != DateTime.MinValue)
                return DataSegura(pessoa.DataCadastro, definirDataAtual: false);

            if (empresa != null && empresa.CadastroData != DateTime.MinValue)
                return DataSegura(empresa.CadastroData, definirDataAtual: false);

            return string.Empty;
        }

        /// <summary>
        /// Only the day of the month is kept, zero-padded with the invariant culture: a due date on
        /// the 5th gives "Dia 05". A null FinanceInfo or a null DataVencimento gives an empty
        /// string.
        /// </summary>
        private static string FormatarDiaVencimentoConfirmacaoNovaVenda(FinanceInfo vencimento)
        {
            if (vencimento == null || !vencimento.DataVencimento.HasValue)
                return string.Empty;

            return "Dia " + vencimento.DataVencimento.Value.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Differs from FormatoEmailResumoClientesNovosNaoPagos only in the template file. The
        /// summary and table HTML go to AplicarTemplateResumoTabela unchanged; only the period is
        /// passed through TextoSeguro.
        /// </summary>
        public static string FormatoEmailResumoClientesNovosPagos(string periodo, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailResumoClientesNovosPagos.html",
                resumoHtml,
                tabelaHtml,
                ("[PERIODO]", TextoSeguro(periodo)));
        }

        /// <summary>
        /// Same structure as the paid-clients summary, with the unpaid template.
        /// </summary>
        public static string FormatoEmailResumoClientesNovosNaoPagos(string periodo, string resumoHtml, string tabelaHtml)
        {
            return AplicarTemplateResumoTabela(
                "EmailResumoClientesNovosNaoPagos.html",
                resumoHtml,
                tabelaHtml,
                ("[PERIODO]", TextoSeguro(periodo)));
        }

        // FUNÇÃO PARA MANDAR O EMAIL DO CLIENTE COM O BOLETO DA MENSALIDADE
        public static string FormatoEmailClienteBoletoMensalidade(
            string nome,
            string empresa,
            string periodo,
            DateTime vencimento,
            string valor,
            string urlBoleto,
            string documento = null)
        {
            // documento defaults to null and is still sent through TextoSeguro, so templates get a
            // value for [DOCUMENTO] even when the caller omits it.
            return AplicarPlaceholdersEmail(
                "EmailBoletoMensalidade.html",
                ("[NOME]", TextoSeguro(nome)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DOCUMENTO]", TextoSeguro(documento)),
                ("[PERIODO]", TextoSeguro(periodo)),
                ("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento, definirDataAtual: false))),
                ("[VALOR]", TextoSeguro(valor)),
                ("[URLBOLETO]", TextoSeguro(urlBoleto, "#")));
        }

        /// <summary>
        /// Same fields as the slip e-mail minus [NOME]; only the template differs from the
        /// open-slip reminder below.
        /// </summary>
        public static string FormatoEmailClienteAvisoVencimentoBoletoMensalidade(
            string empresa,
            string periodo,
            DateTime vencimento,
            string valor,
            string urlBoleto,
            string documento = null)
        {
            return AplicarPlaceholdersEmail(
                "EmailAvisoVencimentoBoletoMensalidade.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DOCUMENTO]", TextoSeguro(documento)),
                ("[PERIODO]", TextoSeguro(periodo)),
                ("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento, definirDataAtual: false))),
                ("[VALOR]", TextoSeguro(valor)),
                ("[URLBOLETO]", TextoSeguro(urlBoleto, "#")));
        }

        /// <summary>
        /// Identical placeholder set to the due-date reminder, with the open-slip template.
        /// </summary>
        public static string FormatoEmailClienteAvisoBoletoEmAbertoMensalidade(
            string empresa,
            string periodo,
            DateTime vencimento,
            string valor,
            string urlBoleto,
            string documento = null)
        {
            return AplicarPlaceholdersEmail(
                "EmailAvisoBoletoEmAbertoMensalidade.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DOCUMENTO]", TextoSeguro(documento)),
                ("[PERIODO]", TextoSeguro(periodo)),
                ("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento, definirDataAtual: false))),
                ("[VALOR]", TextoSeguro(valor)),
                ("[URLBOLETO]", TextoSeguro(urlBoleto, "#")));
        }

        // FUNÇÃO PARA MANDAR O EMAIL DO CLIENTE COM A CONFIRMACAO DO PAGAMENTO DA MENSALIDADE
        public static string FormatoEmailClientePagamentoMensalidadeRecebida(
            string empresa,
            string parcela,
            DateTime dataPagamento,
            string valor,
            string mensalidade = null,
            string cnpj = null,
            DateTime? vencimento = null,
            SyriVia.Classes.AcessoDados.Cadastros.Empresas empresaDados = null,
            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoaDados = null,
            string loginSistema = null,
            string formaPagamento = null)
        {
            // Each candidate list is given to PrimeiroTextoBemVindo in the order company record,
            // person record, then the plain parameter, so the loose empresa and cnpj arguments
            // come last. The e-mail has no plain-parameter candidate.
            string empresaRazaoSocial = PrimeiroTextoBemVindo(empresaDados?.RazaoSocial, pessoaDados?.RazaoSocial, empresa);
            string empresaCNPJ = PrimeiroTextoBemVindo(empresaDados?.CNPJ, pessoaDados?.CNPJCPF, cnpj);
            string empresaEmail = PrimeiroTextoBemVindo(empresaDados?.EmailContato, pessoaDados?.Email);
            // Builds a whole styled HTML paragraph only when a payment method is given; otherwise
            // the placeholder gets an empty string. Only the method text goes through TextoSeguro,
            // and the paragraph itself is inserted raw.
            string formaPagamentoLinha = string.IsNullOrWhiteSpace(formaPagamento)
                ? string.Empty
                : "<p style=\"margin:0;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#333333;\"><strong>&bull;</strong> Forma de pagamento: <strong>" + TextoSeguro(formaPagamento) + "</strong></p>";

            // [EMPRESA] and [RAZAO_SOCIAL] share one value, as do [PARCELA] and [PERIODO]. A null
            // vencimento is turned into DateTime.MinValue before DataSegura. [SAC] has no
            // person-record fallback. [LOGIN_SISTEMA] falls back to the resolved contact e-mail.
            return AplicarPlaceholdersEmail("EmailPagamentoMensalidadeRecebida.html",
                ("[EMPRESA]", TextoSeguro(empresaRazaoSocial)),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresaRazaoSocial)),
                ("[NOME_FANTASIA]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.NomeFantasia, pessoaDados?.NomeFantasia))),
                ("[CNPJ]", TextoSeguro(empresaCNPJ)),
                ("[IE]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.IE, pessoaDados?.IERG))),
                ("[IM]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.IM, pessoaDados?.IM))),
                ("[SITE]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.Site, pessoaDados?.Site))),
                ("[EMAIL_CONTATO]", TextoSeguro(empresaEmail)),
                ("[TELEFONE]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.Telefone, pessoaDados?.Telefone))),
                ("[CELULAR]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.Celular, pessoaDados?.Celular))),
                ("[TELEFONE_CONTATO]", TextoSeguro(PrimeiroTextoBemVindo(empresaDados?.Fax, pessoaDados?.Fax))),
                ("[SAC]", TextoSeguro(empresaDados?.Sac)),
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(empresaDados, pessoaDados))),
                ("[SIST_TRIBUTACAO]", TextoSeguro(ObterSistemaTributacaoBemVindo(empresaDados))),
                ("[LOGIN_SISTEMA]", TextoSeguro(PrimeiroTextoBemVindo(loginSistema, empresaEmail))),
                ("[MENSALIDADE]", TextoSeguro(mensalidade, "Mensalidade do sistema SyncNFe")),
                ("[PARCELA]", TextoSeguro(parcela)),
                ("[PERIODO]", TextoSeguro(parcela)),
                ("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento ?? DateTime.MinValue, definirDataAtual: false))),
                ("[DATA_PAGAMENTO]", TextoSeguro(DataSegura(dataPagamento, definirDataAtual: false))),
                ("[VALOR]", TextoSeguro(valor)),
                ("[FORMA_PAGAMENTO_LINHA]", formaPagamentoLinha),
                ("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
        }

        /// <summary>
        /// A real instalment label is normalised into a period. When the label is blank, or equals
        /// "Compra do Sistema" in any letter case, the month/year of DataVencimento is used
        /// instead. A null conta or a MinValue due date then gives an empty string.
        /// </summary>
        public static string ObterPeriodoMensalidadeEmail(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            string parcela = NormalizarTextoEmail(conta?.Parcela);

            if (!string.IsNullOrWhiteSpace(parcela) &&
                !parcela.Equals("Compra do Sistema", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizarPeriodoMensalidadeEmail(parcela);
            }

            if (conta == null || conta.DataVencimento == DateTime.MinValue)
                return string.Empty;

            return EmailDateFormatter.FormatMonthYear(conta.DataVencimento, string.Empty);
        }

        /// <summary>
        /// The amount received from the bank return is used when it is positive; otherwise the
        /// nominal Valor, or 0 when conta is null. It is formatted as pt-BR currency, so 89.9
        /// becomes "R$ 89,90".
        /// </summary>
        public static string ObterValorPagoMensalidadeEmail(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            decimal valorPago = conta != null && conta.ValorRecebidoRetorno > 0
                ? conta.ValorRecebidoRetorno
                : conta?.Valor ?? 0;

            return valorPago.ToString("C2", new System.Globalization.CultureInfo("pt-BR"));
        }

        /// <summary>
        /// Falls back in three steps: the account's own description (line breaks flattened), then
        /// the fixed product label plus the period, then the fixed label alone.
        /// </summary>
        public static string ObterDescricaoMensalidadeEmail(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            string descricao = NormalizarTextoEmail(conta?.Descricao);
            if (!string.IsNullOrWhiteSpace(descricao))
                return descricao;

            string periodo = ObterPeriodoMensalidadeEmail(conta);
            if (!string.IsNullOrWhiteSpace(periodo))
                return "Mensalidade do sistema SyncNFe - " + periodo;

            return "Mensalidade do sistema SyncNFe";
        }

        /// <summary>
        /// Converts a date-like label into the month/year text from EmailDateFormatter. Full dates
        /// are tried first and their day is dropped; month/year forms are tried next. Both use
        /// pt-BR and DateTimeStyles.None, which is why the text is trimmed first. Labels that match
        /// neither form come back as the normalised text.
        /// </summary>
        private static string NormalizarPeriodoMensalidadeEmail(string valor)
        {
            string texto = NormalizarTextoEmail(valor);
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            if (DateTime.TryParseExact(
                    texto,
                    new[] { "dd/MM/yyyy", "d/M/yyyy", "d/MM/yyyy", "dd/M/yyyy" },
                    new System.Globalization.CultureInfo("pt-BR"),
                    System.Globalization.DateTimeStyles.None,
                    out DateTime dataCompleta))
            {
                return EmailDateFormatter.FormatMonthYear(dataCompleta, string.Empty);
            }

            if (DateTime.TryParseExact(
                    texto,
                    new[] { "MM/yyyy", "M/yyyy" },
                    new System.Globalization.CultureInfo("pt-BR"),
                    System.Globalization.DateTimeStyles.None,
                    out DateTime dataMesAno))
            {
                return EmailDateFormatter.FormatMonthYear(dataMesAno, string.Empty);
            }

            return texto;
        }

        /// <summary>
        /// Replaces every CR and LF with a space and trims only the ends, so "\r\n" inside the text
        /// becomes two spaces. Null becomes an empty string.
        /// </summary>
        private static string NormalizarTextoEmail(string valor)
        {
            return (valor ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Same shape as the purchase-refusal e-mail, keyed by period instead of contact name.
        /// </summary>
        public static string FormatoEmailClientePagamentoMensalidadeRecusada(
            string empresa,
            string periodo,
            string valor,
            string motivo,
            string urlPagamento)
        {
            return AplicarPlaceholdersEmail(
                "EmailPagamentoMensalidadeRecusada.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[PERIODO]", TextoSeguro(periodo)),
                ("[VALOR]", TextoSeguro(valor)),
                ("[MOTIVO]", TextoSeguroMultilinha(motivo)),
                ("[URLPAGAMENTO]", TextoSeguro(urlPagamento, "#")));
        }

        /// <summary>
        /// Overload for a due date already held as text: EmailDateFormatter.NormalizeDateText is
        /// given "-" as its second argument before the shared core is called.
        /// </summary>
        public static string FormatoEmailClienteAlteracaoFormaPagamento(
            string contato,
            string empresa,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            string proximoVencimento)
        {
            return FormatoEmailClienteAlteracaoFormaPagamentoCore(
                contato,
                empresa,
                formaAnterior,
                novaForma,
                dataAlteracao,
                EmailDateFormatter.NormalizeDateText(proximoVencimento, "-"));
        }

        /// <summary>
        /// Overload for a DateTime due date, formatted with DataSegura and definirDataAtual false
        /// before reaching the shared core.
        /// </summary>
        public static string FormatoEmailClienteAlteracaoFormaPagamento(
            string contato,
            string empresa,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            DateTime proximoVencimento)
        {
            return FormatoEmailClienteAlteracaoFormaPagamentoCore(
                contato,
                empresa,
                formaAnterior,
                novaForma,
                dataAlteracao,
                DataSegura(proximoVencimento, false));
        }

        /// <summary>
        /// Receives the next due date already as text from one of the two overloads, so it only
        /// fills placeholders. Unlike the due date, dataAlteracao is passed to DataSegura with
        /// definirDataAtual true.
        /// </summary>
        private static string FormatoEmailClienteAlteracaoFormaPagamentoCore(
            string contato,
            string empresa,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            string proximoVencimento)
        {
            return AplicarPlaceholdersEmail(
                "EmailAlteracaoFormaPagamentoCliente.html",
                ("[CONTATO]", TextoSeguro(contato)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[FORMA_ANTERIOR]", TextoSeguro(formaAnterior)),
                ("[FORMA_NOVA]", TextoSeguro(novaForma)),
                ("[DATA_ALTERACAO]", TextoSeguro(DataSegura(dataAlteracao, true))),
                ("[PROXIMO_VENCIMENTO]", TextoSeguro(proximoVencimento)),
                ("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
        }

        /// <summary>
        /// Internal-notice counterpart of the client overload taking the due date as text; it
        /// normalises with "-" and adds the company/person ids and the contact e-mail.
        /// </summary>
        public static string FormatoEmailInternoAlteracaoFormaPagamento(
            string empresaId,
            string pessoaId,
            string empresa,
            string documento,
            string contato,
            string email,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            string proximoVencimento)
        {
            return FormatoEmailInternoAlteracaoFormaPagamentoCore(
                empresaId,
                pessoaId,
                empresa,
                documento,
                contato,
                email,
                formaAnterior,
                novaForma,
                dataAlteracao,
                EmailDateFormatter.NormalizeDateText(proximoVencimento, "-"));
        }

        /// <summary>
        /// DateTime overload of the internal notice, formatted by DataSegura with definirDataAtual
        /// false.
        /// </summary>
        public static string FormatoEmailInternoAlteracaoFormaPagamento(
            string empresaId,
            string pessoaId,
            string empresa,
            string documento,
            string contato,
            string email,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            DateTime proximoVencimento)
        {
            return FormatoEmailInternoAlteracaoFormaPagamentoCore(
                empresaId,
                pessoaId,
                empresa,
                documento,
                contato,
                email,
                formaAnterior,
                novaForma,
                dataAlteracao,
                DataSegura(proximoVencimento, false));
        }

        /// <summary>
        /// Same core as the client version, with the ids, document and e-mail the internal template
        /// needs; dataAlteracao again uses definirDataAtual true.
        /// </summary>
        private static string FormatoEmailInternoAlteracaoFormaPagamentoCore(
            string empresaId,
            string pessoaId,
            string empresa,
            string documento,
            string contato,
            string email,
            string formaAnterior,
            string novaForma,
            DateTime dataAlteracao,
            string proximoVencimento)
        {
            return AplicarPlaceholdersEmail(
                "EmailAlteracaoFormaPagamentoInterno.html",
                ("[EMPRESA_ID]", TextoSeguro(empresaId)),
                ("[PESSOA_ID]", TextoSeguro(pessoaId)),
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[DOCUMENTO]", TextoSeguro(documento)),
                ("[CONTATO]", TextoSeguro(contato)),
                ("[EMAIL]", TextoSeguro(email)),
                ("[FORMA_ANTERIOR]", TextoSeguro(formaAnterior)),
                ("[FORMA_NOVA]", TextoSeguro(novaForma)),
                ("[DATA_ALTERACAO]", TextoSeguro(DataSegura(dataAlteracao, true))),
                ("[PROXIMO_VENCIMENTO]", TextoSeguro(proximoVencimento)),
                ("[URLSYSTEM]", TextoSeguro(Utils.pathSistema, "#")));
        }

        /// <summary>
        /// Both amounts are pre-formatted strings from the caller; only the start date is formatted
        /// here, and the reason goes through the multiline variant.
        /// </summary>
        public static string FormatoEmailClienteReajusteMensalidade(
            string empresa,
            string valorAtual,
            string novoValor,
            DateTime dataInicio,
            string motivo)
        {
            return AplicarPlaceholdersEmail(
                "EmailReajusteMensalidade.html",
                ("[EMPRESA]", TextoSeguro(empresa)),
                ("[VALOR_ATUAL]", TextoSeguro(valorAtual)),
                ("[NOVO_VALOR]", TextoSeguro(novoValor)),
                ("[DATA_INICIO]", TextoSeguro(DataSegura(dataInicio, definirDataAtual: false))),
                ("[MOTIVO]", TextoSeguroMultilinha(motivo)));
        }

        /// <summary>
        /// A null argument is replaced by a new default instance, so every property read below and
        /// in MontarBlocoFinanceiroAlteracaoVencimentoHtml can run without a null check.
        /// [BLOCO_FINANCEIRO] is HTML from the builder and skips TextoSeguro.
        /// </summary>
        public static string FormatoEmailClienteVencimento(VencimentoAlteracaoEmailDados dados)
        {
            if (dados == null) dados = new VencimentoAlteracaoEmailDados();

            return AplicarPlaceholdersEmail(
                "EmailClienteVencimento.html",
                ("[SOLICITANTE]", TextoSeguro(dados.Solicitante)),
                ("[EMPRESA]", TextoSeguro(dados.Empresa)),
                ("[DOCUMENTO]", TextoSeguro(dados.Documento)),
                ("[DATA_CONTRATACAO]", TextoSeguro(DataSegura(dados.DataContratacao, definirDataAtual: false))),
                ("[DATA_ALTERACAO]", TextoSeguro(DataSegura(dados.DataAlteracao, definirDataAtual: false))),
                ("[DIA_ANTERIOR]", TextoSeguro(ObterDiaVencimentoEmail(dados.VencimentoAnterior))),
                ("[DIA_NOVO]", TextoSeguro(ObterDiaVencimentoEmail(dados.NovoVencimento))),
                ("[BLOCO_FINANCEIRO]", MontarBlocoFinanceiroAlteracaoVencimentoHtml(dados)));
        }

        /// <summary>
        /// Adapts the older four-argument call to the data object. observacoes is stored in
        /// Solicitante, the change date is today, and PrimeiroVencimento equals the new due date.
        /// No proportional fields are set here, so the financial block uses whatever defaults those
        /// properties carry.
        /// </summary>
        public static string FormatoEmailClienteVencimento(string empresa, DateTime vencimentoAnterior, DateTime novoVencimento, string observacoes)
        {
            return FormatoEmailClienteVencimento(new VencimentoAlteracaoEmailDados
            {
                Empresa = empresa,
                Solicitante = observacoes,
                DataAlteracao = DateTime.Today,
                VencimentoAnterior = vencimentoAnterior,
                NovoVencimento = novoVencimento,
                PrimeiroVencimento = novoVencimento
            });
        }

        /// <summary>
        /// DateTime.MinValue counts as unset and shows "-"; any other date shows its zero-padded
        /// day, for example the 7th gives "07".
        /// </summary>
        private static string ObterDiaVencimentoEmail(DateTime data)
        {
            return data == DateTime.MinValue
                ? "-"
                : data.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the financial paragraph of the due-date change e-mail as raw HTML, with every
        /// interpolated value passed through TextoSeguro. The first due date is PrimeiroVencimento
        /// or, when that is null, NovoVencimento. The first amount text stays empty without
        /// PrimeiroValor.
        /// </summary>
        private static string MontarBlocoFinanceiroAlteracaoVencimentoHtml(VencimentoAlteracaoEmailDados dados)
        {
            string primeiroVencimento = DataSegura(dados.PrimeiroVencimento ?? dados.NovoVencimento, definirDataAtual: false);
            string primeiroValor = dados.PrimeiroValor.HasValue ? FormatarValorMonetarioEmail(dados.PrimeiroValor.Value) : string.Empty;
            var html = new StringBuilder();

            // The proportional wording needs both CobrarProporcional and a non-zero amount. A zero
            // amount with CobrarProporcional true falls to the "sem cobrança proporcional" text.
            // The sign decides the wording: ValorProporcional -15.50 with DiasProporcionais -5
            // reads as "um desconto" for "5 dias". Days and amount are shown as absolute values.
            if (dados.CobrarProporcional && dados.ValorProporcional != 0)
            {
                bool desconto = dados.ValorProporcional < 0;
                html.Append("Conforme informado, a mensalidade com vencimento em <strong>")
                    .Append(TextoSeguro(primeiroVencimento))
                    .Append("</strong> terá ")
                    .Append(desconto ? "um desconto" : "um acréscimo")
                    .Append(" proporcional referente à diferença de <strong>")
                    .Append(TextoSeguro(Math.Abs(dados.DiasProporcionais)))
                    .Append(" dias</strong>.");

                // The total sentence is added only when PrimeiroValor was supplied; the
                // proportional part is formatted from its absolute value.
                if (!string.IsNullOrWhiteSpace(primeiroValor))
                {
                    html.Append("<br />O valor desta mensalidade será de <strong>")
                        .Append(TextoSeguro(primeiroValor))
                        .Append("</strong>, incluindo ")
                        .Append(desconto ? "o desconto" : "o acréscimo")
                        .Append(" proporcional de <strong>")
                        .Append(TextoSeguro(FormatarValorMonetarioEmail(Math.Abs(dados.ValorProporcional))))
                        .Append("</strong>.");
                }
            }
            else
            {
                // Only the day of NovoVencimento is shown, as "-" when it is MinValue.
                html.Append("A partir de <strong>")
                    .Append(TextoSeguro(primeiroVencimento))
                    .Append("</strong>, todos os vencimentos passam a ocorrer no dia <strong>")
                    .Append(TextoSeguro(ObterDiaVencimentoEmail(dados.NovoVencimento)))
                    .Append("</strong>, sem cobrança proporcional.");
            }

            // Uses the same condition as the first branch plus a known next due date, so the
            // return-to-normal sentence never follows the no-proportional text. With ProximoValor
            // it names the normal amount; without it, it only says the monthly cycle resumes.
            if (dados.CobrarProporcional && dados.ValorProporcional != 0 && dados.ProximoVencimento.HasValue)
            {
                html.Append("<br />A partir de <strong>")
                    .Append(TextoSeguro(DataSegura(dados.ProximoVencimento.Value, definirDataAtual: false)))
                    .Append("</strong>");

                if (dados.ProximoValor.HasValue)
                    html.Append(", a mensalidade volta ao valor normal de <strong>")
                        .Append(TextoSeguro(FormatarValorMonetarioEmail(dados.ProximoValor.Value)))
                        .Append("</strong>.");
                else
                    html.Append(", passa a valer o ciclo mensal normal.");
            }

            return html.ToString();
        }
    }
}
