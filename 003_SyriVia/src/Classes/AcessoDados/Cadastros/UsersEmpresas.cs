/*
 * One row that links a user id to a company id, with an active flag, a principal-company flag, a
 * registration date, and NomeFantasia, RazaoSocial and CNPJ strings. All fields are plain get/set
 * pairs, and nothing here checks one value against another.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class UsersEmpresas
    {
        private int userEmpresaID;
        private int userID;
        private int empresaID;
        private bool ativo;
        private DateTime dataCadastro;
        /// <summary>
        /// These three strings are stored on the row object itself; nothing here reads them from
        /// EmpresaID.
        /// </summary>
        private string nomeFantasia;
        private string razaoSocial;
        private string cNPJ;
        private bool empresaPrincipal;

        public int UserEmpresaID
        {
            get { return userEmpresaID; }
            set { userEmpresaID = value; }
        }

        public int UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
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

        public string NomeFantasia
        {
            get { return nomeFantasia; }
            set { nomeFantasia = value; }
        }

        public string RazaoSocial
        {
            get { return razaoSocial; }
            set { razaoSocial = value; }
        }

        public string CNPJ
        {
            get { return cNPJ; }
            set { cNPJ = value; }
        }

        public bool EmpresaPrincipal
        {
            get { return empresaPrincipal; }
            set { empresaPrincipal = value; }
        }
    }
}
