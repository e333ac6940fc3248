/*
 * Validates a signed NFCom request and runs its transmission through a retry loop.
 * RequisicaoTransmissaoNFCom refuses blank XML, key or lot number at construction, so every
 * instance reaching PoliticaTransmissaoNFCom carries all three. ExecutarAsync calls the supplied
 * transmit delegate up to 12 times, waiting 20 seconds between attempts. It retries only when
 * EhFalhaTransitoria finds a network, HTTP or cancellation exception in the chain; any other
 * failure ends the loop at once and is rethrown.
 */
using System.Net;
using System.Net.Http;

namespace NFModelo62_lib
{
    /// <summary>
    /// Dados canonicos da autorizacao de uma NFCom antes da transmissao.
    /// </summary>
    public sealed record RequisicaoTransmissaoNFCom
    {
        public RequisicaoTransmissaoNFCom(string xmlAssinado, string chave, string numeroLote)
        {
            if (string.IsNullOrWhiteSpace(xmlAssinado))
            {
                throw new ArgumentException("XML assinado da NFCom nao informado.", nameof(xmlAssinado));
            }

            if (string.IsNullOrWhiteSpace(chave))
            {
                throw new ArgumentException("Chave canonica da NFCom nao informada.", nameof(chave));
            }

            if (string.IsNullOrWhiteSpace(numeroLote))
            {
                throw new ArgumentException("Numero do lote canonico da NFCom nao informado.", nameof(numeroLote));
            }

            XmlAssinado = xmlAssinado;
            Chave = chave;
            NumeroLote = numeroLote;
        }

        public string XmlAssinado { get; }

        public string Chave { get; }

        public string NumeroLote { get; }
    }

    /// <summary>
    /// Aplica retransmissao somente para falhas temporarias da SEFAZ.
    /// Rejeicoes fiscais e erros de validacao interrompem imediatamente o fluxo.
    /// </summary>
    public static class PoliticaTransmissaoNFCom
    {
        public static readonly TimeSpan IntervaloEntreTentativas = TimeSpan.FromSeconds(20);
        public const int MaximoTentativas = 12;

        public static async Task<string> ExecutarAsync(
            RequisicaoTransmissaoNFCom requisicao,
            Func<RequisicaoTransmissaoNFCom, Task<string>> transmitir,
            Func<TimeSpan, Task> aguardar = null,
            Action<int, int, Exception> aoAgendarNovaTentativa = null,
            Func<RequisicaoTransmissaoNFCom, bool> podeTransmitir = null)
        {
            ArgumentNullException.ThrowIfNull(transmitir);
            ArgumentNullException.ThrowIfNull(requisicao);

            // Callers may inject their own wait; without one the real Task.Delay is used, so
            // eleven transient failures cost 220 seconds of waiting before the twelfth attempt.
            aguardar ??= intervalo => Task.Delay(intervalo);
            Exception ultimoErro = null;

            for (int tentativa = 1; tentativa <= MaximoTentativas; tentativa++)
            {
                try
                {
                    // This is checked before every attempt, retries included; a refusal throws
                    // InvalidOperationException, which is not transient and so stops the loop
                    // without waiting.
                    if (podeTransmitir != null && !podeTransmitir(requisicao))
                    {
                        throw new InvalidOperationException("Envio da NFCom interrompido pelo usuario antes da transmissao.");
                    }

                    var retorno = await transmitir(requisicao).ConfigureAwait(false);
                    // A blank reply becomes a non-transient error, so it is never retried.
                    if (string.IsNullOrWhiteSpace(retorno))
                    {
                        throw new InvalidOperationException("SEFAZ retornou uma resposta vazia para o envio da NFCom.");
                    }

                    return retorno;
                }
                catch (Exception ex) when (EhFalhaTransitoria(ex) && tentativa < MaximoTentativas)
                {
                    // The filter runs before this catch is entered: on attempt 12 a transient
                    // error fails the tentativa < MaximoTentativas test and falls to the general
                    // catch below. The callback gets the attempt that just failed, e.g. (1, 12,
                    // ex) after the first.
                    ultimoErro = ex;
                    aoAgendarNovaTentativa?.Invoke(tentativa, MaximoTentativas, ex);
                    await aguardar(IntervaloEntreTentativas).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ultimoErro = ex;
                    break;
                }
            }

            throw ultimoErro ?? new InvalidOperationException("Falha ao enviar NFCom para a SEFAZ.");
        }

        public static bool EhFalhaTransitoria(Exception ex)
        {
            // Walks the InnerException links, so a WebException wrapped in another exception still
            // counts; HttpClient timeouts surface as TaskCanceledException and are retried too.
            for (var atual = ex; atual != null; atual = atual.InnerException)
            {
                if (atual is WebException
                    || atual is HttpRequestException
                    || atual is TaskCanceledException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
