/*
 * Outcomes of matching a bank return record to a local boleto: matched, no local target,
 * ambiguous, or divergent.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services.XmlFiscal;

namespace SyriVia.Services.Boletos;

public enum BradescoReturnBoletoMatchStatus
{
    Matched,
    NoLocalTarget,
    Ambiguous,
    Divergent
}
