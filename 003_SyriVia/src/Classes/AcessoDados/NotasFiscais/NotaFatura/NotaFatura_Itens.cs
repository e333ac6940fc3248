/*
 * One line of a nota fatura: description, quantity, unit value, line total, audit fields, two
 * state flags and display strings. Every value is stored as given. ValorTotal is not computed from
 * Quantidade and ValorUnit, so a line of 2 at 10.50 shows 21.00 only if the caller sets ValorTotal
 * to 21.00.
 */
using System;
using System.Globalization;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura
{
    public class NotaFatura_Itens
    {
        private long notaFaturaItemID;
        private Guid? guid;
        /// <summary>
        /// The parent invoice's id, matching the long NotaFatura.NotaFaturaID.
        /// </summary>
        private long notaFaturaID;
        private string descricao;
        private decimal quantidade;
        private decimal valorUnit;
        private decimal valorTotal;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        public long NotaFaturaItemID
        {
            get { return notaFaturaItemID; }
            set { notaFaturaItemID = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public long NotaFaturaID
        {
            get { return notaFaturaID; }
            set { notaFaturaID = value; }
        }

        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        public decimal Quantidade
        {
            get { return quantidade; }
            set { quantidade = value; }
        }

        public decimal ValorUnit
        {
            get { return valorUnit; }
            set { valorUnit = value; }
        }

        public decimal ValorTotal
        {
            get { return valorTotal; }
            set { valorTotal = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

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

        /// <summary>
        /// Independent flags that no member here reads; both may be true, or both false, at once.
        /// </summary>
        public bool Inserting { get; set; }
        public bool Updating { get; set; }


        public string Quantidade_Str
        {
            // "F2" always gives two decimals with the current culture's decimal separator, so 1.5
            // shows as 1.50 or 1,50 depending on that culture.
            get { return quantidade.ToString("F2"); }
        }

        public string ValorUnit_Str
        {
            // The same pt-BR currency format as NotaFatura.Total_Str, with a new CultureInfo per
            // read; 10.5 shows as R$ 10,50.
            get { return valorUnit.ToString("C", new CultureInfo("pt-BR")); }
        }

        public string ValorTotal_Str
        {
            get { return valorTotal.ToString("C", new CultureInfo("pt-BR")); }
        }
    }
}
