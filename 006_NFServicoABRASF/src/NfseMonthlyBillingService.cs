/*
 * Runs the monthly billing for the competence: it loads the payers, drops those already finished,
 * and runs each remaining one through the invoice, billet and e-mail stages in order. The injected
 * worker is only a template: it loads the payers, and its user and authorizer are copied into a
 * new worker for every stage. Per-payer results are tallied into one AbrasfExecutionResult. A
 * thrown stage counts as a technical failure, while a Failed outcome counts as an ordinary
 * failure. Cancellation stops the run between payers, and a cancellation raised inside a stage
 * propagates instead of being mailed.
 */
namespace NFServicoABRASF
{
    /// <summary>
    /// The monthly run (once-monthly-nfse): the provider's payers of the competence still to bill
    /// (or the --cnpj ones, up to --limit) each go through invoice, billet and e-mail; a stage that
    /// fails or throws ends that payer's run and mails the failure. Every stage works on a fresh
    /// worker, since the worker keeps the current remittance in fields.
    /// </summary>
    internal sealed class NfseMonthlyBillingService
    {
        /// <summary>
        /// Supplies Usuario and MonthlyAuthorizer to each stage worker and loads the month's
        /// payers. It never runs a stage itself.
        /// </summary>
        private readonly GerarLoteNFServicoABRASF worker;

        public NfseMonthlyBillingService(GerarLoteNFServicoABRASF worker)
        {
            this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
        }

        public async Task<AbrasfExecutionResult> RunAsync(DateTime competencia, int? contaBancariaId, int? limit, IReadOnlyCollection<string> cnpjs, CancellationToken cancellationToken = default)
        {
            // Any day of the month is moved to day 1, so a competence on day 17 becomes day 1 of
            // the same month. Completed documents and payers are then looked up by that normalized
            // value.
            DateTime competence = new DateTime(competencia.Year, competencia.Month, 1);
            // A null authorizer means the ABRASF standard applies and skips this check. Otherwise
            // the authorizer is validated before any store or payer work begins.
            if (worker.MonthlyAuthorizer != null)
            {
                await worker.MonthlyAuthorizer.ValidateAsync(cancellationToken).ConfigureAwait(false);
            }
            AbrasfProcessingStore store = new AbrasfProcessingStore();
            await store.ValidateRequiredStructuresAsync(cancellationToken).ConfigureAwait(false);

            // Documents already completed for this company and competence. They are used both to
            // leave payers out and to give the count in the progress message.
            IReadOnlyList<AbrasfMonthlyCompletedDocument> completed = await store.FindCompletedMonthlyDocumentsAsync(
                Convert.ToInt32(SyriVia.Utils.SyncEmpresaID), competence, cancellationToken).ConfigureAwait(false);
            // The payer list is filtered by the --cnpj values, compared through each payer's CNPJ.
            // A null list is passed as empty, and the completed documents are passed too.
            List<GerarLoteNFServicoABRASF.TomadorMensalNfse> requested = AbrasfMonthlyPolicy.SelectRequested(
                worker.CarregarTomadoresMensais(competence),
                tomador => tomador.Empresa.CNPJ,
                cnpjs ?? Array.Empty<string>(),
                completed.Select(item => item.Document));
            // Narrows the requested payers to those still pending, keyed by PessoaID and CNPJ
            // against the completed documents, with at most limit entries when one is given.
            List<GerarLoteNFServicoABRASF.TomadorMensalNfse> pending = AbrasfMonthlyPolicy.SelectPendingByPayer(
                requested, tomador => tomador.Pessoa.PessoaID, tomador => tomador.Empresa.CNPJ, completed, limit);
            GerarLoteNFServicoABRASF.ReportProgress("mensal", $"Faturamento mensal {competence:MM/yyyy}: {pending.Count} pagador(es) pendente(s), {completed.Count} já concluído(s).");

            int succeeded = 0, failed = 0;
            bool technicalFailure = false;
            // Payers run one after another, never in parallel, and each gets its own
            // TrabalhoMensalNfse carrying the competence and the bank account id.
            foreach (GerarLoteNFServicoABRASF.TomadorMensalNfse tomador in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var trabalho = new GerarLoteNFServicoABRASF.TrabalhoMensalNfse(tomador, competence, contaBancariaId);
                (bool ok, bool technical) = await RunStagesAsync(trabalho, cancellationToken).ConfigureAwait(false);
                if (ok) succeeded++; else failed++;
                // One technical failure from any payer marks the whole run as technical, whatever
                // the other payers did.
                technicalFailure |= technical;
            }

            // The run always reports a single company, with the pending payers as the processed
            // count.
            return new AbrasfExecutionResult(1, pending.Count, succeeded, failed, technicalFailure);
        }

