/*
 * Base class that gives every derived DPS block one optional XmlBloco string.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public abstract class BlocoDps
{
    public string? XmlBloco { get; set; }
}
