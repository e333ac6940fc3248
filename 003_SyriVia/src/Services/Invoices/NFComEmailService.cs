/*
 * Sends the authorization e-mail for a model 62 invoice. There is a manual path keyed by GUID, for
 * one invoice or a batch, and an automatic path keyed by NotaFiscalID. Both paths resolve a user
 * context and reload the invoice, then stop if its company differs, the authorization guard
 * rejects it, or it was already e-mailed; the manual path can override that last check with
 * reenviar. Otherwise they load the company, SMTP settings, print settings and items, render the
 * print to get the PDF, and take the XML attachment from InvoiceEmailContentHelper. The message
 * goes through SendMailComTimeoutAsync, and the invoice's sent counter is updated only after that
 * call returns. The manual and Safe entry points each open an InvoiceEmailAudit scope and turn
 * exceptions into a failed result or false instead of letting them escape.
 */
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62;
using SyriVia.Services.XmlFiscal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using ConfiguracoesEmailBanco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesEmail;
using ConfiguracoesNF62Banco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesNF62;
using ConfiguracoesPersonalizacaoBanco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesPersonalizacao;
using EmpresasBanco = SyriVia.Classes.AcessoBanco.Cadastros.Empresas;
using NFModelo62Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62;
using NFModelo62ItensBanco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Itens;

namespace SyriVia.Services.Invoices
{
    // Responsável por montar e enviar o e-mail de autorização da NFCom (modelo 62),
    // anexando o PDF de impressão e o XML autorizado (NFCom).

