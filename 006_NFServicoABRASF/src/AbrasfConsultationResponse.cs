/*
 * Carries the raw XML of one consultation reply and the time it was received.
 */
namespace NFServicoABRASF;
public sealed record AbrasfConsultationResponse(string Xml, DateTime Received);
