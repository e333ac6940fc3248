namespace SyriVia.Services.Fiscal;

public static class FiscalPersistenceRetryPolicy
{
    public const string SqlErrorNumberDataKey = "SyncNFe.SqlErrorNumber";

    // Nao incluir erros de sintaxe, FK, unicidade, dados invalidos ou perda de
    // ligacao sem marcador explicito de esgotamento temporario do SQL Server.
    private static readonly HashSet<int> TransientSqlErrorNumbers = new()
    {
        -2,      // Timeout do driver.
        20,      // Falha de conexao sem reconhecimento do servidor.
        53,      // Conexao recusada; pode alcancar outra replica.
        64,      // Falha de conexao durante desligamento.
        233,     // Conexao anulada durante inicializacao.
        1205,    // Vitima de deadlock.
        1222,    // Timeout de lock.
        40197,   // Erro tratado pelo Azure SQL; reenviavel.
        40501,   // Throttling do Azure SQL.
        40613,   // Banco indisponivel temporariamente.
        10053,   // Conexao interrompida pelo host.
        10054,   // Conexao redefinida pelo peer.
        10060,   // Timeout de rede.
        51002    // Sessao/conexao lógica perdida e reenviavel.
    };

    public const int MaximumAttempts = 5;

    /// <summary>
    /// Walks the whole InnerException chain, so a transient SQL error wrapped by other exceptions
    /// still counts as retryable.
    /// </summary>
    public static bool IsTransient(Exception exception)
    {
        for (Exception current = exception; current != null; current = current.InnerException!)
        {
            // Only numbers stored under SqlErrorNumberDataKey are checked; an exception that never
            // went through PreserveSqlErrorNumber falls to the message test.
            if (TryGetSqlErrorNumber(current, out int errorNumber) &&
                TransientSqlErrorNumbers.Contains(errorNumber))
                return true;

            // Fallback para falhas antes de SqlException chegar ao consumidor:
            // timeout de driver, conexao encerrada, replica nao pronta ou deadlock.
            string message = current.Message ?? string.Empty;
            // Matching is case-insensitive and substring-based, so any message containing one of
            // these phrases is treated as transient.
            if (message.Contains("deadlock", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("deadlocked", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("vítima de deadlock", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("APPLOCK_FALHOU", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("lock request time out", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("timeout expired", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("transport-level error", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static int CalculateDelayMilliseconds(int failedAttempt, int jitterMilliseconds)
    {
        // Valid failed attempts are 1 to 4: a fifth failure exhausts MaximumAttempts and must not
        // be waited on.
        if (failedAttempt is < 1 or >= MaximumAttempts)
            throw new ArgumentOutOfRangeException(nameof(failedAttempt));
        if (jitterMilliseconds is < 0 or > 250)
            throw new ArgumentOutOfRangeException(nameof(jitterMilliseconds));

        // 250ms * 2^(tentativa-1), mais jitter limitado a 250ms.
        return 250 * (1 << (failedAttempt - 1)) + jitterMilliseconds;
    }

    /// <summary>
    /// Blocks the calling thread; the upper bound 251 is exclusive, keeping jitter within the 0 to
    /// 250 check.
    /// </summary>
    public static void WaitBeforeRetry(int failedAttempt) =>
        Thread.Sleep(CalculateDelayMilliseconds(failedAttempt, Random.Shared.Next(0, 251)));

    /// <summary>
    /// A null number leaves Data untouched, so IsTransient then relies on the message fallback.
    /// </summary>
    public static void PreserveSqlErrorNumber(Exception exception, int? sqlErrorNumber)
    {
        if (sqlErrorNumber != null)
            exception.Data[SqlErrorNumberDataKey] = sqlErrorNumber.Value;
    }

    private static bool TryGetSqlErrorNumber(Exception exception, out int errorNumber)
    {
        // A value under the key that is not an int is ignored rather than converted.
        object? raw = exception.Data[SqlErrorNumberDataKey];
        if (raw is int value)
        {
            errorNumber = value;
            return true;
        }

        errorNumber = 0;
        return false;
    }
}
