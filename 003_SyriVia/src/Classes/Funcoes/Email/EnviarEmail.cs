/*
 * Supplies the shared helpers that the e-mail senders rely on. It finds the sender account file by
 * searching upward from the working and application directories, and it cleans and merges
 * recipient lists into MailMessage address collections. It also reads HTML templates embedded in
 * the assembly and fills their bracketed tokens with HTML-encoded company data and plan summaries.
 * The usual data path is: a company entity becomes a list of token/value pairs, those pairs go to
 * AplicarPlaceholdersEmail, and it replaces each token in the template text in order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// Resolves the config file location first, then lets an EmailAccountFileStore over that
        /// path choose the account. The incoming account argument is not read here.
        /// </summary>
        private static EmailEnviarEmail GetEmailClass(EmailEnviarEmail conta)
        {
            var path = GetEmailEnviarEmailPath();

            var store = new EmailAccountFileStore(path);
            return store.SelectAccount();
        }

        /// <summary>
        /// The first pass walks up from each base directory looking for a "System" folder. The
        /// second pass tries each base directory itself. The first path where either the file or
        /// its ".bak" copy exists wins. If nothing matches, the result is the current-directory
        /// path even though no file exists there yet.
        /// </summary>
        private static string GetEmailEnviarEmailPath()
        {
            // Shared across both passes, so a path already tested in the first pass is skipped in
            // the second. The comparison ignores case, which suits Windows paths.
            var searchedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var basePath in GetEmailBasePaths())
            {
                foreach (var configPath in GetSystemEmailConfigCandidates(basePath))
                {
                    if (!searchedPaths.Add(configPath))
                        continue;

                    if (File.Exists(configPath) || File.Exists(configPath + ".bak"))
                        return configPath;
                }
            }

            foreach (var basePath in GetEmailBasePaths())
            {
                var configPath = BuildEmailConfigPath(basePath);
                if (!searchedPaths.Add(configPath))
                    continue;

                if (File.Exists(configPath) || File.Exists(configPath + ".bak"))
                    return configPath;
            }

            return BuildEmailConfigPath(Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Order matters: the working directory is searched before the application base directory,
        /// so a config there takes precedence.
        /// </summary>
        private static IEnumerable<string> GetEmailBasePaths()
        {
            yield return Directory.GetCurrentDirectory();
            yield return AppContext.BaseDirectory;
        }

        /// <summary>
        /// For a base like C:\app\bin this yields C:\app\bin\System\…, then C:\app\System\…, then
        /// C:\System\…. A directory that is itself named "System" also yields a path directly
        /// inside it. The sequence is lazy, so the walk stops as soon as the caller returns a
        /// match.
        /// </summary>
        private static IEnumerable<string> GetSystemEmailConfigCandidates(string basePath)
        {
            var current = TryGetDirectoryInfo(basePath);

            while (current != null)
            {
                if (string.Equals(current.Name, "System", StringComparison.OrdinalIgnoreCase))
                    yield return BuildEmailConfigPath(current.FullName);

                yield return BuildEmailConfigPath(Path.Combine(current.FullName, "System"));

                current = current.Parent;
            }
        }

        /// <summary>
        /// Returns null for blank input or for any path that Path.GetFullPath rejects. The upward
        /// walk then yields nothing for that base instead of throwing.
        /// </summary>
        private static DirectoryInfo TryGetDirectoryInfo(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return null;

                return new DirectoryInfo(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }

        private static string BuildEmailConfigPath(string basePath)
        {
            return Path.Combine(basePath, _EmailEnviarEmailRelativePath);
        }

        private static string[] BuildEmailList(params string[] emails)
        {
            return emails
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Select(email => email.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// ToArray returns a fresh copy, so callers can change the result without touching the
        /// stored list.
        /// </summary>
        private static string[] GetHomologacaoRecipients()
        {
            return _HomologacaoRecipients.ToArray();
        }

        public static bool UsaDestinatariosInternosNoAmbienteDeTeste()
        {
            return Utils.Homologacao || Utils.Debug;
        }

        /// <summary>
        /// Returns an empty array, never null, outside homologation or debug mode, so callers can
        /// iterate without checking.
        /// </summary>
        public static string[] GetDestinatariosInternosNoAmbienteDeTeste()
        {
            if (!UsaDestinatariosInternosNoAmbienteDeTeste())
                return Array.Empty<string>();

            return _DebugRecipients.ToArray();
        }

        /// <summary>
        /// The sender address is taken from the account if set, otherwise from the fallback
        /// argument, otherwise from a default-constructed account. The display name falls back to
        /// "ValbeVo". MailAddress throws FormatException if the chosen address is malformed.
        /// </summary>
        private static MailAddress CriarRemetente(EmailEnviarEmail conta, string addressFallback, string displayNameFallback)
        {
            conta = conta ?? new EmailEnviarEmail();

            var address = !string.IsNullOrWhiteSpace(conta.EmailRemetente)
                ? conta.EmailRemetente
                : addressFallback;

            if (string.IsNullOrWhiteSpace(address))
                address = new EmailEnviarEmail().EmailRemetente;

            var displayName = string.IsNullOrWhiteSpace(displayNameFallback)
                ? "ValbeVo"
                : displayNameFallback;

            return new MailAddress(address.Trim(), displayName.Trim());
        }

        private static string[] SplitEmailAddresses(string emails)
        {
            return Regex.Split(emails ?? string.Empty, "[;,\\s]+")
                .Select(email => email.Trim())
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A null collection counts as not containing the address. The match compares only the
        /// address part and ignores case and display name.
        /// </summary>
        private static bool ContainsEmailAddress(MailAddressCollection collection, string email)
        {
            return collection != null &&
                   collection.Cast<MailAddress>()
                       .Any(item => string.Equals(item.Address, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each address is added once, and it is skipped if any exclude collection already holds
        /// it. A malformed entry makes the MailAddress constructor throw, and addresses added
        /// before it stay in the collection.
        /// </summary>
        private static void AddEmailAddresses(MailAddressCollection collection, string emails, params MailAddressCollection[] excludeCollections)
        {
            var currentEmails = SplitEmailAddresses(emails);

            for (int i = 0; i < currentEmails.Length; i++)
            {
                var email = currentEmails[i];

                if (ContainsEmailAddress(collection, email))
                    continue;

                if ((excludeCollections ?? Array.Empty<MailAddressCollection>()).Any(item => ContainsEmailAddress(item, email)))
                    continue;

                collection.Add(new MailAddress(email));
            }
        }

        /// <summary>
        /// Bcc is filled first, so both new and existing Bcc entries are then removed from To and
        /// CC. This keeps a hidden recipient from also appearing as a visible one.
        /// </summary>
        private static void AdicionarCopiasOcultas(MailMessage mail, string emails)
        {
            AddEmailAddresses(mail.Bcc, emails);

            // ToArray takes a snapshot before removal, because changing a collection while
            // enumerating it would throw.
            foreach (var address in mail.To.Cast<MailAddress>().Where(item => ContainsEmailAddress(mail.Bcc, item.Address)).ToArray())
                mail.To.Remove(address);

            foreach (var address in mail.CC.Cast<MailAddress>().Where(item => ContainsEmailAddress(mail.Bcc, item.Address)).ToArray())
                mail.CC.Remove(address);
        }

        /// <summary>
        /// Templates are read from assembly resources under the "SyriVia.Html.Emails." prefix. A
        /// missing resource throws FileNotFoundException that names the resource.
        /// </summary>
        private static string LerTemplateEmail(string arquivo)
        {
            var resourceName = "SyriVia.Html.Emails." + arquivo;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Template de e-mail não encontrado como recurso embutido.", resourceName);

                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    // The bytes are buffered once so they can be decoded a second time if the
                    // strict UTF-8 attempt fails.
                    var content = memoryStream.ToArray();

                    try
                    {
                        using (var contentStream = new MemoryStream(content))
                        using (var reader = new StreamReader(contentStream, new UTF8Encoding(false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true))
                            return reader.ReadToEnd();
                    }
                    catch (DecoderFallbackException)
                    {
                        // Code page 1252 is only available on .NET Core after this provider is
                        // registered. Registering it again on later fallbacks is harmless.
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                        using (var contentStream = new MemoryStream(content))
                        using (var reader = new StreamReader(contentStream, Encoding.GetEncoding(1252), detectEncodingFromByteOrderMarks: true))
                            return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Replacements run in order, each on the output of the previous one, so a value that
        /// contains a later token would be replaced too. Null values become empty strings.
        /// </summary>
        private static string AplicarPlaceholdersEmail(string arquivo, params (string Token, string Value)[] placeholders)
        {
            var mensagem = LerTemplateEmail(arquivo);

            foreach (var item in placeholders)
                mensagem = mensagem.Replace(item.Token, item.Value ?? string.Empty);

            return mensagem;
        }

        /// <summary>
        /// Convert.ToString(null) returns an empty string, so null and blank both fall back. The
        /// fallback text is HTML-encoded as well.
        /// </summary>
        private static string TextoSeguro(object valor, string fallback = "-")
        {
            var texto = Convert.ToString(valor);
            return WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(texto) ? fallback : texto);
        }

        /// <summary>
        /// Encoding runs before the line breaks are inserted, so the &lt;br/&gt; tags are not
        /// escaped. "\r\n" is handled before "\n" so a Windows line ending becomes one break, not
        /// two.
        /// </summary>
        private static string TextoSeguroMultilinha(object valor, string fallback = "-")
        {
            return TextoSeguro(valor, fallback)
                .Replace("\r\n", "<br/>")
                .Replace("\n", "<br/>");
        }

        /// <summary>
        /// DateTime.MinValue is treated as "no date" and replaced with now only when
        /// definirDataAtual is true. Formatting itself is handed to EmailDateFormatter with "-" as
        /// its fallback.
        /// </summary>
        private static string DataSegura(DateTime data, bool incluirHora = false, bool definirDataAtual = false)
        {
            if (definirDataAtual && data == DateTime.MinValue)
                data = DateTime.Now;

            if (!incluirHora)
                return EmailDateFormatter.FormatDate(data, "-");

            return EmailDateFormatter.FormatDateTime(data, true, "-");
        }

        /// <summary>
        /// "J" and "F" are matched ignoring case. Any other value is returned trimmed but not
        /// HTML-encoded, and a blank value becomes "-".
        /// </summary>
        private static string TipoEmpresaSeguro(string tipoEmpresa)
        {
            var valor = (tipoEmpresa ?? string.Empty).Trim();
            if (valor.Equals("J", StringComparison.OrdinalIgnoreCase)) return "Jurídica";
            if (valor.Equals("F", StringComparison.OrdinalIgnoreCase)) return "Física";
            return string.IsNullOrWhiteSpace(valor) ? "-" : valor;
        }

        /// <summary>
        /// Known codes get labels. Another positive code such as 7 returns just "7", and zero or
        /// negative codes return an empty string.
        /// </summary>
        private static string ObterDescricaoSeguimentoEmpresa(Empresas empresa)
        {
            if (empresa == null)
                return string.Empty;

            switch (empresa.SeguimentoEmpresa)
            {
                case 1: return "1 - Provedor de internet";
                case 2: return "2 - Radio/Radiodifusao";
                case 3: return "3 - TV";
                case 4: return "4 - Jornal";
                case 5: return "5 - Publicidade/Outdoor";
                case 99: return "99 - Outros";
                default: return empresa.SeguimentoEmpresa > 0 ? empresa.SeguimentoEmpresa.ToString() : string.Empty;
            }
        }

        private static string ObterDescricaoSeguimentoOutro(Empresas empresa)
        {
            // A null company gives a null code, which is not 99, so it returns an empty string
            // like any other code.
            if (empresa?.SeguimentoEmpresa != 99)
                return string.Empty;

            return (empresa.SeguimentoOutro ?? string.Empty).Trim();
        }

        private static string SimNao(bool valor)
        {
            return valor ? "Sim" : "Nao";
        }

        /// <summary>
        /// Returns the HTML unencoded. A blank input uses the fallback, and only a null fallback
        /// loads the empty-block template, so passing string.Empty avoids reading that resource.
        /// </summary>
        private static string HtmlLivre(string html, string fallback = null)
        {
            if (!string.IsNullOrWhiteSpace(html))
                return html;

            return fallback ?? LerTemplateEmail("EmailBlocoVazio.html");
        }

        /// <summary>
        /// Plans are sorted by ObterOrdemPlanoNovaVenda and then by description. Each plan becomes
        /// one row that also shows a summary from the active APIs. With no plans, a fixed "Sem
        /// plano contratado." block is returned instead.
        /// </summary>
        private static string MontarResumoNovaVendaHtml(Empresas empresa)
        {
            var planos = (empresa?.Planos ?? new List<EmpresasPlanos>())
                .Where(plano => plano != null)
                .OrderBy(ObterOrdemPlanoNovaVenda)
                .ThenBy(plano => ObterDescricaoPlanoNovaVenda(plano))
                .ToList();

            var apisDisponiveis = (empresa?.APIs ?? new List<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.Ativo)
                .OrderBy(api => ObterDescricaoApiNovaVenda(api))
                .ToList();

            if (planos.Count == 0)
                return "<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;\">Sem plano contratado.</div>";

            var linhas = planos
                .Select(plano => MontarLinhaPlanoNovaVendaHtml(plano, apisDisponiveis))
                .ToList();

            return string.Join(string.Empty, linhas);
        }

        private static bool TemPlanosNovaVenda(Empresas empresa)
        {
            return (empresa?.Planos ?? new List<EmpresasPlanos>())
                .Any(plano => plano != null);
        }

        /// <summary>
        /// The free-text plan fallback is shown only when the company has no plans. Otherwise the
        /// structured list is used, which produces its own empty message.
        /// </summary>
        private static string MontarResumoNovaVendaHtml(Empresas empresa, string planoFallback)
        {
            if (!TemPlanosNovaVenda(empresa) && !string.IsNullOrWhiteSpace(planoFallback))
                return "<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;\">" + TextoSeguroMultilinha(planoFallback, "Sem plano contratado.") + "</div>";

            return MontarResumoNovaVendaHtml(empresa);
        }

        /// <summary>
        /// Every value is HTML-encoded except [PLANO_DESCRICAO], which is markup built here. Its
        /// string.Empty fallback stops a blank summary from pulling in the empty-block template.
        /// The result is a List, so callers can append more tokens before replacing.
        /// </summary>
        private static List<(string Token, string Value)> MontarPlaceholdersDadosNovaVenda(Empresas empresa, DateTime data, string planoFallback = null, string loginSistema = null)
        {
            return new List<(string Token, string Value)>
            {
                ("[EMPRESA]", TextoSeguro(empresa?.RazaoSocial, "-")),
                ("[VENDEDOR]", TextoSeguro(empresa?.Vendedor, "-")),
                ("[EMPRESA_ID]", TextoSeguro(empresa?.EmpresaID, "-")),
                ("[RAZAO_SOCIAL]", TextoSeguro(empresa?.RazaoSocial, "-")),
                ("[NOME_FANTASIA]", TextoSeguro(empresa?.NomeFantasia, "-")),
                ("[CNPJ]", TextoSeguro(empresa?.CNPJ, "-")),
                ("[IE]", TextoSeguro(empresa?.IE, "-")),
                ("[IM]", TextoSeguro(empresa?.IM, "-")),
                ("[SITE]", TextoSeguro(empresa?.Site, "-")),
                ("[EMAIL_CONTATO]", TextoSeguro(empresa?.EmailContato, "-")),
                ("[CELULAR]", TextoSeguro(empresa?.Celular, "-")),
                ("[TELEFONE_CONTATO]", TextoSeguro(empresa?.Fax, "-")),
                ("[SAC]", TextoSeguro(empresa?.Sac, "-")),
                ("[ENDERECO]", TextoSeguro(MontarEnderecoBemVindo(empresa, null), "-")),
                ("[SIST_TRIBUTACAO]", TextoSeguro(ObterSistemaTributacaoBemVindo(empresa), "-")),
                ("[LOGIN_SISTEMA]", TextoSeguro(PrimeiroTextoBemVindo(loginSistema, empresa?.EmailContato), "-")),
                ("[SEGUIMENTO]", TextoSeguro(ObterDescricaoSeguimentoEmpresa(empresa), "-")),
                ("[SEGUIMENTO_OUTRO]", TextoSeguro(ObterDescricaoSeguimentoOutro(empresa), "-")),
                ("[SISTEMA_PROVEDOR]", TextoSeguro(empresa?.SistemaProvedor, "-")),
                ("[PLANO_DESCRICAO]", HtmlLivre(MontarResumoNovaVendaHtml(empresa, planoFallback), string.Empty)),
                ("[PLANO]", TextoSeguro(planoFallback, "-")),
                ("[TELEFONE]", TextoSeguro(empresa?.Telefones, "-")),
                ("[EMAIL]", TextoSeguro(empresa?.EmailContato, "-")),
                ("[DATA]", TextoSeguro(DataSegura(data, true), "-"))
            };
        }

        /// <summary>
        /// Shows one line per plan, then the API lines or "Sem API.", then a bordered total. For
        /// example, a plan of 100 plus an API of 20 gives "Total: R$ 120,00". With no plans and no
        /// APIs, only the encoded fallback text is returned, without any wrapping div.
        /// </summary>
        private static string MontarResumoPlanoPagamentoConfirmadoHtml(Empresas empresa, string planoFallback)
        {
            var planos = (empresa?.Planos ?? new List<EmpresasPlanos>())
                .Where(plano => plano != null)
                .OrderBy(ObterOrdemPlanoNovaVenda)
                .ThenBy(plano => ObterDescricaoPlanoNovaVenda(plano))
                .ToList();

            var apis = ObterApisPagamentoConfirmado(empresa, planos);

            if (planos.Count == 0 && apis.Count == 0)
                return TextoSeguro(planoFallback, "-");

            var html = new StringBuilder();

            foreach (var plano in planos)
            {
                var descricao = ObterDescricaoPlanoNovaVenda(plano);
                var quantidade = ObterQuantidadePlanoNovaVenda(plano.Quantidade);
                html.Append($"<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding-bottom:8px;\">{TextoSeguro($"Plano {descricao} {quantidade} por {FormatarValorMonetarioEmail(plano.Valor)}", "-")}</div>");
            }

            if (apis.Count == 0)
            {
                html.Append("<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding-bottom:8px;\">Sem API.</div>");
            }
            else
            {
                foreach (var api in apis)
                    html.Append($"<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding-bottom:8px;\">{TextoSeguro(api.Label + " por " + FormatarValorMonetarioEmail(api.Valor), "-")}</div>");
            }

            // The total adds plan values and the API values actually listed, so it matches
            // whichever API source ObterApisPagamentoConfirmado chose.
            var totalEmpresa = planos.Sum(plano => plano.Valor) + apis.Sum(api => api.Valor);
            html.Append($"<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#333333;border-top:1px solid #EAF0F6;padding-top:10px;margin-top:2px;\"><strong>{TextoSeguro("Total: " + FormatarValorMonetarioEmail(totalEmpresa), "-")}</strong></div>");

            return html.ToString();
        }

        /// <summary>
        /// Active company APIs take precedence. Only when there are none are the per-plan API
        /// fields used, and then only plans with a positive ValorAPI and a description that is
        /// neither blank nor "Sem API". The two sources are never combined.
        /// </summary>
        private static List<(string Label, decimal Valor)> ObterApisPagamentoConfirmado(Empresas empresa, List<EmpresasPlanos> planos)
        {
            var apisPago = (empresa?.APIs ?? new List<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.Ativo)
                .OrderBy(api => ObterDescricaoApiNovaVenda(api))
                .Select(api => (Label: ObterDescricaoApiNovaVenda(api), api.Valor))
                .ToList();

            if (apisPago.Count > 0)
                return apisPago;

            return (planos ?? new List<EmpresasPlanos>())
                .Where(plano => plano != null && plano.ValorAPI > 0m && !string.IsNullOrWhiteSpace(plano.DescricaoAPI) && !plano.DescricaoAPI.Trim().Equals("Sem API", StringComparison.OrdinalIgnoreCase))
                .Select(plano => (Label: plano.DescricaoAPI.Trim(), plano.ValorAPI))
                .ToList();
        }

        /// <summary>
        /// Formats with Brazilian currency rules: an R$ symbol, a dot for thousands and a comma for
        /// decimals. For example, 1234.5 becomes R$ 1.234,50.
        /// </summary>
        private static string FormatarValorMonetarioEmail(decimal valor)
        {
            return valor.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
        }

        /// <summary>
        /// Null-safe for a missing plan, with a zero quantity and value. Both text lines are
        /// encoded separately and joined by a literal &lt;br/&gt;.
        /// </summary>
        private static string MontarLinhaPlanoNovaVendaHtml(EmpresasPlanos plano, List<EmpresasPlanosAPIs> apisDisponiveis)
        {
            var descricao = ObterDescricaoPlanoNovaVenda(plano);
            var quantidade = ObterQuantidadePlanoNovaVenda(plano?.Quantidade ?? 0);
            var apiLabel = ObterResumoApiPlanoNovaVenda(plano, apisDisponiveis);

            return $"<div style=\"text-align:left;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:13px;line-height:20px;color:#666666;padding-bottom:12px;\">\r\n" +
                   $"    {TextoSeguro($"Plano {descricao} {quantidade} por {FormatarValorMonetarioEmail(plano?.Valor ?? 0m)}", "-")}<br/>\r\n" +
                   $"    {TextoSeguro(apiLabel, "-")}\r\n" +
                   "</div>";
        }
    }
}
