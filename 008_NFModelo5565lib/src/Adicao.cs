namespace NFModelo5565_lib
{
    /// <summary>An addition (adi) of an import declaration.</summary>
    [System.Serializable]
    public class Adicao
    {
        public string Numero { get; set; }
        public string Sequencia { get; set; }
        public string CodigoFabricante { get; set; }
        public decimal ValorDesconto { get; set; }
    }
}
