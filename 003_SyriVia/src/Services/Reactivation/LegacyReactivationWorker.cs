/*
 * Runs one reactivation request end to end, resumable by RequestID: a per-request named mutex
 * turns a concurrent call for the same ID into an immediate return, while a machine-wide mutex
 * plus a SQL Server session applock serialize production work. Execute checks that the settings
 * stored on the request row still match, runs Preflight, then ProcessProduction, whose migration,
 * file copy and rolled-back financial rehearsal are tracked in ReativacaoV1Etapas so a retry skips
 * finished steps, and finally commits the real reactivation in one serializable transaction.
 * AfterCommit follows; errors are recorded on the request and in a log file, and Execute returns
 * 1.
 */
using Newtonsoft.Json;
using SyriVia.Services.Payments;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Reactivation;

/// <summary>
/// Processa uma solicitação V1: migra o banco de produção, copia arquivos, valida a reativação
/// com rollback e só então libera o cliente. Toda chamada pode ser repetida pelo RequestID.
/// </summary>
public sealed class LegacyReactivationWorker
{
    /// <summary>Serializa o processamento em produção entre solicitações concorrentes.</summary>
    public const string MutexName = "Global\\SyncNFe.MigracaoV1V2";

    /// <summary>
    /// Built in the constructor from the same settings object that Execute compares against the
    /// settings JSON stored on the request row.
    /// </summary>
    private readonly LegacyReactivationRepository repository;
    private readonly LegacyReactivationSettings settings;

    /// <summary>Cria o processador com a configuração operacional informada.</summary>
    public LegacyReactivationWorker(LegacyReactivationSettings settings)
    {
        this.settings = settings;
        repository = new LegacyReactivationRepository(settings);
    }

