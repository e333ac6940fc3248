/*
 * Runs the automatic fiscal backup queue against SQL Server, one request at a time. RunAsync first
 * calls Preflight, then takes a session-owned exclusive app lock on a dedicated lease connection,
 * so a second executor logs and returns false. Each pass picks the oldest eligible request, claims
 * it through the repository and runs the worker. Meanwhile a background heartbeat refreshes the
 * claim and confirms the lock is still held. With nothing eligible it sleeps until the earliest
 * scheduled retry, or stops when none exists. Notification monitoring runs around each request and
 * at the end, and its failures are only logged.
 */
using System.Data.SqlClient;

namespace SyriVia.Services.Backups;

/// <summary>API utilizada pelo executor e pelos testes com injeção de persistência.</summary>
public sealed class BackupFiscalProcessor
{
    private readonly BackupFiscalSettings settings;
    private readonly Func<SqlConnection> connections;
    private readonly Func<int, Task<bool>> monitor;
    private readonly Action<string> log;

    /// <summary>Cria o processador com dependências opcionais.</summary>
    public BackupFiscalProcessor(Action<string> log = null, BackupFiscalSettings settings = null,
        Func<SqlConnection> connections = null, Func<int, Task<bool>> monitor = null)
    {
        // Without injected settings, paths come from FromProjectPaths(null).
        this.settings = settings ?? BackupFiscalSettings.FromProjectPaths(null);
        // Pooling is off, so each connection is its own server session and the session-owned app
        // lock cannot survive in a pooled session after the lease is disposed.
        this.connections = connections ?? (() => new SqlConnection(new SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString()) { Pooling = false }.ConnectionString));
        this.log = log ?? (_ => { });
        // The default monitor builds a notification service for the given model and reports
        // through the log assigned above.
        this.monitor = monitor ?? (model => new BackupFiscalNotificationService(model).MonitorAsync(this.log));
    }

    /// <summary>Confirma configuração, raízes de origem e estruturas antes da automação.</summary>
    public void Preflight()
    {
        settings.Validate();
        foreach (var root in new[] { settings.ContentRoot, settings.Storage55, settings.Storage62 })
        {
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Uma raiz de origem do backup fiscal não existe.");
        }
        using var connection = connections();
        connection.Open();
        using var probe = new SqlCommand(
            "SELECT COUNT(*) FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name IN ('SolicitacoesBackupFiscal',"
            + "'SolicitacoesBackupFiscal_Eventos','SolicitacoesBackupFiscal_Notificacoes','SolicitacoesBackupFiscal_Notas',"
            + "'SolicitacoesBackupFiscal_Pendencias','SolicitacoesBackupFiscal_ArquivosComplementares')", connection);
        // All six listed tables must exist in dbo; any missing one makes the count lower than 6.
        if ((int)probe.ExecuteScalar() != 6) throw new InvalidOperationException("Estruturas de backup não instaladas.");
    }

    /// <summary>Reabre um pedido com erro.</summary>
    public void Retry(int company, int model)
    {
        if (company <= 0) throw new ArgumentOutOfRangeException(nameof(company));
        new BackupFiscalRepository(model, connections).Retry(company);
    }

    /// <summary>Consome a fila automática e retorna se todas as execuções terminaram com sucesso.</summary>
    public async Task<bool> RunAsync(CancellationToken token = default)
    {
        Preflight();
        using var lease = connections();
        lease.Open();
        // LockTimeout=0 means no waiting: sp_getapplock returns a negative code when the lock is
        // held elsewhere, and 0 or 1 when granted.
        using (var fence = new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource='BackupFiscal:Executor',"
            + "@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @r", lease))
        {
            if ((int)fence.ExecuteScalar() < 0)
            {
                log("[BACKUP-FISCAL] Outro executor já está ativo; o período permanece pendente.");
                return false;
            }
        }
        // The try starts only after the lock is granted, so the finally releases only a lock this
        // executor holds.
        try
        {
            Directory.CreateDirectory(settings.WorkRoot);
            // Requests stuck in EmProcessamento with three or more attempts and no update for 10
            // minutes would never be picked again, because the pick requires Tentativas<3, so they
            // are closed as Falha here.
            using (var recover = new SqlCommand("UPDATE dbo.SolicitacoesBackupFiscal SET Estado='Falha',Etapa=N'Execução interrompida; suporte necessário',\r\n                UltimoErro=N'Heartbeat expirado na última tentativa automática.' WHERE Estado='EmProcessamento' AND Tentativas>=3\r\n                AND UltimaAtualizacao<DATEADD(MINUTE,-10,SYSUTCDATETIME())", lease)) recover.ExecuteNonQuery();
            var success = true;
            while (!token.IsCancellationRequested)
            {
                int id;
                int model;
                // Eligible means fewer than 3 attempts and scheduled, failed and due, or
                // processing with no update for 10 minutes. The heartbeat keeps live runs fresher
                // than that. Order is oldest request first, then company, then model.
                using (var pick = new SqlCommand("SELECT TOP(1) EmpresaID,Modelo FROM dbo.SolicitacoesBackupFiscal WHERE Tentativas<3 AND\r\n                    (Estado='Agendada' OR (Estado='Falha' AND (ProximaTentativa IS NULL OR ProximaTentativa<=SYSUTCDATETIME()))\r\n                    OR (Estado='EmProcessamento' AND UltimaAtualizacao<DATEADD(MINUTE,-10,SYSUTCDATETIME()))) ORDER BY DataSolicitacao,EmpresaID,Modelo", lease))
                using (var reader = pick.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        id = reader.GetInt32(0);
                        model = reader.GetInt32(1);
                    }
                    else
                    {
                        id = 0;
                        model = 0;
                    }
                }
                if (id == 0)
                {
                    using var next = new SqlCommand("SELECT MIN(ProximaTentativa) FROM dbo.SolicitacoesBackupFiscal\r\n                        WHERE Estado='Falha' AND Tentativas<3 AND ProximaTentativa>SYSUTCDATETIME()", lease);
                    var value = next.ExecuteScalar();
                    // With no future retry MIN returns DBNull, which becomes null and ends the
                    // loop.
                    DateTime? due = value is DateTime date ? date : null;
                    if (due == null) break;
                    // Example: retry due at 12:05:30 and now 12:03:10 gives a 2m20s wait, logged
                    // as 3 minutes by Math.Ceiling. Cancelling during Task.Delay throws out of
                    // RunAsync instead of returning false.
                    var wait = due.Value - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                    {
                        log($"[BACKUP-FISCAL] Nova tentativa automática em {Math.Ceiling(wait.TotalMinutes)} minuto(s).");
                        await Task.Delay(wait, token);
                    }
                    continue;
                }
                var repo = new BackupFiscalRepository(model, connections);
                var claim = repo.Claim(id);
                // A null claim means the request could not be claimed, so the loop picks again.
                if (claim == null) continue;
                // Linked so either the caller's token or a heartbeat failure stops the worker.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
                var heartbeat = Task.Run(async () =>
                {
                    try
                    {
                        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
                        while (await timer.WaitForNextTickAsync(stop.Token))
                        {
                            using var check = new SqlCommand("SELECT APPLOCK_MODE('public','BackupFiscal:Executor','Session')", lease);
                            // Any mode other than Exclusive means the session lost the lock. The
                            // throw reaches the catch-all below, which cancels the worker and
                            // rethrows.
                            if (!string.Equals(check.ExecuteScalar() as string, "Exclusive", StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Reserva SQL perdida.");
                            // If the heartbeat is refused but the request already reads as
                            // Disponivel, the heartbeat ends quietly instead of failing.
                            try { repo.Heartbeat(claim); }
                            catch (InvalidOperationException) when (repo.Get(id)?.Disponivel == true) { return; }
                        }
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                    catch { stop.Cancel(); throw; }
                });
                var leaseLost = false;
                try
                {
                    log($"[BACKUP-FISCAL] Empresa {id}, NF {model}: processamento iniciado.");
                    await MonitorSafelyAsync(model);
                    // Model 55 reads from Storage55. Every other model reads from Storage62.
                    var docs = new BackupFiscalDocuments(id, model, settings.ContentRoot, model == 55 ? settings.Storage55 : settings.Storage62);
                    await new BackupFiscalWorker(repo, settings, docs).ExecuteAsync(claim, stop.Token);
                    log($"[BACKUP-FISCAL] Empresa {id}, NF {model}: backup disponível.");
                }
                catch (Exception ex)
                {
                    success = false;
                    // The original error message is stored on the request. A failure to store it
                    // is logged by exception type only.
                    try { repo.Fail(claim, ex.Message); }
                    catch (Exception recordEx) { success = false; log("[BACKUP-FISCAL] Falha ao registrar interrupção: " + recordEx.GetType().Name); }
                    log($"[BACKUP-FISCAL] Empresa {id}, NF {model}: falha ({ex.GetType().Name}). Consulte o diagnóstico do pedido.");
                }
                finally
                {
                    // Cancelling first is required: otherwise the heartbeat's timer loop never
                    // ends and the await would hang.
                    stop.Cancel();
                    // A faulted heartbeat marks the run unsuccessful and the lock as lost, which
                    // ends the loop after the monitoring below.
                    try { await heartbeat; }
                    catch { success = false; leaseLost = true; }
                }
                await MonitorSafelyAsync(model);
                if (leaseLost) break;
            }
            // A final notification pass covers both models whether or not any request ran.
            foreach (var model in new[] { 55, 62 })
            {
                await MonitorSafelyAsync(model);
            }
            // False if any request failed, the lock was lost, or cancellation was requested.
            return success && !token.IsCancellationRequested;
        }
        finally
        {
            // The release runs only while the lease is open. A closed connection has already ended
            // its session.
            if (lease.State == System.Data.ConnectionState.Open)
            {
                using var release = new SqlCommand("EXEC sys.sp_releaseapplock @Resource='BackupFiscal:Executor',@LockOwner='Session'", lease);
                release.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Wraps the monitor so notification problems never fail a backup. A false result and any
    /// exception are both logged, and the exception shows only its type name.
    /// </summary>
    private async Task MonitorSafelyAsync(int model)
    {
        try
        {
            if (!await monitor(model)) log($"[BACKUP-FISCAL] NF {model}: há notificações pendentes.");
        }
        catch (Exception ex)
        {
            log($"[BACKUP-FISCAL] NF {model}: falha nas notificações ({ex.GetType().Name}).");
        }
    }
}
