/*
 * Holds the data of one boleto return as a mutable object: the company, a description, the bank
 * account, and creation, modification and cancellation audit fields. Each property reads and
 * writes its own private field with no checks.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Financeiro
{
    public class BoletosRetorno
    {
        private Int64 retornoID;
        private Int32 empresaID;
        private String descricao;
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
        /// Int64 here, but Boletos.RetornoID is Nullable Int32, so storing this id on a boleto
        /// needs an explicit conversion.
        /// </summary>
        public Int64 RetornoID
        {
            get { return retornoID; }
            set { retornoID = value; }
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
        /// <summary>
        /// Plain Int32, so an unset return reads 0 instead of null.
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
