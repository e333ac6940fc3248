namespace SyriVia.Services.Billet
{
    /// <summary>
    /// ContasReceber.FormaPagamento codes: 1 is a receivable paid by bank slip (the code the
    /// automatic slip batch and ReceivableCalendar read as "Boleto").
    /// </summary>
    public enum FormaPagamento
    {
        Boleto = 1
    }
}
