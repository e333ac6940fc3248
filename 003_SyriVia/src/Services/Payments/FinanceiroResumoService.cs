/*
 * Builds internal financial summary e-mails in HTML and sends them. The reports cover annual
 * installment renewals, confirmed and duplicated gateway payments, payments needing analysis, card
 * renewals, repeated return files, overdue and due-today accounts, and generated billets. Each
 * public Send method filters and sorts its input, then builds a label/value summary with
 * BuildResumoHtml and a data table with BuildTableHtml, and hands both to an EnviarEmail layout
 * method. Most Send methods return without sending when nothing is left after filtering; the
 * no-renewal and generated-billets paths send regardless. The internal Build…EmailContent methods
 * return the subject and HTML without sending anything. Every send goes to the fixed recipient
 * list and throws when the mail call does not answer "true".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Services.Payments
{
    /// <summary>
    /// Holds no instance state. All helpers are static and the only shared values are the constants
    /// below, so one instance can serve any number of calls.
    /// </summary>
    public class FinanceiroResumoService
    {
        /// <summary>
        /// Semicolon-separated recipient list passed unchanged to both sending helpers, so every
        /// e-mail built here goes to these addresses.
        /// </summary>
        private const string DestinatariosOperacionais = "contato@empresa.example;financeiro@empresa.example";
        /// <summary>
        /// Length cap that LimitMiddle applies to long values in the repeated-file alert. With 180,
        /// LimitMiddle keeps the first 45 and the last 130 characters around a 5-character " ... ",
        /// which totals exactly 180.
        /// </summary>
        private const int EmailLongValueMaxChars = 180;
        /// <summary>
        /// Line width used by SplitFixedLength for long alert values. A 180-character value becomes
        /// lines of 44, 44, 44, 44 and 4 characters, joined with &lt;br /&gt;.
        /// </summary>
        private const int EmailLongValueLineChars = 44;
        /// <summary>
        /// Culture shared by every count, currency and date-parsing call in this class. N0 uses '.'
        /// for thousands (1234 shows as 1.234), and C2 shows 1234.5 as R$ 1.234,50.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Sends only when the builder returned content. A null summary, or one with no created
        /// installments, completes without any e-mail. The title is used both as the subject and as
        /// the layout title.
        /// </summary>
        public Task SendAnnualReceivablesSummaryAsync(string contexto, AnnualRenewalBatchSummary resultado)
        {
            var content = BuildAnnualReceivablesEmailContent(contexto, resultado);
            return content == null ? Task.CompletedTask : EnviarResumoOperacionalAsync(content.Titulo, content.Titulo, content.Html);
        }

        internal static FinanceiroResumoEmailContent BuildAnnualReceivablesEmailContent(string contexto, AnnualRenewalBatchSummary resultado)
        {
            // Failures alone do not produce this e-mail. At least one created installment is
            // required; otherwise null tells the caller to skip sending.
            if (resultado == null || resultado.ParcelasCriadas == 0)
                return null;

            // Distinct plus OrderBy lists each processed year once, in ascending order. The same
            // text goes into the subject and into the "Anos processados" summary line.
            var anos = string.Join(", ", resultado.Anos.Distinct().OrderBy(y => y));
            var titulo = "Renovação anual de parcelas — " + anos + " — " + FormatDate(resultado.DataReferencia);
            // Hours come from TotalHours, truncated by the int cast, so a run longer than a day is
            // not wrapped. For example, 1 day 2 h 5 min 9 s gives 26:05:09, while minutes and
            // seconds come from the TimeSpan components.
            var resumo = new[] {
                ("Duração", $"{(int)resultado.Duracao.TotalHours:00}:{resultado.Duracao.Minutes:00}:{resultado.Duracao.Seconds:00}"),
                ("Anos processados", anos), ("Empresas individuais renovadas", resultado.EmpresasRenovadas.ToString("N0", PtBr)),
                ("Grupos renovados", resultado.GruposRenovados.ToString("N0", PtBr)), ("Unidades/ano já completas", resultado.UnidadesCompletas.ToString("N0", PtBr)),
                ("Falhas por unidade/ano e gerais", resultado.Falhas.ToString("N0", PtBr))
            };

            var html = new StringBuilder();
            // The null-conditional comparison yields null when Previa is null, and null equals
            // neither false nor true. Such items therefore fall into neither section and can only
            // show up among the failures. The individual section is written first, then the
            // grouped one, then failures.
            AppendAnnualSection(html, resultado.Itens.Where(i => i.Previa?.Grupo == false).ToList(), false);
            AppendAnnualSection(html, resultado.Itens.Where(i => i.Previa?.Grupo == true).ToList(), true);
            AppendAnnualFailures(html, resultado);

            // The fixed description states that values cover only installments actually created,
            // which matches the Criadas > 0 filter used in AppendAnnualSection.
            return new FinanceiroResumoEmailContent {
                Titulo = titulo,
                Html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(titulo, "Resultado da renovação anual de parcelas pelo Console de Funções Pequenas. Valores referentes somente às parcelas efetivamente criadas.", contexto, BuildResumoHtml(resumo), html.ToString())
            };
        }

        /// <summary>
        /// Writes a numbered heading and then a table for one kind of company. The heading is
        /// written even for an empty list, in which case BuildTableHtml's "Nenhum item para
        /// exibir." paragraph follows it. Callers must pass only items with a non-null Previa,
        /// because Previa is dereferenced here without a check.
        /// </summary>
        private static void AppendAnnualSection(StringBuilder html, System.Collections.Generic.List<AnnualRenewalBatchItem> items, bool grouped)
        {
            AnnualHeading(html, grouped ? "2. Empresas agrupadas — pagadores/pais" : "1. Empresas normais — individuais");
            var rows = new List<string[]>();
            // Only successful items that created at least one installment are listed, sorted by
            // year and then by the payer's legal name. The payer is the Pessoas entry whose
            // PessoaID equals PessoaPagadoraID; when no entry matches, the sort key is null and
            // such rows sort first within their year.
            foreach (var item in items.Where(i => i.Sucesso && i.Criadas > 0).OrderBy(i => i.Ano).ThenBy(i => i.Previa.Pessoas.FirstOrDefault(p => p.PessoaID == i.Previa.PessoaPagadoraID)?.RazaoSocial))
            {
                var payer = item.Previa.Pessoas.FirstOrDefault(p => p.PessoaID == item.Previa.PessoaPagadoraID);
                // The due-date range uses only preview installments whose status text is exactly
                // "Será criada". When none match, the column shows "--", because Min and Max throw
                // on an empty sequence.
                var created = item.Previa.Parcelas.Where(r => r.Situacao == "Será criada").ToList();
                // Cell order must follow the seven headers below. A missing payer leaves the name
                // and CNPJ cells null, and GetCell renders those as empty cells.
                rows.Add(new[] { item.Ano.ToString(), payer?.RazaoSocial, payer?.CNPJ, item.Previa.PessoaPagadoraID.ToString(), item.Criadas.ToString("N0", PtBr), created.Count == 0 ? "--" : FormatDate(created.Min(r => r.Vencimento)) + " a " + FormatDate(created.Max(r => r.Vencimento)), FormatCurrency(item.ValorCriado) });
            }
            // Only the labels change between the individual and grouped variants. The column count
            // stays at seven, so the same row layout fits both.
            html.Append(BuildTableHtml(new[] { "Ano", grouped ? "Pagador/pai" : "Empresa", "CNPJ", "PessoaID", grouped ? "Parcelas_do_grupo" : "Parcelas_criadas", "Vencimentos", grouped ? "Valor_do_grupo" : "Valor_total" }, rows));
        }

        /// <summary>
        /// Appends nothing at all, not even the heading, when there are no failed items and no
        /// general failure message. Failed items are ordered by year only.
        /// </summary>
        private static void AppendAnnualFailures(StringBuilder html, AnnualRenewalBatchSummary resultado)
        {
            var failures = resultado.Itens.Where(i => !i.Sucesso).OrderBy(i => i.Ano).ToList();
            if (failures.Count == 0 && string.IsNullOrEmpty(resultado.FalhaGeral)) return;
            AnnualHeading(html, "Impedimentos");
            var rows = new List<string[]>();
            foreach (var item in failures)
            {
                // Previa can be null for a failed item. In that case the payer lookup yields null,
                // the type column shows "Não identificado", and the ID column falls back to the
                // item's own PessoaID.
                var payer = item.Previa?.Pessoas.FirstOrDefault(p => p.PessoaID == item.Previa.PessoaPagadoraID);
                rows.Add(new[] { item.Ano.ToString(), item.Previa == null ? "Não identificado" : item.Previa.Grupo ? "Grupo" : "Individual", payer?.RazaoSocial, payer?.CNPJ, (item.Previa?.PessoaPagadoraID ?? item.PessoaID).ToString(), item.Falha });
            }
            // The general failure becomes one last row, with "--" in every column except the
            // reason, so it still lines up with the six headers.
            if (!string.IsNullOrEmpty(resultado.FalhaGeral)) rows.Add(new[] { "--", "Geral", "--", "--", "--", resultado.FalhaGeral });
            html.Append(BuildTableHtml(new[] { "Ano", "Tipo", "Empresa/pagador", "CNPJ", "PessoaID", "Motivo" }, rows));
        }

        /// <summary>
        /// The title is HTML-encoded through Encode, so a blank title renders as "--".
        /// </summary>
        private static void AnnualHeading(StringBuilder html, string title)
        {
            html.Append("<h3 style='margin:22px 0 8px;font-family:Arial,Helvetica,sans-serif;font-size:16px;line-height:22px;color:#17324D;'>").Append(Encode(title)).Append("</h3>");
        }

        /// <summary>
        /// Builds and sends the confirmed-payments e-mail. Rows are sorted by payment date with
        /// undated items last (MaxValue), then by client name ignoring case, then by receivable ID.
        /// </summary>
        public Task SendPaymentsSummaryAsync(string contexto, IEnumerable<PaymentSettlementResult> items)
        {
            var rows = (items ?? Enumerable.Empty<PaymentSettlementResult>())
                .Where(IsConfirmedPaymentSummaryItem)
                .OrderBy(item => item.AppliedPaymentDate ?? DateTime.MaxValue)
                .ThenBy(ResolveCliente, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(ResolveContaReceberId)
                .ToList();
            // An empty filtered list means no e-mail at all; the task completes at once.
            if (!rows.Any())
                return Task.CompletedTask;

            // Each row supplies exactly eleven cells, in the order of these headers. Values
            // missing from every fallback source show as "--".
            var htmlTabela = BuildTableHtml(
                new[] { "Nosso_Número", "ContaReceberID", "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Nome_Fantasia", "Vencimento", "Pagamento", "Valor", "Situação" },
                rows.Select(item => new[]
                {
                    ResolveNossoNumero(item),
                    FormatId(item.AppliedConta?.ContaReceberID),
                    FormatId(ResolvePessoaId(item)),
                    FormatId(ResolveEmpresaId(item)),
                    ResolveDocumento(item),
                    ResolveRazaoSocial(item),
                    ResolveNomeFantasia(item),
                    FormatDate(item.AppliedConta?.DataVencimento),
                    FormatDate(item.AppliedPaymentDate),
                    FormatCurrency(ResolveSettlementAmount(item)),
                    ResolvePaymentStatus(item)
                }));
            // The total adds ResolveSettlementAmount, the same value shown in the Valor column, so
            // the summary matches the sum of the rows.
            var resumo = BuildResumoHtml(
                ("Total de pagamentos confirmados", rows.Count.ToString("N0", PtBr)),
                ("Valor total confirmado", FormatCurrency(rows.Sum(ResolveSettlementAmount))));
            // The subject carries today's date, not the payment dates of the rows.
            var titulo = BuildPaymentsSubject(contexto);
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Recebimentos conciliados automaticamente pelo Console Financeiro.",
                contexto,
                resumo,
                htmlTabela);
            // The same text is passed as subject and as layout title.
            return EnviarResumoOperacionalAsync(titulo, titulo, html);
        }

        /// <summary>
        /// Reports successful, confirmed card renewals per client. Sorting uses the nullable IDs
        /// from the Resolve helpers; default nullable ordering puts null before any value, so rows
        /// without a resolvable ID come first.
        /// </summary>
        public Task SendAsaasRenewedSummaryAsync(string contexto, IEnumerable<PaymentSettlementResult> items)
        {
            // This filter checks only Success and PaymentConfirmed; none of the duplicate or skip
            // flags used by IsConfirmedPaymentSummaryItem apply here.
            var rows = (items ?? Enumerable.Empty<PaymentSettlementResult>())
                .Where(item => item != null && item.Success && item.PaymentConfirmed)
                .OrderBy(ResolvePessoaId)
                .ThenBy(ResolveEmpresaId)
                .ThenBy(ResolveRazaoSocial, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(ResolveContaReceberId)
                .ToList();
            if (!rows.Any())
                return Task.CompletedTask;

            var htmlTabela = BuildTableHtml(
                new[] { "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Nome_Fantasia" },
                rows.Select(item => new[]
                {
                    FormatId(ResolvePessoaId(item)),
                    FormatId(ResolveEmpresaId(item)),
                    ResolveDocumento(item),
                    ResolveRazaoSocial(item),
                    ResolveNomeFantasia(item)
                }));
            // The renewed total sums AppliedAmount directly instead of going through the
            // ResolveSettlementAmount fallback chain, so a row with a zero AppliedAmount adds
            // nothing.
            var resumo = BuildResumoHtml(
                ("Contexto", contexto),
                ("Total de clientes", rows.Count.ToString("N0", PtBr)),
                ("Valor total renovado", FormatCurrency(rows.Sum(item => item.AppliedAmount))));
            var titulo = BuildCardRenewedSubject(contexto);
            // The gateway name in the description comes from the context text, the same way as in
            // the subject.
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Clientes renovados automaticamente por cartão de crédito via " + ResolveGatewayName(contexto) + ".",
                contexto,
                resumo,
                htmlTabela);
            return EnviarResumoOperacionalAsync(titulo, titulo, html);
        }

        /// <summary>
        /// Sends even though there is nothing to list. A blank message is replaced with a default
        /// sentence; any other message is trimmed and shown as the situation.
        /// </summary>
        public Task SendAsaasNoRenewalSummaryAsync(string contexto, string mensagem)
        {
            var situacao = string.IsNullOrWhiteSpace(mensagem) ? "Nenhum recebimento elegível para renovação via cartão hoje." : mensagem.Trim();
            var resumo = BuildResumoHtml(
                ("Contexto", contexto),
                ("Situação", situacao));
            // A fixed explanatory paragraph takes the place of the data table.
            var htmlCorpo = "<p style='margin:0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;'>Nenhum cliente elegível para renovação por cartão Asaas nesta execução.</p>";

            var titulo = BuildCardNoMovementSubject(contexto);
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Nenhuma renovação por cartão Asaas foi executada no período.",
                contexto,
                resumo,
                htmlCorpo);

            return EnviarResumoOperacionalAsync(titulo, titulo, html);
        }

        /// <summary>
        /// Reports settlements that were confirmed and applied to the next installment.
        /// IsDuplicate2xSummaryItem does not check ShouldSkipGatewayAnalysisEmail, so such items
        /// are still included here.
        /// </summary>
        public Task SendDuplicate2xPaymentsSummaryAsync(string contexto, IEnumerable<PaymentSettlementResult> items)
        {
            var rows = (items ?? Enumerable.Empty<PaymentSettlementResult>())
                .Where(IsDuplicate2xSummaryItem)
                .OrderBy(item => item.AppliedPaymentDate ?? DateTime.MaxValue)
                .ThenBy(ResolveCliente, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(ResolveContaReceberId)
                .ToList();
            if (!rows.Any())
                return Task.CompletedTask;

            var htmlTabela = BuildTableHtml(
                new[] { "Categoria", "Nosso_Número", "Conta_Original", "Conta_Aplicada", "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Vencimento_Aplicado", "Pagamento", "Valor", "Situação" },
                rows.Select(item => new[]
                {
                    ResolveInvestigationCategory(item),
                    ResolveNossoNumero(item),
                    ResolveContaLabel(item.MatchedConta),
                    ResolveContaLabel(item.AppliedConta),
                    FormatId(ResolvePessoaId(item)),
                    FormatId(ResolveEmpresaId(item)),
                    ResolveDocumento(item),
                    ResolveRazaoSocial(item),
                    FormatDate(item.AppliedConta?.DataVencimento),
                    FormatDate(item.AppliedPaymentDate),
                    FormatCurrency(ResolveSettlementAmount(item)),
                    ResolvePaymentStatus(item)
                }));
            // Both count lines equal rows.Count, because every row passed the
            // AppliedToNextInstallment filter.
            var resumo = BuildResumoHtml(
                ("Total de pagamentos duplicados", rows.Count.ToString("N0", PtBr)),
                ("Aplicados em próxima parcela", rows.Count.ToString("N0", PtBr)),
                ("Valor total aplicado", FormatCurrency(rows.Sum(ResolveSettlementAmount))));
            var titulo = BuildDuplicate2xSubject(contexto);
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Pagamentos recebidos novamente para boleto já quitado e aplicados na próxima mensalidade.",
                contexto,
                resumo,
                htmlTabela);
            return EnviarResumoOperacionalAsync(titulo, titulo, html);
        }

        /// <summary>
        /// Builds and sends the e-mail listing settlements that need review by the finance team,
        /// using IsInvestigationSummaryItem as the filter.
        /// </summary>
        public Task SendDuplicatePaymentsSummaryAsync(string contexto, IEnumerable<PaymentSettlementResult> items)
        {
            var rows = (items ?? Enumerable.Empty<PaymentSettlementResult>())
                .Where(IsInvestigationSummaryItem)
                .OrderBy(item => item.AppliedPaymentDate ?? DateTime.MaxValue)
                .ThenBy(ResolveCliente, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(ResolveContaReceberId)
                .ToList();
            if (!rows.Any())
                return Task.CompletedTask;

            var htmlTabela = BuildTableHtml(
                new[] { "Categoria", "Nosso_Número", "Conta_Original", "Conta_Aplicada", "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Vencimento_Aplicado", "Pagamento", "Valor", "Situação" },
                rows.Select(item => new[]
                {
                    ResolveInvestigationCategory(item),
                    ResolveNossoNumero(item),
                    ResolveContaLabel(item.MatchedConta),
                    ResolveContaLabel(item.AppliedConta),
                    FormatId(ResolvePessoaId(item)),
                    FormatId(ResolveEmpresaId(item)),
                    ResolveDocumento(item),
                    ResolveRazaoSocial(item),
                    FormatDate(item.AppliedConta?.DataVencimento),
                    FormatDate(item.AppliedPaymentDate),
                    FormatCurrency(ResolveSettlementAmount(item)),
                    ResolvePaymentStatus(item)
                }));
            // The breakdown counts can overlap. For example, a row that is both DuplicateStatus
            // and unconfirmed counts in two lines, so the partial numbers need not add up to the
            // total.
            var resumo = BuildResumoHtml(
                ("Total para investigação", rows.Count.ToString("N0", PtBr)),
                ("Duplicados já processados", rows.Count(item => item.DuplicateStatus).ToString("N0", PtBr)),
                ("Sem parcela elegível", rows.Count(item => item.DuplicatePaymentWithoutTarget).ToString("N0", PtBr)),
                ("Não quitadas ou falhas", rows.Count(item => !item.Success || !item.PaymentConfirmed).ToString("N0", PtBr)),
                ("Valor total analisado", FormatCurrency(rows.Sum(ResolveSettlementAmount))));
            var titulo = BuildInvestigationSubject(contexto);
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Ocorrências que não foram baixa direta e precisam validação do financeiro.",
                contexto,
                resumo,
                htmlTabela);
            return EnviarResumoOperacionalAsync(titulo, titulo, html);
        }

        /// <summary>
        /// Unlike the other reports, this sends one alert per repeated return file, awaiting each
        /// send before the next. If one send throws, the remaining files get no alert. The plain
        /// sending path is used because BuildProcessedFileAlertHtml already returns a complete HTML
        /// document.
        /// </summary>
        public async Task SendProcessedFilesSummaryAsync(string contexto, IEnumerable<FinanceiroArquivoProcessadoAlerta> items)
        {
            var rows = (items ?? Enumerable.Empty<FinanceiroArquivoProcessadoAlerta>())
                .Where(item => item != null)
                .OrderBy(item => item.DataHeaderArquivo ?? DateTime.MaxValue)
                .ThenBy(item => item.NomeLogico ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.NumeroSequencial ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (!rows.Any())
                return;

            foreach (var item in rows)
            {
                // The file name used in the subject is the received name, then the logical name,
                // then the literal "retorno".
                var nomeArquivo = FirstNotEmpty(item.NomeRecebido, item.NomeLogico, "retorno");
                var assunto = BuildProcessedFileSubject(contexto, nomeArquivo);
                var html = BuildProcessedFileAlertHtml(contexto, item);
                await EnviarArquivoProcessadoOperacionalAsync(assunto, html);
            }
        }

        /// <summary>
        /// Sends only when the builder found at least one non-null item.
        /// </summary>
        public Task SendInadimplentesSummaryAsync(string periodo, IEnumerable<FinanceiroInadimplenteItem> items)
        {
            var content = BuildInadimplentesEmailContent(periodo, items);
            return content == null ? Task.CompletedTask : EnviarResumoOperacionalAsync(content.Titulo, content.Titulo, content.Html);
        }

        /// <summary>
        /// Builds the overdue-accounts e-mail. Returns null when the input is null or contains only
        /// null items, which the Send wrapper reads as "nothing to send".
        /// </summary>
        internal static FinanceiroResumoEmailContent BuildInadimplentesEmailContent(string periodo, IEnumerable<FinanceiroInadimplenteItem> items)
        {
            var rows = (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>())
                .Where(item => item != null)
                .OrderBy(item => ResolveDataVencimento(item) ?? DateTime.MaxValue)
                .ThenBy(item => item.NomeSacado ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.ContaReceberID)
                .ToList();
            if (!rows.Any())
                return null;

            // EmailBoletoAplicavel splits the non-null rows into billet and card counts that add
            // up to the total. The e-mail counters come from the Count helpers further down.
            var resumo = BuildResumoHtml(
                ("Período", periodo),
                ("Total de inadimplentes", rows.Count.ToString("N0", PtBr)),
                ("Contas em boleto", CountBilletItems(rows).ToString("N0", PtBr)),
                ("Contas em cartão", CountCardItems(rows).ToString("N0", PtBr)),
                ("Boletos gerados", CountGeneratedBillets(rows).ToString("N0", PtBr)),
                ("E-mails enviados", CountSentBilletEmails(rows).ToString("N0", PtBr)),
                ("Envios suspensos", CountSuspendedBilletEmails(rows).ToString("N0", PtBr)),
                ("E-mails não enviados", CountUnsentBilletEmails(rows).ToString("N0", PtBr)),
                ("Valor total em aberto", FormatCurrency(rows.Sum(item => item.ValorReal))));
            // The last column, Resposta_De_Contato, is filled with an empty string in every row
            // and renders as a blank cell. Due dates are shown as the raw strings received, not
            // reformatted.
            var htmlTabela = BuildTableHtml(
                new[] { "ContaReceberID", "BoletoID", "CNPJ", "Razão_Social", "Nosso_Número", "Valor_Boleto", "Vencimento_Boleto", "Valor_Real", "Data_Vencimento_Real", "Forma_Pagamento", "E-mail_Do_Boleto", "Resposta_De_Contato" },
                rows.Select(item => new[]
                {
                    FormatId(item.ContaReceberID),
                    FormatId(item.BoletoID),
                    item.CNPJ ?? "--",
                    item.NomeSacado ?? "--",
                    item.NossoNumero ?? "--",
                    FormatCurrency(item.ValorDocumento),
                    item.VencimentoDoBoleto ?? "--",
                    FormatCurrency(item.ValorReal),
                    item.DataVencimentoReal ?? "--",
                    item.FormaPagamento ?? "--",
                    item.EmailBoletoStatus ?? "--",
                    string.Empty
                }));
            var titulo = BuildInadimplentesSubject();
            // Uses a different layout method from the other reports, which takes only the period,
            // the summary and the table. The subject is built separately with today's date.
            var html = EnviarEmail.FormatoEmailInadimplentesInterno(
                periodo,
                resumo,
                htmlTabela);
            return new FinanceiroResumoEmailContent { Titulo = titulo, Html = html };
        }

        public Task SendVencimentosHojeSummaryAsync(DateTime dataReferencia, IEnumerable<FinanceiroInadimplenteItem> items)
        {
            var content = BuildVencimentosHojeEmailContent(dataReferencia, items);
            return content == null ? Task.CompletedTask : EnviarResumoOperacionalAsync(content.Titulo, content.Titulo, content.Html);
        }

        /// <summary>
        /// Same shape as the overdue builder, but rows are ordered only by payer name and then
        /// receivable ID. The due-date column shows only DataVencimentoReal, without the
        /// billet-date fallback.
        /// </summary>
        internal static FinanceiroResumoEmailContent BuildVencimentosHojeEmailContent(DateTime dataReferencia, IEnumerable<FinanceiroInadimplenteItem> items)
        {
            var rows = (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>())
                .Where(item => item != null)
                .OrderBy(item => item.NomeSacado ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.ContaReceberID)
                .ToList();
            if (!rows.Any())
                return null;

            // The reference date comes from the argument, not from today, and the same formatted
            // text is reused in the subject.
            var resumo = BuildResumoHtml(
                ("Data de vencimento", EmailDateFormatter.FormatDate(dataReferencia, "-")),
                ("Total de contas em aberto", rows.Count.ToString("N0", PtBr)),
                ("Contas em boleto", CountBilletItems(rows).ToString("N0", PtBr)),
                ("Contas em cartão", CountCardItems(rows).ToString("N0", PtBr)),
                ("Boletos gerados", CountGeneratedBillets(rows).ToString("N0", PtBr)),
                ("E-mails enviados", CountSentBilletEmails(rows).ToString("N0", PtBr)),
                ("Envios suspensos", CountSuspendedBilletEmails(rows).ToString("N0", PtBr)),
                ("E-mails não enviados", CountUnsentBilletEmails(rows).ToString("N0", PtBr)),
                ("Valor total em aberto", FormatCurrency(rows.Sum(item => item.ValorReal))));
            var htmlTabela = BuildTableHtml(
                new[] { "ContaReceberID", "BoletoID", "CNPJ", "Razão_Social", "Nosso_Número", "Valor", "Vencimento", "Forma_Pagamento", "E-mail_Do_Boleto", "Resposta_De_Contato" },
                rows.Select(item => new[]
                {
                    FormatId(item.ContaReceberID),
                    FormatId(item.BoletoID),
                    item.CNPJ ?? "--",
                    item.NomeSacado ?? "--",
                    item.NossoNumero ?? "--",
                    FormatCurrency(item.ValorReal),
                    item.DataVencimentoReal ?? "--",
                    item.FormaPagamento ?? "--",
                    item.EmailBoletoStatus ?? "--",
                    string.Empty
                }));
            var titulo = "Vencimentos do dia " + EmailDateFormatter.FormatDate(dataReferencia, "-");
            // The context string is a fixed literal here instead of a caller-supplied value.
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Contas que permaneceram em aberto após as conciliações e renovações do Console Financeiro.",
                "ConsoleFinanceiro - Vencimentos do dia",
                resumo,
                htmlTabela);
            return new FinanceiroResumoEmailContent { Titulo = titulo, Html = html };
        }

        /// <summary>
        /// Sends without a null check because the builder returns content even for a null result or
        /// an empty item list.
        /// </summary>
        public Task SendGeneratedBilletsSummaryAsync(string contexto, AutomaticBoletoGenerationResult resultado)
        {
            var content = BuildGeneratedBilletsEmailContent(contexto, resultado);
            return EnviarResumoOperacionalAsync(content.Titulo, content.Titulo, content.Html);
        }

        internal static FinanceiroResumoEmailContent BuildGeneratedBilletsEmailContent(string contexto, AutomaticBoletoGenerationResult resultado, DateTime? dataReferencia = null)
        {
            // A null result is replaced by a failed result with an explanatory message, so the
            // e-mail still goes out and states that no result was provided.
            if (resultado == null)
            {
                resultado = new AutomaticBoletoGenerationResult
                {
                    Success = false,
                    Message = "Resultado da geração de boletos não informado."
                };
            }

            // Sorting by origin first matters because GroupBy keeps the order in which keys first
            // appear. The grouped tables below therefore come out in origin order, and within each
            // group by due date, name and ID.
            var rows = (resultado.Items ?? new List<AutomaticBoletoGenerationItem>())
                .Where(item => item != null)
                .OrderBy(item => item.OrigemConta ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Vencimento ?? DateTime.MaxValue)
                .ThenBy(item => item.RazaoSocial ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.ContaReceberID)
                .ToList();
            var resumo = BuildResumoHtml(
                ("Modo de execução", resultado.ModoExecucao ?? "--"),
                ("Período processado", resultado.Periodo ?? "--"),
                ("Total elegível", resultado.TotalElegivel.ToString("N0", PtBr)),
                ("Quantidade solicitada", resultado.QuantidadeSolicitada?.ToString("N0", PtBr) ?? "Todos"),
                ("Quantidade selecionada", resultado.TotalSelecionado.ToString("N0", PtBr)),
                ("Total de boletos gerados", resultado.TotalGerado.ToString("N0", PtBr)),
                ("Itens ignorados por mudança de estado", resultado.TotalIgnorado.ToString("N0", PtBr)),
                ("Itens não processados", resultado.TotalNaoProcessado.ToString("N0", PtBr)),
                ("Reconciliação", $"{resultado.TotalSelecionado:N0} = {resultado.TotalGerado:N0} gerados + {resultado.TotalIgnorado:N0} ignorados + {resultado.TotalFalhaGeracao:N0} falhas + {resultado.TotalNaoProcessado:N0} não processados"),
                ("Valor total gerado", FormatCurrency(resultado.ValorTotalGerado)),
                ("Falhas na geração", resultado.TotalFalhaGeracao.ToString("N0", PtBr)),
                ("Boletos gerados com e-mail não enviado", resultado.TotalEmailNaoEnviado.ToString("N0", PtBr)),
                ("Situação", resultado.Message ?? "--"));
            var htmlTabela = BuildGeneratedBilletsGroupedTable(rows);
            // An explicit dataReferencia fixes the date in the subject; without it, today's date
            // is used, truncated to the date part.
            var titulo = "Boletos gerados dia " + EmailDateFormatter.FormatDate((dataReferencia ?? DateTime.Today).Date, "-");
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                titulo,
                "Resultado da geração automática de boletos pelo Console Financeiro.",
                contexto,
                resumo,
                htmlTabela);
            return new FinanceiroResumoEmailContent { Titulo = titulo, Html = html };
        }

        /// <summary>
        /// Reports card renewals for the recurring flow. Rows without an account sort last, through
        /// the MaxValue fallbacks for the due date and the receivable ID.
        /// </summary>
        public Task SendRecurringSummaryAsync(string titulo, string contexto, IEnumerable<FinanceiroRecurringResumoItem> items)
        {
            var rows = (items ?? Enumerable.Empty<FinanceiroRecurringResumoItem>())
                .Where(item => item != null)
                .OrderBy(item => item.Conta?.DataVencimento ?? DateTime.MaxValue)
                .ThenBy(ResolveRecurringCliente, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Conta?.ContaReceberID ?? int.MaxValue)
                .ToList();
            if (!rows.Any())
                return Task.CompletedTask;

            // The total treats a missing account as 0, the same value shown in that row's Valor
            // column.
            var resumo = BuildResumoHtml(
                ("Contexto", contexto),
                ("Total de clientes", rows.Count.ToString("N0", PtBr)),
                ("Valor total", FormatCurrency(rows.Sum(item => item.Conta?.Valor ?? 0m))));
            var htmlTabela = BuildTableHtml(
                new[] { "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Nome_Fantasia", "ContaReceberID", "Parcela", "Vencimento", "Valor", "Motivo", "Detalhe" },
                rows.Select(item => new[]
                {
                    FormatId(ResolvePessoaId(item)),
                    FormatId(ResolveEmpresaId(item)),
                    ResolveDocumento(item),
                    ResolveRazaoSocial(item),
                    ResolveNomeFantasia(item),
                    FormatId(item.Conta?.ContaReceberID),
                    ResolveContaLabel(item.Conta),
                    FormatDate(item.Conta?.DataVencimento),
                    FormatCurrency(item.Conta?.Valor ?? 0m),
                    item.Motivo ?? "--",
                    item.Detalhe ?? "--"
                }));
            // The subject is built from the context and today's date by BuildRecurringCardSubject.
            var tituloFinal = BuildRecurringCardSubject(titulo, contexto);
            var html = EnviarEmail.FormatoEmailResumoFinanceiroInterno(
                tituloFinal,
                "Resultado da renovação recorrente por cartão no fluxo " + ResolveGatewayName(contexto) + ".",
                contexto,
                resumo,
                htmlTabela);
            return EnviarResumoOperacionalAsync(tituloFinal, tituloFinal, html);
        }

        /// <summary>
        /// Writes one heading and one table per account origin; blank origins are grouped under
        /// "--". Groups follow the input order, so they come out in the order the caller sorted the
        /// items.
        /// </summary>
        private static string BuildGeneratedBilletsGroupedTable(IEnumerable<AutomaticBoletoGenerationItem> items)
        {
            var rows = (items ?? Enumerable.Empty<AutomaticBoletoGenerationItem>())
                .Where(item => item != null)
                .ToList();
            // With no usable items, this paragraph is returned instead of headings and tables.
            if (!rows.Any())
                return "<p style='margin:0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;'>Nenhum boleto elegível foi gerado nesta execução.</p>";

            var sb = new StringBuilder();
            foreach (var grupo in rows.GroupBy(item => FirstNotEmpty(item.OrigemConta, "--")))
            {
                sb.Append("<h3 style='margin:22px 0 8px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:16px;line-height:22px;color:#17324D;font-weight:700;'>");
                sb.Append(Encode(grupo.Key));
                sb.Append("</h3>");
                // Fourteen cells per row, matching the fourteen headers. ExternalCreationState is
                // printed with ToString, so it shows the value as the type formats it.
                sb.Append(BuildTableHtml(
                    new[] { "ContaReceberID", "BoletoID", "PessoaID", "EmpresaID", "CNPJ", "Razão_Social", "Nome_Fantasia", "Vencimento", "Valor", "Resultado", "Etapa", "Estado_Externo", "SQL_Recuperação", "Situação" },
                    grupo.Select(item => new[]
                    {
                        FormatId(item.ContaReceberID),
                        FormatId(item.BoletoID),
                        FormatId(item.PessoaID),
                        FormatId(item.EmpresaID),
                        item.CNPJ ?? "--",
                        item.RazaoSocial ?? "--",
                        item.NomeFantasia ?? "--",
                        FormatDate(item.Vencimento),
                        FormatCurrency(item.Valor),
                        ResolveAutomaticGenerationOutcome(item),
                        item.FailureStage ?? "--",
                        item.ExternalCreationState.ToString(),
                        item.RecoverySqlPath ?? "--",
                        item.Situacao ?? "--"
                    })));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Skipped takes priority over Success. Anything not skipped and not successful, including
        /// a null item, is reported as "Falha".
        /// </summary>
        internal static string ResolveAutomaticGenerationOutcome(AutomaticBoletoGenerationItem item)
        {
            if (item?.Skipped == true)
                return "Ignorado";
            return item?.Success == true ? "Gerado" : "Falha";
        }

        /// <summary>
        /// The chain uses ?? rather than FirstNotEmpty, so an empty but non-null legal name stops
        /// it. The result serves as a sort key and as the last fallback in ResolveRazaoSocial.
        /// </summary>
        private static string ResolveCliente(PaymentSettlementResult item)
        {
            return item?.Pessoa?.RazaoSocial ?? item?.Pessoa?.NomeFantasia ?? item?.Empresa?.RazaoSocial ?? "--";
        }

        /// <summary>
        /// Returns the first positive PessoaID, checking the person, then the applied account, then
        /// the matched account, then the billet. Zero or negative IDs are skipped; null comes back
        /// when none qualify and is shown as "--" by FormatId.
        /// </summary>
        private static long? ResolvePessoaId(PaymentSettlementResult item)
        {
            if (item?.Pessoa?.PessoaID > 0)
                return item.Pessoa.PessoaID;
            if (item?.AppliedConta?.PessoaID > 0)
                return item.AppliedConta.PessoaID;
            if (item?.MatchedConta?.PessoaID > 0)
                return item.MatchedConta.PessoaID;
            if (item?.Boleto?.PessoaID > 0)
                return item.Boleto.PessoaID;
            return null;
        }

        /// <summary>
        /// Same first-positive rule as the settlement overload, checking only the person and then
        /// the account.
        /// </summary>
        private static long? ResolvePessoaId(FinanceiroRecurringResumoItem item)
        {
            if (item?.Pessoa?.PessoaID > 0)
                return item.Pessoa.PessoaID;
            if (item?.Conta?.PessoaID > 0)
                return item.Conta.PessoaID;
            return null;
        }

        /// <summary>
        /// Checks the company, applied account, matched account, person and billet in that order,
        /// and returns the first positive EmpresaID, or null.
        /// </summary>
        private static int? ResolveEmpresaId(PaymentSettlementResult item)
        {
            if (item?.Empresa?.EmpresaID > 0)
                return item.Empresa.EmpresaID;
            if (item?.AppliedConta?.EmpresaID > 0)
                return item.AppliedConta.EmpresaID;
            if (item?.MatchedConta?.EmpresaID > 0)
                return item.MatchedConta.EmpresaID;
            if (item?.Pessoa?.EmpresaID > 0)
                return item.Pessoa.EmpresaID;
            if (item?.Boleto?.EmpresaID > 0)
                return item.Boleto.EmpresaID;
            return null;
        }

        /// <summary>
        /// Same first-positive rule, checking the person and then the account.
        /// </summary>
        private static int? ResolveEmpresaId(FinanceiroRecurringResumoItem item)
        {
            if (item?.Pessoa?.EmpresaID > 0)
                return item.Pessoa.EmpresaID;
            if (item?.Conta?.EmpresaID > 0)
                return item.Conta.EmpresaID;
            return null;
        }

        /// <summary>
        /// Returns the first non-blank document, trimmed, from the person, company, billet payer,
        /// applied account and matched account, or "--" when all are blank.
        /// </summary>
        private static string ResolveDocumento(PaymentSettlementResult item)
        {
            return FirstNotEmpty(item?.Pessoa?.CNPJCPF, item?.Empresa?.CNPJ, item?.Boleto?.CPFCNPJSacado, item?.AppliedConta?.Documento, item?.MatchedConta?.Documento);
        }

        private static string ResolveDocumento(FinanceiroRecurringResumoItem item)
        {
            return FirstNotEmpty(item?.Pessoa?.CNPJCPF, item?.Conta?.Documento);
        }

        private static string ResolveRazaoSocial(PaymentSettlementResult item)
        {
            // Falls back through the company and the billet payer name to ResolveCliente, which
            // itself can return "--".
            return FirstNotEmpty(item?.Pessoa?.RazaoSocial, item?.Empresa?.RazaoSocial, item?.Boleto?.NomeSacado, ResolveCliente(item));
        }

        private static string ResolveRazaoSocial(FinanceiroRecurringResumoItem item)
        {
            // Uses the person's trade name when the legal name is blank, then
            // ResolveRecurringCliente as the last source.
            return FirstNotEmpty(item?.Pessoa?.RazaoSocial, item?.Pessoa?.NomeFantasia, ResolveRecurringCliente(item));
        }

        private static string ResolveNomeFantasia(PaymentSettlementResult item)
        {
            // Two sources only, so a settlement with neither a person nor a company trade name
            // shows "--".
            return FirstNotEmpty(item?.Pessoa?.NomeFantasia, item?.Empresa?.NomeFantasia);
        }

        private static string ResolveNomeFantasia(FinanceiroRecurringResumoItem item)
        {
            // Falls back to the legal name when the trade name is blank, so this column can repeat
            // the Razão_Social column.
            return FirstNotEmpty(item?.Pessoa?.NomeFantasia, item?.Pessoa?.RazaoSocial);
        }

        private static string ResolveNossoNumero(PaymentSettlementResult item)
        {
            // Order of preference: billet number, billet document number, launch numbers of the
            // matched and applied accounts, and finally the receivable IDs as text. Because of the
            // null-conditional chain, a missing account yields null rather than a zero ID.
            return FirstNotEmpty(item?.Boleto?.NossoNumero, item?.Boleto?.NumeroDocumento, item?.MatchedConta?.NumeroLancamento, item?.AppliedConta?.NumeroLancamento, item?.MatchedConta?.ContaReceberID.ToString(), item?.AppliedConta?.ContaReceberID.ToString());
        }

        /// <summary>
        /// Prefers the launch number, then the installment label, then the receivable ID as text. A
        /// null account yields "--".
        /// </summary>
        private static string ResolveContaLabel(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            return FirstNotEmpty(conta?.NumeroLancamento, conta?.Parcela, conta?.ContaReceberID.ToString());
        }

        /// <summary>
        /// This count and CountCardItems split the non-null items by EmailBoletoAplicavel, so the
        /// two always add up to the non-null item count.
        /// </summary>
        private static int CountBilletItems(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>()).Count(item => item?.EmailBoletoAplicavel == true);
        }

        private static int CountCardItems(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>()).Count(item => item != null && !item.EmailBoletoAplicavel);
        }

        /// <summary>
        /// Counts items with BoletoGerado set; null items count as not generated.
        /// </summary>
        private static int CountGeneratedBillets(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>()).Count(item => item?.BoletoGerado == true);
        }

        private static int CountSentBilletEmails(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>()).Count(item => item?.EmailBoletoEnviado == true);
        }

        /// <summary>
        /// Suspended items are left out so they appear only under "Envios suspensos". Card items
        /// are left out because they are not billet-applicable.
        /// </summary>
        internal static int CountUnsentBilletEmails(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>())
                .Count(item => item != null && item.EmailBoletoAplicavel && !item.EmailBoletoEnviado && !item.EmailBoletoSuspenso);
        }

        /// <summary>
        /// Counts suspension no matter whether the item is billet-applicable.
        /// </summary>
        internal static int CountSuspendedBilletEmails(IEnumerable<FinanceiroInadimplenteItem> items)
        {
            return (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>()).Count(item => item?.EmailBoletoSuspenso == true);
        }

        /// <summary>
        /// Looks for a fixed list of gateway names in the given order, ignoring case, and returns
        /// the first one found; if the context contains two of them, the earlier check wins.
        /// Otherwise it removes "ConsoleFinanceiro" and trims spaces and hyphens, so
        /// "ConsoleFinanceiro - X" yields "X". An empty remainder gives "Gateway".
        /// </summary>
        private static string ResolveGatewayName(string contexto)
        {
            var value = contexto ?? string.Empty;
            if (value.IndexOf("Bradesco", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Bradesco";
            if (value.IndexOf("GalaxPay", StringComparison.OrdinalIgnoreCase) >= 0)
                return "GalaxPay";
            if (value.IndexOf("TorveDor", StringComparison.OrdinalIgnoreCase) >= 0)
                return "TorveDor";
            if (value.IndexOf("Asaas", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Asaas";

            var fallback = value.Replace("ConsoleFinanceiro", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim(' ', '-');
            return string.IsNullOrWhiteSpace(fallback) ? "Gateway" : fallback.Trim();
        }

        /// <summary>
        /// Uses the machine's local date at the moment of the call, formatted by EmailDateFormatter
        /// with "-" as the fallback text.
        /// </summary>
        private static string TodayText()
        {
            return EmailDateFormatter.FormatDate(DateTime.Today, "-");
        }

        private static string BuildPaymentsSubject(string contexto)
        {
            return "Pagamentos " + ResolveGatewayName(contexto) + " dia " + TodayText();
        }

        private static string BuildDuplicate2xSubject(string contexto)
        {
            return "Pagamentos Duplicados (2x) " + ResolveGatewayName(contexto) + " dia " + TodayText();
        }

        private static string BuildInvestigationSubject(string contexto)
        {
            return "Pagamentos " + ResolveGatewayName(contexto) + " para análise dia " + TodayText();
        }

        /// <summary>
        /// The file name is checked again against blank values, so the subject always has a name
        /// segment, even if it is just "retorno".
        /// </summary>
        private static string BuildProcessedFileSubject(string contexto, string arquivo)
        {
            return $"Arquivo {ResolveGatewayName(contexto)} já processado - {FirstNotEmpty(arquivo, "retorno")} - {TodayText()}";
        }

        private static string BuildInadimplentesSubject()
        {
            return "Inadimplentes dia " + TodayText();
        }

        private static string BuildCardRenewedSubject(string contexto)
        {
            return "Renovação Cartão " + ResolveGatewayName(contexto) + " dia " + TodayText();
        }

        private static string BuildCardNoMovementSubject(string contexto)
        {
            return "Renovação Cartão " + ResolveGatewayName(contexto) + " sem movimentação dia " + TodayText();
        }

        private static string BuildRecurringCardSubject(string titulo, string contexto)
        {
            return "Renovação Cartão " + ResolveGatewayName(contexto) + " para análise dia " + TodayText();
        }

        /// <summary>
        /// An item that passes here fails every condition of IsInvestigationSummaryItem, so a
        /// single settlement never appears in both the confirmed and the analysis e-mails.
        /// Settlements applied to the next installment are left to the duplicate report.
        /// </summary>
        private static bool IsConfirmedPaymentSummaryItem(PaymentSettlementResult item)
        {
            return item != null
                && item.Success
                && item.PaymentConfirmed
                && !item.DuplicateStatus
                && !item.AppliedToNextInstallment
                && !item.DuplicatePaymentWithoutTarget
                && !item.GatewayPaymentForAlreadySettledConta
                && !item.ShouldSkipGatewayAnalysisEmail;
        }

        /// <summary>
        /// Requires a successful, confirmed settlement that was applied to the next installment;
        /// the other flags are not checked.
        /// </summary>
        private static bool IsDuplicate2xSummaryItem(PaymentSettlementResult item)
        {
            return item != null
                && item.Success
                && item.PaymentConfirmed
                && item.AppliedToNextInstallment;
        }

        /// <summary>
        /// Takes any settlement that failed, is unconfirmed, or carries one of the duplicate or
        /// already-settled flags, unless it is marked to be left out of analysis e-mails.
        /// </summary>
        private static bool IsInvestigationSummaryItem(PaymentSettlementResult item)
        {
            return item != null
                && !item.ShouldSkipGatewayAnalysisEmail
                && (item.GatewayPaymentForAlreadySettledConta
                    || item.DuplicateStatus
                    || item.DuplicatePaymentWithoutTarget
                    || !item.Success
                    || !item.PaymentConfirmed);
        }

        /// <summary>
        /// The first matching check decides the label. For example, an item that is both
        /// DuplicateStatus and AppliedToNextInstallment is labeled "Duplicado já processado". Null
        /// or failed items come first, whatever their other flags.
        /// </summary>
        private static string ResolveInvestigationCategory(PaymentSettlementResult item)
        {
            if (item == null || !item.Success)
                return "Falha de conciliação";
            if (item.DuplicateStatus)
                return "Duplicado já processado";
            if (item.AppliedToNextInstallment)
                return "Duplicado aplicado em próxima parcela";
            if (item.GatewayPaymentForAlreadySettledConta)
                return "Conta já quitada antes do gateway";
            if (item.DuplicatePaymentWithoutTarget)
                return "Duplicado sem próxima parcela";
            if (!item.PaymentConfirmed)
                return "Não quitado";
            return "Analisar";
        }

        /// <summary>
        /// Prefers the item's own message, except for the no-target and next-installment cases,
        /// which always use fixed text. The order differs from ResolveInvestigationCategory: the
        /// already-settled check comes before the next-installment check here.
        /// </summary>
        private static string ResolvePaymentStatus(PaymentSettlementResult item)
        {
            if (item == null)
                return "Falha de conciliação";
            if (!item.Success)
                return FirstNotEmpty(item.Message, "Falha de conciliação");
            if (item.DuplicateStatus)
                return FirstNotEmpty(item.Message, "Duplicado já processado");
            if (item?.GatewayPaymentForAlreadySettledConta == true)
                return FirstNotEmpty(item.Message, "Conta já estava quitada antes do recebimento pelo gateway");
            if (item?.DuplicatePaymentWithoutTarget == true)
                return "Sem próxima parcela em aberto";
            if (item?.AppliedToNextInstallment == true)
                return "Baixa na próxima parcela";
            if (!item.PaymentConfirmed)
                return FirstNotEmpty(item.Message, "Não quitado");
            return FirstNotEmpty(item?.Message, "Pagamento confirmado");
        }

        /// <summary>
        /// Returns the first positive amount from the chain. For example, with AppliedAmount 0, the
        /// applied account's returned value 0 and the matched account's returned value 150, the
        /// result is 150. If every source is zero or missing, the result is 0.
        /// </summary>
        private static decimal ResolveSettlementAmount(PaymentSettlementResult item)
        {
            if (item == null)
                return 0m;
            if (item.AppliedAmount > 0)
                return item.AppliedAmount;
            if (item.AppliedConta?.ValorRecebidoRetorno > 0)
                return item.AppliedConta.ValorRecebidoRetorno;
            if (item.MatchedConta?.ValorRecebidoRetorno > 0)
                return item.MatchedConta.ValorRecebidoRetorno;
            if (item.AppliedConta?.Valor > 0)
                return item.AppliedConta.Valor;
            if (item.MatchedConta?.Valor > 0)
                return item.MatchedConta.Valor;
            if (item.Boleto?.ValorDocumento.HasValue == true && item.Boleto.ValorDocumento.Value > 0)
                return item.Boleto.ValorDocumento.Value;
            return 0m;
        }

        private static string ResolveShortHash(string hash)
        {
            var value = hash?.Trim();
            if (string.IsNullOrWhiteSpace(value))
                return "--";
            return value.Length > 12 ? value.Substring(0, 12) : value;
        }

        /// <summary>
        /// Produces a complete standalone HTML document with a fixed 600-pixel layout, instead of
        /// going through the shared EnviarEmail layout. Short fields are written inline; hash, file
        /// paths and message use the truncated multiline form.
        /// </summary>
        private static string BuildProcessedFileAlertHtml(string contexto, FinanceiroArquivoProcessadoAlerta item)
        {
            var sb = new StringBuilder();
            var titulo = "Arquivo " + ResolveGatewayName(contexto) + " já processado";
            sb.Append("<!DOCTYPE html><html lang='pt-BR' xmlns='http://www.w3.org/1999/xhtml'><head>");
            sb.Append("<meta http-equiv='Content-Type' content='text/html; charset=UTF-8' />");
            sb.Append("<meta name='viewport' content='width=device-width, initial-scale=1.0' />");
            sb.Append("<meta name='x-apple-disable-message-reformatting' />");
            sb.Append("<title>ValbeVo | ");
            sb.Append(Encode(titulo));
            sb.Append("</title>");
            // The conditional comment hides the web-font import from Outlook's Word-based
            // renderer, which then uses the Arial fallback in the font stacks.
            sb.Append("<!--[if !mso]><!--><style type='text/css'>@import url('https://fonts.googleapis.com/css2?family=Fira+Sans:wght@400;500;600;700&display=swap');</style><!--<![endif]-->");
            sb.Append("</head><body style='margin:0;padding:0;background-color:#F0F0F0;-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%;'>");
            sb.Append("<table role='presentation' width='100%' cellspacing='0' cellpadding='0' border='0' bgcolor='#F0F0F0' style='background-color:#F0F0F0;mso-table-lspace:0pt;mso-table-rspace:0pt;'>");
            sb.Append("<tr><td align='center' style='padding:20px 10px;'>");
            sb.Append("<table role='presentation' width='600' cellspacing='0' cellpadding='0' border='0' align='center' style='width:600px;max-width:600px;mso-table-lspace:0pt;mso-table-rspace:0pt;border-collapse:collapse;'>");
            sb.Append("<tr><td bgcolor='#FFFFFF' align='center' style='background-color:#FFFFFF;padding:30px 20px;text-align:center;'>");
            sb.Append("<table role='presentation' width='100%' cellspacing='0' cellpadding='0' border='0' style='border-collapse:collapse;'><tr><td align='center' style='padding:0 0 30px 0;'>");
            sb.Append("<img src='https://www.empresa.example/assets/images/logo/logo-2.webp' alt='Logo ValbeVo' border='0' style='display:block;width:100%;max-width:400px;height:auto;outline:none;text-decoration:none;-ms-interpolation-mode:bicubic;' />");
            sb.Append("</td></tr></table>");
            sb.Append("<table role='presentation' width='520' cellspacing='0' cellpadding='0' border='0' align='center' style='width:520px;max-width:520px;margin:0 auto;border-collapse:collapse;'>");
            sb.Append("<tr><td align='center' style='font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:28px;line-height:34px;color:#000000;font-weight:700;padding:0 0 10px 0;'>");
            sb.Append(Encode(titulo));
            sb.Append("</td></tr>");
            sb.Append("<tr><td align='center' style='font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#666666;padding:0 0 20px 0;'>O retorno bancário foi identificado como repetido, arquivado sem leitura das liquidações e sem nova baixa.</td></tr>");
            sb.Append("</table>");
            sb.Append("<table role='presentation' width='520' cellspacing='0' cellpadding='0' border='0' align='center' style='width:520px;max-width:520px;margin:0 auto 18px auto;border-collapse:separate;background-color:#F9FAFC;border:1px solid #EAF0F6;border-radius:8px;'>");
            sb.Append("<tr><td style='padding:18px 20px 14px 20px;text-align:left;'>");
            sb.Append("<p style='margin:0 0 12px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:16px;line-height:22px;color:#222222;font-weight:700;'>Dados do arquivo recebido</p>");
            sb.Append("<p style='margin:0 0 12px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#555555;'>Segue abaixo o retorno repetido identificado pelo Console Financeiro.</p>");
            AppendProcessedFileLine(sb, "Contexto", contexto);
            AppendProcessedFileLine(sb, "Conta bancária", FormatId(item?.ContaBancariaID));
            AppendProcessedFileLine(sb, "Arquivo recebido", item?.NomeRecebido);
            AppendProcessedFileLine(sb, "Nome lógico", item?.NomeLogico);
            AppendProcessedFileLine(sb, "Data principal do header", FormatDate(item?.DataHeaderPrincipal));
            AppendProcessedFileLine(sb, "Data do retorno", FormatDate(item?.DataHeaderArquivo));
            AppendProcessedFileLine(sb, "Sequencial", item?.NumeroSequencial);
            AppendProcessedFileLine(sb, "Hash", item?.HashSha256, true);
            AppendProcessedFileLine(sb, "Arquivo original processado", item?.ArquivoOriginalProcessado, true);
            AppendProcessedFileLine(sb, "Arquivo duplicado arquivado", item?.ArquivoDuplicadoArquivado, true);
            AppendProcessedFileLine(sb, "Mensagem", item?.Mensagem, true);
            sb.Append("</td></tr></table>");
            sb.Append("</td></tr></table>");
            sb.Append("<table role='presentation' width='600' cellspacing='0' cellpadding='0' border='0' align='center' style='width:600px;max-width:600px;mso-table-lspace:0pt;mso-table-rspace:0pt;border-collapse:collapse;'>");
            sb.Append("<tr><td align='center' style='padding:7px 20px 0 20px;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:19px;color:#BBBBBB;'>ValbeVo. Todos os direitos reservados.</td></tr>");
            sb.Append("<tr><td align='center' style='padding:0 20px 10px 20px;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:19px;color:#BBBBBB;'>Este e-mail foi enviado automaticamente, sem necessidade de ser respondido.</td></tr>");
            sb.Append("</table></td></tr></table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one bullet line. The label is encoded with Encode, so a blank label shows as
        /// "--". Short values stay on the label's line with soft break points; long values start on
        /// a new line, shortened and split into fixed-width lines.
        /// </summary>
        private static void AppendProcessedFileLine(StringBuilder sb, string label, string value, bool longValue = false)
        {
            sb.Append("<p style='margin:0 0 7px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#333333;word-break:break-word;overflow-wrap:anywhere;'>");
            sb.Append("<strong>&bull;</strong> ");
            sb.Append(Encode(label));
            sb.Append(longValue ? ":<br /><strong style='display:block;padding-left:13px;font-weight:700;word-break:break-word;overflow-wrap:anywhere;'>" : ": <strong style='font-weight:700;word-break:break-word;overflow-wrap:anywhere;'>");
            sb.Append(longValue ? EncodeLimitedMultiline(value) : EncodeWithBreaks(value));
            sb.Append("</strong></p>");
        }

        /// <summary>
        /// Encoding happens before inserting &lt;wbr&gt;, so the tags stay markup instead of being
        /// escaped. "a/b.txt" becomes "a/&lt;wbr&gt;b.&lt;wbr&gt;txt", which lets mail clients wrap
        /// long names at separators.
        /// </summary>
        private static string EncodeWithBreaks(string value)
        {
            return Encode(value)
                .Replace("\\", "\\<wbr>")
                .Replace("/", "/<wbr>")
                .Replace("_", "_<wbr>")
                .Replace(".", ".<wbr>")
                .Replace("-", "-<wbr>");
        }

        /// <summary>
        /// A blank value becomes "--". Known path roots are compacted, the result is capped at 180
        /// characters with a middle ellipsis, then split into 44-character lines. Each line is
        /// encoded separately after splitting, so an entity such as &amp;amp; is never cut in half,
        /// and the &lt;br /&gt; joins stay markup.
        /// </summary>
        private static string EncodeLimitedMultiline(string value)
        {
            var limited = LimitMiddle(CompactKnownPathRoots(string.IsNullOrWhiteSpace(value) ? "--" : value.Trim()), EmailLongValueMaxChars);
            return string.Join("<br />", SplitFixedLength(limited, EmailLongValueLineChars).Select(WebUtility.HtmlEncode));
        }

        /// <summary>
        /// Replaces each path prefix that ends with the marker by "...\". For example,
        /// "C:\app\FilesPrivate\Boletos\Retornos\x.ret" becomes "...\x.ret". The loop handles
        /// several paths in one message and copies the text between them unchanged.
        /// </summary>
        private static string CompactKnownPathRoots(string value)
        {
            var text = value ?? string.Empty;
            var marker = "FilesPrivate\\Boletos\\Retornos\\";
            var searchFrom = 0;
            var result = new StringBuilder();
            while (searchFrom < text.Length)
            {
                var markerIndex = text.IndexOf(marker, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    result.Append(text.Substring(searchFrom));
                    break;
                }

                // Clamping to searchFrom keeps the cut from reaching back into text already
                // written after the previous marker.
                var tokenStart = Math.Max(searchFrom, FindPathTokenStart(text, markerIndex));
                result.Append(text.Substring(searchFrom, tokenStart - searchFrom));
                result.Append("...\\");
                // Resuming after the marker guarantees progress, so the loop ends even when
                // markers follow each other directly.
                searchFrom = markerIndex + marker.Length;
            }

            return result.ToString();
        }

        /// <summary>
        /// Walks back from the marker to the first character after whitespace, a quote, '(' or '[',
        /// which is where the path token starts. Returns 0 if the path begins the text.
        /// </summary>
        private static int FindPathTokenStart(string text, int markerIndex)
        {
            var start = markerIndex;
            while (start > 0)
            {
                var previous = text[start - 1];
                if (char.IsWhiteSpace(previous) || previous == '"' || previous == '\'' || previous == '(' || previous == '[')
                    break;
                start--;
            }
            return start;
        }

        /// <summary>
        /// Text within the limit is returned unchanged. Longer text keeps a head of max(20,
        /// maxChars/4) characters and a tail of max(20, maxChars − head − 5) characters around "
        /// ... ". With 180 on a 300-character value, that is the first 45 and the last 130
        /// characters.
        /// </summary>
        private static string LimitMiddle(string value, int maxChars)
        {
            var text = value ?? string.Empty;
            if (text.Length <= maxChars)
                return text;

            var prefixChars = Math.Max(20, maxChars / 4);
            var suffixChars = Math.Max(20, maxChars - prefixChars - 5);
            return text.Substring(0, prefixChars) + " ... " + text.Substring(text.Length - suffixChars);
        }

        /// <summary>
        /// Empty text yields a single "--" line. Otherwise the text is cut into pieces of lineChars
        /// characters, with a shorter last piece: 100 characters at 44 give 44, 44 and 12.
        /// </summary>
        private static IEnumerable<string> SplitFixedLength(string value, int lineChars)
        {
            var text = value ?? string.Empty;
            if (text.Length == 0)
            {
                yield return "--";
                yield break;
            }

            for (var index = 0; index < text.Length; index += lineChars)
                yield return text.Substring(index, Math.Min(lineChars, text.Length - index));
        }

        /// <summary>
        /// Receivable ID used for sorting. The applied account is preferred, and int.MaxValue
        /// pushes rows with no account to the end.
        /// </summary>
        private static int ResolveContaReceberId(PaymentSettlementResult item)
        {
            return item?.AppliedConta?.ContaReceberID ?? item?.MatchedConta?.ContaReceberID ?? int.MaxValue;
        }

        /// <summary>
        /// Sort key and last-resort name for recurring items; ?? means an empty legal name is used
        /// as it is, without falling back.
        /// </summary>
        private static string ResolveRecurringCliente(FinanceiroRecurringResumoItem item)
        {
            return item?.Pessoa?.RazaoSocial ?? item?.Pessoa?.NomeFantasia ?? "--";
        }

        /// <summary>
        /// Two-column label/value table. A line is skipped only when both sides are blank; if just
        /// one side is blank, Encode shows "--" there.
        /// </summary>
        private static string BuildResumoHtml(params (string Label, string Value)[] linhas)
        {
            var sb = new StringBuilder();
            sb.Append("<table role='presentation' width='100%' cellspacing='0' cellpadding='0' border='0' style='border-collapse:collapse;'>");
            foreach (var linha in linhas ?? Array.Empty<(string Label, string Value)>())
            {
                if (string.IsNullOrWhiteSpace(linha.Label) && string.IsNullOrWhiteSpace(linha.Value))
                    continue;

                sb.Append("<tr>");
                sb.Append("<td style='padding:7px 10px 7px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:13px;line-height:19px;color:#333333;font-weight:600;vertical-align:top;'>");
                sb.Append(Encode(linha.Label));
                sb.Append("</td>");
                sb.Append("<td align='right' style='padding:7px 0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:13px;line-height:19px;color:#666666;vertical-align:top;'>");
                sb.Append(Encode(linha.Value));
                sb.Append("</td>");
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// The headers decide the column count: extra cells in a row are ignored, and missing ones
        /// render empty through GetCell. Null rows are dropped. With no headers or no rows, a
        /// single "Nenhum item para exibir." paragraph is returned instead of a table.
        /// </summary>
        private static string BuildTableHtml(IEnumerable<string> headers, IEnumerable<string[]> rows)
        {
            var headerList = (headers ?? Enumerable.Empty<string>()).ToList();
            var rowList = (rows ?? Enumerable.Empty<string[]>()).Where(row => row != null).ToList();
            if (!headerList.Any() || !rowList.Any())
                return "<p style='margin:0;font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;'>Nenhum item para exibir.</p>";

            var sb = new StringBuilder();
            sb.Append("<table role='presentation' width='100%' cellspacing='0' cellpadding='0' border='0' style='width:100%;border-collapse:separate;border-spacing:0;table-layout:auto;background-color:#FFFFFF;border:1px solid #DDE7F1;border-radius:8px;'>");
            sb.Append("<thead><tr>");
            for (var i = 0; i < headerList.Count; i++)
            {
                var header = headerList[i];
                var align = ResolveTableColumnAlign(header);
                // The last column gets no right border, so it does not double the outer table
                // border; the last row likewise drops its bottom border.
                var borderRight = i == headerList.Count - 1 ? "0" : "1px solid #DDE7F1";
                sb.Append("<th style='border:0;border-right:");
                sb.Append(borderRight);
                sb.Append(";border-bottom:1px solid #DDE7F1;padding:7px 8px;text-align:");
                sb.Append(align);
                sb.Append(";font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:10px;line-height:14px;color:#17324D;font-weight:700;background-color:#F4F7FB;vertical-align:middle;white-space:nowrap;'>");
                sb.Append(Encode(FormatTableHeader(header)));
                sb.Append("</th>");
            }
            sb.Append("</tr></thead><tbody>");
            for (var rowIndex = 0; rowIndex < rowList.Count; rowIndex++)
            {
                var row = rowList[rowIndex];
                // Rows alternate between two background colours, starting with white at index 0.
                var background = rowIndex % 2 == 0 ? "#FFFFFF" : "#FBFCFE";
                var borderBottom = rowIndex == rowList.Count - 1 ? "0" : "1px solid #E7EEF6";
                sb.Append("<tr>");
                for (var cell = 0; cell < headerList.Count; cell++)
                {
                    // Alignment is computed from the header text, so each cell lines up with its
                    // header.
                    var align = ResolveTableColumnAlign(headerList[cell]);
                    var borderRight = cell == headerList.Count - 1 ? "0" : "1px solid #E7EEF6";
                    sb.Append("<td style='border:0;border-right:");
                    sb.Append(borderRight);
                    sb.Append(";border-bottom:");
                    sb.Append(borderBottom);
                    sb.Append(";padding:7px 8px;text-align:");
                    sb.Append(align);
                    sb.Append(";font-family:\"Fira Sans\",Arial,Helvetica,sans-serif;font-size:10px;line-height:15px;color:#334155;background-color:");
                    sb.Append(background);
                    sb.Append(";vertical-align:middle;white-space:nowrap;'>");
                    sb.Append(EncodeTableCell(GetCell(row, cell)));
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</tbody></table>");
            return sb.ToString();
        }

        private static string FormatCurrency(decimal value)
        {
            // C2 with pt-BR gives the real symbol, '.' for thousands and ',' for decimals, and
            // negative amounts keep the culture's negative pattern.
            return value.ToString("C2", PtBr);
        }

        private static string FormatId(long? value)
        {
            // Null, zero and negative IDs all show as "--". Positive IDs are formatted without a
            // thousands separator, because ToString without a format specifier uses the general
            // format.
            return value.HasValue && value.Value > 0 ? value.Value.ToString(PtBr) : "--";
        }

        private static string FormatId(int? value)
        {
            return value.HasValue && value.Value > 0 ? value.Value.ToString(PtBr) : "--";
        }

        private static string FormatDate(DateTime? value)
        {
            // Null dates show as "--"; the actual date format comes from EmailDateFormatter.
            return EmailDateFormatter.FormatDate(value, "--");
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed; FirstNotEmpty(" ", " ab
        /// ") returns "ab". When none qualify, it returns "--", which is itself non-blank, so
        /// callers can pass the result on without another check.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            foreach (var value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "--";
        }

        private static string FormatCidadeUf(FinanceiroInadimplenteItem item)
        {
            var cidade = item?.CidadeSacado?.Trim();
            var uf = item?.EstadoSacado?.Trim();
            if (string.IsNullOrWhiteSpace(cidade) && string.IsNullOrWhiteSpace(uf))
                return "--";
            if (string.IsNullOrWhiteSpace(cidade))
                return uf;
            if (string.IsNullOrWhiteSpace(uf))
                return cidade;
            return cidade + "/" + uf;
        }

        /// <summary>
        /// The real due date takes priority; the billet due date is used only when the real one is
        /// missing or cannot be parsed.
        /// </summary>
        private static DateTime? ResolveDataVencimento(FinanceiroInadimplenteItem item)
        {
            return ParseDate(item?.DataVencimentoReal) ?? ParseDate(item?.VencimentoDoBoleto);
        }

        /// <summary>
        /// Tries the listed day-first and ISO formats first, then a general pt-BR parse, and keeps
        /// only the date part. Text that neither attempt can read gives null, so callers can sort
        /// it last.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var formatos = new[] { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" };
            if (DateTime.TryParseExact(text, formatos, PtBr, DateTimeStyles.AllowWhiteSpaces, out var parsed))
                return parsed.Date;
            if (DateTime.TryParse(text, PtBr, DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed.Date;
            return null;
        }

        /// <summary>
        /// Out-of-range indexes and blank cells both give an empty string, so short rows render as
        /// empty cells instead of throwing.
        /// </summary>
        private static string GetCell(string[] row, int index)
        {
            return row == null || index < 0 || index >= row.Length || string.IsNullOrWhiteSpace(row[index])
                ? string.Empty
                : row[index];
        }

        /// <summary>
        /// Text-like columns are left-aligned and all others centred. Accents are stripped, the
        /// text is upper-cased and spaces become underscores before comparing, so "Razão_Social"
        /// and "Razao Social" both match RAZAO_SOCIAL.
        /// </summary>
        private static string ResolveTableColumnAlign(string header)
        {
            var normalized = RemoveDiacritics(header ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "_");
            return normalized == "CNPJ"
                || normalized == "RAZAO_SOCIAL"
                || normalized == "NOME_FANTASIA"
                || normalized == "CLIENTE"
                || normalized == "MOTIVO"
                || normalized == "DETALHE"
                || normalized == "SITUACAO"
                || normalized == "ARQUIVO_RECEBIDO"
                || normalized == "ARQUIVO_ORIGINAL"
                || normalized == "ARQUIVO_DUPLICADO"
                || normalized == "RESPOSTA_DE_CONTATO"
                || normalized == "MENSAGEM"
                ? "left"
                : "center";
        }

        private static string FormatTableHeader(string header)
        {
            // Underscores in header names become spaces for display only; alignment still uses the
            // underscore form.
            return string.IsNullOrWhiteSpace(header) ? string.Empty : header.Trim().Replace("_", " ");
        }

        private static string RemoveDiacritics(string text)
        {
            // Decomposing to FormD separates letters from their accents; dropping non-spacing
            // marks and recomposing turns "Situação" into "Situacao".
            var normalized = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string Encode(string value)
        {
            // Blank values become "--" before encoding. Labels and headings use this, while table
            // cells use EncodeTableCell, which leaves them empty.
            return WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(value) ? "--" : value.Trim());
        }

        private static string EncodeTableCell(string value)
        {
            // Blank cells stay empty here instead of showing "--", so "--" in a table comes from
            // the helpers that built the row.
            return WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim());
        }

        private static async Task EnviarResumoOperacionalAsync(string assunto, string titulo, string html)
        {
            // The mail helper returns text instead of a boolean. Any answer other than "true",
            // ignoring case, is thrown as the exception message, so the task returned to the Send
            // caller faults.
            var resultado = await EnviarEmail.EnviarSemAnexoSemOcultoComLayoutPadraoAsync(DestinatariosOperacionais, assunto, titulo, html);
            if (!string.Equals(resultado, "true", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(resultado);
        }

        private static async Task EnviarArquivoProcessadoOperacionalAsync(string assunto, string html)
        {
            // Sends without the standard layout because the alert HTML is already a full document;
            // failures are handled the same way as in the summary sender.
            var resultado = await EnviarEmail.EnviarSemAnexoSemOcultoAsync(DestinatariosOperacionais, assunto, html);
            if (!string.Equals(resultado, "true", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(resultado);
        }
    }
}
