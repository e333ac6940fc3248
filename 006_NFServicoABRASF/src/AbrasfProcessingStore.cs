/*
 * Keeps the ABRASF worker's queue state in SQL Server: which companies have pending remittances,
 * which remittances a worker holds, the RPS number each one gets, the attempts that carry the
 * signed XML and the city's answer, and the final authorized, cancelled or billing state.
 * ClaimAsync and ClaimMonthlyAsync set EmProcessamento with a start time. The release,
 * keep-pending, fail, complete and reject methods clear it, and a claim that is never cleared
 * frees itself after 15 minutes through Free. Each call opens its own connection and transaction,
 * except ReserveNextRpsAsync, which runs several commands inside one serializable transaction that
 * also holds an application lock.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SyriVia.Services.Fiscal;

namespace NFServicoABRASF;

/// <summary>
/// The ABRASF worker's queue over dbo.NFSeCampinas_RPSRemessa and its attempts
/// (NFSeCampinas_RPSTentativa), returns (NFSeCampinas_RPSRetorno) and errors: discovery and claim
/// (EmProcessamento, DataProcessamentoInicio; a claim older than 15 minutes is taken over), RPS
/// reservation over the V2 and V1 histories, the attempt that keeps the signed XML and protocol,
/// authorization, cancellation and the monthly billing state. Every value goes as a parameter.
/// </summary>
public sealed class AbrasfProcessingStore
{
    /// <summary>
    /// The table name is interpolated into the SQL text, while every value is passed as a
    /// parameter.
    /// </summary>
    private const string Remessa = "dbo.NFSeCampinas_RPSRemessa";
    /// <summary>
    /// A row counts as free when it is unclaimed, has no start time, or was claimed more than 15
    /// minutes ago. For example, a claim started at 10:00 is free at 10:16, because 10:00 is
    /// earlier than 10:16 minus 15 minutes, which is 10:01.
    /// </summary>
    private const string Free = "(ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()))";
    private readonly string connectionString;
    /// <summary>
    /// This is the name of the V1 database, which is handed to AbrasfRpsNumbering.LegacyMaximumSql
    /// when RPS numbers are reserved.
    /// </summary>
    private readonly string legacyDatabase;

    public AbrasfProcessingStore(string? connectionString = null, string? legacyDatabase = null)
    {
        // A null argument falls back to the SyriVia defaults, so the parameterless constructor
        // targets the application's configured databases.
        this.connectionString = connectionString ?? SyriVia.Connection.ResolveEffectiveConnectionString();
        this.legacyDatabase = legacyDatabase ?? SyriVia.Utils.DATABASEV1;
    }

    /// <summary>Pending screen remittances of one operation; monthly (automatic) ones belong to the monthly run.</summary>
    internal static string Pending(AbrasfOperation operation) =>
        "NFSeCampinas_RPSRemessa.PadraoEmissao='ABRASF' AND NFSeCampinas_RPSRemessa.Cancelada=0 AND "
        + (operation == AbrasfOperation.Send
            ? "NFSeCampinas_RPSRemessa.Enviada=0 AND NFSeCampinas_RPSRemessa.ComErro=0 AND NFSeCampinas_RPSRemessa.Cancelar=0 AND NFSeCampinas_RPSRemessa.NFSeSyncEnvioAutomatico=0 AND NFSeCampinas_RPSRemessa.CompetenciaFaturamento IS NULL"
            : "NFSeCampinas_RPSRemessa.Enviada=1 AND NFSeCampinas_RPSRemessa.Cancelar=1")
        + " AND " + FiscalEnvironmentPolicy.SqlEligibility("NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", FiscalEnvironmentPolicy.IsLocked());

    /// <summary>
    /// These strings are stored in the attempt table's Operacao column.
    /// FindAuthorizedWithoutReturnAsync and PersistAuthorizedAsync also match N'Envio' literally,
    /// so this text and that SQL have to stay in step.
    /// </summary>
    internal static string OperationName(AbrasfOperation operation) => operation == AbrasfOperation.Send ? "Envio" : "Cancelamento";

    /// <summary>
    /// Throws from SQL when the attempt table or any of the listed columns is missing. Call it
    /// before the queries below, because they depend on those columns.
    /// </summary>
    public Task ValidateRequiredStructuresAsync(CancellationToken ct = default) => ExecuteAsync(@"
IF OBJECT_ID(N'dbo.NFSeCampinas_RPSTentativa',N'U') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'Protocolo') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'XmlAssinado') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'RespostaBruta') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'EmProcessamento') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'PadraoEmissao') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'EstadoFaturamento') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'EmailEnviado') IS NULL
 THROW 51200,N'Estruturas da NFS-e ABRASF não foram aplicadas.',1;", [], ct);

    public async Task<IReadOnlyList<int>> DiscoverCompaniesAsync(AbrasfOperation operation, CancellationToken ct = default)
    {
        // READPAST skips rows locked by another worker's open claim instead of waiting on them.
        // Together with Free, only companies that still have unclaimed pending rows are returned.
        var table = await ReadAsync($"SELECT DISTINCT EmpresaID FROM {Remessa} WITH(READPAST) WHERE {Pending(operation)} AND {Free} ORDER BY EmpresaID;", [], ct);
        // Each company appears once because of DISTINCT, in ascending EmpresaID order.
        return table.Rows.Cast<DataRow>().Select(row => Convert.ToInt32(row[0])).ToArray();
    }

    /// <summary>
    /// Only checks that the company row exists in dbo.Empresas, and throws otherwise. The
    /// remittances themselves are not inspected here.
    /// </summary>
    public Task ValidateCompanyRemittancesAsync(int companyId, AbrasfOperation operation, CancellationToken ct = default) => ExecuteAsync(@"
IF NOT EXISTS(SELECT 1 FROM dbo.Empresas WHERE EmpresaID=@EmpresaID)
 THROW 51201,N'Empresa das remessas ABRASF não encontrada.',1;", [P("@EmpresaID", companyId)], ct);

    /// <summary>Takes up to 500 free remittances of the company, in RPS order.</summary>
    public async Task<IReadOnlyList<long>> ClaimAsync(int companyId, AbrasfOperation operation, CancellationToken ct = default)
    {
        // UPDLOCK with READPAST lets concurrent workers take disjoint sets: rows another claim has
        // locked are skipped, not shared. Rows are picked by NumeroRPS then id. The update stamps
        // the start time and clears the end time, and OUTPUT returns the ids that were actually
        // taken.
        var table = await ReadAsync($@"
WITH fila AS (SELECT TOP(500) * FROM {Remessa} WITH(UPDLOCK,READPAST)
 WHERE NFSeCampinas_RPSRemessa.EmpresaID=@EmpresaID AND {Pending(operation)} AND {Free}
 ORDER BY NumeroRPS,NFSeCampinas_RPSRemessaID)
UPDATE fila SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL
OUTPUT inserted.NFSeCampinas_RPSRemessaID;", [P("@EmpresaID", companyId)], ct);
        // OUTPUT does not keep the CTE's order, so the ids are sorted ascending by remittance id.
        // This need not match RPS order.
        return table.Rows.Cast<DataRow>().Select(row => Convert.ToInt64(row[0])).OrderBy(id => id).ToArray();
    }

    /// <summary>
    /// Ends the claim and stamps the end time, leaving the send and cancel flags as they were, so
    /// the row stays in its queue.
    /// </summary>
    public Task ReleaseAsync(long remittanceId, CancellationToken ct = default) => ExecuteAsync(
        $"UPDATE {Remessa} SET EmProcessamento=0,DataProcessamentoFim=GETDATE() WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId)], ct);

    /// <summary>A remittance already converted to the national DPS is never sent through ABRASF.</summary>
    public Task EnsureAbrasfAsync(long remittanceId, CancellationToken ct = default) => ExecuteAsync($@"
IF NOT EXISTS(SELECT 1 FROM {Remessa} WHERE NFSeCampinas_RPSRemessaID=@ID AND PadraoEmissao='ABRASF')
 THROW 51202,N'A remessa não pertence ao padrão ABRASF.',1;", [P("@ID", remittanceId)], ct);

    /// <summary>The newest ABRASF attempt still open (it may have reached the city), or null.</summary>
    public async Task<AbrasfAttempt?> FindRecoverableAttemptAsync(long remittanceId, AbrasfOperation operation, CancellationToken ct = default)
    {
        // Only active attempts of the operation with a null JsonEnvio are considered. When several
        // are active, the highest id wins.
        var table = await ReadAsync(@"SELECT TOP(1) NFSeCampinas_RPSTentativaID,XmlAssinado,HashXml,Protocolo,Status,RespostaBruta
FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=@Operacao AND Ativa=1 AND JsonEnvio IS NULL
ORDER BY NFSeCampinas_RPSTentativaID DESC;", [P("@ID", remittanceId), P("@Operacao", OperationName(operation))], ct);
        // Returns null when no open attempt exists, which lets the caller start a new one.
        return table.Rows.Count == 0 ? null : Attempt(table.Rows[0]);
    }

    /// <summary>
    /// Setting Ativa back to 1 makes FindRecoverableAttemptAsync and GetOrCreateAttemptAsync see
    /// this attempt again.
    /// </summary>
    public Task ReactivateAttemptAsync(long attemptId, CancellationToken ct = default) => ExecuteAsync(
        "UPDATE dbo.NFSeCampinas_RPSTentativa SET Ativa=1,DataAtualizacao=GETDATE() WHERE NFSeCampinas_RPSTentativaID=@ID;", [P("@ID", attemptId)], ct);

    /// <summary>
    /// A null protocol or response keeps the stored one; final closes the attempt (Ativa=0), so it
    /// is no longer resumed.
    /// </summary>
    public Task UpdateAttemptAsync(long attemptId, string status, string? protocol, string? rawResponse, string? error, bool final, CancellationToken ct = default) => ExecuteAsync(@"
UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=@Status,Protocolo=COALESCE(@Protocolo,Protocolo),RespostaBruta=COALESCE(@Resposta,RespostaBruta),
 Erro=LEFT(@Erro,2000),Ativa=CASE WHEN @Final=1 THEN 0 ELSE Ativa END,DataAtualizacao=GETDATE(),
 DataFinalizacao=CASE WHEN @Final=1 THEN GETDATE() ELSE DataFinalizacao END
WHERE NFSeCampinas_RPSTentativaID=@ID;",
        [P("@ID", attemptId), P("@Status", status), P("@Protocolo", protocol), P("@Resposta", rawResponse), P("@Erro", error), P("@Final", final)], ct);

    /// <summary>
    /// Frees the claim only while Enviada=0, so a remittance already marked sent is left alone.
    /// ComErro is not touched, so the row stays in the send queue for a later run.
    /// </summary>
    public Task KeepSendPendingAsync(long remittanceId, CancellationToken ct = default) => ExecuteAsync(
        $"UPDATE {Remessa} SET EmProcessamento=0,DataProcessamentoFim=GETDATE() WHERE NFSeCampinas_RPSRemessaID=@ID AND Enviada=0;", [P("@ID", remittanceId)], ct);

    /// <summary>
    /// Reserves the next RPS of the provider, environment and series under an application lock:
    /// the higher of this database's numbers (remittances, attempts, returns) and the V1
    /// database's, plus one, stored on the remittance.
    /// </summary>
    public async Task<long> ReserveNextRpsAsync(long remittanceId, int companyId, int environment, string series, CancellationToken ct = default)
    {
        using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        // The serializable transaction spans the row read, the application lock, both maximum
        // queries and the update. Every lock is held until Commit.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        string provider;
        // UPDLOCK,HOLDLOCK pins the remittance row. A row that is missing, belongs to another
        // company or is already sent gives a null scalar, which becomes an empty provider.
        using (var read = Command(connection, $"SELECT CPFCNPJPrestador FROM {Remessa} WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND Enviada=0;",
            [P("@ID", remittanceId), P("@EmpresaID", companyId)], transaction))
            provider = AbrasfArchiveXml.Digits(Convert.ToString(await read.ExecuteScalarAsync(ct).ConfigureAwait(false)));
        // An empty provider stops the reservation here, before any lock or number is taken.
        if (provider.Length == 0) throw new InvalidOperationException($"Remessa ABRASF {remittanceId} indisponível para reservar o RPS.");
        // The parameter arrays are built fresh for each command, because a SqlParameter cannot
        // belong to two commands' collections at once.
        SqlParameter[] scope() => [P("@Prestador", provider), P("@Ambiente", environment), P("@Serie", series)];
        // The lock name joins provider digits, environment and series, for example
        // NFSeABRASF_RPS_123_2_A. Owned by the transaction, it serializes every reservation of
        // that sequence until commit or rollback. Waiting longer than 30000 ms, or any other
        // negative result, throws.
        using (var gate = Command(connection, @"DECLARE @Recurso nvarchar(255)=CONCAT(N'NFSeABRASF_RPS_',@Prestador,N'_',@Ambiente,N'_',@Serie),@Resultado int;
EXEC @Resultado=sys.sp_getapplock @Resource=@Recurso,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=30000;
IF @Resultado<0 THROW 51203,N'Não foi possível reservar a sequência de RPS.',1;", scope(), transaction))
            await gate.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        long local;
        // Stored CPF/CNPJ values are stripped of spaces at both ends and of dots, slash and dash,
        // so formatted and bare forms match the digits in @Prestador. ISNULL turns an empty
        // history into 0.
        using (var max = Command(connection, $@"
;WITH prestador AS (SELECT NFSeCampinas_RPSRemessaID,NumeroRPS FROM {Remessa}
 WHERE REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CPFCNPJPrestador)),'.',''),'/',''),'-','')=@Prestador AND TipoAmbiente=@Ambiente AND SerieRPS=@Serie)
SELECT ISNULL(MAX(numero),0) FROM (
 SELECT MAX(NumeroRPS) numero FROM prestador
 UNION ALL SELECT MAX(t.NumeroRPS) FROM dbo.NFSeCampinas_RPSTentativa t INNER JOIN prestador p ON p.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID
 UNION ALL SELECT MAX(t.NumeroRPS) FROM dbo.NFSeCampinas_RPSRetorno t INNER JOIN prestador p ON p.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID) numeros;", scope(), transaction))
            local = Convert.ToInt64(await max.ExecuteScalarAsync(ct).ConfigureAwait(false));
        long legacy;
        // The V1 query text comes from AbrasfRpsNumbering and runs with the same provider,
        // environment and series parameters inside this transaction.
        using (var max = Command(connection, AbrasfRpsNumbering.LegacyMaximumSql(legacyDatabase), scope(), transaction))
            legacy = Convert.ToInt64(await max.ExecuteScalarAsync(ct).ConfigureAwait(false));
        long next = AbrasfRpsNumbering.Next(local, legacy);
        // Storing the number before commit means the next reservation, which waits on the same
        // application lock, already sees it in MAX(NumeroRPS).
        using (var save = Command(connection, $"UPDATE {Remessa} SET NumeroRPS=@Numero WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@Numero", next), P("@ID", remittanceId)], transaction))
            await save.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Commit releases the application lock and the row locks. An exception before this point
        // disposes the transaction uncommitted, so no number is stored.
        transaction.Commit();
        return next;
    }

    /// <summary>The open attempt of the operation if there is one (its signed XML wins), else a new one.</summary>
    public async Task<AbrasfAttempt> GetOrCreateAttemptAsync(long remittanceId, AbrasfOperation operation, int companyId, int environment, long rps, string series, string signedXml, CancellationToken ct = default)
    {
        // The existence check holds UPDLOCK,HOLDLOCK under a serializable transaction, so two
        // callers cannot both insert. When an open attempt exists, the rps, series and signedXml
        // passed in are ignored and the stored values are returned.
        var table = await ReadAsync(@"
IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=@Operacao AND Ativa=1 AND JsonEnvio IS NULL)
 SELECT TOP(1) NFSeCampinas_RPSTentativaID,XmlAssinado,HashXml,Protocolo,Status,RespostaBruta FROM dbo.NFSeCampinas_RPSTentativa
 WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=@Operacao AND Ativa=1 AND JsonEnvio IS NULL ORDER BY NFSeCampinas_RPSTentativaID DESC;
ELSE
 INSERT dbo.NFSeCampinas_RPSTentativa(NFSeCampinas_RPSRemessaID,Operacao,EmpresaID,TipoAmbiente,NumeroRPS,SerieRPS,XmlAssinado,HashXml,Status,Ativa,DataAtualizacao)
 OUTPUT inserted.NFSeCampinas_RPSTentativaID,inserted.XmlAssinado,inserted.HashXml,inserted.Protocolo,inserted.Status,inserted.RespostaBruta
 VALUES(@ID,@Operacao,@EmpresaID,@Ambiente,@Numero,@Serie,@Xml,@Hash,N'Criada',1,GETDATE());",
            [P("@ID", remittanceId), P("@Operacao", OperationName(operation)), P("@EmpresaID", companyId), P("@Ambiente", environment),
             P("@Numero", rps), P("@Serie", series), P("@Xml", signedXml), P("@Hash", Sha256(signedXml))], ct, serializable: true);
        // Both branches yield exactly one row: the selected attempt, or the inserted one with
        // status Criada.
        return Attempt(table.Rows[0]);
    }

    /// <summary>
    /// ComErro=1 takes the remittance out of Pending's send filter. The Enviada=0 guard leaves a
    /// sent remittance untouched.
    /// </summary>
    public Task FailSendAsync(long remittanceId, CancellationToken ct = default) => ExecuteAsync(
        $"UPDATE {Remessa} SET ComErro=1,EmProcessamento=0,DataProcessamentoFim=GETDATE() WHERE NFSeCampinas_RPSRemessaID=@ID AND Enviada=0;", [P("@ID", remittanceId)], ct);

    /// <summary>Pages of authorized attempts whose return row was never written, after a remittance id.</summary>
    public async Task<IReadOnlyList<AbrasfAuthorizedRepairCandidate>> FindAuthorizedWithoutReturnAsync(long afterRemittanceId, int pageSize, CancellationToken ct = default)
    {
        // Pages by key: the caller passes the last remittance id of the previous page as
        // afterRemittanceId, and 0 to start. CROSS APPLY keeps only remittances whose newest
        // matching Envio attempt has one of the two statuses, and NOT EXISTS drops those that
        // already have a return row.
        var table = await ReadAsync($@"SELECT TOP(@Limite) r.NFSeCampinas_RPSRemessaID,t.NFSeCampinas_RPSTentativaID,t.XmlAssinado,t.RespostaBruta
FROM {Remessa} r
CROSS APPLY (SELECT TOP(1) x.NFSeCampinas_RPSTentativaID,x.XmlAssinado,x.RespostaBruta FROM dbo.NFSeCampinas_RPSTentativa x
 WHERE x.NFSeCampinas_RPSRemessaID=r.NFSeCampinas_RPSRemessaID AND x.Operacao=N'Envio' AND x.JsonEnvio IS NULL
 AND x.Status IN (N'AutorizacaoConfirmada',N'PersistenciaPendente') ORDER BY x.NFSeCampinas_RPSTentativaID DESC) t
WHERE r.NFSeCampinas_RPSRemessaID>@Apos AND r.PadraoEmissao='ABRASF'
 AND NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno x WHERE x.NFSeCampinas_RPSRemessaID=r.NFSeCampinas_RPSRemessaID)
ORDER BY r.NFSeCampinas_RPSRemessaID;", [P("@Limite", pageSize), P("@Apos", afterRemittanceId)], ct);
        // Null XML or response columns become empty strings through Text.
        return table.Rows.Cast<DataRow>().Select(row => new AbrasfAuthorizedRepairCandidate(
            Convert.ToInt64(row[0]), Convert.ToInt64(row[1]), Text(row, 2), Text(row, 3))).ToArray();
    }

    /// <summary>
    /// With a null attempt id, PersistAuthorizedAsync closes every open-or-not Envio attempt in
    /// AutorizacaoConfirmada or PersistenciaPendente. COALESCE keeps each one's stored response.
    /// </summary>
    public Task RepairAuthorizedReturnAsync(long remittanceId, AbrasfAuthorizedNfse authorized, int userId, CancellationToken ct = default)
        => PersistAuthorizedAsync(remittanceId, null, authorized, null, userId, ct);

    /// <summary>
    /// Here the attempt id limits the closing update to this attempt, and the response XML replaces
    /// the stored one.
    /// </summary>
    public Task CompleteAuthorizedSendAsync(long remittanceId, long attemptId, AbrasfAuthorizedNfse authorized, string responseXml, int userId, CancellationToken ct = default)
        => PersistAuthorizedAsync(remittanceId, attemptId, authorized, responseXml, userId, ct);

    /// <summary>
    /// In one transaction: the return row (once; another NFS-e already kept for the remittance is
    /// an error), the attempt closed as authorized and the remittance marked sent.
    /// </summary>
    private Task PersistAuthorizedAsync(long remittanceId, long? attemptId, AbrasfAuthorizedNfse a, string? responseXml, int userId, CancellationToken ct) => ExecuteAsync($@"
IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID AND NumeroNFe<>@NumeroNFe)
 THROW 51204,N'Existe outra NFS-e preservada para esta remessa.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WHERE NFSeCampinas_RPSRemessaID=@ID)
 INSERT dbo.NFSeCampinas_RPSRetorno(NFSeCampinas_RPSRemessaID,NumeroLote,DataEnvioLote,RetornoItem,InscricaoPrestador,NumeroNFe,CodigoVerificacao,RazaoSocialPrestador,SerieRPS,NumeroRPS,DataEmissaoRPS,CadastroID,DataCadastro)
 VALUES(@ID,@NumeroLote,@DataEnvio,@Item,@Inscricao,@NumeroNFe,@Verificacao,@RazaoSocial,@Serie,@NumeroRps,@DataEmissao,@Cadastro,GETDATE());
UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=N'Autorizada',RespostaBruta=COALESCE(@Resposta,RespostaBruta),Erro=NULL,Ativa=0,DataAtualizacao=GETDATE(),DataFinalizacao=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=N'Envio' AND JsonEnvio IS NULL
 AND (NFSeCampinas_RPSTentativaID=@Tentativa OR (@Tentativa IS NULL AND Status IN (N'AutorizacaoConfirmada',N'PersistenciaPendente')));
UPDATE {Remessa} SET Enviada=1,ComErro=0,EmProcessamento=0,DataProcessamentoFim=GETDATE(),
 EstadoFaturamento=CASE WHEN NFSeSyncEnvioAutomatico=0 THEN EstadoFaturamento WHEN EmailEnviado=1 THEN N'Concluida' ELSE N'NFSeAutorizada' END
WHERE NFSeCampinas_RPSRemessaID=@ID;",
        [P("@ID", remittanceId), P("@Tentativa", attemptId), P("@Resposta", responseXml), P("@NumeroLote", a.NumeroLote), P("@DataEnvio", a.DataEnvioLote),
         P("@Item", a.RetornoItem), P("@Inscricao", a.InscricaoPrestador), P("@NumeroNFe", a.NumeroNFe), P("@Verificacao", a.CodigoVerificacao),
         P("@RazaoSocial", a.RazaoSocialPrestador), P("@Serie", a.SerieRps), P("@NumeroRps", a.NumeroRps), P("@DataEmissao", a.DataEmissaoRps), P("@Cadastro", userId)],
        ct, serializable: true);

    /// <summary>
    /// Only a successful send raises the counter and sets the flag and date. A failed one leaves
    /// EmailEnviado as it was. Unlike RegisterEmailAttemptAsync, EstadoFaturamento is not changed.
    /// </summary>
    public Task RegisterStandaloneEmailAttemptAsync(long remittanceId, bool sent, CancellationToken ct = default) => ExecuteAsync($@"
UPDATE {Remessa} SET EmailEnviado=CASE WHEN @Enviado=1 THEN 1 ELSE ISNULL(EmailEnviado,0) END,
 EmailEnviadoQtde=ISNULL(EmailEnviadoQtde,0)+CASE WHEN @Enviado=1 THEN 1 ELSE 0 END,
 DataEmailEnviado=CASE WHEN @Enviado=1 THEN GETDATE() ELSE DataEmailEnviado END
WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId), P("@Enviado", sent)], ct);

    /// <summary>The monthly e-mail also closes the billing state: Concluida, or EmailPendente for a later run.</summary>
    public Task RegisterEmailAttemptAsync(long remittanceId, bool sent, CancellationToken ct = default) => ExecuteAsync($@"
UPDATE {Remessa} SET EmailEnviado=CASE WHEN @Enviado=1 THEN 1 ELSE ISNULL(EmailEnviado,0) END,
 EmailEnviadoQtde=ISNULL(EmailEnviadoQtde,0)+CASE WHEN @Enviado=1 THEN 1 ELSE 0 END,
 DataEmailEnviado=CASE WHEN @Enviado=1 THEN GETDATE() ELSE DataEmailEnviado END,
 EstadoFaturamento=CASE WHEN @Enviado=1 THEN N'Concluida' ELSE N'EmailPendente' END
WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId), P("@Enviado", sent)], ct);

    /// <summary>The city's DataHora is kept as the cancellation code, as the older path did.</summary>
    public Task CompleteCancelAsync(long remittanceId, string cancellationDateTime, CancellationToken ct = default) => ExecuteAsync($@"
UPDATE {Remessa} SET Cancelada=1,Cancelar=0,CodigoVerificacaoCancelamento=@Codigo,
 CanceladaData=COALESCE(TRY_CONVERT(datetime2,@Codigo,126),GETDATE()),AvisoErroCancelamento=NULL,EmProcessamento=0,DataProcessamentoFim=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId), P("@Codigo", cancellationDateTime)], ct);

    /// <summary>Clears Cancelar so the note leaves the cancellation queue, keeping the city's messages.</summary>
    public Task RejectCancelAsync(long remittanceId, string messages, CancellationToken ct = default) => ExecuteAsync($@"
UPDATE {Remessa} SET Cancelar=0,AvisoErroCancelamento=LEFT(@Mensagem,2000),EmProcessamento=0,DataProcessamentoFim=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID;
INSERT dbo.NFSeCampinas_RPSRemessaErrosRetorno(NFSeCampinas_RPSRemessaID,ErroItem,Descricao,NumeroLote,InscricaoPrestador,RazaoSocialPrestador,SerieRPS,NumeroRPS,DataEmissaoRPS)
SELECT NFSeCampinas_RPSRemessaID,1,LEFT(@Mensagem,2000),0,InscricaoMunicipalPrestador,RazaoSocialPrestador,SerieRPS,NumeroRPS,DataEmissaoRPS
FROM {Remessa} WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId), P("@Mensagem", messages)], ct);

    /// <summary>The monthly remittance of a payer in the competence (also a cancelled one), or null.</summary>
    public async Task<long?> FindAutomaticRemittanceAsync(int providerId, DateTime competence, string document, CancellationToken ct = default, long? pessoaId = null)
    {
        // Any day of the competence month becomes that month's first day. The tomador document is
        // compared as bare digits. A null PessoaID on either side matches, and ORDER BY Cancelada
        // puts a non-cancelled remittance ahead of cancelled ones, newest id first.
        var table = await ReadAsync($@"SELECT TOP(1) NFSeCampinas_RPSRemessaID FROM {Remessa}
WHERE EmpresaID=@EmpresaID AND NFSeSyncEnvioAutomatico=1 AND CompetenciaFaturamento=@Competencia
 AND REPLACE(REPLACE(REPLACE(CPFCNPJTomador,'.',''),'/',''),'-','')=@Documento
 AND (@PessoaID IS NULL OR PessoaID IS NULL OR PessoaID=@PessoaID)
ORDER BY Cancelada,NFSeCampinas_RPSRemessaID DESC;",
            [P("@EmpresaID", providerId), P("@Competencia", new DateTime(competence.Year, competence.Month, 1)),
             P("@Documento", AbrasfArchiveXml.Digits(document)), P("@PessoaID", pessoaId)], ct);
        // Returns null when the payer has no monthly remittance in the competence.
        return table.Rows.Count == 0 ? null : Convert.ToInt64(table.Rows[0][0]);
    }

    /// <summary>Payers already billed and e-mailed in the competence.</summary>
    internal async Task<IReadOnlyList<AbrasfMonthlyCompletedDocument>> FindCompletedMonthlyDocumentsAsync(int providerId, DateTime competence, CancellationToken ct = default)
    {
        // The document comes back as stored, possibly formatted, and PessoaID may be null. Only
        // sent, e-mailed and non-cancelled monthly remittances count.
        var table = await ReadAsync($@"SELECT CPFCNPJTomador,PessoaID FROM {Remessa}
WHERE EmpresaID=@EmpresaID AND NFSeSyncEnvioAutomatico=1 AND CompetenciaFaturamento=@Competencia
 AND Enviada=1 AND EmailEnviado=1 AND Cancelada=0;",
            [P("@EmpresaID", providerId), P("@Competencia", new DateTime(competence.Year, competence.Month, 1))], ct);
        return table.Rows.Cast<DataRow>().Select(row => new AbrasfMonthlyCompletedDocument(
            Text(row, 0), row.IsNull(1) ? null : Convert.ToInt64(row[1]))).ToArray();
    }

    public async Task<bool> ClaimMonthlyAsync(long remittanceId, CancellationToken ct = default)
    {
        // Claims a single monthly remittance, and only while it is automatic, unsent, not
        // cancelled and free under the 15-minute rule.
        var table = await ReadAsync($@"UPDATE {Remessa} SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL
OUTPUT inserted.NFSeCampinas_RPSRemessaID
WHERE NFSeCampinas_RPSRemessaID=@ID AND NFSeSyncEnvioAutomatico=1 AND Enviada=0 AND Cancelada=0 AND {Free};", [P("@ID", remittanceId)], ct);
        // Returns false when no row was updated: the remittance is held by a recent claim, or no
        // longer qualifies.
        return table.Rows.Count == 1;
    }

    /// <summary>
    /// Writes whatever state text is given, without checking it against the other states.
    /// </summary>
    public Task UpdateMonthlyStateAsync(long remittanceId, string state, CancellationToken ct = default) => ExecuteAsync(
        $"UPDATE {Remessa} SET EstadoFaturamento=@Estado WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", remittanceId), P("@Estado", state)], ct);

    /// <summary>
    /// Produces uppercase hexadecimal of SHA-256 over the UTF-8 bytes, 64 characters long. A null
    /// value is hashed as the empty string.
    /// </summary>
    internal static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    /// <summary>
    /// Reads columns by position: id, signed XML, hash, protocol, status, response. The three
    /// queries that feed it must keep this column order. Protocol and response stay null when NULL,
    /// and the others become empty strings.
    /// </summary>
    private static AbrasfAttempt Attempt(DataRow row) => new(Convert.ToInt64(row[0]), Text(row, 1), Text(row, 2),
        row.IsNull(3) ? null : Convert.ToString(row[3], CultureInfo.InvariantCulture), Text(row, 4), row.IsNull(5) ? null : Text(row, 5));

    /// <summary>
    /// Maps NULL to the empty string, so callers never receive null from it.
    /// </summary>
    private static string Text(DataRow row, int index) => row.IsNull(index) ? string.Empty : Convert.ToString(row[index], CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Each read commits its own transaction, which is what makes the UPDATE...OUTPUT claims
    /// permanent. The reader is closed by its using block before Commit runs.
    /// </summary>
    private async Task<DataTable> ReadAsync(string sql, SqlParameter[] parameters, CancellationToken ct, bool serializable = false)
    {
        using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(serializable ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
        var table = new DataTable();
        using (var command = Command(connection, sql, parameters, transaction))
        using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
            table.Load(reader);
        transaction.Commit();
        return table;
    }

    /// <summary>
    /// Same pattern as ReadAsync, without a result. Serializable is requested only by the callers
    /// that pass it.
    /// </summary>
    private async Task ExecuteAsync(string sql, SqlParameter[] parameters, CancellationToken ct, bool serializable = false)
    {
        using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(serializable ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
        using (var command = Command(connection, sql, parameters, transaction))
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        transaction.Commit();
    }

    private static SqlCommand Command(SqlConnection connection, string sql, SqlParameter[] parameters, SqlTransaction transaction)
    {
        // NOCOUNT suppresses row-count messages. XACT_ABORT makes any runtime error, including the
        // THROW checks, roll back the whole transaction. Each command may run for at most 30
        // seconds.
        var command = new SqlCommand("SET NOCOUNT ON;SET XACT_ABORT ON;\n" + sql, connection, transaction) { CommandTimeout = 30 };
        command.Parameters.AddRange(parameters);
        return command;
    }

    private static SqlParameter P(string name, object? value) => new(name, value ?? DBNull.Value);
}
