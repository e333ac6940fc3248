using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Company row (table Empresas) as the DAO AcessoBanco.Cadastros.Empresas reads and writes it,
    /// with its plans and APIs and the texts built from them for prints, e-mails and NFS-e.
    /// </summary>
    public class Empresas
    {
        /// <summary>
        /// Business segment as stored in SeguimentoEmpresa; a missing segment is stored as Outros.
        /// </summary>
        public enum eSeguimentoEmpresa
        {
            Outros = 99
        }

        public int EmpresaID { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        /// <summary>"J" or "F" as stored, or the eTipoEmpresa name where a lookup converts it.</summary>
        public string TipoEmpresa { get; set; }
        public string CNPJ { get; set; }
        public string IE { get; set; }
        public string IM { get; set; }
        public string Site { get; set; }
        public string EmailContato { get; set; }
        public string Telefone { get; set; }
        public string Celular { get; set; }
        public string Fax { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int PaisID { get; set; }
        public string CodigoPais { get; set; }
        public string NomePais { get; set; }
        public int MunicipioID { get; set; }
        public string CodigoMunicipio { get; set; }
        public string NomeMunicipio { get; set; }
        public string Ibge { get; set; }
        public string UF { get; set; }
        public string CEP { get; set; }
        public int SistTributacao { get; set; }
        public int SeguimentoEmpresa { get; set; }
        public string SeguimentoOutro { get; set; }
        public bool TesteContato { get; set; }
        public string Sac { get; set; }
        public string CodFistel { get; set; }
        public string Skype { get; set; }
        public bool Cancelada { get; set; }
        public DateTime? CanceladaData { get; set; }
        public bool CanceladaEnvioEmail { get; set; }
        public string CanceladaSolicitante { get; set; }
        public string CanceladaUsuarioExecutor { get; set; }
        public string CanceladaMotivo { get; set; }
        public bool CanceladaClienteSafado { get; set; }
        public string Vendedor { get; set; }
        public bool NFSE { get; set; }
        public decimal NFSEDescontoISS { get; set; }
        public string NFSETipoRecolhimento { get; set; }
        public string SistemaProvedor { get; set; }
        public bool ContratoAssinado { get; set; }
        public DateTime CadastroData { get; set; }
        public string CadastroIP { get; set; }
        public string StatusCategory { get; set; }
        public string StatusDescription { get; set; }
        public List<EmpresasPlanos> Planos { get; set; }
        public List<EmpresasPlanosAPIs> APIs { get; set; }

        public string GeradoEm => CadastroData.ToString("dd/MM/yyyy HH:mm:ss");

        /// <summary>
        /// Example: "Rua A, Nº 10, Sala 2, Centro, Recife - PE, CEP:50000000"; the complement and
        /// its comma only when Complemento has text.
        /// </summary>
        public string LogradouroCompleto => Logradouro + ", Nº " + Numero + ", " + (!string.IsNullOrEmpty(Complemento) ? Complemento + ", " : "") + Bairro + ", " + NomeMunicipio + " - " + UF + ", CEP:" + CEP;

        /// <summary>Telefone and Celular, the filled ones, joined by " / ".</summary>
        public string Telefones => string.Join(" / ", new[] { Telefone, Celular }.Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>Description of the tax regime (SistemaTributacaoPolicy); "" for an unknown code.</summary>
        public string SistTributacao_Str => SyriVia.Classes.Funcoes.NotaFiscal.SistemaTributacaoPolicy.ObterDescricao(SistTributacao);

        public string TipoEmpresaStr => TipoEmpresa == "J" || TipoEmpresa == "Juridica" ? "Jurídica" : TipoEmpresa == "F" || TipoEmpresa == "Fisica" ? "Física" : TipoEmpresa;

        /// <summary>
        /// Monthly value of the company's plans plus its active APIs.
        /// </summary>
        public decimal VALORTOTALPLANO => (Planos ?? new List<EmpresasPlanos>()).Where(p => p != null).Sum(p => p.Valor)
            + (APIs ?? new List<EmpresasPlanosAPIs>()).Where(a => a != null && a.Ativo).Sum(a => a.Valor);

        /// <summary>The plans' descriptions, the filled ones, joined by ", ".</summary>
        public string PlanoDoCliente => string.Join(", ", (Planos ?? new List<EmpresasPlanos>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.DescricaoPlano)).Select(p => p.DescricaoPlano.Trim()));

        /// <summary>
        /// Service description of the monthly NFS-e, in the form of the grouped one
        /// ("SERVICO DE EMISSAO ... MAIS ... ."): the plans and the active APIs by name.
        /// </summary>
        public string PlanoDescricaoNFSe
        {
            get
            {
                var descricoes = (Planos ?? new List<EmpresasPlanos>()).Where(p => p != null).Select(p => p.DescricaoPlano)
                    .Concat((APIs ?? new List<EmpresasPlanosAPIs>()).Where(a => a != null && a.Ativo).Select(a => a.NomePlanoAPI))
                    .Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return descricoes.Count == 0
                    ? "SERVICO DE EMISSAO."
                    : "SERVICO DE EMISSAO " + string.Join(" MAIS ", descricoes).ToUpperInvariant() + ".";
            }
        }
    }
}
