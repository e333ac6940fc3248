/*
 * Builds and sends the system's HTML e-mails, and fills the HTML templates for account, contact,
 * trial, sale and change-notice messages. The send methods pick recipients from the environment
 * (Utils.Homologacao or Utils.Debug, or UsaDestinatariosInternosNoAmbienteDeTeste). They set UTF-8
 * subject and body, then hand the message to a SharedSmtpDispatcher built from the account that
 * GetEmailClass returns. The format methods collect (placeholder, value) pairs, pass most values
 * through TextoSeguro, and let AplicarPlaceholdersEmail or AplicarTemplateResumoTabela substitute
 * them into a named template. Send methods report success as the string "true" and failure as
 * readable text, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using SyriVia.Classes.AcessoDados.Cadastros;
using static QRCoder.PayloadGenerator;
using SyriVia.Classes.Funcoes;
using System.Linq;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Shortest overload: keeps the subject as given, adds no extra BCC address, sets no test
        /// recipient list, and leaves the contact BCC on by default.
        /// </summary>
        public static async Task<string> EnviarSemAnexoSemOcultoAsync(string emailDestinatario, string assunto, string mensagem)
        {
            return await EnviarSemAnexoSemOcultoAsync(emailDestinatario, assunto, mensagem, false, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the previous overload, but the caller supplies preservarTituloOriginal. There is
        /// still no extra BCC address and no test recipient list.
        /// </summary>
        public static async Task<string> EnviarSemAnexoSemOcultoAsync(string emailDestinatario, string assunto, string mensagem, bool preservarTituloOriginal)
        {
            return await EnviarSemAnexoSemOcultoAsync(emailDestinatario, assunto, mensagem, preservarTituloOriginal, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds one or more extra BCC addresses through emailCopiaOculta and passes null as the
        /// test recipient list.
        /// </summary>
        public static async Task<string> EnviarSemAnexoSemOcultoAsync(string emailDestinatario, string assunto, string mensagem, bool preservarTituloOriginal, string emailCopiaOculta)
        {
            return await EnviarSemAnexoSemOcultoAsync(emailDestinatario, assunto, mensagem, preservarTituloOriginal, emailCopiaOculta, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Full overload that every shorter overload calls. The result is "true" when the message
        /// reaches the dispatcher without throwing. Any exception, including a bad address or a
        /// null emailDestinatario outside test mode, is turned into a returned message string.
        /// </summary>
        public static async Task<string> EnviarSemAnexoSemOcultoAsync(string emailDestinatario, string assunto, string mensagem, bool preservarTituloOriginal, string emailCopiaOculta, IEnumerable<string> destinatariosAmbienteTeste, bool adicionarCopiaOcultaContato = true)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is a process-wide static. Setting it here
                // changes the allowed protocols for every later connection in the process, not
                // only this send.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 |      // TLS 1.1
                                                       SecurityProtocolType.Tls12;       // TLS 1.2
                // The account returned by GetEmailClass feeds two things: the sender built by
                // CriarRemetente and the ConfigurationPath that the dispatcher reads further down.
                EmailEnviarEmail conta = new EmailEnviarEmail();
                conta = GetEmailClass(conta);

                using (MailMessage mail = new MailMessage())
                {
                    MailAddress from = CriarRemetente(conta, null, "ValbeVo"); // Remetente

                    // A null test list becomes an empty array before BuildEmailList, so the length
                    // check below needs no null check.
                    string[] destinatariosTesteConfigurados = BuildEmailList((destinatariosAmbienteTeste ?? Array.Empty<string>()).ToArray());

                    // In homologation or debug mode, emailDestinatario is ignored completely. Mail
                    // goes to the configured test list, or to the five fixed internal addresses
                    // when that list comes back empty.
                    if (Utils.Homologacao || Utils.Debug)
                    {
                        foreach (string destinatario in destinatariosTesteConfigurados.Length > 0
                            ? destinatariosTesteConfigurados
                            : new[]
                            {
                                "contato@empresa.example",
                                "financeiro@empresa.example",
                                "suporte@empresa.example",
                                "comercial@empresa.example",
                                "desenvolvimento@empresa.example"
                            })
                        {
                            mail.To.Add(new MailAddress(destinatario));
                        }
                    }
                    else
                    {
                        // Commas are first changed to semicolons, so a mixed input such as
                        // "a@x,b@y;c@z" yields three recipients. RemoveEmptyEntries drops the
                        // blank piece left by a trailing or doubled separator. Each piece goes to
                        // MailAddress, which throws on a malformed address.
                        string[] destinatarios = emailDestinatario.Replace(",", ";").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var d in destinatarios)
                        {
                            mail.To.Add(new MailAddress(d));
                        }
                    }

                    // The contact BCC is added unless the caller turns it off or the subject
                    // contains "Treinamento". The Contains check is ordinal and case-sensitive. A
                    // null subject is treated as empty, so it still gets the BCC.
                    if (adicionarCopiaOcultaContato && !(assunto ?? string.Empty).Contains("Treinamento"))
                    {
                        // The To collection is passed along with the BCC collection and the
                        // address.
                        AddEmailAddresses(mail.Bcc, "contato@empresa.example", mail.To);
                    }

                    // Extra BCC addresses from emailCopiaOculta are added after the contact BCC.
                    AdicionarCopiasOcultas(mail, emailCopiaOculta);

                    // The final subject is produced by FormatarAssuntoPadrao from the raw
                    // recipient string and the subject given.
                    mail.Subject = FormatarAssuntoPadrao(emailDestinatario, assunto);
                    mail.SubjectEncoding = Encoding.UTF8;
                    mail.From = from;
                    mail.IsBodyHtml = true;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.Body = mensagem;
                    // A new dispatcher and file-backed account store are created on every call.
                    // The message is disposed by the using block only after the awaited send
                    // completes.
                    await new SharedSmtpDispatcher(new EmailAccountFileStore(conta.ConfigurationPath)).SendAsync(mail).ConfigureAwait(false);
                    return "true";
                }
            }
            catch (Exception ex)
            {
                // The exception text is compared by exact string equality. Only an exception
                // carrying exactly this message maps to "Email inválido.". Every other exception
                // returns its message, its inner exception and its stack trace joined by newlines.
                if (ex.Message == "The specified string is not in the form required for an e-mail address.")
                    return "Email inválido.";
                else
                    return "Message: " + ex.Message + "\nInnerException: " + ex.InnerException?.ToString() + "\nTrace: " + ex.StackTrace;
            }
        }

        /// <summary>
        /// Fills the private-token template with login, environment, generation time and token,
        /// each passed through TextoSeguro or DataSegura. The filled HTML is then wrapped by
        /// FormatarCorpoPadrao together with the fixed title.
        /// </summary>
        public static string FormatarCorpoPrivateToken(string login, string privateToken, DateTime geradoEm, string ambiente)
        {
            const string titulo = "PrivateToken de integração ValbeVo";
            string corpo = AplicarPlaceholdersEmail(
                "EmailPrivateToken.html",
                ("[LOGIN]", TextoSeguro(login, string.Empty)),
                ("[AMBIENTE]", TextoSeguro(ambiente, string.Empty)),
                ("[GERADO_EM]", DataSegura(geradoEm, true)),
                ("[PRIVATE_TOKEN]", TextoSeguro(privateToken, string.Empty)));

            return FormatarCorpoPadrao(login, titulo, corpo);
        }

        /// <summary>
        /// Sends a private token to the login address. The result is "true" on success, a fixed
        /// Portuguese message when the login is not exactly one valid address, or a prefixed
        /// ex.Message for any other failure. Unlike the general sender, it adds no BCC and no stack
        /// trace.
        /// </summary>
        public static async Task<string> EnviarPrivateTokenAsync(string login, string privateToken, DateTime geradoEm)
        {
            try
            {
                // Sets the same process-wide protocol flags as the general sender before any SMTP
                // work starts.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                EmailEnviarEmail conta = GetEmailClass(new EmailEnviarEmail());

                // The using declaration disposes the message when the method returns, including on
                // the early return for a bad login.
                using var mail = new MailMessage();
                mail.From = CriarRemetente(conta, null, "ValbeVo");

                // UsaDestinatariosInternosNoAmbienteDeTeste is evaluated here and again for the
                // environment label and the subject prefix. Recipients, label and prefix match
                // only while it returns the same value on each call.
                if (UsaDestinatariosInternosNoAmbienteDeTeste())
                {
                    foreach (string destinatarioTeste in GetDestinatariosInternosNoAmbienteDeTeste())
                    {
                        mail.To.Add(new MailAddress(destinatarioTeste));
                    }
                }
                else
                {
                    // The login must split into exactly one address. For example, "a@x;b@y" gives
                    // two entries and an empty login gives zero, and both return the error text
                    // before anything is sent.
                    string[] destinatariosLogin = SplitEmailAddresses(login);
                    if (destinatariosLogin.Length != 1)
                        return "O login precisa ser um único endereço de e-mail válido.";

                    // A single entry that is not a valid address makes MailAddress throw
                    // FormatException. That is caught below and gives the same message as the
                    // count check.
                    mail.To.Add(new MailAddress(destinatariosLogin[0]));
                }

                string ambiente = UsaDestinatariosInternosNoAmbienteDeTeste() ? "HOMOLOGAÇÃO" : "PRODUÇÃO";
                mail.Subject = (UsaDestinatariosInternosNoAmbienteDeTeste() ? "[HOMOLOGAÇÃO] " : string.Empty) + "Seu PrivateToken de integração ValbeVo";
                mail.SubjectEncoding = Encoding.UTF8;
                mail.BodyEncoding = Encoding.UTF8;
                mail.IsBodyHtml = true;
                // The body still shows the real login and token even when recipients were replaced
                // by the internal test addresses.
                mail.Body = FormatarCorpoPrivateToken(login, privateToken, geradoEm, ambiente);
                await new SharedSmtpDispatcher(new EmailAccountFileStore(conta.ConfigurationPath)).SendAsync(mail).ConfigureAwait(false);
                return "true";
            }
            catch (FormatException)
            {
                return "O login precisa ser um único endereço de e-mail válido.";
            }
            catch (Exception ex)
            {
                return "Não foi possível enviar a credencial por e-mail: " + ex.Message;
            }
        }

        /// <summary>
        /// The confirmation link is Utils.pathSistema plus "Auth/RegisteringUser/" plus the GUID in
        /// its default hyphenated form. A pathSistema without a trailing slash would join directly
        /// onto "Auth".
        /// </summary>
        public static string FormatoEmailCadastroContaNova(Guid GUID, string Nome) {
            string link = String.Concat(Utils.pathSistema, "Auth/RegisteringUser/", GUID.ToString());

            return AplicarPlaceholdersEmail(
                "EmailCadastroContaNova.html",
                ("[TITULO]", "Confirme sua nova conta ValbeVo."),
                ("[NOME]", TextoSeguro(Nome)),
                ("[URLCONFIRMAR]", TextoSeguro(link, "#")));
        }

        /// <summary>
        /// Builds the internal notice for a new company. The current local time goes through
        /// DataSegura and then TextoSeguro. The IP is expanded by Utils.TotalInfoIP and rendered
        /// through TextoSeguroMultilinha instead of TextoSeguro.
        /// </summary>
        public static string FormatoEmailCadastroContaNovaInterno(Empresas empresa)
        {
            return AplicarPlaceholdersEmail(
                "EmailCadastroContaNovaInterno.html",
                ("[TITULO]", "Pagamento da Habilitação Confirmado."),
                ("[PLANO]", "Plano xyz"),
                ("[VENDEDOR]", "Vendedor xyz"),
                ("[EMPRESAID]", TextoSeguro(empresa.EmpresaID)),
                ("[RAZAOSOCIAL]", TextoSeguro(empresa.RazaoSocial)),
                ("[NOMEFANTASIA]", TextoSeguro(empresa.NomeFantasia)),
                ("[CNPJ]", TextoSeguro(empresa.CNPJ)),
                ("[TELEFONE]", TextoSeguro(empresa.Telefone)),
                ("[CELULAR]", TextoSeguro(empresa.Telefone)),
                ("[EMAIL]", TextoSeguro(empresa.EmailContato)),
                ("[DATA]", TextoSeguro(DataSegura(DateTime.Now, true))),
                ("[IP]", TextoSeguroMultilinha(Utils.TotalInfoIP(empresa.CadastroIP))));
        }

        /// <summary>
        /// Same link scheme as FormatoEmailCadastroContaNova. This template also shows the user's
        /// login.
        /// </summary>
        public static string FormatoEmailCadastroContaUserNova(Guid GUID, string Nome, string Login)
        {
            string link = Utils.pathSistema + "Auth/RegisteringUser/" + GUID.ToString();
            return AplicarPlaceholdersEmail(
                "EmailCadastroContaUserNova.html",
                ("[TITULO]", "Confirme seu usuário ValbeVo."),
                ("[NOME]", TextoSeguro(Nome)),
                ("[EMAIL]", TextoSeguro(Login)),
                ("[URLCONFIRMAR]", TextoSeguro(link, "#")));
        }

        /// <summary>
        /// The login link comes from Utils.GetPublicSiteLoginUrl rather than from pathSistema.
        /// </summary>
        public static string FormatoEmailCadastroContaUserNovaConfirmacao(Users user)
        {
            string linklogin = Utils.GetPublicSiteLoginUrl();
            return AplicarPlaceholdersEmail(
                "EmailCadastroContaUserNovaConfirmacao.html",
                ("[TITULO]", "Usuário ValbeVo Confirmado."),
                ("[NOME]", TextoSeguro(user.Nome)),
                ("[EMAIL]", TextoSeguro(user.Login)),
                ("[URLLOGIN]", TextoSeguro(linklogin, "#")));
        }

        /// <summary>
        /// The recovery link uses the "Auth/Recovering/" route followed by the GUID.
        /// </summary>
        public static string FormatoEmailRecuperarConta(Guid GUID, Users user)
        {
            string link = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();

            return AplicarPlaceholdersEmail(
                "EmailRecuperarConta.html",
                ("[TITULO]", "Solicitação de Redefinição de Senha da Conta ValbeVo."),
                ("[NOME]", TextoSeguro(user.Nome)),
                ("[EMAIL]", TextoSeguro(user.Login)),
                ("[URLRECUPERAR]", TextoSeguro(link, "#")));
        }

        /// <summary>
        /// Builds the activation message. Its link also uses the "Auth/Recovering/" route, and the
        /// deadline is the last day of the purchase month. A null company is tolerated through the
        /// null-conditional reads.
        /// </summary>
        public static string FormatoEmailClienteAtivacao(Guid GUID, Empresas companie, DateTime DataCompra, string responsavel = null)
        {
            string linkativ = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();
            // The deadline keeps year and month and replaces the day with DaysInMonth. A purchase
            // on the 10th of a 30-day month gives the 30th, and February of a leap year gives the
            // 29th. The time of day is dropped.
            string dtlimite = DataSegura(new DateTime(DataCompra.Year, DataCompra.Month, DateTime.DaysInMonth(DataCompra.Year, DataCompra.Month)), false);

            return AplicarPlaceholdersEmail(
                "EmailAtivacao.html",
                ("[TITULO]", "Ativação do Sistema"),
                ("[RAZAOSOCIAL]", TextoSeguro(companie?.RazaoSocial)),
                ("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(responsavel, companie))),
                ("[CNPJ]", TextoSeguro(companie?.CNPJ)),
                ("[EMAIL]", TextoSeguro(companie?.EmailContato)),
                ("[URLATIVAR]", TextoSeguro(linkativ, "#")),
                ("[ULTIMO_DIA]", TextoSeguro(dtlimite)));
        }

        /// <summary>
        /// Starts from the shared sale placeholders and appends the pending-activation block.
        /// pendenciaHtml is inserted as-is, without TextoSeguro, so the caller must pass ready
        /// HTML. A null value yields the default "no pending item" block.
        /// </summary>
        public static string FormatoEmailNovaVanda(Empresas companie, DateTime Data, string pendenciaHtml = null)
        {
            var placeholders = MontarPlaceholdersDadosNovaVenda(companie, Data).ToList();
            placeholders.Add(("[PENDENCIA_ATIVACAO]", pendenciaHtml ?? "<h3>Pendência de ativação</h3><p>Empresa com pendência: não.</p>"));
            return AplicarPlaceholdersEmail("EmailNovaVanda.html", placeholders.ToArray());
        }

        public static string FormatoEmailRecuperarContaConcluido(Users user)
        {
            string linklogin = Utils.GetPublicSiteLoginUrl();

            return AplicarPlaceholdersEmail(
                "EmailRecuperarContaConcluido.html",
                ("[TITULO]", "Redefinição de Senha da Conta ValbeVo Concluída."),
                ("[NOME]", TextoSeguro(user.Nome)),
                ("[EMAIL]", TextoSeguro(user.Login)),
                ("[URLLOGIN]", TextoSeguro(linklogin, "#")));
        }

        /// <summary>
        /// The buy and trial links are built by Utils.GetPublicSiteUrl from relative paths on the
        /// public site. The timestamp is the current local time.
        /// </summary>
        public static string FormatoEmailContato(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, string Mensagem)
        {
            string linkcomprar = Utils.GetPublicSiteUrl("register/comprar.html");
            string linkteste = Utils.GetPublicSiteUrl("teste.html");

            return AplicarPlaceholdersEmail(
                "EmailContato.html",
                ("[TITULO]", "Contato ValbeVo."),
                ("[DATA]", TextoSeguro(DataSegura(DateTime.Now, true))),
                ("[NOMECOMPLETO]", TextoSeguro(NomeCompleto)),
                ("[NOMEEMPRESA]", TextoSeguro(NomeEmpresa)),
                ("[EMAIL]", TextoSeguro(Email)),
                ("[TELEFONE]", TextoSeguro(Telefone)),
                ("[MENSAGEM]", TextoSeguro(Mensagem)),
                ("[URLCOMPRAR]", TextoSeguro(linkcomprar, "#")),
                ("[URLTESTE]", TextoSeguro(linkteste, "#")));
        }

        /// <summary>
        /// One flag, ContatoViaWhatsApp, switches the title, heading and intro text together
        /// between WhatsApp and form wording. The partner row collapses to an empty string when
        /// Parceiro is blank.
        /// </summary>
        public static string FormatoEmailContatoInterno(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, string Mensagem, string IP, string Parceiro = "", bool ContatoViaWhatsApp = false)
        {
            return AplicarPlaceholdersEmail(
                "EmailContatoInterno.html",
                ("[TITULO]", ContatoViaWhatsApp ? "Novo contato via WhatsApp" : "Contato de um Usuário do Formulário de Contato ValbeVo."),
                ("[TITULO_CONTATO]", ContatoViaWhatsApp ? "Novo contato via WhatsApp" : "Nova mensagem de contato"),
                ("[TEXTO_CONTATO]", ContatoViaWhatsApp ? "Recebemos um novo contato pelo formulário de contato de WhatsApp. Confira os dados abaixo." : "Recebemos uma nova mensagem pelo formulário de contato. Confira os dados abaixo."),
                ("[DATA]", TextoSeguro(DataSegura(DateTime.Now, true))),
                ("[NOMECOMPLETO]", TextoSeguro(NomeCompleto)),
                ("[NOMEEMPRESA]", TextoSeguro(NomeEmpresa)),
                ("[EMAIL]", TextoSeguro(Email)),
                ("[TELEFONE]", TextoSeguro(Telefone)),
                ("[MENSAGEM]", TextoSeguro(Mensagem)),
                ("[PARCEIRO_LINHA]", MontarLinhaParceiroEmailInterno(Parceiro)),
                ("[IP]", TextoSeguroMultilinha(Utils.TotalInfoIP(IP))));
        }

        /// <summary>
        /// ModeloNFe is an integer code turned into display text by Utils.GetDescricaoModeloTeste
        /// before substitution.
        /// </summary>
        public static string FormatoEmailTeste(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, int ModeloNFe)
        {
            string linkcomprar = Utils.GetPublicSiteUrl("register/comprar.html");

            return AplicarPlaceholdersEmail(
                "EmailTeste.html",
                ("[TITULO]", "Teste do Sistema ValbeVo."),
                ("[NOMECOMPLETO]", TextoSeguro(NomeCompleto)),
                ("[NOMEEMPRESA]", TextoSeguro(NomeEmpresa)),
                ("[EMAIL]", TextoSeguro(Email)),
                ("[TELEFONE]", TextoSeguro(Telefone)),
                ("[MODELONFE]", TextoSeguro(Utils.GetDescricaoModeloTeste(ModeloNFe, true))),
                ("[URLCOMPRAR]", TextoSeguro(linkcomprar, "#")));
        }

        /// <summary>
        /// Internal copy of the trial notice. It adds timestamp and IP details, and the optional
        /// segment and partner rows each render empty when their input is blank.
        /// </summary>
        public static string FormatoEmailTesteInterno(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, int ModeloNFe, string IP, string Parceiro = "", string Segmento = "")
        {
            return AplicarPlaceholdersEmail(
                "EmailTesteInterno.html",
                ("[TITULO]", "Teste de um Usuário do Formulário de Teste ValbeVo."),
                ("[DATA]", TextoSeguro(DataSegura(DateTime.Now, true))),
                ("[NOMECOMPLETO]", TextoSeguro(NomeCompleto)),
                ("[NOMEEMPRESA]", TextoSeguro(NomeEmpresa)),
                ("[EMAIL]", TextoSeguro(Email)),
                ("[TELEFONE]", TextoSeguro(Telefone)),
                ("[MODELONFE]", TextoSeguro(Utils.GetDescricaoModeloTeste(ModeloNFe, true))),
                ("[SEGMENTO_LINHA]", MontarLinhaSegmentoEmailInterno(Segmento)),
                ("[PARCEIRO_LINHA]", MontarLinhaParceiroEmailInterno(Parceiro)),
                ("[IP]", TextoSeguroMultilinha(Utils.TotalInfoIP(IP))));
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input, so the [SEGMENTO_LINHA]
        /// placeholder disappears from the parent template. Otherwise it renders the trimmed value
        /// into a one-row fragment, for example "  Varejo " becomes "Varejo".
        /// </summary>
        private static string MontarLinhaSegmentoEmailInterno(string Segmento)
        {
            if (string.IsNullOrWhiteSpace(Segmento))
                return string.Empty;

            return AplicarPlaceholdersEmail(
                "EmailSegmentoInternoLinha.html",
                ("[SEGMENTO]", TextoSeguro(Segmento.Trim())));
        }

        /// <summary>
        /// Same rule as the segment row: a blank partner gives an empty string, and any other value
        /// is trimmed and rendered into its own fragment template.
        /// </summary>
        private static string MontarLinhaParceiroEmailInterno(string Parceiro)
        {
            if (string.IsNullOrWhiteSpace(Parceiro))
                return string.Empty;

            return AplicarPlaceholdersEmail(
                "EmailParceiroInternoLinha.html",
                ("[PARCEIRO]", TextoSeguro(Parceiro.Trim())));
        }

        /// <summary>
        /// Public entry that delegates unchanged to FormatoEmailAlteracaoPessoaInterno.
        /// </summary>
        public static string FormatoEmailAlteracaoDePessoa(Pessoas pessoaAntiga, Pessoas pessoaNova)
        {
            return FormatoEmailAlteracaoPessoaInterno(pessoaAntiga, pessoaNova);
        }

        /// <summary>
        /// Public entry that delegates unchanged to FormatoEmailAlteracaoEmpresaInterno.
        /// </summary>
        public static string FormatoEmailAlteracaoDeEmpresa(Empresas empresaAntiga, Empresas empresaNova)
        {
            return FormatoEmailAlteracaoEmpresaInterno(empresaAntiga, empresaNova);
        }

        public static string FormatoEmailAlteracaoPessoaInterno(Pessoas pessoaAntiga, Pessoas pessoaNova)
        {
            // The summary describes the new record, falls back to the old one, and falls back to
            // an empty Pessoas when both are null, so it never dereferences null.
            var pessoa = pessoaNova ?? pessoaAntiga ?? new Pessoas();
            string resumo = MontarResumoHtml(
                ("Empresa ID", Convert.ToString(pessoa.EmpresaID)),
                ("Pessoa ID", Convert.ToString(pessoa.PessoaID)),
                ("Tipo de cliente", Convert.ToString(pessoa.TipoCliente)),
                ("Classificacao", ClassificacaoPessoa(pessoa)),
                ("Atualizado em", DataSegura(DateTime.Now, true)));

            // Each row is (label, old, new), read with null-conditional access so either side may
            // be null. Convert.ToString on a missing ID gives an empty string, while missing text
            // fields stay null.
            string tabela = MontarTabelaComparacao(
                ("Empresa ID", Convert.ToString(pessoaAntiga?.EmpresaID), Convert.ToString(pessoaNova?.EmpresaID)),
                ("Pessoa ID", Convert.ToString(pessoaAntiga?.PessoaID), Convert.ToString(pessoaNova?.PessoaID)),
                ("Razao social", pessoaAntiga?.RazaoSocial, pessoaNova?.RazaoSocial),
                ("Nome fantasia", pessoaAntiga?.NomeFantasia, pessoaNova?.NomeFantasia),
                ("Tipo de pessoa", pessoaAntiga?.TipoEmpresaStr, pessoaNova?.TipoEmpresaStr),
                ("Documento", pessoaAntiga?.CNPJCPF, pessoaNova?.CNPJCPF),
                ("IE / RG", pessoaAntiga?.IERG, pessoaNova?.IERG),
                ("IM", pessoaAntiga?.IM, pessoaNova?.IM),
                ("Site", pessoaAntiga?.Site, pessoaNova?.Site),
                ("Email", pessoaAntiga?.Email, pessoaNova?.Email),
                ("Telefone", pessoaAntiga?.Telefone, pessoaNova?.Telefone),
                ("Celular", pessoaAntiga?.Celular, pessoaNova?.Celular),
                ("WhatsApp", pessoaAntiga?.Whatsapp, pessoaNova?.Whatsapp),
                ("Fax", pessoaAntiga?.Fax, pessoaNova?.Fax),
                ("Logradouro", pessoaAntiga?.Logradouro, pessoaNova?.Logradouro),
                ("Numero", pessoaAntiga?.Numero, pessoaNova?.Numero),
                ("Complemento", pessoaAntiga?.Complemento, pessoaNova?.Complemento),
                ("Bairro", pessoaAntiga?.Bairro, pessoaNova?.Bairro),
                ("Municipio ID", Convert.ToString(pessoaAntiga?.MunicipioID), Convert.ToString(pessoaNova?.MunicipioID)),
                ("Municipio", pessoaAntiga?.Municipio, pessoaNova?.Municipio),
                ("UF", pessoaAntiga?.UF, pessoaNova?.UF),
                ("CEP", pessoaAntiga?.CEP, pessoaNova?.CEP),
                ("Tipo de cliente", pessoaAntiga?.TipoCliente, pessoaNova?.TipoCliente),
                ("Classificacao", ClassificacaoPessoa(pessoaAntiga), ClassificacaoPessoa(pessoaNova)));

            // The summary and comparison table are substituted together with the name taken from
            // the record chosen for the summary.
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoPessoaInterno.html",
                resumo,
                tabela,
                ("[NOME]", TextoSeguro(pessoa.RazaoSocial)));
        }

        public static string FormatoEmailAlteracaoEmpresaInterno(Empresas empresaAntiga, Empresas empresaNova)
        {
            // Same fallback order as the person version: new record, then old record, then an
            // empty Empresas.
            var empresa = empresaNova ?? empresaAntiga ?? new Empresas();
            string resumo = MontarResumoHtml(
                ("Empresa ID", Convert.ToString(empresa.EmpresaID)),
                ("CNPJ", Convert.ToString(empresa.CNPJ)),
                ("Tributacao", Convert.ToString(empresa.SistTributacao)),
                ("Envia NFSe", SimNao(empresa.NFSE)),
                ("Atualizado em", DataSegura(DateTime.Now, true)));

            // Boolean rows use false for a missing side before SimNao is applied. The ISS discount
            // is shown with two decimals in the current culture, for example 2.5 gives "2.50" or
            // "2,50", and null when that side is missing.
            string tabela = MontarTabelaComparacao(
                ("Empresa ID", Convert.ToString(empresaAntiga?.EmpresaID), Convert.ToString(empresaNova?.EmpresaID)),
                ("Razao social", empresaAntiga?.RazaoSocial, empresaNova?.RazaoSocial),
                ("Nome fantasia", empresaAntiga?.NomeFantasia, empresaNova?.NomeFantasia),
                ("Tipo de empresa", empresaAntiga?.TipoEmpresaStr, empresaNova?.TipoEmpresaStr),
                ("CNPJ", empresaAntiga?.CNPJ, empresaNova?.CNPJ),
                ("IE", empresaAntiga?.IE, empresaNova?.IE),
                ("IM", empresaAntiga?.IM, empresaNova?.IM),
                ("Site", empresaAntiga?.Site, empresaNova?.Site),
                ("Email de contato", empresaAntiga?.EmailContato, empresaNova?.EmailContato),
                ("Telefone", empresaAntiga?.Telefone, empresaNova?.Telefone),
                ("Celular", empresaAntiga?.Celular, empresaNova?.Celular),
                ("Fax", empresaAntiga?.Fax, empresaNova?.Fax),
                ("SAC", empresaAntiga?.Sac, empresaNova?.Sac),
                ("Logradouro", empresaAntiga?.Logradouro, empresaNova?.Logradouro),
                ("Numero", empresaAntiga?.Numero, empresaNova?.Numero),
                ("Complemento", empresaAntiga?.Complemento, empresaNova?.Complemento),
                ("Bairro", empresaAntiga?.Bairro, empresaNova?.Bairro),
                ("Municipio ID", Convert.ToString(empresaAntiga?.MunicipioID), Convert.ToString(empresaNova?.MunicipioID)),
                ("Municipio", empresaAntiga?.NomeMunicipio, empresaNova?.NomeMunicipio),
                ("UF", empresaAntiga?.UF, empresaNova?.UF),
                ("CEP", empresaAntiga?.CEP, empresaNova?.CEP),
                ("Sistema de tributacao", Convert.ToString(empresaAntiga?.SistTributacao), Convert.ToString(empresaNova?.SistTributacao)),
                ("Teste de contato", SimNao(empresaAntiga?.TesteContato ?? false), SimNao(empresaNova?.TesteContato ?? false)),
                ("Envia NFSe", SimNao(empresaAntiga?.NFSE ?? false), SimNao(empresaNova?.NFSE ?? false)),
                ("Desconto ISS NFSe (%)", empresaAntiga == null ? null : empresaAntiga.NFSEDescontoISS.ToString("N2"), empresaNova == null ? null : empresaNova.NFSEDescontoISS.ToString("N2")),
                ("Tipo recolhimento NFSe", TipoRecolhimentoNfseSeguro(empresaAntiga), TipoRecolhimentoNfseSeguro(empresaNova)));

            // The company's corporate name fills [EMPRESA] next to the summary and table.
            return AplicarTemplateResumoTabela(
                "EmailAlteracaoEmpresaInterno.html",
                resumo,
                tabela,
                ("[EMPRESA]", TextoSeguro(empresa.RazaoSocial)));
        }
    }
}
