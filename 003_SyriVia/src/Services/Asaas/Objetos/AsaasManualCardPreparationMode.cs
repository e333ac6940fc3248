namespace SyriVia.Services.Asaas.Objetos
{
    /// <summary>
    /// How a manual card payment is prepared: tokenized, or direct as fallback.
    /// </summary>
    public enum AsaasManualCardPreparationMode
    {
        Tokenized = 1,
        DirectFallback = 2
    }
}
