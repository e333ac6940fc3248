/*
 * Wraps one SqlCommand that runs either on a connection owned by the instance or, when a shared
 * scope is current on the async flow, on that scope's connection and transaction. The static Begin
 * methods open a shared scope that owns a connection and, unless a System.Transactions transaction
 * is already ambient, a local SqlTransaction; later calls on the same flow stack nested scopes
 * over the same state, and each scope must be completed or the owner rolls back. Each instance
 * execute method first rebinds the command to the current connection and turns null parameter
 * values into DBNull. It then opens the connection, runs the command, clears the parameters and
 * closes the connection unless a transaction is held. Failures come back in ErrorComando rather
 * than as exceptions, except cancelled reads and broken shared-scope rules.
 */
using System;
using System.Buffers;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using static SyriVia.Utils.Configuracoes;
namespace SyriVia
{
    public class Connection
    {
        /// <summary>
        /// Applied by AplicarTimeoutConexao as Connect Timeout to every connection string this
        /// class builds, replacing any value the string already had.
        /// </summary>
        private const int TimeoutConexaoSegundos = 15;
        /// <summary>
        /// Token that ExecutaSelect reads. Being AsyncLocal, each async flow sees its own token,
        /// and a flow with no scope sees the default token, which is never cancelled.
        /// </summary>
        private static readonly AsyncLocal<CancellationToken> ReadCancellation =
            new AsyncLocal<CancellationToken>();

        /// <summary>
        /// Sets the token for the current flow and returns a scope whose Dispose puts back the
        /// token that was there before. Scopes must be disposed in reverse order of creation, or a
        /// stale token is restored.
        /// </summary>
        public static IDisposable BeginReadCancellation(
            CancellationToken token)
        {
            var previous = ReadCancellation.Value;
            ReadCancellation.Value = token;
            return new ReadCancellationScope(previous);
        }

        private sealed class ReadCancellationScope : IDisposable
        {
            private readonly CancellationToken previous;

            public ReadCancellationScope(
                CancellationToken previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                ReadCancellation.Value = previous;
            }
        }

        /// <summary>
        /// Data shared by an owning scope and every scope nested in it. Any level that sets Failed
        /// makes the owner roll back. Finished marks the connection as closed, so any level that is
        /// still alive throws when it is used again.
        /// </summary>
        internal sealed class SharedConnectionState
        {
            public SharedConnectionState(
                SqlConnection connection,
                SqlTransaction transaction,
                IsolationLevel isolationLevel)
            {
                Connection = connection;
                Transaction = transaction;
                IsolationLevel = isolationLevel;
            }

            public SqlConnection Connection { get; }
            public SqlTransaction Transaction { get; }
            public IsolationLevel IsolationLevel { get; }
            /// <summary>
            /// One-way flag: nothing here ever resets it to false.
            /// </summary>
            public bool Failed { get; set; }
            public bool Finished { get; set; }
        }

        /// <summary>
        /// One level in a stack of scopes held in _sharedConnectionScope. Only the outermost level
        /// owns the connection and transaction and ends them in Dispose.
        /// </summary>
        public sealed class SharedConnectionScope : IDisposable
        {
            /// <summary>
            /// The scope that becomes current again when this one is disposed in order. It is null
            /// for the owning scope.
            /// </summary>
            private readonly SharedConnectionScope _previous;
            private readonly SharedConnectionState _state;
            private readonly bool _ownsConnection;
            /// <summary>
            /// Every scope built in this class passes true, so each level must call Complete before
            /// Dispose or the shared state is marked failed.
            /// </summary>
            private readonly bool _requiresComplete;
            private bool _disposed;
            private bool _completed;

            internal SharedConnectionScope(
                SharedConnectionScope previous,
                SharedConnectionState state,
                bool ownsConnection,
                bool requiresComplete)
            {
                _previous = previous;
                _state = state
                    ?? throw new ArgumentNullException(nameof(state));
                _ownsConnection = ownsConnection;
                _requiresComplete = requiresComplete;
            }

            internal SharedConnectionState State => _state;
            internal SqlConnection Connection => _state.Connection;
            internal SqlTransaction Transaction => _state.Transaction;

            public IsolationLevel IsolationLevel => _state.IsolationLevel;

