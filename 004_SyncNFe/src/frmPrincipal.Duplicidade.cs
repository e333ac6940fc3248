/*
 * Reconciles a SEFAZ duplicate rejection for NF-e (models 55/65) and NFCom (model 62) by finding
 * the authorized protocol and the locally signed XML it belongs to. The ValidarDuplicidade methods
 * try three sources in order: the send context stored for the batch, a reload through the batch's
 * adapter for the key SEFAZ returned, and a capped search of the data folders. The Recuperar
 * methods query SEFAZ key by key. They start with the direct, active and historical attempts, then
 * use protocol evidence gathered through RecuperacaoEvidenciaProtocolo.Executar. They accept a
 * result only when exactly one candidate is authorized, and otherwise throw
 * TentativaEnvioBloqueadaException. Every SEFAZ query blocks synchronously on its async call.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml;
using SyriVia;
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using NFModelo5565_lib.SEFAZ;
using Velopack;
using Velopack.Sources;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        /// <summary>
        /// Validates the duplicate against a signed XML, trying the in-memory context of this batch
        /// first, then a coordinator reload for the key SEFAZ returned, and finally a disk search.
        /// A blocked reload is only logged, so control falls through to the disk search instead of
        /// failing. Any other exception type propagates.
        /// </summary>
        private NFModelo5565_lib.ResultadoRecuperacaoDuplicidadeNFe ValidarDuplicidadeNFe(
            NFModelo5565_lib.NFe nota,
            NFModelo5565_lib.SEFAZ.Protocolo protocolo,
            NFModelo5565_lib.SEFAZ.Lote lote)
        {
            // Models other than 55 and 65 are treated as 55, so the folder search and the
            // diagnostic name always get a known model. For example, model 0 becomes 55 and model
            // 65 stays 65.
            int modelo = nota.InfoNfe.Identificacao.Modelo == 55 || nota.InfoNfe.Identificacao.Modelo == 65
                ? nota.InfoNfe.Identificacao.Modelo
                : 55;

            if (_contextosNFe.TryGetValue(lote, out var contexto))
            {
                string chaveProtocolo = EnvioFiscalCoordinator.NormalizarChave(protocolo?.Chave);
                string chaveOriginal = EnvioFiscalCoordinator.NormalizarChave(contexto.Tentativa?.Chave);
                // The in-memory XML is used only when the protocol key normalizes to 44 characters
                // and matches the attempt's key exactly (ordinal). If SEFAZ answered with another
                // attempt's key, this XML belongs to a different document.
                if (chaveProtocolo.Length == 44 && string.Equals(chaveProtocolo, chaveOriginal, StringComparison.Ordinal))
                {
                    return NFModelo5565_lib.RecuperacaoDuplicidadeNFeHelper.Validar(
                        nota,
                        protocolo,
                        contexto.XmlAssinado,
                        contexto.CaminhoXml);
                }

                // The key is valid but differs from the current attempt, so the signed XML for
                // that key is loaded through the same batch's adapter.
                if (chaveProtocolo.Length == 44 && _adaptadoresNFe.TryGetValue(lote, out var adaptador))
                {
                    try
                    {
                        var contextoProtocolo = _envioFiscalCoordinator.CarregarParaRecuperacao(adaptador, chaveProtocolo);
                        return NFModelo5565_lib.RecuperacaoDuplicidadeNFeHelper.Validar(
                            nota,
                            protocolo,
                            contextoProtocolo.XmlAssinado,
                            contextoProtocolo.CaminhoXml);
                    }
                    catch (TentativaEnvioBloqueadaException ex)
                    {
                        // Only a blocked attempt is caught. It is recorded as a technical
                        // diagnostic, and the method continues to the local search.
                        RegistrarDiagnosticoTecnicoRecuperacao(DocumentoFiscalMensagem.ObterNome(modelo), nota.NotaFiscalID, ex);
                    }
                }
            }

            // Reached when there is no stored context, the key is not 44 characters, no adapter
            // exists, or the reload was blocked.
            return ValidarDuplicidadeNFePorBuscaLocal(nota, protocolo, modelo);
        }

        /// <summary>
        /// NFCom counterpart of ValidarDuplicidadeNFe, with the same three stages in the same
        /// order. Its diagnostic uses the fixed label "NFCom 62" instead of a model lookup.
        /// </summary>
        private NFModelo62_lib.ResultadoRecuperacaoDuplicidadeNFCom ValidarDuplicidadeNFCom(
            NFModelo62_lib.NFCom nota,
            NFModelo62_lib.SEFAZ.NFComProtocolo protocolo,
            NFModelo62_lib.SEFAZ.LoteNFCom lote)
        {
            if (_contextosNFCom.TryGetValue(lote, out var contexto))
            {
                string chaveProtocolo = EnvioFiscalCoordinator.NormalizarChave(protocolo?.Chave);
                string chaveOriginal = EnvioFiscalCoordinator.NormalizarChave(contexto.Tentativa?.Chave);
                if (chaveProtocolo.Length == 44 && string.Equals(chaveProtocolo, chaveOriginal, StringComparison.Ordinal))
                {
                    return NFModelo62_lib.RecuperacaoDuplicidadeNFComHelper.Validar(
                        nota,
                        protocolo,
                        contexto.XmlAssinado,
                        contexto.CaminhoXml);
                }

                if (chaveProtocolo.Length == 44 && _adaptadoresNFCom.TryGetValue(lote, out var adaptador))
                {
                    try
                    {
                        var contextoProtocolo = _envioFiscalCoordinator.CarregarParaRecuperacao(adaptador, chaveProtocolo);
                        return NFModelo62_lib.RecuperacaoDuplicidadeNFComHelper.Validar(
                            nota,
                            protocolo,
                            contextoProtocolo.XmlAssinado,
                            contextoProtocolo.CaminhoXml);
                    }
                    catch (TentativaEnvioBloqueadaException ex)
                    {
                        RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, ex);
                    }
                }
            }

            return ValidarDuplicidadeNFComPorBuscaLocal(nota, protocolo);
        }

        /// <summary>
        /// Calls the helper with no candidate paths and takes its verdict. The disk is searched
        /// only when that verdict's reason is exactly the "not found" text. Any other outcome,
        /// approved or rejected for another reason, is returned unchanged.
        /// </summary>
        private static NFModelo5565_lib.ResultadoRecuperacaoDuplicidadeNFe ValidarDuplicidadeNFePorBuscaLocal(
            NFModelo5565_lib.NFe nota,
            NFModelo5565_lib.SEFAZ.Protocolo protocolo,
            int modelo)
        {
            var resultado = NFModelo5565_lib.RecuperacaoDuplicidadeNFeHelper.Validar(
                nota,
                protocolo,
                Array.Empty<string>());
            // The comparison is ordinal on the literal text, so if the wording differs on either
            // side by even one character, the disk search never runs.
            const string motivoSemDocumento = "XML assinado local não encontrado para a chave recuperada";
            if (!string.Equals(resultado.Motivo, motivoSemDocumento, StringComparison.Ordinal))
            {
                return resultado;
            }

            // Searches the model folder under the data path, filtered by emitter CNPJ, note ID and
            // protocol key, up to LimiteBuscaLocal. The cast throws InvalidCastException if
            // Emitente is not this Pessoa type.
            var buscaLocal = FiscalXmlLocator.TryLocalizar(
                FiscalDataPaths.ModelRoot(Utils.DataPath(), modelo),
                modelo,
                ((NFModelo5565_lib.Pessoa)nota.InfoNfe.Emitente).Cnpj,
                nota.NotaFiscalID,
                protocolo.Chave,
                Array.Empty<string>(),
                FiscalXmlLocator.LimiteBuscaLocal,
                out string caminhoEncontrado);
            // Nothing found on disk, so the original "not found" result is returned.
            if (!buscaLocal)
            {
                return resultado;
            }

            XmlDocument documento = new();
            // Errors reading or parsing the found file are not caught here and reach the caller.
            documento.Load(caminhoEncontrado);
            return NFModelo5565_lib.RecuperacaoDuplicidadeNFeHelper.Validar(
                nota,
                protocolo,
                documento,
                caminhoEncontrado);
        }

        /// <summary>
        /// NFCom version of the disk fallback, with the model fixed at 62 for both the root folder
        /// and the search.
        /// </summary>
        private static NFModelo62_lib.ResultadoRecuperacaoDuplicidadeNFCom ValidarDuplicidadeNFComPorBuscaLocal(
            NFModelo62_lib.NFCom nota,
            NFModelo62_lib.SEFAZ.NFComProtocolo protocolo)
        {
            var resultado = NFModelo62_lib.RecuperacaoDuplicidadeNFComHelper.Validar(
                nota,
                protocolo,
                Array.Empty<string>());
            const string motivoSemDocumento = "XML assinado local não encontrado para a chave recuperada";
            if (!string.Equals(resultado.Motivo, motivoSemDocumento, StringComparison.Ordinal))
            {
                return resultado;
            }

            var buscaLocal = FiscalXmlLocator.TryLocalizar(
                FiscalDataPaths.ModelRoot(Utils.DataPath(), 62),
                62,
                ((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Emitente).Cnpj,
                nota.NotaFiscalID,
                protocolo.Chave,
                Array.Empty<string>(),
                FiscalXmlLocator.LimiteBuscaLocal,
                out string caminhoEncontrado);
            if (!buscaLocal)
            {
                return resultado;
            }

            XmlDocument documento = new();
            documento.Load(caminhoEncontrado);
            return NFModelo62_lib.RecuperacaoDuplicidadeNFComHelper.Validar(
                nota,
                protocolo,
                documento,
                caminhoEncontrado);
        }

        /// <summary>
        /// Resolves a 204 duplicate for NF-e 55 to a single authorized key. It queries the direct
        /// key first, then the deduplicated active and historical attempts, then protocol evidence.
        /// It returns only when exactly one candidate is authorized and validated, and throws
        /// otherwise.
        /// </summary>
        private RecuperacaoNFeAutorizada RecuperarDuplicidadeNFe55(
            NFModelo5565_lib.NFe nota,
            NFModelo5565_lib.SEFAZ.Lote lote,
            string chaveDireta,
            string motivoSefaz,
            bool chaveInformadaPelaSefaz)
        {
            // Guard: model 65 and any other model are rejected before any SEFAZ query.
            if (nota.InfoNfe.Identificacao.Modelo != 55)
            {
                throw new TentativaEnvioBloqueadaException("O fallback histórico é permitido somente para NF-e 55.");
            }

            if (!_adaptadoresNFe.TryGetValue(lote, out var adapter))
            {
                throw new TentativaEnvioBloqueadaException(
                    "A duplicidade da NF-e 55 não pode ser reconciliada porque o adaptador fiscal não está disponível.");
            }

            // Extracts the protocol number from the SEFAZ reason for status 204. When it is blank,
            // ConsultarCandidataNFe55 skips the protocol match and the evidence stage is not run.
            var dadosDuplicidade = DuplicidadeNFeHelper.ObterDadosDuplicidade(
                motivoSefaz,
                204);
            string numeroProtocolo = dadosDuplicidade.NumeroProtocolo;
            List<string> chavesConsultadas = new();
            TentativaEnvioDto? tentativaAtiva = adapter.ConsultarAtiva();
            // If SEFAZ did not supply the key, the active attempt's key replaces the argument. A
            // key that does not normalize to 44 characters makes ConsultarCandidataNFe55 return
            // null without querying.
            if (!chaveInformadaPelaSefaz)
            {
                chaveDireta = tentativaAtiva?.Chave;
            }

            RecuperacaoNFeAutorizada? autorizadaDireta = null;
            string? erroConsultaDireta = null;
            // A blocked exception from the direct query, including a failed XML validation, is
            // kept as a message for the final error instead of stopping the fallback.
            try
            {
                autorizadaDireta = ConsultarCandidataNFe55(
                    nota,
                    lote,
                    adapter,
                    chaveDireta,
                    numeroProtocolo,
                    chavesConsultadas);
            }
            catch (TentativaEnvioBloqueadaException ex)
            {
                // A unicidade por protocolo continua sendo o objetivo principal.
                // Quando a SEFAZ informa uma chave incompleta ou ausente, usamos essa resposta como
                // diagnóstico e seguimos para o fallback histórico por protocolo.
                erroConsultaDireta = ex.Message;
            }

            // A direct hit returns at once, with the list of consulted keys attached.
            if (autorizadaDireta != null)
            {
                autorizadaDireta.ChavesConsultadas = chavesConsultadas;
                return autorizadaDireta;
            }

            // Fallback: a duplicidade pode vir sem protocolo e/ou sem chave direta.
            // Nesse caso, tentamos consultar candidatas históricas da NFe 55.
            List<RecuperacaoNFeAutorizada> autorizadas = new();
            // The active attempt is placed first, so when it shares a key with a historical
            // attempt, GroupBy followed by First keeps the active record.
            var tentativas = tentativaAtiva != null
                ? new[] { tentativaAtiva }
                : Enumerable.Empty<TentativaEnvioDto>();
            // Concat is lazy, so the sequence returned by ConsultarHistoricas is enumerated again
            // when tentativasOrdenadas is passed to the local evidence lookup.
            var tentativasOrdenadas = tentativas.Concat(adapter.ConsultarHistoricas());
            // Keeps only attempts whose normalized key has 44 characters, and one attempt per key
            // (ordinal).
            foreach (var tentativa in tentativasOrdenadas
                .Where(item => EnvioFiscalCoordinator.NormalizarChave(item?.Chave).Length == 44)
                .GroupBy(item => EnvioFiscalCoordinator.NormalizarChave(item.Chave), StringComparer.Ordinal)
                .Select(group => group.First()))
            {
                string chave = EnvioFiscalCoordinator.NormalizarChave(tentativa.Chave);
                // Skips keys already queried, such as the direct key, so each key reaches SEFAZ at
                // most once per call.
                if (chavesConsultadas.Contains(chave, StringComparer.Ordinal))
                {
                    continue;
                }

                // Blocked exceptions are not caught in this loop, so a candidate that is
                // authorized with the expected protocol but fails XML validation ends the whole
                // reconciliation.
                var recuperada = ConsultarCandidataNFe55(
                    nota,
                    lote,
                    adapter,
                    chave,
                    numeroProtocolo,
                    chavesConsultadas);
                if (recuperada != null)
                {
                    autorizadas.Add(recuperada);
                }
            }

            // Evidence is consulted only when nothing was authorized and a protocol number is
            // known. Executar receives three delegates: a local evidence loader, a handler that
            // queries each evidence key and reports whether any is authorized, and a server loader
            // that receives the local evidence.
            if (autorizadas.Count == 0 && !string.IsNullOrWhiteSpace(numeroProtocolo))
            {
                RecuperacaoEvidenciaProtocolo.Executar(
                    () => ConsultarEvidenciasLocaisPorProtocolo(
                        adapter,
                        numeroProtocolo,
                        lote.Id,
                        tentativasOrdenadas),
                    (origem, evidenciasLocais) =>
                    {
                        foreach (var evidenciaLocal in evidenciasLocais)
                        {
                            string chaveEvidencia = EnvioFiscalCoordinator.NormalizarChave(evidenciaLocal.Chave);
                            // Shares chavesConsultadas with the earlier stages, so evidence keys
                            // already queried by key are not sent to SEFAZ again.
                            if (chavesConsultadas.Contains(chaveEvidencia, StringComparer.Ordinal))
                            {
                                continue;
                            }

                            // The evidence and its origin are passed along so the candidate
                            // context is loaded by protocol instead of by key.
                            var recuperada = ConsultarCandidataNFe55(
                                nota,
                                lote,
                                adapter,
                                chaveEvidencia,
                                numeroProtocolo,
                                chavesConsultadas,
                                evidenciaLocal,
                                origem);
                            if (recuperada != null)
                            {
                                autorizadas.Add(recuperada);
                            }
                        }

                        // Reports whether at least one authorized candidate exists after
                        // processing this batch of evidence.
                        return autorizadas.Count > 0;
                    },
                    evidenciasLocais => ConsultarEvidenciasServidorPorProtocolo(
                        adapter,
                        numeroProtocolo,
                        lote.Id,
                        evidenciasLocais));
            }

            // Zero or several authorized keys both block. The direct-query detail is added only to
            // the zero case. For example, with protocol 123 and keys A and B, the message ends
            // with "com o protocolo 123. Chaves consultadas: A, B." followed by the detail.
            if (autorizadas.Count != 1)
            {
                string chavesTexto = string.Join(", ", chavesConsultadas);
                string detalheConsultaDireta = string.IsNullOrWhiteSpace(erroConsultaDireta)
                    ? string.Empty
                    : " Detalhe da consulta direta: " + erroConsultaDireta;
                string motivo = autorizadas.Count == 0
                    ? $"Nenhuma chave histórica da NF-e 55 foi autorizada{(string.IsNullOrWhiteSpace(numeroProtocolo) ? string.Empty : " com o protocolo " + numeroProtocolo)}. Chaves consultadas: {chavesTexto}.{detalheConsultaDireta}"
                    : $"Mais de uma chave histórica da NF-e 55 foi autorizada{(string.IsNullOrWhiteSpace(numeroProtocolo) ? string.Empty : " com o protocolo " + numeroProtocolo)}. Chaves consultadas: {chavesTexto}.";
                throw new TentativaEnvioBloqueadaException(motivo);
            }

            // The single winner receives the full list of keys consulted across all stages.
            autorizadas[0].ChavesConsultadas = chavesConsultadas;
            return autorizadas[0];
        }

        /// <summary>
        /// Queries one key and returns a recovery only when the status is 100 or 150 and the
        /// protocol number matches the expected one. It returns null for a key that is not 44
        /// characters, an empty reply, an unauthorized status or a protocol mismatch. An authorized
        /// candidate whose XML fails validation throws instead of returning null.
        /// </summary>
        private RecuperacaoNFeAutorizada? ConsultarCandidataNFe55(
            NFModelo5565_lib.NFe nota,
            NFModelo5565_lib.SEFAZ.Lote lote,
            IEnvioFiscalAdapter adapter,
            string chave,
            string numeroProtocoloEsperado,
            List<string> chavesConsultadas,
            RecuperacaoProtocoloCandidatoDto? evidenciaProtocolo = null,
            OrigemEvidenciaProtocolo origemEvidencia = OrigemEvidenciaProtocolo.Local)
        {
            chave = EnvioFiscalCoordinator.NormalizarChave(chave);
            if (chave.Length != 44)
            {
                return null;
            }

            // The key is recorded before the query, so keys with empty or unauthorized replies
            // also count as consulted and are not retried by later stages.
            chavesConsultadas.Add(chave);
            // Blocks on the async SEFAZ query, using the note's environment and emission mode, the
            // batch UF, and the note certificate.
            string retorno = NFModelo5565_lib.SEFAZ.Lote.ConsultarNFe(
                chave,
                nota.InfoNfe.Identificacao.Ambiente,
                _versao,
                lote.UF,
                nota.Certificate,
                nota.InfoNfe.Identificacao.Forma_emissao).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(retorno))
            {
                return null;
            }

            XmlDocument documentoConsulta = new XmlDocument { PreserveWhitespace = false };
            documentoConsulta.LoadXml(retorno);
            Protocolo protocoloAutorizado = NFeSerializer.GetProtocoloDeConsultaNFe(chave, documentoConsulta);
            if (protocoloAutorizado?.InfProt == null
                || (protocoloAutorizado.Status_Protocolo != 100 && protocoloAutorizado.Status_Protocolo != 150))
            {
                return null;
            }

            // When an expected number exists, both numbers are normalized and compared ordinally.
            // With a blank expected number, any authorized protocol is accepted.
            if (!string.IsNullOrWhiteSpace(numeroProtocoloEsperado)
                && !string.Equals(
                    EnvioFiscalCoordinator.NormalizarChave(protocoloAutorizado.Numero_Protocolo),
                    EnvioFiscalCoordinator.NormalizarChave(numeroProtocoloEsperado),
                    StringComparison.Ordinal))
            {
                return null;
            }

            // Without evidence, the context is reloaded by key, with the extra flag set. With
            // evidence, it is loaded by protocol using the evidence and its origin.
            ContextoEnvioFiscal contextoCandidato = evidenciaProtocolo == null
                ? _envioFiscalCoordinator.CarregarParaRecuperacao(adapter, chave, true)
                : _envioFiscalCoordinator.CarregarParaRecuperacaoPorProtocolo(
                    adapter,
                    evidenciaProtocolo,
                    origemEvidencia);
            var validacao = NFModelo5565_lib.RecuperacaoDuplicidadeNFeHelper.Validar(
                nota,
                protocoloAutorizado,
                contextoCandidato.XmlAssinado,
                contextoCandidato.CaminhoXml);
            // Authorization alone is not enough: the signed XML must also match the note, or the
            // attempt is blocked with the helper's reason.
            if (!validacao.Aprovado)
            {
                throw new TentativaEnvioBloqueadaException(validacao.Motivo);
            }

            return new RecuperacaoNFeAutorizada
            {
                Contexto = contextoCandidato,
                Protocolo = protocoloAutorizado,
                Recuperacao = validacao,
                DocumentoConsulta = documentoConsulta,
                EvidenciaProtocolo = evidenciaProtocolo
            };
        }

        /// <summary>
        /// NFCom reconciliation after a 204. Unlike NF-e, it has no direct key or active attempt,
        /// and it requires the protocol number unless permitirRecuperacaoSemProtocolo is set. The
        /// candidate context is loaded only after a single authorized key is chosen. The protocol
        /// and the validation result are returned through the out parameters.
        /// </summary>
        private ContextoEnvioFiscal RecuperarDuplicidadeNFComPeloHistorico(
            NFModelo62_lib.NFCom nota,
            NFModelo62_lib.SEFAZ.LoteNFCom lote,
            string motivoSefaz,
            out NFModelo62_lib.SEFAZ.NFComProtocolo? protocoloAutorizado,
            out NFModelo62_lib.ResultadoRecuperacaoDuplicidadeNFCom? recuperacao,
            bool permitirRecuperacaoSemProtocolo = false)
        {
            protocoloAutorizado = null;
            recuperacao = null;

            if (!_adaptadoresNFCom.TryGetValue(lote, out var adapter))
            {
                throw new TentativaEnvioBloqueadaException(
                    "A duplicidade NFCom não pode ser reconciliada porque o adaptador fiscal da nota não está disponível.");
            }

            // Extraímos o nProt informado no motivo da duplicidade 204 para reconciliar pelo protocolo.
            var matchProtocolo = System.Text.RegularExpressions.Regex.Match(
                motivoSefaz ?? string.Empty,
                @"nProt\s*:\s*(?<numero>[0-9]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // With no nProt in the reason and no permission to continue, the attempt is blocked.
            // For example, "... [nProt: 987654]" yields 987654, matched case-insensitively.
            if (!matchProtocolo.Success && !permitirRecuperacaoSemProtocolo)
            {
                throw new TentativaEnvioBloqueadaException(
                    "A duplicidade NFCom 204 não informou o número de protocolo necessário para a reconciliação.");
            }

            // With permission but no match, the number stays empty, so any authorized protocol is
            // accepted and the evidence stage is skipped.
            string numeroProtocolo = matchProtocolo.Success ? matchProtocolo.Groups["numero"].Value : string.Empty;

            List<(TentativaEnvioDto Tentativa, NFModelo62_lib.SEFAZ.NFComProtocolo Protocolo, RecuperacaoProtocoloCandidatoDto? EvidenciaProtocolo, OrigemEvidenciaProtocolo OrigemEvidencia)> autorizadas = new();
            // Dedupe por chave preservando o primeiro registro de cada chave.
            var tentativasHistoricas = adapter.ConsultarHistoricas()
                .Where(item => EnvioFiscalCoordinator.NormalizarChave(item?.Chave).Length == 44)
                .GroupBy(item => EnvioFiscalCoordinator.NormalizarChave(item.Chave))
                .Select(group => group.First())
                .ToList();
            // Collects every key queried, in order, for the error message and to avoid querying a
            // key twice in the evidence stage.
            List<string> chavesConsultadas = new();
            foreach (var tentativa in tentativasHistoricas)
            {
                string chaveNormalizada = EnvioFiscalCoordinator.NormalizarChave(tentativa.Chave);
                // Recorded before the query, so keys with empty replies are also skipped during
                // the evidence stage.
                chavesConsultadas.Add(chaveNormalizada);

                string retorno = ConsultarNFComPorChaveAsync(
                    tentativa.Chave,
                    nota.InfoNfcom.Identificacao.Ambiente,
                    lote.Versao,
                    lote.UF,
                    lote.Certificate).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(retorno))
                {
                    continue;
                }

                XmlDocument documento = new() { PreserveWhitespace = false };
                documento.LoadXml(retorno);

                NFModelo62_lib.SEFAZ.NFComProtocolo? protocolo = ExtrairProtocoloNFCom(documento, tentativa.Chave);
                if (!EhProtocoloAutorizado(protocolo))
                {
                    continue;
                }

                // Só conta como recuperada se o protocolo autorizado confirmar o nProt da 204, quando informado.
                if (!string.IsNullOrWhiteSpace(numeroProtocolo)
                    && !string.Equals(protocolo.Numero_Protocolo?.Trim(), numeroProtocolo, StringComparison.Ordinal))
                {
                    continue;
                }

                // A null evidence entry marks this candidate for context loading by its attempt
                // key later on.
                autorizadas.Add((tentativa, protocolo, null, OrigemEvidenciaProtocolo.Local));
            }

            // Same evidence stage as in NF-e. The handler queries each new evidence key and keeps
            // the ones whose protocol matches.
            if (autorizadas.Count == 0 && !string.IsNullOrWhiteSpace(numeroProtocolo))
            {
                RecuperacaoEvidenciaProtocolo.Executar(
                    () => ConsultarEvidenciasLocaisPorProtocolo(
                        adapter,
                        numeroProtocolo,
                        lote.Id,
                        tentativasHistoricas),
                    (origem, evidenciasLocais) =>
                    {
                        foreach (var evidenciaLocal in evidenciasLocais)
                        {
                            string chave = EnvioFiscalCoordinator.NormalizarChave(evidenciaLocal.Chave);
                            if (chavesConsultadas.Contains(chave, StringComparer.Ordinal))
                            {
                                continue;
                            }

                            // Marks the key as consulted before querying, matching the rule used
                            // in the history loop.
                            chavesConsultadas.Add(chave);
                            string retornoEvidencia = ConsultarNFComPorChaveAsync(
                                chave,
                                nota.InfoNfcom.Identificacao.Ambiente,
                                lote.Versao,
                                lote.UF,
                                lote.Certificate).GetAwaiter().GetResult();
                            if (string.IsNullOrWhiteSpace(retornoEvidencia))
                            {
                                continue;
                            }

                            XmlDocument documentoEvidencia = new() { PreserveWhitespace = false };
                            documentoEvidencia.LoadXml(retornoEvidencia);
                            NFModelo62_lib.SEFAZ.NFComProtocolo? protocoloEvidencia = ExtrairProtocoloNFCom(
                                documentoEvidencia,
                                chave);
                            if (!EhProtocoloAutorizado(protocoloEvidencia))
                            {
                                continue;
                            }

                            // Here the match is unconditional, because this stage runs only when
                            // numeroProtocolo is not blank.
                            if (!string.Equals(protocoloEvidencia.Numero_Protocolo?.Trim(), numeroProtocolo, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            // May be null when the evidence key is not among the historical
                            // attempts. The context is then loaded from the evidence, not from
                            // Tentativa.
                            var tentativaEncontrada = tentativasHistoricas.FirstOrDefault(item =>
                                EnvioFiscalCoordinator.NormalizarChave(item.Chave) == chave);

                            autorizadas.Add((tentativaEncontrada, protocoloEvidencia, evidenciaLocal, origem));
                        }

                        return autorizadas.Count > 0;
                    },
                    evidenciasLocais => ConsultarEvidenciasServidorPorProtocolo(
                        adapter,
                        numeroProtocolo,
                        lote.Id,
                        evidenciasLocais));
            }

            // 0 autorizadas: nenhuma das chaves antigas foi reconhecida pelo SEFAZ.
            // > 1 autorizadas: protocolo SEFAZ é único por documento; colisão indica erro de dados.
            if (autorizadas.Count != 1)
            {
                string chavesTexto = string.Join(", ", chavesConsultadas);
                // Zero candidates means no key or evidence was authorized. Several candidates
                // carrying the same protocol also block, because only one document can be
                // reconciled.
                string motivo = autorizadas.Count == 0
                    ? $"Nenhuma chave histórica ou evidência por protocolo da NFCom foi autorizada{(string.IsNullOrWhiteSpace(numeroProtocolo) ? string.Empty : " com o protocolo " + numeroProtocolo)}. Chaves consultadas: {chavesTexto}."
                    : $"Mais de uma chave histórica ou evidência por protocolo da NFCom foi autorizada{(string.IsNullOrWhiteSpace(numeroProtocolo) ? string.Empty : " com o protocolo " + numeroProtocolo)}. Chaves consultadas: {chavesTexto}.";

                throw new TentativaEnvioBloqueadaException(motivo);
            }

            var autorizada = autorizadas[0];
            // The context is loaded only for the single winner, either by its attempt key or by
            // its protocol evidence and origin.
            var contextoCandidato = autorizada.EvidenciaProtocolo == null
                ? _envioFiscalCoordinator.CarregarParaRecuperacao(adapter, autorizada.Tentativa.Chave)
                : _envioFiscalCoordinator.CarregarParaRecuperacaoPorProtocolo(
                    adapter,
                    autorizada.EvidenciaProtocolo,
                    autorizada.OrigemEvidencia);
            var validacao = NFModelo62_lib.RecuperacaoDuplicidadeNFComHelper.Validar(
                nota,
                autorizada.Protocolo,
                contextoCandidato.XmlAssinado,
                contextoCandidato.CaminhoXml);
            // A validation failure blocks, and the out parameters are left null.
            if (!validacao.Aprovado)
            {
                throw new TentativaEnvioBloqueadaException(validacao.Motivo);
            }

            // The out parameters are filled only on success, after validation.
            protocoloAutorizado = autorizada.Protocolo;
            recuperacao = validacao;
            return contextoCandidato;
        }

        /// <summary>
        /// Gathers batch identifiers from the attempts plus the current batch ID, dropping blanks
        /// and duplicates that differ only by case. For example, attempts "L1", "l1" and null with
        /// the current batch "L2" give ["L1", "L2"]. A null coordinator result becomes an empty DTO
        /// before validation.
        /// </summary>
        private IReadOnlyList<RecuperacaoProtocoloCandidatoDto> ConsultarEvidenciasLocaisPorProtocolo(
            IEnvioFiscalAdapter adapter,
            string numeroProtocolo,
            string? numeroLote,
            IEnumerable<TentativaEnvioDto> tentativas)
        {
            string[] caminhosLotes = (tentativas ?? Enumerable.Empty<TentativaEnvioDto>())
                .Select(item => item?.NumeroLote)
                .Append(numeroLote)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()!;

            RecuperacaoProtocoloResultadoDto resultado =
                _envioFiscalCoordinator.ConsultarEvidenciasLocaisPorProtocolo(adapter, numeroProtocolo, caminhosLotes)
                ?? new RecuperacaoProtocoloResultadoDto();
            ValidarResultadoBuscaProtocolo(resultado, "local do Emissor");
            // Passes an empty array as the second argument, whereas the server lookup passes the
            // local evidence there.
            return ValidarEDeduplicarEvidenciasProtocolo(resultado, Array.Empty<RecuperacaoProtocoloCandidatoDto>());
        }

        /// <summary>
        /// Asks the adapter's server for evidence by protocol and current batch. A null reply
        /// becomes an empty DTO. The result is checked with the label "no servidor" and then
        /// passed, together with the local evidence, to ValidarEDeduplicarEvidenciasProtocolo.
        /// </summary>
        private IReadOnlyList<RecuperacaoProtocoloCandidatoDto> ConsultarEvidenciasServidorPorProtocolo(
            IEnvioFiscalAdapter adapter,
            string numeroProtocolo,
            string? numeroLote,
            IReadOnlyList<RecuperacaoProtocoloCandidatoDto> evidenciasLocais)
        {
            RecuperacaoProtocoloResultadoDto resultado =
                adapter.ConsultarEvidenciasPorProtocolo(numeroProtocolo, numeroLote)
                ?? new RecuperacaoProtocoloResultadoDto();
            ValidarResultadoBuscaProtocolo(resultado, "no servidor");
            return ValidarEDeduplicarEvidenciasProtocolo(resultado, evidenciasLocais ?? Array.Empty<RecuperacaoProtocoloCandidatoDto>());
        }
    }
}
