using Newtonsoft.Json.Linq;

namespace SyriVia.Services.TorveDor
{
    /// <summary>
    /// The digitable line (47 digits) of a TorveDor slip. The gateway sends it as PayNumber and the
    /// barcode (44 digits) as BarcodeNumber; a line is only taken when its check digits hold.
    /// </summary>
    public static class TorveDorLinhaDigitavel
    {
        /// <summary>
        /// PayNumber when it is a valid line; otherwise the line built from a valid BarcodeNumber;
        /// null when neither holds one.
        /// </summary>
        public static string? Resolver(JObject? dados)
        {
            if (dados == null)
                return null;

            var linha = Validar(dados.GetValue("PayNumber", StringComparison.OrdinalIgnoreCase)?.ToString());
            if (linha != null)
                return linha;

            var codigoBarras = Digitos(dados.GetValue("BarcodeNumber", StringComparison.OrdinalIgnoreCase)?.ToString());
            return codigoBarras.Length == 44 && CodigoBarrasValido(codigoBarras)
                ? LinhaDoCodigoBarras(codigoBarras)
                : null;
        }

        /// <summary>
        /// The line's 47 digits when the three field check digits and the barcode's general check
        /// digit hold (dots and spaces are ignored); null otherwise.
        /// </summary>
        public static string? Validar(string? linha)
        {
            var digitos = Digitos(linha);
            if (digitos.Length != 47)
                return null;

            if (Modulo10(digitos.Substring(0, 9)) != digitos[9] - '0'
                || Modulo10(digitos.Substring(10, 10)) != digitos[20] - '0'
                || Modulo10(digitos.Substring(21, 10)) != digitos[31] - '0')
                return null;

            var codigoBarras = digitos.Substring(0, 4) + digitos.Substring(32, 15) + digitos.Substring(4, 5)
                               + digitos.Substring(10, 10) + digitos.Substring(21, 10);
            return CodigoBarrasValido(codigoBarras) ? digitos : null;
        }

        private static string LinhaDoCodigoBarras(string codigoBarras)
        {
            var campo1 = codigoBarras.Substring(0, 4) + codigoBarras.Substring(19, 5);
            var campo2 = codigoBarras.Substring(24, 10);
            var campo3 = codigoBarras.Substring(34, 10);
            return campo1 + Modulo10(campo1) + campo2 + Modulo10(campo2) + campo3 + Modulo10(campo3)
                   + codigoBarras.Substring(4, 1) + codigoBarras.Substring(5, 14);
        }

        /// <summary>The general check digit (position 5): modulo 11, weights 2..9, 0/10/11 become 1.</summary>
        private static bool CodigoBarrasValido(string codigoBarras)
        {
            var semDigito = codigoBarras.Substring(0, 4) + codigoBarras.Substring(5);
            int soma = 0, peso = 2;
            for (int i = semDigito.Length - 1; i >= 0; i--)
            {
                soma += (semDigito[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int dv = 11 - soma % 11;
            if (dv == 0 || dv == 10 || dv == 11)
                dv = 1;
            return codigoBarras[4] - '0' == dv;
        }

        private static int Modulo10(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                int produto = (numero[i] - '0') * peso;
                soma += produto / 10 + produto % 10;
                peso = peso == 2 ? 1 : 2;
            }
            return (10 - soma % 10) % 10;
        }

        private static string Digitos(string? valor) =>
            new string((valor ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
    }
}
