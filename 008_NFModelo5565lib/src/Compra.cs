namespace NFModelo5565_lib
{
    /// <summary>Purchase data (compra): commitment note, order and contract.</summary>
    [System.Serializable]
    public class Compra
    {
        public string Info_Empenho { get; set; }
        public string Info_Pedido { get; set; }
        public string Info_Contrato { get; set; }
    }
}
