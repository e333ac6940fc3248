/*
 * Input for generating a boleto for one receivable: payer data, amount, due date, account or
 * gateway choice, and optional late interest and fine percentages. The DataAnnotations attributes
 * take effect only when a validator runs them.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SyriVia.Models.Billet;

public class BoletoGenerationRequest
{
    public int? TipoRegistroOnline { get; set; }

    [Required]
    public int ContaReceberID { get; set; }

    public string OrigemCobrancaTipo { get; set; }

    public int? ContaBancariaID { get; set; }

    public int? GatewayPagamentoID { get; set; }

    /// <summary>
    /// When validated, this rejects zero and negative amounts, including the unset default of 0.
    /// </summary>
    [Range(0.01, double.MaxValue)]
    public decimal ValorDocumento { get; set; }

    public DateTime DataVencimento { get; set; }

    [Required]
    public string Sacado { get; set; }

    public string Documento { get; set; }

    [EmailAddress]
    public string Email { get; set; }

    public string Telefone { get; set; }

    public string Endereco { get; set; }

    public string Numero { get; set; }

    public string Complemento { get; set; }

    public string Bairro { get; set; }

    public string Cidade { get; set; }

    public string UF { get; set; }

    public string CEP { get; set; }

    public string Instrucoes { get; set; }

    public string NumeroDocumento { get; set; }

    /// <summary>
    /// Percentual de juros ao dia por atraso.
    /// </summary>
    public decimal? PercentualJurosDiaAtraso { get; set; }

    /// <summary>
    /// Percentual de multa por atraso.
    /// </summary>
    public decimal? PercentualMultaAtraso { get; set; }
}