    /// <summary>Executa ou retoma uma solicitação pelo RequestID.</summary>
    public int Execute(Guid requestId)
    {
        settings.Validate();
        // The "N" format gives the RequestID as 32 hex digits without hyphens, and the Global\
        // prefix makes the mutex visible to every session on the machine, so two processes started
        // for the same request share it.
        var requestMutexName = "Global\\SyncNFe.ReativacaoV1." + requestId.ToString("N");
        using var requestMutex = new Mutex(false, requestMutexName);
        // Timeout 0 means no waiting: if another thread or process already holds this request's
        // mutex, the call returns 0 at once without reading or changing the row.
        if (!Acquire(requestMutex, 0))
        {
            return 0;
        }

        try
        {
            var row = repository.Read(requestId);
            // Both sides are re-serialized with Json.NET and compared as strings, so any differing
            // property (for example another ProductionDb) aborts; the InvalidOperationException
            // message is what the catch block shows to the user.
            var expectedSettings = JsonConvert.DeserializeObject<LegacyReactivationSettings>((string)row["ConfiguracaoJson"])!;
            if (JsonConvert.SerializeObject(expectedSettings) != JsonConvert.SerializeObject(settings))
            {
                throw new InvalidOperationException("Configuração dos ambientes mudou desde a confirmação. Solicite conciliação antes de retomar.");
            }

            // A request already marked Concluida only reruns AfterCommit, so retrying after a
            // post-commit failure redoes notifications and replays without touching production
            // again.
            if ((string)row["Estado"] == "Concluida")
            {
                AfterCommit(requestId);
                return 0;
            }

            // Written before blocking on the production mutex, so a request queued behind another
            // one is visible as Aguardando.
            repository.Progress(requestId, "Aguardando liberação para iniciar", "Aguardando", null, null);
            using var productionMutex = new Mutex(false, MutexName);
            // Waits without limit for any other request's production run; an abandoned mutex
            // counts as acquired (see Acquire).
            Acquire(productionMutex, Timeout.Infinite);
            try
            {
                using var cn = repository.Open(null, true);
                // The applock is owned by the session, so it covers every later command on cn,
                // across ChangeDatabase and the transactions below; with @LockTimeout=-1 it waits
                // indefinitely, and a negative return code from sp_getapplock is turned into an
                // error.
                using (var lockCommand = LegacyReactivationRepository.Command(cn, null, """
                    EXEC sys.sp_set_session_context @key=N'ReativacaoRequestID',@value=@id;
                    DECLARE @r INT;
                    EXEC @r=master.dbo.sp_getapplock @Resource=N'SyncNFe.MigracaoV1V2',@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=-1;
                    IF @r<0 THROW 50000,N'Não foi possível obter o bloqueio da migração.',1;
                    """, ("@id", requestId)))
                {
                    // Zero disables the client timeout, needed because the applock wait has no
                    // limit.
                    lockCommand.CommandTimeout = 0;
                    lockCommand.ExecuteNonQuery();
                }

                repository.Progress(requestId, "Pré-validação da origem e de produção", "EmProcessamento", null, null);
                // Counts every attempt that gets past both locks, including resumptions.
                using (var attempt = LegacyReactivationRepository.Command(cn, null, "UPDATE dbo.SolicitacoesReativacaoV1 SET Tentativas=Tentativas+1 WHERE RequestID=@id", ("@id", requestId))) { attempt.ExecuteNonQuery(); }
                // Runs on the lock-holding connection before any write, so a failed precondition
                // leaves production untouched.
                Preflight(cn, row);
                var plans = JsonConvert.DeserializeObject<ReactivationPlan[]>((string)row["PlanosJson"])!;
                // A SHA-256 over the three scripts; ProcessProduction refuses to resume a request
                // whose stored hash differs.
                var version = ScriptVersion();

                ProcessProduction(cn, row, version, plans);
                repository.Progress(requestId, "Concluindo reativação financeira e liberando o cliente", "EmProcessamento", null, null);
                // Makes production the current database again before the final transaction starts
                // on this connection.
                cn.ChangeDatabase(settings.ProductionDb);
                // The financial reactivation and the completion share this serializable
                // transaction, so they commit together; an exception before Commit disposes tx
                // uncommitted, which rolls both back.
                using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
                CompanyReactivationService.Execute(cn, tx, (int)row["EmpresaID"], plans, (DateTime)row["DataReferencia"], (int)row["UserID"],
                    details => HistoricalReceivableDescriptions.RecordDetails(cn, tx, settings.ProductionDb, requestId, settings.ProductionDb, details));
                LegacyReactivationCompletion.Execute(cn, tx, settings, requestId, (int)row["EmpresaID"], (string)row["CNPJ"]);
                tx.Commit();
            }
            finally
            {
                // Released in finally, so a failure anywhere after the wait still frees the
                // production mutex for the next queued request.
                productionMutex.ReleaseMutex();
            }

            // Runs after the production mutex is released but still under the request mutex; if it
            // throws, the catch finds Concluida and only appends a warning.
            AfterCommit(requestId);
            return 0;
        }
        catch (Exception ex)
        {
            // Only InvalidOperationException text is shown; SQL THROW errors arrive as
            // SqlException and get the generic text, with the real message kept in the error log
            // below.
            var message = ex is InvalidOperationException ? ex.Message : "Falha técnica. Solicite ao suporte a análise do log e retome pelo mesmo RequestID.";
            // A row already at Concluida means the failure came after the commit, so the state is
            // kept and only a warning is appended instead of setting Falha.
            if (repository.Status(requestId).Estado == "Concluida")
            {
                using var cn = repository.Open(null, false);
                using var cmd = LegacyReactivationRepository.Command(cn, null, "UPDATE dbo.SolicitacoesReativacaoV1 SET Avisos=CONCAT(Avisos,N'Pós-processamento pendente. Solicite a retomada ao suporte.',CHAR(10)) WHERE RequestID=@id", ("@id", requestId));
                cmd.ExecuteNonQuery();
            }
            else
            {
                repository.Progress(requestId, "Processamento interrompido", "Falha", message, null);
            }
            Directory.CreateDirectory(settings.StorageDirectory);
            // Appends one line per failure to StorageDirectory/<RequestID in D format>.error.log:
            // UTC ISO 8601 timestamp, exception type name and message.
            File.AppendAllText(Path.Combine(settings.StorageDirectory, requestId + ".error.log"), DateTime.UtcNow.ToString("O") + " " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine, Encoding.UTF8);
            return 1;
        }
        finally
        {
            // Reached only when the mutex was acquired, because a failed acquire returns before
            // this try.
            requestMutex.ReleaseMutex();
        }
    }

