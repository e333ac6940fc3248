/*
 * Holds one company's plan subscription as plain get/set state, plus read-only text forms for
 * display. GeradoEm and GeradoPor reuse the adhesion date and the registering user's name.
 * Valor_Str renders the value as Brazilian currency. No property validates or links fields, so
 * each value is exactly what the caller last assigned. The nested Planos type carries a separate,
 * flatter plan row with an active flag.
 */
using System;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class EmpresasPlanos
    {
        private int empresaPlanoID;
        private int empresaID;
        private int planoID;
        private string descricaoPlano;
        private string tipoPlano;
        private int quantidade;
        private decimal valor;
        private DateTime dataAdesao;
        private string cadastro;

        public int EmpresaPlanoID
        {
            get { return empresaPlanoID; }
            set { empresaPlanoID = value; }
        }

        public int EmpresaID 
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public int PlanoID
        {
            get { return planoID; }
            set { planoID = value; }
        }

        public string DescricaoPlano
        {
            get { return descricaoPlano; }
            set { descricaoPlano = value; }
        }

        public string TipoPlano
        {
            get { return tipoPlano; }
            set { tipoPlano = value; }
        }

        public int Quantidade
        {
            get { return quantidade; }
            set { quantidade = value; }
        }

        public decimal Valor
        {
            get { return valor; }
            set { valor = value; }
        }

        public DateTime DataAdesao
        {
            get { return dataAdesao; }
            set { dataAdesao = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// Reads dataAdesao rather than a separate generation timestamp, so changing DataAdesao
        /// changes this text. An unset date prints the DateTime default in the same pattern. The
        /// slash and colon in the pattern are the current culture's date and time separators.
        /// </summary>
        public string GeradoEm
        {
            get { return dataAdesao.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Returns the same string as Cadastro and has no setter of its own.
        /// </summary>
        public string GeradoPor
        {
            get { return cadastro; }
        }

        public string Nome { get; set; }
        public string DescricaoAPI { get; set; }

        public decimal ValorAPI { get; set; }

        public bool Inserting { get; set; }

        public bool Updating { get; set; }

        /// <summary>
        /// Builds a pt-BR culture on each read, so the output does not follow the thread culture.
        /// For example, a Valor of 1234.5 becomes R$ 1.234,50, with a dot for thousands and two
        /// decimals after a comma.
        /// </summary>
        public string Valor_Str
        {
            get { return Valor.ToString("C", new System.Globalization.CultureInfo("pt-BR")); }
        }

        public string Quantidade_Str
        {
            get { return Quantidade.ToString("C", new System.Globalization.CultureInfo("pt-BR")); }
        }

        #region "Classes internas"
        public class Planos
        {
            public int EmpresaPlanoID { get; set; }

            public int PlanoID { get; set; }

            public string Nome { get; set; }

            public string Descricao { get; set; }

            public string Tipo { get; set; }

            public bool Ativo { get; set; }
        }
        #endregion
    }
}
