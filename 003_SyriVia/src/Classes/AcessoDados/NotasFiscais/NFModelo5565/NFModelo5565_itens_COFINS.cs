/*
 * Holds one COFINS entry for an item, with its own ID and GUID plus NFItenID and NotaFiscalID
 * linking it to an item and a note. It keeps two rate members, Aliquota and AliquotaReais, beside
 * BaseCalculo and Quantidade, and derives Valor from neither pair. GeradoEm and GeradoPor are
 * read-only views of DataCadastro and Cadastro.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_COFINS
    {
        public long ID
        {
            get { return id; }
            set { id = value; }
        }
        private long id;

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        private Guid guid;

        public long NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }
        private long nFItenID;

        public long NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }
        private long notaFiscalID;

        public string Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }
        private string tipo;

        /// <summary>
        /// An int, so a code written with a leading zero is held as its number.
        /// </summary>
        public int CST
        {
            get { return cST; }
            set { cST = value; }
        }
        private int cST;

        public decimal BaseCalculo
        {
            get { return baseCalculo; }
            set { baseCalculo = value; }
        }
        private decimal baseCalculo;

        public decimal Quantidade
        {
            get { return quantidade; }
            set { quantidade = value; }
        }
        private decimal quantidade;

        public decimal Aliquota
        {
            get { return aliquota; }
            set { aliquota = value; }
        }
        private decimal aliquota;

        public decimal AliquotaReais
        {
            get { return aliquotaReais; }
            set { aliquotaReais = value; }
        }
        private decimal aliquotaReais;

        /// <summary>
        /// With BaseCalculo 200 and Aliquota 3, Valor still reads 0 until set; nothing multiplies
        /// either pair here.
        /// </summary>
        public decimal Valor
        {
            get { return valor; }
            set { valor = value; }
        }
        private decimal valor;

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        private string cadastro;

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        private int cadastroID;

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        private DateTime dataCadastro;

        /// <summary>
        /// Formats DataCadastro as day/month/year and 24-hour time, with '/' and ':' taken from the
        /// current culture's separators.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return cadastro; }
        }
    }
}
