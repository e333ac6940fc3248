// The codes 006 reads through `using Utils;` and `Utils.e*`: the environment a remittance is sent
// to (its TipoAmbiente) and the RPS type and status, stored by name in NFSeCampinas_RPSRemessa
// (TipoRPS, SituacaoRPS) and written to the ABRASF XML as their numbers.
namespace Utils
{
    public enum eAmbiente
    {
        Producao = 1,
        Homologacao = 2
    }

    /// <summary>ABRASF Tipo: 1 RPS, 2 RPS of a mixed (conjugated) invoice, 3 coupon.</summary>
    public enum eTipoCodRPS
    {
        RPS = 1,
        RPSM = 2,
        RPSC = 3
    }

    /// <summary>ABRASF Status: 1 normal, 2 cancelled (SituacaoRPS 'N' / 'C').</summary>
    public enum eSituacaoRPS
    {
        N = 1,
        C = 2
    }
}
