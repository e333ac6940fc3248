/*
 * Persists and coordinates national NFS-e (DPS) emission in SQL Server for three adapter modes
 * chosen at construction: scheduled monthly rows, screen-issued rows, and cancellations. A worker
 * discovers row ids, claims one by setting EmProcessamento with a start time (a lease that any
 * claim query treats as expired after 15 minutes), loads the document, reserves a number that
 * freezes a JSON snapshot, records the request attempt before network I/O, then updates it and
 * completes, fails or releases the claim. Every method opens its own connection. Multi-step writes
 * run in Serializable transactions with XACT_ABORT, so a THROW inside a script rolls back
 * everything that script did.
 */
using System.Data; using System.Data.Common; using System.Data.SqlClient; using System.Globalization; using System.Net; using System.Runtime.CompilerServices; using System.Text.Json; using System.Xml.Linq; using NFModeloServicoNacional_lib.DPS; using NFModeloServicoNacional_lib.DPS.IBSCBS; using SyriVia; using SyriVia.Classes.AcessoDados.Cadastros; using SyriVia.Classes.Funcoes; using SyriVia.Services.Billet;
using Services = SyriVia.Services;

namespace NFModeloServicoNacional_lib;

/// <summary>Persists Nacional monthly billing without emitting DPS inside a database transaction.</summary>
public sealed class NationalMonthlyStore : INfseProcessingStore, INfseWorkflowStore
{
    /// <summary>Lock scoped by provider, environment, series and ownership so providers never share Number+Series.</summary>
    internal const string NumberLockSql = @"
DECLARE @LockResult int;
DECLARE @Resource nvarchar(255)=CONCAT(N'NFSeNacional_Numero_',@Prestador,N'_',@Ambiente,N'_',@Serie);
EXEC @LockResult=sys.sp_getapplock @Resource=@Resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=30000;
IF @LockResult<0 THROW 51105,N'Não foi possível reservar a sequência Nacional.',1;";
    /// <summary>Reserves from the durable remessa row plus legacy columns during monthly-only transition.</summary>
    internal const string NumberSql = @"
DECLARE @Max bigint=0,@LegacyMax bigint=0;
IF @PreservarNumero>0 AND (
 EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID<>@ID AND PadraoEmissao='DPS'
 AND TipoAmbiente=@Ambiente AND SerieRPS=@Serie AND NumeroRPS=@PreservarNumero
 AND REPLACE(REPLACE(REPLACE(CPFCNPJPrestador,'.',''),'/',''),'-','')=@Prestador)
 OR EXISTS(SELECT 1 FROM dbo.NFModeloServicoNacional WITH(UPDLOCK,HOLDLOCK) WHERE EmitenteDocumento=@Prestador AND Ambiente=@Ambiente AND RIGHT('00000'+Serie,5)=@Serie AND Numero=@PreservarNumero))
 THROW 51115,N'Numeração DPS já utilizada por outro documento: concilie antes de enviar.',1;
IF OBJECT_ID(N'dbo.ConfiguracoesNFModeloServicoNacional',N'U') IS NOT NULL
 SELECT @Max=CASE WHEN ISNULL(MAX(ProximoNumero),1)-1>@Max THEN MAX(ProximoNumero)-1 ELSE @Max END
 FROM dbo.ConfiguracoesNFModeloServicoNacional
 WHERE EmpresaID=@EmpresaID AND TipoAmbiente=@Ambiente AND RIGHT('00000'+Serie,5)=@Serie;
DECLARE @MonthlyMax bigint;
SELECT @MonthlyMax=ISNULL(MAX(NumeroRPS),0) FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK)
WHERE PadraoEmissao='DPS' AND TipoAmbiente=@Ambiente AND SerieRPS=@Serie
 AND REPLACE(REPLACE(REPLACE(CPFCNPJPrestador,'.',''),'/',''),'-','')=@Prestador;
IF @MonthlyMax>@Max SET @Max=@MonthlyMax;
IF OBJECT_ID(N'dbo.NFModeloServicoNacional',N'U') IS NOT NULL
 SELECT @Max=CASE WHEN ISNULL(MAX(Numero),0)>@Max THEN MAX(Numero) ELSE @Max END
 FROM dbo.NFModeloServicoNacional WITH(UPDLOCK,HOLDLOCK)
 WHERE EmitenteDocumento=@Prestador AND Ambiente=@Ambiente AND RIGHT('00000'+Serie,5)=@Serie;
";
    /// <summary>Closes the remessa and active attempt together only after contractual authorization evidence exists.</summary>
    internal const string CompleteSql = @"
IF NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS')
 THROW 51107,N'Remessa Nacional não encontrada ao finalizar.',1;
IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WHERE NFSeCampinas_RPSRemessaID=@ID AND (CodigoVerificacao<>@Chave OR NumeroNFe<>@Numero))
 THROW 51111,N'Existe outra autorização preservada para esta remessa.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID)
 INSERT dbo.NFSeCampinas_RPSRetorno(NFSeCampinas_RPSRemessaID,NumeroLote,DataEnvioLote,RetornoItem,InscricaoPrestador,NumeroNFe,CodigoVerificacao,RazaoSocialPrestador,SerieRPS,NumeroRPS,DataEmissaoRPS,CadastroID,DataCadastro)
 SELECT NFSeCampinas_RPSRemessaID,0,GETDATE(),1,InscricaoMunicipalPrestador,@Numero,@Chave,RazaoSocialPrestador,SerieRPS,NumeroRPS,DataEmissaoRPS,@Cadastro,GETDATE()
 FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID;
UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=N'Autorizada',XmlAutorizado=@Xml,RespostaBruta=@Raw,ChaveAcesso=@Chave,
 Erro=NULL,Ativa=0,DataAtualizacao=GETDATE(),DataFinalizacao=GETDATE()
WHERE NFSeCampinas_RPSTentativaID=@Tentativa AND NFSeCampinas_RPSRemessaID=@ID AND JsonEnvio IS NOT NULL;
IF @@ROWCOUNT<>1 THROW 51108,N'Tentativa Nacional não encontrada ao finalizar.',1;
UPDATE dbo.NFSeCampinas_RPSRemessa SET Enviada=1,ComErro=0,EmProcessamento=0,DataProcessamentoFim=GETDATE(),
 EstadoFaturamento=CASE WHEN EmailEnviado=1 THEN N'Concluida' ELSE N'NFSeAutorizada' END WHERE NFSeCampinas_RPSRemessaID=@ID;";

    /// <summary>Backward-compatible monthly adapter for legacy workers and pre-screen tests.</summary>
    public NationalMonthlyStore(string? connectionString = null, string? legacyDatabase = null,
        bool monthlyOnly = true, bool cancellationOnly = false)
    {
        // A null argument falls back to the effective connection string resolved by Connection;
        // every method opens a fresh connection from this value.
        this.connectionString = connectionString ?? Connection.ResolveEffectiveConnectionString();
        // The V1 database name is only consumed by LegacyMaximumSql during reservation, which
        // rejects blank or non-identifier names, so a bad value surfaces when a number is reserved
        // rather than here.
        this.legacyDatabase = legacyDatabase ?? Utils.DATABASEV1;
        // True (the default) claims scheduled rows (NFSeSyncEnvioAutomatico=1 with a competence);
        // false makes this the screen adapter, the only one allowed to discover screen rows and
        // claim notification work.
        this.monthlyOnly = monthlyOnly;
        // When set, PrepareAndClaimAsync and LoadAsync take the cancellation paths, and only this
        // mode may create, read or complete cancellation attempts.
        this.cancellationOnly = cancellationOnly;
    }

    /// <summary>
    /// Fixed after construction, so an instance keeps one target and one mode for its whole life;
    /// wherever cancellationOnly is tested it is checked before monthlyOnly.
    /// </summary>
    private readonly string connectionString, legacyDatabase;
    private readonly bool monthlyOnly;
    private readonly bool cancellationOnly;
    private static int ProviderId => Utils.SyncEmpresaID;
    /// <summary>Fails before transport if a partial immutable-schema deployment already materialized new columns.</summary>
    public Task ValidateRequiredStructuresAsync(CancellationToken cancellationToken = default) => ExecuteAsync(@"
IF COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'DocumentoDPS') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'SerieRPS')<5
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'PadraoEmissao') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSRemessa',N'IdDPS') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'JsonEnvio') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'XmlAutorizado') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'HttpStatus') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'ChaveAcesso') IS NULL
 OR COL_LENGTH(N'dbo.NFSeCampinas_RPSTentativa',N'EventoID') IS NULL
 THROW 51100,N'Estruturas do faturamento Nacional não foram aplicadas.',1;", [], cancellationToken);

    /// <summary>Atomically converts ABRASF compatibility only when conclusive and not locked.</summary>
    internal static string PrepareClaimSql => @"
