/*
 * Signs users in from the public site and runs password recovery. PublicAccessService holds the
 * rules, and PublicAccessStore does the database, captcha, token and e-mail work behind
 * IPublicAccessStore. A login with one company goes straight to Success, which builds an encrypted
 * login-ticket link. With several companies, Login returns a signed two-minute token per company
 * instead; SelectCompany verifies that token, refuses reuse through a process-wide consumed set,
 * and finishes through Success. Recovery runs RequestRecovery, then InspectRecovery, then
 * CompleteRecovery, all on one GUID token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Configuracoes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Domain.Commands;

namespace SyriVia.Services.Auth;

/// <summary>
/// Every outcome uses this type. The lower-case members form the serialized response, while the
/// JsonIgnore members stay on the server. Failure copies the same text into error and message and
/// leaves success false.
/// </summary>
public sealed class PublicAccessResult
{
    public bool success { get; set; }
    public string href { get; set; } = "";
    public string error { get; set; } = "";
    public string message { get; set; } = "";
    public bool multiEmpresa { get; set; }
    public bool Valid { get; set; }
    public bool emailEnviado { get; set; }
    public List<PublicAccessCompany> empresas { get; set; } = new();
    public string Login { get; set; } = "";

    [Newtonsoft.Json.JsonIgnore]
    public UsuarioBO Context { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public string Redirect { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public PublicPendingAccess Pending { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public AccountTokenStatus? TokenStatus { get; set; }

    public static PublicAccessResult Failure(string message) => new() { error = message, message = message };
}

public sealed class PublicAccessService
{
    /// <summary>
    /// This set is shared by all instances. It maps the signature of each redeemed company token to
    /// that token's expiry, so a token is accepted only once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> consumed =
        new(StringComparer.Ordinal);
    private readonly IPublicAccessStore store;
    private readonly Func<DateTime> utcNow;
    private readonly string audience;
    private readonly string signingKey;

    /// <summary>
    /// Every parameter has a default, so the service can be built with no arguments. Audience is
    /// written into each company token and must match on read, so a token from a service with
    /// another audience is rejected.
    /// </summary>
    public PublicAccessService(
        IPublicAccessStore store = null,
        string audience = "site",
        Func<DateTime> utcNow = null,
        string signingKey = null)
    {
        this.store = store ?? new PublicAccessStore();
        this.audience = audience;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.signingKey = signingKey ?? Utils.PublicLoginBridgeSecret;
    }

    public async System.Threading.Tasks.Task<PublicAccessResult> Login(AcessoCommand command, bool requireCaptcha = true)
    {
        // The login is tested with IsNullOrWhiteSpace because it is trimmed below. The password is
        // only tested for empty, so a whitespace password still reaches Authenticate.
        if (command == null || string.IsNullOrWhiteSpace(command.Login) || string.IsNullOrEmpty(command.Password))
            return PublicAccessResult.Failure("Usuário ou senha inválidos.");
        // When requireCaptcha is false the check is skipped. Otherwise a failed check stops before
        // any credential lookup or denial log.
        if (requireCaptcha && !await store.Captcha(command.Token))
            return PublicAccessResult.Failure("Confirme o reCAPTCHA para continuar.");

        var login = command.Login.Trim();
        var user = store.Authenticate(login, command.Password);
        if (user == null)
        {
            store.Denied(login, command.IP, "Usuário ou senha inválidos.");
            // After the denial is logged, an e-mail-shaped login that is not reserved is looked up
            // again. If that account exists but is unconfirmed, the caller gets the pending
            // result, and a fresh e-mail, instead of the generic error.
            var unconfirmed = login.Contains('@') && !reserved.Contains(login)
                ? store.FindUser(login)
                : null;
            if (unconfirmed != null && !unconfirmed.Confirmado)
                return await Pending(unconfirmed);
            return PublicAccessResult.Failure("Usuário ou senha inválidos.");
        }

        // CheckUser returns null only for a confirmed, active user. Any other result ends the
        // login.
        var blocked = await CheckUser(user, command.IP);
        if (blocked != null)
            return blocked;

        // A null list from the store is treated as no companies.
        var companies = store.Companies(user) ?? new List<UsersEmpresas>();
        if (companies.Count == 0)
            return Denied(user, command.IP, "Nenhuma empresa ativa foi localizada para este usuário.");
        // Nothing is granted yet. Each company entry carries its own signed token that
        // SelectCompany must redeem. For example, companies 10 and 20 get two tokens that differ
        // in EmpresaID and Nonce.
        if (companies.Count > 1)
        {
            return new PublicAccessResult
            {
                success = true,
                multiEmpresa = true,
                empresas = companies.Select(company => new PublicAccessCompany
                {
                    EmpresaID = company.EmpresaID,
                    NomeFantasia = company.NomeFantasia,
                    RazaoSocial = company.RazaoSocial,
                    Cnpj = company.CNPJ,
                    TokenEmpresa = CreateCompanyToken(user, company.EmpresaID, command.Redirect)
                }).ToList()
            };
        }
        return Success(user, companies[0].EmpresaID, command.IP, command.Redirect);
    }

    public async System.Threading.Tasks.Task<PublicAccessResult> SelectCompany(AcessoCommand command)
    {
        // A null here covers a bad signature, a wrong audience, an expiry outside the window,
        // non-positive IDs and malformed input.
        var token = ReadCompanyToken(command?.TokenEmpresa);
        if (token == null)
            return PublicAccessResult.Failure("Token inválido ou expirado. Entre novamente.");
        var user = store.FindUserCompany(token.Login, token.EmpresaID);
        // Stamp is the HMAC of the stored password value when the token was issued. If that value
        // changes before the token is redeemed, the token fails here.
        if (user == null || user.UserID != token.UserID || !FixedEquals(token.Stamp, Sign(user.Senha ?? "")))
            return PublicAccessResult.Failure("Token inválido ou expirado. Entre novamente.");
        var blocked = await CheckUser(user, command.IP);
        if (blocked != null)
            return blocked;
        // The company must be linked through the user-company table or be the user's own
        // EmpresaID, and it must also appear in the store's company list below.
        if (!store.HasCompany(user.UserID, token.EmpresaID) &&
            (user.EmpresaID == null || user.EmpresaID.Value != token.EmpresaID))
            return Denied(user, command.IP, "Empresa não vinculada ao usuário.");
        var companies = store.Companies(user) ?? new List<UsersEmpresas>();
        if (!companies.Any(c => c.EmpresaID == token.EmpresaID))
            return Denied(user, command.IP, "Empresa indisponível para acesso.");
        // Expired entries are pruned here so the shared set does not keep every token ever
        // redeemed.
        foreach (var used in consumed.Where(x => x.Value <= utcNow()).ToList())
            consumed.TryRemove(used.Key, out _);
        // The key is the HMAC of the whole token string, and the value is its Unix-seconds expiry.
        // Because this runs after all other checks, only a token that passed them is marked used,
        // and a second redemption is refused.
        if (!consumed.TryAdd(Sign(command.TokenEmpresa), new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(token.Expires)))
            return PublicAccessResult.Failure("Token já utilizado. Entre novamente.");
        return Success(user, token.EmpresaID, command.IP, token.Redirect);
    }

    /// <summary>
    /// This is the JSON payload of a company token. Nonce makes two tokens for the same user and
    /// company differ.
    /// </summary>
    private sealed class CompanyToken
    {
        public string Audience { get; set; }
        public string Login { get; set; }
        public int UserID { get; set; }
        public int EmpresaID { get; set; }
        public long Expires { get; set; }
        public string Redirect { get; set; }
        public string Stamp { get; set; }
        public string Nonce { get; set; }
    }

    /// <summary>
    /// The site flag is passed to RecoveryEmail, where it chooses which reset link the e-mail
    /// contains.
    /// </summary>
    public async System.Threading.Tasks.Task<PublicAccessResult> RequestRecovery(AcessoCommand command, bool site = true)
    {
        if (command == null || string.IsNullOrWhiteSpace(command.Login))
            return PublicAccessResult.Failure("Informe seu e-mail ou CPF/CNPJ.");
        if (!await store.Captcha(command.Token))
            return PublicAccessResult.Failure("Confirme o reCAPTCHA para continuar.");
        var user = store.FindUser(command.Login.Trim());
        // Reserved logins, compared without regard to case, are never offered recovery.
        if (user == null || reserved.Contains(user.Login ?? ""))
            return PublicAccessResult.Failure("Não foi localizado um cadastro disponível para recuperação.");
        // This is the same gate as in Login, so an unconfirmed user gets the confirmation e-mail
        // instead of a reset link.
        var blocked = await CheckUser(user, command.IP);
        if (blocked != null)
            return blocked;
        var token = store.IssueRecovery(user.UserID);
        // A result without Success or without a Token stops here, before any e-mail is sent.
        if (!token.Success || token.Token == null)
            return PublicAccessResult.Failure("Não foi possível iniciar a redefinição de senha.");
        // The user returned with the token is used when present; otherwise the user found by login
        // is used.
        var sent = await store.RecoveryEmail(token.User ?? user, token.Token.Value, site);
        return sent
            ? new PublicAccessResult { success = true, emailEnviado = true, message = "E-mail de redefinição enviado. Verifique sua caixa de entrada e o spam." }
            : PublicAccessResult.Failure("Não foi possível enviar o e-mail de redefinição. Tente novamente em alguns instantes.");
    }

    public PublicAccessResult InspectRecovery(string value)
    {
        // Unparseable text and Guid.Empty are rejected here and never reach the store.
        if (!Guid.TryParse(value, out var token) || token == Guid.Empty)
            return PublicAccessResult.Failure("Link inválido ou expirado.");
        var result = store.InspectRecovery(token);
        return result.Success
            ? new PublicAccessResult { success = true, Valid = true, Login = result.User?.Login ?? "" }
            : TokenFailure(result.Status);
    }

    public async System.Threading.Tasks.Task<PublicAccessResult> CompleteRecovery(AcessoCommand command)
    {
        // A null command is reported with the captcha message.
        if (command == null || !await store.Captcha(command.Token))
            return PublicAccessResult.Failure("Confirme o reCAPTCHA para continuar.");
        if (!Guid.TryParse(command.GUID, out var token) || token == Guid.Empty)
            return PublicAccessResult.Failure("Link inválido ou expirado.");
        // The policy needs at least 8 printable ASCII characters, with at least one letter and one
        // digit. A null password is tested as empty and fails.
        if (!passwordPolicy.IsMatch(command.Password ?? ""))
            return PublicAccessResult.Failure("A senha deve ter pelo menos 8 caracteres, incluindo uma letra e um número.");
        var result = store.CompleteRecovery(token, command.Password);
        if (!result.Success)
            return TokenFailure(result.Status);
        // The password has already changed at this point, so a failed e-mail still returns
        // success, with emailEnviado false.
        var sent = await store.PasswordChangedEmail(result.User);
        return new PublicAccessResult
        {
            success = true,
            emailEnviado = sent,
            message = sent ? "Senha redefinida com sucesso. Entre usando a nova senha." : "Senha redefinida com sucesso. Não foi possível enviar o e-mail de confirmação."
        };
    }

    /// <summary>
    /// Every non-success status gets the same text. The status itself is kept in TokenStatus, which
    /// is not serialized.
    /// </summary>
    private static PublicAccessResult TokenFailure(AccountTokenStatus status) => new()
    {
        TokenStatus = status,
        error = "Este link não é válido, expirou ou já foi utilizado.",
        message = "Este link não é válido, expirou ou já foi utilizado."
    };

    /// <summary>
    /// Unlike the anonymous log in Login, this log records the user's ID and company.
    /// </summary>
    private PublicAccessResult Denied(Users user, string ip, string reason)
    {
        store.Denied(user.Login, ip, reason, user.UserID, user.EmpresaID);
        return PublicAccessResult.Failure(reason);
    }

    /// <summary>
    /// Confirmation is checked before the active flag, so an unconfirmed inactive user gets the
    /// pending result rather than the inactive message.
    /// </summary>
    private async System.Threading.Tasks.Task<PublicAccessResult> CheckUser(Users user, string ip)
        => !user.Confirmado ? await Pending(user) : (user.Ativo ? null : Denied(user, ip, "Este usuário não está ativo."));

    private async System.Threading.Tasks.Task<PublicAccessResult> Pending(Users user)
    {
        // IsActivation chooses between the activation and confirmation messages. Sent reports
        // whether the store's e-mail went out.
        var pending = await store.Pending(user);
        var blocked = PublicAccessResult.Failure(pending.IsActivation
            ? "Esta empresa ainda não foi ativada. Consulte o e-mail de ativação."
            : "Este usuário ainda não confirmou a conta. Consulte o e-mail de confirmação.");
        blocked.Pending = pending;
        blocked.Login = user.Login;
        blocked.emailEnviado = pending.Sent;
        return blocked;
    }

    private PublicAccessResult Success(Users user, int company, string ip, string redirect)
    {
        var context = store.Context(user.UserID, company, ip);
        // The context must exist, carry a UserID and match the requested company. Any mismatch is
        // logged as a denial instead of returning a partial result.
        if (context?.UserID == null || context.EmpresaID != company)
            return Denied(user, ip, "Não foi possível concluir o acesso à empresa.");
        return new PublicAccessResult
        {
            success = true,
            Context = context,
            Redirect = SanitizeRedirect(redirect),
            href = CreateLoginHref(user.UserID, company, redirect)
        };
    }

    /// <summary>
    /// Only local paths survive. The value is URL-decoded once, a leading '~/' becomes '/', and the
    /// result must start with a single '/', not '//' or '/\', with no '|' and no control
    /// characters. For example, '~/%2Fpainel' decodes to '~//painel', becomes '//painel', and is
    /// rejected, while '%2Fpainel' becomes '/painel'.
    /// </summary>
    public static string SanitizeRedirect(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string redirect;
        // Any exception from decoding yields an empty redirect.
        try { redirect = Uri.UnescapeDataString(value.Trim()); }
        catch { return ""; }
        if (redirect.StartsWith("~/", StringComparison.Ordinal))
            redirect = redirect[1..];
        // '|' is refused because CreateLoginTicket uses it to separate the ticket fields.
        return redirect.StartsWith('/') && !redirect.StartsWith("//") && !redirect.StartsWith("/\\") && !redirect.Contains('|') && !redirect.Any(char.IsControl)
            ? redirect
            : "";
    }

    /// <summary>
    /// The ticket has five '|'-separated fields: user ID, company ID, local time as dd/MM/yyyy
    /// HH:mm:ss, the sanitized redirect and a random GUID. The whole string then goes through
    /// Utils.Encriptar.
    /// </summary>
    public static string CreateLoginTicket(int userId, int companyId, string redirect) =>
        Utils.Encriptar(string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}", userId, companyId, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture), SanitizeRedirect(redirect), Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The ticket is escaped so it stays intact as a query-string value.
    /// </summary>
    public static string CreateLoginHref(int userId, int companyId, string redirect)
        => Utils.pathSistema.TrimEnd('/') + "/Auth/PublicLogin?ticket=" + Uri.EscapeDataString(CreateLoginTicket(userId, companyId, redirect));

    private static readonly Regex passwordPolicy =
        new("^(?=.*[A-Za-z])(?=.*\\d)[ -~]{8,}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// These logins are skipped by the unconfirmed lookup in Login and refused by RequestRecovery.
    /// </summary>
    private static readonly HashSet<string> reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin@fiscal-portal.example", "suporte@fiscal-portal.example", "sistema@fiscal-portal.example"
    };

    private string CreateCompanyToken(Users user, int company, string redirect)
    {
        // Expires is two minutes after the injected clock, which matches the 120-second ceiling
        // that ReadCompanyToken accepts. The redirect is sanitized before it is signed.
        var payload = new CompanyToken
        {
            Audience = audience,
            UserID = user.UserID,
            Login = user.Login,
            EmpresaID = company,
            Expires = new DateTimeOffset(utcNow().AddMinutes(2)).ToUnixTimeSeconds(),
            Redirect = SanitizeRedirect(redirect),
            Stamp = Sign(user.Senha ?? ""),
            Nonce = Guid.NewGuid().ToString("N")
        };
        // The payload is base64url without padding, so it contains no '.' and the token splits
        // cleanly into three parts.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(payload)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The token format is V2AUTH.payload.signature, where the signature is the HMAC of the
        // encoded payload text.
        return "V2AUTH." + encoded + "." + Sign(encoded);
    }

    private CompanyToken ReadCompanyToken(string value)
    {
        try
        {
            var parts = (value ?? "").Split('.');
            // The signature is checked before decoding, so unsigned content is never deserialized.
            if (parts.Length != 3 || parts[0] != "V2AUTH" || !FixedEquals(parts[2], Sign(parts[1])))
                return null;
            var encoded = parts[1].Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four. A 10-character payload gives (10+3)/4*4 =
            // 12, so two '=' are added.
            encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
            var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<CompanyToken>(
                Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
            var now = new DateTimeOffset(utcNow()).ToUnixTimeSeconds();
            // Expires must lie in the future and at most 120 seconds ahead, so a signed token with
            // a far-off expiry is still rejected.
            return payload != null && payload.Audience == audience && payload.Expires > now && payload.Expires <= now + 120 && payload.UserID > 0 && payload.EmpresaID > 0 ? payload : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// This is HMAC-SHA256 under the signing key, with base64url output and no padding. It serves
    /// token signatures, password stamps and replay keys.
    /// </summary>
    private string Sign(string value)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingKey));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Null on either side gives false. FixedTimeEquals also returns false for inputs of different
    /// lengths.
    /// </summary>
    private static bool FixedEquals(string left, string right) =>
        left != null && right != null &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
}

/// <summary>
/// This is the default store; each member hands its work to a data-access, token, captcha or e-mail
/// helper.
/// </summary>
public sealed class PublicAccessStore : IPublicAccessStore
{
    private readonly Classes.AcessoBanco.Cadastros.Users users = new(null);
    private readonly AccountTokenService tokens = new();

    public Users Authenticate(string login, string password) => users.SelectByLoginSenha(login, password);
    public Users FindUser(string login) => users.SelectByLogin(login);
    public Users FindUserCompany(string login, int companyId) => users.SelectByLoginEmpresa(login, companyId);
    public bool HasCompany(int userId, int companyId)
        => new Classes.AcessoBanco.Cadastros.UsersEmpresas(null).ExistsUserEmpresa(userId, companyId);

    public void Denied(string login, string ip, string reason, int? userId = null, int? companyId = null)
        => users.InsertLoginDeniedLog(login, ip, reason, userId, companyId);

    public async System.Threading.Tasks.Task<bool> Captcha(string token)
        => (await Utils.ValidarRecaptchaAsync(token)).Item1;

    public AccountTokenResult IssueRecovery(int userId)
        => tokens.IssueRecovery(Guid.NewGuid(), userId);

    public AccountTokenResult InspectRecovery(Guid token) => tokens.InspectRecovery(token);
    public AccountTokenResult CompleteRecovery(Guid token, string password) => tokens.CompleteRecovery(token, password);

    public List<UsersEmpresas> Companies(Users user)
    {
        // A null access list becomes empty. If the user's own EmpresaID is missing from it, that
        // company is added as active and principal, unless it is not found or is cancelled.
        var companies = users.SelectEmpresasAcessoByUserID(user.UserID) ?? new List<UsersEmpresas>();
        if (user.EmpresaID.HasValue && !companies.Any(c => c.EmpresaID == user.EmpresaID.Value))
        {
            var bo = new UsuarioBO { UserID = user.UserID, EmpresaID = user.EmpresaID.Value };
            var company = new Classes.AcessoBanco.Cadastros.Empresas(bo).SelectByID(user.EmpresaID.Value);
            if (company != null && !company.Cancelada)
                companies.Add(new UsersEmpresas
                {
                    UserID = user.UserID,
                    EmpresaID = company.EmpresaID,
                    Ativo = true,
                    NomeFantasia = company.NomeFantasia,
                    RazaoSocial = company.RazaoSocial,
                    CNPJ = company.CNPJ,
                    EmpresaPrincipal = true
                });
        }
        return companies;
    }

    public UsuarioBO Context(int userId, int companyId, string ip)
    {
        var context = users.SelectByUserIDEmpresaID(userId, companyId, ip);
        // The plan step runs only for a positive company. It calls ConfiguracoesNF62 when a plan
        // has PlanoID 3, and any exception there is swallowed, so the context is still returned.
        if (context?.EmpresaID is > 0)
        {
            try
            {
                var plans = new Classes.AcessoBanco.Cadastros.EmpresasPlanos(context).SelectListByEmpresaID(companyId);
                if (plans?.Any(p => p?.PlanoID == 3) == true)
                    new ConfiguracoesNF62(context).SelectByEmpresaID(companyId);
            }
            catch
            {
            }
        }

        return context;
    }

    public async System.Threading.Tasks.Task<PublicPendingAccess> Pending(Users user)
    {
        // IsActivation is set before the try, so it is reported even when sending fails. Sent
        // stays false on every early return and on any exception.
        var pendingAccess = new PublicPendingAccess { IsActivation = user.UserPrincipal };
        try
        {
            if (user.UserPrincipal)
            {
                // A main user with no company, or whose company is not found, gets no activation
                // e-mail.
                if (user.EmpresaID == null) return pendingAccess;
                var company = new Classes.AcessoBanco.Cadastros.Empresas(new UsuarioBO { UserID = user.UserID, EmpresaID = user.EmpresaID.Value }).SelectByID(user.EmpresaID.Value);
                if (company == null) return pendingAccess;
                var token = tokens.IssueActivation(Guid.NewGuid(), user.UserID);
                if (!token.Success || token.Token == null) return pendingAccess;
                // The activation e-mail receives the last day of the current local month; any day
                // in a 30-day month gives day 30.
                var today = DateTime.Today;
                var html = EnviarEmail.FormatoEmailClienteAtivacaoReenvio(token.Token.Value, company,
                    new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)), user.Nome);
                // If the user's login is blank, the company's contact e-mail is used instead.
                pendingAccess.Sent = await Send(
                    string.IsNullOrWhiteSpace(user.Login) ? company.EmailContato : user.Login,
                    "Ativação da sua conta ValbeVo", html);
            }
            else
            {
                // A user who is not the main user gets a confirmation token instead of an
                // activation token.
                var token = tokens.PrepareConfirmation(Guid.NewGuid(), user.UserID);
                if (!token.Success || token.Token == null) return pendingAccess;
                pendingAccess.Sent = await Send(user.Login, "Confirmação da conta ValbeVo",
                    EnviarEmail.FormatoEmailCadastroContaUserNova(token.Token.Value, user.Nome, user.Login));
            }
        }
        catch { pendingAccess.Sent = false; }
        return pendingAccess;
    }

    public Task<bool> RecoveryEmail(Users user, Guid token, bool site)
    {
        var html = EnviarEmail.FormatoEmailRecuperarConta(token, user);
        if (site)
        {
            // For site recovery, the back-end recovery link in the HTML is swapped for the public
            // site's recover.html page with the same GUID. HTML without that exact link is sent
            // unchanged.
            var backend = Utils.pathSistema + "Auth/Recovering/" + token.ToString();
            var frontend = Utils.GetPublicSiteBaseUrl().TrimEnd('/') + "/recover.html?guid=" + token.ToString();
            html = html.Replace(backend, frontend);
        }
        return Send(user.Login, "Redefinição de senha da sua conta - ValbeVo", html);
    }

    public Task<bool> PasswordChangedEmail(Users user)
        => Send(user.Login, "Redefinição de senha concluída - ValbeVo", EnviarEmail.FormatoEmailRecuperarContaConcluido(user));

    private static async Task<bool> Send(string email, string subject, string html)
    {
        try
        {
            var result = await EnviarEmail.EnviarAsync(email, "noreply@fiscal-portal.example", "ValbeVo",
                subject, subject, html);
            // Success is reported only when the mail call returns the text 'true', compared
            // without regard to case. Exceptions become false.
            return string.Equals(result, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
