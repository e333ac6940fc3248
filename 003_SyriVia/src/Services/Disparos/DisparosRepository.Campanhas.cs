using System.Data.SqlClient;

namespace SyriVia.Services.Disparos;

/// <summary>
/// Campaign claiming and the pauses of campaigns and WhatsApp numbers, as DisparosService drives them.
/// </summary>
public sealed partial class DisparosRepository
{
    /// <summary>
    /// Takes the oldest queued campaign that still has its message and marks it running; null when
    /// none is queued. READPAST lets two workers claim different campaigns.
    /// </summary>
    public async Task<(long CampanhaID, string CanalTipo, int? CanalID, int Intervalo, string Mensagem, string? Assunto, string TipoAlvo, int? DiaVencimento)?> ClaimNextCampanhaAsync(CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
WITH proxima AS (
    SELECT TOP(1) * FROM dbo.DisparosCampanhas WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE Status='na_fila' AND MensagemTemporaria IS NOT NULL
    ORDER BY CampanhaID)
UPDATE proxima SET Status='em_andamento', IniciadoEm=ISNULL(IniciadoEm, SYSUTCDATETIME()), PausaCodigo=NULL, PausaMotivo=NULL
OUTPUT inserted.CampanhaID, inserted.Canal, inserted.CanalWhatsappID, inserted.IntervaloSegundos, inserted.MensagemTemporaria,
       inserted.AssuntoTemporario, inserted.TipoAlvo, inserted.DiaVencimento;
""", cn);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct)) return null;
        return (rd.GetInt64(0), GetString(rd, 1), rd.IsDBNull(2) ? null : rd.GetInt32(2), rd.GetInt32(3), GetString(rd, 4),
            rd.IsDBNull(5) ? null : rd.GetString(5), GetString(rd, 6), rd.IsDBNull(7) ? null : rd.GetByte(7));
    }

    /// <summary>
    /// WhatsApp sends recorded for the number since midnight in Brasília (rules and campaigns alike),
    /// the count the daily limit is checked against.
    /// </summary>
    public async Task<int> CountWhatsappHojeAsync(int canalWhatsappID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.DisparosWhatsappTecnico WHERE CanalWhatsappID=@Canal AND DataCadastro>=@Inicio", cn);
        cmd.Parameters.AddWithValue("@Canal", canalWhatsappID);
        cmd.Parameters.AddWithValue("@Inicio", DisparoProtecaoEnvio.InicioDoDiaUtc());
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Puts back in the queue the campaigns paused for a lost connection, and those paused by the daily
    /// limit when the number has quota again. Restrictions and repeated failures wait for a person.
    /// </summary>
    public async Task ResumeAutomaticPausesAsync(bool limiteDiarioLiberado, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosCampanhas SET Status='na_fila', PausaCodigo=NULL, PausaMotivo=NULL
WHERE Status='pausada' AND (PausaCodigo=@Canal OR (@Liberado=1 AND PausaCodigo=@Limite))
""", cn);
        cmd.Parameters.AddWithValue("@Canal", DisparoProtecaoEnvio.PausaCanalIndisponivel);
        cmd.Parameters.AddWithValue("@Limite", DisparoProtecaoEnvio.PausaLimiteDiario);
        cmd.Parameters.AddWithValue("@Liberado", limiteDiarioLiberado);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task PauseWhatsappChannelAsync(int canalWhatsappID, string codigo, string motivo, DateTime ateUtc, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosCanaisWhatsapp SET EnvioPausado=1, EnvioPausaCodigo=@Codigo, EnvioPausaMotivo=@Motivo, EnvioPausadoAte=@Ate, AtualizadoEm=SYSUTCDATETIME()
WHERE CanalWhatsappID=@Id
""", cn);
        cmd.Parameters.AddWithValue("@Id", canalWhatsappID);
        cmd.Parameters.AddWithValue("@Codigo", codigo);
        cmd.Parameters.AddWithValue("@Motivo", Limitar(motivo, 500));
        cmd.Parameters.AddWithValue("@Ate", ateUtc);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ReleaseWhatsappChannelAsync(int canalWhatsappID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosCanaisWhatsapp SET EnvioPausado=0, EnvioPausaCodigo=NULL, EnvioPausaMotivo=NULL, EnvioPausadoAte=NULL, AtualizadoEm=SYSUTCDATETIME()
WHERE CanalWhatsappID=@Id
""", cn);
        cmd.Parameters.AddWithValue("@Id", canalWhatsappID);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Puts a paused campaign back in the queue; false when it is not paused.</summary>
    public async Task<bool> ResumeCampanhaAsync(long campanhaID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("UPDATE dbo.DisparosCampanhas SET Status='na_fila', PausaCodigo=NULL, PausaMotivo=NULL WHERE CampanhaID=@Id AND Status='pausada'", cn);
        cmd.Parameters.AddWithValue("@Id", campanhaID);
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>The text cut to the column's size; null stays null.</summary>
    private static string? Limitar(string? valor, int tamanho) =>
        valor == null || valor.Length <= tamanho ? valor : valor.Substring(0, tamanho);
}
