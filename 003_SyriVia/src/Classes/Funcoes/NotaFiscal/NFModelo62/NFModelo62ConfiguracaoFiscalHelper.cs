/*
 * Computes tax bases, picks the ICMS rate and picks the taxable-event municipality from values
 * passed in as arguments. The methods share no state and can be called in any order. Both base
 * calculations are floored at zero, so larger deductions never yield a negative base.
 */
using System;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public static class NFModelo62ConfiguracaoFiscalHelper
    {
        public static decimal CalcularBasePisCofins(
            decimal valorTotal,
            decimal valorICMS,
            decimal valorFCP,
            bool excluirICMS,
            bool excluirFCP,
            bool zerarBase = false)
        {
            decimal baseCalculo = valorTotal;
            if (excluirICMS)
                baseCalculo -= valorICMS;

            if (excluirFCP)
                baseCalculo -= valorFCP;

            // The zeroing flag is checked only after the deductions, yet it still wins. Without
            // it, total 100 with ICMS 18 and FCP 2, both excluded, gives 80.
            if (zerarBase)
                return 0;

            return Math.Max(0, baseCalculo);
        }

        public static decimal CalcularBaseFustFunttel(
            decimal valorTotal,
            decimal valorICMS,
            decimal valorPIS,
            decimal valorCOFINS)
        {
            // Passes FCP as 0 with exclusion off, so this overload never deducts FCP.
            return CalcularBaseFustFunttel(valorTotal, valorICMS, 0, valorPIS, valorCOFINS, false);
        }

        public static decimal CalcularBaseFustFunttel(
            decimal valorTotal,
            decimal valorICMS,
            decimal valorFCP,
            decimal valorPIS,
            decimal valorCOFINS,
            bool excluirFCP)
        {
            // Example: 100 − 18 − 1.65 − 7.6 = 72.75, then FCP comes off only when the flag is
            // set.
            decimal baseCalculo = valorTotal - valorICMS - valorPIS - valorCOFINS;
            if (excluirFCP)
                baseCalculo -= valorFCP;

            return Math.Max(0, baseCalculo);
        }

        public static decimal ResolverAliquotaICMSImportacao(
            bool substituirICMS,
            decimal aliquotaConfigurada,
            decimal aliquotaImportada)
        {
            return substituirICMS ? aliquotaConfigurada : aliquotaImportada;
        }

        public static int ResolverMunicipioFatoGerador(
            int municipioInformado,
            bool usarMunicipioEmitente,
            int municipioEmitente,
            int municipioDestinatario)
        {
            // An informed code within the seven-digit range takes precedence over both fallbacks.
            if (CodigoMunicipioValido(municipioInformado))
                return municipioInformado;

            int municipioOperacao = usarMunicipioEmitente ? municipioEmitente : municipioDestinatario;

            // Returns 0 when the chosen fallback code is also outside the seven-digit range.
            return CodigoMunicipioValido(municipioOperacao) ? municipioOperacao : 0;
        }

        private static bool CodigoMunicipioValido(int codigoMunicipio)
        {
            return codigoMunicipio >= 1000000 && codigoMunicipio <= 9999999;
        }
    }
}
