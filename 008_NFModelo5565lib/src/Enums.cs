namespace NFModelo5565_lib
{
	/// <summary>
	/// Environment code: production is 1, and Homologacao takes 2 implicitly.
	/// </summary>
	public enum eAmbiente
	{
		Producao = 1,
		Homologacao
	}
	
	/// <summary>
    /// Finalidade da NF-e referente a enumeração tpNfe.
    /// <para>1 - NF-e normal; 2 - NF-e complementar; 3 - NF-e de ajuste; 4 - Devolução/Retorno.</para>
    /// </summary>
	public enum eFinalidade
	{
		/// <summary>
		/// Starts at 1, so default(eFinalidade) is 0 and matches no member.
		/// </summary>
		Nfe_normal = 1,
		Nfe_complementar,
		Nfe_ajuste,
		Nfe_devolucao_retorno
	}

	/// <summary>
	/// Tipo do documento referente a NF-e
	/// <para>0 - Entrada; 1 - Saída</para>
	/// </summary>
	public enum eTipoDocumento
	{
		/// <summary>
		/// Implicit values: Entrada is 0 and Saida is 1.
		/// </summary>
		Entrada,
		Saida
	}

	/// <summary>
	/// Modalidade de frete
	/// </summary>
	public enum eModalidadeFrete
	{
		/// <summary>
		/// 0 - Por conta do remetente (emitente do CT-e)/contratação do frete por conta do remetente (CIF)
		/// </summary>
		Emitente,
		/// <summary>
		/// 1 - Por conta do destinatário (tomador do CT-e)/contratação do frete por conta do destinatário (FOB)
		/// </summary>
		Destinatario,
		/// <summary>
		/// 2 - Por conta de terceiros
		/// </summary>
		Terceiros,
		/// <summary>
		/// 3 - Transporte próprio por conta do remetente
		/// </summary>
		TransporteProprioRemetente,
		/// <summary>
		/// 4 - Transporte próprio por conta do destinatário
		/// </summary>
		TransporteProprioDestinatario,
		/// <summary>
		/// 9 - Sem ocorrência de transporte
		/// </summary>
		SemFrete = 9
	}

	/// <summary>
	/// Finalidade da emissão da Nota Fiscal referente a enumeração tpEmis.
	/// <para>1 - Normal; 2 - Contingencia.</para>
	/// </summary>
	public enum eFormaEmissao
	{
		/// <summary>
		/// Contingencia takes 2 implicitly. default(eFormaEmissao) is 0, which is not a defined
		/// member.
		/// </summary>
		Normal = 1,
		Contingencia
	}

	/// <summary>
	/// Formato do campo de impressão referente a DANFE
	/// <para>1 - Retrato; 2 - Paisagem.</para>
	/// </summary>
	public enum eFormatoImpressao
	{
		/// <summary>
		/// Paisagem takes 2 implicitly.
		/// </summary>
		Retrato = 1,
		Paisagem
	}

	/// <summary>
	/// Indica se o consumidor é final de acordo com a enumeração indFinal.
	/// </summary>
	public enum eConsumidorFinal
	{
		/// <summary>
		/// Tipo do Documento Normal.
		/// </summary>
		Nao,
		/// <summary>
		/// Consumidor Final.
		/// </summary>
		ConsumidorFinal
	}

	/// <summary>
	/// Indicador da forma de pagamento (Obrigatório para NFCe)
	/// </summary>
	public enum eTipoPgto
	{
		/// <summary>
		/// 0 - Pagamento à vista
		/// </summary>
		Vista,
		/// <summary>
		/// 1 - Pagamento à prazo
		/// </summary>
		Prazo,
		/// <summary>
		/// 2 - Outros
		/// </summary>
		Outros
	}

	/// <summary>
	/// Indicador de tipo de produto.
	/// </summary>
	public enum eTipoProduto
	{
		/// <summary>
        /// 0 - Produto
		/// </summary>
		Produto,
		/// <summary>
		/// 1 - Serviço
		/// </summary>
		Servico
	}

	/// <summary>
    /// Enumerador de meios de pagamento conforme a enumeração tPag.
	/// </summary>
	public enum eMeioPgto
	{
		/// <summary>
		/// Dinheiro
		/// </summary>
		Dinheiro = 1,
		/// <summary>
		/// Cheque
		/// </summary>
		Cheque,
		/// <summary>
		/// Cartão de Crédito
		/// </summary>
		CartaoCredito,
		/// <summary>
		/// Cartão de débito
		/// </summary>
		CartaoDebito,
		/// <summary>
		/// Crédito da Loja
		/// </summary>
		CreditoLoja,
		/// <summary>
		/// Gaps in the codes are left undefined here. Casting 6 through 9 or 14 yields unnamed
		/// values.
		/// </summary>
		ValeAlimentacao = 10,
		ValeRefeicao,
		ValePresente,
		ValeCombustivel,
		/// <summary>
		/// BoletoBancario is 15, so there is no member for 14.
		/// </summary>
		BoletoBancario = 15,
		/// <summary>
		/// Sem pagamento
		/// </summary>
		SemPagamento = 90,
		/// <summary>
		/// Outros
		/// </summary>
		Outros = 99
	}
	
	/// <summary>
	/// Processo de obtenção dos dados do Destinatário, referente ao atributo origem.
	/// </summary>
    public enum eProcesso
    {
        /// <summary>
        /// 0 - Aplicativo do contribuinte 
        /// </summary>
        Aplicativo_contribuinte = 0,
        /// <summary>
        /// 1 - Avulsa pelo Fisco
        /// </summary>
        Avulsa_fisco = 1,
        /// <summary>
        /// 2 - Avulsa, pelo contribuinte com certificado digital, através do site do Fisco
        /// </summary>
        Contribuinte_site_fisco = 2,
        /// <summary>
        /// 3 - Pelo contribuinte com certificado digital, utilizando o aplicativo disponibilizado pelo Fisco
        /// </summary>
        Aplicativo_fisco = 3
    }

	/// <summary>
    /// Tipo constante na enumeração TipNFViaTransp utilizado para identificar a forma de importação do produto na NF-e
    /// <para>1 - Importação por conta própria; 2 - Importação por conta e ordem; 3 - Importação por encomenda.</para>
	/// </summary>
	public enum eIntermedio
	{
		/// <summary>
		/// Codes start at 1. ImportacaoContaOrdem is 2 and ImportacaoEncomenda is 3.
		/// </summary>
		ImportacaoContaPropria = 1,
		ImportacaoContaOrdem,
		ImportacaoEncomenda,
		/// <summary>
		/// Own-account import as the emitter names it; same code as ImportacaoContaPropria.
		/// </summary>
		ContaProprianaoinformada = ImportacaoContaPropria
	}

    /// <summary>
    /// Tipo constante na enumério TPresInd, referente a forma de presença do consumidor.
    /// <para>0 - Não se aplica; 1 - Operação presencial; 2 - Operação não presencial, pela Internet; 3 - Operação não presencial, Teleatendimento; 4 - NFC-e em operação com entrega a domicílio; 9 - Operação não presencial, outros.</para>
    /// </summary>
    public enum ePresencaConsumidor
    {
        /// <summary>
        /// Code 9 has an explicit value because codes 5 to 8 are unused.
        /// </summary>
        NaoAplica = 0,
        Presencial = 1,
        Internet = 2,
        Teleatendimento = 3,
        Entrega_Domicilio = 4,
        Outros = 9
    }

    /// <summary>
    /// Representa a forma de tributar do issqn, referente a enumeração indISS.
    /// </summary>
    public enum eIndicadorExigibilidadeISS
    {
        /// <summary>
        /// Values run from 1 to 7 in declaration order, with
        /// ExigibilidadeSuspensaProcessoAdministrativo being 7.
        /// </summary>
        Exigivel = 1, Naoincidencia, Isencao, Exportacao, Imunidade, ExigibilidadeSuspensaDecisaoJudicial, ExigibilidadeSuspensaProcessoAdministrativo
    }

    /// <summary>
    /// indicador do processo referente a via de transporte internacional referente a enumeração tpViaTransp sendo utilizado no processo de arquivamento para exportação.
    /// </summary>
    public enum eViaEransporteInternacional
    {
        /// <summary>
        /// Explicit values from 1 to 12, so inserting a member does not shift the existing ones.
        /// </summary>
        Maritima = 1,
        Fluvial = 2,
        Lacustre = 3,
        Aerea = 4,
        Postal = 5,
        Ferroviaria = 6,
        Rodoviaria = 7,
        Conduto_RedeTransmissao = 8,
        MeiosProprios = 9,
        Entrada_SaidaFicta = 10,
        Courier = 11,
        Handcarry = 12
    }

    /// <summary>
    /// Origem do processo, referente ao processo em que a decisão judicial foi proferida.
    /// </summary>
    public enum eOrigemProcesso
    {
        /// <summary>
        /// SEFAZ
        /// </summary>
        SEFAZ = 0,
        /// <summary>
        /// Justiça Federal
        /// </summary>
        JusticaFederal = 1,
        /// <summary>
        /// Justiça Estadual
        /// </summary>
        JusticaEstadual = 2,
        /// <summary>
        /// Secex/RFB
        /// </summary>
        Secex_RFB = 3,
        /// <summary>
        /// Outros
        /// </summary>
        Outros = 9
    }
}
