/*
 * Holds the monthly billing rules for ABRASF service invoices: composing failure and invoice
 * e-mails, resolving recipient addresses, and choosing which companies or payers still need
 * processing. Candidate selection compares documents only after NormalizeDocument keeps their
 * digits, so masked and unmasked CNPJ or CPF values match. SelectRequested narrows to explicitly
 * requested documents and rejects those that are neither candidates nor completed. SelectPending
 * and SelectPendingByPayer drop completed entries and apply an optional positive limit.
 */
using System.Net.Mail;
using SyriVia;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Services.Invoices;

namespace NFServicoABRASF;

internal static class AbrasfMonthlyPolicy
{
    internal const string EmailBlindCopies = "financeiro@billing.example;contato@billing.example";

    internal static AbrasfInvoiceEmailContent CreateFailureEmail(
        AbrasfMonthlyPipelineStage stage,
        bool national,
        int companyId,
        string companyName,
        string companyDocument,
        string error)
    {
        string invoiceType = national ? "NFS-e Nacional" : "NFS-e ABRASF";
        // Each pipeline stage maps to the document name used in the opening sentence and the
        // phrase used in both subjects; an unlisted stage value throws.
        var (document, phase) = stage switch
        {
            AbrasfMonthlyPipelineStage.Invoice => (invoiceType, "na emissão da " + invoiceType),
            AbrasfMonthlyPipelineStage.Billet => ("Boleto", "na geração do boleto"),
            AbrasfMonthlyPipelineStage.Email => ("E-mail", "no envio do e-mail"),
            _ => throw new ArgumentOutOfRangeException(nameof(stage))
        };

        var subject = "Falha " + phase;
        var opening = "O faturamento mensal encontrou uma falha na etapa " + document +
            " da empresa abaixo. Use os dados a seguir para investigação interna.";
        // The subject built above goes into the HTML body; the returned e-mail subject is a
        // separate string with the fixed suffix.
        var body = EnviarEmail.formataemailErroFaturamentoNFSe(
            companyId, companyName, companyDocument, error,
            document, subject, opening);

        return new AbrasfInvoiceEmailContent(
            "Faturamento mensal: falha " + phase + " - SyncNFe", body);
    }

    internal static AbrasfMonthlyEmailRecipients ResolveEmailRecipients(string pessoaEmail, string fallbackEmail)
    {
        var candidates = SplitEmailCandidates(pessoaEmail);
        // The fallback list is used only when the primary value yields no candidates at all, not
        // when its candidates later turn out invalid.
        if (candidates.Length == 0)
        {
            candidates = SplitEmailCandidates(fallbackEmail);
        }

        var valid = new List<string>();
        var invalid = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            try
            {
                // MailAddress parses each candidate and Address gives the bare address; duplicates
                // are checked again after this normalization, case-insensitively, so only the
                // first spelling is kept.
                var normalized = new MailAddress(candidate).Address;
                if (seen.Add(normalized))
                {
                    valid.Add(normalized);
                }
            }
            catch (FormatException)
            {
                // Unparseable candidates are collected rather than thrown, so one bad entry does
                // not discard the valid ones.
                invalid.Add(candidate);
            }
        }

