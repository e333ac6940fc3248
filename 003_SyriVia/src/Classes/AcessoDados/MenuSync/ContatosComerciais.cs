/*
 * Carries one sales contact row as auto-properties with no logic: contact details, the responsible
 * seller, origins, partner, plan and value, status flags and the latest attendance text and time.
 * Nullable members such as DataProximoRetorno, Valor, ContatoID, PessoaID and EmpresaID may be
 * absent. The non-nullable dates and numbers read as DateTime.MinValue or zero when unset.
 */
using System;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class ContatosComerciais
    {
        public long ContatoComercialID { get; set; }
        public Guid? GUID { get; set; }
        public DateTime DataPrimeiraEntrada { get; set; }
        public DateTime? DataProximoRetorno { get; set; }
        public string VendedorResponsavel { get; set; }
        public string VendedorResponsavelNome { get; set; }
        public string Cliente { get; set; }
        public string Telefone { get; set; }
        public string CNPJCPF { get; set; }
        public string Email { get; set; }
        public string CidadeUF { get; set; }
        public string OrigemInicial { get; set; }
        public string UltimaOrigem { get; set; }
        public string Parceiro { get; set; }
        public string Plano { get; set; }
        public decimal? Valor { get; set; }
        public int StatusComercial { get; set; }
        public bool Pago { get; set; }
        public bool Treinamento { get; set; }
        public string ObservacaoAtual { get; set; }
        public int? ContatoID { get; set; }
        public long? PessoaID { get; set; }
        public int? EmpresaID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime? DataAtualizacao { get; set; }
        public string UltimoAtendimentoTexto { get; set; }
        public DateTime? UltimoAtendimentoEm { get; set; }
        /// <summary>
        /// These two GUIDs are strings, unlike the Guid? GUID of the row itself, so they hold
        /// whatever text form they are given.
        /// </summary>
        public string PessoaGUID { get; set; }
        public string EmpresaGUID { get; set; }
    }
}
