namespace SyncNFe;

/// <summary>
/// The log line of a document authorized and finalized: names it as the other log lines do
/// (DocumentoFiscalMensagem) and adds the e-mail status the web service reported, when there is one.
/// </summary>
internal static class MensagemSucessoEnvioFiscal
{
    internal static string Criar(int modelo, long? numero, int serie, string? emailStatus)
    {
        var mensagem = DocumentoFiscalMensagem.Identificar(modelo, numero, serie.ToString()) + " autorizada com sucesso.";
        return string.IsNullOrWhiteSpace(emailStatus)
            ? mensagem
            : mensagem + " E-mail: " + emailStatus!.Trim() + ".";
    }
}
