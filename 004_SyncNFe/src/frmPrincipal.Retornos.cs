/*
 * Handles SEFAZ returns for NF-e and NFCom lots and turns each note's result into a finished
 * authorization, a stored rejection, or an attempt kept active for retry. lote_MsgRetorno switches
 * on the lot status: a lot still in processing or suspended is queried again after a blocking
 * wait, and a finished lot has each of its notes sorted into authorized, denied, duplicate or
 * rejected. ProcessarRetornoNFCom handles each NFCom note the same way and recovers duplicates by
 * querying SEFAZ by key. Both read the lot's context from _contextosNFe or _contextosNFCom, then
 * release the reservations and drop the lot's entries. uploadXML sends local XML files that the
 * API asks for.
 */
using NFModelo5565_lib.SEFAZ;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;

namespace SyncNFe;

public partial class frmPrincipal
{
    #region Notify
    /// <summary>
    /// The sender is the Lote itself. Every SEFAZ call here is awaited synchronously, so the
    /// calling thread blocks for the network time plus any 60-second sleep.
    /// </summary>
    private void lote_MsgRetorno(object sender, NFModelo5565_lib.NFeEventArgs e)
    {
        var lote = (Lote)sender;

        switch (lote.StatusLote)
        {
            case eStatusLote.EmProcessamento:
                // Waits one minute, then asks for the lot result again using the lot's own
                // environment and state.
                Thread.Sleep(60000);
                lote.ConsultarLote(lote.Ambiente, lote.UF).GetAwaiter().GetResult();
                break;

            case eStatusLote.Suspenso:

                // Example: if the last send was 20 minutes ago, TotalMinutes is 20, which is over
                // 15, so the lot is sent again before the wait and query. At 10 minutes only the
                // wait and query run.
                TimeSpan tempo = DateTime.Now - lote.Data_Ultimo_Envio;

                if (tempo.TotalMinutes > 15)
                {
                    lote.Enviar(lote.Ambiente, lote.UF).GetAwaiter().GetResult();
                }

                Thread.Sleep(60000);

                lote.ConsultarLote(lote.Ambiente, lote.UF).GetAwaiter().GetResult();
                break;

            case eStatusLote.Concluido:
            case eStatusLote.Sucesso:

                // The raw return is saved under _guarda/<lot id>/Protocolo_<lot id>.xml before any
                // note is processed.
                Utils.SaveXmlDocument(e.Document,
                    Path.Combine(_guarda, lote.Id, $"Protocolo_{lote.Id}.xml"));

            foreach (var nota in lote.Notas_Fiscais)
            {
                // A note counts as authorized only when it has a protocol flagged Autorizada.
                // Every other note, with or without a protocol, goes to the rejection and
                // duplicate handling below.
                if (nota.InfoNfe.Protocolo != null && nota.InfoNfe.Protocolo.Autorizada)
                {
                        // Finishing the authorization needs the lot's stored context. Without it,
                        // the autoaccept is closed with an error that carries the protocol status,
                        // and the loop moves to the next note. That note's reservation is still
                        // released after the loop.
                        if (!_contextosNFe.TryGetValue(lote, out var contextoAutorizacao))
                        {
                            EncerrarAutoaceiteNFeComErro(nota, "Autoaceite não concluído: autorização confirmada pela SEFAZ, porém sem contexto canônico para finalizar.", nota.InfoNfe.Protocolo.Status_Protocolo);
                            continue;
                        }

                        var autorizacaoFinalizada = FinalizarAutorizacaoNFeConfirmada(
                            nota,
                            nota.InfoNfe.Protocolo,
                            contextoAutorizacao,
                            lote.Data_Recibo,
                            lote.Versao);
                        // A null result means finishing did not complete, so no success message is
                        // logged.
                        if (autorizacaoFinalizada != null)
                        {
                            setLog(MensagemSucessoEnvioFiscal.Criar(
                                    nota.InfoNfe.Identificacao.Modelo,
                                    nota.InfoNfe.Identificacao.Numero,
                                    nota.InfoNfe.Identificacao.Serie,
                                    autorizacaoFinalizada.EmailStatus),
                                true);
                        }
                }
                else
                {
                    string strmotivo = "";

                    if (nota.InfoNfe.Protocolo != null)
                    {
                        // A denial is recognized either by the text "Uso Denegado" in the reason
                        // or by status 301, 302 or 303. Only denials get the access key added to
                        // the reason.
                        bool isUsoDenegado =
                            nota.InfoNfe.Protocolo.Motivo_Protocolo.Contains("Uso Denegado")
                            || nota.InfoNfe.Protocolo.Status_Protocolo == 301
                            || nota.InfoNfe.Protocolo.Status_Protocolo == 302
                            || nota.InfoNfe.Protocolo.Status_Protocolo == 303;

                        if (isUsoDenegado)
                        {
                            strmotivo =
                                $"{nota.InfoNfe.Protocolo.Status_Protocolo} - {nota.InfoNfe.Protocolo.Motivo_Protocolo} [chNFe:{nota.InfoNfe.Protocolo.Chave}]";
                        }
                        else
                        {
                            strmotivo =
                                $"{nota.InfoNfe.Protocolo.Status_Protocolo} - {nota.InfoNfe.Protocolo.Motivo_Protocolo}";
                        }

                        var motivoLog = $"[ N{nota.InfoNfe.Identificacao.Numero} S{nota.InfoNfe.Identificacao.Serie} Motivo:{strmotivo}]";

                        // The duplicate check reads both the composed reason text and the protocol
                        // status. It may return the key of the note that SEFAZ already has on
                        // record.
                        var dupInfo = DuplicidadeNFeHelper.ObterDadosDuplicidade(strmotivo, nota.InfoNfe.Protocolo.Status_Protocolo);
                        if (dupInfo.EhDuplicidade)
                        {
                            // The key from the duplicate message is used first. The protocol's own
                            // key is used when that key is null or empty.
                            var chaveParaConsulta = string.IsNullOrEmpty(dupInfo.Chave)
                                ? nota.InfoNfe.Protocolo.Chave
                                : dupInfo.Chave;
                            System.Xml.XmlDocument? documentoConsulta = null;
                            NFModelo5565_lib.SEFAZ.Protocolo? protocoloConsultado = null;
                            NFModelo5565_lib.ResultadoRecuperacaoDuplicidadeNFe? validacaoDuplicidade = null;
                            ContextoEnvioFiscal? contextoAutorizacaoReparo = null;
                            List<string> chavesConsultadas = new();
                            string evidenciaFonteLog = string.Empty;
                            string evidenciaProtocoloOrigemLog = string.Empty;

                            // Model 55 goes through RecuperarDuplicidadeNFe55, which also supplies
                            // the context, the keys it queried and the evidence used in the final
                            // reason text. The last argument says whether the key came from the
                            // duplicate message.
                            if (nota.InfoNfe.Identificacao.Modelo == 55)
                            {
                                try
                                {
                                    var recuperacao = RecuperarDuplicidadeNFe55(nota, lote, chaveParaConsulta, strmotivo, !string.IsNullOrWhiteSpace(dupInfo.Chave));
                                    documentoConsulta = recuperacao.DocumentoConsulta;
                                    protocoloConsultado = recuperacao.Protocolo;
                                    validacaoDuplicidade = recuperacao.Recuperacao;
                                    contextoAutorizacaoReparo = recuperacao.Contexto;
                                    chavesConsultadas = recuperacao.ChavesConsultadas;
                                    evidenciaFonteLog = contextoAutorizacaoReparo.EvidenciaProtocoloFonte;
                                    evidenciaProtocoloOrigemLog = recuperacao.EvidenciaProtocolo?.ProtocoloOrigemRelativa ?? string.Empty;
                                }
                                catch (Exception ex)
                                {
                                    // An exception during recovery is logged as a technical
                                    // diagnostic and turned into a failed validation that carries
                                    // the exception message. The note then takes the rejection
                                    // path instead of the exception leaving the loop.
                                    RegistrarDiagnosticoTecnicoRecuperacao(
                                        DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo),
                                        nota.NotaFiscalID,
                                        ex);
                                    validacaoDuplicidade = new NFModelo5565_lib.ResultadoRecuperacaoDuplicidadeNFe
                                    {
                                        Aprovado = false,
                                        Motivo = ex.Message
                                    };
                                }
                            }
                            else
                            {
                                // Every other model queries the note by key directly, parses the
                                // response, and checks the returned protocol against the note and
                                // the lot.
                                var retornoConsulta = Lote.ConsultarNFe(
                                    chaveParaConsulta,
                                    nota.InfoNfe.Identificacao.Ambiente,
                                    _versao,
                                    lote.UF,
                                    nota.Certificate,
                                    nota.InfoNfe.Identificacao.Forma_emissao
                                ).GetAwaiter().GetResult();
                                documentoConsulta = new System.Xml.XmlDocument();
                                documentoConsulta.LoadXml(retornoConsulta);
                                protocoloConsultado = NFModelo5565_lib.SEFAZ.NFeSerializer.GetProtocoloDeConsultaNFe(chaveParaConsulta, documentoConsulta);
                                validacaoDuplicidade = ValidarDuplicidadeNFe(nota, protocoloConsultado!, lote);
                            }

                            if (validacaoDuplicidade.Aprovado)
                            {
                                // The query result is saved as Protocolo_ConsultaNFe_<lot id>.xml
                                // only when validation approved it.
                                Utils.SaveXmlDocument(documentoConsulta,
                                    Path.Combine(_guarda, lote.Id, $"Protocolo_ConsultaNFe_{lote.Id}.xml"));

                                // A context returned by the model 55 recovery is used as it is.
                                // Otherwise, and for every other model, the context is looked up
                                // in _contextosNFe for this lot.
                                if (contextoAutorizacaoReparo == null
                                    && !_contextosNFe.TryGetValue(lote, out contextoAutorizacaoReparo))
                                {
                                    EncerrarAutoaceiteNFeComErro(
                                        nota,
                                        "Duplicidade validada, mas o autoaceite não foi concluído porque o contexto canônico não foi localizado.",
                                        protocoloConsultado?.Status_Protocolo);
                                }
                                else

                                {
                                    // The true flag and XmlProcessado pass the validated duplicate
                                    // XML into the finishing step. For model 55 the reason also
                                    // records the queried keys, the anchor attempt, the evidence
                                    // attempt (IDs of zero or less show as not associated), the
                                    // evidence lot, the XML path and the evidence sources.
                                    var autorizacaoFinalizada = FinalizarAutorizacaoNFeConfirmada(
                                        nota,
                                        protocoloConsultado!,
                                        contextoAutorizacaoReparo!,
                                        DateTime.Now,
                                        _versao,
                                        true,
                                        validacaoDuplicidade.XmlProcessado,
                                        nota.InfoNfe.Identificacao.Modelo == 55
                                            ? $"{strmotivo}; Chaves consultadas: {string.Join(", ", chavesConsultadas)}; Tentativa âncora: {contextoAutorizacaoReparo!.Tentativa.ID}; Tentativa da evidência: {(contextoAutorizacaoReparo.EvidenciaProtocoloTentativaEnvioID <= 0 ? "não associada" : contextoAutorizacaoReparo.EvidenciaProtocoloTentativaEnvioID.ToString())}; Lote da evidência: {(string.IsNullOrWhiteSpace(contextoAutorizacaoReparo.EvidenciaProtocoloLote) ? "não informado" : contextoAutorizacaoReparo.EvidenciaProtocoloLote)}; XML: {contextoAutorizacaoReparo.CaminhoXml}; Origem da evidência: {(string.IsNullOrWhiteSpace(evidenciaFonteLog) ? "não utilizada" : evidenciaFonteLog)}; Arquivo do protocolo: {(string.IsNullOrWhiteSpace(evidenciaProtocoloOrigemLog) ? "não utilizado" : evidenciaProtocoloOrigemLog)}"
                                            : strmotivo);
                                    if (autorizacaoFinalizada != null)
                                    {
                                        setLog(MensagemSucessoEnvioFiscal.Criar(
                                                nota.InfoNfe.Identificacao.Modelo,
                                                nota.InfoNfe.Identificacao.Numero,
                                                nota.InfoNfe.Identificacao.Serie,
                                                autorizacaoFinalizada.EmailStatus),
                                            true);
                                    }
                                }
                            }
                            else
                            {
                                // The failure history combines the queried protocol (which may be
                                // null), the validation reason and the original reason. It is
                                // stored as a rejection, and the attempt is marked for manual
                                // handling with the original protocol status.
                                var motivoFalhaConsulta = CriarHistoricoFalhaDuplicidadeNFe(
                                    nota,
                                    protocoloConsultado,
                                    validacaoDuplicidade.Motivo,
                                    strmotivo);
                                PersistirRejeicaoNFe(nota.NotaFiscalID, motivoFalhaConsulta);
                                MarcarTentativaNFeErroManual(nota, motivoFalhaConsulta, nota.InfoNfe.Protocolo.Status_Protocolo);
                                var nomeDocCons = DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo);
                                var mensagemRejeicao =
                                    $"{nomeDocCons} Número: {nota.InfoNfe.Identificacao.Numero} Série: {nota.InfoNfe.Identificacao.Serie} foi recusada. Motivo: {motivoFalhaConsulta}";
                                setLog(mensagemRejeicao, true);
                            }
                        }
                        else
                        {
                            // For a plain rejection, the stored text is the composed status and
                            // reason, while the log shows only the protocol reason.
                            PersistirRejeicaoNFe(nota.NotaFiscalID, strmotivo);
                            MarcarTentativaNFeErroManual(nota, strmotivo, nota.InfoNfe.Protocolo.Status_Protocolo);
                            var nomeDocRej = DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo);
                            var mensagemRejeicao =
                                $"{nomeDocRej} Número: {nota.InfoNfe.Identificacao.Numero} Série: {nota.InfoNfe.Identificacao.Serie} foi recusada. Motivo: {nota.InfoNfe.Protocolo.Motivo_Protocolo}";
                            setLog(mensagemRejeicao, true);
                        }
                    }
                    else
                    {
                        // With no protocol, the final status comes from the lot status and the
                        // error text. An inconclusive result only logs and leaves the attempt
                        // active. Any other result is stored as a rejection without protocol.
                        var statusRetorno = NFModelo5565_lib.RetornoTentativaNFeHelper.ObterStatusFinal((int)lote.StatusLote, lote.Motivo_Erro);
                        if (NFModelo5565_lib.RetornoTentativaNFeHelper.EhRetornoInconclusivo(statusRetorno, lote.Motivo_Erro))
                        {
                            setLog(
                                $"{DateTime.Now} - {DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo)} sem protocolo final na SEFAZ. Tentativa ativa mantida para retry. NotaFiscalID: {nota.NotaFiscalID}. Lote: {lote.Id}. Status: {statusRetorno}. Motivo: {lote.Motivo_Erro}",
                                true);
                        }
                        else
                        {
                            PersistirRejeicaoNFe(nota.NotaFiscalID, lote.Motivo_Erro);
                            MarcarTentativaNFeRejeitadaSemProtocolo(nota, statusRetorno, lote.Motivo_Erro);
                            var nomeDocSemProtocolo = DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo);
                            var mensagemRejeicao =
                                $"{nomeDocSemProtocolo} Número: {nota.InfoNfe.Identificacao.Numero} Série: {nota.InfoNfe.Identificacao.Serie} foi recusada. Motivo: {lote.Motivo_Erro}";
                            setLog(mensagemRejeicao, true);
                        }
                    }
                }
            }

				// This runs after every note is handled, including notes skipped with continue, so
				// each note's NFe reservation is released for every finished lot.
				foreach (var nota in lote.Notas_Fiscais)
				{
					LiberarReservaNota("NFe", nota.NotaFiscalID);
				}

                // The context and adapter are removed only after the loop, because the note loop
                // still reads the context. The default branch below keeps them.
                _contextosNFe.TryRemove(lote, out _);
                _adaptadoresNFe.TryRemove(lote, out _);

                break;

            default:
                    // Any other status only saves the return document. The notes, reservations and
                    // the lot's dictionary entries are left as they are.
                    Utils.SaveXmlDocument(e.Document,
                    Path.Combine(_guarda, lote.Id, $"Protocolo_{lote.Id}.xml"));
                break;
        }
    }
    #endregion

    /// <summary>
    /// Processes one NFCom lot return note by note. A continue only jumps to the next note, so
    /// every note still reaches the reservation release and entry removal after the loop.
    /// </summary>
    private void ProcessarRetornoNFCom(LoteNFCom lote, NFComEventArgs e)
    {
        foreach (var nota in lote.lNFCom)
        {
            var protNFCom = nota.InfoNfcom.NFComProtocolo;
            // If the note's own protocol is not authorized, a protocol for its key is looked for
            // in the return document. That protocol is adopted only when it carries InfProt, and
            // authorization is then checked again on the possibly replaced protocol.
            var autorizadaAntes = EhProtocoloAutorizado(protNFCom);
            if (!autorizadaAntes)
            {
                var protExtraido = ExtrairProtocoloNFCom(e.Document, nota.InfoNfcom.Identificacao.Chave);
                if (protExtraido?.InfProt != null)
                {
                    protNFCom = protExtraido;
                    nota.InfoNfcom.NFComProtocolo = protExtraido;
                }
            }

            var autorizada = EhProtocoloAutorizado(protNFCom);

            // The lot is moved to the guard folder, and the return is saved there, when the lot
            // has concluded or this note is authorized. With several notes this can run once per
            // note.
            if (lote.StatusLoteNFCom == eStatusLoteNFCom.Concluido || autorizada)
            {
                MoverLoteParaGuardaSeNecessario(
                    _tempNFCom,
                    _guardaNFCom,
                    lote.Id);

                Utils.SaveXmlDocument(e.Document,
                        Path.Combine(_guardaNFCom, lote.Id, $"Protocolo_{lote.Id}.xml"));
            }

                if (autorizada)
                {
                    // A confirmed authorization with no stored context closes the autoaccept with
                    // an error and skips to the next note.
                    if (!_contextosNFCom.TryGetValue(lote, out var contextoAutorizacao))
                    {
                        EncerrarAutoaceiteNFComComErro(nota, "Autoaceite não concluído: autorização confirmada pela SEFAZ, porém sem contexto canônico para finalizar.", protNFCom?.Status_Protocolo);
                        continue;
                    }

                    var autorizacaoFinalizada = FinalizarAutorizacaoNFComConfirmada(
                        nota,
                        protNFCom!,
                        contextoAutorizacao,
                        DateTime.Now,
                        lote.Versao);
                    if (autorizacaoFinalizada != null)
                    {
                        setLog(MensagemSucessoEnvioFiscal.Criar(62, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, autorizacaoFinalizada.EmailStatus), true);
                    }
                }
                else
                {
                    try
                    {
                        // Duplicate detection reads the lot's error text and the lot status as an
                        // integer code.
                        var strmotivo = lote.Motivo_Erro;
                        var motivoLog = $"[ N{nota.InfoNfcom.Identificacao.Numero} S{nota.InfoNfcom.Identificacao.Serie} Motivo:{strmotivo}]";
                        
                        var codigoRetorno = (int)lote.StatusLoteNFCom;
                        var dupInfo = DuplicidadeNFComHelper.ObterDadosDuplicidade(strmotivo, codigoRetorno);
                        if (dupInfo.EhDuplicidade)
                        {
                            var chaveParaConsulta = string.IsNullOrEmpty(dupInfo.Chave)
                                ? nota.InfoNfcom.Identificacao.Chave
                                : dupInfo.Chave;
                            var chaveParaConsultaNormalizada = EnvioFiscalCoordinator.NormalizarChave(chaveParaConsulta);
                            // Code 204 is settled from the stored history without querying SEFAZ.
                            if (codigoRetorno == 204)
                            {
                                ConcluirDuplicidadeNFCom204PeloHistorico(nota, lote, strmotivo);
                                continue;
                            }

                            // Queries SEFAZ with the normalized key. An empty response only logs,
                            // leaving the attempt active without sending it again.
                            var consultaXml = ConsultarNFComPorChaveAsync(
                                    chaveParaConsultaNormalizada,
                                    nota.InfoNfcom.Identificacao.Ambiente,
                                    _versaoNFCom,
                                    lote.UF,
                                    lote.Certificate)
                                .GetAwaiter()
                                .GetResult();

                            if (!string.IsNullOrEmpty(consultaXml))
                            {
                                var xmlDoc = new System.Xml.XmlDocument();
                                xmlDoc.LoadXml(consultaXml);
                                // The nfcom prefix registered here is what the cStat and xMotivo
                                // XPath queries below depend on.
                                var nsManager = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
                                nsManager.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");

                                var protConsulta = NFModelo62_lib.SEFAZ.NFComSerializer.GetProtocoloDeConsultaNFCom(chaveParaConsulta, xmlDoc);

                                if (protConsulta != null)
                                {
                                    var validacaoDuplicidadeNFCom = ValidarDuplicidadeNFCom(nota, protConsulta, lote);
                                    if (validacaoDuplicidadeNFCom.Aprovado)
                                    {
                                        // Setting autorizada before finishing means any later
                                        // exception takes the catch branch that does not mark the
                                        // attempt as an error.
                                        autorizada = true;
                                        MoverLoteParaGuardaSeNecessario(
                                            _tempNFCom,
                                            _guardaNFCom,
                                            lote.Id);

                                        Utils.SaveXmlDocument(xmlDoc,
                                            Path.Combine(_guardaNFCom, lote.Id, $"Protocolo_ConsultaNFCom_{lote.Id}.xml"));

                                        // An approved duplicate with no stored context closes the
                                        // autoaccept with an error and skips to the next note.
                                        if (!_contextosNFCom.TryGetValue(lote, out var contextoAutorizacao))
                                        {
                                            EncerrarAutoaceiteNFComComErro(nota, "Duplicidade validada, mas o autoaceite não foi concluído porque o contexto canônico não foi localizado.", protConsulta?.Status_Protocolo);
                                            continue;
                                        }

                                        var autorizacaoFinalizada = FinalizarAutorizacaoNFComConfirmada(
                                            nota,
                                            protConsulta,
                                            contextoAutorizacao,
                                            DateTime.Now,
                                            _versaoNFCom,
                                            true,
                                            validacaoDuplicidadeNFCom.XmlProcessado,
                                            strmotivo);
                                        if (autorizacaoFinalizada != null)
                                        {
                                            setLog(MensagemSucessoEnvioFiscal.Criar(62, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, autorizacaoFinalizada.EmailStatus), true);
                                        }
                                    }
                                    else
                                    {
                                        var motivoFalhaNFCom = CriarHistoricoFalhaDuplicidadeNFCom(
                                            nota,
                                            protConsulta,
                                            validacaoDuplicidadeNFCom.Motivo,
                                            strmotivo);

                                        // The failure history is stored as a rejection, and the
                                        // attempt is marked for manual handling with the lot's
                                        // return code.
                                        PersistirRejeicaoNFCom(nota.NotaFiscalID, motivoFalhaNFCom);
                                        MarcarTentativaNFComErroManual(nota, motivoFalhaNFCom, codigoRetorno);
                                        var mensagemNF = $"NFCom Número: {nota.InfoNfcom.Identificacao.Numero}  Série: {nota.InfoNfcom.Identificacao.Serie} foi recusada. Motivo: {motivoFalhaNFCom}";
                                        setLog(mensagemNF, true);
                                    }
                                }
                                else
                                {
                                    // When the response has no protocol, the outcome comes from
                                    // cStat and xMotivo inside retConsSitNFCom.
                                    const string nsPrefix = "/nfcom:retConsSitNFCom";
                                    const string statusPath = nsPrefix + "/nfcom:cStat";
                                    const string motivoPath = nsPrefix + "/nfcom:xMotivo";

                                    var nodeCStat = xmlDoc.SelectSingleNode(statusPath, nsManager);
                                    var nodeMotivo = xmlDoc.SelectSingleNode(motivoPath, nsManager);

                                    string? cstat = nodeCStat?.InnerText;
                                    string? xmotivo = nodeMotivo?.InnerText;

                                    if (cstat == "600")
                                    {
                                        var chaveDuplicada = "";
                                        // Takes the 44 digits that follow "chNFCom:" and any
                                        // whitespace in xMotivo. Without a match the key stays
                                        // empty and is passed to the query as it is.
                                        var match = System.Text.RegularExpressions.Regex.Match(xmotivo ?? "", @"chNFCom:\s*([0-9]{44})");
                                        if (match.Success)
                                        {
                                            chaveDuplicada = match.Groups[1].Value;
                                        }

                                        // A second query uses the key taken from xMotivo. An empty
                                        // answer, or one with no protocol, only logs and leaves
                                        // the attempt active.
                                        consultaXml = ConsultarNFComPorChaveAsync(
                                                chaveDuplicada,
                                                nota.InfoNfcom.Identificacao.Ambiente,
                                                _versaoNFCom,
                                                lote.UF,
                                                lote.Certificate)
                                            .GetAwaiter()
                                            .GetResult();

                                        if (!string.IsNullOrEmpty(consultaXml))
                                        {
                                            var xmlDocDuplicada = new System.Xml.XmlDocument();
                                            xmlDocDuplicada.LoadXml(consultaXml);

                                            var protNFComDuplicada = NFModelo62_lib.SEFAZ.NFComSerializer.GetProtocoloDeConsultaNFCom(chaveDuplicada, xmlDocDuplicada);
                                            if (protNFComDuplicada != null)
                                            {
                                                var validacaoDuplicidadeNFCom = ValidarDuplicidadeNFCom(nota, protNFComDuplicada, lote);
                                                if (validacaoDuplicidadeNFCom.Aprovado)
                                                {
                                                    autorizada = true;
                                                    MoverLoteParaGuardaSeNecessario(
                                                        _tempNFCom,
                                                        _guardaNFCom,
                                                        lote.Id);

                                                    Utils.SaveXmlDocument(xmlDocDuplicada,
                                                        Path.Combine(_guardaNFCom, lote.Id, $"Protocolo_ConsultaNFCom_{lote.Id}.xml"));

                                                    if (!_contextosNFCom.TryGetValue(lote, out var contextoAutorizacao))
                                                    {
                                                        EncerrarAutoaceiteNFComComErro(nota, "Duplicidade do retorno 600 validada, mas o autoaceite não foi concluído porque o contexto canônico não foi localizado.", protNFComDuplicada?.Status_Protocolo);
                                                        continue;
                                                    }

                                                    var autorizacaoFinalizada = FinalizarAutorizacaoNFComConfirmada(
                                                        nota,
                                                        protNFComDuplicada,
                                                        contextoAutorizacao,
                                                        DateTime.Now,
                                                        _versaoNFCom,
                                                        true,
                                                        validacaoDuplicidadeNFCom.XmlProcessado,
                                                        cstat + " - " + xmotivo);
                                                    if (autorizacaoFinalizada != null)
                                                    {
                                                        setLog(MensagemSucessoEnvioFiscal.Criar(62, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, autorizacaoFinalizada.EmailStatus), true);
                                                    }
                                                }
                                                else
                                                {
                                                    var motivoFalhaNFCom = CriarHistoricoFalhaDuplicidadeNFCom(
                                                        nota,
                                                        protNFComDuplicada,
                                                        validacaoDuplicidadeNFCom.Motivo,
                                                        cstat + " - " + xmotivo);

                                                    PersistirRejeicaoNFCom(nota.NotaFiscalID, motivoFalhaNFCom);
                                                    // The attempt is marked with code 600, the status
                                                    // that led here.
                                                    MarcarTentativaNFComErroManual(nota, motivoFalhaNFCom, 600);
                                                    setLog($"{DateTime.Now} - NOTA FISCAL RECUSADA. A nota fiscal NotaFiscalID {nota.NotaFiscalID} número {nota.InfoNfcom.Identificacao.Numero}, série{nota.InfoNfcom.Identificacao.Serie}, foi recusada! Motivo: {motivoFalhaNFCom}!", true);
                                                }
                                            }
                                            else
                                            {
                                                setLog($"Consulta de recuperação NFCom 62 retornou sem protocolo autorizado. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.", true);
                                            }
                                        }
                                        else
                                        {
                                            setLog($"Consulta de recuperação NFCom 62 retornou vazia. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.", true);
                                        }
                                    }
                                    else if (cstat == "216")
                                    {
                                        // cStat 216 is never autoaccepted. The note is stored as
                                        // rejected and the attempt is marked with 216, which
                                        // int.TryParse always returns for this string.
                                        var strmotivoFinal = $"Duplicidade detectada, mas não autoaceita: consulta NFCom retornou cStat {cstat} sem protocolo 100/150 validado. motivo={xmotivo}";
                                        PersistirRejeicaoNFCom(nota.NotaFiscalID, strmotivoFinal);
                                        MarcarTentativaNFComErroManual(nota, strmotivoFinal, int.TryParse(cstat, out var codigo216) ? codigo216 : null);
                                        setLog($"{DateTime.Now} - {strmotivoFinal}", true);
                                    }
                                    else if (cstat == "204")
                                    {
                                        // This is the same history-based settlement as the code
                                        // 204 case above, here using the query's xMotivo as the
                                        // reason.
                                        ConcluirDuplicidadeNFCom204PeloHistorico(nota, lote, xmotivo);
                                        continue;
                                    }
                                    else
                                    {
                                        // Any other cStat, including a missing one, is recorded as
                                        // an unknown error and marked for manual handling without
                                        // a code.
                                        var motivoFinalNfcom = "Erro Desconhecido";
                                        PersistirRejeicaoNFCom(nota.NotaFiscalID, motivoFinalNfcom);
                                        MarcarTentativaNFComErroManual(nota, motivoFinalNfcom);
                                        setLog($"{DateTime.Now} - NOTA FISCAL RECUSADA (sem protocolo). Motivo: {motivoFinalNfcom}", true);
                                    }
                                }
                            }
                            else
                            {
                                setLog($"Não foi possível concluir a consulta da NFCom 62 pela chave. Tentativa ativa mantida sem reenvio. NotaFiscalID: {nota.NotaFiscalID}.", true);
                            }
                        }
                        else
                        {
                            // A note that is not a duplicate gets the same
                            // inconclusive-or-rejection split as in the NF-e handler, based on the
                            // lot status and the error text.
                            var statusRetorno = NFModelo62_lib.RetornoTentativaNFComHelper.ObterStatusFinal((int)lote.StatusLoteNFCom, strmotivo);
                            if (NFModelo62_lib.RetornoTentativaNFComHelper.EhRetornoInconclusivo(statusRetorno, strmotivo))
                            {
                                setLog($"{DateTime.Now} - NFCom 62 sem protocolo final na SEFAZ. Tentativa ativa mantida para retry. NotaFiscalID: {nota.NotaFiscalID}. Lote: {lote.Id}. Status: {statusRetorno}. Motivo: {strmotivo}", true);
                            }
                            else
                            {
                                PersistirRejeicaoNFCom(nota.NotaFiscalID, strmotivo);
                                MarcarTentativaNFComRejeitadaSemProtocolo(nota, statusRetorno, strmotivo);
                                var mensagemNF = $"NFCom Número: {nota.InfoNfcom.Identificacao.Numero}  Série: {nota.InfoNfcom.Identificacao.Serie} foi recusada. Motivo: {lote.Motivo_Erro}";
                                setLog(mensagemNF, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The order matters. An authorized note is never marked as an error, and a
                        // transient failure keeps the attempt active. Only the remaining failures
                        // are stored as a rejection with the lot error and the exception message.
                        if (autorizada)
                        {
                            setLog($"NFCom 62 já foi autorizada pela SEFAZ, mas houve falha ao preparar ou concluir a finalização. A tentativa não será marcada como erro manual. NotaFiscalID: {nota.NotaFiscalID}. Erro: {ex.Message}", true);
                            continue;
                        }

                        if (EhFalhaTransitoriaNFCom(ex))
                        {
                            setLog($"Falha transitória ao consultar a situação da NFCom 62. Tentativa ativa mantida sem erro manual e sem reenvio. NotaFiscalID: {nota.NotaFiscalID}. Erro: {ex.Message}", true);
                            continue;
                        }

                        var strmotivoErro = $"{lote.Motivo_Erro} {ex.Message}";
                        PersistirRejeicaoNFCom(nota.NotaFiscalID, strmotivoErro);
                        MarcarTentativaNFComErroManual(nota, strmotivoErro);
                        var mensagemNF = $"NFCom Número: {nota.InfoNfcom.Identificacao.Numero}  Série: {nota.InfoNfcom.Identificacao.Serie} foi recusada. Motivo: {lote.Motivo_Erro} {ex.Message}";
                        setLog(mensagemNF, true);
                    }
                }
        }

        // Each NFCom reservation is released once, after all notes are handled, whichever path a
        // note took.
        foreach (var nota in lote.lNFCom)
        {
            LiberarReservaNota("NFCom", nota.NotaFiscalID);
        }

        // The lot's context and adapter are removed only when the note loop is done with them.
        _contextosNFCom.TryRemove(lote, out _);
        _adaptadoresNFCom.TryRemove(lote, out _);
    }


    /// <summary>
    /// For NF-e and then for NFCom, asks the API which file names it wants and uploads the matching
    /// local XML content. Any exception ends the whole upload silently, so a failure in the NF-e
    /// part also skips the NFCom part.
    /// </summary>
    private void uploadXML(string key)
    {
        try
        {
            var xmlFilesNFe = _apiClient.GetXMLAsync(key, _xmlPathMin).GetAwaiter().GetResult();
            if (xmlFilesNFe != null)
            {
                foreach (var xmlFileName in xmlFilesNFe)
                {
                    var xmlFilePath = Path.Combine(_xmlPath, xmlFileName);
                    // Path.Combine returns a rooted name unchanged and keeps ".." segments. The
                    // containment check stops names such as "../x.xml" or "C:\x.xml" from reading
                    // outside _xmlPath, and missing files are skipped.
                    if (CaminhoDentroDaPasta(_xmlPath, xmlFilePath) && File.Exists(xmlFilePath))
                    {
                        var xmlContent = File.ReadAllText(xmlFilePath);
                        _apiClient.SetXMLAsync(key, _xmlPathMin, xmlContent, xmlFileName).GetAwaiter().GetResult();
                    }
                }
            }

            var xmlFilesNFCom = _apiClient.GetXMLNFComAsync(key, _xmlPathMinNFCom).GetAwaiter().GetResult();
            if (xmlFilesNFCom != null)
            {
                foreach (var xmlFileName in xmlFilesNFCom)
                {
                    var xmlFilePath = Path.Combine(_xmlPathNFCom, xmlFileName);
                    // The same containment and existence check applies to the NFCom folder.
                    if (CaminhoDentroDaPasta(_xmlPathNFCom, xmlFilePath) && File.Exists(xmlFilePath))
                    {
                        var xmlContent = File.ReadAllText(xmlFilePath);
                        _apiClient.SetXMLNFComAsync(key, _xmlPathMinNFCom, xmlContent, xmlFileName).GetAwaiter().GetResult();
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns whether caminho resolves to a path inside pasta. A null or empty pasta means the
    /// current directory, and any exception during path resolution returns false.
    /// </summary>
    private static bool CaminhoDentroDaPasta(string? pasta, string caminho)
    {
        try
        {
            var baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta);
            // Adding a trailing separator turns "C:\xml" into "C:\xml\", so "C:\xml2\a.xml" fails
            // the prefix test while "C:\xml\a.xml" passes.
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar) && !baseCompleta.EndsWith(Path.AltDirectorySeparatorChar))
            {
                baseCompleta += Path.DirectorySeparatorChar;
            }

            var caminhoCompleto = Path.GetFullPath(caminho);
            // GetFullPath removes "..", so "C:\xml\..\a.xml" becomes "C:\a.xml" and fails the
            // test. The comparison ignores case.
            return caminhoCompleto.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
