namespace NFModelo5565_lib
{
    /// <summary>The note's additional information (infAdic): for the tax authority and for the taxpayer.</summary>
    [System.Serializable]
    public class InformacoesAdicionais
    {
        public string Info_Fisco { get; set; }
        public string Info_Contribuinte { get; set; }
    }
}
