/*
 * Carries the government entity type, the reduction percentage and the operation type, with no
 * validation.
 */
using System;

namespace NFModelo5565_lib.NF
{
    [Serializable()]
    public class CompraGovernamental
    {
        public TipoEnteGovernamental TipoEnteGovernamental { get; set; }
        public decimal PercentualReducao { get; set; }
        public TipoOperacaoGovernamental TipoOperacaoGov { get; set; }
    }
}
