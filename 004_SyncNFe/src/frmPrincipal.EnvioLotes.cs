/*
 * Sends pending fiscal documents to SEFAZ in one cycle: first the NFe/NFC-e XML strings, then the
 * NFCom ones. Each string is parsed and skipped if it repeats within the cycle or is already
 * reserved in a time-stamped map guarded by a lock. A pending authorization is then completed if
 * possible; otherwise PreparaEnvio builds a signed lot through the coordinator and records its
 * context and adapter in dictionaries keyed by the lot, which Enviar needs before it transmits.
 * Failures are split into transient and definitive ones, and a reservation is kept past the item
 * only once transmission has begun.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using NFModelo62_lib;
using NFModelo62_lib.NF;
using NFModelo62_lib.SEFAZ;
using SyriVia.Services.Logging;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        private void Enviar(X509Certificate2 cert, string key, string[] xmlStrings, string[] xmlStringsNFCom, ISet<string> autorizacoesReprocessadasNoCiclo)
        {
            // Duplicates inside one call are detected with a composite key rather than the note ID
            // alone, so one ID arriving under two models or numbers is still processed twice.
            HashSet<string> processadasNoCiclo = new HashSet<string>(StringComparer.Ordinal);
            if (xmlStrings is not null)
            {
                foreach (string xmlString in xmlStrings)
                {
                    NFeSerializer NFe;
                    int documentoCodigo;
                    string documentoNome;
                    string processId;
                    try
                    {
                        XmlDocument Xml = new XmlDocument();
                        Xml.LoadXml(xmlString);
                        NFe = new NFeSerializer(Xml);
                        NFe.NFe.NotaFiscalID = NFe.NFe.InfoNfe.Identificacao.NotaFiscalID;
                        // A model of zero or less falls back to 55; for example, Modelo 65 stays
                        // 65, while 0 becomes 55 for naming and for the key below.
                        documentoCodigo = NFe.NFe.InfoNfe.Identificacao.Modelo > 0 ? NFe.NFe.InfoNfe.Identificacao.Modelo : 55;
                        documentoNome = DocumentoFiscalMensagem.ObterNome(documentoCodigo);
                        // Example key for ID 123, model 55, series 1, number 450: "123|55|1|450".
                        processId = $"{NFe.NFe.NotaFiscalID}|{documentoCodigo}|{NFe.NFe.InfoNfe.Identificacao.Serie}|{NFe.NFe.InfoNfe.Identificacao.Numero}";
                    }
                    catch (Exception e)
                    {
                        // An unreadable string is logged and skipped before any reservation is
                        // taken, so there is nothing to release.
                        this.setLog($"Falha ao ler o XML da NFe: {e.GetBaseException().Message}", true);
                        continue;
                    }
                    // The per-cycle check runs first, so a repeated item short-circuits without
                    // refreshing the reservation timestamp. Both continues sit outside the
                    // try/finally, so a reservation held by someone else is not released here.
                    if (!processadasNoCiclo.Add(processId) || !TentarReservarNota("NFe", NFe.NFe.NotaFiscalID))
                    {
                        continue;
                    }

                    // Stays false until transmission starts; the finally releases the reservation
                    // whenever it is false, so each early continue below also frees the note.
                    bool reservaMantida = false;
                    ContextoEnvioFiscal? contextoParaErro = null;
                    try
                    {
                        // A pending authorization that can be concluded ends the work for this
                        // note; the continue still passes through the finally and releases the
                        // reservation.
                        if (TentarConcluirAutorizacaoPendente("NFe", NFe.NFe.NotaFiscalID, autorizacoesReprocessadasNoCiclo))
                        {
                            continue;
                        }

                        // PreparaEnvio catches and logs its own failures and then returns a lot
                        // with no notes and no registered context, which the next check turns into
                        // a skip.
                        Lote lote = PreparaEnvio(cert, NFe.NFe);
                        lote.MsgEnvio += this.lote_MsgEnvio;
                        lote.MsgRetorno += this.lote_MsgRetorno;
                        // Only a lot registered in both dictionaries can be sent, because the
                        // context and adapter are needed for the reuse check and for confirmation.
                        if (lote.Notas_Fiscais.Count <= 0 ||
                            !_contextosNFe.TryGetValue(lote, out ContextoEnvioFiscal? nfeContexto) ||
                            !_adaptadoresNFe.TryGetValue(lote, out IEnvioFiscalAdapter? nfeAdapter))
                        {
                            continue;
                        }

                        contextoParaErro = nfeContexto;
                        // A reused context stands for an attempt that already exists, so
                        // PodeTransmitirTentativaNFeExistente decides whether it may go out again.
                        if (nfeContexto.Reutilizado &&
                            !PodeTransmitirTentativaNFeExistente(lote, nfeContexto, nfeAdapter, NFe.NFe))
                        {
                            continue;
                        }
                        // Set before the call, so a failure inside Enviar still counts as started
                        // until the catch resets it.
                        reservaMantida = true;
                        // An emitter whose UF is "BR" goes to the "SVAN" service, and any other
                        // goes to the lot's UF. The first callback logs each transient retry, and
                        // the second confirms the transmission through the coordinator. The send
                        // is awaited synchronously, so notes go out one at a time.
                        lote.Enviar(NFe.NFe.InfoNfe.Identificacao.Ambiente, ((NFModelo5565_lib.Pessoa)NFe.NFe.InfoNfe.Emitente).Endereco.Uf == "BR" ? "SVAN" : lote.UF, (Action<int, int, Exception>)((tentativa, maximo, ex) => RegistrarFalhaTransitoriaDeEnvio(documentoNome, NFe.NFe.NotaFiscalID, tentativa, maximo, ex)), (Action)(() => _envioFiscalCoordinator.ConfirmarTransmissao(nfeAdapter, nfeContexto)))
                            .GetAwaiter()
                            .GetResult();
                    }
                    catch (Exception e)
                    {
                        // Any failure gives up the reservation so that the note can be picked up
                        // again in a later cycle.
                        reservaMantida = false;
                        bool falhaTransitoria = PoliticaTransmissaoNFe.EhFalhaTransitoria(e);
                        // The transient message states twelve tries, the same count passed to the
                        // exhaustion log just below.
                        string mensagem = falhaTransitoria
                            ? $"Falha ao transmitir {documentoNome} para a SEFAZ após {12} tentativas: {e.GetBaseException().Message}"
                            : $"Falha ao enviar {documentoNome} para SEFAZ: {e.GetBaseException().Message}";
                        if (falhaTransitoria)
                        {
                            RegistrarEsgotamentoFalhasTransitoriasDeEnvio(documentoNome, NFe.NFe.NotaFiscalID, 12, e);
                        }
                        if (falhaTransitoria)
                        {
                            RegistrarFalhaTransmissaoNFe(NFe.NFe.NotaFiscalID, contextoParaErro, "Não foi possível conectar à SEFAZ após várias tentativas. Tente novamente mais tarde.");
                            this.setLog(DocumentoFiscalMensagem.CriarFalhaConexaoSefaz(NFe.NFe.InfoNfe.Identificacao.Numero, NFe.NFe.InfoNfe.Identificacao.Serie), false);
                        }
                        else
                        {
                            // On a definitive failure SetNFe_Update_EmTransmissao is called first;
                            // if it throws, the failure is only logged so the error recording
                            // below still runs.
                            try
                            {
                                SetNFe_Update_EmTransmissao(NFe.NFe.NotaFiscalID);
                            }
                            catch (Exception releaseException)
                            {
                                this.setLog($"Falha ao liberar a reserva da {documentoNome} apos erro de integracao. NotaFiscalID: {NFe.NFe.NotaFiscalID}. Erro: {releaseException.GetBaseException().Message}", false);
                            }
                            // With code 0, only messages the helper does not treat as inconclusive
                            // are stored as a local fiscal error and marked for manual handling;
                            // each failure to persist remotely is logged on its own line.
                            if (!RetornoTentativaNFeHelper.EhRetornoInconclusivo(0, mensagem))
                            {
                                FiscalErrorRemotePersistenceResult nfeErroResult = RegistrarErroFiscalLocalNFe(NFe.NFe.NotaFiscalID, mensagem);
                                MarcarTentativaNFeErroManual(NFe.NFe, mensagem);
                                foreach (string failure in nfeErroResult.Failures)
                                {
                                    this.setLog(failure, false);
                                }
                            }
                        }
                        if (!falhaTransitoria)
                        {
                            this.setLog($"{documentoNome} não transmitida. NotaFiscalID: {NFe.NFe.NotaFiscalID}. Erro: {e.Message}", true);
                        }
                    }
                    finally
                    {
                        if (!reservaMantida)
                        {
                            LiberarReservaNota("NFe", NFe.NFe.NotaFiscalID);
                        }
                    }
                }
            }

            // The outer try keeps an unexpected NFCom failure from escaping the cycle. The NFe
            // loop above guards the reading of each note instead.
            try
            {
                // NFCom duplicates are detected by NotaFiscalID alone, unlike the composite key
                // used for NFe.
                HashSet<long> notasIdProcessadasNfComNoCiclo = new HashSet<long>();
                if (xmlStringsNFCom != null)
                {
                    foreach (string xmlStringNFCom in xmlStringsNFCom)
                    {
                        NFComSerializer NFe;
                        try
                        {
                            XmlDocument XmlNFCom = new XmlDocument();
                            XmlNFCom.LoadXml(xmlStringNFCom);
                            NFe = new NFComSerializer(XmlNFCom);
                            NFe.NF.NotaFiscalID = NFe.NF.InfoNfcom.Identificacao.NotaFiscalID;
                        }
                        catch (Exception e)
                        {
                            this.setLog($"Falha ao ler o XML da NFCom: {e.GetBaseException().Message}", true);
                            continue;
                        }
                        // Same ordering as in the NFe loop: the per-cycle set first, then the
                        // timed reservation.
                        if (!notasIdProcessadasNfComNoCiclo.Add(NFe.NF.NotaFiscalID) || !TentarReservarNota("NFCom", NFe.NF.NotaFiscalID))
                        {
                            continue;
                        }

                        bool reservaMantida = false;
                        ContextoEnvioFiscal? contextoParaErro = null;
                        try
                        {
                            if (TentarConcluirAutorizacaoPendente("NFCom", NFe.NF.NotaFiscalID, autorizacoesReprocessadasNoCiclo))
                            {
                                continue;
                            }

                            LoteNFCom Lote = PreparaEnvio(cert, NFe.NF);
                            // When preparation failed and nothing was registered, the body is
                            // skipped and the finally releases the reservation.
                            if(Lote.lNFCom.Count > 0 &&
                                _contextosNFCom.TryGetValue(Lote, out ContextoEnvioFiscal? nfcomContexto) &&
                                _adaptadoresNFCom.TryGetValue(Lote, out IEnvioFiscalAdapter? nfcomAdapter))
                            {
                                contextoParaErro = nfcomContexto;
                                if (nfcomContexto.Reutilizado &&
                                    !PodeTransmitirTentativaNFComExistente(Lote, nfcomContexto, nfcomAdapter, NFe.NF))
                                {
                                    continue;
                                }
                                // Marked as held before the send, so a note whose transmission
                                // began keeps its reservation when the send completes normally.
                                reservaMantida = true;
                                // Blocks until the SEFAZ return has been processed.
                                EnviarNFComCanonicoAsync(Lote, nfcomContexto, nfcomAdapter, NFe.NF).GetAwaiter().GetResult();
                            }
                        }
                        catch(Exception e)
                        {
                            reservaMantida = false;
                            // A transient NFCom failure records exhaustion of the retries, the
                            // transmission failure and a connection message; any other failure is
                            // only logged.
                            if (PoliticaTransmissaoNFCom.EhFalhaTransitoria(e))
                            {
                                RegistrarEsgotamentoFalhasTransitoriasDeEnvio("NFCom 62", NFe.NF.NotaFiscalID, 12, e);
                                RegistrarFalhaTransmissaoNFCom(NFe.NF.NotaFiscalID, contextoParaErro, "Não foi possível conectar à SEFAZ após várias tentativas. Tente novamente mais tarde.");
                                this.setLog(DocumentoFiscalMensagem.CriarFalhaConexaoSefaz(NFe.NF.InfoNfcom.Identificacao.Numero, NFe.NF.InfoNfcom.Identificacao.Serie), false);
                            }
                            else
                            {
                                this.setLog($"NFCom 62 não transmitida. NotaFiscalID: {NFe.NF.NotaFiscalID}. Erro: {e.Message}", true);
                            }
                        }
                        finally
                        {
                            if (!reservaMantida)
                            {
                                LiberarReservaNota("NFCom", NFe.NF.NotaFiscalID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception that reaches this point ends the NFCom loop, so any NFCom strings
                // after it in this call are not processed.
                this.setLog(e.Message + " " + e.StackTrace, true);
            }
        }

        /// <summary>
        /// Builds a single-note NFCom lot. It returns the lot even on failure, but a failed lot has
        /// an empty lNFCom and no dictionary entries, which is how Enviar tells it apart.
        /// </summary>
        private NFModelo62_lib.SEFAZ.LoteNFCom PreparaEnvio(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, NFModelo62_lib.NFCom nf)
        {
            GarantirPastasNFCom();
            LoteNFCom Lote = new LoteNFCom();
            Lote.Versao = _versaoNFCom;
            Lote.Certificate = cert;
            // Provisional 15-digit lot ID built from the clock; the coordinator's attempt number
            // replaces it below.
            Lote.Id = DateTime.Now.ToString("yyMMddHHmmssfff");
            Lote.lNFCom = new List<NFModelo62_lib.NFCom>();

            try
            {
                EnvioNFComAdapter adapter = new EnvioNFComAdapter(
                    _apiClient,
                    nf,
                    cert,
                    Lote.Versao,
                    _EmpresaID,
                    this.CriarKeyEmpresa);
                ContextoEnvioFiscal contexto = _envioFiscalCoordinator.Preparar(adapter, Lote.Id);
                // From here on, folders and file names use the attempt's lot number, not the
                // timestamp.
                Lote.Id = contexto.Tentativa.NumeroLote;
                Lote.lNFCom.Add(nf);
                // The signed XML is indexed by the attempt's key, the same key used in the file
                // names.
                Lote.NFcom[contexto.Tentativa.Chave] = contexto.XmlAssinado;
                XmlDocument Xml = contexto.XmlAssinado;

                string diretorioLote = Path.Combine(_tempNFCom, Lote.Id);
                Directory.CreateDirectory(diretorioLote);
                // The same signed document is saved twice: once under the key and once under the
                // lot number.
                Utils.SaveXmlDocument(Xml, Path.Combine(diretorioLote, "NFcom_" + contexto.Tentativa.Chave + ".xml"));
                Utils.SaveXmlDocument(Xml, Path.Combine(diretorioLote, Lote.Id + ".xml"));
                SalvarEmailsLoteNFCom(nf, Lote.Id, diretorioLote, contexto.Tentativa.Chave);
                // Registration happens only after every file is written, so a failure while saving
                // leaves the lot unregistered and Enviar skips it.
                _contextosNFCom[Lote] = contexto;
                _adaptadoresNFCom[Lote] = adapter;
            }
            catch (WebServiceApiException respostaApi) when (MensagemNFComJaAutorizada.EhRespostaReconciliada(respostaApi))
            {
                this.setLog(MensagemNFComJaAutorizada.Criar(
                    nf.InfoNfcom.Identificacao.Numero,
                    nf.InfoNfcom.Identificacao.Serie),
                    true);
            }
            catch (WebServiceApiException respostaApi) when (string.Equals(respostaApi.ApiErrorCode, "NFComEnvioParado", StringComparison.Ordinal))
            {
                this.setLog($"NFCom 62 nao transmitida porque o envio foi parado pelo usuario. NotaFiscalID: {nf.NotaFiscalID}.", false);
            }
            catch (Exception ex)
            {
                // For local XML validation failures, the detail comes from DetalheValidacao, or
                // from the exception message when that is blank. Remote persistence failures are
                // attached as secondary failures before the diagnostic is written.
                XmlFiscalLocalInvalidoException? validacaoLocal = ex as XmlFiscalLocalInvalidoException;
                if (validacaoLocal is not null)
                {
                    string detalhe = string.IsNullOrWhiteSpace(validacaoLocal.DetalheValidacao)
                        ? validacaoLocal.Message
                        : validacaoLocal.DetalheValidacao;
                    FiscalErrorRemotePersistenceResult result = RegistrarErroFiscalLocalNFCom(nf.NotaFiscalID, detalhe);
                    foreach (string failure in result.Failures)
                    {
                        validacaoLocal.AdicionarFalhaSecundaria(failure);
                    }
                    RegistrarDiagnosticoXmlFiscalInvalido(
                        validacaoLocal,
                        "NFCom 62",
                        62,
                        nf.NotaFiscalID,
                        nf.InfoNfcom.Identificacao.Numero,
                        nf.InfoNfcom.Identificacao.Serie,
                        Lote.Id,
                        nf.InfoNfcom.Identificacao.Chave,
                        _tempNFCom,
                        "NFCom",
                        "XML fiscal assinado");
                }

                // Runs for every other exception, with or without the validation details above.
                this.setLog(MensagemFalhaPreparacaoFiscal.Criar(62, nf.InfoNfcom.Identificacao.Numero, nf.InfoNfcom.Identificacao.Serie, ex), true);
            }

            return Lote;
        }

        /// <summary>
        /// Builds a single-note NFe/NFC-e lot. The coordinator signs the note and, through the
        /// callback, builds and validates the enviNFe envelope. The signed XML, the e-mail list and
        /// the envelope are then written under the lot's folder, and the context and adapter are
        /// registered. On failure it returns the lot with no notes.
        /// </summary>
        private NFModelo5565_lib.SEFAZ.Lote PreparaEnvio(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, NFModelo5565_lib.NFe nf)
        {
            GarantirPastasNFe();
            // The e-mail list starts as an empty "emails" root, and entries are added only when
            // the recipient has an address.
            XmlDocument xmlEmails = new XmlDocument();
            XmlElement emailsXml = xmlEmails.CreateElement("emails");
            Lote Lote = new Lote();
            Lote.Versao = _versao;
            Lote.Certificate = cert;
            Lote.Id = DateTime.Now.ToString("yyMMddHHmmssfff");

            XmlDocument? xmlAssinado = null;
            xmlEmails.AppendChild(emailsXml);

            // This folder is named after the provisional ID; the coordinator's lot number can
            // differ, and its folder is created later.
            if (!Directory.Exists(Path.Combine(_temp, Lote.Id.ToString())))
                Directory.CreateDirectory(Path.Combine(_temp, Lote.Id.ToString()));

            nf.Certificate = cert;
            nf.InfoNfe.Identificacao.Ambiente = nf.InfoNfe.Identificacao.Ambiente;
            // Only for this one note number and emitter, every product gets an import declaration
            // before signing, with fields chosen by whether the version is "3.10".
            if (nf.InfoNfe.Identificacao.Numero == 15806 && ((NFModelo5565_lib.Pessoa)nf.InfoNfe.Emitente).Cnpj == "08512862000105")
            {
                string str = "";
                int num = 0;
                foreach (ItemNFe produto in nf.InfoNfe.Produtos)
                {
                    // Because numero is always "1", the first product resets the counter to 1 and
                    // each later one increments it, giving sequences 1, 2, 3 across the products.
                    string numero = "1";
                    if (numero != str)
                    {
                        str = numero;
                        num = 1;
                    }
                    else
                    {
                        ++num;
                    }
                    DeclaracaoImportacao declaracaoImportacao;
                    if (_versao != "3.10")
                    {
                        declaracaoImportacao = new DeclaracaoImportacao()
                        {
                            Codigo_Exportador = produto.Produto.Codigo,
                            Data = new DateTime(2016, 11, 5),
                            Data_Desembaraco = new DateTime(2016, 11, 5),
                            Local_Desembaraco = "AEROPORTOS BRASIL - VIRACOPOS S/A",
                            Numero = "1607964874",
                            UF_Desembaraco = "SP"
                        };
                    }
                    else
                    {
                        declaracaoImportacao = new DeclaracaoImportacao()
                        {
                            Codigo_Exportador = produto.Produto.Codigo,
                            Data = new DateTime(2016, 5, 25),
                            Data_Desembaraco = new DateTime(2016, 5, 16),
                            Local_Desembaraco = "INST.PORT.MAR.ALF-USO PUBL.CIA.BANDERANTES-PT.DE SANTOS/SP",
                            Numero = "1607964874",
                            UF_Desembaraco = "SP",
                            Via_Transporte = eViaEransporteInternacional.Maritima,
                            AFRMM = 0.01M,
                            TipoIntermedio = eIntermedio.ContaProprianaoinformada,
                            CNPJTerceito = "08.512.862/0001-05",
                            UFTerceito = "SP"
                        };
                    }
                    declaracaoImportacao.Adicoes = new List<Adicao>();
                    declaracaoImportacao.Adicoes.Add(new Adicao()
                    {
                        Numero = numero,
                        Sequencia = num.ToString(),
                        CodigoFabricante = produto.Produto.Codigo,
                        ValorDesconto = Decimal.Zero
                    });
                    produto.Produto.DI.Add(declaracaoImportacao);
                }
            }
            try
            {
                EnvioNFeAdapter adapter = new EnvioNFeAdapter(
                    _apiClient,
                    nf,
                    cert,
                    Lote.Versao,
                    _EmpresaID,
                    this.CriarKeyEmpresa);
                // The callback receives the raw signed XML and the current lot number, builds the
                // envelope around them, and throws if the schema rejects it.
                ContextoEnvioFiscal contexto = _envioFiscalCoordinator.Preparar(
                    adapter,
                    Lote.Id,
                    (xmlBruto, numeroLoteVigente) => CriarEValidarEnvelopeNFe(
                        Lote,
                        nf,
                        xmlBruto,
                        numeroLoteVigente));
                Lote.Id = contexto.Tentativa.NumeroLote;
                string diretorioLote = Path.Combine(_temp, Lote.Id);
                Directory.CreateDirectory(diretorioLote);

                Lote.Notas_Fiscais.Add(nf);
                Lote.NFe[contexto.Tentativa.Chave] = contexto.XmlAssinado;
                // The e-mail entry is tagged with the attempt's key; the e-mails file is saved
                // even when no entry was added.
                if (!string.IsNullOrEmpty(nf.InfoNfe.Destinatario.Email))
                {
                    XmlElement emailXml = xmlEmails.CreateElement("email");
                    emailsXml.AppendChild(emailXml);
                    emailXml.SetAttribute("chave", contexto.Tentativa.Chave);
                    Utils.insertXmlElement(
                        xmlEmails,
                        emailXml,
                        "mail",
                        nf.InfoNfe.Destinatario.Email);
                }
                Utils.SaveXmlDocument(contexto.XmlAssinado, Path.Combine(diretorioLote, "NFe_" + contexto.Tentativa.Chave + ".xml"));
                Utils.SaveXmlDocument(xmlEmails, Path.Combine(diretorioLote, "Emails_" + Lote.Id.ToString() + ".xml"));
                // If no validated envelope is available, the InvalidOperationException goes to the
                // catch below, and the lot is returned without its dictionary entries.
                Utils.SaveXmlDocument(contexto.XmlEnvelopeValidado ?? throw new InvalidOperationException("O envelope enviNFe validado não está disponível."), Path.Combine(diretorioLote, Lote.Id.ToString() + ".xml"));
                _contextosNFe[Lote] = contexto;
                _adaptadoresNFe[Lote] = adapter;

                // Assigned only after every step above has succeeded, so the signed XML is logged
                // only for fully prepared lots.
                xmlAssinado = contexto.XmlAssinado;
            }
            catch (Exception ex)
            {
                int documentoCodigo = nf.InfoNfe.Identificacao.Modelo > 0 ? nf.InfoNfe.Identificacao.Modelo : 55;
                XmlFiscalLocalInvalidoException? validacaoLocal = ex as XmlFiscalLocalInvalidoException;
                if (validacaoLocal is not null)
                {
                    // A validation document whose root is enviNFe means the envelope, not the
                    // individual signed note, failed the check. That choice sets the diagnostic's
                    // category, label and identifier: the lot ID for an envelope, the note key
                    // otherwise.
                    bool enviNFeInvalido = string.Equals(
                        validacaoLocal.Documento?.DocumentElement?.LocalName,
                        "enviNFe",
                        StringComparison.Ordinal);
                    string detalhe = string.IsNullOrWhiteSpace(validacaoLocal.DetalheValidacao)
                        ? validacaoLocal.Message
                        : validacaoLocal.DetalheValidacao;
                    FiscalErrorRemotePersistenceResult result = RegistrarErroFiscalLocalNFe(nf.NotaFiscalID, detalhe);
                    foreach (string failure in result.Failures)
                    {
                        validacaoLocal.AdicionarFalhaSecundaria(failure);
                    }
                    RegistrarDiagnosticoXmlFiscalInvalido(
                        validacaoLocal,
                        "NFe/NFC-e 55/65",
                        documentoCodigo,
                        nf.NotaFiscalID,
                        nf.InfoNfe.Identificacao.Numero,
                        nf.InfoNfe.Identificacao.Serie,
                        Lote.Id,
                        nf.InfoNfe.Identificacao.Chave,
                        _temp,
                        enviNFeInvalido ? "NFe_LOTE" : "NFe",
                        enviNFeInvalido ? "Envelope enviNFe" : "XML assinado individual",
                        enviNFeInvalido ? Lote.Id : nf.InfoNfe.Identificacao.Chave);
                }

                this.setLog(MensagemFalhaPreparacaoFiscal.Criar(
                    documentoCodigo,
                    nf.InfoNfe.Identificacao.Numero,
                    nf.InfoNfe.Identificacao.Serie,
                    ex), true);
            }

            if (xmlAssinado is not null)
            {
                // Runs outside the try, so a logging problem cannot undo a successful preparation;
                // the method swallows its own errors anyway.
                RegistrarXmlAssinadoNFeSeguro(xmlAssinado);
            }

            return Lote;
        }

        /// <summary>
        /// Appends the signed XML to a daily log file named yyyyMMdd.txt under the logs path. If
        /// that fails, it writes to standard error, and a failure there is ignored, so the method
        /// never throws.
        /// </summary>
        private static void RegistrarXmlAssinadoNFeSeguro(XmlDocument xmlAssinado)
        {
            try
            {
                ResilientFileLogWriter.AppendLine(
                    Path.Combine(Utils.LogsPath(), $"{DateTime.Now:yyyyMMdd}.txt"),
                    $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - {xmlAssinado.InnerXml}");
            }
            catch (Exception e)
            {
                try
                {
                    Console.Error.WriteLine(
                        $"{DateTime.Now:O} - Falha inesperada ao registrar o XML assinado da NFe: {e.GetBaseException().Message}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wraps one signed note in a new lot carrying the base lot's version and certificate and
        /// the given number, then validates it using the emitter's UF. The note is indexed by its
        /// own key from Identificacao.Chave.
        /// </summary>
        private static XmlDocument CriarEValidarEnvelopeNFe(
            Lote loteBase,
            NFModelo5565_lib.NFe nota,
            XmlDocument xmlAssinado,
            string numeroLote)
        {
            Lote envelope = new Lote
            {
                Versao = loteBase.Versao,
                Certificate = loteBase.Certificate,
                Id = numeroLote
            };

            envelope.Notas_Fiscais.Add(nota);
            envelope.NFe[nota.InfoNfe.Identificacao.Chave] = xmlAssinado;

            return NormalizarEValidarEnvelopeNFe(
                envelope,
                ((NFModelo5565_lib.Pessoa)nota.InfoNfe.Emitente).Endereco.Uf);
        }

        /// <summary>
        /// Reloads the generated envelope into a document with PreserveWhitespace off, dropping
        /// insignificant whitespace. The normalized copy is the one validated and returned.
        /// </summary>
        private static XmlDocument NormalizarEValidarEnvelopeNFe(Lote lote, string uf)
        {
            XmlDocument original = lote.getXmlDoc(uf);
            XmlDocument normalizado = new XmlDocument
            {
                PreserveWhitespace = false
            };
            normalizado.LoadXml(original.InnerXml);

            // A non-blank schema error becomes an XmlFiscalLocalInvalidoException that carries the
            // normalized document; its enviNFe root is what PreparaEnvio uses to recognise an
            // envelope failure.
            string erroSchema = lote.ValidarEnvioLote(normalizado, "");
            if (!string.IsNullOrWhiteSpace(erroSchema))
            {
                string mensagem = "Envelope enviNFe reprovado no XSD: " + erroSchema.Trim();
                throw new XmlFiscalLocalInvalidoException(mensagem, mensagem, normalizado, null);
            }

            return normalizado;
        }

        /// <summary>
        /// Writes the NFCom e-mail list file for a lot. The file is always written, with an empty
        /// root when there is no recipient, no address or only whitespace.
        /// </summary>
        private static void SalvarEmailsLoteNFCom(
            NFModelo62_lib.NFCom nota,
            string numeroLote,
            string diretorioLote,
            string chave)
        {
            XmlDocument xmlEmails = new XmlDocument();
            XmlElement emailsXml = xmlEmails.CreateElement("emails");
            xmlEmails.AppendChild(emailsXml);

            // The null-conditional check skips a missing recipient; the cast repeats the same
            // access once the check has passed.
            if (!string.IsNullOrWhiteSpace(((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Destinatario)?.Email))
            {
                XmlElement emailXml = xmlEmails.CreateElement("email");
                emailXml.SetAttribute("chave", chave);
                emailsXml.AppendChild(emailXml);
                Utils.insertXmlElement(xmlEmails, emailXml, "mail", ((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Destinatario).Email);
            }

            Utils.SaveXmlDocument(xmlEmails, Path.Combine(diretorioLote, "Emails_" + numeroLote + ".xml"));
        }

        /// <summary>
        /// Sends a prepared NFCom lot through the retry policy and then processes the SEFAZ return.
        /// The web service is chosen by environment, version and emitter UF. The final delegate
        /// confirms the transmission before each send. ConfigureAwait(false) means the continuation
        /// may run on a pool thread rather than the caller's synchronization context.
        /// </summary>
        private async Task EnviarNFComCanonicoAsync(
            LoteNFCom lote,
            ContextoEnvioFiscal contexto,
            IEnvioFiscalAdapter adapter,
            NFModelo62_lib.NFCom nota)
        {
            NFModelo62_lib.SEFAZ.ISefazWS sefaz = NFModelo62_lib.SEFAZ.SefazWs.GetWS(
                nota.InfoNfcom.Identificacao.Ambiente,
                lote.Versao,
                ((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Emitente).Endereco.Uf);
            sefaz.Certificate = lote.Certificate;

            string cabecalho = NFModelo62_lib.Utils.getIntegracaoCabecalho(lote.Versao).InnerXml;
            // The request carries the signed XML, key and lot number, and the send delegate posts
            // only the signed XML with the integration header. Each transient failure is logged
            // through the retry callback.
            string retornoBruto = await PoliticaTransmissaoNFCom.ExecutarAsync(
                new RequisicaoTransmissaoNFCom(
                    contexto.XmlAssinado.OuterXml,
                    contexto.Tentativa.Chave,
                    contexto.Tentativa.NumeroLote),
                dados => sefaz.RecepcaoLote(cabecalho, dados.XmlAssinado),
                null,
                (tentativa, maximo, ex) =>
                    RegistrarFalhaTransitoriaDeEnvio("NFCom 62", nota.NotaFiscalID, tentativa, maximo, ex),
                _ => PodeTransmitirNFComAntesDaSefaz(adapter, contexto, nota))
                .ConfigureAwait(false);

            // The raw return is applied to the lot and then parsed again as an XmlDocument for
            // ProcessarRetornoNFCom.
            lote.ProcessaRetorno(retornoBruto, ((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Emitente).Endereco.Uf);

            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(retornoBruto);
            ProcessarRetornoNFCom(
                lote,
                new NFComEventArgs
                {
                    UF = ((NFModelo62_lib.NF.Pessoa)nota.InfoNfcom.Emitente).Endereco.Uf,
                    Document = retorno
                });
        }

        /// <summary>
        /// Confirms through the coordinator just before a send. A user stop returns false and is
        /// logged; any other exception propagates to the retry policy.
        /// </summary>
        private bool PodeTransmitirNFComAntesDaSefaz(
            IEnvioFiscalAdapter adapter,
            ContextoEnvioFiscal contexto,
            NFModelo62_lib.NFCom nota)
        {
            try
            {
                _envioFiscalCoordinator.ConfirmarTransmissao(adapter, contexto);
                return true;
            }
            catch (WebServiceApiException respostaApi) when (string.Equals(respostaApi.ApiErrorCode, "NFComEnvioParado", StringComparison.Ordinal))
            {
                this.setLog($"NFCom 62 nao transmitida porque o envio foi parado pelo usuario. NotaFiscalID: {nota.NotaFiscalID}.", false);
                return false;
            }
        }

        /// <summary>
        /// Walks the exception chain from the outermost exception inward, and the first recognised
        /// type decides. For example, an HttpRequestException wrapping a WebServiceApiException
        /// counts as transient, while a WebServiceApiException wrapping an IOException does not. An
        /// exception with no recognised type in its chain is not transient.
        /// </summary>
        private static bool EhFalhaTransitoriaNFCom(Exception ex)
        {
            for (Exception? atual = ex; atual is not null; atual = atual.InnerException)
            {
                if (atual is WebServiceApiException)
                {
                    return false;
                }

                if (atual is WebException ||
                    atual is HttpRequestException ||
                    atual is IOException ||
                    atual is AuthenticationException ||
                    atual is TaskCanceledException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queries NFCom status by key. It builds a consSitNFCom request in the NFCom namespace
        /// containing the numeric environment, the service "CONSULTAR" and the normalized key, then
        /// sends it with the integration header.
        /// </summary>
        private static async Task<string> ConsultarNFComPorChaveAsync(
            string chave,
            eAmbienteNFCom ambiente,
            string versao,
            string uf,
            X509Certificate2 certificado)
        {
            string chaveNormalizada = EnvioFiscalCoordinator.NormalizarChave(chave);
            // The key is checked after normalization, so a key that normalizes to anything other
            // than 44 characters is rejected before any request is built.
            if (chaveNormalizada.Length != 44)
            {
                throw new InvalidOperationException("Chave inválida para consulta da NFCom.");
            }

            XmlDocument documento = new XmlDocument
            {
                PreserveWhitespace = false
            };
            documento.AppendChild(documento.CreateXmlDeclaration("1.0", "utf-8", null));

            XmlElement root = documento.CreateElement("consSitNFCom", "http://www.portalfiscal.inf.br/nfcom");
            root.SetAttribute("versao", versao);
            documento.AppendChild(root);

            const string ns = "http://www.portalfiscal.inf.br/nfcom";
            AdicionarElementoNFCom(documento, root, "tpAmb", ((int)ambiente).ToString(), ns);
            AdicionarElementoNFCom(documento, root, "xServ", "CONSULTAR", ns);
            AdicionarElementoNFCom(documento, root, "chNFCom", chaveNormalizada, ns);

            NFModelo62_lib.SEFAZ.ISefazWS sefaz = NFModelo62_lib.SEFAZ.SefazWs.GetWS(ambiente, versao, uf);
            sefaz.Certificate = certificado;
            // The document's InnerXml includes the XML declaration appended earlier.
            return await sefaz.Consulta(
                    NFModelo62_lib.Utils.getIntegracaoCabecalho(versao).InnerXml,
                    documento.InnerXml)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Creates each child in the given namespace; passing the parent's namespace keeps the
        /// serializer from writing an empty xmlns attribute on the child.
        /// </summary>
        private static void AdicionarElementoNFCom(
            XmlDocument document,
            XmlElement parent,
            string nome,
            string valor,
            string ns)
        {
            XmlElement elemento = document.CreateElement(nome, ns);
            elemento.InnerText = valor;
            parent.AppendChild(elemento);
        }

        /// <summary>
        /// Reserves a note unless its last reservation is still within JanelaSeguraReenvio. For
        /// example, with a window W, a note stamped at time t is refused at t + W/2, and after W it
        /// is stamped again and accepted. Kept reservations are not removed; they simply expire
        /// with the window.
        /// </summary>
        private bool TentarReservarNota(string tipo, long notaFiscalID)
        {
            string chave = ObterIdentificadorPendencia(tipo, notaFiscalID);
            lock (_sincronizacaoNotasEmProcessamento)
            {
                DateTime agora = DateTime.Now;
                if (_notasEmProcessamento.TryGetValue(chave, out DateTime ultimaTentativa) &&
                    agora - ultimaTentativa < JanelaSeguraReenvio)
                {
                    return false;
                }

                _notasEmProcessamento[chave] = agora;
                return true;
            }
        }

        private void LiberarReservaNota(string tipo, long notaFiscalID)
        {
            lock (_sincronizacaoNotasEmProcessamento)
            {
                // Removing a key that is not present does nothing, so releasing twice is harmless.
                _notasEmProcessamento.Remove(ObterIdentificadorPendencia(tipo, notaFiscalID));
            }
        }

        /// <summary>
        /// Takes the latest known attempt time, falling back from last try to transmission to
        /// creation. With no date at all it returns false; otherwise it returns true once at least
        /// JanelaSeguraReenvio has passed since that time.
        /// </summary>
        private static bool JanelaSeguraDeReenvioCumprida(ContextoEnvioFiscal? contexto)
        {
            DateTime ultimaTentativa = contexto?.Tentativa?.DataUltimaTentativa ??
                contexto?.Tentativa?.DataTransmissao ??
                contexto?.Tentativa?.DataCriacao ??
                DateTime.MinValue;

            return ultimaTentativa != DateTime.MinValue &&
                DateTime.Now - ultimaTentativa >= JanelaSeguraReenvio;
        }
    }
}
