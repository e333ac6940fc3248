using System.Globalization;

namespace SyriVia.Services.Fiscal;

/// <summary>
/// Falha transitória da transmissão à SEFAZ.
/// Mantém a causa original para diagnóstico.
/// </summary>
public sealed class FalhaTransmissaoSefazException : Exception {
    public FalhaTransmissaoSefazException(string message, Exception innerException)
        : base(message, innerException) {
    }
}

/// <summary>
/// Define o limite de tempo das requisições à SEFAZ.
/// </summary>
public static class SefazRequestTimeoutPolicy {
    public const string EnvironmentVariableName = "VALBEVO_SEFAZ_HTTP_TIMEOUT_SECONDS";
    /// <summary>
    /// Used whenever the configured value falls outside 1 to 240 seconds.
    /// </summary>
    public const int DefaultTimeoutSeconds = 90;
    /// <summary>
    /// Evita valores artificiais que bloqueiam a fila por muito tempo.
    /// </summary>
    public const int MaxTimeoutSeconds = 240;

    public static int ResolveTimeoutSeconds()
        => ParseTimeoutSeconds(Environment.GetEnvironmentVariable(EnvironmentVariableName));

    /// <summary>Limite resolvido expresso em milissegundos.</summary>
    public static int ResolveTimeoutMilliseconds()
        => checked(ResolveTimeoutSeconds() * 1000);

    /// <summary>
    /// Interpreta o valor configurado.
    /// Ausência, inteiro inválido, zero, negativo ou valor acima do teto selecionam o limite padrão.
    /// </summary>
    internal static int ParseTimeoutSeconds(string? configuredValue)
        => int.TryParse(
               configuredValue,
               NumberStyles.Integer,
               CultureInfo.InvariantCulture,
               out int timeoutSeconds)
           && timeoutSeconds > 0
           && timeoutSeconds <= MaxTimeoutSeconds
            ? timeoutSeconds
            : DefaultTimeoutSeconds;
}
