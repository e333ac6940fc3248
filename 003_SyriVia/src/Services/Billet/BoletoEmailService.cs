/*
 * Builds and sends one customer email about a bank slip (boleto). The builder loads the slip, its
 * receivable, the payer and the companies, then picks one of four messages: payment confirmed,
 * newly generated, due soon or overdue. For unpaid slips it can attach the rendered slip as PDF,
 * HTML or both. The public send method calls the builder, turns the attachment bytes into mail
 * attachments and hands everything to the shared email helper. Failures are never thrown to the
 * caller; they come back as an error result carrying a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Services.Payments;
using SyriVia.Classes.AcessoBanco.Cadastros;
using Email = SyriVia.Classes.Funcoes.Email;
using OldBilletService = SyriVia.Services.Boletos.BoletoBancarioService;
using SyncNFe_PDF;

namespace SyriVia.Services.Billet
{
    /// <summary>
    /// Each instance is bound to one user, whose object is passed to every data-access object and
    /// whose EmpresaID selects the issuing company.
    /// </summary>
    public sealed class BoletoEmailService
    {
        private const string DefaultSenderEmail = "noreply@sistema.example";

        private const string DefaultSenderName = "SyncNFe";

        /// <summary>
        /// Semicolon-separated recipients passed as the blind copy on every message built here,
        /// paid or unpaid.
        /// </summary>
        private const string BilletInternalCopyEmail = "financeiro@sistema.example;contato@sistema.example";

        private readonly UsuarioBO _usuario;

        public BoletoEmailService(UsuarioBO usuario)
        {
            // A null user would only fail later inside the data-access objects, so it is rejected
            // here.
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
        }

        /// <summary>
        /// Runs in two phases: build the context, then send it. Any exception in either phase
        /// becomes a failed result. Only send-phase errors get the identification prefix, because
        /// it exists only after a successful build.
        /// </summary>
        public async Task<BoletoEmailSendResult> SendBilletByEmailAsync(long boletoId, bool useGenerationTemplate = false, int? contaReceberId = null, DateTime? dataReferencia = null)
        {
            BilletEmailDispatchContext contexto;

            try
            {
                // Lookup and validation failures, such as no e-mail or no URL, arrive here as
                // exception messages.
                contexto = BuildBilletEmailDispatchContext(boletoId, useGenerationTemplate, contaReceberId, dataReferencia);
            }
            catch (Exception ex)
            {
                return CreateError(ex.Message);
            }

            try
            {
                // Each attachment wraps its byte array in a MemoryStream. The list is empty for
                // paid slips or when no attachment format applies.
                var anexos = contexto.Attachments.Select(attachmentData => new Attachment(
                    new MemoryStream(attachmentData.Content),
                    attachmentData.FileName,
                    attachmentData.ContentType)).ToList();

                string retorno = await Email.EnviarEmail.EnviarAsync(
                    contexto.ToEmail,
                    "financeiro@sistema.example",
                    contexto.FromDisplayName,
                    contexto.Subject,
                    contexto.Title,
                    contexto.BodyHtml,
                    anexos,
                    contexto.BccEmail);

                // Success is only the helper returning the text "true" in any case. Any other text
                // is treated as the error detail and prefixed with the slip identification.
                if (!string.Equals(retorno, "true", StringComparison.OrdinalIgnoreCase))
                    return CreateError(contexto.Identification + ": " + retorno);

                return CreateSuccess();
            }
            catch (Exception ex)
            {
                return CreateError(contexto.Identification + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Culture for the "C" currency format, so 150.5m renders with the real symbol and a comma
        /// decimal separator.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Throws InvalidOperationException for every missing record, missing e-mail, unresolved
        /// URL or failed render. The send method relies on that to report failures.
        /// </summary>
        private BilletEmailDispatchContext BuildBilletEmailDispatchContext(long boletoId, bool useGenerationTemplate = false, int? contaReceberId = null, DateTime? dataReferencia = null)
        {
            var boletosBO = new Classes.AcessoBanco.Financeiro.Boletos(_usuario);
            var contasReceberBO = new Classes.AcessoBanco.Financeiro.ContasReceber(_usuario);
            var pessoasBO = new Classes.AcessoBanco.Cadastros.Pessoas(_usuario);
            var empresasBO = new Classes.AcessoBanco.Cadastros.Empresas(_usuario);
            var contasBancariasBO = new Classes.AcessoBanco.Cadastros.ContasBancarias(_usuario);
            var boleto = boletosBO.SelectByID(boletoId);

            if (boleto == null || boleto.BoletoID <= 0)
                throw new InvalidOperationException("Boleto não encontrado.");

            // A positive explicit receivable id overrides the slip's own. Null, zero or a negative
            // value falls back to boleto.ContaReceberID.
            int contaReceberIdFinal = contaReceberId.HasValue && contaReceberId.Value > 0
                ? contaReceberId.Value
                : boleto.ContaReceberID;

            var contaReceber = contasReceberBO.SelectByID(contaReceberIdFinal);

            if (contaReceber == null)
                throw new InvalidOperationException("Conta a receber não encontrada.");

            // The slip's payer wins. The receivable's payer is used only when the slip's PessoaID
            // is null.
            long pessoaId = boleto.PessoaID ?? contaReceber.PessoaID;
            var pessoa = pessoasBO.SelectByID(pessoaId);

            if (pessoa == null || pessoa.PessoaID <= 0)
                throw new InvalidOperationException("Sacado não encontrado para o boleto.");

            // Checked before the company lookup so the error names the slip and entry the customer
            // belongs to.
            if (String.IsNullOrWhiteSpace(pessoa.Email))
                throw new InvalidOperationException(BuildBilletIdentification(pessoa, contaReceber, boleto) + ": cliente sem e-mail cadastrado.");

            // The current user's company is needed only to render the attached slip, but its
            // absence aborts every message.
            var empresaAtual = empresasBO.SelectByID(Convert.ToInt32(_usuario.EmpresaID));

            if (empresaAtual == null)
                throw new InvalidOperationException("Empresa não encontrada.");

            string identificacao = BuildBilletIdentification(pessoa, contaReceber, boleto);
            // The payer's origin company is looked up only for a positive id. Otherwise it stays
            // null and the fallbacks below use the payer's own fields.
            var empresaCliente = pessoa.EmpresaOrigemID != null && pessoa.EmpresaOrigemID > 0
                ? empresasBO.SelectByID((int)pessoa.EmpresaOrigemID)
                : null;
            // First non-blank of: origin company legal name, origin trade name, payer legal name,
            // payer trade name, then the identification text. For example, no origin company and a
            // blank payer RazaoSocial yield the payer's NomeFantasia.
            string nomeEmpresaCliente = !String.IsNullOrWhiteSpace(empresaCliente?.RazaoSocial)
                ? empresaCliente.RazaoSocial
                : !String.IsNullOrWhiteSpace(empresaCliente?.NomeFantasia)
                    ? empresaCliente.NomeFantasia
                    : !String.IsNullOrWhiteSpace(pessoa.RazaoSocial)
                        ? pessoa.RazaoSocial
                        : !String.IsNullOrWhiteSpace(pessoa.NomeFantasia)
                            ? pessoa.NomeFantasia
                            : identificacao;
            string cnpjEmpresaCliente = !String.IsNullOrWhiteSpace(empresaCliente?.CNPJ)
                ? empresaCliente.CNPJ
                : pessoa.CNPJCPF;
            string periodoMensalidade = Email.EnviarEmail.ObterPeriodoMensalidadeEmail(contaReceber);
            string descricaoMensalidade = Email.EnviarEmail.ObterDescricaoMensalidadeEmail(contaReceber);
            string valorMensalidade = contaReceber.Valor.ToString("C", PtBr);
            // The amount actually received wins when positive. With Valor 100 and
            // ValorRecebidoRetorno 0 the confirmation shows 100.
            decimal valorPagoMensalidade = contaReceber.ValorRecebidoRetorno > 0 ? contaReceber.ValorRecebidoRetorno : contaReceber.Valor;
            // Settlement date from the receivable, then the slip payment date. Falls back to the
            // current moment when neither is set.
            DateTime dataPagamentoMensalidade = contaReceber.DataQuitado ?? boleto.DataPagamento ?? DateTime.Now;
            string vencimentoMensalidade = Email.EmailDateFormatter.FormatDate(contaReceber.DataVencimento, "-");
            // Resolved before the paid check, so a slip without a resolvable URL aborts even the
            // payment-confirmation email.
            string urlBoletoPublico = ResolveBilletUrl(boleto);

            // A paid slip always gets the confirmation message with no attachments.
            // useGenerationTemplate and dataReferencia are ignored here.
            if (IsBilletPaid(contaReceber, boleto))
            {
                return new BilletEmailDispatchContext
                {
                    Identification = identificacao,
                    ToEmail = pessoa.Email,
                    BccEmail = BilletInternalCopyEmail,
                    FromEmail = DefaultSenderEmail,
                    FromDisplayName = DefaultSenderName,
                    Subject = "Pagamento da Mensalidade Confirmado - SyncNFe",
                    Title = "Pagamento da Mensalidade Confirmado.",
                    BodyHtml = Email.EnviarEmail.FormatoEmailClientePagamentoMensalidadeRecebida(
                        nomeEmpresaCliente,
                        periodoMensalidade,
                        dataPagamentoMensalidade,
                        valorPagoMensalidade.ToString("C", PtBr),
                        descricaoMensalidade,
                        cnpjEmpresaCliente,
                        contaReceber.DataVencimento,
                        empresaCliente,
                        pessoa,
                        null,
                        "Boleto bancário")
                };
            }

            string aviso;
            string tituloEmail;
            string corpoEmail;

            if (useGenerationTemplate)
            {
                // Greeting prefers the contact person, then trade name, then legal name, then the
                // company name chosen above.
                string saudacaoEmail = !String.IsNullOrWhiteSpace(pessoa.NomeContato)
                    ? pessoa.NomeContato
                    : !String.IsNullOrWhiteSpace(pessoa.NomeFantasia)
                        ? pessoa.NomeFantasia
                        : !String.IsNullOrWhiteSpace(pessoa.RazaoSocial)
                            ? pessoa.RazaoSocial
                            : nomeEmpresaCliente;

                aviso = "Boleto da Mensalidade do Sistema (Vencimento em: " + vencimentoMensalidade + ") - SyncNFe";
                tituloEmail = "Boleto da mensalidade do sistema.";

                corpoEmail = Email.EnviarEmail.FormatoEmailClienteBoletoMensalidade(
                    saudacaoEmail,
                    nomeEmpresaCliente,
                    periodoMensalidade,
                    contaReceber.DataVencimento,
                    valorMensalidade,
                    urlBoletoPublico,
                    cnpjEmpresaCliente);
            }
            else
            {
                // Both dates drop their time part, so only calendar days are compared. The
                // reference day defaults to today when the caller passes none.
                var dueDate = contaReceber.DataVencimento.Date;
                var dueReferenceDate = (dataReferencia ?? DateTime.Today).Date;
                // The single flag picks subject, title and body together, so the three stay
                // consistent.
                bool shouldUseDueSoonTemplate = ShouldUseDueSoonTemplate(dueDate, dueReferenceDate);

                if (shouldUseDueSoonTemplate)
                {
                    aviso = "Aviso de Vencimento do Boleto da Mensalidade do Sistema (Vencimento em: " + vencimentoMensalidade + ") - SyncNFe";
                }
                else
                {
                    aviso = "Aviso de Boleto em Atraso da Mensalidade do Sistema (Vencimento em: " + vencimentoMensalidade + ") - SyncNFe";
                }

                tituloEmail = shouldUseDueSoonTemplate
                    ? "Aviso de vencimento do boleto."
                    : "Aviso de boleto em atraso.";

                corpoEmail = shouldUseDueSoonTemplate
                    ? Email.EnviarEmail.FormatoEmailClienteAvisoVencimentoBoletoMensalidade(
                        nomeEmpresaCliente,
                        periodoMensalidade,
                        contaReceber.DataVencimento,
                        valorMensalidade,
                        urlBoletoPublico,
                        cnpjEmpresaCliente)
                    : Email.EnviarEmail.FormatoEmailClienteAvisoBoletoEmAbertoMensalidade(
                        nomeEmpresaCliente,
                        periodoMensalidade,
                        contaReceber.DataVencimento,
                        valorMensalidade,
                        urlBoletoPublico,
                        cnpjEmpresaCliente);
            }

            var dispatchContext = new BilletEmailDispatchContext
            {
                Identification = identificacao,
                ToEmail = pessoa.Email,
                BccEmail = BilletInternalCopyEmail,
                FromEmail = DefaultSenderEmail,
                FromDisplayName = DefaultSenderName,
                Subject = aviso,
                Title = tituloEmail,
                BodyHtml = corpoEmail
            };

            // Attachments need a bank account on the slip and at least one format enabled for the
            // payer. The slip is rendered once and reused for both formats.
            if (boleto.ContaBancariaID != null)
            {
                if (pessoa.BoletoPDFEmail || pessoa.BoletoHTMLEmail)
                {
                    var contaBancaria = contasBancariasBO.SelectByID((int)boleto.ContaBancariaID);

                    // A dangling bank account id fails the whole email instead of sending without
                    // attachments.
                    if (contaBancaria == null)
                        throw new InvalidOperationException(identificacao + ": conta bancária do boleto não encontrada.");

                    string boletoFinal = new OldBilletService().RenderHtml(empresaAtual, pessoa, contaBancaria, boleto);

                    if (String.IsNullOrWhiteSpace(boletoFinal))
                        throw new InvalidOperationException(identificacao + ": não foi possível renderizar o boleto para anexo.");

                    // Both formats share this base name, differing only by extension.
                    string nomeArq = $"Seu_Boleto_SyncNFe_{boleto.BoletoID}";

                    if (pessoa.BoletoPDFEmail)
                    {
                        dispatchContext.Attachments.Add(new BilletEmailAttachmentData
                        {
                            FileName = nomeArq + ".pdf",
                            ContentType = "application/pdf",
                            Content = PrintPDF.GetPDF(boletoFinal, nomeArq, false)
                        });
                    }

                    if (pessoa.BoletoHTMLEmail)
                    {
                        dispatchContext.Attachments.Add(new BilletEmailAttachmentData
                        {
                            FileName = nomeArq + ".html",
                            ContentType = "text/html",
                            Content = Encoding.UTF8.GetBytes(boletoFinal)
                        });
                    }
                }
            }

            return dispatchContext;
        }

        /// <summary>
        /// Any one of four signals counts as paid: the settled flag, a settlement date, a slip
        /// payment date, or a status of "Pago" in any case. Null inputs contribute false.
        /// </summary>
        private static bool IsBilletPaid(Classes.AcessoDados.Financeiro.ContasReceber contaReceber, Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            return (contaReceber != null
                ? contaReceber.Quitado
                : false)
                || (contaReceber != null
                    ? contaReceber.DataQuitado.HasValue
                    : false)
                || (boleto != null
                    ? boleto.DataPagamento.HasValue
                    : false)
                || (!String.IsNullOrWhiteSpace(boleto?.Status)
                    && String.Equals(boleto.Status, "Pago", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Never returns blank: a null slip or an empty resolved URL throws, so templates always
        /// receive a link.
        /// </summary>
        private static string ResolveBilletUrl(Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            if (boleto == null)
                throw new InvalidOperationException("Boleto não encontrado.");

            string generatedUrl = PublicBilletUrlHelper.ResolvePublicUrl(boleto.GUID, boleto.Link);

            if (!String.IsNullOrWhiteSpace(generatedUrl))
                return generatedUrl;

            throw new InvalidOperationException("Não foi possível resolver a URL do boleto.");
        }

        /// <summary>
        /// True means the slip is not yet overdue for the reference day. The caller passes dates
        /// already truncated to midnight.
        /// </summary>
        internal static bool ShouldUseDueSoonTemplate(DateTime dueDate, DateTime dataReferencia)
        {
            return !BillingBankingDueDatePolicy.IsOverdue(dueDate, dataReferencia);
        }

        /// <summary>
        /// Builds the label that prefixes error messages, tolerating null records. For example, a
        /// blank NumeroLancamento with ContaReceberID 42 and NossoNumero "000123" gives
        /// "&lt;name&gt; Lanc.: 42 Boleto: 000123".
        /// </summary>
        private static string BuildBilletIdentification(Classes.AcessoDados.Cadastros.Pessoas pessoa, Classes.AcessoDados.Financeiro.ContasReceber contaReceber, Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            string sacado = !string.IsNullOrWhiteSpace(pessoa?.RazaoSocial)
                ? pessoa.RazaoSocial
                : !string.IsNullOrWhiteSpace(pessoa?.NomeFantasia)
                    ? pessoa.NomeFantasia
                    : "Cliente";
            string lancamento = !string.IsNullOrWhiteSpace(contaReceber?.NumeroLancamento)
                ? contaReceber.NumeroLancamento
                : contaReceber != null
                    ? contaReceber.ContaReceberID.ToString()
                    : "--";
            string nossoNumero = !string.IsNullOrWhiteSpace(boleto?.NossoNumero)
                ? boleto.NossoNumero
                : !string.IsNullOrWhiteSpace(boleto?.NumeroDocumento)
                    ? boleto.NumeroDocumento
                    : boleto != null
                        ? boleto.BoletoID.ToString()
                        : "--";

            return $"{sacado} Lanc.: {lancamento} Boleto: {nossoNumero}";
        }

        /// <summary>
        /// Everything the send phase needs, filled only by the builder. Attachments is get-only and
        /// starts empty, so the builder adds to it instead of replacing it.
        /// </summary>
        private sealed class BilletEmailDispatchContext
        {
            public string Identification { get; set; }

            public string ToEmail { get; set; }

            public string BccEmail { get; set; }

            public string FromEmail { get; set; }

            public string FromDisplayName { get; set; }

            public string Subject { get; set; }

            public string Title { get; set; }

            public string BodyHtml { get; set; }

            public List<BilletEmailAttachmentData> Attachments { get; } = new List<BilletEmailAttachmentData>();
        }

        /// <summary>
        /// Raw attachment bytes with name and MIME type, kept separate from the mail Attachment so
        /// building does no stream handling.
        /// </summary>
        private sealed class BilletEmailAttachmentData
        {
            public string FileName { get; set; }

            public string ContentType { get; set; }

            public byte[] Content { get; set; }
        }

        /// <summary>
        /// Success carries an empty message instead of null.
        /// </summary>
        private static BoletoEmailSendResult CreateSuccess()
        {
            return new BoletoEmailSendResult
            {
                Success = true,
                Message = string.Empty
            };
        }

        /// <summary>
        /// The message is whatever text the caller built, with or without the identification
        /// prefix.
        /// </summary>
        private static BoletoEmailSendResult CreateError(string message)
        {
            return new BoletoEmailSendResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
