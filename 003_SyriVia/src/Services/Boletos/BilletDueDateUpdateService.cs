/*
 * Moves an overdue billet's due date to a chosen target date, recomputing its value from the
 * linked receivable with a penalty plus simple daily interest, and for bank-issued billets
 * regenerating the bank line. BilletDueDateUpdatePolicy holds the pure rules: the ordered
 * eligibility checks, the grace-period test and the value formula.
 * BilletDueDateUpdateService.Prepare loads the billet and receivable through an
 * IBilletDueDateUpdateStore, checks them, applies the new date and value to the loaded billet
 * object, and, when asked, saves and reloads it. Outcomes come back as a BilletDueDatePreparation
 * with status "ignored", "failed" or "updated" plus a reason; only cancellation escapes as an
 * exception. BilletDueDateUpdateStore is the default store, whose data-access objects share one
 * user and connection string.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Services.Boletos;

using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
using ContasReceber = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;
using Empresas = SyriVia.Classes.AcessoDados.Cadastros.Empresas;
using Pessoas = SyriVia.Classes.AcessoDados.Cadastros.Pessoas;
using ContasBancarias = SyriVia.Classes.AcessoDados.Cadastros.ContasBancarias;
using BoletosAcesso = SyriVia.Classes.AcessoBanco.Financeiro.Boletos;
using ContasReceberAcesso = SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber;
using EmpresasAcesso = SyriVia.Classes.AcessoBanco.Cadastros.Empresas;
using PessoasAcesso = SyriVia.Classes.AcessoBanco.Cadastros.Pessoas;
using ContasBancariasAcesso = SyriVia.Classes.AcessoBanco.Cadastros.ContasBancarias;

public static class BilletDueDateUpdatePolicy
{
    /// <summary>
    /// Compares date parts only. True only when the target is strictly after the original due date
    /// and on or before the deadline the banking calendar resolves from it; if that deadline equals
    /// the original date, no target qualifies.
    /// </summary>
    public static bool IsBankingGracePeriod(DateTime originalDueDate, DateTime targetDate)
    {
        var target = targetDate.Date;
        var original = originalDueDate.Date;
        return target > original &&
               target <= Payments.BrazilianBankingCalendar.ResolvePaymentDeadline(original);
    }

    public static decimal CalculateUpdatedBilletValue(
        decimal originalValue,
        decimal penaltyPercent,
        decimal dailyInterestPercent,
        DateTime originalDueDate,
        DateTime targetDate)
    {
        // Whole calendar days late, clamped to zero so an earlier target adds no interest, though
        // the penalty is still charged.
        var days = Math.Max(0, (targetDate.Date - originalDueDate.Date).Days);
        var penaltyValue = originalValue * (penaltyPercent / 100m);
        var interestValue = originalValue * (dailyInterestPercent / 100m) * days;
        // Simple interest, not compounded: value 100, penalty 2%, daily interest 0.033% and 10
        // days late give 100 + 2 + 0.33 = 102.33.
        return originalValue + penaltyValue + interestValue;
    }

    /// <summary>
    /// Mutates the billet in place. Because the value is derived from the receivable's Valor and
    /// DataVencimento rather than the billet's current value, repeated calls for the same target
    /// give the same amount instead of stacking charges.
    /// </summary>
    public static void ApplyDueDateSnapshot(
        Boletos boleto,
        ContasReceber contaReceber,
        DateTime targetDate,
        int usuarioId,
        DateTime modifiedAt)
    {
        boleto.DataVencimento = targetDate.Date;
        boleto.ValorDocumento = CalculateUpdatedBilletValue(
            contaReceber.Valor,
            boleto.PercentualMultaAtraso,
            boleto.PercentualJurosDiaAtraso,
            contaReceber.DataVencimento,
            targetDate);
        boleto.ModificaID = usuarioId;
        boleto.DataModifica = modifiedAt;
    }

    /// <summary>
    /// Returns an empty string when eligible, otherwise the text of the first failing check in this
    /// order. Billet checks run before the receivable is tested for null.
    /// </summary>
    public static string ResolveDueDateUpdateIneligibility(
        Boletos boleto,
        ContasReceber contaReceber,
        int empresaId,
        DateTime targetDate)
    {
        if (boleto.EmpresaID != empresaId)
        {
            return "Boleto não pertence à empresa atual.";
        }

        if (!boleto.GUID.HasValue)
        {
            return "Boleto sem identificador necessário para atualização.";
        }

        // Billets issued through a payment gateway need no bank account.
        var isGateway = boleto.GatewayPagamentoID.GetValueOrDefault() > 0;
        if (!isGateway && boleto.ContaBancariaID.GetValueOrDefault() <= 0)
        {
            return "Boleto sem conta bancária ou gateway de cobrança.";
        }

        if (boleto.Cancelado || boleto.DataCancelado.HasValue)
        {
            return "Boleto cancelado.";
        }

        // Status is trimmed and matched case-insensitively against "Pago", so " pago " also counts
        // as paid.
        if (boleto.DataPagamento.HasValue ||
            string.Equals(boleto.Status?.Trim(), "Pago", StringComparison.OrdinalIgnoreCase))
        {
            return "Boleto já quitado.";
        }

        if (contaReceber is null || contaReceber.ContaReceberID <= 0)
        {
            return "Título vinculado não encontrado.";
        }

        if (contaReceber.EmpresaID != empresaId)
        {
            return "Título não pertence à empresa atual.";
        }

        if (contaReceber.Quitado ||
            contaReceber.DataQuitado.HasValue ||
            contaReceber.Status != (int)ContasReceber.StatusConta.AReceber)
        {
            return "Título já quitado ou fora do status em aberto.";
        }

        if (contaReceber.Cancelado.GetValueOrDefault() ||
            contaReceber.DataCancelado.HasValue)
        {
            return "Título cancelado.";
        }

        // The target must be strictly later than the receivable's due date: due on the 10th with a
        // target of the 10th is rejected.
        if (contaReceber.DataVencimento.Date >= targetDate.Date)
        {
            return "Título ainda não está vencido para a data escolhida.";
        }

        // A target still inside the banking tolerance window is refused, since the original due
        // date has not yet effectively lapsed.
        if (IsBankingGracePeriod(contaReceber.DataVencimento, targetDate))
        {
            return "Vencimento em dia não útil bancário, dentro do período de tolerância.";
        }

        return string.Empty;
    }
}

public sealed class BilletDueDatePreparation
{
    public Boletos? Boleto { get; init; }
    public ContasReceber? ContaReceber { get; init; }
    /// <summary>
    /// Defaults to "ignored"; Prepare always sets it explicitly.
    /// </summary>
    public string Status { get; init; } = "ignored";
    public string Reason { get; init; } = string.Empty;
}

public sealed class BilletDueDateUpdateService
{
    private readonly UsuarioBO _usuario;
    private readonly IBilletDueDateUpdateStore _store;

    public BilletDueDateUpdateService(
        UsuarioBO usuario,
        IBilletDueDateUpdateStore? store = null,
        string? connectionString = null)
    {
        _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
        // Without an injected store, a default one is built from the user and the optional
        // connection string.
        _store = store ?? new BilletDueDateUpdateStore(usuario, connectionString);
    }

    /// <summary>
    /// With persist false the whole computation runs without saving, giving a preview. With
    /// skipUnchanged true, the save is skipped when date, value and bank line all come out the
    /// same.
    /// </summary>
    public BilletDueDatePreparation Prepare(
        long boletoId,
        DateTime targetDate,
        bool persist,
        bool skipUnchanged = false)
    {
        Boletos? boleto = null;
        ContasReceber? conta = null;

        try
        {
            boleto = _store.GetBoleto(boletoId)?.CopyForDueDateUpdate();
            if (boleto is null || boleto.BoletoID <= 0)
            {
                return Result("ignored", "Boleto não encontrado.");
            }

            conta = _store.GetContaReceber(boleto.ContaReceberID);
            // EmpresaID!.Value throws InvalidOperationException if the user has no company; the
            // catch below turns that into "failed".
            var ineligibility = BilletDueDateUpdatePolicy.ResolveDueDateUpdateIneligibility(
                boleto,
                conta,
                _usuario.EmpresaID!.Value,
                targetDate);
            if (!string.IsNullOrWhiteSpace(ineligibility))
            {
                return Result("ignored", ineligibility);
            }

            var isGateway = boleto.GatewayPagamentoID.GetValueOrDefault() > 0;
            Empresas? empresa = null;
            Pessoas? pessoa = null;
            ContasBancarias? banco = null;

            // Only bank-issued billets need company, payer and bank account records to regenerate
            // the bank line.
            if (!isGateway)
            {
                empresa = _store.GetEmpresa(_usuario.EmpresaID.Value);
                // Uses the billet's payer when positive, otherwise the receivable's; conta is
                // non-null here because the eligibility check passed.
                pessoa = _store.GetPessoa(
                    boleto.PessoaID.GetValueOrDefault() > 0 ? boleto.PessoaID!.Value : conta.PessoaID);
                banco = _store.GetContaBancaria(boleto.ContaBancariaID!.Value);

                if (empresa is null ||
                    empresa.EmpresaID <= 0 ||
                    pessoa is null ||
                    pessoa.PessoaID <= 0 ||
                    banco is null ||
                    banco.ContaBancariaID <= 0)
                {
                    return Result("ignored", "Dados cadastrais ou bancários necessários não foram encontrados.");
                }
            }

            // Captured before ApplyDueDateSnapshot overwrites them, for the unchanged comparison
            // below.
            var originalDueDate = boleto.DataVencimento;
            var originalValue = boleto.ValorDocumento;
            var originalBankLine = boleto.LinhaDigitavel;

            BilletDueDateUpdatePolicy.ApplyDueDateSnapshot(
                boleto,
                conta,
                targetDate,
                _usuario.UserID!.Value,
                DateTime.Now);

            if (!isGateway)
            {
                var bankLine = _store.PrepareBankLine(empresa!, pessoa!, banco!, boleto);
                // On failure nothing is saved, but the returned billet already carries the new
                // date and value.
                if (string.IsNullOrWhiteSpace(bankLine))
                {
                    return Result("failed", "Não foi possível regenerar a linha digitável.");
                }

                boleto.LinhaDigitavel = bankLine;
            }

            // The new value is rounded to four places before comparing, so 102.33004 matches a
            // stored 102.33. Gateway billets keep their bank line, so that part always matches for
            // them.
            var unchanged =
                skipUnchanged &&
                originalDueDate.Date == boleto.DataVencimento.Date &&
                originalValue.HasValue &&
                originalValue.Value == decimal.Round(boleto.ValorDocumento.GetValueOrDefault(), 4) &&
                string.Equals(originalBankLine, boleto.LinhaDigitavel, StringComparison.Ordinal);

            if (persist && !unchanged)
            {
                // Gateway billets are saved with UpdateDueDateSnapshot, others with a full Update.
                // A null result, Success false or zero affected rows all count as failure.
                var result = _store.Save(boleto, isGateway);
                if (result is null || !result.Success || result.LinhasAfetadas <= 0)
                {
                    return Result(
                        "failed",
                        string.IsNullOrWhiteSpace(result?.Mensagem)
                            ? "O boleto não foi alterado no banco de dados."
                            : result!.Mensagem);
                }

                // Reloaded so the returned billet reflects what was stored; in preview or
                // unchanged runs the in-memory snapshot is returned instead.
                boleto = _store.GetBoleto(boletoId)?.CopyForDueDateUpdate();
                if (boleto is null)
                {
                    return Result("failed", "Não foi possível recarregar o boleto atualizado.");
                }
            }

            return Result("updated", string.Empty);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Result("failed", ex.Message);
        }

        // Reads boleto and conta at the moment of return, so failures after the snapshot still
        // report the partly updated billet.
        BilletDueDatePreparation Result(string status, string reason) => new()
        {
            Boleto = boleto,
            ContaReceber = conta,
            Status = status,
            Reason = reason
        };
    }
}

internal sealed class BilletDueDateUpdateStore : IBilletDueDateUpdateStore
{
    private readonly BoletosAcesso _boletos;
    private readonly ContasReceberAcesso _contas;
    private readonly EmpresasAcesso _empresas;
    private readonly PessoasAcesso _pessoas;
    private readonly ContasBancariasAcesso _bancos;

    public BilletDueDateUpdateStore(UsuarioBO usuario, string? connectionString)
    {
        _boletos = new BoletosAcesso(usuario, connectionString);
        _contas = new ContasReceberAcesso(usuario, connectionString);
        _empresas = new EmpresasAcesso(usuario, connectionString);
        _pessoas = new PessoasAcesso(usuario, connectionString);
        _bancos = new ContasBancariasAcesso(usuario, connectionString);
    }

    public Boletos GetBoleto(long id) => _boletos.SelectByID(id);
    public ContasReceber GetContaReceber(int id) => _contas.SelectByID(id);
    public Empresas GetEmpresa(int id) => _empresas.SelectByID(id);
    public Pessoas GetPessoa(long id) => _pessoas.SelectByID(id);
    public ContasBancarias GetContaBancaria(int id) => _bancos.SelectByID(id);

    public string PrepareBankLine(
        Empresas empresa,
        Pessoas pessoa,
        ContasBancarias banco,
        Boletos boleto)
    {
        var service = new BoletoBancarioService();
        // A null preparation result or bank line becomes an empty string, which Prepare treats as
        // a regeneration failure.
        return service.PrepararBoleto(empresa, pessoa, banco, boleto)?.LinhaDigitavel ?? string.Empty;
    }

    public ErrorComando Save(Boletos boleto, bool gateway)
    {
        return gateway
            ? _boletos.UpdateDueDateSnapshot(boleto)
            : _boletos.Update(boleto);
    }
}
