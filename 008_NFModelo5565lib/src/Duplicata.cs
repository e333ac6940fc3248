namespace NFModelo5565_lib
{
    /// <summary>An instalment (dup) of the bill.</summary>
    [System.Serializable]
    public class Duplicata
    {
        public string Numero { get; set; }
        public DateTime Vencimento { get; set; }
        public decimal Valor { get; set; }
    }
}
