/*
 * Why an SMTP account failed: none, blocked sender, authentication, or sending limit.
 */
using System.Net.Mail;

namespace SyriVia.Classes.Funcoes.Email
{
    internal enum SmtpAccountFailureKind
    {
        None,
        SenderBlocked,
        Authentication,
        SendingLimit
    }
}
