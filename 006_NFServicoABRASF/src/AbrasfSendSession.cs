/*
 * Holds one attempt's protocol and a flag that records whether its lote may already have reached
 * the server, so a lote is sent at most once per session. SendOrConsultAsync sends only when there
 * is neither a protocol nor a possible earlier submission. It then hands the new protocol and
 * response to received, and consults by protocol.
 */
using System.Xml;

namespace NFServicoABRASF;

// Once submission is being attempted, never send a lote again until
// consultation proves the protocol.
internal sealed class AbrasfSendSession
{
    private AbrasfAttempt attempt;private bool mayHaveBeenSubmitted;
    public AbrasfSendSession(AbrasfAttempt attempt,bool resumed){this.attempt=attempt;Protocol=attempt.Protocol;mayHaveBeenSubmitted=resumed;}
    public string? Protocol{get;private set;}
    // A known protocol can always be consulted.
    public bool RequiresRpsRecovery=>string.IsNullOrWhiteSpace(Protocol)&&mayHaveBeenSubmitted;

    public async Task<XmlDocument> SendOrConsultAsync(Func<string,Task<XmlDocument>> send,Func<string,Task<XmlDocument>> consult,Func<string,XmlDocument,Task> received)
    {
        if(string.IsNullOrWhiteSpace(Protocol))
        {
            if(mayHaveBeenSubmitted)throw new InvalidOperationException("Resposta de envio inconclusiva: consulte o RPS antes de qualquer retransmissão.");
            // The flag is set before send is awaited, so a send that throws or returns no protocol
            // leaves RequiresRpsRecovery true and blocks any retry.
            mayHaveBeenSubmitted=true;var response=await send(attempt.SignedXml).ConfigureAwait(false);
            Protocol=NFServicoABRASF.Servico.LoteRPS_Abrasf.ObterProtocolo(response);
            if(string.IsNullOrWhiteSpace(Protocol))throw new InvalidOperationException("A recepção ABRASF não retornou protocolo.");
            await received(Protocol,response).ConfigureAwait(false);
        }
        return await consult(Protocol).ConfigureAwait(false);
    }
}
