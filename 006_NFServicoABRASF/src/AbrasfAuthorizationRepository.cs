/*
 * Immutable records for a stored signed-XML transmission attempt and for a remittance/attempt pair
 * marked for repair.
 */
using System.Data.Common;
using System.Text.Json;

namespace NFServicoABRASF;
public sealed record AbrasfAttempt(long Id, string SignedXml, string Hash, string Protocol, string Status, string RawResponse = null);
public sealed record AbrasfAuthorizedRepairCandidate(long RemittanceId, long AttemptId, string SignedXml, string RawResponse);
