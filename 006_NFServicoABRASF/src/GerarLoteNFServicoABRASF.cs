/*
 * Issues and cancels service invoices (NFS-e) in the ABRASF layout, and runs a monthly billing
 * pipeline that creates the invoice, then a billet, then an e-mail. Screen-triggered runs repair
 * authorized returns, discover companies, merge them with a JSON queue file and process the
 * companies in parallel under a global concurrency gate, with a fresh instance per company that
 * claims remittances and runs the send or cancel state machine. The send path reserves an RPS
 * number, signs once, and stores each attempt (signed XML, protocol, responses) through
 * AbrasfProcessingStore, so a later run resumes by consulting rather than resending. Instance
 * fields such as rpsRemessa, rpsRemessa_Itens and prestadora hold the current remittance and are
 * read by the helpers, so each helper must run after the method that loads them. Older synchronous
 * methods send and cancel pending remittances directly, without the attempt store.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using SyriVia;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Classes.AcessoDados.MenuSync;
using SyriVia.BusinessObject;
using SyriVia.Enuns;
using BancoCadastros = SyriVia.Classes.AcessoBanco.Cadastros;
using BancoConfiguracoes = SyriVia.Classes.AcessoBanco.Configuracoes;
using BancoFinanceiro = SyriVia.Classes.AcessoBanco.Financeiro;
using BancoNFServico = SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico;
using NFServicoABRASF.Servico;
using SyriVia.Classes.Funcoes.Email;
using System.Net.Mail;
using System.Threading;
using SyriVia.Models.Billet;
using SyriVia.Services.Billet;
using SyriVia.Services.Fiscal;
using SyriVia.Services.Concurrency;
using SyriVia.Services.Invoices;

namespace NFServicoABRASF
{
    public partial class GerarLoteNFServicoABRASF
    {
        /// <summary>
        /// Identity passed to each data accessor this instance creates; the constructor replaces a
        /// null user with the technical user, so it is never null afterwards.
        /// </summary>
        private readonly UsuarioBO usuarioBO;
        /// <summary>
        /// Remittance accessor bound to usuarioBO; the older paths and ErrosLote also build
        /// separate accessors with a null user.
        /// </summary>
        private BancoNFServico.NFSeCampinas_RPSRemessa dtRPSRemessa;
        /// <summary>
        /// Remittance being processed. SetAssinatura, ErrosLote, RegistrarErrosRetorno, the
        /// finalizers and the e-mail methods read this field, so it must be loaded first. Parallel
        /// company work gives each company its own instance, so this field is not shared across
        /// companies.
        /// </summary>
        private NFSeCampinas_RPSRemessa rpsRemessa;
        private BancoNFServico.NFSeCampinas_RPSRemessa_Itens dtRPSRemessa_Itens;
        /// <summary>
        /// Items of the current remittance; the signature hash and the XML generation both use
        /// their ValorTotal.
        /// </summary>
        private List<NFSeCampinas_RPSRemessa_Itens> rpsRemessa_Itens;
        /// <summary>
        /// Deduction that getDocXML receives in both send paths; it starts as a new object.
        /// </summary>
        private NFSeCampinas_RPSDeducao rpsDeducao = new NFSeCampinas_RPSDeducao();
        private BancoNFServico.NFSeCampinas_RPSDeducao dtDeducoes;
        /// <summary>
        /// Provider company passed to getDocXML; the monthly stages set it through
        /// CriarPrestadoraSync before they use it.
        /// </summary>
        private Empresas prestadora;
        /// <summary>
        /// Taker company of the current monthly job, or a shell built from remittance fields in the
        /// older send path.
        /// </summary>
        private Empresas Emptomadora;
        /// <summary>
        /// Candidate people for matching taker companies; filled by CarregarTomadoresMensais and
        /// searched by EncontrarPessoaTomadora.
        /// </summary>
        private List<Pessoas> PessoasTomadora;
        /// <summary>
        /// Billet state. Each monthly stage resets it to empty/false, so values from an earlier job
        /// on the same instance do not carry over.
        /// </summary>
        private string guidBoleto = "";
        private bool boletoQuitado = false;

        /// <summary>
        /// Municipality table parsed from the shared JSON at construction; CriarRemessaMensal takes
        /// SIAFI codes and names from it and throws when the taker's municipality is absent.
        /// </summary>
        private List<Municipios> Lista_Municipios;
        /// <summary>
        /// Next RPS number for the older send path, computed per remittance as the last known
        /// number plus one. CriarRemessaMensal also copies it as a provisional number.
        /// </summary>
        private long ProximoNumeroRPS = 0L;
        /// <summary>
        /// Fixed values written into every monthly remittance by CriarRemessaMensal.
        /// TributacaoPadrao also decides, through CriarItensMensais, whether the single item is
        /// taxable.
        /// </summary>
        private const string TipoBairroTomadorPadrao = "Bairro";
        private const string CodigoAtividadePadrao = "631190001";
        private const char OperacaoPadrao = 'A';
        private const char TributacaoPadrao = 'H';
        private const string TipoRpsPadrao = "RPS";
        private const string SerieRpsPadrao = "NF";
        private const char SituacaoRpsPadrao = 'N';
        private const int SeriePrestacaoPadrao = 99;

        /// <summary>
        /// Municipality JSON shared by all instances; each constructor parses its own copy.
        /// </summary>
        private static string municipios = SyriVia.Utils.MunicipiosJson;
        /// <summary>
        /// Process-wide limit of four concurrent e-mail sends, shared by every instance including
        /// the parallel per-company workers; each holder releases its slot in a finally block.
        /// </summary>
        private static readonly SemaphoreSlim EmailGate = new SemaphoreSlim(4, 4);

        /// <summary>
        /// Exposes the identity to collaborators such as NfseMonthlyBillingService, which drives
        /// the monthly stages back through this instance.
        /// </summary>
        internal UsuarioBO Usuario => usuarioBO;
        /// <summary>
        /// When set, monthly invoices are authorized by this collaborator instead of the ABRASF
        /// send path. It also changes how existing remittances with errors are treated, and whether
        /// the local signature is computed at creation.
        /// </summary>
        internal INfseMonthlyAuthorizer MonthlyAuthorizer { get; }

        /// <summary>
        /// Parameterless entry that runs under the technical identity built by CriarUsuarioTecnico.
        /// </summary>
        public GerarLoteNFServicoABRASF() : this(CriarUsuarioTecnico()) { }

        public GerarLoteNFServicoABRASF(UsuarioBO usuario, INfseMonthlyAuthorizer monthlyAuthorizer = null)
        {
            // The authorizer may stay null; the monthly methods test it to choose between
            // delegation and the ABRASF path.
            MonthlyAuthorizer = monthlyAuthorizer;
            // A null user is replaced before the accessors below are built, so all of them receive
            // an identity.
            usuarioBO = usuario ?? CriarUsuarioTecnico();
            dtRPSRemessa = new BancoNFServico.NFSeCampinas_RPSRemessa(usuarioBO);
            dtRPSRemessa_Itens = new BancoNFServico.NFSeCampinas_RPSRemessa_Itens(usuarioBO);
            dtDeducoes = new BancoNFServico.NFSeCampinas_RPSDeducao(usuarioBO);
            // Parsing runs for every instance, including each per-company worker created in
            // ProcessarEmpresaTelaAsync.
            Lista_Municipios = JsonConvert.DeserializeObject<List<Municipios>>(municipios);
        }

        /// <summary>
        /// Screen entry for sending pending remittances; the shared orchestration does all the work
        /// with the Send operation.
        /// </summary>
        public Task<AbrasfExecutionResult> ProcessarEnviosTelaAsync(CancellationToken cancellationToken = default)
        {
            return ProcessarOperacaoTelaAsync(AbrasfOperation.Send, cancellationToken);
        }

        /// <summary>
        /// Screen entry for cancellations; same orchestration, Cancel operation and a separate
        /// queue file.
        /// </summary>
        public Task<AbrasfExecutionResult> ProcessarCancelamentosTelaAsync(CancellationToken cancellationToken = default)
        {
            return ProcessarOperacaoTelaAsync(AbrasfOperation.Cancel, cancellationToken);
        }

        /// <summary>
        /// Sends, on demand, the standalone e-mail of a remittance that is already authorized, and
        /// records the attempt.
        /// </summary>
        public async Task EnviarEmailAvulsoAutorizadoAsync(long remittanceId)
        {
            NFSeCampinas_RPSRemessa found = dtRPSRemessa.SelectByID(remittanceId);
            // Only remittances that were sent, are not flagged for automatic monthly sending, and
            // have no e-mail sent yet qualify; an unknown id or any other state returns silently.
            if (found == null || !found.Enviada || found.NFSeSyncEnvioAutomatico || found.EmailEnviado)
            {
                return;
            }

            // The e-mail helpers read rpsRemessa and rpsRemessa_Itens, so both are loaded before
            // the call; a null item list becomes empty.
            rpsRemessa = found;
            rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(remittanceId)
                ?? new List<NFSeCampinas_RPSRemessa_Itens>();
            // A fresh store is enough here because it is used only to record the e-mail attempt.
            await ProcessarEmailAvulsoAposAutorizacaoAsync(new AbrasfProcessingStore()).ConfigureAwait(false);
        }

        /// <summary>
        /// Orchestrates one screen run. The order is fixed: schema check, repair of authorized
        /// returns, company discovery, queue merge, then parallel company work under the global
        /// gate.
        /// </summary>
        private async Task<AbrasfExecutionResult> ProcessarOperacaoTelaAsync(
            AbrasfOperation operation,
            CancellationToken cancellationToken)
        {
            AbrasfProcessingStore store = new AbrasfProcessingStore();
            // Fails before any remittance is touched when the required database structures are
            // missing.
            await store.ValidateRequiredStructuresAsync(cancellationToken).ConfigureAwait(false);

            // Repair runs before discovery, and its counts are folded into the final result even
            // when no company is queued.
            AbrasfExecutionResult repairResult = await RepararRetornosAutorizadosAsync(store, cancellationToken).ConfigureAwait(false);
            // Heartbeat phase for monitoring while companies are discovered.
            FiscalWorkerHeartbeat.Current?.Beat("descoberta");
            IReadOnlyList<int> discoveredCompanies = await store.DiscoverCompaniesAsync(operation, cancellationToken)
                .ConfigureAwait(false);

            // Send and cancel keep separate queue files in the application directory, so pending
            // cancellations never mix with the send list.
            string operationQueueFile = operation == AbrasfOperation.Send
                ? "EmpresaIDsEnvioNFSeABRASF.json"
                : "EmpresaIDsCancelamentoNFSeABRASF.json";
            AbrasfCompanyQueue queue = new AbrasfCompanyQueue(
                System.IO.Path.Combine(AppContext.BaseDirectory, operationQueueFile));
            // Companies discovered now are merged with those the file kept from earlier runs; the
            // merged set is what gets processed.
            IReadOnlyCollection<int> companies = queue.MergeAndGetCompanies(discoveredCompanies);
            if (companies.Count == 0)
            {
                // Nothing queued: the run ends with just the repair outcome.
                return repairResult;
            }

            // The limit is resolved from the named setting; any warning raised while resolving it
            // is logged with a timestamp.
            int maxActiveCompanies = FiscalConcurrencySettings.ResolveMaxActiveCompanies(
                "SYNCNFE_NFSE_ABRASF_MAX_ACTIVE_COMPANIES",
                warning => Log.Write($"{DateTime.Now} - {warning}"));
            // The gate name ends in the sanitized environment name, so differently named
            // environments use different gates. The same limit bounds both the gate and the local
            // parallelism.
            using (FiscalGlobalConcurrencyGate gate = new FiscalGlobalConcurrencyGate(
                "Global\\SyncNFe_NFSeABRASF_" + ConsoleEnvironmentName(),
                maxActiveCompanies))
            {
                // Thread-safe bag because the parallel workers add their results concurrently.
                ConcurrentBag<AbrasfExecutionResult> results = new ConcurrentBag<AbrasfExecutionResult>();
                // Each parallel worker blocks in ExecutarNoSlotGlobal until a global slot is free
                // and then runs one company to completion. A company refused a slot adds no
                // result, and cancellation stops the loop from starting further companies.
                Parallel.ForEach(
                    companies,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxActiveCompanies,
                        CancellationToken = cancellationToken
                    },
                    companyId => ExecutarNoSlotGlobal(
                        gate,
                        () => cancellationToken.IsCancellationRequested,
                        async () => results.Add(await ProcessarEmpresaTelaAsync(
                            store,
                            queue,
                            companyId,
                            operation,
                            cancellationToken).ConfigureAwait(false))));

                // Final result combines the repair result with one result per company that ran.
                return AbrasfExecutionResult.Combine(new[] { repairResult }.Concat(results).ToArray());
            }
        }

        /// <summary>
        /// Rebuilds the structured return rows of remittances that were authorized but have no
        /// return yet, using the preserved XML, and archives the raw response when possible.
        /// </summary>
        internal async Task<AbrasfExecutionResult> RepararRetornosAutorizadosAsync(
            AbrasfProcessingStore store,
            CancellationToken cancellationToken)
        {
            bool announced = false;
            // Return rows are registered under the current user id, or the system user id when the
            // current user has none.
            int registrationUserId = Convert.ToInt32(usuarioBO.UserID ?? SyriVia.Utils.SyncUserIDSistema);

            AbrasfAuthorizedReturnRepairResult result = await AbrasfAuthorizedReturnRepair.RunAsync(
                store.FindAuthorizedWithoutReturnAsync,
                async (candidate, authorized, token) =>
                {
                    // The database repair comes first; archiving afterwards is best effort, so an
                    // archive failure is only logged and the candidate still counts as repaired.
                    await store.RepairAuthorizedReturnAsync(
                        candidate.RemittanceId,
                        authorized,
                        registrationUserId,
                        token).ConfigureAwait(false);

                    try
                    {
                        // The remittance is reloaded after the repair so the archive receives
                        // current data; a blank raw response skips archiving.
                        NFSeCampinas_RPSRemessa remittance = dtRPSRemessa.SelectByID(candidate.RemittanceId);
                        if (remittance != null && !string.IsNullOrWhiteSpace(candidate.RawResponse))
                        {
                            new AbrasfXmlArchive().TrySaveAuthorized(remittance, candidate.RawResponse);
                        }
                    }
                    catch (Exception archiveException)
                    {
                        Log.Write($"Remessa {candidate.RemittanceId}: retorno reparado; arquivo pendente: {archiveException.Message}");
                    }
                },
                _ =>
                {
                    // Progress is announced once, on the first candidate, so runs with nothing to
                    // repair stay silent.
                    if (!announced)
                    {
                        announced = true;
                        ReportProgress(
                            "reparo-retornos",
                            "Reparando retornos estruturados de NFS-e já autorizadas a partir dos XMLs preservados.");
                    }
                },
                (candidate, exception) => Log.Write(
                    $"{DateTime.Now} - Remessa {candidate.RemittanceId}: retorno autorizado não pôde ser reparado: {exception.GetBaseException().Message}"),
                cancellationToken).ConfigureAwait(false);

            // The closing summary is written only when the opening announcement was made.
            if (announced)
            {
                ReportProgress(
                    "reparo-retornos-fim",
                    $"Reparo de retornos autorizado finalizado: {result.Succeeded} concluído(s), {result.Failed} pendente(s).");
            }

            // Reports zero companies and sets the technical-failure flag when any candidate could
            // not be repaired.
            return new AbrasfExecutionResult(0, result.Processed, result.Succeeded, result.Failed, result.Failed > 0);
        }

        /// <summary>
        /// Runs an async operation while holding one slot of the global gate, blocking the calling
        /// thread until it ends. It returns false without running the operation when Acquire (given
        /// shutdownRequested to check) yields no slot. The slot is disposed after the operation,
        /// even when the operation throws.
        /// </summary>
        internal static bool ExecutarNoSlotGlobal(
            FiscalGlobalConcurrencyGate gate,
            Func<bool> shutdownRequested,
            Func<Task> operation)
        {
            if (gate is null)
            {
                throw new ArgumentNullException(nameof(gate));
            }

            if (shutdownRequested is null)
            {
                throw new ArgumentNullException(nameof(shutdownRequested));
            }

            if (operation is null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            using (IDisposable globalSlot = gate.Acquire(shutdownRequested))
            {
                if (globalSlot is null)
                {
                    return false;
                }

                // The synchronous wait keeps the slot held for the whole async operation.
                // Exceptions propagate to the caller after the slot is disposed.
                operation().GetAwaiter().GetResult();
                return true;
            }
        }

        /// <summary>
        /// Processes one company: validates its remittances and certificate, claims the remittance
        /// ids, then runs each id in turn through a fresh worker instance.
        /// </summary>
        private async Task<AbrasfExecutionResult> ProcessarEmpresaTelaAsync(AbrasfProcessingStore store, AbrasfCompanyQueue queue, int companyId, AbrasfOperation operation, CancellationToken cancellationToken)
        {
            // Heartbeat tagged with the company, so monitoring can see which company is claiming.
            FiscalWorkerHeartbeat.Current?.Beat("claim", companyId);
            int succeeded = 0;
            int failed = 0;
            bool technicalFailure = false;
            IReadOnlyList<long> ids;
            try
            {
                // Any failure in these three steps, including a missing or expired certificate,
                // marks the company failed in the queue and returns a single technical failure
                // with nothing processed.
                await store.ValidateCompanyRemittancesAsync(companyId, operation, cancellationToken).ConfigureAwait(false);
                ValidarCertificadoEmpresa(companyId);
                ids = await store.ClaimAsync(companyId, operation, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                queue.Fail(companyId);
                Log.Write($"{DateTime.Now} - Falha técnica no claim ABRASF da empresa {companyId}: {exception}");
                // One company counted, with zero processed and the technical-failure flag set.
                return new AbrasfExecutionResult(1, 0, 0, 0, true);
            }

            // A separate instance keeps this company's rpsRemessa and related fields apart from
            // other companies running in parallel.
            GerarLoteNFServicoABRASF companyWorker = new GerarLoteNFServicoABRASF(usuarioBO);
            foreach (long id in ids)
            {
                // Cancellation is checked between remittances; the exception leaves the method
                // without updating the queue.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    FiscalWorkerHeartbeat.Current?.Beat("transmissao", companyId);
                    // A false result is a business outcome (rejected, conflicting or still
                    // pending). It counts as failed without marking a technical failure.
                    bool ok = operation == AbrasfOperation.Send
                        ? await companyWorker.ProcessarEnvioRemessaAsync(store, id, cancellationToken).ConfigureAwait(false)
                        : await companyWorker.ProcessarCancelamentoRemessaAsync(store, id, cancellationToken).ConfigureAwait(false);
                    if (ok) succeeded++; else failed++;
                }
                catch (Exception exception)
                {
                    // An exception releases the claim so a later run can take the remittance
                    // again, and the loop goes on with the next id.
                    technicalFailure = true;
                    failed++;
                    await store.ReleaseAsync(id, cancellationToken).ConfigureAwait(false);
                    Log.Write($"{DateTime.Now} - Falha técnica na remessa ABRASF {id}: {exception}");
                }
            }

            // A technical failure in any remittance marks the whole company as failed in the
            // queue; otherwise the company is completed.
            if (technicalFailure) queue.Fail(companyId); else queue.Complete(companyId);
            // Processed is the number of claimed ids, even when the loop ended early.
            return new AbrasfExecutionResult(1, ids.Count, succeeded, failed, technicalFailure);
        }

        /// <summary>
        /// Send state machine for one claimed remittance. It resumes a stored attempt, or reserves
        /// a new RPS number and signs once, then runs up to 12 cycles of send/consult and RPS
        /// reconciliation. Each outcome is written to the attempt, so a later run never re-signs or
        /// resends a lot that may already have been received. Returns true only when the
        /// authorization is confirmed and persisted locally.
        /// </summary>
        private async Task<bool> ProcessarEnvioRemessaAsync(AbrasfProcessingStore store, long remittanceId, CancellationToken cancellationToken)
        {
            await store.EnsureAbrasfAsync(remittanceId, cancellationToken).ConfigureAwait(false);
            // Loaded into the instance field because the finalizers, the signature and ErrosLote
            // read it from there.
            rpsRemessa = dtRPSRemessa.SelectByID(remittanceId);
            if (rpsRemessa == null)
            {
                throw new InvalidOperationException($"A remessa ABRASF {remittanceId} não foi encontrada após o claim.");
            }
            rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(remittanceId)
                ?? new List<NFSeCampinas_RPSRemessa_Itens>();
            // A remittance without items cannot form a lot. The exception makes the caller release
            // the claim and count a technical failure.
            if (rpsRemessa_Itens.Count == 0)
            {
                throw new InvalidOperationException($"A remessa ABRASF {remittanceId} não possui itens.");
            }

            // A recoverable attempt means an earlier run already signed, and possibly sent, this
            // remittance; resuming it avoids issuing a second RPS for the same service.
            AbrasfAttempt attempt = await store.FindRecoverableAttemptAsync(
                remittanceId,
                AbrasfOperation.Send,
                cancellationToken).ConfigureAwait(false);
            // Remembered before attempt is reassigned below, so the session knows the attempt came
            // from an earlier run.
            bool resumed = attempt != null;
            // The lot wrapper is built for the remittance's environment type and disposed in the
            // finally block on every path, including early returns.
            LoteRPS_Abrasf lote = new LoteRPS_Abrasf(
                (Utils.eAmbiente)rpsRemessa.TipoAmbiente,
                false,
                null,
                null);
            try
            {
                lote.SetArchiveContext(rpsRemessa);
                if (attempt != null)
                {
                    // The resumed attempt is reactivated first. Its signed XML is then checked
                    // against the remittance's provider document, municipal registration, RPS
                    // number and series.
                    await store.ReactivateAttemptAsync(attempt.Id, cancellationToken).ConfigureAwait(false);
                    string reconciliation = AbrasfPendingIdentity.ReconciliationReason(
                        attempt.SignedXml,
                        rpsRemessa.CPFCNPJPrestador,
                        rpsRemessa.InscricaoMunicipalPrestador,
                        rpsRemessa.NumeroRPS,
                        rpsRemessa.SerieRPS);
                    // A non-null reason means the stored identity no longer matches. The attempt
                    // is parked as ConciliacaoPendente with its protocol, the remittance kept
                    // pending, and nothing is sent or queried.
                    if (reconciliation != null)
                    {
                        await store.UpdateAttemptAsync(
                            attempt.Id,
                            "ConciliacaoPendente",
                            attempt.Protocol,
                            null,
                            reconciliation,
                            false,
                            cancellationToken).ConfigureAwait(false);
                        await store.KeepSendPendingAsync(
                            remittanceId,
                            cancellationToken).ConfigureAwait(false);
                        ReportProgress(
                            "conciliacao-pendente",
                            $"Remessa {remittanceId}, RPS {rpsRemessa.NumeroRPS}, protocolo {attempt.Protocol ?? "não recebido"}: {reconciliation} XML e protocolo preservados; sem consultas repetidas e sem novo envio.",
                            rpsRemessa.EmpresaID);
                        return false;
                    }

                    // The identity matched, so the preserved signed XML is reused as is.
                    ReportProgress(
                        "retomada",
                        $"Remessa {remittanceId}, RPS {rpsRemessa.NumeroRPS}: retomando tentativa {attempt.Id}, protocolo {attempt.Protocol ?? "não recebido"}; XML assinado preservado.",
                        rpsRemessa.EmpresaID);
                }
                else
                {
                    // New registrations validate the provider's municipal registration before an
                    // RPS number is consumed.
                    AbrasfPendingIdentity.ValidateNewRegistration(rpsRemessa.InscricaoMunicipalPrestador);
                    ReportProgress("reserva-rps", $"Remessa {remittanceId}: reservando RPS com histórico V1/V2.", rpsRemessa.EmpresaID);
                    // The reserved number replaces the remittance's provisional number, for
                    // example the one CriarRemessaMensal copied from ProximoNumeroRPS.
                    rpsRemessa.NumeroRPS = await store.ReserveNextRpsAsync(
                        remittanceId,
                        rpsRemessa.EmpresaID,
                        rpsRemessa.TipoAmbiente,
                        rpsRemessa.SerieRPS,
                        cancellationToken).ConfigureAwait(false);
                    // The signature hash includes the RPS number, so it must be computed after the
                    // reservation and before the XML is generated.
                    SetAssinatura(rpsRemessa, rpsRemessa_Itens, new NFSeCampinas_RPSDeducao());
                    ReportProgress("assinatura", $"Remessa {remittanceId}, RPS {rpsRemessa.NumeroRPS}: gerando XML assinado.", rpsRemessa.EmpresaID);
                    string signedDocument = lote.getDocXML(rpsRemessa, rpsRemessa_Itens, rpsDeducao, prestadora);
                    // No text, or an unsigned document, is a technical failure; no attempt row
                    // exists yet at this point.
                    if (string.IsNullOrWhiteSpace(signedDocument) || !lote.docAssinado)
                    {
                        throw new InvalidOperationException("Não foi possível gerar ou assinar o XML ABRASF.");
                    }

                    // Extracts the signed part that is stored and later compared with returned
                    // NFS-e data.
                    string signedXml = LoteRPS_Abrasf.LerXmlAssinado(signedDocument);
                    // Persists the signed XML with its identity before anything is transmitted, so
                    // later cycles and later runs send and compare exactly this text.
                    attempt = await store.GetOrCreateAttemptAsync(
                        remittanceId,
                        AbrasfOperation.Send,
                        rpsRemessa.EmpresaID,
                        rpsRemessa.TipoAmbiente,
                        rpsRemessa.NumeroRPS,
                        rpsRemessa.SerieRPS,
                        signedXml,
                        cancellationToken).ConfigureAwait(false);
                }
                // Archived for both new and resumed attempts, before any transmission.
                new AbrasfXmlArchive().TrySaveAttempt(rpsRemessa, attempt);

                // Session around the attempt; its Protocol and RequiresRpsRecovery drive the loop
                // below.
                AbrasfSendSession session = new AbrasfSendSession(attempt, resumed);
                AbrasfLoteResponseEvaluation pendingEvaluation = null;
                XmlDocument pendingResponse = null;
                // A resumed attempt with a stored raw response is examined first, so an
                // authorization that was already received is completed without any network call.
                if (resumed && !string.IsNullOrWhiteSpace(attempt.RawResponse))
                {
                    XmlDocument previousResponse = LoadXml(attempt.RawResponse);
                    // Same means the preserved response carries the NFS-e of this signed XML;
                    // Different means it carries a conflicting one.
                    AbrasfComparisonResult previousResult = AbrasfNfseComparer.Compare(attempt.SignedXml, attempt.RawResponse);
                    if (previousResult == AbrasfComparisonResult.Same)
                    {
                        ReportProgress("persistencia-retomada", $"Remessa {remittanceId}: autorização já confirmada no XML preservado; concluindo somente a persistência local.", rpsRemessa.EmpresaID);
                        return await FinalizarEnvioAutorizadoAsync(store, attempt, session.Protocol, previousResponse, cancellationToken).ConfigureAwait(false);
                    }
                    if (previousResult == AbrasfComparisonResult.Different)
                    {
                        return await FinalizarConflitoRpsAsync(
                            store,
                            attempt,
                            session.Protocol,
                            previousResponse,
                            "O XML autorizado preservado diverge do XML assinado.",
                            cancellationToken).ConfigureAwait(false);
                    }

                    // The stored response has neither a matching nor a conflicting NFS-e. If the
                    // policy asks for reconciliation, the loop starts with a direct RPS query
                    // instead of a send.
                    AbrasfLoteResponseEvaluation previousEvaluation = AbrasfLoteResponsePolicy.Evaluate(previousResponse);
                    if (previousEvaluation.RequiresRpsReconciliation)
                    {
                        pendingEvaluation = previousEvaluation;
                        pendingResponse = previousResponse;
                        ReportProgress(
                            "retomada-rps",
                            $"Remessa {remittanceId}: retorno anterior sem CompNfse; a retomada consultará diretamente o RPS {rpsRemessa.NumeroRPS}.",
                            rpsRemessa.EmpresaID);
                    }
                }

                // Up to 12 cycles with 20-second pauses and no pause after the last, so at most 11
                // pauses: about 220 seconds of waiting plus call time before the attempt is left
                // pending.
                for (int cycle = 1; cycle <= 12; cycle++)
                {
                    try
                    {
                        // RPS branch: taken when the session needs recovery or an earlier response
                        // left a pending evaluation. It never resends the lot.
                        if (session.RequiresRpsRecovery || pendingEvaluation != null)
                        {
                            (XmlDocument rpsResponse, AbrasfComparisonResult rpsResult) =
                                await ConsultarRpsParaReconciliacaoAsync(
                                    store,
                                    lote,
                                    attempt,
                                    session.Protocol,
                                    rpsRemessa,
                                    cycle,
                                    cancellationToken).ConfigureAwait(false);
                            if (rpsResult == AbrasfComparisonResult.Same)
                            {
                                // The RPS query found the NFS-e of this signed XML, so the send is
                                // completed as authorized.
                                return await FinalizarEnvioAutorizadoAsync(store, attempt, session.Protocol, rpsResponse, cancellationToken).ConfigureAwait(false);
                            }

                            if (rpsResult == AbrasfComparisonResult.Different)
                            {
                                // An NFS-e exists for this RPS but with other data; it ends as a
                                // conflict and is not authorized.
                                return await FinalizarConflitoRpsAsync(
                                    store,
                                    attempt,
                                    session.Protocol,
                                    rpsResponse,
                                    "O RPS localizado em Campinas contém dados divergentes do XML assinado.",
                                    cancellationToken).ConfigureAwait(false);
                            }

                            // A missing RPS counts as rejection only when the pending evaluation
                            // says so; otherwise the RPS may simply not be registered yet.
                            if (pendingEvaluation?.RejectIfRpsNotFound == true)
                            {
                                return await FinalizarRejeicaoAsync(
                                    store,
                                    attempt,
                                    session.Protocol,
                                    pendingResponse,
                                    pendingEvaluation.Messages,
                                    cancellationToken).ConfigureAwait(false);
                            }

                            // Not found and no rejection rule: the cycle ends with the protocol
                            // and XML kept.
                            ReportProgress(
                                "rps-pendente",
                                $"Remessa {remittanceId}: RPS {rpsRemessa.NumeroRPS} ainda não localizado; protocolo e XML preservados.",
                                rpsRemessa.EmpresaID);
                            // No pause after the last cycle, so the loop ends at once.
                            if (cycle < 12)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                            }
                            continue;
                        }

                        // The session chooses between sending the signed XML and consulting an
                        // existing protocol. The reception callback stores protocol and receipt as
                        // Recebida before consulting continues, so the protocol survives a failure
                        // that comes later.
                        XmlDocument consultation = await session.SendOrConsultAsync(
                            async xml =>
                            {
                                ReportProgress("envio", $"Remessa {remittanceId}, RPS {rpsRemessa.NumeroRPS}: transmitindo lote, ciclo {cycle}/12.", rpsRemessa.EmpresaID);
                                return await lote.EnviarXmlAsync(xml, cancellationToken).ConfigureAwait(false);
                            },
                            async protocol =>
                            {
                                ReportProgress("consulta-lote", $"Remessa {remittanceId}: ciclo {cycle}/12, consultando protocolo {protocol}.", rpsRemessa.EmpresaID);
                                return await lote.ConsultarLoteAsync(protocol, rpsRemessa, cancellationToken).ConfigureAwait(false);
                            },
                            async (protocol, reception) =>
                            {
                                await store.UpdateAttemptAsync(
                                    attempt.Id,
                                    "Recebida",
                                    protocol,
                                    reception.InnerXml,
                                    null,
                                    false,
                                    cancellationToken).ConfigureAwait(false);
                                ReportProgress("lote-recebido", $"Remessa {remittanceId}: lote recebido, protocolo {protocol}.", rpsRemessa.EmpresaID);
                            }).ConfigureAwait(false);

                        // The policy classifies the consultation: HasCompNfse, IsProcessing, or a
                        // situation that needs RPS reconciliation.
                        AbrasfLoteResponseEvaluation evaluation = AbrasfLoteResponsePolicy.Evaluate(consultation);
                        // Each consultation response is stored with status Consultando before the
                        // code acts on it.
                        await store.UpdateAttemptAsync(
                            attempt.Id,
                            "Consultando",
                            session.Protocol,
                            consultation.InnerXml,
                            null,
                            false,
                            cancellationToken).ConfigureAwait(false);
                        ReportProgress("retorno-consulta", $"Remessa {remittanceId}: protocolo {session.Protocol}, ciclo {cycle}/12, situação {evaluation.Situation}.", rpsRemessa.EmpresaID);

                        // A returned CompNfse is accepted only if it matches the signed XML; any
                        // other NFS-e ends as a conflict.
                        if (evaluation.HasCompNfse)
                        {
                            AbrasfComparisonResult result = AbrasfNfseComparer.Compare(attempt.SignedXml, consultation.InnerXml);
                            if (result == AbrasfComparisonResult.Same)
                            {
                                return await FinalizarEnvioAutorizadoAsync(store, attempt, session.Protocol, consultation, cancellationToken).ConfigureAwait(false);
                            }
                            return await FinalizarConflitoRpsAsync(
                                store,
                                attempt,
                                session.Protocol,
                                consultation,
                                "A NFS-e devolvida pela consulta do lote diverge do XML assinado.",
                                cancellationToken).ConfigureAwait(false);
                        }

                        // The lot is still being processed: wait and consult again in the next
                        // cycle, without reconciliation.
                        if (evaluation.IsProcessing)
                        {
                            if (cycle < 12)
                            {
                                ReportProgress("aguardando-lote", $"Remessa {remittanceId}: lote ainda não processado; próxima consulta em 20 segundos.", rpsRemessa.EmpresaID);
                                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                            }
                            continue;
                        }

                        // Any other situation without CompNfse is kept as pending, so later cycles
                        // take the RPS branch, and the RPS is queried right away before deciding.
                        pendingEvaluation = evaluation;
                        pendingResponse = consultation;
                        ReportProgress(
                            "conciliacao-rps",
                            $"Remessa {remittanceId}: situação {evaluation.Situation} sem CompNfse{FormatMessages(evaluation.Messages)}; consultando RPS {rpsRemessa.NumeroRPS} antes de decidir.",
                            rpsRemessa.EmpresaID);
                        (XmlDocument reconcileResponse, AbrasfComparisonResult reconcileResult) =
                            await ConsultarRpsParaReconciliacaoAsync(
                                store,
                                lote,
                                attempt,
                                session.Protocol,
                                rpsRemessa,
                                cycle,
                                cancellationToken).ConfigureAwait(false);
                        if (reconcileResult == AbrasfComparisonResult.Same)
                        {
                            return await FinalizarEnvioAutorizadoAsync(store, attempt, session.Protocol, reconcileResponse, cancellationToken).ConfigureAwait(false);
                        }
                        if (reconcileResult == AbrasfComparisonResult.Different)
                        {
                            return await FinalizarConflitoRpsAsync(
                                store,
                                attempt,
                                session.Protocol,
                                reconcileResponse,
                                "O RPS localizado em Campinas contém dados divergentes do XML assinado.",
                                cancellationToken).ConfigureAwait(false);
                        }

                        // The RPS was not found; the evaluation decides whether this is a final
                        // rejection or a retry in the next cycle.
                        if (evaluation.RejectIfRpsNotFound)
                        {
                            return await FinalizarRejeicaoAsync(
                                store,
                                attempt,
                                session.Protocol,
                                consultation,
                                evaluation.Messages,
                                cancellationToken).ConfigureAwait(false);
                        }

                        // No decision yet: pause before the next cycle, which goes to the RPS
                        // branch because pendingEvaluation is now set.
                        if (cycle < 12)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Errors other than cancellation mark the attempt Inconclusiva with the
                        // base message, and the next cycle retries. Once cancellation is requested
                        // the filter lets the exception propagate.
                        await store.UpdateAttemptAsync(attempt.Id, "Inconclusiva", session.Protocol, null, exception.GetBaseException().Message, false, cancellationToken).ConfigureAwait(false);
                        ReportProgress("falha-consulta", $"Remessa {remittanceId}: ciclo {cycle}/12 inconclusivo: {exception.GetBaseException().Message}. Protocolo e XML preservados.", rpsRemessa.EmpresaID);
                        if (cycle < 12)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                // After 12 cycles without a decision, the attempt is stored as ConsultaPendente
                // with a reason asking later runs to resume consulting without resending, and the
                // remittance stays pending.
                await store.UpdateAttemptAsync(attempt.Id, "ConsultaPendente", session.Protocol, null, "Autorização não confirmada após 12 ciclos; retomar consulta sem novo envio.", false, cancellationToken).ConfigureAwait(false);
                await store.KeepSendPendingAsync(remittanceId, cancellationToken).ConfigureAwait(false);
                ReportProgress("consulta-pendente", $"Remessa {remittanceId}: encerrados 12 ciclos sem autorização confirmada. Protocolo {session.Protocol ?? "não recebido"} preservado para retomada; nenhuma nova emissão será feita para este lote.", rpsRemessa.EmpresaID);
                return false;
            }
            finally
            {
                // Dispose runs on every path, including the early returns inside the loop.
                lote?.Dispose();
            }
        }

        /// <summary>
        /// Queries the NFS-e by RPS, marks the attempt ConsultandoRps (the response is not stored
        /// here), and compares the result with the signed XML. Callers act on Same or Different and
        /// treat any other result as not found.
        /// </summary>
        private async Task<(XmlDocument Response, AbrasfComparisonResult Result)> ConsultarRpsParaReconciliacaoAsync(
            AbrasfProcessingStore store,
            LoteRPS_Abrasf lote,
            AbrasfAttempt attempt,
            string protocol,
            NFSeCampinas_RPSRemessa remittance,
            int cycle,
            CancellationToken cancellationToken)
        {
            ReportProgress(
                "consulta-rps",
                $"Remessa {remittance.NFSeCampinas_RPSRemessaID}: ciclo {cycle}/12, consultando RPS {remittance.NumeroRPS} para confirmar a autorização.",
                remittance.EmpresaID);
            XmlDocument response = await lote.ConsultarNfsePorRpsAsync(remittance, cancellationToken)
                .ConfigureAwait(false);
            await store.UpdateAttemptAsync(
                attempt.Id,
                "ConsultandoRps",
                protocol,
                null,
                null,
                false,
                cancellationToken).ConfigureAwait(false);
            // The comparison works on the response's inner XML, matching how stored responses are
            // compared elsewhere.
            return (response, AbrasfNfseComparer.Compare(attempt.SignedXml, response.InnerXml));
        }

        /// <summary>
        /// Ends the send as a data conflict: the attempt is finalized as RpsDivergente with the
        /// response and reason, the remittance send fails, and ErrosLote records the reason and
        /// marks the remittance with error.
        /// </summary>
        private async Task<bool> FinalizarConflitoRpsAsync(
            AbrasfProcessingStore store,
            AbrasfAttempt attempt,
            string protocol,
            XmlDocument response,
            string reason,
            CancellationToken cancellationToken)
        {
            await store.UpdateAttemptAsync(
                attempt.Id,
                "RpsDivergente",
                protocol,
                response.InnerXml,
                reason,
                true,
                cancellationToken).ConfigureAwait(false);
            await store.FailSendAsync(
                rpsRemessa.NFSeCampinas_RPSRemessaID,
                cancellationToken).ConfigureAwait(false);
            ErrosLote(reason);
            return false;
        }

        /// <summary>
        /// Ends the send as a rejection: each MensagemRetorno becomes an error row, the attempt is
        /// finalized as Rejeitada, the send fails, and the combined reason is also written as a lot
        /// error.
        /// </summary>
        private async Task<bool> FinalizarRejeicaoAsync(
            AbrasfProcessingStore store,
            AbrasfAttempt attempt,
            string protocol,
            XmlDocument response,
            string messages,
            CancellationToken cancellationToken)
        {
            // Blank messages fall back to a fixed text, so the attempt and the error row never
            // carry an empty reason.
            string reason = string.IsNullOrWhiteSpace(messages)
                ? "Rejeição ABRASF sem mensagem."
                : messages;
            // A null response, or one without a root, skips the per-message error rows; the
            // attempt then stores a null response.
            if (response?.DocumentElement != null)
            {
                RegistrarErrosRetorno(response.DocumentElement);
            }
            await store.UpdateAttemptAsync(
                attempt.Id,
                "Rejeitada",
                protocol,
                response?.InnerXml,
                reason,
                true,
                cancellationToken).ConfigureAwait(false);
            await store.FailSendAsync(
                rpsRemessa.NFSeCampinas_RPSRemessaID,
                cancellationToken).ConfigureAwait(false);
            ErrosLote(reason);
            return false;
        }

        /// <summary>
        /// Completes an authorized send. The comparison repeats the callers' check before any
        /// write. The attempt is marked AutorizacaoConfirmada before the local completion, so if
        /// completion fails the confirmed response stays on record and the remittance is kept
        /// pending as PersistenciaPendente, with no resend.
        /// </summary>
        private async Task<bool> FinalizarEnvioAutorizadoAsync(AbrasfProcessingStore store, AbrasfAttempt attempt, string protocol, XmlDocument response, CancellationToken cancellationToken)
        {
            if (AbrasfNfseComparer.Compare(attempt.SignedXml, response.InnerXml) != AbrasfComparisonResult.Same)
            {
                throw new InvalidOperationException("A NFS-e autorizada não corresponde ao XML assinado da tentativa.");
            }
            // Parsing happens before any write, so a malformed response throws without changing
            // the attempt.
            AbrasfAuthorizedNfse authorized = AbrasfAuthorizedNfseParser.Parse(response);
            await store.UpdateAttemptAsync(attempt.Id, "AutorizacaoConfirmada", protocol, response.InnerXml, null, false, cancellationToken).ConfigureAwait(false);
            try
            {
                await store.CompleteAuthorizedSendAsync(
                    rpsRemessa.NFSeCampinas_RPSRemessaID,
                    attempt.Id,
                    authorized,
                    response.InnerXml,
                    Convert.ToInt32(usuarioBO.UserID ?? SyriVia.Utils.SyncUserIDSistema),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The reason states that authorization succeeded, so a later repair can tell this
                // case from an unsent one.
                string reason = "Autorização confirmada, mas a persistência local falhou: " + exception.GetBaseException().Message;
                await store.UpdateAttemptAsync(
                    attempt.Id,
                    "PersistenciaPendente",
                    protocol,
                    response.InnerXml,
                    reason,
                    false,
                    cancellationToken).ConfigureAwait(false);
                await store.KeepSendPendingAsync(
                    rpsRemessa.NFSeCampinas_RPSRemessaID,
                    cancellationToken).ConfigureAwait(false);
                ReportProgress(
                    "persistencia-pendente",
                    $"Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: {reason} Nenhum reenvio será realizado.",
                    rpsRemessa.EmpresaID);
                return false;
            }
            // Archive and success log happen only after local persistence succeeded.
            new AbrasfXmlArchive().TrySaveAuthorized(rpsRemessa, response.OuterXml);
            Log.Write($"{DateTime.Now} - RPS {authorized.NumeroRps} enviado com sucesso. Numero NFSe {authorized.NumeroNFe}");

            // Automatic monthly remittances get their e-mail from the monthly pipeline. Only
            // standalone remittances not yet e-mailed are handled here, and an e-mail problem
            // never turns the authorization into a failure.
            if (!rpsRemessa.NFSeSyncEnvioAutomatico && !rpsRemessa.EmailEnviado)
            {
                await ProcessarEmailAvulsoAposAutorizacaoAsync(store).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Sends the standalone e-mail and always records the attempt. Exceptions from sending are
        /// logged and count as not sent. Recording uses CancellationToken.None so it still happens
        /// during cancellation, and its own failure is only logged.
        /// </summary>
        private async Task ProcessarEmailAvulsoAposAutorizacaoAsync(AbrasfProcessingStore store)
        {
            bool emailSent = false;
            try
            {
                ReportProgress(
                    "email-avulso",
                    $"Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: enviando e-mail da NFSe avulsa.",
                    rpsRemessa.EmpresaID);
                emailSent = await EnviarEmailAvulso().ConfigureAwait(false);
            }
            catch (Exception emailException)
            {
                Log.Write($"{DateTime.Now} - Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: " +
                    $"a NFSe foi autorizada, mas o e-mail avulso falhou: {emailException.GetBaseException().Message}");
            }
            finally
            {
                try
                {
                    await store.RegisterStandaloneEmailAttemptAsync(
                        rpsRemessa.NFSeCampinas_RPSRemessaID,
                        emailSent,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception attemptException)
                {
                    Log.Write($"{DateTime.Now} - Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: " +
                        $"não foi possível registrar a tentativa de e-mail avulso: {attemptException.GetBaseException().Message}");
                }
            }
        }

        private static XmlDocument LoadXml(string xml)
        {
            // Whitespace is preserved so the loaded document keeps the stored text as it was,
            // which matters for signed XML.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }

        /// <summary>
        /// Example: a blank value gives an empty string; "E1 X" gives ", retorno: E1 X", ready to
        /// append to a progress message.
        /// </summary>
        private static string FormatMessages(string messages)
        {
            return string.IsNullOrWhiteSpace(messages) ? string.Empty : ", retorno: " + messages;
        }

        /// <summary>
        /// Cancel path for one claimed remittance. It needs the authorized return row, signs a
        /// cancellation request, stores it as an attempt and sends it up to 12 times. Confirmacao
        /// completes the cancel, MensagemRetorno text rejects it, and anything else is retried
        /// after 20 seconds. On the 12th failure the attempt is marked Esgotada, the claim released
        /// and a wrapped exception thrown.
        /// </summary>
        private async Task<bool> ProcessarCancelamentoRemessaAsync(AbrasfProcessingStore store, long remittanceId, CancellationToken cancellationToken)
        {
            await store.EnsureAbrasfAsync(remittanceId, cancellationToken).ConfigureAwait(false);
            NFSeCampinas_RPSRemessa remittance = dtRPSRemessa.SelectByID(remittanceId);
            if (remittance == null)
            {
                throw new InvalidOperationException($"A remessa ABRASF {remittanceId} não foi encontrada após o claim.");
            }
            NFSeCampinas_RPSRetorno returned = new BancoNFServico.NFSeCampinas_RPSRetorno(usuarioBO)
                .SelectByNFSeCampinas_RPSRemessaID(remittanceId);
            // Without an authorized return there is nothing to cancel; the exception makes the
            // caller release the claim.
            if (returned == null)
            {
                throw new InvalidOperationException($"A remessa ABRASF {remittanceId} não possui retorno autorizado para cancelamento.");
            }

            LoteRPS_Abrasf lote = new LoteRPS_Abrasf(
                (Utils.eAmbiente)remittance.TipoAmbiente,
                false,
                null,
                null);
            try
            {
                lote.SetArchiveContext(remittance);
                // The return row provides the NFS-e data that the cancellation request refers to.
                string cancellationDocument = lote.getDocXMLCancelamento(remittance, returned);
                if (string.IsNullOrWhiteSpace(cancellationDocument) || !lote.docAssinado)
                {
                    throw new InvalidOperationException("Não foi possível gerar ou assinar o cancelamento ABRASF.");
                }
                string signedXml = LoteRPS_Abrasf.LerXmlAssinado(cancellationDocument);
                // The cancellation attempt keeps the remittance's RPS identity together with the
                // signed request.
                AbrasfAttempt attempt = await store.GetOrCreateAttemptAsync(
                    remittanceId,
                    AbrasfOperation.Cancel,
                    remittance.EmpresaID,
                    remittance.TipoAmbiente,
                    remittance.NumeroRPS,
                    remittance.SerieRPS,
                    signedXml,
                    cancellationToken).ConfigureAwait(false);
                new AbrasfXmlArchive().TrySaveAttempt(remittance, attempt);

                for (int cycle = 1; cycle <= 12; cycle++)
                {
                    try
                    {
                        // Each cycle resends the stored signed XML; the request is not signed
                        // again.
                        XmlDocument response = await lote.EnviarXmlAsync(attempt.SignedXml, cancellationToken).ConfigureAwait(false);
                        if (response.GetElementsByTagName("Confirmacao").Count > 0)
                        {
                            // Takes the first DataHora anywhere in the response, or an empty
                            // string when there is none.
                            string cancellationDateTime = response.GetElementsByTagName("DataHora").Cast<XmlNode>().FirstOrDefault()?.InnerText ?? string.Empty;
                            await store.CompleteCancelAsync(remittanceId, cancellationDateTime, cancellationToken).ConfigureAwait(false);
                            // Stored as a final attempt state with the full response.
                            await store.UpdateAttemptAsync(attempt.Id, "Cancelada", null, response.InnerXml, null, true, cancellationToken).ConfigureAwait(false);
                            return true;
                        }

                        // Non-blank messages mean the service answered with a rejection, not a
                        // transient error.
                        string messages = ExtractMessages(response.DocumentElement);
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            await store.RejectCancelAsync(remittanceId, messages, cancellationToken).ConfigureAwait(false);
                            await store.UpdateAttemptAsync(attempt.Id, "Rejeitada", null, response.InnerXml, messages, true, cancellationToken).ConfigureAwait(false);
                            return false;
                        }

                        // Neither confirmation nor messages: thrown so that the catch clauses
                        // below retry or give up.
                        throw new InvalidOperationException("O cancelamento ABRASF retornou conteúdo inconclusivo.");
                    }
                    catch (Exception exception) when (cycle < 12 && !(exception is OperationCanceledException))
                    {
                        // Cycles 1 to 11: mark Inconclusiva and wait. Cancellation is excluded by
                        // the filter and propagates.
                        await store.UpdateAttemptAsync(attempt.Id, "Inconclusiva", null, null, exception.GetBaseException().Message, false, cancellationToken).ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        // Reached only in cycle 12, because the clause above takes the earlier
                        // cycles.
                        await store.UpdateAttemptAsync(attempt.Id, "Esgotada", null, null, exception.GetBaseException().Message, true, cancellationToken).ConfigureAwait(false);
                        await store.ReleaseAsync(remittanceId, cancellationToken).ConfigureAwait(false);
                        throw new InvalidOperationException("Falha técnica no cancelamento ABRASF após 12 ciclos.", exception);
                    }
                }
                return false;
            }
            finally
            {
                lote?.Dispose();
            }
        }

        /// <summary>
        /// Finds the first element anywhere in the document whose local name matches, ignoring
        /// namespaces; returns null when none is found or the node is not an element.
        /// </summary>
        private static XmlElement FindElement(XmlDocument document, string localName)
        {
            return document.SelectSingleNode("//*[local-name()='" + localName + "']") as XmlElement;
        }

        /// <summary>
        /// Each progress message also beats the worker heartbeat with its phase name, so monitoring
        /// sees the current phase per company.
        /// </summary>
        internal static void ReportProgress(string phase, string message, int? companyId = null)
        {
            FiscalWorkerHeartbeat.Current?.Beat(phase, companyId);
            Log.Write($"{DateTime.Now} - {message}");
        }

        /// <summary>
        /// Reads the first Situacao descendant as an integer; missing, empty or non-numeric text
        /// gives 0.
        /// </summary>
        private static int ParseSituation(XmlElement response)
        {
            return int.TryParse(response?.SelectSingleNode(".//*[local-name()='Situacao']")?.InnerText, out int situation) ? situation : 0;
        }

        /// <summary>
        /// Flattens every MensagemRetorno into text. Each becomes its non-blank Codigo, Mensagem
        /// and Correcao joined by spaces, and the messages are joined by " | ". Example: two
        /// messages give "E1 Falha | E2 Outra Corrija". A null node, or no messages, gives an empty
        /// string, which callers treat as no rejection.
        /// </summary>
        private static string ExtractMessages(XmlNode response)
        {
            if (response == null) return string.Empty;
            const string separator = " | ";
            return string.Join(separator, (response.SelectNodes(".//*[local-name()='MensagemRetorno']")?.Cast<XmlNode>() ?? Enumerable.Empty<XmlNode>())
                .Select(node => string.Join(" ", new[]
                {
                    node.SelectSingleNode(".//*[local-name()='Codigo']")?.InnerText,
                    node.SelectSingleNode(".//*[local-name()='Mensagem']")?.InnerText,
                    node.SelectSingleNode(".//*[local-name()='Correcao']")?.InnerText
                }.Where(value => !string.IsNullOrWhiteSpace(value)))));
        }

        /// <summary>
        /// Upper-cases the environment name and replaces each character that is not a letter or
        /// digit with an underscore, so "dev-2 b" becomes "DEV_2_B"; a null name becomes
        /// DESCONHECIDO.
        /// </summary>
        private static string ConsoleEnvironmentName()
        {
            return new string((SyriVia.Utils.NomeAmbiente ?? "DESCONHECIDO").ToUpperInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : '_')
                .ToArray());
        }

        /// <summary>
        /// Technical identity used when no user is supplied. It takes its user and company ids from
        /// the shared sync settings and is marked active and confirmed.
        /// </summary>
        private static UsuarioBO CriarUsuarioTecnico()
        {
            return new UsuarioBO
            {
                UserID = SyriVia.Utils.SyncUserIDSistema,
                EmpresaID = SyriVia.Utils.SyncEmpresaID,
                UserNome = "Console NFSe ABRASF",
                Login = "nfse.abrasf.console@empresa.example",
                IP = "127.0.0.1",
                Ativo = true,
                Confirmado = true,
                UserPrincipal = false
            };
        }

        /// <summary>
        /// Older cancellation path: every exception is caught and logged, and one failure stops
        /// the rest of the batch.
        /// </summary>
        public void EnviarLoteCancelamentoPendentes()
        {
            try
            {
                // Loads every remittance waiting for cancellation; each one is sent on its own.
                List<NFSeCampinas_RPSRemessa> remessasCanPendentes = dtRPSRemessa.SelectByCancelamentosPendentes();

                Log.Write(string.Format("{0} - Foram encontradas {1} nota(s) pendentes de cancelamento para envio.",
                    DateTime.Now,
                    remessasCanPendentes == null ? 0 : remessasCanPendentes.Count()));

                if (remessasCanPendentes == null || remessasCanPendentes.Count() == 0)
                {
                    return;
                }

                foreach (NFSeCampinas_RPSRemessa rpsRemessaCan in remessasCanPendentes)
                {
                    // The return row supplies the data of the cancellation request; its accessor
                    // is built with a null user.
                    NFSeCampinas_RPSRetorno dtRetornoCan = new BancoNFServico.NFSeCampinas_RPSRetorno(null).SelectByNFSeCampinas_RPSRemessaID(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                    Log.Write(string.Format("{0} - Cancelando a NFSe do RPS {1}.", DateTime.Now, rpsRemessaCan.NumeroRPS));

                    using (LoteRPS_Abrasf loteCan = new LoteRPS_Abrasf((Utils.eAmbiente)rpsRemessaCan.TipoAmbiente, false, null, null))
                    {
                        loteCan.SetArchiveContext(rpsRemessaCan);
                        string docXMLCan = loteCan.getDocXMLCancelamento(rpsRemessaCan, dtRetornoCan);

                        // When the XML could not be produced or signed, the remittance is skipped
                        // with no status change.
                        if (!string.IsNullOrEmpty(docXMLCan) && loteCan.docAssinado)
                        {
                            XmlDocument outPutXMLCan = loteCan.EnviarLoteCancelamento(docXMLCan);

                            if (outPutXMLCan != null)
                            {
                                // Confirmacao means success; the first DataHora is stored as the
                                // cancellation time.
                                XmlNodeList lstrRetornoCan = outPutXMLCan.DocumentElement.GetElementsByTagName("Confirmacao");

                                if (lstrRetornoCan != null && lstrRetornoCan.Count > 0)
                                {
                                    new BancoNFServico.NFSeCampinas_RPSRemessa(null).update_CanceladaSucesso(rpsRemessaCan.NFSeCampinas_RPSRemessaID, outPutXMLCan.DocumentElement.GetElementsByTagName("DataHora")[0].InnerText);
                                    Log.Write(string.Format("{0} - Cancelamento do RPS {1} efetuado com sucesso.", DateTime.Now, rpsRemessaCan.NumeroRPS));
                                }
                                else
                                {
                                    lstrRetornoCan = outPutXMLCan.DocumentElement.GetElementsByTagName("ListaMensagemRetorno");

                                    if (lstrRetornoCan != null && lstrRetornoCan.Count > 0 && !string.IsNullOrEmpty(lstrRetornoCan[0].InnerText))
                                    {
                                        // Only the first MensagemRetorno is recorded. Its code
                                        // loses the first character before parsing, so "E123" is
                                        // stored as 123.
                                        string idsErrosRetornoCan = ((XmlElement)lstrRetornoCan[0]["MensagemRetorno"]).GetElementsByTagName("Codigo")[0].InnerText;

                                        NFSeCampinas_RPSRemessaErrosRetorno rpsErrosRetornoCan = new NFSeCampinas_RPSRemessaErrosRetorno();
                                        rpsErrosRetornoCan.NFSeCampinas_RPSRemessaID = rpsRemessaCan.NFSeCampinas_RPSRemessaID;
                                        rpsErrosRetornoCan.Codigo = int.Parse(idsErrosRetornoCan.Substring(1, idsErrosRetornoCan.Length - 1));
                                        rpsErrosRetornoCan.Descricao = ((XmlElement)lstrRetornoCan[0]["MensagemRetorno"]).GetElementsByTagName("Mensagem")[0].InnerText + ":" + ((XmlElement)lstrRetornoCan[0]["MensagemRetorno"]).GetElementsByTagName("Correcao")[0].InnerText;
                                        rpsErrosRetornoCan.InscricaoPrestador = rpsRemessaCan.InscricaoMunicipalPrestador;
                                        rpsErrosRetornoCan.RazaoSocialPrestador = rpsRemessaCan.RazaoSocialPrestador;
                                        rpsErrosRetornoCan.ErroItem = 1;
                                        rpsErrosRetornoCan.NumeroRPS = rpsRemessaCan.NumeroRPS;
                                        rpsErrosRetornoCan.SerieRPS = rpsRemessaCan.SerieRPS;
                                        rpsErrosRetornoCan.DataEmissaoRPS = rpsRemessaCan.DataEmissaoRPS;
                                        NFSeCampinas_RPSRetorno rpsRetornoCan = new BancoNFServico.NFSeCampinas_RPSRetorno(null).SelectByNFSeCampinas_RPSRemessaID(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                                        // Lot number from the return row, or 0 when there is none.
                                        rpsErrosRetornoCan.NumeroLote = rpsRetornoCan == null ? 0L : rpsRetornoCan.NumeroLote;

                                        new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(null).Insert(rpsErrosRetornoCan);

                                        // The remittance is flagged as a failed cancellation after
                                        // the error row is written.
                                        new BancoNFServico.NFSeCampinas_RPSRemessa(null).Update_Cancelar_ComErro(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                                        Log.Write(string.Format("{0} - Erro no cancelamento da NFSe do RPS {1}.", DateTime.Now, rpsRemessaCan.NumeroRPS));
                                    }
                                    else
                                    {
                                        // No readable messages: a generic error with code 0 is
                                        // recorded and the cancellation marked as failed.
                                        NFSeCampinas_RPSRemessaErrosRetorno rpsErrosRetornoCan = new NFSeCampinas_RPSRemessaErrosRetorno();
                                        rpsErrosRetornoCan.NFSeCampinas_RPSRemessaID = rpsRemessaCan.NFSeCampinas_RPSRemessaID;
                                        rpsErrosRetornoCan.Codigo = 0;
                                        rpsErrosRetornoCan.Descricao = string.Format("{0} - Erro. Não foi possivel ler o retorno do envio do cancelamento da NFSe do RPS: {0} - {1}.\n", DateTime.Now, rpsRemessaCan.NumeroRPS);
                                        rpsErrosRetornoCan.InscricaoPrestador = rpsRemessaCan.InscricaoMunicipalPrestador;
                                        rpsErrosRetornoCan.RazaoSocialPrestador = rpsRemessaCan.RazaoSocialPrestador;
                                        rpsErrosRetornoCan.ErroItem = 1;
                                        rpsErrosRetornoCan.NumeroRPS = rpsRemessaCan.NumeroRPS;
                                        rpsErrosRetornoCan.SerieRPS = rpsRemessaCan.SerieRPS;
                                        rpsErrosRetornoCan.DataEmissaoRPS = rpsRemessaCan.DataEmissaoRPS;
                                        NFSeCampinas_RPSRetorno rpsRetornoCan = new BancoNFServico.NFSeCampinas_RPSRetorno(null).SelectByNFSeCampinas_RPSRemessaID(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                                        rpsErrosRetornoCan.NumeroLote = rpsRetornoCan == null ? 0L : rpsRetornoCan.NumeroLote;

                                        new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(null).Insert(rpsErrosRetornoCan);

                                        new BancoNFServico.NFSeCampinas_RPSRemessa(null).Update_Cancelar_ComErro(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                                        Log.Write(string.Format("{0} - Erro no cancelamento da NFSe do RPS {1}.", DateTime.Now, rpsRemessaCan.NumeroRPS));
                                    }
                                }
                            }
                            else
                            {
                                // A null response marks the cancellation as failed and only logs;
                                // no error row is written.
                                new BancoNFServico.NFSeCampinas_RPSRemessa(null).Update_Cancelar_ComErro(rpsRemessaCan.NFSeCampinas_RPSRemessaID);
                                Log.Write(string.Format("{0} - Erro. Não foi possivel ler o retorno do envio do cancelamento da NFSe do RPS: {0} - {1}.\n", DateTime.Now, rpsRemessaCan.NumeroRPS));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msgError = ex.Message;
                Log.Write(string.Format("{0} - Falha no cancelamento de NFSe pendente; remessas restantes não processadas nesta execução: {1} - {2}", DateTime.Now, msgError, ex.StackTrace));
            }
        }

        /// <summary>
        /// Older send path. It sends each pending remittance synchronously, sending once and then
        /// consulting once, with up to three passes per remittance when exceptions occur. There is
        /// no attempt store, so nothing is resumed across runs.
        /// </summary>
        public void EnviarLotePendentes()
        {
            List<NFSeCampinas_RPSRemessa> remessasPendentes = dtRPSRemessa.SelectByPendentes();

            Log.Write(string.Format("{0} - Foram encontradas {1} nota(s) pendentes para envio.",
                DateTime.Now,
                remessasPendentes == null ? 0 : remessasPendentes.Count()));

            if (remessasPendentes == null || remessasPendentes.Count() == 0)
            {
                return;
            }

            foreach (NFSeCampinas_RPSRemessa rpsRemessa in remessasPendentes)
            {
                // Computed once per remittance, before the retry loop, so retries reuse the same
                // number.
                ProximoNumeroRPS = Utils.getUltimoNumeroRPS(rpsRemessa.EmpresaID) + 1L;

                int ct = 1;
                // ct counts passes. Only an exception increments it, and setting it to 4 ends the
                // loop after a pass that did not throw.
                while (ct <= 3)
                {
                    try
                    {
                        // Taker shell built from the remittance fields, with the CNPJ masked.
                        Emptomadora = new Empresas();
                        Emptomadora.EmpresaID = rpsRemessa.EmpresaID;
                        Emptomadora.RazaoSocial = rpsRemessa.RazaoSocialTomador;
                        Emptomadora.CNPJ = SyriVia.Utils.MascaraCnpj(rpsRemessa.CPFCNPJTomador);

                        // If the computed number differs from the stored one, the remittance is
                        // renumbered and saved before the XML is built.
                        if (ProximoNumeroRPS > 0 && ProximoNumeroRPS != rpsRemessa.NumeroRPS)
                        {
                            rpsRemessa.NumeroRPS = ProximoNumeroRPS;
                            dtRPSRemessa.Update_NumeroRPS(rpsRemessa.NumeroRPS, rpsRemessa.NFSeCampinas_RPSRemessaID);
                        }

                        // The instance field is set so ErrosLote and the signature data see this
                        // remittance.
                        this.rpsRemessa = rpsRemessa;
                        rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(rpsRemessa.NFSeCampinas_RPSRemessaID);

                        Log.Write(string.Format("{0} - Enviando RPS {1}.", DateTime.Now, rpsRemessa.NumeroRPS));

                        using (LoteRPS_Abrasf lote = new LoteRPS_Abrasf((Utils.eAmbiente)this.rpsRemessa.TipoAmbiente, false, null, null))
                        {
                            lote.SetArchiveContext(this.rpsRemessa);
                            string docXML = lote.getDocXML(
                                this.rpsRemessa,
                                rpsRemessa_Itens,
                                rpsDeducao,
                                prestadora);

                            if (!string.IsNullOrEmpty(docXML) && lote.docAssinado)
                            {
                                XmlDocument outPutXML = lote.EnviarLote(docXML);
                                XmlDocument outPutXMLConsulta = new XmlDocument();

                                // A null send or consult response writes a lot error and stops
                                // trying this remittance.
                                if (outPutXML == null)
                                {
                                    ErrosLote("Possível problema na geração ou assinatura do arquivo xml. Serviço: RecepcionarLoteRps");
                                    break;
                                }

                                // The consultation receives the send response's text.
                                outPutXMLConsulta = lote.ConsultaLote(outPutXML.InnerXml);

                                if (outPutXMLConsulta == null)
                                {
                                    ErrosLote("Possível problema na geração ou assinatura do arquivo xml. Serviço: ConsultarLoteRps");
                                    break;
                                }

                                XmlNodeList Nodes = outPutXMLConsulta.DocumentElement.GetElementsByTagName("ConsultarLoteRpsResposta");
                                XmlElement lstrRetorno = (XmlElement)Nodes[0];

                                int situacao = 0;
                                // Missing or non-numeric Situacao text leaves situacao at 0, which
                                // falls through to the NFS-e list below.
                                int.TryParse(lstrRetorno.GetElementsByTagName("Situacao")[0].InnerText, out situacao);

                                // Situations 1 and 3 are handled as errors: each MensagemRetorno
                                // is recorded, with its code minus the first character, and the
                                // remittance marked with error.
                                if (situacao == 1 || situacao == 3)
                                {
                                    XmlNodeList ids = ((XmlElement)lstrRetorno.GetElementsByTagName("ListaMensagemRetorno")[0]).SelectNodes("MensagemRetorno");
                                    foreach (XmlElement item in ids)
                                    {
                                        string idsErrosRetorno = item.GetElementsByTagName("Codigo").Item(0).InnerText;

                                        NFSeCampinas_RPSRemessaErrosRetorno rpsErrosRetorno = new NFSeCampinas_RPSRemessaErrosRetorno();
                                        rpsErrosRetorno.NFSeCampinas_RPSRemessaID = this.rpsRemessa.NFSeCampinas_RPSRemessaID;
                                        rpsErrosRetorno.ErroItem = 1;
                                        rpsErrosRetorno.NumeroLote = Convert.ToInt64(this.rpsRemessa.NumeroRPS);
                                        rpsErrosRetorno.Codigo = Convert.ToInt32(idsErrosRetorno.Substring(1));
                                        rpsErrosRetorno.Descricao = item.GetElementsByTagName("Mensagem").Item(0).InnerText + " " + item.GetElementsByTagName("Correcao").Item(0).InnerText;
                                        rpsErrosRetorno.InscricaoPrestador = this.rpsRemessa.InscricaoMunicipalPrestador;
                                        rpsErrosRetorno.SerieRPS = this.rpsRemessa.SerieRPS;
                                        rpsErrosRetorno.NumeroRPS = Convert.ToInt64(this.rpsRemessa.NumeroRPS);
                                        rpsErrosRetorno.DataEmissaoRPS = Convert.ToDateTime(this.rpsRemessa.DataEmissaoRPS);
                                        rpsErrosRetorno.RazaoSocialPrestador = this.rpsRemessa.RazaoSocialPrestador;

                                        new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(usuarioBO).Insert(rpsErrosRetorno);

                                        BancoNFServico.NFSeCampinas_RPSRemessa dtRPSRemessa = new BancoNFServico.NFSeCampinas_RPSRemessa(null);
                                        dtRPSRemessa.Update_ComErro(this.rpsRemessa.NFSeCampinas_RPSRemessaID);
                                    }
                                    break;
                                }

                                // Situation 2 (received, not yet processed) has no invoice list;
                                // the remittance stays pending for a later run without resending.
                                if (situacao == 2)
                                {
                                    Log.Write(string.Format("{0} - Lote do RPS {1} recebido e ainda não processado; remessa permanece pendente.", DateTime.Now, this.rpsRemessa.NumeroRPS));
                                    break;
                                }

                                // Other situations read every CompNfse into a return row; a failed
                                // insert throws, and the catch logs it and counts a pass.
                                BancoNFServico.NFSeCampinas_RPSRetorno dtRetorno = new BancoNFServico.NFSeCampinas_RPSRetorno(usuarioBO);

                                foreach (XmlElement loteRetorno in lstrRetorno.GetElementsByTagName("ListaNfse").Item(0).SelectNodes("CompNfse"))
                                {
                                    XmlNode nfse = loteRetorno.SelectSingleNode("Nfse").SelectSingleNode("InfNfse");
                                    XmlNode infoPrestador = nfse.SelectSingleNode("PrestadorServico");
                                    XmlNode declaracaoPrestacaoServico = nfse.SelectSingleNode("DeclaracaoPrestacaoServico")
                                        .SelectSingleNode("InfDeclaracaoPrestacaoServico")
                                        .SelectSingleNode("Rps");

                                    NFSeCampinas_RPSRetorno rpsRetorno = new NFSeCampinas_RPSRetorno();
                                    rpsRetorno.NFSeCampinas_RPSRemessaID = this.rpsRemessa.NFSeCampinas_RPSRemessaID;
                                    // The NFS-e Numero fills both NumeroLote and NumeroNFe.
                                    rpsRetorno.NumeroLote = Convert.ToInt64(nfse.SelectSingleNode("Numero").InnerText);
                                    rpsRetorno.DataEnvioLote = Convert.ToDateTime(nfse.SelectSingleNode("DataEmissao")?.InnerText);
                                    rpsRetorno.RetornoItem = 1;
                                    rpsRetorno.InscricaoPrestador = infoPrestador.SelectSingleNode("IdentificacaoPrestador").SelectSingleNode("InscricaoMunicipal").InnerText;
                                    rpsRetorno.NumeroNFe = Convert.ToInt64(nfse.SelectSingleNode("Numero").InnerText);
                                    rpsRetorno.CodigoVerificacao = nfse.SelectSingleNode("CodigoVerificacao").InnerText;
                                    rpsRetorno.RazaoSocialPrestador = infoPrestador.SelectSingleNode("RazaoSocial").InnerText;
                                    rpsRetorno.SerieRPS = declaracaoPrestacaoServico.SelectSingleNode("IdentificacaoRps").SelectSingleNode("Serie").InnerText;
                                    rpsRetorno.NumeroRPS = Convert.ToInt64(declaracaoPrestacaoServico.SelectSingleNode("IdentificacaoRps").SelectSingleNode("Numero").InnerText);
                                    rpsRetorno.DataEmissaoRPS = Convert.ToDateTime(nfse.SelectSingleNode("DataEmissao").InnerText);
                                    var retornoInsert = dtRetorno.Insert(rpsRetorno);
                                    if (!retornoInsert.Success || rpsRetorno.NFSeCampinas_RPSRetornoID <= 0)
                                    {
                                        throw new DataException("Não foi possível persistir o retorno autorizado da NFS-e: "
                                            + retornoInsert.Mensagem);
                                    }

                                    Log.Write(string.Format("{0} - RPS {1} enviado com sucesso. Número NFSe {2}",
                                        DateTime.Now,
                                        this.rpsRemessa.NumeroRPS,
                                        rpsRetorno.NumeroNFe));
                                }

                                // The remittance is marked sent, and the response archived, only
                                // after every return row was stored.
                                this.rpsRemessa.Enviada = true;
                                dtRPSRemessa.Update_Enviada(this.rpsRemessa.NFSeCampinas_RPSRemessaID);
                                new AbrasfXmlArchive().TrySaveAuthorized(this.rpsRemessa, outPutXMLConsulta.OuterXml);

                                ProximoNumeroRPS++;
                                break;
                            }
                            else
                            {
                                // Generation or signing failed: one generic error row with lot
                                // number 0, and the remittance marked with error.
                                NFSeCampinas_RPSRemessaErrosRetorno rpsErrosRetorno = new NFSeCampinas_RPSRemessaErrosRetorno();
                                rpsErrosRetorno.NFSeCampinas_RPSRemessaID = this.rpsRemessa.NFSeCampinas_RPSRemessaID;
                                rpsErrosRetorno.Descricao = string.Format("{0} - Não possivel emitir a NFSe. Erro na geração do xml(verificar também o certificado) ou na leitura do retorno do envio", DateTime.Now);
                                rpsErrosRetorno.InscricaoPrestador = this.rpsRemessa.InscricaoMunicipalPrestador;
                                rpsErrosRetorno.RazaoSocialPrestador = this.rpsRemessa.RazaoSocialPrestador;
                                rpsErrosRetorno.ErroItem = 1;
                                rpsErrosRetorno.NumeroRPS = this.rpsRemessa.NumeroRPS;
                                rpsErrosRetorno.SerieRPS = this.rpsRemessa.SerieRPS;
                                rpsErrosRetorno.DataEmissaoRPS = this.rpsRemessa.DataEmissaoRPS;
                                rpsErrosRetorno.NumeroLote = 0;

                                new BancoNFServico.NFSeCampinas_RPSRemessa(null).Update_ComErro(this.rpsRemessa.NFSeCampinas_RPSRemessaID);
                                new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(null).Insert(rpsErrosRetorno);

                                Log.Write(string.Format("{0} - Não possivel emitir a NFSe. Erro na geração do xml(verificar também o certificado) ou na leitura do retorno do envio", DateTime.Now));
                            }

                            // Ends the retry loop after a pass that did not throw.
                            ct = 4;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the message and stack trace, then tries again, up to three passes
                        // in total.
                        Log.Write(string.Format("{0} - {1}", DateTime.Now, (ex.Message + " - " + ex.StackTrace)));
                        ct++;
                    }
                }
            }
        }

        /// <summary>
        /// Monthly billing entry; NfseMonthlyBillingService runs the stages back through this
        /// instance.
        /// </summary>
        public Task<AbrasfExecutionResult> GerarLoteMensalAsync(DateTime competencia, int? contaBancariaId = null, int? limit = null, IReadOnlyCollection<string> cnpjs = null)
        {
            return new NfseMonthlyBillingService(this).RunAsync(competencia, contaBancariaId, limit, cnpjs);
        }

        /// <summary>
        /// Builds the monthly taker list in two parts. Individual companies selected for the
        /// competence are matched to their billing person; grouped payers get one invoice that sums
        /// the plans of their member companies. Entries without a person, and groups with no
        /// members or a non-positive total, are logged and skipped.
        /// </summary>
        internal List<TomadorMensalNfse> CarregarTomadoresMensais(DateTime competencia)
        {
            List<TomadorMensalNfse> tomadores = new List<TomadorMensalNfse>();
            BancoCadastros.Empresas daoEmpresas = new BancoCadastros.Empresas(usuarioBO);
            BancoCadastros.Pessoas daoPessoas = new BancoCadastros.Pessoas(usuarioBO);

            List<Empresas> empresasMensais = daoEmpresas.SelectEnviarNFSe(competencia) ?? new List<Empresas>();
            if (empresasMensais.Count > 0)
            {
                // Loads the people for the company ids; the list also seeds PessoasTomadora for
                // EncontrarPessoaTomadora.
                List<Pessoas> pessoasMensais = daoPessoas.SelectListaByIDs(
                    empresasMensais.Select(e => e.EmpresaID.ToString()).ToArray(),
                    false) ?? new List<Pessoas>();
                PessoasTomadora = pessoasMensais;

                foreach (Empresas empresa in empresasMensais)
                {
                    Pessoas pessoa = EncontrarPessoaTomadora(empresa);
                    // A missing person, or one without a positive id, skips the company with a log
                    // line.
                    if (pessoa == null || pessoa.PessoaID <= 0)
                    {
                        Log.Write($"{DateTime.Now} - Pessoa tomadora não encontrada para a empresa {empresa.EmpresaID} - {empresa.RazaoSocial}.");
                        continue;
                    }

                    tomadores.Add(new TomadorMensalNfse
                    {
                        Empresa = empresa,
                        Pessoa = pessoa,
                        ValorTotalPlano = empresa.VALORTOTALPLANO,
                        PlanoDescricaoNFSe = empresa.PlanoDescricaoNFSe,
                        NFSEDescontoISS = empresa.NFSEDescontoISS,
                        NFSETipoRecolhimento = ResolverTipoRecolhimento(empresa.NFSETipoRecolhimento),
                        Agrupado = false
                    });
                }
            }
            else
            {
                // PessoasTomadora is still initialized, so the grouped part below can add to it.
                PessoasTomadora = new List<Pessoas>();
            }

            System.Data.DataTable agrupados = daoPessoas.SelectEnviarNFSeAgrupados(competencia);
            if (agrupados != null && agrupados.Rows.Count > 0)
            {
                string[] pessoaIDs = agrupados.Rows.Cast<DataRow>()
                    .Select(row => row["PessoaID"].ToString())
                    .ToArray();
                List<Pessoas> pessoasAgrupadas = daoPessoas.SelectListaByIDs(pessoaIDs, true) ?? new List<Pessoas>();
                // Adds grouped payers to PessoasTomadora without duplicating a PessoaID already
                // present.
                PessoasTomadora.AddRange(pessoasAgrupadas.Where(p => PessoasTomadora.All(existente => existente.PessoaID != p.PessoaID)));

                foreach (DataRow row in agrupados.Rows)
                {
                    long pessoaId = GetLong(row, "PessoaID");
                    // Falls back to a single lookup when the batch load did not return this
                    // person.
                    Pessoas pessoa = pessoasAgrupadas.FirstOrDefault(p => p.PessoaID == pessoaId)
                        ?? daoPessoas.SelectByID(pessoaId);
                    if (pessoa == null || pessoa.PessoaID <= 0)
                    {
                        Log.Write($"{DateTime.Now} - Pessoa pagadora agrupada não encontrada. PessoaID={pessoaId}.");
                        continue;
                    }

                    List<GroupedPayerCompanyData> detalhesAgrupados = daoEmpresas.SelectGroupedCompanyDetailsByPagadorID(pessoa.PessoaID)
                        ?? new List<GroupedPayerCompanyData>();
                    // Example: members with plans 100 and 50 give a grouped value of 150; a group
                    // whose members sum to 0 is skipped.
                    decimal totalAgrupado = detalhesAgrupados.Sum(item => item.ValorTotalPlano);
                    if (detalhesAgrupados.Count == 0 || totalAgrupado <= 0)
                    {
                        Log.Write($"{DateTime.Now} - Grupo do pagador PessoaID {pessoa.PessoaID} ignorado: nenhum integrante ativo com plano/API de valor positivo.");
                        continue;
                    }

                    // Grouped entries use a company shell built from the row and a description
                    // listing each distinct plan.
                    tomadores.Add(new TomadorMensalNfse
                    {
                        Empresa = CriarEmpresaAgrupada(row, pessoa),
                        Pessoa = pessoa,
                        ValorTotalPlano = totalAgrupado,
                        PlanoDescricaoNFSe = CriarDescricaoNFSeAgrupada(detalhesAgrupados),
                        NFSEDescontoISS = GetDecimal(row, "NFSEDescontoISS"),
                        NFSETipoRecolhimento = ResolverTipoRecolhimento(GetString(row, "NFSETipoRecolhimento")),
                        Agrupado = true
                    });
                }
            }

            return tomadores;
        }

        /// <summary>
        /// Invoice stage of a monthly job. It validates the taker, provider, certificate and single
        /// receivable, then resumes an existing automatic remittance for the same provider,
        /// competence, CNPJ and person, or creates a new one with its item. The remittance id is
        /// stored on the job for the later stages; authorization happens in
        /// AutorizarRemessaMensalAsync.
        /// </summary>
        internal async Task<AbrasfMonthlyStageOutcome> ProcessarEtapaNfseMensalAsync(
            TrabalhoMensalNfse trabalho,
            CancellationToken cancellationToken)
        {
            TomadorMensalNfse tomador = trabalho.Tomador;
            DateTime competencia = trabalho.Competencia;
            if (tomador == null || tomador.Empresa == null || tomador.Pessoa == null)
            {
                return AbrasfMonthlyStageOutcome.Failed;
            }
            if (tomador.ValorTotalPlano <= 0)
            {
                Log.Write($"{DateTime.Now} - NFSe mensal não emitida para {tomador.Empresa.RazaoSocial}. Valor total do plano zerado.");
                return AbrasfMonthlyStageOutcome.Failed;
            }

            // Resets the per-job fields because this instance may have handled another job before.
            guidBoleto = string.Empty;
            boletoQuitado = false;
            Emptomadora = tomador.Empresa;
            prestadora = CriarPrestadoraSync();
            ReportProgress(
                "validacao-prestador",
                $"Validando prestador {prestadora.EmpresaID} e conta a receber do cliente {tomador.Empresa.RazaoSocial}.",
                prestadora.EmpresaID);
            // The certificate and receivable checks throw before any remittance is created.
            ValidarCertificadoEmpresa(prestadora.EmpresaID);
            tomador.ContaReceber = ObterContaReceberUnica(tomador, competencia);
            AbrasfProcessingStore store = new AbrasfProcessingStore();
            long? existingRemittanceId = await store.FindAutomaticRemittanceAsync(
                prestadora.EmpresaID,
                competencia,
                tomador.Empresa.CNPJ,
                cancellationToken,
                tomador.Pessoa.PessoaID).ConfigureAwait(false);
            if (existingRemittanceId.HasValue)
            {
                // Resumed remittance: both fields are reloaded because the authorization step and
                // the helpers read them.
                rpsRemessa = dtRPSRemessa.SelectByID(existingRemittanceId.Value);
                rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(existingRemittanceId.Value)
                    ?? new List<NFSeCampinas_RPSRemessa_Itens>();
                trabalho.RemittanceId = existingRemittanceId.Value;

                // Existing remittance: a cancelled one fails; one already sent and e-mailed is
                // complete.
                if (rpsRemessa == null || rpsRemessa.Cancelada)
                {
                    return AbrasfMonthlyStageOutcome.Failed;
                }
                if (rpsRemessa.Enviada && rpsRemessa.EmailEnviado)
                {
                    return AbrasfMonthlyStageOutcome.Completed;
                }
                // Without an external authorizer, a remittance with error and no recoverable
                // attempt is not sent again; it stays failed.
                if (MonthlyAuthorizer == null
                    && rpsRemessa.ComErro
                    && await store.FindRecoverableAttemptAsync(
                        existingRemittanceId.Value,
                        AbrasfOperation.Send,
                        cancellationToken).ConfigureAwait(false) == null)
                {
                    return AbrasfMonthlyStageOutcome.Failed;
                }

                return await AutorizarRemessaMensalAsync(trabalho, store, cancellationToken).ConfigureAwait(false);
            }

            rpsRemessa = CriarRemessaMensal(tomador, competencia);
            // The insert must set the generated id; otherwise the stage throws with the accessor's
            // message or a default text.
            var remessaInsert = dtRPSRemessa.Insert(rpsRemessa);
            if (!remessaInsert.Success || rpsRemessa.NFSeCampinas_RPSRemessaID <= 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(remessaInsert.Mensagem)
                    ? "Não foi possível gravar o registro da remessa."
                    : remessaInsert.Mensagem);
            }

            // Built after rpsRemessa is assigned, because the item's taxable flag reads
            // rpsRemessa.Tributacao.
            rpsRemessa_Itens = CriarItensMensais(tomador);
            int itensGravados = 0;
            foreach (NFSeCampinas_RPSRemessa_Itens item in rpsRemessa_Itens)
            {
                item.NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID;
                if (dtRPSRemessa_Itens.Insert(item).Success)
                {
                    itensGravados++;
                }
            }

            // Partial item writes are rolled back: the items are deleted and, when a GUID is
            // known, the remittance row too; then the stage throws.
            if (itensGravados != rpsRemessa_Itens.Count)
            {
                dtRPSRemessa_Itens.DeleteByNFSeCampinas_RPSRemessaID(rpsRemessa.NFSeCampinas_RPSRemessaID);
                if (rpsRemessa.GUID.HasValue)
                {
                    dtRPSRemessa.Delete(rpsRemessa.GUID.Value);
                }
                throw new InvalidOperationException("Não foi possível gravar todos os itens da remessa.");
            }

            // Reloads both from the database so later steps see the stored values.
            rpsRemessa = dtRPSRemessa.SelectByID(rpsRemessa.NFSeCampinas_RPSRemessaID);
            rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(rpsRemessa.NFSeCampinas_RPSRemessaID);
            trabalho.RemittanceId = rpsRemessa.NFSeCampinas_RPSRemessaID;
            // Only the ABRASF path needs the local signature here; the send path computes it again
            // after reserving the RPS number.
            if (MonthlyAuthorizer == null)
            {
                SetAssinatura(rpsRemessa, rpsRemessa_Itens, new NFSeCampinas_RPSDeducao());
            }

            return await AutorizarRemessaMensalAsync(trabalho, store, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Authorization step shared by new and resumed monthly remittances. With an authorizer it
        /// delegates and then requires the reloaded remittance to be marked sent; otherwise it
        /// claims the remittance and runs the ABRASF send. Returns Completed when the e-mail was
        /// already sent, Continue to go on to the billet stage, and Failed when the invoice is not
        /// authorized.
        /// </summary>
        private async Task<AbrasfMonthlyStageOutcome> AutorizarRemessaMensalAsync(
            TrabalhoMensalNfse trabalho,
            AbrasfProcessingStore store,
            CancellationToken cancellationToken)
        {
            if (MonthlyAuthorizer != null && !rpsRemessa.Enviada)
            {
                if (!await MonthlyAuthorizer.AuthorizeAsync(
                    rpsRemessa.NFSeCampinas_RPSRemessaID,
                    cancellationToken).ConfigureAwait(false))
                {
                    return AbrasfMonthlyStageOutcome.Failed;
                }
                // Reloaded because the authorizer persists the result on its own; the sent flag is
                // the proof.
                rpsRemessa = dtRPSRemessa.SelectByID(rpsRemessa.NFSeCampinas_RPSRemessaID);
                if (!rpsRemessa.Enviada)
                {
                    throw new InvalidOperationException(
                        "O autorizador Nacional não confirmou a persistência da autorização.");
                }
            }
            else if (!rpsRemessa.Enviada)
            {
                ReportProgress("claim-mensal", $"Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: adquirindo processamento mensal.", rpsRemessa.EmpresaID);
                // The claim keeps two runs from sending the same monthly remittance; a refused
                // claim is an error.
                if (!await store.ClaimMonthlyAsync(rpsRemessa.NFSeCampinas_RPSRemessaID, cancellationToken)
                    .ConfigureAwait(false))
                {
                    throw new InvalidOperationException($"A NFS-e mensal {rpsRemessa.NFSeCampinas_RPSRemessaID} já está em processamento.");
                }

                try
                {
                    if (!await ProcessarEnvioRemessaAsync(
                        store,
                        rpsRemessa.NFSeCampinas_RPSRemessaID,
                        cancellationToken).ConfigureAwait(false))
                    {
                        return AbrasfMonthlyStageOutcome.Failed;
                    }
                }
                catch
                {
                    // On any exception the claim is released, without cancellation so the release
                    // itself runs, and the exception is rethrown.
                    await store.ReleaseAsync(
                        rpsRemessa.NFSeCampinas_RPSRemessaID,
                        CancellationToken.None).ConfigureAwait(false);
                    throw;
                }

                // Reloads to pick up the flags the send path set.
                rpsRemessa = dtRPSRemessa.SelectByID(rpsRemessa.NFSeCampinas_RPSRemessaID);
            }

            trabalho.RemittanceId = rpsRemessa.NFSeCampinas_RPSRemessaID;
            return rpsRemessa.EmailEnviado
                ? AbrasfMonthlyStageOutcome.Completed
                : AbrasfMonthlyStageOutcome.Continue;
        }

        /// <summary>
        /// Billet stage. It requires an authorized remittance, skips when the e-mail was already
        /// sent, stores the billet result on the job for the e-mail stage, and records
        /// BoletoPronto.
        /// </summary>
        internal async Task<AbrasfMonthlyStageOutcome> ProcessarEtapaBoletoMensalAsync(
            TrabalhoMensalNfse trabalho,
            CancellationToken cancellationToken)
        {
            CarregarContextoMensal(trabalho);
            if (!rpsRemessa.Enviada)
            {
                throw new InvalidOperationException($"A remessa mensal {trabalho.RemittanceId} ainda não foi autorizada.");
            }
            if (rpsRemessa.EmailEnviado)
            {
                return AbrasfMonthlyStageOutcome.Completed;
            }

            ReportProgress(
                "boleto-mensal",
                $"Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: revalidando conta e reutilizando ou gerando boleto.",
                rpsRemessa.EmpresaID);
            trabalho.ResultadoBoleto = await GerarBoletoMensalAsync(
                trabalho.Tomador,
                trabalho.Competencia,
                trabalho.ContaBancariaId).ConfigureAwait(false);
            await new AbrasfProcessingStore().UpdateMonthlyStateAsync(
                rpsRemessa.NFSeCampinas_RPSRemessaID,
                "BoletoPronto",
                cancellationToken).ConfigureAwait(false);
            return AbrasfMonthlyStageOutcome.Continue;
        }

        /// <summary>
        /// E-mail stage. It needs the billet result left by the previous stage on the same job
        /// object; the attempt is recorded in a finally block whether sending succeeded, failed or
        /// threw.
        /// </summary>
        internal async Task<AbrasfMonthlyStageOutcome> ProcessarEtapaEmailMensalAsync(
            TrabalhoMensalNfse trabalho,
            CancellationToken cancellationToken)
        {
            CarregarContextoMensal(trabalho);
            if (rpsRemessa.EmailEnviado)
            {
                return AbrasfMonthlyStageOutcome.Completed;
            }
            if (trabalho.ResultadoBoleto == null)
            {
                throw new InvalidOperationException($"O resultado do boleto da remessa mensal {trabalho.RemittanceId} não foi disponibilizado para o e-mail.");
            }

            bool emailSent = false;
            try
            {
                ReportProgress("email-mensal", $"Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: enviando e-mail mensal.", rpsRemessa.EmpresaID);
                emailSent = await EnviarEmailMensal(
                    trabalho.Tomador,
                    trabalho.ResultadoBoleto).ConfigureAwait(false);
            }
            finally
            {
                await new AbrasfProcessingStore().RegisterEmailAttemptAsync(
                    rpsRemessa.NFSeCampinas_RPSRemessaID,
                    emailSent,
                    cancellationToken).ConfigureAwait(false);
            }

            // Any send that did not return true ends the job as failed.
            return emailSent ? AbrasfMonthlyStageOutcome.Completed : AbrasfMonthlyStageOutcome.Failed;
        }

        /// <summary>
        /// Reloads the per-job fields that each stage reads; a job without a remittance id, or with
        /// a missing remittance, throws.
        /// </summary>
        private void CarregarContextoMensal(TrabalhoMensalNfse trabalho)
        {
            if (trabalho.RemittanceId <= 0)
            {
                throw new InvalidOperationException("A remessa mensal não foi definida para a próxima etapa.");
            }

            guidBoleto = string.Empty;
            boletoQuitado = false;
            Emptomadora = trabalho.Tomador.Empresa;
            prestadora = CriarPrestadoraSync();
            rpsRemessa = dtRPSRemessa.SelectByID(trabalho.RemittanceId)
                ?? throw new InvalidOperationException($"A remessa mensal {trabalho.RemittanceId} não foi encontrada.");
            rpsRemessa_Itens = dtRPSRemessa_Itens.SelectByRPSRemessaID(trabalho.RemittanceId)
                ?? new List<NFSeCampinas_RPSRemessa_Itens>();
        }

        /// <summary>
        /// Short labels used in messages for the invoice, billet and e-mail stages; other values
        /// fall back to the enum name.
        /// </summary>
        internal static string NomeEtapaMensal(AbrasfMonthlyPipelineStage etapa)
        {
            switch (etapa)
            {
                case AbrasfMonthlyPipelineStage.Invoice:
                    return "Campinas";
                case AbrasfMonthlyPipelineStage.Billet:
                    return "Bradesco";
                case AbrasfMonthlyPipelineStage.Email:
                    return "e-mail";
                default:
                    return etapa.ToString();
            }
        }

        /// <summary>
        /// Message label for a stage outcome; anything besides Continue and Completed reads as
        /// failure or pending.
        /// </summary>
        internal static string NomeResultadoMensal(AbrasfMonthlyStageOutcome resultado)
        {
            switch (resultado)
            {
                case AbrasfMonthlyStageOutcome.Continue:
                    return "concluída e encaminhada";
                case AbrasfMonthlyStageOutcome.Completed:
                    return "faturamento concluído";
                default:
                    return "falha ou pendência";
            }
        }

        /// <summary>
        /// Billet result for cases with no billet. Quitado true makes EnviarEmailMensal leave out
        /// the billet link.
        /// </summary>
        private ResultadoBoletoMensal RetornoSemBoleto(string mensagem)
        {
            return new ResultadoBoletoMensal
            {
                Message = mensagem,
                Quitado = true
            };
        }

        /// <summary>
        /// Requires exactly one eligible receivable for the person in the competence month: value
        /// above zero, not cancelled, and not the installment named "Compra do Sistema"
        /// (case-insensitive). Zero or several matches throw with the count; two open receivables
        /// give "encontradas 2".
        /// </summary>
        private ContasReceber ObterContaReceberUnica(TomadorMensalNfse tomador, DateTime competencia)
        {
            List<ContasReceber> contasReceber = new BancoFinanceiro.ContasReceber(usuarioBO)
                .SelectReceivablesByPessoaIDsAndMonth(
                    new[] { tomador.Pessoa.PessoaID },
                    competencia.Year,
                    competencia.Month,
                    false)
                .Where(cr => cr != null
                    && cr.Valor > 0
                    && cr.Cancelado != true
                    && !string.Equals(cr.Parcela, "Compra do Sistema", StringComparison.OrdinalIgnoreCase))
                .OrderBy(cr => cr.DataVencimento)
                .ThenBy(cr => cr.ContaReceberID)
                .ToList();

            if (contasReceber.Count != 1)
            {
                throw new InvalidOperationException(
                    $"Esperada exatamente uma conta a receber elegível para PessoaID {tomador.Pessoa.PessoaID} na competência {competencia:MM/yyyy}; encontradas {contasReceber.Count}.");
            }

            return contasReceber[0];
        }

        /// <summary>
        /// Picks the bank account for billets among the active online-registration accounts the
        /// query returns for the sync company. An explicit id must be in that list; without one,
        /// exactly one account is required. Example: accounts 7 and 9 with no id given throws,
        /// listing "7, 9".
        /// </summary>
        private int ResolverContaBancariaBradesco(int? contaBancariaId)
        {
            int empresaId = Convert.ToInt32(SyriVia.Utils.SyncEmpresaID);
            List<ContasBancarias> contasBradesco = new BancoCadastros.ContasBancarias(usuarioBO)
                .SelectActiveBradescoRegistroOnlineList(empresaId)
                ?? new List<ContasBancarias>();

            if (contaBancariaId.HasValue)
            {
                ContasBancarias contaSelecionada = contasBradesco.FirstOrDefault(item => item.ContaBancariaID == contaBancariaId.Value);
                if (contaSelecionada == null)
                {
                    throw new InvalidOperationException($"Conta bancária {contaBancariaId.Value} não é uma conta Bradesco ativa com registro online para a empresa {empresaId}.");
                }

                return contaSelecionada.ContaBancariaID;
            }

            if (contasBradesco.Count == 1)
            {
                return contasBradesco[0].ContaBancariaID;
            }

            if (contasBradesco.Count == 0)
            {
                throw new InvalidOperationException($"Nenhuma conta Bradesco ativa com registro online encontrada para a empresa {empresaId}.");
            }

            string contasDisponiveis = string.Join(", ", contasBradesco.Select(item => item.ContaBancariaID));
            throw new InvalidOperationException($"Mais de uma conta Bradesco ativa com registro online encontrada para a empresa {empresaId}. Informe --conta-bancaria. Contas: {contasDisponiveis}.");
        }

        /// <summary>
        /// Loads the provider (the sync company) and requires CNPJ, municipal registration,
        /// municipality id and name, which CriarRemessaMensal and the signature use.
        /// </summary>
        private Empresas CriarPrestadoraSync()
        {
            int empresaIdPrestador = Convert.ToInt32(SyriVia.Utils.SyncEmpresaID);
            Empresas prestadora = new BancoCadastros.Empresas(usuarioBO).SelectByID(empresaIdPrestador);
            if (prestadora == null)
            {
                throw new InvalidOperationException($"Prestador do faturamento mensal não encontrado. EmpresaID: {empresaIdPrestador}.");
            }
            if (string.IsNullOrWhiteSpace(prestadora.CNPJ) || string.IsNullOrWhiteSpace(prestadora.IM))
            {
                throw new InvalidOperationException($"O prestador do faturamento mensal {empresaIdPrestador} deve possuir CNPJ e inscrição municipal.");
            }
            if (prestadora.MunicipioID <= 0 || string.IsNullOrWhiteSpace(prestadora.NomeMunicipio))
            {
                throw new InvalidOperationException($"O prestador do faturamento mensal {empresaIdPrestador} deve possuir município configurado.");
            }

            return prestadora;
        }

        /// <summary>
        /// Checks that the company has a configured certificate name and that a certificate found
        /// by that subject name is within its validity period; throws otherwise. The configuration
        /// accessor's SelectByEmpresaID takes no argument, so a UsuarioBO carrying the target
        /// EmpresaID is built for it.
        /// </summary>
        private void ValidarCertificadoEmpresa(int empresaId)
        {
            UsuarioBO usuarioTecnico = new UsuarioBO
            {
                EmpresaID = empresaId,
                UserID = usuarioBO.UserID ?? SyriVia.Utils.SyncUserIDSistema,
                UserNome = usuarioBO.UserNome,
                Login = usuarioBO.Login,
                IP = usuarioBO.IP,
                Ativo = true,
                Confirmado = true
            };

            ConfiguracoesCertificado configuracao = new BancoConfiguracoes.ConfiguracoesCertificado(usuarioTecnico).SelectByEmpresaID();
            if (configuracao == null || configuracao.ConfiguracaoCertificadoID <= 0 || string.IsNullOrWhiteSpace(configuracao.Certificado))
            {
                throw new InvalidOperationException($"A empresa {empresaId} não possui certificado configurado para a NFS-e ABRASF.");
            }

            // The certificate object is disposed after the checks in every case, including when
            // they throw.
            var certificado = new CertLib().FindCertBySubjectName(configuracao.Certificado);
            try
            {
                if (certificado == null)
                {
                    throw new InvalidOperationException($"Não foi encontrado certificado válido com chave privada para a empresa {empresaId} nos repositórios Computador Local/Pessoal e Usuário Atual/Pessoal do Windows. Verifique o nome configurado, a validade e a instalação do A1.");
                }
                // Both ends of the validity window are compared with local time.
                if (certificado.NotBefore > DateTime.Now || certificado.NotAfter < DateTime.Now)
                {
                    throw new InvalidOperationException($"O certificado configurado para a empresa {empresaId} não está dentro do período de validade.");
                }
            }
            finally
            {
                certificado?.Dispose();
            }
        }

        /// <summary>
        /// Builds the monthly remittance from the provider and the taker's person and company,
        /// filling fixed defaults; nothing is saved here. Texts are limited to the listed lengths
        /// through TextoRps, and the remittance is flagged for automatic sending with state Criada.
        /// </summary>
        private NFSeCampinas_RPSRemessa CriarRemessaMensal(TomadorMensalNfse tomador, DateTime competencia)
        {
            AbrasfPendingIdentity.ValidateNewRegistration(prestadora.IM);
            // The provider phone is split into DDD and number for the two remittance fields.
            var prestadorPhone = AbrasfProviderPhone.Normalize(prestadora.Telefone);

            Pessoas pessoa = tomador.Pessoa;
            // The billing person must belong to the provider; a null person also throws here.
            if (pessoa == null || pessoa.EmpresaID != prestadora.EmpresaID)
            {
                throw new InvalidOperationException("Pessoa de faturamento não pertence ao prestador da NFS-e mensal.");
            }

            Municipios municipio = Lista_Municipios.FirstOrDefault(m => m.MunicipioID == pessoa.MunicipioID)
                ?? throw new InvalidOperationException($"Município de faturamento não encontrado para a PessoaID {pessoa.PessoaID}.");
            Municipios municipioPrestador = Lista_Municipios.FirstOrDefault(m => m.MunicipioID == prestadora.MunicipioID);
            // The taker's municipal registration is used only when the taker is in the provider's
            // municipality and has one; otherwise the zero placeholder is written.
            string inscricaoMunicipalTomador = "0000000";
            if (tomador.Empresa.MunicipioID == prestadora.MunicipioID && !string.IsNullOrWhiteSpace(tomador.Empresa.IM))
            {
                inscricaoMunicipalTomador = SyriVia.Utils.FiltraNumeros(tomador.Empresa.IM);
            }

            NFSeCampinas_RPSRemessa rpsRemessa = new NFSeCampinas_RPSRemessa
            {
                EmpresaID = prestadora.EmpresaID,
                CPFCNPJPrestador = SyriVia.Utils.FiltraNumeros(prestadora.CNPJ),
                RazaoSocialPrestador = prestadora.RazaoSocial
            };
            rpsRemessa.InscricaoMunicipalPrestador = string.IsNullOrEmpty(prestadora.IM) ? "0000000" : SyriVia.Utils.FiltraNumeros(prestadora.IM);
            rpsRemessa.DDDPrestador = prestadorPhone.Ddd;
            rpsRemessa.TelefonePrestador = prestadorPhone.Number;
            rpsRemessa.CPFCNPJTomador = SyriVia.Utils.FiltraNumeros(tomador.Empresa.CNPJ);
            rpsRemessa.RazaoSocialTomador = TextoRps(tomador.Empresa.RazaoSocial, 120);
            rpsRemessa.InscricaoMunicipalTomador = TextoRps(inscricaoMunicipalTomador, 20);
            rpsRemessa.DocTomadorEstrangeiro = string.Empty;
            rpsRemessa.DDDTomador = string.Empty;
            rpsRemessa.TelefoneTomador = string.Empty;
            rpsRemessa.TipoLogradouroTomador = string.Empty;
            rpsRemessa.LogradouroTomador = TextoRps(pessoa.Logradouro, 50);
            rpsRemessa.NumeroEnderecoTomador = TextoRps(pessoa.Numero, 9);
            rpsRemessa.ComplementoEnderecoTomador = TextoRps(pessoa.Complemento, 30);
            rpsRemessa.TipoBairroTomador = TextoRps(TipoBairroTomadorPadrao, 10);
            rpsRemessa.BairroTomador = TextoRps(pessoa.Bairro, 50);
            // Municipal codes keep only their digits; a missing provider municipality yields 0.
            rpsRemessa.CidadeTomador = Convert.ToInt64(SyriVia.Utils.FiltraNumeros(municipio?.CodSIAFI ?? "0"));
            rpsRemessa.CidadeTomadorDescricao = TextoRps(municipio.Nome, 50);
            rpsRemessa.CEPTomador = TextoRps(SyriVia.Utils.FiltraNumeros(pessoa.CEP), 8);
            rpsRemessa.UF = pessoa.UF;
            // The person's e-mail is used first and the company's contact e-mail only when it is
            // null; only the first address is kept.
            rpsRemessa.EmailTomador = TextoRps(PrimeiroEmail(tomador.Pessoa.Email ?? tomador.Empresa.EmailContato), 60);
            rpsRemessa.CodigoAtividade = TextoRps(CodigoAtividadePadrao, 9);
            // The rate is zero when the collection type is A, otherwise the configured ISS value.
            rpsRemessa.AliquotaAtividade = tomador.NFSETipoRecolhimento.Equals('A') ? 0 : tomador.NFSEDescontoISS;
            rpsRemessa.TipoRecolhimento = tomador.NFSETipoRecolhimento;
            rpsRemessa.MunicipioPrestacao = Convert.ToInt64(SyriVia.Utils.FiltraNumeros(municipioPrestador?.CodSIAFI ?? "0"));
            rpsRemessa.MunicipioPrestacaoDescricao = TextoRps(prestadora.NomeMunicipio, 30);
            rpsRemessa.Operacao = OperacaoPadrao;
            rpsRemessa.Tributacao = TributacaoPadrao;
            // Federal withholding values and rates are all zero on monthly remittances.
            rpsRemessa.ValorPIS = 0;
            rpsRemessa.ValorCOFINS = 0;
            rpsRemessa.ValorINSS = 0;
            rpsRemessa.ValorIR = 0;
            rpsRemessa.ValorCSLL = 0;
            rpsRemessa.AliquotaPIS = 0;
            rpsRemessa.AliquotaCOFINS = 0;
            rpsRemessa.AliquotaINSS = 0;
            rpsRemessa.AliquotaIR = 0;
            rpsRemessa.AliquotaCSLL = 0;
            rpsRemessa.DescricaoRPS = TextoRps(CriarDescricaoRpsCompetencia(competencia), 1500);
            rpsRemessa.TipoRPS = TipoRpsPadrao;
            rpsRemessa.SerieRPS = SerieRpsPadrao;
            rpsRemessa.SituacaoRPS = SituacaoRpsPadrao;
            rpsRemessa.SeriePrestacao = SeriePrestacaoPadrao;
            rpsRemessa.Assinatura = string.Empty;
            rpsRemessa.MotCancelamento = string.Empty;
            rpsRemessa.CpfCnpjINTermediario = string.Empty;
            rpsRemessa.CadastroID = Convert.ToInt32(usuarioBO.UserID ?? SyriVia.Utils.SyncUserIDSistema);
            // Provisional number; the ABRASF send path replaces it with a reserved number.
            rpsRemessa.NumeroRPS = ProximoNumeroRPS;
            rpsRemessa.DataEmissaoRPS = DateTime.Now;
            // Environment type 1; the e-mail code treats only type 2 as homologation.
            rpsRemessa.TipoAmbiente = 1;
            rpsRemessa.Enviada = false;
            rpsRemessa.ComErro = false;
            rpsRemessa.CodigoVerificacaoCancelamento = string.Empty;
            rpsRemessa.NFSeSyncEnvioAutomatico = true;
            // Competence normalized to the first day of its month.
            rpsRemessa.CompetenciaFaturamento = new DateTime(competencia.Year, competencia.Month, 1);
            rpsRemessa.PessoaID = tomador.Pessoa.PessoaID;
            rpsRemessa.ContaReceberID = tomador.ContaReceber?.ContaReceberID;
            rpsRemessa.EstadoFaturamento = "Criada";
            rpsRemessa.EmailEnviado = false;
            rpsRemessa.EmailEnviadoQtde = 0;
            return rpsRemessa;
        }

        /// <summary>
        /// One item per monthly remittance, with quantity 1 and the total plan value. It reads
        /// rpsRemessa.Tributacao, so rpsRemessa must already be the new remittance; with the
        /// default Tributacao H the item is taxable (S).
        /// </summary>
        private List<NFSeCampinas_RPSRemessa_Itens> CriarItensMensais(TomadorMensalNfse tomador)
        {
            string[] tributaveis = { "T", "G", "H", "M" };
            return new List<NFSeCampinas_RPSRemessa_Itens>
            {
                new NFSeCampinas_RPSRemessa_Itens
                {
                    // A blank plan description falls back to the fixed service text.
                    DiscriminacaoServico = TextoRps(tomador.PlanoDescricaoNFSe, 250, "SERVICO DE EMISSAO."),
                    Quantidade = 1,
                    ValorUnitario = tomador.ValorTotalPlano,
                    ValorTotal = tomador.ValorTotalPlano,
                    Tributavel = tributaveis.Contains(rpsRemessa.Tributacao.ToString()) ? 'S' : 'N'
                }
            };
        }

        /// <summary>
        /// Converts one CompNfse into a return row, with the NFS-e Numero filling both NumeroLote
        /// and NumeroNFe. Missing nodes throw, and a failed insert or an unset id throws
        /// DataException.
        /// </summary>
        private void RetornoLote(XmlElement compNfse)
        {
            BancoNFServico.NFSeCampinas_RPSRetorno dtRetorno = new BancoNFServico.NFSeCampinas_RPSRetorno(usuarioBO);
            XmlNode nfse = compNfse.SelectSingleNode("Nfse").SelectSingleNode("InfNfse");
            XmlNode infoPrestador = nfse.SelectSingleNode("PrestadorServico");
            XmlNode declaracaoPrestacaoServico = nfse.SelectSingleNode("DeclaracaoPrestacaoServico")
                .SelectSingleNode("InfDeclaracaoPrestacaoServico")
                .SelectSingleNode("Rps");

            NFSeCampinas_RPSRetorno rpsRetorno = new NFSeCampinas_RPSRetorno
            {
                NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID,
                NumeroLote = Convert.ToInt64(nfse.SelectSingleNode("Numero").InnerText),
                DataEnvioLote = Convert.ToDateTime(nfse.SelectSingleNode("DataEmissao").InnerText),
                RetornoItem = 1,
                InscricaoPrestador = infoPrestador.SelectSingleNode("IdentificacaoPrestador").SelectSingleNode("InscricaoMunicipal").InnerText,
                NumeroNFe = Convert.ToInt64(nfse.SelectSingleNode("Numero").InnerText),
                CodigoVerificacao = nfse.SelectSingleNode("CodigoVerificacao").InnerText,
                RazaoSocialPrestador = infoPrestador.SelectSingleNode("RazaoSocial").InnerText,
                SerieRPS = declaracaoPrestacaoServico.SelectSingleNode("IdentificacaoRps").SelectSingleNode("Serie").InnerText,
                NumeroRPS = Convert.ToInt64(declaracaoPrestacaoServico.SelectSingleNode("IdentificacaoRps").SelectSingleNode("Numero").InnerText),
                DataEmissaoRPS = Convert.ToDateTime(nfse.SelectSingleNode("DataEmissao").InnerText)
            };

            var retornoInsert = dtRetorno.Insert(rpsRetorno);
            if (!retornoInsert.Success || rpsRetorno.NFSeCampinas_RPSRetornoID <= 0)
            {
                throw new DataException("Não foi possível persistir o retorno autorizado da NFS-e: "
                    + retornoInsert.Mensagem);
            }
            Log.Write($"{DateTime.Now} - RPS {rpsRemessa.NumeroRPS} enviado com sucesso. Numero NFSe {rpsRetorno.NumeroNFe}");
        }

        /// <summary>
        /// Writes one error row per MensagemRetorno found anywhere under the response; insert
        /// failures are logged and the loop continues.
        /// </summary>
        private void RegistrarErrosRetorno(XmlElement retorno)
        {
            XmlNodeList nodes = retorno.SelectNodes(".//*[local-name()='MensagemRetorno']");
            if (nodes == null || nodes.Count == 0) return;
            foreach (XmlNode node in nodes)
            {
                string rawCode = node.SelectSingleNode(".//*[local-name()='Codigo']")?.InnerText ?? "E000";
                // Keeps only the digits of the code: "E160" gives 160, a missing code uses E000
                // and gives 0, and digits that do not fit an int give 0.
                string digits = new string(rawCode.Where(char.IsDigit).ToArray());
                NFSeCampinas_RPSRemessaErrosRetorno error = new NFSeCampinas_RPSRemessaErrosRetorno
                {
                    NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID,
                    ErroItem = 1,
                    NumeroLote = Convert.ToInt64(rpsRemessa.NumeroRPS),
                    Codigo = int.TryParse(digits, out int codigo) ? codigo : 0,
                    Descricao = string.Join(" ", new[]
                    {
                        node.SelectSingleNode(".//*[local-name()='Mensagem']")?.InnerText,
                        node.SelectSingleNode(".//*[local-name()='Correcao']")?.InnerText
                    }.Where(value => !string.IsNullOrWhiteSpace(value))),
                    InscricaoPrestador = rpsRemessa.InscricaoMunicipalPrestador,
                    SerieRPS = rpsRemessa.SerieRPS,
                    NumeroRPS = Convert.ToInt64(rpsRemessa.NumeroRPS),
                    DataEmissaoRPS = Convert.ToDateTime(rpsRemessa.DataEmissaoRPS),
                    RazaoSocialPrestador = rpsRemessa.RazaoSocialPrestador
                };
                ErrorComando result = new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(usuarioBO).Insert(error);
                if (!result.Success)
                {
                    Log.Write($"{DateTime.Now} - Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: não foi possível persistir o erro ABRASF {rawCode}: {result.Mensagem}");
                }
            }
        }

        /// <summary>
        /// Builds the fixed-width RPS signature text, hashes it with SHA-1, and stores the
        /// lower-case hex on the remittance and in the database. The text joins, in order:
        /// registration (11 digits), series padded to 5, RPS number (12), issue date yyyyMMdd,
        /// Tributacao padded to 2, situation, N for collection type A else S, service value and
        /// deduction (15 each), activity code (10) and taker document (14).
        /// </summary>
        private void SetAssinatura(NFSeCampinas_RPSRemessa rpsRemessa, List<NFSeCampinas_RPSRemessa_Itens> itens, NFSeCampinas_RPSDeducao deducao)
        {
            // Service value is the sum of the item totals minus the deduction.
            decimal valorPrestacao = itens.Sum(item => item.ValorTotal) - deducao.ValorDeduzir;

            UTF8Encoding codificarUTF8 = new UTF8Encoding();
            StringBuilder tgBuilder = new StringBuilder();
            // A non-numeric registration throws; "1234" becomes 00000001234.
            tgBuilder.Append((Convert.ToInt64(rpsRemessa.InscricaoMunicipalPrestador)).ToString("D11"));
            // Series NF becomes "NF" followed by three spaces.
            tgBuilder.Append((rpsRemessa.SerieRPS).PadRight(5, ' '));
            // RPS 15 becomes 000000000015.
            tgBuilder.Append(Convert.ToInt64(rpsRemessa.NumeroRPS).ToString("D12"));
            tgBuilder.Append((rpsRemessa.DataEmissaoRPS.ToString("yyyyMMdd")));
            // Tributacao H becomes "H " (H plus a space).
            tgBuilder.Append(rpsRemessa.Tributacao.ToString().PadRight(2, ' '));
            tgBuilder.Append(rpsRemessa.SituacaoRPS);
            // The comparison is upper-cased, so a or A writes N and anything else writes S.
            tgBuilder.Append(((rpsRemessa.TipoRecolhimento).ToString().ToUpper()).Equals("A") ? "N" : "S");
            // Value in cents: 1234.50 formats with N2 as "1,234.50" or "1.234,50" depending on the
            // culture; both become "123450" after the replacements, then 000000000123450.
            tgBuilder.Append(Convert.ToInt64(valorPrestacao.ToString("N2").Replace(",", ".").Replace(".", "")).ToString("D15"));
            // The deduction uses its plain ToString; a zero deduction gives "0", written as
            // fifteen zeros.
            tgBuilder.Append(Convert.ToInt64((deducao.ValorDeduzir).ToString().Replace(",", ".").Replace(".", "")).ToString("D15"));
            // The default activity code has nine digits, so it is written with one leading zero.
            tgBuilder.Append(Convert.ToInt64(rpsRemessa.CodigoAtividade).ToString("D10"));
            // The taker document is padded to 14 digits, so an 11-digit CPF gets three leading
            // zeros.
            tgBuilder.Append(Convert.ToInt64(rpsRemessa.CPFCNPJTomador).ToString("D14"));

            byte[] bytes = codificarUTF8.GetBytes(tgBuilder.ToString());
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            var result = sha1.ComputeHash(bytes);
            // BitConverter gives dash-separated upper-case pairs; without dashes and lowered, the
            // result is 40 hex characters.
            string assinatura = BitConverter.ToString(result).Replace("-", "").ToLower();

            // Writes to the field rather than the parameter; both callers pass the field's own
            // object.
            this.rpsRemessa.Assinatura = assinatura;
            dtRPSRemessa.Update_Assinatura(assinatura, rpsRemessa.NFSeCampinas_RPSRemessaID);
        }

        /// <summary>
        /// Matches a company to a person of the sync company, first by EmpresaOrigemID, then by
        /// equal digits-only document. Returns null when PessoasTomadora is not loaded, the company
        /// is null, or nothing matches.
        /// </summary>
        private Pessoas EncontrarPessoaTomadora(Empresas empresa)
        {
            if (PessoasTomadora == null || empresa == null)
            {
                return null;
            }

            string documentoEmpresa = SyriVia.Utils.FiltraNumeros(empresa.CNPJ ?? string.Empty);
            var pessoasDoTenant = PessoasTomadora.Where(p => p.EmpresaID == Convert.ToInt32(SyriVia.Utils.SyncEmpresaID));
            return pessoasDoTenant.FirstOrDefault(p => p.EmpresaOrigemID == empresa.EmpresaID)
                ?? pessoasDoTenant.FirstOrDefault(p => SyriVia.Utils.FiltraNumeros(p.CNPJCPF ?? string.Empty) == documentoEmpresa);
        }

        /// <summary>
        /// Company shell for a grouped payer, built from the query row. Absent or null columns
        /// become empty or zero, and TipoEmpresa is Juridica only for J.
        /// </summary>
        private Empresas CriarEmpresaAgrupada(DataRow row, Pessoas pessoa)
        {
            return new Empresas
            {
                EmpresaID = GetInt(row, "EmpresaOrigemID"),
                RazaoSocial = GetString(row, "RazaoSocial"),
                NomeFantasia = GetString(row, "NomeFantasia"),
                TipoEmpresa = GetString(row, "TipoEmpresa") == "J" ? eTipoEmpresa.Juridica.ToString() : eTipoEmpresa.Fisica.ToString(),
                CNPJ = GetString(row, "CNPJ"),
                IE = GetString(row, "IE"),
                IM = GetString(row, "IM"),
                EmailContato = GetString(row, "EmailContato"),
                Telefone = GetString(row, "Telefone"),
                Celular = GetString(row, "Celular"),
                Logradouro = GetString(row, "Logradouro"),
                Numero = GetString(row, "Numero"),
                Complemento = GetString(row, "Complemento"),
                Bairro = GetString(row, "Bairro"),
                MunicipioID = GetInt(row, "MunicipioID"),
                NomeMunicipio = GetString(row, "Municipio"),
                CodigoMunicipio = GetString(row, "MunicipioCodIBGE"),
                UF = GetString(row, "UF"),
                CEP = GetString(row, "CEP"),
                NFSE = true,
                NFSEDescontoISS = GetDecimal(row, "NFSEDescontoISS"),
                NFSETipoRecolhimento = GetString(row, "NFSETipoRecolhimento")
            };
        }

        /// <summary>
        /// Example: plans "Plano X", "plano x" and "Api" give "SERVICO DE EMISSAO AGRUPADO PLANO X
        /// MAIS API."; duplicates are removed ignoring case, blanks are dropped, and no plans give
        /// the plain grouped text.
        /// </summary>
        private string CriarDescricaoNFSeAgrupada(List<GroupedPayerCompanyData> detalhesAgrupados)
        {
            List<string> descricoes = (detalhesAgrupados ?? new List<GroupedPayerCompanyData>())
                .Select(item => item.PlanoDescricao)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return descricoes.Count == 0
                ? "SERVICO DE EMISSAO AGRUPADO."
                : "SERVICO DE EMISSAO AGRUPADO " + string.Join(" MAIS ", descricoes).ToUpperInvariant() + ".";
        }

        /// <summary>
        /// Monthly e-mail. Recipients come from the person's e-mail plus the remittance e-mail. The
        /// billet link is included only for an unsettled billet with a GUID, and the due date is
        /// DateTime.MinValue when there is no billet.
        /// </summary>
        private async Task<bool> EnviarEmailMensal(TomadorMensalNfse tomador, ResultadoBoletoMensal boleto)
        {
            AbrasfMonthlyEmailRecipients recipients = AbrasfMonthlyPolicy.ResolveEmailRecipients(
                tomador.Pessoa.Email,
                rpsRemessa.EmailTomador);
            string linkBoleto = boleto != null && boleto.BoletoGuid.HasValue && !boleto.Quitado
                ? PublicBilletUrlHelper.BuildAbsolute(boleto.BoletoGuid)
                : string.Empty;
            DateTime vencimento = boleto?.DataVencimento ?? DateTime.MinValue;

            return await EnviarEmailNfse(recipients, linkBoleto, vencimento, "mensal", "do cadastro da Pessoa")
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The standalone e-mail goes only to the remittance's taker e-mail, without a billet link
        /// or due date.
        /// </summary>
        private Task<bool> EnviarEmailAvulso()
        {
            AbrasfMonthlyEmailRecipients recipients = AbrasfMonthlyPolicy.ResolveEmailRecipients(
                rpsRemessa.EmailTomador,
                string.Empty);
            return EnviarEmailNfse(recipients, string.Empty, DateTime.MinValue, "avulso", "da remessa");
        }

        /// <summary>
        /// Shared e-mail sender. It logs invalid addresses, returns false without sending when no
        /// valid address remains, builds the content with the public invoice link, and sends
        /// through the global e-mail gate with a 15-second limit. Success is the exact string
        /// "true"; any other returned text is logged as the outcome.
        /// </summary>
        private async Task<bool> EnviarEmailNfse(
            AbrasfMonthlyEmailRecipients recipients,
            string urlBoleto,
            DateTime vencimento,
            string tipoEnvio,
            string origemDestinatarios)
        {
            if (recipients.Invalid.Count > 0)
            {
                Log.Write($"{DateTime.Now} - Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: " +
                    $"e-mail(s) inválido(s) ignorado(s): {string.Join(", ", recipients.Invalid)}.");
            }

            if (recipients.Valid.Count == 0)
            {
                Log.Write($"{DateTime.Now} - Nenhum e-mail válido do tomador foi encontrado para envio {tipoEnvio} da NFSe {rpsRemessa.NFSeCampinas_RPSRemessaID}.");
                return false;
            }

            string emailDestinatario = recipients.Destination;
            Log.Write($"{DateTime.Now} - Remessa {rpsRemessa.NFSeCampinas_RPSRemessaID}: " +
                $"enviando e-mail {tipoEnvio} para {recipients.Valid.Count} destinatário(s) {origemDestinatarios}.");
            string urlNfse = PublicInvoicePrintUrlHelper.BuildModelServiceUrl(rpsRemessa.GUID);
            // Environment type 2 is shown as homologation in the content.
            bool homologacao = rpsRemessa.TipoAmbiente == 2;
            var content = AbrasfMonthlyPolicy.CreateInvoiceEmail(
                urlNfse,
                urlBoleto,
                vencimento,
                rpsRemessa.RazaoSocialTomador,
                rpsRemessa.CPFCNPJTomador,
                homologacao);
            // The gate is released in finally. If the send takes longer than 15 seconds, WaitAsync
            // throws TimeoutException to the caller after the gate is released.
            await EmailGate.WaitAsync().ConfigureAwait(false);
            string retornoEmail;
            try
            {
                retornoEmail = await EnviarEmail.EnviarAsync(
                        emailDestinatario,
                        string.Empty,
                        string.Empty,
                        content.Subject,
                        content.Subject,
                        content.Body,
                        new List<Attachment>(),
                        "financeiro@empresa.example;contato@empresa.example")
                    .WaitAsync(TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
            }
            finally
            {
                EmailGate.Release();
            }

            Log.Write($"{DateTime.Now} - Finalizando envio de e-mail {tipoEnvio} NFSe... {(retornoEmail == "true" ? "Email enviado com sucesso." : retornoEmail)}");
            return retornoEmail == "true";
        }

        /// <summary>
        /// Sends an internal notice about a failed monthly stage. Every exception, including a
        /// timeout, is logged and swallowed, so the notice never fails the pipeline.
        /// </summary>
        internal async Task EnviaEmailErroMensal(
            TomadorMensalNfse tomador,
            AbrasfMonthlyPipelineStage etapa,
            string erros)
        {
            try
            {
                // Missing taker data becomes 0 or empty strings instead of throwing.
                var content = AbrasfMonthlyPolicy.CreateFailureEmail(
                    etapa,
                    MonthlyAuthorizer != null,
                    tomador?.Empresa?.EmpresaID ?? 0,
                    tomador?.Empresa?.RazaoSocial ?? string.Empty,
                    tomador?.Empresa?.CNPJ ?? string.Empty,
                    erros);
                await EmailGate.WaitAsync().ConfigureAwait(false);
                string retornoEmail;
                try
                {
                    retornoEmail = await EnviarEmail.EnviarAsync(
                            "contato@empresa.example",
                            string.Empty,
                            string.Empty,
                            content.Subject,
                            content.Subject,
                            content.Body,
                            new List<Attachment>(),
                            "financeiro@empresa.example;contato@empresa.example")
                        .WaitAsync(TimeSpan.FromSeconds(15))
                        .ConfigureAwait(false);
                }
                finally
                {
                    EmailGate.Release();
                }

                Log.Write($"{DateTime.Now} - Email de erro NFSe mensal: {(retornoEmail == "true" ? "enviado com sucesso." : retornoEmail)}");
            }
            catch (Exception exception)
            {
                Log.Write($"{DateTime.Now} - Falha ao enviar email de erro NFSe mensal: {exception.Message}");
            }
        }

        /// <summary>
        /// Per-taker input to the monthly pipeline; the collection type defaults to A, and
        /// ContaReceber is filled by the invoice stage.
        /// </summary>
        internal sealed class TomadorMensalNfse
        {
            public Empresas Empresa { get; set; }
            public Pessoas Pessoa { get; set; }
            public decimal ValorTotalPlano { get; set; }
            public string PlanoDescricaoNFSe { get; set; }
            public decimal NFSEDescontoISS { get; set; }
            public char NFSETipoRecolhimento { get; set; } = 'A';
            public bool Agrupado { get; set; }
            public ContasReceber ContaReceber { get; set; }
        }

        /// <summary>
        /// State carried across the monthly stages: RemittanceId is set by the invoice stage and
        /// ResultadoBoleto by the billet stage, and the stages after them require both.
        /// </summary>
        internal sealed class TrabalhoMensalNfse
        {
            public TrabalhoMensalNfse(TomadorMensalNfse tomador, DateTime competencia, int? contaBancariaId)
            {
                Tomador = tomador;
                Competencia = competencia;
                ContaBancariaId = contaBancariaId;
            }

            public TomadorMensalNfse Tomador { get; }
            public DateTime Competencia { get; }
            public int? ContaBancariaId { get; }
            public long RemittanceId { get; set; }
            public ResultadoBoletoMensal ResultadoBoleto { get; set; }
        }

        /// <summary>
        /// Billet outcome handed to the e-mail stage; Quitado true suppresses the link.
        /// </summary>
        internal sealed class ResultadoBoletoMensal
        {
            public ContasReceber ContaReceber { get; set; }
            public Guid? BoletoGuid { get; set; }
            public DateTime? DataVencimento { get; set; }
            public string LinkBoleto { get; set; }
            public bool Quitado { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Month name in Brazilian Portuguese, upper-cased: competence month 3 gives "REFERENTE A
        /// MARÇO DE" followed by the year.
        /// </summary>
        private static string CriarDescricaoRpsCompetencia(DateTime competencia)
        {
            CultureInfo cultura = CultureInfo.GetCultureInfo("pt-BR");
            string mesCompetencia = cultura.DateTimeFormat.GetMonthName(competencia.Month).ToUpper(cultura);
            return $"REFERENTE A {mesCompetencia} DE {competencia.Year}";
        }

        /// <summary>
        /// First character after trimming; blank or null gives A. Example: " R " gives R.
        /// </summary>
        private static char ResolverTipoRecolhimento(string tipoRecolhimento)
        {
            return string.IsNullOrWhiteSpace(tipoRecolhimento) ? 'A' : tipoRecolhimento.Trim()[0];
        }

        /// <summary>
        /// Uses the fallback for blank text, then passes the text and the length limit to the
        /// shared helper.
        /// </summary>
        private static string TextoRps(string value, int tamanho, string fallback = "")
        {
            return SyriVia.Utils.GetStringSemEspacos(string.IsNullOrWhiteSpace(value) ? fallback : value, tamanho);
        }

        /// <summary>
        /// Commas count as separators like semicolons; returns the first non-empty trimmed entry
        /// ("one, two" gives "one") or an empty string.
        /// </summary>
        private static string PrimeiroEmail(string email)
        {
            return (email ?? string.Empty).Replace(",", ";")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// A missing column or DBNull gives the default, so rows from queries with fewer columns
        /// still map; the numeric readers below follow the same rule.
        /// </summary>
        private static string GetString(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? row[columnName].ToString()
                : string.Empty;
        }

        private static int GetInt(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToInt32(row[columnName])
                : 0;
        }

        private static long GetLong(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToInt64(row[columnName])
                : 0L;
        }

        private static decimal GetDecimal(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToDecimal(row[columnName])
                : 0M;
        }

        /// <summary>
        /// Writes one error row without a code for the current remittance, using the RPS number as
        /// lot number, then marks the remittance with error; both accessors are built with a null
        /// user.
        /// </summary>
        private void ErrosLote(string errorMessage)
        {
            BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno rpsErrosRetorno = new BancoNFServico.NFSeCampinas_RPSRemessaErrosRetorno(null);

            NFSeCampinas_RPSRemessaErrosRetorno erroErro = new NFSeCampinas_RPSRemessaErrosRetorno();
            erroErro.NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID;
            erroErro.ErroItem = 1;
            erroErro.Codigo = null;
            erroErro.Descricao = errorMessage;
            erroErro.NumeroLote = rpsRemessa.NumeroRPS;
            erroErro.InscricaoPrestador = rpsRemessa.InscricaoMunicipalPrestador;
            erroErro.SerieRPS = rpsRemessa.SerieRPS;
            erroErro.NumeroRPS = rpsRemessa.NumeroRPS;
            erroErro.DataEmissaoRPS = rpsRemessa.DataEmissaoRPS;
            erroErro.RazaoSocialPrestador = rpsRemessa.RazaoSocialPrestador;

            rpsErrosRetorno.Insert(erroErro);

            BancoNFServico.NFSeCampinas_RPSRemessa dtRemessaErroUpdate = new BancoNFServico.NFSeCampinas_RPSRemessa(null);
            dtRemessaErroUpdate.Update_ComErro(rpsRemessa.NFSeCampinas_RPSRemessaID);
        }
    }
}
