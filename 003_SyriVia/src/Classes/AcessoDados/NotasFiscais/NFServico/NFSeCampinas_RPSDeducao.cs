/*
 * A mutable record of one deduction tied to a parent by NFSeCampinas_RPSRemessaID. It holds two
 * free-text deduction fields, a reference CPF/CNPJ and invoice number, a reference total, a
 * percentage and an amount to deduct, and audit fields shown through GeradoEm and GeradoPor.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFServico
{
    public class NFSeCampinas_RPSDeducao
    {
        private long nFSeCampinas_RPSDeducaoID;
        private Guid guid;
        private long nFSeCampinas_RPSRemessaID;
        private string deducaoPor;
        /// <summary>
        /// DeducaoPor and TipoDeducao are free strings; no member limits them to a set of values.
        /// </summary>
        private string tipoDeducao;
        private string cPFCNPJReferencia;
        /// <summary>
        /// An int, so a reference number above int.MaxValue cannot be held.
        /// </summary>
        private int numeroNFReferencia;
        private decimal valorTotalReferencia;
        /// <summary>
        /// PercentualDeduzir and ValorDeduzir are both stored as given. This class computes neither
        /// from the other or from ValorTotalReferencia, so whoever fills the object sets both.
        /// </summary>
        private decimal percentualDeduzir;
        private decimal valorDeduzir;
        /// <summary>
        /// Only dataCadastro and cadastro are kept for audit; unlike the other records there is no
        /// CadastroID.
        /// </summary>
        private DateTime dataCadastro;
        private string cadastro;
        public long NFSeCampinas_RPSDeducaoID
        {
            get { return nFSeCampinas_RPSDeducaoID; }
            set { nFSeCampinas_RPSDeducaoID = value; }
        }

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }

        public string DeducaoPor
        {
            get { return deducaoPor; }
            set { deducaoPor = value; }
        }

        public string TipoDeducao
        {
            get { return tipoDeducao; }
            set { tipoDeducao = value; }
        }

        public string CPFCNPJReferencia
        {
            get { return cPFCNPJReferencia; }
            set { cPFCNPJReferencia = value; }
        }

        public int NumeroNFReferencia
        {
            get { return numeroNFReferencia; }
            set { numeroNFReferencia = value; }
        }

        public decimal ValorTotalReferencia
        {
            get { return valorTotalReferencia; }
            set { valorTotalReferencia = value; }
        }

        public decimal PercentualDeduzir
        {
            get { return percentualDeduzir; }
            set { percentualDeduzir = value; }
        }

        public decimal ValorDeduzir
        {
            get { return valorDeduzir; }
            set { valorDeduzir = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// Formats day-first with a 24-hour clock using the current culture's separators; an unset
        /// DataCadastro prints DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
    }
}
