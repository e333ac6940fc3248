/*
 * Pairs one local boleto record with its Pessoas payer as a single remittance entry.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Services.Boletos
{
    public class BoletoRemittanceEntry
    {
        public Pessoas Sacado { get; set; }
        public Classes.AcessoDados.Financeiro.Boletos Boleto { get; set; }
    }
}
