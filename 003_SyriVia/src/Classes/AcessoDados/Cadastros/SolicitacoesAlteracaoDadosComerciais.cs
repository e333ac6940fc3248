/*
 * Carries one request to change a company's commercial data, with the requester, the request text,
 * a status code and the resolution fields. Derived properties interpret the integer Status against
 * the status enum, format the creation and resolution timestamps, and shorten the description to a
 * single line of at most 140 characters for listings.
 */
using System;
using SyriVia.Models.Enums;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class SolicitacoesAlteracaoDadosComerciais
    {
        public int SolicitacaoAlteracaoDadosComerciaisID { get; set; }
        public Guid? GUID { get; set; }
        public int EmpresaID { get; set; }
        public long? PessoaID { get; set; }
        public Guid? PessoaGUID { get; set; }
        public int? UserID { get; set; }
        public Guid? UserGUID { get; set; }
        public string EmpresaRazaoSocial { get; set; }
        public string EmpresaNomeFantasia { get; set; }
        public string EmpresaDocumento { get; set; }
        public string EmpresaEmailContato { get; set; }
        public string SolicitanteNome { get; set; }
        public string SolicitanteEmail { get; set; }
        public string DescricaoSolicitacao { get; set; }
        public int Status { get; set; }
        public string ObservacaoFinanceiro { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }
        public int? ResolvidoPorUserID { get; set; }
        public DateTime? DataResolucao { get; set; }
        public string ResolvidoPor { get; set; }

        /// <summary>
        /// True only when Status equals the enum's Pendente value; an unknown or unset status reads
        /// as not pending.
        /// </summary>
        public bool Pendente => Status == (int)SolicitacaoAlteracaoDadosComerciaisStatus.Pendente;

        public string StatusDescricao
        {
            get
            {
                // Guards the cast below: a Status that matches no enum member returns the fallback
                // text instead of reaching the switch.
                if (!Enum.IsDefined(typeof(SolicitacaoAlteracaoDadosComerciaisStatus), Status))
                {
                    return "Nao definido";
                }

                // Defined members not listed here, if the enum has any, also land on the default
                // text.
                switch ((SolicitacaoAlteracaoDadosComerciaisStatus)Status)
                {
                    case SolicitacaoAlteracaoDadosComerciaisStatus.Pendente:
                        return "Pendente";
                    case SolicitacaoAlteracaoDadosComerciaisStatus.Concluida:
                        return "Concluida";
                    case SolicitacaoAlteracaoDadosComerciaisStatus.Reprovada:
                        return "Reprovada";
                    default:
                        return "Nao definido";
                }
            }
        }

        /// <summary>
        /// Treats DateTime.MinValue as never set and returns an empty string, unlike the GeradoEm
        /// properties in the service classes.
        /// </summary>
        public string GeradoEm => DataCadastro == DateTime.MinValue ? string.Empty : DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// Empty until a resolution time exists; a value prints day-first with 24-hour time.
        /// </summary>
        public string ResolvidoEm => DataResolucao.HasValue ? DataResolucao.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty;

        public string DescricaoResumo
        {
            get
            {
                // Null becomes empty, and each CR and LF becomes its own space, so "a\r\nb"
                // becomes "a  b" with two inner spaces; Trim only touches the ends.
                var descricaoNormalizada = (DescricaoSolicitacao ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                // Up to 140 characters pass through unchanged; longer text keeps its first 137
                // characters plus "...", so a 200-character description becomes exactly 140.
                return descricaoNormalizada.Length <= 140
                    ? descricaoNormalizada
                    : descricaoNormalizada.Substring(0, 137) + "...";
            }
        }
    }
}
