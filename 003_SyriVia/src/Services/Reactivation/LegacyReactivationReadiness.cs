/*
 * Checks that the environment is ready for reactivation and returns the problems found as
 * messages; an empty list means ready. It confirms each configured physical root exists. It then
 * connects to the source and production databases and checks the required control tables. In
 * production it also validates the procedures used by HistoricalReceivableDescriptions. Finally it
 * checks the protection security policy on four tables.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationReadiness
{
    public static IReadOnlyList<string> Check(LegacyReactivationSettings settings)
    {
        List<string> issues = [];
        // Validate runs first, so anything it throws is raised rather than gathered into the list.
        settings.Validate();
        foreach (string root in
            new[] { settings.V1Root, settings.ProductionRoot, settings.V1ConsoleNF55Root,
                settings.V1ConsoleNFComRoot, settings.ProductionConsoleNFe55Root, settings.ProductionConsoleNFCom62Root })
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                issues.Add("Raiz física não encontrada: " + root);
        LegacyReactivationRepository repository = new(settings);
        foreach (string database in new[] { settings.SourceDb, settings.ProductionDb })
        {
            SqlConnection cn;
            // A connection failure on one database is recorded, and checking continues with the
            // other database.
            try { cn = repository.Open(database, false); }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException)
            {
                issues.Add(database + ": conexão indisponível, permissão insuficiente ou banco de controle incompatível.");
                continue;
            }
            using (cn)
            {
                List<string> tables = ["ReativacaoV1Bloqueios", "ReativacaoV1EventosLegados"];
                // The source database needs only the block and legacy event tables. Any other
                // database, compared case-insensitively, must have the full set.
                if (!string.Equals(database, settings.SourceDb, StringComparison.OrdinalIgnoreCase))
                {
                    try { HistoricalReceivableDescriptions.ValidateProcedures(cn); }
                    catch (InvalidOperationException ex) { issues.Add(ex.Message); }
                    tables.AddRange(new[] { "SolicitacoesReativacaoV1", "ReativacaoV1Etapas", "ReativacaoV1Historico",
                        "ReativacaoV1Eventos", "ReativacaoV1Liquidacoes",
                        "MigracaoV1_LinhasSemEquivalente" });
                }
                foreach (string table in tables)
                {
                    using SqlCommand command = LegacyReactivationRepository.Command(
                        cn, null, "SELECT CASE WHEN OBJECT_ID(@table,N'U') IS NULL THEN 0 ELSE 1 END",
                        ("@table", "dbo." + table));
                    if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                        issues.Add(database + ": estrutura ausente: " + table);
                }
                // The enabled ReativacaoV1Protecao policy must carry at least three predicates on
                // each table. Fewer, including none, is reported as incomplete protection.
                foreach (string table in new[] { "Empresas", "Users", "Pessoas", "ContasReceber" })
                {
                    using SqlCommand command = LegacyReactivationRepository.Command(cn, null, @"
SELECT COUNT(*) FROM sys.security_predicates p JOIN sys.security_policies s ON s.object_id=p.object_id
WHERE s.name=N'ReativacaoV1Protecao' AND s.is_enabled=1 AND p.target_object_id=OBJECT_ID(@table);",
                        ("@table", "dbo." + table));
                    if (Convert.ToInt32(command.ExecuteScalar()) < 3)
                        issues.Add(database + ": proteção operacional incompleta: " + table);
                }
            }
        }
        return issues;
    }
}
