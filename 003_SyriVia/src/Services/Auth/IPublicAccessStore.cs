/*
 * Contract behind public sign-in and password recovery. It covers authenticating and looking up
 * users and their companies, building a UsuarioBO context for a user, company and IP, and
 * recording denied attempts. It also checks a captcha token, issues, inspects and completes
 * recovery tokens, and sends the recovery and password-changed emails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Auth
{
    public interface IPublicAccessStore
    {
        Users Authenticate(string login, string password);
        Users FindUser(string login);
        Users FindUserCompany(string login, int companyId);
        List<UsersEmpresas> Companies(Users user);
        bool HasCompany(int userId, int companyId);
        UsuarioBO Context(int userId, int companyId, string ip);
        void Denied(string login, string ip, string reason, int? userId = null, int? companyId = null);
        Task<bool> Captcha(string token);
        Task<PublicPendingAccess> Pending(Users user);
        AccountTokenResult IssueRecovery(int userId);
        AccountTokenResult InspectRecovery(Guid token);
        AccountTokenResult CompleteRecovery(Guid token, string password);
        Task<bool> RecoveryEmail(Users user, Guid token, bool site);
        Task<bool> PasswordChangedEmail(Users user);
    }
}
