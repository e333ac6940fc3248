/*
 * Carries the IBS/CBS code, classification, an optional donation indicator and a general block;
 * all start null.
 */
using System;

namespace NFModelo5565_lib.ItemNF.Impostos
{
    [Serializable()]
    public class IBSCBS
    {
        public string CST { get; set; }
        public string ClassificacaoTributaria { get; set; }
        public int? IndicadorDoacao { get; set; }

        public IBSCBS_Geral Geral { get; set; }
    }
}
