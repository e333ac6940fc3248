/*
 * Builds a deterministic idempotency key for one send by joining rule, event, channel, receivable
 * and reference day with pipes and hashing the text with SHA-256 into lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyriVia.Services.Disparos;

public static class DisparoIdempotencia
{
    public static string Criar(
        int regraID,
        string evento,
        string canal,
        int contaReceberID,
        DateTime referencia)
    {
        // Event and channel are trimmed and lowercased, and only the date of the reference is
        // kept, so " Aviso " at 08:00 and "aviso" at 17:00 on the same day give the same key.
        var bruto = string.Join(
            "|",
            regraID,
            evento.Trim().ToLowerInvariant(),
            canal.Trim().ToLowerInvariant(),
            contaReceberID,
            referencia.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(bruto)))
            .ToLowerInvariant();
    }
}