    private static bool Acquire(Mutex mutex, int timeout)
    {
        // AbandonedMutexException means the previous owner ended without releasing; ownership
        // passes to this thread, so it is treated as acquired.
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    private void AfterCommit(Guid id)
    {
        // Runs in order: notifications, payment event replay, deferred payment replay, then the
        // legacy-event check; each async call is awaited synchronously.
        LegacyReactivationNotifications.Send(repository, id);
        new PaymentNotificationService().ReplayLegacyReactivationEventsAsync().GetAwaiter().GetResult();
        LegacyReactivationDeferredPayments.ReplayAsync().GetAwaiter().GetResult();
        using var cn = repository.Open(null, false);
        // The NOT LIKE test stops the same warning being appended on every retry, and ISNULL lets
        // a row with NULL Avisos match.
        using var cmd = LegacyReactivationRepository.Command(cn, null, $"""
            IF EXISTS(SELECT 1 FROM {LegacyReactivationSettings.Quote(settings.SourceDb)}.dbo.ReativacaoV1EventosLegados WHERE ProcessadoEm IS NULL)
             UPDATE dbo.SolicitacoesReativacaoV1 SET Avisos=CONCAT(Avisos,N'Existem notificações legadas preservadas. O suporte deve conciliar a fila ReativacaoV1EventosLegados.',CHAR(10))
             WHERE RequestID=@id AND ISNULL(Avisos,N'') NOT LIKE N'%ReativacaoV1EventosLegados%';
            """, ("@id", id));
        cmd.ExecuteNonQuery();
    }

    private void Preflight(SqlConnection cn, DataRow row)
    {
        ReactivationOperator.Validate(cn, null, (int)row["UserID"], settings.ProductionDb);
        HistoricalReceivableDescriptions.ValidateProcedures(cn, null, settings.ProductionDb);
        var source = LegacyReactivationSettings.Quote(settings.SourceDb);
        // Each IF ... THROW stops the batch at the first failing rule. CNPJ is compared after
        // removing '.', '/', '-' and spaces and uppercasing, so "12.345.678/0001-90" matches
        // "12345678000190". The LEN+10 rule reserves room for the 10-character suffix " - migrada"
        // within the Login column length.
        using var cmd = LegacyReactivationRepository.Command(cn, null, $"""
            IF NOT EXISTS(SELECT 1 FROM {source}.dbo.Empresas WITH(UPDLOCK,HOLDLOCK) WHERE EmpresaID=@id AND Cencelada=1 AND ISNULL(Migrado,0)=0
             AND UPPER(REPLACE(REPLACE(REPLACE(REPLACE(CNPJ,'.',''),'/',''),'-',''),' ',''))=@cnpj)
             THROW 50000,N'Identidade ou situação da origem alterada.',1;
            IF EXISTS(SELECT 1 FROM {source}.dbo.PessoasAgrupadas a JOIN {source}.dbo.Pessoas p ON p.PessoaID IN(a.PessoaPagadoraID,a.PessoaSistemaID) WHERE p.EmpresaOrigemID=@id)
             THROW 50000,N'Empresa agrupada. Solicite o procedimento assistido.',1;
            IF NOT EXISTS(SELECT 1 FROM {source}.dbo.Users WHERE EmpresaID=@id AND Ativo=1 AND NULLIF(LTRIM(RTRIM(Login)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Senha)),'') IS NOT NULL)
             THROW 50000,N'Usuários elegíveis não encontrados.',1;
            IF EXISTS(SELECT 1 FROM {source}.dbo.Users WHERE EmpresaID=@id AND Ativo=1 AND (Login LIKE N'% - migrada' OR LEN(RTRIM(Login))+10>COL_LENGTH('{settings.SourceDb}.dbo.Users','Login')))
             THROW 50000,N'Login da origem inconsistente ou sem espaço para o sufixo.',1;
            IF EXISTS(SELECT 1 FROM {source}.dbo.Users u JOIN {source}.dbo.Users x ON x.UserID<>u.UserID AND LTRIM(RTRIM(x.Login))=LTRIM(RTRIM(u.Login))+N' - migrada' WHERE u.EmpresaID=@id AND u.Ativo=1)
             THROW 50000,N'Conflito no login de encaminhamento.',1;
            """, ("@id", (int)row["EmpresaID"]), ("@cnpj", (string)row["CNPJ"]));
        cmd.ExecuteNonQuery();

        var database = LegacyReactivationSettings.Quote(settings.ProductionDb);
        // Destination leftovers are tolerated only when this same request's step row already has
        // BancoConcluido, so a resume after migration passes while residue from any other load is
        // rejected; a company with the same ID or normalized CNPJ is a conflict unless this
        // request migrated that EmpresaID.
        using var productionCommand = LegacyReactivationRepository.Command(cn, null, $"""
            IF NOT EXISTS(SELECT 1 FROM {database}.dbo.ReativacaoV1Etapas WHERE RequestID=@request AND BancoConcluido=1)
             AND (EXISTS(SELECT 1 FROM {database}.dbo.Users WHERE EmpresaID=@id)
                  OR EXISTS(SELECT 1 FROM {database}.dbo.MigracaoV1_LinhasSemEquivalente WHERE EmpresaID=@id)
                  OR EXISTS(SELECT 1 FROM {database}.dbo.Pessoas WHERE EmpresaOrigemID=@id))
             THROW 50000,N'Resíduos de carga encontrados no destino. Solicite conciliação.',1;
            IF EXISTS(SELECT 1 FROM {database}.dbo.Empresas e WHERE (e.EmpresaID=@id OR REPLACE(REPLACE(REPLACE(REPLACE(e.CNPJ,'.',''),'/',''),'-',''),' ','')=@cnpj)
             AND NOT EXISTS(SELECT 1 FROM {database}.dbo.ReativacaoV1Etapas s WHERE s.RequestID=@request AND s.EmpresaID=e.EmpresaID AND s.BancoConcluido=1))
             THROW 50000,N'Destino já existente ou conflitante. Necessária conciliação.',1;
            """, ("@id", (int)row["EmpresaID"]), ("@cnpj", (string)row["CNPJ"]), ("@request", (Guid)row["RequestID"]));
        productionCommand.ExecuteNonQuery();
    }

    private string ScriptVersion()
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Files are hashed in this fixed order, so changing any byte of any script changes the
        // version, and a missing file throws.
        foreach (var file in new[] { "migracao_v1_para_v2_por_empresaid.sql", "suporte_tabelas_legadas_v1.sql", "MigrarArquivosFisicosV1ParaV2.ps1" })
        {
            h.AppendData(File.ReadAllBytes(Path.Combine(settings.ScriptsDirectory, file)));
        }

        return Convert.ToHexString(h.GetHashAndReset());
    }

