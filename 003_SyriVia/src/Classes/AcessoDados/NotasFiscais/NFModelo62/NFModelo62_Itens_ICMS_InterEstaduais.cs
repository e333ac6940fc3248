/*
 * Holds one item's interstate ICMS split as plain data: each property only stores what the caller
 * sets, with no computation between base, rate and amounts. Int64 keys link the row to an item and
 * a note, and CodigoUFDestino holds the destination state as an int. Destination values, the
 * sender value and destination FCP values sit side by side with a benefit code and audit fields.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Itens_ICMS_InterEstaduais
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

        private String tipo;

        public String Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        /// <summary>
        /// Plain int with no range check; it reads 0 until assigned.
        /// </summary>
        private int codigoUFDestino;

        public int CodigoUFDestino
        {
            get { return codigoUFDestino; }
            set { codigoUFDestino = value; }
        }

        /// <summary>
        /// Base, rate and amounts for destination and sender are all non-nullable and independent;
        /// nothing here makes ValorICMSUFDestino follow from the base and rate.
        /// </summary>
        private Decimal baseCalculoICMSUFDestino;

        public Decimal BaseCalculoICMSUFDestino
        {
            get { return baseCalculoICMSUFDestino; }
            set { baseCalculoICMSUFDestino = value; }
        }

        private Decimal aliquotaICMSUFDestino;

        public Decimal AliquotaICMSUFDestino
        {
            get { return aliquotaICMSUFDestino; }
            set { aliquotaICMSUFDestino = value; }
        }

        private Decimal valorICMSUFDestino;

        public Decimal ValorICMSUFDestino
        {
            get { return valorICMSUFDestino; }
            set { valorICMSUFDestino = value; }
        }

        private Decimal valorICMSUFRemetente;

        public Decimal ValorICMSUFRemetente
        {
            get { return valorICMSUFRemetente; }
            set { valorICMSUFRemetente = value; }
        }


        private Decimal percICMSFCPUFDestino;

        public Decimal PercICMSFCPUFDestino
        {
            get { return percICMSFCPUFDestino; }
            set { percICMSFCPUFDestino = value; }
        }

        private Decimal valorFCPUFDestino;

        public Decimal ValorFCPUFDestino
        {
            get { return valorFCPUFDestino; }
            set { valorFCPUFDestino = value; }
        }

        private String codigoBeneficioFiscalUFDest;
        /// <summary>
        /// Código de benefício fiscal na UF aplicado ao destinatário.
        /// Preenchimento:
        /// - XML de Saida (Venda)
        /// - XML de Entrada (Compra - Apenas para Entender a composição do Estoque)
        /// </summary>
        public String CodigoBeneficioFiscalUFDest
        {
            get { return codigoBeneficioFiscalUFDest; }
            set { codigoBeneficioFiscalUFDest = value; }
        }

        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        #endregion
    }
}
