/*
 * Decides whether a fiscal document may be emailed and returns an InvoiceEmailAuthorizationResult
 * that either allows the send or blocks it with the document type, number, a readable status and
 * an optional reason. Each of the three entry points handles one document family: it rejects null,
 * builds a status label, checks the send and cancel flags through HasAllowedStatusFlags, and then
 * looks for proof of authorization. For model 55/65 and model 62 that proof is checked by
 * ValidateProtocol (a 44-digit access key, a protocol number and an accepted status code); for
 * service invoices it is an issued number plus a verification code. The methods share no state.
 */
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;

namespace SyriVia.Services.Invoices;

public static class InvoiceEmailAuthorizationGuard
{
    public static InvoiceEmailAuthorizationResult ValidateModel55(
        NFModelo5565 nota,
        NFModelo5565_Envio envio)
    {
        if (nota == null)
        {
            return InvoiceEmailAuthorizationResult.Block("NF-e", string.Empty, "Nota fiscal não encontrada");
        }

        // Model 65 is labelled NFC-e and any other model value NF-e, for example 55.
        var documentName = nota.Modelo == 65 ? "NFC-e" : "NF-e";
        var number = nota.Numero.ToString();
        var status = ResolveStatusModel55(nota);

        // Cancelado is nullable, so null counts as not cancelled; allowCancelled lets an already
        // sent note that was later cancelled go on to the protocol checks instead of being blocked
        // here.
        if (!HasAllowedStatusFlags(nota.Enviada, nota.ComErro, nota.ParadaEnvio, nota.EmProcessamento, nota.Cancelado == true, allowCancelled: true))
        {
            return InvoiceEmailAuthorizationResult.Block(documentName, number, status);
        }

        // The accepted protocol codes 100 and 150 match IsAuthorizedProtocolModel55.
        return ValidateProtocol(
            documentName,
            number,
            status,
            envio?.Chave,
            envio?.NumeroProtocolo,
            envio?.StatusProtocolo,
            100,
            150);
    }

    public static InvoiceEmailAuthorizationResult ValidateModel62(
        NFModelo62 nota,
        NFModelo62_Envio envio = null)
    {
        if (nota == null)
        {
            return InvoiceEmailAuthorizationResult.Block("NFCom", string.Empty, "Nota fiscal não encontrada");
        }

        // An explicitly passed envio takes precedence over the one attached to the note.
        var effectiveEnvio = envio ?? nota.Envio;
        var status = ResolveStatusModel62(nota);
        if (!HasAllowedStatusFlags(nota.Enviada, nota.ComErro, nota.ParadaEnvio, nota.EmProcessamento, nota.Cancelado == true, allowCancelled: true))
        {
            return InvoiceEmailAuthorizationResult.Block("NFCom", nota.NumeroNF.ToString(), status);
        }

        return ValidateProtocol(
            "NFCom",
            nota.NumeroNF.ToString(),
            status,
            effectiveEnvio?.Chave,
            effectiveEnvio?.NumeroProtocolo,
            effectiveEnvio?.StatusProtocolo,
            100);
    }

