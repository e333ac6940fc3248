namespace SyriVia.Enuns
{
    /// <summary>
    /// Company kind: Juridica is 0, the default, and Fisica is 1.
    /// </summary>
    public enum eTipoEmpresa
    {
        Juridica = 0,
        Fisica = 1
    }
}
