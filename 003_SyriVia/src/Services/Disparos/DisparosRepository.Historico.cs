/*
 * Records the results of mass broadcasts and holds the shared helpers that the repository's other
 * parts use. WhatsApp results go into a technical table under a key hashed from campaign and
 * target, so a failed row is retried in place and a sent row is left alone. Email results are
 * appended to a history table, and later delivery callbacks update WhatsApp rows by the provider's
 * external id. Each public method opens its own connection through OpenAsync and disposes it when
 * done. The private helpers read nullable columns, resolve billet links and build parameterised
 * commands for rules, filters, dispatch rows and queue reads.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using SyriVia.Services.Billet;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    public async Task InsertBroadcastTechnicalAsync(long campanhaId, long alvoId, int canalWhatsappID, DisparoContextoFinanceiro context, bool success, string? externalID, string? detalhe, CancellationToken ct = default)
    {
        // The key is the SHA-256 of "disparo_massa|{campanhaId}|{alvoId}" as 64 lowercase hex
        // characters. For example, campaign 7 and target 42 hash "disparo_massa|7|42", and the
        // same pair always gives the same key, so repeated calls reach the same row.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"disparo_massa|{campanhaId}|{alvoId}"))).ToLowerInvariant();
        using var cn = await OpenAsync(ct);
        // The update only touches a row with this key whose Status is 'falhou': it increments
        // Tentativas and sets EnviadoEm only on success. If no row was updated, the insert runs
        // only when no row with the key exists at all, so a row already 'enviado' is never changed
        // and a repeat send for that pair writes nothing.
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosWhatsappTecnico SET CanalWhatsappID=@CanalID,Status=@Status,ExternalID=@Ext,StatusEntrega=@Entrega,StatusDetalhe=@Detalhe,
    StatusAtualizadoEm=SYSUTCDATETIME(),EnviadoEm=CASE WHEN @Sucesso=1 THEN SYSUTCDATETIME() ELSE EnviadoEm END,Tentativas=Tentativas+1
WHERE IdempotencyKey=@Key AND Status='falhou';
IF @@ROWCOUNT=0
INSERT dbo.DisparosWhatsappTecnico(RegraID,CanalWhatsappID,Evento,EmpresaClienteID,PessoaID,ContaReceberID,Status,ExternalID,StatusEntrega,StatusDetalhe,StatusAtualizadoEm,EnviadoEm,IdempotencyKey)
SELECT NULL,@CanalID,'disparo_massa',@EmpresaID,@PessoaID,@ContaID,@Status,@Ext,@Entrega,@Detalhe,SYSUTCDATETIME(),CASE WHEN @Sucesso=1 THEN SYSUTCDATETIME() ELSE NULL END,@Key
WHERE NOT EXISTS(SELECT 1 FROM dbo.DisparosWhatsappTecnico WHERE IdempotencyKey=@Key);
""", cn);
        // Success maps to Status 'enviado' with StatusEntrega 'aceito', and failure sets both to
        // 'falhou'. Null externalID or detalhe are stored as DBNull.
        cmd.Parameters.AddWithValue("@CanalID", canalWhatsappID); cmd.Parameters.AddWithValue("@EmpresaID", context.EmpresaClienteID); cmd.Parameters.AddWithValue("@PessoaID", context.PessoaID); cmd.Parameters.AddWithValue("@ContaID", context.ContaReceberID); cmd.Parameters.AddWithValue("@Status", success ? "enviado" : "falhou"); cmd.Parameters.AddWithValue("@Ext", (object?)externalID ?? DBNull.Value); cmd.Parameters.AddWithValue("@Entrega", success ? "aceito" : "falhou"); cmd.Parameters.AddWithValue("@Detalhe", (object?)detalhe ?? DBNull.Value); cmd.Parameters.AddWithValue("@Sucesso", success ? 1 : 0); cmd.Parameters.AddWithValue("@Key", key);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This insert has no idempotency key, so every call adds a new row. Status is 'aceito' on
    /// success and 'falhou' otherwise, and a null subject or detail is stored as DBNull.
    /// </summary>
    public async Task InsertBroadcastEmailHistoryAsync(DisparoContextoFinanceiro context, string destino, string? assunto, bool success, string? detalhe, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
INSERT dbo.DisparosHistoricoEmail(RegraID,Evento,EmpresaClienteID,PessoaID,ContaReceberID,Destino,Assunto,Status,Detalhe)
VALUES(NULL,'disparo_massa',@Empresa,@Pessoa,@Conta,@Destino,@Assunto,@Status,@Detalhe)
""", cn);
        cmd.Parameters.AddWithValue("@Empresa", context.EmpresaClienteID); cmd.Parameters.AddWithValue("@Pessoa", context.PessoaID); cmd.Parameters.AddWithValue("@Conta", context.ContaReceberID); cmd.Parameters.AddWithValue("@Destino", destino); cmd.Parameters.AddWithValue("@Assunto", (object?)assunto ?? DBNull.Value); cmd.Parameters.AddWithValue("@Status", success ? "aceito" : "falhou"); cmd.Parameters.AddWithValue("@Detalhe", (object?)detalhe ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Updates every row that carries this ExternalID, and matching no row is not an error. The
    /// status and delivery strings are written exactly as passed, without mapping.
    /// </summary>
    public async Task UpdateWhatsappDeliveryByExternalAsync(string externalID, string status, string delivery, string? detail, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosWhatsappTecnico SET Status=@Status,StatusEntrega=@Delivery,StatusDetalhe=@Detail,StatusAtualizadoEm=SYSUTCDATETIME() WHERE ExternalID=@External
""", cn);
        cmd.Parameters.AddWithValue("@External", externalID); cmd.Parameters.AddWithValue("@Status", status); cmd.Parameters.AddWithValue("@Delivery", delivery); cmd.Parameters.AddWithValue("@Detail", (object?)detail ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private async Task<SqlConnection> OpenAsync(CancellationToken ct) { var cn = new SqlConnection(_connectionString); await cn.OpenAsync(ct); return cn; }
    /// <summary>
    /// DBNull and a null conversion both become an empty string, so callers never receive null.
    /// </summary>
    private static string GetString(IDataRecord row, int i) => row.IsDBNull(i) ? string.Empty : Convert.ToString(row.GetValue(i)) ?? string.Empty;
    private static int? GetInt(IDataRecord row, int i) => row.IsDBNull(i) ? null : Convert.ToInt32(row.GetValue(i));

    private static DateTime? GetDate(IDataRecord row, int i) => row.IsDBNull(i) ? null : Convert.ToDateTime(row.GetValue(i));
    /// <summary>
    /// Only relabels Kind as Utc without shifting the clock value. This suits columns written with
    /// SYSUTCDATETIME, whereas GetDate leaves Kind as the driver returns it.
    /// </summary>
    private static DateTime? GetUtcDate(IDataRecord row, int i) => row.IsDBNull(i) ? null : DateTime.SpecifyKind(Convert.ToDateTime(row.GetValue(i)), DateTimeKind.Utc);
    /// <summary>
    /// A DBNull GUID becomes null before PublicBilletUrlHelper resolves the public URL from it and
    /// the stored link. A blank or whitespace link or line is returned as null rather than as an
    /// empty string.
    /// </summary>
    private static (string? Link, string? Linha) ReadBoleto(IDataRecord row, int guidIdx, int linkIdx, int linhaIdx)
    {
        var guid = row.IsDBNull(guidIdx) ? (Guid?)null : row.GetGuid(guidIdx);
        var link = PublicBilletUrlHelper.ResolvePublicUrl(guid, GetString(row, linkIdx));
        var line = GetString(row, linhaIdx);
        return (string.IsNullOrWhiteSpace(link) ? null : link, string.IsNullOrWhiteSpace(line) ? null : line);
    }

    private static async Task<List<int>> GetRuleDaysAsync(SqlConnection cn, int ruleId, CancellationToken ct)
    {
        // Returns the rule's reference days in ascending order on the caller's connection, or an
        // empty list when the rule has none.
        var result = new List<int>(); using var cmd = new SqlCommand("SELECT DiasReferencia FROM dbo.DisparosRegrasDias WHERE RegraID=@Id ORDER BY DiasReferencia", cn); cmd.Parameters.AddWithValue("@Id", ruleId); using var rd = await cmd.ExecuteReaderAsync(ct); while (await rd.ReadAsync(ct)) result.Add(rd.GetInt32(0)); return result;
    }

    /// <summary>
    /// The command joins the caller's transaction and must be disposed by the caller. Null optional
    /// limits and texts are sent as DBNull, and the name is trimmed before storage.
    /// </summary>
    private static SqlCommand BuildRuleCommand(string sql, SqlConnection cn, SqlTransaction tx, DisparoRegra r, int userID)
    {
        var cmd = new SqlCommand(sql, cn, tx);
        cmd.Parameters.AddWithValue("@Nome", r.Nome.Trim()); cmd.Parameters.AddWithValue("@Evento", r.Evento); cmd.Parameters.AddWithValue("@Ativa", r.Ativa); cmd.Parameters.AddWithValue("@Horario", r.Horario); cmd.Parameters.AddWithValue("@Whatsapp", (object?)r.LimiteDiarioWhatsapp ?? DBNull.Value); cmd.Parameters.AddWithValue("@Email", (object?)r.LimiteDiarioEmail ?? DBNull.Value); cmd.Parameters.AddWithValue("@MensagemWhatsapp", (object?)r.MensagemWhatsapp ?? DBNull.Value); cmd.Parameters.AddWithValue("@AssuntoEmail", (object?)r.AssuntoEmail ?? DBNull.Value); cmd.Parameters.AddWithValue("@MensagemEmail", (object?)r.MensagemEmail ?? DBNull.Value); cmd.Parameters.AddWithValue("@UserID", userID);
        return cmd;
    }

    /// <summary>
    /// Returns true when at least one row was affected.
    /// </summary>
    private async Task<bool> ExecuteRuleMutationAsync(string sql, int id, bool value, int userID, CancellationToken ct) { using var cn = await OpenAsync(ct); using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@Id", id); cmd.Parameters.AddWithValue("@Value", value); cmd.Parameters.AddWithValue("@UserID", userID); return await cmd.ExecuteNonQueryAsync(ct) > 0; }
    private static void FillDispatchParameters(SqlCommand cmd, DisparoRegra r, DisparoContextoFinanceiro c, string canal, DateTime reference)
    {
        cmd.Parameters.AddWithValue("@RegraID", r.RegraID); cmd.Parameters.AddWithValue("@Evento", r.Evento); cmd.Parameters.AddWithValue("@EmpresaID", c.EmpresaClienteID); cmd.Parameters.AddWithValue("@PessoaID", c.PessoaID); cmd.Parameters.AddWithValue("@ContaID", c.ContaReceberID);
        // The dispatch key comes from DisparoIdempotencia.Criar using rule, event, channel,
        // receivable and reference date, so those five values decide whether two dispatches count
        // as the same one.
        cmd.Parameters.AddWithValue("@Key", DisparoIdempotencia.Criar(r.RegraID, r.Evento, canal, c.ContaReceberID, reference));
    }

    private async Task<List<DisparoFilaItem>> ReadQueueAsync(string sql, string? search, string? channel, string? status, string? evento, DateTime? start, DateTime? end, CancellationToken ct)
    {
        // The SQL must return the columns in this fixed order. Tentativas and the two flag columns
        // are read with typed getters that throw on DBNull, and Quando is marked as UTC without
        // conversion.
        var result = new List<DisparoFilaItem>(); using var cn = await OpenAsync(ct); using var cmd = BuildFilterCommand(sql, cn, search, channel, status, evento, start, end); using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) result.Add(new DisparoFilaItem { FilaID = rd.GetInt64(0), Quando = DateTime.SpecifyKind(rd.GetDateTime(1), DateTimeKind.Utc), Cliente = GetString(rd, 2), Evento = GetString(rd, 3), Canal = GetString(rd, 4), Destino = GetString(rd, 5), Status = GetString(rd, 6), Tentativas = rd.GetInt32(7), Detalhe = GetString(rd, 8), PodeReprocessar = rd.GetBoolean(9), PodeCancelar = rd.GetBoolean(10) });
        return result;
    }

    private static SqlCommand BuildFilterCommand(string sql, SqlConnection cn, string? search, string? channel, string? status, string? evento, DateTime? start, DateTime? end)
    {
        var cmd = new SqlCommand(sql, cn);
        // Null and whitespace-only text filters both become an empty string, so the SQL has one
        // value meaning "not set". A missing date bound is sent as DBNull.
        cmd.Parameters.AddWithValue("@Search", search?.Trim() ?? string.Empty); cmd.Parameters.AddWithValue("@Canal", channel?.Trim() ?? string.Empty); cmd.Parameters.AddWithValue("@Status", status?.Trim() ?? string.Empty); cmd.Parameters.AddWithValue("@Evento", evento?.Trim() ?? string.Empty); cmd.Parameters.AddWithValue("@Start", (object?)start ?? DBNull.Value); cmd.Parameters.AddWithValue("@End", (object?)end ?? DBNull.Value);
        return cmd;
    }
}
