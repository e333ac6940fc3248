using System.Data.SqlClient;

namespace SyriVia.Services.Reactivation;

public static class ReactivationOperator
{
    /// <summary>
    /// Identificador fixo do usuário técnico usado no ensaio de homologação.
    /// </summary>
    public const int HomologationUserId = -2147483646;

    /// <summary>
    /// Usa o usuário técnico quando o ensaio de homologação está selecionado; caso contrário,
    /// o usuário solicitado.
    /// </summary>
    public static int Resolve(bool homologationRehearsal, int requestedUserId) =>
        homologationRehearsal ? HomologationUserId : requestedUserId;

    public static void Validate(SqlConnection cn, SqlTransaction? tx, int userId, string? database = null)
    {
        // With no database given, the table is resolved against the connection's current database.
        var qualifiedUsers = database is null ? "dbo.Users" : LegacyReactivationSettings.Quote(database) + ".dbo.Users";
        using var command = LegacyReactivationRepository.Command(cn, tx,
            "SELECT COUNT(*) FROM " + qualifiedUsers + " WITH(HOLDLOCK) WHERE UserID=@id", ("@id", userId));
        // HOLDLOCK keeps the count stable within the caller's transaction. Exactly one row is
        // required, and no user is ever created here.
        if (Convert.ToInt32(command.ExecuteScalar()) != 1)
        {
            throw new InvalidOperationException($"Preparação do ambiente: usuário {(userId == HomologationUserId ? "técnico do ensaio" : "operador da reativação")} (ID {userId}) não encontrado em {database ?? cn.Database}. Nenhum usuário será criado automaticamente.");
        }
    }
}
