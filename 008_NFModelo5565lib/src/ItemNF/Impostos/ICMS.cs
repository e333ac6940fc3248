/*
 * Holds the ICMS figures for one item: origin, situation code, own-operation base and value, ST
 * amounts, relief, SN credit, the ICMS_Diferido group, FCP groups and single-phase amounts. Apart
 * from the CST setter, each member only stores what it is given, so bases, rates and values never
 * derive from one another and callers must keep them consistent. The CST setter is the only
 * coupling between members: it can also fill CSOSN, which makes the order of assigning CST and
 * CSOSN matter.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class ICMS
    {
        /// <summary>
        /// Enum fields start at the enum's zero value, which need not be a defined member. Decimals
        /// start at zero and strings start null.
        /// </summary>
        eOrigemMercadoria _origem;
        eTributacaoICMS _cst;
        eModalidadeBC _modalidade;
        decimal _p_red_bc_icms;

        /// <summary>
        /// In the own-operation block, the reduction percent, reduced amount, base, rate and value
        /// are independent fields, so changing Base_ICMS leaves Valor_ICMS as it was.
        /// </summary>
        decimal _red_bc_icms;
        decimal _bc_icms;
        decimal _aliq_icms;
        decimal _valor_icms;

        /// <summary>
        /// The ST block mirrors the own-operation block with its own modality enum and an IVA
        /// field. None of its values is recalculated when another changes.
        /// </summary>
        eModalidadeBCST _modalidade_st;
        decimal _iva;
        decimal _p_red_bc_st;
        decimal _red_bc_st;
        decimal _valor_bc_st;
        decimal _aliq_icms_st;
        decimal _valor_icms_st;
        decimal _icms_desoneracao;
        string _motivodesoneracao;

        public eOrigemMercadoria Origem
        {
            get { return _origem; }
            set { _origem = value; }
        }
        public eTributacaoICMS CST
        {
            get { return _cst; }
            set {
                _cst = value;
                // CSOSN is written only while it is still 0, and only when the code's integer is
                // 101 or more. For example, with CSOSN at 0, assigning a CST whose integer is 102
                // sets CSOSN to 102, while a CST below 101 leaves CSOSN at 0. Once CSOSN is
                // non-zero, later CST assignments leave it alone, so assigning CSOSN explicitly
                // before CST keeps that explicit value.
                if (CSOSN == 0)
                    if ((int)value >= 101)
                        CSOSN = (int)value;
            }
        }

        public eModalidadeBC Modalidade
        {
            get { return _modalidade; }
            set { _modalidade = value; }
        }

        public decimal Perc_Reducao_Base
        {
            get { return _p_red_bc_icms; }
            set { _p_red_bc_icms = value; }
        }

        public decimal Reducao_Base_ICMS
        {
            get { return _red_bc_icms; }
            set { _red_bc_icms = value; }
        }

        public decimal Base_ICMS
        {
            get { return _bc_icms; }
            set { _bc_icms = value; }
        }

        public decimal Aliquota_ICMS
        {
            get { return _aliq_icms; }
            set { _aliq_icms = value; }
        }

        public decimal Valor_ICMS
        {
            get { return _valor_icms; }
            set { _valor_icms = value; }
        }

        public eModalidadeBCST Modalidade_ST
        {
            get { return _modalidade_st; }
            set { _modalidade_st = value; }
        }

        public decimal IVA
        {
            get { return _iva; }
            set { _iva = value; }
        }

        public decimal Perc_Reducao_Base_ST
        {
            get { return _p_red_bc_st; }
            set { _p_red_bc_st = value; }
        }

        public decimal Reducao_Base_ST
        {
            get { return _red_bc_st; }
            set { _red_bc_st = value; }
        }

        public decimal Valor_Base_ST
        {
            get { return _valor_bc_st; }
            set { _valor_bc_st = value; }
        }

        public decimal Aliquota_ICMS_ST
        {
            get { return _aliq_icms_st; }
            set { _aliq_icms_st = value; }
        }
        public decimal Valor_ICMS_ST
        {
            get { return _valor_icms_st; }
            set { _valor_icms_st = value; }
        }

        /// <summary>
        /// These auto-properties hold earlier retained amounts and the destination's retained
        /// amounts. They behave the same as the backing-field properties around them.
        /// </summary>
        public decimal Valor_Base_ICMS_ST_Ret { get; set; }
        public decimal Valor_ICMS_ST_Ret { get; set; }
        public decimal Valor_Base_ICMS_ST_Ret_Dest { get; set; }
        public decimal Valor_ICMS_ST_Ret_Dest { get; set; }

        /// <summary>
        /// ICMS desonerado
        /// </summary>
        public decimal ICMS_Desoneracao
        {
            get { return _icms_desoneracao; }
            set { _icms_desoneracao = value; }
        }

        public string MotivoDesoneracao
        {
            get { return _motivodesoneracao; }
            set {_motivodesoneracao = value; }
        }

        /// <summary>
        /// CSOSN is a plain integer that defaults to 0. The CST setter treats 0 as not yet set, so
        /// explicitly assigning 0 lets the next CST of 101 or more overwrite it.
        /// </summary>
        public int CSOSN { get; set; }

        /// <summary>
        /// The SN credit rate and the credit value are stored separately; the value is not derived
        /// from the rate.
        /// </summary>
        public decimal Aliquota_Credito_SN { get; set; }

        public decimal Valor_Credito_ICMSSN { get; set; }

        /// <summary>
        /// The identifier contains a non-ASCII letter, and serializers that write member names emit
        /// it exactly as spelled.
        /// </summary>
        public decimal Valor_do_ICMS_Próprio_do_Substituto { get; set; }

        /// <summary>
        /// ICMS_Operacao, Percen_Dif and ICMS_Diferido are stored apart. No code here computes
        /// ICMS_Diferido from the other two.
        /// </summary>
        decimal _icms_operacao;
        decimal _percen_dif;
        decimal _icms_diferido;

        /// <summary>
        /// Three FCP triples follow the same base, rate and value pattern: one plain, one for ST
        /// and one for Ret. Each is set independently.
        /// </summary>
        decimal _base_FCP;
        decimal _aliquota_FCP;
        decimal _valor_FCP;

        decimal _base_FCP_ST;
        decimal _aliquota_FCP_ST;
        decimal _valor_FCP_ST;

       decimal _base_FCP_Ret;
       decimal _aliquota_FCP_Ret;
       decimal _valor_FCP_Ret;

        public decimal ICMS_Operacao
        {
            get { return _icms_operacao; }
            set { _icms_operacao = value; }
        }
        public decimal Percen_Dif
        {
            get { return _percen_dif; }
            set { _percen_dif = value; }
        }
        public decimal ICMS_Diferido
        {
            get { return _icms_diferido; }
            set { _icms_diferido = value; }
        }

        public decimal Base_FCP
        {
            get { return _base_FCP; }
            set { _base_FCP = value; }
        }

        public decimal Aliquota_FCP
        {
            get { return _aliquota_FCP; }
            set { _aliquota_FCP = value; }
        }

        public decimal Valor_FCP
        {
            get { return _valor_FCP; }
            set { _valor_FCP = value; }
        }

        public decimal Base_FCP_ST
        {
            get { return _base_FCP_ST; }
            set { _base_FCP_ST = value; }
        }

        public decimal Aliquota_FCP_ST
        {
            get { return _aliquota_FCP_ST; }
            set { _aliquota_FCP_ST = value; }
        }

        public decimal Valor_FCP_ST
        {
            get { return _valor_FCP_ST; }
            set { _valor_FCP_ST = value; }
        }

        public decimal Base_FCP_Ret
        {
            get { return _base_FCP_Ret; }
            set { _base_FCP_Ret = value; }
        }

        public decimal Aliquota_FCP_Ret
        {
            get { return _aliquota_FCP_Ret; }
            set { _aliquota_FCP_Ret = value; }
        }
        public decimal Valor_FCP_Ret
        {
            get { return _valor_FCP_Ret; }
            set { _valor_FCP_Ret = value; }
        }


        /// <summary>
        /// This is the single-phase quantity, ad rem rate and value triple for the operation
        /// itself. The groups below repeat the triple with the Reten and Retido suffixes.
        /// </summary>
        decimal qtd_Tributada_BC_Mono;
        decimal aliquota_adRem_ICMS;
        decimal valor_Tributado_BC_Mono;

        /// <summary>
        /// Quantidade tributada para fins de tributação monofásica
        /// </summary>
        public decimal Qtd_Tributada_BC_Mono
        {
            get { return qtd_Tributada_BC_Mono; }
            set { qtd_Tributada_BC_Mono = value; }
        }
        /// <summary>
        /// Alíquota Advalorem do ICMS
        /// </summary>
        public decimal Aliquota_adRem_ICMS
        {
            get { return aliquota_adRem_ICMS; }
            set { aliquota_adRem_ICMS = value; }
        }
        /// <summary>
        /// Valor do ICMS operação própria para fins de tributação monofásica
        /// </summary>
        public decimal Valor_Tributado_BC_Mono
        {
            get { return valor_Tributado_BC_Mono; }
            set { valor_Tributado_BC_Mono = value; }
        }

        decimal qtd_Tributada_BC_Mono_Reten;
        decimal aliquota_adRem_ICMS_Reten;
        decimal valor_Tributado_BC_Mono_Reten;

        /// <summary>
        /// Quantidade tributada retida anteriormente para fins de tributação monofásica
        /// </summary>
        public decimal Qtd_Tributada_BC_Mono_Reten
        {
            get { return qtd_Tributada_BC_Mono_Reten; }
            set { qtd_Tributada_BC_Mono_Reten = value; }
        }
        /// <summary>
        /// Alíquota Advalorem do ICMS retido anteriormente
        /// </summary>
        public decimal Aliquota_adRem_ICMS_Reten
        {
            get { return aliquota_adRem_ICMS_Reten; }
            set { aliquota_adRem_ICMS_Reten = value; }
        }
        /// <summary>
        /// Valor do ICMS previsto para ser retido anteriormente para fins de tributação monofásica
        /// </summary>
        public decimal Valor_Tributado_BC_Mono_Reten
        {
            get { return valor_Tributado_BC_Mono_Reten; }
            set { valor_Tributado_BC_Mono_Reten = value; }
        }

        /// <summary>
        /// The reduction percentage and its reason are set separately, so a percentage can be
        /// present alongside a null reason.
        /// </summary>
        decimal percentual_Reducao_Aliquota_AdRem;
        string motivo_Reducao_AdRem;
        
        /// <summary>
        /// Percentual de redução de Alíquota Advalorem do ICMS
        /// </summary>
        public decimal Percentual_Reducao_Aliquota_AdRem
        {
            get { return percentual_Reducao_Aliquota_AdRem; }
            set { percentual_Reducao_Aliquota_AdRem = value; }
        }
        public string Motivo_Reducao_AdRem
        {
            get { return motivo_Reducao_AdRem; }
            set { motivo_Reducao_AdRem = value; }
        }

        /// <summary>
        /// The Retido triple is a separate set of fields from the Reten triple, so an item can
        /// carry both sets of figures at once.
        /// </summary>
        decimal qtd_Tributada_BC_Mono_Retido;
               decimal aliquota_adRem_ICMS_Retido;
        decimal valor_Tributado_BC_Mono_Retido;

        /// <summary>
        /// Quantidade tributada retida para fins de tributação monofásica
        /// </summary>
        public decimal Qtd_Tributada_BC_Mono_Retido
        {
            get { return qtd_Tributada_BC_Mono_Retido; }
            set { qtd_Tributada_BC_Mono_Retido = value; }
        }
        /// <summary>
        /// Alíquota Advalorem do ICMS retido
        /// </summary>
        public decimal Aliquota_adRem_ICMS_Retido
        {
            get { return aliquota_adRem_ICMS_Retido; }
            set { aliquota_adRem_ICMS_Retido = value; }
        }
        /// <summary>
        /// Valor do ICMS retido para fins de tributação monofásica
        /// </summary>
        public decimal Valor_Tributado_BC_Mono_Retido
        {
            get { return valor_Tributado_BC_Mono_Retido; }
            set { valor_Tributado_BC_Mono_Retido = value; }
        }
    }
}
