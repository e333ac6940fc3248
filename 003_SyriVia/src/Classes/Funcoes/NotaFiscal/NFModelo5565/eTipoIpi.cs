namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// IPI tax situation codes with explicit values: 0 to 5 and 49 for incoming operations, and 50
    /// to 55 and 99 for outgoing ones.
    /// </summary>
    public enum eTipoIpi
    {
        ENTRADA_REC_CRED = 0,
        ENTRADA_ALIQ_ZERO = 1,
        ENTRADA_ISENTA = 2,
        ENTRADA_N_TRIB = 3,
        ENTRADA_IMUNE = 4,
        ENTRADA_SUSP = 5,
        OUTRAS_ENT = 49,
        SAIDA_TRIB = 50,
        SAIDA_ALIQ_ZERO = 51,
        SAIDA_ISENTA = 52,
        SAIDA_N_TRIB = 53,
        SAIDA_IMUNE = 54,
        SAIDA_SUSP = 55,
        OUTRAS_SAIDAS = 99
    }
}
