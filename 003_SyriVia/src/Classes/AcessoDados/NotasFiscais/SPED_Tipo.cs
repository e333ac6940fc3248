namespace SyriVia.Classes.AcessoDados.NotasFiscais
{
    /// <summary>
    /// Activity of the SPED file's company (IND_ATIV): 0 industrial or equivalent, 1 others.
    /// </summary>
    public enum SPED_Tipo
    {
        Industrial = 0,
        Outros = 1
    }
}
