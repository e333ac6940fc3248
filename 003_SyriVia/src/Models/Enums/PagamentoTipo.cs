namespace SyriVia.Models.Enums
{
    /// <summary>
    /// Payment method, numbered 0 to 3: credit card, debit card, boleto or PIX.
    /// </summary>
    public enum PagamentoTipo
    {
        CREDIT_CARD = 0,
        DEBIT_CARD = 1,
        BOLETO = 2,
        PIX = 3
    }
}
