/*
 * Holds the retained amounts of one item for PIS, COFINS, CSLL and IRRF, plus the IRRF base, as a
 * serializable set of decimal values. Each property simply reads or writes its backing field, so
 * IRRF_Retencao is never derived from Base_IRRF_Retencao and the caller must set both.
 */
using System;

namespace NFModelo62_lib.ItemNF.Impostos
{
    [Serializable]
    public class RetTrib
    {
        /// <summary>
        /// All five fields start at 0m, so a retention that is never set reads as zero rather than
        /// as absent.
        /// </summary>
        decimal _pis_retencao,
                _cofins_retencao,
                _csll_retencao,
                _base_irrf_retencao,
                _irrf_retencao;

        public decimal PIS_Retencao
        {
            get
            {
                return _pis_retencao;
            }

            set
            {
                _pis_retencao = value;
            }
        }

        public decimal COFINS_Retencao
        {
            get
            {
                return _cofins_retencao;
            }

            set
            {
                _cofins_retencao = value;
            }
        }

        public decimal CSLL_Retencao
        {
            get
            {
                return _csll_retencao;
            }

            set
            {
                _csll_retencao = value;
            }
        }

        public decimal Base_IRRF_Retencao
        {
            get
            {
                return _base_irrf_retencao;
            }

            set
            {
                _base_irrf_retencao = value;
            }
        }

        public decimal IRRF_Retencao
        {
            get
            {
                return _irrf_retencao;
            }

            set
            {
                _irrf_retencao = value;
            }
        }

    }
}
