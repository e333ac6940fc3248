using Emissor.Core.Models;
using Emissor.Infrastructure.Services;

namespace SyncNFe;

/// <summary>
/// The web service's answer that an NFCom was already authorized and its authorization reconciled
/// on the server (error code NFComJaAutorizadaReconciliada): nothing is sent again, and the log says so.
/// </summary>
internal static class MensagemNFComJaAutorizada
{
    internal static bool EhRespostaReconciliada(WebServiceApiException resposta)
    {
        return string.Equals(resposta?.ApiErrorCode, ApiErrorCodes.NFComJaAutorizadaReconciliada, StringComparison.Ordinal);
    }

    internal static string Criar(long? numero, int serie)
    {
        return DocumentoFiscalMensagem.Identificar(62, numero, serie.ToString()) +
            " já estava autorizada pela SEFAZ; a autorização foi reconciliada pelo WebService e a nota não será transmitida novamente.";
    }
}
