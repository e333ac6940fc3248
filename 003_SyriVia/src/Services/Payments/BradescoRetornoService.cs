/*
 * Imports bank return files from per-account folders and settles the receivables they confirm as
 * paid. ExecuteAsync loads a JSON manifest of previously handled files once. For each active
 * account it computes an identity for every file: a SHA-256 hash plus a logical key from the name,
 * the header date and the sequence. Files with invalid headers, exact repeats and
 * same-key-but-different-hash conflicts are set aside. Other files have their occurrence "06"
 * items matched to boletos and sent to PaymentSettlementService. Each file is then moved into a
 * dated archive subfolder and recorded in the manifest, which is rewritten after every file.
 * Counters, errors and settlement results accumulate in one shared FinanceiroEtapaResultado.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Models.Enums;
using SyriVia.Services.Boletos;
using SyriVia.Services.RegistrosOnlineBancarios.Bradesco;
using System.Text.RegularExpressions;
using ContasBancariasData = SyriVia.Classes.AcessoBanco.Cadastros.ContasBancarias;
using BoletosData = SyriVia.Classes.AcessoBanco.Financeiro.Boletos;
using ContasReceberData = SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber;
using ContaBancariaEntity = SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias;
using BoletoEntity = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
using ContaReceberEntity = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;

namespace SyriVia.Services.Payments
{
    /// <summary>
    /// Holds data-access objects all built with the same user. ExecuteAsync is the only public
    /// entry point and owns the manifest list for the length of one run.
    /// </summary>
    public class BradescoRetornoService
    {
        /// <summary>
        /// Sent as GatewayTipo on every settlement request built by this class.
        /// </summary>
        private const int BankReturnGatewayType = -1;
        /// <summary>
        /// The same file name is used both at the current manifest location and at the legacy one.
        /// </summary>
        private const string ManifestFileName = "retornos_processados.json";
        /// <summary>
        /// Of these statuses only Processado and ErroProcessamento block later files (see
        /// IsBlockingManifestStatus). The others are written for audit and never stop a file with
        /// the same hash or key from being processed.
        /// </summary>
        private const string StatusProcessado = "Processado";
        private const string StatusDuplicado = "Duplicado";
        private const string StatusConflito = "Conflito";
        private const string StatusHeaderInvalido = "HeaderInvalido";
        private const string StatusLayoutIgnorado = "LayoutIgnorado";
        private const string StatusErroProcessamento = "ErroProcessamento";
        /// <summary>
        /// Given to entries read from the old manifest format, which was a plain array of strings.
        /// </summary>
        private const string StatusLegadoIgnorado = "LegadoIgnorado";
        /// <summary>
        /// Strips an 8-digit_6-digit prefix, an optional 1 to 6 digit sequence and an optional
        /// 8-hex-character hash, keeping the rest ending in .RET. This is the shape
        /// BuildReturnFileName produces, so an archived copy dropped back into the folder reduces
        /// to the same logical name; for example "12345678_123456_42_ab12cd34_X.RET" gives "X.RET".
        /// </summary>
        private static readonly Regex RetornoPrefixoDataRegex = new("^(?:\\d{8}_\\d{6}_)(?:(?:\\d{1,6})_)?(?:[a-fA-F0-9]{8}_)?(?<logical>.+\\.RET)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Strips a run of 14 to 21 digits and an underscore; for example "12345678901234_X.RET"
        /// gives "X.RET".
        /// </summary>
        private static readonly Regex RetornoPrefixoTicksRegex = new("^\\d{14,21}_(?<logical>.+\\.RET)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Handles a trailing _8digits_6digits before the extension; "X_12345678_123456.RET"
        /// captures "X", and NormalizeLogicalReturnName appends ".RET" again.
        /// </summary>
        private static readonly Regex RetornoSufixoDataRegex = new("^(?<logical>.+)_(?<date>\\d{8})_(?<time>\\d{6})\\.RET$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly UsuarioBO _usuario;
        private readonly ContasBancariasData _dtContasBancarias;
        private readonly BoletosData _dtBoletos;
        private readonly ContasReceberData _dtContasReceber;
        private readonly PaymentSettlementService _paymentSettlementService;

        /// <summary>
        /// With no user given, a system user is built from the Utils sync IDs, and every
        /// data-access object and the settlement service receive that same instance.
        /// </summary>
        public BradescoRetornoService(UsuarioBO usuario = null)
        {
            _usuario = usuario ?? new UsuarioBO
            {
                EmpresaID = Utils.SyncEmpresaID,
                UserID = Utils.SyncUserIDSistema,
                UserNome = "Console Financeiro Bradesco",
                Login = "financeiro.bradesco@sistema.example",
                IP = "127.0.0.1",
                Ativo = true,
                Confirmado = true
            };

            _dtContasBancarias = new ContasBancariasData(_usuario);
            _dtBoletos = new BoletosData(_usuario);
            _dtContasReceber = new ContasReceberData(_usuario);
            _paymentSettlementService = new PaymentSettlementService(_usuario);
        }

        public async Task<FinanceiroEtapaResultado> ExecuteAsync()
        {
            var result = new FinanceiroEtapaResultado
            {
                Etapa = "Bradesco"
            };

            // A null list from the query is treated as empty, which ends the run early with a
            // message and Success left as initialised.
            var contas = _dtContasBancarias.SelectActiveBradescoRegistroOnlineList(Convert.ToInt32(_usuario.EmpresaID)) ?? new List<ContaBancariaEntity>();
            if (!contas.Any())
            {
                result.Message = "Nenhuma conta Bradesco com registro online ativo encontrada.";
                return result;
            }

            // The manifest is loaded before any account is touched. If it cannot be read, nothing
            // is processed, because without it repeated files could not be detected and might be
            // settled twice.
            List<BradescoReturnManifestEntry> processedManifest;
            try
            {
                processedManifest = LoadProcessedManifest();
            }
            catch (Exception ex)
            {
                result.Failed++;
                result.Errors.Add($"Controle de retornos processados ilegivel: {ex.Message}");
                result.Success = false;
                result.Message = "Bradesco nao executado: nao foi possivel ler o controle de retornos processados.";
                return result;
            }
            // An exception for one account, for example while building its config, is counted as
            // one failure and the loop continues with the next account.
            foreach (var conta in contas)
            {
                try
                {
                    var config = BradescoRegistroOnlineConfig.FromContaBancariaForWebTa(conta);
                    await ProcessLocalReturnFilesAsync(conta, config, processedManifest, result);
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Errors.Add(ex.Message);
                    result.Success = false;
                }
            }

            // Each handled file already saves the manifest; this final save also rewrites it when
            // no files were found, for example after a migration from the legacy location.
            SaveProcessedManifest(processedManifest);
            if (result.Failed > 0)
            {
                result.Success = false;
            }

            result.Message = $"Bradesco finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
            return result;
        }

        private async Task ProcessLocalReturnFilesAsync(ContaBancariaEntity conta, BradescoRegistroOnlineConfig config, List<BradescoReturnManifestEntry> manifest, FinanceiroEtapaResultado result)
        {
            // Either the configured directory or a per-account default; it is created so GetFiles
            // does not throw on a first run.
            var retornoDir = ResolveRetornoDirectory(conta, config);
            Directory.CreateDirectory(retornoDir);

            // Only the top level is scanned, so files already moved into the Processados and
            // NaoProcessados subfolders are never picked up again.
            var files = Directory.GetFiles(retornoDir, "*.RET", SearchOption.TopDirectoryOnly);
            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);
                BradescoReturnFileIdentity identity;
                try
                {
                    // The whole file is read once to hash it and parse its header. A read failure
                    // leaves the file where it is, so it is retried on the next run.
                    identity = BuildReturnFileIdentity(conta.ContaBancariaID, fileName, File.ReadAllBytes(filePath));
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Success = false;
                    result.Errors.Add($"Retorno {fileName}: nao foi possivel ler o arquivo. {ex.Message}");
                    continue;
                }

                // Invalid headers are archived under NaoProcessados plus the status name. An
                // unsupported 240-position PI layout counts as ignored; any other header problem
                // counts as a failure.
                if (!identity.HeaderValido)
                {
                    var archivedPath = MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "NaoProcessados", identity.LayoutIgnorado ? StatusLayoutIgnorado : StatusHeaderInvalido });
                    manifest.Add(CreateManifestEntry(identity, identity.LayoutIgnorado ? StatusLayoutIgnorado : StatusHeaderInvalido, archivedPath, identity.HeaderErro));
                    // Saving right after the move keeps the manifest in step with files that have
                    // already left the scan folder.
                    SaveProcessedManifest(manifest);
                    if (identity.LayoutIgnorado)
                    {
                        result.Ignored++;
                    }
                    else
                    {
                        result.Failed++;
                        result.Success = false;
                        result.Errors.Add($"Retorno {fileName}: {identity.HeaderErro}");
                    }
                    continue;
                }

                // A duplicate has the same account and the same hash as an entry with a blocking
                // status. LastOrDefault takes the most recent such entry, whose archived path is
                // quoted in the alert.
                var duplicateEntry = FindProcessedManifestEntry(manifest, identity);
                if (duplicateEntry != null)
                {
                    var archivedPath = MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "Processados", "Duplicados" });
                    var message = $"Arquivo duplicado de {duplicateEntry.ArquivoArquivado}.";
                    manifest.Add(CreateManifestEntry(identity, StatusDuplicado, archivedPath, message));
                    result.FileAlerts.Add(CreateProcessedFileAlert(identity, duplicateEntry, archivedPath, message));
                    SaveProcessedManifest(manifest);
                    result.Ignored++;
                    continue;
                }

                // A conflict is the same logical key (account, name, header date, sequence) with
                // different bytes. It counts as a failure so the two versions can be compared by
                // hand.
                var conflictEntry = FindConflictingManifestEntry(manifest, identity);
                if (conflictEntry != null)
                {
                    var archivedPath = MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "NaoProcessados", "Conflitos" });
                    manifest.Add(CreateManifestEntry(identity, StatusConflito, archivedPath, $"Mesma chave lógica de {conflictEntry.ArquivoArquivado}, mas hash diferente."));
                    SaveProcessedManifest(manifest);
                    result.Failed++;
                    result.Success = false;
                    result.Errors.Add($"Retorno {fileName}: conflito de header/sequencial com hash diferente.");
                    continue;
                }

                try
                {
                    // The stream stays open until the end of the try block, after
                    // MoveReturnFileToArchive has run; FileShare.Delete is what lets the file be
                    // moved while it is still open.
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var readResult = new BoletoBancarioService().LerRetorno(conta, stream);
                    // Null Items are treated as empty, and only items whose occurrence code
                    // normalises to "06" are kept.
                    var liquidacoes = (readResult.Items ?? new List<BoletoReturnReadItem>())
                        .Where(IsLiquidationOccurrence)
                        .ToList();

                    // Two batched queries scoped to the account are joined, nulls dropped and
                    // duplicates removed by BoletoID. Because the nosso número results come first,
                    // their instance is the one kept.
                    var boletosPorNossoNumero = BuscarBoletosPorNossoNumero(conta, liquidacoes);
                    var boletosPorNumeroDocumento = BuscarBoletosPorNumeroDocumento(conta, liquidacoes);
                    var boletosCandidatos = boletosPorNossoNumero
                        .Concat(boletosPorNumeroDocumento)
                        .Where(item => item != null)
                        .GroupBy(item => item.BoletoID)
                        .Select(group => group.First())
                        .ToList();

                    // One SelectByID per distinct receivable. A lookup may return null, and that
                    // case is checked again before settling.
                    var contasReceberMap = BuildContasReceberMap(boletosCandidatos);
                    var fileHadFailure = false;
                    foreach (var liquidacao in liquidacoes)
                    {
                        // Any status other than Matched is counted as ignored. Ambiguous and
                        // Divergent results also add a non-confirmed settlement entry so the
                        // conflict appears in the report.
                        var matchResult = BradescoReturnBoletoMatcher.Match(liquidacao, boletosCandidatos);
                        if (matchResult.Status != BradescoReturnBoletoMatchStatus.Matched)
                        {
                            result.Ignored++;
                            if (matchResult.Status == BradescoReturnBoletoMatchStatus.Ambiguous ||
                                matchResult.Status == BradescoReturnBoletoMatchStatus.Divergent)
                            {
                                // With no matched boleto the key is 0, which the map never holds
                                // because it is built only from IDs above zero, so the conflict
                                // entry carries a null receivable.
                                var conflictConta = contasReceberMap.TryGetValue(matchResult.Boleto?.ContaReceberID ?? 0, out var resolvedConta) ? resolvedConta : null;
                                result.Settlements.Add(new PaymentSettlementResult
                                {
                                    Success = true,
                                    PaymentConfirmed = false,
                                    Message = matchResult.Message,
                                    MatchedConta = conflictConta,
                                    AppliedConta = conflictConta,
                                    Boleto = matchResult.Boleto ?? new BoletoEntity
                                    {
                                        NossoNumero = matchResult.NossoNumeroBase,
                                        ValorDocumento = liquidacao.ValorTitulo,
                                        DataVencimento = liquidacao.DataVencimento ?? DateTime.MinValue
                                    },
                                    AppliedAmount = liquidacao.ValorPago,
                                    AppliedPaymentDate = liquidacao.DataCredito,
                                    Payload = JObject.FromObject(new
                                    {
                                        identificador = "bank_return_match_conflict",
                                        arquivo = fileName,
                                        nosso_numero = liquidacao.NossoNumeroBase,
                                        nosso_numero_dv = liquidacao.NossoNumeroDigito,
                                        nosso_numero_formatado = liquidacao.NossoNumeroFormatado,
                                        numero_documento = liquidacao.NumeroDocumento,
                                        motivo = matchResult.Message
                                    })
                                });
                            }
                            continue;
                        }

                        var boleto = matchResult.Boleto;
                        // A match without a linked receivable cannot be settled and is counted as
                        // ignored.
                        if (boleto == null || boleto.ContaReceberID <= 0)
                        {
                            result.Ignored++;
                            continue;
                        }

                        // Covers a receivable ID missing from the map and one whose SelectByID
                        // returned null.
                        if (!contasReceberMap.TryGetValue(boleto.ContaReceberID, out var matchedConta) || matchedConta == null)
                        {
                            result.Ignored++;
                            continue;
                        }

                        // The ?? binds tighter than ?:. Paid value is used when positive,
                        // otherwise the boleto face value, otherwise the receivable value. With
                        // ValorPago 0, ValorDocumento null and Valor 150, the result is 150.
                        var valorAplicado = liquidacao.ValorPago > 0 ? liquidacao.ValorPago : boleto.ValorDocumento ?? matchedConta.Valor;
                        // ExternalId prefers the boleto GUIDBoleto over the nosso número, and
                        // PaymentDate falls back to the current time. The payload carries the file
                        // hash and logical key so each settlement can be traced back to its file.
                        var settlementResult = await _paymentSettlementService.ApplyAsync(new PaymentSettlementRequest
                        {
                            GatewayTipo = BankReturnGatewayType,
                            PaymentType = PagamentoTipo.BOLETO,
                            Source = PaymentProcessingSource.BankReturn,
                            MatchedConta = matchedConta,
                            Boleto = boleto,
                            Lookup = new PaymentSettlementLookup
                            {
                                ContaReceberId = matchedConta.ContaReceberID,
                                BoletoGuid = boleto.GUID,
                                GuidBoleto = boleto.GUIDBoleto,
                                NumeroLancamento = matchedConta.NumeroLancamento
                            },
                            Status = new PaymentSettlementStatus
                            {
                                StatusInterno = (int)StatusPagamentoInterno.PagamentoConfirmado,
                                StatusMensagem = string.IsNullOrWhiteSpace(liquidacao.DescricaoMovimentoRetorno)
                                    ? "Pagamento confirmado pelo retorno bancario."
                                    : liquidacao.DescricaoMovimentoRetorno,
                                CompraValidada = true,
                                PagamentoEfetuado = true,
                                RawStatus = liquidacao.CodigoMovimentoRetorno,
                                ExternalId = string.IsNullOrWhiteSpace(boleto.GUIDBoleto) ? liquidacao.NossoNumero : boleto.GUIDBoleto,
                                Reference = matchedConta.NumeroLancamento,
                                PaymentDate = liquidacao.DataCredito ?? DateTime.Now,
                                PaidAmount = valorAplicado,
                                PaymentLink = boleto.Link,
                                BoletoLine = string.IsNullOrWhiteSpace(liquidacao.LinhaDigitavel) ? boleto.LinhaDigitavel : liquidacao.LinhaDigitavel
                            },
                            Payload = JObject.FromObject(new
                            {
                                origem = "bank_return",
                                arquivo = fileName,
                                chave_logica = identity.ChaveLogica,
                                sha256 = identity.HashSha256,
                                nosso_numero = liquidacao.NossoNumeroBase,
                                nosso_numero_dv = liquidacao.NossoNumeroDigito,
                                nosso_numero_formatado = liquidacao.NossoNumeroFormatado,
                                numero_documento = liquidacao.NumeroDocumento,
                                ocorrencia = liquidacao.CodigoMovimentoRetorno,
                                ocorrencia_descricao = liquidacao.DescricaoMovimentoRetorno,
                                valor_aplicado = valorAplicado,
                                data_credito = liquidacao.DataCredito
                            })
                        });

                        // Only a confirmed, non-duplicate settlement counts as processed. A
                        // successful call that confirmed nothing or hit a duplicate counts as
                        // ignored, and only Success false counts as a failure.
                        if (settlementResult.Success && settlementResult.PaymentConfirmed && !settlementResult.DuplicateStatus && !settlementResult.DuplicatePaymentWithoutTarget)
                        {
                            result.Processed++;
                            result.Settlements.Add(settlementResult);
                        }
                        else if (settlementResult.Success)
                        {
                            result.Ignored++;
                            result.Settlements.Add(settlementResult);
                        }
                        else
                        {
                            result.Failed++;
                            // One failed settlement marks the whole file, but the remaining items
                            // in it are still attempted.
                            fileHadFailure = true;
                            result.Success = false;
                            result.Settlements.Add(settlementResult);
                            if (!string.IsNullOrWhiteSpace(settlementResult.Message))
                            {
                                result.Errors.Add(settlementResult.Message);
                            }
                        }
                    }

                    // ErroProcessamento is a blocking status, so after any failed item the same
                    // bytes are later treated as a duplicate and not settled again. The file goes
                    // to NaoProcessados.
                    var manifestStatus = fileHadFailure ? StatusErroProcessamento : StatusProcessado;
                    var archivedPath = fileHadFailure
                        ? MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "NaoProcessados" })
                        : MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "Processados" });
                    var manifestMessage = fileHadFailure
                        ? "Arquivo lido, mas houve falha em uma ou mais liquidações."
                        : liquidacoes.Any() ? "Arquivo processado com sucesso."
                        : "Arquivo lido sem ocorrências de liquidação.";

                    manifest.Add(CreateManifestEntry(identity, manifestStatus, archivedPath, manifestMessage));
                    SaveProcessedManifest(manifest);
                }
                catch (Exception ex)
                {
                    // The file is moved only if it is still at its scan path; otherwise the entry
                    // records that original path.
                    var archivedPath = File.Exists(filePath)
                        ? MoveReturnFileToArchive(filePath, retornoDir, identity, new[] { "NaoProcessados" })
                        : filePath;
                    manifest.Add(CreateManifestEntry(identity, StatusErroProcessamento, archivedPath, ex.Message));
                    SaveProcessedManifest(manifest);
                    result.Failed++;
                    result.Success = false;
                    result.Errors.Add($"Retorno {fileName}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Each item's base nosso número is normalised by the matcher, blanks are dropped and exact
        /// repeats removed, so one query covers the whole file.
        /// </summary>
        private List<BoletoEntity> BuscarBoletosPorNossoNumero(ContaBancariaEntity conta, IEnumerable<BoletoReturnReadItem> liquidacoes)
        {
            var nossoNumeros = (liquidacoes ?? Enumerable.Empty<BoletoReturnReadItem>())
                .Select(item => BradescoReturnBoletoMatcher.NormalizeNossoNumeroBase(item.NossoNumeroBase))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return _dtBoletos.SelectListByNossoNumerosContaBancaria(nossoNumeros, conta.ContaBancariaID) ?? new List<BoletoEntity>();
        }

        /// <summary>
        /// Both the trimmed text and its digits-only form are queried, so " NF-123 " looks up
        /// "NF-123" and "123". Repeats are removed ignoring case.
        /// </summary>
        private List<BoletoEntity> BuscarBoletosPorNumeroDocumento(ContaBancariaEntity conta, IEnumerable<BoletoReturnReadItem> liquidacoes)
        {
            var numeroDocumentos = (liquidacoes ?? Enumerable.Empty<BoletoReturnReadItem>())
                .SelectMany(item => new[]
                {
                    item.NumeroDocumento?.Trim(),
                    NormalizeDigits(item.NumeroDocumento)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return _dtBoletos.SelectListByNumeroDocumentosContaBancaria(numeroDocumentos, conta.ContaBancariaID) ?? new List<BoletoEntity>();
        }

        /// <summary>
        /// The IDs are made distinct first so ToDictionary cannot meet a duplicate key. Values can
        /// be null when SelectByID finds nothing.
        /// </summary>
        private Dictionary<int, ContaReceberEntity> BuildContasReceberMap(IEnumerable<BoletoEntity> boletos)
        {
            var ids = (boletos ?? Enumerable.Empty<BoletoEntity>())
                .Where(item => item != null && item.ContaReceberID > 0)
                .Select(item => item.ContaReceberID)
                .Distinct()
                .ToList();

            return ids.ToDictionary(id => id, id => _dtContasReceber.SelectByID(id));
        }

        /// <summary>
        /// Keys are digits-only document numbers, so "A-12" and "12" share key "12". When several
        /// boletos share a key, the one with the highest BoletoID is kept.
        /// </summary>
        private static Dictionary<string, BoletoEntity> BuildDocumentoMap(IEnumerable<BoletoEntity> boletos)
        {
            return (boletos ?? Enumerable.Empty<BoletoEntity>())
                .Where(item => !string.IsNullOrWhiteSpace(item?.NumeroDocumento))
                .GroupBy(item => NormalizeDigits(item.NumeroDocumento))
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.BoletoID).First());
        }

        /// <summary>
        /// Null items and any code other than "06" after normalisation are rejected.
        /// </summary>
        private static bool IsLiquidationOccurrence(BoletoReturnReadItem item)
        {
            if (item == null)
            {
                return false;
            }

            var code = NormalizeOccurrenceCode(item.CodigoMovimentoRetorno);
            return string.Equals(code, "06", StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps codes to two digits: "6" gives "06", "A6" gives "06", "106" keeps its last two
        /// digits "06", and text with no digits gives an empty string, which never equals "06".
        /// </summary>
        private static string NormalizeOccurrenceCode(string value)
        {
            var digits = NormalizeDigits(value);
            if (string.IsNullOrWhiteSpace(digits))
            {
                return string.Empty;
            }

            if (digits.Length == 1)
            {
                return "0" + digits;
            }

            return digits.Length <= 2 ? digits : digits.Substring(digits.Length - 2, 2);
        }

        /// <summary>
        /// When two boletos produce the same key, the first one enumerated keeps it.
        /// </summary>
        private static Dictionary<string, BoletoEntity> BuildNossoNumeroMap(ContaBancariaEntity contaBancaria, IEnumerable<BoletoEntity> boletos)
        {
            var result = new Dictionary<string, BoletoEntity>(StringComparer.Ordinal);

            foreach (var boleto in boletos ?? Enumerable.Empty<BoletoEntity>())
            {
                if (boleto == null)
                {
                    continue;
                }

                foreach (var key in GetNossoNumeroLookupKeys(contaBancaria, boleto.NossoNumero))
                {
                    if (!result.ContainsKey(key))
                    {
                        result[key] = boleto;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Yields at most one key, the matcher's normalised base nosso número, and none when that
        /// is blank.
        /// </summary>
        private static IEnumerable<string> GetNossoNumeroLookupKeys(ContaBancariaEntity contaBancaria, string nossoNumero)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var numeroBase = BradescoReturnBoletoMatcher.NormalizeNossoNumeroBase(nossoNumero);
            if (!string.IsNullOrWhiteSpace(numeroBase))
            {
                keys.Add(numeroBase);
            }

            return keys;
        }

        /// <summary>
        /// Gathers digits-only carteira values from three account fields and from the part before a
        /// '/' in the nosso número; "09/123" contributes "09" and "9". A '/' at index 0 is ignored.
        /// </summary>
        private static IEnumerable<string> GetCarteiraLookupPrefixes(ContaBancariaEntity contaBancaria, string nossoNumero)
        {
            var prefixes = new HashSet<string>(StringComparer.Ordinal);
            AddCarteiraPrefix(prefixes, contaBancaria?.BancoCarteira);
            AddCarteiraPrefix(prefixes, contaBancaria?.CarteiraCodigo);
            AddCarteiraPrefix(prefixes, contaBancaria?.CarteiraDescricao);
            var separatorIndex = (nossoNumero ?? string.Empty).IndexOf('/');
            if (separatorIndex > 0)
            {
                AddCarteiraPrefix(prefixes, nossoNumero.Substring(0, separatorIndex));
            }
            return prefixes;
        }

        /// <summary>
        /// Adds both the digit string and its form without leading zeros, so "009" adds "009" and
        /// "9". When the digits exceed the long range, only the digit string is added.
        /// </summary>
        private static void AddCarteiraPrefix(ISet<string> prefixes, string value)
        {
            var normalized = NormalizeDigits(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            prefixes.Add(normalized);
            if (long.TryParse(normalized, out var numeric))
            {
                prefixes.Add(numeric.ToString());
            }
        }

        /// <summary>
        /// Same two-form rule as AddCarteiraPrefix: "0012" adds "0012" and "12", and a value too
        /// long for long adds only the digit string.
        /// </summary>
        private static void AddNormalizedKey(ISet<string> keys, string digits)
        {
            var normalized = NormalizeDigits(digits);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            keys.Add(normalized);
            if (long.TryParse(normalized, out var numericValue))
            {
                normalized = numericValue.ToString();
            }
            else
            {
                return;
            }

            keys.Add(normalized);
        }

        /// <summary>
        /// char.IsDigit also accepts non-ASCII decimal digits, so those survive too; null or
        /// whitespace gives an empty string.
        /// </summary>
        private static string NormalizeDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// A configured directory wins. Otherwise the path is built under the process working
        /// directory, so the default location changes if the working directory changes.
        /// </summary>
        private static string ResolveRetornoDirectory(ContaBancariaEntity conta, BradescoRegistroOnlineConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.WebTaDiretorioRetorno))
            {
                return config.WebTaDiretorioRetorno;
            }

            var root = Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "Retornos");
            return Path.Combine(root, $"Bradesco_{conta.ContaBancariaID}");
        }

        /// <summary>
        /// One manifest file serves every account; entries tell accounts apart by ContaBancariaID.
        /// </summary>
        private static string ResolveManifestPath()
        {
            return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "Retornos", "_controle", ManifestFileName);
        }

        private static string ResolveLegacyManifestPath()
        {
            // Compatibilidade: versoes antigas gravavam o manifest na raiz de Retornos.
            // Se ainda existir e o novo local ainda estiver vazio, o agente pode migrar sem reprocessar.
            return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "Retornos", ManifestFileName);
        }

        /// <summary>
        /// The legacy file is read only when the current one is missing or yields nothing. The next
        /// save writes to the current path, and the legacy file is left in place.
        /// </summary>
        private static List<BradescoReturnManifestEntry> LoadProcessedManifest()
        {
            var path = ResolveManifestPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var envelopes = File.Exists(path) ? ReadManifestFile(path) : new List<BradescoReturnManifestEntry>();

            var legacyPath = ResolveLegacyManifestPath();
            if (!envelopes.Any() && File.Exists(legacyPath))
            {
                envelopes.AddRange(ReadManifestFile(legacyPath));
            }

            return envelopes.Where(item => item != null).ToList();
        }

        /// <summary>
        /// Accepts two shapes: an array of strings, where each string becomes a non-blocking
        /// LegadoIgnorado entry, or an array of entry objects. Empty text or JSON that is not an
        /// array yields an empty list. Unparsable JSON throws, which makes ExecuteAsync stop the
        /// run.
        /// </summary>
        private static List<BradescoReturnManifestEntry> ReadManifestFile(string path)
        {
            var envelopes = new List<BradescoReturnManifestEntry>();
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return envelopes;
                }

                var root = JToken.Parse(json) as JArray;
                if (root == null)
                {
                    return envelopes;
                }

                // The format is decided from the first element alone.
                if (root.FirstOrDefault()?.Type == JTokenType.String)
                {
                    foreach (var legacyHash in root.Values<string>())
                    {
                        envelopes.Add(new BradescoReturnManifestEntry
                        {
                            NomeOriginal = legacyHash,
                            Status = StatusLegadoIgnorado,
                            Mensagem = "Entrada legada por nome mantida apenas para auditoria; nao bloqueia novos retornos.",
                            ProcessadoEm = DateTime.Now
                        });
                    }

                    return envelopes;
                }

                return root.ToObject<List<BradescoReturnManifestEntry>>() ?? envelopes;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The whole file is overwritten with entries ordered by ProcessadoEm, then ChaveLogica.
        /// The caller's list is not reordered, but after a reload LastOrDefault in the lookups
        /// finds the newest entry.
        /// </summary>
        private static void SaveProcessedManifest(List<BradescoReturnManifestEntry> manifest)
        {
            var path = ResolveManifestPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var orderedManifest = (manifest ?? new List<BradescoReturnManifestEntry>())
                .Where(item => item != null)
                .OrderBy(item => item.ProcessadoEm)
                .ThenBy(item => item.ChaveLogica)
                .ToList();

            File.WriteAllText(path, JsonConvert.SerializeObject(orderedManifest, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// The hash is compared ignoring case, and the account must match. Non-blocking entries
        /// such as Duplicado or Conflito never count as the original.
        /// </summary>
        private static BradescoReturnManifestEntry FindProcessedManifestEntry(List<BradescoReturnManifestEntry> manifest, BradescoReturnFileIdentity identity)
        {
            return (manifest ?? new List<BradescoReturnManifestEntry>())
                .LastOrDefault(item => item != null
                                       && IsBlockingManifestStatus(item.Status)
                                       && item.ContaBancariaID == identity.ContaBancariaID
                                       && string.Equals(item.HashSha256, identity.HashSha256, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The account is not compared directly because ChaveLogica already contains it. Entries
        /// without a key (bad headers, legacy) never match, because only valid headers reach this
        /// check and they always have a key.
        /// </summary>
        private static BradescoReturnManifestEntry FindConflictingManifestEntry(List<BradescoReturnManifestEntry> manifest, BradescoReturnFileIdentity identity)
        {
            return (manifest ?? new List<BradescoReturnManifestEntry>())
                .LastOrDefault(item => item != null
                                       && IsBlockingManifestStatus(item.Status)
                                       && string.Equals(item.ChaveLogica, identity.ChaveLogica, StringComparison.OrdinalIgnoreCase)
                                       && !string.Equals(item.HashSha256, identity.HashSha256, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blocking entries are the only ones that make a later file a duplicate or a conflict.
        /// </summary>
        private static bool IsBlockingManifestStatus(string status)
        {
            return string.Equals(status, StatusProcessado, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, StatusErroProcessamento, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Header dates are stored as yyyy-MM-dd strings, or null for files whose header never
        /// parsed. ProcessadoEm is local time.
        /// </summary>
        private static BradescoReturnManifestEntry CreateManifestEntry(BradescoReturnFileIdentity identity, string status, string arquivoArquivado, string mensagem)
        {
            return new BradescoReturnManifestEntry
            {
                ContaBancariaID = identity.ContaBancariaID,
                NomeOriginal = identity.NomeOriginal,
                NomeLogico = identity.NomeLogico,
                DataHeaderPrincipal = identity.DataHeaderPrincipal?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DataHeaderArquivo = identity.DataHeaderArquivo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                NumeroSequencial = identity.NumeroSequencial,
                HashSha256 = identity.HashSha256,
                TamanhoBytes = identity.TamanhoBytes,
                ChaveLogica = identity.ChaveLogica,
                Status = status,
                ProcessadoEm = DateTime.Now,
                ArquivoArquivado = arquivoArquivado,
                Mensagem = mensagem
            };
        }

        private static FinanceiroArquivoProcessadoAlerta CreateProcessedFileAlert(BradescoReturnFileIdentity identity, BradescoReturnManifestEntry processedEntry, string archivedPath, string message)
        {
            return new FinanceiroArquivoProcessadoAlerta
            {
                ContaBancariaID = identity.ContaBancariaID,
                NomeRecebido = identity.NomeOriginal,
                NomeLogico = identity.NomeLogico,
                DataHeaderPrincipal = identity.DataHeaderPrincipal,
                DataHeaderArquivo = identity.DataHeaderArquivo,
                NumeroSequencial = identity.NumeroSequencial,
                HashSha256 = identity.HashSha256,
                ArquivoOriginalProcessado = processedEntry?.ArquivoArquivado,
                ArquivoDuplicadoArquivado = archivedPath,
                Mensagem = message
            };
        }

        /// <summary>
        /// The hash and logical name are set before any header check, so even rejected files are
        /// recorded with them. Each failed check returns early with HeaderErro set, and
        /// HeaderValido and ChaveLogica are set only at the end.
        /// </summary>
        private static BradescoReturnFileIdentity BuildReturnFileIdentity(int contaBancariaID, string fileName, byte[] content)
        {
            var identity = new BradescoReturnFileIdentity
            {
                ContaBancariaID = contaBancariaID,
                NomeOriginal = Path.GetFileName(fileName),
                NomeLogico = NormalizeLogicalReturnName(fileName),
                HashSha256 = ComputeSha256(content),
                TamanhoBytes = content?.Length ?? 0
            };

            var firstLine = ExtractFirstCnab400Header(content);
            // A first line shorter than 400 characters is rejected, except the exactly
            // 240-position PI file, which is only flagged as an ignored layout. Longer lines are
            // cut to 400 and accepted.
            if (firstLine.Length < 400)
            {
                if (IsUnsupportedWebTaPiReturn(identity.NomeLogico, firstLine.Length))
                {
                    identity.LayoutIgnorado = true;
                    identity.HeaderErro = $"Layout WebTA PI ignorado: arquivo nao e retorno CNAB400 de boletos. Recebido {firstLine.Length} posicoes.";
                    return identity;
                }

                identity.HeaderErro = $"Header CNAB400 invalido. Esperado 400 posicoes, recebido {firstLine.Length}.";
                return identity;
            }

            // Ignoring case, the record must begin with the text 02RETORNO.
            if (!firstLine.StartsWith("02RETORNO", StringComparison.OrdinalIgnoreCase))
            {
                identity.HeaderErro = "Header CNAB400 invalido. Registro nao inicia com 02RETORNO.";
                return identity;
            }

            // Zero-based offsets: the principal date is read from characters 94 to 99, the file
            // date from 379 to 384 and the sequence from 394 to 399. All three are in range
            // because the line is exactly 400 characters here.
            var dataHeaderPrincipalText = firstLine.Substring(94, 6);
            var dataHeaderArquivoText = firstLine.Substring(379, 6);
            var numeroSequencialHeader = firstLine.Substring(394, 6).Trim();

            if (!TryParseBradescoHeaderDate(dataHeaderPrincipalText, out var dataHeaderPrincipal))
            {
                identity.HeaderErro = "Data principal do header invalida: " + dataHeaderPrincipalText + ".";
                return identity;
            }

            if (!TryParseBradescoHeaderDate(dataHeaderArquivoText, out var dataHeaderArquivo))
            {
                identity.HeaderErro = "Data do arquivo no header invalida: " + dataHeaderArquivoText + ".";
                return identity;
            }

            // A sequence made only of spaces trims to empty and is rejected, because the logical
            // key depends on it.
            if (string.IsNullOrWhiteSpace(numeroSequencialHeader))
            {
                identity.HeaderErro = "Numero sequencial do header nao informado.";
                return identity;
            }

            identity.DataHeaderPrincipal = dataHeaderPrincipal;
            identity.DataHeaderArquivo = dataHeaderArquivo;
            identity.NumeroSequencial = numeroSequencialHeader;
            identity.HeaderValido = true;
            identity.ChaveLogica = BuildLogicalReturnKey(identity);
            return identity;
        }

        /// <summary>
        /// Takes bytes up to the first LF, drops one CR just before it, caps the length at 400 and
        /// decodes as ASCII. Non-ASCII bytes decode as '?', so the length is kept. An empty or null
        /// file gives an empty string.
        /// </summary>
        private static string ExtractFirstCnab400Header(byte[] content)
        {
            if (content == null || content.Length == 0)
            {
                return string.Empty;
            }

            var end = content.Length;
            var lineBreak = Array.IndexOf(content, (byte)'\n');
            if (lineBreak >= 0)
            {
                end = lineBreak;
            }

            if (end > 0 && content[end - 1] == (byte)'\r')
            {
                end--;
            }

            end = Math.Min(end, 400);
            return System.Text.Encoding.ASCII.GetString(content, 0, end);
        }

        /// <summary>
        /// Needs the exact length 240 and a logical name that starts with PI and ends in .RET, both
        /// ignoring case.
        /// </summary>
        private static bool IsUnsupportedWebTaPiReturn(string logicalName, int headerLength)
        {
            var normalizedName = Path.GetFileName(logicalName ?? string.Empty);
            return headerLength == 240
                   && normalizedName.StartsWith("PI", StringComparison.OrdinalIgnoreCase)
                   && normalizedName.EndsWith(".RET", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs exactly six digits in day, month, two-digit-year order; spaces or any other text
        /// fail the parse.
        /// </summary>
        private static bool TryParseBradescoHeaderDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Joins the account ID, the upper-cased logical name, the file-header date as yyyyMMdd and
        /// the header sequence. Re-sent files with the same content map to the same key, which is
        /// what lets differing bytes be flagged as a conflict.
        /// </summary>
        private static string BuildLogicalReturnKey(BradescoReturnFileIdentity identity)
        {
            return $"bradesco|conta:{identity.ContaBancariaID}|logical:{identity.NomeLogico.ToUpperInvariant()}|date:{identity.DataHeaderArquivo:yyyyMMdd}|seq:{identity.NumeroSequencial}";
        }

        /// <summary>
        /// The patterns are tried in a fixed order: date prefix, then digit-run prefix, then date
        /// suffix. A name that matches none is kept as it is, and an empty name becomes
        /// "retorno.RET".
        /// </summary>
        private static string NormalizeLogicalReturnName(string fileName)
        {
            var name = Path.GetFileName(fileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name))
            {
                return "retorno.RET";
            }

            var match = RetornoPrefixoDataRegex.Match(name);
            if (match.Success)
            {
                return match.Groups["logical"].Value;
            }

            match = RetornoPrefixoTicksRegex.Match(name);
            if (match.Success)
            {
                return match.Groups["logical"].Value;
            }

            match = RetornoSufixoDataRegex.Match(name);
            return match.Success ? match.Groups["logical"].Value + ".RET" : name;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters; a null array hashes as empty.
        /// </summary>
        private static string ComputeSha256(byte[] content)
        {
            return Convert.ToHexString(SHA256.HashData(content ?? Array.Empty<byte>())).ToLowerInvariant();
        }

        /// <summary>
        /// Builds the target folder as retornoDir, then the given segments, then yyyy and MM from
        /// the file-header date, using today for files whose header did not parse. File.Move would
        /// throw if the target existed, which ResolveUniqueFilePath avoids.
        /// </summary>
        private static string MoveReturnFileToArchive(string filePath, string retornoDir, BradescoReturnFileIdentity identity, params string[] archiveSegments)
        {
            var archiveBaseDate = identity.DataHeaderArquivo ?? DateTime.Today;
            var segments = new List<string> { retornoDir };
            segments.AddRange((archiveSegments ?? Array.Empty<string>()).Where(item => !string.IsNullOrWhiteSpace(item)));
            segments.Add(archiveBaseDate.ToString("yyyy", CultureInfo.InvariantCulture));
            segments.Add(archiveBaseDate.ToString("MM", CultureInfo.InvariantCulture));

            var archiveDirectory = Path.Combine(segments.ToArray());
            Directory.CreateDirectory(archiveDirectory);

            var fileName = BuildArchivedReturnFileName(identity);
            var destinationPath = ResolveUniqueFilePath(Path.Combine(archiveDirectory, fileName));
            File.Move(filePath, destinationPath);
            return destinationPath;
        }

        /// <summary>
        /// Names use the current time, not the header date.
        /// </summary>
        private static string BuildPendingReturnFileName(BradescoReturnFileIdentity identity)
        {
            return BuildReturnFileName(identity, DateTime.Now);
        }

        /// <summary>
        /// Names use the current time, so two archives of the same logical file differ in their
        /// prefix.
        /// </summary>
        private static string BuildArchivedReturnFileName(BradescoReturnFileIdentity identity)
        {
            return BuildReturnFileName(identity, DateTime.Now);
        }

        /// <summary>
        /// Builds yyyyMMdd_HHmmss_sequence_first8hash_name. When the sequence is 1 to 6 digits and
        /// the hash exists, RetornoPrefixoDataRegex strips this prefix back to the logical name.
        /// </summary>
        private static string BuildReturnFileName(BradescoReturnFileIdentity identity, DateTime referenceDate)
        {
            var sequence = string.IsNullOrWhiteSpace(identity.NumeroSequencial) ? "semseq" : identity.NumeroSequencial;
            var hashPrefix = string.IsNullOrWhiteSpace(identity.HashSha256) ? "semhash" : identity.HashSha256.Substring(0, Math.Min(8, identity.HashSha256.Length));
            var safeName = SanitizeFileName(identity.NomeLogico);
            return $"{referenceDate:yyyyMMdd_HHmmss}_{sequence}_{hashPrefix}_{safeName}";
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes '_', and a blank name becomes
        /// "retorno.RET".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var safeName = string.IsNullOrWhiteSpace(fileName) ? "retorno.RET" : fileName;
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '_');
            }

            return safeName;
        }

        /// <summary>
        /// If "a.RET" exists, it tries "a_001.RET", "a_002.RET" and so on up to _9999, then falls
        /// back to a GUID suffix.
        /// </summary>
        private static string ResolveUniqueFilePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path) ?? Directory.GetCurrentDirectory();
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var sequence = 1; sequence < 10000; sequence++)
            {
                var candidate = Path.Combine(directory, $"{filenameWithoutExtension}_{sequence:000}{extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, $"{filenameWithoutExtension}_{Guid.NewGuid():N}{extension}");
        }

        /// <summary>
        /// Built in memory per file. ChaveLogica and the header fields are filled only when
        /// HeaderValido is true; LayoutIgnorado marks the 240-position PI case.
        /// </summary>
        private sealed class BradescoReturnFileIdentity
        {
            public int ContaBancariaID { get; set; }
            public string NomeOriginal { get; set; }
            public string NomeLogico { get; set; }
            public DateTime? DataHeaderPrincipal { get; set; }
            public DateTime? DataHeaderArquivo { get; set; }
            public string NumeroSequencial { get; set; }
            public string HashSha256 { get; set; }
            public long TamanhoBytes { get; set; }
            public string ChaveLogica { get; set; }
            public bool HeaderValido { get; set; }
            public bool LayoutIgnorado { get; set; }
            public string HeaderErro { get; set; }
        }

        /// <summary>
        /// Persisted form of one outcome in the manifest JSON, with header dates as strings. One
        /// file can have several entries across runs, one for each time it was seen.
        /// </summary>
        private sealed class BradescoReturnManifestEntry
        {
            public int ContaBancariaID { get; set; }
            public string NomeOriginal { get; set; }
            public string NomeLogico { get; set; }
            public string DataHeaderPrincipal { get; set; }
            public string DataHeaderArquivo { get; set; }
            public string NumeroSequencial { get; set; }
            public string HashSha256 { get; set; }
            public long TamanhoBytes { get; set; }
            public string ChaveLogica { get; set; }
            public string Status { get; set; }
            public DateTime ProcessadoEm { get; set; }
            public string ArquivoArquivado { get; set; }
            public string Mensagem { get; set; }
        }
    }
}
