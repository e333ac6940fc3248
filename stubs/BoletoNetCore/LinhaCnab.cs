// Stand-in for the BoletoNetCore package (served by no registry): fixed-width record helper for the
// CNAB files. Positions are 1-based and inclusive, as the banks' layout manuals list them.
using System.Globalization;
using System.Text;

namespace BoletoNetCore
{
    internal sealed class LinhaCnab
    {
        private readonly char[] _campos;

        public LinhaCnab(int tamanho)
        {
            _campos = new string(' ', tamanho).ToCharArray();
        }

        /// <summary>Digits, right-aligned with zeros; longer values keep their rightmost digits.</summary>
        public LinhaCnab Numero(int inicio, int fim, string valor)
        {
            var digitos = SoDigitos(valor);
            int tamanho = fim - inicio + 1;
            if (digitos.Length > tamanho)
                digitos = digitos.Substring(digitos.Length - tamanho);
            return Escreve(inicio, fim, digitos.PadLeft(tamanho, '0'));
        }

        public LinhaCnab Numero(int inicio, int fim, long valor) => Numero(inicio, fim, valor.ToString(CultureInfo.InvariantCulture));

        /// <summary>Amount in cents (two implied decimals), right-aligned with zeros.</summary>
        public LinhaCnab Valor(int inicio, int fim, decimal valor) =>
            Numero(inicio, fim, ((long)Math.Round(valor * 100m, 0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture));

        /// <summary>Text without accents, upper case, left-aligned with blanks, cut to the field.</summary>
        public LinhaCnab Texto(int inicio, int fim, string valor)
        {
            int tamanho = fim - inicio + 1;
            var texto = SemAcentos(valor ?? string.Empty).ToUpperInvariant();
            if (texto.Length > tamanho)
                texto = texto.Substring(0, tamanho);
            return Escreve(inicio, fim, texto.PadRight(tamanho, ' '));
        }

        /// <summary>A date in the given format, or zeros when the date is not set.</summary>
        public LinhaCnab Data(int inicio, int fim, DateTime data, string formato) =>
            data == DateTime.MinValue
                ? Numero(inicio, fim, "0")
                : Escreve(inicio, fim, data.ToString(formato, CultureInfo.InvariantCulture));

        private LinhaCnab Escreve(int inicio, int fim, string valor)
        {
            if (inicio < 1 || fim > _campos.Length || valor.Length != fim - inicio + 1)
                throw new ArgumentOutOfRangeException(nameof(inicio), $"Campo {inicio}-{fim} fora do registro.");
            valor.CopyTo(0, _campos, inicio - 1, valor.Length);
            return this;
        }

        public override string ToString() => new string(_campos);

        internal static string SoDigitos(string valor)
        {
            var sb = new StringBuilder();
            foreach (var c in valor ?? string.Empty)
                if (c >= '0' && c <= '9')
                    sb.Append(c);
            return sb.ToString();
        }

        internal static string SemAcentos(string valor)
        {
            var sb = new StringBuilder();
            foreach (var c in valor.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                sb.Append(c < 32 ? ' ' : c > 126 ? '?' : c);
            }
            return sb.ToString();
        }

        // Reading a record of a return file.

        internal static string Campo(string linha, int inicio, int fim) =>
            linha.Length >= fim ? linha.Substring(inicio - 1, fim - inicio + 1) : string.Empty;

        internal static decimal LeValor(string linha, int inicio, int fim) =>
            long.TryParse(Campo(linha, inicio, fim), NumberStyles.None, CultureInfo.InvariantCulture, out var centavos) ? centavos / 100m : 0m;

        /// <summary>DateTime.MinValue for zeros, blanks or an invalid date.</summary>
        internal static DateTime LeData(string linha, int inicio, int fim, string formato) =>
            DateTime.TryParseExact(Campo(linha, inicio, fim), formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
                ? data
                : DateTime.MinValue;
    }
}
