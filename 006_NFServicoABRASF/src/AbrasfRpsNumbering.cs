/*
 * Computes the next RPS number for a provider from two histories. One is the local maximum
 * supplied by the caller; the other is a maximum read by a query against a second database whose
 * name is spliced into the SQL. The query binds @Prestador, @Ambiente and @Serie and returns 0
 * when nothing matches.
 */
using NFServicoABRASF.Servico;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;


namespace NFServicoABRASF;

internal static class AbrasfRpsNumbering
{
    internal static string LegacyMaximumSql(string database)
    {
        if(string.IsNullOrWhiteSpace(database)||database.Length>128)throw new ArgumentException("Banco V1 não configurado para recuperar a sequência de RPS.",nameof(database));
        // Wraps the name in brackets and doubles any ']' inside it, so the name a]b becomes
        // [a]]b].dbo.
        var legacyDatabase="["+database.Replace("]","]]")+"].dbo";
        return $"""

;WITH prestadorV1 AS
(
    SELECT NFSeCampinas_RPSRemessaID, NumeroRPS
    FROM {legacyDatabase}.NFSeCampinas_RPSRemessa
    WHERE REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CPFCNPJPrestador)), '.', ''), '/', ''), '-', '')=@Prestador
      AND TipoAmbiente=@Ambiente AND SerieRPS=@Serie
)
SELECT ISNULL(MAX(numero), 0)
FROM (
    SELECT MAX(NumeroRPS) numero FROM prestadorV1
    UNION ALL
    SELECT MAX(t.NumeroRPS) FROM {legacyDatabase}.NFSeCampinas_RPSRetorno t
    INNER JOIN prestadorV1 r ON r.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID
    UNION ALL
    SELECT MAX(t.NumeroRPS) FROM {legacyDatabase}.NFSeCampinas_RPSRemessaErrosRetorno t
    INNER JOIN prestadorV1 r ON r.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID
    UNION ALL
    SELECT MAX(t.NumeroRPS) FROM {legacyDatabase}.NFSeCampinas_RPSRemessaAlertasRetorno t
    INNER JOIN prestadorV1 r ON r.NFSeCampinas_RPSRemessaID=t.NFSeCampinas_RPSRemessaID
) numeros;
""";
    }
    /// <summary>
    /// Example: a local 41 and a legacy 57 give 58; checked raises OverflowException when the
    /// maximum is long.MaxValue.
    /// </summary>
    internal static long Next(long localMaximum,long legacyMaximum){if(localMaximum<0||legacyMaximum<0)throw new InvalidOperationException("Histórico de numeração RPS inválido.");return checked(Math.Max(localMaximum,legacyMaximum)+1);}

}