    private void ProcessProduction(SqlConnection cn, DataRow row, string version, ReactivationPlan[] plans)
    {
        // Requires exactly one match so a template with the declaration missing or duplicated
        // fails; the replacement goes through an evaluator, so a '$' in a value is inserted
        // literally instead of read as a substitution pattern.
        string ReplaceDeclaration(string input, string pattern, string replacement)
        {
            if (Regex.Matches(input, pattern).Count != 1)
            {
                throw new InvalidOperationException("Template do migrador incompatível. Solicite a revisão dos scripts antes de continuar.");
            }

            return Regex.Replace(input, pattern, _ => replacement);
        }

        var id = (Guid)row["RequestID"];
        var company = (int)row["EmpresaID"];
        cn.ChangeDatabase(settings.ProductionDb);
        // On first run inserts the step row with the current script hash; on resume, a different
        // hash throws before anything is executed.
        using (var ensure = LegacyReactivationRepository.Command(cn, null, """
            IF EXISTS(SELECT 1 FROM dbo.ReativacaoV1Etapas WHERE RequestID=@id AND VersaoScripts<>@version)
             THROW 50000,N'Versão dos scripts mudou. Conciliação obrigatória antes de retomar.',1;
            IF NOT EXISTS(SELECT 1 FROM dbo.ReativacaoV1Etapas WHERE RequestID=@id)
             INSERT dbo.ReativacaoV1Etapas(RequestID,EmpresaID,VersaoScripts) VALUES(@id,@company,@version);
            """, ("@id", id), ("@company", company), ("@version", version)))
        {
            ensure.ExecuteNonQuery();
        }
        // Column names are interpolated, so only the literal names used below are passed; a
        // missing row makes ExecuteScalar return null, which Convert.ToBoolean reads as false.
        bool Step(string column) { using var c = LegacyReactivationRepository.Command(cn, null, $"SELECT {column} FROM dbo.ReativacaoV1Etapas WHERE RequestID=@id", ("@id", id)); return Convert.ToBoolean(c.ExecuteScalar()); }
        void Mark(string column) { using var c = LegacyReactivationRepository.Command(cn, null, $"UPDATE dbo.ReativacaoV1Etapas SET {column}=1 WHERE RequestID=@id", ("@id", id)); c.ExecuteNonQuery(); }
        if (!Step("BancoConcluido"))
        {
            repository.Progress(id, "Produção: migrando e validando o banco", "EmProcessamento", null, settings.ProductionDb);
            // GO is a client-side batch separator, so the support script is split on lines holding
            // only GO (any case) and each non-blank piece runs as its own command.
            foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(settings.ScriptsDirectory, "suporte_tabelas_legadas_v1.sql"), Encoding.UTF8), @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                using var cmd = LegacyReactivationRepository.Command(cn, null, batch);
                cmd.ExecuteNonQuery();
            }

