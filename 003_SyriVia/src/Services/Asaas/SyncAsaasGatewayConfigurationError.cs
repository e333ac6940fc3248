namespace SyriVia.Services.Asaas
{
    /// <summary>
    /// Reasons a gateway configuration sync can fail; None, value 0, means no error.
    /// </summary>
    public enum SyncAsaasGatewayConfigurationError
    {
        None,
        InvalidGatewayId,
        NotFound,
        WrongCompany,
        WrongType,
        Inactive,
        MissingApiKey,
        WrongEnvironment,
        PixDisabled
    }
}
