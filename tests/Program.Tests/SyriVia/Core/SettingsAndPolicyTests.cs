/*
 * Checks SYRIVIA__ environment variables overriding the settings file, and FiscalEnvironmentPolicy
 * deciding whether a company may process in production (1) or homologation (2). Each test that
 * sets a variable clears it in a finally block. The collection definition turns off parallel runs,
 * so a variable set here is not seen by a test running alongside.
 */
using System;
using SyriVia;
using SyriVia.Services.Fiscal;
using Xunit;

namespace Program.Tests.SyriVia.Core;

/// <summary>Tests that read or override the shipped settings run one at a time (they set environment variables).</summary>
[CollectionDefinition("SyriVia settings", DisableParallelization = true)]
public class SyriViaSettingsCollection { }

[Collection("SyriVia settings")]
public class SettingsAndPolicyTests
{
    [Fact]
    public void Environment_variable_overrides_the_file_and_the_connect_timeout_stays_15_seconds()
    {
        // The timeout variable must reach the command's CommandTimeout. The connection string asks
        // for Connect Timeout=60, but the resolved string must still carry 15 while keeping the
        // data source.
        Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__TimeoutComandoSqlSegundos", "77");
        Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ConnectionString", "Data Source=sql.exemplo;Initial Catalog=SyncNFe;Connect Timeout=60");
        try
        {
            Assert.Equal(77, new Connection().ComandoSQL.CommandTimeout);
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString());
            Assert.Equal("sql.exemplo", builder.DataSource);
            Assert.Equal(15, builder.ConnectTimeout);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__TimeoutComandoSqlSegundos", null);
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ConnectionString", null);
        }
    }

    /// <summary>
    /// Homologation (2) is allowed even for a test company. Production (1) is refused for a test
    /// company and allowed otherwise. A null environment is allowed for a company that isn't a test
    /// company.
    /// </summary>
    [Theory]
    [InlineData(2, true, true)]
    [InlineData(1, true, false)]
    [InlineData(1, false, true)]
    [InlineData(null, false, true)]
    public void CanProcess_allows_production_only_for_companies_that_are_not_test_companies(int? ambiente, bool empresaTeste, bool permitido)
    {
        // This precondition holds only if no homologation variable is left set. Otherwise the
        // policy is locked and the production rows would be refused.
        Assert.False(FiscalEnvironmentPolicy.IsLocked());
        Assert.Equal(permitido, FiscalEnvironmentPolicy.CanProcess(ambiente, empresaTeste));
    }

    [Theory]
    [InlineData("SYRIVIA__Sistema__Homologacao", "true")]
    [InlineData("SYRIVIA__Sistema__NomeAmbiente", "Sandbox")]
    public void Application_fixed_to_homologation_refuses_production(string variavel, string valor)
    {
        // Either variable on its own locks the policy. Production (1) is then refused and
        // homologation (2) still passes.
        Environment.SetEnvironmentVariable(variavel, valor);
        try
        {
            Assert.True(FiscalEnvironmentPolicy.IsLocked());
            Assert.False(FiscalEnvironmentPolicy.CanProcess(1, false));
            Assert.True(FiscalEnvironmentPolicy.CanProcess(2, false));
        }
        finally
        {
            Environment.SetEnvironmentVariable(variavel, null);
        }
    }

    [Fact]
    public void SqlEligibility_keeps_homologation_rows_and_filters_test_companies_when_open()
    {
        // Locked, only homologation rows qualify. Open, a row also qualifies when a NOT EXISTS
        // subquery finds no TesteContato = 1 record for the given company column.
        Assert.Equal("(n.Ambiente = 2)", FiscalEnvironmentPolicy.SqlEligibility("n.EmpresaID", "n.Ambiente", true));

        string aberto = FiscalEnvironmentPolicy.SqlEligibility("n.EmpresaID", "n.Ambiente", false);
        Assert.StartsWith("(n.Ambiente = 2 OR NOT EXISTS (", aberto);
        Assert.Contains("EmpresaID = n.EmpresaID AND fepEmpresa.TesteContato = 1", aberto);
    }
}
