/*
 * Sends billing messages over two channels, WhatsApp through a gateway client and e-mail over
 * SMTP, with all persistent state held by the repository. A scheduled pass matches active rules to
 * the current Brasília hour and minute and checks them against every open financial context. It
 * queues the e-mails and sends the WhatsApp messages at once, then handles claimed payment events
 * for payment-confirmed rules. A campaign loop claims one campaign at a time and works through its
 * pending targets in batches of 50. It pauses the campaign on the daily limit, a number
 * restriction, an unavailable channel or repeated WhatsApp failures. Queued e-mails are sent by a
 * separate queue pass, and a paused campaign can be resumed by hand once its channel restrictions
 * have expired.
 */
using System.Net;
using System.Net.Mail;

namespace SyriVia.Services.Disparos
{
    /// <summary>
    /// Its only fields are the two readonly collaborators, so counters, claims and pause states
    /// carried between calls live in the repository.
    /// </summary>
    public sealed class DisparosService
    {
        private readonly DisparosRepository _repository;
        private readonly DisparoGatewayClient _gateway;

        /// <summary>
        /// Both collaborators are optional. The cast on null picks the repository constructor
        /// overload that takes a string.
        /// </summary>
        public DisparosService(DisparosRepository? repository = null, DisparoGatewayClient? gateway = null)
        {
            _repository = repository ?? new DisparosRepository((string?)null);
            _gateway = gateway ?? new DisparoGatewayClient(null);
        }


