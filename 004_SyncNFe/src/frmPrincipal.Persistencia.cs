/*
 * Validates and deduplicates protocol-recovery evidence, closes NFCom duplicate rejections (204
 * and 600) from the sending history, writes local diagnostics for invalid fiscal XML, and pushes
 * errors, rejections, cancellations, voided number ranges and correction letters to the remote
 * API. Every API call is made synchronously by blocking on the async client, and most calls send
 * an encrypted, pipe-delimited Key string built from _EmpresaID plus call-specific fields.
 * Rejection persistence runs its steps in a fixed order and logs each failure without stopping, so
 * one failed step never hides the original rejection. DTO-to-cache mappers turn API responses into
 * the library cache types.
 */
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using static System.Net.WebRequestMethods;
using Emissor.Infrastructure.Services;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        /// <summary>
        /// Throws TentativaEnvioBloqueadaException when the search result says to stop, and returns
        /// normally otherwise; origemBusca is only inserted into the message text.
        /// </summary>
        private static void ValidarResultadoBuscaProtocolo(
            RecuperacaoProtocoloResultadoDto resultado,
            string origemBusca)
        {
            // Checked first, so when both flags are set the time/file limit message is the one
            // thrown.
            if (resultado.LimiteAtingido)
            {
                throw new TentativaEnvioBloqueadaException(
                    $"A busca por protocolo {origemBusca} atingiu o limite seguro de tempo ou arquivos.");
            }

            if (resultado.BloqueioSeguranca)
            {
                // A null reason list counts as empty; blank reasons are dropped and exact
                // duplicates merged, e.g. ["x", "x", " "] becomes "x". If nothing is left, the
                // message ends with a bare period.
                var motivos = string.Join("; ", (resultado.MotivosBloqueioSeguranca ?? new List<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.Ordinal));

                throw new TentativaEnvioBloqueadaException(
                    $"A busca por protocolo {origemBusca} foi bloqueada por segurança" +
                    (motivos.Length == 0 ? "." : $": {motivos}."));
            }
        }

        /// <summary>
        /// Returns one candidate per normalized 44-character key, taken only from
        /// resultado.Candidatos; evidenciasComparacao is used just to detect conflicts and never
        /// appears in the result. Any conflicting key makes the whole call throw instead of
        /// returning a partial list.
        /// </summary>
        internal static IReadOnlyList<RecuperacaoProtocoloCandidatoDto> ValidarEDeduplicarEvidenciasProtocolo(
            RecuperacaoProtocoloResultadoDto resultado,
            IEnumerable<RecuperacaoProtocoloCandidatoDto> evidenciasComparacao)
        {
            // Candidates whose normalized key is not exactly 44 characters are discarded before
            // comparison and before the result is built.
            var candidatosComparados = (resultado.Candidatos ?? new List<RecuperacaoProtocoloCandidatoDto>())
                .Where(item => EnvioFiscalCoordinator.NormalizarChave(item?.Chave).Length == 44)
                .ToList();
            // The comparison set is the outside evidence plus this result's own candidates, so a
            // disagreement between the two sources is caught as well as one inside either source.
            var evidenciasValor = (evidenciasComparacao ?? Enumerable.Empty<RecuperacaoProtocoloCandidatoDto>())
                .Concat(candidatosComparados)
                .Where(item => EnvioFiscalCoordinator.NormalizarChave(item?.Chave).Length == 44)
                .ToList();

            // Conflicts already reported by the search are normalized the same way and kept only
            // if they form a 44-character key.
            var chavesConflitantes = (resultado.ChavesConflitantes ?? new List<string>())
                .Select(EnvioFiscalCoordinator.NormalizarChave)
                .Where(chave => chave.Length == 44)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // A key conflicts when its group has more than one distinct trimmed DigestValue (null
            // counts as empty) or more than one distinct normalized XML. Example: two entries for
            // key K with digests "abc" and "abc " trim to the same value, but digests "abc" and
            // "abd" mark K as conflicting.
            chavesConflitantes.AddRange(
                evidenciasValor
                    .GroupBy(item => EnvioFiscalCoordinator.NormalizarChave(item.Chave), StringComparer.Ordinal)
                    .Where(group =>
                        group.Select(item => item.DigestValue?.Trim() ?? string.Empty).Distinct(StringComparer.Ordinal).Skip(1).Any() ||
                        group.Select(item => NormalizarXmlEvidenciaProtocolo(item.XmlAssinado)).Distinct(StringComparer.Ordinal).Skip(1).Any())
                    .Select(group => group.Key));

            // Deduplicated again because a key may be both reported by the search and found by the
            // grouping above.
            chavesConflitantes = chavesConflitantes.Distinct(StringComparer.Ordinal).ToList();
            if (chavesConflitantes.Count > 0)
            {
                throw new TentativaEnvioBloqueadaException(
                    "Foram encontradas evidências por protocolo com XMLs ou digests conflitantes para as chaves " +
                    string.Join(", ", chavesConflitantes) + ".");
            }

            // Taking the first entry per key is enough here because, past the conflict check, all
            // entries for a key agree on digest and XML; the order follows resultado.Candidatos.
            return candidatosComparados
                .GroupBy(item => EnvioFiscalCoordinator.NormalizarChave(item.Chave), StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Produces a comparable form of a signed XML: blank input gives an empty string, parsable
        /// XML gives the root element's OuterXml, so an XML declaration or whitespace the parser
        /// drops does not create a false conflict.
        /// </summary>
        private static string NormalizarXmlEvidenciaProtocolo(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return string.Empty;
            }

            try
            {
                // A null XmlResolver keeps the parser from resolving external resources referenced
                // by the evidence XML.
                var documento = new XmlDocument
                {
                    PreserveWhitespace = false,
                    XmlResolver = null
                };

                documento.LoadXml(xml);
                return documento.DocumentElement?.OuterXml ?? string.Empty;
            }
            catch
            {
                // Malformed XML is still compared, using its trimmed raw text, rather than being
                // treated as empty and matching other unreadable evidence.
                return xml.Trim();
            }
        }

        /// <summary>
        /// Confirms an NFCom after a 204 duplicate by recovering protocol evidence from the history
        /// and finalizing it as authorized; any failure ends the auto-acceptance with code 204
        /// instead of propagating.
        /// </summary>
        private void ConcluirDuplicidadeNFCom204PeloHistorico(NFCom nota, LoteNFCom lote, string motivoSefaz)
        {
            try
            {
                // Passes false as the last argument where the 600 path passes true; that flag's
                // effect is defined by RecuperarDuplicidadeNFComPeloHistorico.
                var contexto = RecuperarDuplicidadeNFComPeloHistorico(
                    nota,
                    lote,
                    motivoSefaz,
                    out var protocoloEvidencia,
                    out var recuperacao,
                    false);

                // Uses _versaoNFCom (the 600 path uses lote.Versao) and builds an audit reason
                // from the SEFAZ text, the anchor attempt and the evidence's attempt, batch, XML
                // path, source and protocol file, substituting placeholder text for missing
                // values.
                var autorizacao = FinalizarAutorizacaoNFComConfirmada(
                    nota,
                    protocoloEvidencia,
                    contexto,
                    DateTime.Now,
                    _versaoNFCom,
                    true,
                    recuperacao.XmlProcessado,
                    $"{motivoSefaz}; Tentativa âncora: {contexto.Tentativa.ID}; " +
                    $"Tentativa da evidência: {(contexto.EvidenciaProtocoloTentativaEnvioID > 0 ? contexto.EvidenciaProtocoloTentativaEnvioID.ToString() : "não associada")}; " +
                    $"Lote da evidência: {(string.IsNullOrWhiteSpace(contexto.EvidenciaProtocoloLote) ? "não informado" : contexto.EvidenciaProtocoloLote)}; " +
                    $"XML recuperado: {contexto.CaminhoXml}; " +
                    $"Origem da evidência: {(string.IsNullOrWhiteSpace(contexto.EvidenciaProtocoloFonte) ? "não utilizada" : contexto.EvidenciaProtocoloFonte)}; " +
                    $"Arquivo do protocolo: {(string.IsNullOrWhiteSpace(contexto.EvidenciaProtocoloOrigem) ? "não utilizado" : contexto.EvidenciaProtocoloOrigem)}");

                // A null authorization means nothing was confirmed, so no success message is
                // logged.
                if (autorizacao != null)
                {
                    setLog(MensagemSucessoEnvioFiscal.Criar(
                        62,
                        nota.InfoNfcom.Identificacao.Numero,
                        nota.InfoNfcom.Identificacao.Serie,
                        autorizacao.EmailStatus), true);
                }
            }
            catch (Exception erro)
            {
                // Catches failures from both recovery and finalization; the original exception
                // becomes the inner exception of the diagnostic record.
                var erroRecuperacao = $"Duplicidade NFCom 204 pendente de reconciliação automática: {erro.Message}";
                RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, new InvalidOperationException(erroRecuperacao, erro));
                // The attempt ID is looked up from the batch context when one exists and is 0
                // otherwise; the 600 path receives it from its caller instead.
                long tentativaId = _contextosNFCom.TryGetValue(lote, out var contexto) ? contexto.Tentativa.ID : 0;
                EncerrarAutoaceiteNFComComErro(nota, erroRecuperacao, 204, tentativaId);
            }
        }

        /// <summary>
        /// Same flow as the 204 path, but for code 600, with the caller-supplied attempt ID and the
        /// unmodified SEFAZ reason as the finalization text.
        /// </summary>
        private void ConcluirDuplicidadeNFCom600PeloHistoricoSemProtocolo(
            NFCom nota,
            LoteNFCom lote,
            string motivoSefaz,
            long tentativaId)
        {
            try
            {
                var contexto = RecuperarDuplicidadeNFComPeloHistorico(
                    nota,
                    lote,
                    motivoSefaz,
                    out var protocoloEvidencia,
                    out var recuperacao,
                    true);

                var autorizacao = FinalizarAutorizacaoNFComConfirmada(
                    nota,
                    protocoloEvidencia,
                    contexto,
                    DateTime.Now,
                    lote.Versao,
                    true,
                    recuperacao.XmlProcessado,
                    motivoSefaz);

                if (autorizacao != null)
                {
                    setLog(MensagemSucessoEnvioFiscal.Criar(
                        62,
                        nota.InfoNfcom.Identificacao.Numero,
                        nota.InfoNfcom.Identificacao.Serie,
                        autorizacao.EmailStatus), true);
                }
            }
            catch (Exception erro)
            {
                // Any recovery or finalization error closes the auto-acceptance with code 600 and
                // the given attempt ID after recording the diagnostic.
                var erroRecuperacao = $"Duplicidade NFCom 600 pendente de reconciliação automática: {erro.Message}";
                RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, new InvalidOperationException(erroRecuperacao, erro));
                EncerrarAutoaceiteNFComComErro(nota, erroRecuperacao, 600, tentativaId);
            }
        }

        /// <summary>
        /// Builds a single-line message identifying company, note, number, series, document type,
        /// key and batch, writes a diagnostic artifact and returns the message plus its location
        /// text. A failure while writing the diagnostic is folded into the returned text so the
        /// original validation error is still reported.
        /// </summary>
        private string RegistrarDiagnosticoXmlFiscalInvalido(
            XmlFiscalLocalInvalidoException erro,
            string descricaoModelo,
            int modelo,
            long notaFiscalID,
            int numero,
            int serie,
            string numeroLote,
            string chave,
            string diretorioTemp,
            string prefixoArquivo,
            string tipoDocumento = "XML fiscal assinado",
            string identificadorArtefato = null)
        {
            var mensagem = string.Join(" ", new[]
            {
                $"Falha de validação fiscal local. Modelo: {descricaoModelo} ({modelo}).",
                $"EmpresaID: {_EmpresaID}.",
                $"NotaFiscalID: {notaFiscalID}.",
                $"Número: {numero}.",
                $"Série: {serie}.",
                $"Documento: {tipoDocumento}.",
                $"Chave: {chave}.",
                $"Lote: {numeroLote}."
            });

            if (erro.FalhasSecundarias.Count > 0)
            {
                // Secondary failures are appended separated by " | ".
                mensagem += " Falhas secundárias: " + string.Join(" | ", erro.FalhasSecundarias);
            }

            try
            {
                // The artifact is written under diretorioTemp/numeroLote and the logs path;
                // identificadorArtefato falls back to the access key when not given.
                var diagnostico = FiscalValidationDiagnosticWriter.Write(
                    Path.Combine(diretorioTemp, numeroLote),
                    Utils.LogsPath(),
                    prefixoArquivo,
                    identificadorArtefato ?? chave,
                    notaFiscalID,
                    mensagem,
                    erro.DetalheValidacao,
                    erro.Documento,
                    erro);

                return $"{mensagem} {diagnostico.ToUserMessage()}";
            }
            catch (Exception erroDiagnostico)
            {
                // GetBaseException reports the innermost cause of the diagnostic failure.
                return
                    $"{mensagem} O erro fiscal original foi preservado, mas o diagnóstico local falhou: " +
                    erroDiagnostico.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Sends a preparation error for NFe/NFC-e through
        /// FiscalErrorRemotePersistence.ExecuteAtomic, which receives the label, the note ID and a
        /// delegate that blocks on the API call. The Key is the encrypted "EmpresaID|current time"
        /// text, and the time format follows the current culture.
        /// </summary>
        private FiscalErrorRemotePersistenceResult RegistrarErroFiscalLocalNFe(long notaFiscalID, string erro)
        {
            return FiscalErrorRemotePersistence.ExecuteAtomic(
                "NFe/NFC-e 55/65",
                notaFiscalID,
                () => _apiClient.RegistrarErroPreparacaoNFeAsync(new ErroPreparacaoFiscalRequest
                {
                    Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + DateTime.Now.ToString()),
                    NotaFiscalID = notaFiscalID,
                    Motivo = erro
                }).GetAwaiter().GetResult());
        }

        /// <summary>
        /// NFCom counterpart of the NFe error registration, differing only in label and API
        /// endpoint.
        /// </summary>
        private FiscalErrorRemotePersistenceResult RegistrarErroFiscalLocalNFCom(long notaFiscalID, string erro)
        {
            return FiscalErrorRemotePersistence.ExecuteAtomic(
                "NFCom 62",
                notaFiscalID,
                () => _apiClient.RegistrarErroPreparacaoNFComAsync(new ErroPreparacaoFiscalRequest
                {
                    Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + DateTime.Now.ToString()),
                    NotaFiscalID = notaFiscalID,
                    Motivo = erro
                }).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Runs three NFe steps in order: insert the rejection history, mark the note as not sent
        /// and with error, then release its transmission flag.
        /// </summary>
        private void PersistirRejeicaoNFe(long notaFiscalID, string erro)
        {
            PersistirRejeicaoFiscal(
                "NFe 55/65",
                notaFiscalID,
                ("inserir o histórico da rejeição", () => SetNFe_Insert_Erro(notaFiscalID, erro)),
                ("atualizar o estado da nota rejeitada", () => SetNFe_Enviada_ComErro(false, true, notaFiscalID)),
                ("liberar a transmissão da nota rejeitada", () =>
                {
                    // This call returns nothing, so the wrapper reports success itself; only an
                    // exception from it gets logged.
                    SetNFe_Update_EmTransmissao(notaFiscalID);
                    return true;
                }));
        }

        /// <summary>
        /// NFCom uses only the history and state steps; there is no transmission-release step.
        /// </summary>
        private void PersistirRejeicaoNFCom(long notaFiscalID, string erro)
        {
            PersistirRejeicaoFiscal(
                "NFCom 62",
                notaFiscalID,
                ("inserir o histórico da rejeição", () => SetNFCom_Insert_Erro(notaFiscalID, erro)),
                ("atualizar o estado da nota rejeitada", () => SetNFCom_Enviada_ComErro(false, true, notaFiscalID)));
        }

        /// <summary>
        /// Runs each operation in the given order; a false result or an exception is logged with
        /// the operation's label and the loop moves on, so later steps still run. Exceptions from
        /// operations are not rethrown to the caller.
        /// </summary>
        private void PersistirRejeicaoFiscal(
            string documento,
            long notaFiscalID,
            params (string Operacao, Func<bool> Executar)[] operacoes)
        {
            foreach (var (operacao, executar) in operacoes)
            {
                try
                {
                    if (!executar())
                    {
                        setLog(
                            $"{documento} rejeitada, mas o WebService não confirmou a operação de persistência '{operacao}'. " +
                            $"NotaFiscalID: {notaFiscalID}. A rejeição original foi preservada.",
                            false);
                    }
                }
                catch (Exception exception)
                {
                    setLog(
                        $"{documento} rejeitada, mas houve falha interna ao {operacao}. " +
                        $"NotaFiscalID: {notaFiscalID}. A rejeição original foi preservada. " +
                        $"Erro: {exception.GetBaseException().Message}",
                        false);
                }
            }
        }

        /// <summary>
        /// Key layout: EmpresaID|enviada|comErro|notaFiscalID|now, with the booleans lowercased to
        /// "true"/"false". Returns the API's confirmation flag.
        /// </summary>
        private bool SetNFe_Enviada_ComErro(bool enviada, bool comErro, long notaFiscalID)
        {
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + enviada.ToString().ToLower() + "|" + comErro.ToString().ToLower() + "|" + notaFiscalID.ToString() + "|" + DateTime.Now.ToString());
            return _apiClient.SetNFeEnviadaComErroAsync(Key).GetAwaiter().GetResult();
        }

        private bool SetNFe_Insert_Erro(long notaFiscalID, string erro)
        {
            // Key layout: EmpresaID|notaFiscalID|now|erro|now, with the current time written in
            // two positions.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + (notaFiscalID).ToString() + "|" + DateTime.Now.ToString() + "|" + erro + "|" + DateTime.Now.ToString());
            return _apiClient.SetNFeInsertErroAsync(Key).GetAwaiter().GetResult();
        }

        private void SetNFe_Update_EmTransmissao(long notaFiscalID)
        {
            // The Key holds only company and note IDs with no timestamp, and the API result is
            // discarded.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + notaFiscalID.ToString());
            _apiClient.SetNFeUpdateEmTransmissaoAsync(Key).GetAwaiter().GetResult();
        }

        private void SetNFe_Cancelar(long notaFiscalID, string protocolo, int status, string motivo, DateTime data, bool cancelada, string retorno, string xmlEvento = null)
        {
            // Key layout:
            // EmpresaID|notaFiscalID|protocolo|status|motivo|data|cancelada|retorno|now; booleans
            // here keep .NET's "True"/"False" casing, and the event XML travels as a separate
            // argument outside the Key.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + notaFiscalID.ToString() + "|" + protocolo + "|" + status.ToString() + "|" + motivo + "|" + data.ToString() + "|" + cancelada.ToString() + "|" + retorno + "|" + DateTime.Now.ToString());
            _apiClient.SetNFeCancelarAsync(Key, xmlEvento).GetAwaiter().GetResult();
        }

        private void SetNFe_Inutilizar(long idInutilizacao, bool sucesso, DateTime? dataEnvio, bool comErro, string motivo, DateTime? dataErro, string retorno)
        {
            // A null DateTime? converts to an empty string, so a call without dataEnvio yields an
            // empty field, as in "1|10|False||True|...".
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + idInutilizacao.ToString() + "|" + sucesso.ToString() + "|" + dataEnvio.ToString() + "|" + comErro.ToString() + "|" + motivo + "|" + dataErro.ToString() + "|" + retorno + "|" + DateTime.Now.ToString());
            _apiClient.SetNFeInutilizarAsync(Key).GetAwaiter().GetResult();
        }

        private void SetNFe_CartaCorrecao(long idCartaCorrecao, bool sucesso, DateTime? dataEnvio, bool comErro, string motivo, DateTime? dataErro, string retorno, string xmlEvento = null)
        {
            // Same field layout as the voiding call, with the correction-letter event XML sent
            // separately.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + idCartaCorrecao.ToString() + "|" + sucesso.ToString() + "|" + dataEnvio.ToString() + "|" + comErro.ToString() + "|" + motivo + "|" + dataErro.ToString() + "|" + retorno + "|" + DateTime.Now.ToString());
            _apiClient.SetNFeCartaCorrecaoAsync(Key, xmlEvento).GetAwaiter().GetResult();
        }

        private bool SetNFCom_Enviada_ComErro(bool enviada, bool comErro, long notaFiscalID)
        {
            // NFCom counterpart of SetNFe_Enviada_ComErro with the same Key layout and lowercased
            // booleans.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + enviada.ToString().ToLower() + "|" + comErro.ToString().ToLower() + "|" + notaFiscalID.ToString() + "|" + DateTime.Now.ToString());
            return _apiClient.SetNFComEnviadaComErroAsync(Key).GetAwaiter().GetResult();
        }

        private bool SetNFCom_Insert_Erro(long notaFiscalID, string erro)
        {
            // Same Key layout as the NFe error insert, including the repeated timestamp.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + (notaFiscalID).ToString() + "|" + DateTime.Now.ToString() + "|" + erro + "|" + DateTime.Now.ToString());
            return _apiClient.SetNFComInsertErroAsync(Key).GetAwaiter().GetResult();
        }

        private void SetNFCom_Cancelar(long notaFiscalID, string protocolo, int status, string motivo, DateTime data, bool cancelada, string retorno)
        {
            // Same Key layout as the NFe cancellation, but without an event XML argument.
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + notaFiscalID.ToString() + "|" + protocolo + "|" + status.ToString() + "|" + motivo + "|" + data.ToString() + "|" + cancelada.ToString() + "|" + retorno + "|" + DateTime.Now.ToString());
            _apiClient.SetNFComCancelarAsync(Key).GetAwaiter().GetResult();
        }

        private NFModelo62_lib.NFComCache GetChaveNFCom_ByNotaFiscalID(long notaFiscalID)
        {
            var Key = Utils.Encriptar(_EmpresaID.ToString() + "|" + notaFiscalID.ToString());
            var dto = _apiClient.GetChaveNFComByNotaFiscalIDAsync(Key).GetAwaiter().GetResult();
            // A missing record from the API comes back as null instead of an empty cache.
            if (dto == null) return null;
            
            return MapToNFComCache(dto);
        }

        /// <summary>
        /// Field-by-field copy with no null check, so callers must pass a non-null DTO.
        /// </summary>
        private static NFModelo5565_lib.NFeCache MapToNFeCache(NFeCacheDto dto)
        {
            return new NFModelo5565_lib.NFeCache {
                EmpresaID = dto.EmpresaID,
                NotaFiscalID = dto.NotaFiscalID,
                Chave = dto.Chave,
                TipoAmbiente = dto.TipoAmbiente,
                EmitenteUF = dto.EmitenteUF,
                EmitenteCNPJ = dto.EmitenteCNPJ,
                Serie = dto.Serie,
                Numero = dto.Numero,
                NumeroFinal = dto.NumeroFinal,
                Motivo = dto.Motivo,
                NumeroProtocolo = dto.NumeroProtocolo,
                Modelo = dto.Modelo,
                IDInutilizacao = dto.IDInutilizacao,
                IDCartaCorrecao = dto.IDCartaCorrecao,
                SequenciaEvento = dto.SequenciaEvento,
                TentativaEnvioID = dto.TentativaEnvioID,
                TentativaEnvioChave = dto.TentativaEnvioChave,
                TentativaEnvioDigestValue = dto.TentativaEnvioDigestValue,
                TentativaEnvioArquivoXml = dto.TentativaEnvioArquivoXml,
                TentativaEnvioCaminhoXmlRelativo = dto.TentativaEnvioCaminhoXmlRelativo,
                TentativaEnvioDataCriacao = dto.TentativaEnvioDataCriacao,
                TentativaEnvioStatus = dto.TentativaEnvioStatus
            };
        }

        /// <summary>
        /// NFCom cache copy; it uses NumeroNF and has no voiding, correction-letter or
        /// event-sequence fields, unlike the NFe mapper.
        /// </summary>
        private static NFModelo62_lib.NFComCache MapToNFComCache(NFComCacheDto dto)
        {
            return new NFModelo62_lib.NFComCache {
                EmpresaID = dto.EmpresaID,
                NotaFiscalID = dto.NotaFiscalID,
                Chave = dto.Chave,
                TipoAmbiente = dto.TipoAmbiente,
                EmitenteUF = dto.EmitenteUF,
                EmitenteCNPJ = dto.EmitenteCNPJ,
                Serie = dto.Serie,
                NumeroNF = dto.NumeroNF,
                Modelo = dto.Modelo,
                Motivo = dto.Motivo,
                NumeroProtocolo = dto.NumeroProtocolo,
                TentativaEnvioID = dto.TentativaEnvioID,
                TentativaEnvioChave = dto.TentativaEnvioChave,
                TentativaEnvioDigestValue = dto.TentativaEnvioDigestValue,
                TentativaEnvioArquivoXml = dto.TentativaEnvioArquivoXml,
                TentativaEnvioCaminhoXmlRelativo = dto.TentativaEnvioCaminhoXmlRelativo,
                TentativaEnvioDataCriacao = dto.TentativaEnvioDataCriacao,
                TentativaEnvioStatus = dto.TentativaEnvioStatus
            };
        }

        /// <summary>
        /// Disposes the designer components only on explicit disposal, then lets the base Form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
