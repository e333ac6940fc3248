using System.Data.SqlClient;

namespace SyriVia.Services.Payments;

/// <summary>
/// Checks a company's place in the grouped billing (PessoasAgrupadas: one paying person and the
/// system persons of the member companies). Each check throws InvalidOperationException when the
/// company does not stand as asked, so callers can hold the operation for review.
/// </summary>
public static class CompanyGrouping
{
    /// <summary>
    /// The company's system person must be the payer itself or a member of the payer's group.
    /// </summary>
    public static void EnsureMember(int companyId, long payerId)
    {
        int count = Count(@"SELECT COUNT(*) FROM dbo.Pessoas p
WHERE p.EmpresaOrigemID=@Company AND (p.PessoaID=@Payer
   OR EXISTS(SELECT 1 FROM dbo.PessoasAgrupadas a WHERE a.PessoaPagadoraID=@Payer AND a.PessoaSistemaID=p.PessoaID))",
            companyId, payerId);
        if (count == 0)
            throw new InvalidOperationException("A empresa não integra o agrupamento do pagador informado.");
    }

    /// <summary>
    /// A company billed on its own must not take part in any group, neither as member nor as payer.
    /// </summary>
    public static void EnsureIndividual(int companyId)
    {
        int count = Count(@"SELECT COUNT(*) FROM dbo.Pessoas p
WHERE p.EmpresaOrigemID=@Company AND EXISTS(SELECT 1 FROM dbo.PessoasAgrupadas a WHERE a.PessoaSistemaID=p.PessoaID OR a.PessoaPagadoraID=p.PessoaID)",
            companyId, null);
        if (count > 0)
            throw new InvalidOperationException("A empresa integra um agrupamento de pagamento; informe a pessoa pagadora do grupo.");
    }

    private static int Count(string sql, int companyId, long? payerId)
    {
        var conn = new Connection();
        conn.ComandoSQL.CommandText = sql;
        conn.ComandoSQL.Parameters.Add(new SqlParameter("@Company", companyId));
        if (payerId != null)
            conn.ComandoSQL.Parameters.Add(new SqlParameter("@Payer", payerId.Value));
        var error = new ErrorComando();
        var dt = conn.ExecutaSelect(ref error);
        if (!error.Success || dt == null || dt.Rows.Count != 1)
            throw new InvalidOperationException("Não foi possível conferir o agrupamento de pagamento da empresa.");
        return Convert.ToInt32(dt.Rows[0][0]);
    }
}
