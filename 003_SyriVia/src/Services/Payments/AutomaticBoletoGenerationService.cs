/*
 * Selects open boleto receivables, splits them between TorveDor gateway batches and a single
 * Bradesco online-registration account, generates a boleto for each and can email it. ExecuteAsync
 * filters and sorts the candidates, caps them by the requested count, routes overdue items and a
 * rounded-up quarter of the rest to TorveDor and the remainder to Bradesco, then runs the batches
 * in sequence. Each receivable goes through ProcessContaAsync, which rereads it and its latest
 * boleto before and after building the request and skips it if anything changed since selection.
 * Emails start as background tasks limited by a shared semaphore and are awaited at the end. Every
 * outcome is recorded on one AutomaticBoletoGenerationResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Billet;
using SyriVia.Services.Billet;

namespace SyriVia.Services.Payments
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    public sealed class AutomaticBoletoGenerationService
    {
        /// <summary>
        /// The semaphore's initial and maximum count, so at most this many billet emails are sent
        /// at the same time.
        /// </summary>
        internal const int BilletEmailMaxConcurrency = 5;
        private readonly UsuarioBO _usuario;
        /// <summary>
        /// Optional category-and-message sink; when it is null, Log does nothing.
        /// </summary>
        private readonly Action<string, string> _log;
        private readonly BoletoGenerationService _generationService;
        private readonly BoletoGenerationRequestFactory _requestFactory;
        private readonly BoletoEmailService _emailService;
        private readonly TorveDorContaBancariaConfigService _torveDorConfigService;
        private readonly SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber _contasReceberDb;
        private readonly SyriVia.Classes.AcessoBanco.Financeiro.Boletos _boletosDb;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.Pessoas _pessoasDb;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.Empresas _empresasDb;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.GatewayPagamentos _gatewayPagamentosDb;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.ContasBancarias _contasBancariasDb;

        public AutomaticBoletoGenerationService(UsuarioBO usuario, Action<string, string> log = null)
        {
            // A user is required here; it scopes every data-access object and is passed into each
            // generation call.
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
            _log = log;
            _generationService = new BoletoGenerationService(log);
            _requestFactory = new BoletoGenerationRequestFactory(usuario);
            _emailService = new BoletoEmailService(usuario);
            _torveDorConfigService = new TorveDorContaBancariaConfigService(null);
            _contasReceberDb = new SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber(usuario);
            _boletosDb = new SyriVia.Classes.AcessoBanco.Financeiro.Boletos(usuario);
            _pessoasDb = new SyriVia.Classes.AcessoBanco.Cadastros.Pessoas(usuario);
            _empresasDb = new SyriVia.Classes.AcessoBanco.Cadastros.Empresas(usuario);
            _gatewayPagamentosDb = new SyriVia.Classes.AcessoBanco.Cadastros.GatewayPagamentos(usuario);
            _contasBancariasDb = new SyriVia.Classes.AcessoBanco.Cadastros.ContasBancarias(usuario);
        }

        public async Task<AutomaticBoletoGenerationResult> ExecuteAsync(
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            bool somenteBradesco = false,
            int? quantidadeBoletos = null,
            bool enviarEmails = true,
            IEnumerable<int> contasReceberIds = null,
            DateTime? dataReferencia = null)
        {
            // The reference date defaults to today. Items due before it count as overdue.
            DateTime hoje = (dataReferencia ?? DateTime.Today).Date;
            AutomaticBoletoGenerationResult resultado = new AutomaticBoletoGenerationResult
            {
                ModoExecucao = somenteBradesco ? "Somente Bradesco" : "Distribuição padrão",
                QuantidadeSolicitada = quantidadeBoletos,
                Periodo = BuildPeriodo(dateFrom, dateTo, hoje)
            };
            bool deveRestaurarTorveDor = false;
            // Optional id filter. Null means no filter, while a list that is empty or holds only
            // non-positive ids selects nothing.
            HashSet<int> contasSelecionadas = contasReceberIds == null
                ? null
                : new HashSet<int>(contasReceberIds.Where(id => id > 0));
            Stopwatch totalWatch = Stopwatch.StartNew();
            List<Task> emailTasks = new List<Task>();
            // Shared by every email task of the run and disposed only after all of them have
            // finished.
            SemaphoreSlim emailSemaphore = new SemaphoreSlim(
                BilletEmailMaxConcurrency,
                BilletEmailMaxConcurrency);

            try
            {
                Stopwatch selectionWatch = Stopwatch.StartNew();
                // Candidates from the data layer are rechecked in memory and sorted by due date,
                // person and id. That order decides which items the quantity cap keeps and which
                // fall into each split below.
                List<ContasReceber> elegiveis = (_contasReceberDb.SelectAutomaticBoletoGenerationCandidates(
                        dateFrom,
                        dateTo,
                        hoje)
                    ?? new List<ContasReceber>())
                    .Where(item => IsEligibleInMemory(item)
                        && (contasSelecionadas == null || contasSelecionadas.Contains(item.ContaReceberID)))
                    .OrderBy(item => item.DataVencimento)
                    .ThenBy(item => item.PessoaID)
                    .ThenBy(item => item.ContaReceberID)
                    .ToList();

                // TotalElegivel is counted before the cap and TotalSelecionado after it.
                resultado.TotalElegivel = elegiveis.Count;
                Log("BOLETOS/TEMPO", $"Seleção concluída em {FormatElapsed(selectionWatch.Elapsed)}. Total elegível: {resultado.TotalElegivel}.");

                if (quantidadeBoletos.HasValue)
                {
                    // Keeps the earliest-due items; 0 selects nothing.
                    elegiveis = elegiveis.Take(quantidadeBoletos.Value).ToList();
                }

                resultado.TotalSelecionado = elegiveis.Count;
                Log("BOLETOS", $"Modo: {resultado.ModoExecucao}; solicitados: {resultado.QuantidadeSolicitada?.ToString() ?? "todos"}; selecionados: {resultado.TotalSelecionado}.");

                // Overdue items (due before the reference date) all go to TorveDor; in
                // Bradesco-only mode nothing is overdue-routed and everything goes to Bradesco.
                List<ContasReceber> inadimplentes = somenteBradesco
                    ? new List<ContasReceber>()
                    : elegiveis.Where(item => item.DataVencimento.Date < hoje).ToList();
                List<ContasReceber> restantes = somenteBradesco
                    ? elegiveis.ToList()
                    : elegiveis.Where(item => item.DataVencimento.Date >= hoje).ToList();

                // A quarter of the non-overdue items, rounded up, go to TorveDor; the rest to
                // Bradesco. Because the list is sorted by due date, the earliest-due items take
                // the TorveDor share.
                int qtdTorveDor = somenteBradesco ? 0 : CalculateTorveDorDistributionCount(restantes.Count);
                List<ContasReceber> torveDorDistribuido = restantes.Take(qtdTorveDor).ToList();
                List<ContasReceber> bradesco = restantes.Skip(qtdTorveDor).ToList();

                resultado.TotalInadimplenteTorveDor = inadimplentes.Count;
                resultado.TotalTorveDorDistribuido = torveDorDistribuido.Count;
                resultado.TotalBradesco = bradesco.Count;

                Log("BOLETOS", $"Inadimplentes TorveDor: {resultado.TotalInadimplenteTorveDor}; TorveDor 25%: {resultado.TotalTorveDorDistribuido}; Bradesco: {resultado.TotalBradesco}.");

                // The gateway is resolved only when some item is routed to TorveDor.
                GatewayPagamentos gatewayTorveDor = null;
                if (inadimplentes.Any() || torveDorDistribuido.Any())
                {
                    try
                    {
                        gatewayTorveDor = ResolveTorveDorGateway();
                    }
                    catch (Exception ex)
                    {
                        // Without a gateway no TorveDor item can be generated, so every planned
                        // item is recorded as failed under the origin it would have had, using the
                        // same three-way split as the normal path so the reported origins match.
                        // The lists are then cleared so the processing step below does nothing.
                        RegisterFailedItems(resultado, inadimplentes, "TorveDor - Santander SYNC", ex.Message);
                        List<List<ContasReceber>> partes = SplitIntoThree(torveDorDistribuido);
                        RegisterFailedItems(resultado, partes[0], "TorveDor - Santander SYNC", ex.Message);
                        RegisterFailedItems(resultado, partes[1], "TorveDor - Santander BOELETONOW", ex.Message);
                        RegisterFailedItems(resultado, partes[2], "TorveDor - Bradesco BOELETONOW", ex.Message);
                        inadimplentes.Clear();
                        torveDorDistribuido.Clear();
                    }
                }

                // The TorveDor steps rewrite a shared account configuration per batch; the
                // finally restores the default even if a batch throws, so later runs and other
                // users do not inherit the last account used. It only runs when a batch was
                // actually started.
                try
                {
                    Stopwatch torveDorWatch = Stopwatch.StartNew();
                    if (gatewayTorveDor != null && inadimplentes.Any())
                    {
                        // The flag is set before each batch call, so a throw inside the batch
                        // still triggers the restore in the finally.
                        deveRestaurarTorveDor = true;
                        await ProcessTorveDorBatchAsync(resultado, inadimplentes, gatewayTorveDor, TorveDorContaBancariaConfigService.SantanderSync, "TorveDor - Santander SYNC", enviarEmails, emailSemaphore, emailTasks);
                    }

                    if (gatewayTorveDor != null && torveDorDistribuido.Any())
                    {
                        deveRestaurarTorveDor = true;
                        // The thirds are taken in sort order, earliest first, and each is
                        // generated under its own account configuration.
                        List<List<ContasReceber>> partes = SplitIntoThree(torveDorDistribuido);
                        await ProcessTorveDorBatchAsync(resultado, partes[0], gatewayTorveDor, TorveDorContaBancariaConfigService.SantanderSync, "TorveDor - Santander SYNC", enviarEmails, emailSemaphore, emailTasks);
                        await ProcessTorveDorBatchAsync(resultado, partes[1], gatewayTorveDor, TorveDorContaBancariaConfigService.SantanderTorveDor, "TorveDor - Santander BOELETONOW", enviarEmails, emailSemaphore, emailTasks);
                        await ProcessTorveDorBatchAsync(resultado, partes[2], gatewayTorveDor, TorveDorContaBancariaConfigService.BradescoTorveDor, "TorveDor - Bradesco BOELETONOW", enviarEmails, emailSemaphore, emailTasks);
                    }

                    Log("BOLETOS/TEMPO", "Etapa TorveDor concluída em " + FormatElapsed(torveDorWatch.Elapsed) + ".");
                }
                finally
                {
                    if (deveRestaurarTorveDor)
                    {
                        try
                        {
                            _torveDorConfigService.RestoreDefault();
                            Log("BOLETOS", "Configuração TorveDor restaurada para 2002 - Santander SYNC.");
                        }
                        catch (Exception ex)
                        {
                            // A failed restore is only recorded as an error; the Bradesco step
                            // still runs afterward.
                            RegisterError(resultado, "Falha ao restaurar configContaBancaria.json para Santander SYNC: " + ex.Message);
                        }
                    }
                }

                // The Bradesco account is resolved only when there is Bradesco work. A lookup
                // failure marks every Bradesco item failed and empties the list, so nothing is
                // generated.
                if (bradesco.Any())
                {
                    ContasBancarias contaBradesco = null;
                    try
                    {
                        contaBradesco = ResolveBradescoConta();
                    }
                    catch (Exception ex)
                    {
                        RegisterFailedItems(resultado, bradesco, "Bradesco", ex.Message);
                        bradesco.Clear();
                    }

                    if (contaBradesco != null && bradesco.Any())
                    {
                        Stopwatch bradescoWatch = Stopwatch.StartNew();
                        await ProcessBradescoBatchAsync(resultado, bradesco, contaBradesco, enviarEmails, emailSemaphore, emailTasks);
                        Log("BOLETOS/TEMPO", "Etapa Bradesco concluída em " + FormatElapsed(bradescoWatch.Elapsed) + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected error stops the remaining steps. Selected receivables that never
                // got an item then show up as not processed.
                RegisterError(resultado, ex.Message);
            }
            finally
            {
                Stopwatch emailWaitWatch = Stopwatch.StartNew();
                if (emailTasks.Any())
                {
                    Log("BOLETOS/EMAIL", $"Aguardando a conclusão de {emailTasks.Count} e-mails com até {BilletEmailMaxConcurrency} envios simultâneos.");
                }
                // Awaited even after an error, so the email fields on each item are final before
                // Success and the message are computed.
                await Task.WhenAll(emailTasks).ConfigureAwait(false);
                Log("BOLETOS/TEMPO", "Espera final dos e-mails concluída em " + FormatElapsed(emailWaitWatch.Elapsed) + ".");
                // Success needs no errors, no unprocessed selections and reconciled totals. Unsent
                // emails do not affect it but do change the wording of the message.
                resultado.Success = !resultado.Errors.Any() && resultado.TotalNaoProcessado == 0 && resultado.TotaisReconciliados;
                resultado.Message = BuildResultMessage(resultado);
                Log("BOLETOS/TEMPO", $"Execução concluída em {FormatElapsed(totalWatch.Elapsed)}. Gerados: {resultado.TotalGerado}; ignorados: {resultado.TotalIgnorado}; falhas: {resultado.TotalFalhaGeracao}; não processados: {resultado.TotalNaoProcessado}; e-mails não enviados: {resultado.TotalEmailNaoEnviado}.");
                emailSemaphore.Dispose();
            }

            return resultado;
        }

        private async Task ProcessTorveDorBatchAsync(
            AutomaticBoletoGenerationResult resultado,
            List<ContasReceber> contas,
            GatewayPagamentos gateway,
            TorveDorContaBancariaConfig config,
            string origemConta,
            bool enviarEmails,
            SemaphoreSlim emailSemaphore,
            ICollection<Task> emailTasks)
        {
            // Empty or null batches return before the shared configuration is touched.
            if (contas == null || !contas.Any()) return;

            try
            {
                // Switches the shared account configuration before generating. If that write
                // fails, every item in this batch is marked failed and none is generated.
                _torveDorConfigService.UseAccount(config);
                Log("BOLETOS", $"TorveDor usando {config.ID} - {config.Nome}. Contas: {contas.Count}.");
            }
            catch (Exception ex)
            {
                RegisterFailedItems(resultado, contas, origemConta, $"Falha ao gravar configContaBancaria.json para {config.ID} - {config.Nome}: {ex.Message}");
                return;
            }

            foreach (ContasReceber conta in contas)
            {
                // Receivables are generated one at a time; only their emails run in parallel.
                // TorveDor items carry the gateway id and no bank account.
                await ProcessContaAsync(
                    resultado,
                    conta,
                    origemConta,
                    "Gateway",
                    null,
                    gateway.GatewayPagamentoID,
                    enviarEmails,
                    emailSemaphore,
                    emailTasks);
            }
        }

        private async Task ProcessBradescoBatchAsync(
            AutomaticBoletoGenerationResult resultado,
            List<ContasReceber> contas,
            ContasBancarias contaBradesco,
            bool enviarEmails,
            SemaphoreSlim emailSemaphore,
            ICollection<Task> emailTasks)
        {
            if (contas == null || !contas.Any()) return;

            Log("BOLETOS", $"Bradesco Registro Online usando conta {contaBradesco.ContaBancariaID}. Contas: {contas.Count}.");
            foreach (ContasReceber conta in contas)
            {
                // Bradesco items carry the bank account id and no gateway id.
                await ProcessContaAsync(
                    resultado,
                    conta,
                    "Bradesco",
                    "ContaBancaria",
                    contaBradesco.ContaBancariaID,
                    null,
                    enviarEmails,
                    emailSemaphore,
                    emailTasks);
            }
        }

        private async Task ProcessContaAsync(
            AutomaticBoletoGenerationResult resultado,
            ContasReceber contaSelecionada,
            string origemConta,
            string origemCobrancaTipo,
            int? contaBancariaId,
            int? gatewayPagamentoId,
            bool enviarEmails,
            SemaphoreSlim emailSemaphore,
            ICollection<Task> emailTasks)
        {
            AutomaticBoletoGenerationItem item;

            try
            {
                // First revalidation: rereads the receivable and its latest committed boleto. Any
                // exception here, including a missing receivable, records a failure at the data
                // revalidation stage using the values from selection time.
                ContasReceber contaAtual = _contasReceberDb.SelectByIDForAutomaticBoletoGeneration(contaSelecionada?.ContaReceberID ?? 0);
                if (contaAtual == null || contaAtual.ContaReceberID <= 0)
                {
                    throw new InvalidOperationException("Conta a receber não encontrada durante a revalidação.");
                }

                item = BuildItemBase(contaAtual, origemConta);
                Boletos boletoAtivoAtual = _boletosDb.SelectLatestCommittedByContaReceberID(contaAtual.ContaReceberID);
                // Passing the selection snapshot means a changed value, due date, person or
                // company also skips the receivable.
                string motivoPrevioIgnorado = ResolveSkipReason(contaAtual, boletoAtivoAtual, contaSelecionada);
                if (!string.IsNullOrWhiteSpace(motivoPrevioIgnorado))
                {
                    RegisterSkippedItem(resultado, item, boletoAtivoAtual, motivoPrevioIgnorado);
                    return;
                }
            }
            catch (Exception ex)
            {
                item = new AutomaticBoletoGenerationItem
                {
                    OrigemConta = origemConta,
                    ContaReceberID = contaSelecionada?.ContaReceberID ?? 0,
                    PessoaID = contaSelecionada?.PessoaID ?? 0L,
                    EmpresaID = contaSelecionada?.EmpresaID ?? 0,
                    Vencimento = contaSelecionada?.DataVencimento,
                    Valor = contaSelecionada?.Valor ?? 0m,
                    Success = false,
                    EmailSent = false,
                    FailureStage = "Revalidação dos dados",
                    Situacao = ex.Message
                };
                resultado.Items.Add(item);
                RegisterError(resultado, $"ContaReceberID {item.ContaReceberID}: {ex.Message}");
                return;
            }

            try
            {
                BoletoGenerationRequest request;
                try
                {
                    // After the request is built, the receivable and its boleto are read again and
                    // rechecked, so a change made in the meantime leads to a skip instead of a
                    // second boleto.
                    request = _requestFactory.Create(
                        contaSelecionada.ContaReceberID,
                        origemCobrancaTipo,
                        contaBancariaId,
                        gatewayPagamentoId);

                    ContasReceber contaAntesDaGeracao = _contasReceberDb.SelectByIDForAutomaticBoletoGeneration(contaSelecionada.ContaReceberID);
                    Boletos boletoAtivoAntesDaGeracao = _boletosDb.SelectLatestCommittedByContaReceberID(item.ContaReceberID);
                    string motivoIgnorado = ResolveSkipReason(contaAntesDaGeracao, boletoAtivoAntesDaGeracao, contaSelecionada);
                    if (!string.IsNullOrWhiteSpace(motivoIgnorado))
                    {
                        RegisterSkippedItem(resultado, item, boletoAtivoAntesDaGeracao, motivoIgnorado);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // If building or rechecking throws, a best-effort reread decides between a
                    // skip, when the receivable has become ineligible, and a preparation failure.
                    // This reread passes no snapshot, so a data change alone does not turn the
                    // failure into a skip.
                    ContasReceber contaRevalidada = TrySelectContaReceber(item.ContaReceberID);
                    Boletos boletoRevalidado = TrySelectBoletoAtivo(item.ContaReceberID);
                    string motivoRevalidado = ResolveSkipReason(contaRevalidada, boletoRevalidado);
                    if (!string.IsNullOrWhiteSpace(motivoRevalidado))
                    {
                        RegisterSkippedItem(resultado, item, boletoRevalidado, motivoRevalidado);
                        return;
                    }

                    RegisterFailedItem(resultado, item, "Preparação da requisição", ex.Message);
                    return;
                }

                BoletoGenerationResult generationResult = await _generationService.GenerateAsync(request, _usuario);

                // A missing result, a failure flag or a non-positive BoletoID all count as
                // failure. The persistence, external-creation and recovery details from the
                // generation result are copied onto the item.
                if (generationResult == null || !generationResult.Success || !generationResult.BoletoID.HasValue || generationResult.BoletoID.Value <= 0L)
                {
                    item.Success = false;
                    item.EmailSent = false;
                    item.FailureStage = generationResult?.FailureStage ?? "Geração no banco/gateway";
                    item.PersistencePending = generationResult?.PersistencePending ?? false;
                    item.ExternalCreationState = generationResult?.ExternalCreationState ?? BoletoExternalCreationState.NotAttempted;
                    item.RecoverySqlPath = generationResult?.RecoverySqlPath;
                    item.BoletoID = generationResult?.BoletoID;
                    item.Situacao = generationResult == null || string.IsNullOrWhiteSpace(generationResult.Message)
                        ? "Não foi possível gerar o boleto."
                        : generationResult.Message;
                    resultado.Items.Add(item);
                    RegisterError(resultado, $"ContaReceberID {item.ContaReceberID}: {item.Situacao}");
                    return;
                }

                item.Success = true;
                item.BoletoID = generationResult.BoletoID.Value;
                item.ExternalCreationState = generationResult.ExternalCreationState;
                item.PersistencePending = false;
                // A recovery from a duplicate NossoNumero keeps the generator's own message
                // instead of the standard success text, and it is also logged.
                string mensagemGeracao = generationResult.RecoveredFromDuplicateNossoNumero
                    ? generationResult.Message
                    : "Boleto gerado com sucesso.";
                // With emails off, the text notes that sending is left to the daily batch.
                item.Situacao = enviarEmails
                    ? mensagemGeracao
                    : mensagemGeracao + " Envio delegado ao lote diário.";
                if (generationResult.RecoveredFromDuplicateNossoNumero)
                {
                    Log("BOLETOS/RECUPERACAO", $"ContaReceberID {item.ContaReceberID}: {generationResult.Message}");
                }

                // When the stored boleto can be read, its due date and document value replace the
                // receivable's values; a null document value keeps the previous amount.
                Boletos boleto = _boletosDb.SelectByID(generationResult.BoletoID.Value);
                if (boleto != null)
                {
                    item.Vencimento = boleto.DataVencimento;
                    item.Valor = boleto.ValorDocumento ?? item.Valor;
                }

                if (enviarEmails)
                {
                    item.EmailDispatchAttempted = true;
                    // The task starts now and runs alongside later receivables. It updates this
                    // same item object when it finishes, which is why the final wait comes before
                    // the totals are read.
                    emailTasks.Add(SendBilletEmailControlledAsync(item, generationResult.BoletoID.Value, mensagemGeracao, emailSemaphore));
                }
                resultado.Items.Add(item);
            }
            catch (Exception ex)
            {
                // An unexpected exception after revalidation records the item as failed at the
                // generation stage and adds an error.
                item.Success = false;
                item.EmailSent = false;
                item.FailureStage = "Geração do boleto";
                item.Situacao = ex.Message;
                resultado.Items.Add(item);
                RegisterError(resultado, $"ContaReceberID {item.ContaReceberID}: {ex.Message}");
            }
        }

        private async Task SendBilletEmailControlledAsync(
            AutomaticBoletoGenerationItem item,
            long boletoId,
            string generationMessage,
            SemaphoreSlim semaphore)
        {
            Stopwatch emailWatch = Stopwatch.StartNew();
            Log("BOLETOS/EMAIL", $"BoletoID {boletoId}: envio enfileirado.");

            try
            {
                // Waits for a semaphore slot, so the elapsed time logged below includes the time
                // spent queued.
                BoletoEmailSendResult emailResult = await ExecuteWithConcurrencyLimitAsync(semaphore, () =>
                    _emailService.SendBilletByEmailAsync(
                        boletoId,
                        true,
                        null,
                        null));

                // A null result counts as not sent; a missing message gets a generic text.
                item.EmailSent = emailResult?.Success ?? false;
                if (item.EmailSent)
                {
                    item.Situacao = generationMessage + " E-mail enviado ao cliente.";
                    Log("BOLETOS/EMAIL", $"BoletoID {boletoId}: envio concluído em {FormatElapsed(emailWatch.Elapsed)}.");
                    return;
                }

                item.EmailError = string.IsNullOrWhiteSpace(emailResult?.Message)
                    ? "Falha não informada pelo serviço de e-mail."
                    : emailResult.Message;
                item.Situacao = generationMessage + " E-mail não enviado. " + item.EmailError;
                Log("BOLETOS/EMAIL", $"BoletoID {boletoId}: envio falhou em {FormatElapsed(emailWatch.Elapsed)}. {item.EmailError}");
            }
            catch (Exception ex)
            {
                // Exceptions are caught here, so a failed email never fails the boleto item; it
                // only marks the email as not sent.
                item.EmailSent = false;
                item.EmailError = ex.Message;
                item.Situacao = generationMessage + " E-mail não enviado. " + ex.Message;
                Log("BOLETOS/EMAIL", $"BoletoID {boletoId}: envio falhou em {FormatElapsed(emailWatch.Elapsed)}. {ex.Message}");
            }
        }

        internal static async Task<T> ExecuteWithConcurrencyLimitAsync<T>(
            SemaphoreSlim semaphore,
            Func<Task<T>> action)
        {
            // Nulls are rejected before waiting, so no slot is taken for an invalid call.
            if (semaphore == null) throw new ArgumentNullException(nameof(semaphore));
            if (action == null) throw new ArgumentNullException(nameof(action));

            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                // Release runs in finally, so an action that throws still frees its slot.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Returns null when nothing blocks generation, including when the receivable is null or
        /// has no id. Otherwise it returns the first reason found, checked in this order: settled,
        /// cancelled, not open, not a boleto, non-positive value, system purchase installment,
        /// active boleto already present, and last, data changed since selection.
        /// </summary>
        internal static string ResolveSkipReason(ContasReceber conta, Boletos boletoAtivo, ContasReceber contaSelecionada = null)
        {
            if (conta == null || conta.ContaReceberID <= 0)
            {
                return null;
            }

            if (conta.Quitado || conta.Status == 1)
            {
                return "Ignorada porque a conta foi quitada após a seleção do lote.";
            }

            if ((conta.Cancelado ?? false) || conta.Status == (int)ContasReceber.StatusConta.Cancelado)
            {
                return "Ignorada porque a conta foi cancelada após a seleção do lote.";
            }

            if (conta.Status != (int)ContasReceber.StatusConta.AReceber)
            {
                return $"Ignorada porque a conta não está mais em aberto (status {conta.Status}).";
            }

            if (conta.FormaPagamento != (int)FormaPagamento.Boleto)
            {
                return "Ignorada porque a forma de pagamento deixou de ser boleto.";
            }

            if (conta.Valor <= 0)
            {
                return "Ignorada porque a conta deixou de possuir valor válido para geração.";
            }

            if (string.Equals(conta.Parcela?.Trim(), "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
            {
                return "Ignorada porque a conta passou a representar a compra do sistema.";
            }

            if (boletoAtivo != null && boletoAtivo.BoletoID > 0L)
            {
                return $"Ignorada porque a conta já possui o boleto ativo {boletoAtivo.BoletoID}.";
            }

            if (contaSelecionada != null)
            {
                // Compared only when the selection-time record is given. The due date is compared
                // as a full DateTime, time included.
                if (conta.Valor != contaSelecionada.Valor
                    || conta.DataVencimento != contaSelecionada.DataVencimento
                    || conta.PessoaID != contaSelecionada.PessoaID
                    || conta.EmpresaID != contaSelecionada.EmpresaID)
                {
                    return "Ignorada porque os dados financeiros da conta foram alterados após a seleção do lote.";
                }
            }

            return null;
        }

        /// <summary>
        /// Any exception yields null, which ResolveSkipReason treats as no reason to skip; the
        /// caller then records a failure.
        /// </summary>
        private ContasReceber TrySelectContaReceber(int contaReceberId)
        {
            try
            {
                return contaReceberId > 0
                    ? _contasReceberDb.SelectByIDForAutomaticBoletoGeneration(contaReceberId)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same best-effort pattern as TrySelectContaReceber: errors and non-positive ids give
        /// null.
        /// </summary>
        private Boletos TrySelectBoletoAtivo(int contaReceberId)
        {
            try
            {
                return contaReceberId > 0
                    ? _boletosDb.SelectLatestCommittedByContaReceberID(contaReceberId)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private void RegisterSkippedItem(
            AutomaticBoletoGenerationResult resultado,
            AutomaticBoletoGenerationItem item,
            Boletos boletoExistente,
            string motivo)
        {
            item.Success = false;
            item.Skipped = true;
            item.EmailSent = false;
            item.FailureStage = "Revalidação do estado";
            item.ExternalCreationState = BoletoExternalCreationState.NotAttempted;
            // Keeps a positive existing boleto id on the item so the report points to the boleto
            // that blocked generation; otherwise the current value stays.
            item.BoletoID = boletoExistente?.BoletoID > 0L ? boletoExistente.BoletoID : item.BoletoID;
            item.Situacao = motivo;
            resultado.Items.Add(item);
            Log("BOLETOS/IGNORADO", $"ContaReceberID {item.ContaReceberID}: {motivo}");
        }

        /// <summary>
        /// Unlike a skip, a failure also adds an entry to Errors, which makes the whole run
        /// unsuccessful.
        /// </summary>
        private void RegisterFailedItem(
            AutomaticBoletoGenerationResult resultado,
            AutomaticBoletoGenerationItem item,
            string etapa,
            string motivo)
        {
            item.Success = false;
            item.Skipped = false;
            item.EmailSent = false;
            item.FailureStage = etapa;
            item.ExternalCreationState = BoletoExternalCreationState.NotAttempted;
            item.Situacao = motivo;
            resultado.Items.Add(item);
            RegisterError(resultado, $"ContaReceberID {item.ContaReceberID}: {motivo}");
        }

        private void RegisterFailedItems(
            AutomaticBoletoGenerationResult resultado,
            IEnumerable<ContasReceber> contas,
            string origemConta,
            string motivo)
        {
            // A null list is treated as empty. When loading the names throws, a fallback item
            // built from the receivable alone is failed at the data preparation stage and carries
            // both messages.
            foreach (ContasReceber conta in contas ?? Enumerable.Empty<ContasReceber>())
            {
                AutomaticBoletoGenerationItem item;
                try
                {
                    item = BuildItemBase(conta, origemConta);
                }
                catch (Exception ex)
                {
                    item = new AutomaticBoletoGenerationItem
                    {
                        OrigemConta = origemConta,
                        ContaReceberID = conta?.ContaReceberID ?? 0,
                        PessoaID = conta?.PessoaID ?? 0L,
                        EmpresaID = conta?.EmpresaID ?? 0,
                        Vencimento = conta?.DataVencimento,
                        Valor = conta?.Valor ?? 0m
                    };
                    RegisterFailedItem(resultado, item, "Preparação dos dados", motivo + " Também não foi possível carregar os dados cadastrais: " + ex.Message);
                    continue;
                }

                RegisterFailedItem(resultado, item, "Configuração da origem de cobrança", motivo);
            }
        }

        /// <summary>
        /// Starts from the receivable, overlays the person's data, then the company's. The person's
        /// origin company id, when positive, replaces the receivable's company before the company
        /// lookup.
        /// </summary>
        private AutomaticBoletoGenerationItem BuildItemBase(ContasReceber conta, string origemConta)
        {
            AutomaticBoletoGenerationItem item = new AutomaticBoletoGenerationItem
            {
                OrigemConta = origemConta,
                ContaReceberID = conta?.ContaReceberID ?? 0,
                PessoaID = conta?.PessoaID ?? 0L,
                EmpresaID = conta?.EmpresaID ?? 0,
                Vencimento = conta?.DataVencimento,
                Valor = conta?.Valor ?? 0m,
                EmailSent = false,
                Success = false,
                Situacao = "Pendente"
            };

            Pessoas pessoa = item.PessoaID > 0 ? _pessoasDb.SelectByID(item.PessoaID) : null;
            if (pessoa != null)
            {
                item.PessoaID = pessoa.PessoaID;
                item.CNPJ = pessoa.CNPJCPF;
                item.RazaoSocial = pessoa.RazaoSocial;
                item.NomeFantasia = pessoa.NomeFantasia;
                if (pessoa.EmpresaOrigemID.HasValue && pessoa.EmpresaOrigemID.Value > 0)
                {
                    item.EmpresaID = pessoa.EmpresaOrigemID.Value;
                }
            }

            Empresas empresa = item.EmpresaID > 0 ? _empresasDb.SelectByID(item.EmpresaID) : null;
            if (empresa != null)
            {
                // Non-blank company values win over the person's values.
                item.CNPJ = FirstNotEmpty(empresa.CNPJ, item.CNPJ);
                item.RazaoSocial = FirstNotEmpty(empresa.RazaoSocial, item.RazaoSocial);
                item.NomeFantasia = FirstNotEmpty(empresa.NomeFantasia, item.NomeFantasia);
            }

            // Final fallbacks: the document comes from the receivable, and each name falls back to
            // the other one or to "--". E.g. with only NomeFantasia set to ACME, RazaoSocial also
            // becomes ACME.
            item.CNPJ = FirstNotEmpty(item.CNPJ, conta?.Documento);
            item.RazaoSocial = FirstNotEmpty(item.RazaoSocial, item.NomeFantasia, "--");
            item.NomeFantasia = FirstNotEmpty(item.NomeFantasia, item.RazaoSocial, "--");
            return item;
        }

        private GatewayPagamentos ResolveTorveDorGateway()
        {
            int empresaId = Convert.ToInt32(_usuario.EmpresaID);
            // Active TorveDor gateways of the user's company, ordered with non-sandbox ones first
            // because false sorts before true, then by lowest id. Throws if there is none, which
            // the caller turns into failed items.
            List<GatewayPagamentos> gateways = (_gatewayPagamentosDb.SelectListByEmpresaID(empresaId) ?? new List<GatewayPagamentos>())
                .Where(item => item != null && item.Ativo && item.Tipo == (int)SyriVia.Models.Enums.GatewayTipo.TorveDor)
                .OrderBy(item => item.Sandbox)
                .ThenBy(item => item.GatewayPagamentoID)
                .ToList();

            if (!gateways.Any())
            {
                throw new InvalidOperationException("Nenhum gateway TorveDor ativo encontrado para a empresa atual.");
            }

            return gateways.First();
        }

        private ContasBancarias ResolveBradescoConta()
        {
            int empresaId = Convert.ToInt32(_usuario.EmpresaID);
            List<ContasBancarias> contas = _contasBancariasDb.SelectActiveBradescoRegistroOnlineList(empresaId) ?? new List<ContasBancarias>();
            if (!contas.Any())
            {
                throw new InvalidOperationException("Nenhuma conta Bradesco com registro online ativo encontrada.");
            }

            // More than one active account is refused instead of choosing one, and the caller then
            // fails every Bradesco item.
            if (contas.Count > 1)
            {
                throw new InvalidOperationException("Existe mais de uma conta Bradesco com registro online ativo. Ajuste para evitar geração na conta errada.");
            }

            return contas[0];
        }

        /// <summary>
        /// Applies the same receivable rules as ResolveSkipReason, without the active-boleto and
        /// snapshot checks.
        /// </summary>
        private static bool IsEligibleInMemory(ContasReceber conta)
        {
            return conta != null
                && conta.Status == (int)ContasReceber.StatusConta.AReceber
                && conta.Valor > 0
                && conta.FormaPagamento == (int)FormaPagamento.Boleto
                && !conta.Quitado
                && !(conta.Cancelado ?? false)
                && !string.Equals(conta.Parcela?.Trim(), "Compra do Sistema", StringComparison.OrdinalIgnoreCase);
        }

        private static int CalculateTorveDorDistributionCount(int totalRestante)
        {
            // Zero or negative counts give 0.
            if (totalRestante <= 0) return 0;
            // Rounds up, e.g. 10 remaining gives ceil(2.5) = 3 TorveDor and 7 Bradesco; 1
            // remaining gives 1 TorveDor and 0 Bradesco.
            return (int)Math.Ceiling(totalRestante * 0.25m);
        }

        /// <summary>
        /// Splits the items in order into three consecutive parts, giving the remainder to the
        /// first parts; e.g. 7 items give 3, 2 and 2, and 2 items give 1, 1 and 0. Always returns
        /// three lists, with empty ones where needed.
        /// </summary>
        private static List<List<ContasReceber>> SplitIntoThree(List<ContasReceber> contas)
        {
            List<List<ContasReceber>> resultado = new List<List<ContasReceber>> { new List<ContasReceber>(), new List<ContasReceber>(), new List<ContasReceber>() };
            if (contas == null || contas.Count == 0) return resultado;

            int tamanhoBase = contas.Count / 3;
            int extras = contas.Count % 3;
            int indice = 0;

            for (int i = 0; i < 3; i++)
            {
                int quantidade = tamanhoBase + (i < extras ? 1 : 0);
                if (quantidade <= 0)
                {
                    continue;
                }

                resultado[i] = contas.Skip(indice).Take(quantidade).ToList();
                indice += quantidade;
            }

            return resultado;
        }

        private static string BuildPeriodo(DateTime? dateFrom, DateTime? dateTo, DateTime hoje)
        {
            // With either date given, the label shows the range, filling a missing end with a
            // placeholder.
            if (dateFrom.HasValue || dateTo.HasValue)
            {
                string inicio = dateFrom.HasValue ? dateFrom.Value.ToString("dd/MM/yyyy") : "sem início";
                string fim = dateTo.HasValue ? dateTo.Value.ToString("dd/MM/yyyy") : "sem fim";
                return inicio + " até " + fim;
            }

            // The label names a horizon of seven days after the reference date; it only describes
            // the run and does not affect selection.
            return $"Vencimentos elegíveis até {hoje.AddDays(7):dd/MM/yyyy}";
        }

        internal static string BuildResultMessage(AutomaticBoletoGenerationResult resultado)
        {
            if (resultado == null)
            {
                return "Geração automática de boletos finalizada sem resultado.";
            }

            // The complete wording also requires every attempted email to have been sent.
            bool completo = resultado.Success
                && resultado.TotaisReconciliados
                && resultado.TotalEmailNaoEnviado == 0;
            string abertura = completo
                ? "Geração automática de boletos concluída."
                : "Geração automática de boletos concluída com ocorrências.";

            return abertura
                + " Gerados: " + resultado.TotalGerado
                + "; ignorados: " + resultado.TotalIgnorado
                + "; falhas na geração: " + resultado.TotalFalhaGeracao
                + "; não processados: " + resultado.TotalNaoProcessado
                + "; e-mails não enviados: " + resultado.TotalEmailNaoEnviado
                + ".";
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Shows only the hours part of the TimeSpan, so whole days are not included.
            return elapsed.ToString(@"hh\:mm\:ss\.fff");
        }

        private static string FirstNotEmpty(params string[] values)
        {
            // Returns the first non-blank value, trimmed, or an empty string when all are blank.
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }

            return string.Empty;
        }

        private void RegisterError(AutomaticBoletoGenerationResult resultado, string erro)
        {
            // Blank messages are dropped; others are trimmed, stored and logged under
            // BOLETOS/ERRO.
            if (string.IsNullOrWhiteSpace(erro)) return;
            resultado.Errors.Add(erro.Trim());
            Log("BOLETOS/ERRO", erro.Trim());
        }

        private void Log(string categoria, string mensagem)
        {
            _log?.Invoke(categoria, mensagem);
        }
    }
}