            var sql = File.ReadAllText(Path.Combine(settings.ScriptsDirectory, "migracao_v1_para_v2_por_empresaid.sql"), Encoding.UTF8);
            // Points the template at the configured databases, this company and this request, and
            // turns off preview and user/company migration; for example company 123 yields
            // "DECLARE @EmpresaID INT = 123;".
            sql = ReplaceDeclaration(sql, @"DECLARE @SourceDb SYSNAME = N'[^']*';", "DECLARE @SourceDb SYSNAME = N'" + settings.SourceDb + "';");
            sql = ReplaceDeclaration(sql, @"DECLARE @TargetDb SYSNAME = N'[^']*';", "DECLARE @TargetDb SYSNAME = N'" + settings.ProductionDb + "';");
            sql = ReplaceDeclaration(sql, Regex.Escape("DECLARE @EmpresaID INT = 0;"), $"DECLARE @EmpresaID INT = {company};");
            sql = ReplaceDeclaration(sql, Regex.Escape("DECLARE @MigrarUsersEmpresas BIT = 1;"), "DECLARE @MigrarUsersEmpresas BIT = 0;");
            sql = ReplaceDeclaration(sql, Regex.Escape("DECLARE @PreviewOnly BIT = 1;"), "DECLARE @PreviewOnly BIT = 0;");
            sql = ReplaceDeclaration(sql, Regex.Escape("DECLARE @ReativacaoRequestID UNIQUEIDENTIFIER = NULL;"), $"DECLARE @ReativacaoRequestID UNIQUEIDENTIFIER = '{id:D}';");
            sql = ReplaceDeclaration(sql, Regex.Escape("DECLARE @ReativacaoControlDb SYSNAME = N'erp2015_V2';"), "DECLARE @ReativacaoControlDb SYSNAME = N'" + settings.ProductionDb + "';");

            using var migration = LegacyReactivationRepository.Command(cn, null, sql);
            migration.CommandTimeout = 0;
            var logDir = Path.Combine(settings.StorageDirectory, id.ToString("D"), settings.ProductionDb);
            Directory.CreateDirectory(logDir);
            using var reader = migration.ExecuteReader();
            // Every result set row is appended to
            // StorageDirectory/<RequestID>/<ProductionDb>/banco.log as its values joined by " | ",
            // so retries add to the same log.
            using var output = new StreamWriter(Path.Combine(logDir, "banco.log"), true, Encoding.UTF8);
            do
            {
                while (reader.Read()) output.WriteLine(string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
            } while (reader.NextResult());
        }
        // This method never marks BancoConcluido itself, so the re-read decides whether the
        // migration recorded it; if not, processing stops before any files are copied.
        if (!Step("BancoConcluido")) throw new InvalidOperationException("Produção: o migrador não confirmou a carga. Solicite conciliação.");

        if (!Step("ArquivosConcluidos"))
        {
            repository.Progress(id, "Produção: copiando arquivos, certificados e XMLs faltantes", "EmProcessamento", null, settings.ProductionDb);
            CopyFiles(row);
            // Marked only after CopyFiles returns without an exception, so a failed copy is rerun
            // in full on the next attempt.
            Mark("ArquivosConcluidos");
        }

        repository.Progress(id, "Produção: validando identidade, usuários e reativação financeira", "EmProcessamento", null, settings.ProductionDb);
        // These checks run on every attempt, including resumptions where both earlier steps were
        // skipped.
        using (var validate = LegacyReactivationRepository.Command(cn, null, $"""
            IF NOT EXISTS(SELECT 1 FROM dbo.Empresas WHERE EmpresaID=@company AND Cancelada=1)
             THROW 50000,N'Destino não está cancelado e protegido.',1;
            IF (SELECT COUNT(*) FROM dbo.Users WHERE EmpresaID=@company AND Ativo=1)<>
             (SELECT COUNT(*) FROM {LegacyReactivationSettings.Quote(settings.SourceDb)}.dbo.Users WHERE EmpresaID=@company AND Ativo=1 AND NULLIF(LTRIM(RTRIM(Login)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Senha)),'') IS NOT NULL)
             THROW 50000,N'Quantidade de usuários divergente.',1;
            IF (SELECT COUNT(*) FROM dbo.Pessoas WHERE EmpresaOrigemID=@company)<>1
             THROW 50000,N'Pessoa financeira ausente ou ambígua.',1;
            """, ("@company", company)))
        {
            validate.ExecuteNonQuery();
        }

