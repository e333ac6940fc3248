/*
 * Holds the filter, sort and paging inputs for a query, plus the shape of its result: a DataTable,
 * two record counts and a decimal total. Only defaults are set here: DataReferencia is today's
 * date, Tamanho is 25 and AplicarPaginacao is on.
 */
using System;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.Financeiro;

public sealed class InadimplentesQuery
{
    public long? PessoaID { get; set; }
    public string? Pesquisa { get; set; }
    public string? RazaoSocial { get; set; }
    public string? CNPJ { get; set; }
    public string? NossoNumero { get; set; }
    public string? FormaPagamento { get; set; }
    public string? OrigemCobranca { get; set; }
    public DateTime? DataInicial { get; set; }
    public DateTime? DataFinal { get; set; }
    public DateTime DataReferencia { get; set; } = DateTime.Today;

    public string? ColunaOrdenacao { get; set; }
    public bool OrdenacaoDescendente { get; set; }

    public int Inicio { get; set; }
    /// <summary>
    /// Default page size when the caller sets none.
    /// </summary>
    public int Tamanho { get; set; } = 25;
    public bool AplicarPaginacao { get; set; } = true;
}

public sealed class InadimplentesQueryResult
{
    public DataTable Rows { get; set; } = new();
    public long RecordsTotal { get; set; }
    public long RecordsFiltered { get; set; }
    public decimal ValorTotalEmAberto { get; set; }
}
