/*
 * Decides whether a fiscal send attempt that was already transmitted may be transmitted again, and
 * replays pending authorization finalizations. For NF-e/NFC-e and NFCom, the attempt's key is
 * queried at SEFAZ. An authorized protocol is validated and finalized locally, and a rejection is
 * recorded. Only a 217 status after the resend window returns true. Pending finalizations are
 * merged from _autorizacaoPendenteStore and _autorizacoesPendentesEmMemoria, have their processed
 * XML rebuilt, and are sent through _apiClient, with failures reported back so the pendency can be
 * closed. Remote calls block on their tasks with GetAwaiter().GetResult().
 */
using Emissor.Infrastructure;
using SyncNFe;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using SyriVia.Services.Invoices;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Text.Json;
using Velopack;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        #region Métodos de Processamento XML e Transmissão

        /// <summary>
        /// Garante que o sistema reconsulte a chave antes de reutilizar uma tentativa fiscal já transmitida.
        /// Se a consulta confirmar autorização, valida a chave e finaliza localmente antes de qualquer reenvio.
        /// </summary>
        private bool PodeTransmitirTentativaNFeExistente(Lote lote, ContextoEnvioFiscal contexto, IEnvioFiscalAdapter adapter, NFe nota)
        {
            // The document label comes from the model number and is used only in log and error
            // texts.
            var documento = DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo);
            // Every path returns false except the one where the key is still not found after the
            // resend window, and that includes a successful local finalization. Any exception is
            // logged and also yields false, so the attempt is kept without being resent.
            try
            {
                // The stored key of the canonical attempt is normalized once, and the same value
                // is used for the query and for protocol extraction.
                var chave = EnvioFiscalCoordinator.NormalizarChave(contexto.Tentativa.Chave);
                // The asynchronous consultation is awaited synchronously; its raw XML response
                // string is parsed below.
                var consulta = Lote.ConsultarNFe(
                    chave,
                    nota.InfoNfe.Identificacao.Ambiente,
                    lote.Versao,
                    lote.UF,
                    lote.Certificate,
                    nota.InfoNfe.Identificacao.Forma_emissao)
                    .GetAwaiter()
                    .GetResult();

                // An empty response cannot tell authorized from unknown, so the active attempt is
                // left untouched.
                if (string.IsNullOrWhiteSpace(consulta))
                {
                    setLog($"Consulta da tentativa {documento} transmitida retornou vazia. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.");
                    return false;
                }

                // LoadXml throws on malformed text, which ends in the catch below as an
                // inconclusive query.
                var documentoXml = new XmlDocument { PreserveWhitespace = false };
                documentoXml.LoadXml(consulta);
                // The protocol for this key is read from the consultation response; it may lack
                // InfProt when the response carries no protocol.
                Protocolo protocoloRecuperado = NFeSerializer.GetProtocoloDeConsultaNFe(chave, documentoXml);

                // Status 100 or 150 with InfProt counts as authorized, so the note is closed
                // locally instead of being resent.
                if (EhProtocoloAutorizado(protocoloRecuperado))
                {
                    // The recovered protocol is checked against the note before it is accepted;
                    // the validation also supplies the processed XML used for finalization.
                    var validacaoRecuperacao = ValidarDuplicidadeNFe(nota, protocoloRecuperado, lote);
                    if (!validacaoRecuperacao.Aprovado)
                    {
                        // An empty string is passed as the original return, since only the query
                        // response is at hand on this path.
                        var historicoRejeicao = CriarHistoricoFalhaDuplicidadeNFe(
                            nota,
                            protocoloRecuperado,
                            validacaoRecuperacao?.Motivo,
                            string.Empty);
                        // Auto-acceptance is ended with the history text and the recovered status,
                        // tied to the attempt ID.
                        EncerrarAutoaceiteNFeComErro(nota, historicoRejeicao, protocoloRecuperado?.Status_Protocolo, contexto.Tentativa.ID);
                        return false;
                    }

                    // The context is re-read from _contextosNFe, overwriting the parameter. On a
                    // miss contexto becomes null, so the error below is filed with attempt ID 0.
                    if (!_contextosNFe.TryGetValue(lote, out contexto))
                    {
                        EncerrarAutoaceiteNFeComErro(
                            nota,
                            $"Autoaceite não concluído: a tentativa canônica da {documento} desapareceu durante a recuperação.",
                            protocoloRecuperado?.Status_Protocolo,
                            contexto?.Tentativa?.ID ?? 0);
                        return false;
                    }

                    // Finalization takes the refreshed context, the current local time, the batch
                    // version and the processed XML returned by validation.
                    var retornoFinalizacao = FinalizarAutorizacaoNFeConfirmada(
                        nota,
                        protocoloRecuperado,
                        contexto,
                        DateTime.Now,
                        lote.Versao,
                        true,
                        validacaoRecuperacao.XmlProcessado);

                    // The success line, including the e-mail status, is logged only when
                    // finalization returned a result.
                    if (retornoFinalizacao != null)
                    {
                        setLog(MensagemSucessoEnvioFiscal.Criar(
                            nota.InfoNfe.Identificacao.Modelo,
                            nota.InfoNfe.Identificacao.Numero,
                            nota.InfoNfe.Identificacao.Serie,
                            retornoFinalizacao.EmailStatus));
                    }

                    // The note is now authorized, so the caller must not transmit it again.
                    return false;
                }

                // A protocol with InfProt and a positive status other than 100/150 is treated as a
                // rejection of this key and recorded against the attempt.
                if (protocoloRecuperado?.InfProt != null && protocoloRecuperado.Status_Protocolo > 0)
                {
                    var retornoSEFAZRejeitado = $"{protocoloRecuperado.Status_Protocolo} - {protocoloRecuperado.Motivo_Protocolo}";
                    RegistrarFalhaTransmissaoNFe(nota.NotaFiscalID, contexto, retornoSEFAZRejeitado);
                    setLog($"{documento} rejeitada na consulta por chave. NotaFiscalID: {nota.NotaFiscalID}. Motivo: {retornoSEFAZRejeitado}");
                    return false;
                }

                // Without a usable protocol, the consultation's own cStat decides; 0 means the
                // element was missing or not numeric.
                var statusConsulta = ExtrairStatusConsulta(documentoXml, "retConsSitNFe");
                // Anything other than 217 is inconclusive, so the attempt stays active and is not
                // resent.
                if (statusConsulta != 217)
                {
                    setLog($"Consulta da tentativa {documento} transmitida ficou inconclusiva. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}. Status: {statusConsulta}.");
                    return false;
                }

                // Even when the key is not found, a resend waits until
                // JanelaSeguraDeReenvioCumprida accepts the attempt's timing.
                if (!JanelaSeguraDeReenvioCumprida(contexto))
                {
                    setLog($"{documento} ainda não localizada na SEFAZ (217), dentro da janela segura de 15 minutos. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.");
                    return false;
                }

                // Only here is transmission allowed, reusing the canonical XML and batch number of
                // the existing attempt.
                setLog($"{documento} não localizada na SEFAZ após a janela segura (217). O mesmo XML e lote canônicos serão reutilizados. NotaFiscalID: {nota.NotaFiscalID}. Lote: {contexto.Tentativa.NumeroLote}.");
                return true;
            }
            catch (Exception erro)
            {
                setLog($"Falha ao consultar tentativa {documento} já transmitida. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}. Erro: {erro.Message}");
                return false;
            }
        }

        /// <summary>
        /// NFCom counterpart of PodeTransmitirTentativaNFeExistente, with extra handling for
        /// consultation statuses 600 and 204. It likewise returns true only for 217 after the
        /// resend window.
        /// </summary>
        private bool PodeTransmitirTentativaNFComExistente(LoteNFCom lote, ContextoEnvioFiscal contexto, IEnvioFiscalAdapter adapter, NFCom nota)
        {
            try
            {
                var chave = EnvioFiscalCoordinator.NormalizarChave(contexto.Tentativa.Chave);
                // ConsultarNFComPorChaveAsync is awaited synchronously; unlike the NF-e query, it
                // takes no emission form.
                var consulta = ConsultarNFComPorChaveAsync(
                        chave,
                        nota.InfoNfcom.Identificacao.Ambiente,
                        lote.Versao,
                        lote.UF,
                        lote.Certificate)
                    .GetAwaiter()
                    .GetResult();

                if (string.IsNullOrWhiteSpace(consulta))
                {
                    setLog($"Consulta da tentativa NFCom 62 transmitida retornou vazia. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.");
                    return false;
                }

                var documentoXml = new XmlDocument { PreserveWhitespace = false };
                documentoXml.LoadXml(consulta);
                // ExtrairProtocoloNFCom first tries the serializer for this key, then falls back
                // to any infProt node.
                NFComProtocolo protocoloRecuperado = ExtrairProtocoloNFCom(documentoXml, chave);
                // Status 600 and its xMotivo are captured from the first response, because
                // documentoXml may be reloaded below with a second query.
                var duplicidade600 = ExtrairStatusConsulta(documentoXml, "retConsSitNFCom") == 600;
                var motivoDuplicidade = ExtrairMotivoConsulta(documentoXml, "retConsSitNFCom");

                // When the first query is not authorized but reports 600, the message may name
                // another key, and that key is queried instead. Example: an xMotivo containing
                // "chNFCom: " followed by 44 digits yields those digits.
                if (!EhProtocoloAutorizado(protocoloRecuperado) && duplicidade600)
                {
                    var chaveSefaz = ExtrairChaveNFComDaMensagem(motivoDuplicidade);
                    // An unmatched message gives an empty string, so the second query is skipped.
                    if (chaveSefaz.Length == 44)
                    {
                        var consultaSefaz = ConsultarNFComPorChaveAsync(
                                chaveSefaz,
                                nota.InfoNfcom.Identificacao.Ambiente,
                                lote.Versao,
                                lote.UF,
                                lote.Certificate)
                            .GetAwaiter()
                            .GetResult();

                        // Only a non-empty second response replaces the document and the protocol;
                        // otherwise the first protocol is kept.
                        if (!string.IsNullOrWhiteSpace(consultaSefaz))
                        {
                            documentoXml.LoadXml(consultaSefaz);
                            protocoloRecuperado = ExtrairProtocoloNFCom(documentoXml, chaveSefaz);
                        }
                    }

                    // If the note is still not authorized after the 600 handling, the duplicate is
                    // concluded from local history without a protocol and nothing is resent.
                    if (!EhProtocoloAutorizado(protocoloRecuperado))
                    {
                        ConcluirDuplicidadeNFCom600PeloHistoricoSemProtocolo(nota, lote, motivoDuplicidade, contexto.Tentativa.ID);
                        return false;
                    }
                }

                if (EhProtocoloAutorizado(protocoloRecuperado))
                {
                    var validacaoRecuperacao = ValidarDuplicidadeNFCom(nota, protocoloRecuperado, lote);
                    if (!validacaoRecuperacao.Aprovado)
                    {
                        var historicoRejeicao = CriarHistoricoFalhaDuplicidadeNFCom(
                            nota,
                            protocoloRecuperado,
                            validacaoRecuperacao?.Motivo,
                            string.Empty);
                        EncerrarAutoaceiteNFComComErro(nota, historicoRejeicao, protocoloRecuperado?.Status_Protocolo, contexto.Tentativa.ID);
                        return false;
                    }

                    // As in the NF-e path, a miss sets contexto to null and the error carries
                    // attempt ID 0.
                    if (!_contextosNFCom.TryGetValue(lote, out contexto))
                    {
                        EncerrarAutoaceiteNFComComErro(
                            nota,
                            "Autoaceite não concluído: a tentativa canônica da NFCom 62 desapareceu durante a recuperação.",
                            protocoloRecuperado?.Status_Protocolo,
                            contexto?.Tentativa?.ID ?? 0);
                        return false;
                    }

                    var retornoFinalizacao = FinalizarAutorizacaoNFComConfirmada(
                        nota,
                        protocoloRecuperado,
                        contexto,
                        DateTime.Now,
                        lote.Versao,
                        true,
                        validacaoRecuperacao.XmlProcessado);

                    if (retornoFinalizacao != null)
                    {
                        // The model is passed as 62 because this path handles only NFCom.
                        setLog(MensagemSucessoEnvioFiscal.Criar(
                            62,
                            nota.InfoNfcom.Identificacao.Numero,
                            nota.InfoNfcom.Identificacao.Serie,
                            retornoFinalizacao.EmailStatus));
                    }

                    return false;
                }

                if (protocoloRecuperado?.InfProt != null && protocoloRecuperado.Status_Protocolo > 0)
                {
                    var retornoSEFAZRejeitado = $"{protocoloRecuperado.Status_Protocolo} - {protocoloRecuperado.Motivo_Protocolo}";
                    RegistrarFalhaTransmissaoNFCom(nota.NotaFiscalID, contexto, retornoSEFAZRejeitado);
                    setLog($"NFCom 62 rejeitada na consulta por chave. NotaFiscalID: {nota.NotaFiscalID}. Motivo: {retornoSEFAZRejeitado}");
                    return false;
                }

                // Status and xMotivo are read from the current document, which on this path is
                // still the first response, since every reload above returns before reaching here.
                var statusConsulta = ExtrairStatusConsulta(documentoXml, "retConsSitNFCom");
                var motivoConsulta = ExtrairMotivoConsulta(documentoXml, "retConsSitNFCom");
                // Status 204 is reconciled from local history.
                // RecuperarDuplicidadeNFComPeloHistorico supplies the context, protocol and
                // validation used to finalize.
                if (statusConsulta == 204)
                {
                    try
                    {
                        // Any exception from reconciliation or finalization falls to the inner
                        // catch, so the outer catch does not see it.
                        var contextoRecuperacao = RecuperarDuplicidadeNFComPeloHistorico(
                            nota,
                            lote,
                            motivoConsulta,
                            out var protocoloConfirmado,
                            out var validacaoConfirmada);
                        var retornoFinalizacao = FinalizarAutorizacaoNFComConfirmada(
                            nota,
                            protocoloConfirmado,
                            contextoRecuperacao,
                            DateTime.Now,
                            lote.Versao,
                            true,
                            validacaoConfirmada.XmlProcessado);

                        if (retornoFinalizacao != null)
                        {
                            setLog(MensagemSucessoEnvioFiscal.Criar(
                                62,
                                nota.InfoNfcom.Identificacao.Numero,
                                nota.InfoNfcom.Identificacao.Serie,
                                retornoFinalizacao.EmailStatus));
                        }
                    }
                    catch (Exception erroReconciliacao)
                    {
                        // The failure is recorded both as a technical diagnostic, wrapping the
                        // original exception as inner, and as the auto-acceptance error with
                        // status 204.
                        var mensagemPendencia = $"Duplicidade NFCom 204 pendente de reconciliação automática: {erroReconciliacao.Message}";
                        RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, new InvalidOperationException(mensagemPendencia, erroReconciliacao));
                        EncerrarAutoaceiteNFComComErro(nota, mensagemPendencia, 204, contexto.Tentativa.ID);
                    }

                    // Whether or not reconciliation succeeded, a 204 response never leads to a
                    // resend.
                    return false;
                }

                // Any status other than 217 leaves the attempt active.
                if (statusConsulta != 217 || duplicidade600)
                {
                    setLog($"Consulta da tentativa NFCom 62 transmitida ficou inconclusiva. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}. Status: {statusConsulta}.");
                    return false;
                }

                // This is the same resend-window check as in the NF-e path.
                if (!JanelaSeguraDeReenvioCumprida(contexto))
                {
                    setLog($"NFCom 62 ainda não localizada na SEFAZ (217), dentro da janela segura de 15 minutos. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.");
                    return false;
                }

                setLog($"NFCom 62 não localizada na SEFAZ após a janela segura (217). O mesmo XML e lote canônicos serão reutilizados. NotaFiscalID: {nota.NotaFiscalID}. Lote: {contexto.Tentativa.NumeroLote}.");
                return true;
            }
            catch (Exception erro)
            {
                setLog($"Falha ao consultar tentativa NFCom 62 já transmitida. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}. Erro: {erro.Message}");
                return false;
            }
        }

        /// <summary>
        /// Authorization requires an InfProt node and status 100 or 150; a null protocol is not
        /// authorized.
        /// </summary>
        private static bool EhProtocoloAutorizado(Protocolo protocolo) =>
            protocolo?.InfProt != null && (protocolo.Status_Protocolo == 100 || protocolo.Status_Protocolo == 150);

        /// <summary>
        /// The NFCom protocol type follows the same rule.
        /// </summary>
        private static bool EhProtocoloAutorizado(NFComProtocolo protocolo) =>
            protocolo?.InfProt != null && (protocolo.Status_Protocolo == 100 || protocolo.Status_Protocolo == 150);

        /// <summary>
        /// Returns null when the document or every infProt node is missing. The serializer is used
        /// only for a normalized key of 44 characters. Otherwise, or when the serializer finds no
        /// InfProt, the first protNFCom/infProt node is used, then any infProt in the document,
        /// wrapped with the nfcom namespace.
        /// </summary>
        private static NFComProtocolo ExtrairProtocoloNFCom(XmlDocument document, string chave)
        {
            if (document?.DocumentElement == null)
            {
                return null;
            }

            var chaveNormalizada = EnvioFiscalCoordinator.NormalizarChave(chave);
            NFComProtocolo protocolo = chaveNormalizada.Length == 44
                ? NFComSerializer.GetProtocoloDeConsultaNFCom(chaveNormalizada, document)
                : null;

            if (protocolo?.InfProt != null)
            {
                return protocolo;
            }

            // local-name() matching ignores namespaces, so the lookup works whatever prefix the
            // response uses.
            var infProt = document.SelectSingleNode("//*[local-name()='protNFCom']/*[local-name()='infProt']")
                ?? document.SelectSingleNode("//*[local-name()='infProt']");
            if (infProt == null)
            {
                return null;
            }

            // The manager registers the nfcom prefix for the NFCom namespace and is handed to
            // NFComProtocolo together with the node.
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");
            return new NFComProtocolo(infProt, ns);
        }

        /// <summary>
        /// Reads the cStat element directly under the named return element, ignoring namespaces.
        /// Example: &lt;retConsSitNFCom&gt;&lt;cStat&gt;217&lt;/cStat&gt; gives 217. A missing
        /// node, a null document or non-numeric text gives 0.
        /// </summary>
        private static int ExtrairStatusConsulta(XmlDocument document, string nomeRetorno)
        {
            return int.TryParse(
                document?.SelectSingleNode($"//*[local-name()='{nomeRetorno}']/*[local-name()='cStat']")?.InnerText,
                out var status)
                    ? status
                    : 0;
        }

        /// <summary>
        /// The same lookup is done for xMotivo. Missing text becomes an empty string, so callers
        /// can pass it to the regex and the history without null checks.
        /// </summary>
        private static string ExtrairMotivoConsulta(XmlDocument document, string nomeRetorno)
        {
            return document?.SelectSingleNode($"//*[local-name()='{nomeRetorno}']/*[local-name()='xMotivo']")?.InnerText
                   ?? string.Empty;
        }

        /// <summary>
        /// Finds the label chNFCom in any case, with optional spaces around the colon, then takes
        /// the next 44 digits. Example: "chNFCom : " followed by 44 digits yields those digits. No
        /// match yields an empty string.
        /// </summary>
        private static string ExtrairChaveNFComDaMensagem(string mensagem)
        {
            var match = Regex.Match(
                mensagem ?? string.Empty,
                @"chNFCom\s*:\s*(?<chave>[0-9]{44})",
                RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["chave"].Value : string.Empty;
        }

        /// <summary>
        /// Monta o histórico de falha da recuperação de duplicidade da NF-e ou NFC-e.
        /// </summary>
        private static string CriarHistoricoFalhaDuplicidadeNFe(
            NFe nota,
            Protocolo protocolo,
            string motivoValidacao,
            string retornoOriginal)
        {
            // A missing model defaults to 55. Only 65 is labeled "NFC-e 65"; every other value is
            // labeled "NF-e 55".
            var modelo = nota?.InfoNfe?.Identificacao?.Modelo ?? 55;
            return FiscalDuplicateRecoveryHistoryFormatter.CreateFailure(new FiscalDuplicateRecoveryHistoryData
            {
                Documento = modelo == 65 ? "NFC-e 65" : "NF-e 55",
                Numero = nota?.InfoNfe?.Identificacao?.Numero,
                Serie = nota?.InfoNfe?.Identificacao?.Serie,
                MotivoValidacao = motivoValidacao,
                RetornoOriginal = retornoOriginal,
                Chave = protocolo?.Chave,
                NumeroProtocolo = protocolo?.Numero_Protocolo,
                StatusProtocolo = protocolo?.Status_Protocolo,
                MotivoProtocolo = protocolo?.Motivo_Protocolo,
                DataAutorizacao = protocolo?.Data_Autorizada,
            });
        }

        /// <summary>
        /// Monta o histórico de falha da recuperação de duplicidade da NFCom.
        /// </summary>
        private static string CriarHistoricoFalhaDuplicidadeNFCom(
            NFCom nota,
            NFComProtocolo protocolo,
            string motivoValidacao,
            string retornoOriginal)
        {
            // The document label is fixed, and every protocol field is null when protocolo is
            // null.
            return FiscalDuplicateRecoveryHistoryFormatter.CreateFailure(new FiscalDuplicateRecoveryHistoryData
            {
                Documento = "NFCom 62",
                Numero = nota?.InfoNfcom?.Identificacao?.Numero,
                Serie = nota?.InfoNfcom?.Identificacao?.Serie,
                MotivoValidacao = motivoValidacao,
                RetornoOriginal = retornoOriginal,
                Chave = protocolo?.Chave,
                NumeroProtocolo = protocolo?.Numero_Protocolo,
                StatusProtocolo = protocolo?.Status_Protocolo,
                MotivoProtocolo = protocolo?.Motivo_Protocolo,
                DataAutorizacao = protocolo?.Data_Autorizada,
            });
        }

        /// <summary>
        /// Replays one pending finalization for the given type and note. It returns false only when
        /// the pendency exists neither in memory nor in the store. Every other outcome returns true
        /// after handling, including failures.
        /// </summary>
        private bool TentarConcluirAutorizacaoPendente(string tipo, long notaFiscalID, ISet<string> autorizacoesReprocessadasNoCiclo)
        {
            var identificador = ObterIdentificadorPendencia(tipo, notaFiscalID);
            // An identifier already handled in this cycle is skipped, so the same pendency is not
            // replayed twice in one pass.
            if (autorizacoesReprocessadasNoCiclo.Contains(identificador))
            {
                return true;
            }

            // An entry found in memory without a recorded state is treated as Finalizacao.
            var estado = AutorizacaoPendenteEstado.Finalizacao;
            if (!_autorizacoesPendentesEmMemoria.TryGetValue(identificador, out var request))
            {
                // A pendency loaded from the store is cached in memory together with its state, so
                // later cycles read it from memory.
                if (!_autorizacaoPendenteStore.TryCarregar(tipo, notaFiscalID, out request, out estado))
                {
                    return false;
                }

                _autorizacoesPendentesEmMemoria[identificador] = request;
                _estadosAutorizacoesPendentes[identificador] = estado;
            }
            else if (!_estadosAutorizacoesPendentes.TryGetValue(identificador, out estado))
            {
                estado = AutorizacaoPendenteEstado.Finalizacao;
            }

            // The identifier is marked before any work is done, so a failure below is not retried
            // in the same cycle.
            autorizacoesReprocessadasNoCiclo.Add(identificador);

            // A pendency left in PrepararReenvio is turned back into a normal finalization.
            // Duplicate recovery is cleared, and the Finalizacao state is saved to both the store
            // and memory.
            if (estado == AutorizacaoPendenteEstado.PrepararReenvio)
            {
                request.RecuperacaoDuplicidade = false;
                _autorizacaoPendenteStore.Salvar(tipo, request, AutorizacaoPendenteEstado.Finalizacao);
                _estadosAutorizacoesPendentes[identificador] = AutorizacaoPendenteEstado.Finalizacao;
            }

            // Without a valid fiscal identification, only a diagnostic is recorded and the
            // pendency stays as it is.
            if (!AutorizacaoReplayMensagem.TryObterIdentificacao(request, out var identificacaoFiscal))
            {
                RegistrarDiagnosticoTecnicoRecuperacao(
                    tipo,
                    request?.NotaFiscalID ?? notaFiscalID,
                    new InvalidDataException(AutorizacaoReplayMensagem.CriarIdentificacaoInvalida(tipo)));
                return true;
            }

            // Folders are ensured and the processed XML is rebuilt before any web service call. A
            // failure here is reported as a finalization failure under the step name "reconstrucao
            // do XML processado".
            try
            {
                GarantirPastasDoModelo(tipo);
                PrepararXmlProcessadoDaPendencia(tipo, request);
            }
            catch (Exception falhaMaterializacao)
            {
                // The type comparison ignores case, and any type other than NFCom is handled as
                // NF-e here.
                if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase))
                {
                    var retornoFalhaFinalizacao = TentarRegistrarFalhaFinalizacaoNFCom(
                        request,
                        falhaMaterializacao,
                        "reconstrucao do XML processado");

                    // If the failure was registered and the pendency could be closed, the closing
                    // result is logged as a success when present.
                    if (TentarEncerrarPendenciaAposRegistroFalha(
                            tipo,
                            request,
                            retornoFalhaFinalizacao,
                            out var retornoEncerramentoNFCom))
                    {
                        if (retornoEncerramentoNFCom != null)
                        {
                            setLog(AutorizacaoReplayMensagem.CriarSucesso(tipo, identificacaoFiscal, retornoEncerramentoNFCom));
                        }

                        return true;
                    }
                }
                else
                {
                    var retornoFalhaFinalizacao = TentarRegistrarFalhaFinalizacaoNFe(
                        request,
                        falhaMaterializacao,
                        "reconstrucao do XML processado");

                    if (TentarEncerrarPendenciaAposRegistroFalha(
                            tipo,
                            request,
                            retornoFalhaFinalizacao,
                            out var retornoEncerramentoNFe))
                    {
                        if (retornoEncerramentoNFe != null)
                        {
                            setLog(AutorizacaoReplayMensagem.CriarSucesso(tipo, identificacaoFiscal, retornoEncerramentoNFe));
                        }

                        return true;
                    }
                }

                // Whether or not closing succeeded, the finalization call below is skipped for
                // this pendency in this cycle.
                return true;
            }

            try
            {
                // Key is emptied for the store write, which also persists the processed XML
                // rebuilt above. Key is then regenerated with CriarKeyEmpresa for the web service
                // call.
                request.Key = string.Empty;
                _autorizacaoPendenteStore.Salvar(tipo, request);
                request.Key = CriarKeyEmpresa();
                // NFCom goes to its own endpoint; every other type uses the NF-e finalization.
                var retornoFinalizacao = string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase)
                    ? _apiClient.FinalizarAutorizacaoNFComAsync(request).GetAwaiter().GetResult()
                    : _apiClient.FinalizarAutorizacaoNFeAsync(request).GetAwaiter().GetResult();

                // The web service result is validated before the local pendency is updated; a
                // throw here takes the failure path below.
                ValidarResultadoFinalizacao(request, retornoFinalizacao, tipo);

                AtualizarPendenciaLocalAposFinalizacao(tipo, request, retornoFinalizacao);
                setLog(AutorizacaoReplayMensagem.CriarSucesso(tipo, identificacaoFiscal, retornoFinalizacao));
            }
            catch (Exception erro)
            {
                // On a replay failure, NFCom and NFe each register the failure and try to close
                // the pendency; a type matching neither is left as it is.
                if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase))
                {
                    var retornoFalhaFinalizacao = TentarRegistrarFalhaFinalizacaoNFCom(request, erro, "replay da finalizacao");
                    if (TentarEncerrarPendenciaAposRegistroFalha(
                            tipo,
                            request,
                            retornoFalhaFinalizacao,
                            out var retornoEncerramentoNFCom))
                    {
                        if (retornoEncerramentoNFCom != null)
                        {
                            setLog(AutorizacaoReplayMensagem.CriarSucesso(tipo, identificacaoFiscal, retornoEncerramentoNFCom));
                        }

                        return true;
                    }

                    return true;
                }

                if (string.Equals(tipo, "NFe", StringComparison.OrdinalIgnoreCase))
                {
                    var retornoFalhaFinalizacao = TentarRegistrarFalhaFinalizacaoNFe(request, erro, "replay da finalizacao");
                    if (TentarEncerrarPendenciaAposRegistroFalha(
                            tipo,
                            request,
                            retornoFalhaFinalizacao,
                            out var retornoEncerramentoNFe))
                    {
                        if (retornoEncerramentoNFe != null)
                        {
                            setLog(AutorizacaoReplayMensagem.CriarSucesso(tipo, identificacaoFiscal, retornoEncerramentoNFe));
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves an NFCom pendency to resend preparation. It returns false only after the web
        /// service accepted the preparation and the pendency was removed from the store, both
        /// memory maps and the cycle set. Invalid input or any failure returns true and keeps the
        /// pendency.
        /// </summary>
        private bool TentarPrepararReenvioNFCom(
            AutorizacaoFinalizarRequest request,
            string identificador,
            ISet<string> autorizacoesReprocessadasNoCiclo = null)
        {
            // Both IDs must be positive; a null request is logged with note ID 0.
            if (request == null || request.NotaFiscalID <= 0 || request.TentativaEnvioID <= 0)
            {
                RegistrarDiagnosticoTecnicoRecuperacao(
                    "NFCom 62",
                    request?.NotaFiscalID ?? 0L,
                    new InvalidDataException("A pendência NFCom não possui identificação válida para preparar o reenvio."));
                return true;
            }

            try
            {
                // The PrepararReenvio state is stored before the web service call. If the call
                // does not complete, a later TentarConcluirAutorizacaoPendente finds this state
                // and turns it back into Finalizacao.
                request.Key = string.Empty;
                _autorizacaoPendenteStore.Salvar("NFCom", request, AutorizacaoPendenteEstado.PrepararReenvio);
                _estadosAutorizacoesPendentes[identificador] = AutorizacaoPendenteEstado.PrepararReenvio;
            }
            catch (Exception erroEstado)
            {
                RegistrarErroTecnicoFinalizacaoNFCom(
                    request,
                    erroEstado,
                    "persistencia do estado de preparacao do reenvio");
                return true;
            }

            try
            {
                // A fresh company key is set on the request after the store write and is copied
                // into the preparation request.
                request.Key = CriarKeyEmpresa();
                _apiClient.PrepararReenvioNFComAsync(new NFComPrepararReenvioRequest
                {
                    Key = request.Key,
                    TentativaEnvioID = request.TentativaEnvioID,
                    NotaFiscalID = request.NotaFiscalID,
                    NumeroLote = request.NumeroLote,
                    Chave = request.Chave,
                    NumeroProtocolo = request.NumeroProtocolo,
                    StatusProtocolo = request.StatusProtocolo,
                }).GetAwaiter().GetResult();
                // Removing the identifier from the cycle set means a later Contains check in this
                // cycle no longer skips it.
                _autorizacaoPendenteStore.Remover("NFCom", request.NotaFiscalID);
                _autorizacoesPendentesEmMemoria.TryRemove(identificador, out _);
                _estadosAutorizacoesPendentes.TryRemove(identificador, out _);
                autorizacoesReprocessadasNoCiclo?.Remove(identificador);
                return false;
            }
            catch (Exception erro)
            {
                RegistrarErroTecnicoFinalizacaoNFCom(request, erro, "preparacao do reenvio no WebService");
                return true;
            }
        }

        /// <summary>
        /// Builds one list of pendencies from the store and from memory, then replays each once in
        /// a stable order.
        /// </summary>
        private void ReprocessarAutorizacoesPendentes(ISet<string> autorizacoesReprocessadasNoCiclo)
        {
            // A set of (type, note ID) tuples collapses entries that exist both in the store and
            // in memory.
            var pendencias = new HashSet<(string Tipo, long NotaFiscalID)>();

            foreach (var pendencia in _autorizacaoPendenteStore.Listar())
            {
                pendencias.Add(pendencia);
            }

            foreach (var autorizacao in _autorizacoesPendentesEmMemoria)
            {
                // Memory keys are expected to start with the type before the first colon. A key
                // without a type, or with a note ID not above zero, is skipped.
                var separador = autorizacao.Key.IndexOf(':');
                if (separador <= 0 || autorizacao.Value?.NotaFiscalID <= 0)
                {
                    continue;
                }

                var tipoNormalizado = autorizacao.Key.Substring(0, separador);
                // The type is rewritten in its exact casing so that "nfe" and "NFe" form the same
                // tuple, because tuple equality compares strings case-sensitively.
                if (string.Equals(tipoNormalizado, "NFe", StringComparison.OrdinalIgnoreCase))
                {
                    tipoNormalizado = "NFe";
                }
                else if (string.Equals(tipoNormalizado, "NFCom", StringComparison.OrdinalIgnoreCase))
                {
                    tipoNormalizado = "NFCom";
                }
                else
                {
                    continue;
                }

                pendencias.Add((tipoNormalizado, autorizacao.Value.NotaFiscalID));
            }

            // Pendencies are ordered by type ignoring case, then by note ID. "NFCom" sorts before
            // "NFe" because "c" precedes "e" after the shared "nf". Example: (NFe,5), (NFCom,9),
            // (NFe,2) run as NFCom 9, NFe 2, NFe 5.
            foreach (var pendencia in pendencias
                .OrderBy(item => item.Tipo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.NotaFiscalID))
            {
                // The boolean result is not used here; the cycle set records what was handled.
                TentarConcluirAutorizacaoPendente(pendencia.Tipo, pendencia.NotaFiscalID, autorizacoesReprocessadasNoCiclo);
            }
        }

        /// <summary>
        /// Ensures that request.XmlProcessado holds the processed form (nfeProc or nfcomProc).
        /// Already-processed XML is left unchanged. A bare NFe/NFCom document is combined with the
        /// stored protocol and replaced. Anything else throws InvalidDataException.
        /// </summary>
        private static void PrepararXmlProcessadoDaPendencia(string tipo, AutorizacaoFinalizarRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.XmlProcessado))
            {
                throw new InvalidDataException("A pendência não contém XML fiscal.");
            }

            var xmlDocumento = CarregarXmlLocalSeguro(request.XmlProcessado);
            var ehNFCom = string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase);
            var nomeProcessado = ehNFCom ? "nfcomProc" : "nfeProc";
            var nomeDocumento = ehNFCom ? "NFCom" : "NFe";
            var nomeInfo = ehNFCom ? "infNFCom" : "infNFe";
            var nomeProtocolo = ehNFCom ? "protNFCom" : "protNFe";
            var namespaceXml = ehNFCom ? "http://www.portalfiscal.inf.br/nfcom" : "http://www.portalfiscal.inf.br/nfe";

            // The root's local name and namespace must both match exactly, case-sensitive.
            if (string.Equals(xmlDocumento.DocumentElement?.LocalName, nomeProcessado, StringComparison.Ordinal) &&
                string.Equals(xmlDocumento.DocumentElement?.NamespaceURI, namespaceXml, StringComparison.Ordinal))
            {
                return;
            }

            if (!string.Equals(xmlDocumento.DocumentElement?.LocalName, nomeDocumento, StringComparison.Ordinal) ||
                !string.Equals(xmlDocumento.DocumentElement?.NamespaceURI, namespaceXml, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"O XML da pendência não é {nomeDocumento} nem {nomeProcessado}.");
            }

            if (string.IsNullOrWhiteSpace(request.ProtocoloAprovacao))
            {
                throw new InvalidDataException("A pendência bruta não contém o protocolo de autorização.");
            }

            // ProtocoloAprovacao is taken as the inner content of infProt and wrapped in an
            // infProt element in the document's namespace before parsing. Example: for NFCom the
            // wrapper uses the nfcom namespace.
            var protocoloDocumento = CarregarXmlLocalSeguro(
                $"<infProt xmlns=\"{namespaceXml}\">{request.ProtocoloAprovacao}</infProt>");

            // request.Versao is passed on to build the canonical processed XML.
            var xmlProcessado = MontarXmlProcessadoCanonico(
                xmlDocumento,
                protocoloDocumento.DocumentElement,
                nomeDocumento,
                nomeInfo,
                nomeProcessado,
                nomeProtocolo,
                namespaceXml,
                request.Versao);

            request.XmlProcessado = xmlProcessado.OuterXml;
        }

        /// <summary>
        /// Parses XML text with DOCTYPE declarations rejected, which makes the reader throw, and
        /// with no resolver for external resources. Input is limited to 20971520 characters (20 ×
        /// 1024 × 1024), and larger input throws.
        /// </summary>
        private static XmlDocument CarregarXmlLocalSeguro(string xml)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 20971520
            };

            var documento = new XmlDocument
            {
                PreserveWhitespace = false,
                XmlResolver = null,
            };

            // The readers can be disposed after Load because the XmlDocument keeps its own node
            // tree.
            using (var stringReader = new StringReader(xml))
            using (var xmlReader = XmlReader.Create(stringReader, settings))
            {
                documento.Load(xmlReader);
                return documento;
            }
        }

        /// <summary>
        /// Sends a finalization-failure record built from the pending request with a fresh company
        /// key. A blank reason is replaced by a default text, and the reason is passed to
        /// LimitarTexto with a limit of 4000.
        /// </summary>
        private AutorizacaoFalhaFinalizacaoDto RegistrarFalhaFinalizacaoNFe(
            AutorizacaoFinalizarRequest request,
            string motivoFalha)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return _apiClient.RegistrarFalhaFinalizacaoNFeAsync(new AutorizacaoFalhaFinalizacaoRequest
            {
                Key = CriarKeyEmpresa(),
                TentativaEnvioID = request.TentativaEnvioID,
                NotaFiscalID = request.NotaFiscalID,
                NumeroLote = request.NumeroLote,
                Chave = request.Chave,
                NumeroProtocolo = request.NumeroProtocolo,
                StatusProtocolo = request.StatusProtocolo,
                RecuperacaoDuplicidade = request.RecuperacaoDuplicidade,
                MotivoFalha = LimitarTexto(
                    string.IsNullOrWhiteSpace(motivoFalha)
                        ? "Falha ao persistir autorizacao confirmada na SEFAZ."
                        : motivoFalha,
                    4000),
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Logs the raw error first, then registers the failure using the client-facing message. It
        /// returns the web service result, or null when registration threw or confirmed neither
        /// AutorizacaoJaFinalizada nor FalhaRegistrada.
        /// </summary>
        private AutorizacaoFalhaFinalizacaoDto TentarRegistrarFalhaFinalizacaoNFe(
            AutorizacaoFinalizarRequest request,
            Exception falha,
            string etapa = "falha de finalizacao")
        {
            RegistrarErroBrutoFinalizacao(request, falha, "NFe", etapa);

            try
            {
                var retorno = RegistrarFalhaFinalizacaoNFe(
                    request,
                    MensagemFalhaFinalizacaoParaCliente("NFe"));

                // A result that reports neither an already finalized authorization nor a
                // registered failure is turned into an exception, so it goes through the same
                // catch.
                if (!retorno.AutorizacaoJaFinalizada && !retorno.FalhaRegistrada)
                {
                    throw new InvalidDataException(
                        "O WebService nao confirmou a liberacao da reserva da nota fiscal.");
                }

                return retorno;
            }
            catch (Exception erroFalha)
            {
                // The original failure and the registration error are kept together in an
                // AggregateException, and the step name gets a reconciliation suffix.
                RegistrarErroBrutoFinalizacao(
                    request,
                    new AggregateException(falha, erroFalha),
                    "NFe",
                    etapa + " | falha na reconciliacao");
                return null;
            }
        }
        #endregion
    }
}
