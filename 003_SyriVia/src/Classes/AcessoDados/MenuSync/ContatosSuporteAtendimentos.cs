/*
 * Carries one support attendance as plain auto-properties: date and time range, how it came in, a
 * contact CNPJ, type, description and the responsible support person.
 */
using System;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class ContatosSuporteAtendimentos
    {
        public long ContatoSuporteAtendimentoID { get; set; }
        public Guid? GUID { get; set; }

        public DateTime DataAtendimento { get; set; }
        /// <summary>
        /// Unlike the sales attendance, start and end times are non-nullable, so an unset time
        /// reads as zero, that is midnight.
        /// </summary>
        public TimeSpan HoraInicio { get; set; }
        public TimeSpan HoraFim { get; set; }

        public string Entrada { get; set; }
        public bool Chamadas { get; set; }
        public string Modelo { get; set; }

        public string CNPJContato { get; set; }

        public string Tipo { get; set; }
        public string Descricao { get; set; }

        public string SuporteResponsavel { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime? DataAtualizacao { get; set; }
    }
}
