/*
 * This sealed holder has no logic. It pairs a 64-bit PessoaPagadoraID and NomePagador with two
 * company counts. Nothing keeps QuantidadeEmpresasAtivas at or below QuantidadeEmpresas.
 */
using System;
using System.Data.Common;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public sealed class PagadorSemEmpresa
    {
        public Int64 PessoaPagadoraID { get; set; }

        public string NomePagador { get; set; }

        public int QuantidadeEmpresas { get; set; }

        public int QuantidadeEmpresasAtivas { get; set; }
    }
}
