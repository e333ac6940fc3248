/*
 * Four plain data shapes for a grouped payer. The summary describes the paying person and counts
 * its grouped companies. One company row per grouped company holds its plan, the QuantNF and
 * ValorNF pairs, the API value and the plan total. The remaining two shapes hold per-member
 * visibility switches and NFS-e issuing options.
 */
namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class GroupedPayerMemberVisibilityData
    {
        /// <summary>
        /// Both switches default to true on creation, so a member shows payments and messages
        /// unless set otherwise; GroupedPayerCompanyData repeats the same defaults.
        /// </summary>
        public bool MostrarPagamentos { get; set; } = true;
        public bool MostrarMensagens { get; set; } = true;
    }

    public class GroupedPayerSummaryData
    {
        public long PessoaPagadoraID { get; set; }
        public int? EmpresaID { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Documento { get; set; }
        public string IE { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public int QuantidadeEmpresas { get; set; }
        /// <summary>
        /// The grouped company IDs come as one string rather than a list, next to the numeric
        /// QuantidadeEmpresas.
        /// </summary>
        public string EmpresaIDsAgrupadas { get; set; }
        public bool PossuiEmpresaVinculada { get; set; }
    }

    public class GroupedPayerCompanyData
    {
        public long PessoaID { get; set; }
        public int EmpresaID { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Documento { get; set; }
        public string IE { get; set; }
        public string PlanoDescricao { get; set; }
        public int QuantNF62 { get; set; }
        public decimal ValorNF62 { get; set; }
        public int QuantNF55 { get; set; }
        public decimal ValorNF55 { get; set; }
        public string ApiDescricao { get; set; }
        public decimal ValorApi { get; set; }
        public int QtdeAgrupados { get; set; }
        public decimal ValorTotalPlano { get; set; }
        public bool MostrarPagamentos { get; set; } = true;
        public bool MostrarMensagens { get; set; } = true;
    }

    public class GroupedPayerNfseData
    {
        public bool EmitirNFSe { get; set; }
        public decimal NFSeDescontoISS { get; set; }
        /// <summary>
        /// Nullable, so a missing value is possible here, while Agrupar.NovoGrupo takes a
        /// non-nullable char defaulting to 'A'.
        /// </summary>
        public char? NFSeTipoRecolhimento { get; set; }
    }
}
