/*
 * Holds the CNPJ, Contato, Email and TeleFone strings for one record linked by NotaFiscalID, each
 * read and written straight through its private field with no checks.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_ResponsavelTecnico
    {
        /// <summary>
        /// Unlike its sibling classes, this one keeps no Cadastro, CadastroID or DataCadastro, so
        /// it has no GeradoEm or GeradoPor.
        /// </summary>
        private Int64 iD;
        private Guid guid;
        private Int64 notaFiscalID;
        private string cNPJ;
        private string contato;
        private string email;
        private string teleFone;

        //-----------------------------------------------
        public Int64 ID { get => iD; set => iD = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public Int64 NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string CNPJ { get => cNPJ; set => cNPJ = value; }
        public string Contato { get => contato; set => contato = value; }
        public string Email { get => email; set => email = value; }
        public string TeleFone { get => teleFone; set => teleFone = value; }

    }
}