        /// <summary>
        /// Returns Ok and Technical for one payer. (true,false) means success, (false,false) means
        /// a stage ended Failed, and (false,true) means a stage threw.
        /// </summary>
        private async Task<(bool Ok, bool Technical)> RunStagesAsync(GerarLoteNFServicoABRASF.TrabalhoMensalNfse trabalho, CancellationToken cancellationToken)
        {
            foreach (AbrasfMonthlyPipelineStage stage in new[] { AbrasfMonthlyPipelineStage.Invoice, AbrasfMonthlyPipelineStage.Billet, AbrasfMonthlyPipelineStage.Email })
            {
                // A new worker per stage keeps one stage's remittance fields from reaching the
                // next.
                var stageWorker = new GerarLoteNFServicoABRASF(worker.Usuario, worker.MonthlyAuthorizer);
                AbrasfMonthlyStageOutcome outcome;
                try
                {
                    outcome = stage switch
                    {
                        AbrasfMonthlyPipelineStage.Invoice => await stageWorker.ProcessarEtapaNfseMensalAsync(trabalho, cancellationToken).ConfigureAwait(false),
                        AbrasfMonthlyPipelineStage.Billet => await stageWorker.ProcessarEtapaBoletoMensalAsync(trabalho, cancellationToken).ConfigureAwait(false),
                        _ => await stageWorker.ProcessarEtapaEmailMensalAsync(trabalho, cancellationToken).ConfigureAwait(false)
                    };
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets cancellation exceptions propagate. Any other exception is
                    // reduced to its innermost message, then logged and mailed, and the remaining
                    // stages are skipped.
                    string error = exception.GetBaseException().Message;
                    Log.Write($"{DateTime.Now} - Faturamento mensal de {trabalho.Tomador.Empresa?.RazaoSocial}, etapa {GerarLoteNFServicoABRASF.NomeEtapaMensal(stage)}: {error}");
                    await stageWorker.EnviaEmailErroMensal(trabalho.Tomador, stage, error).ConfigureAwait(false);
                    return (false, true);
                }

                GerarLoteNFServicoABRASF.ReportProgress(
                    "mensal-etapa",
                    $"Faturamento mensal de {trabalho.Tomador.Empresa?.RazaoSocial}, etapa {GerarLoteNFServicoABRASF.NomeEtapaMensal(stage)}: {GerarLoteNFServicoABRASF.NomeResultadoMensal(outcome)}.");
                // A Failed outcome mails the stage name and remittance id and stops this payer
                // without marking a technical failure.
                if (outcome == AbrasfMonthlyStageOutcome.Failed)
                {
                    await stageWorker.EnviaEmailErroMensal(trabalho.Tomador, stage,
                        $"A etapa {GerarLoteNFServicoABRASF.NomeEtapaMensal(stage)} terminou com falha ou pendência (remessa {trabalho.RemittanceId}).").ConfigureAwait(false);
                    return (false, false);
                }
                // Completed ends the pipeline early as a success. For example, Completed from the
                // invoice stage skips the billet and e-mail stages. Any other non-Failed outcome
                // moves on to the next stage.
                if (outcome == AbrasfMonthlyStageOutcome.Completed)
                {
                    return (true, false);
                }
            }

            // Reached when all three stages ran without returning Completed or Failed. This also
            // counts as success.
            return (true, false);
        }
    }
}
