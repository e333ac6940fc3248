/*
 * Reads and writes the SQL Server tables behind outgoing e-mail and WhatsApp dispatches, plus the
 * receivables and people data those dispatches are built from. Every method opens its own
 * connection through OpenAsync and disposes it before returning. E-mail queue rows follow a status
 * cycle: ClaimEmailAsync moves ready 'aguardando' rows to 'enviando', then FinishEmailAsync sets
 * each to 'aceito' or back to 'aguardando'/'falhou' and writes a history row. CancelEmailAsync and
 * RetryEmailAsync change only rows already in one specific status. The queue and history listings
 * merge the e-mail and WhatsApp tables under one set of filters.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    /// <summary>
    /// Counts the dispatches a rule created during the calendar day of reference, using that day's
    /// midnight up to the next midnight, end excluded. The time of day in reference has no effect.
    /// </summary>
    public async Task<int> CountTodayAsync(int ruleID, string channel, DateTime reference, CancellationToken ct = default)
    {
        // Only "whatsapp", matched case-insensitively, selects the WhatsApp table. Any other
        // value, including null, counts the e-mail queue.
        string table = string.Equals(channel, "whatsapp", StringComparison.OrdinalIgnoreCase) ? "dbo.DisparosWhatsappTecnico" : "dbo.DisparosFilaEmail";
        // The interpolated table name comes only from the two literals above, so the caller's
        // channel text never reaches the SQL.
        string sql = $"SELECT COUNT(*) FROM {table} WHERE RegraID=@RegraID AND DataCadastro>=@Inicio AND DataCadastro<@Fim";
        using var cn = await OpenAsync(ct); using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@RegraID", ruleID);
        cmd.Parameters.AddWithValue("@Inicio", reference.Date);
        cmd.Parameters.AddWithValue("@Fim", reference.Date.AddDays(1));
        object? result = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) always returns one row, so the scalar is never null here.
        return Convert.ToInt32(result);
    }

    public async Task<long?> ReserveWhatsappAsync(DisparoRegra rule, DisparoContextoFinanceiro context,
        int channelId, DateTime reference, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(@"INSERT dbo.DisparosWhatsappTecnico(RegraID,CanalWhatsappID,Evento,EmpresaClienteID,PessoaID,ContaReceberID,IdempotencyKey)
SELECT @RegraID,@CanalID,@Evento,@EmpresaID,@PessoaID,@ContaID,@Key
WHERE NOT EXISTS(SELECT 1 FROM dbo.DisparosWhatsappTecnico WHERE IdempotencyKey=@Key); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);", cn);
        FillDispatchParameters(cmd, rule, context, "whatsapp", reference);
        cmd.Parameters.AddWithValue("@CanalID", channelId);
        object? result = await cmd.ExecuteScalarAsync(ct);
        // When the NOT EXISTS check skips the insert, SCOPE_IDENTITY() yields NULL and this
        // returns null. Callers therefore receive null for a key that was already reserved.
        return result is null || result is DBNull ? null : Convert.ToInt64(result);
    }

    public async Task<List<DisparoFilaItem>> GetQueueAsync(string search, string channel, string status, string evento,
        DateTime? start, DateTime? end, CancellationToken ct = default) =>
        await ReadQueueAsync(@"SELECT TOP(500) e.FilaEmailID,e.DataCadastro,ISNULL(p.RazaoSocial,''),e.Evento,'E-mail',e.Destino,e.Status,e.Tentativas,e.UltimoErro,
CAST(CASE WHEN e.Status IN ('aguardando','falhou') THEN 1 ELSE 0 END AS bit),CAST(CASE WHEN e.Status='aguardando' THEN 1 ELSE 0 END AS bit)
FROM dbo.DisparosFilaEmail e LEFT JOIN dbo.Pessoas p ON p.PessoaID=e.PessoaID
WHERE (@Canal='' OR @Canal='E-mail') AND (@Status='' OR e.Status=@Status) AND (@Evento='' OR e.Evento=@Evento)
AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR e.Destino LIKE '%'+@Search+'%' OR e.UltimoErro LIKE '%'+@Search+'%')
AND (@Start IS NULL OR e.DataCadastro>=@Start) AND (@End IS NULL OR e.DataCadastro<DATEADD(day,1,@End))
UNION ALL
SELECT TOP(500) w.WhatsappTecnicoID,w.DataCadastro,ISNULL(p.RazaoSocial,''),w.Evento,'WhatsApp','Não armazenado',w.StatusEntrega,w.Tentativas,w.StatusDetalhe,
CAST(0 AS bit),CAST(0 AS bit)
FROM dbo.DisparosWhatsappTecnico w LEFT JOIN dbo.Pessoas p ON p.PessoaID=w.PessoaID
WHERE (@Canal='' OR @Canal='WhatsApp') AND (@Status='' OR w.StatusEntrega=@Status OR w.Status=@Status) AND (@Evento='' OR w.Evento=@Evento)
AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR w.StatusDetalhe LIKE '%'+@Search+'%')
AND (@Start IS NULL OR w.DataCadastro>=@Start) AND (@End IS NULL OR w.DataCadastro<DATEADD(day,1,@End))
ORDER BY 2 DESC", search, channel, status, evento, start, end, ct);

    /// <summary>
    /// Same shape as the queue listing, but it reads the e-mail history table. WhatsApp rows show
    /// StatusAtualizadoEm, falling back to DataCadastro, yet the date filter still uses
    /// DataCadastro. BuildFilterCommand binds the filter parameters from these same arguments.
    /// </summary>
    public async Task<List<DisparoHistoricoItem>> GetHistoryAsync(string search, string channel, string status,
        string evento, DateTime? start, DateTime? end, CancellationToken ct = default)
    {
        var result = new List<DisparoHistoricoItem>();
        using var cn = await OpenAsync(ct);
        using var cmd = BuildFilterCommand(@"SELECT TOP(500) h.HistoricoEmailID,h.DataEvento,ISNULL(p.RazaoSocial,''),h.Evento,'E-mail',h.Destino,h.Status,h.Detalhe
FROM dbo.DisparosHistoricoEmail h LEFT JOIN dbo.Pessoas p ON p.PessoaID=h.PessoaID
WHERE (@Canal='' OR @Canal='E-mail') AND (@Status='' OR h.Status=@Status) AND (@Evento='' OR h.Evento=@Evento)
AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR h.Destino LIKE '%'+@Search+'%' OR h.Detalhe LIKE '%'+@Search+'%')
AND (@Start IS NULL OR h.DataEvento>=@Start) AND (@End IS NULL OR h.DataEvento<DATEADD(day,1,@End))
UNION ALL
SELECT TOP(500) w.WhatsappTecnicoID,COALESCE(w.StatusAtualizadoEm,w.DataCadastro),ISNULL(p.RazaoSocial,''),w.Evento,'WhatsApp','Não armazenado',w.StatusEntrega,w.StatusDetalhe
FROM dbo.DisparosWhatsappTecnico w LEFT JOIN dbo.Pessoas p ON p.PessoaID=w.PessoaID
WHERE (@Canal='' OR @Canal='WhatsApp') AND (@Status='' OR w.StatusEntrega=@Status) AND (@Evento='' OR w.Evento=@Evento)
AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR w.StatusDetalhe LIKE '%'+@Search+'%')
AND (@Start IS NULL OR w.DataCadastro>=@Start) AND (@End IS NULL OR w.DataCadastro<DATEADD(day,1,@End))
ORDER BY 2 DESC", cn, search, channel, status, evento, start, end);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // Columns are read by position in SELECT order, and column 0 is read as Int64 for both
        // branches. SpecifyKind only labels the stored time as UTC and does not convert it.
        while (await rd.ReadAsync(ct)) result.Add(new() { HistoricoID = rd.GetInt64(0),
            Quando = DateTime.SpecifyKind(rd.GetDateTime(1), DateTimeKind.Utc), Cliente = GetString(rd,2), Evento = GetString(rd,3),
            Canal = GetString(rd,4), Destino = GetString(rd,5), Status = GetString(rd,6), Detalhe = GetString(rd,7) });
        return result;
    }

    /// <summary>
    /// Cancels only while the row is still 'aguardando'. It returns false when the id does not
    /// exist or the row is in another status, for example already claimed as 'enviando'.
    /// </summary>
    public async Task<bool> CancelEmailAsync(long id, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("UPDATE dbo.DisparosFilaEmail SET Status='cancelado' WHERE FilaEmailID=@Id AND Status='aguardando'", cn);
        cmd.Parameters.AddWithValue("@Id", id);
        int rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    /// <summary>
    /// Requeues only 'falhou' rows and makes them due immediately for the next claim. Tentativas is
    /// not reset: a row that failed at 3 is claimed as 4, and one more failure sends it straight
    /// back to 'falhou'.
    /// </summary>
    public async Task<bool> RetryEmailAsync(long id, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(@"UPDATE dbo.DisparosFilaEmail SET Status='aguardando',ProximaTentativa=SYSUTCDATETIME(),
ProcessandoDesde=NULL,UltimoErro=NULL WHERE FilaEmailID=@Id AND Status='falhou'", cn);
        cmd.Parameters.AddWithValue("@Id", id);
        int rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    /// <summary>
    /// A single statement claims up to take due rows in FilaEmailID order. UPDLOCK with READPAST
    /// makes concurrent callers skip rows another caller has locked instead of claiming them twice.
    /// OUTPUT returns the values after the update, so Status reads 'enviando' and Tentativas
    /// already counts this attempt.
    /// </summary>
    public async Task<List<(long Id, DisparoFilaItem Item, string Subject, string Message)>> ClaimEmailAsync(int take,
        CancellationToken ct = default)
    {
        var result = new List<(long, DisparoFilaItem, string, string)>();
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(@";WITH claimed AS (
SELECT TOP(@Take) * FROM dbo.DisparosFilaEmail WITH (UPDLOCK, READPAST, ROWLOCK)
WHERE Status='aguardando' AND ProximaTentativa<=SYSUTCDATETIME() ORDER BY FilaEmailID)
UPDATE claimed SET Status='enviando',Tentativas=Tentativas+1,ProcessandoDesde=SYSUTCDATETIME()
OUTPUT inserted.FilaEmailID,inserted.DataCadastro,inserted.Evento,inserted.Destino,inserted.Status,inserted.Tentativas,
inserted.Assunto,inserted.Mensagem;", cn);
        cmd.Parameters.AddWithValue("@Take", take);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            // Canal is fixed because only the e-mail queue is claimed here. Quando is returned as
            // read, without a DateTimeKind.
            var item = new DisparoFilaItem { FilaID = rd.GetInt64(0), Quando = rd.GetDateTime(1), Evento = GetString(rd,2),
                Destino = GetString(rd,3), Status = GetString(rd,4), Tentativas = rd.GetInt32(5), Canal = "E-mail" };
            result.Add((item.FilaID, item, GetString(rd,6), GetString(rd,7)));
        }
        return result;
    }

    /// <summary>
    /// Runs the status update and the history insert in one transaction, so either both persist or
    /// neither does. The commands must be given tx because the connection has a pending local
    /// transaction.
    /// </summary>
    public async Task FinishEmailAsync(long id, bool success, string? detail, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var tx = cn.BeginTransaction();
        try
        {
            // The history row records 'falhou' for every failed attempt, even when the queue row
            // itself goes back to 'aguardando' for another try.
            string status = success ? "aceito" : "falhou";
            // On failure, the Tentativas value set by the claim chooses the outcome. At 1, the row
            // is retried after 1 minute. At 2, it is retried after 5 minutes. At 3 or more, it
            // becomes 'falhou', and ProximaTentativa gets +30 minutes but is not used unless
            // RetryEmailAsync requeues the row.
            string update = success ? "UPDATE dbo.DisparosFilaEmail SET Status='aceito',EnviadoEm=SYSUTCDATETIME(),ProcessandoDesde=NULL,UltimoErro=NULL WHERE FilaEmailID=@Id" :
                "UPDATE dbo.DisparosFilaEmail SET Status=CASE WHEN Tentativas>=3 THEN 'falhou' ELSE 'aguardando' END,ProximaTentativa=DATEADD(minute,CASE WHEN Tentativas=1 THEN 1 WHEN Tentativas=2 THEN 5 ELSE 30 END,SYSUTCDATETIME()),ProcessandoDesde=NULL,UltimoErro=@Detail WHERE FilaEmailID=@Id";
            using (var cmd = new SqlCommand(update, cn, tx)) { cmd.Parameters.AddWithValue("@Id", id); cmd.Parameters.AddWithValue("@Detail", detail ?? (object)DBNull.Value); await cmd.ExecuteNonQueryAsync(ct); }
            // Copies the queue row's identifying columns as they stand after the update above,
            // inside the same transaction.
            using var hist = new SqlCommand(@"INSERT INTO dbo.DisparosHistoricoEmail(FilaEmailID,RegraID,Evento,EmpresaClienteID,PessoaID,
ContaReceberID,Destino,Assunto,Status,Detalhe)
SELECT FilaEmailID,RegraID,Evento,EmpresaClienteID,PessoaID,ContaReceberID,Destino,Assunto,@Status,@Detail FROM dbo.DisparosFilaEmail WHERE FilaEmailID=@Id", cn, tx);
            hist.Parameters.AddWithValue("@Id", id); hist.Parameters.AddWithValue("@Status", status); hist.Parameters.AddWithValue("@Detail", detail ?? (object)DBNull.Value);
            await hist.ExecuteNonQueryAsync(ct);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Lists every receivable that is neither cancelled nor settled, with its person's contact
    /// data. The company falls back from EmpresaOrigemID to EmpresaID, then to 0. Bloqueado is set
    /// when the due date is more than five days before the server's current date: due six days ago
    /// gives 1, five days ago gives 0. NOLOCK reads can include uncommitted rows.
    /// </summary>
    public async Task<List<DisparoContextoFinanceiro>> GetOpenFinancialContextsAsync(CancellationToken ct = default)
    {
        const string sql = @"SELECT cr.ContaReceberID,cr.PessoaID,ISNULL(p.EmpresaOrigemID,ISNULL(p.EmpresaID,0)),p.RazaoSocial,p.Email,p.Whatsapp,
cr.Valor,cr.DataVencimento,cr.DataQuitado,cr.NumeroLancamento,
CAST(CASE WHEN cr.DataVencimento<DATEADD(day,-5,CAST(GETDATE() AS date)) THEN 1 ELSE 0 END AS bit)
FROM dbo.ContasReceber cr WITH (NOLOCK) INNER JOIN dbo.Pessoas p WITH (NOLOCK) ON p.PessoaID=cr.PessoaID
WHERE ISNULL(cr.Cancelado,0)=0 AND ISNULL(cr.Quitado,0)=0";
        var result = new List<DisparoContextoFinanceiro>();
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // DataVencimento is read with GetDateTime, so a NULL due date in this query would throw.
        // The settlement date goes through GetDate.
        while (await rd.ReadAsync(ct)) result.Add(new() { ContaReceberID = rd.GetInt32(0), PessoaID = rd.GetInt64(1),
            EmpresaClienteID = rd.GetInt32(2), Cliente = GetString(rd,3), Email = GetString(rd,4), Whatsapp = GetString(rd,5),
            Valor = rd.GetDecimal(6), Vencimento = rd.GetDateTime(7), Pagamento = GetDate(rd,8), NumeroFatura = GetString(rd,9), Bloqueado = rd.GetBoolean(10) });
        return result;
    }

    /// <summary>
    /// Lists receivables settled within the calendar day of date, using a half-open
    /// midnight-to-midnight range. No Bloqueado column is selected, so that property keeps its
    /// default.
    /// </summary>
    public async Task<List<DisparoContextoFinanceiro>> GetPaidFinancialContextsAsync(DateTime date, CancellationToken ct = default)
    {
        const string sql = @"SELECT cr.ContaReceberID,cr.PessoaID,ISNULL(p.EmpresaOrigemID,ISNULL(p.EmpresaID,0)),p.RazaoSocial,p.Email,p.Whatsapp,
cr.Valor,cr.DataVencimento,cr.DataQuitado,cr.NumeroLancamento
FROM dbo.ContasReceber cr INNER JOIN dbo.Pessoas p ON p.PessoaID=cr.PessoaID
WHERE ISNULL(cr.Cancelado,0)=0 AND ISNULL(cr.Quitado,0)=1 AND cr.DataQuitado>=@Inicio AND cr.DataQuitado<@Fim";
        var result = new List<DisparoContextoFinanceiro>();
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@Inicio", date.Date); cmd.Parameters.AddWithValue("@Fim", date.Date.AddDays(1));
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) result.Add(new() { ContaReceberID = rd.GetInt32(0), PessoaID = rd.GetInt64(1),
            EmpresaClienteID = rd.GetInt32(2), Cliente = GetString(rd,3), Email = GetString(rd,4), Whatsapp = GetString(rd,5),
            Valor = rd.GetDecimal(6), Vencimento = rd.GetDateTime(7), Pagamento = GetDate(rd,8), NumeroFatura = GetString(rd,9) });
        return result;
    }

    /// <summary>
    /// Returns raw SQL appended to the open-receivables CTE. An unrecognised target adds no filter,
    /// which keeps every open receivable. BETWEEN is inclusive: vencendo_3dias covers today plus
    /// three days, four dates in all.
    /// </summary>
    static string BroadcastAlvoWhere(string tipoAlvo) => tipoAlvo switch
    {
        "inadimplentes" => "AND cr.DataVencimento < CAST(GETDATE() AS date)",
        "vence_hoje" => "AND cr.DataVencimento = CAST(GETDATE() AS date)",
        "vencendo_3dias" => "AND cr.DataVencimento BETWEEN CAST(GETDATE() AS date) AND DATEADD(day,3,CAST(GETDATE() AS date))",
        "vencendo_7dias" => "AND cr.DataVencimento BETWEEN CAST(GETDATE() AS date) AND DATEADD(day,7,CAST(GETDATE() AS date))",
        _ => string.Empty,
    };

    /// <summary>
    /// For "email", the address must be non-blank and match LIKE '%_@_%.%'. That means at least one
    /// character before @, and some text after it that contains a dot. Any other canal value checks
    /// WhatsApp instead.
    /// </summary>
    static string BroadcastContatoWhere(string canal) => canal == "email"
        ? @"NULLIF(LTRIM(RTRIM(p.Email)),'') IS NOT NULL AND p.Email LIKE '%_@_%.%'"
        : "NULLIF(LTRIM(RTRIM(p.Whatsapp)),'') IS NOT NULL";

    /// <summary>
    /// Returns one page of broadcast recipients and the total matching count. diaVencimento is used
    /// only by the inadimplentes path. Otherwise, each person's earliest-due matching open
    /// receivable is picked (ties broken by ContaReceberID) before the contact and search filters
    /// run. Results are paged by name, and the newest non-cancelled boleto for that receivable is
    /// attached.
    /// </summary>
    public async Task<(List<DisparoBroadcastDestinatario> Result, int Total)> GetBroadcastRecipientsAsync(
        string tipoAlvo,
        string canal,
        string search,
        int page,
        int pageSize,
        CancellationToken ct = default,
        int? diaVencimento = null)
    {
        // Defaulters go through their own query and never reach the representative-invoice SQL
        // below.
        if (tipoAlvo == "inadimplentes")
            return await GetInadimplentesRecipientsAsync(canal, search, page, pageSize, diaVencimento, ct);

        // Uma fatura representativa por cliente na lista.
        string sql = $@";WITH abertas AS (
    SELECT cr.ContaReceberID, cr.PessoaID, cr.Valor, cr.DataVencimento, cr.NumeroLancamento,
           ROW_NUMBER() OVER (PARTITION BY cr.PessoaID ORDER BY cr.DataVencimento, cr.ContaReceberID) AS rn
    FROM dbo.ContasReceber cr WITH (NOLOCK)
    WHERE ISNULL(cr.Cancelado,0)=0 AND ISNULL(cr.Quitado,0)=0 {BroadcastAlvoWhere(tipoAlvo)}
),
reps AS (SELECT ContaReceberID, PessoaID, Valor, DataVencimento, NumeroLancamento FROM abertas WHERE rn=1),
pagina AS (
    SELECT r.ContaReceberID, r.PessoaID, p.RazaoSocial, ISNULL(p.CNPJCPF,'') AS Documento, ISNULL(p.Whatsapp,'') AS Whatsapp, ISNULL(p.Email,'') AS Email, r.Valor, r.DataVencimento, ISNULL(r.NumeroLancamento,'') AS NumeroFatura, COUNT(*) OVER() AS Total
    FROM reps r INNER JOIN dbo.Pessoas p WITH (NOLOCK) ON p.PessoaID=r.PessoaID
    WHERE {BroadcastContatoWhere(canal)}
      AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR ISNULL(p.CNPJCPF,'') LIKE '%'+@Search+'%' OR ISNULL(p.Whatsapp,'') LIKE '%'+@Search+'%' OR ISNULL(p.Email,'') LIKE '%'+@Search+'%')
    ORDER BY p.RazaoSocial
    OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY
)
SELECT pg.ContaReceberID, pg.PessoaID, pg.RazaoSocial, pg.Documento, pg.Whatsapp, pg.Email, pg.Valor, pg.DataVencimento, pg.NumeroFatura, bol.GUID, bol.Link, bol.LinhaDigitavel, pg.Total
FROM pagina pg
OUTER APPLY (SELECT TOP 1 b.GUID,b.Link,b.LinhaDigitavel FROM dbo.Boletos b WITH (NOLOCK) WHERE b.ContaReceberID=pg.ContaReceberID AND (b.Cancelado=0 OR b.Cancelado IS NULL) ORDER BY b.BoletoID DESC) bol
ORDER BY pg.RazaoSocial;";

        // total is taken from COUNT(*) OVER(), which is computed before OFFSET/FETCH and so counts
        // all filtered recipients. A page past the end returns no rows, and total stays 0.
        var itens = new List<DisparoBroadcastDestinatario>();
        int total = 0;
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(sql, cn);
        // A null search becomes an empty string, which turns the search filter off in the SQL.
        cmd.Parameters.AddWithValue("@Search", (search ?? "").Trim());
        // Page 1 gives offset 0, and page 3 with pageSize 20 gives 40. A page of 0 or below is
        // clamped to offset 0.
        cmd.Parameters.AddWithValue("@Offset", Math.Max(0, (page - 1) * pageSize));
        // Whatever pageSize is requested, a single page fetches between 1 and 500 rows.
        cmd.Parameters.AddWithValue("@PageSize", Math.Clamp(pageSize, 1, 500));
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            // Every row carries the same windowed total, so keeping the last value read is enough.
            total = rd.GetInt32(12);
            // Columns 9 to 11 come from the OUTER APPLY and are NULL when the receivable has no
            // non-cancelled boleto.
            var bol = ReadBoleto(rd, 9, 10, 11);
            itens.Add(new DisparoBroadcastDestinatario
            {
                ContaReceberID = rd.GetInt32(0),
                PessoaID = rd.GetInt64(1),
                Cliente = GetString(rd, 2),
                Documento = GetString(rd, 3),
                Whatsapp = GetString(rd, 4),
                Email = GetString(rd, 5),
                Valor = rd.GetDecimal(6),
                Vencimento = rd.GetDateTime(7),
                NumeroFatura = GetString(rd, 8),
                LinkBoleto = bol.Item1,
                LinhaDigitavel = bol.Item2,
            });
        }
        return (itens, total);
    }

}
