namespace SyriVia.Models.Billet
{
    /// <summary>
    /// Origin of a boleto charge, stored as text.
    /// </summary>
    public static class BoletoChargeSourceType
    {
        public const string ContaBancaria = "ContaBancaria";
        public const string Gateway = "Gateway";
    }

    /// <summary>
    /// Unknown means it cannot be told whether the external charge exists.
    /// </summary>
    public enum BoletoExternalCreationState
    {
        NotAttempted = 0,
        NotCreated = 1,
        Created = 2,
        Unknown = 3
    }
}