    public static InvoiceEmailAuthorizationResult ValidateServiceInvoice(NFSeCampinas_RPSRemessa nota)
    {
        if (nota == null)
        {
            return InvoiceEmailAuthorizationResult.Block("NFS-e", string.Empty, "Nota fiscal não encontrada");
        }

        var number = ResolveServiceInvoiceNumber(nota);
        var status = ResolveStatusServiceInvoice(nota);
        // Service invoices have no processing flag, so false is passed; unlike the other models, a
        // cancelled NFS-e is blocked at this step.
        if (!HasAllowedStatusFlags(nota.Enviada, nota.ComErro, nota.ParadaEnvio, false, nota.Cancelada, allowCancelled: false))
        {
            return InvoiceEmailAuthorizationResult.Block("NFS-e", number, status);
        }

        // A pending cancellation request blocks the send even when every flag check passed.
        if (nota.Cancelar)
        {
            return InvoiceEmailAuthorizationResult.Block("NFS-e", number, status);
        }

        // The number shown in this block message falls back to the RPS number, because
        // ResolveServiceInvoiceNumber only uses NumeroNFe when it is positive.
        if (!nota.NumeroNFe.HasValue || nota.NumeroNFe.Value <= 0)
        {
            return InvoiceEmailAuthorizationResult.Block("NFS-e", number, status, "Número da NFS-e autorizado não encontrado.");
        }

        // If RPSRetorno is null, the null-conditional gives null, and that blocks the send just
        // like a blank code.
        if (string.IsNullOrWhiteSpace(nota.RPSRetorno?.CodigoVerificacao))
        {
            return InvoiceEmailAuthorizationResult.Block("NFS-e", number, status, "Código de verificação autorizado não encontrado.");
        }

        return InvoiceEmailAuthorizationResult.Allow();
    }

    /// <summary>
    /// The accepted protocol codes here must be kept in step with the lists that ValidateModel55
    /// and ValidateModel62 pass to ValidateProtocol.
    /// </summary>
    public static bool IsAuthorizedProtocolModel55(int? statusProtocolo)
    {
        return statusProtocolo == 100 || statusProtocolo == 150;
    }

    public static bool IsAuthorizedProtocolModel62(int? statusProtocolo)
    {
        return statusProtocolo == 100;
    }

    private static bool HasAllowedStatusFlags(
        bool enviada,
        bool comErro,
        bool paradaEnvio,
        bool emProcessamento,
        bool cancelada,
        bool allowCancelled = false)
    {
        // Every condition must hold. For example, a note that was sent with no error, not stopped
        // and not processing, but is cancelled, passes only when allowCancelled is true.
        return enviada
            && !comErro
            && !paradaEnvio
            && !emProcessamento
            && (allowCancelled || !cancelada);
    }

    private static InvoiceEmailAuthorizationResult ValidateProtocol(
        string documentName,
        string number,
        string status,
        string chave,
        string numeroProtocolo,
        int? statusProtocolo,
        params int[] allowedStatuses)
    {
        // Separators such as spaces or dots are stripped before the length is counted; a null or
        // blank key becomes empty, has length 0, and is blocked.
        if (OnlyDigits(chave).Length != 44)
        {
            return InvoiceEmailAuthorizationResult.Block(documentName, number, status, "Chave de acesso autorizada não encontrada.");
        }

        if (string.IsNullOrWhiteSpace(numeroProtocolo))
        {
            return InvoiceEmailAuthorizationResult.Block(documentName, number, status, "Protocolo de autorização não encontrado.");
        }

        // A missing status becomes 0, which no caller accepts, so the send is blocked and the
        // message shows 0.
        if (!allowedStatuses.Contains(statusProtocolo ?? 0))
        {
            return InvoiceEmailAuthorizationResult.Block(
                documentName,
                number,
                status,
                $"Status do protocolo não autorizado: {statusProtocolo ?? 0}.");
        }

        return InvoiceEmailAuthorizationResult.Allow();
    }

    /// <summary>
    /// The checks run in order and the first match wins; for example, Enviada true with ComErro
    /// true skips the earlier branches and yields "Erro no envio".
    /// </summary>
    private static string ResolveStatusModel55(NFModelo5565 nota)
    {
        if (nota == null)
        {
            return string.Empty;
        }

        if (nota.Cancelado == true)
        {
            return "Cancelada";
        }

        // "Transmitindo" needs processing with no send, no error and no cancel request; if the
        // note is also marked sent, it falls through to the later checks.
        if (nota.EmProcessamento && !nota.Enviada && !nota.ComErro && !nota.Cancelar && nota.Cancelado != true)
        {
            return "Transmitindo";
        }

        if (!nota.Enviada && !nota.ComErro)
        {
            return "Aguardando envio";
        }

        if (!nota.Enviada && nota.ComErro && nota.ParadaEnvio)
        {
            return "Envio parado";
        }

        if (nota.ComErro)
        {
            return "Erro no envio";
        }

        if (nota.Cancelar && nota.Cancelado != true)
        {
            return "Aguardando cancelamento";
        }

        if (nota.Cancelado == false && !string.IsNullOrWhiteSpace(nota.MotivoCancelamento))
        {
            return "Erro cancelamento";
        }

        if (nota.Enviada)
        {
            return "Enviada";
        }

        return "Aguardando envio";
    }

