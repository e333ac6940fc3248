/*
 * Runs a caller-supplied transmit delegate inside a retry loop of up to 12 attempts, 20 seconds
 * apart. A retry happens only when the exception chain contains a WebException,
 * HttpRequestException or TaskCanceledException. An empty or whitespace reply becomes an
 * InvalidOperationException, which is not transient and so stops the loop at once. The wait
 * function can be injected, and optional hooks run before each attempt and whenever a retry is
 * scheduled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NFModelo5565_lib;

public static class PoliticaTransmissaoNFe
{
    /// <summary>
    /// There are at most 11 waits between the 12 attempts, so an unbroken run of transient failures
    /// spends about 220 seconds waiting on top of the transmit time.
    /// </summary>
    public static readonly TimeSpan IntervaloEntreTentativas = TimeSpan.FromSeconds(20);
    public const int MaximoTentativas = 12;

    public static async Task<string> ExecutarAsync(
        RequisicaoTransmissaoNFe requisicao,
        Func<RequisicaoTransmissaoNFe, Task<string>> transmitir,
        Func<TimeSpan, Task>? aguardar = null,
        Action<int, int, Exception>? aoAgendarNovaTentativa = null,
        Action? antesDeTransmitir = null)
    {
        ArgumentNullException.ThrowIfNull(requisicao);
        ArgumentNullException.ThrowIfNull(transmitir);

        // Defaults to a real Task.Delay. Passing a delegate that completes at once removes the
        // wait entirely.
        aguardar ??= intervalo => Task.Delay(intervalo);
        Exception? ultimoErro = null;

        for (int tentativa = 1; tentativa <= MaximoTentativas; tentativa++)
        {
            try
            {
                antesDeTransmitir?.Invoke();
                // ConfigureAwait(false) lets the code after each await, including later calls to
                // antesDeTransmitir, run off the caller's synchronization context.
                string retorno = await transmitir(requisicao).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(retorno))
                {
                    throw new InvalidOperationException("SEFAZ retornou uma resposta vazia para o envio da NFe.");
                }

                return retorno;
            }
            catch (Exception falha) when (EhFalhaTransitoria(falha) && tentativa < MaximoTentativas)
            {
                // Reached only for a transient failure before attempt 12. The hook receives the
                // attempt number, 12 and the error, and then the loop waits before trying again.
                ultimoErro = falha;
                aoAgendarNovaTentativa?.Invoke(tentativa, MaximoTentativas, falha);
                await aguardar(IntervaloEntreTentativas).ConfigureAwait(false);
            }
            catch (Exception falha)
            {
                // This catch ends the loop for non-transient failures, including the empty-reply
                // error, and also for a transient failure on attempt 12.
                ultimoErro = falha;
                break;
            }
        }

        // Every exit from the loop other than return passes through a catch, so ultimoErro is set
        // here and the fallback message is not reached.
        throw ultimoErro ?? new InvalidOperationException("Falha ao enviar NFe para a SEFAZ.");
    }

    public static bool EhFalhaTransitoria(Exception ex)
    {
        // Walks the InnerException chain, so a wrapper such as an AggregateException around a
        // TaskCanceledException still counts as transient.
        for (var atual = ex; atual != null; atual = atual.InnerException!)
        {
            if (atual is WebException or HttpRequestException or TaskCanceledException)
            {
                return true;
            }
        }

        return false;
    }
}
