/*
 * Holds one item's ICMS figures as a plain data record with no logic. Each property only reads or
 * writes its backing field, so rates, bases and amounts are never derived from one another here.
 * The row links to an item and a note through Int64 keys and classifies the tax through the
 * eTributacaoICMS enum. It then carries the main base, rate and amount, the FCP, FCP_Ret, Deson,
 * deferral, base-reduction and credit figures, a benefit code and audit fields. Every money and
 * rate value is a non-nullable decimal, so a field never filled reads 0, just like a real zero.
 */
using SyriVia.Enuns;
using System;


namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Itens_ICMS
    {
        #region CAMPOS

        private Int64 iD;

        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        private Int64 nFItenID;

        public Int64 NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }

        private Int64 notaFiscalID;

        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        /// <summary>
        /// Tipo is a free string with no normalization, so comparisons against it are case- and
        /// whitespace-sensitive unless the caller normalizes first.
        /// </summary>
        private String tipo;

        public String Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        /// <summary>
        /// Enum-typed CST holds default(eTributacaoICMS), the value 0, until assigned; an integer
        /// cast into it is not checked against the defined members.
        /// </summary>
        private eTributacaoICMS cST;

        public eTributacaoICMS CST
        {
            get { return cST; }
            set { cST = value; }
        }

        /// <summary>
        /// Aliquota, BaseCalculo and Valor are independent fields, and setting a rate here does not
        /// recompute Valor.
        /// </summary>
        private Decimal aliquota;

        public Decimal Aliquota
        {
            get { return aliquota; }
            set { aliquota = value; }
        }

        private Decimal aliquota_FCP;

        public Decimal Aliquota_FCP
        {
            get { return aliquota_FCP; }
            set { aliquota_FCP = value; }
        }

        private Decimal valor_FCP;

        public Decimal Valor_FCP
        {
            get { return valor_FCP; }
            set { valor_FCP = value; }
        }

        private Decimal base_FCP_Ret;

        /// <summary>
        /// Base de cálculo do FCP retido anteriormente
        /// </summary>
        public Decimal Base_FCP_Ret
        {
            get { return base_FCP_Ret; }
            set { base_FCP_Ret = value; }
        }

        private Decimal aliquota_FCP_Ret;

        /// <summary>
        /// Percentual do FCP retido anteriormente
        /// </summary>
        public Decimal Aliquota_FCP_Ret
        {
            get { return aliquota_FCP_Ret; }
            set { aliquota_FCP_Ret = value; }
        }

        private Decimal valor_FCP_Ret;

        /// <summary>
        /// Valor do ICMS FCP retido anteriormente
        /// </summary>
        public Decimal Valor_FCP_Ret
        {
            get { return valor_FCP_Ret; }
            set { valor_FCP_Ret = value; }
        }


        /// <summary>
        /// The ICMSDeson amount and the MotivoDeson text are stored separately; nothing ties a
        /// non-zero amount to a reason being present.
        /// </summary>
        private Decimal iCMSDeson;

        public Decimal ICMSDeson
        {
            get { return iCMSDeson; }
            set { iCMSDeson = value; }
        }

        private String motivoDeson;

        public String MotivoDeson
        {
            get { return motivoDeson; }
            set { motivoDeson = value; }
        }

        /// <summary>
        /// ValorICMSOperacao, PercentualDiferimento and ValoICMSDiferido are three separate values,
        /// and none is derived from the others in this class.
        /// </summary>
        private Decimal valorICMSOperacao;

        public Decimal ValorICMSOperacao
        {
            get { return valorICMSOperacao; }
            set { valorICMSOperacao = value; }
        }

        private Decimal percentualDiferimento;

        public Decimal PercentualDiferimento
        {
            get { return percentualDiferimento; }
            set { percentualDiferimento = value; }
        }

        private Decimal valoICMSDiferido;

        public Decimal ValoICMSDiferido
        {
            get { return valoICMSDiferido; }
            set { valoICMSDiferido = value; }
        }


        private Decimal base_FCP;

        /// <summary>
        /// Valor da base de cálculo do FCP
        /// </summary>
        public Decimal Base_FCP
        {
            get { return base_FCP; }
            set { base_FCP = value; }
        }

        /// <summary>
        /// ReducaoBaseCalculo and PercReducaoBase are two distinct fields; nothing here keeps them
        /// in step or applies either to BaseCalculo.
        /// </summary>
        private Decimal reducaoBaseCalculo;

        public Decimal ReducaoBaseCalculo
        {
            get { return reducaoBaseCalculo; }
            set { reducaoBaseCalculo = value; }
        }

        private Decimal baseCalculo;

        public Decimal BaseCalculo
        {
            get { return baseCalculo; }
            set { baseCalculo = value; }
        }

        private Decimal valor;

        public Decimal Valor
        {
            get { return valor; }
            set { valor = value; }
        }

        private Decimal percReducaoBase;

        public Decimal PercReducaoBase
        {
            get { return percReducaoBase; }
            set { percReducaoBase = value; }
        }

        /// <summary>
        /// Credit rate and credit value are stored as given, and the class does not multiply one
        /// into the other.
        /// </summary>
        private Decimal aliquotaCreditoSimplesNacional;

        public Decimal AliquotaCreditoSimplesNacional
        {
            get { return aliquotaCreditoSimplesNacional; }
            set { aliquotaCreditoSimplesNacional = value; }
        }

        private Decimal valorCreditoSimplesNacional;

        public Decimal ValorCreditoSimplesNacional
        {
            get { return valorCreditoSimplesNacional; }
            set { valorCreditoSimplesNacional = value; }
        }

        private String codBeneficioFiscal;
        /// <summary>
        /// Código de benefício fiscal na UF aplicado ao item do ICMS
        /// Preenchimento:
        /// - XML de Saida (Venda)
        /// - XML de Entrada (Compra - Apenas para Entender a composição do Estoque)
        /// </summary>
        public String CodBeneficioFiscal
        {
            get { return codBeneficioFiscal; }
            set { codBeneficioFiscal = value; }
        }

        /// <summary>
        /// Audit auto-properties; DataCadastro reads DateTime.MinValue until assigned.
        /// </summary>
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }

        #endregion


    }
}
