namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// PIS tax situation codes with explicit numeric values, so conversions to and from int depend
    /// on those numbers, not on member order. Values 1 to 9 cover taxed, zero, exempt and suspended
    /// output, 49 to 56 credit-bearing operations, 60 to 67 presumed credit, 70 to 75 acquisitions,
    /// and 98 and 99 the other cases.
    /// </summary>
    public enum eTipoPis
    {
        TRIB_CUM = 1,
        TRIB_DIF = 2,
        TRIB_QTD_x_ALIQ = 3,
        TRIB_MONO = 4,
        /// <summary>
        /// No member has value 5, so an int 5 cast to this enum gives an unnamed value.
        /// </summary>
        TRIB_ZERO = 6,
        ISENTA = 7,
        SEM_INCIDENCIA = 8,
        SUSPENSAO = 9,

        OutrasOperacoesdeSaida = 49,
        OperacoesCreditoTributada = 50,
        OperacoesCreditoNaoTributada = 51,
        OperacoesCreditoReceitaExportacao = 52,
        OperacoesCreditoTributadaeNaoTributada = 53,
        OperacoesCreditoTributadaeExportacao = 54,
        OperacoesCreditoNaoTributadaeExportacao = 55,
        OperacoesCreditoTributadaeNaoTributadaeExportacao = 56,
        CreditoPresumidoTributada = 60,
        CreditoPresumidoNaoTributada = 61,
        CreditoPresumidoReceitaExportacao = 62,
        CreditoPresumidoTributadaeNaoTributada = 63,
        CreditoPresumidoTributadaeExportacao = 64,
        CreditoPresumidoNaoTributadaeExportacao = 65,
        CreditoPresumidoTributadaeNaoTributadaeExportacao = 66,
        CreditoPresumidoOutrasOperacoes = 67,
        OperacaoAquisicaoDireitoaCredito = 70,
        OperacaoAquisicaoIsencao = 71,
        OperacaoAquisicaoSuspensao = 72,
        OperacaoAquisicaoAlíquotaZero = 73,
        OperacaoAquisicaoIncidenciaContribuicao = 74,
        OperacaoAquisicaoST = 75,
        OutrasOperacoesdeEntrada = 98,
        OUTRAS = 99
    }
}
