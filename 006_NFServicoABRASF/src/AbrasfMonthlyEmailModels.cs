namespace NFServicoABRASF;

/// <summary>Subject and HTML body of one e-mail of the monthly pipeline.</summary>
internal sealed record AbrasfInvoiceEmailContent(string Subject, string Body);

/// <summary>
/// The payer's addresses split into valid (normalized, deduplicated) and invalid ones; the e-mail
/// goes to all valid ones at once.
/// </summary>
internal sealed record AbrasfMonthlyEmailRecipients(IReadOnlyList<string> Valid, IReadOnlyList<string> Invalid)
{
    public string Destination => string.Join(";", Valid);
}

/// <summary>A payer already billed in the competence: its document and, when known, its PessoaID.</summary>
internal sealed record AbrasfMonthlyCompletedDocument(string Document, long? PessoaId);
