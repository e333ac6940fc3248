/*
 * Holds the ICMS tax figures of one item of a fiscal note as a mutable record. Each field is
 * reached through a get/set property that stores and returns the value unchanged, with no
 * validation or calculation. Callers fill the base, rate and value fields themselves, so nothing
 * here keeps Valor equal to BaseCalculo times Aliquota or ties the ST, FCP and monophasic groups
 * together. Two read-only properties turn the audit fields into display text: one formats
 * DataCadastro and the other passes Cadastro through.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Itens_ICMS
    {
        #region Membros 
        /// <summary>
        /// ID and GUID are two separate identities that the class never links, so callers must set
        /// both.
        /// </summary>
        long id;
        Guid guid;
        /// <summary>
        /// NFItenID and NotaFiscalID are plain longs, and nothing checks that the item belongs to
        /// that note; a record moved to another item must have both updated.
        /// </summary>
        long nFItenID, notaFiscalID;
        string tipo;
        /// <summary>
        /// CST is stored as an int, so a code written with a leading zero loses it when formatted
        /// unless the reader pads it back.
        /// </summary>
        int cST;
        /// <summary>
        /// Every amount, rate and percentage is a decimal that defaults to 0. The class does not
        /// fix whether a rate such as 18 means 18 or 0.18, so writers and readers must agree on one
        /// scale.
        /// </summary>
        decimal iVA, aliquota, reducaoBaseCalculo, baseCalculo, valor, aliquotaST, reducaoBaseCalculoST, baseCalculoST,
             valorST, percReducaoBase, percReducaoBaseST, aliquotaCreditoSimplesNacional, valorCreditoSimplesNacional,
             valorBaseCalculoSTRet, valorSTRet, iCMSDeson;
        /// <summary>
        /// MotivoDeson is free text next to the decimal ICMSDeson, and nothing requires one to be
        /// set when the other is.
        /// </summary>
        string motivoDeson;
        decimal valorICMSOperacao;
        decimal percentualDiferimento;
        /// <summary>
        /// These FCP, retained-destination and monophasic fields follow the same rule: they are
        /// stored as given, read 0 when unset and are never cross-checked. For example,
        /// Qtd_Tributada_BC_Mono 10 with Aliquota_adRem_ICMS 1.5 leaves Valor_Tributado_BC_Mono at
        /// 0 rather than 15 until a caller assigns it.
        /// </summary>
        decimal valoICMSDiferido, base_FCP, aliquota_FCP, valor_FCP, base_FCP_ST, aliquota_FCP_ST, valor_FCP_ST, base_FCP_Ret,
            aliquota_FCP_Ret, valor_FCP_Ret, valorBaseCalculoSTRetDest, valorSTRetDest,
            valor_do_ICMS_Próprio_do_Substituto, qtd_Tributada_BC_Mono, aliquota_adRem_ICMS, valor_Tributado_BC_Mono,
            qtd_Tributada_BC_Mono_Reten, aliquota_adRem_ICMS_Reten, valor_Tributado_BC_Mono_Reten,
            percentual_Reducao_Aliquota_AdRem,
            qtd_Tributada_BC_Mono_Retido, aliquota_adRem_ICMS_Retido, valor_Tributado_BC_Mono_Retido;
        /// <summary>
        /// Motivo_Reducao_AdRem is text paired with the decimal Percentual_Reducao_Aliquota_AdRem,
        /// and the two are set independently.
        /// </summary>
        string motivo_Reducao_AdRem;
        /// <summary>
        /// Cadastro, CadastroID and DataCadastro are audit data, and GeradoPor and GeradoEm read
        /// from them.
        /// </summary>
        string cadastro;
        int cadastroID;
        DateTime dataCadastro;

        #endregion

        #region Propriedades 

        public long ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NFItenID { get => nFItenID; set => nFItenID = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Tipo { get => tipo; set => tipo = value; }
        public int CST { get => cST; set => cST = value; }
        public decimal IVA { get => iVA; set => iVA = value; }
        public decimal Aliquota { get => aliquota; set => aliquota = value; }
        public decimal ReducaoBaseCalculo { get => reducaoBaseCalculo; set => reducaoBaseCalculo = value; }
        public decimal BaseCalculo { get => baseCalculo; set => baseCalculo = value; }
        public decimal Valor { get => valor; set => valor = value; }
        public decimal AliquotaST { get => aliquotaST; set => aliquotaST = value; }
        public decimal ReducaoBaseCalculoST { get => reducaoBaseCalculoST; set => reducaoBaseCalculoST = value; }
        public decimal BaseCalculoST { get => baseCalculoST; set => baseCalculoST = value; }
        public decimal ValorST { get => valorST; set => valorST = value; }
        public decimal PercReducaoBase { get => percReducaoBase; set => percReducaoBase = value; }
        public decimal PercReducaoBaseST { get => percReducaoBaseST; set => percReducaoBaseST = value; }
        public decimal AliquotaCreditoSimplesNacional { get => aliquotaCreditoSimplesNacional; set => aliquotaCreditoSimplesNacional = value; }
        public decimal ValorCreditoSimplesNacional { get => valorCreditoSimplesNacional; set => valorCreditoSimplesNacional = value; }
        public decimal ValorBaseCalculoSTRet { get => valorBaseCalculoSTRet; set => valorBaseCalculoSTRet = value; }
        public decimal ValorSTRet { get => valorSTRet; set => valorSTRet = value; }
        public decimal ICMSDeson { get => iCMSDeson; set => iCMSDeson = value; }
        public string MotivoDeson { get => motivoDeson; set => motivoDeson = value; }
        public decimal ValorICMSOperacao { get => valorICMSOperacao; set => valorICMSOperacao = value; }
        public decimal PercentualDiferimento { get => percentualDiferimento; set => percentualDiferimento = value; }
        public decimal ValoICMSDiferido { get => valoICMSDiferido; set => valoICMSDiferido = value; }
        public decimal Base_FCP { get => base_FCP; set => base_FCP = value; }
        public decimal Aliquota_FCP { get => aliquota_FCP; set => aliquota_FCP = value; }
        public decimal Valor_FCP { get => valor_FCP; set => valor_FCP = value; }
        public decimal Base_FCP_ST { get => base_FCP_ST; set => base_FCP_ST = value; }
        public decimal Aliquota_FCP_ST { get => aliquota_FCP_ST; set => aliquota_FCP_ST = value; }
        public decimal Valor_FCP_ST { get => valor_FCP_ST; set => valor_FCP_ST = value; }
        public decimal Base_FCP_Ret { get => base_FCP_Ret; set => base_FCP_Ret = value; }
        public decimal Aliquota_FCP_Ret { get => aliquota_FCP_Ret; set => aliquota_FCP_Ret = value; }
        public decimal Valor_FCP_Ret { get => valor_FCP_Ret; set => valor_FCP_Ret = value; }
        public decimal ValorBaseCalculoSTRetDest { get => valorBaseCalculoSTRetDest; set => valorBaseCalculoSTRetDest = value; }
        public decimal ValorSTRetDest { get => valorSTRetDest; set => valorSTRetDest = value; }
        /// <summary>
        /// The identifier contains an accented letter, which C# accepts; any code that binds to
        /// this property by name must use exactly the same spelling.
        /// </summary>
        public decimal Valor_do_ICMS_Próprio_do_Substituto { get => valor_do_ICMS_Próprio_do_Substituto; set => valor_do_ICMS_Próprio_do_Substituto = value; }
        public decimal Qtd_Tributada_BC_Mono{ get => qtd_Tributada_BC_Mono; set => qtd_Tributada_BC_Mono = value; }
        public decimal Aliquota_adRem_ICMS{ get => aliquota_adRem_ICMS; set => aliquota_adRem_ICMS = value; }
        public decimal Valor_Tributado_BC_Mono{ get => valor_Tributado_BC_Mono; set => valor_Tributado_BC_Mono = value; }
        public decimal Qtd_Tributada_BC_Mono_Reten{ get => qtd_Tributada_BC_Mono_Reten; set => qtd_Tributada_BC_Mono_Reten = value; }
        public decimal Aliquota_adRem_ICMS_Reten{ get => aliquota_adRem_ICMS_Reten; set => aliquota_adRem_ICMS_Reten = value; }
        public decimal Valor_Tributado_BC_Mono_Reten{ get => valor_Tributado_BC_Mono_Reten; set => valor_Tributado_BC_Mono_Reten = value; }
        public decimal Percentual_Reducao_Aliquota_AdRem { get => percentual_Reducao_Aliquota_AdRem; set => percentual_Reducao_Aliquota_AdRem = value; }
        public string Motivo_Reducao_AdRem { get => motivo_Reducao_AdRem; set => motivo_Reducao_AdRem = value; }
        public decimal Qtd_Tributada_BC_Mono_Retido{ get => qtd_Tributada_BC_Mono_Retido; set => qtd_Tributada_BC_Mono_Retido = value; }
        public decimal Aliquota_adRem_ICMS_Retido{ get => aliquota_adRem_ICMS_Retido; set => aliquota_adRem_ICMS_Retido = value; }
        public decimal Valor_Tributado_BC_Mono_Retido{ get => valor_Tributado_BC_Mono_Retido; set => valor_Tributado_BC_Mono_Retido = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura 

        /// <summary>
        /// The custom format gives day/month/year with 24-hour time, so 14:05:09 stays 14:05:09
        /// rather than 2:05:09. The '/' and ':' are replaced by the current culture's date and time
        /// separators, and an unset DataCadastro formats as DateTime.MinValue.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// Returns the stored Cadastro as it is, so this is null when Cadastro was never set.
        /// </summary>
        public string GeradoPor => cadastro;

        #endregion

    }
  
}