            public bool IsSerializable
            {
                get { return IsolationLevel == IsolationLevel.Serializable; }
            }

            /// <summary>
            /// Marks only this level as complete and can be called more than once. The commit
            /// happens later, in the owner's Dispose, and only if no level has failed.
            /// </summary>
            public void Complete()
            {
                ThrowIfUnavailable();
                if (_completed)
                {
                    return;
                }

                _completed = true;
            }

            /// <summary>
            /// The command is enlisted in the shared transaction. That transaction is null when an
            /// ambient System.Transactions transaction was present at the start, and the command
            /// then runs without a local transaction.
            /// </summary>
            internal SqlCommand CreateCommand()
            {
                ThrowIfUnavailable();
                var command = Connection.CreateCommand();
                command.Transaction = Transaction;
                return command;
            }

            /// <summary>
            /// Guards every use of a scope. It checks the state flags first and then the
            /// connection. A committed or rolled-back SqlTransaction no longer points at the
            /// connection, so the third check catches a transaction that ended behind the scope's
            /// back.
            /// </summary>
            internal void ThrowIfUnavailable()
            {
                if (_disposed || _state.Finished || _state.Failed)
                {
                    throw new InvalidOperationException(
                        "O escopo SQL compartilhado não está mais disponível.");
                }

                if (Connection.State != ConnectionState.Open)
                {
                    throw new InvalidOperationException(
                        "A conexão SQL compartilhada não está aberta.");
                }

                if (Transaction != null &&
                    Transaction.Connection != Connection)
                {
                    throw new InvalidOperationException(
                        "A transação SQL compartilhada não está ativa.");
                }

                // A Serializable scope built by BeginSharedSerializableTransactionScope always has
                // a local transaction. This check keeps that rule for any state that lacks one.
                if (IsSerializable && Transaction == null)
                {
                    throw new InvalidOperationException(
                        "O snapshot Serializable exige SqlTransaction local ativa.");
                }
            }

            /// <summary>
            /// Marks the whole shared state, not just this level, so every level becomes
            /// unavailable and the owner rolls back.
            /// </summary>
            internal void Fail()
            {
                _state.Failed = true;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // A scope that is disposed while it is not the current one (out of order, or from
                // another flow) fails the shared state and leaves the current pointer untouched.
                // Otherwise the stack pops back to _previous.
                if (!ReferenceEquals(_sharedConnectionScope.Value, this))
                {
                    _state.Failed = true;
                }
                else
                {
                    _sharedConnectionScope.Value = _previous;
                }
                // Example: the outer scope calls Complete, but a nested scope is disposed without
                // Complete. Failed becomes true and the outer Dispose rolls back.
                if (_requiresComplete && !_completed)
                {
                    _state.Failed = true;
                }

                // Nested levels stop here. Only the owner commits or rolls back and closes the
                // connection.
                if (!_ownsConnection)
                {
                    return;
                }

                try
                {
                    // A transaction whose Connection is null has already ended, so neither Commit
                    // nor Rollback is tried.
                    if (Transaction != null &&
                        Transaction.Connection != null)
                    {
                        if (!_state.Failed && _completed)
                        {
                            Transaction.Commit();
                        }
                        else
                        {
                            Transaction.Rollback();
                        }
                    }
                }
                finally
                {
                    // Sits in finally so that the state is marked finished and the connection is
                    // closed even when Commit or Rollback throws.
                    _state.Finished = true;
                    Transaction?.Dispose();
                    Connection.Close();
                    Connection.Dispose();
                }
            }
        }

        /// <summary>
        /// The current top of the scope stack for this async flow. Child flows inherit the value,
        /// but a value set inside a child flow is not seen by its parent.
        /// </summary>
        private static readonly AsyncLocal<SharedConnectionScope>
            _sharedConnectionScope = new AsyncLocal<SharedConnectionScope>();

        private static SharedConnectionScope CurrentSharedConnectionScope
        {
            get { return _sharedConnectionScope.Value; }
        }

        private static void SetCurrentSharedConnectionScope(SharedConnectionScope scope)
        {
            _sharedConnectionScope.Value = scope;
        }

