namespace SyriVia.Classes.AcessoDados.NotasFiscais
{
    /// <summary>
    /// Month of a report record (Mes: 1 = Janeiro ... 12 = Dezembro), as the DICI and SPED rows read it.
    /// </summary>
    public enum NFe_Mes
    {
        Janeiro = 1,
        Fevereiro = 2,
        Marco = 3,
        Abril = 4,
        Maio = 5,
        Junho = 6,
        Julho = 7,
        Agosto = 8,
        Setembro = 9,
        Outubro = 10,
        Novembro = 11,
        Dezembro = 12
    }
}
