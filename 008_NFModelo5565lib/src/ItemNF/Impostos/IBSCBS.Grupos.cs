using System;

namespace NFModelo5565_lib.ItemNF.Impostos
{
    /// <summary>
    /// Grupo IBSCBS - Informações de Imposto sobre Bens e Serviços e Contribuição sobre Bens e Serviços
    /// </summary>
    [Serializable]
    public class IBSCBS_Geral
    {
        /// <summary>
        /// IBSCBS/valores - Valor da Base de Cálculo do IBS/CBS
        /// </summary>
        public decimal BaseCalculo { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf - Grupo de informações do IBS Estadual (IBS UF)
        /// </summary>
        public IBSCBS_UF IBSUF { get; set; }

        /// <summary>
        /// IBSCBS/valores/mun - Grupo de informações do IBS Municipal (IBS Mun)
        /// </summary>
        public IBSCBS_Municipio IBSMun { get; set; }

        /// <summary>
        /// IBSCBS/valores - Valor do IBS Total (Estadual + Municipal)
        /// </summary>
        public decimal ValorIBS { get; set; }

        /// <summary>
        /// IBSCBS/valores - Grupo de informações da CBS
        /// </summary>
        public IBSCBS_CBS CBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - TribCompraGov - Tributação em compras governamentais
        /// </summary>
        public IBSCBS_TribCompraGov TribCompraGov { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - TribRegular - Tributação Regular
        /// </summary>
        public IBSCBS_TribRegular TribRegular { get; set; }

        /// <summary>
        /// IBSCBS/valores - gEstornoCred - Estorno de Créditos
        /// </summary>
        public IBSCBS_EstornoCred EstornoCredito { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - IBSCBSMono - Tributação de IBS e CBS sobre bases monofásicas
        /// </summary>
        public IBSCBSMono IBSCBSMono { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - transfCred - Transferências de Crédito
        /// </summary>
        public IBSCBS_TransfCred TransferenciaCredito { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - ajusteCompet - Ajustes de Competência
        /// </summary>
        public IBSCBS_AjusteCompet AjusteCompetencia { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCredPresOper - Crédito Presumido da Operação a recompor a base de cálculo
        /// </summary>
        public IBSCBS_CredPresOper CreditoPresumido { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCredPresIBSZFM - Créditos Presumidos de IBS da Zona Franca de Manaus e áreas de livre comércio (CredPresIBSZFM)
        /// </summary>
        public IBSCBS_CredPresIBSZFM CredPresIBSZFM { get; set; }
    }

    /// <summary>
    /// IBSUF - Grupo de Tributação do IBS Estadual (IBS UF)
    /// </summary>
    [Serializable]
    public class IBSCBS_UF
    {
        /// <summary>
        /// IBSCBS/valores/uf - gIBSUF/pIBSUF - Alíquota do IBS referente à UF
        /// </summary>
        public decimal Aliquota { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf - gIBSUF/gDif - Informações sobre Diferimento do IBS UF
        /// </summary>
        public IBSCBS_Diferimento Diferimento { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf - gIBSUF/gDevTrib - Informações sobre Devolução de Tributos do IBS UF
        /// </summary>
        public IBSCBS_Devolucao Devolucao { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf - gIBSUF/gRed - Informações sobre Redução da Alíquota do IBS UF
        /// </summary>
        public IBSCBS_Reducao Reducao { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf - gIBSUF/vIBSUF - Valor do IBS referente à UF
        /// </summary>
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// IBSMun - Grupo de Tributação do IBS Municipal (IBS Mun)
    /// </summary>
    [Serializable]
    public class IBSCBS_Municipio
    {
        /// <summary>
        /// IBSCBS/valores/mun - gIBSMun/pIBSMun - Alíquota do IBS referente ao Município
        /// </summary>
        public decimal Aliquota { get; set; }

        /// <summary>
        /// IBSCBS/valores/mun - gIBSMun/gDif - Informações sobre Diferimento do IBS Municipal
        /// </summary>
        public IBSCBS_Diferimento Diferimento { get; set; }

        /// <summary>
        /// IBSCBS/valores/mun - gIBSMun/gDevTrib - Informações sobre Devolução de Tributos do IBS Municipal
        /// </summary>
        public IBSCBS_Devolucao Devolucao { get; set; }

        /// <summary>
        /// IBSCBS/valores/mun - gIBSMun/gRed - Informações sobre Redução da Alíquota do IBS Municipal
        /// </summary>
        public IBSCBS_Reducao Reducao { get; set; }

        /// <summary>
        /// IBSCBS/valores/mun - gIBSMun/vIBSMun - Valor do IBS referente ao Município
        /// </summary>
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// CBS - Grupo de Tributação da CBS
    /// </summary>
    [Serializable]
    public class IBSCBS_CBS
    {
        /// <summary>
        /// IBSCBS/valores - gCBS/pCBS - Alíquota da CBS
        /// </summary>
        public decimal Aliquota { get; set; }

        /// <summary>
        /// IBSCBS/valores - gCBS/gDif - Informações sobre Diferimento da CBS
        /// </summary>
        public IBSCBS_Diferimento Diferimento { get; set; }

        /// <summary>
        /// IBSCBS/valores - gCBS/gDevTrib - Informações sobre Devolução de Tributos da CBS
        /// </summary>
        public IBSCBS_Devolucao Devolucao { get; set; }

        /// <summary>
        /// IBSCBS/valores - gCBS/gRed - Informações sobre Redução da Alíquota da CBS
        /// </summary>
        public IBSCBS_Reducao Reducao { get; set; }

        /// <summary>
        /// IBSCBS/valores - gCBS/vCBS - Valor da CBS
        /// </summary>
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Informações sobre Diferimento
    /// </summary>
    [Serializable]
    public class IBSCBS_Diferimento
    {
        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gDif/pDif/pDifUF/pDifMun - Percentual de diferimento (até 4 casas decimais)
        /// </summary>
        public decimal PercentualDiferimento { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gDif/vDif/vDifUF/vDifMun - Valor do diferimento
        /// </summary>
        public decimal ValorDiferimento { get; set; }
    }

    /// <summary>
    /// Informações sobre Devolução de Tributos
    /// </summary>
    [Serializable]
    public class IBSCBS_Devolucao
    {
        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gDevTrib/vDevTribUF/vDevTribMun - Valor do Tributo Devolvido
        /// </summary>
        public decimal ValorDevolvido { get; set; }
    }

    /// <summary>
    /// Informações sobre Redução da Alíquota
    /// </summary>
    [Serializable]
    public class IBSCBS_Reducao
    {
        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gRed/pRedUF/pRedMun - Percentual de Redução da Alíquota (até 4 casas decimais)
        /// </summary>
        public decimal PercentualReducao { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gRed/pAliqEfetUF/pAliqEfetMun - Alíquota Efetiva (até 4 casas decimais)
        /// </summary>
        public decimal AliquotaEfetiva { get; set; }

        /// <summary>
        /// IBSCBS/valores/uf (e outros) - gRed/pAliqUF/pAliqMun - Alíquota Cheia (sem redução) (até 4 casas decimais)
        /// </summary>
        public decimal AliquotaBase { get; set; }
    }

    #region Tributação em Compras Governamentais (CST = 800 com cClassTrib = 000001 ou 200034)
    
    /// <summary>
    /// Informações sobre Tributação em Compras Governamentais
    /// </summary>
    [Serializable]
    public class IBSCBS_TribCompraGov
    {
        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - pAliqIBSUF - Alíquota do IBS de competência do Estado (DF na Ata)
        /// </summary>
        public decimal AliquotaIBSUF { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - vTribIBSUF - Valor do IBS de competência do Estado (DF na Ata)
        /// </summary>
        public decimal ValorIBSUF { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - pAliqIBSMun - Alíquota do IBS de competência do Município
        /// </summary>
        public decimal AliquotaIBSMun { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - vTribIBSMun - Valor do IBS de competência do Município
        /// </summary>
        public decimal ValorIBSMun { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - pAliqCBS - Alíquota da CBS
        /// </summary>
        public decimal AliquotaCBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribCompraGov - vTribCBS - Valor da CBS
        /// </summary>
        public decimal ValorCBS { get; set; }
    }
    #endregion

    #region Tributação Regular

    /// <summary>
    /// Informações sobre Tributação Regular
    /// </summary>
    [Serializable]
    public class IBSCBS_TribRegular
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - CSTReg - Código de Situação Tributária
        /// </summary>
        public string CSTReg { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - cClassTribReg - Código de Classificação Tributária do IBS e da CBS
        /// </summary>
        public string ClassificacaoTributariaReg { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - pAliqEfetRegIBSUF - Alíquota efetiva na apuração regular do IBS de competência do Estado (DF na Ata)
        /// </summary>
        public decimal AliqEfetUF { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - vTribRegIBSUF - Valor da tributação na apuração regular do IBS de competência do Estado (DF na Ata)
        /// </summary>
        public decimal ValorUF { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - pAliqEfetRegIBSMun - Alíquota efetiva na apuração regular do IBS de competência do Município
        /// </summary>
        public decimal AliqEfetMun { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - vTribRegIBSMun - Valor da tributação na apuração regular do IBS de competência do Município
        /// </summary>
        public decimal ValorMun { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - pAliqEfetRegCBS - Alíquota efetiva na apuração regular da CBS
        /// </summary>
        public decimal AliqEfetCBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS/gTribRegular - vTribRegCBS - Valor da tributação na apuração regular da CBS
        /// </summary>
        public decimal ValorCBS { get; set; }
    }

    #endregion

    #region Estorno de Créditos

    /// <summary>
    /// Informações sobre Estorno de Créditos
    /// </summary>
    [Serializable]
    public class IBSCBS_EstornoCred
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - vIBSEstCred - Valor de IBS estornado (passível de aproveitamento futuro pelo adquirente)
        /// </summary>
        public decimal ValorIBSEstornado { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - vCBSEstCred - Valor de CBS estornado (passível de aproveitamento futuro pelo adquirente)
        /// </summary>
        public decimal ValorCBSEstornado { get; set; }
    }

    #endregion

    #region Tributação de IBS e CBS sobre Bases Monofásicas

    /// <summary>
    /// Informações sobre Tributação de IBS e CBS sobre Bases Monofásicas
    /// </summary>
    [Serializable]
    public class IBSCBSMono
    {
        /// <summary>
        /// IBSCBS/gIBSCBSMono - monoPadrao - Monofasia com Alíquota Padrão
        /// </summary>
        public IBSCBS_MonoPadrao MonoPadrao { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - monoReten - Monofasia com Retenção
        /// </summary>
        public IBSCBS_MonoReten MonoRetencao { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - monoRet - Monofasia com Retenção Anterior
        /// </summary>
        public IBSCBS_MonoRet MonoRetidoAnterior { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - monoDif - Monofasia com Diferimento
        /// </summary>
        public IBSCBS_MonoDif MonoDiferimento { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - totIBSMonoItem - Total do IBS Monofásico
        /// </summary>
        public decimal TotalIBSMonoItem { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBSMono - totCBSMonoItem - Total da CBS Monofásica
        /// </summary>
        public decimal TotalCBSMonoItem { get; set; }
    }

    /// <summary>
    /// Fields of the default-rate single-phase group. The rates are ad rem, so each value is
    /// quantity times a fixed amount per unit rather than a percentage of a base. For example, 100
    /// units at 0.50 per unit gives 50.00.
    /// </summary>
    [Serializable]
    public class IBSCBS_MonoPadrao
    {
        /// <summary>
        /// Quantity in the unit the ad rem rates are set for. A value of zero gives zero tax
        /// regardless of the rates.
        /// </summary>
        public decimal Quantidade { get; set; }
        /// <summary>
        /// Fixed IBS amount per unit of Quantidade, not a percentage.
        /// </summary>
        public decimal AliquotaAdRemIBS { get; set; }
        public decimal AliquotaAdRemCBS { get; set; }
        /// <summary>
        /// Holds the product of Quantidade and AliquotaAdRemIBS. Nothing in this class recomputes
        /// it when either input changes.
        /// </summary>
        public decimal ValorIBS { get; set; }
        public decimal ValorCBS { get; set; }
    }

    /// <summary>
    /// Fields of the single-phase group subject to withholding. Its shape matches IBSCBS_MonoRet,
    /// but it serializes as a distinct group, so the two types are not interchangeable.
    /// </summary>
    [Serializable]
    public class IBSCBS_MonoReten
    {
        /// <summary>
        /// Quantity the withheld rates apply to.
        /// </summary>
        public decimal Quantidade { get; set; }
        public decimal AliquotaIBS { get; set; }
        public decimal AliquotaCBS { get; set; }
        /// <summary>
        /// Set by the caller; nothing here keeps it in step with Quantidade and AliquotaIBS.
        /// </summary>
        public decimal ValorIBS { get; set; }
        public decimal ValorCBS { get; set; }
    }

    /// <summary>
    /// Fields of the single-phase group for tax withheld at an earlier stage. It maps to monoRet,
    /// while IBSCBS_MonoReten maps to monoReten.
    /// </summary>
    [Serializable]
    public class IBSCBS_MonoRet
    {
        /// <summary>
        /// Quantity covered by the previous withholding.
        /// </summary>
        public decimal Quantidade { get; set; }
        public decimal AliquotaIBS { get; set; }
        public decimal AliquotaCBS { get; set; }
        /// <summary>
        /// IBS already withheld upstream, reported for information.
        /// </summary>
        public decimal ValorIBS { get; set; }
        public decimal ValorCBS { get; set; }
    }

    /// <summary>
    /// Fields of the single-phase deferral group. The IBS and CBS percentages are independent and
    /// do not have to match.
    /// </summary>
    [Serializable]
    public class IBSCBS_MonoDif
    {
        /// <summary>
        /// Percentage of the IBS that is deferred.
        /// </summary>
        public decimal PercentualDifIBS { get; set; }
        /// <summary>
        /// Deferred IBS amount. For example, 20% of 50.00 gives 10.00.
        /// </summary>
        public decimal ValorDifIBS { get; set; }
        /// <summary>
        /// Percentage of the CBS that is deferred.
        /// </summary>
        public decimal PercentualDifCBS { get; set; }
        /// <summary>
        /// Deferred CBS amount, derived the same way as ValorDifIBS.
        /// </summary>
        public decimal ValorDifCBS { get; set; }
    }
    #endregion

    #region Transferências de Crédito

    /// <summary>
    /// Informações sobre Transferências de Crédito
    /// </summary>
    [Serializable]
    public class IBSCBS_TransfCred
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - vIBS - Valor do Crédito de IBS transferido 
        /// </summary>
        public decimal ValorIBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - vCBS - Valor do Crédito de CBS transferido 
        /// </summary>
        public decimal ValorCBS { get; set; }
    }
    #endregion
    
    #region Ajustes de Competência

    /// <summary>
    /// Informações sobre Ajustes de Competência
    /// </summary>
    [Serializable]
    public class IBSCBS_AjusteCompet
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - competApur - Grupo de Informações da Apuração do IBS e da CBS
        /// </summary>
        public string CompetenciaApuracao { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - vIBS - Valor de IBS alocado na Nota Fiscal por competência posterior a ocorrência do fato gerador 
        /// </summary>
        public decimal ValorIBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - vCBS - Valor de CBS alocado na Nota Fiscal por competência posterior a ocorrência do fato gerador 
        /// </summary>
        public decimal ValorCBS { get; set; }
    }
    #endregion

    #region Crédito Presumido da Operação a recompor a base de cálculo

    /// <summary>
    /// Informações sobre Crédito Presumido da Operação a recompor a base de cálculo
    /// </summary>
    [Serializable]
    public class IBSCBS_CredPresOper
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - vBCCredPres - Base de cálculo para cálculo do crédito presumido de IBS e CBS a recompor a base de cálculo
        /// </summary>
        public decimal BaseCalculo { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - cCredPres - Código de Classificação do Crédito Presumido do IBS e da CBS a recompor a base de cálculo 
        /// (tabela específica no Anexo II do leiaute - cClassTrib dos Créditos Presumidos a recompor a base de cálculo)
        /// </summary>
        public string CodigoCredPres { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gIBSCredPres - Crédito Presumido de IBS a recompor a base de cálculo 
        /// </summary>
        public IBSCBS_CredPres_IBS IBS { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCBSCredPres - Crédito Presumido de CBS a recompor a base de cálculo 
        /// </summary>
        public IBSCBS_CredPres_CBS CBS { get; set; }
    }

    /// <summary>
    /// IBS share of the presumed credit. It has the same shape as IBSCBS_CredPres_CBS, but is kept
    /// separate so each can serialize under its own group.
    /// </summary>
    [Serializable]
    public class IBSCBS_CredPres_IBS
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - gIBSCredPres - pCredPresIBS - Percentual de Crédito Presumido de IBS a recompor a base de cálculo (até 4 casas decimais) 
        /// </summary>
        public decimal Percentual { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gIBSCredPres - vCredPresIBS - Valor do Crédito Presumido de IBS a recompor a base de cálculo 
        /// </summary>
        public decimal Valor { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gIBSCredPres - vCredPresCondSusIBS - Valor do Crédito de Presumido de IBS a recompor a base de cálculo, 
        /// em caso de condição suspensiva 
        /// </summary>
        public decimal ValorCondicaoSuspensiva { get; set; }
    }

    /// <summary>
    /// CBS share of the presumed credit. Its Percentual is applied to the BaseCalculo of the parent
    /// IBSCBS_CredPresOper.
    /// </summary>
    [Serializable]
    public class IBSCBS_CredPres_CBS
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - gcbsCredPres - pCredPresCBS - Percentual de Crédito Presumido de CBS a recompor a base de cálculo (até 4 casas decimais) 
        /// </summary>
        public decimal Percentual { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCBSCredPres - vCredPresCBS - Valor do Crédito Presumido de CBS a recompor a base de cálculo 
        /// </summary>
        public decimal Valor { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gcbsCredPres - vCredPresCondSusCBS - Valor do Crédito Presumido de CBS a recompor a base de cálculo, 
        /// em caso de condição suspensiva 
        /// </summary>
        public decimal ValorCondicaoSuspensiva { get; set; }
    }

    #endregion

    #region Créditos Presumidos de IBS da Zona Franca de Manaus e áreas de Livre Comércio com Alíquotas Específicas

    /// <summary>
    /// Informações sobre Créditos Presumidos de IBS da Zona Franca de Manaus e áreas de Livre Comércio com Alíquotas Específicas
    /// </summary>
    [Serializable]
    public class IBSCBS_CredPresIBSZFM
    {
        /// <summary>
        /// IBSCBS/gIBSCBS - gCredPresIBSZFM - compet - Grupo de Informações da Apuração do IBS e da CBS
        /// </summary>
        public string CompetenciaApuracao { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCredPresIBSZFM - tpCredPresIBS - Tipo de Crédito Presumido de IBS
        /// </summary>
        public int TipoCredPresZFM { get; set; }

        /// <summary>
        /// IBSCBS/gIBSCBS - gCredPresIBSZFM - vCredPresIBSZFM - Valor do Crédito Presumido de IBS
        /// </summary>
        public decimal ValorCredito { get; set; }
    }
    #endregion
}
