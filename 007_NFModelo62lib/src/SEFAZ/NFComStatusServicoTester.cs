/*
 * Runs a read-only status check against the SVRS service for one environment and state code and
 * reports the outcome in a NFComStatusServicoResult. TestarAsync checks its inputs, gets a service
 * object from SefazWs.GetWS, calls StatusServico, then passes the returned XML to
 * TryParseStatusServico; the service counts as online only when cStat is 107. Failures and
 * exceptions go through Falha, which stops the shared stopwatch and writes latency and message
 * into the same result object. Exceptions are turned into fixed messages and never rethrown to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;

namespace NFModelo62_lib.SEFAZ
{
    /// <summary>
    /// Teste somente leitura do serviço de status do SVRS.
    /// </summary>
    public static class NFComStatusServicoTester
    {
        /// <summary>
        /// The only cStat treated as online; any other parsed code gives Online false.
        /// </summary>
        public const int CStatServicoEmOperacao = 107;

        public static async Task<NFComStatusServicoResult> TestarAsync(
            X509Certificate2 certificado,
            eAmbienteNFCom ambiente,
            string uf,
            string versao = "1.00")
        {
            // Ambiente, Uf and TestadoEm are set before any check, so early failures still report
            // them; " rs " becomes "RS".
            var result = new NFComStatusServicoResult
            {
                Ambiente = DescreverAmbiente(ambiente),
                Uf = NormalizarUf(uf),
                TestadoEm = DateTime.Now
            };

            // Started before validation, so a failure on the certificate or UF check reports only
            // the time spent up to that check.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (certificado == null)
                    return Falha(result, stopwatch, "Certificado A1 não informado.");

                // Only the length is checked: "RS" passes, while "R" or "RSX" fail; the letters
                // themselves are not validated.
                if (string.IsNullOrWhiteSpace(result.Uf) || result.Uf.Length != 2)
                    return Falha(result, stopwatch, "UF da empresa não configurada para o teste SVRS.");

                var ws = SefazWs.GetWS(ambiente, versao, result.Uf);
                ws.Certificate = certificado;

                var xmlRetornado = await ws.StatusServico().ConfigureAwait(false);
                // Stopped as soon as the call returns, so the latency does not include parsing.
                stopwatch.Stop();
                result.LatenciaMs = stopwatch.ElapsedMilliseconds;

                if (string.IsNullOrWhiteSpace(xmlRetornado))
                {
                    result.Online = false;
                    result.Mensagem = "SVRS não retornou conteúdo no teste de status.";
                    return result;
                }

                if (!TryParseStatusServico(xmlRetornado, out var cStat, out var xMotivo))
                {
                    result.Online = false;
                    result.Mensagem = "SVRS retornou uma resposta inválida para o status do serviço.";
                    return result;
                }

                result.CStat = cStat;
                result.XMotivo = xMotivo ?? string.Empty;
                result.Online = cStat == CStatServicoEmOperacao;
                // When cStat is not 107, the message is xMotivo if it is non-blank, otherwise the
                // fixed text; cStat 108 with an empty xMotivo gives "SVRS retornou status
                // diferente de 107."
                result.Mensagem = result.Online
                    ? "SVRS em operação."
                    : PrimeiroTexto(result.XMotivo, "SVRS retornou status diferente de 107.");

                return result;
            }
            catch (TaskCanceledException)
            {
                return Falha(result, stopwatch, "Tempo esgotado ao consultar o SVRS.");
            }
            catch (TimeoutException)
            {
                return Falha(result, stopwatch, "Tempo esgotado ao consultar o SVRS.");
            }
            catch (AuthenticationException)
            {
                return Falha(result, stopwatch, "Falha de autenticação TLS ao consultar o SVRS.");
            }
            catch (HttpRequestException)
            {
                return Falha(result, stopwatch, "Não foi possível conectar ao SVRS.");
            }
            catch (XmlException)
            {
                // Malformed XML makes LoadXml in TryParseStatusServico throw, so it ends here with
                // the same message as a failed parse.
                return Falha(result, stopwatch, "SVRS retornou uma resposta inválida para o status do serviço.");
            }
            catch
            {
                // Any other exception becomes a generic retry message.
                return Falha(result, stopwatch, "Não foi possível testar o SVRS agora. Tente novamente em instantes.");
            }
        }

        /// <summary>
        /// Returns false for blank input, a missing cStat or a non-integer cStat, but malformed XML
        /// throws XmlException instead of returning false.
        /// </summary>
        public static bool TryParseStatusServico(string xml, out int? cStat, out string xMotivo)
        {
            cStat = null;
            xMotivo = string.Empty;

            if (string.IsNullOrWhiteSpace(xml))
                return false;

            var doc = new XmlDocument
            {
                PreserveWhitespace = false
            };

            doc.LoadXml(xml.Trim());

            // Matching on local-name ignores namespaces and prefixes; "//" takes the first element
            // in document order.
            var cStatNode = doc.SelectSingleNode("//*[local-name()='cStat']");
            var xMotivoNode = doc.SelectSingleNode("//*[local-name()='xMotivo']");

            if (cStatNode == null)
                return false;

            if (!int.TryParse(cStatNode.InnerText?.Trim(), out var cStatValue))
                return false;

            cStat = cStatValue;
            // xMotivo is optional: if it is absent, parsing still succeeds with an empty reason.
            xMotivo = xMotivoNode?.InnerText?.Trim() ?? string.Empty;
            return true;
        }

        private static NFComStatusServicoResult Falha(NFComStatusServicoResult result, Stopwatch stopwatch, string mensagem)
        {
            // After a successful call the stopwatch is already stopped, so the latency stays at
            // the value measured when the call returned.
            if (stopwatch.IsRunning)
                stopwatch.Stop();

            result.Online = false;
            result.LatenciaMs = stopwatch.ElapsedMilliseconds;
            result.Mensagem = mensagem;
            return result;
        }

        private static string DescreverAmbiente(eAmbienteNFCom ambiente)
        {
            // Any value other than Producao is described as Homologação.
            return ambiente == eAmbienteNFCom.Producao ? "Produção" : "Homologação";
        }

        private static string NormalizarUf(string uf)
        {
            return string.IsNullOrWhiteSpace(uf) ? string.Empty : uf.Trim().ToUpperInvariant();
        }

        private static string PrimeiroTexto(params string[] valores)
        {
            // Returns the first non-blank value, trimmed; if every value is blank or null, it
            // returns an empty string.
            foreach (var valor in valores ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor.Trim();
            }

            return string.Empty;
        }
    }
}
