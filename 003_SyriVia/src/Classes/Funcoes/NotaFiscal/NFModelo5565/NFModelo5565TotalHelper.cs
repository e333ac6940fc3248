/*
 * Computes invoice totals. Product values are rounded to two places with banker's rounding. The
 * invoice total is a base plus IPI, ICMS ST and FCP ST, plus returned IPI only when the purpose
 * code is 4 (return). The ten-argument overload folds freight, insurance, other expenses and
 * discount into that base and delegates to the six-argument one.
 */
using System;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Regras de domínio de totalização do NF-e modelo 5565.
    /// Mantida sem dependências de UI.
    /// </summary>
    public static class NFModelo5565TotalHelper
    {
        private const int FinalidadeDevolucao = 4;

        public static decimal CalcularValorProduto(decimal quantidade, decimal valorUnitario)
            => ArredondarValorProduto(quantidade * valorUnitario);

        /// <summary>
        /// ToEven rounding sends midpoints to the even digit: 2.345 gives 2.34 and 2.355 gives
        /// 2.36.
        /// </summary>
        public static decimal ArredondarValorProduto(decimal valorProduto)
            => Math.Round(valorProduto, 2, MidpointRounding.ToEven);

        /// <summary>
        /// Example: items 100, freight 10, insurance 5, other 0, discount 15 give a base of 100.
        /// With IPI 10 and no ST or FCP the total is 110, and returned IPI is added only for
        /// purpose 4.
        /// </summary>
        public static decimal CalcularTotalNF(
            decimal totalNotaItens,
            decimal ipi,
            decimal valorICMSST,
            decimal valorFCPST,
            decimal frete,
            decimal seguro,
            decimal outras,
            decimal desconto,
            decimal valorIPIDevolvido,
            int finalidade)
        {
            return CalcularTotalNF(
                totalNotaItens + frete + seguro + outras - desconto,
                ipi,
                valorICMSST,
                valorFCPST,
                valorIPIDevolvido,
                finalidade);
        }

        public static decimal CalcularTotalNF(
            decimal totalBase,
            decimal ipi,
            decimal valorICMSST,
            decimal valorFCPST,
            decimal valorIPIDevolvido,
            int finalidade)
        {
            return totalBase
                 + ipi
                 + valorICMSST
                 + valorFCPST
                 + (EhDevolucao(finalidade) ? valorIPIDevolvido : 0m);
        }

        public static bool EhDevolucao(int finalidade)
            => finalidade == FinalidadeDevolucao;
    }
}
