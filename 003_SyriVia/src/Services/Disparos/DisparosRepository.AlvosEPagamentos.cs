/*
 * Reads and updates the dispatch campaign tables in SQL Server, and finds the boleto and financial
 * data for a receivable. Each method opens its own connection through OpenAsync and disposes it
 * before returning. A sending worker is expected to call GetPendingAlvosAsync, then MarkAlvoAsync
 * once per target, then FinishCampanhaIfDoneAsync to close the campaign. Payment events flow
 * through RegisterPaymentAsync, then ClaimPaymentsAsync, then MarkPaymentProcessedAsync.
 * GetBoletoAsync and GetFinancialContextAsync share one boleto-matching predicate and one ranking.
 */
using System.Data.SqlClient;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    /// <summary>
    /// Returns one page of campaigns and the filtered total. COUNT(*) OVER() repeats that total on
    /// every row, so a page past the end returns an empty list and a Total of 0. The offset comes
    /// from the page number: page=3 and pageSize=20 give offset 40 and fetch 20, and a page of 0 or
    /// less gives offset 0.
    /// </summary>
    public async Task<(List<DisparoCampanha> Items, int Total)> GetCampanhasAsync(
        string? search, string? status, int page, int pageSize, CancellationToken ct = default)
    {
        // The last column counts failed targets whose Detalhe does not start with one of the
        // listed missing-contact, not-found or test-mode texts. It is computed only when Falhas>0
        // and fills FalhasReenviaveis. The BIT column reports whether MensagemTemporaria is still
        // stored.
        const string sql = @"SELECT c.CampanhaID,c.Nome,c.TipoAlvo,c.CanalWhatsappID,c.IntervaloSegundos,c.TotalDestinatarios,c.Enviados,c.Falhas,c.Status,c.CriadoEm,c.IniciadoEm,c.ConcluidoEm,c.Canal,c.DiaVencimento,COUNT(*) OVER() AS Total,
    c.PausaCodigo, c.PausaMotivo, CAST(CASE WHEN c.MensagemTemporaria IS NULL THEN 0 ELSE 1 END AS BIT),
    CASE WHEN c.Falhas>0 THEN (SELECT COUNT(*) FROM dbo.DisparosCampanhaAlvos a WHERE a.CampanhaID=c.CampanhaID AND a.Status='falhou'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'Cliente sem%'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'Cliente não encontrado%'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'Sem WhatsApp%'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'Sem e-mail%'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'Modo teste%'
 AND ISNULL(a.Detalhe,'') NOT LIKE N'%não possui conta ativa no WhatsApp%') ELSE 0 END
FROM dbo.DisparosCampanhas c
WHERE (@Search='' OR ISNULL(c.Nome,'') LIKE '%'+@Search+'%') AND (@Status='' OR c.Status=@Status)
ORDER BY c.CampanhaID DESC OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;";
        var items = new List<DisparoCampanha>();
        int total = 0;
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(sql, cn);
        // Null becomes '' so the SQL test @Search='' turns the filter off. The same holds for
        // @Status.
        cmd.Parameters.AddWithValue("@Search", (search ?? string.Empty).Trim());
        cmd.Parameters.AddWithValue("@Status", (status ?? string.Empty).Trim());
        cmd.Parameters.AddWithValue("@Offset", Math.Max(0,(page-1)*pageSize));
        cmd.Parameters.AddWithValue("@PageSize", Math.Clamp(pageSize,1,100));
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while(await rd.ReadAsync(ct)){ total=rd.GetInt32(14);
            // The ordinals must follow the SELECT order. Total sits at 14, between DiaVencimento
            // and PausaCodigo. CriadoEm is read as non-null and marked UTC. DiaVencimento is read
            // as a byte.
            string tipoAlvo=GetString(rd,2); items.Add(new DisparoCampanha{CampanhaID=rd.GetInt64(0),Nome=rd.IsDBNull(1)?null:rd.GetString(1),TipoAlvo=tipoAlvo,PublicoRotulo=DisparosPublicos.Rotulo(tipoAlvo),CanalWhatsappID=rd.IsDBNull(3)?null:rd.GetInt32(3),IntervaloSegundos=rd.GetInt32(4),TotalDestinatarios=rd.GetInt32(5),Enviados=rd.GetInt32(6),Falhas=rd.GetInt32(7),Status=GetString(rd,8),CriadoEm=DateTime.SpecifyKind(rd.GetDateTime(9),DateTimeKind.Utc),IniciadoEm=GetUtcDate(rd,10),ConcluidoEm=GetUtcDate(rd,11),Canal=GetString(rd,12),DiaVencimento=rd.IsDBNull(13)?null:rd.GetByte(13),PausaCodigo=rd.IsDBNull(15)?null:rd.GetString(15),PausaMotivo=rd.IsDBNull(16)?null:rd.GetString(16),MensagemDisponivel=rd.GetBoolean(17),FalhasReenviaveis=rd.GetInt32(18)}); }
        return (items,total);
    }
    public async Task<(List<DisparoCampanhaAlvoView> Items, int Total)> GetCampanhaAlvosAsync(
        long campanhaID, string? search, int page, int pageSize, CancellationToken ct = default)
    {
        // The INNER JOIN to Pessoas drops any target without a matching person from both the items
        // and the Total. The search matches the name or the document.
        const string sql = @"SELECT a.AlvoID, p.RazaoSocial, ISNULL(p.CNPJCPF,''), a.Status, a.Detalhe, a.ProcessadoEm, COUNT(*) OVER() AS Total
FROM dbo.DisparosCampanhaAlvos a INNER JOIN dbo.Pessoas p ON p.PessoaID = a.PessoaID
WHERE a.CampanhaID=@Camp AND (@Search='' OR p.RazaoSocial LIKE '%'+@Search+'%' OR ISNULL(p.CNPJCPF,'') LIKE '%'+@Search+'%')
ORDER BY a.AlvoID OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;";
        var items = new List<DisparoCampanhaAlvoView>();
        int total = 0;
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@Camp", campanhaID);
        cmd.Parameters.AddWithValue("@Search", (search ?? string.Empty).Trim());
        cmd.Parameters.AddWithValue("@Offset", Math.Max(0,(page-1)*pageSize));
        cmd.Parameters.AddWithValue("@PageSize", Math.Clamp(pageSize,1,100));
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while(await rd.ReadAsync(ct)) { total=rd.GetInt32(6);
            items.Add(new DisparoCampanhaAlvoView{AlvoID=rd.GetInt64(0),Cliente=GetString(rd,1),Documento=GetString(rd,2),
                Status=GetString(rd,3),Detalhe=rd.IsDBNull(4)?null:rd.GetString(4),ProcessadoEm=GetUtcDate(rd,5)}); }
        return (items,total);
    }
    /// <summary>
    /// Only campaigns in one of the four active states are cancelled. It returns false for an
    /// unknown id or a campaign that is already finished. It also clears the stored message and the
    /// pause data.
    /// </summary>
    public async Task<bool> CancelCampanhaAsync(long id, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("UPDATE dbo.DisparosCampanhas SET Status='cancelada', ConcluidoEm=SYSUTCDATETIME(), MensagemTemporaria=NULL, PausaCodigo=NULL, PausaMotivo=NULL WHERE CampanhaID=@Id AND Status IN ('na_fila','em_andamento','pausada','cancelando')", cn);
        cmd.Parameters.AddWithValue("@Id", id);
        return await cmd.ExecuteNonQueryAsync(ct)>0;
    }

    /// <summary>
    /// Returns up to take pending targets in AlvoID order without changing their status. A repeat
    /// call made before MarkAlvoAsync returns the same rows.
    /// </summary>
    public async Task<List<(long AlvoID,int ContaReceberID,long PessoaID)>> GetPendingAlvosAsync(long campanhaID,int take,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);
        using var cmd=new SqlCommand("SELECT TOP(@Take) AlvoID, ContaReceberID, PessoaID FROM dbo.DisparosCampanhaAlvos WHERE CampanhaID=@Camp AND Status='pendente' ORDER BY AlvoID",cn);
        cmd.Parameters.AddWithValue("@Take",take);cmd.Parameters.AddWithValue("@Camp",campanhaID);
        using var rd=await cmd.ExecuteReaderAsync(ct); var result=new List<(long,int,long)>();
        while(await rd.ReadAsync(ct)) result.Add((rd.GetInt64(0),rd.GetInt32(1),rd.GetInt64(2))); return result;
    }
    /// <summary>
    /// Sets the target's outcome and adds 1 to exactly one campaign counter, Enviados on success or
    /// Falhas on failure. The counters are incremented, not recounted, so marking the same target
    /// twice counts it twice.
    /// </summary>
    public async Task MarkAlvoAsync(long campanhaID,long alvoID,bool success,string? externalID,string? detalhe,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand(
@"UPDATE dbo.DisparosCampanhaAlvos SET Status=@Status, ExternalID=@Ext, Detalhe=@Det, ProcessadoEm=SYSUTCDATETIME() WHERE AlvoID=@Id;
UPDATE dbo.DisparosCampanhas SET Enviados=Enviados+@Env, Falhas=Falhas+@Fal WHERE CampanhaID=@Camp;",cn);
        cmd.Parameters.AddWithValue("@Status",success?"enviado":"falhou");cmd.Parameters.AddWithValue("@Ext",(object?)externalID??DBNull.Value);cmd.Parameters.AddWithValue("@Det",(object?)detalhe??DBNull.Value);
        cmd.Parameters.AddWithValue("@Id",alvoID);cmd.Parameters.AddWithValue("@Env",success?1:0);cmd.Parameters.AddWithValue("@Fal",success?0:1);cmd.Parameters.AddWithValue("@Camp",campanhaID);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns an empty string when the campaign does not exist or its Status is NULL.
    /// </summary>
    public async Task<string> GetCampanhaStatusAsync(long campanhaID,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand("SELECT Status FROM dbo.DisparosCampanhas WHERE CampanhaID=@Id",cn);
        cmd.Parameters.AddWithValue("@Id",campanhaID);
        return await cmd.ExecuteScalarAsync(ct) as string ?? string.Empty;
    }
    /// <summary>
    /// Runs only when no target is still pending and the campaign is em_andamento. For example,
    /// Enviados=8 and Falhas=2 give concluida_com_falhas, Enviados=0 and Falhas=3 give falhou, and
    /// no failures give concluida. The message is kept only for WhatsApp campaigns with failures
    /// and is cleared otherwise.
    /// </summary>
    public async Task FinishCampanhaIfDoneAsync(long campanhaID,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand(
@"IF NOT EXISTS(SELECT 1 FROM dbo.DisparosCampanhaAlvos WHERE CampanhaID=@Camp AND Status='pendente')
UPDATE dbo.DisparosCampanhas SET Status=CASE WHEN Enviados=0 AND Falhas>0 THEN 'falhou' WHEN Falhas>0 THEN 'concluida_com_falhas' ELSE 'concluida' END,
    ConcluidoEm=SYSUTCDATETIME(), MensagemTemporaria=CASE WHEN Falhas>0 AND Canal='whatsapp' THEN MensagemTemporaria ELSE NULL END
WHERE CampanhaID=@Camp AND Status='em_andamento';",cn);
        cmd.Parameters.AddWithValue("@Camp",campanhaID);await cmd.ExecuteNonQueryAsync(ct);
    }
    public async Task RegisterPaymentAsync(int contaReceberID,long pessoaID,int empresaID,DateTime paidAt,CancellationToken ct=default)
    {
        // The key is the lowercase hex SHA-256 of the event name, the receivable and paidAt in
        // round-trip format. The same receivable with the same paidAt, including its Kind, gives
        // the same key, so the conditional INSERT skips it. A different paidAt queues a new event.
        string key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"pagamento_confirmado|{contaReceberID}|{paidAt:O}"))).ToLowerInvariant();
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand(
@"INSERT dbo.DisparosEventosPendentes(Evento,EmpresaClienteID,PessoaID,ContaReceberID,ReferenciaEm,IdempotencyKey)
SELECT 'pagamento_confirmado',@Empresa,@Pessoa,@Conta,@Referencia,@Key
WHERE NOT EXISTS(SELECT 1 FROM dbo.DisparosEventosPendentes WHERE IdempotencyKey=@Key)",cn);
        cmd.Parameters.AddWithValue("@Empresa",empresaID);cmd.Parameters.AddWithValue("@Pessoa",pessoaID);
        cmd.Parameters.AddWithValue("@Conta",contaReceberID);cmd.Parameters.AddWithValue("@Referencia",paidAt);cmd.Parameters.AddWithValue("@Key",key);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    public async Task<List<DisparoEventoPendente>> ClaimPaymentsAsync(int take,CancellationToken ct=default)
    {
        // UPDLOCK with READPAST lets workers running at the same time skip rows that another
        // worker has locked. ProcessandoEm acts as a 10-minute lease, so a claim never released
        // becomes claimable again after that. OUTPUT returns only the rows this call stamped, and
        // the list is empty when none qualify.
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand(
@";WITH claimed AS (SELECT TOP(@Take) * FROM dbo.DisparosEventosPendentes WITH (UPDLOCK,READPAST,ROWLOCK) WHERE Evento='pagamento_confirmado' AND ProcessadoEm IS NULL AND (ProcessandoEm IS NULL OR ProcessandoEm<DATEADD(minute,-10,SYSUTCDATETIME())) ORDER BY EventoPendenteID)
UPDATE claimed SET ProcessandoEm=SYSUTCDATETIME() OUTPUT inserted.EventoPendenteID,inserted.ContaReceberID,inserted.ReferenciaEm;",cn);
        cmd.Parameters.AddWithValue("@Take",take);using var rd=await cmd.ExecuteReaderAsync(ct);var result=new List<DisparoEventoPendente>();
        while(await rd.ReadAsync(ct))result.Add(new DisparoEventoPendente{EventoPendenteID=rd.GetInt64(0),ContaReceberID=rd.GetInt32(1),ReferenciaEm=rd.GetDateTime(2)});
        return result;
    }
    /// <summary>
    /// processed=true stamps ProcessadoEm. false leaves it NULL and clears the lease, so the next
    /// ClaimPaymentsAsync can take the event at once without waiting 10 minutes.
    /// </summary>
    public async Task MarkPaymentProcessedAsync(long id,bool processed,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand("UPDATE dbo.DisparosEventosPendentes SET ProcessadoEm=CASE WHEN @Processed=1 THEN SYSUTCDATETIME() ELSE NULL END,ProcessandoEm=NULL WHERE EventoPendenteID=@Id",cn);
        cmd.Parameters.AddWithValue("@Id",id);cmd.Parameters.AddWithValue("@Processed",processed);await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// cr is pasted into the SQL text as a table alias and is not passed as a parameter. A boleto
    /// that is not cancelled matches on any of these: the same receivable, the receivable's
    /// ContaOrigemID, a non-blank NumeroDocumento equal to NumeroLancamento, or the same company,
    /// person and due date with a value within 0.01.
    /// </summary>
    private static string BoletoMatchWhere(string cr) => $@"(b.Cancelado = 0 OR b.Cancelado IS NULL)
    AND (
        b.ContaReceberID = {cr}.ContaReceberID
        OR ({cr}.ContaOrigemID IS NOT NULL AND b.ContaReceberID = {cr}.ContaOrigemID)
        OR (NULLIF(LTRIM(RTRIM(b.NumeroDocumento)), '') IS NOT NULL AND b.NumeroDocumento = {cr}.NumeroLancamento)
        OR (b.EmpresaID = {cr}.EmpresaID AND b.PessoaID = {cr}.PessoaID
            AND CAST(b.DataVencimento AS DATE) = CAST({cr}.DataVencimento AS DATE)
            AND ABS(CAST(ISNULL(b.ValorDocumento,0) AS decimal(18,2)) - CAST({cr}.Valor AS decimal(18,2))) < 0.01)
    )";

    /// <summary>
    /// Ranks direct receivable matches first, then document-number matches, then origin-receivable
    /// matches, then date-and-value matches. Ties go to the newest BoletoID.
    /// </summary>
    private static string BoletoMatchOrderBy(string cr) => $@"CASE
        WHEN b.ContaReceberID = {cr}.ContaReceberID THEN 0
        WHEN NULLIF(LTRIM(RTRIM(b.NumeroDocumento)), '') IS NOT NULL AND b.NumeroDocumento = {cr}.NumeroLancamento THEN 1
        WHEN {cr}.ContaOrigemID IS NOT NULL AND b.ContaReceberID = {cr}.ContaOrigemID THEN 2
        ELSE 3
    END, b.BoletoID DESC";

    /// <summary>
    /// Returns (null,null) when the receivable does not exist or no boleto matches. ReadBoleto
    /// receives the ordinals of GUID, Link and LinhaDigitavel.
    /// </summary>
    public async Task<(string? Link,string? Linha)> GetBoletoAsync(int contaReceberID,CancellationToken ct=default)
    {
        string sql=@"SELECT TOP 1 b.GUID, b.Link, b.LinhaDigitavel
FROM dbo.ContasReceber cr WITH (NOLOCK)
INNER JOIN dbo.Boletos b WITH (NOLOCK) ON " + BoletoMatchWhere("cr") + @"
WHERE cr.ContaReceberID=@Conta
ORDER BY " + BoletoMatchOrderBy("cr");
        using var cn=await OpenAsync(ct);
        using var cmd=new SqlCommand(sql,cn);cmd.Parameters.AddWithValue("@Conta",contaReceberID);
        using var rd=await cmd.ExecuteReaderAsync(ct);return await rd.ReadAsync(ct)?ReadBoleto(rd,0,1,2):(null,null);
    }
    public async Task<DisparoContextoFinanceiro?> GetFinancialContextAsync(int contaID,CancellationToken ct=default)
    {
        // OUTER APPLY keeps the receivable row even when no boleto matches, and the boleto columns
        // then come back NULL. The company falls back from EmpresaOrigemID to EmpresaID and then
        // to 0.
        string sql=$@"SELECT TOP(1) cr.ContaReceberID,cr.PessoaID,ISNULL(p.EmpresaOrigemID,ISNULL(p.EmpresaID,0)),p.RazaoSocial,p.Email,p.Whatsapp,cr.Valor,cr.DataVencimento,cr.DataQuitado,cr.NumeroLancamento,bol.GUID,bol.Link,bol.LinhaDigitavel
FROM dbo.ContasReceber cr INNER JOIN dbo.Pessoas p ON p.PessoaID=cr.PessoaID
OUTER APPLY (SELECT TOP 1 b.GUID,b.Link,b.LinhaDigitavel FROM dbo.Boletos b WITH (NOLOCK) WHERE {BoletoMatchWhere("cr")} ORDER BY {BoletoMatchOrderBy("cr")}) bol
WHERE cr.ContaReceberID=@Conta";
        using var cn=await OpenAsync(ct);
        using var cmd=new SqlCommand(sql,cn);cmd.Parameters.AddWithValue("@Conta",contaID);using var rd=await cmd.ExecuteReaderAsync(ct);
        // A missing receivable, or one whose person row does not join, yields null.
        if(!await rd.ReadAsync(ct))return null;
        (string? Link,string? Linha) boleto=ReadBoleto(rd,10,11,12);
        // Valor and Vencimento are read as non-null, while Pagamento goes through GetDate and may
        // be null.
        return new DisparoContextoFinanceiro{ContaReceberID=rd.GetInt32(0),PessoaID=rd.GetInt64(1),EmpresaClienteID=rd.GetInt32(2),
            Cliente=GetString(rd,3),Email=GetString(rd,4),Whatsapp=GetString(rd,5),Valor=rd.GetDecimal(6),Vencimento=rd.GetDateTime(7),Pagamento=GetDate(rd,8),
            NumeroFatura=GetString(rd,9),LinkBoleto=boleto.Link,
            LinhaDigitavel=boleto.Linha};
    }
    /// <summary>
    /// A null external keeps the stored ExternalID through COALESCE, but a null delivery or detail
    /// overwrites the column with NULL. EnviadoEm is re-stamped on every call with status
    /// 'enviado'. An unknown id changes nothing and raises no error.
    /// </summary>
    public async Task UpdateWhatsappTechnicalAsync(long id,string status,string? delivery,string? external,string? detail,CancellationToken ct=default)
    {
        using var cn=await OpenAsync(ct);using var cmd=new SqlCommand(
@"UPDATE dbo.DisparosWhatsappTecnico SET Status=@Status,StatusEntrega=@Delivery,ExternalID=COALESCE(@External,ExternalID),StatusDetalhe=@Detail,StatusAtualizadoEm=SYSUTCDATETIME(),EnviadoEm=CASE WHEN @Status='enviado' THEN SYSUTCDATETIME() ELSE EnviadoEm END WHERE WhatsappTecnicoID=@Id",cn);
        cmd.Parameters.AddWithValue("@Id",id);cmd.Parameters.AddWithValue("@Status",status);cmd.Parameters.AddWithValue("@Delivery",(object?)delivery??DBNull.Value);cmd.Parameters.AddWithValue("@External",(object?)external??DBNull.Value);cmd.Parameters.AddWithValue("@Detail",(object?)detail??DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
