/*
 * Defines the numeric codes an NF-e item carries for its taxes: the ICMS base modality and
 * situation code, the goods origin, the ICMS-ST base modality, and the situation codes for PIS,
 * COFINS and IPI. Each member's integer value is the code itself. Values are therefore set
 * explicitly wherever the codes do not run consecutively from zero.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
	/// <summary>
	/// Modalidade da base de cálculo do ICMS referente a NF-e.
	/// <para>0 - Margem Valor Agregado (%); 1 - Pauta (Valor); 2 - Preço Tabelado Máximo (valor); 3 - Valor da Operação</para>
	/// </summary>
	public enum eModalidadeBC
	{
		/// <summary>
		/// Implicit values 0 to 3 follow declaration order and match the codes in the summary, so
		/// reordering these members would change the codes.
		/// </summary>
		ValorAgregado,
		Pauta,
		PrecoTabelado,
		ValorOperacao
	}
	/// <summary>
	/// Como é tributado o produto.<para>0 - Integral</para>
	/// </summary>
	public enum eTributacaoICMS
	{
		/// <summary>
		/// Values are the tax codes themselves: two-digit situation codes up to 90 and three-digit
		/// Simples Nacional codes from 101. Integral is the integer 0, so it has no leading zero.
		/// </summary>
		Integral = 0,
		ICMS_ST = 10,
		ReducaoBC = 20,
		Isenta_ST = 30,
		Isenta = 40,
		N_Tributada = 41,
		Suspensao = 50,
		Diferimento = 51,
		ICMS_Anterior_ST = 60,
		ReducaoBC_ICMS_ST = 70,
		Outros = 90,
		// Simples Nacional
		SN_101 = 101,
		SN_102 = 102,
		SN_103 = 103,
		SN_201 = 201,
		SN_202 = 202,
		SN_203 = 203,
		SN_300 = 300,
		SN_400 = 400,
		SN_500 = 500,
		SN_900 = 900,
		/// <summary>
		/// These four are declared after the Simples Nacional block but carry explicit values, so
		/// their position has no effect; numerically 2, 15, 53 and 61 fall between the regular
		/// codes.
		/// </summary>
		ICMS02 = 2,
		ICMS15 = 15,
		ICMS53 = 53,
		ICMS61 = 61
	}
	/// <summary>
	/// Origem da mercadoria quanto a sua nacionalidade.
	/// <para>0 - Nacional; 1 - Estrangeira Importação Direta; 2 - Estrangeira Adquirida no Mercado Interno</para>
	/// </summary>
	public enum eOrigemMercadoria
	{
		/// <summary>
		/// Only origins 0 to 2 are declared, and they take their values from declaration order.
		/// </summary>
		Nacional,
		ImportacaoDireta,
		AdquiridaMercadoInterno
	}
	/// <summary>
	/// Modalidade da base de cálculo da ST referente a NF-e.
	/// <para>0 - Preço tabelado ou Máximo Sugerido; 1 - Lista Negativa; 2 - Lista Positiva; 3 - Lista Neutra; 4 - Margem valor Agregado (%)</para>
	/// </summary>
	public enum eModalidadeBCST
	{
		/// <summary>
		/// PrecoTabelado through ValorAgregado take 0 to 4 as in the summary. Pauta is not in the
		/// summary and gets the implicit value 5 because it follows ValorAgregado.
		/// </summary>
		PrecoTabelado,
		ListaNegativa,
		ListaPositiva,
		ListaNeutra,
		ValorAgregado,
		Pauta
	}

    /// <summary>
    /// Explicit values are the situation codes as integers, so code 01 is stored as 1. Gaps such as
    /// 10 to 48 are not declared, and casting an undeclared number still yields an eCST_PIS without
    /// error.
    /// </summary>
    public enum eCST_PIS
    {
        AliquotaNormal = 1,
        AliquotaDiferenciada = 2,
        OperacaoTributavel = 3,
        AliquotaZeroMono = 4,
        SubstituicaoTributaria = 5,
        AliquotaZero = 6,
        IsentaContribuicao = 7,
        SemIncidenciaContribuicao = 8,
        SuspensaoContribuicao = 9,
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
        OutrasOperacoes = 99,
	}
    /// <summary>
    /// Mirrors eCST_PIS code for code, but it is a separate type, so a PIS value converts only
    /// through an integer cast. For example, (eCST_COFINS)(int)eCST_PIS.AliquotaZero gives
    /// AliquotaZero, value 6.
    /// </summary>
    public enum eCST_COFINS
    {
        AliquotaNormal = 1,
        AliquotaDiferenciada = 2,
        OperacaoTributavel = 3,
        AliquotaZeroMono = 4,
        SubstituicaoTributaria = 5,
        AliquotaZero = 6,
        IsentaContribuicao = 7,
        SemIncidenciaContribuicao = 8,
        SuspensaoContribuicao = 9,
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
        OutrasOperacoes = 99,
	}
    public enum eCST_IPI
    {
        /// <summary>
        /// Literals such as 00 and 05 are ordinary decimal integers, so these members hold 0 to 5.
        /// Entry codes are 0 to 5 plus 49; exit codes are 50 to 55 plus 99.
        /// </summary>
        EntradaRecuperacaoCredito = 00,
        EntradaAliquotaZero = 01,
        EntradaIsenta = 02,
        EntradaNaoTributada = 03,
        EntradaImune = 04,
        EntradaComSuspensao = 05,
        OutrasEntradas = 49,
        SaidaTributada = 50,
        SaidaAliquotaZero = 51,
        SaidaIsenta = 52,
        SaidaNaoTributada = 53,
        SaidaImune = 54,
        SaidaComSuspensao = 55,
        OutrasSaidas = 99,
	}
}
