/*
 * Calls two private static methods of the 55/65 DAO through reflection and checks the strings they
 * build, with no database involved.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;
using Column = SyriVia.BusinessObject.Column;
using DataTableAjaxPostModelBO = SyriVia.BusinessObject.DataTableAjaxPostModelBO;
using NotaDao = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565;
using Search = SyriVia.BusinessObject.Search;

namespace Program.Tests.SyriVia.NotasFiscais;

/// <summary>
/// Rules of the 55/65 DAO that run before any SQL: the filter summary written to the audit log of a
/// filtered release/stop, and the column expressions of the bulk copy (CopiarEmLote).
/// </summary>
public class NFModelo5565ReleaseAndCopyRulesTests
{
    /// <summary>
    /// Lookup is by name. If the method is renamed or made an instance method, GetMethod returns
    /// null and Invoke throws.
    /// </summary>
    private static string Summary(DataTableAjaxPostModelBO datatable, string exactGuids) =>
        (string)typeof(NotaDao).GetMethod("BuildReleaseFilterSummary", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { datatable, exactGuids });

    private static string InsertValue(string name, bool root, bool itemChild) =>
        (string)typeof(NotaDao).GetMethod("InsertValue", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { name, root, itemChild });

    [Fact]
    public void Release_summary_lists_search_column_filters_and_explicit_selection()
    {
        // Values are trimmed, and a column is labelled by data or else by name. Blank searches are
        // skipped, and the explicit selection is counted from the comma-separated list, so "a,b,c"
        // gives 3.
        var datatable = new DataTableAjaxPostModelBO
        {
            search = new Search { value = "  acme " },
            columns = new List<Column>
            {
                new Column { data = "Serie", search = new Search { value = " 1 " } },
                new Column { name = "Status", search = new Search { value = "erro" } },
                new Column { data = "Numero", search = new Search { value = "" } }
            }
        };

        Assert.Equal("Pesquisa geral: acme; Serie: 1; Status: erro; Seleção explícita: 3 nota(s);",
            Summary(datatable, "a,b,c"));
    }

    [Fact]
    public void Release_summary_without_filters_says_so()
    {
        // A null model and a null or empty selection both lead to the same fixed text.
        Assert.Equal("Sem filtros adicionais.", Summary(new DataTableAjaxPostModelBO(), null));
        Assert.Equal("Sem filtros adicionais.", Summary(null, ""));
    }

    /// <summary>
    /// Root rows take GUID, Numero, Enviada and DataCancelado from their own expressions, and item
    /// children take their IDs from M. CadastroID is the parameter, and other columns come from S.
    /// A closing bracket in a name is doubled inside the brackets.
    /// </summary>
    [Theory]
    [InlineData("GUID", true, false, "S.NewGuid")]
    [InlineData("GUID", false, false, "NEWID()")]
    [InlineData("NotaFiscalID", false, true, "M.NewNotaFiscalID")]
    [InlineData("NFItenID", false, true, "M.NewNFItenID")]
    [InlineData("NFItenID", false, false, "S.[NFItenID]")]
    [InlineData("Numero", true, false, "S.ReservedNumber")]
    [InlineData("Numero", false, false, "S.[Numero]")]
    [InlineData("Enviada", true, false, "0")]
    [InlineData("DataCancelado", true, false, "NULL")]
    [InlineData("CadastroID", false, false, "@CadastroID")]
    [InlineData("Odd]Name", true, false, "S.[Odd]]Name]")]
    public void Bulk_copy_takes_each_column_from_the_copy_rules(string column, bool root, bool itemChild, string expression)
    {
        Assert.Equal(expression, InsertValue(column, root, itemChild));
    }
}
