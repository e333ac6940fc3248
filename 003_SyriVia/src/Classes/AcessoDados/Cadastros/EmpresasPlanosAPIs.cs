/*
 * Holds a company's API plan contract as mutable fields behind get/set properties: a value, an
 * active flag, a registration date and an optional GUID. GeradoEm turns the registration date into
 * display text. The nested PlanosAPIs type is a smaller row naming an API plan by ID, name and
 * description.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class EmpresasPlanosAPIs
    {
        private int empresaPlanoAPIID;
        private int empresaID;
        private int planoAPIID;
        private decimal valor;
        private bool ativo;
        private DateTime dataCadastro;
        /// <summary>
        /// Nullable, so a record not yet given a GUID holds null rather than Guid.Empty.
        /// </summary>
        private Guid? guid;

        public int EmpresaPlanoAPIID
        {
            get { return empresaPlanoAPIID; }
            set { empresaPlanoAPIID = value; }
        }

        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public int PlanoAPIID
        {
            get { return planoAPIID; }
            set { planoAPIID = value; }
        }

        public decimal Valor
        {
            get { return valor; }
            set { valor = value; }
        }

        public bool Ativo
        {
            get { return ativo; }
            set { ativo = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public string NomePlanoAPI { get; set; }
        public string DescricaoPlanoAPI { get; set; }

        /// <summary>
        /// Formats dataCadastro day first. An unset date prints the DateTime default, not an empty
        /// string.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        #region "Classes internas"
        public class PlanosAPIs
        {
            public int PlanoAPIID { get; set; }

            public string Nome { get; set; }

            public string Descricao { get; set; }
        }
        #endregion
    }
}
