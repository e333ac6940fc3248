namespace SyriVia.Enuns
{
    /// <summary>Environment of a fiscal document, as its tpAmb code.</summary>
    public enum TipoAmbiente
    {
        Producao = 1,
        Homologacao = 2
    }
}
