namespace NFModelo5565_lib.TotalRTC
{
    /// <summary>
    /// Totals for IBS, CBS and the selective tax; all values default to zero and none is derived
    /// from the others here.
    /// </summary>
    [System.SerializableAttribute()]
    public class IBSCBSTotal
    {
        /// <summary>
        /// Base de calculo total do IBSCBS
        /// </summary>
        public decimal BaseCalculo { get; set; }

        /// <summary>
        /// Total Imposto Seletivo
        /// </summary>
        public decimal IS { get; set; }

        /// <summary>
        /// Total do IBS
        /// </summary>
        public decimal IBS { get; set; }

        /// <summary>
        /// Total IBS do Estado
        /// </summary>
        public decimal IBSUF { get; set; }

        /// <summary>
        /// Total Diferimento IBS Estado
        /// </summary>
        public decimal IBSUF_Diferimento { get; set; }

        /// <summary>
        /// Total Devolução IBS Estado
        /// </summary>
        public decimal IBSUF_Devolucao { get; set; }

        /// <summary>
        /// Total IBS do Municipio
        /// </summary>
        public decimal IBSMun { get; set; }

        /// <summary>
        /// Total Diferimento IBS Municipio
        /// </summary>
        public decimal IBSMun_Diferimento { get; set; }

        /// <summary>
        /// Total Devolução IBS Municipio
        /// </summary>
        public decimal IBSMun_Devolucao { get; set; }

        /// <summary>
        /// Total Credito Presumido IBS
        /// </summary>
        public decimal IBS_CredPres { get; set; }

        /// <summary>
        /// Total Credito Presumido Cond Suspensiva IBS
        /// </summary>
        public decimal IBS_CredPresCondSus { get; set; }

        /// <summary>
        /// Total da CBS
        /// </summary>
        public decimal CBS { get; set; }

        /// <summary>
        /// Total Diferimento CBS
        /// </summary>
        public decimal CBS_Diferimento { get; set; }

        /// <summary>
        /// Total Devolução CBS
        /// </summary>
        public decimal CBS_Devolucao { get; set; }

        /// <summary>
        /// Total Credito Presumido CBS
        /// </summary>
        public decimal CBS_CredPres { get; set; }

        /// <summary>
        /// Total Credito Presumido Cond Suspensiva CBS
        /// </summary>
        public decimal CBS_CredPresCondSus { get; set; }

        /// <summary>
        /// Total IBS Monofasico
        /// </summary>
        public decimal IBS_Mono { get; set; }

        /// <summary>
        /// Total CBS Monofasico
        /// </summary>
        public decimal CBS_Mono { get; set; }

        /// <summary>
        /// Total IBS Monofasico com Reten
        /// </summary>
        public decimal IBS_MonoReten { get; set; }

        /// <summary>
        /// Total CBS Monofasico com Reten
        /// </summary>
        public decimal CBS_MonoReten { get; set; }

        /// <summary>
        /// Total da IBS Monofasico retido em operações anteriores
        /// </summary>
        public decimal IBS_MonoRet { get; set; }

        /// <summary>
        /// Total CBS Monofasico retido em operações anteriores
        /// </summary>
        public decimal CBS_MonoRet { get; set; }

        /// <summary>
        /// Total IBS estornado
        /// </summary>
        public decimal IBS_Estorno { get; set; }

        /// <summary>
        /// Total CBS estornado
        /// </summary>
        public decimal CBS_Estorno { get; set; }
    }
}
