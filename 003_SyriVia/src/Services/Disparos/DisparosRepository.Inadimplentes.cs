/*
 * Lists overdue receivables as broadcast recipients, re-validates chosen targets, and pauses
 * campaigns. Both queries start from ContasReceber.BuildInadimplentesBaseSql, which fills
 * #InadimplentesBase, and take their shared company, reference date and due-day parameters from
 * AddInadimplentesParameters. Listing keeps one row per person with totals, filters by channel
 * contact and search, and returns a count followed by one page. Validation keeps only the
 * submitted pairs that still appear in the base and have a usable contact.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoBanco.Financeiro;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    /// <summary>
    /// ROW_NUMBER keeps the person's earliest-due receivable (rn=1), while COUNT and SUM cover all
    /// of that person's rows. For example, rows due on the 5th (100) and the 10th (50) yield the
    /// 5th's row with QuantidadeMensalidades 2 and ValorTotal 150. Email needs a non-blank address
    /// matching '%_@_%.%', and WhatsApp needs a non-blank number. Two result sets follow: the total
    /// count, then a page ordered by name and PessoaID.
    /// </summary>
    internal static string BuildInadimplentesRecipientsSql() => $"""

SET NOCOUNT ON;
{ContasReceber.BuildInadimplentesBaseSql(DiaVencimentoPredicate)}
;WITH Clientes AS (
    SELECT b.*, contato.Whatsapp, ROW_NUMBER() OVER (PARTITION BY b.PessoaID ORDER BY b.DataVencimentoRealDate, b.ContaReceberID) AS rn,
           COUNT(*) OVER (PARTITION BY b.PessoaID) AS QuantidadeMensalidades,
           SUM(b.ValorReal) OVER (PARTITION BY b.PessoaID) AS ValorTotal
    FROM #InadimplentesBase b
    INNER JOIN dbo.Pessoas contato ON contato.PessoaID=b.PessoaID
)
SELECT * INTO #Destinatarios FROM Clientes p
WHERE rn=1 AND ((@Canal=N'email' AND NULLIF(LTRIM(RTRIM(p.Email)),N'') IS NOT NULL AND p.Email LIKE N'%_@_%.%')
    OR (@Canal=N'whatsapp' AND NULLIF(LTRIM(RTRIM(p.Whatsapp)),N'') IS NOT NULL))
  AND (@Search=N'' OR p.NomeSacado LIKE N'%'+@Search+N'%' OR p.CNPJ LIKE N'%'+@Search+N'%'
       OR p.Whatsapp LIKE N'%'+@Search+N'%' OR p.Email LIKE N'%'+@Search+N'%');
SELECT COUNT(*) FROM #Destinatarios;
SELECT * FROM #Destinatarios ORDER BY NomeSacado, PessoaID
OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
""";

    private void AddInadimplentesParameters(SqlCommand cmd, int? diaVencimento, long? pessoaId = null, DateTime? referenceDate = null)
    {
        cmd.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = 1;
        cmd.Parameters.Add("@DataReferencia", SqlDbType.Date).Value = referenceDate ?? _today().Date;
        cmd.Parameters.Add("@DiaVencimento", SqlDbType.Int).Value = (object?)diaVencimento ?? DBNull.Value;
        if (pessoaId.HasValue) cmd.Parameters.Add("@PessoaID", SqlDbType.BigInt).Value = pessoaId.Value;
    }

    private async Task<(List<DisparoBroadcastDestinatario> Items, int Total)> GetInadimplentesRecipientsAsync(string canal, string? search, int page, int pageSize, int? diaVencimento, CancellationToken ct)
    {
        // Page size is clamped to 1..500 and any page below 1 counts as 1. The offset is computed
        // in long and capped at int.MaxValue, so page 3 with size 50 gives offset 100.
        pageSize = Math.Clamp(pageSize, 1, 500);
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand(BuildInadimplentesRecipientsSql(), cn);
        AddInadimplentesParameters(cmd, diaVencimento);
        cmd.Parameters.Add("@Canal", SqlDbType.NVarChar, 20).Value = canal;
        cmd.Parameters.Add("@Search", SqlDbType.NVarChar, -1).Value = (search ?? string.Empty).Trim();
        cmd.Parameters.Add("@Offset", SqlDbType.Int).Value = (int)Math.Min(int.MaxValue, (Math.Max(1L, page) - 1L) * pageSize);
        cmd.Parameters.Add("@PageSize", SqlDbType.Int).Value = pageSize;
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // The first result set is the single count row, and it must be read before NextResultAsync
        // moves to the page rows.
        await rd.ReadAsync(ct);
        var total = rd.GetInt32(0);
        await rd.NextResultAsync(ct); var items = new List<DisparoBroadcastDestinatario>();
        while (await rd.ReadAsync(ct))
        {
            var boleto = ReadBoleto(rd, rd.GetOrdinal("BoletoGUID"), rd.GetOrdinal("LinkBoleto"), rd.GetOrdinal("LinhaDigitavel"));
            items.Add(new DisparoBroadcastDestinatario { ContaReceberID = Convert.ToInt32(rd["ContaReceberID"]), PessoaID = Convert.ToInt64(rd["PessoaID"]), Cliente = Convert.ToString(rd["NomeSacado"]) ?? string.Empty, Documento = Convert.ToString(rd["CNPJ"]) ?? string.Empty, Whatsapp = Convert.ToString(rd["Whatsapp"]) ?? string.Empty, Email = Convert.ToString(rd["Email"]) ?? string.Empty, Valor = Convert.ToDecimal(rd["ValorReal"]), ValorTotal = Convert.ToDecimal(rd["ValorTotal"]), QuantidadeMensalidades = Convert.ToInt32(rd["QuantidadeMensalidades"]), Vencimento = Convert.ToDateTime(rd["DataVencimentoRealDate"]), NumeroFatura = Convert.ToString(rd["NumeroLancamento"]) ?? string.Empty, LinkBoleto = boleto.Link, LinhaDigitavel = DisparoTemplateRenderer.NormalizarLinhaDigitavel(boleto.Linha) });
        }
        return (items, total);
    }

    public async Task<List<(int ContaReceberID, long PessoaID)>> ValidateInadimplentesAlvosAsync(IReadOnlyList<(int ContaReceberID, long PessoaID)> alvos, string canal, CancellationToken ct = default, int? diaVencimento = null)
    {
        // An empty list or more than 500 targets returns an empty result without querying the
        // database.
        if (alvos.Count == 0 || alvos.Count > 500) return new List<(int, long)>();
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand { Connection = cn };
        var values = new List<string>();
        // Each target adds its own parameter pair to an inline VALUES list, so two targets produce
        // "(@Conta0,@Pessoa0),(@Conta1,@Pessoa1)".
        for (var i = 0; i < alvos.Count; i++) { values.Add($"(@Conta{i},@Pessoa{i})"); cmd.Parameters.Add($"@Conta{i}", SqlDbType.Int).Value = alvos[i].ContaReceberID; cmd.Parameters.Add($"@Pessoa{i}", SqlDbType.BigInt).Value = alvos[i].PessoaID; }
        // Grouping by person returns the smallest matching ContaReceberID for each person, so
        // several receivables of one person collapse to a single target.
        cmd.CommandText = $@"SET NOCOUNT ON;
{ContasReceber.BuildInadimplentesBaseSql(DiaVencimentoPredicate)}
SELECT MIN(b.ContaReceberID), p.PessoaID FROM #InadimplentesBase b
INNER JOIN dbo.Pessoas p ON p.PessoaID=b.PessoaID
INNER JOIN (VALUES {string.Join(",", values)}) a(ContaReceberID,PessoaID)
ON a.ContaReceberID=b.ContaReceberID AND a.PessoaID=b.PessoaID
WHERE {BroadcastContatoWhere(canal)} GROUP BY p.PessoaID;";
        AddInadimplentesParameters(cmd, diaVencimento);
        var result = new List<(int, long)>(); using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) result.Add((rd.GetInt32(0), rd.GetInt64(1))); return result;
    }

    public async Task PauseCampanhaAsync(long campanhaID, string codigo, string motivo, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        // Only campaigns in 'na_fila' or 'em_andamento' are paused, and any other status is left
        // unchanged without error. The reason is cut to 500 characters by Limitar.
        using var cmd = new SqlCommand("""
UPDATE dbo.DisparosCampanhas SET Status='pausada', PausaCodigo=@Codigo, PausaMotivo=@Motivo
WHERE CampanhaID=@Id AND Status IN ('na_fila','em_andamento')
""", cn);
        cmd.Parameters.AddWithValue("@Id", campanhaID); cmd.Parameters.AddWithValue("@Codigo", codigo); cmd.Parameters.AddWithValue("@Motivo", Limitar(motivo, 500)); await cmd.ExecuteNonQueryAsync(ct);
    }
}
