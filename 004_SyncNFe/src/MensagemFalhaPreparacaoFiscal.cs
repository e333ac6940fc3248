namespace SyncNFe;

/// <summary>
/// The log line of a document that could not be prepared (generated, signed, validated or
/// registered) for sending: names it and gives the error in one line.
/// </summary>
internal static class MensagemFalhaPreparacaoFiscal
{
    internal static string Criar(int modelo, long? numero, int serie, Exception? erro)
    {
        var detalhe = frmPrincipal.NormalizarMensagemEmUmaLinha(erro?.Message);
        if (string.IsNullOrWhiteSpace(erro?.Message))
        {
            detalhe = "erro não informado";
        }

        return DocumentoFiscalMensagem.Identificar(modelo, numero, serie.ToString()) +
            " não foi preparada para envio. Erro: " + detalhe;
    }
}
