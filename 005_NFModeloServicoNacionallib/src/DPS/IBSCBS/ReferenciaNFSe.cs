/*
 * One referenced NFS-e key, with its position given by Ordem.
 */
namespace NFModeloServicoNacional_lib.DPS.IBSCBS;

[Serializable]
public sealed class ReferenciaNFSe
{
    public int Ordem { get; set; }
    public string ChaveNFSe { get; set; } = string.Empty;
}
