/*
 * Holds one log entry as a mutable record whose properties each read and write a private backing
 * field with no checks, so null strings and default dates or GUIDs pass through exactly as set. An
 * entry names a company, a table and an ID within it, a creating user, a screen and an IP string.
 */
using System;

namespace SyriVia.Classes.AcessoDados
{
    public class Logs
    {
        private long logID;

        public long LogID
        {
            get { return logID; }
            set { logID = value; }
        }

        private long empresaID;

        public long EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }


        private string tabela;

        public string Tabela
        {
            get { return tabela; }
            set { tabela = value; }
        }

        /// <summary>
        /// IDTabela is a long kept next to the Tabela string, so the pair only has meaning
        /// together; nothing here checks either value.
        /// </summary>
        private long iDTabela;

        public long IDTabela
        {
            get { return iDTabela; }
            set { iDTabela = value; }
        }

        private string log;

        public string Log
        {
            get { return log; }
            set { log = value; }
        }

        private int cadastroID;

        public int CadastroID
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

        private Guid guid;

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        private string tela;

        public string Tela
        {
            get { return tela; }
            set { tela = value; }
        }

        private string iP;

        public string IP
        {
            get { return iP; }
            set { iP = value; }
        }
    }
}
