namespace NFModeloServicoNacional_lib.SEFIN;

public static class SefinUrl
{
    public static readonly Uri Producao = new("https://sefin.nfse.gov.br/SefinNacional/");
    public static readonly Uri ProducaoRestrita = new("https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional/");

    /// <summary>
    /// The setting SYNCNFE_SEFIN_URL_BASE (e.g. http://127.0.0.1:8086) puts its scheme, host and
    /// port in place of the chosen address's, path kept, so a run here talks to this machine.
    /// </summary>
    public const string VariavelUrlBase = "SYNCNFE_SEFIN_URL_BASE";

    /// <summary>
    /// Only 1 selects production; every other value, even 0, gets the restricted test endpoint.
    /// </summary>
    public static Uri Obter(int ambiente)
        => ComBase(ambiente == 1 ? Producao : ProducaoRestrita, Environment.GetEnvironmentVariable(VariavelUrlBase));

    private static Uri ComBase(Uri url, string? urlBase)
        => string.IsNullOrWhiteSpace(urlBase) ? url : new Uri(urlBase!.TrimEnd('/') + url.PathAndQuery);
}
