/*
 * Holds one error entry for a note, linked by NotaFiscalID, with the error text and an optional
 * time, as plain private fields behind get/set properties. Nothing here enforces one entry per
 * NotaFiscalID. GeradoEm and GeradoPor are read-only views of the creation data.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Erros
    {
        private long id;
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// Nullable, unlike DataCadastro, so an entry can be stored without knowing when the error
        /// happened.
        /// </summary>
        private DateTime? dataErro;
        /// <summary>
        /// Free text; this class puts no limit on its length.
        /// </summary>
        private string erro;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        public long ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public Guid GUID
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }
        public long NotaFiscalID
        {
            get
            {
                return notaFiscalID;
            }
            set
            {
                notaFiscalID = value;
            }
        }
        public DateTime? DataErro
        {
            get
            {
                return dataErro;
            }
            set
            {
                dataErro = value;
            }
        }
        public string Erro
        {
            get
            {
                return erro;
            }
            set
            {
                erro = value;
            }
        }
        public string Cadastro
        {
            get
            {
                return cadastro;
            }
            set
            {
                cadastro = value;
            }
        }
        public int CadastroID
        {
            get
            {
                return cadastroID;
            }
            set
            {
                cadastroID = value;
            }
        }
        public DateTime DataCadastro
        {
            get
            {
                return dataCadastro;
            }
            set
            {
                dataCadastro = value;
            }
        }
        /// <summary>
        /// Formats DataCadastro with day, month, year and time. An unset DataCadastro prints
        /// DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Same value as Cadastro.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
    }
}
