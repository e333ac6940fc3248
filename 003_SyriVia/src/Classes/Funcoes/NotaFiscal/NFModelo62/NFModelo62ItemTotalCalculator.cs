/*
 * Computes one line item's total from quantity, unit price, discount and other expenses, with each
 * input clamped at zero first.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public static class NFModelo62ItemTotalCalculator
    {
        public static decimal Calculate(decimal quantidade, decimal valorUnitario, decimal desconto = 0m, decimal outrasDespesas = 0m)
        {
            quantidade = System.Math.Max(quantidade, 0m);
            valorUnitario = System.Math.Max(valorUnitario, 0m);
            desconto = System.Math.Max(desconto, 0m);
            outrasDespesas = System.Math.Max(outrasDespesas, 0m);

            var total = (quantidade * valorUnitario) - desconto + outrasDespesas;

            // For example, 3 × 1.005 = 3.015 rounds away from zero to 3.02, and a discount larger
            // than the gross amount gives 0.
            return total <= 0m
                ? 0m
                : System.Math.Round(total, 2, System.MidpointRounding.AwayFromZero);
        }
    }
}
