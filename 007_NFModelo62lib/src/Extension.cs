using System.Globalization;
using System.IO;
using System.Text;

namespace NFModelo62_lib
{
    /// <summary>
    /// Formatting helpers the NFCom serializer uses to write values the way the layout wants them:
    /// numbers with a dot and a fixed number of decimals, zero-padded codes and the IBGE codes of the
    /// states.
    /// </summary>
    public static class Extension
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

        /// <summary>Free text made fit for the layout's string type (see StringUtils.ClearNFeSchemaText).</summary>
        public static string ClearNFSchema(this string texto)
        {
            return SyriVia.Models.Funcoes.StringUtils.ClearNFeSchemaText(texto);
        }

        /// <summary>Same cleaning as ClearNFSchema, for short fields such as the phone.</summary>
        public static string Clear(this string texto)
        {
            return ClearNFSchema(texto);
        }

        /// <summary>The text as a UTF-8 stream, for an XmlReader.</summary>
        public static Stream ToStream(this string texto)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(texto ?? string.Empty));
        }
    }
}
