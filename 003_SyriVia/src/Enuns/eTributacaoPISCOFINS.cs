namespace SyriVia.Enuns
{
    /// <summary>
    /// PIS/COFINS taxation options with explicit values 1 to 9, plus 49 for other operations.
    /// </summary>
    public enum eTributacaoPISCOFINS
    {
        Trib_Aliq_Basica = 1,
        Trib_Aliq_Dif = 2,
        Trib_Aliq_PorQtd = 3,
        Trib_Aliq_Monof = 4,
        Trib_Aliq_PorQtdMonof = 5,
        Trib_Aliq_Zero = 6,
        Isenta = 7,
        Sem_Incidencia = 8,
        Suspensao = 9,
        Outras = 49
    }
}
