/*
 * Builds, signs and sends ABRASF NFS-e SOAP requests for RPS remittances, and queries their
 * results. The async path (ConsultarLoteAsync, ConsultarNfsePorRpsAsync) builds the request in
 * memory, signs and wraps it through AssinarEEnvelopar, then posts it with EnviarXmlAsync over the
 * injected transport, archiving request, error and response evidence. The file path (getDocXML,
 * getDocXMLCancelamento) writes each request into this instance's scratch folder, signs it in
 * place through AssinarArquivo and wraps it in the embedded envelope. EnviarLote,
 * EnviarLoteCancelamento and ConsultaLote then post those files and store the replies in a dated
 * return folder. setPastas and getDocXML set shared fields that later calls read, so getDocXML or
 * getDocXMLCancelamento must run before EnviarLote or ConsultaLote, and Dispose removes the
 * scratch folders.
 */
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ConfiguracoesCertificado_BO = SyriVia.Classes.AcessoBanco.Configuracoes.ConfiguracoesCertificado;
using NFSeCampinas_RPSRemessa_BO = SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;
using NFSeCampinas_RPSRetorno_BO = SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno;

namespace NFServicoABRASF.Servico
{
    /// <summary>
    /// Per-instance ABRASF client. It is not meant for concurrent use, because its folder paths,
    /// current remittance id, provider document and signing result live in mutable fields that each
    /// build or sign call overwrites.
    /// </summary>
    public class LoteRPS_Abrasf : IDisposable
    {
        /// <summary>
        /// Retorna a lista de municípios carregada a partir do JSON configurado.
        /// </summary>
        private static string municipios = SyriVia.Utils.MunicipiosJson;
        /// <summary>
        /// Deserialized again for every instance. Each lookup below converts CodSIAFI with
        /// Convert.ToInt64 and takes FirstOrDefault, so a code that is missing from the list yields
        /// null, and reading Codigo or UFSigla on it throws inside the caller's try block.
        /// </summary>
        private List<Municipios> Lista_Municipios = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Municipios>>(municipios);

        /// <summary>
        /// Remittance id of the request in progress. setPastas uses it as the last folder of the
        /// return path, and AssinarArquivo uses it to look up and stop the remittance when no
        /// certificate is configured, so it has to be assigned before either runs.
        /// </summary>
        private long _NFSeCampinas_RPSRemessaID;

        /// <summary>
        /// Passed to the web service factory and to the transport to pick the target environment.
        /// </summary>
        private Utils.eAmbiente tipoAmbiente;
        /// <summary>
        /// Company whose certificate ConsultaLote uses for signing. It is set only by getDocXML and
        /// getDocXMLCancelamento.
        /// </summary>
        private int empresaAtualId;

