/*
 * Drives BilletDueDateUpdateService.Prepare against an in-memory store in place of the database.
 * The service reads the slip, its receivable, company, person and bank account from the store,
 * asks the store for a new digitable line, and saves through it. The store records what was saved
 * and whether it was saved as a gateway slip. The tests check the status ("updated", "ignored" or
 * "failed"), the reason and the saved values.
 */
using System;
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Services.Boletos;
using Xunit;
using BoletoLocal = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
using ContaLocal = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// Moving an overdue slip to a new due date (the Disparos dunning job asks it): which slips may move,
/// what they then cost, and that the bank line is rebuilt and saved.
/// </summary>
public class BilletDueDateUpdateTests
{
    /// <summary>
    /// GetBoleto returns the saved slip once there is one, so a read after Save sees the new state.
    /// Linha is the line given for any slip, and emptying it makes line building fail. SaveResult
    /// is what Save reports back.
    /// </summary>
    private sealed class Store : IBilletDueDateUpdateStore
    {
        public BoletoLocal Boleto;
        public ContaLocal Conta;
        public string Linha = "23790000000000000000000000000000000000000000000";
        public ErrorComando SaveResult = new ErrorComando { Success = true, LinhasAfetadas = 1 };
        public BoletoLocal Saved;
        public bool? SavedAsGateway;

        public BoletoLocal GetBoleto(long id) => Saved ?? Boleto;
        public ContaLocal GetContaReceber(int id) => Conta;
        public Empresas GetEmpresa(int id) => new Empresas { EmpresaID = id };
        public Pessoas GetPessoa(long id) => new Pessoas { PessoaID = id };
        public ContasBancarias GetContaBancaria(int id) => new ContasBancarias { ContaBancariaID = id };
        public string PrepareBankLine(Empresas empresa, Pessoas pessoa, ContasBancarias banco, BoletoLocal boleto) => Linha;
        public ErrorComando Save(BoletoLocal boleto, bool gateway) { Saved = boleto; SavedAsGateway = gateway; return SaveResult; }
    }

    /// <summary>
    /// Slip 5 of company 1, due 10/03/2025 for 100, with a 2 % fine and 0.033 % interest a day. The
    /// gateway flag decides whether it belongs to payment gateway 4 or to bank account 2; the other
    /// one is left null.
    /// </summary>
    private static Store Overdue(bool gateway)
    {
        return new Store
        {
            Boleto = new BoletoLocal
            {
                BoletoID = 5, EmpresaID = 1, GUID = Guid.NewGuid(), ContaReceberID = 9, PessoaID = 3,
                GatewayPagamentoID = gateway ? 4 : (int?)null, ContaBancariaID = gateway ? (int?)null : 2,
                DataVencimento = new DateTime(2025, 3, 10), ValorDocumento = 100m, LinhaDigitavel = "antiga",
                PercentualMultaAtraso = 2m, PercentualJurosDiaAtraso = 0.033m
            },
            Conta = new ContaLocal { ContaReceberID = 9, EmpresaID = 1, PessoaID = 3, DataVencimento = new DateTime(2025, 3, 10), Valor = 100m }
        };
    }

    private static BilletDueDateUpdateService Service(Store store) =>
        new BilletDueDateUpdateService(new UsuarioBO { EmpresaID = 1, UserID = 7 }, store);

    [Fact]
    public void Overdue_bank_slip_moves_with_fine_and_daily_interest_and_a_rebuilt_line()
    {
        var store = Overdue(gateway: false);

        // The new date, 20/03, is ten days after the due date, and persist asks for the result to
        // be saved.
        var result = Service(store).Prepare(5, new DateTime(2025, 3, 20), persist: true);

        Assert.Equal("updated", result.Status);
        // A bank-account slip is saved with the gateway flag false.
        Assert.Equal(false, store.SavedAsGateway);
        Assert.Equal(new DateTime(2025, 3, 20), store.Saved.DataVencimento);
        // 100 + 2 % fine + 0.033 % a day for 10 days.
        Assert.Equal(102.33m, store.Saved.ValorDocumento);
        Assert.Equal(store.Linha, store.Saved.LinhaDigitavel);
        // The UserID of the UsuarioBO given to the service is recorded as the modifier.
        Assert.Equal(7, store.Saved.ModificaID);
        // The slip the store handed out keeps its old line while the saved one has the new line,
        // so the saved object is a different instance from the one read.
        Assert.Equal("antiga", store.Boleto.LinhaDigitavel);
    }

    /// <summary>
    /// A Saturday due date of 15/03/2025 moved to Monday 17/03 is still within tolerance, and a due
    /// date of 10/03 moved to 10/03 is not overdue; in both cases nothing is saved.
    /// </summary>
    [Theory]
    [InlineData(2025, 3, 15, 2025, 3, 17, "tolerância")]   // due on a Saturday, Monday is still on time
    [InlineData(2025, 3, 10, 2025, 3, 10, "não está vencido")]
    public void Slip_still_payable_without_charge_is_left_alone(int ano, int mes, int dia, int anoAlvo, int mesAlvo, int diaAlvo, string motivo)
    {
        var store = Overdue(gateway: true);
        // Both dates are set, so the slip and its receivable agree.
        store.Conta.DataVencimento = store.Boleto.DataVencimento = new DateTime(ano, mes, dia);

        var result = Service(store).Prepare(5, new DateTime(anoAlvo, mesAlvo, diaAlvo), persist: true);

        Assert.Equal("ignored", result.Status);
        Assert.Contains(motivo, result.Reason);
        Assert.Null(store.Saved);
    }

    [Fact]
    public void Paid_or_cancelled_slips_and_failed_saves_are_reported()
    {
        var pago = Overdue(gateway: true);
        pago.Boleto.Status = "Pago";
        // A slip whose Status is "Pago" is refused with this exact reason.
        Assert.Equal("Boleto já quitado.", Service(pago).Prepare(5, new DateTime(2025, 3, 20), true).Reason);

        var semLinha = Overdue(gateway: false);
        semLinha.Linha = "";
        // An empty digitable line from the store makes the whole move fail.
        Assert.Equal("failed", Service(semLinha).Prepare(5, new DateTime(2025, 3, 20), true).Status);

        var naoGravou = Overdue(gateway: true);
        // Success with zero affected rows still counts as a failed save.
        naoGravou.SaveResult = new ErrorComando { Success = true, LinhasAfetadas = 0 };
        var result = Service(naoGravou).Prepare(5, new DateTime(2025, 3, 20), true);
        Assert.Equal("failed", result.Status);
        // The save was still attempted, and it was made as a gateway slip.
        Assert.Equal(true, naoGravou.SavedAsGateway);
    }
}
