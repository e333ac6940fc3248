/*
 * Data shapes for reactivation: a company found for reactivation with its plans, and a request's
 * status. The status flags decide when tracking ends and when a request may be resumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyriVia.Services.Reactivation
{
	public sealed class ReactivationPlan
	{
		public int PlanoID { get; set; }
		public int Quantidade { get; set; }
		public decimal Valor { get; set; }
		public int? PlanoAPIID { get; set; }
		public decimal? ValorAPI { get; set; }
		public string? Nome { get; set; }
		public string? NomePlanoAPI { get; set; }
	}

	public sealed class LegacyReactivationLookup
	{
		public int EmpresaID { get; set; }
		public string CNPJ { get; set; }
		public string RazaoSocial { get; set; }
		public string NomeFantasia { get; set; }
		public string Vendedor { get; set; }
		public string EmailContato { get; set; }
		public string LoginPrincipal { get; set; }
		public DateTime? DataCancelada { get; set; }
        /// <summary>
        /// Null when there is no cancellation date. Otherwise gives day/month/year with 24-hour
        /// time, using the invariant culture.
        /// </summary>
        public string? DataCanceladaFormatada
        {
            get
            {
                if (DataCancelada == null)
                {
                    return null;
                }
                return DataCancelada.Value.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }
        }
        public bool Cancelada { get; set; }
		public Guid? RequestID { get; set; }
		public List<ReactivationPlan> PlanosReativacao { get; set; } = new();
	}

	public sealed class LegacyReactivationStatus
	{
		public Guid RequestID { get; set; }
		public int EmpresaID { get; set; }
		public string CNPJ { get; set; }
		public string RazaoSocial { get; set; }
		public string Estado { get; set; }
		public string Etapa { get; set; }
		public string? UltimoErro { get; set; }
		public string Avisos { get; set; }
		public string NotificacaoInterna { get; set; }
		public string NotificacaoCliente { get; set; }
		public DateTime CriadoEm { get; set; }
		public DateTime AtualizadoEm { get; set; }
		public DateTime? ConcluidoEm { get; set; }
		public bool Finalizado => Estado == "Concluida" || Estado == "Falha";

		/// <summary>
		/// A notification is terminal only as Enviada or Falha, so Pendente or Enviando on either
		/// column keeps this false.
		/// </summary>
		public bool NotificacoesFinalizadas =>
			Terminal(NotificacaoInterna) && Terminal(NotificacaoCliente);

		/// <summary>
		/// Gives notifications five minutes after ConcluidoEm, and a concluded request without
		/// ConcluidoEm counts as expired. Concluded three minutes ago with the client mail still
		/// Enviando gives false; from minute five it gives true, which also ends tracking.
		/// </summary>
		public bool PrazoNotificacoesExpirado =>
			Estado == "Concluida" && !NotificacoesFinalizadas &&
			(!ConcluidoEm.HasValue || DateTime.UtcNow >= ConcluidoEm.Value.AddMinutes(5));

		public bool AcompanhamentoFinalizado =>
			Estado == "Falha" || (Estado == "Concluida" && (NotificacoesFinalizadas || PrazoNotificacoesExpirado));

		/// <summary>
		/// Failed requests can always resume. Concluded ones resume only when both notifications
		/// are terminal and at least one ended in Falha, so a column stuck at Enviando never
		/// qualifies.
		/// </summary>
		public bool PodeRetomar =>
			Estado == "Falha" ||
			(Estado == "Concluida" && NotificacoesFinalizadas &&
			(NotificacaoInterna == "Falha" || NotificacaoCliente == "Falha"));

		private static bool Terminal(string? state) => state == "Enviada" || state == "Falha";
	}
}