DECLARE @Padrao varchar(10), @ComErro bit, @Status nvarchar(40), @Ativa bit;
SELECT @Padrao=PadraoEmissao,@ComErro=ComErro
FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK)
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND NFSeSyncEnvioAutomatico=1
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
        "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND CompetenciaFaturamento IS NOT NULL AND Enviada=0 AND Cancelada=0 AND Cancelar=0
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()));
IF @Padrao IS NULL SELECT CAST(0 AS int);
ELSE
BEGIN
 SELECT TOP(1) @Status=Status,@Ativa=Ativa FROM dbo.NFSeCampinas_RPSTentativa WITH(UPDLOCK,HOLDLOCK)
 WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=N'Envio' ORDER BY NFSeCampinas_RPSTentativaID DESC;
 IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WHERE NFSeCampinas_RPSRemessaID=@ID)
    OR EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Status=N'Autorizada')
    THROW 51101,N'Existe autorização preservada: concilie a remessa, sem emitir outra DPS.',1;
 IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=N'Envio'
    AND JsonEnvio IS NULL AND (Ativa=1 OR Status<>N'Rejeitada'))
    THROW 51117,N'Existe tentativa ABRASF inconclusiva: concilie antes do Nacional.',1;
 IF @Padrao='ABRASF'
 BEGIN
    IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Ativa=1)
       OR (@Status IS NOT NULL AND (@Status<>N'Rejeitada' OR @Ativa<>0))
       OR (@Status IS NULL AND (@ComErro=1 OR EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID AND NumeroRPS>0)))
       THROW 51102,N'Resultado ABRASF não conclusivo: concilie antes de preparar a DPS.',1;
    UPDATE dbo.NFSeCampinas_RPSRemessa SET PadraoEmissao='DPS',NumeroRPS=0,SerieRPS='00001',ComErro=0
    WHERE NFSeCampinas_RPSRemessaID=@ID;
 END
 ELSE IF @Padrao<>'DPS' THROW 51103,N'Padrão fiscal não suportado no faturamento Nacional.',1;
 ELSE IF @ComErro=1 AND ISNULL(@Ativa,0)=0
    THROW 51104,N'DPS rejeitada: corrija a rejeição antes de uma nova tentativa.',1;
 UPDATE dbo.NFSeCampinas_RPSRemessa SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL
 WHERE NFSeCampinas_RPSRemessaID=@ID;
 SELECT CAST(1 AS int);
END;";
    /// <summary>Monthly ownership requires any ABRASF attempt to be conclusively resolved, while screen ownership excludes scheduled monthlies.</summary>
    public async Task<bool> PrepareAndClaimAsync(long id, CancellationToken ct = default)
    {
        // Cancellation mode uses a single UPDATE…OUTPUT claim, because the preparation scripts
        // only accept unsent rows.
        if (cancellationOnly) return await PrepareCancellationClaimAsync(id, ct);
        // Serializable keeps the script's UPDLOCK,HOLDLOCK reads locked until commit, so a
        // concurrent worker checking the same id waits and then sees the lease already set.
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // The monthly script returns 0 when the row is not an eligible scheduled remessa or its
        // lease is still fresh, and THROWs on a preserved authorization, an active or unrejected
        // attempt lacking JsonEnvio, an inconclusive ABRASF result, an unknown standard, or a
        // rejected DPS with no active attempt. A conclusive ABRASF row is converted to DPS with
        // NumeroRPS 0 and series 00001, then claimed, returning 1. The screen script claims in one
        // guarded UPDATE and returns @@ROWCOUNT.
        using var q = Command(c, monthlyOnly ? PrepareClaimSql : PrepareScreenClaimSql,
            [P("@ID", id), P("@EmpresaID", ProviderId)], tx);
        // Both scripts yield 1 for a claim and 0 otherwise; a THROW surfaces as SqlException
        // before Commit, and disposing the uncommitted transaction undoes any ABRASF conversion.
        bool claimed = Convert.ToInt32(await q.ExecuteScalarAsync(ct)) == 1;
        // After commit the row has EmProcessamento=1 and a fresh DataProcessamentoInicio; if the
        // worker dies, every claim and discovery query can take the row again once that start time
        // is more than 15 minutes old.
        tx.Commit();
        return claimed;
    }
    /// <summary>Claims a screen DPS only before its first remessa/provider-call side effect.</summary>
    internal static string PrepareScreenClaimSql => @"
UPDATE dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,ROWLOCK)
SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
 "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND NFSeSyncEnvioAutomatico=0 AND CompetenciaFaturamento IS NULL AND PadraoEmissao='DPS'
 AND Enviada=0 AND ComErro=0 AND Cancelada=0 AND Cancelar=0
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()))
 AND NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRetorno WHERE NFSeCampinas_RPSRemessaID=@ID)
 AND NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Status IN(N'Autorizada',N'Authorized'))
 AND NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=N'Envio'
    AND JsonEnvio IS NULL AND (Ativa=1 OR Status<>N'Rejeitada'));
