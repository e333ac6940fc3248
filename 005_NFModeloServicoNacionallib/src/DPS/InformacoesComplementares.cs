/*
 * Extra DPS details: a technical-responsibility document, a reference document, an order number
 * with its items, and free text; the item list starts empty.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class InformacoesComplementares : BlocoDps
{
    public string? DocumentoResponsabilidadeTecnica { get; set; }
    public string? DocumentoReferencia { get; set; }
    public string? NumeroPedido { get; set; }
    public List<ItemPedido> ItensPedido { get; set; } = [];
    public string? Informacoes { get; set; }
}
