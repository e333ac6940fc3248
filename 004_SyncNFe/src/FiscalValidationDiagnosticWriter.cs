using System.Text;
using System.Xml;
using Emissor.Infrastructure.Services;

namespace SyncNFe;

/// <summary>Where the diagnostic of a local fiscal validation failure was written.</summary>
internal sealed record FiscalValidationDiagnostic(string CaminhoDiagnostico, string? CaminhoXml)
{
    /// <summary>The sentence the user message ends with, pointing at the files to look at.</summary>
    public string ToUserMessage()
    {
        return CaminhoXml is null
            ? $"Diagnóstico salvo em: {CaminhoDiagnostico}."
            : $"Diagnóstico salvo em: {CaminhoDiagnostico}. XML rejeitado salvo em: {CaminhoXml}.";
    }
}

/// <summary>
/// Keeps the evidence of an XML that failed local validation (schema, signature, key) beside the
/// lot's files: a text with the message, the validation detail and the error, and the rejected XML
/// itself; the message also goes to the emitter's error log. Throws when the files can't be written,
/// which the caller reports as a secondary failure.
/// </summary>
internal static class FiscalValidationDiagnosticWriter
{
    internal static FiscalValidationDiagnostic Write(
        string diretorio,
        string logsPath,
        string prefixoArquivo,
        string identificador,
        long notaFiscalID,
        string mensagem,
        string detalheValidacao,
        XmlDocument? documento,
        Exception erro)
    {
        Directory.CreateDirectory(diretorio);
        var nomeBase = $"{prefixoArquivo}_{NomeSeguro(identificador, notaFiscalID)}_validacao_{DateTime.Now:yyyyMMddHHmmssfff}";

        string? caminhoXml = null;
        if (documento?.DocumentElement != null)
        {
            caminhoXml = Path.Combine(diretorio, nomeBase + ".xml");
            Utils.SaveXmlDocument(documento, caminhoXml);
        }

        var texto = new StringBuilder()
            .AppendLine($"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}")
            .AppendLine($"NotaFiscalID: {notaFiscalID}")
            .AppendLine($"Mensagem: {mensagem}")
            .AppendLine("Detalhe da validação:")
            .AppendLine(string.IsNullOrWhiteSpace(detalheValidacao) ? "(não informado)" : detalheValidacao)
            .AppendLine("Erro:")
            .AppendLine(erro?.ToString() ?? "(não informado)");
        var caminhoDiagnostico = Path.Combine(diretorio, nomeBase + ".txt");
        File.WriteAllText(caminhoDiagnostico, texto.ToString(), new UTF8Encoding(false));

        EmissorErrorLogWriter.Write(logsPath, $"{mensagem} Diagnóstico: {caminhoDiagnostico}.", erro);
        return new FiscalValidationDiagnostic(caminhoDiagnostico, caminhoXml);
    }

    /// <summary>The key (or the note's ID when blank) with only letters, digits, '-' and '_'.</summary>
    private static string NomeSeguro(string identificador, long notaFiscalID)
    {
        var nome = new string((identificador ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return nome.Length == 0 ? notaFiscalID.ToString() : nome;
    }
}