    /// <summary>
    /// This differs from model 55: processing alone yields "Transmitindo", and "Aguardando envio"
    /// also requires that there is neither a cancel request nor a cancel reason.
    /// </summary>
    private static string ResolveStatusModel62(NFModelo62 nota)
    {
        if (nota == null)
        {
            return string.Empty;
        }

        if (nota.Cancelado == true)
        {
            return "Cancelada";
        }

        if (nota.EmProcessamento)
        {
            return "Transmitindo";
        }

        if (!nota.Enviada && !nota.ComErro && !nota.Cancelar && nota.Cancelado != true && string.IsNullOrWhiteSpace(nota.MotivoCancelamento))
        {
            return "Aguardando envio";
        }

        if (!nota.Enviada && nota.ComErro && nota.ParadaEnvio)
        {
            return "Envio parado";
        }

        if (nota.ComErro)
        {
            return "Erro no envio";
        }

        if (nota.Cancelar && nota.Cancelado != true)
        {
            return "Aguardando cancelamento";
        }

        if (nota.Cancelado == false && !string.IsNullOrWhiteSpace(nota.MotivoCancelamento))
        {
            return "Erro cancelamento";
        }

        if (nota.Enviada)
        {
            return "Enviada";
        }

        return "Aguardando envio";
    }

    /// <summary>
    /// Cancellation states are checked before any send state, so a cancelled or pending-cancel RPS
    /// never reports a send status.
    /// </summary>
    private static string ResolveStatusServiceInvoice(NFSeCampinas_RPSRemessa nota)
    {
        if (nota == null)
        {
            return string.Empty;
        }

        if (nota.Cancelada)
        {
            return "Cancelada";
        }

        if (nota.Cancelar)
        {
            return "Aguardando cancelamento";
        }

        if (!nota.Enviada && !nota.ComErro)
        {
            return "Aguardando envio";
        }

        if (!nota.Enviada && nota.ComErro && nota.ParadaEnvio)
        {
            return "Envio parado";
        }

        if (!nota.Enviada && nota.ComErro)
        {
            return "Erro no envio";
        }

        // Every unsent combination has returned by now, so Enviada is true here; a cancel reason
        // on a note that is not cancelled marks a failed cancellation.
        if (!nota.Cancelada && !string.IsNullOrWhiteSpace(nota.CanceladaMotivo))
        {
            return "Erro cancelamento";
        }

        if (nota.Enviada)
        {
            return "Enviada";
        }

        return "Aguardando envio";
    }

    /// <summary>
    /// Gives the issued NFS-e number when it exists and is positive; otherwise it gives the RPS
    /// number, so a 0 or null NumeroNFe shows the RPS.
    /// </summary>
    private static string ResolveServiceInvoiceNumber(NFSeCampinas_RPSRemessa nota)
    {
        if (nota == null)
        {
            return string.Empty;
        }

        if (nota.NumeroNFe.HasValue && nota.NumeroNFe.Value > 0)
        {
            return nota.NumeroNFe.Value.ToString();
        }

        return nota.NumeroRPS.ToString();
    }

    private static string OnlyDigits(string value)
    {
        // char.IsDigit also accepts non-ASCII decimal digits, which therefore count toward the 44.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
    }
}
