/*
 * Carries a billet together with its receivable, company, bank account and payer;
 * PublicBilletDataReader may leave the last four null.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Models.Billet
{
    public sealed class PublicBilletData
    {
        public Boletos Billet { get; set; }
        public ContasReceber Receivable { get; set; }
        public Empresas Company { get; set; }
        public ContasBancarias BankAccount { get; set; }
        public Pessoas Payer { get; set; }
    }
}
