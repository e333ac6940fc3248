namespace SyriVia.Enuns
{
    /// <summary>
    /// Measurement units for model 62 items, numbered from 1.
    /// </summary>
    public enum eUnidadeModelo62
    {
        Minuto = 1,
        MB = 2,
        GB = 3,
        UN = 4,
    }
}
