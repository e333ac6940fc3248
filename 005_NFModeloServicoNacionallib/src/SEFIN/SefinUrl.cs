namespace NFModeloServicoNacional_lib.SEFIN;

public static class SefinUrl
{
    public static readonly Uri Producao = new("https://sefin.nfse.gov.br/SefinNacional/");
    public static readonly Uri ProducaoRestrita = new("https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional/");

    /// <summary>
    /// Only 1 selects production; every other value, even 0, gets the restricted test endpoint.
    /// </summary>
    public static Uri Obter(int ambiente)
        => ambiente == 1 ? Producao : ProducaoRestrita;
}
