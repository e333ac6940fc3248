/*
 * Sends fiscal events for issued notes to SEFAZ: NF-e and NFCom cancellations, NF-e correction
 * letters and NF-e number-range voiding, and it reacts to SEFAZ's receipt of an NF-e batch.
 * Cancelar and CartaCorrecao map the cached DTOs to library cache objects, build an event request
 * through a Lote or LoteNFCom, and send it while blocking. They then pass the XML response to the
 * setProtocoloEvento overload for that model, which reads cStat and either persists the success,
 * stores and distributes the event XML, or records the refusal. Inutilizar reads its result
 * through an Inutilizacao wrapper instead. Progress and errors appear in the lvLog list through
 * setLog. Failures while building or saving event XML go to a separate log file and do not change
 * the fiscal outcome already obtained.
 */
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using NFModelo62_lib;
using NFModelo5565_lib;
using NFModelo62_lib.SEFAZ;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using SyriVia.Services.Logging;
using SyriVia.Services.XmlFiscal;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        #region Atributos/Propriedades
        /// <summary>
        /// When true, setLog also shows each message as a tray balloon tip, in addition to adding
        /// it to the list.
        /// </summary>
        private static bool _minimized = false;
        #endregion

        /// <summary>
        /// Handles NF-e first, then NFCom. A null list skips that model and an empty list does
        /// nothing. Each note is processed on its own, so a failure inside one note's try block is
        /// reported and the loop moves on to the next note.
        /// </summary>
        private void Cancelar(X509Certificate2 cert, string key, List<NFeCacheDto>? dtosNFe, List<NFComCacheDto>? dtosNFCom)
        {
            var notasFiscaisNFe = dtosNFe?.Select(MapToNFeCache).ToList();
            if (notasFiscaisNFe != null)
            {
                foreach (var notaFiscal in notasFiscaisNFe)
                {
                    // Updated before each stage so that the catch block can say which stage
                    // failed: preparation, signing, transmission or handling of the response.
                    var etapa = "preparacao do cancelamento";
                    try
                    {
                        GarantirPastasNFe();
                        // A new Lote is created for every note because the UF and CNPJ of the
                        // issuer come from that note.
                        var lote = new NFModelo5565_lib.SEFAZ.Lote
                        {
                            Versao = _versao,
                            Certificate = cert,
                            UFind = notaFiscal.EmitenteUF,
                            Cnpj = notaFiscal.EmitenteCNPJ
                        };

                        etapa = "criacao e assinatura do evento";
                        var pedido = lote.GetPedidoCancelamentoEvento(
                            (NFModelo5565_lib.eAmbiente)notaFiscal.TipoAmbiente,
                            notaFiscal.EmitenteUF,
                            notaFiscal.EmitenteCNPJ,
                            notaFiscal.Serie,
                            notaFiscal.Numero,
                            notaFiscal.Motivo,
                            notaFiscal.Chave,
                            notaFiscal.NumeroProtocolo
                        );

                        etapa = "transmissao do evento para a SEFAZ";
                        // GetAwaiter().GetResult() blocks this thread until SEFAZ answers, so
                        // notes are sent strictly one after another.
                        var retorno = lote.EnviarPedidoEvento(pedido, (NFModelo5565_lib.eAmbiente)notaFiscal.TipoAmbiente).GetAwaiter().GetResult();

                        etapa = "processamento e persistencia do retorno";
                        // The success message is logged only when setProtocoloEvento accepted the
                        // response. Refusals are logged inside setProtocoloEvento itself.
                        if (setProtocoloEvento(retorno, pedido, notaFiscal, "CANCELAMENTO"))
                        {
                            setLog(DocumentoFiscalMensagem.CriarCancelamento(
                                        notaFiscal.Modelo,
                                        notaFiscal.Numero,
                                        notaFiscal.Serie.ToString()),
                                    true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // NF-e failures get a structured report with the note's identifiers and
                        // the failed stage. NFCom failures below only log the message and stack
                        // trace.
                        RegistrarErroCancelamentoNFe(notaFiscal, etapa, ex);
                    }
                }
            }

            // Cancelar NFCom
            var notasFiscaisNFCom = dtosNFCom?.Select(MapToNFComCache).ToList();
            if (notasFiscaisNFCom != null)
            {
                foreach (var notaFiscal in notasFiscaisNFCom)
                {
                    // NFCom uses its own LoteNFCom. Unlike the NF-e Lote, it receives the UF when
                    // the event is sent rather than as a property.
                    var lote = new LoteNFCom
                    {
                        Versao = _versaoNFCom,
                        Certificate = cert
                    };

                    try
                    {
                        GarantirPastasNFCom();
                        var pedido = lote.GetPedidoCancelamentoEvento(
                            (NFModelo62_lib.eAmbienteNFCom)notaFiscal.TipoAmbiente,
                            notaFiscal.EmitenteUF,
                            notaFiscal.EmitenteCNPJ,
                            notaFiscal.Serie,
                            notaFiscal.NumeroNF,
                            notaFiscal.Motivo,
                            notaFiscal.Chave,
                            notaFiscal.NumeroProtocolo
                        );

                        var retorno = lote.EnviarPedidoEvento(
                            pedido,
                            (NFModelo62_lib.eAmbienteNFCom)notaFiscal.TipoAmbiente,
                            notaFiscal.EmitenteUF
                        ).GetAwaiter().GetResult();

                        if (setProtocoloEvento(retorno, pedido, notaFiscal, "CANCELAMENTO"))
                        {
                            // NFCom messages pass the model 62 directly, because NFComCache is not
                            // asked for a model here.
                            setLog(DocumentoFiscalMensagem.CriarCancelamento(
                                        62,
                                        notaFiscal.NumeroNF,
                                        notaFiscal.Serie.ToString()),
                                    true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The raw exception text and stack trace are shown in the list, with the
                        // one-second pause that setLog applies by default.
                        string? mensagem = ex.Message + " " + ex.StackTrace;
                        setLog(mensagem, true);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary naming the document, NotaFiscalID, number, key and stage,
        /// writes a full error log, and shows the summary with the innermost exception message.
        /// </summary>
        private void RegistrarErroCancelamentoNFe(NFModelo5565_lib.NFeCache notaFiscal, string etapa, Exception exception)
        {
            var nomeDocumento = DocumentoFiscalMensagem.ObterNome(notaFiscal.Modelo);
            var resumo = $"Falha no cancelamento da {nomeDocumento}. " +
                         $"NotaFiscalID: {notaFiscal.NotaFiscalID}. " +
                         $"Número: {notaFiscal.Numero}. " +
                         $"Chave: {notaFiscal.Chave}. " +
                         $"Etapa: {etapa}.";

            try
            {
                // Write returns the path of the log it created. When the path is blank, the user
                // message simply has no "Log:" suffix.
                var logPath = EmissorErrorLogWriter.Write(Utils.LogsPath(), resumo, exception);
                var mensagemUsuario = $"{resumo} " +
                                      $"Erro: {exception.GetBaseException().Message}.";

                if (!string.IsNullOrWhiteSpace(logPath))
                {
                    mensagemUsuario += $" Log: {logPath}";
                }

                // false skips setLog's one-second pause, so a run of failures does not slow the
                // loop.
                setLog(mensagemUsuario, false);
            }
            catch (Exception logException)
            {
                // When the log itself cannot be written, both the original error and the logging
                // error are still shown, so neither one is lost.
                var mensagemUsuario = $"{resumo} " +
                                      $"Erro original: {exception.GetBaseException().Message}. " +
                                      $"Falha ao gravar o log: {logException.GetBaseException().Message}.";

                setLog(mensagemUsuario, false);
            }
        }

        /// <summary>
        /// Same flow as the NF-e cancellation, but it uses the event sequence number in place of
        /// series and number. No try/catch is present, so an exception from any step leaves the
        /// loop and reaches the caller.
        /// </summary>
        private void CartaCorrecao(X509Certificate2 cert, string key, List<NFeCacheDto>? dtosNFe)
        {
            var notasFiscaisNFe = dtosNFe?.Select(MapToNFeCache).ToList();
            if (notasFiscaisNFe != null)
            {
                foreach (var notaFiscal in notasFiscaisNFe)
                {
                    GarantirPastasNFe();
                    var lote = new NFModelo5565_lib.SEFAZ.Lote
                    {
                        Versao = _versao,
                        Certificate = cert,
                        UFind = notaFiscal.EmitenteUF,
                        Cnpj = notaFiscal.EmitenteCNPJ
                    };

                    // SequenciaEvento distinguishes successive correction letters for the same
                    // key.
                    var pedido = lote.GetPedidoCartaCorrecaoEvento(
                        (NFModelo5565_lib.eAmbiente)notaFiscal.TipoAmbiente,
                        notaFiscal.EmitenteUF,
                        notaFiscal.EmitenteCNPJ,
                        notaFiscal.Motivo,
                        notaFiscal.Chave,
                        notaFiscal.SequenciaEvento,
                        notaFiscal.NumeroProtocolo
                    );

                    var retorno = lote.EnviarPedidoEvento(pedido, (NFModelo5565_lib.eAmbiente)notaFiscal.TipoAmbiente).GetAwaiter().GetResult();
                    // Failures are reported inside setProtocoloEvento, so only the success message
                    // is written here.
                    if (setProtocoloEvento(retorno, pedido, notaFiscal, "CARTACORRECAO"))
                    {
                        var nomeDocumento = DocumentoFiscalMensagem.ObterNome(notaFiscal.Modelo);
                        string mensagemAviso = $"A Carta de Correção da {nomeDocumento} Número: {notaFiscal.Numero} Série: {notaFiscal.Serie} foi enviada com sucesso.";
                        setLog(mensagemAviso, true);
                    }
                }
            }
        }

        /// <summary>
        /// Tries each XPath in turn and returns the text of the first node whose text is not blank.
        /// It returns string.Empty, not null, when none matches, which lets callers use Contains
        /// and int.TryParse without null checks.
        /// </summary>
        private static string? GetXmlNodeValue(XmlNode root, params string[] xpaths)
        {
            foreach (var xpath in xpaths)
            {
                var node = root.SelectSingleNode(xpath);
                if (node != null && !string.IsNullOrWhiteSpace(node.InnerText))
                {
                    return node.InnerText;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Interprets an NF-e event response for a CANCELAMENTO or CARTACORRECAO request and
        /// returns true only when it counts as accepted. cStat 135 is accepted for both types, and
        /// 155 is accepted only for cancellation. Any other value, including 0 when cStat is
        /// missing, persists the refusal.
        /// </summary>
        private bool setProtocoloEvento(string retorno, XmlDocument pedido, NFModelo5565_lib.NFeCache notafiscal, string tipo)
        {
            GarantirPastasNFe();
            bool retornaStatus = false;

            var retornoDoc = new XmlDocument();
            // LoadXml throws on malformed text. In Cancelar that exception is caught under the
            // stage "processamento e persistencia do retorno".
            retornoDoc.LoadXml(retorno);

            var stat = 0;
            string? mensagem = "";

            // The local-name() tests ignore namespaces. The infEvento under retEvento is
            // preferred, and the first infEvento anywhere is the fallback. When none exists, the
            // lookups below run against the whole document.
            var infEvento = retornoDoc.SelectSingleNode("//*[local-name()='retEvento']/*[local-name()='infEvento']")
                            ?? retornoDoc.SelectSingleNode("//*[local-name()='infEvento']");

            // The relative path reads the child of infEvento. The fallback takes the last cStat in
            // the document, so a batch-level cStat that appears earlier is not chosen. When the
            // text is empty, TryParse leaves stat at 0.
            int.TryParse(GetXmlNodeValue(infEvento ?? retornoDoc,
                                        "./*[local-name()='cStat']",
                                        "(//*[local-name()='cStat'])[last()]"),
                        out stat);

            string? motivo = GetXmlNodeValue(infEvento ?? retornoDoc,
                                            "./*[local-name()='xMotivo']",
                                            "(//*[local-name()='xMotivo'])[last()]");

            string? eventoDetalhe = GetXmlNodeValue(infEvento ?? retornoDoc,
                                                    "./*[local-name()='xEvento']",
                                                    "(//*[local-name()='xEvento'])[last()]");

            // Combines the reason with the event description unless the reason already contains
            // it. Example: xMotivo "Evento registrado" and xEvento "Cancelamento" give "Evento
            // registrado - Cancelamento"; when xEvento is blank, only the reason remains.
            mensagem = motivo;
            if (!string.IsNullOrWhiteSpace(eventoDetalhe) && !mensagem.Contains(eventoDetalhe))
            {
                mensagem = string.IsNullOrWhiteSpace(mensagem)
                    ? eventoDetalhe
                    : mensagem + " - " + eventoDetalhe;
            }

            // Read from the whole response, and passed on to the distribution step only when there
            // is an accepted result.
            string? emailDest = GetXmlNodeValue(retornoDoc, "//*[local-name()='emailDest']");

            if (stat == 135)
            {
                // Key, registration time and protocol are read from anywhere in the response.
                // DateTime.Parse throws when dhRegEvento is missing, because GetXmlNodeValue then
                // returns an empty string.
                string chave = GetXmlNodeValue(retornoDoc, "//*[local-name()='chNFe']");
                var dataHora = DateTime.Parse(GetXmlNodeValue(retornoDoc, "//*[local-name()='dhRegEvento']"));
                var protocolo = GetXmlNodeValue(retornoDoc, "//*[local-name()='nProt']");

                if (tipo == "CANCELAMENTO")
                {
                    // CriarXmlEvento merges request and response into one document. When that
                    // fails it returns null, and the database update still goes ahead.
                    SetNFe_Cancelar(notafiscal.NotaFiscalID, protocolo, stat, mensagem, dataHora, true, retorno, CriarXmlEvento(pedido, retornoDoc));
                }
                else if (tipo == "CARTACORRECAO")
                {
                    // For correction letters, the first flag passed is true and the error text is
                    // empty, which mirrors the failure call below, where the flags are reversed.
                    SetNFe_CartaCorrecao(notafiscal.IDCartaCorrecao, true, dataHora, false, "", null, retorno, CriarXmlEvento(pedido, retornoDoc));
                }

                // The combined event XML is saved to the working XML folder and to the guarda
                // folder. The raw response is also saved under TIPO_key.xml.
                enviaNFeDistribuicaoEvento(chave, pedido.DocumentElement, retornoDoc.DocumentElement, emailDest, tipo, notafiscal.NotaFiscalID);
                SalvarXmlEventoLocal(retornoDoc, _xmlPath, $"{tipo}_{chave}.xml", notafiscal.NotaFiscalID, tipo);
                retornaStatus = true;
            }
            else if (stat == 155 && tipo == "CANCELAMENTO")
            {
                string chave = GetXmlNodeValue(retornoDoc, "//*[local-name()='chNFe']");
                var dataHora = DateTime.Parse(GetXmlNodeValue(retornoDoc, "//*[local-name()='dhRegEvento']"));
                var protocolo = GetXmlNodeValue(retornoDoc, "//*[local-name()='nProt']");

                SetNFe_Cancelar(notafiscal.NotaFiscalID, protocolo, stat, mensagem, dataHora, true, retorno, CriarXmlEvento(pedido, retornoDoc));
                enviaNFeDistribuicaoEvento(chave, pedido.DocumentElement, retornoDoc.DocumentElement, emailDest, tipo, notafiscal.NotaFiscalID);
                SalvarXmlEventoLocal(retornoDoc, _xmlPath, $"{tipo}_{chave}.xml", notafiscal.NotaFiscalID, tipo);
                retornaStatus = true;
            }
            else
            {
                if (tipo == "CANCELAMENTO")
                {
                    // No protocol and no event XML are stored for a refusal. The current time
                    // stands in for the registration time, and the full response is kept for
                    // reference.
                    SetNFe_Cancelar(notafiscal.NotaFiscalID, "", stat, mensagem, DateTime.Now, false, retorno, null);
                    setLog(
                        DocumentoFiscalMensagem.CriarRecusa(
                            notafiscal.Modelo,
                            notafiscal.Numero,
                            notafiscal.Serie.ToString(),
                            true,
                            mensagem),
                        true);
                }
                else if (tipo == "CARTACORRECAO")
                {
                    SetNFe_CartaCorrecao(notafiscal.IDCartaCorrecao, false, null, true, mensagem, DateTime.Now, retorno, null);
                    var nomeDocumento = DocumentoFiscalMensagem.ObterNome(notafiscal.Modelo);
                    string mensagemAviso = $"A Carta de Correção da {nomeDocumento} Número: {notafiscal.Numero} Série: {notafiscal.Serie} Chave: {notafiscal.Chave} não foi Enviada pelo motivo: {mensagem} .";
                    setLog(mensagemAviso, true);
                }
            }

            return retornaStatus;
        }

        /// <summary>
        /// NFCom version of the response handling. It reads the first xMotivo and cStat in document
        /// order, by plain tag name. When either element is missing, the exception is caught, its
        /// message becomes mensagem and stat stays 0, which leads to the refusal branch.
        /// </summary>
        private bool setProtocoloEvento(string retorno, XmlDocument pedido, NFModelo62_lib.NFComCache notafiscal, string tipo)
        {
            GarantirPastasNFCom();

            bool retornaStatus = false;

            var retornoDoc = new XmlDocument();
            retornoDoc.LoadXml(retorno);

            var stat = 0;
            string? mensagem = "";

            try
            {
                if (retornoDoc.GetElementsByTagName("infEvento") != null)
                {
                    mensagem = retornoDoc.GetElementsByTagName("xMotivo")[0].InnerText;
                    stat = int.Parse(retornoDoc.GetElementsByTagName("cStat")[0].InnerText);
                }
            }
            catch (Exception e)
            {
                // If xMotivo was read before cStat failed, the exception message replaces it.
                mensagem = e.Message;
            }

            if (stat == 135)
            {
                // Indexing [0] throws when chNFCom, dhRegEvento or nProt is missing. In Cancelar
                // that exception is caught by the NFCom catch block.
                string chave = retornoDoc.GetElementsByTagName("chNFCom")[0].InnerText;
                var dataHora = DateTime.Parse(retornoDoc.GetElementsByTagName("dhRegEvento")[0].InnerText);
                var protocolo = retornoDoc.GetElementsByTagName("nProt")[0].InnerText;

                // Only cancellation updates the database here. Any other type with 135 just saves
                // the response and returns true.
                if (tipo == "CANCELAMENTO")
                {
                    SetNFCom_Cancelar(notafiscal.NotaFiscalID, protocolo, stat, mensagem, dataHora, true, retorno);
                }

                SalvarXmlEventoLocal(retornoDoc, _xmlPathNFCom, $"{tipo}_{chave}.xml", notafiscal.NotaFiscalID, tipo);
                retornaStatus = true;
            }
            else if (stat == 155)
            {
                // For a non-cancellation type, 155 returns false without logging anything.
                if (tipo == "CANCELAMENTO")
                {
                    string chave = retornoDoc.GetElementsByTagName("chNFCom")[0].InnerText;
                    var dataHora = DateTime.Parse(retornoDoc.GetElementsByTagName("dhRegEvento")[0].InnerText);
                    var protocolo = retornoDoc.GetElementsByTagName("nProt")[0].InnerText;

                    SetNFCom_Cancelar(notafiscal.NotaFiscalID, protocolo, stat, mensagem, dataHora, true, retorno);
                    SalvarXmlEventoLocal(retornoDoc, _xmlPathNFCom, $"{tipo}_{chave}.xml", notafiscal.NotaFiscalID, tipo);
                    retornaStatus = true;
                }
            }
            else
            {
                if (tipo == "CANCELAMENTO")
                {
                    // A refusal stores an empty protocol and the current time, then shows the
                    // refusal message with model 62.
                    SetNFCom_Cancelar(notafiscal.NotaFiscalID, "", stat, mensagem, DateTime.Now, false, retorno);
                    setLog(
                        DocumentoFiscalMensagem.CriarRecusa(
                            62,
                            notafiscal.NumeroNF,
                            notafiscal.Serie.ToString(),
                            true,
                            mensagem),
                        true);
                }
            }

            return retornaStatus;
        }

        /// <summary>
        /// Builds the full event document from the request and response elements and saves it under
        /// a file name chosen by tipo. Example: a cancellation of key K becomes
        /// NFE_K_CANCELAMENTO.xml, and anything else becomes CCE_K_CARTACORRECAO.xml. Every
        /// exception is caught, so the caller's accepted result stands.
        /// </summary>
        private void enviaNFeDistribuicaoEvento(string chave, XmlElement pedido, XmlElement protocolo, string? emailDest, string tipo, long notaFiscalId)
        {
            try
            {
                var evento = NFModelo5565_lib.SEFAZ.NFeSerializer.GetNFeDistribuicaoEvento(pedido, protocolo);

                string fileName = tipo == "CANCELAMENTO"
                    ? $"NFE_{chave}_CANCELAMENTO.xml"
                    : $"CCE_{chave}_CARTACORRECAO.xml";
                SalvarXmlEventoLocal(evento, _xmlPath, fileName, notaFiscalId, tipo);
                // The same document goes to _xmlPath and to _guarda, so both folders hold a copy.
                SalvarXmlEventoLocal(evento, _guarda, fileName, notaFiscalId, tipo);
            }
            catch (Exception exception)
            {
                RegistrarFalhaArquivoEvento($"Falha ao montar XML completo do evento {tipo}. NotaFiscalID={notaFiscalId} Chave={chave} Caminho={_xmlPath}. Sucesso fiscal preservado. Erro: {exception.Message}");
            }
        }

        private static void SalvarXmlEventoLocal(XmlDocument document, string directory, string fileName, long notaId, string tipo)
        {
            // Storage failures are reported through RegistrarFalhaArquivoEvento, which is passed
            // in as the callback.
            FiscalEventXmlStorage.TrySave(document, directory, fileName, notaId, tipo, RegistrarFalhaArquivoEvento, true);
        }

        /// <summary>
        /// Appends the message to eventos-xml.log in the logs folder. If that fails, it writes to
        /// standard error, and if that fails too, the message is dropped, so this method never
        /// throws.
        /// </summary>
        private static void RegistrarFalhaArquivoEvento(string mensagem)
        {
            try
            {
                ResilientFileLogWriter.AppendLine(Path.Combine(Utils.LogsPath(), "eventos-xml.log"), mensagem);
            }
            catch
            {
                try
                {
                    Console.Error.WriteLine(mensagem);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the merged event XML as text, or null after logging when the library cannot
        /// build it.
        /// </summary>
        private static string? CriarXmlEvento(XmlDocument pedido, XmlDocument retorno)
        {
            try
            {
                return NFModelo5565_lib.SEFAZ.NFeSerializer.GetNFeDistribuicaoEvento(pedido.DocumentElement, retorno.DocumentElement).OuterXml;
            }
            catch (Exception exception)
            {
                RegistrarFalhaArquivoEvento("Falha ao montar XML completo do evento; retorno fiscal preservado. " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Voids a range of NF-e numbers for each cached entry. The Lote gets only version and
        /// certificate, because UF and CNPJ are passed in the call. Exceptions are not caught here.
        /// </summary>
        private void Inutilizar(X509Certificate2 cert, string key, List<NFeCacheDto>? dtosNFe)
        {
            var notasFiscaisNFe = dtosNFe?.Select(MapToNFeCache).ToList();
            if (notasFiscaisNFe != null)
            {
                foreach (var notaFiscal in notasFiscaisNFe)
                {
                    GarantirPastasNFe();
                    var lote = new NFModelo5565_lib.SEFAZ.Lote
                    {
                        Versao = _versao,
                        Certificate = cert
                    };

                    // Captured before the request, so it records when the request was made and not
                    // when the response arrived.
                    DateTime dataHora = DateTime.Now;
                    var retorno = lote.InutilizaNumeroNF((NFModelo5565_lib.eAmbiente)notaFiscal.TipoAmbiente, notaFiscal.EmitenteUF, notaFiscal.EmitenteCNPJ,
                                                         notaFiscal.Serie, notaFiscal.Numero, notaFiscal.NumeroFinal,
                                                         notaFiscal.Motivo, notaFiscal.Modelo, _temp).GetAwaiter().GetResult();

                    // Inutilizacao interprets the raw response and exposes Sucesso and Motivo,
                    // which choose between the two branches below.
                    NFModelo5565_lib.SEFAZ.Inutilizacao status = new NFModelo5565_lib.SEFAZ.Inutilizacao(retorno);

                    if (status.Sucesso)
                    {
                        SetNFe_Inutilizar(notaFiscal.IDInutilizacao, true, dataHora, false, "", null, retorno);

                        var doc = new XmlDocument();
                        doc.LoadXml(retorno);

                        // The file name records the range, series and issuer. Example: numbers 10
                        // to 15 of series 1 give INUTILIZACAO_NOTAS_10a15_serie1_emitente,
                        // followed by the CNPJ as processed by Utils.limpaNaoNumerico.
                        Utils.SaveXmlDocument(doc,
                            Path.Combine(_xmlPath, $"INUTILIZACAO_NOTAS_{notaFiscal.Numero}a{notaFiscal.NumeroFinal}_serie{notaFiscal.Serie}_emitente{Utils.limpaNaoNumerico(notaFiscal.EmitenteCNPJ)}.xml"));

                        var nomeDocumento = DocumentoFiscalMensagem.ObterNome(notaFiscal.Modelo);
                        string mensagemAviso = $"Os Números de {nomeDocumento} de {notaFiscal.Numero} a {notaFiscal.NumeroFinal} Série {notaFiscal.Serie} foram Inutilizados com sucesso.";
                        setLog(mensagemAviso, true);
                    }
                    else
                    {
                        // The flags are reversed compared with the success call, with the current
                        // time passed in the error position, and the response is kept.
                        SetNFe_Inutilizar(notaFiscal.IDInutilizacao, false, null, true, status.Motivo, dataHora, retorno);

                        var nomeDocumento = DocumentoFiscalMensagem.ObterNome(notaFiscal.Modelo);
                        string mensagemAviso = $"Os Números de {nomeDocumento} de {notaFiscal.Numero} a {notaFiscal.NumeroFinal} Série {notaFiscal.Serie} não foram Inutilizados pelo motivo: {status.Motivo} .";
                        setLog(mensagemAviso, true);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the message at the top of lvLog with a timestamp, through Invoke, so it can be
        /// called from any thread that owns no controls. By default it then pauses one second,
        /// which spaces out consecutive messages.
        /// </summary>
        private void setLog(string mensagem, bool aguardar = true)
        {
            var item = new ListViewItem(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            item.SubItems.Add(mensagem);
            item.ToolTipText = mensagem;
            
            lvLog.Invoke(new Action(() =>
            {
                lvLog.Items.Insert(0, item);
            }));
            // Lets the form process pending window messages, so the new line is drawn before the
            // pause that follows.
            Application.DoEvents();

            if (aguardar)
            {
                System.Threading.Thread.Sleep(1000);
            }

            if (_minimized)
            {
                // Shown only while _minimized is true, so the user still sees messages when the
                // form is hidden.
                GetIcon.ShowBalloonTip(1000, "Sync NFe", mensagem, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Makes sure guardaRoot/numeroLote exists. It moves the temporary batch folder there when
        /// that folder is present, and otherwise creates an empty one. If the destination already
        /// exists, nothing is done and any temporary folder is left where it is.
        /// </summary>
        private static void MoverLoteParaGuardaSeNecessario(string tempRoot, string guardaRoot, string numeroLote)
        {
            var origem = Path.Combine(tempRoot, numeroLote);
            var destino = Path.Combine(guardaRoot, numeroLote);

            if (Directory.Exists(destino))
            {
                return;
            }

            Directory.CreateDirectory(guardaRoot);

            // Se a pasta temporaria ainda existir, move-a para o guarda.
            if (Directory.Exists(origem))
            {
                Directory.Move(origem, destino);
            }
            else
            {
                // Cria apenas se a pasta guarda ainda nao existir
                if (!Directory.Exists(destino))
                {
                    Directory.CreateDirectory(destino);
                }
            }
        }

        // Evento acionado quando o servidor da SEFAZ retorna informando do recibo da NF
        private void lote_MsgEnvio(object sender, NFModelo5565_lib.NFeEventArgs e)
        {
            // The sender is always cast to the NF-e Lote, so this handler must be attached only to
            // that type.
            NFModelo5565_lib.SEFAZ.Lote lote = (NFModelo5565_lib.SEFAZ.Lote)sender;
            // The move must happen first: the next line saves the receipt into the guarda batch
            // folder and needs that folder to exist.
            MoverLoteParaGuardaSeNecessario(_temp, _guarda, lote.Id);
            Utils.SaveXmlDocument(e.Document, Path.Combine(_guarda, lote.Id.ToString(), $"Recibo_{lote.Id}.xml"));
            // Confirmation is attempted before the status branches and never throws, so processing
            // of the protocol always continues.
            TentarConfirmarTransmissaoNFeAposRecepcao(lote);

            if (lote.StatusLote == NFModelo5565_lib.SEFAZ.eStatusLote.LOTE_NAO_PROCESSADO)
            {
                // The batch is not processed yet, so after three seconds it is queried again, and
                // the thread blocks until the query returns.
                System.Threading.Thread.Sleep(3000);
                lote.ConsultarLote(lote.Ambiente, lote.UF).GetAwaiter().GetResult();
            }
            else if (lote.StatusLote == NFModelo5565_lib.SEFAZ.eStatusLote.LOTE_PROCESSADO || lote.StatusLote == NFModelo5565_lib.SEFAZ.eStatusLote.ProcessadoComErro)
            {
                lote.ProcessaProtocolo(e.Document.InnerXml, lote.UF);
            }
            else
            {
                // MANTER COMPATIBILIDADE COM AS DEMAIS APLICAÇÕES!!!!!!!!!!!!!
                lote.ProcessaProtocolo2(e.Document.InnerXml, lote.UF);
            }
        }

        /// <summary>
        /// Looks up the context and adapter registered for this Lote instance. If either one is
        /// missing, or the coordinator throws, the problem is logged without a pause and the method
        /// returns normally.
        /// </summary>
        private void TentarConfirmarTransmissaoNFeAposRecepcao(NFModelo5565_lib.SEFAZ.Lote lote)
        {
            if (!_contextosNFe.TryGetValue(lote, out var contexto) ||
                !_adaptadoresNFe.TryGetValue(lote, out var adaptador))
            {
                setLog($"A SEFAZ respondeu a nota fiscal, mas o contexto canonico nao foi localizado para marcar Transmitida. Lote: {lote.Id}. O processamento continuara sem nova recepcao.", false);
                return;
            }

            try
            {
                // Marks the note as Transmitted through the coordinator. This runs only when both
                // lookups above succeeded.
                _envioFiscalCoordinator.ConfirmarTransmissao(adaptador, contexto);
            }
            catch (Exception exception)
            {
                setLog(
                    $"A SEFAZ respondeu a {DocumentoFiscalMensagem.ObterNome(adaptador.Modelo)}, mas o WebService nao confirmou o estado Transmitida. " +
                    $"A finalizacao continuara sem nova transmissao. NotaFiscalID: {adaptador.NotaFiscalID}. Erro: {exception.Message}",
                    false);
            }
        }
    }
}
