/*
 * Holds one note's IBS and CBS totals, keyed by NotaFiscalID. It stores a base, the IBS amount
 * with its state and municipal parts, the CBS amount, optional deferral, return and reversal
 * amounts, and the GUID and creation data. Values are stored as assigned; nothing here computes
 * one from another.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Totais_IBSCBS
    {
        private Int64 iD;
        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        private Int64 notaFiscalID;
        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        private decimal baseCalculo;
        public decimal BaseCalculo
        {
            get { return baseCalculo; }
            set { baseCalculo = value; }
        }

        /// <summary>
        /// IBS is not recalculated from IBSUF and IBSMun, so keeping the three consistent falls to
        /// the code that fills them.
        /// </summary>
        private decimal iBS;
        public decimal IBS
        {
            get { return iBS; }
            set { iBS = value; }
        }

        private decimal iBSUF;
        public decimal IBSUF
        {
            get { return iBSUF; }
            set { iBSUF = value; }
        }

        private decimal iBSMun;
        public decimal IBSMun
        {
            get { return iBSMun; }
            set { iBSMun = value; }
        }

        private decimal cBS;
        public decimal CBS
        {
            get { return cBS; }
            set { cBS = value; }
        }

        /// <summary>
        /// The deferral, return and reversal amounts are nullable while the main amounts are not.
        /// Null here can mark an absent value distinct from 0.
        /// </summary>
        private decimal? iBSUF_Diferimento;
        public decimal? IBSUF_Diferimento
        {
            get { return iBSUF_Diferimento; }
            set { iBSUF_Diferimento = value; }
        }

        private decimal? iBSUF_Devolucao;
        public decimal? IBSUF_Devolucao
        {
            get { return iBSUF_Devolucao; }
            set { iBSUF_Devolucao = value; }
        }

        private decimal? iBSMun_Diferimento;
        public decimal? IBSMun_Diferimento
        {
            get { return iBSMun_Diferimento; }
            set { iBSMun_Diferimento = value; }
        }

        private decimal? iBSMun_Devolucao;
        public decimal? IBSMun_Devolucao
        {
            get { return iBSMun_Devolucao; }
            set { iBSMun_Devolucao = value; }
        }

        private decimal? cBS_Diferimento;
        public decimal? CBS_Diferimento
        {
            get { return cBS_Diferimento; }
            set { cBS_Diferimento = value; }
        }

        private decimal? cBS_Devolucao;
        public decimal? CBS_Devolucao
        {
            get { return cBS_Devolucao; }
            set { cBS_Devolucao = value; }
        }

        private decimal? iBS_Estorno;
        public decimal? IBS_Estorno
        {
            get { return iBS_Estorno; }
            set { iBS_Estorno = value; }
        }

        private decimal? cBS_Estorno;
        public decimal? CBS_Estorno
        {
            get { return cBS_Estorno; }
            set { cBS_Estorno = value; }
        }

        /// <summary>
        /// GUID is non-nullable and reads Guid.Empty until set. CadastroID and DataCadastro start
        /// at their type defaults.
        /// </summary>
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
