namespace SyriVia.Enuns
{
    /// <summary>
    /// Purpose of a model 62 issue; there are no members for values 1 and 2.
    /// </summary>
    public enum eFinalidadeEmissaoModelo62
    {
        NORMAL = 0,
        SUBSTITUICAO = 3,
        AJUSTE = 4
    }
}
