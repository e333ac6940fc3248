/*
 * Holds document-level IBS and CBS totals: a shared calculation base, IBS with its state and
 * municipal parts, and for each of them deferred and returned amounts, plus reversal amounts for
 * IBS and CBS. Unset values read as 0.
 */
using System;
using System.Xml.Serialization;

namespace NFModelo62_lib.TotalNF
{
    [Serializable]
    public class IBSCBSTotal
    {
        public decimal BaseCalculo { get; set; }
        public decimal IBS { get; set; }
        public decimal IBSUF { get; set; }
        public decimal IBSUF_Diferimento { get; set; }
        public decimal IBSUF_Devolucao { get; set; }
        public decimal IBSMun { get; set; }
        public decimal IBSMun_Diferimento { get; set; }
        public decimal IBSMun_Devolucao { get; set; }
        public decimal CBS { get; set; }
        public decimal CBS_Diferimento { get; set; }
        public decimal CBS_Devolucao { get; set; }
        public decimal IBS_Estorno { get; set; }
        public decimal CBS_Estorno { get; set; }
    }
}
