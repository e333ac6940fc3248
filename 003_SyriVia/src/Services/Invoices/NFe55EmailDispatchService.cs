/*
 * Sends an authorized NF-e (model 55) or NFC-e (model 65) to its recipient by e-mail, with a PDF
 * and the processed XML attached. The public entry point opens an audit scope and routes every log
 * message through it. It then runs the core routine, which checks the identifiers, loads the note,
 * its authorization, configuration, company, print data and recipient, and stops with a log
 * message at the first missing piece. The core then builds the attachments, composes and sends the
 * message under an optional timeout, and increments the note's sent counter. All data access goes
 * through a technical user built from the company id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Services.XmlFiscal;
using EmpresasBanco = SyriVia.Classes.AcessoBanco.Cadastros.Empresas;
using ConfiguracoesEmailBanco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesEmail;
using ConfiguracoesNF55Banco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesNF55;
using ConfiguracoesPersonalizacaoBanco = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesPersonalizacao;
using NFModelo5565Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565;
using NFModelo5565EnvioBanco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Envio;
using NFModelo5565ItensBanco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Itens;
using NFModelo5565CobrancaBanco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca;
using NFModelo5565GetNFe = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565GetNFe;

namespace SyriVia.Services.Invoices
{
    /// <summary>
    /// Stateless helper: every method is static and shares data only through parameters, so
    /// concurrent sends for different notes do not interfere.
    /// </summary>
    public static class NFe55EmailDispatchService
    {
        public static async Task EnviarEmailAutorizadaAsync(
            int empresaID,
            long notaFiscalID,
            XmlDocument document,
            string name,
            string contentRootPath,
            IEnumerable<string> xmlSearchRoots,
            string scheme,
            string host,
            Action<string> log = null,
            bool exigirPdfEXml = false,
            TimeSpan? smtpTimeout = null)
        {
            // The audit scope is created with 55 as the model argument even when the note turns
            // out to be model 65. The using declaration disposes it when this method exits, after
            // either CompleteWithoutSmtp or Fail has run.
            using var emailAudit = InvoiceEmailAudit.Begin(empresaID, 55, notaFiscalID, null, "API", null, "automatico", null);
            // The caller's delegate is captured before log is reassigned. If the lambda referred
            // to log directly, it would capture the reassigned variable and call itself endlessly.
            var originalLog = log;
            // Every message the core writes, including skip reasons, reaches the audit's Observe
            // first and then the caller's delegate, which may be null.
            log = message =>
            {
                emailAudit.Observe(message);
                originalLog?.Invoke(message);
            };

            try
            {
                await EnviarEmailAutorizadaCoreAsync(
                        empresaID,
                        notaFiscalID,
                        document,
                        name,
                        contentRootPath,
                        xmlSearchRoots,
                        scheme,
                        host,
                        log,
                        exigirPdfEXml,
                        smtpTimeout)
                    .ConfigureAwait(false);
                // Reached after any normal return of the core: a successful send, an early skip,
                // or a send failure that the core caught and only logged.
                emailAudit.CompleteWithoutSmtp();
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the core arrive here, mainly those from the database
                // lookups that run before the attachment try block. They are recorded on the audit
                // and rethrown with their original stack.
                emailAudit.Fail(ex);
                throw;
            }
        }

        private static async Task EnviarEmailAutorizadaCoreAsync(
            int empresaID,
            long notaFiscalID,
            XmlDocument document,
            string name,
            string contentRootPath,
            IEnumerable<string> xmlSearchRoots,
            string scheme,
            string host,
            Action<string> log = null,
            bool exigirPdfEXml = false,
            TimeSpan? smtpTimeout = null)
        {
            // Zero or negative ids end the send quietly with a log line; no exception is raised.
            if (empresaID <= 0 || notaFiscalID <= 0)
            {
                log?.Invoke($"NF-e/NFC-e NotaFiscalID {notaFiscalID}: empresa ou nota fiscal inválida para envio de e-mail.");
                return;
            }

            // The user is built in memory, not loaded. Every data access object below is created
            // with it, so they all act for this company.
            UsuarioBO usuarioTecnico = ResolveUsuario(empresaID);
            var dtNFBanco = new NFModelo5565Banco(usuarioTecnico);
            NFModelo5565? nota = dtNFBanco.SelectByID(notaFiscalID);
            if (nota == null)
            {
                log?.Invoke($"NF-e/NFC-e NotaFiscalID {notaFiscalID}: nota não encontrada.");
                return;
            }

            // Stops a caller from sending one company's note with another company's SMTP settings
            // and logos.
            if (nota.EmpresaID != empresaID)
            {
                log?.Invoke($"NF-e/NFC-e NotaFiscalID {notaFiscalID}: empresa da nota ({nota.EmpresaID}) diferente da empresa informada ({empresaID}).");
                return;
            }

            // Only models 55 and 65 continue; any other model value is logged and skipped.
            if (nota.Modelo != 55 && nota.Modelo != 65)
            {
                log?.Invoke($"NF-e/NFC-e NotaFiscalID {notaFiscalID}: modelo {nota.Modelo} não é suportado pelo envio automático de e-mail 55/65.");
                return;
            }

            // The three labels feed the e-mail title, the log prefix and the PDF file name. For
            // example, model 65 gives "NFC-e (65)", "NFC-e 65" and "NFCe".
            string tipoDocumento = nota.Modelo == 65 ? "NFC-e (65)" : "NF-e (55)";
            string prefixoLog = nota.Modelo == 65 ? "NFC-e 65" : "NF-e 55";
            string prefixoArquivo = nota.Modelo == 65 ? "NFCe" : "NFe";

            var dtEnvio = new NFModelo5565EnvioBanco(usuarioTecnico);
            NFModelo5565_Envio? envio = dtEnvio.SelectByNotaFiscalID(notaFiscalID);
            // The same validation is used for model 65 notes. The envio row may be null, and the
            // guard receives it as is.
            InvoiceEmailAuthorizationResult authorization =
                InvoiceEmailAuthorizationGuard.ValidateModel55(nota, envio);
            if (!authorization.Authorized)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: {authorization.Message}");
                return;
            }

            // Keeps the send idempotent: once the counter updated after a successful send marks
            // the note, later calls log and return.
            if (dtNFBanco.SelectEmailEnviado(empresaID, notaFiscalID))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: e-mail já enviado anteriormente.");
                return;
            }

            var config55 = new ConfiguracoesNF55Banco(usuarioTecnico);
            ConfiguracoesNF55? configuracao = config55.SelectByEmpresaID(empresaID);
            if (configuracao == null)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: configuração fiscal 55/65 não encontrada para empresa {empresaID}.");
                return;
            }

            var dataEmpresas = new EmpresasBanco(usuarioTecnico);
            Empresas? empresa = dataEmpresas.SelectByID(empresaID);
            if (empresa == null)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: empresa {empresaID} não encontrada.");
                return;
            }

            // A null result only means no PDF will be attached. The send still goes on with
            // documentoEmail falling back to the stored note, and it may carry the XML alone
            // unless exigirPdfEXml is set.
            NFModelo5565? notaImpressao = ObterNotaImpressao(dtNFBanco, nota, envio, empresa, prefixoLog, log);
            NFModelo5565? documentoEmail = notaImpressao ?? nota;
            // The recipient address is taken from the print data first, then from the stored note.
            // The result is trimmed before the emptiness check.
            string emailDestinatario = InvoiceEmailContentHelper
                .FirstNonEmpty(notaImpressao?.DestinatarioEmail, nota.DestinatarioEmail)
                .Trim();
            string destinatarioRazao = InvoiceEmailContentHelper
                .FirstNonEmpty(notaImpressao?.DestinatarioRazao, nota.DestinatarioRazao);

            // Third source for the address: the recipient row of the note. Its name replaces the
            // earlier one only when it is non-empty.
            if (string.IsNullOrWhiteSpace(emailDestinatario))
            {
                var nDestinatario = new NFModelo5565GetNFe();
                NFModelo5565_Destinatario destinatario = nDestinatario.Destinatario_SelectByNotaFiscalID(notaFiscalID);
                emailDestinatario = destinatario?.Email?.Trim() ?? string.Empty;
                destinatarioRazao = InvoiceEmailContentHelper.FirstNonEmpty(destinatario?.Razao, destinatarioRazao);
            }

            if (string.IsNullOrWhiteSpace(emailDestinatario))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: e-mail do destinatário não encontrado na nota.");
                return;
            }

            var dataEmail = new ConfiguracoesEmailBanco(usuarioTecnico);
            ConfiguracoesEmail? smtpConfig = dataEmail.SelectByEmpresaID(empresaID);
            if (!ConfiguracaoSmtpValida(smtpConfig))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: SMTP não configurado. Configure o e-mail da empresa antes de enviar notas fiscais.");
                return;
            }

            // The null-forgiving operator relies on ConfiguracaoSmtpValida having just required a
            // non-blank sender. The sender must still parse as a MailAddress.
            if (!TryCreateMailAddress(smtpConfig!.EmailRemetente!, out MailAddress? mailFrom))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: SMTP não configurado. Configure um e-mail remetente válido.");
                return;
            }

            // The real recipient string is recorded on the audit before TryGetAutomaticRecipients
            // may replace it with internal test addresses.
            InvoiceEmailAudit.Current?.SetRecipients(emailDestinatario);

            // Fails as a whole when any single address in the list is invalid, so no partial
            // recipient list is ever used.
            if (!TryGetAutomaticRecipients(
                    emailDestinatario,
                    out IReadOnlyList<MailAddress> toAddresses,
                    out string recipientsMessage))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: {recipientsMessage}");
                return;
            }

            (string logoImpressao, string logoEmail) = ResolverLogos(usuarioTecnico, contentRootPath);
            // This list owns every attachment created below. The finally block disposes them
            // whether the method sends, returns early inside the try, or fails.
            var attachments = new List<Attachment>();

            try
            {
                // Adds at most one PDF. It swallows and logs its own errors, so a failed DANFE
                // leaves the list unchanged instead of aborting the send.
                AddPdfAttachment(
                    attachments,
                    usuarioTecnico,
                    configuracao,
                    notaImpressao,
                    empresa,
                    document,
                    notaFiscalID,
                    prefixoLog,
                    prefixoArquivo,
                    scheme,
                    host,
                    logoImpressao,
                    log);

                // The CNPJ and the access key are chosen with fallbacks: print data, then stored
                // note or envio, then company. A null result means no XML was found or built.
                Attachment? xmlAttachment = InvoiceEmailContentHelper.CreateXmlAttachment(
                    nota.Modelo == 65 ? XmlFiscalModelo.NFe65 : XmlFiscalModelo.NFe55,
                    InvoiceEmailContentHelper.FirstNonEmpty(documentoEmail.EmitenteCNPJ, nota.EmitenteCNPJ, empresa.CNPJ),
                    InvoiceEmailContentHelper.FirstNonEmpty(documentoEmail.Chave, envio?.Chave),
                    document,
                    name,
                    contentRootPath,
                    xmlSearchRoots,
                    log);
                if (xmlAttachment != null)
                    attachments.Add(xmlAttachment);

                // With exigirPdfEXml both attachments are required; otherwise one is enough. For
                // example, a failed PDF with a found XML gives a count of 1, which is sent in the
                // default mode and stopped in the strict mode.
                if ((exigirPdfEXml && attachments.Count < 2) || (!exigirPdfEXml && attachments.Count == 0))
                {
                    log?.Invoke(exigirPdfEXml
                        ? $"{prefixoLog} NotaFiscalID {notaFiscalID}: o PDF e o XML processado são obrigatórios para o envio por e-mail."
                        : $"{prefixoLog} NotaFiscalID {notaFiscalID}: nenhum PDF/XML disponível para envio por e-mail.");
                    return;
                }

                // The trade name is preferred to the legal name here. This order is the reverse of
                // the one ObterNotaImpressao uses when it fills EmitenteRazao.
                string emitenteRazao = InvoiceEmailContentHelper.FirstNonEmpty(
                    documentoEmail.EmitenteRazao,
                    nota.EmitenteRazao,
                    empresa.NomeFantasia,
                    empresa.RazaoSocial);
                string emitenteCNPJ = InvoiceEmailContentHelper.FirstNonEmpty(
                    documentoEmail.EmitenteCNPJ,
                    nota.EmitenteCNPJ,
                    empresa.CNPJ);
                bool ambienteEhHomologacao = InvoiceEmailContentHelper.IsHomologation(nota.TipoAmbiente);
                string tituloLayout = InvoiceEmailContentHelper.BuildAuthorizedInvoiceTitle(tipoDocumento, ambienteEhHomologacao);
                // For number 123, series 1 and emitter "ACME", this yields "<title> - ACME - No
                // 123 Serie 1".
                string subject = $"{tituloLayout} - {emitenteRazao} - No {documentoEmail.Numero} Serie {documentoEmail.Serie}";
                // The total comes from ObterValorTotalEmail, so a zero Total_NF falls back to
                // ValorTotal before it is formatted.
                string bodyInterno = InvoiceEmailContentHelper.BuildAuthorizedInvoiceBody(
                    tipoDocumento,
                    emitenteRazao,
                    emitenteCNPJ,
                    destinatarioRazao,
                    documentoEmail.Numero.ToString(),
                    documentoEmail.Serie.ToString(),
                    documentoEmail.DataEmissao,
                    InvoiceEmailContentHelper.FormatCurrency(ObterValorTotalEmail(documentoEmail, nota)),
                    InvoiceEmailContentHelper.FirstNonEmpty(documentoEmail.Chave, envio?.Chave),
                    ambienteEhHomologacao,
                    false);

                // The using declarations dispose the client before the message, in reverse order
                // of declaration. MailMessage disposal also disposes the attachments it holds.
                using var mensagem = new MailMessage();
                // Porta.Value cannot throw here because ConfiguracaoSmtpValida requires a port
                // with a value greater than zero.
                using var client = new SmtpClient(smtpConfig.ServidorSMTP!, smtpConfig.Porta.Value);
                mensagem.From = mailFrom!;
                foreach (MailAddress toAddress in toAddresses)
                    mensagem.To.Add(toAddress);
                // The subject is passed through the shared formatter together with the original
                // recipient string, not the list of parsed addresses.
                mensagem.Subject = SyriVia.Classes.Funcoes.Email.EnviarEmail.FormatarAssuntoPadrao(emailDestinatario, subject);
                mensagem.SubjectEncoding = System.Text.Encoding.UTF8;
                mensagem.IsBodyHtml = true;
                mensagem.BodyEncoding = System.Text.Encoding.UTF8;
                // The body is HTML encoded as UTF-8 and wraps the inner invoice text in the
                // standard layout, with the e-mail logo and its alt text.
                mensagem.Body = InvoiceEmailContentHelper.BuildStandardEmailLayout(
                    tituloLayout,
                    bodyInterno,
                    logoEmail,
                    "Logotipo de " + emitenteRazao);
                foreach (Attachment anexo in attachments)
                    mensagem.Attachments.Add(anexo);

                // A null SSL flag means plain SMTP. Credentials are set only when a user name
                // exists, and a null password is sent as an empty string.
                client.EnableSsl = smtpConfig.SSL ?? false;
                if (!string.IsNullOrWhiteSpace(smtpConfig.Usuario))
                    client.Credentials = new System.Net.NetworkCredential(smtpConfig.Usuario, smtpConfig.Senha ?? string.Empty);

                await SendMailComTimeoutAsync(client, mensagem, smtpTimeout).ConfigureAwait(false);

                // The counter update has its own try, so a database failure after a successful
                // send is logged as such. Without it, the outer catch would report it as a send
                // failure, and the note could be sent again later.
                try
                {
                    if (!dtNFBanco.Update_EmailEnviadoQtde(empresa.EmpresaID, notaFiscalID))
                        log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: e-mail enviado, mas não foi possível atualizar EmailEnviadoQtde.");
                }
                catch (Exception exUpdate)
                {
                    log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: e-mail enviado, mas falhou ao atualizar EmailEnviadoQtde: {exUpdate.Message}");
                }

                // Logged even when the counter update above failed, because the message itself did
                // go out.
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: e-mail enviado com sucesso.");
            }
            catch (Exception ex)
            {
                // Any error while building or sending is logged and not rethrown. The public
                // wrapper therefore reaches CompleteWithoutSmtp, not Fail, for these cases.
                log?.Invoke($"Falha ao enviar e-mail da {prefixoLog} NotaFiscalID {notaFiscalID}: {ex.Message}");
            }
            finally
            {
                // Disposes each attachment, including the PDF memory streams, even when no
                // MailMessage ever took ownership of them.
                foreach (Attachment pdf in attachments)
                    pdf.Dispose();
            }
        }

        /// <summary>
        /// Sends through the audit helper. A null, zero or negative timeout means no limit, and the
        /// default token is passed.
        /// </summary>
        private static async Task SendMailComTimeoutAsync(
            System.Net.Mail.SmtpClient client,
            MailMessage mensagem,
            TimeSpan? timeout)
        {
            if (!timeout.HasValue || timeout.Value <= TimeSpan.Zero)
            {
                await InvoiceEmailAudit.SendAsync(client, mensagem, default).ConfigureAwait(false);
                return;
            }

            // The token source cancels itself once the timeout elapses; its disposal at method
            // exit stops the timer.
            using var timeoutSource = new CancellationTokenSource(timeout.Value);
            try
            {
                await InvoiceEmailAudit.SendAsync(client, mensagem, timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (timeoutSource.IsCancellationRequested)
            {
                // The "0" format rounds the seconds. For example, a 30 s limit reads "30 segundos"
                // and a 1.5 s limit reads "2 segundos".
                throw new TimeoutException($"O envio do e-mail da NF-e/NFC-e excedeu o limite de {timeout.Value.TotalSeconds:0} segundos.", ex);
            }
        }

        /// <summary>
        /// A usable SMTP setup needs a non-blank server, a non-blank sender address and a port
        /// greater than zero. User name and password are optional.
        /// </summary>
        private static bool ConfiguracaoSmtpValida(SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesEmail smtp)
        {
            return smtp != null
                && !string.IsNullOrWhiteSpace(smtp.ServidorSMTP)
                && !string.IsNullOrWhiteSpace(smtp.EmailRemetente)
                && smtp.Porta.HasValue
                && smtp.Porta.Value > 0;
        }

        private static bool TryGetAutomaticRecipients(
            string emailDestinatario,
            out IReadOnlyList<MailAddress> destinatarios,
            out string mensagem)
        {
            string para = SyriVia.Classes.Funcoes.Email.EnviarEmail.UsaDestinatariosInternosNoAmbienteDeTeste()
                ? string.Join(";", SyriVia.Classes.Funcoes.Email.EnviarEmail.GetDestinatariosInternosNoAmbienteDeTeste())
                : emailDestinatario;

            var lista = new List<MailAddress>();
            // A null internal list or a null address becomes empty, which leads to the "no valid
            // recipient" result below.
            if (para == null)
                para = string.Empty;

            foreach (string email in para.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!TryCreateMailAddress(email, out MailAddress? mailAddress))
                {
                    destinatarios = Array.Empty<MailAddress>();
                    mensagem = "E-mail do destinatário inválido.";
                    return false;
                }

                lista.Add(mailAddress!);
            }

            // Reached when the string held only separators, for example ";;", which splitting with
            // RemoveEmptyEntries turns into zero entries.
            if (lista.Count == 0)
            {
                destinatarios = Array.Empty<MailAddress>();
                mensagem = "Nenhum destinatário válido foi encontrado para o envio.";
                return false;
            }

            destinatarios = lista;
            mensagem = string.Empty;
            return true;
        }

        /// <summary>
        /// Trims the input before parsing. Any exception from the MailAddress constructor is turned
        /// into false with a null address.
        /// </summary>
        private static bool TryCreateMailAddress(string email, out MailAddress? mailAddress)
        {
            mailAddress = null;
            if (string.IsNullOrWhiteSpace(email))
                return false;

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

        /// <summary>
        /// Loads the print view of the note by its GUID and fills its gaps from the note, the envio
        /// row and the company. It returns null, meaning no PDF, when the GUID is missing, the
        /// print data is absent or belongs to another note, or key, recipient name or recipient
        /// CNPJ remain blank.
        /// </summary>
        private static NFModelo5565? ObterNotaImpressao(
            NFModelo5565Banco dtNFBanco,
            NFModelo5565 nota,
            NFModelo5565_Envio? envio,
            Empresas empresa,
            string prefixoLog,
            Action<string>? log)
        {
            if (nota.GUID is null || nota.GUID == Guid.Empty)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {nota.NotaFiscalID}: GUID ausente; PDF do e-mail não será anexado para evitar DANFE incompleto.");
                return null;
            }

            NFModelo5565? impressao = dtNFBanco.PrintByGuid(nota.GUID.Value);
            if (impressao == null)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {nota.NotaFiscalID}: dados de impressão não encontrados; PDF do e-mail não será anexado para evitar DANFE incompleto.");
                return null;
            }

            // Guards against a GUID that resolves to a different note, which would attach another
            // invoice's DANFE.
            if (impressao.NotaFiscalID != nota.NotaFiscalID)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {nota.NotaFiscalID}: dados de impressão retornaram NotaFiscalID {impressao.NotaFiscalID}; PDF do e-mail não será anexado.");
                return null;
            }

            // Environment, model and GUID are always taken from the stored note. This keeps the
            // print data consistent with the branch choices made in the core method.
            impressao.GUID = nota.GUID;
            impressao.TipoAmbiente = nota.TipoAmbiente;
            impressao.Modelo = nota.Modelo;
            impressao.Chave = InvoiceEmailContentHelper.FirstNonEmpty(impressao.Chave, envio?.Chave);
            impressao.NumeroProtocolo = InvoiceEmailContentHelper.FirstNonEmpty(impressao.NumeroProtocolo, envio?.NumeroProtocolo);
            impressao.EmitenteRazao = InvoiceEmailContentHelper.FirstNonEmpty(impressao.EmitenteRazao, nota.EmitenteRazao, empresa.RazaoSocial, empresa.NomeFantasia);
            impressao.EmitenteCNPJ = InvoiceEmailContentHelper.FirstNonEmpty(impressao.EmitenteCNPJ, nota.EmitenteCNPJ, empresa.CNPJ);
            impressao.DestinatarioEmail = InvoiceEmailContentHelper.FirstNonEmpty(impressao.DestinatarioEmail, nota.DestinatarioEmail);

            // Recipient name and CNPJ are never backfilled above, so they must already be present
            // in the print data itself.
            if (string.IsNullOrWhiteSpace(impressao.Chave)
                || string.IsNullOrWhiteSpace(impressao.DestinatarioRazao)
                || string.IsNullOrWhiteSpace(impressao.DestinatarioCNPJ))
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {nota.NotaFiscalID}: dados de impressão incompletos; PDF do e-mail não será anexado.");
                return null;
            }

            return impressao;
        }

        /// <summary>
        /// Builds the DANFE PDF for the print data and appends it to the list. A null note, an
        /// empty PDF or any exception adds nothing; only the exception is logged, with its full
        /// text.
        /// </summary>
        private static void AddPdfAttachment(
            List<Attachment> attachments,
            UsuarioBO usuarioTecnico,
            ConfiguracoesNF55 configuracao,
            NFModelo5565? nota,
            Empresas empresa,
            XmlDocument documentoProcessado,
            long notaFiscalID,
            string prefixoLog,
            string prefixoArquivo,
            string scheme,
            string host,
            string logoImpressao,
            Action<string>? log)
        {
            if (nota == null)
                return;

            try
            {
                var dtItens = new NFModelo5565ItensBanco(usuarioTecnico);
                // Null item or billing lists become empty lists, so the printers always receive a
                // collection.
                List<NFModelo5565_Itens> itens = dtItens.Print_Itens_SelectByNotaFiscalID(notaFiscalID) ?? new List<NFModelo5565_Itens>();

                var dtCobranca = new NFModelo5565CobrancaBanco(usuarioTecnico);
                List<NFModelo5565_Cobranca> cobrancas = dtCobranca.Print_Cobrancas_SelectByNotaFiscalID(notaFiscalID) ?? new List<NFModelo5565_Cobranca>();

                // The directory is created before the model 55 printer receives the path.
                // GetTempPhysicalPath ends it with a separator.
                string tempPhysicalPath = GetTempPhysicalPath();
                Directory.CreateDirectory(tempPhysicalPath);

                string caminhoImagensSistema = Utils.CombineUrl(Utils.pathSistema, "img/");
                // Model 65 gets the HTML receipt from GerarDanfeNfce; every other model goes
                // through the NotaFiscal printer. An orientation setting equal to 1 is passed on
                // as true.
                byte[] pdf = nota.Modelo == 65
                    ? GerarDanfeNfce(nota, itens, empresa, documentoProcessado)
                    : new Classes.Funcoes.Prints.Invoices.Modelo5565.NotaFiscal(
                        configuracao,
                        nota,
                        itens,
                        empresa,
                        configuracao?.OrientacaoImpressao == 1,
                        logoImpressao,
                        tempPhysicalPath,
                        caminhoImagensSistema,
                        cobrancas,
                        true
                    ).PDF;

                if (pdf != null && pdf.Length > 0)
                {
                    // The attachment takes the memory stream. With model 55 and number 123, the
                    // file is named "NFe_Numero_123.pdf".
                    attachments.Add(new Attachment(
                        new MemoryStream(pdf),
                        $"{prefixoArquivo}_Numero_{nota.Numero}.pdf",
                        MediaTypeNames.Application.Pdf));
                }
            }
            catch (Exception exPdf)
            {
                log?.Invoke($"{prefixoLog} NotaFiscalID {notaFiscalID}: falha ao gerar PDF para e-mail: {exPdf}");
            }
        }

        /// <summary>
        /// Builds an 80 mm DANFE NFC-e receipt as HTML and renders it to PDF. The QR code must come
        /// from the processed XML. The key comes from the note or from the infProt element, and the
        /// protocol falls back the same way but may stay empty. A missing QR code, a missing key or
        /// a failed QR image throws, and AddPdfAttachment catches and logs it.
        /// </summary>
        private static byte[] GerarDanfeNfce(
            NFModelo5565 nota,
            IReadOnlyList<NFModelo5565_Itens> itens,
            Empresas empresa,
            XmlDocument documentoProcessado)
        {
            // local-name() matches the elements whatever namespace the XML uses. A null document
            // yields an empty QR code and therefore the exception below.
            string qrCode = documentoProcessado?.SelectSingleNode("//*[local-name()='infNFeSupl']/*[local-name()='qrCode']")?.InnerText?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(qrCode))
            {
                throw new InvalidOperationException("O XML autorizado da NFC-e não contém o QR Code obrigatório para o DANFCE.");
            }

            string chave = InvoiceEmailContentHelper.FirstNonEmpty(
                nota.Chave,
                documentoProcessado?.SelectSingleNode("//*[local-name()='infProt']/*[local-name()='chNFe']")?.InnerText);
            if (string.IsNullOrWhiteSpace(chave))
            {
                throw new InvalidOperationException("A chave da NFC-e não está disponível para o DANFCE.");
            }

            string protocolo = InvoiceEmailContentHelper.FirstNonEmpty(
                nota.NumeroProtocolo,
                documentoProcessado?.SelectSingleNode("//*[local-name()='infProt']/*[local-name()='nProt']")?.InnerText);

            // The QR text is turned into a base64 image that is embedded below as a PNG data URI,
            // so the HTML needs no external file.
            string qrCodeBase64 = Utils.QrcodeToStringBase64(qrCode);
            if (string.IsNullOrWhiteSpace(qrCodeBase64))
            {
                throw new InvalidOperationException("Não foi possível gerar a imagem do QR Code da NFC-e.");
            }

            string emitenteNome = InvoiceEmailContentHelper.FirstNonEmpty(
                empresa.NomeFantasia,
                empresa.RazaoSocial,
                nota.EmitenteRazao);
            string emitenteCnpj = InvoiceEmailContentHelper.FirstNonEmpty(empresa.CNPJ, nota.EmitenteCNPJ);
            string enderecoEmitente = InvoiceEmailContentHelper.FirstNonEmpty(
                empresa.LogradouroCompleto,
                empresa.Logradouro);
            // The fixed text is used when the recipient name is blank. The document line can be
            // empty when neither CNPJ field is filled.
            string consumidorNome = InvoiceEmailContentHelper.FirstNonEmpty(
                nota.DestinatarioRazao,
                "CONSUMIDOR NÃO IDENTIFICADO");
            string consumidorDocumento = InvoiceEmailContentHelper.FirstNonEmpty(
                nota.DestinatarioCNPJ,
                nota.CNPJCPF);

            var linhasItens = new System.Text.StringBuilder();
            int indice = 0;
            // Items are numbered from 1, and the final value of indice is also printed as the item
            // count.
            foreach (NFModelo5565_Itens item in itens ?? Array.Empty<NFModelo5565_Itens>())
            {
                indice++;
                linhasItens.Append("<tr>")
                    .Append("<td>").Append(indice).Append("</td>")
                    .Append("<td>").Append(Html(item.Descricao)).Append("</td>")
                    .Append("<td class='num'>").Append(item.Quantidade.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))).Append(" ").Append(Html(item.Unidade)).Append("</td>")
                    .Append("<td class='num'>").Append(item.ValorUnit.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))).Append("</td>")
                    .Append("<td class='num'>").Append(item.ValorTotal.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))).Append("</td>")
                    .Append("</tr>");
            }

            // Total_NF is shown when positive; otherwise ValorTotal is shown, even if it is zero.
            string totalExibido = ((nota.Total_NF > 0 ? nota.Total_NF : nota.ValorTotal))
                .ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

            // In this verbatim interpolated string, CSS braces are doubled so they are not read as
            // placeholders. Text fields go through Html; numbers and the formatted date are
            // inserted as produced.
            string html = $@"<!doctype html>
<html lang='pt-BR'><head><meta charset='utf-8'/><style>
@page {{ size: 80mm auto; margin: 3mm; }}
body {{ width: 72mm; margin: 0 auto; font-family: Arial, sans-serif; font-size: 9px; color: #000; }}
.center {{ text-align: center; }} .strong {{ font-weight: bold; }} .line {{ border-top: 1px dashed #000; margin: 5px 0; }}
table {{ width: 100%; border-collapse: collapse; font-size: 8px; }} th, td {{ padding: 2px 1px; vertical-align: top; }}
.num {{ text-align: right; white-space: nowrap; }} .total {{ font-size: 12px; font-weight: bold; }}
.key {{ font-family: monospace; overflow-wrap: anywhere; }} img {{ width: 34mm; height: 34mm; }}
</style></head><body>
<div class='center strong'>{Html(emitenteNome)}</div>
<div class='center'>CNPJ: {Html(emitenteCnpj)}<br/>{Html(enderecoEmitente)}</div>
<div class='line'></div>
<div class='center strong'>DANFE NFC-e</div>
<div class='center'>Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica<br/>Não permite aproveitamento de crédito de ICMS</div>
<div class='line'></div>
<table><thead><tr><th>#</th><th>Descrição</th><th class='num'>Qtd.</th><th class='num'>V. un.</th><th class='num'>Total</th></tr></thead><tbody>{linhasItens}</tbody></table>
<div class='line'></div>
<table><tr><td>Qtd. total de itens</td><td class='num'>{indice}</td></tr><tr class='total'><td>VALOR TOTAL R$</td><td class='num'>{totalExibido}</td></tr></table>
<div class='line'></div>
<div>CONSUMIDOR: {Html(consumidorNome)} {Html(consumidorDocumento)}</div>
<div class='center'>NFC-e nº {nota.Numero} Série {nota.Serie}<br/>{Classes.Funcoes.Email.EmailDateFormatter.FormatDateTime(nota.DataEmissao, true, "-")}</div>
<div class='line'></div>
<div class='center'>Consulte pela chave de acesso</div><div class='center key'>{Html(FormatarChave(chave))}</div>
<div class='center'><img alt='QR Code da NFC-e' src='data:image/png;base64,{qrCodeBase64}'/></div>
<div class='center'>Protocolo de autorização: {Html(protocolo)}</div>
</body></html>";

            return SyncNFe_PDF.PrintPDF.GetPDF(html, "DANFE NFC-e", false);
        }

        /// <summary>
        /// A null value becomes an empty string. Characters such as &lt;, &gt;, &amp; and quotes
        /// are encoded, so data cannot break the receipt markup.
        /// </summary>
        private static string Html(string? value)
        {
            return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Keeps only letters and digits, then groups them by four, with a shorter last group. For
        /// example, "1234567890" becomes "1234 5678 90", and a 44-digit key becomes 11 groups.
        /// </summary>
        private static string FormatarChave(string chave)
        {
            string limpa = new string((chave ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            var partes = new List<string>();
            for (int i = 0; i < limpa.Length; i += 4)
                partes.Add(limpa.Substring(i, Math.Min(4, limpa.Length - i)));
            return string.Join(" ", partes);
        }

        /// <summary>
        /// Prefers the print data's Total_NF, then its ValorTotal, then the stored note's
        /// ValorTotal. For example, Total_NF 0 and ValorTotal 150 give 150. Both arguments are the
        /// same object when no print data was found.
        /// </summary>
        private static decimal ObterValorTotalEmail(NFModelo5565 dadosEmail, NFModelo5565 nota)
        {
            if (dadosEmail.Total_NF > 0)
                return dadosEmail.Total_NF;

            if (dadosEmail.ValorTotal > 0)
                return dadosEmail.ValorTotal;

            return nota.ValorTotal;
        }

        /// <summary>
        /// Looks up the customization logo and the company's TesteContato flag for the user's
        /// company, and derives the print and e-mail logo values from them. Any exception returns
        /// two empty strings, and the send continues with those.
        /// </summary>
        private static (string LogoImpressao, string LogoEmail) ResolverLogos(
            UsuarioBO usuario,
            string contentRootPath)
        {
            try
            {
                var dataPersonalizacao = new ConfiguracoesPersonalizacaoBanco(usuario);
                var dataEmpresa = new EmpresasBanco(usuario);
                var personalizacao = dataPersonalizacao.SelectByEmpresaID();
                Empresas? empresa = dataEmpresa.SelectByID(usuario.EmpresaID.GetValueOrDefault());
                bool emitirTeste = empresa?.TesteContato ?? false;
                var logoImagem = personalizacao?.Logo_Imagem;

                return (
                    InvoicePrintLogoHelper.ResolvePrintLogo(emitirTeste, logoImagem, contentRootPath),
                    InvoicePrintLogoHelper.ResolveEmailLogo(emitirTeste, logoImagem, contentRootPath, Utils.pathSistema));
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Public so other code can reuse the same directory. The trailing separator lets callers
        /// append a file name directly.
        /// </summary>
        public static string GetTempPhysicalPath()
        {
            string caminhoFisico = SyncNFe_PDF.PdfTemporaryStorage.EnsureDirectory("CodigosBarras");
            return caminhoFisico + Path.DirectorySeparatorChar;
        }

        private static UsuarioBO ResolveUsuario(int empresaID)
        {
            return new UsuarioBO
            {
                EmpresaID = empresaID,
                UserID = Utils.SyncUserIDSistema,
                IP = "0.0.0.0",
                Ativo = true
            };
        }
    }
}
