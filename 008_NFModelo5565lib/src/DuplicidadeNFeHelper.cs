/*
 * Decides whether an NF-e rejection is a duplicate submission and extracts the access key, receipt
 * number and protocol number from the error text. Status 539 or 204, or a known message fragment,
 * marks a duplicate. ObterDadosDuplicidade is the entry point. It reads bracketed "[marker:
 * value]" tags, and falls back to a bare 44-digit key when no chNFe tag exists. Non-duplicates get
 * an empty result with EhDuplicidade false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace NFModelo5565_lib
{
    /// <summary>
    /// The string properties default to empty, so callers get "" rather than null when a field is
    /// not found.
    /// </summary>
    public class DuplicidadeNFeResult
    {
        public bool EhDuplicidade { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string NumeroRecibo { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
    }

    public static class DuplicidadeNFeHelper
    {
        /// <summary>
        /// These fragments are matched against lowercased error text, so they must stay lowercase.
        /// </summary>
        private static readonly string[] MensagensDuplicidade = new[]
        {
            "duplicidade de nf-e",
            "duplicidade de nf-e com diferen",
            "rejeicao: duplicidade de nf-e",
            "rejeição: duplicidade de nf-e"
        };

        public static DuplicidadeNFeResult ObterDadosDuplicidade(string erro, int statusProtocolo)
        {
            var resultado = new DuplicidadeNFeResult();

            // A null error is normalized so the ToLowerInvariant call and the regex lookups do not
            // throw.
            if (erro == null)
            {
                erro = string.Empty;
            }

            var erroMinusculo = erro.ToLowerInvariant();

            // Either code counts as a duplicate even when the message text matches no fragment.
            var ehDuplicidade = statusProtocolo == 539
                                  || statusProtocolo == 204
                                  || MensagensDuplicidade.Any(x => erroMinusculo.Contains(x));

            if (!ehDuplicidade)
            {
                return resultado;
            }

            resultado.EhDuplicidade = true;
            resultado.Chave = ExtrairMarcador(erro, "chNFe");

            if (string.IsNullOrWhiteSpace(resultado.Chave))
            {
                resultado.Chave = ExtrairChaveAcesso(erro);
            }

            resultado.NumeroRecibo = ExtrairMarcador(erro, "nRec");
            resultado.NumeroProtocolo = ExtrairMarcador(erro, "nProt");

            return resultado;
        }

        private static string ExtrairMarcador(string texto, string marcador)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            // The marker is inserted into the pattern unescaped. The pattern matches
            // case-insensitively and takes only the first tag; for example, "[nProt: 123 ]" gives
            // "123".
            var regex = new Regex($@"\[{marcador}\s*:\s*(?<valor>[^\]\[]+)]", RegexOptions.IgnoreCase);
            var match = regex.Match(texto);

            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["valor"].Value.Trim();
        }

        private static string ExtrairChaveAcesso(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            // A 44-digit key inside brackets is preferred. Otherwise the first run of 44 digits
            // anywhere is taken, even inside a longer number.
            var match = Regex.Match(texto, @"\[(?<chave>\d{44})\]");
            if (match.Success)
            {
                return match.Groups["chave"].Value.Trim();
            }

            match = Regex.Match(texto, @"(?<chave>\d{44})");
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["chave"].Value.Trim();
        }
    }
}