        private readonly AbrasfXmlArchive archive;
        /// <summary>
        /// Posts signed envelopes for EnviarXmlAsync. The synchronous methods go through
        /// NFSeCampinasWS instead and do not use this transport.
        /// </summary>
        private readonly IAbrasfTransport transport;
        /// <summary>
        /// In read-only mode EnviarXmlAsync accepts only the two query operations, and a missing
        /// certificate configuration throws instead of stopping the remittance.
        /// </summary>
        private readonly bool readOnly;
        /// <summary>
        /// Guid in "N" format: 32 hex digits with no hyphens. It names this instance's scratch
        /// subfolder, and Dispose deletes only folders whose last segment equals it.
        /// </summary>
        private readonly string execution = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Case-insensitive, so the same path registered again in different casing is stored once.
        /// </summary>
        private readonly HashSet<string> scratchDirectories = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When null, EnviarXmlAsync sends without saving any evidence.
        /// </summary>
        private NFSeCampinas_RPSRemessa? archiveRemittance;
        /// <summary>
        /// Result of the most recent AssinarArquivo call. AssinarArquivo resets it to false before
        /// each attempt.
        /// </summary>
        public bool docAssinado;
        /// <summary>
        /// Stays DateTime.MinValue until the first response arrives. It then holds the Brasília
        /// time recorded for the latest response.
        /// </summary>
        public DateTime LastResponseReceived { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Timestamp-based base name of the last request file written by getDocXML,
        /// getDocXMLCancelamento or ConsultaLote.
        /// </summary>
        private string arquivoNome = "";
        /// <summary>
        /// Scratch folder for outgoing XML and return folder for replies. Both stay empty until
        /// setPastas runs, and files written before that land relative to the working directory.
        /// </summary>
        private string repositorioXML_envio = "";
        private string repositorio_retorno = "";
        /// <summary>
        /// Provider CPF/CNPJ and municipal registration captured by getDocXML or
        /// getDocXMLCancelamento. ConsultaLote reads them because it receives only the send
        /// response.
        /// </summary>
        private string documentoPrestadorAtual = string.Empty;
        private string inscricaoMunicipalAtual = string.Empty;

        /// <summary>
        /// Falls back to a new AbrasfXmlArchive and AbrasfWS when no archive or transport is
        /// supplied. The instance is read-write by default.
        /// </summary>
        public LoteRPS_Abrasf(Utils.eAmbiente _tipoAmbiente, bool readOnly = false, AbrasfXmlArchive? archive = null, IAbrasfTransport? transport = null)
        {
            tipoAmbiente = _tipoAmbiente;
            this.readOnly = readOnly;
            this.archive = archive ?? new AbrasfXmlArchive();
            this.transport = transport ?? new AbrasfWS();
        }

        /// <summary>
        /// Gives EnviarXmlAsync a remittance to attach evidence to. Passing null turns archiving
        /// off.
        /// </summary>
        public void SetArchiveContext(NFSeCampinas_RPSRemessa? remessa) => archiveRemittance = remessa;

        /// <summary>
        /// Deletes every registered scratch folder recursively, but only when it passes all three
        /// checks. Example with Root "C:\arq": "C:\arq\temp\&lt;doc&gt;\&lt;execution&gt;" is
        /// deleted, while a folder outside "C:\arq\temp\" or with another final name is left alone.
        /// A failure on one folder is logged and the loop continues with the next.
        /// </summary>
        public void Dispose()
        {
            foreach (var directory in scratchDirectories)
            {
                try
                {
                    var fullPath = Path.GetFullPath(directory);
                    // The trailing separator keeps a sibling such as "temp2" from matching the
                    // prefix test.
                    var marker = Path.GetFullPath(Path.Combine(archive.Root, "temp")) + Path.DirectorySeparatorChar;
                    if (fullPath.StartsWith(marker, StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(fullPath) == execution
                        && Directory.Exists(fullPath))
                        Directory.Delete(fullPath, true);
                }
                catch (Exception error)
                {
                    // A logging failure is swallowed so that cleanup never throws out of Dispose.
                    try { Utils.Write("Falha ao limpar temporários ABRASF: " + error.Message); } catch { }
                }
            }
        }

        /// <summary>Lê somente o XML ABRASF já assinado; a assinatura nunca é gerada aqui.</summary>
        public static string LerXmlAssinado(string caminhoXml)
        {
            // A blank path and a missing file both raise FileNotFoundException carrying the given
            // path. The content is read as UTF-8.
            if (string.IsNullOrWhiteSpace(caminhoXml) || !File.Exists(caminhoXml))
                throw new FileNotFoundException("O XML ABRASF assinado não foi encontrado.", caminhoXml);
            return File.ReadAllText(caminhoXml, Encoding.UTF8);
        }

        /// <summary>
        /// Takes the operation name from the local name of the first child of the SOAP Body,
        /// ignoring any prefix, and falls back to "envio" when there is no Body. Example: a body
        /// starting with tns:ConsultarLoteRps gives "ConsultarLoteRps".
        /// </summary>
        public async Task<XmlDocument> EnviarXmlAsync(string xmlAssinado, CancellationToken cancellationToken = default)
        {
            var operation = AbrasfArchiveXml.Load(xmlAssinado).SelectSingleNode("//*[local-name()='Body']/*[1]")?.LocalName ?? "envio";
            // This check runs before anything is archived or sent, so a rejected call leaves no
            // evidence behind.
            if (readOnly && operation is not ("ConsultarLoteRps" or "ConsultarNfsePorRps"))
                throw new InvalidOperationException("A recuperação permite somente consultas ABRASF.");
            // The request is archived before posting, so it is on record even when the post fails.
            if (archiveRemittance != null)
                archive.TrySaveEvidence(archiveRemittance, "requisicao-" + operation, xmlAssinado);
            string responseXml;
            try { responseXml = await transport.PostAsync(tipoAmbiente, xmlAssinado, cancellationToken).ConfigureAwait(false); }
            catch (AbrasfHttpException error)
            {
                if (archiveRemittance != null)
                    archive.TrySaveEvidence(archiveRemittance, "erro-http-" + operation, error.ResponseBody);
                throw;
            }
            // The timestamp is taken before the response is archived so that the evidence carries
            // the same time exposed by LastResponseReceived.
            LastResponseReceived = AbrasfXmlArchive.BrasiliaNow();
            if (archiveRemittance != null)
                archive.TrySaveEvidence(archiveRemittance,
                    operation == "ConsultarLoteRps" ? "retorno-req_consulta_lote" : operation == "ConsultarNfsePorRps" ? "retorno-req_consulta_rps" : "retorno-" + operation,
                    responseXml, LastResponseReceived);
            // Whitespace is preserved so the parsed reply matches the archived text. A reply that
            // is not XML makes LoadXml throw after the evidence has already been saved.
            var response = new XmlDocument { PreserveWhitespace = true };
            response.LoadXml(responseXml);
            return response;
        }

        /// <summary>
        /// Builds an un-namespaced ConsultarLoteRpsEnvio with the provider CpfCnpj, the
        /// InscricaoMunicipal and the Protocolo, then signs, wraps and posts it. A blank protocol
        /// fails with ArgumentException before any file is written.
        /// </summary>
        public async Task<XmlDocument> ConsultarLoteAsync(string protocolo, NFSeCampinas_RPSRemessa remessa, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(protocolo)) throw new ArgumentException("O protocolo do lote ABRASF é obrigatório.", nameof(protocolo));
            var document = new XmlDocument();
            var request = document.CreateElement("ConsultarLoteRpsEnvio");
            document.AppendChild(request);
            var provider = document.CreateElement("Prestador");
            request.AppendChild(provider);
            var cpfCnpj = document.CreateElement("CpfCnpj");
            provider.AppendChild(cpfCnpj);
            // A 14-character document is written as Cnpj and any other length as Cpf, so an
            // 11-digit value becomes Cpf. A null CPFCNPJPrestador throws here.
            var cnpj = document.CreateElement(remessa.CPFCNPJPrestador.Length == 14 ? "Cnpj" : "Cpf");
            cnpj.InnerText = remessa.CPFCNPJPrestador;
            cpfCnpj.AppendChild(cnpj);
            AppendElement(document, provider, "InscricaoMunicipal", remessa.InscricaoMunicipalPrestador);
            AppendElement(document, request, "Protocolo", protocolo);
            // The root element name is passed as the signing tag, and the operation name becomes
            // the SOAP wrapper and the evidence label.
            var xml = AssinarEEnvelopar(remessa, document, "ConsultarLoteRpsEnvio", "ConsultarLoteRps");
            return await EnviarXmlAsync(xml, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Identifies the RPS by number, series and type, followed by the provider. Unlike the lot
        /// query, it needs no protocol.
        /// </summary>
        public async Task<XmlDocument> ConsultarNfsePorRpsAsync(NFSeCampinas_RPSRemessa remessa, CancellationToken cancellationToken = default)
        {
            var document = new XmlDocument();
            var request = document.CreateElement("ConsultarNfseRpsEnvio");
            document.AppendChild(request);
            var identification = document.CreateElement("IdentificacaoRps");
            request.AppendChild(identification);
            AppendElement(document, identification, "Numero", remessa.NumeroRPS.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendElement(document, identification, "Serie", remessa.SerieRPS);
            // TipoRPS holds an enum member name. It is parsed into eTipoCodRPS and written as its
            // integer value, and a name that is not a member makes Enum.Parse throw.
            AppendElement(document, identification, "Tipo", ((int)Enum.Parse(typeof(Utils.eTipoCodRPS), remessa.TipoRPS)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            var provider = document.CreateElement("Prestador");
            request.AppendChild(provider);
            var cpfCnpj = document.CreateElement("CpfCnpj");
            provider.AppendChild(cpfCnpj);
            var cnpj = document.CreateElement(remessa.CPFCNPJPrestador.Length == 14 ? "Cnpj" : "Cpf");
            cnpj.InnerText = remessa.CPFCNPJPrestador;
            cpfCnpj.AppendChild(cnpj);
            AppendElement(document, provider, "InscricaoMunicipal", remessa.InscricaoMunicipalPrestador);
            var xml = AssinarEEnvelopar(remessa, document, "ConsultarNfseRpsEnvio", "ConsultarNfsePorRps");
            return await EnviarXmlAsync(xml, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the trimmed text of the first element whose qualified name is "Protocolo", at
        /// any depth. It returns an empty string for a null document or when no such element
        /// exists.
        /// </summary>
        public static string ObterProtocolo(XmlDocument respostaEnvio)
        {
            var node = respostaEnvio?.GetElementsByTagName("Protocolo")?.Cast<XmlNode>().FirstOrDefault();
            return node?.InnerText?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Stores the remittance id and archive context, prepares the folders, saves the unsigned
        /// request, signs it in place and then wraps the signed root. The result is the envelope
        /// text, which is also written back to the same file. A failed signature throws
        /// InvalidOperationException.
        /// </summary>
        private string AssinarEEnvelopar(NFSeCampinas_RPSRemessa remessa, XmlDocument requisicao, string tagAssinatura, string operacaoSoap)
        {
            // Must come before setPastas, because the return folder path ends with this id.
            _NFSeCampinas_RPSRemessaID = remessa.NFSeCampinas_RPSRemessaID;
            SetArchiveContext(remessa);
            setPastas(remessa.CPFCNPJPrestador);
            // Name pattern "<operation>-<remittance id>-<yyyyMMddHHmmssfff>.xml". The millisecond
            // part keeps two calls within the same second from colliding.
            var caminhoSaida = Path.Combine(repositorioXML_envio, $"{operacaoSoap}-{remessa.NFSeCampinas_RPSRemessaID}-{DateTime.Now:yyyyMMddHHmmssfff}.xml");
            requisicao.Save(caminhoSaida);
            // AssinarArquivo reads this file and overwrites it with the signed XML, so saving must
            // happen first.
            if (!AssinarArquivo(remessa.EmpresaID, tagAssinatura, caminhoSaida, out XmlDocument documentoAssinado))
                throw new InvalidOperationException("Não foi possível assinar a operação ABRASF " + operacaoSoap + ".");
            var assinado = new XmlDocument();
            // The wrapper element is in the ABRASF namespace with the "tns" prefix. The imported
            // signed element keeps its own, empty, namespace.
            var body = assinado.CreateElement("tns:" + operacaoSoap, "http://nfse.abrasf.org.br");
            assinado.AppendChild(body);
            body.AppendChild(assinado.ImportNode(documentoAssinado.DocumentElement!, true));
            // A plain text replace of the "<conteudo/>" placeholder. If the envelope lacks that
            // exact text, it is returned without the request.
            var xml = ReadEnvelope().Replace("<conteudo/>", assinado.InnerXml);
            // UTF8Encoding(false) writes no byte-order mark, so the saved file matches the
            // returned string.
            File.WriteAllText(caminhoSaida, xml, new UTF8Encoding(false));
            return xml;
        }

        private static void AppendElement(XmlDocument document, XmlElement parent, string name, string value)
        {
            var element = document.CreateElement(name);
            // A null value produces an empty element, so the element is always present.
            element.InnerText = value ?? string.Empty;
            parent.AppendChild(element);
        }

        private static string ReadEnvelope()
        {
            // The envelope is an embedded resource read on every call. A missing resource raises
            // InvalidOperationException.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NFServicoABRASF.xml.envelope.xml");
            if (stream == null) throw new InvalidOperationException("O envelope SOAP ABRASF não foi localizado.");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private void setPastas(string documento)
        {
            repositorioXML_envio = archive.Scratch(documento, execution);
            // Registered even if creation below fails, so Dispose still checks it.
            scratchDirectories.Add(repositorioXML_envio);
            var agora = AbrasfXmlArchive.BrasiliaNow();
            repositorio_retorno = Path.Combine(archive.Root, "guarda", AbrasfArchiveXml.Digits(documento), agora.ToString("yyyy"), agora.ToString("MM"), _NFSeCampinas_RPSRemessaID.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Creation errors are only logged. Callers keep going, and a later write into a
            // missing folder fails in the caller instead.
            try
            {
                if (!Directory.Exists(repositorioXML_envio)) Directory.CreateDirectory(repositorioXML_envio);
                if (!Directory.Exists(repositorio_retorno)) Directory.CreateDirectory(repositorio_retorno);
            }
            catch (Exception _error)
            {
                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFSe Campinas: setPastas(): Erro: {1}", DateTime.Now, _error.Message));
                Log.Write("");
            }
        }


        /// <summary>
        /// Envia um lote xml para prefeitura Campinas
        /// </summary>
        /// <param name="caminhoLote">caminho do lote assinado para envio a prefeitura</param>
        /// <returns>retorna o protocolo gerado pela prefeitura</returns>
        public XmlDocument EnviarLote(string caminhoLote)
        {
            try
            {

                if (!string.IsNullOrEmpty(caminhoLote))
                {
                    XmlDocument _doc = new System.Xml.XmlDocument();
                    _doc.Load(caminhoLote);

                    // A file from getDocXML already holds the full SOAP envelope, so it is sent as
                    // loaded.
                    var res = NFSeCampinasWS.GetWS_Abrasf(tipoAmbiente).enviarLote(_doc);

                    if (!string.IsNullOrEmpty(res))
                    {
                        _doc = new System.Xml.XmlDocument();
                        _doc.LoadXml(res);

                        // Seconds-precision name in the return folder that setPastas last set. A
                        // file with the same name is deleted before writing.
                        string caminhoRetorno_XML = string.Format(@"{0}\\retorno_{1}.xml", repositorio_retorno, DateTime.Now.ToString("ddMMyyyHHmmss"));
                        if (File.Exists(caminhoRetorno_XML))
                        {
                            File.Delete(caminhoRetorno_XML);
                        }

                        File.WriteAllBytes(caminhoRetorno_XML, System.Text.Encoding.UTF8.GetBytes(_doc.InnerXml.ToString()));

                        // SelectNodes("Protocolo") looks only at direct children with no namespace
                        // prefix.
                        if (string.IsNullOrEmpty(_doc.DocumentElement.GetElementsByTagName("EnviarLoteRpsResposta")[0].SelectNodes("Protocolo")[0].InnerText))
                        {
                            return null;
                        }

                        return _doc;
                    }

                }
                else
                {
                    return null;
                }
                // Reached when the service returns an empty string.
                return null;

            }
            catch (Exception _error)
            {
                Log.Write(string.Format("{0} - {1} \n {2}", DateTime.Now, _error.Message, _error.StackTrace));
                return null;
            }
        }

        /// <summary>
        /// Envia um lote xml de cancelamento para prefeitura de Campinas
        /// </summary>
        /// <param name="caminhoLote">caminho do lote assinado de cancelamento para envio a prefeitura</param>
        /// <returns>retorna o protocolo gerado pela prefeitura</returns>
        public XmlDocument EnviarLoteCancelamento(string caminhoLote)
        {
            try
            {

                if (!string.IsNullOrEmpty(caminhoLote))
                {
                    XmlDocument _doc = new System.Xml.XmlDocument();
                    _doc.Load(caminhoLote);

                    // The file is expected to be the enveloped CancelarNfse request written by
                    // getDocXMLCancelamento.
                    var res = NFSeCampinasWS.GetWS_Abrasf(tipoAmbiente).cancelarNFSe(_doc);

                    if (!string.IsNullOrEmpty(res))
                    {
                        _doc = new System.Xml.XmlDocument();
                        _doc.LoadXml(res);
                        string caminhoRetorno_XML = string.Format(@"{0}\\retorno_{1}.xml", repositorio_retorno, "cancelamento-" + DateTime.Now.ToString("ddMMyyyHHmmss"));
                        if (File.Exists(caminhoRetorno_XML))
                        {
                            File.Delete(caminhoRetorno_XML);
                        }

                        File.WriteAllBytes(caminhoRetorno_XML, System.Text.Encoding.UTF8.GetBytes(_doc.InnerXml.ToString()));

                        if (_doc.GetElementsByTagName("NfseCancelamento") != null)
                        {
                            return _doc;
                        }
                    }

                }
                else
                {
                    return null;
                }
                return null;

            }
            catch (Exception _error)
            {
                Log.Write(string.Format("{0} - {1} \n {2}", DateTime.Now, _error.Message, _error.StackTrace));
                return null;
            }
        }

        /// <summary>
        /// Consulta um lote para obter a NFSe gerada
        /// </summary>
        /// <param name="xdoc">lote enviado</param>
        /// <returns>retorna o documento retornado pelo sistema contendo o número do RPS e a NFSe</returns>
        public XmlDocument ConsultaLote(string xdoc)
        {
            if (!string.IsNullOrEmpty(xdoc))
            {
                try
                {
                    string protocolo = "";
                    XmlDocument _doc = new XmlDocument();
                    _doc.LoadXml(xdoc);


                    // A response without EnviarLoteRpsResposta or its Protocolo child throws here
                    // and ends in the catch with null.
                    if (string.IsNullOrEmpty(_doc.DocumentElement.GetElementsByTagName("EnviarLoteRpsResposta")[0].SelectNodes("Protocolo")[0].InnerText))
                    {
                        return null;
                    }

                    protocolo = _doc.DocumentElement.GetElementsByTagName("EnviarLoteRpsResposta")[0].SelectNodes("Protocolo")[0].InnerText;
                    var _txtEnvelope = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("NFServicoABRASF.xml.envelope.xml")).ReadToEnd();

                    // Seconds precision: two queries in the same second write to the same request
                    // file.
                    arquivoNome = DateTime.Now.ToString("ddMMyyyyHHmmss");
                    string caminhoXML_envio = string.Format(@"{0}\{1}-req_consulta_lote.xml", repositorioXML_envio, arquivoNome);

                    using (XmlTextWriter xml = new XmlTextWriter(caminhoXML_envio, new System.Text.UTF8Encoding()))
                    {
                        xml.WriteStartDocument();
                        xml.WriteStartElement("ConsultarLoteRpsEnvio");

                        xml.WriteStartElement("Prestador");
                        xml.WriteStartElement("CpfCnpj");
                        // The provider document comes from the values set by the last getDocXML
                        // call on this instance. Call getDocXML or getDocXMLCancelamento first, or
                        // these fields are empty.
                        xml.WriteElementString(documentoPrestadorAtual.Length.Equals(14) ? "Cnpj" : "Cpf", documentoPrestadorAtual);
                        xml.WriteEndElement();
                        xml.WriteElementString("InscricaoMunicipal", inscricaoMunicipalAtual);
                        xml.WriteEndElement();

                        xml.WriteElementString("Protocolo", protocolo);

                        xml.WriteEndElement();
                        xml.WriteEndDocument();

                    }

                    string txtXML = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(caminhoXML_envio));
                    txtXML = txtXML.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    XmlDocument xmlAssinado = new XmlDocument();
                    xmlAssinado.LoadXml(txtXML);

                    // The signer gets the root element name "ConsultarLoteRpsEnvio" as its tag and
                    // the company captured by the earlier build call.
                    docAssinado = AssinarArquivo(empresaAtualId, "ConsultarLoteRpsEnvio", caminhoXML_envio, out XmlDocument XMLDocAssinado);

                    if (docAssinado)
                    {
                        xmlAssinado = new XmlDocument();

                        XmlElement xmlelem_envio = xmlAssinado.CreateElement("tns:ConsultarLoteRps", "http://nfse.abrasf.org.br");
                        xmlAssinado.AppendChild(xmlelem_envio);
                        xmlelem_envio.AppendChild(xmlAssinado.ImportNode(XMLDocAssinado.DocumentElement, true));


                        // Replaces the request file with the full SOAP envelope. Each poll below
                        // reloads it from disk.
                        File.WriteAllBytes(caminhoXML_envio, System.Text.Encoding.UTF8.GetBytes(_txtEnvelope.Replace("<conteudo/>", xmlAssinado.InnerXml)));

                        // Polls at most 12 times and keeps going only while Situacao is 2. A
                        // Situacao that does not parse becomes 0 and stops the loop. The sleep
                        // also runs after the twelfth reply, so the worst case is 12 requests and
                        // 12 pauses of 20 s, 240 s of blocking sleep, before the timeout.
                        bool repete = true;
                        int tentativas = 0;
                        while (repete && tentativas < 12)
                        {
                            tentativas += 1;
                            Log.Write(string.Format("{0} - Consultando lote. \n", DateTime.Now));
                            xmlAssinado = new XmlDocument();
                            xmlAssinado.LoadXml(System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(caminhoXML_envio)));
                            string consulta = NFSeCampinasWS.GetWS_Abrasf(tipoAmbiente).consultaLote(xmlAssinado);
                            xmlAssinado = new XmlDocument();
                            xmlAssinado.LoadXml(consulta);

                            // A reply without ConsultarLoteRpsResposta or Situacao throws on the
                            // next line, and the catch returns null.
                            XmlElement ConsultarLoteRpsResposta = (XmlElement)xmlAssinado.DocumentElement.GetElementsByTagName("ConsultarLoteRpsResposta")[0];
                            int.TryParse(ConsultarLoteRpsResposta.GetElementsByTagName("Situacao")[0].InnerText, out int situacao);
                            repete = situacao.Equals(2);
                            if (repete)
                            {
                                // Thread.Sleep blocks the calling thread for the whole pause.
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(20));
                            }
                        }
                        // The TimeoutException is caught by the handler below, so callers receive
                        // null and the reason is only logged.
                        if (repete)
                            throw new TimeoutException("O lote ABRASF permaneceu em processamento após 12 consultas.");

                        // The last reply, whether processed or in error, is stored under the
                        // "retorno-req_consulta_lote_" prefix in the return folder.
                        string caminhoRetorno_XML = string.Format(@"{0}\\retorno-req_consulta_lote_{1}.xml", repositorio_retorno, DateTime.Now.ToString("ddMMyyyHHmmss"));
                        if (File.Exists(caminhoRetorno_XML))
                        {
                            File.Delete(caminhoRetorno_XML);
                        }

                        File.WriteAllBytes(caminhoRetorno_XML, System.Text.Encoding.UTF8.GetBytes(xmlAssinado.InnerXml.ToString()));
                        return xmlAssinado;

                    }
                    else
                    {
                        Log.Write(string.Format("{0} - Não foi possivel gerar ou assinar o arquivo xml do serviço: ConsultarLoteRps. \n", DateTime.Now));
                        return null;
                    }
                }
                catch (Exception _error)
                {
                    Log.Write(string.Format("{0} - {1} \n {2}", DateTime.Now, _error.Message, _error.StackTrace));
                    return null;
                }
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Monta o xml do lote e assina ele
        /// </summary>
        /// <param name="rpsRemessa">objeto referente ao rps a ser processado</param>
        /// <param name="rpsRemessa_Itens">itens do rps</param>
        /// <param name="rpsDeducao">deduções do rps</param>
        /// <param name="prestadora">prestador da nfse</param>
        /// <returns>caminho do xml gerado e assinado</returns>
        public string getDocXML(NFSeCampinas_RPSRemessa rpsRemessa, List<NFSeCampinas_RPSRemessa_Itens> rpsRemessa_Itens
            , NFSeCampinas_RPSDeducao rpsDeducao, Empresas prestadora)
        {
            try
            {

                // These fields are set first so that setPastas, AssinarArquivo and a later
                // ConsultaLote all see this remittance.
                _NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID;
                empresaAtualId = rpsRemessa.EmpresaID;
                documentoPrestadorAtual = rpsRemessa.CPFCNPJPrestador;
                inscricaoMunicipalAtual = rpsRemessa.InscricaoMunicipalPrestador;

                setPastas(rpsRemessa.CPFCNPJPrestador);

                UTF8Encoding utf8 = new UTF8Encoding();
                // Named after DataCadastro to the second, so rebuilding the same remittance
                // overwrites its earlier file.
                arquivoNome = rpsRemessa.DataCadastro.ToString("ddMMyyyyHHmmss");
                string caminhoXML_envio = string.Format(@"{0}\{1}.xml", repositorioXML_envio, arquivoNome);
                var _txtEnvelope = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly()
                                            .GetManifestResourceStream("NFServicoABRASF.xml.envelope.xml")).ReadToEnd();
                //// em caso de LoteRps
                using (XmlTextWriter xml = new XmlTextWriter(caminhoXML_envio, utf8))
                {
                    xml.WriteStartDocument();

                    xml.WriteStartElement("EnviarLoteRpsEnvio");
                    xml.WriteStartElement("LoteRps");
                    // Lot and declaration ids are prefixed with "_RPS" and "_InfDec" plus the RPS
                    // number. The lot number reuses the RPS number, and the count is always 1.
                    xml.WriteAttributeString("Id", $"_RPS{rpsRemessa.NumeroRPS}");
                    xml.WriteAttributeString("versao", "2.03");
                    xml.WriteElementString("NumeroLote", rpsRemessa.NumeroRPS.ToString());

                    xml.WriteStartElement("CpfCnpj");
                    xml.WriteElementString(rpsRemessa.CPFCNPJPrestador.Length.Equals(14) ? "Cnpj" : "Cpf", rpsRemessa.CPFCNPJPrestador);
                    xml.WriteEndElement();

                    xml.WriteElementString("InscricaoMunicipal", rpsRemessa.InscricaoMunicipalPrestador);
                    xml.WriteElementString("QuantidadeRps", "1");
                    xml.WriteStartElement("ListaRps");

                    xml.WriteStartElement("Rps");
                    xml.WriteStartElement("InfDeclaracaoPrestacaoServico");
                    xml.WriteAttributeString("Id", $"_InfDec{rpsRemessa.NumeroRPS}");

                    xml.WriteStartElement("Rps");
                    xml.WriteStartElement("IdentificacaoRps");
                    xml.WriteElementString("Numero", $"{rpsRemessa.NumeroRPS}");
                    xml.WriteElementString("Serie", rpsRemessa.SerieRPS != null ? rpsRemessa.SerieRPS : "");
                    xml.WriteElementString("Tipo", $"{(int)Enum.Parse(typeof(Utils.eTipoCodRPS), rpsRemessa.TipoRPS)}");
                    xml.WriteEndElement();

                    // DataEmissao is the current local time at build, while Competencia comes from
                    // DataEmissaoRPS as a date only.
                    xml.WriteElementString("DataEmissao", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // SituacaoRPS is rendered to text, parsed as eSituacaoRPS and written as its
                    // integer value.
                    xml.WriteElementString("Status", $"{(int)Enum.Parse(typeof(Utils.eSituacaoRPS), rpsRemessa.SituacaoRPS.ToString())}");
                    xml.WriteEndElement();

                    xml.WriteElementString("Competencia", rpsRemessa.DataEmissaoRPS.ToString("yyyy-MM-dd"));

                    xml.WriteStartElement("Servico");


                    xml.WriteStartElement("Valores");
                    // Items are summed and written in invariant culture, so "." is the decimal
                    // separator: items of 100.5 and 20 give "120.5". An empty list gives "0".
                    xml.WriteElementString("ValorServicos", rpsRemessa_Itens.Sum(s => s.ValorTotal).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    xml.WriteEndElement();

                    // TipoRecolhimento equal to 'A' writes "2", and any other value writes "1".
                    xml.WriteElementString("IssRetido", rpsRemessa.TipoRecolhimento.Equals('A') ? "2" : "1");
                    xml.WriteElementString("ItemListaServico", "01.03");
                    xml.WriteElementString("CodigoCnae", rpsRemessa.CodigoAtividade);
                    xml.WriteElementString("Discriminacao", rpsRemessa.DescricaoRPS);

                    // Obtém o município de prestação pela lista para buscar o valor do código municipal
                    xml.WriteElementString("CodigoMunicipio", Lista_Municipios.Where(m => Convert.ToInt64(m.CodSIAFI) == rpsRemessa.MunicipioPrestacao).FirstOrDefault().Codigo);

                    xml.WriteElementString("ExigibilidadeISS", "1");

                    xml.WriteElementString("MunicipioIncidencia", Lista_Municipios.Where(m => Convert.ToInt64(m.CodSIAFI) == rpsRemessa.MunicipioPrestacao).FirstOrDefault().Codigo);

                    xml.WriteEndElement();

                    xml.WriteStartElement("Prestador");
                    xml.WriteStartElement("CpfCnpj");
                    xml.WriteElementString(rpsRemessa.CPFCNPJPrestador.Length.Equals(14) ? "Cnpj" : "Cpf", rpsRemessa.CPFCNPJPrestador);
                    xml.WriteEndElement();
                    xml.WriteElementString("InscricaoMunicipal", rpsRemessa.InscricaoMunicipalPrestador);
                    xml.WriteEndElement();

                    // The Tomador block is written only when CPFCNPJTomador differs from this
                    // literal. A null taker document throws here.
                    if (!rpsRemessa.CPFCNPJTomador.Equals("77777777777"))
                    {
                        xml.WriteStartElement("Tomador");

                        xml.WriteStartElement("IdentificacaoTomador");
                        xml.WriteStartElement("CpfCnpj");
                        xml.WriteElementString(rpsRemessa.CPFCNPJTomador.Length.Equals(14) ? "Cnpj" : "Cpf", rpsRemessa.CPFCNPJTomador);
                        xml.WriteEndElement();
                        xml.WriteEndElement();

                        xml.WriteElementString("RazaoSocial", rpsRemessa.RazaoSocialTomador);

                        xml.WriteStartElement("Endereco");
                        // Street type and street name are joined with one space.
                        xml.WriteElementString("Endereco", rpsRemessa.TipoLogradouroTomador + " " + rpsRemessa.LogradouroTomador);
                        xml.WriteElementString("Numero", rpsRemessa.NumeroEnderecoTomador != null ? rpsRemessa.NumeroEnderecoTomador : "");
                        xml.WriteElementString("Bairro", rpsRemessa.BairroTomador);
                        xml.WriteElementString("CodigoMunicipio", Lista_Municipios.Where(m => Convert.ToInt64(m.CodSIAFI) == rpsRemessa.CidadeTomador).FirstOrDefault().Codigo);
                        // Obtém a UF pela lista para buscar a sigla
                        xml.WriteElementString("Uf", Lista_Municipios.Where(m => Convert.ToInt64(m.CodSIAFI) == rpsRemessa.CidadeTomador).FirstOrDefault().UFSigla);
                        xml.WriteElementString("Cep", rpsRemessa.CEPTomador);
                        xml.WriteEndElement();

                        xml.WriteEndElement();
                    }

                    // Both flags are fixed values and do not depend on the remittance.
                    xml.WriteElementString("OptanteSimplesNacional", "1");
                    xml.WriteElementString("IncentivoFiscal", "2");
                    // Closes InfDeclaracaoPrestacaoServico, then the outer Rps, ListaRps, LoteRps
                    // and the root, in that order.
                    xml.WriteEndElement();

                    xml.WriteEndElement();

                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    xml.Close();

                }

                string txtXML_Lote = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(caminhoXML_envio));
                // The XML declaration is stripped before the text is parsed again.
                txtXML_Lote = txtXML_Lote.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                XmlDocument xmlAssinadoLote = new XmlDocument();
                xmlAssinadoLote.LoadXml(txtXML_Lote);

                docAssinado = AssinarArquivo(rpsRemessa.EmpresaID, "LoteRps", caminhoXML_envio, out XmlDocument XMLDocAssinado);


                if (docAssinado)
                {
                    xmlAssinadoLote = new XmlDocument();

                    XmlElement xmlelem_envio = xmlAssinadoLote.CreateElement("tns:RecepcionarLoteRps", "http://nfse.abrasf.org.br");
                    xmlAssinadoLote.AppendChild(xmlelem_envio);
                    xmlelem_envio.AppendChild(xmlAssinadoLote.ImportNode(XMLDocAssinado.DocumentElement, true));


                    // The returned path now holds the complete SOAP envelope that EnviarLote loads
                    // and sends.
                    File.WriteAllBytes(caminhoXML_envio, System.Text.Encoding.UTF8.GetBytes(_txtEnvelope.Replace("<conteudo/>", xmlAssinadoLote.InnerXml)));
                    return caminhoXML_envio;
                }
                else
                {

                    // Logs the taker's name and masked document, not the provider's.
                    Log.Write(string.Format("1: {0} - Não foi possivel gerar ou assinar o arquivo xml. Envio de NFSe para: {1} - {2}. \n", DateTime.Now, rpsRemessa.RazaoSocialTomador, SyriVia.Utils.MascaraDocumento(rpsRemessa.CPFCNPJTomador)));
                    return "";
                }
            }
            catch (Exception _error)
            {
                Log.Write(string.Format("2: {0} - Não foi possivel gerar ou assinar o arquivo xml. Envio de NFSe para: {1} - {2}. \nMotivo: {3} \n"
                                        , DateTime.Now, rpsRemessa.RazaoSocialTomador, SyriVia.Utils.MascaraDocumento(rpsRemessa.CPFCNPJTomador), _error.Message + " - " + _error.StackTrace));
                return "";
            }
        }

        /// <summary>
        /// Builds CancelarNfseEnvio for the issued NFS-e number in rpsRetorno, signs the
        /// InfPedidoCancelamento element and wraps it in tns:CancelarNfse inside the envelope.
        /// Returns the file path, or an empty string on a signing failure or exception.
        /// </summary>
        public string getDocXMLCancelamento(NFSeCampinas_RPSRemessa rpsRemessa, NFSeCampinas_RPSRetorno rpsRetorno)
        {
            NFSeCampinas_RPSRetorno rpsRetorno_NFe = new NFSeCampinas_RPSRetorno();

            try
            {
                _NFSeCampinas_RPSRemessaID = rpsRemessa.NFSeCampinas_RPSRemessaID;
                empresaAtualId = rpsRemessa.EmpresaID;
                documentoPrestadorAtual = rpsRemessa.CPFCNPJPrestador;
                inscricaoMunicipalAtual = rpsRemessa.InscricaoMunicipalPrestador;

                setPastas(rpsRemessa.CPFCNPJPrestador);

                UTF8Encoding utf8 = new UTF8Encoding();
                // The "cancelamento-" prefix keeps this file apart from the lot file of the same
                // remittance, which shares the DataCadastro timestamp.
                arquivoNome = string.Format("cancelamento-{0}", rpsRemessa.DataCadastro.ToString("ddMMyyyyHHmmss"));
                string caminhoXML_envio = string.Format(@"{0}\{1}.xml", repositorioXML_envio, arquivoNome);

                XmlTextWriter xml = new XmlTextWriter(caminhoXML_envio, utf8);
                xml.WriteStartDocument();
                xml.WriteStartElement("CancelarNfseEnvio");
                xml.WriteStartElement("Pedido");
                xml.WriteStartElement("InfPedidoCancelamento");
                // The request id uses the RPS number, while the Numero inside IdentificacaoNfse
                // uses the NFS-e number from the return record.
                xml.WriteAttributeString("Id", $"_InfPed{rpsRemessa.NumeroRPS}");
                xml.WriteStartElement("IdentificacaoNfse");
                xml.WriteElementString("Numero", rpsRetorno.NumeroNFe.ToString());

                xml.WriteStartElement("CpfCnpj");
                xml.WriteElementString(rpsRemessa.CPFCNPJPrestador.Length.Equals(14) ? "Cnpj" : "Cpf", rpsRemessa.CPFCNPJPrestador);
                xml.WriteEndElement();

                xml.WriteElementString("InscricaoMunicipal", rpsRemessa.InscricaoMunicipalPrestador);

                // Obtém o o código do município pela lista
                xml.WriteElementString("CodigoMunicipio", Lista_Municipios.Where(m => Convert.ToInt64(m.CodSIAFI) == rpsRemessa.MunicipioPrestacao).FirstOrDefault().Codigo);

                xml.WriteEndElement();

                // A missing CanceladaMotivoID writes an empty CodigoCancelamento element instead
                // of leaving it out.
                xml.WriteElementString("CodigoCancelamento", !rpsRemessa.CanceladaMotivoID.HasValue ? "" : rpsRemessa.CanceladaMotivoID.ToString());
                xml.WriteEndElement();

                // Closes Pedido and then the root CancelarNfseEnvio.
                xml.WriteEndElement();
                xml.WriteEndElement();

                xml.Close();

                string txtXML_Lote = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(caminhoXML_envio));
                txtXML_Lote = txtXML_Lote.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                XmlDocument xmlAssinadoLote = new XmlDocument();
                xmlAssinadoLote.LoadXml(txtXML_Lote);

                docAssinado = AssinarArquivo(rpsRemessa.EmpresaID, "InfPedidoCancelamento", caminhoXML_envio, out XmlDocument XMLDocAssinado);
                if (docAssinado)
                {
                    var _txtEnvelope = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("NFServicoABRASF.xml.envelope.xml")).ReadToEnd();


                    xmlAssinadoLote = new XmlDocument();

                    XmlElement xmlelem_envio = xmlAssinadoLote.CreateElement("tns:CancelarNfse", "http://nfse.abrasf.org.br");
                    xmlAssinadoLote.AppendChild(xmlelem_envio);
                    xmlelem_envio.AppendChild(xmlAssinadoLote.ImportNode(XMLDocAssinado.DocumentElement, true));


                    File.WriteAllBytes(caminhoXML_envio, System.Text.Encoding.UTF8.GetBytes(_txtEnvelope.Replace("<conteudo/>", xmlAssinadoLote.InnerXml)));

                    return caminhoXML_envio;
                }
                else
                {
                    Log.Write(string.Format("1: {0} - Não foi possivel gerar ou assinar o arquivo xml. Envio de NFSe para: {1} - {2}. \n", DateTime.Now, rpsRemessa.RazaoSocialTomador, SyriVia.Utils.MascaraDocumento(rpsRemessa.CPFCNPJTomador)));
                    return "";
                }
            }
            catch (Exception _error)
            {
                Log.Write(string.Format("{0} - Não foi possivel gerar ou assinar o arquivo xml. Cancelamento da NFSe {1} para: {2} - {3}. \nMotivo: {4} \n"
                                        , DateTime.Now, rpsRetorno_NFe.NumeroNFe, rpsRemessa.RazaoSocialTomador, SyriVia.Utils.MascaraDocumento(rpsRemessa.CPFCNPJTomador), _error.Message + " - " + _error.StackTrace));

                return "";
            }
        }

        /// <summary>
        /// Builds a ReqCancelamentoNFSe document in a different layout, with Cabecalho, Lote and
        /// Nota, and reads the issued note from the database by remittance id. It signs with an
        /// empty tag and returns the path whether or not signing succeeded; docAssinado holds the
        /// outcome.
        /// </summary>
        public string getDocXMLCancelamentoold(NFSeCampinas_RPSRemessa rpsRemessa)
        {
            NFSeCampinas_RPSRetorno rpsRetorno_NFe = new NFSeCampinas_RPSRetorno();

            try
            {
                setPastas(rpsRemessa.CPFCNPJPrestador);

                UTF8Encoding utf8 = new UTF8Encoding();
                arquivoNome = string.Format("cancelamento-{0}", rpsRemessa.DataCadastro.ToString("ddMMyyyyHHmmss"));
                string caminhoXML_envio = string.Format(@"{0}\{1}.xml", repositorioXML_envio, arquivoNome);

                XmlTextWriter xml = new XmlTextWriter(caminhoXML_envio, utf8);
                xml.WriteStartDocument();
                xml.WriteStartElement("ns1:ReqCancelamentoNFSe");
                // Declares the ns1, tipos and xsi prefixes through the reserved xmlns namespace so
                // that they appear as namespace declarations.
                xml.WriteAttributeString("xmlns", "ns1", "http://www.w3.org/2000/xmlns/", "http://localhost:8080/WsNFe2/lote");
                xml.WriteAttributeString("xmlns", "tipos", "http://www.w3.org/2000/xmlns/", "http://localhost:8080/WsNFe2/tp");
                xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
                xml.WriteAttributeString("xsi:schemaLocation", "http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqCancelamentoNFSe.xsd");

                xml.WriteStartElement("Cabecalho");
                // CodCidade is the raw MunicipioPrestacao number, with no lookup in
                // Lista_Municipios.
                xml.WriteElementString("CodCidade", rpsRemessa.MunicipioPrestacao.ToString());
                xml.WriteElementString("CPFCNPJRemetente", rpsRemessa.CPFCNPJPrestador);
                xml.WriteElementString("transacao", "true");
                xml.WriteElementString("Versao", "1");
                xml.WriteEndElement();

                // Loaded through the data layer by remittance id. If no record comes back, reading
                // its properties throws into the catch.
                rpsRetorno_NFe = new NFSeCampinas_RPSRetorno_BO(null).SelectByNFSeCampinas_RPSRemessaID(rpsRemessa.NFSeCampinas_RPSRemessaID);

                xml.WriteStartElement("Lote");
                xml.WriteAttributeString("Id", string.Format("lote{0}", rpsRetorno_NFe.NumeroRPS));
                xml.WriteStartElement("Nota ");
                xml.WriteAttributeString("Id", string.Format("nota{0}", rpsRetorno_NFe.NumeroNFe));
                xml.WriteElementString("InscricaoMunicipalPrestador", rpsRemessa.InscricaoMunicipalPrestador);
                xml.WriteElementString("NumeroNota", rpsRetorno_NFe.NumeroNFe.ToString());
                xml.WriteElementString("CodigoVerificacao", rpsRetorno_NFe.CodigoVerificacao);
                // The reason is capped: any text of 80 or more characters is cut to its first 79.
                // For example, 85 or 80 characters become 79, and 79 stays whole.
                xml.WriteElementString("MotivoCancelamento", rpsRemessa.CanceladaMotivo.Length >= 80 ? rpsRemessa.CanceladaMotivo.Substring(0, 79) : rpsRemessa.CanceladaMotivo);
                xml.WriteEndElement();
                xml.WriteEndElement();

                xml.WriteEndElement();

                xml.Close();

                XmlDocument XMLDocAssinado = new XmlDocument();
                docAssinado = AssinarArquivo(rpsRemessa.EmpresaID, "", caminhoXML_envio, out XMLDocAssinado);
                return caminhoXML_envio;
            }
            catch (Exception _error)
            {
                Log.Write(string.Format("{0} - Não foi possivel gerar ou assinar o arquivo xml. Cancelamento da NFSe {1} para: {2} - {3}. \nMotivo: {4} \n"
                                        , DateTime.Now, rpsRetorno_NFe.NumeroNFe, rpsRemessa.RazaoSocialTomador, SyriVia.Utils.MascaraDocumento(rpsRemessa.CPFCNPJTomador), _error.Message + " - " + _error.StackTrace));
                return "";
            }
        }

        /// <summary>
        /// Looks up the company's certificate configuration as the system user, finds the
        /// certificate by subject name, signs the file content with the given tag and, on return
        /// code 0, rewrites the file and returns the parsed signed document. Any other outcome
        /// returns false with an empty out document. Errors during signing are logged, never
        /// thrown.
        /// </summary>
        private bool AssinarArquivo(int EmpresaID, string Tag, string caminhoXML_envio, out XmlDocument XMLDocAssinado)
        {
            docAssinado = false;
            XmlDocument doc = new XmlDocument();
            XMLDocAssinado = new XmlDocument();

            // localiza o certificado a ser usado na assinatura do xml
            ConfiguracoesCertificado_BO configuracaoCertificado_BO = new ConfiguracoesCertificado_BO(new UsuarioBO
                                                                                                    {
                                                                                                        UserID = SyriVia.Utils.SyncUserIDSistema
                                                                                                        ,
                                                                                                        EmpresaID = EmpresaID
                                                                                                    });

            // A null result or an id of 0 or less counts as not configured and leads to the else
            // branch.
            ConfiguracoesCertificado? config = configuracaoCertificado_BO.SelectByEmpresaID();


            if (config != null && config.ConfiguracaoCertificadoID > 0)
            {
                var cNome = config.Certificado;
               
                try
                {
                    CertLib certLib = new();
                    // The certificate is disposed when the try block ends, after signing and the
                    // file rewrite.
                    using var certificate = certLib.FindCertBySubjectName(cNome);
                    // This throw is caught below, so a missing certificate returns false even in
                    // read-only mode.
                    if (certificate is null) throw new InvalidOperationException("Certificado válido com chave privada não encontrado nos repositórios do Windows para o prestador.");

                    // carrega o XML para assinar
                    doc.Load(caminhoXML_envio);

                    AssinaturaDigital a = new();
                    // assina
                    if (a.Assinar(doc.InnerXml, Tag, certificate).Equals(0))
                    {
                        docAssinado = true;

                        if (File.Exists(caminhoXML_envio))
                        {
                            File.Delete(caminhoXML_envio);
                        }

                        //salva o doc assinado
                        File.WriteAllBytes(caminhoXML_envio, System.Text.Encoding.UTF8.GetBytes(a.XMLStringAssinado));

                        doc = new XmlDocument();
                        doc.LoadXml(a.XMLStringAssinado);
                        XMLDocAssinado = doc;

                    }
                    else
                    {
                        docAssinado = false;
                        Utils.Write(string.Format("{0} - Não foi possivel assinar o documento. Motivo: {1}", DateTime.Now, a.mensagemResultado));
                    }
                }
                catch (Exception _error)
                {
                    Utils.Write(_error.Message + " - " + _error.StackTrace);
                }


            }
            else
            {
                Utils.Write("Certificado não encontrado");
                // In read-only mode this throws before any remittance is touched, so queries never
                // stop a remittance.
                if (readOnly)
                    throw new InvalidOperationException("Certificado do prestador não configurado para consulta ABRASF.");
                //atualiza remessa RPS como parada
                NFSeCampinas_RPSRemessa_BO rpsRemessa_BO = new NFSeCampinas_RPSRemessa_BO(new UsuarioBO { EmpresaID = EmpresaID, UserID = SyriVia.Utils.SyncUserIDSistema });
                // Relies on _NFSeCampinas_RPSRemessaID having been set for the request being
                // signed.
                NFSeCampinas_RPSRemessa? rpsRemessa = rpsRemessa_BO.SelectByID(_NFSeCampinas_RPSRemessaID);

                if (rpsRemessa != null)
                {
                    // A remittance without a GUID is left unchanged. Otherwise it is stopped with
                    // a reason that the emitter's certificate is not installed.
                    if (rpsRemessa.GUID != null)
                    {
                        rpsRemessa_BO.Parar(rpsRemessa.GUID.Value, _NFSeCampinas_RPSRemessaID, "Certificado do emitente não instalado");
                    }
                }
            }

            return docAssinado;
        }

    }
}
