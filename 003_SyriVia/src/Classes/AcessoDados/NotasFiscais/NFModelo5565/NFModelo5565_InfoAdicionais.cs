/*
 * Holds one free-text entry for a note, split into the strings Tipo, Campo and Texto and linked
 * through NotaFiscalID. Each value is a private field behind a plain get/set property with no
 * validation. GeradoEm and GeradoPor build display values from the creation fields on each read.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_InfoAdicionais
    {
        private long id;
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// Three independent strings. The class does not require Campo and Texto to be set together
        /// or limit which Tipo values are allowed.
        /// </summary>
        private string tipo, campo, texto;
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
        public string Tipo
        {
            get
            {
                return tipo;
            }
            set
            {
                tipo = value;
            }
        }
        public string Campo
        {
            get
            {
                return campo;
            }
            set
            {
                campo = value;
            }
        }
        public string Texto
        {
            get
            {
                return texto;
            }
            set
            {
                texto = value;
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
        /// Formats DataCadastro with a fixed day/month/year time pattern whose separators follow
        /// the current culture.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Returns Cadastro; it has no storage of its own.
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
