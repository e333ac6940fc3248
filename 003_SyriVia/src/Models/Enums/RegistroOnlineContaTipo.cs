namespace SyriVia.Models.Enums
{
    /// <summary>
    /// Bank for an account's online registration, with Nenhum, value 0, meaning none.
    /// </summary>
    public enum RegistroOnlineContaTipo
    {
        Nenhum = 0,
        Bradesco = 1,
        Santander = 2
    }
}
