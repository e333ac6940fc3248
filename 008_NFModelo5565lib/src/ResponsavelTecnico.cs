namespace NFModelo5565_lib
{
    /// <summary>The technical responsible for the issuing software (infRespTec).</summary>
    [System.Serializable]
    public class ResponsavelTecnico
    {
        public string CNPJ { get; set; }
        public string Contato { get; set; }
        public string Email { get; set; }
        public string TeleFone { get; set; }
    }
}
