using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    /// <summary>
    /// One PIS or COFINS row per item. Tipo tells the two apart, so the same NFItenID can appear
    /// twice, once for each type.
    /// </summary>
    public class NFModelo62_itens_PIS_COFINS
    {
        private Int64 iD;
        /// <summary>
        /// Chave automatica - Incremental
        /// </summary>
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

        private String tipo;

        /// <summary>
        /// Tipos: PIS ou COFINS
        /// </summary>
        public String Tipo
        {
            get { return tipo; }
            set
            {
                // Normaliza para o uso padronizado no sistema
                tipo = (value ?? string.Empty).Trim().ToUpperInvariant();
            }
        }

        private String cST;
        /// <summary>
        /// Codigo de Situação Tributária 
        /// </summary>
        public String CST
        {
            get { return cST; }
            set { cST = value; }
        }

        private Decimal aliquota;
        /// <summary>
        /// Aliquota quando CST for 01 ou 02
        /// </summary>
        public Decimal Aliquota
        {
            get { return aliquota; }
            set { aliquota = value; }
        }

        /// <summary>
        /// When the value is left unset, BaseCalculo and Valor stay at decimal zero, not null, so
        /// zero cannot be told apart from "not recorded".
        /// </summary>
        private Decimal baseCalculo;
        /// <summary>
        /// Base de calculo e valor serão gravado quando CST form diferente de 49
        /// </summary>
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

        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