        /// <summary>
        /// Looks up the Windows zone id first and falls back to the IANA id when that throws, so
        /// the lookup works under either naming scheme. It is resolved again on every access.
        /// </summary>
        public static TimeZoneInfo BrasiliaTimeZone
        {
            get
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
                }
                catch (TimeZoneNotFoundException)
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");
                }
            }
        }

        /// <summary>
        /// Fixed catalogue of five event keys. Only "bloqueio_programado" and
        /// "pagamento_confirmado" get special handling in DeveDisparar and ProcessarAgendadosAsync;
        /// the other keys use the due-date offset check.
        /// </summary>
        public static IReadOnlyList<DisparoTemplate> Templates { get; } = new[]
        {
            new DisparoTemplate
            {
                Evento = "aviso_vencimento",
                Nome = "Aviso antes do vencimento",
                Descricao = "Lembre o cliente com antecedência e facilite o pagamento da fatura."
            },
            new DisparoTemplate
            {
                Evento = "cobranca_vencimento",
                Nome = "Cobrança no vencimento",
                Descricao = "Avise no dia do vencimento com uma chamada objetiva para pagamento."
            },
            new DisparoTemplate
            {
                Evento = "pos_vencimento",
                Nome = "Lembrete pós-vencimento",
                Descricao = "Comunique o atraso de forma respeitosa e ofereça regularização."
            },
            new DisparoTemplate
            {
                Evento = "pagamento_confirmado",
                Nome = "Pagamento confirmado",
                Descricao = "Confirme o recebimento após a baixa real da fatura."
            },
            new DisparoTemplate
            {
                Evento = "bloqueio_programado",
                Nome = "Aviso de bloqueio",
                Descricao = "Informe a suspensão do acesso e indique como regularizar."
            }
        };

        /// <summary>
        /// A rule is picked up only when this runs during the exact Brasília minute of its Horario,
        /// and seconds are ignored. For example, Horario 08:30 matches at 08:30:47 but not at
        /// 08:31.
        /// </summary>
        public async Task ProcessarAgendadosAsync(CancellationToken ct = default)
        {
            // now.Date serves as "today" for the due-date offsets in DeveDisparar and as the
            // reference date for daily limit counts.
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, BrasiliaTimeZone);
            var config = await _repository.GetConfiguracaoAsync(ct);

            var rules = (await _repository.GetRulesAsync(ct: ct))
                .Where(x => x.Ativa && x.Horario.Hours == now.Hour && x.Horario.Minutes == now.Minute)
                .ToList();

            // Every due rule is tested against every open context. Because the same context
            // objects are reused across rules, boleto data loaded for one rule is already present
            // for the next.
            var contexts = await _repository.GetOpenFinancialContextsAsync(ct);
            foreach (var rule in rules)
            foreach (var context in contexts)
            {
                if (DeveDisparar(rule, context, now.Date))
                    await EnfileirarRegraAsync(rule, context, now.Date, ct, config);
            }

            // Taken from the time-filtered list, so payment events are claimed only in a minute
            // when such a rule is due and lists offset 0. If none qualifies, no events are
            // claimed.
            var paymentRules = rules.Where(x => x.Evento == "pagamento_confirmado" && x.Dias.Contains(0)).ToList();
            if (paymentRules.Count == 0)
                return;

            // Claims at most 100 pending payment events per pass.
            var pending = await _repository.ClaimPaymentsAsync(100, ct);
            foreach (var pagamento in pending)
            {
                try
                {
                    var context = await _repository.GetFinancialContextAsync(pagamento.ContaReceberID, ct);
                    // A payment whose context cannot be loaded is still marked as processed
                    // successfully, with nothing sent.
                    if (context is not null)
                    {
                        foreach (var rule in paymentRules)
                            await EnfileirarRegraAsync(rule, context, context.Pagamento?.Date ?? pagamento.ReferenciaEm.Date, ct, config);
                    }

                    await _repository.MarkPaymentProcessedAsync(pagamento.EventoPendenteID, true, ct);
                }
                catch
                {
                    await _repository.MarkPaymentProcessedAsync(pagamento.EventoPendenteID, false, ct);
                }
            }
        }

        /// <summary>
        /// Searches the WhatsApp text, the e-mail body and the subject, ignoring case. A true
        /// result means boleto data must be loaded before rendering.
        /// </summary>
        private static bool ReferenciaBoleto(DisparoRegra rule)
        {
            var texto = (rule.MensagemWhatsapp ?? "") + "\n" + (rule.MensagemEmail ?? "") + "\n" + (rule.AssuntoEmail ?? "");
            return texto.Contains("boleto", StringComparison.OrdinalIgnoreCase) ||
                texto.Contains("link_pagamento", StringComparison.OrdinalIgnoreCase) ||
                texto.Contains("linha_digitavel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// E-mail is only queued here, while WhatsApp is sent immediately. With a null config the
        /// whitelist check and the throttle are skipped, and the default daily channel limit
        /// applies.
        /// </summary>
        public async Task EnfileirarRegraAsync(DisparoRegra rule, DisparoContextoFinanceiro context, DateTime reference, CancellationToken ct = default, DisparoConfiguracao? config = null)
        {
            // The whitelist check uses the WhatsApp number, and failing it blocks the e-mail as
            // well as the WhatsApp message.
            if (config is not null && !config.PermiteEnvio(context.Whatsapp))
                return;

            var throttleSeconds = config?.IntervaloDisparoSegundos ?? 0;
            // The lookup runs only when the context has neither the link nor the typed line and
            // the rule's text refers to them. The result is written back into the caller's context
            // object.
            if (context.LinkBoleto is null && context.LinhaDigitavel is null && ReferenciaBoleto(rule))
            {
                var boleto = await _repository.GetBoletoAsync(context.ContaReceberID, ct);
                context.LinkBoleto = boleto.Link;
                context.LinhaDigitavel = boleto.Linha;
            }

            // A null LimiteDiarioEmail means no limit. Otherwise today's count for this rule's
            // e-mails must be below the limit, so with a limit of 3 and a count of 3 the e-mail is
            // skipped.
            if (!string.IsNullOrWhiteSpace(rule.MensagemEmail) &&
                !string.IsNullOrWhiteSpace(context.Email) &&
                (rule.LimiteDiarioEmail is not { } emailLimit ||
                    await _repository.CountTodayAsync(rule.RegraID, "email", reference, ct) < emailLimit))
            {
                var assunto = DisparoTemplateRenderer.Renderizar(rule.AssuntoEmail, context);
                var html = DisparoTemplateRenderer.RenderizarEmailHtml(rule.MensagemEmail, context);
                await _repository.EnqueueEmailAsync(rule, context, context.Email!, assunto, html, reference, ct);
            }

            // Mirrors the e-mail check with >= for the skip. The pattern binds limit only when the
            // rule has one, and the count query runs only in that case.
            if (string.IsNullOrWhiteSpace(rule.MensagemWhatsapp) || string.IsNullOrWhiteSpace(context.Whatsapp) ||
                (rule.LimiteDiarioWhatsapp is { } limit &&
                    await _repository.CountTodayAsync(rule.RegraID, "whatsapp", reference, ct) >= limit))
                return;

            var channels = await _repository.GetWhatsappChannelsAsync(ct);
            // With no channel id, the first connected, unpaused channel flagged AtivoDisparos is
            // used.
            var channel = CanalUtilizavel(channels, null);
            if (channel is null)
                return;

            // This per-channel count covers all WhatsApp sends on the number today, not just this
            // rule's, and is compared with the configured or default daily limit.
            if (await _repository.CountWhatsappHojeAsync(channel.CanalWhatsappID, ct) >= (config?.LimiteDiarioWhatsapp ?? DisparoProtecaoEnvio.LimiteDiarioPadrao))
                return;

            // A null reservation id ends the method without sending or throttling.
            var id = await _repository.ReserveWhatsappAsync(rule, context, channel.CanalWhatsappID, reference, ct);
            if (id is null)
                return;

            try
            {
                var resposta = await EnviarPartesAsync(channel.GUID, context.Whatsapp!, rule.MensagemWhatsapp!, context, ct);
                await _repository.UpdateWhatsappTechnicalAsync(id.Value, "enviado", "aceito", resposta.ExternalId, resposta.Detalhe, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                await _repository.UpdateWhatsappTechnicalAsync(id.Value, "falhou", "falhou", null, ResumirErro(ex), ct);
                // Only failures classified as Restricao pause the number. Other failures leave the
                // channel usable for the next rule.
                if (DisparoProtecaoEnvio.Classificar(ex) == DisparoFalhaTipo.Restricao)
                    await PausarNumeroPorRestricaoAsync(channel, ex, ct);
            }

            // The throttle wait follows every send attempt, failed ones included, but not the
            // early returns above.
            if (throttleSeconds > 0)
                await Task.Delay(DisparoProtecaoEnvio.IntervaloComVariacao(throttleSeconds), ct);
        }

        /// <summary>
        /// Automatic pauses are reconsidered first. The loop then claims campaigns until none is
        /// left or ct is cancelled, and each campaign runs to completion, pause or cancellation
        /// before the next claim.
        /// </summary>
        public async Task ProcessarCampanhasAsync(CancellationToken ct = default)
        {
            await RetomarPausasAutomaticasAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                var campanha = await _repository.ClaimNextCampanhaAsync(ct);
                if (campanha is null)
                    return;

                var campanhaId = campanha.Value.CampanhaID;
                var canalTipo = campanha.Value.CanalTipo;
                var canalId = campanha.Value.CanalID;
                var intervalo = campanha.Value.Intervalo;
                var mensagem = campanha.Value.Mensagem;
                var assunto = campanha.Value.Assunto;
                var tipoAlvo = campanha.Value.TipoAlvo;
                var diaVencimento = campanha.Value.DiaVencimento;
                // The configuration is reread for each campaign, so limit and whitelist changes
                // take effect between campaigns.
                var config = await _repository.GetConfiguracaoAsync(ct);
                var porEmail = canalTipo == "email";
                DisparoCanalWhatsapp? whats = null;
                DisparoEmailConfiguracao? emailConfig = null;

                if (porEmail)
                {
                    emailConfig = await _repository.GetEmailAsync(ct);
                    // Incomplete SMTP settings end the whole call, so no further campaigns are
                    // claimed in this pass.
                    if (emailConfig is null || string.IsNullOrWhiteSpace(emailConfig.Servidor) ||
                        string.IsNullOrWhiteSpace(emailConfig.Remetente) || string.IsNullOrWhiteSpace(emailConfig.Senha))
                        return;
                }
                else
                {
                    var canais = await _repository.GetWhatsappChannelsAsync(ct);
                    // Finds a paused channel the campaign would otherwise use, which lets a
                    // restriction pause be told apart from a plain disconnection.
                    var pausado = canais.FirstOrDefault(x =>
                        x.EnvioPausado && (canalId is null ? x.AtivoDisparos : x.CanalWhatsappID == canalId));
                    whats = CanalUtilizavel(canais, canalId);

                    if (whats is null && pausado is not null)
                    {
                        // The campaign copies the channel's pause code and reason. The fallbacks
                        // are "restricao" and a reason built from the pause end, or from now when
                        // no end is set.
                        await _repository.PauseCampanhaAsync(
                            campanhaId,
                            pausado.EnvioPausaCodigo ?? "restricao",
                            pausado.EnvioPausaMotivo ?? DisparoProtecaoEnvio.MotivoRestricao(pausado.EnvioPausadoAte ?? DateTime.UtcNow),
                            ct);
                        continue;
                    }

                    if (whats is null)
                    {
                        await _repository.PauseCampanhaAsync(campanhaId, "canal_indisponivel",
                            "Conexão do WhatsApp indisponível. A campanha continua automaticamente quando o número reconectar.", ct);
                        continue;
                    }
                }

            // Both flags are per campaign. falhasSeguidas counts only consecutive unknown WhatsApp
            // failures.
            var falhasSeguidas = 0;
            var pausada = false;
            List<(long AlvoID, int ContaReceberID, long PessoaID)> lote;
                // Pending targets are fetched again after each batch of up to 50, and the loop
                // ends when a fetch returns none.
                while ((lote = await _repository.GetPendingAlvosAsync(campanhaId, 50, ct)).Count > 0)
                {
                    // A cancelled campaign returns from the whole method instead of moving on to
                    // the next campaign.
                    if (await _repository.GetCampanhaStatusAsync(campanhaId, ct) == "cancelada")
                        return;

                    foreach (var (alvoId, contaId, pessoaId) in lote)
                    {
                        if (!porEmail)
                        {
                            // The daily channel count is checked before every WhatsApp target, so
                            // a limit reached in the middle of a batch pauses the campaign at that
                            // target.
                            var enviadosHoje = await _repository.CountWhatsappHojeAsync(whats!.CanalWhatsappID, ct);
                            if (enviadosHoje >= config.LimiteDiarioWhatsapp)
                            {
                                await _repository.PauseCampanhaAsync(campanhaId, "limite_diario", DisparoProtecaoEnvio.MotivoLimiteDiario(config.LimiteDiarioWhatsapp), ct);
                                pausada = true;
                                break;
                            }
                        }

                        DisparoContextoFinanceiro? context = null;
                        try
                        {
                            // Overdue-client targets are loaded per person and due day; other
                            // targets are loaded by their receivable id.
                            context = tipoAlvo == "inadimplentes"
                                ? await _repository.LoadInadimplentesAsync(
                                    pessoaId,
                                    diaVencimento,
                                    0,
                                    false,
                                    false,
                                    ct)
                                : await _repository.GetFinancialContextAsync(contaId, ct);
                            if (context is null)
                            {
                                await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null,
                                    tipoAlvo == "inadimplentes" ? "Cliente sem mensalidades vencidas em aberto no momento do envio. Cobrança não enviada." : "Cliente não encontrado.", ct);
                                // A continue inside the try skips the interval delay and the
                                // cancellation check at the end of the loop body, so skipped
                                // targets cost no wait time.
                                continue;
                            }

                            if (!porEmail && string.IsNullOrWhiteSpace(context.Whatsapp))
                            {
                                await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, "Sem WhatsApp cadastrado no momento do envio.", ct);
                                continue;
                            }

                            // The whitelist is checked against the WhatsApp number for e-mail
                            // campaigns too.
                            if (!config.PermiteEnvio(context.Whatsapp))
                            {
                                await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, "Modo teste: cliente fora da whitelist.", ct);
                                continue;
                            }

                            // Revalida elegibilidade inclusive para quem já estava na fila:
                            // uma quitação ou cancelamento de NFS após a montagem da campanha
                            // precisa impedir a cobrança no instante em que o cliente volta.
                            if (tipoAlvo == "inadimplentes")
                            {
                                // This second load replaces context, so the message is rendered
                                // from the fresher result.
                                context = await _repository.LoadInadimplentesAsync(
                                    pessoaId,
                                    diaVencimento,
                                    0,
                                    true,
                                    true,
                                    ct);
                                if (context is null)
                                {
                                    await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null,
                                        "Cliente sem mensalidades vencidas em aberto no momento do envio. Cobrança não enviada.", ct);
                                    continue;
                                }

                                if (!config.PermiteEnvio(context.Whatsapp))
                                {
                                    await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, "Modo teste: cliente fora da whitelist.", ct);
                                    continue;
                                }
                            }

                            if (porEmail)
                            {
                                if (string.IsNullOrWhiteSpace(context.Email))
                                {
                                    await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, "Sem e-mail válido.", ct);
                                    continue;
                                }
                                // The campaign message is assumed to be non-null. A subject that
                                // renders blank falls back to "Comunicado".
                                var html = DisparoTemplateRenderer.RenderizarEmailHtml(mensagem!, context);
                                var titulo = DisparoTemplateRenderer.Renderizar(assunto ?? "", context);
                                if (string.IsNullOrWhiteSpace(titulo))
                                    titulo = "Comunicado";
                                // Campaign e-mails go out directly over SMTP, not through the
                                // e-mail queue.
                                await SendEmailViaSmtpAsync(emailConfig!, context.Email, titulo, html, ct);
                                await _repository.MarkAlvoAsync(campanhaId, alvoId, true, null, null, ct);
                                await _repository.InsertBroadcastEmailHistoryAsync(context, context.Email, titulo, true, null, ct);
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(context.Whatsapp))
                                {
                                    await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, "Sem WhatsApp cadastrado no momento do envio.", ct);
                                    continue;
                                }

                                // Only the first part's external id and detail are stored for the
                                // target.
                                var resultado = await EnviarPartesAsync(whats!.GUID, context.Whatsapp, mensagem!, context, ct);
                                var titulo = resultado.ExternalId;
                                var detalhe = resultado.Detalhe;
                                await _repository.MarkAlvoAsync(campanhaId, alvoId, true, titulo, detalhe, ct);
                                await _repository.InsertBroadcastTechnicalAsync(campanhaId, alvoId, whats.CanalWhatsappID, context, true, titulo, detalhe, ct);
                            }
                            // Any success breaks the run of consecutive failures.
                            falhasSeguidas = 0;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // E-mail failures are never classified, so they never pause the
                            // campaign and never count toward falhasSeguidas. An e-mail campaign
                            // therefore attempts every target.
                            var tipoFalha = porEmail ? DisparoFalhaTipo.Desconhecida : DisparoProtecaoEnvio.Classificar(ex);
                            if (tipoFalha == DisparoFalhaTipo.Restricao)
                            {
                                // The number is paused first, and its reason text is reused for
                                // the campaign pause.
                                var motivoRestricao = await PausarNumeroPorRestricaoAsync(whats!, ex, ct);
                                await _repository.PauseCampanhaAsync(campanhaId, "restricao", motivoRestricao, ct);
                                pausada = true;
                                break;
                            }
                            if (tipoFalha == DisparoFalhaTipo.CanalIndisponivel)
                            {
                                await _repository.PauseCampanhaAsync(campanhaId, "canal_indisponivel",
                                    "Conexão do WhatsApp indisponível. A campanha continua automaticamente quando o número reconectar.", ct);
                                pausada = true;
                                break;
                            }

                            // Reached only for failures that do not pause the campaign. The target
                            // is marked failed with the error truncated by ResumirErro.
                            await _repository.MarkAlvoAsync(campanhaId, alvoId, false, null, ResumirErro(ex), ct);
                            if (context is not null && porEmail)
                            {
                                // The history records the raw subject template, not the rendered
                                // title used in the successful case.
                                await _repository.InsertBroadcastEmailHistoryAsync(context, context.Email ?? "", assunto ?? "", false, ResumirErro(ex), ct);
                            }
                            else if (context is not null)
                            {
                                await _repository.InsertBroadcastTechnicalAsync(campanhaId, alvoId, whats!.CanalWhatsappID, context, false, null, ResumirErro(ex), ct);
                            }

                            // Falhas repetidas consecutivas param o disparo antes de tentar todo o público.
                            if (tipoFalha == DisparoFalhaTipo.Desconhecida && !porEmail)
                            {
                                // A restriction or unavailable-channel failure breaks out before
                                // reaching here. Hitting the limit pauses the campaign with a
                                // "falhas_repetidas" code.
                                falhasSeguidas++;
                                if (falhasSeguidas >= DisparoProtecaoEnvio.LimiteFalhasSeguidas)
                                {
                                    await _repository.PauseCampanhaAsync(campanhaId, "falhas_repetidas",
                                        "Falhas repetidas no envio. Confira a conexão do WhatsApp e retome a campanha.", ct);
                                    pausada = true;
                                    break;
                                }
                            }
                        }

                        // E-mail campaigns wait exactly intervalo seconds; WhatsApp campaigns wait
                        // a varied interval based on it.
                        if (intervalo > 0)
                            await Task.Delay(porEmail ? TimeSpan.FromSeconds(intervalo) : DisparoProtecaoEnvio.IntervaloComVariacao(intervalo), ct);

                        if (await _repository.GetCampanhaStatusAsync(campanhaId, ct) == "cancelada")
                            return;
                    }

                    // The break above leaves only the inner loop, so this flag also stops fetching
                    // further batches.
                    if (pausada)
                        break;
                }

                // Paused campaigns are not finished here. A cancelled campaign has already
                // returned.
                if (!pausada)
                    await _repository.FinishCampanhaIfDoneAsync(campanhaId, ct);
            }
        }

        /// <summary>
        /// With no id, the first channel flagged AtivoDisparos is chosen; otherwise only the
        /// matching id qualifies. The channel must also be connected and not paused, and the first
        /// match in enumeration order wins.
        /// </summary>
        private static DisparoCanalWhatsapp? CanalUtilizavel(IEnumerable<DisparoCanalWhatsapp> canais, int? canalId)
            => canais.FirstOrDefault(x =>
                (canalId is null ? x.AtivoDisparos : x.CanalWhatsappID == canalId) &&
                x.Status == "conectado" && !x.EnvioPausado);

        private async Task RetomarPausasAutomaticasAsync(CancellationToken ct)
        {
            // With no usable default channel, no automatic pause is reconsidered in this call.
            var canal = CanalUtilizavel(await _repository.GetWhatsappChannelsAsync(ct), null);
            if (canal is null)
                return;

            var config = await _repository.GetConfiguracaoAsync(ct);
            // liberado is true while the default channel is still under today's limit. The
            // repository decides which pauses that releases.
            var liberado = await _repository.CountWhatsappHojeAsync(canal.CanalWhatsappID, ct) < config.LimiteDiarioWhatsapp;
            await _repository.ResumeAutomaticPausesAsync(liberado, ct);
        }

        private async Task<string> PausarNumeroPorRestricaoAsync(
            DisparoCanalWhatsapp canal,
            Exception ex,
            CancellationToken ct)
        {
            // The pause end comes from the exception, and the same end drives the reason text
            // stored on the channel and returned to the caller.
            var ate = DisparoProtecaoEnvio.PausaAteUtc(ex);
            var motivo = DisparoProtecaoEnvio.MotivoRestricao(ate);
            await _repository.PauseWhatsappChannelAsync(
                canal.CanalWhatsappID,
                "restricao",
                motivo,
                ate,
                ct);
            return motivo;
        }

        /// <summary>
        /// Sends the rendered message in parts, with a pause between consecutive parts but none
        /// after the last. If a later part throws, the earlier parts have already gone out. An
        /// empty split returns two nulls.
        /// </summary>
        private async Task<(string? ExternalId, string? Detalhe)> EnviarPartesAsync(
            Guid canal,
            string whatsapp,
            string mensagem,
            DisparoContextoFinanceiro context,
            CancellationToken ct)
        {
            var partes = DisparoTemplateRenderer.SepararEmMensagens(mensagem, context);
            string? primeiroExternal = null;
            string? primeiroDetalhe = null;
            for (var i = 0; i < partes.Count; i++)
            {
                // Each part goes to the number as returned by DisparoNumero.ComDDI.
                var resposta = await _gateway.SendTextAsync(canal, DisparoNumero.ComDDI(whatsapp), partes[i], ct);
                if (i == 0)
                {
                    primeiroExternal = resposta.ExternalID;
                    primeiroDetalhe = resposta.Detalhe;
                }

                if (i < partes.Count - 1)
                    await Task.Delay(DisparoProtecaoEnvio.IntervaloEntrePartes(), ct);
            }

            return (primeiroExternal, primeiroDetalhe);
        }

        /// <summary>
        /// Only "pausada" campaigns qualify. A campaign without a channel id releases every paused
        /// channel, while one with an id releases only that channel.
        /// </summary>
        public async Task<(bool Ok, string Mensagem)> RetomarCampanhaAsync(long campanhaID, CancellationToken ct = default)
        {
            var info = await _repository.GetCampanhaAsync(campanhaID, ct);
            if (info is null || info.Value.Status != "pausada")
                return (false, "Somente campanhas pausadas podem ser retomadas.");

            var canais = await _repository.GetWhatsappChannelsAsync(ct);
            var canaisParaLiberar = canais.Where(x =>
                x.EnvioPausado && (info.Value.CanalWhatsappID is null || x.CanalWhatsappID == info.Value.CanalWhatsappID));
            foreach (var canal in canaisParaLiberar)
            {
                // A restriction that has not yet expired refuses the resume. Channels released
                // earlier in this loop stay released.
                if (canal.EnvioPausaCodigo == "restricao" &&
                    canal.EnvioPausadoAte is { } ate && ate > DateTime.UtcNow)
                {
                    // The stored end is converted to UTC-to-Brasília time so the message shows
                    // local time.
                    var limite = TimeZoneInfo.ConvertTimeFromUtc(ate, BrasiliaTimeZone);
                    return (false, $"O número continua restrito pelo WhatsApp até {limite:dd/MM/yyyy HH:mm}. Retomar antes disso pode prolongar o bloqueio ou torná-lo permanente.");
                }

                await _repository.ReleaseWhatsappChannelAsync(canal.CanalWhatsappID, ct);
            }

            // The success message promises sending on the next cycle, because this only changes
            // state and sends nothing itself.
            var liberada = await _repository.ResumeCampanhaAsync(campanhaID, ct);
            return liberada
                ? (true, "Campanha retomada. Os envios continuam no próximo ciclo, respeitando o intervalo e o limite diário.")
                : (false, "Não foi possível retomar a campanha.");
        }

        /// <summary>
        /// The login falls back to the sender address when Usuario is blank. The caller ensures the
        /// server and sender are set.
        /// </summary>
        private static async Task SendEmailViaSmtpAsync(DisparoEmailConfiguracao config, string destino, string assunto, string corpoHtml, CancellationToken ct)
        {
            using var smtp = new SmtpClient(config.Servidor!, config.Porta)
            {
                EnableSsl = config.SSL,
                Credentials = new NetworkCredential(
                    string.IsNullOrWhiteSpace(config.Usuario) ? config.Remetente : config.Usuario,
                    config.Senha)
            };
            using var email = new MailMessage(config.Remetente!, destino, assunto, corpoHtml) { IsBodyHtml = true };
            await smtp.SendMailAsync(email);
        }

        public async Task ProcessarFilaEmailAsync(CancellationToken ct = default)
        {
            var config = await _repository.GetEmailAsync(ct);
            // Needs the same server, sender and password fields as campaign sending; without them
            // nothing is claimed.
            if (config is null || string.IsNullOrWhiteSpace(config.Servidor) || string.IsNullOrWhiteSpace(config.Remetente) || string.IsNullOrWhiteSpace(config.Senha))
                return;

            // Claims up to 25 queued e-mails and builds a new SmtpClient for each one.
            var pending = await _repository.ClaimEmailAsync(25, ct);
            foreach (var (id, item, assunto, html) in pending)
            {
                try
                {
                    using var smtp = new SmtpClient(config.Servidor!, config.Porta) { EnableSsl = config.SSL, Credentials = new NetworkCredential(string.IsNullOrWhiteSpace(config.Usuario) ? config.Remetente : config.Usuario, config.Senha) };
                    using var email = new MailMessage(config.Remetente!, item.Destino!, assunto!, html!) { IsBodyHtml = true };
                    await smtp.SendMailAsync(email);
                    await _repository.FinishEmailAsync(id, true, null, ct);
                }
                catch (Exception ex)
                {
                    // Each failure is recorded on its own item, so the remaining claimed e-mails
                    // are still attempted.
                    await _repository.FinishEmailAsync(id, false, ResumirErro(ex), ct);
                }
            }
        }

        // MailAddress.TryCreate (.NET 5) on net48: the constructor throws for a blank or malformed address.
        private static bool TryCreateMailAddress(string? address)
        {
            // The address is built only to see whether the constructor throws, and the result is
            // discarded.
            try { _ = new MailAddress(address!); return true; }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return false; }
        }

        /// <summary>
        /// Validation runs in order: destination address, existing SMTP configuration, then
        /// password. Each failure throws InvalidOperationException with a user-facing message.
        /// </summary>
        public async Task TestarEmailAsync(string destination, CancellationToken ct = default)
        {
            if (!TryCreateMailAddress(destination))
                throw new InvalidOperationException("Informe um e-mail válido.");
            var config = await _repository.GetEmailAsync(ct) ?? throw new InvalidOperationException("Configure o SMTP antes de enviar o teste.");
            if (string.IsNullOrWhiteSpace(config.Senha))
                throw new InvalidOperationException("A credencial SMTP não está configurada.");

            using var smtp = new SmtpClient(config.Servidor!, config.Porta)
            {
                EnableSsl = config.SSL,
                Credentials = new NetworkCredential(
                    string.IsNullOrWhiteSpace(config.Usuario) ? config.Remetente : config.Usuario,
                    config.Senha)
            };
            using var email = new MailMessage(
                config.Remetente!, destination, "Teste de e-mail — Disparos SyncNFe",
                "<p>Seu canal de e-mail está configurado corretamente.</p>")
            { IsBodyHtml = true };
            await smtp.SendMailAsync(email);
        }
        /// <summary>
        /// Blocking rules fire on any day the client is blocked, as long as Dias contains 0, with
        /// no date check. Payment rules never fire here because they are handled through payment
        /// events.
        /// </summary>
        private static bool DeveDisparar(DisparoRegra rule, DisparoContextoFinanceiro context, DateTime today)
        {
            if (rule.Evento == "bloqueio_programado")
                return context.Bloqueado && rule.Dias.Contains(0);

            if (rule.Evento == "pagamento_confirmado")
                return false;

            // Offsets count from the due date. Due on the 10th with Dias [-3, 0, 2], the rule
            // fires on the 7th, the 10th and the 12th.
            return rule.Dias.Any(day => context.Vencimento.Date.AddDays(day) == today);
        }

        /// <summary>
        /// Keeps at most the first 950 characters of the message.
        /// </summary>
        private static string ResumirErro(Exception ex)
            => ex.Message.Length <= 950 ? ex.Message : ex.Message[..950];
    }
}