    public sealed class NFComEmailService
    {
        /// <summary>
        /// Default limit for one SMTP send. The automatic path can replace it through smtpTimeout;
        /// the manual path always uses this value.
        /// </summary>
        private static readonly TimeSpan SmtpTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Runs the audited send under a cancellation token whose source fires once the limit has
        /// elapsed.
        /// </summary>
        private static async Task SendMailComTimeoutAsync(
            SmtpClient client,
            MailMessage mensagem,
            TimeSpan? timeout = null)
        {
            // A null timeout falls back to the 120-second default.
            TimeSpan timeoutEfetivo = timeout ?? SmtpTimeout;
            using var timeoutSource = new System.Threading.CancellationTokenSource(timeoutEfetivo);

            try
            {
                await InvoiceEmailAudit
                    .SendAsync(client, mensagem, timeoutSource.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (timeoutSource.IsCancellationRequested)
            {
                // The when filter converts only cancellations seen after this token source fired,
                // so any other cancellation propagates unchanged. With the default limit the
                // message reads "120 segundos", because the seconds are formatted with no
                // decimals.
                throw new TimeoutException(
                    $"O envio do e-mail NFCom excedeu o limite de {timeoutEfetivo.TotalSeconds:0} segundos.",
                    ex);
            }
        }

        /// <summary>
        /// Envio manual da NFCom por GUID.
        /// </summary>
        public async Task<NFComEmailManualResult> EnviarEmailNFComManualAsync(
            int empresaID,
            Guid guid,
            int usuarioID,
            bool reenviar,
            string contentRootPath = null,
            IEnumerable<string> extraSearchRoots = null,
            Action<string> log = null,
            string auditOrigin = "API")
        {
            // The audit scope gets NotaFiscalID 0 because only the GUID is known at this point.
            // The using disposes the scope after Result or Fail has recorded the outcome.
            using var emailAudit = InvoiceEmailAudit.Begin(
                empresaID,
                62,
                0,
                guid,
                auditOrigin,
                usuarioID,
                "manual");
            try
            {
                // All validation and sending live in the inner method, so every exit, whether an
                // early return or an exception, is reported to this one audit scope.
                var resultado = await EnviarEmailNFComManualAsyncInternal(
                    empresaID,
                    guid,
                    usuarioID,
                    reenviar,
                    contentRootPath,
                    extraSearchRoots,
                    log).ConfigureAwait(false);

                emailAudit.Result(resultado.Sucesso, resultado.Mensagem);
                return resultado;
            }
            catch (Exception ex)
            {
                // Any exception, including the TimeoutException from the send, is recorded and
                // becomes a failure result. That result carries only the requested GUID, because
                // the invoice may never have loaded.
                emailAudit.Fail(ex);
                string mensagemFalha = $"Falha ao enviar e-mail da NFCom 62 GUID {guid}: {ex.Message}";
                log?.Invoke(mensagemFalha);
                return CriarFalhaManual(mensagemFalha, null, guid);
            }
        }

        private async Task<NFComEmailManualResult> EnviarEmailNFComManualAsyncInternal(
            int empresaID,
            Guid guid,
            int usuarioID,
            bool reenviar,
            string contentRootPath,
            IEnumerable<string> extraSearchRoots,
            Action<string> log)
        {
            // A non-positive company or Guid.Empty is refused before any database access.
            if (empresaID <= 0 || guid == Guid.Empty)
            {
                return CriarFalhaManual("Empresa ou GUID inválido.", null, guid);
            }

            // A usuarioID of 0 or less becomes the system user. The object is built here with IP
            // "API", so ResolveUsuario only fills in gaps.
            UsuarioBO usuario = ResolveUsuario(empresaID, new UsuarioBO
            {
                EmpresaID = empresaID,
                UserID = usuarioID > 0 ? usuarioID : Utils.SyncUserIDSistema,
                IP = "API"
            });

            var dtNFBanco = new NFModelo62Banco(usuario);
            NFModelo62 nota = dtNFBanco.SelectByDetailsGUID(guid);

            // The invoice is looked up by GUID and then compared with the company. A GUID
            // belonging to another company therefore gets the same "not found" answer as a missing
            // one.
            if (nota == null || nota.EmpresaID != empresaID)
            {
                return CriarFalhaManual("Nota fiscal não encontrada.", null, guid);
            }

            // The guard receives null as its second argument, and its message is returned
            // unchanged when it refuses.
            var autorizacaoEmail = InvoiceEmailAuthorizationGuard.ValidateModel62(nota, null);
            if (!autorizacaoEmail.Authorized)
            {
                return CriarFalhaManual(autorizacaoEmail.Message, nota);
            }

            // An invoice already e-mailed goes out again only when reenviar is true. The automatic
            // path has no such override.
            if (nota.EmailEnviado && !reenviar)
            {
                return CriarFalhaManual("E-mail já enviado anteriormente. Informe Reenviar=true para reenviar.", nota);
            }

            // The address is trimmed and recorded in the audit before the blank check, so even a
            // "no address" failure shows what was read.
            string emailDestinatario = nota.Destinatario?.Email?.Trim() ?? string.Empty;
            InvoiceEmailAudit.Current?.SetRecipients(emailDestinatario);

            if (string.IsNullOrWhiteSpace(emailDestinatario))
            {
                return CriarFalhaManual("Nota sem e-mail do destinatário.", nota);
            }

            var empresaBanco = new EmpresasBanco(usuario);
            Empresas empresa = empresaBanco.SelectByID(empresaID);
            if (empresa == null)
            {
                return CriarFalhaManual("Empresa vinculada ao token não encontrada.", nota);
            }

            var emailBanco = new ConfiguracoesEmailBanco(usuario);
            ConfiguracoesEmail smtp = emailBanco.SelectByEmpresaID(empresaID);
            // This checks for a server, a sender and a positive port, and the Porta.Value call
            // below relies on that check.
            if (!ConfiguracaoSmtpValida(smtp))
            {
                return CriarFalhaManual("SMTP não configurado. Configure o e-mail antes de enviar notas fiscais.", nota);
            }

            // ConfiguracaoSmtpValida only checks that the sender is not blank; here it must also
            // parse as a MailAddress.
            if (!TryCreateMailAddress(smtp.EmailRemetente, out MailAddress emailRemetente))
            {
                return CriarFalhaManual("SMTP não configurado. Configure um e-mail remetente válido.", nota);
            }

            var configuracoesNF62Banco = new ConfiguracoesNF62Banco(usuario);
            // The settings may be null. In that case the landscape flag passed to the print
            // becomes false.
            ConfiguracoesNF62 configuracoesNF62 = configuracoesNF62Banco.SelectByEmpresaID(empresaID);

            var itensBanco = new NFModelo62ItensBanco(usuario);
            // The second query runs only when the first returns null; an empty list from the first
            // query is kept as it is.
            List<NFModelo62_Itens> itens =
                itensBanco.Itens_SelectByNotaFiscalID(nota.NotaFiscalID)
                ?? itensBanco.SelectByNotaFiscalID(nota.NotaFiscalID)
                ?? new List<NFModelo62_Itens>();

            // ResolverLogos catches its own failures and returns two empty strings, so this call
            // does not stop the send.
            var (printLogo, emailLogo) = ResolverLogos(usuario, contentRootPath);
            string caminhoImagemImpressao = ObterDiretorioImagemImpressao();

            // The orientation argument is true only when OrientacaoImpressao equals 1.
            var print = new NFCom(
                configuracoesNF62,
                nota,
                itens,
                empresa,
                usuario,
                configuracoesNF62?.OrientacaoImpressao == 1,
                printLogo,
                caminhoImagemImpressao,
                true,
                true);

            // On the manual path a PDF is mandatory; the automatic path can send without one.
            if (print.PDF == null || print.PDF.Length == 0)
            {
                return CriarFalhaManual("PDF da impressão indisponível.", nota);
            }

            string chaveAcesso = nota.Envio?.Chave ?? string.Empty;
            // The emitter CNPJ stored on the invoice is preferred, with the company record's CNPJ
            // as the fallback.
            string cnpjEmitente = InvoiceEmailContentHelper.FirstNonEmpty(
                nota.Emitente?.CNPJCPF,
                empresa.CNPJ);

            // The manual path has no XML document in memory, so document and name are null. The
            // helper gets only the model, the CNPJ, the access key and the path roots.
            Attachment attachmentXml = InvoiceEmailContentHelper.CreateXmlAttachment(
                XmlFiscalModelo.NFCom62,
                cnpjEmitente,
                chaveAcesso,
                null,
                null,
                contentRootPath,
                extraSearchRoots);

            if (attachmentXml == null)
            {
                return CriarFalhaManual("XML autorizado/processado indisponível.", nota);
            }

            // Recipients are parsed after the XML attachment exists, so on this exit it must be
            // disposed by hand, because the using below that would own it is never reached. In the
            // test environment the invoice address is replaced by the internal list.
            if (!TryParseDestinatarios(
                    ObterDestinatariosAutomaticos(emailDestinatario),
                    out IReadOnlyList<MailAddress> destinatarios,
                    out string mensagemDestinatario))
            {
                attachmentXml.Dispose();
                return CriarFalhaManual(mensagemDestinatario, nota);
            }

            // Both attachments are disposed when this block exits, whether the send succeeds or
            // throws. The PDF attachment wraps a MemoryStream over the rendered bytes.
            using (attachmentXml)
            using (var attachmentPdf = new Attachment(new MemoryStream(print.PDF), $"NFCom_Numero_{nota.NumeroNF}.pdf", "application/pdf"))
            {
                using (var mensagem = new MailMessage())
                {
                    mensagem.From = emailRemetente;
                    foreach (MailAddress destinatario in destinatarios)
                    {
                        mensagem.To.Add(destinatario);
                    }

                    // The display name is the first non-empty value among the emitter's legal
                    // name, the company's trade name and the company's legal name.
                    string emitenteNome = InvoiceEmailContentHelper.FirstNonEmpty(
                        nota.Emitente?.Razao,
                        empresa.NomeFantasia,
                        empresa.RazaoSocial);
                    // Falls back from the invoice totals to the item sum and then to the stored
                    // total text; see ObterValorTotalEmail.
                    string valorTotalEmail = ObterValorTotalEmail(nota, itens);
                    // The homologation flag changes both the title and the body.
                    bool homologacao = InvoiceEmailContentHelper.IsHomologation(nota.TipoAmbiente);
                    string tituloEmail =
                        InvoiceEmailContentHelper.BuildAuthorizedInvoiceTitle("NFCom (62)", homologacao);
                    string bodyEmail = InvoiceEmailContentHelper.BuildAuthorizedInvoiceBody(
                        "NFCom (62)",
                        emitenteNome,
                        cnpjEmitente,
                        nota.Destinatario?.Razao,
                        nota.NumeroNF.ToString(),
                        nota.Serie.ToString(),
                        nota.DataEmissao,
                        valorTotalEmail,
                        chaveAcesso,
                        homologacao);
                    mensagem.Body = InvoiceEmailContentHelper.BuildStandardEmailLayout(
                        tituloEmail,
                        bodyEmail,
                        emailLogo,
                        "Logotipo de " + emitenteNome);

                    // For invoice 15, series 1, this gives "<title> - <emitter> - Nº 15 Série 1".
                    // FormatarAssuntoPadrao then receives the invoice's own address even when test
                    // recipients have replaced the To list.
                    string assuntoBase = $"{tituloEmail} - {emitenteNome} - Nº {nota.NumeroNF} Série {nota.Serie}";
                    mensagem.Subject = EnviarEmail.FormatarAssuntoPadrao(emailDestinatario, assuntoBase);
                    mensagem.IsBodyHtml = true;
                    mensagem.BodyEncoding = Encoding.UTF8;
                    mensagem.SubjectEncoding = Encoding.UTF8;

                    mensagem.Attachments.Add(attachmentPdf);
                    mensagem.Attachments.Add(attachmentXml);

                    // Porta.Value was confirmed by ConfiguracaoSmtpValida above.
                    using var client = new SmtpClient(smtp.ServidorSMTP, smtp.Porta.Value);
                    // A null SSL setting means SSL is not used.
                    client.EnableSsl = smtp.SSL.GetValueOrDefault();

                    // Credentials are set only when a username exists; a null password becomes an
                    // empty string.
                    if (!string.IsNullOrWhiteSpace(smtp.Usuario))
                    {
                        client.Credentials = new System.Net.NetworkCredential(
                            smtp.Usuario,
                            smtp.Senha ?? string.Empty);
                    }

                    // Send failures, including the timeout, propagate to the catch in
                    // EnviarEmailNFComManualAsync.
                    await SendMailComTimeoutAsync(client, mensagem).ConfigureAwait(false);
                }
            }

            // The counter is updated only after the send returned. If the update fails, the result
            // reports failure even though the message was already handed to SMTP.
            bool emailMarcado = dtNFBanco.Update_EmailEnviadoQtde(empresaID, nota.NotaFiscalID);
            if (!emailMarcado)
            {
                string mensagemFalha = $"NFCom 62 NotaFiscalID {nota.NotaFiscalID}: e-mail enviado, mas não foi possível atualizar controle de envio.";
                log?.Invoke(mensagemFalha);
                return CriarFalhaManual("E-mail enviado, mas não foi possível atualizar controle de envio.", nota);
            }

            log?.Invoke($"NFCom 62 NotaFiscalID {nota.NotaFiscalID}: e-mail enviado com sucesso.");
            return CriarSucessoManual(nota);
        }

        /// <summary>
        /// Envio manual em lote por GUID.
        /// Cada GUID é processado individualmente; falhas não impedem os demais envios.
        /// </summary>
        public async Task<NFComEmailManualLoteResult> EnviarEmailNFComManualLoteAsync(
            int empresaID,
            IEnumerable<Guid> guids,
            int usuarioID,
            bool reenviar,
            string contentRootPath = null,
            IEnumerable<string> extraSearchRoots = null,
            Action<string> log = null,
            string auditOrigin = "API")
        {
            // Holds one result per GUID that survives filtering, in the order the GUIDs were
            // given.
            var resultados = new List<NFComEmailManualResult>();

            // A null collection and a collection with only empty GUIDs both produce this same
            // answer (see the check after the loop).
            if (guids == null)
            {
                return new NFComEmailManualLoteResult
                {
                    Enviados = 0,
                    Falhas = 0,
                    Mensagem = "Informe ao menos uma nota fiscal.",
                    Resultados = resultados
                };
            }

            // Empty GUIDs are dropped and duplicates are sent once; for example {A, Empty, A, B}
            // sends A and then B. Sends run one at a time, each with its own audit scope, and
            // because the manual method returns a failure instead of throwing, one bad GUID does
            // not stop the rest.
            foreach (Guid guid in guids.Where(g => g != Guid.Empty).Distinct())
            {
                resultados.Add(await EnviarEmailNFComManualAsync(
                    empresaID,
                    guid,
                    usuarioID,
                    reenviar,
                    contentRootPath,
                    extraSearchRoots,
                    log,
                    auditOrigin).ConfigureAwait(false));
            }

            if (resultados.Count == 0)
            {
                return new NFComEmailManualLoteResult
                {
                    Enviados = 0,
                    Falhas = 0,
                    Mensagem = "Informe ao menos uma nota fiscal.",
                    Resultados = resultados
                };
            }

            // Falhas counts every result without Sucesso, including refusals such as "already
            // sent" or "not found".
            int totalEnviados = resultados.Count(r => r.Sucesso);

            return new NFComEmailManualLoteResult
            {
                Enviados = totalEnviados,
                Falhas = resultados.Count - totalEnviados,
                Mensagem = "Processamento de e-mails finalizado.",
                Resultados = resultados
            };
        }

        /// <summary>
        /// The returned task is discarded, so the caller gets neither the outcome nor a way to wait
        /// for it. Exceptions raised inside EnviarEmailNFComSafeAsync's try block are caught there
        /// and become false. Call EnviarEmailNFComSafeAsync directly when the result is needed.
        /// </summary>
        public void EnviarEmailNFComAsync(
            int empresaID,
            long notaFiscalID,
            XmlDocument document,
            string name,
            UsuarioBO usuario = null,
            Action<string> log = null,
            string contentRootPath = null,
            IEnumerable<string> extraSearchRoots = null,
            bool exigirPdfEXml = false)
        {
            _ = EnviarEmailNFComSafeAsync(
                empresaID,
                notaFiscalID,
                document,
                name,
                usuario,
                log,
                contentRootPath,
                extraSearchRoots,
                exigirPdfEXml);
        }

        /// <summary>
        /// Returns true only when the message was sent and the invoice was then marked as e-mailed.
        /// </summary>
        public async Task<bool> EnviarEmailNFComSafeAsync(
            int empresaID,
            long notaFiscalID,
            XmlDocument document,
            string name,
            UsuarioBO usuario = null,
            Action<string> log = null,
            string contentRootPath = null,
            IEnumerable<string> extraSearchRoots = null,
            bool exigirPdfEXml = false,
            TimeSpan? smtpTimeout = null)
        {
            // The NotaFiscalID is known and the GUID is not. The user may be null, in which case
            // the audit receives a null user ID.
            using var emailAudit = InvoiceEmailAudit.Begin(
                empresaID,
                62,
                notaFiscalID,
                null,
                "API",
                usuario?.UserID,
                "automatico");
            try
            {
                // log is rewrapped so each message also reaches emailAudit.Observe. The catch
                // below uses this wrapper as well.
                var originalLog = log;
                log = message =>
                {
                    emailAudit.Observe(message);
                    originalLog?.Invoke(message);
                };

                // A null smtpTimeout uses the 120-second default.
                bool resultado = await EnviarEmailNFComAsyncInternal(
                    empresaID,
                    notaFiscalID,
                    document,
                    name,
                    usuario,
                    log,
                    contentRootPath,
                    extraSearchRoots,
                    exigirPdfEXml,
                    smtpTimeout ?? SmtpTimeout).ConfigureAwait(false);

                // Called for both true and false results; only an exception leads to Fail.
                emailAudit.CompleteWithoutSmtp();
                return resultado;
            }
            catch (Exception ex)
            {
                // Reached only by exceptions thrown outside the inner send block, such as database
                // loads or rendering the print.
                emailAudit.Fail(ex);
                log?.Invoke($"Falha ao enviar e-mail da NFCom 62 NotaFiscalID {notaFiscalID}: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> EnviarEmailNFComAsyncInternal(
            int empresaID,
            long notaFiscalID,
            XmlDocument document,
            string name,
            UsuarioBO usuario,
            Action<string> log,
            string contentRootPath,
            IEnumerable<string> extraSearchRoots,
            bool exigirPdfEXml,
            TimeSpan smtpTimeout)
        {
            // A non-positive company or NotaFiscalID is refused before any lookup.
            if (empresaID <= 0 || notaFiscalID <= 0)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: empresa ou nota fiscal inválida para envio de e-mail.");
            }

            // ResolveUsuario may change the caller's UsuarioBO by filling in a missing EmpresaID
            // or UserID.
            UsuarioBO usuarioEmail = ResolveUsuario(empresaID, usuario);

            var dtNFBanco = new NFModelo62Banco(usuarioEmail);
            // The summary record is loaded first because its GUID is needed to load the full
            // details.
            NFModelo62 notaRetorno = dtNFBanco.SelectByID(notaFiscalID);
            if (notaRetorno == null)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: nota não encontrada para envio de e-mail.");
            }

            if (notaRetorno.EmpresaID != empresaID)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: empresa da nota ({notaRetorno.EmpresaID}) diferente da empresa informada ({empresaID}).");
            }

            // Automatic sends never repeat. The flag is checked here on the summary and again on
            // the details below.
            if (notaRetorno.EmailEnviado)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: e-mail já enviado anteriormente.");
            }

            if (!notaRetorno.GUID.HasValue)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: nota sem GUID para carregar dados completos.");
            }

