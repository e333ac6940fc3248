/*
 * Holds the totals of one note, keyed by NotaFiscalID, with one property per amount covering ICMS,
 * retentions, FCP, FUST, FUNTTEL, ISSQN, the UF split, insurance, discount, PIS, COFINS and the
 * note total. No property is computed from another, so whoever fills the record sets each amount,
 * including Total_NF. Most values are non-nullable decimals that start at 0, so an amount left
 * unset cannot be told apart from a real zero. The last three are auto-properties for the record's
 * GUID and creation data.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Totais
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

        /// <summary>
        /// The ICMS base and value are stored separately; Valor_ICMS is not derived from the base
        /// here.
        /// </summary>
        private decimal baseCalculo_ICMS;
        public decimal BaseCalculo_ICMS
        {
            get { return baseCalculo_ICMS; }
            set { baseCalculo_ICMS = value; }
        }

        private decimal valor_ICMS;
        public decimal Valor_ICMS
        {
            get { return valor_ICMS; }
            set { valor_ICMS = value; }
        }

        private decimal iCMS_Deson;
        public decimal ICMS_Deson
        {
            get { return iCMS_Deson; }
            set { iCMS_Deson = value; }
        }

        private decimal total_Prod_Serv;
        public decimal Total_Prod_Serv
        {
            get { return total_Prod_Serv; }
            set { total_Prod_Serv = value; }
        }

        /// <summary>
        /// The retention amounts are separate fields: CSLL and IRRF here, and PIS and COFINS
        /// further down. Base_IRRF_Retencao does not feed IRRF_Retencao in this class.
        /// </summary>
        private decimal cSLL_Retencao;
        public decimal CSLL_Retencao
        {
            get { return cSLL_Retencao; }
            set { cSLL_Retencao = value; }
        }

        private decimal base_IRRF_Retencao;
        public decimal Base_IRRF_Retencao
        {
            get { return base_IRRF_Retencao; }
            set { base_IRRF_Retencao = value; }
        }

        private decimal iRRF_Retencao;
        public decimal IRRF_Retencao
        {
            get { return iRRF_Retencao; }
            set { iRRF_Retencao = value; }
        }

        private decimal valor_FCP;
        public decimal Valor_FCP
        {
            get { return valor_FCP; }
            set { valor_FCP = value; }
        }

        private decimal valor_FCP_Ret;
        public decimal Valor_FCP_Ret
        {
            get { return valor_FCP_Ret; }
            set { valor_FCP_Ret = value; }
        }

        private decimal valor_FUST;
        public decimal Valor_FUST
        {
            get { return valor_FUST; }
            set { valor_FUST = value; }
        }

        private decimal valor_FUNTTEL;
        public decimal Valor_FUNTTEL
        {
            get { return valor_FUNTTEL; }
            set { valor_FUNTTEL = value; }
        }

        /// <summary>
        /// The ISSQN fields spread through the class (discounts, retained amount, value, PIS,
        /// COFINS, deduction, other, base) are independent. Nothing here relates Base_Calculo_ISSQN
        /// to Valor_ISSQN.
        /// </summary>
        private decimal descincond_ISSQN;
        public decimal Descincond_ISSQN
        {
            get { return descincond_ISSQN; }
            set { descincond_ISSQN = value; }
        }

        private decimal desccond_ISSQN;
        public decimal Desccond_ISSQN
        {
            get { return desccond_ISSQN; }
            set { desccond_ISSQN = value; }
        }

        private decimal issret_ISSQN;
        public decimal Issret_ISSQN
        {
            get { return issret_ISSQN; }
            set { issret_ISSQN = value; }
        }

        /// <summary>
        /// The only string among the totals. Its content is neither validated nor parsed here.
        /// </summary>
        private string regtrib_ISSQN;
        public string Regtrib_ISSQN
        {
            get { return regtrib_ISSQN; }
            set { regtrib_ISSQN = value; }
        }

        private decimal pIS_Retencao;
        public decimal PIS_Retencao
        {
            get { return pIS_Retencao; }
            set { pIS_Retencao = value; }
        }

        private decimal cOFINS_Retencao;
        public decimal COFINS_Retencao
        {
            get { return cOFINS_Retencao; }
            set { cOFINS_Retencao = value; }
        }

        private decimal valor_ISSQN;
        public decimal Valor_ISSQN
        {
            get { return valor_ISSQN; }
            set { valor_ISSQN = value; }
        }

        private decimal pIS_ISSQN;
        public decimal PIS_ISSQN
        {
            get { return pIS_ISSQN; }
            set { pIS_ISSQN = value; }
        }

        private decimal cOFINS_ISSQN;
        public decimal COFINS_ISSQN
        {
            get { return cOFINS_ISSQN; }
            set { cOFINS_ISSQN = value; }
        }

        /// <summary>
        /// The only nullable member. Null is how a missing date is represented, while the decimals
        /// default to 0.
        /// </summary>
        private DateTime? data_Prestacao_ISSQN;
        public DateTime? Data_Prestacao_ISSQN
        {
            get { return data_Prestacao_ISSQN; }
            set { data_Prestacao_ISSQN = value; }
        }

        private decimal deducao_ISSQN;
        public decimal Deducao_ISSQN
        {
            get { return deducao_ISSQN; }
            set { deducao_ISSQN = value; }
        }

        private decimal outro_ISSQN;
        public decimal Outro_ISSQN
        {
            get { return outro_ISSQN; }
            set { outro_ISSQN = value; }
        }

        /// <summary>
        /// A stored aggregate; no getter sums the other tax fields into it.
        /// </summary>
        private decimal totTrib;
        public decimal TotTrib
        {
            get { return totTrib; }
            set { totTrib = value; }
        }

        /// <summary>
        /// The three TOT_ amounts are stored as given and are not added into Total_NF.
        /// </summary>
        private decimal tOT_Valor_ICMS_FCP_UF_Destino;
        public decimal TOT_Valor_ICMS_FCP_UF_Destino
        {
            get { return tOT_Valor_ICMS_FCP_UF_Destino; }
            set { tOT_Valor_ICMS_FCP_UF_Destino = value; }
        }

        private decimal tOT_Valor_ICMS_UF_Destino;
        public decimal TOT_Valor_ICMS_UF_Destino
        {
            get { return tOT_Valor_ICMS_UF_Destino; }
            set { tOT_Valor_ICMS_UF_Destino = value; }
        }

        private decimal tOT_Valor_ICMS_UF_Remetente;
        public decimal TOT_Valor_ICMS_UF_Remetente
        {
            get { return tOT_Valor_ICMS_UF_Remetente; }
            set { tOT_Valor_ICMS_UF_Remetente = value; }
        }

        private decimal total_Servico;
        public decimal Total_Servico
        {
            get { return total_Servico; }
            set { total_Servico = value; }
        }

        private decimal base_Calculo_ISSQN;
        public decimal Base_Calculo_ISSQN
        {
            get { return base_Calculo_ISSQN; }
            set { base_Calculo_ISSQN = value; }
        }

        private decimal seguro;
        public decimal Seguro
        {
            get { return seguro; }
            set { seguro = value; }
        }

        private decimal desconto;
        public decimal Desconto
        {
            get { return desconto; }
            set { desconto = value; }
        }

        private decimal pIS;
        public decimal PIS
        {
            get { return pIS; }
            set { pIS = value; }
        }

        private decimal cOFINS;
        public decimal COFINS
        {
            get { return cOFINS; }
            set { cOFINS = value; }
        }

        private decimal oUTRO;
        public decimal OUTRO
        {
            get { return oUTRO; }
            set { oUTRO = value; }
        }

        /// <summary>
        /// Total_NF is not computed from the other fields. For example, with Total_Prod_Serv 100
        /// and Desconto 10 it still reads 0 until it is set explicitly.
        /// </summary>
        private decimal total_NF;
        public decimal Total_NF
        {
            get { return total_NF; }
            set { total_NF = value; }
        }

        /// <summary>
        /// Auto-properties with no backing field. GUID is non-nullable and starts as Guid.Empty.
        /// </summary>
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }


    }
}
