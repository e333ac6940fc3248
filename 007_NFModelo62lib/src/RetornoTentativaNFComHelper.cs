using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NFModelo62_lib
{
    /// <summary>
    /// Reads a SEFAZ answer to an NFCom send attempt, as RetornoTentativaNFeHelper does for the NF-e:
    /// the final status, and whether the answer is inconclusive or ends the attempt.
    /// </summary>
    public static class RetornoTentativaNFComHelper
    {
        /// <summary>A status code opening the message ("204 - ...") wins over the batch status; a non-positive batch status gives 0.</summary>
        public static int ObterStatusFinal(int statusLote, string mensagem)
        {
            Match match = Regex.Match(mensagem ?? string.Empty, @"^\s*(?<status>\d{3})\s*[-:]");
            if (match.Success && int.TryParse(match.Groups["status"].Value, out int statusMensagem) && statusMensagem > 0)
            {
                return statusMensagem;
            }

            return statusLote <= 0 ? 0 : statusLote;
        }

        /// <summary>An inconclusive answer never ends the attempt; otherwise any status or a rejection or schema text does.</summary>
        public static bool DeveEncerrarTentativa(int status, string mensagem)
        {
            string texto = NormalizarTextoBusca(mensagem);
            int statusFinal = ObterStatusFinal(status, mensagem);

            if (EhRetornoInconclusivo(statusFinal, mensagem))
            {
                return false;
            }

            return statusFinal > 0 ||
                texto.Contains("rejeicao") ||
                texto.Contains("falha no schema xml") ||
                texto.Contains("cvc-");
        }

        /// <summary>103, 105 and 106, or a text saying it is still processing or was not reached.</summary>
        public static bool EhRetornoInconclusivo(int status, string mensagem)
        {
            if (status == 103 || status == 105 || status == 106)
            {
                return true;
            }

            string texto = NormalizarTextoBusca(mensagem);
            return texto.Contains("processamento") ||
                texto.Contains("processando") ||
                texto.Contains("lote recebido") ||
                texto.Contains("nao localizado") ||
                texto.Contains("sem retorno") ||
                texto.Contains("timeout") ||
                texto.Contains("time out") ||
                texto.Contains("falha de comunicacao") ||
                texto.Contains("foi impossivel se conectar");
        }

        /// <summary>Lowercase and without accents ("Rejeição" gives "rejeicao").</summary>
        private static string NormalizarTextoBusca(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(texto.Length);
            foreach (char caractere in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(caractere);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
    }
}
