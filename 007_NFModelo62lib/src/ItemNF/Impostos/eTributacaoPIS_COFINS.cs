namespace NFModelo62_lib.ItemNF.Impostos
{
    /// <summary>
    /// Indica a tributação de PIS e COFINS.
    /// </summary>
    public enum eTributacaoPIS_COFINS
    {
        Trib_Aliq_Basica = 1,
        /// <summary>
        /// Takes the value 2, one after the previous member.
        /// </summary>
        Trib_Aliq_Dif,
        /// <summary>
        /// Values jump here, so codes 3 to 5 have no member.
        /// </summary>
        Trib_Aliq_Zero = 6,
        Isenta =7,
        Sem_Incidencia = 8,
        Suspensao = 9,
        Outras = 49
    }
}
