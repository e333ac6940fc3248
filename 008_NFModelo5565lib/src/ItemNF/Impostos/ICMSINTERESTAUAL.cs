/*
 * Stores the figures for an interstate operation split between destination and sender: destination
 * base and rate, the interstate rate, Perc_Prov_ICMS_Interestadual, each side's ICMS value, and
 * the destination FCP base, percent and value. All nine are plain decimals that start at zero, and
 * none is computed from the others.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class ICMSINTERESTAUAL
    {
        decimal _base_calculo_icms_uf_destino;
        decimal _aliquota_icms_uf_destino;
        decimal _valor_icms_uf_destino;
        decimal _valor_icms_uf_remetente;
        decimal _perc_icms_fcp_uf_destino;
        decimal _valor_icms_fcp_uf_destino;
        decimal _aliquota_inter_envolvidas;
        decimal _perc_prov_icms_interestadual;
        decimal _base_Calculo_FCP_UF_Destino;

        public decimal Base_Calculo_ICMS_UF_Destino
        {
            get { return _base_calculo_icms_uf_destino; }
            set { _base_calculo_icms_uf_destino = value; }
        }

        public decimal Aliquota_ICMS_UF_Destino
        {
            get { return _aliquota_icms_uf_destino; }
            set { _aliquota_icms_uf_destino = value; }
        }

        public decimal Valor_ICMS_UF_Destino
        {
            get { return _valor_icms_uf_destino; }
            set { _valor_icms_uf_destino = value; }
        }

        /// <summary>
        /// The sender and destination values are held in separate fields, so nothing ties them to
        /// each other or to any total.
        /// </summary>
        public decimal Valor_ICMS_UF_Remetente
        {
            get { return _valor_icms_uf_remetente; }
            set { _valor_icms_uf_remetente = value; }
        }

        public decimal Perc_ICMS_FCP_UF_Destino
        {
            get { return _perc_icms_fcp_uf_destino; }
            set { _perc_icms_fcp_uf_destino = value; }
        }

        public decimal Valor_ICMS_FCP_UF_Destino
        {
            get { return _valor_icms_fcp_uf_destino; }
            set { _valor_icms_fcp_uf_destino = value; }
        }

        public decimal Aliquota_Inter_Envolvidas
        {
            get { return _aliquota_inter_envolvidas; }
            set { _aliquota_inter_envolvidas = value; }
        }

        public decimal Perc_Prov_ICMS_Interestadual
        {
            get { return _perc_prov_icms_interestadual; }
            set { _perc_prov_icms_interestadual = value; }
        }

        public decimal Base_Calculo_FCP_UF_Destino
        {
            get { return _base_Calculo_FCP_UF_Destino; }
            set { _base_Calculo_FCP_UF_Destino = value; }
        }

        
    }
}
