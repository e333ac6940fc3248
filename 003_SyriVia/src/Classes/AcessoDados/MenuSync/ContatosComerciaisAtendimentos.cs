/*
 * Carries one attendance on a sales contact, tied to it by ContatoComercialID and optionally
 * ContatoComercialGUID. HoraInicio and HoraFim are nullable, so an attendance may lack a time
 * range.
 */
using System;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class ContatosComerciaisAtendimentos
    {
        public long ContatoComercialAtendimentoID { get; set; }
        public Guid? GUID { get; set; }
        public long ContatoComercialID { get; set; }
        public DateTime DataAtendimento { get; set; }
        public TimeSpan? HoraInicio { get; set; }
        public TimeSpan? HoraFim { get; set; }
        public string Vendedor { get; set; }
        public string Origem { get; set; }
        public string Parceiro { get; set; }
        public string Plano { get; set; }
        public int StatusResultado { get; set; }
        public string Observacao { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public Guid? ContatoComercialGUID { get; set; }

        /// <summary>
        /// These repeat contact fields also held by ContatosComerciais, so one row carries both the
        /// attendance and the contact's details.
        /// </summary>
        public string Cliente { get; set; }
        public string Telefone { get; set; }
        public string CNPJCPF { get; set; }
        public string Email { get; set; }
        public string CidadeUF { get; set; }
    }
}
