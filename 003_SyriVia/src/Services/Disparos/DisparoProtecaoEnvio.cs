/*
 * Decides how WhatsApp sending reacts to failures and paces itself. Classificar maps an exception
 * to a failure type from gateway codes, HTTP statuses, exception kinds or risk words in the
 * message, and PausaAteUtc chooses how long to pause. Other members add random spacing between
 * sends and between message parts, find the start of the current Brasília day in UTC, and build
 * the Portuguese pause reasons shown to users.
 */
using System.Net.Http;

namespace SyriVia.Services.Disparos;

public enum DisparoFalhaTipo
{
    CanalIndisponivel,
    Restricao,
    Destinatario,
    Desconhecida
}

public static class DisparoProtecaoEnvio
{
    public const string PausaCanalIndisponivel = "canal_indisponivel";
    public const string PausaRestricao = "restricao";
    public const string PausaLimiteDiario = "limite_diario";
    public const string PausaFalhasRepetidas = "falhas_repetidas";
    public const int IntervaloMinimoWhatsappSegundos = 30;
    public const int LimiteFalhasSeguidas = 3;
    public const int LimiteDiarioPadrao = 30;
    public const string MotivoCanalIndisponivel =
        "Conexão do WhatsApp indisponível. A campanha continua automaticamente quando o número reconectar.";
    public const string MotivoFalhasRepetidas =
        "Falhas repetidas no envio. Confira a conexão do WhatsApp e retome a campanha.";

    /// <summary>
    /// Substrings matched case-insensitively, so stems such as "restring" and "bloque" also catch
    /// longer forms like "restringiu" or "bloqueado".
    /// </summary>
    private static readonly string[] SinaisRisco =
        ["banned", "spam", "forbidden", "restrict", "restring", "bloque"];

    /// <summary>
    /// Gateway checks run in order, restriction first, so a 403 is treated as Restricao whatever
    /// its code. A gateway error that matches nothing else is scanned for risk words before it is
    /// called Desconhecida.
    /// </summary>
    public static DisparoFalhaTipo Classificar(Exception ex)
    {
        switch (ex)
        {
            case DisparoGatewayException gateway:
                if (gateway.Code == "account_restricted" || gateway.HttpStatus is 403 or 423)
                    return DisparoFalhaTipo.Restricao;

                if (gateway.Code is "destination_not_on_whatsapp" or "message_invalid")
                    return DisparoFalhaTipo.Destinatario;

                if (gateway.Code is "channel_not_connected" or "send_timeout" or "destination_resolution_unavailable"
                    || gateway.HttpStatus is 401 or 409 or 502 or 503 or 504)
                    return DisparoFalhaTipo.CanalIndisponivel;

                return ContemSinalRisco(gateway.Message)
                    ? DisparoFalhaTipo.Restricao
                    : DisparoFalhaTipo.Desconhecida;

            case HttpRequestException:
            case TaskCanceledException:
                return DisparoFalhaTipo.CanalIndisponivel;

            // An InvalidOperationException counts as an unavailable channel only when its message
            // says something was not configured; any other one goes to the risk-word check.
            case InvalidOperationException when ex.Message.Contains(
                "não foi configurado", StringComparison.OrdinalIgnoreCase):
                return DisparoFalhaTipo.CanalIndisponivel;

            default:
                return ContemSinalRisco(ex.Message)
                    ? DisparoFalhaTipo.Restricao
                    : DisparoFalhaTipo.Desconhecida;
        }
    }

    public static bool ContemSinalRisco(string? texto)
        => !string.IsNullOrWhiteSpace(texto)
           && SinaisRisco.Any(sinal => texto.Contains(sinal, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the gateway's positive retry-after value when there is one; otherwise the pause lasts
    /// 86,400 seconds, which is 24 hours from now.
    /// </summary>
    public static DateTime PausaAteUtc(Exception ex)
    {
        var segundos = (ex as DisparoGatewayException)?.RetryAfterSeconds;
        return DateTime.UtcNow.AddSeconds(segundos is > 0 ? segundos.Value : 86_400);
    }

    public static TimeSpan IntervaloComVariacao(int segundos)
    {
        if (segundos <= 0)
            return TimeSpan.Zero;

        // The factor falls between 1.0 and 1.5, so an interval of 30 seconds becomes somewhere
        // from 30 to 45 seconds; zero or negative input gives no wait.
        var fator = 1.0 + Random.Shared.NextDouble() * 0.5;
        return TimeSpan.FromSeconds(segundos * fator);
    }

    public static TimeSpan IntervaloEntrePartes()
        => TimeSpan.FromMilliseconds(Random.Shared.Next(3000, 6001));

    /// <summary>
    /// Início do dia corrente no horário de Brasília, em UTC.
    /// </summary>
    public static DateTime InicioDoDiaUtc()
    {
        var tz = DisparosService.BrasiliaTimeZone;
        // With a zone at UTC-3, 02:00 UTC is 23:00 of the previous local day, so the result is
        // 03:00 UTC on that previous day.
        var hojeBrasilia = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
        // Marking the date Unspecified stops ConvertTimeToUtc from rejecting it over a Kind that
        // does not match the zone.
        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(hojeBrasilia, DateTimeKind.Unspecified), tz);
    }

    public static string MotivoRestricao(DateTime ateUtc)
    {
        // The pause end is shown in Brasília time using the day/month/year hour:minute format.
        var ate = TimeZoneInfo.ConvertTimeFromUtc(ateUtc, DisparosService.BrasiliaTimeZone);
        return $"O WhatsApp restringiu o número por envio em massa. Envios pausados até {ate:dd/MM/yyyy HH:mm}; depois disso, retome a campanha manualmente.";
    }

    public static string MotivoLimiteDiario(int limite)
        => $"Limite diário de {limite} clientes por número atingido. A campanha continua automaticamente amanhã.";
}
