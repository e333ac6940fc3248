/*
 * Keeps the commercial CRM, meaning leads and their attendance records, in step with events from
 * the rest of the system. EnsureLeadAndAttendance is the central path. It finds a reusable lead by
 * GUID or by matching keys, merges the incoming source data into it, and may build an attendance
 * that must start after the lead's latest one. It then saves the lead before the attendance, so a
 * new lead's ID can be copied onto the attendance. A lead's effective status is its stored status,
 * overridden by the status of its latest non-informational attendance. Static helpers normalize
 * status codes and define which transitions an operator may pick, and failures come back as
 * CommercialCrmResult.Fail rather than as exceptions.
 */
using SyriVia.Classes.AcessoDados.MenuSync;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyriVia.Services.Commercial
{
    public class CommercialCrmService
    {
        /// <summary>
        /// NormalizeStatus keeps only codes 1-3 and 10-19. StatusNovo (0), StatusReativacao (4) and
        /// StatusAlteracaoPlano (5) fall outside both ranges, so they become StatusDuvidas wherever
        /// a status is normalized.
        /// </summary>
        public const int StatusNovo = 0;
        public const int StatusTesteSistema = 1;
        public const int StatusDuvidas = 2;
        public const int StatusEmNegociacao = 3;
        public const int StatusReativacao = 4;
        public const int StatusAlteracaoPlano = 5;
        public const int StatusVenda = 10;
        public const int StatusSemContato = 11;
        public const int StatusPerdida = 12;
        public const int StatusSuporte = 13;
        public const int StatusFinanceiro = 14;
        public const int StatusFinanceiroReativacao = 15;
        public const int StatusFinanceiroAlteracaoPlano = 16;
        public const int StatusFinanceiroAdicaoPlano = 17;
        public const int StatusTreinamento = 18;
        public const int StatusLembretePagamento = 19;

        /// <summary>
        /// ResolveInitialStatus, IsVendaWebOrigin and ResolvePublicWeakMatchOrigin compare these
        /// origin texts case-insensitively, so the text callers pass in Origem must match them
        /// apart from case.
        /// </summary>
        public const string OrigemContatoSite = "Contato do Site";
        public const string OrigemContatoSiteSistema = "Contato do Site";
        public const string OrigemTesteSistema = "Teste do Sistema";
        public const string OrigemVendaWeb = "Venda Web";
        public const string OrigemTreinamento = "Treinamento";
        public const string OrigemLembretePagamento = "Lembrete de Pagamento";
        public const string VendedorWeb = "web@vendas.example";

        private readonly SyriVia.BusinessObject.UsuarioBO _usuario;
        /// <summary>
        /// These data-access objects for leads and attendances are built once per service with the
        /// same user, and every lookup and save in this class goes through them.
        /// </summary>
        private readonly SyriVia.Classes.AcessoBanco.MenuSync.ContatosComerciais _dtLeads;
        private readonly SyriVia.Classes.AcessoBanco.MenuSync.ContatosComerciaisAtendimentos _dtAttendances;

        public CommercialCrmService(SyriVia.BusinessObject.UsuarioBO usuario)
        {
            _usuario = usuario;
            _dtLeads = new SyriVia.Classes.AcessoBanco.MenuSync.ContatosComerciais(_usuario);
            _dtAttendances = new SyriVia.Classes.AcessoBanco.MenuSync.ContatosComerciaisAtendimentos(_usuario);
        }

        /// <summary>
        /// When no lead matches and AllowCreateLead is false, this returns Ok without an ID, so a
        /// successful result does not guarantee that a lead exists.
        /// </summary>
        public CommercialCrmResult EnsureLeadAndAttendance(CommercialCrmSource source)
        {
            try
            {
                if (source == null)
                    return CommercialCrmResult.Fail("Dados comerciais inválidos.");

                bool creatingLead = false;
                var lead = ResolveLeadForSource(source);
                if (lead == null)
                {
                    if (!source.AllowCreateLead)
                        return CommercialCrmResult.Ok();

                    creatingLead = true;
                    lead = new ContatosComerciais
                    {
                        GUID = Guid.NewGuid(),
                        DataPrimeiraEntrada = DateTime.Now,
                        CadastroID = ResolveCadastroId()
                    };
                }

                // This is read before ApplySourceToLead overwrites StatusComercial, so
                // ShouldRegisterAttendance compares against the status the lead had before this
                // call, including any status taken from its latest attendance.
                var statusBefore = ResolveCurrentStatus(lead);
                ApplySourceToLead(lead, source, creatingLead);

                ContatosComerciaisAtendimentos attendance = null;
                // The attendance is built before the lead is saved. For a new lead, its
                // ContatoComercialID is filled in only after the lead has been inserted.
                if (source.RegistrarAtendimento && ShouldRegisterAttendance(source, statusBefore))
                {
                    attendance = BuildAttendance(lead, source);
                    // The sequence check runs only for existing leads with a positive ID, because
                    // a lead being created has no earlier attendance to compare against.
                    if (!creatingLead && lead.ContatoComercialID > 0)
                    {
                        var latestAttendance = _dtAttendances.SelectLatestByLeadID(lead.ContatoComercialID);
                        var sequenceCheck = ValidateAttendanceSequence(lead.ContatoComercialID, attendance.DataAtendimento, attendance.HoraInicio, latestAttendance);
                        if (!sequenceCheck.IsValid)
                            return CommercialCrmResult.Fail(sequenceCheck.Message);
                    }
                }

                // The lead is saved first. If the attendance insert below fails, the lead changes
                // stay saved and the failure message says so.
                var result = creatingLead ? _dtLeads.Insert(ref lead) : _dtLeads.Update(lead);
                if (!result.Success)
                    return CommercialCrmResult.Fail(string.IsNullOrWhiteSpace(result.Mensagem) ? "Não foi possível salvar o Atendimento/Lead comercial." : result.Mensagem);

                if (attendance != null)
                {
                    // This copies the ID that Insert set through ref, replacing the value
                    // BuildAttendance took from the lead before it was saved.
                    attendance.ContatoComercialID = lead.ContatoComercialID;
                    var attendanceResult = _dtAttendances.Insert(ref attendance);
                    if (!attendanceResult.Success)
                        return CommercialCrmResult.Fail(string.IsNullOrWhiteSpace(attendanceResult.Mensagem) ? "Atendimento/Lead salvo, mas não foi possível registrar o Atendimento/Lead." : attendanceResult.Mensagem);
                }

                return CommercialCrmResult.Ok(lead.ContatoComercialID, lead.GUID);
            }
            catch (Exception ex)
            {
                // Any exception, including one from data access, becomes a Fail result carrying
                // its message, so callers must check Success instead of catching.
                return CommercialCrmResult.Fail(ex.Message);
            }
        }

        private ContatosComerciais ResolveLeadForSource(CommercialCrmSource source)
        {
            if (source == null)
                return null;

            // A supplied non-empty GUID is tried first. If it finds no lead, or a lead that can't
            // be reused, matching falls back to the identifying fields below instead of failing.
            if (source.LeadGUID.HasValue && source.LeadGUID.Value != Guid.Empty)
            {
                var byGuid = _dtLeads.SelectByGUID(source.LeadGUID.Value);
                if (CanReuseLeadForSource(byGuid, source))
                    return byGuid;
            }

            (bool allowWeakMatch, DateTime? weakMatchDate, string weakMatchOrigin) = ResolveWeakMatchPolicy(source);
            var matched = _dtLeads.SelectLeadForUpsert(
                source.ContatoID,
                source.PessoaID,
                source.EmpresaID,
                source.CNPJCPF,
                source.Email,
                source.Telefone,
                allowWeakMatch,
                weakMatchDate,
                weakMatchOrigin);

            // A matched lead in a final status that this source may not reuse yields null, so
            // EnsureLeadAndAttendance creates a separate lead when AllowCreateLead is set.
            if (!CanReuseLeadForSource(matched, source))
                return null;

            return matched;
        }

        /// <summary>
        /// Weak matching is allowed only when the source asks for a same-day restriction or comes
        /// from Venda Web; otherwise the tuple is (false, null, null).
        /// </summary>
        public static (bool AllowWeakMatch, DateTime? WeakMatchDate, string WeakMatchOrigin) ResolveWeakMatchPolicy(CommercialCrmSource source)
        {
            if (source == null)
                return (false, null, null);

            var shouldRestrictByDay = source.RestrictWeakMatchToSameDay || IsVendaWebOrigin(source.Origem);
            if (!shouldRestrictByDay)
                return (false, null, null);

            // The day defaults to today when DataAtendimento is missing. The origin is narrowed to
            // Teste do Sistema or Contato do Site, and any other origin, Venda Web included, gives
            // an empty string.
            var weakMatchDate = (source.DataAtendimento ?? DateTime.Today).Date;
            return (true, weakMatchDate, ResolvePublicWeakMatchOrigin(source.Origem));
        }

        /// <summary>
        /// A lead in a non-final status is always reusable. A final lead is reused only with
        /// OverrideFinalStatus, for an informational incoming status, or when the incoming status
        /// equals the current one.
        /// </summary>
        private bool CanReuseLeadForSource(ContatosComerciais lead, CommercialCrmSource source)
        {
            if (lead == null || lead.ContatoComercialID <= 0)
                return false;

            var currentStatus = ResolveCurrentStatus(lead);
            if (!IsFinalStatus(currentStatus))
                return true;

            if (source.OverrideFinalStatus)
                return true;

            // Example: a lead in Venda (10) that receives a Contato do Site source with no
            // StatusComercial gets incoming status 2 from ResolveInitialStatus. That differs from
            // 10, so the lead is not reused, whereas an incoming Treinamento (18) would reuse it.
            var incomingStatus = NormalizeStatus(source.StatusComercial ?? ResolveInitialStatus(source.Origem));
            if (IsInformationalAttendanceStatus(incomingStatus))
                return true;

            return incomingStatus == currentStatus;
        }

        /// <summary>
        /// A non-positive pessoaId is passed as null. Whether a missing lead gets created depends
        /// on AllowCreateLead, which this initializer leaves unset.
        /// </summary>
        public CommercialCrmResult MarkSaleByPessoa(long pessoaId, int? empresaId, string vendedor, string observacao)
        {
            var source = new CommercialCrmSource
            {
                PessoaID = pessoaId > 0 ? pessoaId : (long?)null,
                EmpresaID = empresaId,
                Vendedor = vendedor,
                Origem = OrigemVendaWeb,
                StatusComercial = StatusVenda,
                Pago = true,
                Observacao = string.IsNullOrWhiteSpace(observacao) ? "Venda concluída." : observacao,
                DataAtendimento = DateTime.Today,
                RegistrarAtendimento = true
            };

            // If the lead is already in Venda, the incoming status equals the current one, so the
            // lead is reused but ShouldRegisterAttendance skips a second sale attendance; the lead
            // fields are still updated.
            return EnsureLeadAndAttendance(source);
        }

        /// <summary>
        /// This works like MarkSaleByPessoa but is keyed only by company, and a non-positive
        /// empresaId becomes null.
        /// </summary>
        public CommercialCrmResult MarkSaleByEmpresa(int empresaId, string vendedor, string observacao)
        {
            var source = new CommercialCrmSource
            {
                EmpresaID = empresaId > 0 ? empresaId : (int?)null,
                Vendedor = vendedor,
                Origem = OrigemVendaWeb,
                StatusComercial = StatusVenda,
                Pago = true,
                Observacao = string.IsNullOrWhiteSpace(observacao) ? "Venda concluída." : observacao,
                DataAtendimento = DateTime.Today,
                RegistrarAtendimento = true
            };

            return EnsureLeadAndAttendance(source);
        }

        /// <summary>
        /// Unknown codes and 0, 4 and 5 normalize to StatusDuvidas and read Dúvidas. Codes 1, 18
        /// and 19 reuse the texts of the matching origin constants.
        /// </summary>
        public static string GetStatusDescription(int status)
        {
            switch (NormalizeStatus(status))
            {
                case StatusTesteSistema: return OrigemTesteSistema;
                case StatusDuvidas: return "Dúvidas";
                case StatusEmNegociacao: return "Em Negociação";
                case StatusVenda: return "Venda";
                case StatusSemContato: return "Sem Contato";
                case StatusPerdida: return "Perdida";
                case StatusSuporte: return "Suporte";
                case StatusFinanceiro: return "Financeiro";
                case StatusFinanceiroReativacao: return "Financeiro/Reativação";
                case StatusFinanceiroAlteracaoPlano: return "Financeiro/Alteração de Plano";
                case StatusFinanceiroAdicaoPlano: return "Financeiro/Adição de Plano";
                case StatusTreinamento: return OrigemTreinamento;
                case StatusLembretePagamento: return OrigemLembretePagamento;
                default: return "Dúvidas";
            }
        }

        /// <summary>
        /// The final statuses are Venda, Perdida, Suporte and the four financial codes 14-17. Sem
        /// Contato (11) and the informational 18 and 19 are not final.
        /// </summary>
        public static bool IsFinalStatus(int status)
        {
            status = NormalizeStatus(status);
            return status == StatusVenda || status == StatusPerdida || status == StatusSuporte || IsFinancialStatus(status);
        }

        public static bool IsFinancialStatus(int status)
        {
            status = NormalizeStatus(status);
            return status == StatusFinanceiro ||
                   status == StatusFinanceiroReativacao ||
                   status == StatusFinanceiroAlteracaoPlano ||
                   status == StatusFinanceiroAdicaoPlano;
        }

        /// <summary>
        /// This is the same set as IsFinalStatus without Venda.
        /// </summary>
        public static bool RequiresFinalObservation(int status)
        {
            status = NormalizeStatus(status);
            return status == StatusPerdida || status == StatusSuporte || IsFinancialStatus(status);
        }

        /// <summary>
        /// The raw code is used without normalizing. It returns false only for 1, 2, 3, 11 and 12,
        /// so any other value, including 0 or an out-of-range code, returns true.
        /// </summary>
        public static bool RequiresCnpjForStatus(int status)
        {
            return status != StatusTesteSistema && status != StatusDuvidas && status != StatusEmNegociacao && status != StatusSemContato && status != StatusPerdida;
        }

        /// <summary>
        /// Example: 3 and 15 come back unchanged, while 0, 5 and 20 all become 2 (StatusDuvidas).
        /// </summary>
        public static int NormalizeStatus(int status)
        {
            if ((status >= StatusTesteSistema && status <= StatusEmNegociacao) ||
                (status >= StatusVenda && status <= StatusLembretePagamento))
                return status;

            return StatusDuvidas;
        }

        public static bool IsInformationalAttendanceStatus(int status)
        {
            status = NormalizeStatus(status);
            return status == StatusTreinamento || status == StatusLembretePagamento;
        }

        /// <summary>
        /// Example: lead status 3 with a latest attendance of 12 gives 12. With a latest attendance
        /// of 18 it stays 3, because training and payment-reminder attendances never change the
        /// lifecycle. With no attendance, the result is the normalized lead status.
        /// </summary>
        public static int ResolveLeadLifecycleStatus(int leadStatus, int? latestAttendanceStatus)
        {
            var normalizedLeadStatus = NormalizeStatus(leadStatus);
            if (!latestAttendanceStatus.HasValue)
                return normalizedLeadStatus;

            var normalizedAttendanceStatus = NormalizeStatus(latestAttendanceStatus.Value);
            if (!IsInformationalAttendanceStatus(normalizedAttendanceStatus))
                return normalizedAttendanceStatus;

            return normalizedLeadStatus;
        }

        /// <summary>
        /// Final and informational statuses reach the default and get an empty array. Each open
        /// status keeps itself, adds its listed peers, and then gets every final status appended.
        /// </summary>
        public static int[] GetAllowedNextStatuses(int currentStatus)
        {
            switch (NormalizeStatus(currentStatus))
            {
                case StatusTesteSistema:    return BuildAllowedStatuses(StatusTesteSistema, StatusDuvidas, StatusEmNegociacao, StatusSemContato);
                case StatusDuvidas:         return BuildAllowedStatuses(StatusDuvidas, StatusEmNegociacao, StatusSemContato);
                case StatusEmNegociacao:    return BuildAllowedStatuses(StatusEmNegociacao, StatusSemContato);
                case StatusSemContato:      return BuildAllowedStatuses(StatusSemContato, StatusDuvidas, StatusEmNegociacao);
                default:                    return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Duplicates are dropped while order is kept, so StatusDuvidas yields 2, 3, 11, 10, 12,
        /// 13, 14, 15, 16, 17.
        /// </summary>
        private static int[] BuildAllowedStatuses(params int[] status)
        {
            var allowed = new List<int>();
            foreach (var item in status)
                AddStatusIfMissing(allowed, item);

            AddStatusIfMissing(allowed, StatusVenda);
            AddStatusIfMissing(allowed, StatusPerdida);
            AddStatusIfMissing(allowed, StatusSuporte);
            AddStatusIfMissing(allowed, StatusFinanceiro);
            AddStatusIfMissing(allowed, StatusFinanceiroReativacao);
            AddStatusIfMissing(allowed, StatusFinanceiroAlteracaoPlano);
            AddStatusIfMissing(allowed, StatusFinanceiroAdicaoPlano);

            // "Treinamento" e "Lembrete de Pagamento" nao entram na lista editavel pelo operador.
            return allowed.ToArray();
        }

        private static void AddStatusIfMissing(List<int> allowed, int status)
        {
            // Normalizing comes before the duplicate check, so several out-of-range codes all
            // collapse to 2 and appear only once.
            status = NormalizeStatus(status);
            if (allowed.IndexOf(status) < 0)
                allowed.Add(status);
        }

        /// <summary>
        /// Example: from Em Negociação (3), moving to Venda (10) is allowed, while Dúvidas (2) is
        /// not in its list. Anything from Venda returns false because Venda is final.
        /// </summary>
        public static bool CanTransition(int currentStatus, int nextStatus)
        {
            if (IsFinalStatus(currentStatus))
                return false;

            var normalizedNext = NormalizeStatus(nextStatus);
            if (IsInformationalAttendanceStatus(normalizedNext))
                return false;

            var allowed = GetAllowedNextStatuses(currentStatus);
            return Array.IndexOf(allowed, normalizedNext) >= 0;
        }

        /// <summary>
        /// At most one Treinamento attendance is added per lead, and only to a paid lead in Venda
        /// found by company. Every skip returns Ok, with the lead's ID and GUID whenever a lead was
        /// found.
        /// </summary>
        public CommercialCrmResult RegisterTrainingScheduledAttendanceByEmpresa(
            int empresaId,
            long treinamentoId,
            string tipoTreinamento,
            DateTime? dataHoraAgendamento,
            string responsavelTreinamento)
        {
            try
            {
                if (empresaId <= 0)
                    return CommercialCrmResult.Ok();

                // The lookup is by company only, with weak matching turned off.
                var lead = _dtLeads.SelectLeadForUpsert(
                    null,
                    null,
                    empresaId,
                    null,
                    null,
                    null,
                    false,
                    null,
                    null);

                if (lead == null || lead.ContatoComercialID <= 0)
                    return CommercialCrmResult.Ok();

                // Passing null for the attendance status means only the stored lead status is
                // normalized; attendances are not consulted here.
                var leadStatus = ResolveLeadLifecycleStatus(lead.StatusComercial, null);
                if (leadStatus != StatusVenda || !lead.Pago)
                    return CommercialCrmResult.Ok(lead.ContatoComercialID, lead.GUID);

                if (_dtAttendances.ExistsByLeadAndStatus(lead.ContatoComercialID, StatusTreinamento))
                    return CommercialCrmResult.Ok(lead.ContatoComercialID, lead.GUID);

                // The attendance spans five minutes from now. Near midnight the end wraps: a start
                // of 23:57 gives a HoraFim of 00:02, earlier than HoraInicio, and
                // ResolveLatestAttendanceBoundary then uses HoraInicio as the boundary.
                var nowSchedule = DateTime.Now;
                var horaInicio = nowSchedule.TimeOfDay;
                var horaFim = nowSchedule.AddMinutes(5).TimeOfDay;
                var attendance = new ContatosComerciaisAtendimentos
                {
                    GUID = Guid.NewGuid(),
                    ContatoComercialID = lead.ContatoComercialID,
                    DataAtendimento = nowSchedule.Date,
                    HoraInicio = horaInicio,
                    HoraFim = horaFim,
                    Vendedor = FirstNonEmpty(lead.VendedorResponsavel, _usuario?.Login),
                    Origem = OrigemTreinamento,
                    Parceiro = lead.Parceiro,
                    Plano = lead.Plano,
                    StatusResultado = StatusTreinamento,
                    Observacao = BuildTrainingScheduledObservation(
                        treinamentoId,
                        tipoTreinamento,
                        dataHoraAgendamento,
                        responsavelTreinamento),
                    CadastroID = ResolveCadastroId()
                };

                var attendanceResult = _dtAttendances.Insert(ref attendance);
                if (!attendanceResult.Success)
                    return CommercialCrmResult.Fail(string.IsNullOrWhiteSpace(attendanceResult.Mensagem)
                        ? "Não foi possível registrar o atendimento de treinamento no CRM comercial."
                        : attendanceResult.Mensagem);

                return CommercialCrmResult.Ok(lead.ContatoComercialID, lead.GUID);
            }
            catch (Exception ex)
            {
                return CommercialCrmResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Any new attendance is accepted when there is nothing to compare: no lead ID, no latest
        /// attendance or one from another lead, a MinValue date, or no start time. Example: with a
        /// latest attendance of 14:00-14:30 on the same day, a new start at 14:30 is rejected and
        /// one at 14:31 is accepted, since the start must be strictly later.
        /// </summary>
        public static (bool IsValid, string Message) ValidateAttendanceSequence(long leadId, DateTime dataAtendimento, TimeSpan? horaInicio, ContatosComerciaisAtendimentos latestAttendance)
        {
            if (leadId <= 0 || latestAttendance == null || latestAttendance.ContatoComercialID != leadId || dataAtendimento == DateTime.MinValue || horaInicio == null)
                return (true, string.Empty);

            var newStart = dataAtendimento.Date.Add(horaInicio.Value);
            var lastBoundary = ResolveLatestAttendanceBoundary(latestAttendance);
            // A latest attendance with neither time set gives no boundary, so the new attendance
            // is accepted.
            if (lastBoundary == null || newStart > lastBoundary.Value)
                return (true, string.Empty);

            return (false, $"O novo atendimento deve iniciar após o último atendimento deste lead registrado em {lastBoundary.Value:dd/MM/yyyy HH:mm}.");
        }

        public static bool IsVendaWebOrigin(string origem)
        {
            return string.Equals(origem, OrigemVendaWeb, StringComparison.OrdinalIgnoreCase);
        }

        private static string ResolvePublicWeakMatchOrigin(string origem)
        {
            if (string.Equals(origem, OrigemTesteSistema, StringComparison.OrdinalIgnoreCase))
                return OrigemTesteSistema;
            if (string.Equals(origem, OrigemContatoSite, StringComparison.OrdinalIgnoreCase))
                return OrigemContatoSite;
            return string.Empty;
        }

        /// <summary>
        /// Incoming non-blank values overwrite the lead's fields, except OrigemInicial, which keeps
        /// the first origin ever stored. FirstNonEmpty returns an empty string, so a field that is
        /// blank on both sides is saved as empty rather than null.
        /// </summary>
        private void ApplySourceToLead(ContatosComerciais lead, CommercialCrmSource source, bool inserting)
        {
            lead.Cliente = FirstNonEmpty(source.Cliente, lead.Cliente, "Cliente não informado");
            lead.Telefone = FirstNonEmpty(source.Telefone, lead.Telefone);
            lead.CNPJCPF = FormatarCnpjComercial(FirstNonEmpty(source.CNPJCPF, lead.CNPJCPF));
            lead.Email = FirstNonEmpty(source.Email, lead.Email);
            lead.CidadeUF = FirstNonEmpty(source.CidadeUF, lead.CidadeUF);
            lead.OrigemInicial = FirstNonEmpty(lead.OrigemInicial, source.Origem);
            lead.UltimaOrigem = FirstNonEmpty(source.Origem, lead.UltimaOrigem, lead.OrigemInicial);
            lead.Parceiro = FirstNonEmpty(source.Parceiro, lead.Parceiro);
            lead.Plano = FirstNonEmpty(source.Plano, lead.Plano);
            lead.Valor = source.Valor ?? lead.Valor;
            lead.VendedorResponsavel = FirstNonEmpty(source.Vendedor, lead.VendedorResponsavel, _usuario?.Login);
            var currentStatus = ResolveCurrentStatus(lead);
            // A new lead takes the source status or, lacking one, the origin's initial status. An
            // existing lead without a source status keeps its current status, which already
            // reflects the latest attendance.
            var incomingStatus = NormalizeStatus(source.StatusComercial ?? (inserting ? ResolveInitialStatus(source.Origem) : currentStatus));
            // An informational status only produces an attendance and never changes the lead. A
            // final lead keeps its status unless OverrideFinalStatus is set.
            if (!inserting && IsInformationalAttendanceStatus(incomingStatus))
            {
                lead.StatusComercial = currentStatus;
            }
            else if (!inserting && IsFinalStatus(currentStatus) && !source.OverrideFinalStatus)
            {
                lead.StatusComercial = currentStatus;
            }
            else
            {
                lead.StatusComercial = incomingStatus;
            }
            // The nullable source flags and IDs change the lead only when they are supplied.
            lead.Pago = source.Pago ?? lead.Pago;
            lead.Treinamento = source.Treinamento ?? lead.Treinamento;
            lead.ObservacaoAtual = FirstNonEmpty(source.Observacao, lead.ObservacaoAtual);
            lead.ContatoID = source.ContatoID ?? lead.ContatoID;
            lead.PessoaID = source.PessoaID ?? lead.PessoaID;
            lead.EmpresaID = source.EmpresaID ?? lead.EmpresaID;
            lead.CadastroID = lead.CadastroID <= 0 ? ResolveCadastroId() : lead.CadastroID;
        }

        private static string FormatarCnpjComercial(string cnpj)
        {
            // Blank input is returned unchanged, so only a non-blank value reaches
            // Utils.FormatarCnpjAlfanumerico.
            if (string.IsNullOrWhiteSpace(cnpj))
                return cnpj;

            return Utils.FormatarCnpjAlfanumerico(cnpj);
        }

        /// <summary>
        /// A lead without a positive ID counts as Dúvidas. Otherwise one query fetches the latest
        /// attendance, and ResolveLeadLifecycleStatus combines it with the stored status.
        /// </summary>
        private int ResolveCurrentStatus(ContatosComerciais lead)
        {
            if (lead == null || lead.ContatoComercialID <= 0)
                return StatusDuvidas;

            var latestAttendance = _dtAttendances.SelectLatestByLeadID(lead.ContatoComercialID);
            return ResolveLeadLifecycleStatus(lead.StatusComercial, latestAttendance?.StatusResultado);
        }

        /// <summary>
        /// Only a repeated final status is skipped. A lead already in Venda that receives Venda
        /// again gets no attendance, while a move from Em Negociação to Venda does get one.
        /// </summary>
        private bool ShouldRegisterAttendance(CommercialCrmSource source, int statusBefore)
        {
            var incomingStatus = NormalizeStatus(source.StatusComercial ?? statusBefore);
            if (IsFinalStatus(incomingStatus) && NormalizeStatus(statusBefore) == incomingStatus)
                return false;

            return true;
        }

        /// <summary>
        /// This takes the later of HoraInicio and HoraFim, or whichever one is set. Example: 14:00
        /// and 14:30 give 14:30, and a HoraFim of 00:02 with a HoraInicio of 23:57 gives 23:57.
        /// </summary>
        private static DateTime? ResolveLatestAttendanceBoundary(ContatosComerciaisAtendimentos latestAttendance)
        {
            if (latestAttendance == null || latestAttendance.DataAtendimento == DateTime.MinValue)
                return null;

            var lastTime = latestAttendance.HoraFim;
            if (latestAttendance.HoraInicio != null && (lastTime == null || lastTime.Value < latestAttendance.HoraInicio.Value))
                lastTime = latestAttendance.HoraInicio;

            if (lastTime == null)
                return null;

            return latestAttendance.DataAtendimento.Date.Add(lastTime.Value);
        }

        /// <summary>
        /// The date comes from DataAtendimento or today. HoraInicio falls back to the time part of
        /// DataAtendimento only when that is not midnight, so a date-only value leaves the start
        /// empty and ValidateAttendanceSequence then accepts it. HoraFim defaults to the start.
        /// </summary>
        private ContatosComerciaisAtendimentos BuildAttendance(ContatosComerciais lead, CommercialCrmSource source)
        {
            var dataAtendimento = (source.DataAtendimento ?? DateTime.Today).Date;
            var horaInicio = source.HoraInicio;
            if (horaInicio == null && source.DataAtendimento.HasValue && source.DataAtendimento.Value.TimeOfDay != TimeSpan.Zero)
                horaInicio = source.DataAtendimento.Value.TimeOfDay;

            return new ContatosComerciaisAtendimentos
            {
                GUID = Guid.NewGuid(),
                ContatoComercialID = lead.ContatoComercialID,
                DataAtendimento = dataAtendimento,
                HoraInicio = horaInicio,
                HoraFim = source.HoraFim ?? horaInicio,
                Vendedor = FirstNonEmpty(source.Vendedor, lead.VendedorResponsavel, _usuario?.Login),
                Origem = FirstNonEmpty(source.Origem, lead.UltimaOrigem, lead.OrigemInicial),
                Parceiro = FirstNonEmpty(source.Parceiro, lead.Parceiro),
                Plano = FirstNonEmpty(source.Plano, lead.Plano),
                StatusResultado = NormalizeStatus(source.StatusComercial ?? lead.StatusComercial),
                Observacao = source.Observacao,
                CadastroID = ResolveCadastroId()
            };
        }

        /// <summary>
        /// Teste do Sistema starts at 1, Venda Web at 3, and any other or missing origin at 2.
        /// </summary>
        private int ResolveInitialStatus(string origem)
        {
            if (string.Equals(origem, OrigemTesteSistema, StringComparison.OrdinalIgnoreCase))
                return StatusTesteSistema;
            if (string.Equals(origem, OrigemVendaWeb, StringComparison.OrdinalIgnoreCase))
                return StatusEmNegociacao;
            return StatusDuvidas;
        }

        /// <summary>
        /// Under a fixed header, each known detail gets its own line, skipping a non-positive ID
        /// and blank texts. The schedule is written as dd/MM/yyyy HH:mm in pt-BR.
        /// </summary>
        private static string BuildTrainingScheduledObservation(
            long treinamentoId,
            string tipoTreinamento,
            DateTime? dataHoraAgendamento,
            string responsavelTreinamento)
        {
            var parts = new List<string>
            {
                "Treinamento agendado automaticamente pelo cadastro de treinamentos."
            };

            if (treinamentoId > 0)
                parts.Add("Treinamento: " + treinamentoId);

            if (!string.IsNullOrWhiteSpace(tipoTreinamento))
                parts.Add("Tipo: " + tipoTreinamento.Trim());

            if (dataHoraAgendamento.HasValue)
                parts.Add("Agendamento: " + dataHoraAgendamento.Value.ToString("dd/MM/yyyy HH:mm", new CultureInfo("pt-BR")));

            if (!string.IsNullOrWhiteSpace(responsavelTreinamento))
                parts.Add("Responsável: " + responsavelTreinamento.Trim());

            return string.Join(Environment.NewLine, parts);
        }

        private int ResolveCadastroId()
        {
            // This falls back to Utils.SyncUserIDSistema when the service was created without a
            // user.
            return _usuario?.UserID ?? Utils.SyncUserIDSistema;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, so " abc " becomes abc.
        /// When there is none it returns an empty string, never null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// A dot with no comma and not followed by three digits is read as the decimal point, so
        /// "1234.56" gives 1234.56 while "1.500" stays 1500; otherwise pt-BR is tried first, so
        /// "1.234,56" gives 1234.56, then the invariant culture.
        /// </summary>
        public static decimal? TryParseMoney(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Only the R$ prefix is stripped before parsing, so "R$ 1.234,56" becomes "1.234,56".
            var text = value.Trim().Replace("R$", string.Empty).Trim();
            var ponto = text.LastIndexOf('.');
            // Example: "12.5" has a dot, no comma and one digit after the dot, so the invariant
            // parse here gives 12.5.
            if (ponto >= 0 && text.IndexOf(',') < 0 && text.Length - ponto - 1 != 3 && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var dotMoney))
                return dotMoney;
            if (decimal.TryParse(text, NumberStyles.Any, new CultureInfo("pt-BR"), out var money))
                return money;

            // This is reached when pt-BR fails, as with "1,234.56", where a group dot after the
            // decimal comma is rejected; the invariant culture then gives 1234.56.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out money))
                return money;

            return null;
        }
    }
}