        /// <summary>
        /// Callback registered on the read token. It runs on the thread that cancels the token's
        /// source, so errors from Cancel are kept from reaching that caller.
        /// </summary>
        private void CancelarComandoLeitura()
        {
            try
            {
                this._comandoSQL.Cancel();
            }
            catch (Exception e) when
                (e is SqlException || e is InvalidOperationException)
            {
                // ignore cancellation errors (eg already finished or closed)
            }
        }

        /// <summary>
        /// Strips NOLOCK table hints in either written form. Example: "FROM T WITH (NOLOCK) WHERE"
        /// becomes "FROM T  WHERE".
        /// </summary>
        private static readonly Regex UnsafeReadHintPattern = new Regex(
            @"\bWITH\s*\(\s*NOLOCK\s*\)|\(\s*NOLOCK\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// Any NOLOCK or READUNCOMMITTED word left after stripping is not rewritten; it makes the
        /// command fail. Examples are WITH (NOLOCK, INDEX(ix)) and a READUNCOMMITTED hint.
        /// </summary>
        private static readonly Regex RemainingUnsafeReadHintPattern = new Regex(
            @"\b(?:NOLOCK|READUNCOMMITTED)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public SqlCommand ComandoSQL
        {
            get { return this._comandoSQL; }
            set { this._comandoSQL = value; }
        }
        /// <summary>
        /// The connection the command is bound to right now. It may belong to the current shared
        /// scope rather than to this instance.
        /// </summary>
        internal SqlConnection SqlConnection
        {
            get { return _conn; }
        }
        internal SqlTransaction SqlTransaction
        {
            get { return _transacao; }
        }
        internal string UltimoErroConexao
        {
            get { return _ultimoErroConexao; }
        }


        private string _strConexao;
        private SqlCommand _comandoSQL;
        /// <summary>
        /// Either _ownedConnection or the current shared scope's connection, as picked by
        /// SelectCurrentConnection.
        /// </summary>
        private SqlConnection? _conn;
        /// <summary>
        /// Created once per instance and used whenever no shared scope is current.
        /// </summary>
        private readonly SqlConnection? _ownedConnection;
        /// <summary>
        /// When true, FechaConexao leaves the connection open, because the scope's owner closes it.
        /// </summary>
        private bool _usesSharedConnection;
        /// <summary>
        /// Holds either the transaction begun by AbreConexao(true) or the shared scope's
        /// transaction.
        /// </summary>
        private SqlTransaction? _transacao;
        private string? _ultimoErroConexao;



        /// <summary>
        /// Nothing is opened here. AbreConexao opens the connection on first use.
        /// </summary>
        public Connection()
        {
            this._strConexao = ResolveConnectionString();
            _ownedConnection = new SqlConnection(this._strConexao);
            _conn = _ownedConnection;
            this._comandoSQL = new SqlCommand();
            this._comandoSQL.Connection = _conn;
            _comandoSQL.CommandTimeout = ResolverCommandTimeoutPadrao();
        }
        /// <summary>
        /// A caller-supplied string still gets the fixed connect timeout through
        /// AplicarTimeoutConexao.
        /// </summary>
        public Connection(string stringConexao)
        {
            this._strConexao = AplicarTimeoutConexao(stringConexao);
            _ownedConnection = new SqlConnection(this._strConexao);
            _conn = _ownedConnection;
            this._comandoSQL = new SqlCommand();
            this._comandoSQL.Connection = _conn;
            _comandoSQL.CommandTimeout = ResolverCommandTimeoutPadrao();
        }

        internal static int ResolverCommandTimeoutPadrao()
        {
            return Infraestrutura.TimeoutComandoSqlSegundos;
        }

        /// <summary>
        /// A ReadCommitted scope. Under an ambient TransactionScope it runs with no local
        /// SqlTransaction.
        /// </summary>
        internal static SharedConnectionScope BeginSharedTransactionScope()
        {
            return BeginSharedTransactionScope(
                IsolationLevel.ReadCommitted,
                requireLocalSqlTransaction: false);
        }

        /// <summary>
        /// A Serializable scope. It refuses to start under an ambient TransactionScope, because the
        /// read snapshot needs its own local SqlTransaction.
        /// </summary>
        public static SharedConnectionScope
            BeginSharedSerializableTransactionScope()
        {
            return BeginSharedTransactionScope(
                IsolationLevel.Serializable,
                requireLocalSqlTransaction: true);
        }

        private static SharedConnectionScope BeginSharedTransactionScope(
            IsolationLevel isolationLevel,
            bool requireLocalSqlTransaction)
        {
            var current = _sharedConnectionScope.Value;
            // An existing scope is reused rather than replaced, but only at the same isolation
            // level. Example: calling the Serializable variant inside a ReadCommitted scope
            // throws.
            if (current != null)
            {
                current.ThrowIfUnavailable();
                if (current.IsolationLevel != isolationLevel)
                {
                    throw new InvalidOperationException(
                        "Um escopo SQL compartilhado ativo usa outro nível de isolamento.");
                }

                var nested = new SharedConnectionScope(
                    current,
                    current.State,
                    ownsConnection: false,
                    requiresComplete: true);
                _sharedConnectionScope.Value = nested;
                return nested;
            }

            // The owned connection uses the resolved configuration string, not any string passed
            // to an instance constructor.
            var ownedConnection = new SqlConnection(ResolveConnectionString());
            try
            {
                ownedConnection.Open();
                if (requireLocalSqlTransaction && System.Transactions.Transaction.Current != null)
                {
                    throw new InvalidOperationException(
                        "O snapshot fiscal Serializable não aceita uma TransactionScope ambiente.");
                }
                SqlTransaction ownedTransaction = null;
                // With an ambient transaction no local transaction is begun, so Transaction stays
                // null and the owner's Dispose neither commits nor rolls back.
                if (System.Transactions.Transaction.Current == null)
                {
                    ownedTransaction = ownedConnection.BeginTransaction(isolationLevel);
                }

                var state = new SharedConnectionState(
                    ownedConnection,
                    ownedTransaction,
                    isolationLevel);
                var scope = new SharedConnectionScope(
                    null,
                    state,
                    ownsConnection: true,
                    requiresComplete: true);
                _sharedConnectionScope.Value = scope;
                return scope;
            }
            catch
            {
                // Open, BeginTransaction or the ambient check failed. The connection is disposed
                // before the rethrow, and no scope has been made current.
                ownedConnection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false with a null command when no scope is current. When a scope exists but is
        /// broken or at the wrong level, it throws instead of falling back to a non-shared command.
        /// </summary>
        internal static bool TryCreateCurrentSharedCommand(
            bool requireSerializable,
            out SqlCommand command)
        {
            var scope = _sharedConnectionScope.Value;
            if (scope == null)
            {
                command = null;
                return false;
            }

            scope.ThrowIfUnavailable();
            if (requireSerializable &&
                scope.IsolationLevel != IsolationLevel.Serializable)
            {
                throw new InvalidOperationException(
                    "A leitura fiscal exige um escopo SQL compartilhado Serializable.");
            }

            command = scope.CreateCommand();
            return true;
        }

        /// <summary>
        /// A non-blank configured string wins. Otherwise a fallback string is built from
        /// Utils.DATABASE. Both pass through AplicarTimeoutConexao.
        /// </summary>
        private static string ResolveConnectionString()
        {
            string connectionString = Infraestrutura.ConnectionString;
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                return AplicarTimeoutConexao(connectionString);
            }

            string nomeBase = Utils.DATABASE;
            return AplicarTimeoutConexao(
                $"Data Source=.\\MSSQL2012;User ID=sa;Password=SENHA_AQUI;Initial Catalog={nomeBase};");
        }

        public static string ResolveEffectiveConnectionString()
        {
            return ResolveConnectionString();
        }

        /// <summary>
        /// The builder parses the string and writes it back out, so the result may differ in
        /// formatting from the input. Whatever Connect Timeout the input had, the output uses 15. A
        /// malformed string makes the builder constructor throw.
        /// </summary>
        private static string AplicarTimeoutConexao(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = TimeoutConexaoSegundos
            };

            return builder.ConnectionString;
        }

        /// <summary>
        /// Rebinds the command only when the connection or the shared flag has changed. This way a
        /// transaction begun by AbreConexao(true) on the owned connection survives repeated calls.
        /// When a shared scope ends and the instance falls back, _transacao becomes null, because
        /// the scope is null.
        /// </summary>
        private void SelectCurrentConnection()
        {
            var scope = _sharedConnectionScope.Value;
            var currentConnection = scope?.Connection ?? _ownedConnection;
            var usesSharedConnection = scope != null;

            if (ReferenceEquals(_conn, currentConnection) &&
                _usesSharedConnection == usesSharedConnection)
            {
                return;
            }

            _conn = currentConnection;
            _usesSharedConnection = usesSharedConnection;
            _comandoSQL.Connection = currentConnection;
            _transacao = scope?.Transaction;
            _comandoSQL.Transaction = _transacao;
        }

        /// <summary>
        /// Runs only under a Serializable shared scope. A rejected command also fails the shared
        /// state, so the whole shared transaction rolls back, not just this command.
        /// </summary>
        private void PrepareCommandForSharedSerializableScope()
        {
            var scope = _sharedConnectionScope.Value;
            if (scope == null ||
                scope.IsolationLevel != IsolationLevel.Serializable)
            {
                return;
            }

            scope.ThrowIfUnavailable();
            // A null CommandText is treated as empty, so the regex calls get a string.
            var command = _comandoSQL.CommandText ?? string.Empty;
            var sanitized = UnsafeReadHintPattern.Replace(command, string.Empty);
            if (RemainingUnsafeReadHintPattern.IsMatch(sanitized))
            {
                scope.Fail();
                throw new InvalidOperationException(
                    "A leitura fiscal legada contém um hint incompatível com o snapshot Serializable.");
            }

            _comandoSQL.CommandText = sanitized;
        }

        #region conexao
        /// <summary>
        /// Opens only a Closed connection. When the connection is already open (a shared scope, or
        /// an earlier call), no transaction is begun even if transacao is true. On failure it
        /// stores the message and returns false instead of throwing.
        /// </summary>
        public bool AbreConexao(bool transacao)
        {
            _ultimoErroConexao = null;

            try
            {
                SelectCurrentConnection();

                if (_conn!.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    // Example: calling AbreConexao(true) twice on a closed owned connection begins
                    // exactly one transaction, because the second call finds the connection open.
                    if (transacao)
                    {
                        this._transacao = _conn.BeginTransaction();
                        this._comandoSQL.Transaction = this._transacao;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _ultimoErroConexao = ex.Message;
                return false;
            }
        }


        public bool FechaConexao()
        {
            try
            {
                // The shared connection belongs to the scope's owner, so this reports success
                // without closing it.
                if (_usesSharedConnection)
                {
                    return true;
                }

                if (_conn!.State == ConnectionState.Open)
                {
                    this._conn.Close();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs _transacao to have been set, either by AbreConexao(true) or from a shared scope,
        /// before it is called.
        /// </summary>
        public void FinalizaTransacao(bool commit)
        {
            if (commit)
                this._transacao!.Commit();
            else
                this._transacao!.Rollback();

            FechaConexao();
        }


        /// <summary>
        /// The finalizer goes through FechaConexao, whose catch turns any error into a false
        /// return.
        /// </summary>
        ~Connection()
        {
            FechaConexao();
        }
        #endregion

        #region execcomando

        /// <summary>
        /// The result of AbreConexao is ignored; an open failure shows up as the exception from
        /// ExecuteNonQuery below. Success needs at least one affected row. Example: an UPDATE that
        /// matches nothing gives LinhasAfetadas 0, Success false and an empty Mensagem.
        /// </summary>
        public ErrorComando ExecutaComando(bool transacao)
        {
            ErrorComando retorno = new ErrorComando();

            setParameterDBNull();
            AbreConexao(transacao);

            try
            {
                retorno.LinhasAfetadas = this._comandoSQL.ExecuteNonQuery();
                retorno.Success = (retorno.LinhasAfetadas > 0);
            }
            catch (Exception ex)
            {
                retorno.LinhasAfetadas = -1;
                retorno.Success = false;
                retorno.Mensagem = ex.Message;
            }
            finally
            {
                // The parameters are cleared even after an error, so the instance can be reused
                // with a fresh parameter set.
                while (this._comandoSQL.Parameters.Count > 0)
                {
                    _comandoSQL.Parameters.RemoveAt(0);
                }
                // With transacao true the connection stays open for FinalizaTransacao.
                if (!transacao)
                    FechaConexao();
            }
            return retorno;
        }

        /// <summary>
        /// Same as ExecutaComando(bool); with ignoreError an UPDATE or DELETE that matched no row
        /// still counts as success (an exception never does).
        /// </summary>
        public ErrorComando ExecutaComando(bool inTransacao = false, bool ignoreError = false)
        {
            // Calls the one-argument overload. A call with a single bool also binds to that
            // overload, so this one is reached only with no arguments or with ignoreError named.
            ErrorComando retorno = ExecutaComando(inTransacao);
            if (ignoreError && retorno.LinhasAfetadas == 0)
                retorno.Success = true;
            return retorno;
        }

        /// <summary>
        /// The command's scalar result is taken as the new id. Example: 3000000000 passes
        /// validation but exceeds int.MaxValue, so it is rejected. LinhasAfetadas is set to 1 on
        /// success whatever the real row count.
        /// </summary>
        public ErrorComando ExecutaComando(bool transacao, out int ultimoCodigo)
        {
            ErrorComando retorno = new ErrorComando();
            ultimoCodigo = 0;

            setParameterDBNull();
            AbreConexao(transacao);

            try
            {
                if (!TryGetValidIdentityValue(
                        _comandoSQL.ExecuteScalar(),
                        out long identityValue,
                        out string validationMessage) ||
                    identityValue > int.MaxValue)
                {
                    retorno.LinhasAfetadas = -1;
                    retorno.Success = false;
                    // When validation fails, identityValue is at most 0, so the message shown is
                    // the validation message.
                    retorno.Mensagem = identityValue > int.MaxValue
                        ? "Insert executado retornou um ID maior que o suportado."
                        : validationMessage;
                    // Returning from inside try still runs the finally, which clears the
                    // parameters and closes the connection.
                    return retorno;
                }

                ultimoCodigo = (int)identityValue;
                retorno.LinhasAfetadas = 1;
                retorno.Success = true;
            }
            catch (Exception ex)
            {
                retorno.LinhasAfetadas = -1;
                retorno.Success = false;
                retorno.Mensagem = ex.Message;
            }
            finally
            {
                while (this._comandoSQL.Parameters.Count > 0)
                {
                    _comandoSQL.Parameters.RemoveAt(0);
                }
                if (!transacao)
                    FechaConexao();
            }
            return retorno;
        }

        /// <summary>
        /// Same as the int overload but with no upper bound. On rejection, ultimoCodigo may hold
        /// the rejected value. Example: a scalar of -5 leaves ultimoCodigo at -5 with Success
        /// false.
        /// </summary>
        public ErrorComando ExecutaComando(bool transacao, out long ultimoCodigo)
        {
            ErrorComando retorno = new ErrorComando();
            ultimoCodigo = 0L;

            setParameterDBNull();
            AbreConexao(transacao);

            try
            {
                if (!TryGetValidIdentityValue(
                        _comandoSQL.ExecuteScalar(),
                        out ultimoCodigo,
                        out string validationMessage))
                {
                    retorno.LinhasAfetadas = -1;
                    retorno.Success = false;
                    retorno.Mensagem = validationMessage;
                    return retorno;
                }

                retorno.LinhasAfetadas = 1;
                retorno.Success = true;
            }
            catch (Exception ex)
            {
                retorno.LinhasAfetadas = -1;
                retorno.Success = false;
                retorno.Mensagem = ex.Message;
            }
            finally
            {
                while (this._comandoSQL.Parameters.Count > 0)
                {
                    _comandoSQL.Parameters.RemoveAt(0);
                }
                if (!transacao)
                    FechaConexao();
            }
            return retorno;
        }

        #endregion

        #region execselect

        /// <summary>
        /// The read token is checked before opening, after opening and after loading. A cancel that
        /// arrives during ExecuteReader or Load calls SqlCommand.Cancel through the registration.
        /// retorno is updated in place, and its Mensagem is not cleared on success.
        /// </summary>
        public DataTable? ExecutaSelect(ref ErrorComando retorno)
        {
            setParameterDBNull();

            DataTable? dt = null;
            var tokenLeitura = ReadCancellation.Value;
            try
            {
                tokenLeitura.ThrowIfCancellationRequested();
                // Unlike ExecutaComando, a failed open returns at once with the stored connection
                // error.
                if (!AbreConexao(false))
                {
                    retorno.LinhasAfetadas = -1;
                    retorno.Success = false;
                    retorno.Mensagem = ObterMensagemErroConexao();
                    return null;
                }
                tokenLeitura.ThrowIfCancellationRequested();
                // The registration lasts until the end of the try block, covering both
                // ExecuteReader and Load.
                using var registrationLeitura = tokenLeitura.Register(CancelarComandoLeitura);
                dt = new DataTable();
                using (var reader = _comandoSQL.ExecuteReader())
                {
                    dt.Load(reader);
                }
                tokenLeitura.ThrowIfCancellationRequested();

                retorno.LinhasAfetadas = dt.Rows.Count;
                retorno.Success = true;

            }
            catch (Exception ex)
            {
                // When the token was cancelled, the failure is rethrown as
                // OperationCanceledException instead of being returned as an ordinary error, even
                // if it came from a SqlException.
                tokenLeitura.ThrowIfCancellationRequested();
                dt = null;
                retorno.LinhasAfetadas = -1;
                retorno.Success = false;
                retorno.Mensagem = ex.Message;
                // The SQL Server error number is set only for a SqlException; any other error
                // gives null.
                retorno.CodigoErroSql = ex is SqlException sqlEx ? sqlEx.Number : null;
            }
            finally
            {
                while (this._comandoSQL.Parameters.Count > 0)
                {
                    _comandoSQL.Parameters.RemoveAt(0);
                }
                // Closes unless a live transaction is held. A transaction whose Connection is null
                // has ended and no longer keeps the connection open.
                if (this._transacao == null || this._transacao.Connection == null)
                    FechaConexao();
            }

            return dt;
        }

        private string ObterMensagemErroConexao()
        {
            if (!string.IsNullOrWhiteSpace(_ultimoErroConexao))
            {
                return _ultimoErroConexao;
            }

            return "Falha ao abrir conexão com banco de dados.";
        }

        /// <summary>
        /// A null result (no rows) converts to 0. A DBNull result, a non-numeric value or any
        /// execution error gives -1.
        /// </summary>
        public double ExecutaScalar()
        {


            double retorno;

            setParameterDBNull();
            AbreConexao(false);

            try
            {
                retorno = Convert.ToDouble(this._comandoSQL.ExecuteScalar());

            }
            catch
            {
                retorno = -1;
            }
            finally
            {
                while (this._comandoSQL.Parameters.Count > 0)
                {
                    _comandoSQL.Parameters.RemoveAt(0);
                }
                if (this._transacao == null || this._transacao.Connection == null)
                    FechaConexao();
            }

            return retorno;

        }
        #endregion execselect
        //- p/ poder incluir nulo -
        private void setParameterDBNull()
        {
            // The Serializable hint check runs first, so a rejected command throws before any
            // connection is opened.
            PrepareCommandForSharedSerializableScope();
            if (this._comandoSQL.Parameters != null && this._comandoSQL.Parameters.Count > 0)
            {
                foreach (SqlParameter p in this._comandoSQL.Parameters)
                {
                    // ADO.NET treats a parameter whose Value is null as not supplied, so the value
                    // is replaced with DBNull to send an actual SQL NULL.
                    if (p.Value == null)
                        p.Value = System.DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Accepts anything Convert.ToInt64 can convert. Example: a decimal 42 returned for an
        /// identity becomes 42, while 0, negatives, null and DBNull are rejected. identityValue
        /// keeps the converted value even when it is rejected.
        /// </summary>
        private static bool TryGetValidIdentityValue(
            object scalarResult,
            out long identityValue,
            out string validationMessage)
        {
            identityValue = 0L;
            validationMessage = null;

            if (scalarResult == null || scalarResult == DBNull.Value)
            {
                validationMessage = "Insert executado sem retornar um ID valido.";
                return false;
            }

            try
            {
                identityValue = Convert.ToInt64(scalarResult);
            }
            catch
            {
                validationMessage = "Insert executado retornou um ID invalido.";
                return false;
            }

            if (identityValue <= 0L)
            {
                validationMessage = "Insert executado retornou um ID invalido.";
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// A LinhasAfetadas of -1 marks an exception or a rejected id. CodigoErroSql is filled only by
    /// ExecutaSelect.
    /// </summary>
    public class ErrorComando
    {
        public int LinhasAfetadas { get; set; }
        public bool Success { get; set; }
        public string Mensagem { get; set; }
        public int? CodigoErroSql { get; set; }
    }
}
