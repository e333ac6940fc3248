using System.Xml;
using Emissor.Core.Models;

namespace SyncNFe;

/// <summary>
/// One NF-e 55 key the tax authority confirmed as authorized while a duplicate (204) is reconciled:
/// the attempt context that anchors it, the authorized protocol, the duplicate check's result, the
/// query answer, the protocol evidence it came from (null when found by key) and every key consulted.
/// </summary>
internal sealed class RecuperacaoNFeAutorizada
{
    public ContextoEnvioFiscal Contexto { get; set; } = null!;
    public NFModelo5565_lib.SEFAZ.Protocolo Protocolo { get; set; } = null!;
    public NFModelo5565_lib.ResultadoRecuperacaoDuplicidadeNFe Recuperacao { get; set; } = null!;
    public XmlDocument DocumentoConsulta { get; set; } = null!;
    public RecuperacaoProtocoloCandidatoDto? EvidenciaProtocolo { get; set; }
    public List<string> ChavesConsultadas { get; set; } = new();
}
