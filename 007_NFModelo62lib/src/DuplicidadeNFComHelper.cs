using System.Linq;
using System.Text.RegularExpressions;

namespace NFModelo62_lib
{
    public class DuplicidadeNFComResult
    {
        public bool EhDuplicidade { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Tells whether a SEFAZ answer to an NFCom is the duplicate rejection and pulls the key and the
    /// protocol it names, as DuplicidadeNFeHelper does for the NF-e.
    /// </summary>
    public static class DuplicidadeNFComHelper
    {
        /// <summary>Lowercase, as the answer is lowercased before matching; with and without the accent.</summary>
        private static readonly string[] MensagensDuplicidade = new[]
        {
            "duplicidade de nfcom",
            "duplicidade de nf-com",
            "rejeicao: duplicidade de nfcom",
            "rejeição: duplicidade de nfcom"
        };

        /// <summary>
        /// Status 539 or 204 is a duplicate whatever the text; otherwise the text alone decides. The
        /// key comes from "[chNFCom: ...]" or else the first 44-digit run, the protocol from "[nProt: ...]".
        /// </summary>
        public static DuplicidadeNFComResult ObterDadosDuplicidade(string erro, int statusLote)
        {
            var resultado = new DuplicidadeNFComResult();
            erro = erro ?? string.Empty;
            var erroMinusculo = erro.ToLowerInvariant();

            if (statusLote != 539 && statusLote != 204 && !MensagensDuplicidade.Any(x => erroMinusculo.Contains(x)))
            {
                return resultado;
            }

            resultado.EhDuplicidade = true;
            resultado.Chave = ExtrairMarcador(erro, "chNFCom");
            if (string.IsNullOrWhiteSpace(resultado.Chave))
            {
                var match = Regex.Match(erro, @"(?<chave>\d{44})");
                resultado.Chave = match.Success ? match.Groups["chave"].Value : string.Empty;
            }

            resultado.NumeroProtocolo = ExtrairMarcador(erro, "nProt");
            return resultado;
        }

        private static string ExtrairMarcador(string texto, string marcador)
        {
            var match = Regex.Match(texto, $@"\[{marcador}\s*:\s*(?<valor>[^\]\[]+)]", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["valor"].Value.Trim() : string.Empty;
        }
    }
}