            // The full record (emitter, recipient, totals, access key) comes only from this GUID
            // lookup.
            NFModelo62 nota = dtNFBanco.SelectByDetailsGUID(notaRetorno.GUID.Value);

            if (nota == null)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: não foi possível carregar os dados completos da nota.");
            }

            // The company is checked again because the details are a separate read from the
            // summary.
            if (nota.EmpresaID != empresaID)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: empresa dos detalhes ({nota.EmpresaID}) diferente da empresa informada ({empresaID}).");
            }

            var autorizacaoEmail = InvoiceEmailAuthorizationGuard.ValidateModel62(nota, null);
            if (!autorizacaoEmail.Authorized)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: {autorizacaoEmail.Message}");
            }

            if (nota.EmailEnviado)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: detalhes retornaram e-mail já enviado.");
            }

            string emailDestinatario = nota.Destinatario?.Email?.Trim() ?? string.Empty;
            InvoiceEmailAudit.Current?.SetRecipients(emailDestinatario);

            // Unlike the other refusals this one logs directly, but the effect is the same: false
            // plus a log line.
            if (string.IsNullOrWhiteSpace(emailDestinatario))
            {
                log?.Invoke($"NFCom 62 NotaFiscalID {notaFiscalID} não possui e-mail do destinatário.");
                return false;
            }

            var empresaBanco = new EmpresasBanco(usuarioEmail);
            Empresas empresa = empresaBanco.SelectByID(empresaID);
            if (empresa == null)
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: empresa {empresaID} não encontrada para montar e-mail.");
            }

            var emailBanco = new ConfiguracoesEmailBanco(usuarioEmail);
            ConfiguracoesEmail smtp = emailBanco.SelectByEmpresaID(empresaID);
            if (!ConfiguracaoSmtpValida(smtp))
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: SMTP não configurado. Configure o e-mail da empresa antes de enviar notas fiscais.");
            }

            if (!TryCreateMailAddress(smtp.EmailRemetente, out MailAddress emailRemetente))
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: SMTP não configurado. Configure um e-mail remetente válido.");
            }

            // Recipients are validated before the print is rendered, so a bad address fails
            // without building the PDF.
            if (!TryParseDestinatarios(
                    ObterDestinatariosAutomaticos(emailDestinatario),
                    out IReadOnlyList<MailAddress> destinatarios,
                    out string mensagemDestinatario))
            {
                return LogAndReturnFalse(log, $"NFCom 62 NotaFiscalID {notaFiscalID}: {mensagemDestinatario}");
            }

            var configuracoesNF62Banco = new ConfiguracoesNF62Banco(usuarioEmail);
            ConfiguracoesNF62 configuracoesNF62 = configuracoesNF62Banco.SelectByEmpresaID(empresaID);

            var itensBanco = new NFModelo62ItensBanco(usuarioEmail);
            // Same item fallback as the manual path: the second query runs only when the first
            // returns null.
            List<NFModelo62_Itens> itens =
                itensBanco.Itens_SelectByNotaFiscalID(nota.NotaFiscalID)
                ?? itensBanco.SelectByNotaFiscalID(nota.NotaFiscalID)
                ?? new List<NFModelo62_Itens>();

            var (printLogo, emailLogo) = ResolverLogos(usuarioEmail, contentRootPath);
            string caminhoImagemImpressao = ObterDiretorioImagemImpressao();

            var print = new NFCom(
                configuracoesNF62,
                nota,
                itens,
                empresa,
                usuarioEmail,
                configuracoesNF62?.OrientacaoImpressao == 1,
                printLogo,
                caminhoImagemImpressao,
                true,
                true);

            // Every attachment goes into this list, and the finally below disposes them on every
            // exit, including the early returns for missing attachments.
            var attachments = new List<Attachment>();
            try
            {
                // The PDF is optional here and is attached only when bytes exist.
                if (print.PDF != null && print.PDF.Length > 0)
                {
                    string nomeArquivo = $"NFCom_Numero_{nota.NumeroNF}.pdf";
                    attachments.Add(new Attachment(new MemoryStream(print.PDF), nomeArquivo, "application/pdf"));
                }

                string chaveAcesso = nota.Envio?.Chave ?? string.Empty;
                string cnpjEmitente = InvoiceEmailContentHelper.FirstNonEmpty(
                    nota.Emitente?.CNPJCPF,
                    empresa.CNPJ);

                // Passes the caller's in-memory XML document and name along with the CNPJ, access
                // key and path roots.
                Attachment xmlAttachment = InvoiceEmailContentHelper.CreateXmlAttachment(
                    XmlFiscalModelo.NFCom62,
                    cnpjEmitente,
                    chaveAcesso,
                    document,
                    name,
                    contentRootPath,
                    extraSearchRoots);

                if (xmlAttachment != null)
                {
                    attachments.Add(xmlAttachment);
                }

                // If the PDF exists but the XML attachment is null, Count is 1: with exigirPdfEXml
                // set the send is refused, otherwise it continues with the PDF alone.
                if (exigirPdfEXml && attachments.Count < 2)
                {
                    log?.Invoke($"NFCom 62 NotaFiscalID {notaFiscalID}: o PDF e o XML processado são obrigatórios para o envio por e-mail.");
                    return false;
                }

                // Without the requirement, at least one attachment must exist.
                if (!exigirPdfEXml && attachments.Count == 0)
                {
                    log?.Invoke($"NFCom 62 NotaFiscalID {notaFiscalID} não possui PDF/XML disponível para envio por e-mail.");
                    return false;
                }

                string emitenteNome = InvoiceEmailContentHelper.FirstNonEmpty(
                    nota.Emitente?.Razao,
                    empresa.NomeFantasia,
                    empresa.RazaoSocial);
                string valorTotalEmail = ObterValorTotalEmail(nota, itens);
                bool homologacaoEmail = InvoiceEmailContentHelper.IsHomologation(nota.TipoAmbiente);
                string tituloEmail =
                    InvoiceEmailContentHelper.BuildAuthorizedInvoiceTitle("NFCom (62)", homologacaoEmail);
                string assunto = $"{tituloEmail} - {emitenteNome} - Nº {nota.NumeroNF} Série {nota.Serie}";
                string corpoHtml = InvoiceEmailContentHelper.BuildAuthorizedInvoiceBody(
                    "NFCom (62)",
                    emitenteNome,
                    cnpjEmitente,
                    nota.Destinatario?.Razao,
                    nota.NumeroNF.ToString(),
                    nota.Serie.ToString(),
                    nota.DataEmissao,
                    valorTotalEmail,
                    chaveAcesso,
                    homologacaoEmail);

                // This inner catch turns any failure during the send or the counter update into a
                // logged false. Those failures do not reach the Safe catch, so the audit ends
                // through CompleteWithoutSmtp, not Fail.
                try
                {
                    using (var mensagem = new MailMessage())
                    using (var client = new SmtpClient(smtp.ServidorSMTP, smtp.Porta.Value))
                    {
                        mensagem.From = emailRemetente;
                        foreach (MailAddress destinatario in destinatarios)
                        {
                            mensagem.To.Add(destinatario);
                        }
                        mensagem.Subject = EnviarEmail.FormatarAssuntoPadrao(emailDestinatario, assunto);
                        mensagem.SubjectEncoding = Encoding.UTF8;
                        mensagem.IsBodyHtml = true;
                        mensagem.BodyEncoding = Encoding.UTF8;
                        mensagem.Body = InvoiceEmailContentHelper.BuildStandardEmailLayout(
                            tituloEmail,
                            corpoHtml,
                            emailLogo,
                            "Logotipo de " + emitenteNome);
                        foreach (Attachment attachment in attachments)
                        {
                            mensagem.Attachments.Add(attachment);
                        }

                        client.EnableSsl = smtp.SSL.GetValueOrDefault();
                        if (!string.IsNullOrWhiteSpace(smtp.Usuario))
                        {
                            client.Credentials = new System.Net.NetworkCredential(
                                smtp.Usuario,
                                smtp.Senha ?? string.Empty);
                        }

                        await SendMailComTimeoutAsync(client, mensagem, smtpTimeout).ConfigureAwait(false);
                    }

                    // Marked only after the send returned without throwing.
                    bool emailMarcado = dtNFBanco.Update_EmailEnviadoQtde(empresaID, notaFiscalID);
                    if (!emailMarcado)
                    {
                        log?.Invoke($"NFCom 62 NotaFiscalID {notaFiscalID}: e-mail enviado, mas não foi possível marcar EmailEnviado no banco.");
                    }

                    // The result follows the update, so a message that went out but could not be
                    // marked reports false.
                    return emailMarcado;
                }
                catch (Exception ex)
                {
                    return LogAndReturnFalse(log, $"Falha ao enviar e-mail da NFCom 62 NotaFiscalID {notaFiscalID}: {ex.Message}");
                }
            }
            finally
            {
                // Disposing each attachment also releases the PDF MemoryStream it wraps.
                foreach (Attachment attachment in attachments)
                {
                    attachment.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the invoice identity fields and sets the fixed success message.
        /// </summary>
        private static NFComEmailManualResult CriarSucessoManual(NFModelo62 nota)
        {
            NFComEmailManualResult resultado = CriarResultadoManual(nota);
            resultado.Sucesso = true;
            resultado.Mensagem = "E-mail enviado com sucesso.";
            return resultado;
        }

        /// <summary>
        /// Builds the total shown in the e-mail from a chain of fallbacks and formats it as
        /// currency when it is positive.
        /// </summary>
        private static string ObterValorTotalEmail(NFModelo62 nota, IEnumerable<NFModelo62_Itens> itens)
        {
            decimal valorTotal = 0m;

            if (nota?.Totais != null)
            {
                // Total_NF is used when positive; otherwise Total_Prod_Serv is taken, even if it
                // is zero.
                valorTotal = nota.Totais.Total_NF > 0
                    ? nota.Totais.Total_NF
                    : nota.Totais.Total_Prod_Serv;
            }

            if (valorTotal <= 0 && itens != null)
            {
                // For example, with Totais null and items of 100 and 50.25 the total is 150.25. A
                // null item or a null ValorTotal counts as 0.
                valorTotal = itens.Sum(item => item?.ValorTotal ?? 0m);
            }

            // When the value is still zero or negative, the invoice's TotalNF text is returned
            // without formatting; with a null invoice that text is read through ?. and is null.
            return valorTotal > 0
                ? InvoiceEmailContentHelper.FormatCurrency(valorTotal)
                : InvoiceEmailContentHelper.FirstNonEmpty(nota?.TotalNF);
        }

        /// <summary>
        /// The GUID from the invoice wins. The guid argument is used only when the invoice is null
        /// or has no GUID, as with the early "Empresa ou GUID inválido" and "not found" returns.
        /// </summary>
        private static NFComEmailManualResult CriarFalhaManual(string mensagem, NFModelo62 nota = null, Guid? guid = null)
        {
            NFComEmailManualResult resultado = CriarResultadoManual(nota);
            resultado.Sucesso = false;
            resultado.Mensagem = mensagem;
            if (!resultado.GUID.HasValue)
            {
                resultado.GUID = guid;
            }

            return resultado;
        }

        /// <summary>
        /// With no invoice, only Mensagem is set, to empty; the other fields keep their defaults.
        /// </summary>
        private static NFComEmailManualResult CriarResultadoManual(NFModelo62 nota)
        {
            if (nota == null)
            {
                return new NFComEmailManualResult { Mensagem = string.Empty };
            }

            return new NFComEmailManualResult
            {
                NotaFiscalID = nota.NotaFiscalID,
                GUID = nota.GUID,
                NumeroNF = nota.NumeroNF,
                Serie = nota.Serie,
                Chave = nota.Envio?.Chave ?? string.Empty,
                EmailDestinatario = nota.Destinatario?.Email ?? string.Empty
            };
        }

        /// <summary>
        /// Requires a non-null setting, a non-blank server and sender, and a port greater than
        /// zero.
        /// </summary>
        private static bool ConfiguracaoSmtpValida(ConfiguracoesEmail smtp)
        {
            return smtp != null
                && !string.IsNullOrWhiteSpace(smtp.ServidorSMTP)
                && !string.IsNullOrWhiteSpace(smtp.EmailRemetente)
                && smtp.Porta.HasValue
                && smtp.Porta.Value > 0;
        }

        /// <summary>
        /// In the test environment the real recipient is replaced by the internal list joined with
        /// ';', which TryParseDestinatarios splits again.
        /// </summary>
        private static string ObterDestinatariosAutomaticos(string emailDestinatario)
        {
            return EnviarEmail.UsaDestinatariosInternosNoAmbienteDeTeste()
                ? string.Join(";", EnviarEmail.GetDestinatariosInternosNoAmbienteDeTeste())
                : emailDestinatario;
        }

        /// <summary>
        /// Turns a ';' or ','-separated list into addresses. The whole list is rejected if any one
        /// entry fails.
        /// </summary>
        private static bool TryParseDestinatarios(
            string emails,
            out IReadOnlyList<MailAddress> destinatarios,
            out string mensagem)
        {
            var itens = new List<MailAddress>();
            mensagem = string.Empty;

            string[] partes = (emails ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string parte in partes)
            {
                if (!TryCreateMailAddress(parte, out MailAddress endereco))
                {
                    destinatarios = Array.Empty<MailAddress>();
                    mensagem = "E-mail do destinatário inválido.";
                    return false;
                }

                itens.Add(endereco);
            }

            // Reached when the input was null or contained only separators.
            if (itens.Count == 0)
            {
                destinatarios = Array.Empty<MailAddress>();
                mensagem = "Nota sem e-mail do destinatário.";
                return false;
            }

            destinatarios = itens;
            return true;
        }

        /// <summary>
        /// Blank input returns false without trying to parse. Otherwise the trimmed text goes to
        /// MailAddress, and any exception it throws becomes false with a null address.
        /// </summary>
        private static bool TryCreateMailAddress(string email, out MailAddress mailAddress)
        {
            mailAddress = null;

            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                mailAddress = new MailAddress(email.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool LogAndReturnFalse(Action<string> log, string message)
        {
            log?.Invoke(message);
            return false;
        }

        /// <summary>
        /// With no user, returns a new one for the company and the system user ID. With a user, it
        /// mutates and returns that same object.
        /// </summary>
        private static UsuarioBO ResolveUsuario(int empresaID, UsuarioBO usuario)
        {
            if (usuario == null)
            {
                return new UsuarioBO
                {
                    EmpresaID = empresaID,
                    UserID = Utils.SyncUserIDSistema
                };
            }

            // Only a missing or non-positive EmpresaID is replaced; a positive one is kept even if
            // it differs from empresaID.
            if (!usuario.EmpresaID.HasValue || usuario.EmpresaID.Value <= 0)
            {
                usuario.EmpresaID = empresaID;
            }

            // A missing or non-positive UserID becomes the system user.
            if (!usuario.UserID.HasValue || usuario.UserID.Value <= 0)
            {
                usuario.UserID = Utils.SyncUserIDSistema;
            }

            return usuario;
        }

        /// <summary>
        /// Reads the personalization logo and the company flag, then asks InvoicePrintLogoHelper
        /// for one logo for the print and one for the e-mail.
        /// </summary>
        private static (string PrintLogo, string EmailLogo) ResolverLogos(UsuarioBO usuario, string contentRootPath)
        {
            try
            {
                var personalizacaoBanco = new ConfiguracoesPersonalizacaoBanco(usuario);
                ConfiguracoesPersonalizacao personalizacao = personalizacaoBanco.SelectByEmpresaID();

                var empresaBanco = new EmpresasBanco(usuario);
                // Uses the company from the user context, which ResolveUsuario has already filled.
                Empresas empresa = empresaBanco.SelectByID(usuario.EmpresaID.GetValueOrDefault());

                // The TesteContato flag is passed to both resolvers unchanged; a null company
                // gives false.
                bool possuiVersaoSite = empresa?.TesteContato ?? false;

                return
                (
                    InvoicePrintLogoHelper.ResolvePrintLogo(
                        possuiVersaoSite,
                        personalizacao?.Logo_Imagem,
                        contentRootPath),
                    InvoicePrintLogoHelper.ResolveEmailLogo(
                        possuiVersaoSite,
                        personalizacao?.Logo_Imagem,
                        contentRootPath,
                        Utils.pathSistema)
                );
            }
            catch
            {
                // Any failure in the lookups or resolvers yields empty strings, which are passed
                // on to the print and the e-mail layout.
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Returns the first existing wwwroot/img folder, searching from the application base
        /// directory upward.
        /// </summary>
        private static string ObterDiretorioImagemImpressao()
        {
            string baseDirectory = AppContext.BaseDirectory;
            var diretorios = new List<string>
            {
                Path.Combine(baseDirectory, "wwwroot", "img")
            };

            var parent = new DirectoryInfo(baseDirectory);
            // The first pass repeats the base directory, and each later pass moves one level up.
            // Eight passes cover the base directory and at most seven ancestors, stopping early at
            // the root.
            for (int i = 0; i < 8 && parent != null; i++, parent = parent.Parent)
            {
                diretorios.Add(Path.Combine(parent.FullName, "wwwroot", "img"));
            }

            // If no candidate exists, the base directory's wwwroot/img path is returned anyway.
            return diretorios
                .FirstOrDefault(Directory.Exists)
                ?? Path.Combine(baseDirectory, "wwwroot", "img");
        }
    }
}
