namespace NFModelo5565_lib
{
    /// <summary>A referred model 1/1A note (refNF), which has no access key.</summary>
    [System.Serializable]
    public class Referencia
    {
        public string Uf { get; set; }
        /// <summary>Year and month of issue as yyMM, e.g. 2401.</summary>
        public int Ano_mes { get; set; }
        public string Cnpj { get; set; }
        public string Modelo { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
    }
}
