/*
 * Walks authorized ABRASF remittances page by page through the caller's fetch delegate. For each
 * one it checks that the preserved response matches the signed XML, parses the response and passes
 * the result to persist. A separate helper splits a provider phone into DDD and local number.
 * RunAsync keeps the last remittance ID it saw as a cursor, so fetch must return IDs above it in
 * ascending order, at most 500 per page.
 */
using System.Threading;
using System.Xml;

namespace NFServicoABRASF;

public sealed record AbrasfAuthorizedReturnRepairResult(int Processed, int Succeeded, int Failed);

public static class AbrasfAuthorizedReturnRepair
{
    public static async Task<AbrasfAuthorizedReturnRepairResult> RunAsync(Func<long,int,CancellationToken,Task<IReadOnlyList<AbrasfAuthorizedRepairCandidate>>> fetch,Func<AbrasfAuthorizedRepairCandidate,AbrasfAuthorizedNfse,CancellationToken,Task> persist,Action<int>? batchStarted=null,Action<AbrasfAuthorizedRepairCandidate,Exception>? failed=null,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        ArgumentNullException.ThrowIfNull(persist);
        // When RunAsync returns, Processed equals Succeeded plus Failed.
        int processed=0,succeeded=0,failureCount=0;
        long afterRemittanceId=0;
        while(true){
            var candidates=await fetch(afterRemittanceId,500,cancellationToken).ConfigureAwait(false);
            if(candidates.Count==0)break;
            batchStarted?.Invoke(candidates.Count);
            foreach(var candidate in candidates){
                cancellationToken.ThrowIfCancellationRequested();
                // A repeated or lower ID would let the loop revisit rows, so the whole run aborts
                // here instead of counting one failure.
                if(candidate.RemittanceId<=afterRemittanceId) throw new InvalidOperationException("A consulta de reparação ABRASF não retornou remessas em ordem crescente.");
                // The cursor advances before validation, so a failing candidate is not fetched
                // again in this run.
                processed++;afterRemittanceId=candidate.RemittanceId;
                // Any error while checking, parsing or persisting one candidate is counted and
                // reported through failed, and the loop moves on. Once cancellation is requested,
                // the exception propagates instead.
                try{
                    if(string.IsNullOrWhiteSpace(candidate.RawResponse))throw new InvalidOperationException("A tentativa autorizada não possui resposta ABRASF preservada.");
                    // Only a Same result from the comparer lets the response be parsed; any other
                    // outcome counts as a failure.
                    if(AbrasfNfseComparer.Compare(candidate.SignedXml,candidate.RawResponse)!=AbrasfComparisonResult.Same)throw new InvalidOperationException("A resposta autorizada não corresponde ao XML assinado.");
                    var document=new XmlDocument{PreserveWhitespace=true};document.LoadXml(candidate.RawResponse);
                    var parsed=AbrasfAuthorizedNfseParser.Parse(document);
                    await persist(candidate,parsed,cancellationToken).ConfigureAwait(false);succeeded++;
                }catch(Exception ex) when(!cancellationToken.IsCancellationRequested){failureCount++;failed?.Invoke(candidate,ex);}
            }
            // A short page means there are no more rows. A full page of 500 triggers another
            // fetch, which ends the loop if it comes back empty.
            if(candidates.Count<500)break;
        }
        return new(processed,succeeded,failureCount);
    }
}

internal static class AbrasfProviderPhone
{
    // The ABRASF ETipoTelefone field has a fixed eight-digit local part and at
    // most a two-digit DDD. A Brazilian mobile number has nine digits, so it
    // cannot be encoded here without truncating it and contacting the wrong
    // number. Never silently truncate; make the operator correct the cadastro.
    internal static (string Ddd,string Number) Normalize(string phone)
    {
        if(string.IsNullOrWhiteSpace(phone))return(string.Empty,string.Empty);
        // Only digits, whitespace and ( ) + - . are accepted, so text such as "ramal" is rejected
        // rather than stripped.
        if(phone.Any(c=>!IsDigit(c)&&!char.IsWhiteSpace(c)&&c is not('(' or ')' or '+' or '-' or '.')))throw InvalidPhone();
        var digits=new string(phone.Where(IsDigit).ToArray());
        if(digits.Length==0)throw InvalidPhone();
        // The country code is removed only when 10 or 11 digits remain: "+55 (19) 1234-5678" gives
        // 551912345678, which becomes 1912345678.
        if(digits.StartsWith("0055",System.StringComparison.Ordinal)&&digits.Length is 14 or 15)digits=digits[4..];
        else if(digits.StartsWith("55",System.StringComparison.Ordinal)&&digits.Length is 12 or 13)digits=digits[2..];
        // An 11-digit mobile such as 19912345678 has no leading zero, so it falls through to the
        // throw.
        if(digits.StartsWith("0",System.StringComparison.Ordinal)&&digits.Length is 11 or 12)digits=digits[1..];
        if(digits.Length==8)return(string.Empty,digits);
        // Example: 1912345678 returns ("019", "12345678"). Ten digits that begin with 0 are
        // rejected.
        if(digits.Length==10&&digits[0]!='0')return("0"+digits[..2],digits[2..]);
        throw InvalidPhone();
    }
    private static bool IsDigit(char value)=>value is>='0' and<='9';
    private static InvalidOperationException InvalidPhone()=>new("Telefone do prestador incompatível com a remessa ABRASF legada. Informe um telefone de 8 dígitos, com DDD de 2 dígitos quando disponível (ex.: (19) 1234-5678), sem ramal. Celulares de 9 dígitos não cabem no campo TelefonePrestador; nenhum dígito será truncado.");
}