SELECT @@ROWCOUNT;";

    /// <summary>Ignores scheduled rows and skips locked screen rows without losing later work.</summary>
    public async Task<IReadOnlyList<long>> DiscoverScreenAsync(CancellationToken ct = default)
    {
        // The monthly adapter throws instead of returning an empty list; an adapter built with
        // monthlyOnly false passes this check even in cancellation mode.
        if (monthlyOnly) throw new InvalidOperationException("A descoberta avulsa exige o adaptador da tela.");
        // READPAST skips rows locked by other transactions instead of waiting, and TOP(500)
        // ordered by id caps a pass, with the rest found in later passes. Rows qualify when unsent
        // and error-free or when sent with the e-mail still pending, so one list feeds both
        // emission and ClaimAuthorizedNotificationAsync.
        var t = await ReadAsync(@"SELECT TOP(500) NFSeCampinas_RPSRemessaID FROM dbo.NFSeCampinas_RPSRemessa WITH(READPAST)
WHERE EmpresaID=@EmpresaID AND NFSeSyncEnvioAutomatico=0 AND CompetenciaFaturamento IS NULL AND PadraoEmissao='DPS'
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
 "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND ((Enviada=0 AND ComErro=0) OR (Enviada=1 AND EmailEnviado=0)) AND Cancelada=0 AND Cancelar=0
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()))
ORDER BY NFSeCampinas_RPSRemessaID;", [P("@EmpresaID", ProviderId)], ct);
        // Materialized so the DataTable can be dropped; an empty array means nothing is eligible
        // right now.
        return t.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
    }

    /// <summary>Claims only durable post-DPS interruptions; legacy ABRASF never enters the Nacional notification phase.</summary>
    public async Task<bool> ClaimAuthorizedNotificationAsync(long id, CancellationToken ct = default)
    {
        // Monthly and cancellation adapters never take notification work and report false rather
        // than throwing.
        if (monthlyOnly || cancellationOnly) return false;
        // Checks and sets the lease in one statement and OUTPUTs the id only for a changed row;
        // the DPS, screen-only and Enviada=1 with EmailEnviado=0 conditions keep legacy, scheduled
        // and unsent rows out.
        var t = await ReadAsync(@"UPDATE dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,ROWLOCK)
SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL OUTPUT inserted.NFSeCampinas_RPSRemessaID
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND NFSeSyncEnvioAutomatico=0
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
 "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND CompetenciaFaturamento IS NULL AND Enviada=1 AND EmailEnviado=0 AND Cancelada=0 AND Cancelar=0
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()));",
 [P("@ID", id), P("@EmpresaID", ProviderId)], ct);
        // One OUTPUT row means this caller holds the claim; zero means another worker holds it or
        // the row is not awaiting its e-mail.
        return t.Rows.Count == 1;
    }
    /// <summary>Loads the exact frozen DPS; a missing snapshot never degrades into a non-reproducible re-read.</summary>
    public async Task<NfseDocument> LoadAsync(long id, CancellationToken ct = default)
    {
        // The monthly adapter sees only NFSeSyncEnvioAutomatico=1 rows and the screen adapter only
        // 0 rows, while @Cancelamento=1 bypasses that flag; EmpresaTeste comes from a LEFT JOIN,
        // so a missing company row reads as 0.
        var t = await ReadAsync(@"SELECT r.*,ISNULL(e.TesteContato,0) AS EmpresaTeste FROM dbo.NFSeCampinas_RPSRemessa r
LEFT JOIN dbo.Empresas e ON e.EmpresaID=r.EmpresaID
WHERE r.NFSeCampinas_RPSRemessaID=@ID AND r.EmpresaID=@EmpresaID AND (@Cancelamento=1 OR NFSeSyncEnvioAutomatico=@Mensal) AND PadraoEmissao='DPS';",
 [P("@ID", id), P("@EmpresaID", ProviderId), P("@Mensal", monthlyOnly), P("@Cancelamento", cancellationOnly)], ct);
        // Anything other than exactly one row throws, so a row outside this adapter's mode or
        // standard is never loaded.
        if (t.Rows.Count != 1) throw new InvalidOperationException("Remessa mensal Nacional não encontrada.");
        var r = t.Rows[0];
        // Cancellation needs the authorized key from the returns table, not the DPS snapshot.
        if (cancellationOnly) return await LoadCancellationDocumentAsync(r, ct);
        // DocumentoDPS is written by ReserveNumberAsync; once present it is the only source, so
        // retries resend the same reserved document even if the remessa or its items change
        // afterwards.
        if (!r.IsNull("DocumentoDPS"))
        {
            // Case-insensitive matching lets names written with default serializer options bind
            // back; a JSON null literal throws instead of yielding null.
            var d = JsonSerializer.Deserialize<NfseDocument>((string)r["DocumentoDPS"], SnapshotOptions)
                ?? throw new InvalidOperationException("Snapshot mensal Nacional inválido.");
            // The company test flag is the one value refreshed from live data rather than taken
            // from the frozen snapshot.
            d.TestCompany = Convert.ToBoolean(r["EmpresaTeste"]);
            return d;
        }
        // Unreserved rows are mapped from live data: items give the service total, and the Simples
        // percentage comes from the company's Nacional configuration.
        var items = await ReadAsync(@"SELECT DiscriminacaoServico,ValorTotal FROM dbo.NFSeCampinas_RPSRemessa_Itens WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", id)], ct);
        var ratio = await ReadAsync(@"SELECT PercentualTributosSimplesNacional
FROM dbo.ConfiguracoesNFModeloServicoNacional
WHERE EmpresaID=@EmpresaID;", [P("@EmpresaID", ProviderId)], ct);
        // Requires one configuration row whose percentage is non-null, within 0 to 99.99 and has
        // at most two decimals. Example: 6.5 passes; 6.555 fails because rounding to 6.56 changes
        // it; 100 fails the range; no row or two rows fail the count.
        if (ratio.Rows.Count != 1 || ratio.Rows[0].IsNull(0)
            || Convert.ToDecimal(ratio.Rows[0][0]) < 0m || Convert.ToDecimal(ratio.Rows[0][0]) > 99.99m
            || decimal.Round(Convert.ToDecimal(ratio.Rows[0][0]), 2) != Convert.ToDecimal(ratio.Rows[0][0]))
            throw new InvalidOperationException("Informe o percentual aproximado de tributos do Simples nas configurações da NFS-e Nacional da empresa para preparar o faturamento próprio (0,00% a 99,99%, com até duas casas decimais).");
        // Map reserves nothing; a stored NumeroRPS of 0 becomes a null Number that
        // ReserveNumberAsync fills later.
        return Map(r, items, Convert.ToDecimal(ratio.Rows[0][0]));
    }
    /// <summary>Pure transport conversion mirrors receipt rounding because the ISSQN policy is not reliably derivable from cadastral data.</summary>
    internal static NfseDocument Map(DataRow r, DataTable items, decimal simpleNationalTaxPercentage)
    {
        // Convert.ToString turns DBNull into an empty string, so NULL text columns read as ""
        // instead of throwing.
        string S(string name) => Convert.ToString(r[name], CultureInfo.InvariantCulture) ?? "";
        // Keeps ASCII digits only: a masked document NN.NNN.NNN/NNNN-NN yields its 14 digits, the
        // same form the reservation SQL compares after stripping '.', '/' and '-'.
        static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());
        // ResolveMonthlyCityCode matches SIAFI codes ignoring leading zeros ("0123" matches
        // "123"), drops two excluded codes, and throws when no code or more than one distinct code
        // remains, so a city is never picked by guess.
        string City(string column) => ResolveMonthlyCityCode(S(column));
        // An empty item table sums to 0 and is rejected by the next check.
        decimal total = items.Rows.Cast<DataRow>().Sum(i => Convert.ToDecimal(i["ValorTotal"], CultureInfo.InvariantCulture));
        if (total <= 0m) throw new InvalidOperationException("Remessa mensal Nacional sem itens de valor positivo.");
        // This timestamp feeds IssuedAt and is also the competence fallback when
        // CompetenciaFaturamento is NULL, as it is for screen rows.
        var issued = Convert.ToDateTime(r["DataEmissaoRPS"], CultureInfo.InvariantCulture);
        // Nonzero PIS or COFINS aborts, because this mapping sets no PIS/COFINS CST or retention
        // type and will not silently drop the amounts.
        if (Convert.ToDecimal(r["ValorPIS"]) != 0m || Convert.ToDecimal(r["ValorCOFINS"]) != 0m)
            throw new InvalidOperationException("PIS/COFINS informados nesta tela exigem o cadastro nacional com CST e tipo de retenção. Os valores não serão omitidos da DPS.");
        // When the shared helper reports the customer document as unidentified, every recipient
        // field below is null.
        var noFeeIdentity = AuthorizedNfseAmounts.IsUnidentifiedCustomer(S("CPFCNPJTomador"));
        // Only "R" means withheld ISS; any other value, an empty column included, maps to
        // retention type 1 with no rate.
        bool issWithheld = S("TipoRecolhimento") == "R";
        decimal rate = Convert.ToDecimal(r["AliquotaAtividade"]);
        // The rate is checked only when withheld: 1.5 or 5.5 throws, 2 passes; an unwithheld row
        // never uses it.
        if (issWithheld && (rate < 1.80m || rate > 5m))
            throw new InvalidOperationException("Informe a alíquota efetiva de ISS para retenção no cadastro, entre 1,80% e 5,00%.");
        // Resolves a Windows time zone id; FindSystemTimeZoneById throws on systems where that id
        // is unknown.
        var saoPauloTime = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
        // Series is fixed at 00001, the only series BuildDpsId accepts. IssuedAt marks the stored
        // clock time Unspecified so DateTimeOffset accepts the zone's offset for that instant.
        // Recipient type is J for a 14-digit document, else F, and a blank street number becomes
        // S/N. IssRate rounds half away from zero (2.345 becomes 2.35). Zero IR, CSLL and INSS
        // become null, and IbsCbs is null whenever the regime policy, asked with option 3 and the
        // competence, says to omit it.
        var doc = new NfseDocument
        {
            Id = Convert.ToInt64(r["NFSeCampinas_RPSRemessaID"]),
            Guid = (Guid)r["GUID"],
            CompanyId = Convert.ToInt32(r["EmpresaID"]),
            Environment = Convert.ToInt32(r["TipoAmbiente"]),
            TestCompany = Convert.ToBoolean(r["EmpresaTeste"]),
            Competence = r.IsNull("CompetenciaFaturamento") ? issued.Date : Convert.ToDateTime(r["CompetenciaFaturamento"]),
            IssuedAt = new DateTimeOffset(DateTime.SpecifyKind(issued, DateTimeKind.Unspecified), saoPauloTime.GetUtcOffset(issued)),
            Series = "00001",
            Number = Convert.ToInt64(r["NumeroRPS"]) <= 0 ? null : Convert.ToInt64(r["NumeroRPS"]),
            IdDps = r.IsNull("IdDPS") ? null : S("IdDPS"),
            IssuingCityCode = City("MunicipioPrestacao"),
            IssuerDocument = Digits(S("CPFCNPJPrestador")),
            IssuerDocumentType = "J",
            IssuerMunicipalRegistration = "",
            IssuerTaxRegime = "0",
            SimpleNationalOption = 3,
            SimpleNationalTaxRegime = 1,
            SimpleNationalTotalTaxPercentage = simpleNationalTaxPercentage,
            RecipientDocument = noFeeIdentity ? null : Digits(S("CPFCNPJTomador")),
            RecipientDocumentType = noFeeIdentity ? null : (Digits(S("CPFCNPJTomador")).Length == 14 ? "J" : "F"),
            RecipientName = noFeeIdentity ? null : S("RazaoSocialTomador"),
            RecipientPostalCode = noFeeIdentity ? null : Digits(S("CEPTomador")),
            RecipientCityCode = noFeeIdentity ? null : City("CidadeTomador"),
            RecipientStreet = noFeeIdentity ? null : S("LogradouroTomador"),
            RecipientNumber = noFeeIdentity ? null
                : (string.IsNullOrWhiteSpace(S("NumeroEnderecoTomador")) ? "S/N" : S("NumeroEnderecoTomador")),
            RecipientComplement = noFeeIdentity ? null : S("ComplementoEnderecoTomador"),
            RecipientDistrict = noFeeIdentity ? null : S("BairroTomador"),
            RecipientEmail = noFeeIdentity ? null : S("EmailTomador"),
            ServiceCityCode = City("MunicipioPrestacao"),
            NationalTaxCode = "010301",
            MunicipalTaxCode = "001",
            NbsCode = "115069000",
            ServiceDescription = S("DescricaoRPS"),
            ServiceValue = total,
            IssTaxation = "1",
            IssRetentionType = issWithheld ? 2 : 1,
            IssRate = issWithheld ? Math.Round(rate, 2, MidpointRounding.AwayFromZero) : null,
            PisCofinsCst = null,
            PisCofinsRetentionType = null,
            IrRetention = Convert.ToDecimal(r["ValorIR"]) == 0 ? null : Convert.ToDecimal(r["ValorIR"]),
            CsllRetention = Convert.ToDecimal(r["ValorCSLL"]) == 0 ? null : Convert.ToDecimal(r["ValorCSLL"]),
            CpRetention = Convert.ToDecimal(r["ValorINSS"]) == 0 ? null : Convert.ToDecimal(r["ValorINSS"]),
            IbsCbs = SyriVia.Classes.Funcoes.NotaFiscal.IBSCBSRegimePolicy.DeveOmitirIbsCbsPorSistemaTributacao(
                3, r.IsNull("CompetenciaFaturamento") ? issued.Date : Convert.ToDateTime(r["CompetenciaFaturamento"])) ? null : new IBSCBS
                {
                    FinalidadeNFSe = 0,
                    IndicadorDestinatario = 0,
                    CodigoIndicadorOperacao = "100301",
                    CST = "000",
                    CodigoClassificacaoTributaria = "000001"
                }
        };
        // Nothing is saved here; ReserveNumberAsync later assigns Number and IdDps and serializes
        // this object into DocumentoDPS.
        return doc;
    }
    /// <summary>Uses one exact SIAFI match; unresolved ownership is not silently assigned.</summary>
    internal static string ResolveMonthlyCityCode(string siafi) =>
        Cities.Value.Where(c => c.CodSIAFI?.TrimStart('0') == siafi.TrimStart('0'))
            .Select(c => c.Codigo).Distinct(StringComparer.Ordinal)
            .Where(code => code != "8888887" && code != "9999999").SingleOrDefault()
        ?? throw new InvalidOperationException("Município SIAFI não localizado para a DPS: " + siafi);
    /// <summary>
    /// Used only for snapshot reads; ReserveNumberAsync serializes with default options, and
    /// case-insensitive reading bridges any casing difference.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Lazy parses the municipality JSON once, on the first city lookup, with its default
    /// thread-safe mode; a null parse result becomes an empty list, which makes every lookup fail
    /// as not found.
    /// </summary>
    private static readonly Lazy<List<Municipios>> Cities = new(() =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<List<Municipios>>(Utils.MunicipiosJson) ?? new List<Municipios>());
    /// <summary>Reserves once and freezes the immutable snapshot in the same locked transaction.</summary>
    public async Task ReserveNumberAsync(NfseDocument document, CancellationToken ct = default)
    {
        // The Serializable transaction holds the application lock and row locks across lock, read,
        // compute and save, so two workers cannot compute the same number.
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // sp_getapplock takes an exclusive Transaction-owned lock on a name built from issuer
        // digits, environment and series, waits up to 30 s (the same as the command timeout),
        // throws 51105 on failure and releases at commit or rollback; different issuers,
        // environments or series never block one another.
        using (var l = Command(c, NumberLockSql, [
            P("@Prestador", document.IssuerDocument), P("@Ambiente", document.Environment), P("@Serie", document.Series)], tx))
            await l.ExecuteNonQueryAsync(ct);
        // The row must be a claimed (EmProcessamento=1), unsent DPS, so reservation has to follow
        // a successful claim; UPDLOCK,HOLDLOCK keeps it locked until commit.
        using (var lock_ = Command(c, "SELECT NumeroRPS,IdDPS,DocumentoDPS FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK)\nWHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND EmProcessamento=1 AND Enviada=0;",
            [P("@ID", document.Id), P("@EmpresaID", document.CompanyId)], tx))
        using (var rd = await lock_.ExecuteReaderAsync(ct))
        {
            // No row means the claim was lost or the remessa was already sent.
            if (!await rd.ReadAsync(ct)) throw new InvalidOperationException("Remessa indisponível para reservar a DPS.");
            // A stored IdDPS means a reservation already happened, for example before a crash, so
            // the stored number and id are reused and nothing is rewritten, keeping the snapshot
            // frozen earlier.
            if (!await rd.IsDBNullAsync(1, ct))
            {
                // Ordinals follow the SELECT: 0 is NumeroRPS, 1 is IdDPS.
                document.Number = rd.GetInt64(0); document.IdDps = rd.GetString(1);
            }
            else
            {
                // The reader must be closed before another command runs on this connection; the
                // enclosing using disposes it again with no effect.
                rd.Dispose();
                // The V1 script is appended because it reads @Max and @LegacyMax declared by
                // NumberSql and emits the final SELECT, so both must run as one batch.
                string legacy = LegacyMaximumSql(legacyDatabase);
                // With @PreservarNumero>0, NumberSql throws 51115 if another DPS remessa or a
                // NFModeloServicoNacional document already holds that number. @Max becomes the
                // largest of configured ProximoNumero-1, the DPS remessa maximum and the national
                // table maximum for this issuer, environment and series, with series padded to
                // five characters ('1' becomes '00001'). Example: ProximoNumero 10, remessa max
                // 12, national max 11, V1 max 5 gives 13.
                using (var max = Command(c, NumberSql + legacy, [
                    P("@ID", document.Id), P("@EmpresaID", document.CompanyId), P("@Prestador", document.IssuerDocument), P("@Ambiente", document.Environment), P("@Serie", document.Series),
                    P("@PreservarNumero", document.Number ?? 0L)], tx))
                {
                    // The scalar is the V1 script's final SELECT: the preserved number, or @Max+1.
                    long number = Convert.ToInt64(await max.ExecuteScalarAsync(ct));
                    document.Number = number;
                    // BuildDpsId throws on a malformed city or issuer before anything is written.
                    document.IdDps = BuildDpsId(document.IssuingCityCode, document.IssuerDocument, document.Series, number);
                }
                // The snapshot is serialized after Number and IdDps are set, so the frozen JSON
                // carries them; the WHERE repeats the DPS and unsent checks, and any row count
                // other than one throws 51110, rolling the whole reservation back.
                using var save = Command(c, @"UPDATE dbo.NFSeCampinas_RPSRemessa SET NumeroRPS=@Numero,SerieRPS=@Serie,IdDPS=@DPS,DocumentoDPS=@Documento
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Enviada=0;
IF @@ROWCOUNT<>1 THROW 51110,N'Falha ao persistir a reserva da DPS.',1;", [
                    P("@Numero", document.Number), P("@Serie", document.Series), P("@DPS", document.IdDps),
                    P("@Documento", JsonSerializer.Serialize(document)), P("@ID", document.Id), P("@EmpresaID", document.CompanyId)], tx);
                await save.ExecuteNonQueryAsync(ct);
            }
        }
        // Commit releases the application lock and row locks together; any exception before this
        // point leaves no number reserved.
        tx.Commit();
    }
    /// <summary>Pattern is exactly 3+7+1+14+5+15 and cannot represent skipped positions.</summary>
    internal static string BuildDpsId(string city, string issuer, string series, long number)
    {
        // Rejects a city that is not 7 characters, an issuer that is not 14, any series other than
        // 00001, or a number outside 1 to 999999999999999.
        if (city.Length != 7 || issuer.Length != 14 || number is <= 0 or > 999999999999999 || series != "00001")
            throw new InvalidOperationException("Identificação da DPS mensal inválida.");
        // D15 left-pads the number, so 42 becomes 000000000000042; with DPS, city, the literal 2,
        // issuer and series the id is always 45 characters.
        return "DPS" + city + "2" + issuer + series + number.ToString("D15", CultureInfo.InvariantCulture);
    }
    /// <summary>Adds the V1 database maximum to the sequence and selects the preserved or next number.</summary>
    internal static string LegacyMaximumSql(string database)
    {
        // Accepts only 1 to 128 ASCII letters, digits or underscores because the name is spliced
        // into the SQL text below; anything else throws before any SQL runs.
        if (string.IsNullOrWhiteSpace(database) || database.Length > 128 || database.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            throw new InvalidOperationException("Banco V1 não configurado para conciliar a sequência DPS.");
        // Bracket-quoted form for the three-part table name inside the dynamic query.
        var name = "[" + database.Replace("]", "]]") + "]";
        // Literal form used inside N'…' strings for OBJECT_ID and COL_LENGTH.
        var table = database.Replace("'", "''") + ".dbo.NFSeCampinas_RPSRemessa";
        // Throws 51109 if the V1 database is inaccessible or lacks the remessa table; without a
        // PadraoEmissao column @LegacyMax stays 0, otherwise sp_executesql reads the V1 DPS
        // maximum for the same issuer, environment and series into it. 51116 fires when V1 reaches
        // the preserved number, except when V1 is the current database: that table was already
        // checked with this row excluded, and comparing again would hit the row's own number.
        // 51106 fires at 999999999999999, the largest number BuildDpsId accepts, even when a
        // number is preserved.
        return $@"
IF ISNULL(HAS_DBACCESS(N'{database}'),0)<>1 OR OBJECT_ID(N'{table}',N'U') IS NULL
 THROW 51109,N'Histórico V1 indisponível para conciliar a sequência DPS.',1;
IF COL_LENGTH(N'{table}',N'PadraoEmissao') IS NOT NULL
 EXEC sys.sp_executesql N'SELECT @n=ISNULL(MAX(NumeroRPS),0) FROM {name}.dbo.NFSeCampinas_RPSRemessa WITH(HOLDLOCK)
 WHERE PadraoEmissao=''DPS'' AND TipoAmbiente=@a AND SerieRPS=@s
 AND REPLACE(REPLACE(REPLACE(CPFCNPJPrestador,''.'',''''),''/'',''''),''-'','''')=@p',
 N'@n bigint OUTPUT,@a int,@s varchar(10),@p varchar(20)',@n=@LegacyMax OUTPUT,@a=@Ambiente,@s=@Serie,@p=@Prestador;
IF @LegacyMax>@Max SET @Max=@LegacyMax;
IF @PreservarNumero>0 AND @LegacyMax>=@PreservarNumero AND DB_NAME()<>N'{database}'
 THROW 51116,N'Histórico V1 alcança a numeração preservada: concilie antes de enviar.',1;
IF @Max>=999999999999999 THROW 51106,N'Sequência da DPS esgotada.',1;
SELECT CASE WHEN @PreservarNumero>0 THEN @PreservarNumero ELSE @Max+1 END;";
    }
    /// <summary>Finds a canonical Json envelope; absence means the platform never issued the request.</summary>
    public async Task<NfseAttempt?> GetActiveAttemptAsync(long id, int environment, CancellationToken ct = default)
    {
        // The join requires the DPS standard and this company; only attempts with JsonEnvio count,
        // so ABRASF-era rows are ignored, and the newest active attempt wins.
        var t = await ReadAsync(@"SELECT TOP(1) t.* FROM dbo.NFSeCampinas_RPSTentativa t
JOIN dbo.NFSeCampinas_RPSRemessa r ON r.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID
WHERE t.NFSeCampinas_RPSRemessaID=@ID AND t.TipoAmbiente=@Ambiente AND t.Operacao=N'Envio'
 AND r.PadraoEmissao='DPS' AND r.EmpresaID=@EmpresaID AND t.JsonEnvio IS NOT NULL
 AND t.Ativa=1 ORDER BY t.NFSeCampinas_RPSTentativaID DESC;", [P("@ID", id), P("@Ambiente", environment), P("@EmpresaID", ProviderId)], ct);
        // Null means no envelope was recorded and a new attempt must be created.
        return t.Rows.Count == 0 ? null : Attempt(t.Rows[0]);
    }
    /// <summary>Records the immutable envelope before network I/O.</summary>
    public async Task<NfseAttempt> CreateAttemptAsync(NfseDocument d, string xml, string json, string hash, string origin, CancellationToken ct = default)
    {
        // INSERT…SELECT copies company, environment, number and series from the remessa and
        // inserts only while the row is claimed and unsent; the attempt starts as Criada and
        // active, and OUTPUT inserted.* returns the whole row.
        var t = await ReadAsync(@"INSERT dbo.NFSeCampinas_RPSTentativa
(NFSeCampinas_RPSRemessaID,Operacao,EmpresaID,TipoAmbiente,NumeroRPS,SerieRPS,XmlAssinado,HashXml,Status,Ativa,JsonEnvio)
OUTPUT inserted.* SELECT @ID,N'Envio',EmpresaID,TipoAmbiente,NumeroRPS,SerieRPS,@Xml,@Hash,N'Criada',1,@Json
FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Enviada=0 AND EmProcessamento=1;",
 [P("@ID", d.Id), P("@EmpresaID", d.CompanyId), P("@Xml", xml), P("@Hash", hash), P("@Json", json)], ct);
        // Zero rows means the claim was lost or the remessa was already sent.
        if (t.Rows.Count != 1) throw new InvalidOperationException("A tentativa mensal Nacional não pôde ser criada.");
        return Attempt(t.Rows[0]);
    }
    /// <summary>
    /// The direct string casts require XmlAssinado, JsonEnvio, HashXml and Status to be non-null;
    /// only RespostaBruta and ChaveAcesso may be NULL.
    /// </summary>
    private static NfseAttempt Attempt(DataRow r) => new(Convert.ToInt64(r["NFSeCampinas_RPSTentativaID"]),
        (string)r["XmlAssinado"], (string)r["JsonEnvio"], (string)r["HashXml"], (string)r["Status"], r.IsNull("RespostaBruta") ? null : (string)r["RespostaBruta"], r.IsNull("ChaveAcesso") ? null : (string)r["ChaveAcesso"]);
    /// <summary>Keeps the attempt active except on rejection, which closes it.</summary>
    public Task UpdateAttemptAsync(long id, string status, int? httpStatus, string? rawResponse, string? key, string? error, CancellationToken ct = default)
        => ExecuteAsync(@"UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=@Status,HttpStatus=@Http,RespostaBruta=@Raw,ChaveAcesso=COALESCE(@Chave,ChaveAcesso),Erro=LEFT(@Erro,2000),
Ativa=CASE WHEN @Status=N'Rejected' THEN 0 ELSE Ativa END,DataAtualizacao=GETDATE(),DataFinalizacao=CASE WHEN @Status=N'Rejected' THEN GETDATE() ELSE DataFinalizacao END
WHERE NFSeCampinas_RPSTentativaID=@ID AND JsonEnvio IS NOT NULL;", [P("@Status", status), P("@Http", httpStatus), P("@Raw", rawResponse), P("@Chave", key), P("@Erro", error), P("@ID", id)], ct);
    /// <summary>Verifies the authorized document's identity before historical closure.</summary>
    public async Task CompleteSendAsync(NfseDocument d, NfseAttempt attempt, NfseTransportResult result, CancellationToken ct = default)
    {
        // Parses the authorized XML and checks issuer, recipient, number, series and competence
        // against the reserved document before any write, so a mismatched authorization is never
        // recorded; d.Number! assumes ReserveNumberAsync has run.
        var amounts = AuthorizedNfseAmounts.ParseForFiscalPersistence(result.FinalXml);
        amounts.ValidateIdentity(d.IssuerDocument, d.RecipientDocument, d.Number!.Value, d.Series,
            d.Competence);
        // CompleteSql throws 51107 without the remessa and 51111 when a stored return has another
        // key or number; it inserts the return only if none exists, so a retry adds nothing twice.
        // The attempt must match id and remessa and have JsonEnvio, else 51108. The remessa is
        // marked sent with error and lease cleared, becoming Concluida if the e-mail was already
        // sent, otherwise NFSeAutorizada.
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // @Numero is the number parsed from the authorized XML; long.Parse throws on non-numeric
        // text before the script runs.
        using var cmd = Command(c, CompleteSql, [P("@ID", d.Id), P("@EmpresaID", d.CompanyId), P("@Tentativa", attempt.Id),
            P("@Xml", result.FinalXml), P("@Raw", result.RawResponse), P("@Chave", result.Key), P("@Numero", long.Parse(amounts.Number, CultureInfo.InvariantCulture)),
            P("@Cadastro", Utils.SyncUserIDSistema)], tx);
        // Committing first makes the authorization durable before the rate synchronization below,
        // which runs on its own.
        await cmd.ExecuteNonQueryAsync(ct); tx.Commit();
        // Authorization is durable here. A failed side rate is repairable by reconciliation, but
        // must not force a duplicate DPS for a document already accepted.
        try { new NfseBillingStore(connectionString).SynchronizeRate(d.Id); }
        catch (Exception ex) { Log.Write($"Remessa {d.Id} autorizada; atualização da alíquota pendente: {ex.Message}"); }
    }
    /// <summary>Releases the claim and marks the error only when the failure is conclusive.</summary>
    public Task FailAsync(long id, NfseOperation op, string message, bool conclusive, CancellationToken ct = default)
    {
        // Conclusive failures set ComErro, after which the monthly claim throws 51104 and the
        // screen claim skips the row; inconclusive ones only release the lease. Only unsent DPS
        // rows are updated, but a history row with the message cut to 2000 characters is appended
        // whenever the remessa exists.
        if (op != NfseOperation.Cancel) return ExecuteAsync(@"
UPDATE dbo.NFSeCampinas_RPSRemessa SET ComErro=CASE WHEN @Conclusivo=1 THEN 1 ELSE ComErro END,EmProcessamento=0,DataProcessamentoFim=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID AND PadraoEmissao='DPS' AND Enviada=0;
INSERT dbo.NFSeCampinas_RPSRemessaErrosRetorno(NFSeCampinas_RPSRemessaID,ErroItem,Descricao,NumeroLote,SerieRPS,NumeroRPS,DataEmissaoRPS,CadastroID)
SELECT NFSeCampinas_RPSRemessaID,1,LEFT(@Erro,2000),0,SerieRPS,NumeroRPS,DataEmissaoRPS,@Cadastro FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID;",
            [P("@ID", id), P("@Conclusivo", conclusive), P("@Erro", message), P("@Cadastro", Utils.SyncUserIDSistema)], ct);
        // Cancellation failures adjust Cancelar and the warning column instead of ComErro.
        return FailCancellationAsync(id, message, conclusive, ct);
    }
    /// <summary>Records a provider alert, code and message, against the remessa.</summary>
    public Task AddAlertAsync(long id, long? attemptId, NfseOperation op, string code, string message, CancellationToken ct = default)
        => ExecuteAsync(@"
INSERT dbo.NFSeCampinas_RPSRemessaAlertasRetorno(NFSeCampinas_RPSRemessaID,AlertaItem,Descricao,NumeroLote,SerieRPS,NumeroRPS,DataEmissaoRPS,CadastroID)
SELECT NFSeCampinas_RPSRemessaID,1,LEFT(@Mensagem,2000),0,SerieRPS,NumeroRPS,DataEmissaoRPS,@Cadastro FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID;", [P("@ID", id), P("@Mensagem", code + ": " + message), P("@Cadastro", Utils.SyncUserIDSistema)], ct);
    /// <summary>Callers use this only for non-conclusive recoveries.</summary>
    public Task ReleaseClaimAsync(long id, CancellationToken ct = default)
        => ExecuteAsync("UPDATE dbo.NFSeCampinas_RPSRemessa SET EmProcessamento=0,DataProcessamentoFim=GETDATE()\nWHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS';", [P("@ID", id), P("@EmpresaID", ProviderId)], ct);
    /// <summary>Reads the certificate configured for the company.</summary>
    public async Task<string> GetCertificateSubjectAsync(int companyId, CancellationToken ct = default)
    {
        // Exactly one configuration row with a non-null Certificado is required; any other case
        // throws.
        var t = await ReadAsync(@"SELECT Certificado FROM dbo.ConfiguracoesCertificado WHERE EmpresaID=@EmpresaID;", [P("@EmpresaID", companyId)], ct);
        if (t.Rows.Count != 1 || t.Rows[0][0] is DBNull) throw new InvalidOperationException("Certificado do prestador não configurado.");
        return Convert.ToString(t.Rows[0][0])!;
    }
    /// <summary>
    /// Opens a connection per call, runs outside any transaction and buffers the whole result; it
    /// also serves UPDATE…OUTPUT and INSERT…OUTPUT statements, whose row count tells the caller
    /// whether the write happened.
    /// </summary>
    private async Task<DataTable> ReadAsync(string sql, SqlParameter[] parameters, CancellationToken ct)
    {
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var cmd = Command(c, sql, parameters);
        using var r = await cmd.ExecuteReaderAsync(ct); var t = new DataTable(); t.Load(r); return t;
    }
    /// <summary>
    /// Discards results; a THROW in the script surfaces here as SqlException.
    /// </summary>
    private async Task ExecuteAsync(string sql, SqlParameter[] parameters, CancellationToken ct)
    {
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var cmd = Command(c, sql, parameters);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    private static SqlCommand Command(SqlConnection c, string sql, SqlParameter[] ps, SqlTransaction? tx = null)
    {
        // Without a transaction READ COMMITTED is set explicitly; with one, the level chosen by
        // BeginTransaction stays. XACT_ABORT ON makes any runtime error, THROW included, abort the
        // batch and roll back the open transaction. NOCOUNT does not change @@ROWCOUNT, which the
        // scripts test. The 30 s timeout matches the application lock wait.
        var cmd = new SqlCommand((tx is null ? "SET TRANSACTION ISOLATION LEVEL READ COMMITTED;\n" : "") + "SET NOCOUNT ON;SET XACT_ABORT ON;\n" + sql, c, tx) { CommandTimeout = 30 };
        cmd.Parameters.AddRange(ps); return cmd;
    }
    /// <summary>
    /// A null value becomes DBNull.Value so optional fields reach SQL as NULL; the parameter type
    /// is inferred from the value.
    /// </summary>
    private static SqlParameter P(string name, object? value) => new(name, value ?? DBNull.Value);

    /// <summary>Prevents the monthly provider from claiming screen emissions, preserving the protected routing boundary.</summary>
    private static NotSupportedException MonthlyOnly() => new("Operação não pertence ao adaptador de emissão mensal.");
    /// <summary>
    /// These workflow members throw NotSupportedException at the call itself, not as a faulted
    /// task, because this adapter does not serve them.
    /// </summary>
    public Task<IReadOnlyList<int>> DiscoverCompaniesAsync(NfseOperation op, string range, CancellationToken ct = default) => throw MonthlyOnly();
    public Task<int?> FindCompanyByNoteAsync(long id, CancellationToken ct = default) => throw MonthlyOnly();
    public Task<IReadOnlyList<long>> ClaimAsync(int company, NfseOperation op, string range, long? id = default, CancellationToken ct = default) => throw MonthlyOnly();
    /// <summary>Only authorized documents flagged for cancellation are discovered.</summary>
    public async Task<IReadOnlyList<long>> DiscoverCancellationsAsync(CancellationToken ct = default)
    {
        // Authorized DPS rows flagged Cancelar and not yet Cancelada, skipping locked rows, at
        // most 500 per pass, with stale leases older than 15 minutes eligible again; this query
        // does not check the adapter mode.
        var t = await ReadAsync(@"SELECT TOP(500) NFSeCampinas_RPSRemessaID FROM dbo.NFSeCampinas_RPSRemessa WITH(READPAST)
WHERE EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Enviada=1 AND Cancelar=1 AND Cancelada=0
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
 "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()))
ORDER BY NFSeCampinas_RPSRemessaID;", [P("@EmpresaID", ProviderId)], ct);
        return t.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
    }
    /// <summary>
    /// Claims with the same conditions as cancellation discovery in a single UPDATE…OUTPUT; reached
    /// only through PrepareAndClaimAsync in cancellation mode.
    /// </summary>
    private async Task<bool> PrepareCancellationClaimAsync(long id, CancellationToken ct)
    {
        var t = await ReadAsync(@"UPDATE dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,ROWLOCK)
SET EmProcessamento=1,DataProcessamentoInicio=GETDATE(),DataProcessamentoFim=NULL
OUTPUT inserted.NFSeCampinas_RPSRemessaID
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS'
 AND Enviada=1 AND Cancelar=1 AND Cancelada=0
 AND " + Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility(
 "NFSeCampinas_RPSRemessa.EmpresaID", "NFSeCampinas_RPSRemessa.TipoAmbiente", Services.Fiscal.FiscalEnvironmentPolicy.IsLocked()) + @"
 AND (ISNULL(EmProcessamento,0)=0 OR DataProcessamentoInicio IS NULL OR DataProcessamentoInicio<DATEADD(MINUTE,-15,GETDATE()));",
            [P("@ID", id), P("@EmpresaID", ProviderId)], ct);
        // One returned row means this caller owns the cancellation claim.
        return t.Rows.Count == 1;
    }
    /// <summary>Binds the cancellation to the exact previously authorized key.</summary>
    private async Task<NfseDocument> LoadCancellationDocumentAsync(DataRow r, CancellationToken ct)
    {
        long id = Convert.ToInt64(r["NFSeCampinas_RPSRemessaID"]);
        // DISTINCT makes repeated return rows carrying one key count once.
        var keys = await ReadAsync(@"SELECT DISTINCT CodigoVerificacao FROM dbo.NFSeCampinas_RPSRetorno WHERE NFSeCampinas_RPSRemessaID=@ID;",
            [P("@ID", id)], ct);
        // Requires exactly one distinct key of 50 ASCII digits; several keys, a NULL (read as
        // empty) or a malformed key throws, so the event can only target one authorization.
        if (keys.Rows.Count != 1 || Convert.ToString(keys.Rows[0][0]) is not { Length: 50 } key
            || !key.All(char.IsAsciiDigit))
            throw new InvalidOperationException("Cancelamento próprio exige uma única chave Nacional autorizada.");
        // Carries only identity and reason: CompanyId is ProviderId, the city resolves as in Map,
        // series and number come from the row, and CanceladaMotivo is the text. new
        // DateTimeOffset(DateTime) applies the machine's local offset to an Unspecified value.
        return new NfseDocument
        {
            Id = id,
            Guid = (Guid)r["GUID"],
            CompanyId = ProviderId,
            Environment = Convert.ToInt32(r["TipoAmbiente"]),
            TestCompany = Convert.ToBoolean(r["EmpresaTeste"]),
            IssuerDocument = new string(Convert.ToString(r["CPFCNPJPrestador"])!.Where(char.IsAsciiDigit).ToArray()),
            IssuerDocumentType = "J", IssuingCityCode = ResolveMonthlyCityCode(Convert.ToString(r["MunicipioPrestacao"])!),
            AuthorizedKey = key, IdDps = Convert.ToString(r["IdDPS"]), Series = Convert.ToString(r["SerieRPS"])!,
            Number = Convert.ToInt64(r["NumeroRPS"]), IssuedAt = new DateTimeOffset(Convert.ToDateTime(r["DataEmissaoRPS"])),
            CancellationReasonCode = "9", CancellationReason = Convert.ToString(r["CanceladaMotivo"])
        };
    }
    /// <summary>Stores a cancellation SEFIN already confirmed as an ordinary cancellation attempt.</summary>
    public Task<long> CreateRecoveredCancellationAsync(NfseDocument document, string signedXml, string requestJson, string eventId, string hash, NfseTransportResult evidence, CancellationToken cancellationToken = default)
        => CreateCancellationAsync(document, signedXml, requestJson, eventId, hash, cancellationToken);
    /// <summary>Reuses the active attempt for the same event or stores a new one.</summary>
    public async Task<long> CreateCancellationAsync(NfseDocument d, string xml, string json, string eventId, string hash, CancellationToken ct = default)
    {
        // Only the cancellation adapter may create cancellation attempts.
        if (!cancellationOnly) throw MonthlyOnly();
        // Serializable with UPDLOCK,HOLDLOCK, so two workers carrying the same event id cannot
        // both insert. The script throws 51112 unless the remessa is an authorized, uncancelled
        // DPS, returns the active attempt with that EventoID when one exists, and otherwise
        // inserts one as Preparado with the authorized key, OUTPUTting its id.
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        using var cmd = Command(c, @"IF NOT EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRemessa WITH(UPDLOCK,HOLDLOCK)
 WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Enviada=1 AND Cancelada=0)
 THROW 51112,N'Remessa Nacional autorizada não encontrada.',1;
IF EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSTentativa WITH(UPDLOCK,HOLDLOCK) WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao='Cancelamento' AND EventoID=@Evento AND Ativa=1)
 SELECT TOP(1) NFSeCampinas_RPSTentativaID FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao='Cancelamento' AND EventoID=@Evento AND Ativa=1;
ELSE INSERT dbo.NFSeCampinas_RPSTentativa(NFSeCampinas_RPSRemessaID,Operacao,EmpresaID,TipoAmbiente,NumeroRPS,SerieRPS,XmlAssinado,HashXml,JsonEnvio,EventoID,ChaveAcesso,Status)
 OUTPUT inserted.NFSeCampinas_RPSTentativaID VALUES(@ID,'Cancelamento',@EmpresaID,@Ambiente,@Numero,@Serie,@Xml,@Hash,@Json,@Evento,@Chave,N'Preparado');",
            [P("@ID", d.Id), P("@EmpresaID", ProviderId), P("@Ambiente", d.Environment), P("@Numero", d.Number),
            P("@Serie", d.Series), P("@Xml", xml), P("@Hash", hash), P("@Json", json), P("@Evento", eventId), P("@Chave", d.AuthorizedKey)], tx);
        // Either branch yields one id as the scalar.
        long result = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)); tx.Commit(); return result;
    }
    /// <summary>Returns only a durable candidate whose request can be resent idempotently.</summary>
    public async Task<NfseCancellationAttempt?> GetActiveCancellationAsync(long id, CancellationToken ct = default)
    {
        // Only the cancellation adapter reads cancellation attempts.
        if (!cancellationOnly) throw MonthlyOnly();
        // Needs both JsonEnvio and EventoID so the stored request can be resent unchanged; the
        // newest active attempt wins.
        var t = await ReadAsync(@"SELECT TOP(1) NFSeCampinas_RPSTentativaID,XmlAssinado,JsonEnvio,EventoID,HashXml,Status,RespostaBruta
FROM dbo.NFSeCampinas_RPSTentativa WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID
 AND Operacao='Cancelamento' AND JsonEnvio IS NOT NULL AND EventoID IS NOT NULL AND Ativa=1 ORDER BY NFSeCampinas_RPSTentativaID DESC;",
            [P("@ID", id), P("@EmpresaID", ProviderId)], ct);
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        // Ordinals follow the SELECT list; columns 1 to 5 must be non-null for the casts, and only
        // RespostaBruta may be NULL.
        return new NfseCancellationAttempt(Convert.ToInt64(r[0]), (string)r[1], (string)r[2], (string)r[3], (string)r[4], (string)r[5], r.IsNull(6) ? null : (string)r[6]);
    }
    /// <summary>Synchronizes only non-destructive attempt state; row claims close through success, conclusive failure, verification or release.</summary>
    public Task UpdateCancellationAsync(long id, string status, int? http, string? raw, string? error, CancellationToken ct = default)
        => ExecuteAsync(@"UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=@Status,HttpStatus=@Http,RespostaBruta=@Raw,Erro=@Erro,
Ativa=CASE WHEN @Status='Rejected' THEN 0 ELSE Ativa END,DataAtualizacao=GETDATE(),DataFinalizacao=CASE WHEN @Status='Rejected' THEN GETDATE() ELSE DataFinalizacao END
WHERE NFSeCampinas_RPSTentativaID=@ID AND EmpresaID=@EmpresaID AND Operacao='Cancelamento' AND EventoID IS NOT NULL;",
            [P("@ID", id), P("@EmpresaID", ProviderId), P("@Status", status), P("@Http", http), P("@Raw", raw), P("@Erro", error)], ct);
    /// <summary>Requires a fiscal confirmation matching the authorized key before closing the cancellation.</summary>
    public async Task CompleteCancellationAsync(NfseDocument d, long id, NfseTransportResult result, CancellationToken ct = default)
    {
        // Throws outside cancellation mode or when the confirmation does not match the authorized
        // key.
        if (!cancellationOnly || !NfseCancellationConfirmation.Matches(result, d.AuthorizedKey))
            throw new InvalidOperationException("Evento de cancelamento sem confirmação fiscal correspondente à NFS-e.");
        XNamespace ns = "http://www.sped.fazenda.gov.br/nfse";
        // Expects infEvento as a direct child of the root element.
        var eventNode = XDocument.Parse(result.FinalXml).Root!.Element(ns + "infEvento")!;
        // Prefers dhProc and falls back to the first dhEvento; offset.DateTime keeps the written
        // clock time and drops the offset, and a missing or unparsable value becomes null, later
        // replaced by GETDATE().
        DateTime? eventDate = DateTimeOffset.TryParse(eventNode.Element(ns + "dhProc")?.Value
                ?? eventNode.Descendants(ns + "dhEvento").FirstOrDefault()?.Value,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset offset) ? offset.DateTime : null;
        // Single throws unless exactly one e101101 element exists.
        string? reason = eventNode.Descendants(ns + "e101101").Single().Element(ns + "xMotivo")?.Value;
        // A blank reason becomes null so COALESCE keeps the stored CanceladaMotivo.
        if (string.IsNullOrWhiteSpace(reason)) reason = null;
        using var c = new SqlConnection(connectionString); await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // Closes the attempt as Cancelada only when id, remessa, company, key and event id all
        // match, else 51113; then marks the remessa cancelled, clears Cancelar, the warning and
        // the lease and records the event id, else 51114. The event id is built as PRE plus the
        // key plus 101101, so only an attempt stored with that exact EventoID matches.
        using var cmd = Command(c, @"UPDATE dbo.NFSeCampinas_RPSTentativa SET Status=N'Cancelada',XmlAutorizado=@Xml,RespostaBruta=@Raw,
HttpStatus=@Http,Erro=NULL,Ativa=0,DataAtualizacao=GETDATE(),DataFinalizacao=GETDATE()
WHERE NFSeCampinas_RPSTentativaID=@Tentativa AND NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND Operacao='Cancelamento' AND ChaveAcesso=@Chave AND EventoID=@Evento;
IF @@ROWCOUNT<>1 THROW 51113,N'Tentativa de cancelamento Nacional não encontrada.',1;
UPDATE dbo.NFSeCampinas_RPSRemessa SET Cancelada=1,Cancelar=0,CanceladaData=COALESCE(@DataEvento,GETDATE()),CanceladaMotivo=COALESCE(@Motivo,CanceladaMotivo),CodigoVerificacaoCancelamento=@Evento,
AvisoErroCancelamento=NULL,EmProcessamento=0,DataProcessamentoFim=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Enviada=1;
IF @@ROWCOUNT<>1 THROW 51114,N'Remessa Nacional não encontrada ao confirmar cancelamento.',1;",
            [P("@ID", d.Id), P("@EmpresaID", ProviderId), P("@Tentativa", id), P("@Xml", result.FinalXml), P("@Raw", result.RawResponse), P("@Http", result.HttpStatus),
            P("@Chave", d.AuthorizedKey), P("@Evento", "PRE" + d.AuthorizedKey + "101101"), P("@DataEvento", eventDate), P("@Motivo", reason)], tx);
        // Attempt and remessa are closed together at commit; a THROW leaves both unchanged.
        await cmd.ExecuteNonQueryAsync(ct); tx.Commit();
    }
    /// <summary>
    /// Conclusive failures clear Cancelar so discovery stops offering the row; inconclusive ones
    /// keep it for a later pass. Both release the lease and store the message, cut to 2000
    /// characters, as the warning and as a history row with the fixed code 1517.
    /// </summary>
    private Task FailCancellationAsync(long id, string message, bool conclusive, CancellationToken ct)
        => ExecuteAsync(@"UPDATE dbo.NFSeCampinas_RPSRemessa
SET Cancelar=CASE WHEN @Conclusivo=1 THEN 0 ELSE Cancelar END,AvisoErroCancelamento=LEFT(@Erro,2000),
EmProcessamento=0,DataProcessamentoFim=GETDATE()
WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS' AND Cancelada=0;
INSERT dbo.NFSeCampinas_RPSRemessaErrosRetorno(NFSeCampinas_RPSRemessaID,ErroItem,Codigo,Descricao,NumeroLote,SerieRPS,NumeroRPS,DataEmissaoRPS,CadastroID)
SELECT NFSeCampinas_RPSRemessaID,1,1517,LEFT(@Erro,2000),0,SerieRPS,NumeroRPS,DataEmissaoRPS,@Cadastro
FROM dbo.NFSeCampinas_RPSRemessa WHERE NFSeCampinas_RPSRemessaID=@ID AND EmpresaID=@EmpresaID AND PadraoEmissao='DPS';",
            [P("@ID", id), P("@EmpresaID", ProviderId), P("@Erro", message), P("@Conclusivo", conclusive), P("@Cadastro", Utils.SyncUserIDSistema)], ct);
}