        var validationUserId = (int)row["UserID"];
        IReadOnlyList<string> descriptionDetails = Array.Empty<string>();
        // Rehearses the financial reactivation and rolls it back, keeping only the description
        // details captured by the callback.
        using (var tx = cn.BeginTransaction(IsolationLevel.Serializable))
        {
            CompanyReactivationService.Execute(cn, tx, company, plans, (DateTime)row["DataReferencia"], validationUserId, details => descriptionDetails = details);
            tx.Rollback();
        }

        // Recorded outside any transaction, with one extra line naming the rehearsal user and the
        // request's operator.
        HistoricalReceivableDescriptions.RecordDetails(cn, null, settings.ProductionDb, id, settings.ProductionDb, descriptionDetails.Append($"Ensaio financeiro com rollback: usuário {validationUserId}; operador original da solicitação {(int)row["UserID"]}."));
        Mark("Validado");
    }

    private void CopyFiles(DataRow row)
    {
        var target = settings.ProductionDb;
        var productionRoot = settings.ProductionRoot;
        var logDir = Path.Combine(settings.StorageDirectory, ((Guid)row["RequestID"]).ToString("D"), target);
        Directory.CreateDirectory(logDir);
        // Server address, SQL login and encryption options for the script come from the effective
        // connection string; the password goes through the SQLCMDPASSWORD environment variable,
        // not the argument list.
        var integrated = new SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString());
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes each value as a separate argument, so paths containing spaces reach
        // the script intact.
        void Arguments(params string[] values) { foreach (var value in values) start.ArgumentList.Add(value); }
        void Optional(string option, string path) { if (!string.IsNullOrWhiteSpace(path)) Arguments(option, path); }
        Arguments("-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(settings.ScriptsDirectory, "MigrarArquivosFisicosV1ParaV2.ps1"),
            "-EmpresaIDs", Convert.ToString(row["EmpresaID"])!, "-SqlServer", integrated.DataSource, "-SourceDb", settings.SourceDb, "-TargetDb", target,
            "-V1Root", settings.V1Root, "-V2Root", productionRoot, "-ReativacaoRequestID", Convert.ToString(row["RequestID"])!,
            "-CopyXml", "-InstallLocalMachine", "-Execute", "-LogPath", Path.Combine(logDir, "arquivos.csv"), "-SummaryPath", Path.Combine(logDir, "avisos.json"));
        if (!integrated.IntegratedSecurity)
        {
            Arguments("-SqlUser", integrated.UserID!);
            start.Environment["SQLCMDPASSWORD"] = integrated.Password!;
        }
        if (integrated.Encrypt) Arguments("-Encrypt");
        if (integrated.TrustServerCertificate) Arguments("-TrustServerCertificate");
        Optional("-V1ConsoleNF55Root", settings.V1ConsoleNF55Root);
        Optional("-V1ConsoleNFComRoot", settings.V1ConsoleNFComRoot);
        Optional("-V2ConsoleNFe55Root", settings.ProductionConsoleNFe55Root);
        Optional("-V2ConsoleNFCom62Root", settings.ProductionConsoleNFCom62Root);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("Não foi possível iniciar a cópia física.");
        // Both pipes are read asynchronously before WaitForExit, so a child that fills one pipe
        // buffer cannot stall while waiting for it to be drained.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        File.WriteAllText(Path.Combine(logDir, "arquivos.log"), output.GetAwaiter().GetResult() + error.GetAwaiter().GetResult(), Encoding.UTF8);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("Falha na cópia física. Os dados carregados permanecem bloqueados; retome após analisar o log.");
        }

        // The script's JSON warning list is joined with newlines; a JSON null gives an empty list,
        // and then an empty string is appended to Avisos, otherwise the text prefixed with the
        // production database name.
        var warnings = string.Join(Environment.NewLine, JsonConvert.DeserializeObject<string[]>(File.ReadAllText(Path.Combine(logDir, "avisos.json"), Encoding.UTF8)) ?? Array.Empty<string>());
        using var cn = repository.Open(null, false);
        using var cmd = LegacyReactivationRepository.Command(cn, null, "UPDATE dbo.SolicitacoesReativacaoV1 SET Avisos=CONCAT(Avisos,@text) WHERE RequestID=@id", ("@id", (Guid)row["RequestID"]), ("@text", string.IsNullOrEmpty(warnings) ? "" : target + ": " + warnings + "\n"));
        cmd.ExecuteNonQuery();
    }
}
