/*
 * Reads every fiscal work queue once per cycle and decides when connection problems should be
 * reported to the operator. FilaFiscalConsultaCoordinator.Consultar calls the eight delegates of
 * FilaFiscalConsultaOperacoes in a fixed order. It puts an empty result in place of any queue
 * whose read fails or returns null, and records each failure with a one-line technical message.
 * Everything is returned in a FilaFiscalDoCiclo. Authentication failures are rethrown at once, so
 * queues after the failing one are not read that cycle. ControleIncidenteConexaoFiscal keeps
 * counters across cycles under a lock to pick a local-connection warning, a server-service warning
 * or none.
 */
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace SyncNFe
{
    // Operacoes de consulta da fila.
    internal sealed class FilaFiscalConsultaOperacoes
    {
        /// <summary>
        /// Every delegate defaults to returning an empty collection, so an operation left unset
        /// reads as an empty queue and does not count as a failure.
        /// </summary>
        public Func<string[]> ConsultarEnviosNFe { get; init; } = () => Array.Empty<string>();
        public Func<string[]> ConsultarEnviosNFCom { get; init; } = () => Array.Empty<string>();
        public Func<long[]> ConsultarEnviosNfseNacional { get; init; } = () => Array.Empty<long>();
        public Func<long[]> ConsultarCancelamentosNfseNacional { get; init; } = () => Array.Empty<long>();
        public Func<List<NFeCacheDto>> ConsultarCancelamentosNFe { get; init; } = () => new List<NFeCacheDto>();
        public Func<List<NFComCacheDto>> ConsultarCancelamentosNFCom { get; init; } = () => new List<NFComCacheDto>();
        public Func<List<NFeCacheDto>> ConsultarInutilizacoesNFe { get; init; } = () => new List<NFeCacheDto>();
        public Func<List<NFeCacheDto>> ConsultarCartasCorrecaoNFe { get; init; } = () => new List<NFeCacheDto>();
    }

    // Falha individual de consulta, mantida com a causa original para o log tecnico.
    internal sealed class FilaFiscalFalhaConsulta
    {
        /// <summary>
        /// All properties default to non-null values.
        /// </summary>
        public string NomeFila { get; init; } = string.Empty;
        public string Endpoint { get; init; } = string.Empty;
        public Exception Exception { get; init; } = new InvalidOperationException();
        /// <summary>
        /// Holds the same single-line text that Consultar&lt;T&gt; passes to the log.
        /// </summary>
        public string MensagemTecnica { get; init; } = string.Empty;
    }

    /// <summary>
    /// Controla quando a indisponibilidade da fila deve ser informada ao operador.
    /// Servidor nao alcancavel vira aviso imediato de conexao local; API alcancavel
    /// com falha persistente nas consultas vira aviso de servico do servidor.
    /// </summary>
    internal sealed class ControleIncidenteConexaoFiscal
    {
        /// <summary>
        /// Consecutive failures with a reachable API needed before the server warning; at least 1.
        /// </summary>
        private readonly int _ciclosParaAvisoServidor;
        /// <summary>
        /// Consecutive reachable-API failures since the last success or unreachable-API failure.
        /// </summary>
        private int _ciclosFalhaServidor;
        /// <summary>
        /// Keeps ConexaoLocal from being returned again while unreachable failures keep arriving.
        /// </summary>
        private bool _avisoLocalExibido;
        /// <summary>
        /// Keeps ServicoServidor from being returned again during the same run of reachable
        /// failures.
        /// </summary>
        private bool _avisoServidorExibido;
        /// <summary>
        /// Lets DeveRegistrarDiagnostico answer true only once until RegistrarSucesso clears it.
        /// </summary>
        private bool _diagnosticoRegistrado;
        /// <summary>
        /// Every public method takes this lock, so calls from different threads update the counters
        /// and flags one at a time.
        /// </summary>
        private readonly object _sync = new object();

        public ControleIncidenteConexaoFiscal(int ciclosParaAvisoServidor = 5)
        {
            // Values of 0 or below become 1, which means the first reachable-API failure already
            // raises the server warning.
            _ciclosParaAvisoServidor = Math.Max(1, ciclosParaAvisoServidor);
        }

        public AvisoConexaoFiscal RegistrarFalha(bool apiAlcancavel)
        {
            lock (_sync)
            {
                // An unreachable API resets the server counter and flag. ConexaoLocal is returned
                // only for the first such failure in a row, and repeats return Nenhum.
                if (!apiAlcancavel)
                {
                    _ciclosFalhaServidor = 0;
                    _avisoServidorExibido = false;
                    if (_avisoLocalExibido)
                    {
                        return AvisoConexaoFiscal.Nenhum;
                    }

                    _avisoLocalExibido = true;
                    return AvisoConexaoFiscal.ConexaoLocal;
                }

                // Clearing the local flag lets a later unreachable failure warn again. With the
                // default 5: failures 1 to 4 return Nenhum and the fifth returns ServicoServidor.
                // From the sixth on, Nenhum is returned until a success or an unreachable failure
                // resets the count.
                _avisoLocalExibido = false;
                _ciclosFalhaServidor++;
                if (_ciclosFalhaServidor < _ciclosParaAvisoServidor || _avisoServidorExibido)
                {
                    return AvisoConexaoFiscal.Nenhum;
                }

                _avisoServidorExibido = true;
                return AvisoConexaoFiscal.ServicoServidor;
            }
        }

        /// <summary>
        /// True only on the first call after construction or after RegistrarSucesso; later calls
        /// return false.
        /// </summary>
        public bool DeveRegistrarDiagnostico()
        {
            lock (_sync)
            {
                if (_diagnosticoRegistrado)
                {
                    return false;
                }

                _diagnosticoRegistrado = true;
                return true;
            }
        }

        /// <summary>
        /// Clears all counters and flags, so the next failure starts a new incident that can warn
        /// again.
        /// </summary>
        public void RegistrarSucesso()
        {
            lock (_sync)
            {
                _ciclosFalhaServidor = 0;
                _avisoLocalExibido = false;
                _avisoServidorExibido = false;
                _diagnosticoRegistrado = false;
            }
        }
    }

    /// <summary>
    /// Orquestra as 8 leituras de fila de um ciclo.
    ///
    /// Regras: a falha em uma fila nao cancela as outras e a falha de
    /// autenticacao e propagada sem ser tratada como falha de consulta.
    /// </summary>
    internal static class FilaFiscalConsultaCoordinator
    {
        public static FilaFiscalDoCiclo Consultar(
            FilaFiscalConsultaOperacoes operacoes,
            Action<string> registrarLog)
        {
            // Both arguments are required; null throws ArgumentNullException before any queue is
            // read.
            ArgumentNullException.ThrowIfNull(operacoes);
            ArgumentNullException.ThrowIfNull(registrarLog);

            // Shared by all eight reads; each failure other than authentication adds one entry.
            var falhas = new List<FilaFiscalFalhaConsulta>();
            // Each call passes a label and endpoint used only in the failure message, plus the
            // fallback that replaces a failed or null read.
            var notasNFe = Consultar("envio NF-e/NFC-e 55/65", "api/NFe/xml",
                operacoes.ConsultarEnviosNFe, Array.Empty<string>(), falhas, registrarLog);
            var notasNFCom = Consultar("envio NFCom 62", "api/NFCom/xml",
                operacoes.ConsultarEnviosNFCom, Array.Empty<string>(), falhas, registrarLog);
            var cancelamentosNFe = Consultar("cancelamento NF-e/NFC-e 55/65", "api/NFe/cancelamento",
                operacoes.ConsultarCancelamentosNFe, new List<NFeCacheDto>(), falhas, registrarLog);
            var cancelamentosNFCom = Consultar("cancelamento NFCom 62", "api/NFCom/cancelamento",
                operacoes.ConsultarCancelamentosNFCom, new List<NFComCacheDto>(), falhas, registrarLog);
            var inutilizacoesNFe = Consultar("inutilizacao NF-e/NFC-e", "api/NFe/inutilizar/lista",
                operacoes.ConsultarInutilizacoesNFe, new List<NFeCacheDto>(), falhas, registrarLog);
            var cartasCorrecaoNFe = Consultar("carta de correcao NF-e/NFC-e", "api/NFe/carta-correcao/lista",
                operacoes.ConsultarCartasCorrecaoNFe, new List<NFeCacheDto>(), falhas, registrarLog);
            var notasNfseNacional = Consultar("envio NFS-e Nacional", "api/NFSeNacional/xml",
                operacoes.ConsultarEnviosNfseNacional, Array.Empty<long>(), falhas, registrarLog);
            var cancelamentosNfseNacional = Consultar("cancelamento NFS-e Nacional", "api/NFSeNacional/cancelamento",
                operacoes.ConsultarCancelamentosNfseNacional, Array.Empty<long>(), falhas, registrarLog);

            // QuantidadeFalhasConsulta and FalhasConsulta are both taken from the same list, so
            // they agree.
            return new FilaFiscalDoCiclo
            {
                NotasNFe = notasNFe,
                NotasNFCom = notasNFCom,
                NotasNfseNacional = notasNfseNacional,
                CancelamentosNfseNacional = cancelamentosNfseNacional,
                CancelamentosNFe = cancelamentosNFe,
                CancelamentosNFCom = cancelamentosNFCom,
                InutilizacoesNFe = inutilizacoesNFe,
                CartasCorrecaoNFe = cartasCorrecaoNFe,
                QuantidadeFalhasConsulta = falhas.Count,
                FalhasConsulta = falhas
            };
        }

        private static T Consultar<T>(
            string nomeFila,
            string endpoint,
            Func<T> consulta,
            T fallback,
            List<FilaFiscalFalhaConsulta> falhas,
            Action<string> registrarLog)
        {
            // Started before the delegate runs, so the message reports how long the read took
            // before failing.
            var sw = Stopwatch.StartNew();
            try
            {
                // A null result is replaced by the fallback, so the cycle carries an empty
                // collection instead of null.
                return consulta() ?? fallback;
            }
            catch (Exception ex)
            {
                // throw; rethrows the authentication exception with its original stack. Nothing is
                // added to falhas and the remaining reads of the cycle do not run.
                if (EhFalhaAutenticacao(ex))
                {
                    throw;
                }

                var mensagem = CriarMensagemFalha(nomeFila, endpoint, sw.Elapsed, ex);
                falhas.Add(new FilaFiscalFalhaConsulta
                {
                    NomeFila = nomeFila,
                    Endpoint = endpoint,
                    Exception = ex,
                    MensagemTecnica = mensagem
                });
                registrarLog(mensagem);
                return fallback;
            }
        }

        /// <summary>
        /// Walks the exception and its InnerException chain. It is true if any level is
        /// EmissorSessionNotStartedException, or a WebServiceApiException or HttpRequestException
        /// carrying HTTP 401, so a 401 wrapped inside another exception still counts.
        /// </summary>
        internal static bool EhFalhaAutenticacao(Exception exception)
        {
            for (var atual = exception; atual != null; atual = atual.InnerException)
            {
                if (atual is EmissorSessionNotStartedException)
                {
                    return true;
                }

                if (atual is WebServiceApiException apiError
                    && apiError.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return true;
                }

                if (atual is HttpRequestException httpError
                    && httpError.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return true;
                }
            }

            return false;
        }

        // Classifica falha que pode ser transitoria do servidor: codigo de
        // indisponibilidade temporaria da fila fiscal ou HTTP 429/5xx propagados
        // pela API. Usado para decidir se o incidente deve avisar o operador.
        internal static bool EhFalhaDoServidor(Exception exception)
        {
            // Only WebServiceApiException levels of the chain are checked; a 503 status matches,
            // and so does the temporary-unavailability code with any status. A 404 without that
            // code does not match.
            for (var atual = exception; atual != null; atual = atual.InnerException)
            {
                if (atual is WebServiceApiException apiError
                    && ((apiError.StatusCode == (HttpStatusCode)429
                        || (int?)apiError.StatusCode >= 500)
                        || string.Equals(apiError.ApiErrorCode,
                            "FilaFiscalTemporariamenteIndisponivel",
                            StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string CriarMensagemFalha(
            string nomeFila,
            string endpoint,
            TimeSpan duracao,
            Exception exception)
        {
            // Picks TechnicalError, then ApiError, each only when not blank; otherwise it uses the
            // message of the innermost exception from GetBaseException.
            var mensagem = exception is WebServiceApiException apiError
                           && !string.IsNullOrWhiteSpace(apiError.TechnicalError)
                ? apiError.TechnicalError
                : exception is WebServiceApiException bruta
                  && !string.IsNullOrWhiteSpace(bruta.ApiError)
                    ? bruta.ApiError
                    : exception.GetBaseException().Message;
            // Collapses multi-line text into one line: it splits on CR/LF, trims each part, drops
            // blanks and joins with single spaces, so "erro\r\n  detalhe\n" becomes "erro
            // detalhe".
            mensagem = string.Join(" ", (mensagem ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(parte => parte.Trim())
                .Where(parte => parte.Length > 0));

            // The duration prints with one decimal, so 2.36 seconds shows as "2.4s". A blank
            // message is replaced by "falha nao informada".
            return $"Falha transitoria ao consultar a fila {nomeFila} ({endpoint}) " +
                   $"apos {duracao.TotalSeconds:0.0}s. A consulta sera repetida no proximo ciclo. " +
                   $"Erro: {(string.IsNullOrWhiteSpace(mensagem) ? "falha nao informada" : mensagem)}";
        }
    }

    /// <summary>
    /// Resultado das 8 leituras de fila de um ciclo.
    /// </summary>
    internal sealed class FilaFiscalDoCiclo
    {
        public string[] NotasNFe { get; init; } = Array.Empty<string>();
        public string[] NotasNFCom { get; init; } = Array.Empty<string>();
        public long[] NotasNfseNacional { get; init; } = Array.Empty<long>();
        public long[] CancelamentosNfseNacional { get; init; } = Array.Empty<long>();
        public List<NFeCacheDto> CancelamentosNFe { get; init; } = new List<NFeCacheDto>();
        public List<NFComCacheDto> CancelamentosNFCom { get; init; } = new List<NFComCacheDto>();
        public List<NFeCacheDto> InutilizacoesNFe { get; init; } = new List<NFeCacheDto>();
        public List<NFeCacheDto> CartasCorrecaoNFe { get; init; } = new List<NFeCacheDto>();
        /// <summary>
        /// Set by the coordinator from the failure list's count; it is not derived from
        /// FalhasConsulta.
        /// </summary>
        public int QuantidadeFalhasConsulta { get; init; }
        public bool PossuiFalhaConsulta => QuantidadeFalhasConsulta > 0;
        /// <summary>
        /// XML upload is allowed only when every read of the cycle succeeded.
        /// </summary>
        public bool PodeExecutarUploadXml => !PossuiFalhaConsulta;
        /// <summary>
        /// True when any of the eight collections holds at least one item.
        /// </summary>
        public bool TemOperacoesComCertificado =>
            NotasNFe.Length > 0
            || NotasNFCom.Length > 0
            || NotasNfseNacional.Length > 0
            || CancelamentosNfseNacional.Length > 0
            || CancelamentosNFe.Count > 0
            || CancelamentosNFCom.Count > 0
            || InutilizacoesNFe.Count > 0
            || CartasCorrecaoNFe.Count > 0;
        public IReadOnlyList<FilaFiscalFalhaConsulta> FalhasConsulta { get; init; } = Array.Empty<FilaFiscalFalhaConsulta>();
    }
}
