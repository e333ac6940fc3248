using System.Globalization;
using System.IO;
using System.Text;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Formatting helpers the serializers use to write values the way the NF-e layout wants them:
    /// numbers with a dot and a fixed number of decimals, zero-padded codes, ISO dates and the IBGE
    /// codes of the states.
    /// </summary>
    public static class Extensions
    {
        private static readonly string[,] _ufs =
        {
            { "RO", "11" }, { "AC", "12" }, { "AM", "13" }, { "RR", "14" }, { "PA", "15" }, { "AP", "16" }, { "TO", "17" },
            { "MA", "21" }, { "PI", "22" }, { "CE", "23" }, { "RN", "24" }, { "PB", "25" }, { "PE", "26" }, { "AL", "27" },
            { "SE", "28" }, { "BA", "29" }, { "MG", "31" }, { "ES", "32" }, { "RJ", "33" }, { "SP", "35" }, { "PR", "41" },
            { "SC", "42" }, { "RS", "43" }, { "MS", "50" }, { "MT", "51" }, { "GO", "52" }, { "DF", "53" }, { "AN", "91" }
        };

        /// <summary>
        /// The value with a dot and two decimals, e.g. 4.5 gives "4.50"; a zero gives "", so an optional
        /// tag written with insertIfNotEmpty is left out.
        /// </summary>
        public static string dec2str(this decimal valor)
        {
            return dec2str(valor, 2, false);
        }

        /// <summary>
        /// The value with a dot and the given number of decimals, e.g. 4.5 with 4 gives "4.5000"; a zero
        /// is written too ("0.0000") unless mostraZero is false, which gives "".
        /// </summary>
        public static string dec2str(this decimal valor, int casas, bool mostraZero = true)
        {
            if (valor == 0 && !mostraZero)
                return string.Empty;
            return valor.ToString("F" + casas, CultureInfo.InvariantCulture);
        }

        /// <summary>The number padded on the left with zeros to the given width, e.g. 45 with 9 gives "000000045".</summary>
        public static string int2str(this int valor, int tamanho)
        {
            return valor.ToString(CultureInfo.InvariantCulture).PadLeft(tamanho, '0');
        }

        /// <summary>The date in the layout's form yyyy-MM-dd.</summary>
        public static string date2str(this DateTime data)
        {
            return data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The IBGE code of a state ("SP" gives "35"; "AN", the national environment, gives "91"); "" when unknown.</summary>
        public static string uf2codIBGE(this string uf)
        {
            string sigla = (uf ?? string.Empty).Trim().ToUpperInvariant();
            for (int i = 0; i < _ufs.GetLength(0); i++)
            {
                if (_ufs[i, 0] == sigla)
                    return _ufs[i, 1];
            }
            return string.Empty;
        }

        /// <summary>The state of an IBGE code (35 gives "SP"); "" when unknown.</summary>
        public static string codIBGE2uf(this int codigo)
        {
            string cod = codigo.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < _ufs.GetLength(0); i++)
            {
                if (_ufs[i, 1] == cod)
                    return _ufs[i, 0];
            }
            return string.Empty;
        }

        /// <summary>The text cut to at most the given length; null gives "".</summary>
        public static string MaxLenght(this string texto, int tamanho)
        {
            if (texto == null)
                return string.Empty;
            return texto.Length > tamanho ? texto.Substring(0, tamanho) : texto;
        }

        /// <summary>
        /// The text padded with the character up to the given length, on the left when lado is "left" and
        /// on the right otherwise, e.g. "1234567" with 8, '0', "left" gives "01234567".
        /// </summary>
        public static string MinLenght(this string texto, int tamanho, char caractere, string lado)
        {
            texto = texto ?? string.Empty;
            return lado == "left" ? texto.PadLeft(tamanho, caractere) : texto.PadRight(tamanho, caractere);
        }

        /// <summary>Free text made fit for the layout's string type (see StringUtils.ClearNFeSchemaText).</summary>
        public static string Clear(this string texto)
        {
            return SyriVia.Models.Funcoes.StringUtils.ClearNFeSchemaText(texto);
        }

        /// <summary>The text as a UTF-8 stream, for an XmlReader.</summary>
        public static Stream ToStream(this string texto)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(texto ?? string.Empty));
        }
    }
}
