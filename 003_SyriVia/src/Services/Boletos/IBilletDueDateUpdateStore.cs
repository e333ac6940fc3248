/*
 * Data access for a boleto due-date update. It loads the boleto, receivable, company, person and
 * bank account by id, then builds a bank line from the loaded entities. It then saves the boleto
 * with a gateway flag.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Services.Boletos;

public interface IBilletDueDateUpdateStore
{
    SyriVia.Classes.AcessoDados.Financeiro.Boletos GetBoleto(long id);
    ContasReceber GetContaReceber(int id);
    Empresas GetEmpresa(int id);
    Pessoas GetPessoa(long id);
    ContasBancarias GetContaBancaria(int id);
    string PrepareBankLine(Empresas empresa, Pessoas pessoa, ContasBancarias banco, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto);
    ErrorComando Save(SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, bool gateway);
}
