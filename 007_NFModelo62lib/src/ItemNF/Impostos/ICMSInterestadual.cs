/*
 * Holds the interstate ICMS figures of one item as a serializable set of values: the destination
 * state code, the destination base, rate and value, the sender-side value, the destination FCP
 * percentage and value, and a benefit code. Each property only reads or writes its private backing
 * field, with no checks or calculation. Amounts such as ValorICMSUFDestino are therefore stored
 * exactly as given and are never derived from the base and the rate.
 */
using System;

namespace NFModelo62_lib.ItemNF.Impostos
{
    [Serializable]
    public class ICMSINTERESTADUAL
    {
        /// <summary>
        /// Numeric fields default to 0 and codigoBeneficioFiscalUFDest to null, so an instance that
        /// was never filled reads as zero amounts and no benefit code.
        /// </summary>
        private int codigoUFDestino;
        private decimal baseCalculoICMSUFDestino;
        private decimal aliquotaICMSUFDestino;
        private decimal valorICMSUFDestino;
        private decimal valorICMSUFRemetente;
        private decimal percICMSFCPUFDestino;
        private decimal valorFCPUFDestino;
        private string codigoBeneficioFiscalUFDest;
        /// <summary>
        /// Accepts any int; no range check ties the value to a valid state code.
        /// </summary>
        public int CodigoUFDestino
        {
            get
            {
                return codigoUFDestino;
            }

            set
            {
                this.codigoUFDestino = value;
            }
        }

        public decimal BaseCalculoICMSUFDestino
        {
            get
            {
                return baseCalculoICMSUFDestino;
            }

            set
            {
                this.baseCalculoICMSUFDestino = value;
            }
        }

        public decimal AliquotaICMSUFDestino
        {
            get
            {
                return aliquotaICMSUFDestino;
            }

            set
            {
                this.aliquotaICMSUFDestino = value;
            }
        }

        public decimal ValorICMSUFDestino
        {
            get
            {
                return valorICMSUFDestino;
            }

            set
            {
                this.valorICMSUFDestino = value;
            }
        }

        public decimal ValorICMSUFRemetente
        {
            get
            {
                return valorICMSUFRemetente;
            }

            set
            {
                this.valorICMSUFRemetente = value;
            }
        }

        public decimal PercICMSFCPUFDestino
        {
            get
            {
                return percICMSFCPUFDestino;
            }

            set
            {
                this.percICMSFCPUFDestino = value;
            }
        }

        public decimal ValorFCPUFDestino
        {
            get
            {
                return valorFCPUFDestino;
            }

            set
            {
                this.valorFCPUFDestino = value;
            }
        }

        /// <summary>
        /// Null and empty strings both pass through unchanged, so callers must decide which of them
        /// means the code is absent.
        /// </summary>
        public string CodigoBeneficioFiscalUFDest
        {
            get
            {
                return codigoBeneficioFiscalUFDest;
            }

            set
            {
                this.codigoBeneficioFiscalUFDest = value;
            }
        }
    }
}
