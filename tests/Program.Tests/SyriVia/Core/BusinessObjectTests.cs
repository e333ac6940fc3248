/*
 * Checks DataTableRequestPolicy and InvoiceCancellationReasonPolicy by feeding edge-case input
 * straight to the static methods. DataTableRequestPolicy bounds the grid request model and picks
 * its sort column and direction. InvoiceCancellationReasonPolicy trims a cancellation reason and
 * checks its length.
 */
using System.Collections.Generic;
using System.Linq;
using SyriVia.BusinessObject;
using Xunit;

namespace Program.Tests.SyriVia.Core;

/// <summary>The request and reason rules the grids and the invoice cancellation rest on.</summary>
public class BusinessObjectTests
{
    [Fact]
    public void Grid_request_is_bounded_before_any_query_is_built()
    {
        // Normalize moves a start of -5 to 0, answers a length of 100000 with 10, and cuts the
        // 250-character search to 200. The ID list keeps positive integers once each in first-seen
        // order, so "3, 0,abc,-1,3,7" gives "3,7". The columns and order lists come back non-null.
        var request = DataTableRequestPolicy.Normalize(new DataTableAjaxPostModelBO
        {
            start = -5,
            length = 100000,
            search = new Search { value = new string('x', 250) },
            AvisoErroCancelamentoIDs = "3, 0,abc,-1,3,7"
        });

        Assert.Equal(0, request.start);
        Assert.Equal(10, request.length);
        Assert.Equal(200, request.search.value.Length);
        Assert.Equal("3,7", request.AvisoErroCancelamentoIDs);
        Assert.NotNull(request.columns);
        Assert.NotNull(request.order);
    }

    /// <summary>
    /// An orderable first column sorts by its name. A column that isn't orderable, or index 5 past
    /// the two columns, gives an empty column. Any dir other than asc, including the injected "x;
    /// DROP", becomes DESC.
    /// </summary>
    [Theory]
    [InlineData(0, true, "asc", "Nome", "ASC")]
    [InlineData(1, false, "asc", "", "ASC")]
    [InlineData(5, true, "desc", "", "DESC")]
    [InlineData(0, true, "x; DROP", "Nome", "DESC")]
    public void Sort_column_and_direction_come_only_from_orderable_columns_and_asc_or_desc(int coluna, bool orderable, string dir, string esperadaColuna, string esperadaDirecao)
    {
        var request = new DataTableAjaxPostModelBO
        {
            columns = new List<Column>
            {
                new Column { data = "Nome", orderable = orderable },
                new Column { data = "Documento", orderable = orderable }
            },
            order = new List<Order> { new Order { column = coluna, dir = dir } }
        };

        Assert.Equal(esperadaColuna, DataTableRequestPolicy.GetRequestedOrderColumn(request));
        Assert.Equal(esperadaDirecao, DataTableRequestPolicy.GetRequestedOrderDirection(request));
    }

    [Theory]
    [InlineData("   curto       ", false)]
    [InlineData("Nota emitida com valor errado", true)]
    public void Cancellation_reason_needs_15_to_255_characters_after_trimming(string motivo, bool valido)
    {
        // The normalised reason is the trimmed input whatever the outcome, and a null result means
        // valid. "   curto       " trims to 5 characters, below the 15-character minimum.
        var falha = InvoiceCancellationReasonPolicy.Validate(motivo, out string normalizado);

        Assert.Equal(motivo.Trim(), normalizado);
        Assert.Equal(valido, falha == null);
        if (!valido) Assert.Equal(InvoiceCancellationReasonCodes.InvalidReason, falha.ReasonCode);
        // 256 characters is one past the 255-character limit, so Validate must return a failure.
        Assert.NotNull(InvoiceCancellationReasonPolicy.Validate(new string('a', 256), out _));
    }
}
