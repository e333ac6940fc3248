/*
 * Manages account confirmation and password recovery tokens stored on dbo.Users rows. Writing
 * methods run through ExecuteTransaction at Serializable isolation. They read the user with
 * UPDLOCK/HOLDLOCK, then run an UPDATE whose WHERE repeats the checks. The Inspect methods read
 * without locks through ExecuteRead. Confirmation tokens keep their own expiry column, while
 * recovery tokens expire 24 hours after RecoveryData. Callers get an AccountTokenResult status
 * rather than an exception, because both runners turn any exception into Failed.
 */
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;
namespace SyriVia.Services.Auth;

/// <summary>
/// Outcome of one token operation. Token and ExpiresAt are filled only by some Ready results:
/// Confirm and CompleteRecovery return Ready without them. User is null when no row matched or an
/// exception was caught.
/// </summary>
public sealed class AccountTokenResult
{
    public AccountTokenStatus Status { get; set; }
    public Users? User { get; set; }
    public Guid? Token { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// True quando prepare criou um token novo. false = reusou token ativo.
    /// </summary>
    public bool TokenWasRotated { get; set; }
    public bool Success => Status == AccountTokenStatus.Ready;
}

public sealed class AccountTokenService
{
    /// <summary>
    /// The three lowest int values. Every writing method returns NotAllowed for these IDs through
    /// IsReserved; InspectConfirmation does not check them.
    /// </summary>
    private static readonly int[] ReservedUserIds = [int.MinValue, int.MinValue + 1, int.MinValue + 2];

