/*
 * Holds one record tied to a person through PessoaID, with Bandeira, last four digits, holder name
 * and CPF, Validade as text, an Ativo flag and audit fields whose nullable modification pair stays
 * null until assigned.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class PessoasCC
    {
        public int PessoaCCID { get; set; }
        public long PessoaID { get; set; }
        public string Bandeira { get; set; }
        public string Ultimos4 { get; set; }
        public string NomeTitular { get; set; }
        public string CPFTitular { get; set; }
        public string Validade { get; set; }

        public bool Ativo { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public int? ModificaID { get; set; }
        public DateTime? DataModifica { get; set; }
    }
}
