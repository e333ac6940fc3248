/*
 * Stores one file-processing entry for a company: two text parts, Master and Detalhe, completion
 * and success flags, an error text, and creation data. Every member is a plain property over a
 * private field. Only GeradoEm and GeradoPor are derived, one by formatting the creation date and
 * the other by echoing Cadastro.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_Files
    {
        private Int64 iD;
        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        private Int32 empresaID;
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        private string master;
        public string Master
        {
            get { return master; }
            set { master = value; }
        }

        private string detalhe;
        public string Detalhe
        {
            get { return detalhe; }
            set { detalhe = value; }
        }

        /// <summary>
        /// Concluido and Sucesso are nullable, so each can be true, false or null. They are set
        /// independently of each other and of Erro.
        /// </summary>
        private bool? concluido;
        public bool? Concluido
        {
            get { return concluido; }
            set { concluido = value; }
        }

        private bool? sucesso;
        public bool? Sucesso
        {
            get { return sucesso; }
            set { sucesso = value; }
        }

        private string erro;
        public string Erro
        {
            get { return erro; }
            set { erro = value; }
        }

        private string cadastro;
        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        private Int32 cadastroID;
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Separators follow the current culture. An unset DataCadastro prints as 01/01/0001
        /// 00:00:00.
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
