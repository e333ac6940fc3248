/*
 * Sets SYNCNFE_NFSE_MENSAL_PADRAO and calls the console's non-public static
 * CreateMonthlyAuthorizer through reflection to see which authorizer it returns. The variable is
 * process-wide, so it is cleared in finally, and the Console collection keeps the test from
 * overlapping others in that collection.
 */
using System.Reflection;
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

[Collection("Console")]
public class AbrasfMonthlyAuthorizerTests
{
    private static object? Create()
    {
        // GetType throws if the type is missing, and a missing method leaves null, so the call
        // after the null-forgiving operator throws too.
        var method = typeof(INfseMonthlyAuthorizer).Assembly.GetType("NFServicoABRASF.Program", true)!
            .GetMethod("CreateMonthlyAuthorizer", BindingFlags.Static | BindingFlags.NonPublic)!;
        return method.Invoke(null, null);
    }

    [Fact]
    public void The_monthly_run_hands_in_the_national_authorizer_only_when_the_setting_asks_for_it()
    {
        try
        {
            Environment.SetEnvironmentVariable("SYNCNFE_NFSE_MENSAL_PADRAO", "Nacional");
            Assert.Equal("NFModeloServicoNacional_lib.NationalMonthlyAuthorizer", Create()?.GetType().FullName);

            Environment.SetEnvironmentVariable("SYNCNFE_NFSE_MENSAL_PADRAO", "ABRASF");
            Assert.Null(Create());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYNCNFE_NFSE_MENSAL_PADRAO", null);
        }
    }
}
