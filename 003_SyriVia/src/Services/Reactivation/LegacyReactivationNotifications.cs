/*
 * Sends the internal and the client e-mail for a concluded reactivation request, tracking each in
 * its own status column. A column is claimed by moving it to Enviando from Pendente or Falha, so
 * repeated or concurrent calls send once per claim. The outcome then sets Enviada, sets Falha, or
 * keeps Enviando when the error came after sending. Errors are recorded in Avisos instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationNotifications
{
    public static void Send(LegacyReactivationRepository repository, Guid requestId)
    {
        DataRow request = repository.Read(requestId);
        // Requests in any state other than Concluida are left untouched.
        if ((string)request["Estado"] != "Concluida") return;
        // The company is loaded once for both mails. A missing company throws before any column is
        // claimed.
        SyriVia.Classes.AcessoDados.Cadastros.Empresas company = new Empresas(new SyriVia.BusinessObject.UsuarioBO {
            EmpresaID = 1, UserID = (int)request["UserID"], Login = (string)request["LoginExecutor"],
            UserNome = (string)request["LoginExecutor"]
        }).SelectByID((int)request["EmpresaID"]) ??
            throw new InvalidOperationException("Empresa concluída não encontrada para notificação.");
        foreach (string column in new[] { "NotificacaoInterna", "NotificacaoCliente" })
        {
            using SqlConnection cn = repository.Open();
            using SqlCommand claim = LegacyReactivationRepository.Command(cn, null,
                $"UPDATE dbo.SolicitacoesReativacaoV1 SET {column}='Enviando',AtualizadoEm=SYSUTCDATETIME() " +
                $"WHERE RequestID=@id AND Estado='Concluida' AND {column} IN ('Pendente','Falha')",
                ("@id", requestId));
            // Zero rows means the column is already Enviada or Enviando, or the request left
            // Concluida, so this mail is skipped.
            if (claim.ExecuteNonQuery() != 1) continue;
            List<Attachment> attachments = new();
            bool sent = false;
            try
            {
                bool internalMail = column == "NotificacaoInterna";
                string plans = string.Join(" / ", company.Planos.Select(p => p.DescricaoPlano + " (" + p.Quantidade + ")"));
                string recipient = internalMail ? ReactivationEmailRecipients.Internal()
                    : ReactivationEmailRecipients.Welcome(company.EmailContato);
                if (string.IsNullOrWhiteSpace(recipient)) throw new InvalidOperationException("E-mail do cliente não informado.");
                // Only the internal mail carries the stored proof. A missing or invalid proof
                // throws, and the column goes to Falha.
                if (internalMail) attachments.Add(LegacyReactivationProof.CreateAttachment((string)request["Comprovante"]));
                string body = internalMail
                    ? EnviarEmail.FormatoEmailReativacaoInterno(company, (string)request["LoginExecutor"],
                    (DateTime)request["DataReferencia"],
                    $"Origem V1. RequestID: {requestId}\nConferente: {request["Conferente"]}", plans, null)
                    : EnviarEmail.FormatoEmailClienteReativacao(company, (DateTime)request["DataReferencia"],
                    plans, null, company.VALORTOTALPLANO.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")));
                // The send is awaited synchronously and counts as successful only when the
                // returned string equals "true", ignoring case.
                bool success = string.Equals(EnviarEmail.EnviarAsync(
                    recipient, "contato@empresa.example", "ValbeVo",
                    internalMail ? "Nova REATIVAÇÃO - ValbeVo" : "Bem Vindo de Volta - ValbeVo",
                    "Reativação de cliente.", body, attachments).GetAwaiter().GetResult(), "true", StringComparison.OrdinalIgnoreCase);
                if (!success) throw new InvalidOperationException("Falha de envio do e-mail.");
                // Set before recording Enviada. If that update fails, the column stays at Enviando
                // and no later claim sends the mail again.
                sent = true;
                using SqlCommand done = LegacyReactivationRepository.Command(cn, null,
                    $"UPDATE dbo.SolicitacoesReativacaoV1 SET {column}='Enviada',AtualizadoEm=SYSUTCDATETIME() WHERE RequestID=@id",
                    ("@id", requestId));
                done.ExecuteNonQuery();
            }
            catch
            {
                using SqlCommand failed = LegacyReactivationRepository.Command(cn, null,
                    $"UPDATE dbo.SolicitacoesReativacaoV1 SET {column}=@state,AtualizadoEm=SYSUTCDATETIME()," +
                    $"Avisos=CONCAT(Avisos,N'Notificação pendente: {column}. A reativação já foi concluída.',CHAR(10)) " +
                    "WHERE RequestID=@id",
                    ("@id", requestId), ("@state", sent ? "Enviando" : "Falha"));
                // The warning names the column and ends with a line break, so repeated failures
                // accumulate in Avisos.
                failed.ExecuteNonQuery();
            }
            finally { foreach (Attachment attachment in attachments) attachment.Dispose(); }
        }
    }
}
