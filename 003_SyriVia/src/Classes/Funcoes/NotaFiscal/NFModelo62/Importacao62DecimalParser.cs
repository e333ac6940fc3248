/*
 * Parses decimal text from imports that may use either '.' or ',' as the separator. TryParse
 * removes whitespace, treats the last '.' or ',' as the decimal point and drops earlier ones as
 * grouping, then parses the rebuilt string with the invariant culture. Parse wraps it and throws
 * FormatException on failure. Blank input yields 0 and counts as success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    internal static class Importacao62DecimalParser
    {
        internal static decimal Parse(string valor)
        {
            decimal resultado;
            if (TryParse(valor, out resultado))
            {
                return resultado;
            }

            throw new FormatException("Valor decimal inválido: " + valor);
        }

        /// <summary>
        /// "1.234,56" and "1,234.56" both give 1234.56. "1.234" gives 1.234 because a lone
        /// separator is always the decimal point. " - 5 " gives -5, and "12a" returns false.
        /// </summary>
        internal static bool TryParse(string valor, out decimal resultado)
        {
            resultado = 0m;

            // Blank input succeeds with 0 instead of failing, and Parse inherits this.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return true;
            }

            string valorSemEspaco = RemoverEspacosValorDecimal(valor);
            if (valorSemEspaco.Length == 0)
            {
                return true;
            }

            int indiceSeparadorDecimal = -1;
            // Scanning from the end picks the rightmost separator.
            for (int i = valorSemEspaco.Length - 1; i >= 0; i--)
            {
                char caractere = valorSemEspaco[i];
                if (caractere == '.' || caractere == ',')
                {
                    indiceSeparadorDecimal = i;
                    break;
                }
            }

            StringBuilder normalizado = new StringBuilder(valorSemEspaco.Length);
            for (int i = 0; i < valorSemEspaco.Length; i++)
            {
                char caractere = valorSemEspaco[i];

                if (caractere >= '0' && caractere <= '9')
                {
                    normalizado.Append(caractere);
                    continue;
                }

                // A sign is accepted only as the first character once spaces are gone, so "5-"
                // fails.
                if ((caractere == '+' || caractere == '-') && i == 0)
                {
                    normalizado.Append(caractere);
                    continue;
                }

                if (caractere == '.' || caractere == ',')
                {
                    // Earlier separators are dropped, so "1.2.3" becomes "12.3".
                    if (i == indiceSeparadorDecimal)
                    {
                        normalizado.Append('.');
                    }

                    continue;
                }

                // Any other character, such as a currency symbol or an exponent, rejects the whole
                // value.
                return false;
            }

            string valorParaParse = normalizado.ToString();
            // A lone sign has no digits and is rejected.
            if (valorParaParse == "+" || valorParaParse == "-")
            {
                return false;
            }

            // A leading point gets a zero in front and keeps its sign: ",5" becomes "0.5" and
            // "-,5" becomes "-0.5".
            if (valorParaParse.StartsWith(".", StringComparison.Ordinal))
            {
                valorParaParse = "0" + valorParaParse;
            }
            else if (valorParaParse.StartsWith("-.", StringComparison.Ordinal))
            {
                valorParaParse = "-0" + valorParaParse.Substring(1);
            }
            else if (valorParaParse.StartsWith("+.", StringComparison.Ordinal))
            {
                valorParaParse = "+0" + valorParaParse.Substring(1);
            }

            // Thousands grouping is not allowed because grouping separators are already gone. On
            // failure, such as overflow, the out value is 0.
            return decimal.TryParse(
                valorParaParse,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out resultado);
        }

        /// <summary>
        /// Removes every whitespace character, inner ones too, so "1 234,5" becomes "1234,5".
        /// </summary>
        private static string RemoverEspacosValorDecimal(string valor)
        {
            StringBuilder resultado = new StringBuilder(valor.Length);

            for (int i = 0; i < valor.Length; i++)
            {
                char caractere = valor[i];
                if (!char.IsWhiteSpace(caractere))
                {
                    resultado.Append(caractere);
                }
            }

            return resultado.ToString();
        }
    }
}