        return new AbrasfMonthlyEmailRecipients(valid, invalid);
    }

    internal static AbrasfInvoiceEmailContent CreateInvoiceEmail(
        string invoiceUrl,
        string? billetUrl,
        DateTime dueDate,
        string recipientName,
        string recipientDocument,
        bool homologation)
    {
        var invoiceType = InvoiceEmailContentHelper.ApplyHomologationSuffix("Nota Fiscal de Serviço", homologation);
        // With a blank billet URL the subject names only the invoice; otherwise it announces both
        // billet and invoice.
        var subject = string.IsNullOrWhiteSpace(billetUrl)
            ? invoiceType + " - SyncNFe" : "Boleto e " + invoiceType + " - SyncNFe";
        var body = EnviarEmail.EmailClienteNFSeBoletoMensalidade(
            billetUrl, invoiceUrl, dueDate, recipientName, Utils.MascaraDocumento(recipientDocument));
        if (homologation)
        {
            body += "<p style=\"font-family:Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#92400E;background-color:#FFF7ED;border:1px solid #FDBA74;padding:10px 12px;margin:20px 0 0 0;\">Este documento foi emitido em ambiente de HOMOLOGA&Ccedil;&Atilde;O e n&atilde;o possui validade fiscal.</p>";
        }

        return new AbrasfInvoiceEmailContent(subject, body);
    }

    private static string[] SplitEmailCandidates(string value)
    {
        // Splits on semicolons, commas and whitespace, so a list separated by "; " gives one
        // candidate per address; a null value yields an empty array.
        return (value ?? string.Empty)
            .Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(candidate => candidate.Trim())
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static string NormalizeDocument(string document) => Utils.FiltraNumeros(document ?? string.Empty);

    internal static List<T> SelectRequested<T>(
        IEnumerable<T> candidates,
        Func<T, string> document,
        IEnumerable<string> requestedDocuments,
        IEnumerable<string> completedDocuments)
    {
        var requested = requestedDocuments.Select(NormalizeDocument)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // With no non-blank requested documents, every candidate is returned unfiltered and
        // completed documents are ignored.
        if (requested.Length == 0)
        {
            return candidates.ToList();
        }

        var all = candidates.ToList();
        // A requested document counts as available if it is a current candidate or already
        // completed; any other requested value aborts the whole selection.
        var available = all.Select(item => NormalizeDocument(document(item)))
            .Concat(completedDocuments.Select(NormalizeDocument))
            .ToHashSet(StringComparer.Ordinal);
        var unavailable = requested.Where(value => !available.Contains(value)).ToArray();
        if (unavailable.Length > 0)
        {
            throw new InvalidOperationException(
                "CNPJ(s) não elegível(is) nem concluído(s) na competência: " + string.Join(", ", unavailable) + ".");
        }

        var requestedSet = requested.ToHashSet(StringComparer.Ordinal);
        // Completed documents only serve validation here: a requested candidate is returned even
        // if it already completed.
        return all.Where(item => requestedSet.Contains(NormalizeDocument(document(item)))).ToList();
    }

    internal static List<T> SelectPending<T>(
        IEnumerable<T> candidates,
        Func<T, string> document,
        IEnumerable<string> completedDocuments,
        int? limit)
    {
        // A null limit means no cap, since the lifted comparison is false for null; zero or
        // negative throws.
        if (limit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        var completed = completedDocuments.Select(NormalizeDocument)
            .ToHashSet(StringComparer.Ordinal);
        IEnumerable<T> pending = candidates.Where(item =>
            !completed.Contains(NormalizeDocument(document(item))));
        return (limit.HasValue ? pending.Take(limit.Value) : pending).ToList();
    }

    internal static List<T> SelectPendingByPayer<T>(
        IEnumerable<T> candidates,
        Func<T, long> pessoaId,
        Func<T, string> document,
        IEnumerable<AbrasfMonthlyCompletedDocument> completedDocuments,
        int? limit)
    {
        if (limit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        var completed = completedDocuments.ToList();
        // Completed entries without a positive PessoaId exclude every candidate with the same
        // document, whatever its payer.
        var legacy = completed.Where(x => x.PessoaId == null || x.PessoaId <= 0)
            .Select(x => NormalizeDocument(x.Document)).ToHashSet(StringComparer.Ordinal);
        // Entries with a positive PessoaId exclude only a candidate matching both payer and
        // document; completed (5, A) skips payer 5 with document A but keeps payer 6 with A.
        var payers = completed.Where(x => x.PessoaId > 0)
            .Select(x => (x.PessoaId!.Value, Document: NormalizeDocument(x.Document))).ToHashSet();
        IEnumerable<T> pending = candidates.Where(item => !legacy.Contains(NormalizeDocument(document(item))) &&
            !payers.Contains((pessoaId(item), NormalizeDocument(document(item)))));
        return (limit.HasValue ? pending.Take(limit.Value) : pending).ToList();
    }
}
