/*
 * Persists the queue state of national NFS-e notes in SQL Server and moves each note from claim
 * through send or cancellation attempts to completion or failure. Workers find companies and notes
 * whose flags fit an operation, claim rows by setting EmProcessamento and a millisecond start time
 * that, with the note ID, serves as the claim token, and later re-check that token inside a
 * serializable transaction through WithClaimAsync before working with a transaction-bound copy of
 * the store. LoadAsync builds an NfseDocument from the note row, its child tables and stored XML
 * blocks, while attempt and cancellation rows record each request and response. The Complete, Fail
 * and Release methods clear the processing flag, and every command gets its connection from
 * OpenSessionAsync, which reuses the transaction's connection when the store is bound to one and
 * otherwise opens and disposes a connection per call.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Data.SqlClient;
using NFModeloServicoNacional_lib.DPS;
using SyriVia;
using SyriVia.Services.Fiscal;

namespace NFModeloServicoNacional_lib;

/// <summary>Estado persistido e transições da Central NFS-e Nacional.</summary>
public sealed class NfseProcessingStore : INfseProcessingStore, INfseWorkflowStore
{
    /// <summary>Janela de processamento: 15 minutos menos 30 segundos.</summary>
    public static TimeSpan ProcessingWindow => TimeSpan.FromMinutes(StaleClaimMinutes) - TimeSpan.FromSeconds(30);
    private const string AvailableClaim = "(n.EmProcessamento=0 OR n.DataProcessamentoInicio IS NULL OR n.DataProcessamentoInicio<DATEADD(MINUTE,-@Stale,SYSUTCDATETIME()))";
    /// <summary>
    /// Upper bound on the IDs ListPendingAsync returns and on the rows one ClaimNotesAsync call
    /// takes when no single note is requested.
    /// </summary>
    public const int BatchSize = 500;
    public const int StaleClaimMinutes = 15;
    /// <summary>
    /// Used for every connection this store opens, and passed on to the transaction-bound copies it
    /// creates.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null for ordinary instances; when set, Command attaches it to every command and
    /// OpenSessionAsync reuses its connection, so all work joins that one transaction.
    /// </summary>
    private readonly SqlTransaction? _transaction;

    /// <summary>
    /// Read-only preview of up to BatchSize claimable note IDs for one company and operation, in
    /// ascending ID order; it changes no rows. READPAST skips rows other sessions have locked, such
    /// as rows being claimed right now, and READCOMMITTEDLOCK forces locking reads even when the
    /// database uses row versioning. The desktop flag picks notes whose company has no certificate
    /// configuration row; false picks notes whose company has one.
    /// </summary>
    public Task<IReadOnlyList<long>> ListPendingAsync(int companyId,NfseOperation operation,bool desktop,CancellationToken ct=default)
        => ReadListAsync(
            $"""
            SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
            SELECT TOP (@Take) n.NFModeloServicoNacionalID
            FROM dbo.NFModeloServicoNacional n WITH (READPAST,READCOMMITTEDLOCK)
            WHERE n.EmpresaID=@EmpresaID AND {QueuePredicate(operation,desktop)}
            AND {FiscalEnvironmentPolicy.SqlEligibility("n.EmpresaID","n.Ambiente",FiscalEnvironmentPolicy.IsLocked(false))}
            AND {AvailableClaim}
            ORDER BY n.NFModeloServicoNacionalID;
            """,
            new[]{P("@EmpresaID",companyId),P("@Take",BatchSize),P("@Stale",StaleClaimMinutes)},
            r=>r.GetInt64(0),ct);
    /// <summary>
    /// Claims one specific note; returns null when that note is not claimable now, for example
    /// because another worker holds a fresh claim or its flags no longer match the operation.
    /// </summary>
    public async Task<NfseClaim?> ClaimNoteAsync(int companyId,NfseOperation operation,long noteId,bool desktop,CancellationToken ct=default)
        =>(await ClaimNotesAsync(companyId,operation,desktop,noteId,ct)).SingleOrDefault();

    private Task<IReadOnlyList<NfseClaim>> ClaimNotesAsync(int companyId,NfseOperation operation,bool desktop,long? noteId,CancellationToken ct)
    {
        // A zero or negative company ID is rejected before any SQL runs.
        if(companyId<=0)throw new ArgumentOutOfRangeException(nameof(companyId));
        // The CASE keeps each new claim token distinct from the previous one. When the stored
        // start is not older than the current time cut to milliseconds, the start moves forward by
        // 1 ms instead of being reset. Example: a row released and reclaimed in the same
        // millisecond with stored start 12:00:00.500 gets 12:00:00.501, so a holder of the old
        // token no longer matches it. DataProcessamentoFim is cleared because the row is in
        // processing again.
        return ReadListAsync(
            $"""
            SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
            ;WITH alvo AS (
                SELECT TOP (@Take) n.NFModeloServicoNacionalID
                FROM dbo.NFModeloServicoNacional n WITH (READPAST,UPDLOCK,ROWLOCK)
                WHERE n.EmpresaID=@EmpresaID AND {QueuePredicate(operation,desktop)}
                AND {FiscalEnvironmentPolicy.SqlEligibility("n.EmpresaID","n.Ambiente",FiscalEnvironmentPolicy.IsLocked(false))}
                AND {AvailableClaim}
                {(noteId==null?"":"AND n.NFModeloServicoNacionalID=@ID")}
                ORDER BY n.NFModeloServicoNacionalID
            )
            UPDATE n SET EmProcessamento=1,
                DataProcessamentoInicio=CASE WHEN n.DataProcessamentoInicio>=CONVERT(datetime2(3),SYSUTCDATETIME())
                    THEN DATEADD(millisecond,1,n.DataProcessamentoInicio) ELSE SYSUTCDATETIME() END,
                DataProcessamentoFim=NULL
            OUTPUT inserted.NFModeloServicoNacionalID,inserted.DataProcessamentoInicio
            FROM dbo.NFModeloServicoNacional n INNER JOIN alvo a ON a.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID;
            """,
            new[]{P("@EmpresaID",companyId),P("@ID",noteId),P("@Take",noteId==null?BatchSize:1),P("@Stale",StaleClaimMinutes)},
            r=>new NfseClaim(r.GetInt64(0),DateTime.SpecifyKind(r.GetDateTime(1),DateTimeKind.Utc),operation),ct);
    }

    /// <summary>
    /// Runs action only while the caller's claim is still valid, in one serializable transaction
    /// that holds an update lock on the note row. The action receives a store bound to that
    /// transaction and a flag that is true for a live claim and false when allowCompleted accepts a
    /// note that has already left processing. The transaction commits only after the action
    /// returns.
    /// </summary>
    public async Task<T> WithClaimAsync<T>(int companyId,NfseClaim claim,Func<NfseProcessingStore,bool,Task<T>> action,
        CancellationToken ct,bool allowCompleted=false)
    {
        var session=await OpenSessionAsync(ct);
        try
        {
            // The transaction and the store copy share one connection, so every statement the
            // action issues, including InTransactionAsync calls, runs inside this transaction.
            using var tx=session.Connection.BeginTransaction(IsolationLevel.Serializable);
            var store=new NfseProcessingStore(_connectionString,tx);
            // Terminal states that a completed-note check accepts: a send is done when the note is
            // marked sent or in error, and a cancellation is done when the note is sent and
            // Cancelar is cleared.
            var retry=claim.Operation==NfseOperation.Send
                ?"(n.Enviada=1 OR n.ComErro=1)"
                :"(n.Enviada=1 AND n.Cancelar=0)";
            var operationClaim=OperationPredicate(claim.Operation);
            var environment=FiscalEnvironmentPolicy.SqlEligibility(
                "n.EmpresaID",
                "n.Ambiente",
                FiscalEnvironmentPolicy.IsLocked(false));
            // Returns 1 when the row is still in processing for this operation and its start is
            // within StaleClaimMinutes. Returns 0 when allowCompleted is set, the row is idle and
            // it is in a terminal state. Returns NULL when neither case holds. The WHERE clause
            // requires the exact start time of the claim, so a row that has been reclaimed under a
            // newer token yields no row at all.
            var retryResult=await store.ScalarAsync(
                $"""
                SELECT CASE WHEN n.EmProcessamento=1 AND {operationClaim}
                    AND n.DataProcessamentoInicio>=DATEADD(MINUTE,-@Stale,SYSUTCDATETIME()) THEN 1
                    WHEN @AllowCompleted=1 AND n.EmProcessamento=0 AND {retry} THEN 0 END
                FROM dbo.NFModeloServicoNacional n WITH (UPDLOCK,ROWLOCK)
                WHERE n.EmpresaID=@EmpresaID AND n.NFModeloServicoNacionalID=@ID
                    AND n.DataProcessamentoInicio=@Inicio AND {environment};
                """,
                [..ClaimParameters(companyId,claim),P("@Stale",StaleClaimMinutes),
                    P("@AllowCompleted",allowCompleted)],
                ct);
            // Both no row and a NULL CASE result mean the claim is stale, belongs to someone else
            // or is in an unexpected state, so the action never runs.
            if(retryResult is not int retryOutcome)
                throw new NfseClaimConflictException();
            // If the action throws, Commit is skipped and disposing tx rolls back everything the
            // action wrote.
            var result=await action(store,retryOutcome==1);
            tx.Commit();
            return result;
        }
        finally{await session.DisposeAsync();}
    }

    /// <summary>
    /// Token-checked release: it matches the note ID, company and exact claim start and requires
    /// EmProcessamento=1, so a worker whose claim was taken over cannot release the new holder's
    /// claim. A mismatch updates zero rows and raises no error.
    /// </summary>
    public Task ReleaseClaimAsync(int companyId,NfseClaim claim,CancellationToken ct=default)
        =>NonQueryAsync("UPDATE dbo.NFModeloServicoNacional SET EmProcessamento=0,DataProcessamentoFim=SYSUTCDATETIME()\r\n"
            +"WHERE EmpresaID=@EmpresaID AND NFModeloServicoNacionalID=@ID AND DataProcessamentoInicio=@Inicio AND EmProcessamento=1;",
            ClaimParameters(companyId,claim),ct);

    /// <summary>
    /// Reports whether the stored outcome of this exact attempt already equals the given transport
    /// result. The method compares the stored final XML ordinally, character for character, with
    /// result.FinalXml. Any missing row, NULL XML or difference returns false.
    /// </summary>
    public async Task<bool> IsFinalizedAsync(NfseDocument document,NfseOperation operation,long attemptId,
        NfseTransportResult result,CancellationToken ct)
    {
        // For a send, both the attempt row and the Envio row must be authorized, the attempt must
        // be inactive, and the key and NFS-e number must match the result. For a cancellation, the
        // cancellation row must be inactive and in the Cancelado state.
        var sql=operation==NfseOperation.Send
            ?"SELECT e.XmlFinal FROM dbo.NFModeloServicoNacional_Envio e\r\nJOIN dbo.NFModeloServicoNacional_TentativaEnvio t ON t.NFModeloServicoNacionalID=e.NFModeloServicoNacionalID\r\n"
                +"WHERE e.NFModeloServicoNacionalID=@ID AND t.NFModeloServicoNacionalTentativaEnvioID=@Tentativa\r\n"
                +"  AND t.Ambiente=@Ambiente AND t.Situacao=N'Autorizada' AND t.Ativa=0 AND e.Situacao=N'Autorizada'\r\n"
                +"  AND e.Chave=@Chave AND t.Chave=e.Chave AND e.NumeroNFSe=@Numero;"
            :"SELECT XmlFinalEvento FROM dbo.NFModeloServicoNacional_Cancelamento\r\nWHERE NFModeloServicoNacionalID=@ID AND NFModeloServicoNacionalCancelamentoID=@Tentativa\r\n"
                +"  AND EventoID=@EventoID AND Situacao=N'Cancelado' AND Ativa=0;";
        // Both branches get the same parameter set; each SQL text references only the parameters
        // it needs. The event ID is formed by concatenating a fixed prefix, the document's
        // authorized key and a fixed suffix, so it matches only when the document carries the same
        // authorized key used to create the cancellation row.
        object? finalXml=await ScalarAsync(sql,[P("@ID",document.Id),P("@Tentativa",attemptId),
            P("@Ambiente",document.Environment),P("@Chave",result.Key),P("@Numero",result.Number),
            P("@EventoID","PRE"+document.AuthorizedKey+"101101")],ct);
        // The ordinal comparison means any difference in whitespace or character case counts as
        // not finalized.
        return finalXml is string xml&&string.Equals(xml,result.FinalXml,StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the attempt row exists for this note and environment, whatever its state;
    /// ExecuteScalar yields the literal 1 as an int when a row matches and null otherwise.
    /// </summary>
    public async Task<bool> OwnsSendAttemptAsync(NfseDocument document,long attemptId,CancellationToken ct)
        => (await ScalarAsync(
            """
            SELECT 1 FROM dbo.NFModeloServicoNacional_TentativaEnvio
            WHERE NFModeloServicoNacionalID=@ID AND Ambiente=@Ambiente AND NFModeloServicoNacionalTentativaEnvioID=@Tentativa;
            """,
            [P("@ID",document.Id),P("@Ambiente",document.Environment),P("@Tentativa",attemptId)],ct)) is int;

    /// <summary>
    /// Queue membership used in listing, claiming and discovery: the operation's flag predicate
    /// plus a split by certificate configuration, with desktop selecting companies that have no
    /// ConfiguracoesCertificado row. The SQL fragment depends on the alias n.
    /// </summary>
    private static string QueuePredicate(NfseOperation operation,bool desktop)
        =>$"{OperationPredicate(operation)} AND {(desktop?"NOT EXISTS":"EXISTS")} "
            +"(SELECT 1 FROM dbo.ConfiguracoesCertificado cc WITH (READCOMMITTEDLOCK) WHERE cc.EmpresaID=n.EmpresaID)";

    /// <summary>
    /// Flag states that put a note in each queue. A send needs a note that is not sent, not in
    /// error and not cancelled. A cancellation needs a sent note with Cancelar set that is not yet
    /// cancelled. Any other operation value throws.
    /// </summary>
    private static string OperationPredicate(NfseOperation operation)=> operation switch
    {
        NfseOperation.Send=>"n.Enviada=0 AND n.ComErro=0 AND n.Cancelada=0",
        NfseOperation.Cancel=>"n.Enviada=1 AND n.Cancelar=1 AND n.Cancelada=0",
        _=>throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    private static SqlParameter[] ClaimParameters(int companyId,NfseClaim claim)
        =>[P("@EmpresaID",companyId),P("@ID",claim.NoteId),
            new SqlParameter("@Inicio",SqlDbType.DateTime2){Value=claim.StartedAtUtc,Scale=3}];

    /// <summary>
    /// A null, empty or whitespace connection string falls back to
    /// Connection.ResolveEffectiveConnectionString.
    /// </summary>
    public NfseProcessingStore(string? connectionString=null)
        => _connectionString=string.IsNullOrWhiteSpace(connectionString)
            ?Connection.ResolveEffectiveConnectionString():connectionString;

    /// <summary>
    /// Used only by WithClaimAsync and InTransactionAsync to create a copy of the store whose
    /// commands all enlist in the given transaction.
    /// </summary>
    private NfseProcessingStore(string connectionString,SqlTransaction transaction):this(connectionString)
        => _transaction=transaction;

    /// <summary>
    /// Raises SQL error 51000 when any of the ten listed tables is missing, so a run can stop
    /// before it claims rows on a database without the NFS-e schema.
    /// </summary>
    public Task ValidateRequiredStructuresAsync(CancellationToken ct=default)
        =>NonQueryAsync(@"
IF OBJECT_ID(N'dbo.NFModeloServicoNacional',N'U') IS NULL OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Prestador',N'U') IS NULL
 OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Servico',N'U') IS NULL OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Valores',N'U') IS NULL
 OR OBJECT_ID(N'dbo.NFModeloServicoNacional_IBSCBS',N'U') IS NULL OR OBJECT_ID(N'dbo.NFModeloServicoNacional_TentativaEnvio',N'U') IS NULL
 OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Envio',N'U') IS NULL OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Cancelamento',N'U') IS NULL
 OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Erros',N'U') IS NULL OR OBJECT_ID(N'dbo.NFModeloServicoNacional_Alertas',N'U') IS NULL
 THROW 51000,N'Estruturas da NFS-e Nacional não foram aplicadas.',1;",[],ct);

    /// <summary>
    /// Lists companies that have claimable notes for the operation, restricted to companies with a
    /// certificate configuration, grouped and ordered by company ID.
    /// </summary>
    public async Task<IReadOnlyList<int>> DiscoverCompaniesAsync(NfseOperation operation,string range,CancellationToken ct=default)
    {
        var queue=QueuePredicate(operation,false);
        // The range is matched case-insensitively. "Ate20" keeps companies with at most 20
        // claimable notes and "Maior20" keeps those with more than 20, so a company with exactly
        // 20 falls only in the first group. Any other value applies no HAVING filter.
        var filter=range.Equals("Ate20",StringComparison.OrdinalIgnoreCase)?"HAVING COUNT_BIG(*)<=20"
            :range.Equals("Maior20",StringComparison.OrdinalIgnoreCase)?"HAVING COUNT_BIG(*)>20":"";
        return await ReadListAsync(
            $"""
            SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
            SELECT n.EmpresaID FROM dbo.NFModeloServicoNacional n WITH(READPAST,READCOMMITTEDLOCK) WHERE {queue}
            AND {FiscalEnvironmentPolicy.SqlEligibility("n.EmpresaID","n.Ambiente",FiscalEnvironmentPolicy.IsLocked(false))}
            AND {AvailableClaim} GROUP BY n.EmpresaID {filter} ORDER BY n.EmpresaID;
            """,[P("@Stale",StaleClaimMinutes)],r=>r.GetInt32(0),ct);
    }

    /// <summary>
    /// Returns null when no note has that ID or its company column is NULL.
    /// </summary>
    public async Task<int?> FindCompanyByNoteAsync(long noteId,CancellationToken ct=default)
    {
        var value=await ScalarAsync("SELECT EmpresaID FROM dbo.NFModeloServicoNacional WHERE NFModeloServicoNacionalID=@ID;",
            [P("@ID",noteId)],ct);
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    /// <summary>
    /// Looks up a note by its GUID column; returns null when none is found.
    /// </summary>
    public async Task<long?> FindIdByGuidAsync(Guid guid,CancellationToken ct=default)
    {
        var value=await ScalarAsync("SELECT NFModeloServicoNacionalID FROM dbo.NFModeloServicoNacional WHERE GUID=@GUID;",
            [P("@GUID",guid)],ct);
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Claims notes of certificate-configured companies only, up to BatchSize or just noteId, and
    /// returns the IDs without the claim start times.
    /// </summary>
    public async Task<IReadOnlyList<long>> ClaimAsync(int companyId,NfseOperation operation,string range,
        long? noteId=null,CancellationToken ct=default)
        =>(await ClaimNotesAsync(companyId,operation,false,noteId,ct)).Select(c=>c.NoteId).ToArray();

    /// <summary>
    /// Builds an NfseDocument in several reads over one connection: the main row with its
    /// one-to-one child tables, then the named-column fields of LoadStructuredFieldsAsync, then one
    /// stored XML block per OptionalTables entry, then the repeated item and reference lists. The
    /// Envio table is joined only on its authorized row, so AuthorizedKey and AuthorizedNumber stay
    /// null until a send has been authorized.
    /// </summary>
    public async Task<NfseDocument> LoadAsync(long noteId,CancellationToken ct=default)
    {
        const string sql=
            """
            SELECT n.NFModeloServicoNacionalID,n.GUID,n.EmpresaID,n.Ambiente,n.Versao,n.IdDPS,n.Serie,n.Numero,n.Competencia,n.DataEmissao,n.TipoEmitente,n.CodigoMunicipioEmissao,
            p.Documento,p.TipoDocumento,p.InscricaoMunicipal,p.RegimeTributario,p.OpcaoSimplesNacional,p.RegimeApuracaoTributosSN,
            t.Documento,t.TipoDocumento,t.RazaoSocial,t.InscricaoMunicipal,t.CEP,t.CodigoMunicipio,t.Logradouro,t.Numero,t.Complemento,t.Bairro,t.Telefone,t.Email,
            s.CodigoMunicipioPrestacao,s.CodigoTributacaoNacional,s.CodigoTributacaoMunicipal,s.Descricao,s.CodigoNBS,
            v.ValorServico,v.TributacaoISSQN,v.AliquotaISSQN,v.TipoRetencaoISSQN,v.PercentualTotalTributosSimplesNacional,
            n.MotivoCancelamentoCodigo,n.MotivoCancelamento,e.Chave,ISNULL(emp.TesteContato,0),e.NumeroNFSe
            FROM dbo.NFModeloServicoNacional n
            LEFT JOIN dbo.Empresas emp ON emp.EmpresaID=n.EmpresaID
            LEFT JOIN dbo.NFModeloServicoNacional_Prestador p ON p.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Tomador t ON t.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Servico s ON s.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Valores v ON v.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Envio e ON e.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID AND e.Situacao=N'Autorizada'
            WHERE n.NFModeloServicoNacionalID=@ID;
            """;
        var session=await OpenSessionAsync(ct);
        NfseDocument document;
        try{
        using var cmd=Command(session.Connection,sql,[P("@ID",noteId)]);
        // A missing note raises KeyNotFoundException; every later step assumes the row exists.
        using var r=await cmd.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))throw new KeyNotFoundException($"NFS-e Nacional {noteId} não encontrada.");
        // The ordinals follow the SELECT list position by position, so adding or moving a column
        // requires renumbering every later index. Null columns get defaults here: version "1.01",
        // series "1", service value 0 and ISS taxation "1". A stored ISS taxation byte such as 2
        // becomes the invariant string "2". TestCompany is false when the company row is missing,
        // through ISNULL.
        document=new NfseDocument{Id=r.GetInt64(0),Guid=r.GetGuid(1),CompanyId=r.GetInt32(2),Environment=r.GetByte(3),
            Version=S(r,4)??"1.01",IdDps=S(r,5),Series=S(r,6)??"1",Number=L(r,7),Competence=r.GetDateTime(8),IssuedAt=r.GetFieldValue<DateTimeOffset>(9),
            IssuerType=r.GetByte(10),IssuingCityCode=S(r,11)??"",IssuerDocument=S(r,12)??"",IssuerDocumentType=S(r,13),
            IssuerMunicipalRegistration=S(r,14)??"",IssuerTaxRegime=S(r,15)??"",SimpleNationalOption=I(r,16),
            SimpleNationalTaxRegime=I(r,17),RecipientDocument=S(r,18),RecipientDocumentType=S(r,19),RecipientName=S(r,20),
            RecipientMunicipalRegistration=S(r,21),RecipientPostalCode=S(r,22),RecipientCityCode=S(r,23),RecipientStreet=S(r,24),
            RecipientNumber=S(r,25),RecipientComplement=S(r,26),RecipientDistrict=S(r,27),RecipientPhone=S(r,28),RecipientEmail=S(r,29),
            ServiceCityCode=S(r,30)??"",NationalTaxCode=S(r,31)??"",MunicipalTaxCode=S(r,32),ServiceDescription=S(r,33)??"",
            NbsCode=S(r,34),ServiceValue=r.IsDBNull(35)?0:r.GetDecimal(35),IssTaxation=r.IsDBNull(36)?"1":Convert.ToString(r.GetByte(36),CultureInfo.InvariantCulture)!,
            IssRate=r.IsDBNull(37)?null:r.GetDecimal(37),IssRetentionType=I(r,38),SimpleNationalTotalTaxPercentage=r.IsDBNull(39)?null:r.GetDecimal(39),
            CancellationReasonCode=S(r,40),CancellationReason=S(r,41),AuthorizedKey=S(r,42),TestCompany=r.GetBoolean(43),
            AuthorizedNumber=L(r,44)
        };
        // The reader must be closed before the same connection runs further commands, because an
        // open SqlDataReader blocks other commands on that connection unless multiple active
        // result sets are enabled.
        r.Close();await LoadStructuredFieldsAsync(session.Connection,document,ct);
        // Each optional table holds at most one stored XML block per note. ExecuteScalar reads the
        // first row only. A missing row, NULL value or blank text leaves that key out of
        // OptionalBlocks, and malformed XML throws from ParseBlock.
        foreach(var(table,name)in OptionalTables)
        {
            var value=await ScalarOnConnectionAsync(session.Connection,
                $"SELECT XmlBloco FROM dbo.{table} WHERE NFModeloServicoNacionalID=@ID;",
                [P("@ID",noteId)],ct) as string;
            if(!string.IsNullOrWhiteSpace(value))document.OptionalBlocks[name]=ParseBlock(value);
        }
        // Item lines and referenced NFS-e keys are kept in Ordem order and wrapped as text-only
        // elements, not parsed as XML, under the element names xItemPed and refNFSe.
        var repeated=document.RepeatedBlocks;
        repeated["xItemPed"]=await ReadElementsAsync(session.Connection,
            "SELECT ItemPedido FROM dbo.NFModeloServicoNacional_Servico_ItensPedido WHERE NFModeloServicoNacionalID=@ID ORDER BY Ordem;",
            noteId,"xItemPed",false,ct);
        repeated=document.RepeatedBlocks;
        repeated["refNFSe"]=await ReadElementsAsync(session.Connection,
            "SELECT ChaveNFSe FROM dbo.NFModeloServicoNacional_IBSCBS_ReferenciasNFSe WHERE NFModeloServicoNacionalID=@ID ORDER BY Ordem;",
            noteId,"refNFSe",false,ct);
        }finally{await session.DisposeAsync();}
        return document;
    }

    /// <summary>
    /// Fills the remaining document fields by column name instead of by position. Each single-row
    /// child table, such as the work site, activity event, complementary information, base
    /// adjustment and the IBS/CBS group, is applied only when its row exists. The deduction
    /// documents and reimbursement documents are list tables and are appended in Ordem order.
    /// </summary>
    private async Task LoadStructuredFieldsAsync(SqlConnection connection,NfseDocument document,CancellationToken ct)
    {
        using(var command=Command(connection,
            """
            SELECT
            t.CodigoPais,t.EnderecoExteriorCodigoPostal,t.EnderecoExteriorCidade,t.EnderecoExteriorEstado,
            s.CodigoPaisPrestacao,s.CodigoInternoContribuinte,s.ModoPrestacao,s.VinculoPrestacao,
            v.ValorRecebido,v.DescontoIncondicionado,v.DescontoCondicionado,v.PaisResultado,v.TipoImunidade,
            v.SuspensaoExigibilidade,v.NumeroProcesso,v.BeneficioMunicipal,v.CSTPISCOFINS,v.TipoRetencaoPISCOFINS,v.BasePISCOFINS,
            v.AliquotaPIS,v.AliquotaCOFINS,v.ValorPIS,v.ValorCOFINS,v.RetencaoIR,v.RetencaoCSLL,v.RetencaoCP,
            v.IndicadorTotalTributos,v.TotalTributosFederais,v.TotalTributosEstaduais,v.TotalTributosMunicipais,
            v.PercentualTotalTributosFederais,v.PercentualTotalTributosEstaduais,v.PercentualTotalTributosMunicipais
            FROM dbo.NFModeloServicoNacional n
            LEFT JOIN dbo.NFModeloServicoNacional_Tomador t ON t.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Servico s ON s.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            LEFT JOIN dbo.NFModeloServicoNacional_Valores v ON v.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID
            WHERE n.NFModeloServicoNacionalID=@ID;
            """,[P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
        {
            // When no row is read, none of these fields are assigned and they keep their previous
            // values.
            if(await reader.ReadAsync(ct))
            {
                document.RecipientCountryCode=NamedString(reader,"CodigoPais");
                document.RecipientForeignPostalCode=NamedString(reader,"EnderecoExteriorCodigoPostal");
                document.RecipientForeignCity=NamedString(reader,"EnderecoExteriorCidade");
                document.RecipientForeignState=NamedString(reader,"EnderecoExteriorEstado");
                document.ServiceCountryCode=NamedString(reader,"CodigoPaisPrestacao");
                document.ServiceInternalCode=NamedString(reader,"CodigoInternoContribuinte");
                // The integer and decimal readers go through Convert, so a column stored as
                // tinyint, smallint or another numeric type still maps to the nullable field.
                document.ServiceMode=NamedInt(reader,"ModoPrestacao");
                document.ServiceLink=NamedInt(reader,"VinculoPrestacao");
                document.ReceivedValue=NamedDecimal(reader,"ValorRecebido");
                document.UnconditionalDiscount=NamedDecimal(reader,"DescontoIncondicionado");
                document.ConditionalDiscount=NamedDecimal(reader,"DescontoCondicionado");
                document.IssResultCountry=NamedString(reader,"PaisResultado");
                document.IssImmunityType=NamedInt(reader,"TipoImunidade");
                document.IssSuspensionType=NamedInt(reader,"SuspensaoExigibilidade");
                document.IssProcessNumber=NamedString(reader,"NumeroProcesso");
                document.IssBenefitNumber=NamedString(reader,"BeneficioMunicipal");
                document.PisCofinsCst=NamedString(reader,"CSTPISCOFINS");
                document.PisCofinsRetentionType=NamedInt(reader,"TipoRetencaoPISCOFINS");
                document.PisCofinsBase=NamedDecimal(reader,"BasePISCOFINS");
                document.PisRate=NamedDecimal(reader,"AliquotaPIS");
                document.CofinsRate=NamedDecimal(reader,"AliquotaCOFINS");
                document.PisValue=NamedDecimal(reader,"ValorPIS");
                document.CofinsValue=NamedDecimal(reader,"ValorCOFINS");
                document.IrRetention=NamedDecimal(reader,"RetencaoIR");
                document.CsllRetention=NamedDecimal(reader,"RetencaoCSLL");
                document.CpRetention=NamedDecimal(reader,"RetencaoCP");
                document.TotalTaxesIndicator=NamedInt(reader,"IndicadorTotalTributos");
                document.FederalTaxesTotal=NamedDecimal(reader,"TotalTributosFederais");
                document.StateTaxesTotal=NamedDecimal(reader,"TotalTributosEstaduais");
                document.MunicipalTaxesTotal=NamedDecimal(reader,"TotalTributosMunicipais");
                document.FederalTaxesPercentage=NamedDecimal(reader,"PercentualTotalTributosFederais");
                document.StateTaxesPercentage=NamedDecimal(reader,"PercentualTotalTributosEstaduais");
                document.MunicipalTaxesPercentage=NamedDecimal(reader,"PercentualTotalTributosMunicipais");
            }
        }

        // A work-site row sets Work. Its address object is created only when at least one of CEP,
        // city code or street is present. This query has no CodigoPais column; HasAddress still
        // works because NamedString returns null for absent columns.
        using(var command=Command(connection,
            """
            SELECT InscricaoImobiliariaFiscal,CodigoObra,CodigoCIB,CEP,CodigoMunicipio,Logradouro,Numero,Complemento,Bairro,XmlBloco
            FROM dbo.NFModeloServicoNacional_Servico_Obra WHERE NFModeloServicoNacionalID=@ID;
            """,[P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            if(await reader.ReadAsync(ct))
                document.Work=new Obra
                {
                    InscricaoImobiliariaFiscal=NamedString(reader,"InscricaoImobiliariaFiscal"),
                    CodigoObra=NamedString(reader,"CodigoObra"),
                    CodigoCIB=NamedString(reader,"CodigoCIB"),
                    XmlBloco=NamedString(reader,"XmlBloco"),
                    Endereco=HasAddress(reader)?new Endereco
                    {
                        CEP=NamedString(reader,"CEP"),
                        CodigoMunicipio=NamedString(reader,"CodigoMunicipio"),
                        Logradouro=NamedString(reader,"Logradouro"),
                        Numero=NamedString(reader,"Numero"),
                        Complemento=NamedString(reader,"Complemento"),
                        Bairro=NamedString(reader,"Bairro"),
                    }:null
                };

        // Missing name becomes an empty string and missing start or end dates become
        // default(DateTime), because the target fields are not nullable.
        using(var command=Command(connection,
            """
            SELECT Nome,DataInicio,DataFim,IdentificacaoEvento,CEP,CodigoMunicipio,CodigoPais,Logradouro,Numero,Complemento,Bairro,XmlBloco
            FROM dbo.NFModeloServicoNacional_Servico_AtividadeEvento WHERE NFModeloServicoNacionalID=@ID;
            """,[P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            if(await reader.ReadAsync(ct))
                document.ActivityEvent=new AtividadeEvento
                {
                    Nome=NamedString(reader,"Nome")??"",
                    DataInicio=NamedDate(reader,"DataInicio").GetValueOrDefault(),
                    DataFim=NamedDate(reader,"DataFim").GetValueOrDefault(),
                    IdentificacaoEvento=NamedString(reader,"IdentificacaoEvento"),
                    XmlBloco=NamedString(reader,"XmlBloco"),
                    Endereco=HasAddress(reader)?new Endereco
                    {
                        CodigoPais=NamedString(reader,"CodigoPais"),
                        CEP=NamedString(reader,"CEP"),
                        CodigoMunicipio=NamedString(reader,"CodigoMunicipio"),
                        Logradouro=NamedString(reader,"Logradouro"),
                        Numero=NamedString(reader,"Numero"),
                        Complemento=NamedString(reader,"Complemento"),
                        Bairro=NamedString(reader,"Bairro"),
                    }:null
                };

        // Only the first row is used; a note without complementary information keeps its
        // ComplementaryInformation value unchanged.
        using(var command=Command(connection,
            "SELECT DocumentoResponsabilidadeTecnica,DocumentoReferencia,NumeroPedido,InformacoesComplementares,XmlBloco FROM dbo.NFModeloServicoNacional_Servico_InformacoesComplementares WHERE NFModeloServicoNacionalID=@ID;",
            [P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            if(await reader.ReadAsync(ct))
                document.ComplementaryInformation=new InformacoesComplementares
                {
                    DocumentoResponsabilidadeTecnica=NamedString(reader,"DocumentoResponsabilidadeTecnica"),
                    DocumentoReferencia=NamedString(reader,"DocumentoReferencia"),
                    NumeroPedido=NamedString(reader,"NumeroPedido"),
                    Informacoes=NamedString(reader,"InformacoesComplementares"),
                    XmlBloco=NamedString(reader,"XmlBloco")
                };

        // Percent, value and the stored XML block of the base-calculation adjustment, set only
        // when the row exists.
        using(var command=Command(connection,
            "SELECT PercentualDeducaoReducao,ValorDeducaoReducao,XmlBloco FROM dbo.NFModeloServicoNacional_Valores_DeducaoReducao WHERE NFModeloServicoNacionalID=@ID;",
            [P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            if(await reader.ReadAsync(ct))document.DeductionReduction=new DeducaoReducao
            {
                Percentual=NamedDecimal(reader,"PercentualDeducaoReducao"),
                Valor=NamedDecimal(reader,"ValorDeducaoReducao"),
                XmlBloco=NamedString(reader,"XmlBloco")
            };

        // Appends every deduction document in Ordem order. Null order, deduction type, issue date
        // and amounts become 0 or default(DateTime). Null document type becomes an empty string.
        using(var command=Command(connection,
            """
            SELECT Ordem,TipoDocumento,ChaveNFSe,ChaveNFe,CodigoMunicipioNFSe,NumeroNFSeMunicipal,CodigoVerificacaoNFSe,NumeroNFS,ModeloNFS,SerieNFS,NumeroDocumento,TipoDeducaoReducao,DescricaoOutraDeducao,DataEmissao,TipoDocumentoFornecedor,DocumentoFornecedor,RazaoSocialFornecedor,ValorDocumento,ValorDeducao,XmlBloco
            FROM dbo.NFModeloServicoNacional_Valores_DocumentosDeducaoReducao WHERE NFModeloServicoNacionalID=@ID ORDER BY Ordem;
            """,[P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            while(await reader.ReadAsync(ct))
                document.DeductionDocuments.Add(new DocumentoDeducaoReducao
                {
                    Ordem=NamedInt(reader,"Ordem").GetValueOrDefault(),
                    TipoDocumento=NamedString(reader,"TipoDocumento")??"",
                    ChaveNFSe=NamedString(reader,"ChaveNFSe"),
                    ChaveNFe=NamedString(reader,"ChaveNFe"),
                    CodigoMunicipioNFSe=NamedString(reader,"CodigoMunicipioNFSe"),
                    NumeroNFSeMunicipal=NamedLong(reader,"NumeroNFSeMunicipal"),
                    CodigoVerificacaoNFSe=NamedString(reader,"CodigoVerificacaoNFSe"),
                    NumeroNFS=NamedLong(reader,"NumeroNFS"),
                    ModeloNFS=NamedString(reader,"ModeloNFS"),
                    SerieNFS=NamedString(reader,"SerieNFS"),
                    NumeroDocumento=NamedString(reader,"NumeroDocumento"),
                    TipoDeducaoReducao=NamedInt(reader,"TipoDeducaoReducao").GetValueOrDefault(),
                    DescricaoOutraDeducao=NamedString(reader,"DescricaoOutraDeducao"),
                    DataEmissao=NamedDate(reader,"DataEmissao").GetValueOrDefault(),
                    TipoDocumentoFornecedor=NamedString(reader,"TipoDocumentoFornecedor"),
                    DocumentoFornecedor=NamedString(reader,"DocumentoFornecedor"),
                    RazaoSocialFornecedor=NamedString(reader,"RazaoSocialFornecedor"),
                    ValorDocumento=NamedDecimal(reader,"ValorDocumento").GetValueOrDefault(),
                    ValorDeducao=NamedDecimal(reader,"ValorDeducao").GetValueOrDefault(),
                    XmlBloco=NamedString(reader,"XmlBloco")
                });

        using(var command=Command(connection,
            """
            SELECT Ordem,TipoDocumento,TipoChaveDFe,DescricaoTipoChaveDFe,ChaveDocumento,CodigoMunicipioDocumento,NumeroDocumento,DescricaoDocumento,DataEmissao,DataCompetencia,TipoReembolsoRepasseRessarcimento,DescricaoTipoReembolso,TipoDocumentoFornecedor,DocumentoFornecedor,RazaoSocialFornecedor,ValorDocumento,ValorReembolso
            FROM dbo.NFModeloServicoNacional_IBSCBS_DocumentosReembolso WHERE NFModeloServicoNacionalID=@ID ORDER BY Ordem;
            """,[P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            while(await reader.ReadAsync(ct))
                document.ReimbursementDocuments.Add(new global::NFModeloServicoNacional_lib.DPS.IBSCBS.DocumentoReembolso
                {
                    // Order, reimbursement type, dates and ValorReembolso fall back to zero or
                    // default values, while TipoChaveDFe and ValorDocumento stay nullable.
                    Ordem=NamedInt(reader,"Ordem").GetValueOrDefault(),
                    TipoDocumento=NamedString(reader,"TipoDocumento")??"",
                    TipoChaveDFe=NamedInt(reader,"TipoChaveDFe"),
                    DescricaoTipoChaveDFe=NamedString(reader,"DescricaoTipoChaveDFe"),
                    ChaveDocumento=NamedString(reader,"ChaveDocumento"),
                    CodigoMunicipioDocumento=NamedString(reader,"CodigoMunicipioDocumento"),
                    NumeroDocumento=NamedString(reader,"NumeroDocumento"),
                    DescricaoDocumento=NamedString(reader,"DescricaoDocumento"),
                    DataEmissao=NamedDate(reader,"DataEmissao").GetValueOrDefault(),
                    DataCompetencia=NamedDate(reader,"DataCompetencia").GetValueOrDefault(),
                    TipoReembolsoRepasseRessarcimento=NamedInt(reader,"TipoReembolsoRepasseRessarcimento").GetValueOrDefault(),
                    DescricaoTipoReembolso=NamedString(reader,"DescricaoTipoReembolso"),
                    TipoDocumentoFornecedor=NamedString(reader,"TipoDocumentoFornecedor"),
                    DocumentoFornecedor=NamedString(reader,"DocumentoFornecedor"),
                    RazaoSocialFornecedor=NamedString(reader,"RazaoSocialFornecedor"),
                    ValorDocumento=NamedDecimal(reader,"ValorDocumento"),
                    ValorReembolso=NamedDecimal(reader,"ValorReembolso").GetValueOrDefault()
                });

        using(var command=Command(connection,
            "SELECT FinalidadeNFSe,IndicadorFinal,CodigoIndicadorOperacao,TipoOperacao,TipoEnteGovernamental,IndicadorDestinatario,CST,CodigoClassificacaoTributaria,CodigoCreditoPresumido,CSTTributacaoRegular,CodigoClassificacaoTributariaRegular,PercentualDiferimentoIBSUF,PercentualDiferimentoIBSMunicipio,PercentualDiferimentoCBS,BaseCalculo,AliquotaIBSUF,ValorIBSUF,AliquotaIBSMunicipio,ValorIBSMunicipio,AliquotaCBS,ValorCBS,XmlBloco FROM dbo.NFModeloServicoNacional_IBSCBS WHERE NFModeloServicoNacionalID=@ID;",
            [P("@ID",document.Id)]))
        using(var reader=await command.ExecuteReaderAsync(ct))
            if(await reader.ReadAsync(ct))document.IbsCbs=new global::NFModeloServicoNacional_lib.DPS.IBSCBS.IBSCBS
            {
                // Only FinalidadeNFSe, IndicadorDestinatario and CodigoIndicadorOperacao receive
                // defaults when null; every other IBS/CBS field keeps NULL as null.
                FinalidadeNFSe=NamedInt(reader,"FinalidadeNFSe").GetValueOrDefault(),
                IndicadorFinal=NamedInt(reader,"IndicadorFinal"),
                CodigoIndicadorOperacao=NamedString(reader,"CodigoIndicadorOperacao")??"",
                TipoOperacao=NamedInt(reader,"TipoOperacao"),
                TipoEnteGovernamental=NamedInt(reader,"TipoEnteGovernamental"),
                IndicadorDestinatario=NamedInt(reader,"IndicadorDestinatario").GetValueOrDefault(),
                CST=NamedString(reader,"CST"),
                CodigoClassificacaoTributaria=NamedString(reader,"CodigoClassificacaoTributaria"),
                CodigoCreditoPresumido=NamedString(reader,"CodigoCreditoPresumido"),
                CSTTributacaoRegular=NamedString(reader,"CSTTributacaoRegular"),
                CodigoClassificacaoTributariaRegular=NamedString(reader,"CodigoClassificacaoTributariaRegular"),
                PercentualDiferimentoIBSUF=NamedDecimal(reader,"PercentualDiferimentoIBSUF"),
                PercentualDiferimentoIBSMunicipio=NamedDecimal(reader,"PercentualDiferimentoIBSMunicipio"),
                PercentualDiferimentoCBS=NamedDecimal(reader,"PercentualDiferimentoCBS"),
                BaseCalculo=NamedDecimal(reader,"BaseCalculo"),
                AliquotaIBSUF=NamedDecimal(reader,"AliquotaIBSUF"),
                ValorIBSUF=NamedDecimal(reader,"ValorIBSUF"),
                AliquotaIBSMunicipio=NamedDecimal(reader,"AliquotaIBSMunicipio"),
                ValorIBSMunicipio=NamedDecimal(reader,"ValorIBSMunicipio"),
                AliquotaCBS=NamedDecimal(reader,"AliquotaCBS"),
                ValorCBS=NamedDecimal(reader,"ValorCBS"),
                XmlBloco=NamedString(reader,"XmlBloco")
            };
    }

    /// <summary>
    /// True when any address column has a value. The check goes through NamedString so it can be
    /// used on result sets that lack one of these columns.
    /// </summary>
    private static bool HasAddress(SqlDataReader reader)
        => NamedString(reader,"CEP")!=null||NamedString(reader,"CodigoMunicipio")!=null
            ||NamedString(reader,"Logradouro")!=null||NamedString(reader,"CodigoPais")!=null;

    /// <summary>
    /// Finds the column by a linear, case-insensitive name search. A column that is absent or NULL
    /// returns null instead of throwing. Non-string values are turned into text through
    /// Convert.ToString, so a numeric 42 becomes "42".
    /// </summary>
    private static string? NamedString(SqlDataReader reader,string name)
    {
        var ordinal=-1;
        for(var i=0;i<reader.FieldCount;i++)
            if(string.Equals(reader.GetName(i),name,StringComparison.OrdinalIgnoreCase))
            {
                ordinal=i;
                break;
            }
        return ordinal>=0&&!reader.IsDBNull(ordinal)?Convert.ToString(reader.GetValue(ordinal)):null;
    }
    /// <summary>
    /// Unlike NamedString, GetOrdinal throws when the column is absent. A value that does not fit
    /// in an int makes Convert.ToInt32 throw OverflowException.
    /// </summary>
    private static int? NamedInt(SqlDataReader reader,string name)
    {
        var ordinal=reader.GetOrdinal(name);return reader.IsDBNull(ordinal)?null:Convert.ToInt32(reader.GetValue(ordinal));
    }
    /// <summary>
    /// Absent columns throw from GetOrdinal, and NULL returns null.
    /// </summary>
    private static decimal? NamedDecimal(SqlDataReader reader,string name)
    {
        var ordinal=reader.GetOrdinal(name);return reader.IsDBNull(ordinal)?null:Convert.ToDecimal(reader.GetValue(ordinal));
    }
    /// <summary>
    /// Same lookup rules as NamedInt, for 64-bit values.
    /// </summary>
    private static long? NamedLong(SqlDataReader reader,string name)
    {
        var ordinal=reader.GetOrdinal(name);return reader.IsDBNull(ordinal)?null:Convert.ToInt64(reader.GetValue(ordinal));
    }
    /// <summary>
    /// Same lookup rules; a NULL date returns null, and callers decide whether to keep it null or
    /// use default(DateTime).
    /// </summary>
    private static DateTime? NamedDate(SqlDataReader reader,string name)
    {
        var ordinal=reader.GetOrdinal(name);return reader.IsDBNull(ordinal)?null:Convert.ToDateTime(reader.GetValue(ordinal));
    }
    /// <summary>
    /// Parses one stored XML block and returns its root element. A document with a DOCTYPE throws
    /// XmlException because DTD processing is prohibited, and with no resolver no external resource
    /// is fetched.
    /// </summary>
    private static XElement ParseBlock(string xml)
    {
        using var textReader=new StringReader(xml);
        var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};
        using var xmlReader=XmlReader.Create(textReader,settings);
        return XElement.Load(xmlReader);
    }

    /// <summary>
    /// Reads the first column of each row as a string; a NULL value makes GetString throw. With
    /// parseXml false, each value becomes the text of an element named elementName in the fixed
    /// NFS-e namespace. With parseXml true, the text is parsed by ParseBlock.
    /// </summary>
    private async Task<IReadOnlyList<XElement>> ReadElementsAsync(SqlConnection c,string sql,long id,
        string elementName,bool parseXml,CancellationToken ct)
    {
        using var cmd=Command(c,sql,[P("@ID",id)]);using var r=await cmd.ExecuteReaderAsync(ct);
        var result=new List<XElement>();XNamespace ns="http://www.sped.fazenda.gov.br/nfse";
        while(await r.ReadAsync(ct))
        {
            var value=r.GetString(0);result.Add(parseXml?ParseBlock(value):new XElement(ns+elementName,value));
        }
        return result;
    }

    /// <summary>
    /// Gets the DPS number and IdDps from the numbering stored procedure and writes them into the
    /// document. When both are already present nothing is called, so a document that already holds
    /// a number keeps it across calls.
    /// </summary>
    public async Task ReserveNumberAsync(NfseDocument d,CancellationToken ct=default)
    {
        if(d.Number.HasValue&&!string.IsNullOrWhiteSpace(d.IdDps))return;
        var session=await OpenSessionAsync(ct);
        try
        {
            using var command=Command(session.Connection,"dbo.up_resNFModeloServicoNacional_Numeracao",
                [P("@NFModeloServicoNacionalID",d.Id),P("@EmpresaID",d.CompanyId)]);
            // The procedure must return a row with the number as bigint in column 0 and IdDps as a
            // string in column 1; no row raises InvalidOperationException.
            command.CommandType=CommandType.StoredProcedure;
            using var reader=await command.ExecuteReaderAsync(ct);
            if(!await reader.ReadAsync(ct))
                throw new InvalidOperationException("A reserva da numeração da DPS não retornou o número gerado.");
            d.Number=reader.GetInt64(0);
            d.IdDps=reader.GetString(1);
        }
        finally{await session.DisposeAsync();}
    }

    /// <summary>
    /// Returns the newest active send attempt, by highest ID, for the note in one environment, or
    /// null when none is active. Signed XML, JSON, hash and status must be non-null, because
    /// GetString throws on NULL; raw response and key may be null.
    /// </summary>
    public async Task<NfseAttempt?> GetActiveAttemptAsync(long noteId,int environment,CancellationToken ct=default)
    {
        await using var session=await OpenSessionAsync(ct);
        using var cmd=Command(session.Connection,
            "SELECT TOP(1) NFModeloServicoNacionalTentativaEnvioID,XmlAssinado,JsonCompactado,HashSHA256,Situacao,RespostaBruta,Chave FROM dbo.NFModeloServicoNacional_TentativaEnvio "
            +"WHERE NFModeloServicoNacionalID=@ID AND Ambiente=@Ambiente AND Ativa=1 ORDER BY NFModeloServicoNacionalTentativaEnvioID DESC;",
            [P("@ID",noteId),P("@Ambiente",environment)]);
        using var r=await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct)
            ?new NfseAttempt(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),S(r,5),S(r,6)):null;
    }

    /// <summary>
    /// Inserts a new active attempt in the Preparada state and returns it with the generated ID
    /// from OUTPUT, the given payloads, and null raw response and key. The origin is stored in the
    /// row but not carried in the returned object.
    /// </summary>
    public async Task<NfseAttempt> CreateAttemptAsync(NfseDocument d,string xml,string json,string hash,string origin,CancellationToken ct=default)
        =>new(Convert.ToInt64(await ScalarAsync("""
            INSERT dbo.NFModeloServicoNacional_TentativaEnvio(NFModeloServicoNacionalID,Ambiente,XmlAssinado,JsonCompactado,HashSHA256,Origem,Situacao,Ativa,DataCadastro,DataAlteracao)
            OUTPUT inserted.NFModeloServicoNacionalTentativaEnvioID VALUES(@ID,@Ambiente,@Xml,@Json,@Hash,@Origem,N'Preparada',1,SYSUTCDATETIME(),SYSUTCDATETIME());
            """,[P("@ID",d.Id),P("@Ambiente",d.Environment),P("@Xml",xml),P("@Json",json),P("@Hash",hash),P("@Origem",origin)],ct)),xml,json,hash,"Preparada",null,null);

    /// <summary>
    /// Records a transport result on an attempt. Only the status text 'Rejected' deactivates the
    /// attempt and stamps DataFinalizacao; any other status keeps Ativa and DataFinalizacao as they
    /// are. DataEnvio is set on the first update only, through COALESCE.
    /// </summary>
    public Task UpdateAttemptAsync(long id,string status,int? http,string? raw,string? key,string? error,CancellationToken ct=default)
        =>NonQueryAsync("UPDATE dbo.NFModeloServicoNacional_TentativaEnvio SET Situacao=@Situacao,Ativa=CASE WHEN @Situacao=N'Rejected' THEN 0 ELSE Ativa END,HttpStatus=@Http,RespostaBruta=@Resposta,Chave=@Chave,Erro=@Erro,DataEnvio=COALESCE(DataEnvio,SYSUTCDATETIME()),DataFinalizacao=CASE WHEN @Situacao=N'Rejected' THEN SYSUTCDATETIME() ELSE DataFinalizacao END,DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalTentativaEnvioID=@ID;",
            [P("@Situacao",status),P("@Http",http),P("@Resposta",raw),P("@Chave",key),P("@Erro",error),P("@ID",id)],ct);

    /// <summary>
    /// Applies an authorization in one serializable transaction, or in the bound transaction when
    /// called from WithClaimAsync. It upserts the Envio row, runs the authorized-data procedure,
    /// marks the note sent and no longer in error or in processing, and closes the attempt as
    /// authorized. UPDLOCK with HOLDLOCK on the existence check keeps two concurrent completions
    /// from both taking the INSERT branch.
    /// </summary>
    public Task CompleteSendAsync(NfseDocument d,NfseAttempt attempt,NfseTransportResult result,CancellationToken ct=default)
        => InTransactionAsync(async store=>{await store.NonQueryAsync(
            "IF EXISTS(SELECT 1 FROM dbo.NFModeloServicoNacional_Envio WITH(UPDLOCK,HOLDLOCK) WHERE NFModeloServicoNacionalID=@ID)\r\n"
            +"UPDATE dbo.NFModeloServicoNacional_Envio SET NumeroNFSe=@NumeroNFSe,Chave=@Chave,XmlFinal=@Xml,RespostaBruta=@Resposta,Situacao=N'Autorizada',DataAutorizacao=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalID=@ID;\r\n"
            +"ELSE INSERT dbo.NFModeloServicoNacional_Envio(NFModeloServicoNacionalID,NumeroNFSe,Chave,XmlFinal,RespostaBruta,Situacao,DataAutorizacao,DataCadastro,DataAlteracao) VALUES(@ID,@NumeroNFSe,@Chave,@Xml,@Resposta,N'Autorizada',SYSUTCDATETIME(),SYSUTCDATETIME(),SYSUTCDATETIME());\r\n"
            +"EXEC dbo.up_updNFModeloServicoNacional_DadosAutorizados @ID;\r\n"
            +"UPDATE dbo.NFModeloServicoNacional SET Enviada=1,ComErro=0,EmProcessamento=0,DataProcessamentoFim=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalID=@ID;\r\n"
            +"UPDATE dbo.NFModeloServicoNacional_TentativaEnvio SET Situacao=N'Autorizada',Ativa=0,HttpStatus=@Http,RespostaBruta=@Resposta,Chave=@Chave,DataFinalizacao=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalTentativaEnvioID=@TentativaID;",
            [P("@ID",d.Id),P("@TentativaID",attempt.Id),P("@NumeroNFSe",result.Number),P("@Chave",result.Key),P("@Xml",result.FinalXml),P("@Resposta",result.RawResponse),P("@Http",result.HttpStatus)],ct);},ct);

    /// <summary>Stores a cancellation SEFIN already confirmed as an ordinary cancellation attempt.</summary>
    public Task<long> CreateRecoveredCancellationAsync(NfseDocument document, string signedXml, string requestJson, string eventId, string hash, NfseTransportResult evidence, CancellationToken cancellationToken = default)
        => CreateCancellationAsync(document, signedXml, requestJson, eventId, hash, cancellationToken);
    /// <summary>
    /// Returns the cancellation row ID for the note and event ID, creating the row only when none
    /// exists. A row that is inactive and Rejected is first reset to an active Preparado state with
    /// the new payloads and cleared response fields. Any other existing row is returned unchanged,
    /// so its stored XML, JSON and hash are not replaced.
    /// </summary>
    public async Task<long> CreateCancellationAsync(NfseDocument d,string xml,string json,string eventId,string hash,CancellationToken ct=default)
        => Convert.ToInt64(await ScalarAsync("""
            UPDATE dbo.NFModeloServicoNacional_Cancelamento
            SET PedidoXmlAssinado=@Xml,JsonCompactado=@Json,HashSHA256=@Hash,Situacao=N'Preparado',Ativa=1,
                RespostaBruta=NULL,HttpStatus=NULL,Erro=NULL,DataEnvio=NULL,DataFinalizacao=NULL,DataAlteracao=SYSUTCDATETIME()
            WHERE NFModeloServicoNacionalID=@ID AND EventoID=@EventoID AND Ativa=0 AND Situacao=N'Rejected';
            IF EXISTS(SELECT 1 FROM dbo.NFModeloServicoNacional_Cancelamento WHERE NFModeloServicoNacionalID=@ID AND EventoID=@EventoID)
            SELECT NFModeloServicoNacionalCancelamentoID FROM dbo.NFModeloServicoNacional_Cancelamento WHERE NFModeloServicoNacionalID=@ID AND EventoID=@EventoID;
            ELSE INSERT dbo.NFModeloServicoNacional_Cancelamento(NFModeloServicoNacionalID,PedidoXmlAssinado,JsonCompactado,EventoID,HashSHA256,Situacao,Ativa,DataCadastro,DataAlteracao) OUTPUT inserted.NFModeloServicoNacionalCancelamentoID VALUES(@ID,@Xml,@Json,@EventoID,@Hash,N'Preparado',1,SYSUTCDATETIME(),SYSUTCDATETIME());
            """,[P("@ID",d.Id),P("@Xml",xml),P("@Json",json),P("@EventoID",eventId),P("@Hash",hash)],ct));

    /// <summary>
    /// Returns the newest active cancellation, by highest ID, or null when none is active. Every
    /// column except the raw response must be non-null, because GetString throws on NULL.
    /// </summary>
    public async Task<NfseCancellationAttempt?> GetActiveCancellationAsync(long noteId,CancellationToken ct=default)
    {
        await using var session=await OpenSessionAsync(ct);
        using var cmd=Command(session.Connection,
            "SELECT TOP(1) NFModeloServicoNacionalCancelamentoID,PedidoXmlAssinado,JsonCompactado,EventoID,HashSHA256,Situacao,RespostaBruta FROM dbo.NFModeloServicoNacional_Cancelamento "
            +"WHERE NFModeloServicoNacionalID=@ID AND Ativa=1 ORDER BY NFModeloServicoNacionalCancelamentoID DESC;",[P("@ID",noteId)]);
        using var r=await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct)?new NfseCancellationAttempt(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),S(r,6)):null;
    }

    /// <summary>
    /// Same rules as UpdateAttemptAsync: only 'Rejected' deactivates the row and stamps
    /// DataFinalizacao, and DataEnvio keeps its first value.
    /// </summary>
    public Task UpdateCancellationAsync(long id,string status,int? http,string? raw,string? error,CancellationToken ct=default)
        =>NonQueryAsync("UPDATE dbo.NFModeloServicoNacional_Cancelamento SET Situacao=@Situacao,Ativa=CASE WHEN @Situacao=N'Rejected' THEN 0 ELSE Ativa END,HttpStatus=@Http,RespostaBruta=@Resposta,Erro=@Erro,DataEnvio=COALESCE(DataEnvio,SYSUTCDATETIME()),DataFinalizacao=CASE WHEN @Situacao=N'Rejected' THEN SYSUTCDATETIME() ELSE DataFinalizacao END,DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalCancelamentoID=@ID;",
            [P("@Situacao",status),P("@Http",http),P("@Resposta",raw),P("@Erro",error),P("@ID",id)],ct);

    /// <summary>
    /// Closes the cancellation as Cancelado with the final event XML and marks the note cancelled,
    /// clears Cancelar and releases processing. Both updates commit together or not at all, in a
    /// new serializable transaction or in the bound one.
    /// </summary>
    public Task CompleteCancellationAsync(NfseDocument d,long cancellationId,NfseTransportResult result,CancellationToken ct=default)
        => InTransactionAsync(async store=>{await store.NonQueryAsync(
            "UPDATE dbo.NFModeloServicoNacional_Cancelamento SET RespostaBruta=@Resposta,XmlFinalEvento=@Xml,HttpStatus=@Http,Situacao=N'Cancelado',Ativa=0,DataFinalizacao=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalCancelamentoID=@CancelamentoID;\r\n"
            +"UPDATE dbo.NFModeloServicoNacional SET Cancelada=1,Cancelar=0,EmProcessamento=0,DataProcessamentoFim=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalID=@ID;",
            [P("@Resposta",result.RawResponse),P("@Xml",result.FinalXml),P("@Http",result.HttpStatus),P("@CancelamentoID",cancellationId),P("@ID",d.Id)],ct);},ct);

    public Task FailAsync(long id,NfseOperation op,string message,bool conclusive,CancellationToken ct=default)
        =>NonQueryAsync("UPDATE dbo.NFModeloServicoNacional SET ComErro=CASE WHEN @Conclusivo=1 AND @Operacao=N'Send' THEN 1 ELSE ComErro END,Cancelar=CASE WHEN @Conclusivo=1 AND @Operacao=N'Cancel' THEN 0 ELSE Cancelar END,EmProcessamento=0,DataProcessamentoFim=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME() WHERE NFModeloServicoNacionalID=@ID;\r\nINSERT dbo.NFModeloServicoNacional_Erros(NFModeloServicoNacionalID,Operacao,Mensagem,Conclusivo,DataCadastro) VALUES(@ID,@Operacao,@Mensagem,@Conclusivo,SYSUTCDATETIME());",
            [P("@ID",id),P("@Operacao",op.ToString()),P("@Mensagem",message),P("@Conclusivo",conclusive)],ct);

    /// <summary>
    /// Appends an alert row; a null attemptId is stored as NULL through P.
    /// </summary>
    public Task AddAlertAsync(long id,long? attemptId,NfseOperation op,string code,string message,CancellationToken ct=default)
        =>NonQueryAsync("INSERT dbo.NFModeloServicoNacional_Alertas(NFModeloServicoNacionalID,NFModeloServicoNacionalTentativaEnvioID,Operacao,Codigo,Mensagem,DataCadastro) VALUES(@ID,@TentativaID,@Operacao,@Codigo,@Mensagem,SYSUTCDATETIME());",
            [P("@ID",id),P("@TentativaID",attemptId),P("@Operacao",op.ToString()),P("@Codigo",code),P("@Mensagem",message)],ct);
    /// <summary>
    /// Releases processing by note ID alone. Unlike the claim-token overload, it does not check the
    /// start time or the current flag.
    /// </summary>
    public Task ReleaseClaimAsync(long id,CancellationToken ct=default)=>NonQueryAsync("UPDATE dbo.NFModeloServicoNacional SET EmProcessamento=0,DataProcessamentoFim=SYSUTCDATETIME() WHERE NFModeloServicoNacionalID=@ID;",[P("@ID",id)],ct);
    /// <summary>
    /// Returns the Certificado column of the company's most recent certificate configuration row,
    /// by highest ID. When there is no row or the value is NULL, it throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<string> GetCertificateSubjectAsync(int companyId,CancellationToken ct=default)
        =>(await ScalarAsync("SELECT TOP(1) Certificado FROM dbo.ConfiguracoesCertificado WHERE EmpresaID=@EmpresaID ORDER BY ConfiguracaoCertificadoID DESC;",[P("@EmpresaID",companyId)],ct) is {} value and not DBNull?Convert.ToString(value):null)
            ??throw new InvalidOperationException("Certificado não configurado.");

    /// <summary>
    /// Keeps only ASCII letters and digits in upper case and accepts only 11 or 14 characters.
    /// Example: "123.456.789-01" becomes "12345678901", and a 12-character result throws
    /// InvalidDataException.
    /// </summary>
    private static string NormalizeFederalId(string value)
    {
        var normalized=new string(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return normalized.Length is 11 or 14?normalized:throw new InvalidDataException("CPF/CNPJ do emitente inválido.");
    }

    /// <summary>
    /// Positional nullable readers used by LoadAsync and the attempt readers; S requires the column
    /// to actually hold a string.
    /// </summary>
    private static string? S(SqlDataReader r,int i)=>r.IsDBNull(i)?null:r.GetString(i);
    private static long? L(SqlDataReader r,int i)=>r.IsDBNull(i)?null:r.GetInt64(i);
    private static int? I(SqlDataReader r,int i)=>r.IsDBNull(i)?null:Convert.ToInt32(r.GetValue(i));
    /// <summary>
    /// C# null becomes DBNull so nullable arguments reach SQL as NULL; the SQL type is inferred
    /// from the value.
    /// </summary>
    private static SqlParameter P(string name,object? value)=>new(name,value??DBNull.Value);
    /// <summary>
    /// Every command gets the store's transaction, which is null outside one, and a 30-second
    /// timeout. The connection passed in must be the transaction's own connection when the store is
    /// bound, which OpenSessionAsync provides.
    /// </summary>
    private SqlCommand Command(SqlConnection c,string sql,IEnumerable<SqlParameter> ps)
        {var cmd=new SqlCommand(sql,c,_transaction){CommandTimeout=30};cmd.Parameters.AddRange([.. ps]);return cmd;}
    /// <summary>
    /// Returns the first column of the first row: null when no row is returned, DBNull when the
    /// value is NULL.
    /// </summary>
    private async Task<object?> ScalarAsync(string sql,IEnumerable<SqlParameter> ps,CancellationToken ct)
    {
        var session=await OpenSessionAsync(ct);
        try{return await ScalarOnConnectionAsync(session.Connection,sql,ps,ct);}
        finally{await session.DisposeAsync();}
    }
    private async Task<object?> ScalarOnConnectionAsync(SqlConnection c,string sql,IEnumerable<SqlParameter> ps,CancellationToken ct)
    {
        using var cmd=Command(c,sql,ps);
        return await cmd.ExecuteScalarAsync(ct);
    }
    /// <summary>
    /// Runs a batch that can hold several statements; the affected row count is discarded.
    /// </summary>
    private async Task NonQueryAsync(string sql,IEnumerable<SqlParameter> ps,CancellationToken ct)
    {
        var session=await OpenSessionAsync(ct);
        try{using var cmd=Command(session.Connection,sql,ps);await cmd.ExecuteNonQueryAsync(ct);}
        finally{await session.DisposeAsync();}
    }
    /// <summary>
    /// Maps every row of the first result set in order; an empty result gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<T>> ReadListAsync<T>(string sql,IEnumerable<SqlParameter> ps,Func<SqlDataReader,T> map,CancellationToken ct)
    {
        var session=await OpenSessionAsync(ct);
        try
        {
            using var cmd=Command(session.Connection,sql,ps);using var r=await cmd.ExecuteReaderAsync(ct);var result=new List<T>();
            while(await r.ReadAsync(ct))result.Add(map(r));
            return result;
        }
        finally{await session.DisposeAsync();}
    }
    /// <summary>
    /// A store that is already bound runs the action in its existing transaction and leaves the
    /// commit to the transaction's owner. Otherwise the method opens a serializable transaction on
    /// a fresh connection and commits it after the action. If the action throws, disposing the
    /// transaction rolls it back.
    /// </summary>
    private async Task InTransactionAsync(Func<NfseProcessingStore,Task> action,CancellationToken ct)
    {
        if(_transaction!=null)
        {
            await action(this);
            return;
        }
        var session=await OpenSessionAsync(ct);
        try
        {
            using var tx=session.Connection.BeginTransaction(IsolationLevel.Serializable);
            await action(new(_connectionString,tx));
            tx.Commit();
        }
        finally{await session.DisposeAsync();}
    }

    /// <summary>
    /// A bound store reuses the transaction's connection without owning it. Otherwise a new
    /// connection is opened and owned by the returned session, and it is disposed at once if
    /// opening fails.
    /// </summary>
    private async ValueTask<ConnectionSession> OpenSessionAsync(CancellationToken ct)
    {
        var transaction=_transaction?.Connection;
        if(transaction!=null)return new(transaction,false);
        var connection=new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync(ct);
            return new(connection,true);
        }
        catch{connection.Dispose();throw;}
    }

    /// <summary>
    /// Disposing closes the connection only when this session opened it, so the connection of a
    /// transaction-bound store stays usable for the transaction's owner.
    /// </summary>
    private readonly record struct ConnectionSession(SqlConnection Connection,bool OwnsConnection)
        : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
            {if(OwnsConnection)Connection.Dispose();return default;}
    }

    /// <summary>
    /// Thirteen tables whose XmlBloco column LoadAsync reads by note ID and stores in
    /// OptionalBlocks under the paired short name. Each table listed here must have both columns.
    /// </summary>
    private static readonly (string Table,string Name)[] OptionalTables=
    [
        ("NFModeloServicoNacional_Substituicao","subst"),
        ("NFModeloServicoNacional_Prestador","prest"),
        ("NFModeloServicoNacional_Tomador","toma"),
        ("NFModeloServicoNacional_Intermediario","interm"),
        ("NFModeloServicoNacional_Servico","serv"),
        ("NFModeloServicoNacional_Valores","valores"),
        ("NFModeloServicoNacional_Servico_Obra","obra"),
        ("NFModeloServicoNacional_Servico_AtividadeEvento","atvEvento"),
        ("NFModeloServicoNacional_Servico_InformacoesComplementares","infoCompl"),
        ("NFModeloServicoNacional_Valores_DeducaoReducao","vAjusteBC"),
        ("NFModeloServicoNacional_IBSCBS","IBSCBS"),
        ("NFModeloServicoNacional_IBSCBS_Destinatario","IBSCBS_dest"),
        ("NFModeloServicoNacional_IBSCBS_Imovel","IBSCBS_imovel")
    ];
}
