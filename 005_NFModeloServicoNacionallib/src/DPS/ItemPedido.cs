/*
 * One order line, with its position and a description that defaults to empty.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class ItemPedido
{
    public int Ordem { get; set; }
    public string Descricao { get; set; } = string.Empty;
}
