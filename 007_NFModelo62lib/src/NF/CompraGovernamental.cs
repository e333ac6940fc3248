/*
 * Holds a government-purchase entity type and a reduction percentage, rejecting out-of-range
 * percentages at assignment.
 */
using System;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class CompraGovernamental
    {
        private TipoEnteGovernamental _tipoEnteGovernamental;
        private decimal _percentualReducao;
        public TipoEnteGovernamental TipoEnteGovernamental { get => _tipoEnteGovernamental; set => _tipoEnteGovernamental = value; }
        public decimal PercentualReducao
        {
            get => _percentualReducao;
            set
            {
                // Bounds are inclusive: 0 and 999.99 pass, while -0.01 or 1000 throw before the
                // field changes, leaving the previous value intact.
                if (value < 0 || value > 999.99M)
                {
                    throw new ArgumentOutOfRangeException(nameof(PercentualReducao));
                }

                _percentualReducao = value;
            }
        }
    }
}
