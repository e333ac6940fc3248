namespace NFModelo5565_lib
{
    /// <summary>The item's additional information (infAdProd).</summary>
    [System.Serializable]
    public class InformacoesAdicionaisProd
    {
        public string Informacoes { get; set; }
    }
}
