/*
 * Holds the input data for a commercial CRM operation: contact and company identifiers, customer
 * details, sale fields and the attendance date and times, plus flags that steer processing.
 */
using System;

namespace SyriVia.Services.Commercial
{
    public class CommercialCrmSource
    {
        public Guid? LeadGUID { get; set; }
        public int? ContatoID { get; set; }
        public long? PessoaID { get; set; }
        public int? EmpresaID { get; set; }
        public string? Cliente { get; set; }
        public string? Telefone { get; set; }
        public string? CNPJCPF { get; set; }
        public string? Email { get; set; }
        public string? CidadeUF { get; set; }
        public string? Origem { get; set; }
        public string? Parceiro { get; set; }
        public string? Plano { get; set; }
        public decimal? Valor { get; set; }
        public int? StatusComercial { get; set; }
        public bool? Pago { get; set; }
        public bool? Treinamento { get; set; }
        public bool OverrideFinalStatus { get; set; }
        public string? Vendedor { get; set; }
        public string? Observacao { get; set; }
        public DateTime? DataAtendimento { get; set; }
        public TimeSpan? HoraInicio { get; set; }
        public TimeSpan? HoraFim { get; set; }
        /// <summary>
        /// AllowCreateLead and RegistrarAtendimento both default to true, so a caller must switch
        /// them off explicitly. RestrictWeakMatchToSameDay and OverrideFinalStatus default to
        /// false.
        /// </summary>
        public bool AllowCreateLead { get; set; } = true;
        public bool RegistrarAtendimento { get; set; } = true;
        public bool RestrictWeakMatchToSameDay { get; set; }
    }
}
