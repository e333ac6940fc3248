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
    /// Unknown means it cannot be told whether the external charge exists; Unspecified is a
    /// result whose provider never set the state.
    /// </summary>
    public enum BoletoExternalCreationState
    {
        Unspecified = 0,
        NotAttempted = 1,
        NotCreated = 2,
        Created = 3,
        Unknown = 4
    }
}
