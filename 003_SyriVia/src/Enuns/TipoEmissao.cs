namespace SyriVia.Enuns
{
    /// <summary>Emission type of a fiscal document, as its tpEmis code.</summary>
    public enum TipoEmissao
    {
        Normal = 1,
        Contingencia = 2
    }
}
