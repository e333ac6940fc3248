/*
 * Holds one item's IBS and CBS tax data as a plain property bag. Every property reads and writes
 * its own field with no check, rounding or calculation, so whoever fills the record must keep
 * totals and rates consistent. Two Int64 keys tie a row to an item and a note. The tax values
 * follow in groups: UF, Mun and CBS rates and amounts with deferral and return figures, a TribGov
 * set, a Reg set with its own codes, Estorno values and reduction percentages. GUID, CadastroID
 * and DataCadastro close the record. Most decimals are nullable, so null can mark a figure never
 * supplied while 0 stays a real zero.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Itens_IBSCBS
    {
        #region CAMPOS
        /// <summary>
        /// Int64 key of this row; it reads 0 until a caller assigns it, and nothing in this class
        /// generates it.
        /// </summary>
        private Int64 iD;
        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        /// <summary>
        /// Item key and note key are stored side by side, and the class does not check that the
        /// item belongs to that note.
        /// </summary>
        private Int64 nfItenID;
        public Int64 NFItenID
        {
            get { return nfItenID; }
            set { nfItenID = value; }
        }

        private Int64 notaFiscalID;
        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        /// <summary>
        /// Kept as a raw string, not an enum, so any code text passes through unchanged, including
        /// null or padded values.
        /// </summary>
        private String cST;
        public String CST
        {
            get { return cST; }
            set { cST = value; }
        }

        private String classificacaoTrib;
        public String ClassificacaoTrib
        {
            get { return classificacaoTrib; }
            set { classificacaoTrib = value; }
        }

        /// <summary>
        /// Nullable, so an unset indicator reads null rather than 0; test HasValue before using it
        /// as a flag.
        /// </summary>
        private Int32? indicadorDoacao;
        public Int32? IndicadorDoacao
        {
            get { return indicadorDoacao; }
            set { indicadorDoacao = value; }
        }

        /// <summary>
        /// BaseCalculo and ValorIBS are non-nullable, so unlike most fields below they read 0 when
        /// never set and cannot show that a value was not supplied.
        /// </summary>
        private Decimal baseCalculo;
        public Decimal BaseCalculo
        {
            get { return baseCalculo; }
            set { baseCalculo = value; }
        }

        private Decimal valorIBS;
        public Decimal ValorIBS
        {
            get { return valorIBS; }
            set { valorIBS = value; }
        }

        /// <summary>
        /// Rate and amount are separate fields: setting AliqIBSUF does not compute ValorIBSUF, and
        /// the two can disagree if only one is updated.
        /// </summary>
        private Decimal? aliqIBSUF;
        public Decimal? AliqIBSUF
        {
            get { return aliqIBSUF; }
            set { aliqIBSUF = value; }
        }

        private Decimal? valorIBSUF;
        public Decimal? ValorIBSUF
        {
            get { return valorIBSUF; }
            set { valorIBSUF = value; }
        }

        /// <summary>
        /// Deferral and return figures are held apart from the rate and amount; the Mun and CBS
        /// groups below repeat this same layout.
        /// </summary>
        private Decimal? iBSUF_Diferimento;
        public Decimal? IBSUF_Diferimento
        {
            get { return iBSUF_Diferimento; }
            set { iBSUF_Diferimento = value; }
        }

        private Decimal? iBSUF_Devolucao;
        public Decimal? IBSUF_Devolucao
        {
            get { return iBSUF_Devolucao; }
            set { iBSUF_Devolucao = value; }
        }

        private Decimal? aliqIBSMun;
        public Decimal? AliqIBSMun
        {
            get { return aliqIBSMun; }
            set { aliqIBSMun = value; }
        }

        private Decimal? valorIBSMun;
        public Decimal? ValorIBSMun
        {
            get { return valorIBSMun; }
            set { valorIBSMun = value; }
        }

        private Decimal? iBSMun_Diferimento;
        public Decimal? IBSMun_Diferimento
        {
            get { return iBSMun_Diferimento; }
            set { iBSMun_Diferimento = value; }
        }

        private Decimal? iBSMun_Devolucao;
        public Decimal? IBSMun_Devolucao
        {
            get { return iBSMun_Devolucao; }
            set { iBSMun_Devolucao = value; }
        }

        private Decimal? aliqCBS;
        public Decimal? AliqCBS
        {
            get { return aliqCBS; }
            set { aliqCBS = value; }
        }

        private Decimal? valorCBS;
        public Decimal? ValorCBS
        {
            get { return valorCBS; }
            set { valorCBS = value; }
        }

        private Decimal? cBS_Diferimento;
        public Decimal? CBS_Diferimento
        {
            get { return cBS_Diferimento; }
            set { cBS_Diferimento = value; }
        }

        private Decimal? cBS_Devolucao;
        public Decimal? CBS_Devolucao
        {
            get { return cBS_Devolucao; }
            set { cBS_Devolucao = value; }
        }

        /// <summary>
        /// The TribGov fields form a second rate-and-amount set for UF, Mun and CBS, stored next to
        /// the main set rather than replacing it.
        /// </summary>
        private Decimal? tribGov_AliqIBSUF;
        public Decimal? TribGov_AliqIBSUF
        {
            get { return tribGov_AliqIBSUF; }
            set { tribGov_AliqIBSUF = value; }
        }

        private Decimal? tribGov_ValorIBSUF;
        public Decimal? TribGov_ValorIBSUF
        {
            get { return tribGov_ValorIBSUF; }
            set { tribGov_ValorIBSUF = value; }
        }

        private Decimal? tribGov_AliqIBSMun;
        public Decimal? TribGov_AliqIBSMun
        {
            get { return tribGov_AliqIBSMun; }
            set { tribGov_AliqIBSMun = value; }
        }

        private Decimal? tribGov_ValorIBSMun;
        public Decimal? TribGov_ValorIBSMun
        {
            get { return tribGov_ValorIBSMun; }
            set { tribGov_ValorIBSMun = value; }
        }

        private Decimal? tribGov_AliqCBS;
        public Decimal? TribGov_AliqCBS
        {
            get { return tribGov_AliqCBS; }
            set { tribGov_AliqCBS = value; }
        }

        private Decimal? tribGov_ValorCBS;
        public Decimal? TribGov_ValorCBS
        {
            get { return tribGov_ValorCBS; }
            set { tribGov_ValorCBS = value; }
        }

        /// <summary>
        /// The Reg group carries its own code pair and effective rates, separate from CST and
        /// ClassificacaoTrib above, and either set may be null while the other is filled.
        /// </summary>
        private String cSTReg;
        public String CSTReg
        {
            get { return cSTReg; }
            set { cSTReg = value; }
        }

        private String classTribReg;
        public String ClassTribReg
        {
            get { return classTribReg; }
            set { classTribReg = value; }
        }

        private Decimal? aliqEfetUF;
        public Decimal? AliqEfetUF
        {
            get { return aliqEfetUF; }
            set { aliqEfetUF = value; }
        }

        private Decimal? valorUF;
        public Decimal? ValorUF
        {
            get { return valorUF; }
            set { valorUF = value; }
        }

        private Decimal? aliqEfetMun;
        public Decimal? AliqEfetMun
        {
            get { return aliqEfetMun; }
            set { aliqEfetMun = value; }
        }

        private Decimal? valorMun;
        public Decimal? ValorMun
        {
            get { return valorMun; }
            set { valorMun = value; }
        }

        private Decimal? aliqEfetCBS;
        public Decimal? AliqEfetCBS
        {
            get { return aliqEfetCBS; }
            set { aliqEfetCBS = value; }
        }

        private Decimal? valorCBSReg;
        public Decimal? ValorCBSReg
        {
            get { return valorCBSReg; }
            set { valorCBSReg = value; }
        }

        private Decimal? iBS_Estorno;
        public Decimal? IBS_Estorno
        {
            get { return iBS_Estorno; }
            set { iBS_Estorno = value; }
        }

        private Decimal? cBS_Estorno;
        public Decimal? CBS_Estorno
        {
            get { return cBS_Estorno; }
            set { cBS_Estorno = value; }
        }

        // Campos adicionais de Redução
        private Decimal? cbs_PercRed;
        /// <summary>
        /// Expression-bodied accessors behave the same as the block accessors above; each reduction
        /// percentage is nullable and is not applied to any base inside this class.
        /// </summary>
        public Decimal? CBS_PercRed { get => cbs_PercRed; set => cbs_PercRed = value; }

        private Decimal? ibsUF_PercRed;
        public Decimal? IBSUF_PercRed { get => ibsUF_PercRed; set => ibsUF_PercRed = value; }

        private Decimal? ibsMun_PercRed;
        public Decimal? IBSMun_PercRed { get => ibsMun_PercRed; set => ibsMun_PercRed = value; }

        /// <summary>
        /// Audit auto-properties with no declared backing field; DataCadastro reads
        /// DateTime.MinValue until assigned.
        /// </summary>
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        #endregion
    }
}
