/*
 * Covers three areas. FiscalGlobalConcurrencyGate is a named counting gate whose count is shared
 * by every instance that uses the same name. FiscalConcurrencySettings reads a bounded limit from
 * a variable. Connection behaviour is checked where no SQL Server answers: a cancelled read scope,
 * failure results on unreachable addresses, and a shared transaction scope that fails to start.
 * The connection tests join the non-parallel "SyriVia settings" collection, since one of them sets
 * an environment variable that the settings tests also read.
 */
using System;
using System.Data;
using System.Threading;
using SyriVia;
using SyriVia.Services.Concurrency;
using Xunit;

namespace Program.Tests.SyriVia.Core;

using Utils = global::SyriVia.Utils;

public class ConcurrencyGateTests
{
    [Fact]
    public void Gate_holds_at_most_its_count_and_gives_up_on_shutdown()
    {
        // A new GUID per run keeps this Global\ name from clashing with gates made by other runs
        // or tests.
        string name = "Global\\SyncNFe_Test_" + Guid.NewGuid().ToString("N");
        using var gate = new FiscalGlobalConcurrencyGate(name, 1);
        using var sameName = new FiscalGlobalConcurrencyGate(name, 1);
        // Acquire polls the callback to decide whether to stop waiting. The one slot is free here,
        // so a handle comes back at once.
        var first = gate.Acquire(() => false);
        Assert.NotNull(first);

        int checks = 0;
        // The slot is held, so Acquire polls until the callback turns true at checks = 3, then
        // returns null. The second instance with the same name is refused too, after checks 4 and
        // 5, which shows the count is shared by name.
        Assert.Null(gate.Acquire(() => ++checks > 2));
        Assert.Null(sameName.Acquire(() => ++checks > 4));

        // The second Dispose must not release again. A double release would let this one-slot gate
        // admit two holders, and the last Acquire would then succeed.
        first.Dispose();
        first.Dispose();
        using var second = gate.Acquire(() => false);
        Assert.NotNull(second);
        // checks goes to 7 and 8, so this attempt gives up after two polls while second holds the
        // slot.
        Assert.Null(gate.Acquire(() => ++checks > 6));
    }

    /// <summary>
    /// Unset gives the default 4 with no warning, and "8" is taken as is. "0" and "abc" fall back
    /// to 4 with a warning, and "500" is capped at 32 with a warning.
    /// </summary>
    [Theory]
    [InlineData(null, 4, false)]
    [InlineData("8", 8, false)]
    [InlineData("0", 4, true)]
    [InlineData("abc", 4, true)]
    [InlineData("500", 32, true)]
    public void Max_active_companies_comes_from_the_variable_within_bounds(string valor, int esperado, bool avisa)
    {
        string aviso = null;
        // The second argument receives any warning, and the third returns the variable's value, so
        // the process environment is not read.
        int max = FiscalConcurrencySettings.ResolveMaxActiveCompanies("X", w => aviso = w, _ => valor);

        Assert.Equal(esperado, max);
        Assert.Equal(avisa, aviso != null);
    }
}

/// <summary>Connection's rules that hold without a server: nothing listens on the settings' 127.0.0.1.</summary>
[Collection("SyriVia settings")]
public class ConnectionWithoutServerTests
{
    [Fact]
    public void Cancelled_read_throws_before_opening_and_the_scope_restores_the_previous_token()
    {
        using (var cancelled = new CancellationTokenSource())
        {
            // The token is cancelled before the scope starts, so the read must throw
            // OperationCanceledException rather than try the server.
            cancelled.Cancel();
            using (Connection.BeginReadCancellation(cancelled.Token))
            {
                var cn = new Connection();
                cn.ComandoSQL.CommandText = "SELECT 1";
                var erro = new ErrorComando();
                Assert.ThrowsAny<OperationCanceledException>(() => cn.ExecutaSelect(ref erro));
            }
        }

        // Once the using block ends, the scope must have put back the earlier token (none). This
        // read then runs, fails on port 1 and reports it: null result, Success false, -1 rows and
        // a message.
        var depois = new Connection("Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=x;");
        depois.ComandoSQL.CommandText = "SELECT 1";
        var resultado = new ErrorComando();
        Assert.Null(depois.ExecutaSelect(ref resultado));
        Assert.False(resultado.Success);
        Assert.Equal(-1, resultado.LinhasAfetadas);
        Assert.False(string.IsNullOrEmpty(resultado.Mensagem));
    }

    [Fact]
    public void Failed_command_reports_failure_and_clears_its_parameters()
    {
        var cn = new Connection("Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=x;");
        cn.ComandoSQL.CommandText = "UPDATE T SET A = @A";
        cn.ComandoSQL.Parameters.AddWithValue("@A", null);

        // With ignoreError the failure comes back as a result, not an exception. The parameters
        // are cleared even though the command failed, and ExecutaScalar on the same connection
        // gives -1.
        var retorno = cn.ExecutaComando(ignoreError: true);

        Assert.False(retorno.Success);
        Assert.Equal(-1, retorno.LinhasAfetadas);
        Assert.Equal(0, cn.ComandoSQL.Parameters.Count);
        Assert.Equal(-1, cn.ExecutaScalar());
    }

    [Fact]
    public void Failed_shared_scope_start_leaves_no_scope_behind()
    {
        // The shared scope reads this connection string, which points where nothing listens, so
        // starting the scope must throw.
        Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ConnectionString", "Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=x;");
        try
        {
            Assert.ThrowsAny<Exception>(() => Connection.BeginSharedSerializableTransactionScope());
            // A leaked scope would make this command run on its dead connection and throw; with
            // none left the command uses its own connection and reports the failure.
            var cn = new Connection();
            cn.ComandoSQL.CommandText = "SELECT 1";
            var erro = new ErrorComando();
            Assert.Null(cn.ExecutaSelect(ref erro));
            Assert.False(erro.Success);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ConnectionString", null);
        }
    }
}
