/*
 * Declares the shared types for processing one fiscal document submission. These are small state
 * enums for updates, connection warnings, protocol evidence origin and pending authorization, plus
 * the contract a caller uses to read, register and mark submission attempts.
 */
using System.Collections.Generic;
using System.Xml;
using Emissor.Core.Models;

namespace SyncNFe
{
    internal enum EmissorUpdateState
    {
        Verificando,
        Baixando,
        Aplicando
    }

    internal enum AvisoConexaoFiscal
    {
        Nenhum,
        ConexaoLocal,
        ServicoServidor
    }

    // Controle único do envio em processamento.
    internal interface IEnvioFiscalAdapter
    {
        string Descricao { get; }
        long NotaFiscalID { get; }
        int TipoAmbiente { get; }
        int Modelo { get; }
        int Serie { get; }
        int NumeroNF { get; }
        string Cnpj { get; }
        string PrefixoArquivo { get; }
        string ChaveAtual { get; }

        /// <summary>
        /// The lookups that return a single attempt may yield null when nothing matches, while the
        /// historical list is read-only.
        /// </summary>
        TentativaEnvioDto? ConsultarAtiva();
        TentativaEnvioDto? ConsultarPorChave(string chave);
        IReadOnlyList<TentativaEnvioDto> ConsultarHistoricas();
        RecuperacaoProtocoloResultadoDto ConsultarEvidenciasPorProtocolo(string numeroProtocolo, string numeroLote);
        string ObterXmlAssinado(TentativaEnvioDto tentativa);

        /// <summary>
        /// Takes the lot number, the signed XML and both its file paths, and returns the stored
        /// attempt whose ID the marking methods below expect.
        /// </summary>
        TentativaEnvioDto Registrar(
            string numeroLote,
            XmlDocument xmlAssinado,
            string arquivoXml,
            string caminhoXmlRelativo);

        XmlDocument GerarXmlAssinado();
        string? ValidarXsd(XmlDocument document);
        void AplicarChaveCanonica(string chave);
        void MarcarTransmitida(long tentativaEnvioID, string numeroLote);
        /// <summary>
        /// The protocol status is optional and defaults to null when omitted.
        /// </summary>
        void MarcarErroManual(long tentativaEnvioID, string motivo, int? statusProtocolo = null);
    }

    internal enum OrigemEvidenciaProtocolo
    {
        Local,
        Servidor
    }

    internal enum AutorizacaoPendenteEstado
    {
        Finalizacao,
        PrepararReenvio
    }
}
