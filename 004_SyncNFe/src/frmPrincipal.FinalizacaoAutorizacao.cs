/*
 * Finishes SEFAZ-confirmed NFe and NFCom authorizations on the WebService, and prepares NFe
 * resends. A processed XML is built from the signed document and the protocol, or a recovered one
 * is used. That XML is wrapped in an AutorizacaoFinalizarRequest and stored as a local pending
 * item: in _autorizacaoPendenteStore and in two in-memory dictionaries keyed "tipo:NotaFiscalID".
 * The local XML copy is saved, and only then is the WebService finalization called. When a step
 * fails, the failure is reported to the WebService. The reply decides whether the local pending
 * item is closed, reconciled or kept for a later cycle.
 */
using Emissor.Core.Models;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using SyriVia.Services.Invoices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        /// <summary>
        /// Returns false only when the resend was prepared on the WebService and every local trace
        /// of the pending item was removed. It returns true on each failure path: invalid
        /// identification, failed persistence or a failed WebService call. Each of those paths is
        /// logged first. autorizacoesReprocessadasNoCiclo is optional and is touched only on
        /// success.
        /// </summary>
        private bool TentarPrepararReenvioNFe(AutorizacaoFinalizarRequest request, string identificador, ISet<string> autorizacoesReprocessadasNoCiclo = null)
        {
            // A missing request, or a NotaFiscalID or TentativaEnvioID of zero or less, cannot be
            // prepared. Only a diagnostic is written, with NotaFiscalID 0 when the request is
            // null.
            if (request == null || request.NotaFiscalID <= 0 || request.TentativaEnvioID <= 0)
            {
                RegistrarDiagnosticoTecnicoRecuperacao("NFe", request?.NotaFiscalID ?? 0, new InvalidDataException("A pendência NFe não possui identificação válida para preparar o reenvio."));
                return true;
            }

            try
            {
                // The key is blanked so the persisted copy holds no company key; a fresh one is
                // created just before the WebService call.
                request.Key = string.Empty;
                // The PrepararReenvio state is persisted and mirrored in memory before the remote
                // call. If the call fails or the process stops, the item is still recorded in that
                // state.
                _autorizacaoPendenteStore.Salvar("NFe", request, AutorizacaoPendenteEstado.PrepararReenvio);
                _estadosAutorizacoesPendentes[identificador] = AutorizacaoPendenteEstado.PrepararReenvio;
            }
            catch (Exception exception)
            {
                RegistrarErroTecnicoFinalizacao(request, exception, "NFe", "persistência do estado de preparação do reenvio");
                return true;
            }

            try
            {
                request.Key = CriarKeyEmpresa();
                _apiClient.PrepararReenvioNFeAsync(new NFePrepararReenvioRequest
                {
                    Key = request.Key,
                    TentativaEnvioID = request.TentativaEnvioID,
                    NotaFiscalID = request.NotaFiscalID,
                    NumeroLote = request.NumeroLote,
                    Chave = request.Chave,
                    NumeroProtocolo = request.NumeroProtocolo,
                    StatusProtocolo = request.StatusProtocolo
                }).GetAwaiter().GetResult();

                // Cleanup runs only after the WebService call returned without throwing. It
                // removes the store entry, the pending request and its state, in that order.
                _autorizacaoPendenteStore.Remover("NFe", request.NotaFiscalID);
                _autorizacoesPendentesEmMemoria.TryRemove(identificador, out _);
                _estadosAutorizacoesPendentes.TryRemove(identificador, out _);
                autorizacoesReprocessadasNoCiclo?.Remove(identificador);
                return false;
            }
            catch (Exception exception)
            {
                RegistrarErroTecnicoFinalizacao(request, exception, "NFe", "preparação do reenvio no WebService");
                return true;
            }
        }
        /// <summary>
        /// Reports a finalization failure for an NFCom to the WebService and blocks until the reply
        /// arrives. A blank motivoFalha is replaced by a default message, and the result is cut to
        /// 4000 characters. A null request throws ArgumentNullException. Errors from the client
        /// call are not caught here.
        /// </summary>
        private AutorizacaoFalhaFinalizacaoDto RegistrarFalhaFinalizacaoNFCom(AutorizacaoFinalizarRequest request, string motivoFalha)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var falha = new AutorizacaoFalhaFinalizacaoNFComRequest
            {
                Key = CriarKeyEmpresa(),
                TentativaEnvioID = request.TentativaEnvioID,
                NotaFiscalID = request.NotaFiscalID,
                NumeroLote = request.NumeroLote,
                Chave = request.Chave,
                NumeroProtocolo = request.NumeroProtocolo,
                StatusProtocolo = request.StatusProtocolo,
                XmlProcessado = request.XmlProcessado,
                RecuperacaoDuplicidade = request.RecuperacaoDuplicidade,
                MotivoFalha = LimitarTexto(string.IsNullOrWhiteSpace(motivoFalha) ? "Falha ao persistir autorizacao confirmada na SEFAZ." : motivoFalha, 4000)
            };

            return _apiClient.RegistrarFalhaFinalizacaoNFComAsync(falha)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// Logs the raw error before anything else, then reports the failure with the fixed client
        /// message rather than the exception text. If reporting throws, both exceptions are logged
        /// together under etapa plus " | falha na reconciliacao", and null is returned. Null means
        /// the caller has no reply to act on.
        /// </summary>
        private AutorizacaoFalhaFinalizacaoDto TentarRegistrarFalhaFinalizacaoNFCom(
            AutorizacaoFinalizarRequest request,
            Exception falha,
            string etapa)
        {
            RegistrarErroBrutoFinalizacao(request, falha, "NFCom", etapa);

            try
            {
                return RegistrarFalhaFinalizacaoNFCom(request, MensagemFalhaFinalizacaoParaCliente("NFCom"));
            }
            catch (Exception registroFalha)
            {
                RegistrarErroBrutoFinalizacao(
                    request,
                    new AggregateException(falha, registroFalha),
                    "NFCom",
                    etapa + " | falha na reconciliacao");
                return null;
            }
        }

        /// <summary>
        /// Used when the WebService says the authorization was already finalized. Both confirmation
        /// flags are set to true, and the attempt ID and substitution flag come from the reply. A
        /// blank EmailStatus becomes "Pendente".
        /// </summary>
        private static AutorizacaoFinalizadaDto CriarResultadoReconciliado(AutorizacaoFalhaFinalizacaoDto reconciliacao)
        {
            return new AutorizacaoFinalizadaDto
            {
                FiscalFinalizado = true,
                XmlProcessadoSalvo = true,
                EnvioAnteriorSubstituido = reconciliacao.EnvioAnteriorSubstituido,
                TentativaEnvioID = reconciliacao.TentativaEnvioID,
                EmailStatus = string.IsNullOrWhiteSpace(reconciliacao.EmailStatus) ? "Pendente" : reconciliacao.EmailStatus
            };
        }

        /// <summary>
        /// Clears the local pending item first and then writes the audit diagnostic, so the
        /// diagnostic never blocks cleanup.
        /// </summary>
        private void AtualizarPendenciaLocalAposFinalizacao(string tipo, AutorizacaoFinalizarRequest request, AutorizacaoFinalizadaDto resultado)
        {
            RemoverPendenciaLocal(tipo, request.NotaFiscalID);
            RegistrarDiagnosticoSubstituicaoAuditada(tipo, request, resultado);
        }

        /// <summary>
        /// Exceptions are swallowed so that a logging failure cannot undo or interrupt a
        /// finalization that already succeeded.
        /// </summary>
        private static void RegistrarDiagnosticoSubstituicaoAuditada(string tipo, AutorizacaoFinalizarRequest request, AutorizacaoFinalizadaDto resultado)
        {
            try
            {
                Emissor.Infrastructure.Services.EmissorErrorLogWriter.WriteSubstituicaoAuditadaIfRequired(Utils.LogsPath(), tipo, request, resultado);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the entry from the durable store and from both in-memory dictionaries. Every
        /// place that tracks a pending item is cleared together.
        /// </summary>
        private void RemoverPendenciaLocal(string tipo, long notaFiscalID)
        {
            var identificador = ObterIdentificadorPendencia(tipo, notaFiscalID);
            _autorizacaoPendenteStore.Remover(tipo, notaFiscalID);
            _autorizacoesPendentesEmMemoria.TryRemove(identificador, out _);
            _estadosAutorizacoesPendentes.TryRemove(identificador, out _);
        }

        /// <summary>
        /// Three outcomes. AutorizacaoJaFinalizada is checked first: it builds a reconciled result,
        /// clears the pending item and returns true. FalhaRegistrada clears the pending item, logs
        /// a user message and returns true with reconciliado left null. A null reply, or one with
        /// neither flag, returns false and keeps the pending item.
        /// </summary>
        private bool TentarEncerrarPendenciaAposRegistroFalha(
            string tipo,
            AutorizacaoFinalizarRequest request,
            AutorizacaoFalhaFinalizacaoDto registro,
            out AutorizacaoFinalizadaDto reconciliado)
        {
            reconciliado = null;

            if (registro?.AutorizacaoJaFinalizada == true)
            {
                reconciliado = CriarResultadoReconciliado(registro);
                AtualizarPendenciaLocalAposFinalizacao(tipo, request, reconciliado);

                return true;
            }

            if (registro?.FalhaRegistrada != true)
            {
                return false;
            }

            RemoverPendenciaLocal(tipo, request.NotaFiscalID);

            // Uses the replay message when the request carries a usable fiscal identification.
            // Otherwise the message falls back to the document name for tipo plus a generic
            // warning.
            var identificacao = AutorizacaoReplayMensagem.TryObterIdentificacao(request, out var identificacaoFiscal)
                ? AutorizacaoReplayMensagem.CriarErroFinalizacaoRegistrado(tipo, identificacaoFiscal)
                : DocumentoFiscalMensagem.ObterNome(0, tipo)
                    + " com erro após autorização pela SEFAZ. A finalização no WebService não foi concluída; verifique a nota.";
            setLog(identificacao, false);

            return true;
        }

        /// <summary>
        /// Fixed text sent to the WebService as the failure reason. It says the SEFAZ authorization
        /// was kept for reconciliation.
        /// </summary>
        private static string MensagemFalhaFinalizacaoParaCliente(string tipo)
        {
            return tipo
                + " autorizada na SEFAZ, mas houve falha ao gravar os arquivos no servidor. "
                + "A autorização foi preservada para reconciliação.";
        }

        /// <summary>
        /// The log line holds the base exception message and both IDs, each 0 when the request is
        /// null. A null exception gives a default message. Logging errors are swallowed.
        /// </summary>
        private static void RegistrarErroBrutoFinalizacao(
            AutorizacaoFinalizarRequest request,
            Exception exception,
            string tipo,
            string etapa)
        {
            try
            {
                var mensagemErro = exception?.GetBaseException().Message
                    ?? "Erro não informado pelo WebService.";

                var mensagemLog =
                    $"Erro retornado pelo WebService na finalizacao {tipo}. Etapa: {etapa}. " +
                    $"Mensagem: {mensagemErro} " +
                    $"NotaFiscalID: {request?.NotaFiscalID ?? 0}. " +
                    $"TentativaEnvioID: {request?.TentativaEnvioID ?? 0}.";

                Emissor.Infrastructure.Services.EmissorErrorLogWriter.Write(Utils.LogsPath(), mensagemLog, exception);
            }
            catch
            {
            }
        }

        private static void RegistrarErroTecnicoFinalizacaoNFCom(
            AutorizacaoFinalizarRequest request,
            Exception exception,
            string etapa)
        {
            RegistrarErroTecnicoFinalizacao(request, exception, "NFCom", etapa);
        }

        /// <summary>
        /// Unlike RegistrarErroBrutoFinalizacao, the exception message is not put in the text. Only
        /// the stage and IDs are, and the exception itself goes to the writer.
        /// </summary>
        private static void RegistrarErroTecnicoFinalizacao(
            AutorizacaoFinalizarRequest request,
            Exception exception,
            string tipo,
            string etapa)
        {
            try
            {
                var mensagemLog =
                    $"Falha tecnica na finalizacao {tipo}. Etapa: {etapa}. " +
                    $"NotaFiscalID: {request?.NotaFiscalID ?? 0}. " +
                    $"TentativaEnvioID: {request?.TentativaEnvioID ?? 0}.";

                Emissor.Infrastructure.Services.EmissorErrorLogWriter.Write(Utils.LogsPath(), mensagemLog, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a recovery diagnostic naming the document and NotaFiscalID. Failures of the log
        /// writer are ignored.
        /// </summary>
        private static void RegistrarDiagnosticoTecnicoRecuperacao(string documento, long notaFiscalID, Exception exception)
        {
            try
            {
                Emissor.Infrastructure.Services.EmissorErrorLogWriter.Write(
                    Utils.LogsPath(),
                    $"Diagnóstico técnico da recuperação de {documento}. NotaFiscalID: {notaFiscalID}.",
                    exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the attempt ID and lot number from the context and marks the authorization as
        /// confirmed at once. That flag stays true even when null is returned. The request is
        /// registered in memory with state Finalizacao before the durable store is touched. It then
        /// persists the pending item, runs aposPersistirPendencia, calls the WebService and
        /// validates the reply. On success it clears the pending item. On failure it reports to the
        /// WebService, and the reply decides between a reconciled result, null with the item
        /// closed, or null with the item kept.
        /// </summary>
        private AutorizacaoFinalizadaDto FinalizarAutorizacaoNoWebService(string tipo, ContextoEnvioFiscal contexto, AutorizacaoFinalizarRequest request, Action aposPersistirPendencia = null)
        {
            request.TentativaEnvioID = contexto.Tentativa.ID;
            request.NumeroLote = contexto.Tentativa.NumeroLote;
            contexto.AutorizacaoConfirmada = true;

            var identificador = ObterIdentificadorPendencia(tipo, request.NotaFiscalID);
            _autorizacoesPendentesEmMemoria[identificador] = request;
            _estadosAutorizacoesPendentes[identificador] = AutorizacaoPendenteEstado.Finalizacao;

            try
            {
                // The pending item is stored without a key; a new key is created for the
                // WebService call below.
                request.Key = string.Empty;
                _autorizacaoPendenteStore.Salvar(tipo, request);
                // The callback, which saves the local XML copy, runs only after the pending item
                // is stored. An exception thrown from it is handled like a persistence failure.
                aposPersistirPendencia?.Invoke();
            }
            catch (Exception exception)
            {
                // When persistence fails, NFCom and NFe report the failure. If the reply closes
                // the pending item through the FalhaRegistrada path, reconciliado is null, so null
                // is returned anyway. Any other tipo returns null without reporting.
                if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase))
                {
                    var registroFalhaPersistencia = TentarRegistrarFalhaFinalizacaoNFCom(
                        request,
                        exception,
                        "persistencia da pendencia local");

                    if (TentarEncerrarPendenciaAposRegistroFalha(tipo, request, registroFalhaPersistencia, out var reconciliado))
                    {
                        contexto.AutorizacaoConfirmada = true;
                        return reconciliado;
                    }

                    return null;
                }

                if (string.Equals(tipo, "NFe", StringComparison.OrdinalIgnoreCase))
                {
                    var registroFalhaPersistencia = TentarRegistrarFalhaFinalizacaoNFe(
                        request,
                        exception,
                        "persistencia da pendencia local");

                    if (TentarEncerrarPendenciaAposRegistroFalha(tipo, request, registroFalhaPersistencia, out var reconciliado))
                    {
                        contexto.AutorizacaoConfirmada = true;
                        return reconciliado;
                    }
                }

                return null;
            }

            try
            {
                request.Key = CriarKeyEmpresa();
                // Any tipo other than NFCom, compared without case, goes to the NFe endpoint.
                var resultado = string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase)
                    ? _apiClient.FinalizarAutorizacaoNFComAsync(request).GetAwaiter().GetResult()
                    : _apiClient.FinalizarAutorizacaoNFeAsync(request).GetAwaiter().GetResult();

                // A reply that fails validation throws into the catch below. It is then handled
                // like a failed call, so the pending item is only cleared through the failure
                // report.
                ValidarResultadoFinalizacao(request, resultado, tipo);
                contexto.AutorizacaoConfirmada = true;
                AtualizarPendenciaLocalAposFinalizacao(tipo, request, resultado);

                return resultado;
            }
            catch (Exception exception)
            {
                if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase))
                {
                    var registroFalha = TentarRegistrarFalhaFinalizacaoNFCom(
                        request,
                        exception,
                        "chamada de finalizacao no WebService");

                    if (TentarEncerrarPendenciaAposRegistroFalha(tipo, request, registroFalha, out var reconciliado))
                    {
                        contexto.AutorizacaoConfirmada = true;
                        return reconciliado;
                    }

                    return null;
                }

                if (string.Equals(tipo, "NFe", StringComparison.OrdinalIgnoreCase))
                {
                    var registroFalha = TentarRegistrarFalhaFinalizacaoNFe(
                        request,
                        exception,
                        "chamada de finalizacao no WebService");

                    if (TentarEncerrarPendenciaAposRegistroFalha(tipo, request, registroFalha, out var reconciliado))
                    {
                        contexto.AutorizacaoConfirmada = true;
                        return reconciliado;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Accepts a reply only when it is non-null, echoes the same TentativaEnvioID, and confirms
        /// both fiscal finalization and the saved processed XML. For example, a request for attempt
        /// 57 answered with 58 throws with both numbers in the message.
        /// </summary>
        private static void ValidarResultadoFinalizacao(AutorizacaoFinalizarRequest request, AutorizacaoFinalizadaDto resultado, string tipo)
        {
            if (resultado == null)
            {
                throw new InvalidDataException("O WebService não retornou a finalização da " + tipo + ".");
            }

            if (resultado.TentativaEnvioID != request.TentativaEnvioID)
            {
                throw new InvalidDataException(
                    $"O WebService confirmou uma tentativa diferente da solicitada para {tipo}. " +
                    $"Esperada: {request.TentativaEnvioID}. Recebida: {resultado.TentativaEnvioID}.");
            }

            if (!resultado.FiscalFinalizado || !resultado.XmlProcessadoSalvo)
            {
                throw new InvalidDataException("O WebService não confirmou a finalização fiscal e o salvamento do XML processado da " + tipo + ".");
            }
        }

        /// <summary>
        /// Builds the key shared by the store and both dictionaries. For example, tipo "NFe" and
        /// 123 give "NFe:123".
        /// </summary>
        private static string ObterIdentificadorPendencia(string tipo, long notaFiscalID)
        {
            return tipo + ":" + notaFiscalID;
        }

        /// <summary>
        /// Writes the same document under the same name, prefix_chave.xml, into both folders and
        /// creates them when absent. Every error, including a missing root element, is only logged,
        /// so a failed local copy never stops the finalization.
        /// </summary>
        private void SalvarXmlProcessadoLocal(XmlDocument document, string xmlRoot, string guardaRoot, string prefixo, string chave)
        {
            try
            {
                if (document?.DocumentElement == null)
                {
                    throw new InvalidOperationException("XML processado não foi gerado.");
                }

                Directory.CreateDirectory(xmlRoot);
                Directory.CreateDirectory(guardaRoot);

                var nomeArquivo = prefixo + "_" + chave + ".xml";
                Utils.SaveXmlDocument(document, Path.Combine(xmlRoot, nomeArquivo));
                Utils.SaveXmlDocument(document, Path.Combine(guardaRoot, nomeArquivo));
            }
            catch (Exception ex)
            {
                setLog("Falha ao salvar a cópia local do XML processado " + prefixo + "_" + chave + ".xml: " + ex.Message, true);
            }
        }

        /// <summary>
        /// In duplicate recovery the key comes from the protocol, normalized. Otherwise it comes
        /// from the attempt in the context. Either way it must be exactly 44 characters. A
        /// DataEnvio of DateTime.MinValue becomes the current time. The original duplicate return
        /// is kept only in recovery mode, and is empty otherwise.
        /// </summary>
        private static AutorizacaoFinalizarRequest CriarFinalizacaoNFe(NFe nota, Protocolo protocolo, XmlDocument xmlProcessado, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade, string retornoDuplicidadeOriginal = null)
        {
            var chave = recuperacaoDuplicidade
                ? EnvioFiscalCoordinator.NormalizarChave(protocolo?.Chave)
                : ObterChaveAutorizada(contexto, protocolo?.Chave);
            if (chave.Length != 44)
            {
                throw new InvalidOperationException("A autorização recuperada da SEFAZ não possui chave fiscal válida.");
            }

            return new AutorizacaoFinalizarRequest
            {
                TentativaEnvioID = contexto.Tentativa.ID,
                NotaFiscalID = nota.NotaFiscalID,
                NumeroLote = contexto.Tentativa.NumeroLote,
                Chave = chave,
                XmlProcessado = xmlProcessado.OuterXml,
                NumeroProtocolo = protocolo.Numero_Protocolo,
                StatusProtocolo = protocolo.Status_Protocolo,
                Motivo = protocolo.Motivo_Protocolo,
                DataAutorizacao = protocolo.Data_Autorizada,
                DataEnvio = dataEnvio == DateTime.MinValue ? DateTime.Now : dataEnvio,
                Versao = versao,
                ProtocoloAprovacao = protocolo.InfProt?.InnerXml ?? string.Empty,
                FormatoDanfe = (int)nota.InfoNfe.Identificacao.Formato_impressao,
                TipoEmissao = (int)nota.InfoNfe.Identificacao.Forma_emissao,
                ProcessoEmissao = (int)nota.InfoNfe.Identificacao.Processo,
                RecuperacaoDuplicidade = recuperacaoDuplicidade,
                RetornoDuplicidadeOriginal = recuperacaoDuplicidade ? FiscalDuplicateRecoveryHistoryFormatter.NormalizeOriginalReturn(retornoDuplicidadeOriginal) : string.Empty
            };
        }

        /// <summary>
        /// Same rules as CriarFinalizacaoNFe. FormatoDanfe is fixed at 0, TipoEmissao comes from
        /// Identificacao.Tipo, and a QR code URL is added; it is empty when it cannot be built.
        /// </summary>
        private static AutorizacaoFinalizarRequest CriarFinalizacaoNFCom(NFCom nota, NFComProtocolo protocolo, XmlDocument xmlProcessado, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade, string retornoDuplicidadeOriginal = null)
        {
            var chave = recuperacaoDuplicidade
                ? EnvioFiscalCoordinator.NormalizarChave(protocolo?.Chave)
                : ObterChaveAutorizada(contexto, protocolo?.Chave);
            if (chave.Length != 44)
            {
                throw new InvalidOperationException("A autorizacao recuperada da SEFAZ nao possui chave fiscal valida.");
            }

            return new AutorizacaoFinalizarRequest
            {
                TentativaEnvioID = contexto.Tentativa.ID,
                NotaFiscalID = nota.NotaFiscalID,
                NumeroLote = contexto.Tentativa.NumeroLote,
                Chave = chave,
                XmlProcessado = xmlProcessado.OuterXml,
                NumeroProtocolo = protocolo.Numero_Protocolo,
                StatusProtocolo = protocolo.Status_Protocolo,
                Motivo = protocolo.Motivo_Protocolo,
                DataAutorizacao = protocolo.Data_Autorizada,
                DataEnvio = dataEnvio == DateTime.MinValue ? DateTime.Now : dataEnvio,
                Versao = versao,
                ProtocoloAprovacao = protocolo.InfProt?.InnerXml ?? string.Empty,
                FormatoDanfe = 0,
                TipoEmissao = (int)nota.InfoNfcom.Identificacao.Tipo,
                ProcessoEmissao = (int)nota.InfoNfcom.Identificacao.Processo,
                QRCodeURLNota = ObterQRCodeNFComSeguro(nota, chave),
                RecuperacaoDuplicidade = recuperacaoDuplicidade,
                RetornoDuplicidadeOriginal = recuperacaoDuplicidade ? FiscalDuplicateRecoveryHistoryFormatter.NormalizeOriginalReturn(retornoDuplicidadeOriginal) : string.Empty
            };
        }

        /// <summary>
        /// A recovered processed XML is used as it stands; otherwise one is built from the signed
        /// XML and the protocol. The closure captures the key so that the local copy is saved only
        /// after the pending item is persisted.
        /// </summary>
        private AutorizacaoFinalizadaDto FinalizarAutorizacaoNFeConfirmada(NFe nota, Protocolo protocolo, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade = false, XmlDocument xmlProcessadoRecuperado = null, string retornoDuplicidadeOriginal = null)
        {
            try
            {
                var processado = xmlProcessadoRecuperado ?? MontarXmlProcessadoCanonico(contexto.XmlAssinado, protocolo?.InfProt, "NFe", "infNFe", "nfeProc", "protNFe", "http://www.portalfiscal.inf.br/nfe", versao);
                var request = CriarFinalizacaoNFe(nota, protocolo, processado, contexto, dataEnvio, versao, recuperacaoDuplicidade, retornoDuplicidadeOriginal);
                var chave = request.Chave;

                return FinalizarAutorizacaoNoWebService("NFe", contexto, request, () =>
                {
                    SalvarXmlProcessadoLocal(processado, _xmlPath, _guarda, "NFe", chave);
                });
            }
            catch (Exception exception)
            {
                // An exception that reaches here, for example while building the XML or the
                // request, is turned into a durable local block. The diagnostic is written only
                // when that block did not close the pending item. Null is returned in both cases.
                if (!RegistrarBloqueioDuravelNFe(nota, protocolo, contexto, dataEnvio, versao, recuperacaoDuplicidade, exception, xmlProcessadoRecuperado, retornoDuplicidadeOriginal))
                {
                    RegistrarDiagnosticoTecnicoRecuperacao(DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo), nota.NotaFiscalID, exception);
                }

                return null;
            }
        }

        private AutorizacaoFinalizadaDto FinalizarAutorizacaoNFComConfirmada(NFCom nota, NFComProtocolo protocolo, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade = false, XmlDocument xmlProcessadoRecuperado = null, string retornoDuplicidadeOriginal = null)
        {
            try
            {
                var processado = xmlProcessadoRecuperado ?? MontarXmlProcessadoCanonico(contexto.XmlAssinado, protocolo?.InfProt, "NFCom", "infNFCom", "nfcomProc", "protNFCom", "http://www.portalfiscal.inf.br/nfcom", versao);
                var request = CriarFinalizacaoNFCom(nota, protocolo, processado, contexto, dataEnvio, versao, recuperacaoDuplicidade, retornoDuplicidadeOriginal);
                var chave = request.Chave;

                return FinalizarAutorizacaoNoWebService("NFCom", contexto, request, () =>
                {
                    // NFCom copies go to their own folders with the prefix "NFcom".
                    SalvarXmlProcessadoLocal(processado, _xmlPathNFCom, _guardaNFCom, "NFcom", chave);
                });
            }
            catch (Exception exception)
            {
                if (!RegistrarBloqueioDuravelNFCom(nota, protocolo, contexto, dataEnvio, versao, recuperacaoDuplicidade, exception, xmlProcessadoRecuperado, retornoDuplicidadeOriginal))
                {
                    RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, exception);
                }

                return null;
            }
        }

        /// <summary>
        /// Builds a new document shaped as a wrapper element (for example nfeProc) holding a deep
        /// copy of the signed root and a protocol element around infProt. Both the wrapper and the
        /// protocol element carry the version attribute and use the given namespace. The signed
        /// root's local name must match nomeDocumento exactly, and infProt must exist, or it
        /// throws.
        /// </summary>
        private static XmlDocument MontarXmlProcessadoCanonico(XmlDocument xmlAssinado, XmlNode infProt, string nomeDocumento, string nomeInformacao, string nomeProcessado, string nomeProtocolo, string xmlNamespace, string versaoPadrao)
        {
            if (xmlAssinado?.DocumentElement == null || !string.Equals(xmlAssinado.DocumentElement.LocalName, nomeDocumento, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("XML assinado canônico de " + nomeDocumento + " não foi localizado.");
            }

            if (infProt == null)
            {
                throw new InvalidOperationException("Protocolo de autorização de " + nomeDocumento + " não foi localizado.");
            }

            // The version is read from the information element's "versao" attribute. When that
            // element or the attribute is absent or blank, versaoPadrao is used.
            var nodeInformacao = xmlAssinado.SelectSingleNode("//*[local-name()='" + nomeInformacao + "']") as XmlElement;

            var versao = nodeInformacao?.GetAttribute("versao");
            if (string.IsNullOrWhiteSpace(versao))
            {
                versao = versaoPadrao;
            }

            var processado = new XmlDocument { PreserveWhitespace = false };
            processado.AppendChild(processado.CreateXmlDeclaration("1.0", "utf-8", null));

            var procElement = processado.CreateElement(nomeProcessado, xmlNamespace);
            procElement.SetAttribute("versao", versao);
            processado.AppendChild(procElement);

            procElement.AppendChild(processado.ImportNode(xmlAssinado.DocumentElement, true));

            var protocoloElement = processado.CreateElement(nomeProtocolo, xmlNamespace);
            protocoloElement.SetAttribute("versao", versao);
            protocoloElement.AppendChild(processado.ImportNode(infProt, true));
            procElement.AppendChild(protocoloElement);

            return processado;
        }

        /// <summary>
        /// Records the pending item without calling finalization. XmlProcessado falls back to the
        /// signed XML when nothing was recovered. The local failure text is appended to Motivo and
        /// the result is cut to 255 characters. Returns true only when the WebService reply closed
        /// the pending item. Any exception, including one from persisting, is logged together with
        /// the original failure, and false is returned.
        /// </summary>
        private bool RegistrarBloqueioDuravelNFe(NFe nota, Protocolo protocolo, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade, Exception falhaOriginal, XmlDocument xmlProcessadoRecuperado = null, string retornoDuplicidadeOriginal = null)
        {
            try
            {
                var request = CriarFinalizacaoNFe(nota, protocolo, xmlProcessadoRecuperado ?? contexto.XmlAssinado, contexto, dataEnvio, versao, recuperacaoDuplicidade, retornoDuplicidadeOriginal);
                request.Motivo = LimitarTexto(request.Motivo + " | Falha local após autorização: " + falhaOriginal.Message, 255);
                RegistrarPendenciaDuravelSemFinalizar("NFe", contexto, request);
                var registroFalhaPersistencia = TentarRegistrarFalhaFinalizacaoNFe(request, falhaOriginal, "montagem da finalizacao local");
                if (TentarEncerrarPendenciaAposRegistroFalha("NFe", request, registroFalhaPersistencia, out _))
                {
                    contexto.AutorizacaoConfirmada = true;
                    return true;
                }
            }
            catch (Exception bloqueioException)
            {
                RegistrarErroTecnicoFinalizacao(
                    null,
                    new AggregateException(falhaOriginal, bloqueioException),
                    "NFe",
                    "persistencia do bloqueio local");
            }

            return false;
        }

        /// <summary>
        /// NFCom counterpart of RegistrarBloqueioDuravelNFe, with the same order of steps and the
        /// same return rule.
        /// </summary>
        private bool RegistrarBloqueioDuravelNFCom(NFCom nota, NFComProtocolo protocolo, ContextoEnvioFiscal contexto, DateTime dataEnvio, string versao, bool recuperacaoDuplicidade, Exception falhaOriginal, XmlDocument xmlProcessadoRecuperado = null, string retornoDuplicidadeOriginal = null)
        {
            try
            {
                var request = CriarFinalizacaoNFCom(nota, protocolo, xmlProcessadoRecuperado ?? contexto.XmlAssinado, contexto, dataEnvio, versao, recuperacaoDuplicidade, retornoDuplicidadeOriginal);
                request.Motivo = LimitarTexto(request.Motivo + " | Falha local após autorização: " + falhaOriginal.Message, 255);
                RegistrarPendenciaDuravelSemFinalizar("NFCom", contexto, request);
                var registroFalhaPersistencia = TentarRegistrarFalhaFinalizacaoNFCom(request, falhaOriginal, "montagem da finalizacao local");
                if (TentarEncerrarPendenciaAposRegistroFalha("NFCom", request, registroFalhaPersistencia, out _))
                {
                    contexto.AutorizacaoConfirmada = true;
                    return true;
                }
            }
            catch (Exception bloqueioException)
            {
                RegistrarErroTecnicoFinalizacaoNFCom(
                    null,
                    new AggregateException(falhaOriginal, bloqueioException),
                    "persistencia do bloqueio local");
            }

            return false;
        }

        /// <summary>
        /// Takes the attempt ID and lot number from the context and blanks the key. The request is
        /// registered in memory with state Finalizacao before the store is written. If the store
        /// throws, the in-memory entries stay and the exception reaches the caller.
        /// </summary>
        private void RegistrarPendenciaDuravelSemFinalizar(string tipo, ContextoEnvioFiscal contexto, AutorizacaoFinalizarRequest request)
        {
            request.TentativaEnvioID = contexto.Tentativa.ID;
            request.NumeroLote = contexto.Tentativa.NumeroLote;
            request.Key = string.Empty;

            var identificador = ObterIdentificadorPendencia(tipo, request.NotaFiscalID);
            _autorizacoesPendentesEmMemoria[identificador] = request;
            _estadosAutorizacoesPendentes[identificador] = AutorizacaoPendenteEstado.Finalizacao;
            _autorizacaoPendenteStore.Salvar(tipo, request);
        }

        /// <summary>
        /// Null or empty text, and text within the limit, come back unchanged. For example, a
        /// 300-character Motivo with limit 255 keeps its first 255 characters.
        /// </summary>
        private static string LimitarTexto(string texto, int tamanhoMaximo)
        {
            if (string.IsNullOrEmpty(texto) || texto.Length <= tamanhoMaximo)
            {
                return texto;
            }

            return texto.Substring(0, tamanhoMaximo);
        }

        /// <summary>
        /// The key always comes from the current attempt and is normalized. Anything other than 44
        /// characters after normalization throws.
        /// </summary>
        private static string ObterChaveAutorizada(ContextoEnvioFiscal contexto, string chaveProtocolo)
        {
            var chave = EnvioFiscalCoordinator.NormalizarChave(contexto?.Tentativa?.Chave);
            if (chave.Length != 44)
            {
                throw new InvalidOperationException("A autorização retornada pela SEFAZ não possui chave fiscal válida.");
            }

            return chave;
        }

        /// <summary>
        /// Any exception while building the QR code URL gives an empty string, so the finalization
        /// request is still created.
        /// </summary>
        private static string ObterQRCodeNFComSeguro(NFCom nota, string chave)
        {
            try
            {
                return NFModelo62_lib.Utils.UrlQRCode(nota.InfoNfcom.Emitente.Endereco.Uf, nota.InfoNfcom.Identificacao.Ambiente, chave);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
