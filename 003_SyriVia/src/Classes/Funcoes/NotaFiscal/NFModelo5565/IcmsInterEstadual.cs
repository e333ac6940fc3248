/*
 * Splits an interstate ICMS rate difference between the destination and origin states and computes
 * the destination FCP amount. The constructor stores the base, destination rate and FCP percent,
 * takes the destination share from the current year on the system clock, and picks the interstate
 * rate from the import flag and the two state codes. Calc then reads those fields and writes the
 * four result values, so it must run after construction and after any later change to the inputs.
 */
using System;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class IcmsInterEstadual
    {
        private decimal _base_calculo_icms_uf_destino;

        public decimal base_calculo_icms_uf_destino
        {
            get { return _base_calculo_icms_uf_destino; }
            set { _base_calculo_icms_uf_destino = value; }
        }

        private decimal _aliquota_icms_uf_destino;

        public decimal aliquota_icms_uf_destino
        {
            get { return _aliquota_icms_uf_destino; }
            set { _aliquota_icms_uf_destino = value; }
        }

        private decimal _valor_icms_uf_destino;

        public decimal valor_icms_uf_destino
        {
            get { return _valor_icms_uf_destino; }
            set { _valor_icms_uf_destino = value; }
        }

        private decimal _valor_icms_uf_remetente;

        public decimal valor_icms_uf_remetente
        {
            get { return _valor_icms_uf_remetente; }
            set { _valor_icms_uf_remetente = value; }
        }

        private decimal _base_calculo_fcp_uf_destino;

        public decimal Base_Calculo_FCP_UF_Destino
        {
            get { return _base_calculo_fcp_uf_destino; }
            set { _base_calculo_fcp_uf_destino = value; }
        }

        private decimal _perc_icms_FCP_uf_destino;

        public decimal perc_icms_FCP_uf_destino
        {
            get { return _perc_icms_FCP_uf_destino; }
            set { _perc_icms_FCP_uf_destino = value; }
        }

        private decimal _valor_icms_FCP_uf_destino;

        public decimal valor_icms_FCP_uf_destino
        {
            get { return _valor_icms_FCP_uf_destino; }
            set { _valor_icms_FCP_uf_destino = value; }
        }

        private decimal _aliquota_inter_envolvidas;
        public decimal aliquota_inter_envolvidas
        {
            get { return _aliquota_inter_envolvidas; }
            set { _aliquota_inter_envolvidas = value; }
        }

        /// <summary>
        /// Destination share in percent; the origin receives 100 minus this share.
        /// </summary>
        private decimal _perc_prov_icms_Interestadual;
        public decimal perc_prov_icms_Interestadual
        {
            get { return _perc_prov_icms_Interestadual; }
            set { _perc_prov_icms_Interestadual = value; }
        }

        /// <summary>
        /// uf_origem and uf_destino must be non-null unless produtoImportado is true, since ToLower
        /// is called on them only in the non-imported branch. Codes are compared after lowercasing,
        /// so "SP" and "sp" match.
        /// </summary>
        public IcmsInterEstadual(decimal base_calculo, decimal aliquota_icms_uf_destino, decimal PercICMSFCP, string uf_origem, string uf_destino, bool produtoImportado)
        {
            this.aliquota_icms_uf_destino = aliquota_icms_uf_destino;
            _base_calculo_icms_uf_destino = base_calculo;
            _perc_icms_FCP_uf_destino = PercICMSFCP;

            // The share depends on the date the object is built. The listed years give 40, 60 or
            // 80, and every other year gives 100, which leaves the origin share at zero.
            switch (DateTime.Today.Year)
            {
                case 2016:
                    _perc_prov_icms_Interestadual = 40M;
                    break;
                case 2017:
                    _perc_prov_icms_Interestadual = 60M;
                    break;
                case 2018:
                    _perc_prov_icms_Interestadual = 80M;
                    break;
                default:
                    _perc_prov_icms_Interestadual = 100M;
                    break;
            }

            if (produtoImportado)
            {
                // Imported products get 4 regardless of the two states.
                _aliquota_inter_envolvidas = 4;
            }
            else
            {
                // The rate is 7 only when the origin is one of the six codes in the first group
                // and the destination one of the codes in the second. Every other pair, unknown
                // codes included, gets 12.
                if ((uf_origem.ToLower() == "sp" || uf_origem.ToLower() == "rj" || uf_origem.ToLower() == "mg" || uf_origem.ToLower() == "rs" || uf_origem.ToLower() == "sc" || uf_origem.ToLower() == "pr")
                   && (uf_destino.ToLower() == "ac" || uf_destino.ToLower() == "al" || uf_destino.ToLower() == "ap" || uf_destino.ToLower() == "am" || uf_destino.ToLower() == "ba" || uf_destino.ToLower() == "ce"
                    || uf_destino.ToLower() == "df" || uf_destino.ToLower() == "es" || uf_destino.ToLower() == "go" || uf_destino.ToLower() == "ma" || uf_destino.ToLower() == "mt" || uf_destino.ToLower() == "ms"
                    || uf_destino.ToLower() == "pa" || uf_destino.ToLower() == "pb" || uf_destino.ToLower() == "pe" || uf_destino.ToLower() == "pi" || uf_destino.ToLower() == "rn" || uf_destino.ToLower() == "ro"
                    || uf_destino.ToLower() == "rr" || uf_destino.ToLower() == "se" || uf_destino.ToLower() == "to"))
                {
                    _aliquota_inter_envolvidas = 7;
                }
                else
                {
                    _aliquota_inter_envolvidas = 12;
                }
            }
        }

        /// <summary>
        /// Example: base 1000, destination rate 18, interstate rate 12 and share 40 give a
        /// difference of 60, destination 24 and origin 36. An FCP percent of 2 gives 20.
        /// </summary>
        public void Calc()
        {
            decimal valorBase = _base_calculo_icms_uf_destino * ((aliquota_icms_uf_destino - _aliquota_inter_envolvidas) / 100);

            valor_icms_uf_destino = valorBase * (_perc_prov_icms_Interestadual / 100);
            valor_icms_uf_remetente = valorBase * ((100 - _perc_prov_icms_Interestadual) / 100);

            // The FCP base is always set equal to the ICMS base.
            Base_Calculo_FCP_UF_Destino = _base_calculo_icms_uf_destino;
            valor_icms_FCP_uf_destino = _base_calculo_icms_uf_destino * (perc_icms_FCP_uf_destino / 100);
        }
    }
}
