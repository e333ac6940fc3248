/*
 * Carries the state of a single fiscal send attempt between processing steps: the attempt record,
 * the signed XML and its path, flags for reuse, prior transmission and expiry, and the
 * protocol-evidence fields. Only XmlEnvelopeValidado and AutorizacaoConfirmada can change after
 * construction; every other property is init-only.
 */
namespace SyncNFe;

internal sealed class ContextoEnvioFiscal
{
    public required Emissor.Core.Models.TentativaEnvioDto Tentativa { get; init; }

    public string CaminhoXml { get; init; } = string.Empty;

    public required System.Xml.XmlDocument XmlAssinado { get; init; }

    public System.Xml.XmlDocument? XmlEnvelopeValidado { get; set; }

    public bool Reutilizado { get; init; }

    public bool TentativaJaTransmitida { get; init; }

    public bool TentativaExpirada { get; init; }

    public bool AutorizacaoConfirmada { get; set; }

    public string EvidenciaProtocoloFonte { get; init; } = string.Empty;

    public string EvidenciaProtocoloOrigem { get; init; } = string.Empty;

    public string EvidenciaProtocoloChave { get; init; } = string.Empty;

    public string EvidenciaProtocoloLote { get; init; } = string.Empty;

    public long EvidenciaProtocoloTentativaEnvioID { get; init; }
}
