using System;
using System.IO;
using System.Text;
using Emissor.Core.Models;

namespace Emissor.Infrastructure.Services;

/// <summary>
/// The emitter's technical error log: one file a day (erros-yyyyMMdd.txt) in the logs folder the
/// caller gives. Writing throws when the file can't be written; callers decide what to do then.
/// </summary>
public static class EmissorErrorLogWriter
{
    private static readonly object Sync = new object();

    /// <summary>Appends the message and the whole exception; returns the log file's path.</summary>
    public static string Write(string logsPath, string mensagem, Exception? exception)
    {
        Directory.CreateDirectory(logsPath);
        string path = Path.Combine(logsPath, $"erros-{DateTime.Now:yyyyMMdd}.txt");
        var texto = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
            .Append(" - ")
            .AppendLine(mensagem);
        if (exception != null)
        {
            texto.AppendLine(exception.ToString());
        }

        lock (Sync)
        {
            File.AppendAllText(path, texto.ToString(), new UTF8Encoding(false));
        }

        return path;
    }

    /// <summary>
    /// Keeps an audit line when the server says the finalization replaced an earlier send of the
    /// same document; writes nothing (and returns null) otherwise.
    /// </summary>
    public static string? WriteSubstituicaoAuditadaIfRequired(
        string logsPath,
        string tipo,
        AutorizacaoFinalizarRequest request,
        AutorizacaoFinalizadaDto resultado)
    {
        if (resultado == null || !resultado.EnvioAnteriorSubstituido)
        {
            return null;
        }

        return Write(
            logsPath,
            $"Substituição auditada na finalização {tipo}: o envio anterior foi substituído. " +
            $"NotaFiscalID: {request?.NotaFiscalID ?? 0}. " +
            $"TentativaEnvioID enviada: {request?.TentativaEnvioID ?? 0}; registrada: {resultado.TentativaEnvioID}. " +
            $"Chave: {request?.Chave}. Protocolo: {request?.NumeroProtocolo}.",
            null);
    }
}
