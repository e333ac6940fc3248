namespace NFModelo5565_lib
{
    /// <summary>The issuer (emit).</summary>
    [System.Serializable]
    public class Emitente : Pessoa
    {
        /// <summary>IE of the substitute taxpayer (IEST).</summary>
        public string IE_ST { get; set; }
        public string CNAE { get; set; }
        /// <summary>Tax regime code: 1 Simples Nacional, 2 Simples above the limit, 3 normal, 4 MEI.</summary>
        public int CRT { get; set; }
    }
}
