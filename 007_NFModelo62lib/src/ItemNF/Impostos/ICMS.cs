/*
 * Holds one item's ICMS data as independent settable values: the CST, Indicador_SN, base, rate and
 * value, a parallel FCP base, rate and value, a base-reduction percentage, Valor_ICMS_Deson and a
 * benefit code. No property reads another, so setting Percentual_Reducao_BC does not change
 * Base_ICMS, and Valor_ICMS is never computed from base times rate. Every decimal starts at zero
 * until assigned.
 */
using System;

namespace NFModelo62_lib.ItemNF.Impostos
{
    [Serializable]
    public class ICMS
    {
        private eTributacaoICMS _cst;

        /// <summary>
        /// A bare int with no range check; it reads 0 until set.
        /// </summary>
        private int _indicador_sn;
        private decimal _bc_icms;
        private decimal _aliq_icms;
        private decimal _valor_icms;
        private decimal _base_FCP;
        private decimal _aliquota_FCP;
        private decimal _valor_FCP;
        private decimal _percentual_reducao_bc;
        private decimal _valor_icms_deson;
        /// <summary>
        /// Unlike the numeric fields, this starts null rather than zero, so readers must handle a
        /// missing code.
        /// </summary>
        private string _cod_beneficio;

        public eTributacaoICMS CST
        {
            get { return _cst; }
            set { _cst = value; }
        }

        public int Indicador_SN
        {
            get { return _indicador_sn; }
            set { _indicador_sn = value; }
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

        public decimal Percentual_Reducao_BC
        {
            get { return _percentual_reducao_bc; }
            set { _percentual_reducao_bc = value; }
        }

        public decimal Valor_ICMS_Deson
        {
            get { return _valor_icms_deson; }
            set { _valor_icms_deson = value; }
        }

        public string CodBeneficio
        {
            get { return _cod_beneficio; }
            set { _cod_beneficio = value; }
        }
    }
}
