/*
 * Decides whether a classification code needs a third-party billing CNPJ and, when it does,
 * normalizes or checks it. Normalizar and Validar both test ExigeCnpj first, so codes outside the
 * rule yield null or an empty message without looking at the CNPJ.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public static class CnpjCobrancaTerceiros62
    {
        public static bool ExigeCnpj(string codigoClassificacao)
        {
            // Null becomes empty and outer spaces are ignored, so " 1100 " matches while null or
            // "0110" does not; the comparison is ordinal.
            return (codigoClassificacao ?? string.Empty).Trim().StartsWith("110", System.StringComparison.Ordinal);
        }

        public static string Normalizar(string codigoClassificacao, string cnpj)
        {
            if (!ExigeCnpj(codigoClassificacao))
            {
                return null;
            }

            string normalizado = Utils.NormalizarDocumentoAlfanumerico(cnpj);
            // Gives null instead of an empty string when normalization leaves nothing.
            return string.IsNullOrWhiteSpace(normalizado) ? null : normalizado;
        }

        /// <summary>
        /// An empty string means valid; any other result is the message to show. The blank check
        /// runs before CNPJ validation so a missing value gets the "inform" message.
        /// </summary>
        public static string Validar(string codigoClassificacao, string cnpj)
        {
            if (!ExigeCnpj(codigoClassificacao))
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(cnpj))
            {
                return "Informe o CNPJ de cobrança de terceiros.";
            }

            return Utils.IsCnpjAlfanumericoValido(cnpj)
                ? string.Empty
                : "Informe um CNPJ de cobrança de terceiros válido.";
        }
    }
}