    /// <summary>
    /// Returns a confirmation token for an unconfirmed user, reusing the stored one while it is
    /// unexpired and otherwise storing requestedToken. In both cases the expiry is pushed to now +
    /// 24h, so a reused token gains time: called at 10:00 with 3 hours left, it becomes valid until
    /// 10:00 the next day.
    /// </summary>
    public AccountTokenResult PrepareConfirmation(Guid requestedToken, int userId)
        => ExecuteTransaction((connection, transaction) =>
        {
            var user = SelectByUserId(connection, transaction, userId, forUpdate: true);
            if (user == null) return Result(AccountTokenStatus.Invalid);
            if (IsReserved(user.UserID)) return Result(AccountTokenStatus.NotAllowed, user);
            if (user.Confirmado) return Result(AccountTokenStatus.AlreadyConfirmed, user);

            var now = DateTime.Now;
            // Both columns must be set and the expiry strictly in the future. An expiry equal to
            // now counts as expired and leads to storing requestedToken instead.
            var canReuse = user.ConfirmadoGUID.HasValue && user.ConfirmadoDataValidade.HasValue && user.ConfirmadoDataValidade.Value > now;
            var token = canReuse ? user.ConfirmadoGUID!.Value : requestedToken;
            using var command = new SqlCommand(@"
                    UPDATE dbo.Users
                       SET ConfirmadoGUID = @Token,
                           ConfirmadoDataValidade = DATEADD(HOUR, 24, @Now)
                     WHERE UserID = @UserID
                       AND Confirmado = 0", connection, transaction);
            command.Parameters.AddWithValue("@Token", token);
            // The same @Now feeds the SQL DATEADD and ExpiresAt below, so the stored and the
            // returned expiry agree.
            command.Parameters.AddWithValue("@Now", now);
            command.Parameters.AddWithValue("@UserID", user.UserID);
            // Because of the Confirmado = 0 guard, a row confirmed since the read updates nothing.
            // That yields Failed, which makes ExecuteTransaction roll back.
            return command.ExecuteNonQuery() == 1
                ? new AccountTokenResult
                {
                    Status = AccountTokenStatus.Ready,
                    User = user,
                    Token = token,
                    ExpiresAt = now.AddHours(24),
                    TokenWasRotated = !canReuse
                }
                : Result(AccountTokenStatus.Failed, user);
        });

    /// <summary>
    /// Read-only check without locks or a transaction, so its answer can change before Confirm
    /// runs. A confirmed user reports AlreadyConfirmed before expiry is looked at.
    /// </summary>
    public AccountTokenResult InspectConfirmation(Guid token)
    {
        if (token == Guid.Empty) return Result(AccountTokenStatus.Invalid);
        return ExecuteRead(connection =>
        {
            var user = SelectByConfirmationToken(connection, null, token, forUpdate: false);
            if (user == null) return Result(AccountTokenStatus.Invalid);
            if (user.Confirmado) return Result(AccountTokenStatus.AlreadyConfirmed, user);
            if (!user.ConfirmadoDataValidade.HasValue || user.ConfirmadoDataValidade.Value <= DateTime.Now) return Result(AccountTokenStatus.Expired, user);
            return new AccountTokenResult { Status = AccountTokenStatus.Ready, User = user, Token = token, ExpiresAt = user.ConfirmadoDataValidade };
        });
    }

    /// <summary>
    /// Marks the token's user confirmed and active. The checks run on the locked row and are
    /// repeated in the UPDATE's WHERE. If no row is updated the result is Invalid, not Failed, so
    /// the transaction commits with no change.
    /// </summary>
    public AccountTokenResult Confirm(Guid token)
    {
        if (token == Guid.Empty) return Result(AccountTokenStatus.Invalid);
        return ExecuteTransaction((connection, transaction) =>
        {
            var user = SelectByConfirmationToken(connection, transaction, token, forUpdate: true);
            if (user == null) return Result(AccountTokenStatus.Invalid);
            if (IsReserved(user.UserID)) return Result(AccountTokenStatus.NotAllowed, user);
            if (user.Confirmado) return Result(AccountTokenStatus.AlreadyConfirmed, user);
            if (!user.ConfirmadoDataValidade.HasValue || user.ConfirmadoDataValidade.Value <= DateTime.Now) return Result(AccountTokenStatus.Expired, user);
            using var command = new SqlCommand(@"
                    UPDATE dbo.Users
                       SET Confirmado = 1,
                           Ativo = 1
                     WHERE UserID = @UserID
                       AND Confirmado = 0
                       AND ConfirmadoGUID = @Token
                       AND ConfirmadoDataValidade > @Now", connection, transaction);
            command.Parameters.AddWithValue("@UserID", user.UserID);
            command.Parameters.AddWithValue("@Token", token);
            command.Parameters.AddWithValue("@Now", DateTime.Now);
            return command.ExecuteNonQuery() == 1 ? Result(AccountTokenStatus.Ready, user) : Result(AccountTokenStatus.Invalid, user);
        });
    }

    /// <summary>
    /// Starts a recovery by storing requestedToken and the current time. Confirmado is not checked
    /// here. Any earlier RecoveryGUID is overwritten, so the earlier token no longer finds this
    /// user. The 24-hour limit is enforced later from RecoveryData; ExpiresAt is only computed for
    /// the caller.
    /// </summary>
    public AccountTokenResult IssueRecovery(Guid requestedToken, int userId)
        => ExecuteTransaction((connection, transaction) =>
        {
            var user = SelectByUserId(connection, transaction, userId, forUpdate: true);
            if (user == null) return Result(AccountTokenStatus.Invalid);
            if (IsReserved(user.UserID)) return Result(AccountTokenStatus.NotAllowed, user);
            var now = DateTime.Now;
            using var command = new SqlCommand(@"
                    UPDATE dbo.Users
                       SET Recovery = 1,
                           RecoveryGUID = @Token,
                           RecoveryData = @Now
                     WHERE UserID = @UserID", connection, transaction);
            command.Parameters.AddWithValue("@Token", requestedToken);
            command.Parameters.AddWithValue("@Now", now);
            command.Parameters.AddWithValue("@UserID", user.UserID);
            // TokenWasRotated is always true here because a recovery token is never reused.
            return command.ExecuteNonQuery() == 1
                ? new AccountTokenResult { Status = AccountTokenStatus.Ready, User = user, Token = requestedToken, ExpiresAt = now.AddHours(24), TokenWasRotated = true }
                : Result(AccountTokenStatus.Failed, user);
        });

    /// <summary>
    /// Emite credencial de boas-vindas para usuario principal ainda nao confirmado.
    /// Usa o mesmo fluxo de recovery (CompleteRecovery salva a senha e confirma).
    /// </summary>
    public AccountTokenResult IssueActivation(Guid requestedToken, int userId)
        => ExecuteTransaction((connection, transaction) =>
        {
            var user = SelectByUserId(connection, transaction, userId, forUpdate: true);
            if (user == null) return Result(AccountTokenStatus.Invalid);
            // Reserved IDs and non-principal users both get NotAllowed.
            if (IsReserved(user.UserID) || !user.UserPrincipal) return Result(AccountTokenStatus.NotAllowed, user);
            if (user.Confirmado) return Result(AccountTokenStatus.AlreadyConfirmed, user);
            var now = DateTime.Now;
            // Clearing ConfirmadoGUID and its expiry makes an earlier confirmation token return
            // Invalid in Confirm and InspectConfirmation.
            using var command = new SqlCommand(@"
                    UPDATE dbo.Users
                       SET Recovery = 1,
                           RecoveryGUID = @Token,
                           RecoveryData = @Now,
                           ConfirmadoGUID = NULL,
                           ConfirmadoDataValidade = NULL
                     WHERE UserID = @UserID
                       AND Confirmado = 0
                       AND UserPrincipal = 1", connection, transaction);
            command.Parameters.AddWithValue("@Token", requestedToken);
            command.Parameters.AddWithValue("@Now", now);
            command.Parameters.AddWithValue("@UserID", user.UserID);
            return command.ExecuteNonQuery() == 1
                ? new AccountTokenResult { Status = AccountTokenStatus.Ready, User = user, Token = requestedToken, ExpiresAt = now.AddHours(24), TokenWasRotated = true }
                : Result(AccountTokenStatus.Failed, user);
        });

    /// <summary>
    /// Rejects the empty GUID up front, then runs the shared recovery checks without a transaction
    /// or locks.
    /// </summary>
    public AccountTokenResult InspectRecovery(Guid token)
    {
        if (token == Guid.Empty) return Result(AccountTokenStatus.Invalid);
        return ExecuteRead(connection => InspectRecovery(connection, null, token, forUpdate: false));
    }

    /// <summary>
    /// Sets the password and finishes recovery in one transaction: the shared checks run with row
    /// locks, and the UPDATE repeats them. Success also confirms and activates the account and
    /// clears the confirmation token, which is how tokens from IssueActivation complete.
    /// </summary>
    public AccountTokenResult CompleteRecovery(Guid token, string password)
    {
        if (token == Guid.Empty) return Result(AccountTokenStatus.Invalid);
        return ExecuteTransaction((connection, transaction) =>
        {
            var inspection = InspectRecovery(connection, transaction, token, forUpdate: true);
            // Invalid, Used and Expired are passed back unchanged. They commit a transaction that
            // wrote nothing.
            if (!inspection.Success) return inspection;
            if (IsReserved(inspection.User!.UserID)) return Result(AccountTokenStatus.NotAllowed, inspection.User);
            using var command = new SqlCommand(@"
                    UPDATE dbo.Users
                       SET Senha = @Password,
                           Recovery = 0,
                           Confirmado = 1,
                           Ativo = 1,
                           ConfirmadoGUID = NULL,
                           ConfirmadoDataValidade = NULL
                     WHERE UserID = @UserID
                       AND Recovery = 1
                       AND RecoveryGUID = @Token
                       AND RecoveryData > DATEADD(HOUR, -24, @Now)", connection, transaction);
            // A null password is stored as an empty string.
            command.Parameters.AddWithValue("@Password", password ?? string.Empty);
            command.Parameters.AddWithValue("@UserID", inspection.User.UserID);
            command.Parameters.AddWithValue("@Token", token);
            command.Parameters.AddWithValue("@Now", DateTime.Now);
            // If the guarded UPDATE matches nothing, for example because the window lapsed after
            // the check, the result is Invalid and the transaction commits unchanged.
            return command.ExecuteNonQuery() == 1 ? Result(AccountTokenStatus.Ready, inspection.User) : Result(AccountTokenStatus.Invalid, inspection.User);
        });
    }

    /// <summary>
    /// Shared recovery checks, run in this order: an unknown token is Invalid, Recovery false is
    /// Used because CompleteRecovery clears it, and then the 24-hour window from RecoveryData is
    /// tested. With RecoveryData at 09:00, the token is Ready at 08:59 the next day and Expired at
    /// 09:00, since the boundary counts as expired.
    /// </summary>
    private static AccountTokenResult InspectRecovery(SqlConnection connection, SqlTransaction? transaction, Guid token, bool forUpdate)
    {
        var user = SelectByRecoveryToken(connection, transaction, token, forUpdate);
        if (user == null) return Result(AccountTokenStatus.Invalid);
        if (!user.Recovery) return Result(AccountTokenStatus.Used, user);
        if (!user.RecoveryData.HasValue || user.RecoveryData.Value <= DateTime.Now.AddHours(-24)) return Result(AccountTokenStatus.Expired, user);
        return new AccountTokenResult { Status = AccountTokenStatus.Ready, User = user, Token = token, ExpiresAt = user.RecoveryData.Value.AddHours(24) };
    }

    /// <summary>
    /// Opens a fresh connection for one read. Any exception, including one thrown by the operation,
    /// becomes a Failed result with no user.
    /// </summary>
    private static AccountTokenResult ExecuteRead(Func<SqlConnection, AccountTokenResult> operation)
    {
        try
        {
            using var connection = new SqlConnection(Connection.ResolveEffectiveConnectionString());
            connection.Open();
            return operation(connection);
        }
        catch { return Result(AccountTokenStatus.Failed); }
    }

    /// <summary>
    /// Only a Failed result rolls back, and every other status commits. The early returns write
    /// nothing, so their commit changes no data. An exception skips both calls, and disposing the
    /// uncommitted transaction rolls it back before Failed is returned.
    /// </summary>
    private static AccountTokenResult ExecuteTransaction(Func<SqlConnection, SqlTransaction, AccountTokenResult> operation)
    {
        try
        {
            using var connection = new SqlConnection(Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            var result = operation(connection, transaction);
            if (result.Status == AccountTokenStatus.Failed) transaction.Rollback();
            else transaction.Commit();
            return result;
        }
        catch { return Result(AccountTokenStatus.Failed); }
    }

    private static Users? SelectByUserId(SqlConnection connection, SqlTransaction? transaction, int userId, bool forUpdate)
        => Select(connection, transaction, "UserID = @UserID", "@UserID", userId, forUpdate);

    private static Users? SelectByConfirmationToken(SqlConnection connection, SqlTransaction? transaction, Guid token, bool forUpdate)
        => Select(connection, transaction, "ConfirmadoGUID = @Token", "@Token", token, forUpdate);

    private static Users? SelectByRecoveryToken(SqlConnection connection, SqlTransaction? transaction, Guid token, bool forUpdate)
        => Select(connection, transaction, "RecoveryGUID = @Token", "@Token", token, forUpdate);

    /// <summary>
    /// Reads the first row matching one of the fixed predicates passed by the three wrappers; only
    /// the value is bound as a parameter. If several rows share a token, only the first one
    /// returned is used. A NULL in a bit column makes GetBoolean throw, which the runners turn into
    /// Failed.
    /// </summary>
    private static Users? Select(SqlConnection connection, SqlTransaction? transaction, string predicate, string parameterName, object parameterValue, bool forUpdate)
    {
        // Com forUpdate, aplica UPDLOCK/HOLDLOCK para que uma transacao concorrente
        // nao altere os campos de token entre a leitura e a atualizacao.
        var queryHints = forUpdate ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
        using var command = new SqlCommand(@"
                SELECT UserID, EmpresaID, Nome, Login, Ativo, UserPrincipal, Recovery,
                       RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, ConfirmadoDataValidade
                  FROM dbo.Users" + queryHints + " WHERE " + predicate, connection, transaction);
        command.Parameters.AddWithValue(parameterName, parameterValue);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Ordinals follow the SELECT list, so reordering the columns means changing these indexes.
        return new Users
        {
            UserID = reader.GetInt32(0),
            EmpresaID = reader.IsDBNull(1) ? null : reader.GetInt32(1),
            Nome = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            Login = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            Ativo = reader.GetBoolean(4),
            UserPrincipal = reader.GetBoolean(5),
            Recovery = reader.GetBoolean(6),
            RecoveryGUID = reader.IsDBNull(7) ? null : reader.GetGuid(7),
            RecoveryData = reader.IsDBNull(8) ? null : reader.GetDateTime(8),
            Confirmado = reader.GetBoolean(9),
            ConfirmadoGUID = reader.IsDBNull(10) ? null : reader.GetGuid(10),
            ConfirmadoDataValidade = reader.IsDBNull(11) ? null : reader.GetDateTime(11)
        };
    }

    /// <summary>
    /// Token and ExpiresAt stay null here.
    /// </summary>
    private static AccountTokenResult Result(AccountTokenStatus status, Users? user = null)
        => new() { Status = status, User = user };

    private static bool IsReserved(int userId)
    {
        foreach (var reservedUserId in ReservedUserIds)
            if (userId == reservedUserId) return true;
        return false;
    }
}
