/*
 * Runs fiscal e-mail sends in the background through a bounded channel read by a fixed set of
 * consumer tasks started in the constructor. TryEnqueue never waits: it refuses duplicates by
 * trimmed key, refuses when the queue is full or closed, and otherwise counts the job as pending
 * until a consumer finishes it. A lock guards a pending count and a completion source, which let
 * DrainAsync wait until the queue goes idle. CompleteAsync closes the writer, drains, then waits
 * for the consumers, all within one total deadline. Send and logger exceptions are logged or
 * swallowed rather than rethrown to callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SyriVia.Services.Invoices;

public sealed class FiscalEmailBackgroundQueue : IAsyncDisposable
{
    public const int DefaultMaxParallelism = 4;
    public const int DefaultCapacity = 256;
    public const int MaxConfigurableCapacity = 10000;
    public const string CapacityEnvironmentVariableName =
        "SYNCNFE_FISCAL_EMAIL_QUEUE_CAPACITY";
    public const string TotalDrainDeadlineEnvironmentVariableName =
        "SYNCNFE_FISCAL_EMAIL_DRAIN_DEADLINE_SECONDS";
    public static readonly TimeSpan DefaultSmtpTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DefaultTotalDrainDeadline = TimeSpan.FromSeconds(60);
    private readonly Channel<FiscalEmailJob> _queue;
    /// <summary>
    /// Holds the keys of jobs that are queued or running. A key is removed when its job finishes or
    /// is refused, so the same key can be enqueued again afterwards.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingKeys =
        new(StringComparer.Ordinal);
    private readonly Task[] _consumers;
    private readonly TimeSpan _smtpTimeout;
    private readonly Action<string> _log;
    private readonly int _capacity;
    private readonly object _idleLock = new();
    /// <summary>
    /// Starts already completed so that draining an unused queue finishes at once. It is replaced
    /// by a fresh source whenever the count rises from zero, and completed when the count falls
    /// back to zero.
    /// </summary>
    private TaskCompletionSource<bool> _idleCompletion = CreateCompletedIdleSource();
    private int _pendingCount;
    /// <summary>
    /// Is 1 while jobs are accepted and 0 after CompleteAsync. It is read with Volatile and
    /// switched with Interlocked because producers and the closing call run on different threads.
    /// </summary>
    private int _acceptingJobs = 1;

    /// <summary>
    /// Raised after each job a consumer finishes, whether its send succeeded or threw, but not for
    /// refused jobs. Exceptions from the handler are swallowed.
    /// </summary>
    public Action JobCompleted { get; set; }

    public FiscalEmailBackgroundQueue(
        int maxParallelism = DefaultMaxParallelism,
        TimeSpan? smtpTimeout = null,
        Action<string> log = null,
        int capacity = DefaultCapacity)
    {
        if (maxParallelism <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxParallelism));
        }
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _smtpTimeout = smtpTimeout ?? DefaultSmtpTimeout;
        if (_smtpTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(smtpTimeout));
        }
        _log = log;
        _capacity = capacity;
        // FullMode Wait only affects WriteAsync. With TryWrite a full queue makes the write fail
        // immediately, which is what keeps TryEnqueue non-blocking.
        _queue = Channel.CreateBounded<FiscalEmailJob>(new BoundedChannelOptions(capacity)
        {
            SingleReader = maxParallelism == 1,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        // Consumers start here and run until the writer is completed and the channel is empty.
        // SingleReader is set only when there is a single consumer.
        _consumers = Enumerable.Range(0, maxParallelism)
            .Select(_ => ConsumeAsync())
            .ToArray();
    }

    public int Capacity => _capacity;

    public int PendingCount
    {
        get
        {
            lock (_idleLock)
            {
                return _pendingCount;
            }
        }
    }

    public static int ResolveCapacity(int defaultCapacity = DefaultCapacity)
    {
        if (defaultCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultCapacity));
        }

        var configured = string.Empty;
        // A parsed value counts only in the range 1 to MaxConfigurableCapacity; anything
        // unparsable or outside that range yields the validated default.
        if (!int.TryParse(
                configured,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
            || value <= 0
            || value > MaxConfigurableCapacity)
        {
            return defaultCapacity;
        }
        return value;
    }

    public static TimeSpan ResolveTotalDrainDeadline(TimeSpan? defaultDeadline = null)
    {
        var fallback = defaultDeadline ?? DefaultTotalDrainDeadline;
        if (fallback <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultDeadline));
        }

        // A parsed value counts only between 1 and 3600 seconds; otherwise the validated fallback
        // is returned.
        if (!int.TryParse(string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
            || seconds <= 0
            || seconds > 3600)
        {
            return fallback;
        }
        return TimeSpan.FromSeconds(seconds);
    }

    public bool TryEnqueue(string key, Func<TimeSpan, Task> sendAsync)
    {
        if (Volatile.Read(ref _acceptingJobs) == 0)
        {
            SafeLog("Fila de e-mail fiscal encerrada; trabalho " + key + " não foi aceito.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(key) || sendAsync is null)
        {
            SafeLog("Trabalho de e-mail fiscal inválido não foi enfileirado.");
            return false;
        }

        // Keys are trimmed before deduplication, so "42" and " 42 " count as the same job.
        var normalizedKey = key.Trim();
        if (!_pendingKeys.TryAdd(normalizedKey, 0))
        {
            SafeLog("E-mail fiscal " + normalizedKey
                + " já está pendente ou em processamento; duplicidade ignorada.");
            return false;
        }

        // The count is raised before the write so that a consumer finishing the job instantly
        // cannot decrement first. Otherwise the count would settle at one and DrainAsync would
        // never complete.
        MarkJobPending();
        if (_queue.Writer.TryWrite(new FiscalEmailJob(normalizedKey, sendAsync)))
        {
            return true;
        }

        // A refused write undoes the key and the count without raising JobCompleted. The accepting
        // flag is re-read because CompleteAsync may have closed the writer after the first check.
        ReleaseJob(normalizedKey, completed: false);
        if (Volatile.Read(ref _acceptingJobs) == 0)
        {
            SafeLog("Fila de e-mail fiscal encerrada; trabalho " + normalizedKey + " não foi aceito.");
        }
        else
        {
            SafeLog(
                $"Fila de e-mail fiscal atingiu a capacidade {_capacity}; "
                + $"trabalho {normalizedKey} recusado sem bloquear o processamento fiscal.");
        }
        return false;
    }

    public Task DrainAsync()
    {
        lock (_idleLock)
        {
            // The task is taken under the lock so it belongs to the current busy period. Jobs
            // enqueued later, while the count stays above zero, extend that same task.
            return _pendingCount == 0 ? Task.CompletedTask : _idleCompletion.Task;
        }
    }

    public async Task<bool> DrainAsync(TimeSpan totalDeadline)
    {
        if (totalDeadline <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(totalDeadline));
        }

        var drain = DrainAsync();
        if (drain.IsCompleted)
        {
            return true;
        }

        // The delay is cancelled once draining wins, so its timer does not outlive the call. On
        // timeout the jobs keep running and only the wait is abandoned.
        using var delayCancellation = new CancellationTokenSource();
        var delay = Task.Delay(totalDeadline, delayCancellation.Token);
        var completed = await Task.WhenAny(drain, delay).ConfigureAwait(false);
        // Checking drain.IsCompleted also covers the case where both tasks finish together and
        // WhenAny reported the delay.
        if (completed == drain || drain.IsCompleted)
        {
            delayCancellation.Cancel();
            await drain.ConfigureAwait(false);
            return true;
        }

        var pending = 0;
        lock (_idleLock)
        {
            pending = _pendingCount;
        }
        SafeLog($"Drenagem de e-mails fiscais abandonada: prazo total de {totalDeadline.TotalSeconds:F0}s atingido; {pending} trabalho(s) pendente(s).");
        return false;
    }

    public async Task CompleteAsync()
    {
        await CompleteAsync(DefaultTotalDrainDeadline).ConfigureAwait(false);
    }

    public async Task<bool> CompleteAsync(TimeSpan totalDeadline)
    {
        if (totalDeadline <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(totalDeadline));
        }

        var deadlineWatch = Stopwatch.StartNew();
        // Exchange lets only the first caller complete the writer. Later calls, including
        // DisposeAsync after an explicit CompleteAsync, just drain and wait again.
        if (Interlocked.Exchange(ref _acceptingJobs, 0) == 1)
        {
            _queue.Writer.TryComplete();
        }
        if (!await DrainAsync(totalDeadline).ConfigureAwait(false))
        {
            return false;
        }
        var consumers = Task.WhenAll(_consumers);
        if (consumers.IsCompleted)
        {
            await consumers.ConfigureAwait(false);
            return true;
        }

        // The consumers get what is left of the same deadline. With 60 seconds in total and a
        // 45-second drain, they have 15 seconds before the call returns false.
        var remaining = totalDeadline - deadlineWatch.Elapsed;
        if (remaining <= TimeSpan.Zero)
        {
            SafeLog("Encerramento da fila de e-mail fiscal abandonado: consumidores não finalizaram dentro do prazo total.");
            return false;
        }

        var completed = await Task.WhenAny(consumers, Task.Delay(remaining)).ConfigureAwait(false);
        if (completed != consumers)
        {
            SafeLog("Encerramento da fila de e-mail fiscal abandonado: consumidores não finalizaram dentro do prazo total.");
            return false;
        }
        await consumers.ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Uses the default 60-second deadline and discards whether shutdown finished in time.
        await CompleteAsync().ConfigureAwait(false);
    }

    private async Task ConsumeAsync()
    {
        await foreach (var job in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // Each send receives the configured SMTP timeout, 15 seconds by default, to apply
                // itself. The queue does not cancel a send that runs longer.
                await job.SendAsync(_smtpTimeout).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                SafeLog("Falha não tratada no e-mail fiscal " + job.Key + ": "
                    + error.GetBaseException().Message);
            }
            finally
            {
                // Runs after both success and failure, so for every dequeued job the key is freed,
                // the pending count drops and JobCompleted fires.
                FinishJob(job.Key);
            }
        }
    }

    private void MarkJobPending()
    {
        lock (_idleLock)
        {
            if (_pendingCount == 0)
            {
                _idleCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            _pendingCount++;
        }
    }

    private void FinishJob(string key)
    {
        ReleaseJob(key, completed: true);
    }

    private void ReleaseJob(string key, bool completed)
    {
        _pendingKeys.TryRemove(key, out _);
        TaskCompletionSource<bool> completion = null;
        lock (_idleLock)
        {
            // The guard keeps the count from going negative if a release ever outnumbers the
            // pending marks.
            if (_pendingCount > 0)
            {
                _pendingCount--;
            }
            if (_pendingCount == 0)
            {
                completion = _idleCompletion;
            }
        }
        // Completed outside the lock. The source was created with asynchronous continuations, so
        // drain waiters do not run on this consumer's thread.
        completion?.TrySetResult(true);
        if (!completed)
        {
            return;
        }
        try
        {
            JobCompleted?.Invoke();
        }
        catch
        {
        }
    }

    private void SafeLog(string message)
    {
        try
        {
            _log?.Invoke(message);
        }
        catch
        {
        }
    }

    private static TaskCompletionSource<bool> CreateCompletedIdleSource()
    {
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        completion.TrySetResult(true);
        return completion;
    }

    private sealed record FiscalEmailJob(string Key, Func<TimeSpan, Task> SendAsync);
}
