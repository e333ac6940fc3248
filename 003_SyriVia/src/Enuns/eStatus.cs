namespace SyriVia.Enuns
{
    /// <summary>
    /// Normal is 0, and Substituto, having no explicit value, is 1.
    /// </summary>
    public enum eStatus
    {
        Normal = 0,
        Substituto
    }
}
