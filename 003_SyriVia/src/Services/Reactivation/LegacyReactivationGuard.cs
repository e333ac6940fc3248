/*
 * Blocks work on a company while any of its reactivation stage rows is unreleased, throwing
 * InvalidOperationException with Message. A database without the stage table counts as unblocked.
 */
using System;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoBanco;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationGuard
{
    public const string Message =
        "Empresa em migração e reativação. Aguarde a conclusão no acompanhamento.";

    public static void EnsureAvailable(SqlConnection cn, SqlTransaction tx, int empresaId)
    {
        using SqlCommand command = LegacyReactivationRepository.Command(cn, tx, @"
IF OBJECT_ID(N'dbo.ReativacaoV1Etapas',N'U') IS NOT NULL
    SELECT COUNT(*) FROM dbo.ReativacaoV1Etapas WHERE EmpresaID=@id AND Liberado=0;
ELSE SELECT 0;", ("@id", empresaId));
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            throw new InvalidOperationException(Message);
    }

    /// <summary>
    /// For callers outside a transaction, opens its own connection and delegates with a null
    /// transaction.
    /// </summary>
    public static void EnsureAvailable(int empresaId)
    {
        using SqlConnection cn = new(Connection.ResolveEffectiveConnectionString());
        cn.Open();
        EnsureAvailable(cn, null, empresaId);
    }
}
