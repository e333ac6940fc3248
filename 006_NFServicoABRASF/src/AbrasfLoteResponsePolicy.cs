/*
 * Turns a ConsultarLoteRps XML reply into one evaluation record. Evaluate reads the Situacao code,
 * checks for a CompNfse through AbrasfNfseComparer, and gathers return messages through
 * ExtractMessages. It then derives the processing, reconciliation, rejection and duplicate flags
 * from those three inputs.
 */
using System;
using System.Linq;

namespace NFServicoABRASF;
public sealed record AbrasfLoteResponseEvaluation(
    int Situation,
    bool HasCompNfse,
    string Messages,
    bool IsProcessing,
    bool RequiresRpsReconciliation,
    bool RejectIfRpsNotFound,
    bool IsDuplicate);
public static class AbrasfLoteResponsePolicy
{
  public static AbrasfLoteResponseEvaluation Evaluate(System.Xml.XmlDocument response)
  {
    System.ArgumentNullException.ThrowIfNull(response, nameof(response));
    var payload = response.SelectSingleNode("//*[local-name()='ConsultarLoteRpsResposta']");
    var hasCompNfse = AbrasfNfseComparer.GetCompNfse(response) != null;
    // A missing or non-numeric Situacao becomes 0. Without a CompNfse, that case only requests
    // reconciliation and is never rejected.
    var situation = int.TryParse(
      payload?.SelectSingleNode(".//*[local-name()='Situacao']")?.InnerText,
      out var parsedSituation) ? parsedSituation : 0;
    var messagesContext = payload ?? response;
    var messages = ExtractMessages(messagesContext);
    var duplicate = messages.Contains("já informado", StringComparison.OrdinalIgnoreCase);
    var processing = !hasCompNfse && situation == 2;
    var reconcile = !hasCompNfse && !processing;
    // Rejection narrows reconciliation further: messages must be non-blank, must lack the
    // duplicate marker, and the situation must be 1 or 3. For example, situation 4 with messages
    // only reconciles.
    var reject = reconcile && !duplicate && !string.IsNullOrWhiteSpace(messages) && situation is 1 or 3;
    return new AbrasfLoteResponseEvaluation(situation, hasCompNfse, messages, processing, reconcile, reject, duplicate);
  }

  public static string ExtractMessages(System.Xml.XmlNode response)
  {
    if (response == null) return string.Empty;
    const string separator = " | ";
    // Each MensagemRetorno joins its non-blank Codigo, Mensagem and Correcao with spaces, so
    // Codigo X and Mensagem Y give "X Y". Entries are joined with " | ", and no matches give an
    // empty string.
    var messages = response.SelectNodes(".//*[local-name()='MensagemRetorno']")?.Cast<System.Xml.XmlNode>()
      .Select(node => string.Join(" ", new[]
      {
        node.SelectSingleNode(".//*[local-name()='Codigo']")?.InnerText,
        node.SelectSingleNode(".//*[local-name()='Mensagem']")?.InnerText,
        node.SelectSingleNode(".//*[local-name()='Correcao']")?.InnerText,
      }.Where(value => !string.IsNullOrWhiteSpace(value))))
      ?? Array.Empty<string>();
    return string.Join(separator, messages);
  }
}
