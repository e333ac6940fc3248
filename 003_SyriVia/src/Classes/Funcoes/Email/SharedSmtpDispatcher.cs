using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SyriVia.Classes.Funcoes.Email
{
    /// <summary>
    /// Sends a message through the SMTP accounts of the shared account file. Accounts below 100
    /// sends are tried in file order (the first account when all are full); a success bumps the
    /// account's counter, and a failure that belongs to the account (sender blocked,
    /// authentication, sending limit) marks it unavailable and moves on to the next one. Any other
    /// failure, or the last account's failure, is thrown to the caller.
    /// </summary>
    internal sealed class SharedSmtpDispatcher
    {
        private readonly EmailAccountFileStore store;

        internal SharedSmtpDispatcher(EmailAccountFileStore store)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
        }

        internal async Task SendAsync(MailMessage mail)
        {
            if (mail == null) throw new ArgumentNullException(nameof(mail));

            IReadOnlyList<EmailEnviarEmail> accounts = store.ListAccounts();
            List<EmailEnviarEmail> candidates = accounts.Where(a => a.QuantidadeEnvio < 100).ToList();
            if (candidates.Count == 0)
                candidates.Add(accounts[0]);

            for (int i = 0; i < candidates.Count; i++)
            {
                EmailEnviarEmail account = candidates[i];
                // The sender must be the account's own address, or the server refuses it.
                mail.From = new MailAddress(account.EmailRemetente.Trim(), mail.From?.DisplayName ?? string.Empty);

                try
                {
                    using (var client = new SmtpClient(account.ServidorSMTP, account.Porta))
                    {
                        client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(account.Usuario, account.Senha);
                        client.EnableSsl = account.SSL;
                        await client.SendMailAsync(mail).ConfigureAwait(false);
                    }
                }
                catch (SmtpException ex) when (i < candidates.Count - 1 && Classify(ex) != SmtpAccountFailureKind.None)
                {
                    store.TryMarkUnavailable(account);
                    continue;
                }

                store.TryRecordSuccess(account);
                return;
            }
        }

        internal static SmtpAccountFailureKind Classify(SmtpException ex)
        {
            int code = (int)ex.StatusCode;
            string text = (ex.Message ?? string.Empty).ToLowerInvariant();

            if (code == 530 || code == 534 || code == 535 || text.Contains("authentication") || text.Contains("not authenticated"))
                return SmtpAccountFailureKind.Authentication;
            if (text.Contains("limit") || text.Contains("quota") || text.Contains("unusual sending"))
                return SmtpAccountFailureKind.SendingLimit;
            if (ex.StatusCode == SmtpStatusCode.MailboxNameNotAllowed || text.Contains("sender") || text.Contains("blocked"))
                return SmtpAccountFailureKind.SenderBlocked;

            return SmtpAccountFailureKind.None;
        }
    }
}
