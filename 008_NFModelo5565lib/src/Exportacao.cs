namespace NFModelo5565_lib
{
    /// <summary>Export data (exporta): the UF and the place where the goods leave the country.</summary>
    [System.Serializable]
    public class Exportacao
    {
        public string Uf_Embarq { get; set; }
        public string Local_Embarq { get; set; }
        public string Local_Despacho { get; set; }
    }
}
