/*
 * Keeps a JSON health file for a worker process with its pid, process start time, command, faixa,
 * current phase and company, exit outcome and any active units. Semantic progress
 * (lastProgressUtc) and liveness (processPulseUtc) are tracked separately. Beat and the unit
 * methods move both, while a timer started by Start calls Pulse to move only the pulse. A reader
 * can therefore tell a live process stuck in one phase from one that has died. Every state change
 * and every write runs under one lock, is throttled by a minimum interval unless forced, and
 * replaces the file through a temporary file. Complete stops the timer and freezes updates until
 * Start is called again. A static helper creates cancellable per-phase deadlines.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SyriVia.Services.Fiscal {
    /// <summary>
    /// Publica um contrato de saúde semântico do worker fiscal e também mantém o pulso do processo.
    /// A fase e a empresa registram o progresso semântico. O pulso é mantido por um temporizador
    /// próprio e deixa de ser atualizado quando o processo morre.
    /// A escrita é atômica para impedir leitura parcial do JSON.
    /// </summary>
    public sealed class FiscalWorkerHeartbeat : IDisposable {
        public const int SchemaVersion = 2;
        /// <summary>
        /// Guards every mutable field and every file write, including writes triggered from the
        /// timer thread.
        /// </summary>
        private readonly object _lockEscrita = new();
        private readonly string _caminhoArquivo;
        private readonly string _command;
        private readonly string _faixa;
        private readonly Action<string> _log;
        /// <summary>
        /// Zero is accepted and disables throttling; negative values are rejected in the
        /// constructor.
        /// </summary>
        private readonly TimeSpan _intervaloMinimoEscrita;
        private readonly TimeSpan _intervaloPulsoProcesso;
        private readonly bool _watchdogInternoPorUnidade;
        /// <summary>
        /// Keyed by the trimmed unit id with ordinal comparison, so "a" and "A" are separate units.
        /// </summary>
        private readonly Dictionary<string, UnidadeAtiva> _unidadesAtivas =
            new(StringComparer.Ordinal);
        private readonly int _pid;
        private readonly DateTime _processStartTimeUtc;
        private DateTime _startedUtc;
        private DateTime _lastProgressUtc;
        private DateTime _processPulseUtc;
        /// <summary>
        /// MinValue makes the first unforced write pass the throttle check.
        /// </summary>
        private DateTime _ultimaEscritaUtc = DateTime.MinValue;
        private string _phase = "iniciando";
        private int? _empresaId;
        private string? _exitOutcome;
        private System.Threading.Timer? _timerPulso;
        /// <summary>
        /// Once set, Beat, Pulse and the unit methods return without writing until Start resets it.
        /// </summary>
        private bool _completado;

        /// <summary>
        /// Static slot for a shared instance; Dispose clears it only when it still points at the
        /// disposed instance.
        /// </summary>
        public static FiscalWorkerHeartbeat? Current { get; set; }

        public FiscalWorkerHeartbeat(
            string caminhoArquivo,
            string command,
            string faixa,
            Action<string>? log = null,
            TimeSpan? intervaloMinimoEscrita = null,
            TimeSpan? intervaloPulsoProcesso = null,
            bool watchdogInternoPorUnidade = false) {
            if (string.IsNullOrWhiteSpace(caminhoArquivo))
                throw new ArgumentException("O caminho do arquivo de heartbeat não pode ser nulo ou vazio.", nameof(caminhoArquivo));
            // A relative path is resolved against the application's base directory, not the
            // current working directory, so the file location does not depend on how the process
            // was launched.
            _caminhoArquivo = Path.IsPathRooted(caminhoArquivo) ? Path.GetFullPath(caminhoArquivo) : Path.Combine(AppContext.BaseDirectory, caminhoArquivo);
            _command = command ?? string.Empty;
            _faixa = faixa ?? string.Empty;
            _log = log;
            _intervaloMinimoEscrita = intervaloMinimoEscrita ?? TimeSpan.FromSeconds(5);
            _intervaloPulsoProcesso = intervaloPulsoProcesso ?? TimeSpan.FromSeconds(5);
            _watchdogInternoPorUnidade = watchdogInternoPorUnidade;
            if (_intervaloMinimoEscrita < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(intervaloMinimoEscrita));
            if (_intervaloPulsoProcesso <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(intervaloPulsoProcesso));
            _pid = Environment.ProcessId;
            // Reading the start time can throw; the current UTC time is then recorded instead.
            try {
                using Process processo = Process.GetCurrentProcess();
                _processStartTimeUtc = processo.StartTime.ToUniversalTime();
            } catch {
                _processStartTimeUtc = DateTime.UtcNow;
            }
        }

        public string CaminhoArquivo => _caminhoArquivo;

        /// <summary>
        /// Resets all state so the instance can be restarted. The old timer is swapped out under
        /// the lock and disposed only after the lock is released.
        /// </summary>
        public void Start() {
            System.Threading.Timer? timerAnterior;
            lock (_lockEscrita) {
                timerAnterior = _timerPulso;
                _timerPulso = null;
                _startedUtc = DateTime.UtcNow;
                _lastProgressUtc = _startedUtc;
                _processPulseUtc = _startedUtc;
                _phase = "iniciando";
                _empresaId = null;
                _exitOutcome = null;
                _completado = false;
                _unidadesAtivas.Clear();
                // A forced write makes the file show "iniciando" immediately, before the first
                // timer tick.
                EscreverSemLock(forcar: true);
                // The first tick comes one interval after Start, and ticks repeat at that
                // interval; the instance is passed as state to the callback.
                _timerPulso = new System.Threading.Timer(
                    state => ((FiscalWorkerHeartbeat)state!).Pulse(),
                    this,
                    _intervaloPulsoProcesso,
                    _intervaloPulsoProcesso);
            }
            timerAnterior?.Dispose();
        }

        /// <summary>
        /// Moves both progress and pulse, and writes at once only when the phase text changes.
        /// Example with the 5-second default: Beat("a") at t=0 writes, Beat("a") at t=2 is
        /// throttled, and Beat("b") at t=3 writes. A null empresaId keeps the previous company.
        /// </summary>
        public void Beat(string phase, int? empresaId = null) {
            lock (_lockEscrita) {
                if (_completado)
                    return;
                DateTime agora = DateTime.UtcNow;
                // A blank phase keeps the current one rather than clearing it.
                string fase = NormalizarFase(phase, _phase);
                bool faseAlterada = !string.Equals(_phase, fase, StringComparison.Ordinal);
                _lastProgressUtc = agora;
                _processPulseUtc = agora;
                _phase = fase;
                if (empresaId.HasValue)
                    _empresaId = empresaId;
                EscreverSemLock(forcar: faseAlterada);
            }
        }

        /// <summary>
        /// Called by the timer; it refreshes only the pulse, and the write is unforced, so a tick
        /// that comes less than the minimum interval after the last write updates memory only.
        /// </summary>
        public void Pulse() {
            lock (_lockEscrita) {
                if (_completado)
                    return;
                _processPulseUtc = DateTime.UtcNow;
                EscreverSemLock(forcar: false);
            }
        }

        /// <summary>
        /// Registra uma unidade autônoma que consome tempo real, como uma empresa do lote,
        /// sem sobrescrever o pulso de outra unidade executada no mesmo processo.
        /// </summary>
        public bool RegistrarUnidade(
            string unidadeId,
            string phase,
            int? empresaId = null,
            DateTime? deadlineUtc = null) {
            // Normalized before taking the lock, so a blank id throws without changing any state.
            string chave = NormalizarUnidadeId(unidadeId);
            lock (_lockEscrita) {
                if (_completado)
                    return false;
                DateTime agora = DateTime.UtcNow;
                // For an existing unit, a blank phase resets it to "iniciando" here, whereas
                // AtualizarUnidade keeps the unit's current phase.
                string fase = NormalizarFase(phase, "iniciando");
                // Re-registering an existing id updates it in place and returns false; true means
                // a new unit was added.
                if (_unidadesAtivas.TryGetValue(chave, out UnidadeAtiva? existente)) {
                    bool alterada = !string.Equals(existente.Phase, fase, StringComparison.Ordinal);
                    existente.Phase = fase;
                    existente.LastProgressUtc = agora;
                    if (empresaId.HasValue)
                        existente.EmpresaId = empresaId;
                    if (deadlineUtc.HasValue)
                        existente.DeadlineUtc = NormalizarUtc(deadlineUtc.Value);
                    // Mirrors the unit just touched into the top-level phase, company and
                    // timestamps, so the top-level fields always reflect the most recently updated
                    // unit.
                    AtualizarLegadoSemLock(existente, agora);
                    EscreverSemLock(forcar: alterada);
                    return false;
                }
                var unidade = new UnidadeAtiva {
                    UnitId = chave,
                    EmpresaId = empresaId,
                    Phase = fase,
                    StartedUtc = agora,
                    LastProgressUtc = agora,
                    DeadlineUtc = deadlineUtc.HasValue ? NormalizarUtc(deadlineUtc.Value) : null
                };
                _unidadesAtivas.Add(chave, unidade);
                AtualizarLegadoSemLock(unidade, agora);
                EscreverSemLock(forcar: true);
                return true;
            }
        }

        /// <summary>
        /// Does not create units: returns false for an unknown id or after Complete.
        /// </summary>
        public bool AtualizarUnidade(
            string unidadeId,
            string phase,
            int? empresaId = null,
            DateTime? deadlineUtc = null) {
            string chave = NormalizarUnidadeId(unidadeId);
            lock (_lockEscrita) {
                if (_completado || !_unidadesAtivas.TryGetValue(chave, out UnidadeAtiva? unidade))
                    return false;
                DateTime agora = DateTime.UtcNow;
                string fase = NormalizarFase(phase, unidade.Phase);
                bool alterada = !string.Equals(unidade.Phase, fase, StringComparison.Ordinal);
                unidade.Phase = fase;
                unidade.LastProgressUtc = agora;
                if (empresaId.HasValue)
                    unidade.EmpresaId = empresaId;
                if (deadlineUtc.HasValue)
                    unidade.DeadlineUtc = NormalizarUtc(deadlineUtc.Value);
                AtualizarLegadoSemLock(unidade, agora);
                EscreverSemLock(forcar: alterada);
                return true;
            }
        }

        /// <summary>
        /// Remove apenas a unidade concluída e preserva as demais em espera. Sem outra unidade ativa,
        /// grava um idle legítimo para não deixar o último estado parecer uma operação em curso.
        /// </summary>
        public bool FinalizarUnidade(string unidadeId) {
            // Returns false for an unknown id. Otherwise the top-level phase and company fall back
            // to the remaining unit with the latest progress, or to "ocioso" with no company when
            // none is left.
            string chave = NormalizarUnidadeId(unidadeId);
            lock (_lockEscrita) {
                if (_completado || !_unidadesAtivas.Remove(chave))
                    return false;
                DateTime agora = DateTime.UtcNow;
                _lastProgressUtc = agora;
                _processPulseUtc = agora;
                UnidadeAtiva? restante = _unidadesAtivas.Values
                    .OrderByDescending(unidade => unidade.LastProgressUtc)
                    .FirstOrDefault();
                if (restante is null) {
                    _phase = "ocioso";
                    _empresaId = null;
                } else {
                    _phase = restante.Phase;
                    _empresaId = restante.EmpresaId;
                }
                EscreverSemLock(forcar: true);
                return true;
            }
        }

        /// <summary>
        /// Only the first call takes effect and fixes the outcome; a blank outcome is recorded as
        /// "desconhecido". A timer tick racing with this sees the completed flag and returns.
        /// </summary>
        public void Complete(string exitOutcome) {
            System.Threading.Timer? timer;
            lock (_lockEscrita) {
                if (_completado)
                    return;
                timer = _timerPulso;
                _timerPulso = null;
                _completado = true;
                _lastProgressUtc = DateTime.UtcNow;
                _processPulseUtc = _lastProgressUtc;
                _phase = "finalizado";
                _exitOutcome = string.IsNullOrWhiteSpace(exitOutcome) ? "desconhecido" : exitOutcome;
                _unidadesAtivas.Clear();
                EscreverSemLock(forcar: true);
            }
            timer?.Dispose();
        }

        /// <summary>
        /// Calls Complete with "encerrado", which does nothing if Complete already ran, so an
        /// earlier outcome is preserved.
        /// </summary>
        public void Dispose() {
            Complete("encerrado");
            if (ReferenceEquals(Current, this))
                Current = null;
        }

        /// <summary>
        /// Caller must hold _lockEscrita. A skipped write loses nothing, because the next write
        /// serializes the whole current state. Example: with a 5-second interval and the last write
        /// at t=10, an unforced call at t=13 is skipped and one at t=15 writes.
        /// </summary>
        private void EscreverSemLock(bool forcar) {
            DateTime agora = DateTime.UtcNow;
            if (!forcar && agora - _ultimaEscritaUtc < _intervaloMinimoEscrita)
                return;

            // Units are sorted by id so repeated writes of the same state produce the same JSON.
            object[] unidades = _unidadesAtivas.Values
                .OrderBy(unidade => unidade.UnitId, StringComparer.Ordinal)
                .Select(unidade => new {
                    unitId = unidade.UnitId,
                    empresaId = unidade.EmpresaId,
                    phase = unidade.Phase,
                    startedUtc = unidade.StartedUtc.ToString("o"),
                    lastProgressUtc = unidade.LastProgressUtc.ToString("o"),
                    deadlineUtc = unidade.DeadlineUtc?.ToString("o")
                })
                .ToArray<object>();
            // All timestamps use the round-trip "o" format.
            var estado = new {
                schemaVersion = SchemaVersion,
                pid = _pid,
                processStartTimeUtc = _processStartTimeUtc.ToString("o"),
                command = _command,
                faixa = _faixa,
                startedUtc = _startedUtc.ToString("o"),
                // Fato de progresso semântico, distinto de "o processo continua vivo".
                lastProgressUtc = _lastProgressUtc.ToString("o"),
                processPulseUtc = _processPulseUtc.ToString("o"),
                phase = _phase,
                empresaId = _empresaId,
                exitOutcome = _exitOutcome,
                watchdogInternoPorUnidade = _watchdogInternoPorUnidade,
                unidadesAtivas = unidades
            };

            string? diretorioArquivo = Path.GetDirectoryName(_caminhoArquivo);
            string diretorio = string.IsNullOrWhiteSpace(diretorioArquivo) ? "." : diretorioArquivo;
            // The temporary file sits in the same directory as the target, so the move below is a
            // rename within one folder and readers see either the old or the new file.
            string temporario = Path.Combine(diretorio, Path.GetFileName(_caminhoArquivo) + ".tmp");
            try {
                string json = JsonSerializer.Serialize(estado, JsonOptions);
                Directory.CreateDirectory(diretorio);
                // A substituição completa do arquivo é a garantia mínima contra leituras parciais.
                File.WriteAllText(temporario, json, Utf8SemBom);
                File.Move(temporario, _caminhoArquivo, overwrite: true);
                // Updated only after a successful move, so a failed write does not count for
                // throttling and the next unforced call tries again.
                _ultimaEscritaUtc = agora;
            } catch (Exception ex) {
                // Write errors are logged and never thrown to the caller; the leftover temporary
                // file is then removed.
                SafeLog($"{DateTime.Now} - Erro ao gravar heartbeat ({_caminhoArquivo}): {ex.Message}");
                try {
                    if (File.Exists(temporario))
                        File.Delete(temporario);
                } catch { }
            }
        }

        private void AtualizarLegadoSemLock(UnidadeAtiva unidade, DateTime agoraUtc) {
            _lastProgressUtc = agoraUtc;
            _processPulseUtc = agoraUtc;
            _phase = unidade.Phase;
            _empresaId = unidade.EmpresaId;
        }

        private void SafeLog(string mensagem) {
            // Exceptions from the log delegate are swallowed so logging cannot break a write.
            try { _log?.Invoke(mensagem); } catch { }
        }

        private static string NormalizarUnidadeId(string unidadeId) {
            if (string.IsNullOrWhiteSpace(unidadeId))
                throw new ArgumentException("O identificador da unidade não pode ser nulo ou vazio.", nameof(unidadeId));
            return unidadeId.Trim();
        }

        private static string NormalizarFase(string? phase, string fallback) {
            return string.IsNullOrWhiteSpace(phase) ? fallback : phase.Trim();
        }

        private static DateTime NormalizarUtc(DateTime value) {
            // Values of unspecified kind are treated as already UTC, not converted.
            return value.Kind switch {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Cria o deadline canônico de uma unidade e vincula o cancelamento do pai quando ele existir.
        /// Ele é disposto junto com o request para remover o temporizador da operação concluída.
        /// </summary>
        public static IDisposable CriarDeadlineDeFase(
            TimeSpan timeout,
            out CancellationToken cancellationToken,
            out DateTime deadlineUtc,
            CancellationToken cancellationTokenPai = default) {
            // The caller must dispose the returned object. Its token is cancelled after the
            // timeout or when the parent token is cancelled, whichever comes first, and
            // deadlineUtc gives the same moment to pass to RegistrarUnidade or AtualizarUnidade.
            var deadline = new FiscalPhaseDeadline(timeout, cancellationTokenPai);
            cancellationToken = deadline.Token;
            deadlineUtc = deadline.DeadlineUtc;
            return deadline;
        }

        /// <summary>
        /// Per-unit state written to the unidadesAtivas array; StartedUtc is fixed at registration,
        /// while the other fields change on each update.
        /// </summary>
        private sealed class UnidadeAtiva {
            public string UnitId { get; init; } = string.Empty;
            public int? EmpresaId { get; set; }
            public string Phase { get; set; } = "iniciando";
            public DateTime StartedUtc { get; init; }
            public DateTime LastProgressUtc { get; set; }
            public DateTime? DeadlineUtc { get; set; }
        }

        private static readonly UTF8Encoding Utf8SemBom = new(false);
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    }

    internal sealed class FiscalPhaseDeadline : IDisposable {
        private readonly CancellationTokenSource _source;

        public FiscalPhaseDeadline(TimeSpan timeout, CancellationToken cancellationTokenPai) {
            if (timeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(timeout));
            // Computed just before CancelAfter is armed, so the reported deadline is at or
            // slightly before the actual cancellation.
            DeadlineUtc = DateTime.UtcNow.Add(timeout);
            // A linked source is created only when the parent can be cancelled; a default parent
            // token gets a plain source.
            _source = cancellationTokenPai.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenPai)
                : new CancellationTokenSource();
            _source.CancelAfter(timeout);
        }

        public DateTime DeadlineUtc { get; }
        public CancellationToken Token => _source.Token;

        public void Dispose() {
            // Disposing the source releases its pending cancellation timer.
            _source.Dispose();
        }
    }
}
