/*
 * Checks and formats a Brazilian phone number with area code. A blank value is valid and formats
 * to an empty string; Formatar throws ArgumentException for any other invalid input.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Cadastros.Pessoas
{
    public static class WhatsappContato
    {
        public static bool Valido(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return true;

            if (!Regex.IsMatch(valor, @"^[0-9()\s-]+$"))
                return false;

            var digitos = new string(valor.Where(char.IsDigit).ToArray());
            // After stripping non-digits, the value must be two digits with a non-zero first, then
            // eight digits starting 2 to 9 or nine digits starting with 9, so 10 or 11 digits in
            // all.
            return Regex.IsMatch(digitos, @"^[1-9][0-9](?:[2-9][0-9]{7}|9[0-9]{8})$");
        }

        public static string Formatar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            if (!Valido(valor))
                throw new ArgumentException("Informe um WhatsApp válido com DDD.", nameof(valor));

            var digitos = new string(valor.Where(char.IsDigit).ToArray());
            // Area code in parentheses, then the rest with a hyphen before the last four digits;
            // 11 digits give (DD) NNNNN-NNNN and 10 give (DD) NNNN-NNNN.
            return $"({digitos.Substring(0, 2)}) {digitos.Substring(2, digitos.Length - 6)}-{digitos.Substring(digitos.Length - 4)}";
        }
    }
}
