/*
 * Defines the request and result models for NF-e and NFCom send attempts, authorization
 * finalization, failure registration, resend preparation, protocol recovery and cached document
 * rows. NFCom reuses the NF-e shapes in two ways. It inherits some of them, through empty
 * subclasses for the resend request and result and a failure request that adds XmlProcessado. It
 * duplicates others field by field, as in TentativaEnvioNFComRequest and NFComCacheDto.
 * Non-nullable strings start empty, and unset numbers and dates keep their defaults of 0 and
 * DateTime.MinValue, so a partly filled request sends those defaults instead of nulls.
 */
namespace Emissor.Core.Models
{
    /// <summary>
    /// NFeEnvioRequest and XmlUploadRequest have identical fields; in both, XmlContent and FileName
    /// may be null, while XmlPathMin starts empty.
    /// </summary>
    public class NFeEnvioRequest
    {
        public string Key { get; set; } = string.Empty;
        public string? XmlContent { get; set; }
        public string? FileName { get; set; }
        public string XmlPathMin { get; set; } = string.Empty;
    }

    public class XmlUploadRequest
    {
        public string Key { get; set; } = string.Empty; // Chave de acesso da empresa
        public string? XmlContent { get; set; }
        public string? FileName { get; set; }
        public string XmlPathMin { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries the whole cached row, which may be null, instead of only its ID.
    /// </summary>
    public class NotaFiscalCancelamentoRequest
    {
        public string Key { get; set; } = string.Empty; // Chave de acesso da empresa
        public NFeCacheDto? NotaFiscal { get; set; }
    }

    /// <summary>
    /// Read model of one attempt. DataCriacao always holds a value, while the transmission,
    /// last-attempt and finalization dates, the protocol number and the protocol status are all
    /// nullable, so a record can exist without them.
    /// </summary>
    public class TentativaEnvioDto
    {
        public long ID { get; set; }
        public long NotaFiscalID { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        public string? Chave { get; set; }
        public string? DigestValue { get; set; }
        public string? NumeroLote { get; set; }
        public string? ArquivoXml { get; set; }
        public string? CaminhoXmlRelativo { get; set; }
        public string? Origem { get; set; }
        public string? IdentificadorOrigem { get; set; }
        public string? Status { get; set; }
        public bool Ativa { get; set; }
        /// <summary>
        /// Nullable, so it has three states, and null is distinct from false, unlike the plain bool
        /// Ativa above.
        /// </summary>
        public bool? EnvioPermitido { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime? DataTransmissao { get; set; }
        public DateTime? DataUltimaTentativa { get; set; }
        public DateTime? DataFinalizacao { get; set; }
        public string? NumeroProtocolo { get; set; }
        public int? StatusProtocolo { get; set; }
        public string? Motivo { get; set; }
    }

    /// <summary>
    /// Carries the authorization outcome fields together with XmlProcessado; DataAutorizacao and
    /// DataEnvio are plain DateTime, so if they are left unset they are sent as DateTime.MinValue.
    /// </summary>
    public class AutorizacaoFinalizarRequest
    {
        public string Key { get; set; } = string.Empty;
        public long TentativaEnvioID { get; set; }
        public long NotaFiscalID { get; set; }
        public string NumeroLote { get; set; } = string.Empty;
        public string Chave { get; set; } = string.Empty;
        public int StatusProtocolo { get; set; }
        public DateTime DataAutorizacao { get; set; }
        public string XmlProcessado { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public DateTime DataEnvio { get; set; }
        public string Versao { get; set; } = string.Empty;
        public string ProtocoloAprovacao { get; set; } = string.Empty;
        public string QRCodeURLNota { get; set; } = string.Empty;
        public int FormatoDanfe { get; set; }
        public int TipoEmissao { get; set; }
        public int ProcessoEmissao { get; set; }
        /// <summary>
        /// This flag and the original duplicate return text travel together; the text stays empty
        /// unless it is set.
        /// </summary>
        public bool RecuperacaoDuplicidade { get; set; }
        public string RetornoDuplicidadeOriginal { get; set; } = string.Empty;
    }

    /// <summary>
    /// Left unsealed because NFComPrepararReenvioRequest derives from it, and sealing it would
    /// break that subclass.
    /// </summary>
    public class NFePrepararReenvioRequest
    {
        public string Key { get; set; } = string.Empty;
        public long TentativaEnvioID { get; set; }
        public long NotaFiscalID { get; set; }
        public string NumeroLote { get; set; } = string.Empty;
        public string Chave { get; set; } = string.Empty;
        public int StatusProtocolo { get; set; }
        public string NumeroProtocolo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds no members, so it serializes exactly like the NF-e request; its distinct type is the
    /// parameter of PrepararReenvioNFComAsync in the client interface.
    /// </summary>
    public sealed class NFComPrepararReenvioRequest : NFePrepararReenvioRequest
    {
    }

    /// <summary>
    /// Three independent flags; nothing in the type keeps them mutually exclusive, so callers must
    /// read each one.
    /// </summary>
    public class NFePrepararReenvioDto
    {
        public long TentativaEnvioID { get; set; }
        public long NotaFiscalID { get; set; }
        public bool ReenvioPreparado { get; set; }
        public bool JaPreparado { get; set; }
        public bool FiscalJaFinalizado { get; set; }
    }

    /// <summary>
    /// OperacaoIdempotente and EnvioAnteriorSubstituido sit beside FiscalFinalizado, and
    /// EmailStatus and EmailMensagem start empty rather than null.
    /// </summary>
    public class AutorizacaoFinalizadaDto
    {
        public bool FiscalFinalizado { get; set; }
        public bool OperacaoIdempotente { get; set; }
        public bool EnvioAnteriorSubstituido { get; set; }
        public bool XmlProcessadoSalvo { get; set; }
        public long TentativaEnvioID { get; set; }
        public string CaminhoXmlRelativo { get; set; } = string.Empty;
        public string EmailStatus { get; set; } = string.Empty;
        public string EmailMensagem { get; set; } = string.Empty;
    }

    /// <summary>
    /// Base type for the NFCom variant; it carries the failure text as MotivoFalha, where the other
    /// requests use Motivo.
    /// </summary>
    public class AutorizacaoFalhaFinalizacaoRequest
    {
        public string Key { get; set; } = string.Empty;
        public long TentativaEnvioID { get; set; }
        public long NotaFiscalID { get; set; }
        public string NumeroLote { get; set; } = string.Empty;
        public string Chave { get; set; } = string.Empty;
        public int StatusProtocolo { get; set; }
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string MotivoFalha { get; set; } = string.Empty;
        public bool RecuperacaoDuplicidade { get; set; }
    }

    public sealed class NFComPrepararReenvioDto : NFePrepararReenvioDto
    {
    }

    /// <summary>
    /// Its only addition over the base is XmlProcessado, which RegistrarFalhaFinalizacaoNFComAsync
    /// receives and the NF-e version does not.
    /// </summary>
    public sealed class AutorizacaoFalhaFinalizacaoNFComRequest : AutorizacaoFalhaFinalizacaoRequest
    {
        public string XmlProcessado { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sealed result type that both the NF-e and the NFCom failure registration methods of the
    /// client interface return.
    /// </summary>
    public sealed class AutorizacaoFalhaFinalizacaoDto
    {
        public long TentativaEnvioID { get; set; }
        public bool AutorizacaoJaFinalizada { get; set; }
        public bool EnvioAnteriorSubstituido { get; set; }
        public bool FalhaRegistrada { get; set; }
        public string EmailStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// The same type goes to each NF-e attempt method in the client interface, from lookups to
    /// insertion, transmission marking and finalization, so any field a given call does not fill
    /// keeps its default of 0 or an empty string.
    /// </summary>
    public class TentativaEnvioNFeRequest
    {
        public string Key { get; set; } = string.Empty;
        public long NotaFiscalID { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string DigestValue { get; set; } = string.Empty;
        public string NumeroLote { get; set; } = string.Empty;
        public long TentativaEnvioID { get; set; }
        public string ArquivoXml { get; set; } = string.Empty;
        public string CaminhoXmlRelativo { get; set; } = string.Empty;
        public string Origem { get; set; } = string.Empty;
        public string IdentificadorOrigem { get; set; } = string.Empty;
        public int StatusProtocolo { get; set; }
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
    }

    /// <summary>
    /// A field-for-field copy of TentativaEnvioNFeRequest rather than a subclass, so a change to
    /// one type is not reflected in the other.
    /// </summary>
    public class TentativaEnvioNFComRequest
    {
        public string Key { get; set; } = string.Empty;
        public long NotaFiscalID { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        /// <summary>
        /// Defaults to 62, where the NF-e request defaults to 0, so an NFCom request sends 62
        /// unless the value is overwritten.
        /// </summary>
        public int Modelo { get; set; } = 62;
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string DigestValue { get; set; } = string.Empty;
        public string NumeroLote { get; set; } = string.Empty;
        public long TentativaEnvioID { get; set; }
        public string ArquivoXml { get; set; } = string.Empty;
        public string CaminhoXmlRelativo { get; set; } = string.Empty;
        public string Origem { get; set; } = string.Empty;
        public string IdentificadorOrigem { get; set; } = string.Empty;
        public int StatusProtocolo { get; set; }
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Identifies what to recover by company key, note ID, TipoAmbiente, Modelo, lot number and
    /// protocol number; the numeric fields default to 0.
    /// </summary>
    public class RecuperacaoProtocoloRequest
    {
        public string Key { get; set; } = string.Empty;
        public long NotaFiscalID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Modelo { get; set; }
        public string NumeroLote { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
    }

    /// <summary>
    /// One candidate match: the attempt ID, key, signed XML, digest, lot and the relative origins
    /// of the XML and of its protocol.
    /// </summary>
    public class RecuperacaoProtocoloCandidatoDto
    {
        public long TentativaEnvioID { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string XmlAssinado { get; set; } = string.Empty;
        public string DigestValue { get; set; } = string.Empty;
        public string NumeroLote { get; set; } = string.Empty;
        public string OrigemRelativa { get; set; } = string.Empty;
        public string ProtocoloOrigemRelativa { get; set; } = string.Empty;
    }

    /// <summary>
    /// The lists start empty, so callers can iterate them without null checks; LimiteAtingido and
    /// BloqueioSeguranca are separate flags, and MotivosBloqueioSeguranca holds the reasons for a
    /// block.
    /// </summary>
    public class RecuperacaoProtocoloResultadoDto
    {
        public List<RecuperacaoProtocoloCandidatoDto> Candidatos { get; set; } = [];
        public List<string> ChavesConflitantes { get; set; } = [];
        public int ArquivosInspecionados { get; set; }
        public bool LimiteAtingido { get; set; }
        public bool BloqueioSeguranca { get; set; }
        public List<string> MotivosBloqueioSeguranca { get; set; } = [];
    }
    /// <summary>
    /// The cancellation, inutilization and correction letter queries in the client interface all
    /// return lists of this type, so it carries fields for each of them, such as IDInutilizacao,
    /// IDCartaCorrecao and SequenciaEvento.
    /// </summary>
    public class NFeCacheDto
    {
        public int EmpresaID { get; set; }
        public long NotaFiscalID { get; set; }
        public string? Chave { get; set; }
        public int TipoAmbiente { get; set; }
        public string? EmitenteUF { get; set; }
        public string? EmitenteCNPJ { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
        public int NumeroFinal { get; set; }
        public string? Motivo { get; set; }
        public string? NumeroProtocolo { get; set; }
        public int Modelo { get; set; }
        public int NumeroNF { get; set; }
        public long IDInutilizacao { get; set; }
        public long IDCartaCorrecao { get; set; }
        public int SequenciaEvento  { get; set; }
        public string? DestinatarioNome { get; set; }
        public string? DestinatarioCNPJCPF { get; set; }
        public string? DestinatarioEmail { get; set; }

        // Campos da tentativa de envio ativa. São dados de coordenação,
        // não o corpo clássico da NF-e ou da NFC-e.
        public long TentativaEnvioID { get; set; }
        /// <summary>
        /// Kept apart from the row's own Chave, so the note key and the active attempt key can hold
        /// different values.
        /// </summary>
        public string? TentativaEnvioChave { get; set; }
        public string? TentativaEnvioDigestValue { get; set; }
        public string? TentativaEnvioArquivoXml { get; set; }
        public string? TentativaEnvioCaminhoXmlRelativo { get; set; }
        /// <summary>
        /// Not nullable, unlike the strings around it; when no value is supplied it stays
        /// DateTime.MinValue, just as TentativaEnvioID stays 0.
        /// </summary>
        public DateTime TentativaEnvioDataCriacao { get; set; }
        public string? TentativaEnvioStatus { get; set; }
    }

    /// <summary>
    /// Serves the same role for NFCom, without the inutilization and correction fields, and adds an
    /// EnvioID that is kept separate from TentativaEnvioID.
    /// </summary>
    public class NFComCacheDto
    {
        public int EmpresaID { get; set; }
        public long NotaFiscalID { get; set; }
        public string? Chave { get; set; }
        public int TipoAmbiente { get; set; }
        public string? EmitenteUF { get; set; }
        public string? EmitenteCNPJ { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        public int Modelo { get; set; }
        public string? Motivo { get; set; }
        public string? NumeroProtocolo { get; set; }
        public string? DestinatarioNome { get; set; }
        public string? DestinatarioCNPJCPF { get; set; }
        public string? DestinatarioEmail { get; set; }

        public long EnvioID { get; set; }
        public long TentativaEnvioID { get; set; }
        public string? TentativaEnvioChave { get; set; }
        public string? TentativaEnvioDigestValue { get; set; }
        public string? TentativaEnvioArquivoXml { get; set; }
        public string? TentativaEnvioCaminhoXmlRelativo { get; set; }
        public DateTime TentativaEnvioDataCriacao { get; set; }
        public string? TentativaEnvioStatus { get; set; }
    }
}
