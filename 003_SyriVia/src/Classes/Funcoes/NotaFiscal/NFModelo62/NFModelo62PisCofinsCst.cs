/*
 * Validates and normalizes PIS/COFINS CST codes against a fixed set of seven two-digit values, and
 * builds the matching error messages. Normalizar trims the input and, when asked, turns a blank
 * into the import default. TryNormalizar then checks the result against the set, and EhValido and
 * TryResolverImportacao wrap it. TryNormalizarCodigoBanco instead accepts any non-negative integer
 * text and reformats it to two digits without checking the set.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public static class NFModelo62PisCofinsCst
    {
        public const string PadraoImportacao = "07";

        public const string ValoresPermitidosTexto = "01, 02, 06, 07, 08, 09 e 49";

        /// <summary>
        /// Comparison is ordinal and exact, so "7" is rejected here even though
        /// TryNormalizarCodigoBanco would pad it to "07".
        /// </summary>
        private static readonly HashSet<string> ValoresPermitidos = new HashSet<string>(StringComparer.Ordinal)
        {
            "01",
            "02",
            "06",
            "07",
            "08",
            "09",
            "49"
        };

        public static string Normalizar(string cst, bool usarPadraoImportacao)
        {
            var normalizado = (cst ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizado))
                return usarPadraoImportacao
                    ? PadraoImportacao
                    : string.Empty;

            return normalizado;
        }

        public static bool TryNormalizar(string cst, bool usarPadraoImportacao, out string normalizado)
        {
            normalizado = Normalizar(cst, usarPadraoImportacao);
            return ValoresPermitidos.Contains(normalizado);
        }

        public static bool TryNormalizarCodigoBanco(string cst, out string normalizado)
        {
            normalizado = Normalizar(cst, false);

            // NumberStyles.None rejects signs, whitespace and separators, so "-1" and "1.0" fail
            // and normalizado keeps the trimmed text; "7" becomes 7 and is formatted as "07",
            // while "123" stays "123".
            if (!int.TryParse(normalizado, NumberStyles.None, CultureInfo.InvariantCulture, out var valor))
                return false;

            normalizado = FormatarCodigoXml(valor);
            return true;
        }

        public static bool TryResolverImportacao(string cstOrigem, bool usarConfiguracao, string cstConfigurado, out string normalizado)
        {
            // Blank input falls back to the import default "07", whichever source is chosen.
            return TryNormalizar(usarConfiguracao ? cstConfigurado : cstOrigem, true, out normalizado);
        }

        public static bool EhValido(string cst)
        {
            return TryNormalizar(cst, false, out _);
        }

        public static string FormatarCodigoXml(int cst)
        {
            if (cst < 0)
                throw new InvalidOperationException(CriarMensagemInvalido("PIS/COFINS"));

            // The "00" format pads to at least two digits: 7 gives "07" and 49 stays "49".
            return cst.ToString("00", CultureInfo.InvariantCulture);
        }

        public static string CriarMensagemInvalido(string tributo, string identificacaoItem = null)
        {
            var contexto = string.IsNullOrWhiteSpace(identificacaoItem)
                ? string.Empty
                : $" do {identificacaoItem.Trim()}";

            return $"Informe um CST válido para {tributo}{contexto}. Valores permitidos: {ValoresPermitidosTexto}.";
        }

        public static string CriarMensagemCodigoBancoInvalido(string tributo)
        {
            return $"O CST de {tributo} gravado no banco deve ser um código numérico não negativo.";
        }
    }
}
