namespace SyncNFe;

/// <summary>
/// Number, series and model of a pending authorization, read from its key or its XML
/// (AutorizacaoReplayMensagem) to name the document in the replay messages.
/// </summary>
internal readonly record struct IdentificacaoFiscalReplay(int Numero, int Serie, int Modelo);
