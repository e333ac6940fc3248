/*
 * Reads one campaign's status, pause code and WhatsApp channel ID by campaign ID, or returns null
 * when no row matches.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services.Boletos;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    public async Task<(string Status, string? PausaCodigo, int? CanalWhatsappID)?> GetCampanhaAsync(long campanhaID, CancellationToken ct)
    {
        using var conn = await OpenAsync(ct);
        using var cmd = new SqlCommand("SELECT Status, PausaCodigo, CanalWhatsappID FROM dbo.DisparosCampanhas WHERE CampanhaID=@Id", conn);
        cmd.Parameters.AddWithValue("@Id", campanhaID);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // An unknown ID yields null rather than a tuple, so a missing campaign differs from one
        // with null fields.
        if (!await rd.ReadAsync(ct)) return null;
        var status = GetString(rd, 0);
        // Pause code and channel columns may be NULL, so each is checked and maps to a C# null.
        var pausa = rd.IsDBNull(1) ? null : rd.GetString(1);
        var canal = rd.IsDBNull(2) ? (int?)null : rd.GetInt32(2);
        return (status, pausa, canal);
    }
}
