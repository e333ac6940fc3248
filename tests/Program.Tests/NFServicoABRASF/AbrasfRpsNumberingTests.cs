/*
 * Calls AbrasfRpsNumbering's two internal rules by reflection. Next picks the next RPS number from
 * the local and legacy maxima, and LegacyMaximumSql builds the query for the legacy maximum from a
 * database name. Exceptions from the target are unwrapped so the assertions see their real types.
 */
using System.Reflection;
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

public class AbrasfRpsNumberingTests
{
    // AbrasfRpsNumbering is internal to the worker; its two rules are reached by name.
    private static object? Call(string method, params object[] args)
    {
        var type = typeof(AbrasfExecutionResult).Assembly.GetType("NFServicoABRASF.AbrasfRpsNumbering", true)!;
        try { return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    /// <summary>
    /// Next returns the larger maximum plus one, so 120 and 135 in either order give 136, and two
    /// zeros give 1.
    /// </summary>
    [Theory]
    [InlineData(120L, 135L, 136L)]
    [InlineData(135L, 120L, 136L)]
    [InlineData(0L, 0L, 1L)]
    public void The_next_rps_continues_after_the_higher_of_both_histories(long local, long legacy, long next)
    {
        Assert.Equal(next, Call("Next", local, legacy));
    }

    /// <summary>
    /// A negative maximum is refused, and long.MaxValue has no next value, so both must throw
    /// instead of reserving a number.
    /// </summary>
    [Theory]
    [InlineData(-1L, 0L)]
    [InlineData(long.MaxValue, 0L)]
    public void A_broken_history_stops_the_reservation(long local, long legacy)
    {
        Assert.ThrowsAny<Exception>(() => Call("Next", local, legacy));
    }

    [Fact]
    public void The_v1_database_name_cannot_leave_its_brackets()
    {
        // Each closing bracket in the name is doubled, so the whole text stays one bracketed
        // identifier before .dbo.NFSeCampinas_RPSRemessa, and the issuer is referred to through
        // the @Prestador parameter.
        var sql = (string)Call("LegacyMaximumSql", "V1]; DROP TABLE x; --")!;

        Assert.Contains("[V1]]; DROP TABLE x; --].dbo.NFSeCampinas_RPSRemessa", sql);
        Assert.Contains("@Prestador", sql);
        // A blank name throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Call("LegacyMaximumSql", " "));
    }
}
