using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Certificados
{
    /// <summary>
    /// Text rules shared by the A1 certificate installation and selection code.
    /// </summary>
    public static class CertificadoA1Installer
    {
        private const int MaxErrorDetailsLength = 2000;

        /// <summary>
        /// Keeps only letters and digits, uppercased, so "12.abc.345/0001-35" becomes
        /// "12ABC345000135"; null or blank gives empty. Alphanumeric CNPJs keep their letters.
        /// </summary>
        public static string NormalizeCnpjAlfanumerico(string cnpj)
        {
            return string.IsNullOrWhiteSpace(cnpj)
                ? string.Empty
                : Regex.Replace(cnpj, "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Makes error details safe to store and show: passwords after "senha"/"password" are
        /// masked, line breaks and runs of whitespace become one space, and the text is cut to
        /// 2000 characters. Null gives empty.
        /// </summary>
        public static string SanitizeErrorDetails(string details)
        {
            if (string.IsNullOrWhiteSpace(details))
                return string.Empty;

            string text = Regex.Replace(details, @"(?i)\b(senha|password|pwd)\b(\s*[:=]\s*)\S+", "$1$2***");
            text = Regex.Replace(text, @"\s+", " ").Trim();
            return text.Length > MaxErrorDetailsLength ? text.Substring(0, MaxErrorDetailsLength) : text;
        }
    }
}
