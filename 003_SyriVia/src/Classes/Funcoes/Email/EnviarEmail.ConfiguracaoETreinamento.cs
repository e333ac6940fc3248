/*
 * Builds HTML email bodies for training-status notices, the monthly NFS-e and boleto email to
 * clients, and NFS-e billing-failure alerts. Caller names, dates and free text go through
 * TextoSeguro, DataSegura or TextoSeguroMultilinha before entering the markup. The assembled
 * values are then handed to AplicarPlaceholdersEmail together with a template file name and
 * placeholder/value pairs. The training builders build their paragraphs with
 * MontarParagrafoTreinamentoHtml and add a footer from MontarRodapeTreinamentoHtml. Short
 * overloads fill in defaults and delegate to the full builders. Static fields set during type
 * initialization hold a settings path, two templates read by LerTemplateEmail and two recipient
 * lists.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Threading.Channels;
using SyriVia.Classes.Funcoes;
using SyriVia.Models;

namespace SyriVia.Classes.Funcoes.Email
{
    /// <summary>
    /// Camada central de e-mail do ValbeVo.
    /// Concentra templates, formatação de mensagens e regras de destino.
    /// </summary>
    public partial class EnviarEmail
    {
        /// <summary>
        /// Path.Combine joins the three parts with the platform's directory separator, so the
        /// result is a relative path with forward slashes on Linux and backslashes on Windows.
        /// </summary>
        private static readonly string _EmailEnviarEmailRelativePath = Path.Combine(
            "FilesPrivate",
            "Configuracoes",
            "EmailEnviarEmail.js");

        /// <summary>
        /// Read once during type initialization through LerTemplateEmail, so an exception thrown
        /// there would surface as a TypeInitializationException on the first use of EnviarEmail.
        /// </summary>
        private static string _EmailPadrao = LerTemplateEmail("EmailPadrao.html");

        private static string _EmailPadraoFinanceiro = LerTemplateEmail("EmailPadraoFinanceiro.html");

        /// <summary>
        /// Built once by BuildEmailList from eleven literal entries. Only the array reference is
        /// readonly, so the array's elements can still be reassigned.
        /// </summary>
        private static readonly string[] _HomologacaoRecipients = BuildEmailList(
            "contato01@mail.example",
            "contato02@mail.example",
            "equipe03@empresa.example",
            "equipe04@empresa.example",
            "equipe05@empresa.example",
            "equipe06@empresa.example",
            "contato07@mail.example",
            "equipe08@empresa.example",
            "contato09@mail.example",
            "equipe10@empresa.example",
            "contato11@mail.example");

        /// <summary>
        /// Five entries, each of which also appears in _HomologacaoRecipients, listed here in a
        /// different order.
        /// </summary>
        private static readonly string[] _DebugRecipients = BuildEmailList(
            "equipe04@empresa.example",
            "contato02@mail.example",
            "contato09@mail.example",
            "contato07@mail.example",
            "equipe08@empresa.example");
        #region Utilização/Envio de e-mail no treinamento

        /// <summary>
        /// Monta o e-mail informando que o treinamento foi reagendado.
        /// </summary>
        public static string FormatoEmailTreinamentoReagendado(
            string responsavel,
            DateTime dataTreinamento,
            string horaTreinamento,
            DateTime? dataHoraAgendamentoAnterior,
            string motivo)
        {
            // Caller values go through TextoSeguro before they are interpolated into the markup,
            // while the fixed sentences and tags below are written as they are. The date goes
            // through DataSegura first, and horaTreinamento is taken as already-formatted text.
            string responsavelSeguro = TextoSeguro(responsavel);
            string dataTreinamentoSegura = TextoSeguro(DataSegura(dataTreinamento));
            string horaTreinamentoSegura = TextoSeguro(horaTreinamento);
            string textoIntro;

            // Without a previous slot the intro only states the new date. With one, it also names
            // the earlier date and its time formatted as HH:mm, so an earlier slot at 9:05 shows
            // as 09:05H before the new time.
            if (dataHoraAgendamentoAnterior == null)
            {
                textoIntro =
                    $"Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) {responsavelSeguro} foi reagendado para o dia <strong style='color:#333333;'>{dataTreinamentoSegura}</strong> às <strong style='color:#333333;'>{horaTreinamentoSegura}H</strong>.";
            }
            else
            {
                textoIntro =
                    $"Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) {responsavelSeguro} que foi agendado para o dia <strong style='color:#333333;'>{TextoSeguro(DataSegura(dataHoraAgendamentoAnterior.Value))}</strong> às <strong style='color:#333333;'>{TextoSeguro(dataHoraAgendamentoAnterior.Value.ToString("HH:mm"))}H</strong> não foi concluído, pois o(a) mesmo(a) solicitou o reagendamento para o dia <strong style='color:#333333;'>{dataTreinamentoSegura}</strong> às <strong style='color:#333333;'>{horaTreinamentoSegura}H</strong>.";
            }

            StringBuilder paragrafos = new StringBuilder();
            // The intro and body paragraphs pass 18 as the second argument and the closing
            // TeamViewer paragraph passes 24, the same pattern used by the other training
            // builders.
            paragrafos.Append(MontarParagrafoTreinamentoHtml(textoIntro, 18));

            // A null, empty or whitespace-only motivo adds no paragraph. Otherwise it goes through
            // TextoSeguroMultilinha, like the other free-text fields in these builders.
            if (!string.IsNullOrWhiteSpace(motivo))
                paragrafos.Append(MontarParagrafoTreinamentoHtml(TextoSeguroMultilinha(motivo), 18));

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Informamos que o tempo de tolerância aceito é de até 15 minutos de atraso; posteriormente, o seu treinamento deverá ser remarcado.<br />" +
                "Caso precise remarcar outra data ou dispensar o treinamento, será necessário entrar em contato com antecedência pelo telefone ou WhatsApp do suporte.",
                18));

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.",
                18));

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br />" +
                "<a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>",
                24));

            // The joined paragraphs enter the template through HtmlLivre rather than TextoSeguro
            // because they already contain markup. The footer comes from
            // MontarRodapeTreinamentoHtml, which every training builder here calls.
            return AplicarPlaceholdersEmail(
                "EmailTreinamentoReagendado.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail de treinamento pendente.
        /// </summary>
        public static string FormatoEmailTreinamentoPendente(string responsavel, DateTime? dataHoraAgendamentoAnterior)
        {
            // Uses the same two-way intro as the rescheduled notice, but both variants say the
            // person will call back to reschedule. There is no optional free-text paragraph in
            // this notice.
            string responsavelSeguro = TextoSeguro(responsavel);
            string textoIntro;

            if (dataHoraAgendamentoAnterior == null)
            {
                textoIntro =
                    "Caro usuário, estamos enviando esse comunicado para informar que o treinamento da(o) senhor(a) " + responsavelSeguro + " não foi concluído, pois a(o) mesma(o) informou que irá entrar em contato para reagendar o mesmo.";
            }
            else
            {
                textoIntro =
                    $"Caro usuário, estamos enviando esse comunicado para informar que o treinamento da(o) senhor(a) {responsavelSeguro} que foi agendado para o dia <strong style='color:#333333;'>{TextoSeguro(DataSegura(dataHoraAgendamentoAnterior.Value))}</strong> às <strong style='color:#333333;'>{TextoSeguro(dataHoraAgendamentoAnterior.Value.ToString("HH:mm"))}H</strong> não foi concluído, pois a(o) mesma(o) informou que irá entrar em contato para reagendar o mesmo.";
            }

            // Five fixed paragraphs are joined by plain string concatenation, including the note
            // that a training not held within a month is dropped; only the intro varies between
            // calls.
            string paragrafos =
                MontarParagrafoTreinamentoHtml(textoIntro, 18) +
                MontarParagrafoTreinamentoHtml(
                    "Informamos que para agendar um treinamento é necessário entrar em contato por telefone ou WhatsApp, informando a data, horário e se há disponibilidade para realizar ele.",
                    18) +
                MontarParagrafoTreinamentoHtml(
                    "<b>*</b> Caso esse treinamento não seja realizado em até 1 mês, ele será dispensado automaticamente.",
                    18) +
                MontarParagrafoTreinamentoHtml(
                    "O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.",
                    18) +
                MontarParagrafoTreinamentoHtml(
                    "Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br />" +
                    "<a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>",
                    24);

            return AplicarPlaceholdersEmail(
                "EmailTreinamentoPendente.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos)),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail de treinamento concluído.
        /// </summary>
        public static string FormatoEmailTreinamentoConcluido(
            string responsavel,
            DateTime dataTreinamento,
            IEnumerable<string> topicosTreinamento,
            string textoConclusaoStatus,
            bool incluirObservacaoPrimeiraValidacao)
        {
            // Unlike the rescheduled notice, the time shown comes from dataTreinamento itself
            // through HH:mm, so a value at 14:30 renders as 14:30H.
            string responsavelSeguro = TextoSeguro(responsavel);
            string dataTreinamentoSegura = TextoSeguro(DataSegura(dataTreinamento));
            string horaTreinamentoSegura = TextoSeguro(dataTreinamento.ToString("HH:mm"));

            StringBuilder paragrafos = new StringBuilder();
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                $"Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) {responsavelSeguro} foi concluído no dia <strong style='color:#333333;'>{dataTreinamentoSegura}</strong> às <strong style='color:#333333;'>{horaTreinamentoSegura}H</strong>.",
                18));
            // The topic list is rendered by MontarConteudoTreinamentoHtml directly after the
            // intro. The short overload passes an empty sequence here.
            paragrafos.Append(MontarConteudoTreinamentoHtml(topicosTreinamento));

            // A blank status adds no paragraph, including the null passed by the short overload.
            if (!string.IsNullOrWhiteSpace(textoConclusaoStatus))
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    TextoSeguroMultilinha(textoConclusaoStatus),
                    18));
            }

            // Depends only on the caller's flag, which the short overload always sets to true.
            if (incluirObservacaoPrimeiraValidacao)
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    "<b>Obs:</b> Foi informado no ato do treinamento que, na primeira validação das notas, o cliente deve entrar em contato para que seja explicado o passo a passo de envio e que, nas próximas vezes, caso tenha dúvidas, assista aos vídeos disponibilizados na tela inicial do sistema.",
                    18));
            }

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "<b>Obs²:</b> Foi informado que, caso precise cancelar o sistema, deve avisar o financeiro com 30 dias de antecedência, para que não seja gerado o boleto automático, pois, se for gerado, será necessário quitar o mesmo para concluir o cancelamento. Informamos também que é necessário enviar um e-mail para o <a href='mailto:financeiro@empresa.example' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>financeiro@empresa.example</a>.",
                18));

            // The contract link is resolved through Utils.GetPublicSiteUrl on every call and
            // written into both the href and the visible link text.
            string urlContrato = Utils.GetPublicSiteUrl("termos.html");
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                $"<b>Obs³:</b> Segue o link do nosso contrato <a href='{urlContrato}' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>{urlContrato}</a>.",
                18));

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O(a) mesmo(a) encontra-se hábil a utilizar o sistema e emitir notas fiscais. Qualquer dúvida que possa surgir após o treinamento, entre em contato com o departamento de suporte de acordo com os dados abaixo:",
                24));

            return AplicarPlaceholdersEmail(
                "EmailTreinamentoConcluido.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail de treinamento dispensado.
        /// </summary>
        public static string FormatoEmailTreinamentoDispensado(string responsavel, string textoConclusaoStatus)
        {
            // Paragraph order is intro, optional status text, scheduling instructions, duration,
            // and TeamViewer download.
            string responsavelSeguro = TextoSeguro(responsavel);
            StringBuilder paragrafos = new StringBuilder();
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) " + responsavelSeguro + " não foi concluído, pois a(o) mesma(o) informou que não seria necessário realizar o treinamento.",
                18));

            if (!string.IsNullOrWhiteSpace(textoConclusaoStatus))
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    TextoSeguroMultilinha(textoConclusaoStatus),
                    18));
            }

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Informamos que para agendar um treinamento é necessário entrar em contato por telefone ou WhatsApp, informando a data, horário e se há disponibilidade para realizar ele.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br />" +
                "<a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>",
                24));

            // Shares EmailTreinamentoDispensado.html with the sync and automatic variants; the
            // three builders differ only in their intro sentence.
            return AplicarPlaceholdersEmail(
                "EmailTreinamentoDispensado.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail de treinamento dispensado para o fluxo sync.
        /// </summary>
        public static string FormatoEmailTreinamentoDispensadoSync(string responsavel, string textoConclusaoStatus)
        {
            string responsavelSeguro = TextoSeguro(responsavel);
            StringBuilder paragrafos = new StringBuilder();
            // Same layout as FormatoEmailTreinamentoDispensado. Only this intro changes, and it
            // states that repeated contact attempts got no confirmation.
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) " + responsavelSeguro + " não foi concluído e foi dispensado, pois entramos em contato com a(o) mesma(o) diversas vezes para realizar o treinamento, porém, não houve confirmação ou conclusão do mesmo.",
                18));

            if (!string.IsNullOrWhiteSpace(textoConclusaoStatus))
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    TextoSeguroMultilinha(textoConclusaoStatus),
                    18));
            }

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Informamos que para agendar um treinamento é necessário entrar em contato por telefone ou WhatsApp, informando a data, horário e se há disponibilidade para realizar ele.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br />" +
                "<a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>",
                24));

            return AplicarPlaceholdersEmail(
                "EmailTreinamentoDispensado.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail do fluxo automático de dispensa do treinamento sync.
        /// </summary>
        public static string FormatoEmailTreinamentoDispensadoSyncAutomatico(string textoConclusaoStatus)
        {
            // Takes no name, so the intro holds no caller value and textoConclusaoStatus is the
            // only caller input.
            StringBuilder paragrafos = new StringBuilder();
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caro usuário, estamos enviando esse comunicado para informar que o treinamento do(a) senhor(a) não foi concluído e foi dispensado automaticamente, pois tentamos entrar em contato por diversas vezes para realizar o agendamento do treinamento, porém, não houve sucesso.",
                18));

            if (!string.IsNullOrWhiteSpace(textoConclusaoStatus))
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    TextoSeguroMultilinha(textoConclusaoStatus),
                    18));
            }

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Informamos que para agendar um treinamento é necessário entrar em contato por telefone ou WhatsApp, informando a data, horário e se há disponibilidade para realizar ele.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O treinamento possui duração média de 30 minutos, sendo por telefone e será necessário possuir o programa TeamViewer de acesso remoto instalado no computador.",
                18));
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "Caso não possua o programa TeamViewer, o mesmo poderá ser baixado gratuitamente através do link abaixo:<br />" +
                "<a href='https://www.teamviewer.com/pt/download/windows' target='_blank' style='color:#3056D3;text-decoration:none;font-weight:600;'>https://www.teamviewer.com/pt/download/windows</a>",
                24));

            return AplicarPlaceholdersEmail(
                "EmailTreinamentoDispensado.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Monta o e-mail de suporte/treinamento realizado.
        /// </summary>
        public static string FormatoEmailTreinamentoSuporte(
            string responsavel,
            DateTime dataTreinamento,
            IEnumerable<string> topicosTreinamento,
            string textoConclusaoStatus)
        {
            // Handles the date and time the same way as the completed notice but adds no
            // observation paragraphs, ending directly with the support-contact paragraph.
            string responsavelSeguro = TextoSeguro(responsavel);
            string dataTreinamentoSegura = TextoSeguro(DataSegura(dataTreinamento));
            string horaTreinamentoSegura = TextoSeguro(dataTreinamento.ToString("HH:mm"));

            StringBuilder paragrafos = new StringBuilder();
            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                $"Caro usuário, estamos enviando esse comunicado para informar que o suporte / treinamento do(a) senhor(a) {responsavelSeguro} ocorreu no dia <strong style='color:#333333;'>{dataTreinamentoSegura}</strong> às <strong style='color:#333333;'>{horaTreinamentoSegura}H</strong>.",
                18));
            paragrafos.Append(MontarConteudoTreinamentoHtml(topicosTreinamento));

            if (!string.IsNullOrWhiteSpace(textoConclusaoStatus))
            {
                paragrafos.Append(MontarParagrafoTreinamentoHtml(
                    TextoSeguroMultilinha(textoConclusaoStatus),
                    18));
            }

            paragrafos.Append(MontarParagrafoTreinamentoHtml(
                "O(a) mesmo(a) encontra-se hábil a utilizar o sistema e emitir notas fiscais. Qualquer dúvida que possa surgir após o treinamento, entre em contato com o departamento de suporte de acordo com os dados abaixo:",
                24));

            return AplicarPlaceholdersEmail(
                "EmailTreinamentoSuporte.html",
                ("[PARAGRAFOS_HTML]", HtmlLivre(paragrafos.ToString())),
                ("[RODAPE_HTML]", MontarRodapeTreinamentoHtml()));
        }

        /// <summary>
        /// Sobrecarga do treinamento sem contato com assinatura simplificada.
        /// </summary>
        public static string FormatoEmailTreinamentoSemContato(string empresa, string contato, string tentativas, string urlSuporte)
        {
            return FormatoEmailTreinamentoSemContato(contato, DateTime.Now);
        }

        /// <summary>
        /// Sobrecarga do treinamento concluído com assinatura simplificada.
        /// </summary>
        public static string FormatoEmailTreinamentoConcluido(string empresa, DateTime dataTreinamento)
        {
            // Forwards empresa as the responsible name with no topics and a null status, which the
            // full overload skips as blank, and always includes the first-validation note.
            return FormatoEmailTreinamentoConcluido(empresa, dataTreinamento, Enumerable.Empty<string>(), null, true);
        }

        /// <summary>
        /// Sobrecarga legada de treinamento dispensado com motivo + observações.
        /// </summary>
        public static string FormatoEmailTreinamentoDispensado(string empresa, string motivo, string observacoes)
        {
            // motivo wins unless it is null, empty or whitespace. For motivo "  " and observacoes
            // "Sem interesse" the text becomes "Sem interesse", and if both are blank the full
            // overload adds no status paragraph.
            string texto = string.IsNullOrWhiteSpace(motivo) ? observacoes : motivo;
            return FormatoEmailTreinamentoDispensado(empresa, texto);
        }

        /// <summary>
        /// Sobrecarga legada do e-mail de suporte/treinamento sem tópicos.
        /// </summary>
        public static string FormatoEmailTreinamentoSuporte(string empresa, string contato, string observacoes)
        {
            // Uses contato as the responsible name, the current local time as the training date,
            // and no topics. observacoes becomes the status paragraph when it is not blank.
            return FormatoEmailTreinamentoSuporte(contato, DateTime.Now, Enumerable.Empty<string>(), observacoes);
        }
        #endregion

        #region Email automático do sistema para clientes

        /// <summary>
        /// Monta o e-mail de NFS-e mensalidade + boleto usando vencimento já formatado.
        /// </summary>
        public static string EmailClienteNFSeBoletoMensalidade(string urlBoleto, string urlNFSe, string vencimento, string Empresa, string CNPJ)
        {
            // Text due dates pass through EmailDateFormatter.NormalizeDateText and typed ones
            // through FormatDate, so both overloads hand the core builder a string.
            return EmailClienteNFSeBoletoMensalidadeCore(urlBoleto, urlNFSe, EmailDateFormatter.NormalizeDateText(vencimento), Empresa, CNPJ);
        }

        /// <summary>
        /// Monta o e-mail de NFS-e mensalidade + boleto a partir de um vencimento tipado.
        /// </summary>
        public static string EmailClienteNFSeBoletoMensalidade(string urlBoleto, string urlNFSe, DateTime vencimento, string Empresa, string CNPJ)
        {
            return EmailClienteNFSeBoletoMensalidadeCore(urlBoleto, urlNFSe, EmailDateFormatter.FormatDate(vencimento), Empresa, CNPJ);
        }

        /// <summary>
        /// Monta o e-mail de NFS-e mensalidade + boleto usando o modelo HTML padronizado.
        /// </summary>
        private static string EmailClienteNFSeBoletoMensalidadeCore(string urlBoleto, string urlNFSe, string vencimento, string Empresa, string CNPJ)
        {
            // The month/year line comes from the current local time when the email is built, not
            // from the due date.
            string MesAnoAtual = EmailDateFormatter.FormatLongMonthYear(DateTime.Now);
            // A boleto counts as present when its URL is not null, empty or whitespace.
            bool possuiBoleto = !string.IsNullOrWhiteSpace(urlBoleto);
            // A null or blank due date, or a lone "-" after trimming, hides the due-date row. For
            // " - " the placeholder is emptied and the row style becomes display:none.
            bool possuiVencimento = !string.IsNullOrWhiteSpace(vencimento) && !string.Equals(vencimento.Trim(), "-", StringComparison.Ordinal);

            // The title and three style placeholders switch together on possuiBoleto. With a
            // boleto, the no-boleto block is hidden and both boleto blocks are shown; without one,
            // the reverse. Both URL placeholders are filled either way, with "#" as TextoSeguro's
            // second argument.
            return AplicarPlaceholdersEmail(
                "EmailNFSeBoletoMensalidade.html",
                ("[TITULO]", possuiBoleto ? "Boleto e Nota Fiscal <br/>da Mensalidade do Sistema" : "Nota Fiscal da Mensalidade<br/> do Sistema"),
                ("[MES_ANO]", TextoSeguro(MesAnoAtual, "-")),
                ("[EMPRESA]", TextoSeguro(Empresa, "-")),
                ("[CNPJ]", TextoSeguro(CNPJ, "-")),
                ("[VENCIMENTO]", possuiVencimento ? TextoSeguro(vencimento, "-") : string.Empty),
                ("[VENCIMENTO_LINHA_STYLE]", possuiVencimento ? string.Empty : "display:none;"),
                ("[URLBOLETO]", TextoSeguro(urlBoleto, "#")),
                ("[URLNFSE]", TextoSeguro(urlNFSe, "#")),
                ("[SEM_BOLETO_STYLE]", possuiBoleto ? "display:none;" : string.Empty),
                ("[COM_BOLETO_STYLE]", possuiBoleto ? string.Empty : "display:none;"),
                ("[BOLETO_BLOCO_STYLE]", possuiBoleto ? string.Empty : "display:none;")
            );
        }

        /// <summary>
        /// Sobrecarga legada que assume o fluxo padrão de boleto da NFSe.
        /// </summary>
        public static string formataemailErroBoletoNFSe(int EmpresaID, string RazaoSocial, string CNPJ, string texto_erro)
        {
            // Sets the stage to "Boleto" and supplies a fixed title and description, so only the
            // company data and the error text come from the caller.
            return formataemailErroFaturamentoNFSe(
                EmpresaID,
                RazaoSocial,
                CNPJ,
                texto_erro,
                "Boleto",
                "Falha ao gerar boleto da NFSe",
                "O serviço de emissão encontrou um erro ao tentar gerar o boleto vinculado à NFSe da empresa abaixo. Use os dados a seguir para investigação interna.");
        }

        /// <summary>
        /// Monta o e-mail padronizado de falha de faturamento da NFSe.
        /// </summary>
        public static string formataemailErroFaturamentoNFSe(int EmpresaID, string RazaoSocial, string CNPJ, string texto_erro, string etapa, string titulo, string descricao)
        {
            // Every value, including the numeric EmpresaID, passes through TextoSeguro with "-" as
            // its second argument, and every stage uses the same EmailErroBoletoNFSe.html
            // template.
            return AplicarPlaceholdersEmail(
                "EmailErroBoletoNFSe.html",
                ("[TITULO]", TextoSeguro(titulo, "-")),
                ("[DESCRICAO_ERRO]", TextoSeguro(descricao, "-")),
                ("[ETAPA]", TextoSeguro(etapa, "-")),
                ("[EMPRESA_ID]", TextoSeguro(EmpresaID, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(RazaoSocial, "-")),
                ("[CNPJ]", TextoSeguro(CNPJ, "-")),
                ("[TEXTO_ERRO]", TextoSeguro(texto_erro, "-"))
            );
        }

        #endregion
    }
}
