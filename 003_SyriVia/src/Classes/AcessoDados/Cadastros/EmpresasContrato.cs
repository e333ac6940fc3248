/*
 * Holds one EmpresasContrato record as auto-properties with no logic. It carries the Aceito flag,
 * the Responsavel, CPF, IP and Navegador strings, and CadastroID, DataCadastro and Cadastro. GUID
 * is nullable and reads null until it is set.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class EmpresasContrato
    {
        public int EmpresaContratoID { get; set; }

        public Guid? GUID { get; set; }

        public int EmpresaID { get; set; }

        public bool Aceito { get; set; }

        public String Responsavel { get; set; }

        public string CPF { get; set; }

        public string IP { get; set; }

        public string Navegador { get; set; }

        public Int32 CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }
    }
}
