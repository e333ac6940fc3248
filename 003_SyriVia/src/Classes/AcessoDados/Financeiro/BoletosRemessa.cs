/*
 * Holds the data of one boleto remittance as a mutable object: the company, a description, the
 * bank account it belongs to, a file sequence number, and audit fields for creation, modification,
 * finalization and cancellation. Each property reads and writes its own private field with no
 * checks.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Financeiro
{
    public class BoletosRemessa
    {
        private Int64 remessaID;
        private Int32 empresaID;
        private String descricao;
        /// <summary>
        /// Finalizado, FinalizadoID and DataFinalizado are independent fields. Marking the
        /// remittance finalized does not record who finalized it or when.
        /// </summary>
        private Boolean finalizado;
        private Nullable<Int32> finalizadoID;
        private Nullable<DateTime> dataFinalizado;
        /// <summary>
        /// Nullable, so a remittance can exist before any file sequence number is assigned.
        /// </summary>
        private Nullable<Int32> sequenciaArquivo;
        private Int32 contaBancariaID;
        private Int32 cadastroID;
        private DateTime dataCadastro;
        private Nullable<Int32> modificaID;
        private Nullable<DateTime> dataModifica;
        private Boolean cancelado;
        private Nullable<Int32> canceladoID;
        private Nullable<DateTime> dataCancelado;
        private Nullable<Guid> guid;

        /// <summary>
        /// Int64 here, but Boletos.RemessaID is Nullable Int32, so linking a boleto needs an
        /// explicit narrowing conversion.
        /// </summary>
        public Int64 RemessaID
        {
            get { return remessaID; }
            set { remessaID = value; }
        }
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }
        public String Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }
        public Boolean Finalizado
        {
            get { return finalizado; }
            set { finalizado = value; }
        }
        public Nullable<Int32> FinalizadoID
        {
            get { return finalizadoID; }
            set { finalizadoID = value; }
        }
        public Nullable<DateTime> DataFinalizado
        {
            get { return dataFinalizado; }
            set { dataFinalizado = value; }
        }
        public Nullable<Int32> SequenciaArquivo
        {
            get { return sequenciaArquivo; }
            set { sequenciaArquivo = value; }
        }
        /// <summary>
        /// Required here (plain Int32, default 0), while Boletos.ContaBancariaID is nullable.
        /// </summary>
        public Int32 ContaBancariaID
        {
            get { return contaBancariaID; }
            set { contaBancariaID = value; }
        }
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        public Nullable<Int32> ModificaID
        {
            get { return modificaID; }
            set { modificaID = value; }
        }
        public Nullable<DateTime> DataModifica
        {
            get { return dataModifica; }
            set { dataModifica = value; }
        }
        public Boolean Cancelado
        {
            get { return cancelado; }
            set { cancelado = value; }
        }
        public Nullable<Int32> CanceladoID
        {
            get { return canceladoID; }
            set { canceladoID = value; }
        }
        public Nullable<DateTime> DataCancelado
        {
            get { return dataCancelado; }
            set { dataCancelado = value; }
        }
        public Nullable<Guid> GUID
        {
            get { return guid; }
            set { guid = value; }
        }
    }
}
