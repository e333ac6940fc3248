/*
 * Defines the result types for financial console jobs and two services that fill them. The first
 * service polls each active GalaxPay gateway for paid boletos, page by page, and passes each
 * transaction to PaymentSettlementService, counting it as processed, ignored or failed. The second
 * service loads either overdue receivables or receivables due on a given date. It generates
 * boletos for rows that lack one and then emails each boleto. Each row is a
 * FinanceiroInadimplenteItem that is updated in place by every step, so the generation step must
 * run before the sending step and the final tally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using SyriVia.Services.Billet;
using SyriVia.Services.GatewaysPagamentos.GalaxPay;
using SyriVia.Services.GatewaysPagamentos.GalaxPay.Requests;

namespace SyriVia.Services.Payments;


    /// <summary>
    /// One receivable row from the overdue or due-on-date query. It is mutated in place: generation
    /// may fill BoletoID, NossoNumero, ValorDocumento and VencimentoDoBoleto, and sending sets the
    /// email flags and the status text.
    /// </summary>
    public sealed class FinanceiroInadimplenteItem
    {
        public int ContaReceberID { get; set; }
        public int EmpresaID { get; set; }
        public long PessoaID { get; set; }
        public long? BoletoID { get; set; }
        public string CNPJ { get; set; }
        public string NomeSacado { get; set; }
        public string NossoNumero { get; set; }
        public decimal ValorDocumento { get; set; }
        public string VencimentoDoBoleto { get; set; }
        public decimal ValorReal { get; set; }
        public string DataVencimentoReal { get; set; }
        public string EstadoSacado { get; set; }
        public string CidadeSacado { get; set; }
        public int FormaPagamentoCodigo { get; set; }
        public string FormaPagamento { get; set; }
        /// <summary>
        /// True only when a boleto was generated for this row in the current run. This decides both
        /// whether the email is suspended and which template is used.
        /// </summary>
        public bool BoletoGerado { get; set; }
        /// <summary>
        /// Set only when FormaPagamentoCodigo equals 1. All other rows are skipped by generation
        /// and sending and are labelled as credit card.
        /// </summary>
        public bool EmailBoletoAplicavel { get; set; }
        public bool EmailBoletoEnviado { get; set; }
        public bool EmailBoletoSuspenso { get; set; }
        /// <summary>
        /// Human-readable outcome. Generation may set it first, and sending keeps that earlier text
        /// when the row still has no boleto.
        /// </summary>
        public string EmailBoletoStatus { get; set; }
    }
    /// <summary>
    /// Pairs a person and a receivable with a reason and a detail. It is the element type of the
    /// NotRenewed and MissingCard lists in AsaasRecurringBillingResult.
    /// </summary>
    public sealed class FinanceiroRecurringResumoItem
    {
        public SyriVia.Classes.AcessoDados.Cadastros.Pessoas Pessoa { get; set; }
        public SyriVia.Classes.AcessoDados.Financeiro.ContasReceber Conta { get; set; }
        public string Motivo { get; set; }
        public string Detalhe { get; set; }
    }
    internal sealed class FinanceiroResumoEmailContent
    {
        public string Titulo { get; set; }
        public string Html { get; set; }
    }
    /// <summary>
    /// Outcome of one job step. Success starts true and is cleared by any failure. Processed,
    /// Ignored and Failed count transactions, and a gateway that throws adds one Failed.
    /// </summary>
    public class FinanceiroEtapaResultado
    {
        public string Etapa { get; set; } = string.Empty;
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public int Processed { get; set; }
        public int Ignored { get; set; }
        public int Failed { get; set; }
        public List<PaymentSettlementResult> Settlements { get; set; } = new();
        public List<FinanceiroArquivoProcessadoAlerta> FileAlerts { get; set; } = new();
        public List<string> Errors { get; set; } = new();
    }
    /// <summary>
    /// Describes a processed bank file that was flagged: its received and logical names, header
    /// dates, sequence number, SHA-256 hash, and where the original and the duplicate copy were
    /// kept.
    /// </summary>
    public class FinanceiroArquivoProcessadoAlerta
    {
        public int ContaBancariaID { get; set; }
        public string NomeRecebido { get; set; }
        public string NomeLogico { get; set; }
        public DateTime? DataHeaderPrincipal { get; set; }
        public DateTime? DataHeaderArquivo { get; set; }
        public string NumeroSequencial { get; set; }
        public string HashSha256 { get; set; }
        public string ArquivoOriginalProcessado { get; set; }
        public string ArquivoDuplicadoArquivado { get; set; }
        public string Mensagem { get; set; }
    }
    /// <summary>
    /// Outcome of an overdue or due-on-date run. Success comes from AreRequiredBilletEmailsSent, or
    /// becomes false when an exception is caught.
    /// </summary>
    public class FinanceiroInadimplenciaResultado
    {
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public List<FinanceiroInadimplenteItem> Itens { get; set; } = new();
    }
    /// <summary>
    /// Result of a recurring billing run. It lists renewed settlements, receivables that were not
    /// renewed, and receivables without a card, plus the gateway ID and sandbox flag used.
    /// </summary>
    public class AsaasRecurringBillingResult
    {
        public bool Success { get; set; } = true;
        public string Message { get; set; } = string.Empty;
        public int? GatewayPagamentoID { get; set; }
        public bool? GatewaySandbox { get; set; }
        public List<PaymentSettlementResult> Renewed { get; set; } = new();
        public List<FinanceiroRecurringResumoItem> NotRenewed { get; set; } = new();
        public List<FinanceiroRecurringResumoItem> MissingCard { get; set; } = new();
        public List<string> Errors { get; set; } = new();
    }
    public class GalaxPayPollingService
    {
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.GatewayPagamentos _dtGatewayPagamentos;
        private readonly PaymentSettlementService _paymentSettlementService;
        /// <summary>
        /// When no user is passed, a console user is built from the sync company and system user
        /// IDs. The same user object goes to both the gateway table access and the settlement
        /// service, so both act under one identity.
        /// </summary>
        public GalaxPayPollingService(UsuarioBO usuario = null)
        {
            var usuarioConsole = usuario ?? new UsuarioBO
            {
                EmpresaID = Utils.SyncEmpresaID,
                UserID = Utils.SyncUserIDSistema,
                UserNome = "Console Financeiro GalaxPay",
                Login = "financeiro.galaxpay@console.example",
                IP = "127.0.0.1",
                Ativo = true,
                Confirmado = true
            };

            _dtGatewayPagamentos = new SyriVia.Classes.AcessoBanco.Cadastros.GatewayPagamentos(usuarioConsole);
            _paymentSettlementService = new PaymentSettlementService(usuarioConsole);
        }
        /// <summary>
        /// Both bounds are cut to midnight. Called on the 10th with no arguments, the window is the
        /// 9th to the 10th.
        /// </summary>
        public async Task<FinanceiroEtapaResultado> ExecuteAsync(DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            var result = new FinanceiroEtapaResultado { Etapa = "GalaxPay" };
            var from = (dateFrom ?? DateTime.Today.AddDays(-1)).Date;
            var to = (dateTo ?? DateTime.Today).Date;
            // A null list from the query becomes empty. Null and inactive gateways are dropped
            // before polling.
            var gateways = (_dtGatewayPagamentos.SelectListByTipoGlobal((short)GatewayTipo.GalaxPay) ?? new List<SyriVia.Classes.AcessoDados.Cadastros.GatewayPagamentos>())
                .Where(item => item != null && item.Ativo)
                .ToList();

            // With no active gateway, the method returns Success true, zero counters and only this
            // message.
            if (!gateways.Any())
            {
                result.Message = "Nenhum gateway GalaxPay ativo encontrado.";
                return result;
            }

            // One client serves every gateway, because credentials are sent with each request
            // rather than held by the client.
            var gatewayClient = new GalaxPayGateway();
            foreach (var gateway in gateways)
            {
                // An exception stops only the remaining pages of this gateway. It adds one
                // failure, and the loop moves on to the next gateway. Transactions settled on
                // earlier pages keep their counts.
                try
                {
                    // Paging offset, advanced by the page size of 100 after each full page.
                    var startAt = 0;
                    while (true)
                    {
                        // Asks only for transactions with status "payedBoleto" in the date window.
                        // A null key or secret is sent as an empty string.
                        var response = await gatewayClient.ListTransactionsAsync(new ListTransactionsRequest
                        {
                            Credenciais = new CredentialsRequest
                            {
                                ClientId = gateway.ApiKey ?? string.Empty,
                                ClientSecret = gateway.ApiSecret ?? string.Empty,
                                Sandbox = gateway.Sandbox
                            },
                            DateFrom = from,
                            DateTo = to,
                            Status = "payedBoleto",
                            StartAt = startAt,
                            Limit = 100
                        });

                        // Accepts the array under either key casing. Any other shape counts as an
                        // empty page, which ends paging for this gateway.
                        var transactions = response["Transactions"] as JArray ?? response["transactions"] as JArray ?? new JArray();
                        if (transactions.Count == 0)
                        {
                            break;
                        }

                        // Entries that are not JSON objects are skipped without being counted.
                        foreach (var transaction in transactions.OfType<JObject>())
                        {
                            // The normalizer reads the transaction and decides whether payment
                            // happened. Unpaid entries count as ignored and are not settled.
                            var status = PaymentStatusNormalizer.Normalize((short)GatewayTipo.GalaxPay, PagamentoTipo.BOLETO, transaction);
                            if (!status.PagamentoEfetuado)
                            {
                                result.Ignored++;
                                continue;
                            }

                            // The reference becomes a Guid only when it parses, otherwise null. It
                            // is also passed raw as NumeroLancamento, and the external ID fills
                            // both GUID lookups, so the settlement service can match the payment
                            // by any of these keys.
                            var boletoGuid = TryParseGuid(status.Reference);
                            var settlementResult = await _paymentSettlementService.ApplyAsync(new PaymentSettlementRequest
                            {
                                GatewayTipo = (short)GatewayTipo.GalaxPay,
                                PaymentType = PagamentoTipo.BOLETO,
                                Source = PaymentProcessingSource.GatewayPolling,
                                Gateway = gateway,
                                Lookup = new PaymentSettlementLookup
                                {
                                    BoletoGuid = boletoGuid,
                                    GuidBoleto = status.ExternalId,
                                    NumeroLancamento = status.Reference,
                                    PagamentoGatewayGuid = status.ExternalId
                                },
                                Status = status,
                                Payload = transaction
                            });

                            // The order of the checks matters. A success that asks to skip the
                            // analysis email is ignored and is not added to Settlements, so this
                            // test must come before the processed test.
                            if (settlementResult.Success && settlementResult.ShouldSkipGatewayAnalysisEmail)
                            {
                                result.Ignored++;
                                continue;
                            }

                            // Only a confirmed payment that is neither a duplicate status nor a
                            // duplicate without a target counts as processed.
                            if (settlementResult.Success && settlementResult.PaymentConfirmed && !settlementResult.DuplicateStatus && !settlementResult.DuplicatePaymentWithoutTarget)
                            {
                                result.Processed++;
                                result.Settlements.Add(settlementResult);
                                continue;
                            }

                            // Any other success, such as a duplicate or an unconfirmed payment,
                            // counts as ignored but stays in Settlements for reporting.
                            if (settlementResult.Success)
                            {
                                result.Ignored++;
                                result.Settlements.Add(settlementResult);
                                continue;
                            }

                            // A failed settlement marks the whole step as failed. Its message is
                            // added to Errors only when it is not blank.
                            result.Failed++;
                            result.Success = false;
                            result.Settlements.Add(settlementResult);

                            if (!string.IsNullOrWhiteSpace(settlementResult.Message))
                            {
                                result.Errors.Add(settlementResult.Message);
                            }
                        }

                        // A short page means there is no more data. With 230 transactions,
                        // requests at offsets 0, 100 and 200 return 100, 100 and 30 items, and the
                        // loop stops. With exactly 200, a third request returns an empty page and
                        // the loop stops at the empty check.
                        if (transactions.Count < 100)
                        {
                            break;
                        }

                        startAt += 100;
                    }
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Errors.Add(ex.Message);
                    result.Success = false;
                }
            }

            if (result.Failed > 0)
            {
                result.Success = false;
            }

            // The summary is always written, even when Success is false.
            result.Message = $"GalaxPay finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
            return result;
        }
        /// <summary>
        /// Returns null for null, empty or non-GUID text instead of throwing.
        /// </summary>
        private static Guid? TryParseGuid(string value)
        {
            return Guid.TryParse(value, out var guid) ? guid : null;
        }

    }
    public class InadimplentesFinanceiroService
    {
        private readonly UsuarioBO _usuario;
        private readonly SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber _dtContasReceber;
        private readonly SyriVia.Classes.AcessoBanco.Financeiro.Boletos _dtBoletos;
        private readonly BoletoEmailService _emailService;
        /// <summary>
        /// The user is kept in a field because the generation step builds its own
        /// AutomaticBoletoGenerationService with the same identity.
        /// </summary>
        public InadimplentesFinanceiroService(UsuarioBO usuario = null)
        {
            _usuario = usuario ?? new UsuarioBO
            {
                EmpresaID = Utils.SyncEmpresaID,
                UserID = Utils.SyncUserIDSistema,
                UserNome = "Console Financeiro Inadimplentes",
                Login = "financeiro.inadimplentes@console.example",
                IP = "127.0.0.1",
                Ativo = true,
                Confirmado = true
            };

            _dtContasReceber = new SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber(_usuario);
            _dtBoletos = new SyriVia.Classes.AcessoBanco.Financeiro.Boletos(_usuario);
            _emailService = new BoletoEmailService(_usuario);
        }

        /// <summary>
        /// Overdue mode relative to today, with no suspension of emails for existing boletos.
        /// </summary>
        public Task<FinanceiroInadimplenciaResultado> ExecuteAsync()
            => ExecuteAsync(DateTime.Today, true);

        /// <summary>
        /// Due-on-date mode. The optional date is cut to midnight, and the suspension flag is
        /// passed through unchanged.
        /// </summary>
        public Task<FinanceiroInadimplenciaResultado> ExecuteVencimentosHojeAsync(DateTime? dataReferencia = null, bool suspenderLembretesBoletosExistentes = false)
            => ExecuteAsync((dataReferencia ?? DateTime.Today).Date, false, suspenderLembretesBoletosExistentes);

        /// <summary>
        /// Pipeline: query, map rows, generate missing boletos, send emails, then compute success
        /// and the summary. Any exception turns into Success false with a prefixed message. Items
        /// already added stay in Itens.
        /// </summary>
        public async Task<FinanceiroInadimplenciaResultado> ExecuteAsync(DateTime dataReferencia, bool somenteVencidas, bool suspenderLembretesBoletosExistentes = false)
        {
            var result = new FinanceiroInadimplenciaResultado();
            try
            {
                // The flag chooses between the overdue query and the due-on-date query, both keyed
                // by the reference date.
                var dataTable = somenteVencidas
                    ? _dtContasReceber.SelectByDataInadimplentesSync(dataReferencia)
                    : _dtContasReceber.SelectByDataVencimentosHojeSync(dataReferencia);
                // No rows is not an error: Success stays true and only the message is set.
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    result.Message = somenteVencidas
                        ? "Nenhum inadimplente encontrado para o período atual."
                        : $"Nenhum vencimento em aberto encontrado para {dataReferencia:dd/MM/yyyy}.";
                    return result;
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    // Null or DBNull numeric columns become 0, and BoletoID becomes null. Text
                    // columns that hold DBNull become empty strings, because DBNull.ToString
                    // returns an empty string.
                    result.Itens.Add(new FinanceiroInadimplenteItem
                    {
                        ContaReceberID = ParseInt(row["ContaReceberID"]),
                        EmpresaID = ParseInt(row["EmpresaID"]),
                        PessoaID = ParseLong(row["PessoaID"]),
                        BoletoID = ParseLongNullable(row["BoletoID"]),
                        CNPJ = row["CNPJ"]?.ToString(),
                        NomeSacado = row["NomeSacado"]?.ToString(),
                        NossoNumero = row["NossoNumero"]?.ToString(),
                        ValorDocumento = ParseDecimal(row["ValorDocumento"]),
                        VencimentoDoBoleto = row["VencimentoDoBoleto"]?.ToString(),
                        ValorReal = ParseDecimal(row["ValorReal"]),
                        DataVencimentoReal = row["DataVencimentoReal"]?.ToString(),
                        EstadoSacado = row["EstadoSacado"]?.ToString(),
                        CidadeSacado = row["CidadeSacado"]?.ToString(),
                        FormaPagamentoCodigo = ParseInt(row["FormaPagamentoCodigo"]),
                        FormaPagamento = row["FormaPagamento"]?.ToString(),
                        EmailBoletoAplicavel = ParseInt(row["FormaPagamentoCodigo"]) == 1
                    });
                }

                // Generation must run first. It fills BoletoID for rows without one and sets
                // BoletoGerado, and sending depends on both.
                await GerarBoletosFaltantesAsync(result.Itens, dataReferencia, somenteVencidas);
                await EnviarBoletosAsync(result.Itens, dataReferencia, suspenderLembretesBoletosExistentes);

                // True when every applicable row that was not suspended was sent. With no such
                // rows, All returns true.
                result.Success = AreRequiredBilletEmailsSent(result.Itens);
                // Despite the variable name, this counts suspended rows, which the message reports
                // as suspended sends.
                var emailsProcessados = result.Itens.Count(item => item.EmailBoletoSuspenso);
                // Rows that should have been emailed but were neither sent nor suspended.
                var emailsNaoEnviados = result.Itens.Count(item => item.EmailBoletoAplicavel && !item.EmailBoletoEnviado && !item.EmailBoletoSuspenso);
                result.Message = somenteVencidas
                    ? $"Inadimplentes finalizado. Total de itens: {result.Itens.Count}; e-mails enviados: {result.Itens.Count(item => item.EmailBoletoEnviado)}; envios suspensos: {emailsProcessados}; não enviados: {emailsNaoEnviados}."
                    : $"Vencimentos do dia finalizado. Total de itens: {result.Itens.Count}; e-mails enviados: {result.Itens.Count(item => item.EmailBoletoEnviado)}; envios suspensos: {emailsProcessados}; não enviados: {emailsNaoEnviados}.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = somenteVencidas
                    ? "Erro ao processar inadimplentes: " + ex.Message
                    : "Erro ao processar vencimentos do dia: " + ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Collects the distinct positive ContaReceberIDs of applicable rows with no positive
        /// BoletoID. It asks the generation service for boletos for just those, then copies each
        /// outcome back onto the matching rows.
        /// </summary>
        private async Task GerarBoletosFaltantesAsync(IList<FinanceiroInadimplenteItem> itens, DateTime dataReferencia, bool somenteVencidas)
        {
            var contasPendentes = (itens ?? Array.Empty<FinanceiroInadimplenteItem>())
                .Where(item => item != null && item.EmailBoletoAplicavel && (!item.BoletoID.HasValue || item.BoletoID.Value <= 0))
                .Select(item => item.ContaReceberID)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (contasPendentes.Count == 0)
            {
                return;
            }

            var geracaoService = new AutomaticBoletoGenerationService(_usuario, null);
            // In overdue mode there is no start date and the end is the day before the reference.
            // For a reference of 15/03 the end is 14/03. In due-on-date mode, start and end are
            // both the reference date.
            var (vencimentoInicio, vencimentoFim) = somenteVencidas
                ? ((DateTime?)null, (DateTime?)dataReferencia.Date.AddDays(-1))
                : ((DateTime?)dataReferencia.Date, (DateTime?)dataReferencia.Date);
            // Generation is limited to the pending receivable IDs, and the reference date is
            // passed along.
            var geracaoResult = await geracaoService.ExecuteAsync(
                vencimentoInicio,
                vencimentoFim,
                false,
                null,
                false,
                contasPendentes,
                dataReferencia);

            var itensGeracao = geracaoResult?.Items ?? new List<AutomaticBoletoGenerationItem>();
            // Indexes results by receivable. When one receivable has several result items, the
            // last one wins.
            var mapaGeracao = itensGeracao
                .Where(item => item != null && item.ContaReceberID > 0)
                .GroupBy(item => item.ContaReceberID)
                .ToDictionary(group => group.Key, group => group.Last());

            // The same filter is applied again to the full list. Rows that share a receivable all
            // receive the same outcome. Rows with ID 0 are never in the map, so they get the
            // not-eligible status.
            foreach (var item in itens.Where(item => item != null && item.EmailBoletoAplicavel && (!item.BoletoID.HasValue || item.BoletoID.Value <= 0)))
            {
                if (!mapaGeracao.TryGetValue(item.ContaReceberID, out var geracaoItem))
                {
                    // This text survives sending, because EnviarBoletosAsync writes its default
                    // status only when the status is blank.
                    item.EmailBoletoStatus = "Não enviado — boleto não encontrado e título não elegível para geração.";
                    continue;
                }

                if (!geracaoItem.Success || !geracaoItem.BoletoID.HasValue || geracaoItem.BoletoID.Value <= 0)
                {
                    // The reason is the first non-blank of Situacao, FailureStage or the fallback
                    // text.
                    item.EmailBoletoStatus = $"Não enviado — falha ao gerar boleto: {FirstNotEmpty(geracaoItem.Situacao, geracaoItem.FailureStage, "motivo não informado")}.";
                    continue;
                }

                // BoletoID and BoletoGerado are set before the reload. If the reload finds
                // nothing, the row is still emailed but keeps its query-time NossoNumero, value
                // and due date.
                item.BoletoID = geracaoItem.BoletoID.Value;
                item.BoletoGerado = true;
                var boleto = _dtBoletos.SelectByID(geracaoItem.BoletoID.Value);
                if (boleto == null || boleto.BoletoID <= 0)
                {
                    continue;
                }

                item.NossoNumero = boleto.NossoNumero;
                // Falls back to the row's real value when the boleto has no document value.
                item.ValorDocumento = boleto.ValorDocumento ?? item.ValorReal;
                item.VencimentoDoBoleto = boleto.DataVencimento.ToString("dd/MM/yyyy");
            }
        }
        /// <summary>
        /// Sends one email at a time and records a status on every non-null row. A row is checked
        /// in order: not applicable, no boleto, suspended, and only then sent.
        /// </summary>
        private async Task EnviarBoletosAsync(IEnumerable<FinanceiroInadimplenteItem> itens, DateTime dataReferencia, bool suspenderLembretesBoletosExistentes)
        {
            foreach (var item in itens ?? Enumerable.Empty<FinanceiroInadimplenteItem>())
            {
                if (item == null)
                {
                    continue;
                }

                if (!item.EmailBoletoAplicavel)
                {
                    item.EmailBoletoStatus = "Não se aplica — cartão de crédito.";
                    continue;
                }

                if (!item.BoletoID.HasValue || item.BoletoID.Value <= 0)
                {
                    if (string.IsNullOrWhiteSpace(item.EmailBoletoStatus))
                    {
                        item.EmailBoletoStatus = "Não enviado — boleto não encontrado.";
                    }

                    continue;
                }

                // Rows that already had a boleto before this run may be held back. Boletos
                // generated in this run are still sent.
                if (ShouldSuspendExistingBilletEmail(item, suspenderLembretesBoletosExistentes))
                {
                    item.EmailBoletoSuspenso = true;
                    item.EmailBoletoStatus = "Não enviado — dia não útil bancário";
                    continue;
                }

                try
                {
                    // Failures are caught per row, so one bad send does not stop the others.
                    var sendResult = await _emailService.SendBilletByEmailAsync(
                        item.BoletoID.Value,
                        ShouldUseGenerationTemplate(item, suspenderLembretesBoletosExistentes),
                        item.ContaReceberID,
                        dataReferencia);

                    // A null send result counts as not sent.
                    item.EmailBoletoEnviado = sendResult?.Success == true;
                    item.EmailBoletoStatus = item.EmailBoletoEnviado ? "Enviado" : BuildEmailFailureStatus(sendResult?.Message);
                }
                catch (Exception ex)
                {
                    item.EmailBoletoEnviado = false;
                    item.EmailBoletoStatus = $"Não enviado — {ex.Message}.";
                }
            }
        }
        /// <summary>
        /// Suspends only when the flag is on, the row is applicable, it has a positive BoletoID,
        /// and that boleto was not generated in this run.
        /// </summary>
        internal static bool ShouldSuspendExistingBilletEmail(FinanceiroInadimplenteItem item, bool suspenderLembretesBoletosExistentes)
            => suspenderLembretesBoletosExistentes
                && item?.EmailBoletoAplicavel == true
                && item.BoletoID.GetValueOrDefault() > 0
                && !item.BoletoGerado;
        /// <summary>
        /// With the flag off this is always false. With it on, only boletos generated in this run
        /// use the generation template.
        /// </summary>
        internal static bool ShouldUseGenerationTemplate(FinanceiroInadimplenteItem item, bool suspenderLembretesBoletosExistentes)
            => suspenderLembretesBoletosExistentes && item?.BoletoGerado == true;
        /// <summary>
        /// Ignores null, non-applicable and suspended rows. An empty set returns true.
        /// </summary>
        internal static bool AreRequiredBilletEmailsSent(IEnumerable<FinanceiroInadimplenteItem> items)
            => (items ?? Enumerable.Empty<FinanceiroInadimplenteItem>())
                .Where(item => item != null && item.EmailBoletoAplicavel && !item.EmailBoletoSuspenso)
                .All(item => item.EmailBoletoEnviado);
        /// <summary>
        /// These helpers map null and DBNull to 0. The Convert calls throw on values that are not
        /// numeric, and that exception reaches the catch in ExecuteAsync.
        /// </summary>
        private static int ParseInt(object value) => value == DBNull.Value || value == null ? 0 : Convert.ToInt32(value);
        private static long ParseLong(object value) => value == DBNull.Value || value == null ? 0L : Convert.ToInt64(value);
        private static long? ParseLongNullable(object value) => value == DBNull.Value || value == null ? null : Convert.ToInt64(value);
        private static decimal ParseDecimal(object value) => value == DBNull.Value || value == null ? 0m : Convert.ToDecimal(value);
        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when there is none.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            return (values ?? Array.Empty<string>()).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))?.Trim() ?? string.Empty;
        }
        /// <summary>
        /// Any message that contains "cliente sem e-mail", in any case, becomes a fixed status.
        /// Otherwise trailing dots and spaces are removed and one period is added, so "SMTP
        /// timeout." becomes "Não enviado — SMTP timeout."
        /// </summary>
        private static string BuildEmailFailureStatus(string message)
        {
            var motivo = FirstNotEmpty(message, "falha não informada pelo serviço de e-mail");
            if (motivo.IndexOf("cliente sem e-mail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Não enviado — cliente sem e-mail";
            }

            return $"Não enviado — {motivo.TrimEnd('.', ' ')}.";
        }
    }
