namespace SyriVia.Enuns
{
    /// <summary>
    /// Company tax regime numbered from 1; 0 is not a member, so a default value has no name.
    /// </summary>
    public enum eSistTributacao
    {
        LucroPresumido = 1,
        LucroReal = 2,
        SimplesNacional = 3,
        SimplesNacionalComExcesso = 4,
        SimplesNacionalMEI = 5,
        EntidadeSemFinsLucrativos = 6,
        Outros = 7
    }
}
