/*
 * Converts between the NFSeNacional model and the namespaced DPS XML document. Building from a
 * model chains the get* methods from getInfoDPS, each appending its element in order, then
 * ApplyEnvironmentLayout reorders some nodes for production (ambiente 1) before the infDPS element
 * is signed or the tree is copied into Document. Building from an XmlDocument goes the other way:
 * setInfoDPS reads the identification fields into typed values and stores the subst, prest, toma,
 * interm, serv, valores and IBSCBS blocks as raw OuterXml. Any model block that carries XmlBloco
 * is imported verbatim instead of rebuilt. SerializeCancellation is static and uses no instance
 * state.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using NFModeloServicoNacional_lib.DPS;
using NFModeloServicoNacional_lib.DPS.IBSCBS;
using SyriVia.Models.Funcoes;
using SyriVia.Services.Logging;

namespace NFModeloServicoNacional_lib.SEFIN;

public class NFSeNacionalSerializer
{

    /// <summary>
    /// Namespace given to every element made by CreateElement, and the one the parsing constructor
    /// binds to the "nfse" prefix for its XPath lookup.
    /// </summary>
    public const string NamespaceNFSe = "http://www.sped.fazenda.gov.br/nfse";
    /// <summary>
    /// Validate replaces this buffer with a new builder on each call, so it only ever holds the
    /// messages of the latest validation.
    /// </summary>
    private StringBuilder _logErros = new();

    /// <summary>
    /// Written to the DPS versao attribute when building. The constructor argument overwrites it,
    /// and so does the root's versao attribute when parsing.
    /// </summary>
    private string _versao = "1.01";
    /// <summary>
    /// When null, the built DPS is left unsigned and only reparsed into Document.
    /// </summary>
    private X509Certificate2? _certificate;
    /// <summary>
    /// Holds the built DPS, signed when a certificate was given, or the caller's own document when
    /// the parsing constructor was used.
    /// </summary>
    private XmlDocument _document = new();
    private NFSeNacional _nfse = new();

    /// <summary>
    /// Only the XmlDocument constructor sets this, and setInfoDPS needs it to resolve the "nfse"
    /// prefix. It stays null for instances built from a model.
    /// </summary>
    private XmlNamespaceManager? _nsmgr;
    /// <summary>
    /// The model and Document are only kept in step during construction. Setting either property
    /// later does not rebuild or re-read the other.
    /// </summary>
    public NFSeNacional NFSe { get => _nfse; set => _nfse = value; }
    public XmlDocument Document { get => _document; set => _document = value; }

    /// <summary>
    /// The null-conditional accesses let a null nfse reach the main constructor, which then throws
    /// ArgumentNullException. A null Versao falls back to "1.01".
    /// </summary>
    public NFSeNacionalSerializer(NFSeNacional nfse)
        : this(nfse, nfse?.Certificate, nfse?.Versao ?? "1.01")
    {
    }

    /// <summary>
    /// The XML is built inside the constructor, so any exception from assembly (IdDPS not reserved,
    /// invalid ambiente, pTotTribSN with the wrong regime, a raw block with the wrong root)
    /// propagates out of new.
    /// </summary>
    public NFSeNacionalSerializer(NFSeNacional nfse, X509Certificate2? certificate, string versao)
    {
        _nfse = nfse ?? throw new ArgumentNullException(nameof(nfse));
        _certificate = certificate;
        // Both blank and whitespace-only versions fall back to "1.01".
        _versao = string.IsNullOrWhiteSpace(versao) ? "1.01" : versao;
        NFSeNacionalSerializerXML();
    }

    public NFSeNacionalSerializer(XmlDocument dps)
    {
        if (dps == null) throw new ArgumentNullException(nameof(dps));
        dps.PreserveWhitespace = false;
        // The manager shares the document's NameTable, so the "nfse" prefix in setInfoDPS resolves
        // to NamespaceNFSe for this document.
        _nsmgr = new XmlNamespaceManager(dps.NameTable);
        _nsmgr.AddNamespace("nfse", NamespaceNFSe);
        // A reference to the caller's document is kept, not a copy, so later changes made by
        // either side are seen by the other.
        _document = dps;
        setInfoDPS();
    }

    /// <summary>
    /// Returns true only when the validator produced no message at all. The empty file name means
    /// nothing is written to a log file.
    /// </summary>
    public bool Validate(string? schemaRoot = null)
    {
        var msg = Validate(_document, string.Empty, schemaRoot);
        return msg == string.Empty;
    }

    /// <summary>
    /// Returns the collected error text, where an empty string means valid. Exceptions from the
    /// validator are captured as message lines instead of being rethrown.
    /// </summary>
    public string Validate(XmlDocument doc, string fileName, string? schemaRoot = null)
    {
        _logErros = new();
        // A null document returns the fixed message before the file-writing step, so it is never
        // logged to file even when a file name is given.
        if (doc == null)
        {
            _logErros.AppendLine("Documento DPS nulo para validação.");
            return _logErros.ToString();
        }
        try
        {
            // The validator receives the serialized OuterXml, not the DOM. A new validator is
            // constructed on each call, using the optional schemaRoot.
            new NfseSchemaValidator(schemaRoot).ValidateDps(doc.OuterXml);
        }
        catch (Exception ex)
        {
            _logErros.AppendLine(ex.Message);
        }

        // The log file is appended to only when a name is given and at least one error was
        // collected.
        if (!string.IsNullOrWhiteSpace(fileName) && _logErros.Length > 0)
            ResilientFileLogWriter.Append(fileName, _logErros.ToString());
        return _logErros.ToString();
    }

    /// <summary>
    /// Builds an unsigned pedRegEvento request with infPedReg and an e101101 detail block. An
    /// authorized key is required or the method throws. eventId is written unchanged as the Id
    /// attribute. A missing eventTime becomes the current UTC time, which FormatFiscalDateTime then
    /// shifts to the Brasília offset.
    /// </summary>
    public static string SerializeCancellation(NfseDocument document, string eventId, DateTimeOffset? eventTime = null)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (string.IsNullOrWhiteSpace(document.AuthorizedKey))
            throw new InvalidOperationException("A chave autorizada é obrigatória para cancelar.");

        var xmlDocument = new XmlDocument { PreserveWhitespace = false };
        xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null));
        var root = CreateElement(xmlDocument, "pedRegEvento");
        root.SetAttribute("versao", document.Version);
        xmlDocument.AppendChild(root);

        var info = CreateElement(xmlDocument, "infPedReg");
        info.SetAttribute("Id", eventId);
        root.AppendChild(info);
        InsertXmlElement(xmlDocument, info, "tpAmb", document.Environment.ToString(CultureInfo.InvariantCulture));
        // verAplic is a constant here, independent of the document being cancelled.
        InsertXmlElement(xmlDocument, info, "verAplic", "SyncNFeV2");
        InsertXmlElement(xmlDocument, info, "dhEvento", FormatFiscalDateTime(eventTime ?? DateTimeOffset.UtcNow));
        // The author element is chosen only by the normalised length: exactly 11 characters gives
        // CPFAutor, and any other length gives CNPJAutor. For example "12.345.678/0001-90"
        // normalises to 14 characters and becomes CNPJAutor.
        var document_number = NormalizeNationalDocument(document.IssuerDocument);
        InsertXmlElement(xmlDocument, info, document_number.Length == 11 ? "CPFAutor" : "CNPJAutor", document_number);
        InsertXmlElement(xmlDocument, info, "chNFSe", document.AuthorizedKey);

        var detail = CreateElement(xmlDocument, "e101101");
        info.AppendChild(detail);
        InsertXmlElement(xmlDocument, detail, "xDesc", "Cancelamento de NFS-e");
        // A blank reason code becomes "1". The xMotivo fallback only applies to null, so an empty
        // reason string is written as an empty element.
        InsertXmlElement(xmlDocument, detail, "cMotivo", string.IsNullOrWhiteSpace(document.CancellationReasonCode) ? "1" : document.CancellationReasonCode);
        InsertXmlElement(xmlDocument, detail, "xMotivo", document.CancellationReason ?? "Cancelamento solicitado pelo emitente");

        return xmlDocument.OuterXml;
    }

    /// <summary>
    /// The order matters here. ApplyEnvironmentLayout moves nodes inside infDPS, so it has to run
    /// before signing; moving them afterwards would change the content the signature covers.
    /// </summary>
    private void NFSeNacionalSerializerXML()
    {
        var sourceDocument = new XmlDocument
        {
            PreserveWhitespace = false
        };
        sourceDocument.AppendChild(sourceDocument.CreateXmlDeclaration("1.0", "utf-8", null));
        // The DPS root carries only the versao attribute. infDPS is its single child, which
        // ApplyEnvironmentLayout relies on.
        var nfseNode = CreateElement(sourceDocument, "DPS");
        nfseNode.SetAttribute("versao", _versao);
        sourceDocument.AppendChild(nfseNode);
        getInfoDPS(sourceDocument, nfseNode);
        ApplyEnvironmentLayout(sourceDocument);

        if (_certificate != null)
        {
            // The signature covers the infDPS element. The signed string is loaded back through
            // SecureLoad, and that result becomes Document.
            var signedXml = new NfseXmlSigner().Sign(sourceDocument.OuterXml, "infDPS", _certificate, NfseXmlSignatureProfile.SefinNacional);
            _document = NfseXmlSigner.SecureLoad(signedXml);
        }
        else
        {
            // Reparsing the OuterXml gives Document its own nodes, so it shares nothing with the
            // local sourceDocument.
            _document = CloneDocumentPreservingUnicode(sourceDocument);
        }
    }

    /// <summary>
    /// Throws for any ambiente other than 1 or 2. With 2 the tree is left exactly as the builders
    /// produced it. With 1 it makes three moves that the builders do not make themselves, whereas
    /// getDeducaoReducao and getValoresIBSCBS branch on the environment on their own.
    /// </summary>
    private void ApplyEnvironmentLayout(XmlDocument doc)
    {
        if (_nfse.InfoDps.Identificacao.Ambiente is not 1 and not 2)
            throw new InvalidDataException("Ambiente fiscal da NFS-e deve ser produção (1) ou homologação (2).");

        if (_nfse.InfoDps.Identificacao.Ambiente is 2)
            return;

        // Em produção, finNFSe é informado dentro de IBSCBS.
        var infDps = doc.DocumentElement!.FirstChild!;
        var identificationFinalidade = FindDirectChild(infDps, "finNFSe");
        var ibsCbs = FindDirectChild(infDps, "IBSCBS");
        // finNFSe is removed from infDPS whenever it is present. If there is no IBSCBS block, or
        // IBSCBS already has its own finNFSe, the removed element is not reinserted anywhere.
        if (identificationFinalidade != null)
        {
            infDps.RemoveChild(identificationFinalidade);
            if (ibsCbs != null && FindDirectChild(ibsCbs, "finNFSe") == null)
                ibsCbs.PrependChild(identificationFinalidade);
        }

        // Em produção, xDescServ vem antes de cNBS e cIntContrib dentro de cServ.
        var service = FindDirectChild(infDps, "serv");
        var serviceCode = service == null ? null : FindDirectChild(service, "cServ");
        var description = serviceCode == null ? null : FindDirectChild(serviceCode, "xDescServ");
        if (description != null)
            InsertBefore(serviceCode!, description, "cNBS", "cIntContrib");

        // Em produção, CST e cClassTrib ficam dentro de gIBSCBS em IBSCBS/valores/trib.
        var valores = ibsCbs == null ? null : FindDirectChild(ibsCbs, "valores");
        var trib = valores == null ? null : FindDirectChild(valores, "trib");
        if (trib == null)
            return;
        var cst = FindDirectChild(trib, "CST");
        var classification = FindDirectChild(trib, "cClassTrib");
        if (cst == null && classification == null)
            return;
        // An existing gIBSCBS (one built for cCredPres, regular taxation or deferral) is reused.
        // Otherwise an empty group is appended at the end of trib.
        var groupIbsCbs = FindDirectChild(trib, "gIBSCBS") ?? trib.AppendChild(CreateElement(doc, "gIBSCBS"))!;
        // Prepending cClassTrib first and CST second leaves CST, cClassTrib at the head of
        // gIBSCBS, ahead of cCredPres or gTribRegular. If only one of the two exists, that one
        // alone is moved.
        if (classification != null) groupIbsCbs.PrependChild(classification);
        if (cst != null) groupIbsCbs.PrependChild(cst);
    }

    /// <summary>
    /// Precondition: IdDPS and a positive Numero must already be set on the model, or the method
    /// throws before any element is created. Each call below appends to infDPS, so this call order
    /// is the element order of the output.
    /// </summary>
    private void getInfoDPS(XmlDocument doc, XmlNode node)
    {
        var identificacao = _nfse.InfoDps.Identificacao;
        if (string.IsNullOrWhiteSpace(identificacao.IdDPS) || identificacao.Numero <= 0)
            throw new InvalidOperationException("A numeração e o IdDPS devem ser reservados antes da montagem.");
        var info = CreateElement(doc, "infDPS");
        info.SetAttribute("Id", identificacao.IdDPS);
        node.AppendChild(info);
        getIdentificacao(doc, info);
        getSubstituicao(doc, info);
        getPrestador(doc, info);
        getTomador(doc, info);
        getIntermediario(doc, info);
        getServico(doc, info);
        getValores(doc, info);
        getIBSCBS(doc, info);
    }

    /// <summary>
    /// Writes the identification fields in output order. dhEmi is converted to the Brasília offset,
    /// and dCompet is written as a date only. finNFSe is always written here, even though
    /// production later moves it under IBSCBS. cMotivoEmisTI and chNFSeRej are left out when null.
    /// </summary>
    private void getIdentificacao(XmlDocument doc, XmlNode node)
    {
        var identificacao = _nfse.InfoDps.Identificacao;
        InsertXmlElement(doc, node, "tpAmb", identificacao.Ambiente.ToString(CultureInfo.InvariantCulture));
        InsertXmlElement(doc, node, "dhEmi", FormatFiscalDateTime(identificacao.DataEmissao));
        InsertXmlElement(doc, node, "verAplic", identificacao.VersaoAplicativo);
        InsertXmlElement(doc, node, "serie", identificacao.Serie);
        InsertXmlElement(doc, node, "nDPS", identificacao.Numero.ToString(CultureInfo.InvariantCulture));
        InsertXmlElement(doc, node, "dCompet", identificacao.Competencia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        InsertXmlElement(doc, node, "tpEmit", identificacao.TipoEmitente.ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, node, "cMotivoEmisTI", identificacao.MotivoEmissaoTI);
        InsertXmlElement(doc, node, "finNFSe", identificacao.FinalidadeNFSe.ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, node, "chNFSeRej", identificacao.ChaveNFSeRejeitada);
        InsertXmlElement(doc, node, "cLocEmi", identificacao.CodigoMunicipioEmissao);
    }

    /// <summary>
    /// Like the other block builders, this one lets a model carrying XmlBloco have its raw XML
    /// imported instead, and the typed properties are then ignored.
    /// </summary>
    private void getSubstituicao(XmlDocument doc, XmlNode node)
    {
        var substituicao = _nfse.InfoDps.Substituicao;
        if (substituicao == null)
            return;

        if (AppendRawBlock(doc, node, substituicao, "subst"))
            return;

        var subst = CreateElement(doc, "subst");
        node.AppendChild(subst);
        InsertXmlElement(doc, subst, "chSubstda", substituicao.ChaveSubstituida);
        InsertXmlElement(doc, subst, "cMotivo", substituicao.CodigoMotivo);
        // chSubstda and cMotivo are written as given. A null xMotivo still produces an empty
        // element.
        InsertXmlElement(doc, subst, "xMotivo", substituicao.Motivo ?? string.Empty);
    }

    private void getPrestador(XmlDocument doc, XmlNode node)
    {
        // Unlike toma and interm, prest has no null check, so a prest element is always emitted.
        var prestador = _nfse.InfoDps.Prestador;
        if (AppendRawBlock(doc, node, prestador, "prest"))
            return;

        var prest = CreateElement(doc, "prest");
        node.AppendChild(prest);
        // Passing false for nomeObrigatorio means xNome is only written when RazaoSocial is not
        // blank.
        getPessoa(doc, prest, prestador, false, true);
        var regime = CreateElement(doc, "regTrib");
        prest.AppendChild(regime);
        // A null Simples Nacional option defaults to 1, and a blank special regime defaults to
        // "0". The optional regApTribSN sits between them.
        InsertXmlElement(doc, regime, "opSimpNac", (prestador.OpcaoSimplesNacional ?? 1).ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, regime, "regApTribSN", prestador.RegimeApuracaoTributosSN);
        InsertXmlElement(doc, regime, "regEspTrib", string.IsNullOrWhiteSpace(prestador.RegimeTributario) ? "0" : prestador.RegimeTributario);
    }

    private void getTomador(XmlDocument doc, XmlNode node)
    {
        var tomador = _nfse.InfoDps.Tomador;
        if (tomador == null)
            return;

        if (AppendRawBlock(doc, node, tomador, "toma"))
            return;

        var toma = CreateElement(doc, "toma");
        node.AppendChild(toma);
        // Passing true for nomeObrigatorio writes xNome even when RazaoSocial is null, as an empty
        // element.
        getPessoa(doc, toma, tomador, true, true);
    }

    private void getIntermediario(XmlDocument doc, XmlNode node)
    {
        var intermediario = _nfse.InfoDps.Intermediario;
        if (intermediario == null)
            return;

        if (AppendRawBlock(doc, node, intermediario, "interm"))
            return;

        var interm = CreateElement(doc, "interm");
        node.AppendChild(interm);
        getPessoa(doc, interm, intermediario, true, true);
    }

    /// <summary>
    /// Writes one identifier: the Documento, or failing that cNaoNIF with the no-NIF reason code.
    /// If neither is set, no identifier element is written at all. Then IM, xNome, end, fone and
    /// email follow in that order. incluirInscricaoMunicipal is false only for the IBSCBS dest
    /// block.
    /// </summary>
    private void getPessoa(XmlDocument doc, XmlNode node, PessoaDps pessoa, bool nomeObrigatorio, bool incluirInscricaoMunicipal)
    {
        if (!string.IsNullOrWhiteSpace(pessoa.Documento))
        {
            // A declared type of CPF, CNPJ or NIF takes precedence. Otherwise the length of the
            // normalised string decides the element name, so punctuation does not change the
            // result: a formatted "123.456.789-01" has 11 characters once normalised and is a CPF.
            var documentType = DocumentElement(pessoa.Documento, pessoa.TipoDocumento);
            // Only CPF and CNPJ values are normalised. A NIF is written as given, so a foreign "AB
            // 12-3" keeps its space and hyphen.
            InsertXmlElement(doc, node, documentType, documentType == "CPF" || documentType == "CNPJ" ? NormalizeNationalDocument(pessoa.Documento) : pessoa.Documento);
        }
        else if (pessoa.MotivoSemNIF.HasValue)
        {
            InsertXmlElement(doc, node, "cNaoNIF", pessoa.MotivoSemNIF.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (incluirInscricaoMunicipal)
            InsertOptionalXmlElement(doc, node, "IM", pessoa.InscricaoMunicipal);

        if (nomeObrigatorio || !string.IsNullOrWhiteSpace(pessoa.RazaoSocial))
            InsertXmlElement(doc, node, "xNome", pessoa.RazaoSocial ?? string.Empty);

        if (pessoa.Endereco != null)
            getEndereco(doc, node, pessoa.Endereco);
        InsertOptionalXmlElement(doc, node, "fone", pessoa.Telefone);
        InsertOptionalXmlElement(doc, node, "email", pessoa.Email);
    }

    /// <summary>
    /// A blank country code, or "BR" in any case, gives endNac. Any other code gives endExt.
    /// Missing text fields still produce empty elements, a missing number becomes "S/N", and xCpl
    /// is written only when present.
    /// </summary>
    private void getEndereco(XmlDocument doc, XmlNode node, Endereco endereco)
    {
        var end = CreateElement(doc, "end");
        node.AppendChild(end);
        if (!string.IsNullOrWhiteSpace(endereco.CodigoPais) && !string.Equals(endereco.CodigoPais, "BR", StringComparison.OrdinalIgnoreCase))
        {
            var external = CreateElement(doc, "endExt");
            end.AppendChild(external);
            InsertXmlElement(doc, external, "cPais", endereco.CodigoPais);
            InsertXmlElement(doc, external, "cEndPost", endereco.CodigoPostalExterior ?? string.Empty);
            InsertXmlElement(doc, external, "xCidade", endereco.CidadeExterior ?? string.Empty);
            InsertXmlElement(doc, external, "xEstProvReg", endereco.EstadoExterior ?? string.Empty);
        }
        else
        {
            var national = CreateElement(doc, "endNac");
            end.AppendChild(national);
            InsertXmlElement(doc, national, "cMun", endereco.CodigoMunicipio ?? string.Empty);
            InsertXmlElement(doc, national, "CEP", endereco.CEP ?? string.Empty);
        }

        InsertXmlElement(doc, end, "xLgr", endereco.Logradouro ?? string.Empty);
        InsertXmlElement(doc, end, "nro", endereco.Numero ?? "S/N");
        InsertOptionalXmlElement(doc, end, "xCpl", endereco.Complemento);
        InsertXmlElement(doc, end, "xBairro", endereco.Bairro ?? string.Empty);
    }

    /// <summary>
    /// locPrest gets exactly one child: the country code when it is set, otherwise the municipality
    /// code. The cServ children are added in the order cTribNac, cTribMun, cNBS, cIntContrib,
    /// xDescServ, which production reorders afterwards. comExt, obra, atvEvento and infoCompl
    /// follow in that order.
    /// </summary>
    private void getServico(XmlDocument doc, XmlNode node)
    {
        var servico = _nfse.InfoDps.Servico;
        if (AppendRawBlock(doc, node, servico, "serv"))
            return;

        var serv = CreateElement(doc, "serv");
        node.AppendChild(serv);
        var location = CreateElement(doc, "locPrest");
        serv.AppendChild(location);
        if (!string.IsNullOrWhiteSpace(servico.CodigoPaisPrestacao))
        {
            InsertXmlElement(doc, location, "cPaisPrestacao", servico.CodigoPaisPrestacao);
        }
        else
        {
            InsertXmlElement(doc, location, "cLocPrestacao", servico.CodigoMunicipioPrestacao);
        }

        var code = CreateElement(doc, "cServ");
        serv.AppendChild(code);
        InsertXmlElement(doc, code, "cTribNac", servico.CodigoTributacaoNacional);
        InsertOptionalXmlElement(doc, code, "cTribMun", servico.CodigoTributacaoMunicipal);
        InsertOptionalXmlElement(doc, code, "cNBS", servico.CodigoNBS);
        InsertOptionalXmlElement(doc, code, "cIntContrib", servico.CodigoInternoContribuinte);
        InsertXmlElement(doc, code, "xDescServ", servico.Descricao);
        getComercioExterior(doc, serv, servico);
        getObra(doc, serv, servico.Obra);
        getAtividadeEvento(doc, serv, servico.AtividadeEvento);
        getInformacoesComplementares(doc, serv, servico.InformacoesComplementares);
    }

    private void getComercioExterior(XmlDocument doc, XmlNode node, Servico servico)
    {
        // A raw comExt block takes precedence over the fields and bypasses the ModoPrestacao
        // check.
        if (!string.IsNullOrWhiteSpace(servico.ComercioExteriorXml))
        {
            node.AppendChild(ImportRawBlock(doc, servico.ComercioExteriorXml!, "comExt"));
            return;
        }
        // Without a ModoPrestacao value the whole comExt block is omitted, even if other
        // foreign-trade fields are set.
        if (!servico.ModoPrestacao.HasValue)
            return;
        var comExt = CreateElement(doc, "comExt");
        node.AppendChild(comExt);
        InsertOptionalXmlElement(doc, comExt, "mdPrestacao", servico.ModoPrestacao);
        InsertOptionalXmlElement(doc, comExt, "vincPrest", servico.VinculoPrestacao);
        InsertOptionalXmlElement(doc, comExt, "tpMoeda", servico.TipoMoeda);
        // Decimal(null) returns an empty string rather than null. Leaving vServMoeda out therefore
        // depends on the blank check inside InsertOptionalXmlElement.
        InsertOptionalXmlElement(doc, comExt, "vServMoeda", Decimal(servico.ValorServicoMoeda));
        InsertOptionalXmlElement(doc, comExt, "mecAFComexP", servico.MecanismoApoioPrestador);
        InsertOptionalXmlElement(doc, comExt, "mecAFComexT", servico.MecanismoApoioTomador);
        InsertOptionalXmlElement(doc, comExt, "movTempBens", servico.MovimentoTemporarioBens);
        InsertOptionalXmlElement(doc, comExt, "nDI", servico.NumeroDI);
        InsertOptionalXmlElement(doc, comExt, "nRE", servico.NumeroRE);
        // The nullable flag maps true to "1" and false to "0". Null passes null, so the element is
        // left out.
        InsertOptionalXmlElement(doc, comExt, "mdic", servico.EnviarMDIC.HasValue ? (servico.EnviarMDIC.Value ? "1" : "0") : null);
    }

    /// <summary>
    /// After the optional inscImobFisc, at most one location form is written, in this priority:
    /// cObra, then cCIB, then end. If none is set, the obra element holds only inscImobFisc or is
    /// empty.
    /// </summary>
    private void getObra(XmlDocument doc, XmlNode node, Obra? obra)
    {
        if (obra == null)
            return;

        if (AppendRawBlock(doc, node, obra, "obra"))
            return;

        var item = CreateElement(doc, "obra");
        node.AppendChild(item);
        InsertOptionalXmlElement(doc, item, "inscImobFisc", obra.InscricaoImobiliariaFiscal);
        if (!string.IsNullOrWhiteSpace(obra.CodigoObra))
            InsertXmlElement(doc, item, "cObra", obra.CodigoObra);
        else if (!string.IsNullOrWhiteSpace(obra.CodigoCIB))
            InsertXmlElement(doc, item, "cCIB", obra.CodigoCIB);
        else if (obra.Endereco != null)
            getEndereco(doc, item, obra.Endereco);
    }

    private void getAtividadeEvento(XmlDocument doc, XmlNode node, AtividadeEvento? atividade)
    {
        if (atividade == null)
            return;

        if (AppendRawBlock(doc, node, atividade, "atvEvento"))
            return;

        // xNome is always written. Both dates are written as yyyy-MM-dd, and the event address is
        // optional.
        var item = CreateElement(doc, "atvEvento");
        node.AppendChild(item);
        InsertXmlElement(doc, item, "xNome", atividade.Nome);
        InsertXmlElement(doc, item, "dtIni", atividade.DataInicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        InsertXmlElement(doc, item, "dtFim", atividade.DataFim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, item, "idAtvEvt", atividade.IdentificacaoEvento);
        if (atividade.Endereco != null)
            getEndereco(doc, item, atividade.Endereco);
    }

    private void getInformacoesComplementares(XmlDocument doc, XmlNode node, InformacoesComplementares? informacoes)
    {
        if (informacoes == null)
            return;

        if (AppendRawBlock(doc, node, informacoes, "infoCompl"))
            return;

        var item = CreateElement(doc, "infoCompl");
        node.AppendChild(item);
        InsertOptionalXmlElement(doc, item, "idDocTec", informacoes.DocumentoResponsabilidadeTecnica);
        InsertOptionalXmlElement(doc, item, "docRef", informacoes.DocumentoReferencia);
        InsertOptionalXmlElement(doc, item, "xPed", informacoes.NumeroPedido);
        // gItemPed is written only when there are order items. OrderBy is a stable sort, so items
        // with the same Ordem keep their list order.
        if (informacoes.ItensPedido.Count > 0)
        {
            var items = CreateElement(doc, "gItemPed");
            item.AppendChild(items);
            foreach (var itemPedido in informacoes.ItensPedido.OrderBy(x => x.Ordem))
                InsertXmlElement(doc, items, "xItemPed", itemPedido.Descricao);
        }

        InsertOptionalXmlElement(doc, item, "xInfComp", informacoes.Informacoes);
    }

    /// <summary>
    /// vServ is always written, and a null ValorServico produces an empty element. vReceb is
    /// optional. After the discounts come the deduction block and then trib.
    /// </summary>
    private void getValores(XmlDocument doc, XmlNode node)
    {
        var valores = _nfse.InfoDps.Valores;
        if (AppendRawBlock(doc, node, valores, "valores"))
            return;

        var val = CreateElement(doc, "valores");
        node.AppendChild(val);
        var service = CreateElement(doc, "vServPrest");
        val.AppendChild(service);
        InsertOptionalXmlElement(doc, service, "vReceb", Decimal(valores.ValorRecebido));
        InsertXmlElement(doc, service, "vServ", Decimal(valores.ValorServico));
        // A null discount counts as zero. The group appears only when at least one discount is
        // positive, and inside it each discount is written only when positive. For example,
        // unconditional 10 and conditional 0 give a group with just vDescIncond "10.00".
        if ((valores.DescontoIncondicionado ?? 0m) > 0m || (valores.DescontoCondicionado ?? 0m) > 0m)
        {
            var discount = CreateElement(doc, "vDescCondIncond");
            val.AppendChild(discount);
            InsertOptionalXmlElement(doc, discount, "vDescIncond", valores.DescontoIncondicionado > 0m ? Decimal(valores.DescontoIncondicionado) : null);
            InsertOptionalXmlElement(doc, discount, "vDescCond", valores.DescontoCondicionado > 0m ? Decimal(valores.DescontoCondicionado) : null);
        }

        getDeducaoReducao(doc, val, valores.DeducaoReducao);
        getTributos(doc, val, valores);
    }

    /// <summary>
    /// Production builds vDedRed through its own method, and homologação builds vAjusteBC. A raw
    /// XmlBloco must have the root name for the current environment, or ImportRawBlock throws. The
    /// priority is percentage, then value, then documents. With none of these, an empty vAjusteBC
    /// is appended.
    /// </summary>
    private void getDeducaoReducao(XmlDocument doc, XmlNode node, DeducaoReducao? deducao)
    {
        if (deducao == null)
            return;

        // A PDPF 1.01 de produção usa bloco diferente do ambiente de homologação.
        if (_nfse.InfoDps.Identificacao.Ambiente == 1)
        {
            getDeducaoReducaoProducao(doc, node, deducao);
            return;
        }

        if (AppendRawBlock(doc, node, deducao, "vAjusteBC"))
            return;

        var item = CreateElement(doc, "vAjusteBC");
        node.AppendChild(item);
        if (deducao.Percentual.HasValue)
            InsertXmlElement(doc, item, "pAjusteBCISSQN", Decimal(deducao.Percentual));
        else if (deducao.Valor.HasValue)
            InsertXmlElement(doc, item, "vAjusteBCISSQN", Decimal(deducao.Valor));
        else if (deducao.Documentos.Count > 0)
        {
            var docs = CreateElement(doc, "documentos");
            item.AppendChild(docs);
            foreach (var document in deducao.Documentos.OrderBy(x => x.Ordem))
                getDocumentoDeducaoReducao(doc, docs, document);
        }
    }

    /// <summary>
    /// Same percentage, value, documents priority as the homologação block, with early returns.
    /// Each document becomes a docDedRed whose identifier is chosen in this order: chNFSe, chNFe,
    /// NFSeMun, NFNFS, then nDocFisc or nDoc. Type, dates, values and the supplier follow.
    /// </summary>
    private void getDeducaoReducaoProducao(XmlDocument doc, XmlNode node, DeducaoReducao deducao)
    {
        if (AppendRawBlock(doc, node, deducao, "vDedRed"))
            return;

        var item = CreateElement(doc, "vDedRed");
        node.AppendChild(item);
        if (deducao.Percentual.HasValue)
        {
            InsertXmlElement(doc, item, "pDR", Decimal(deducao.Percentual));
            return;
        }
        if (deducao.Valor.HasValue)
        {
            InsertXmlElement(doc, item, "vDR", Decimal(deducao.Valor));
            return;
        }
        if (deducao.Documentos.Count > 0)
        {
            var docs = CreateElement(doc, "documentos");
            item.AppendChild(docs);
            foreach (var document in deducao.Documentos.OrderBy(x => x.Ordem))
            {
                if (AppendRawBlock(doc, docs, document, "docDedRed"))
                    continue;
                var doc_node = CreateElement(doc, "docDedRed");
                docs.AppendChild(doc_node);
                if (!string.IsNullOrWhiteSpace(document.ChaveNFSe))
                {
                    InsertXmlElement(doc, doc_node, "chNFSe", document.ChaveNFSe);
                }
                else if (!string.IsNullOrWhiteSpace(document.ChaveNFe))
                {
                    InsertXmlElement(doc, doc_node, "chNFe", document.ChaveNFe);
                }
                else if (!string.IsNullOrWhiteSpace(document.CodigoMunicipioNFSe))
                {
                    var nfseMun = CreateElement(doc, "NFSeMun");
                    doc_node.AppendChild(nfseMun);
                    InsertXmlElement(doc, nfseMun, "cMunNFSeMun", document.CodigoMunicipioNFSe);
                    // D15 zero-pads the municipal number, so 123 becomes "000000000000123". A null
                    // number produces an empty element.
                    InsertXmlElement(doc, nfseMun, "nNFSeMun", document.NumeroNFSeMunicipal?.ToString("D15", CultureInfo.InvariantCulture) ?? string.Empty);
                    InsertXmlElement(doc, nfseMun, "cVerifNFSeMun", document.CodigoVerificacaoNFSe ?? string.Empty);
                }
                else if (document.NumeroNFS.HasValue)
                {
                    var nfse = CreateElement(doc, "NFNFS");
                    doc_node.AppendChild(nfse);
                    // D7 pads NumeroNFS to seven digits, so 45 becomes "0000045". PadLeft gives
                    // ModeloNFS fifteen characters, so "7" becomes fourteen zeros followed by 7.
                    InsertXmlElement(doc, nfse, "nNFS", document.NumeroNFS.Value.ToString("D7", CultureInfo.InvariantCulture));
                    InsertXmlElement(doc, nfse, "modNFS", document.ModeloNFS?.PadLeft(15, '0') ?? string.Empty);
                    InsertXmlElement(doc, nfse, "serieNFS", document.SerieNFS ?? string.Empty);
                }
                else
                {
                    // The comparison with "FISCAL" is exact and case-sensitive. Any other value,
                    // including null, writes nDoc.
                    InsertXmlElement(doc, doc_node, document.TipoDocumento == "FISCAL" ? "nDocFisc" : "nDoc", document.NumeroDocumento ?? string.Empty);
                }

                InsertXmlElement(doc, doc_node, "tpDedRed", document.TipoDeducaoReducao.ToString(CultureInfo.InvariantCulture));
                InsertOptionalXmlElement(doc, doc_node, "xDescOutDed", document.DescricaoOutraDeducao);
                InsertXmlElement(doc, doc_node, "dtEmiDoc", document.DataEmissao.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                InsertXmlElement(doc, doc_node, "vDedutivelRedutivel", Decimal(document.ValorDocumento));
                InsertXmlElement(doc, doc_node, "vDeducaoReducao", Decimal(document.ValorDeducao));
                getFornecedor(doc, doc_node, document.DocumentoFornecedor, document.TipoDocumentoFornecedor, document.RazaoSocialFornecedor);
            }
        }
    }

    /// <summary>
    /// Nothing is written when both the document and the name are blank. Once the block exists,
    /// xNome is always written, and it is empty if the name is null. The identifier goes through
    /// the same CPF/CNPJ/NIF choice as getPessoa.
    /// </summary>
    private void getFornecedor(XmlDocument doc, XmlNode node, string? document, string? type, string? name)
    {
        if (string.IsNullOrWhiteSpace(document) && string.IsNullOrWhiteSpace(name))
            return;
        var fornec = CreateElement(doc, "fornec");
        node.AppendChild(fornec);
        if (!string.IsNullOrWhiteSpace(document))
        {
            var documentType = DocumentElement(document, type);
            InsertXmlElement(doc, fornec, documentType, documentType == "CPF" || documentType == "CNPJ" ? NormalizeNationalDocument(document) : document);
        }
        InsertXmlElement(doc, fornec, "xNome", name ?? string.Empty);
    }

    /// <summary>
    /// This is the homologação form of a deduction document. dtEmiDoc is left out when DataEmissao
    /// holds its type's default, and dtCompDoc only when it has a value. The identifier priority is
    /// an NFS-e key (tipoChaveDFe "1"), an NF-e key ("2"), a municipal fiscal document, and then
    /// docOutro.
    /// </summary>
    private void getDocumentoDeducaoReducao(XmlDocument doc, XmlNode node, DocumentoDeducaoReducao documento)
    {
        if (AppendRawBlock(doc, node, documento, "docAjusteBC"))
            return;
        var item = CreateElement(doc, "docAjusteBC");
        node.AppendChild(item);
        InsertXmlElement(doc, item, "tpAjusteBC", documento.TipoDeducaoReducao.ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, item, "xTpAjusteBC", documento.DescricaoOutraDeducao);
        InsertXmlElement(doc, item, "vTotDoc", Decimal(documento.ValorDocumento));
        InsertXmlElement(doc, item, "vAjusteAplic", Decimal(documento.ValorDeducao));
        if (documento.DataEmissao != default)
            InsertXmlElement(doc, item, "dtEmiDoc", documento.DataEmissao.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (documento.DataCompetencia.HasValue)
            InsertXmlElement(doc, item, "dtCompDoc", documento.DataCompetencia.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(documento.ChaveNFSe))
        {
            var dfeNode = CreateElement(doc, "dFeNacional");
            item.AppendChild(dfeNode);
            InsertXmlElement(doc, dfeNode, "tipoChaveDFe", "1");
            InsertXmlElement(doc, dfeNode, "chaveDFe", documento.ChaveNFSe);
        }
        else if (!string.IsNullOrWhiteSpace(documento.ChaveNFe))
        {
            var dfeNode = CreateElement(doc, "dFeNacional");
            item.AppendChild(dfeNode);
            InsertXmlElement(doc, dfeNode, "tipoChaveDFe", "2");
            InsertXmlElement(doc, dfeNode, "chaveDFe", documento.ChaveNFe);
        }
        else if (!string.IsNullOrWhiteSpace(documento.CodigoMunicipioNFSe))
        {
            var fiscalNode = CreateElement(doc, "docFiscalOutro");
            item.AppendChild(fiscalNode);
            InsertXmlElement(doc, fiscalNode, "cMunDocFiscal", documento.CodigoMunicipioNFSe);
            // Unlike the production NFSeMun block, the municipal number is written here without
            // zero padding.
            InsertXmlElement(doc, fiscalNode, "nDocFiscal", documento.NumeroNFSeMunicipal?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            InsertXmlElement(doc, fiscalNode, "xDocFiscal", documento.DescricaoOutraDeducao ?? "Documento fiscal");
        }
        else
        {
            var outroNode = CreateElement(doc, "docOutro");
            item.AppendChild(outroNode);
            // nDoc falls back to NumeroNFS as invariant text, and xDoc falls back to ModeloNFS and
            // then to a fixed label. Empty values therefore only occur when all fallbacks are
            // null.
            InsertXmlElement(doc, outroNode, "nDoc", documento.NumeroDocumento ?? documento.NumeroNFS?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            InsertXmlElement(doc, outroNode, "xDoc", documento.DescricaoOutraDeducao ?? documento.ModeloNFS ?? "Documento de ajuste");
        }
        // The supplier is built inline with the same rules as getFornecedor.
        if (!string.IsNullOrWhiteSpace(documento.DocumentoFornecedor) || !string.IsNullOrWhiteSpace(documento.RazaoSocialFornecedor))
        {
            var supplier = CreateElement(doc, "fornec");
            item.AppendChild(supplier);
            if (!string.IsNullOrWhiteSpace(documento.DocumentoFornecedor))
            {
                var documentType = DocumentElement(documento.DocumentoFornecedor!, documento.TipoDocumentoFornecedor);
                InsertXmlElement(doc, supplier, documentType, documentType == "CPF" || documentType == "CNPJ" ? NormalizeNationalDocument(documento.DocumentoFornecedor!) : documento.DocumentoFornecedor);
            }
            InsertXmlElement(doc, supplier, "xNome", documento.RazaoSocialFornecedor ?? string.Empty);
        }
    }

    /// <summary>
    /// tribMun is always written, with tpRetISSQN defaulting to 1. tribFed is added only when a
    /// PIS/COFINS CST or any retention is present. totTrib then gets exactly one form, in priority
    /// order: the Simples Nacional percentage, the three percentages, the three values, or the
    /// indTotTrib indicator, which defaults to 0.
    /// </summary>
    private void getTributos(XmlDocument doc, XmlNode node, Valores valores)
    {
        var tribNode = CreateElement(doc, "trib");
        node.AppendChild(tribNode);
        var tribMunNode = CreateElement(doc, "tribMun");
        tribNode.AppendChild(tribMunNode);
        InsertXmlElement(doc, tribMunNode, "tribISSQN", valores.TributacaoISSQN.ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, tribMunNode, "cPaisResult", valores.PaisResultado);
        InsertOptionalXmlElement(doc, tribMunNode, "tpImunidade", valores.TipoImunidade);
        if (valores.SuspensaoExigibilidade.HasValue)
        {
            var suspensionNode = CreateElement(doc, "exigSusp");
            tribMunNode.AppendChild(suspensionNode);
            InsertXmlElement(doc, suspensionNode, "tpSusp", valores.SuspensaoExigibilidade.Value.ToString(CultureInfo.InvariantCulture));
            // A suspension without a process number still produces an empty nProcesso element.
            InsertXmlElement(doc, suspensionNode, "nProcesso", valores.NumeroProcesso ?? string.Empty);
        }
        if (!string.IsNullOrWhiteSpace(valores.BeneficioMunicipal))
        {
            var benefitNode = CreateElement(doc, "BM");
            tribMunNode.AppendChild(benefitNode);
            InsertXmlElement(doc, benefitNode, "nBM", valores.BeneficioMunicipal);
        }
        InsertXmlElement(doc, tribMunNode, "tpRetISSQN", (valores.TipoRetencaoISSQN ?? 1).ToString(CultureInfo.InvariantCulture));
        InsertOptionalXmlElement(doc, tribMunNode, "pAliq", Decimal(valores.AliquotaISSQN));
        if (!string.IsNullOrWhiteSpace(valores.CSTPISCOFINS) || valores.RetencaoIR.HasValue || valores.RetencaoCSLL.HasValue || valores.RetencaoCP.HasValue)
        {
            var tribFedNode = CreateElement(doc, "tribFed");
            tribNode.AppendChild(tribFedNode);
            if (!string.IsNullOrWhiteSpace(valores.CSTPISCOFINS))
            {
                var pisCofins = CreateElement(doc, "piscofins");
                tribFedNode.AppendChild(pisCofins);
                InsertXmlElement(doc, pisCofins, "CST", valores.CSTPISCOFINS);
                InsertOptionalXmlElement(doc, pisCofins, "vBCPisCofins", Decimal(valores.BasePISCOFINS));
                InsertOptionalXmlElement(doc, pisCofins, "pAliqPis", Decimal(valores.AliquotaPIS));
                InsertOptionalXmlElement(doc, pisCofins, "pAliqCofins", Decimal(valores.AliquotaCOFINS));
                InsertOptionalXmlElement(doc, pisCofins, "vPis", Decimal(valores.ValorPIS));
                InsertOptionalXmlElement(doc, pisCofins, "vCofins", Decimal(valores.ValorCOFINS));
                InsertOptionalXmlElement(doc, pisCofins, "tpRetPisCofins", valores.TipoRetencaoPISCOFINS?.ToString(CultureInfo.InvariantCulture));
            }

            InsertOptionalXmlElement(doc, tribFedNode, "vRetCP", Decimal(valores.RetencaoCP));
            InsertOptionalXmlElement(doc, tribFedNode, "vRetIRRF", Decimal(valores.RetencaoIR));
            InsertOptionalXmlElement(doc, tribFedNode, "vRetCSLL", Decimal(valores.RetencaoCSLL));
        }
        var totalTaxNode = CreateElement(doc, "totTrib");
        tribNode.AppendChild(totalTaxNode);
        if (valores.PercentualTotalTributosSimplesNacional.HasValue)
        {
            // A null OpcaoSimplesNacional also fails this check, even though prest writes it as 1.
            if (_nfse.InfoDps.Prestador.OpcaoSimplesNacional != 3)
                throw new InvalidOperationException("pTotTribSN só pode ser informado para prestador ME/EPP do Simples Nacional.");
            InsertXmlElement(doc, totalTaxNode, "pTotTribSN", Decimal(valores.PercentualTotalTributosSimplesNacional));
        }
        else if (valores.PercentualTotalTributosFederais.HasValue || valores.PercentualTotalTributosEstaduais.HasValue || valores.PercentualTotalTributosMunicipais.HasValue)
        {
            // A single percentage is enough to emit all three elements. For example federal 10
            // alone gives pTotTribFed "10.00" with empty pTotTribEst and pTotTribMun. The value
            // branch below behaves the same way.
            var totalPercentNode = CreateElement(doc, "pTotTrib");
            totalTaxNode.AppendChild(totalPercentNode);
            InsertXmlElement(doc, totalPercentNode, "pTotTribFed", Decimal(valores.PercentualTotalTributosFederais));
            InsertXmlElement(doc, totalPercentNode, "pTotTribEst", Decimal(valores.PercentualTotalTributosEstaduais));
            InsertXmlElement(doc, totalPercentNode, "pTotTribMun", Decimal(valores.PercentualTotalTributosMunicipais));
        }
        else if (valores.TotalTributosFederais.HasValue || valores.TotalTributosEstaduais.HasValue || valores.TotalTributosMunicipais.HasValue)
        {
            var totalValueNode = CreateElement(doc, "vTotTrib");
            totalTaxNode.AppendChild(totalValueNode);
            InsertXmlElement(doc, totalValueNode, "vTotTribFed", Decimal(valores.TotalTributosFederais));
            InsertXmlElement(doc, totalValueNode, "vTotTribEst", Decimal(valores.TotalTributosEstaduais));
            InsertXmlElement(doc, totalValueNode, "vTotTribMun", Decimal(valores.TotalTributosMunicipais));
        }
        else
        {
            InsertXmlElement(doc, totalTaxNode, "indTotTrib", (valores.IndicadorTotalTributos ?? 0).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The IBSCBS node comes either from a raw XmlBloco or from the fields, with valores last. In
    /// both cases gRefNFSe, dest and imovel are then added only if the node lacks them, each placed
    /// by InsertBefore. That keeps the order valid even inside a raw block.
    /// </summary>
    private void getIBSCBS(XmlDocument doc, XmlNode node)
    {
        var item = _nfse.InfoDps.IBSCBS;
        if (item == null)
            return;

        XmlElement ibsNode;
        if (!string.IsNullOrWhiteSpace(item.XmlBloco))
        {
            ibsNode = ImportRawBlock(doc, item.XmlBloco!, "IBSCBS");
            node.AppendChild(ibsNode);
        }
        else
        {
            ibsNode = CreateElement(doc, "IBSCBS");
            node.AppendChild(ibsNode);
            InsertOptionalXmlElement(doc, ibsNode, "indFinal", item.IndicadorFinal);
            InsertXmlElement(doc, ibsNode, "cIndOp", item.CodigoIndicadorOperacao);
            InsertOptionalXmlElement(doc, ibsNode, "tpOper", item.TipoOperacao);
            InsertOptionalXmlElement(doc, ibsNode, "tpEnteGov", item.TipoEnteGovernamental);
            InsertXmlElement(doc, ibsNode, "indDest", item.IndicadorDestinatario.ToString(CultureInfo.InvariantCulture));
            getValoresIBSCBS(doc, ibsNode, item);
        }
        getReferenciasNFSe(doc, ibsNode, item);
        getDestinatarioIBSCBS(doc, ibsNode, item.Destinatario);
        getImovelIBSCBS(doc, ibsNode, item.Imovel);
    }

    private void getReferenciasNFSe(XmlDocument doc, XmlNode node, IBSCBS item)
    {
        // Skipped when there are no references or when a raw block already has gRefNFSe. The group
        // goes before the first of tpEnteGov, indDest, dest, imovel or valores. For example, with
        // tpEnteGov omitted it lands just before indDest.
        if (item.ReferenciasNFSe.Count == 0 || FindDirectChild(node, "gRefNFSe") != null)
            return;
        var refs = CreateElement(doc, "gRefNFSe");
        foreach (var reference in item.ReferenciasNFSe.OrderBy(x => x.Ordem))
            InsertXmlElement(doc, refs, "refNFSe", reference.ChaveNFSe);
        InsertBefore(node, refs, "tpEnteGov", "indDest", "dest", "imovel", "valores");
    }

    private void getDestinatarioIBSCBS(XmlDocument doc, XmlNode node, Destinatario? destinatario)
    {
        if (destinatario == null || FindDirectChild(node, "dest") != null)
            return;
        XmlElement dest;
        if (!string.IsNullOrWhiteSpace(destinatario.XmlBloco))
        {
            dest = ImportRawBlock(doc, destinatario.XmlBloco!, "dest");
        }
        else
        {
            dest = CreateElement(doc, "dest");
            // The recipient is built with a required name and without IM.
            getPessoa(doc, dest, destinatario, true, false);
        }
        // Inserted before imovel or valores. getImovelIBSCBS runs afterwards and puts imovel
        // before valores, so dest ends up ahead of imovel.
        InsertBefore(node, dest, "imovel", "valores");
    }

    private void getImovelIBSCBS(XmlDocument doc, XmlNode node, Imovel? imovel)
    {
        // Skipped when there is no model or when a raw IBSCBS block already has imovel. A built
        // imovel gets inscImobFisc and then either cCIB or end, with cCIB taking priority.
        if (imovel == null || FindDirectChild(node, "imovel") != null)
            return;
        XmlElement element;
        if (!string.IsNullOrWhiteSpace(imovel.XmlBloco))
        {
            element = ImportRawBlock(doc, imovel.XmlBloco!, "imovel");
        }
        else
        {
            element = CreateElement(doc, "imovel");
            InsertOptionalXmlElement(doc, element, "inscImobFisc", imovel.InscricaoImobiliariaFiscal);
            if (!string.IsNullOrWhiteSpace(imovel.CodigoCIB))
                InsertXmlElement(doc, element, "cCIB", imovel.CodigoCIB);
            else if (imovel.Endereco != null)
                getEndereco(doc, element, imovel.Endereco);
        }
        InsertBefore(node, element, "valores");
    }

    /// <summary>
    /// Reimbursement documents are written only in production, as gReeRepRes ahead of trib. In
    /// homologação they are silently left out. CST and cClassTrib are always written, and are empty
    /// when null.
    /// </summary>
    private void getValoresIBSCBS(XmlDocument doc, XmlNode node, IBSCBS item)
    {
        var valores = CreateElement(doc, "valores");
        node.AppendChild(valores);
        if (_nfse.InfoDps.Identificacao.Ambiente == 1 && item.DocumentosReembolso.Count > 0)
            getReembolsosProducao(doc, valores, item.DocumentosReembolso);
        var trib = CreateElement(doc, "trib");
        valores.AppendChild(trib);
        InsertXmlElement(doc, trib, "CST", item.CST ?? string.Empty);
        InsertXmlElement(doc, trib, "cClassTrib", item.CodigoClassificacaoTributaria ?? string.Empty);

        // gIBSCBS is skipped unless there is a presumed-credit code, both regular-taxation codes,
        // or all three deferral percentages. For example, a regular CST without its classification
        // code, or two of the three deferral percentages, produces no group and is dropped.
        if (string.IsNullOrWhiteSpace(item.CodigoCreditoPresumido) &&
            (string.IsNullOrWhiteSpace(item.CSTTributacaoRegular) || string.IsNullOrWhiteSpace(item.CodigoClassificacaoTributariaRegular)) &&
            !(item.PercentualDiferimentoIBSUF.HasValue &&
              item.PercentualDiferimentoIBSMunicipio.HasValue &&
              item.PercentualDiferimentoCBS.HasValue))
            return;

        var groupNode = CreateElement(doc, "gIBSCBS");
        trib.AppendChild(groupNode);
        InsertOptionalXmlElement(doc, groupNode, "cCredPres", item.CodigoCreditoPresumido);
        if (!string.IsNullOrWhiteSpace(item.CSTTributacaoRegular) && !string.IsNullOrWhiteSpace(item.CodigoClassificacaoTributariaRegular))
        {
            var regularNode = CreateElement(doc, "gTribRegular");
            groupNode.AppendChild(regularNode);
            InsertXmlElement(doc, regularNode, "CSTReg", item.CSTTributacaoRegular);
            InsertXmlElement(doc, regularNode, "cClassTribReg", item.CodigoClassificacaoTributariaRegular);
        }
        if (item.PercentualDiferimentoIBSUF.HasValue && item.PercentualDiferimentoIBSMunicipio.HasValue && item.PercentualDiferimentoCBS.HasValue)
        {
            var deferNode = CreateElement(doc, "gDif");
            groupNode.AppendChild(deferNode);
            InsertXmlElement(doc, deferNode, "pDifUF", Decimal(item.PercentualDiferimentoIBSUF));
            InsertXmlElement(doc, deferNode, "pDifMun", Decimal(item.PercentualDiferimentoIBSMunicipio));
            InsertXmlElement(doc, deferNode, "pDifCBS", Decimal(item.PercentualDiferimentoCBS));
        }
    }
    /// <summary>
    /// Produção 1.01: documentos de reembolso/repasse/ressarcimento em valores/IBSCBS, antes de trib.
    /// </summary>
    private void getReembolsosProducao(XmlDocument doc, XmlNode node, IEnumerable<DocumentoReembolso> documents)
    {
        // Each reimbursement document becomes a documentos element. The identifier priority is
        // dFeNacional when TipoChaveDFe has a value, then docFiscalOutro when there is a
        // municipality code, then docOutro. Unlike docDedRed, the supplier comes before the dates
        // here.
        var group = CreateElement(doc, "gReeRepRes");
        node.AppendChild(group);
        foreach (var item in documents.OrderBy(x => x.Ordem))
        {
            if (AppendRawBlock(doc, group, item, "documentos"))
                continue;

            var doc_node = CreateElement(doc, "documentos");
            group.AppendChild(doc_node);

            if (item.TipoChaveDFe.HasValue)
            {
                var dfeNode = CreateElement(doc, "dFeNacional");
                doc_node.AppendChild(dfeNode);
                InsertXmlElement(doc, dfeNode, "tipoChaveDFe", item.TipoChaveDFe.Value.ToString(CultureInfo.InvariantCulture));
                InsertOptionalXmlElement(doc, dfeNode, "xTipoChaveDFe", item.DescricaoTipoChaveDFe);
                InsertXmlElement(doc, dfeNode, "chaveDFe", item.ChaveDocumento ?? string.Empty);
            }
            else if (!string.IsNullOrWhiteSpace(item.CodigoMunicipioDocumento))
            {
                var fiscalNode = CreateElement(doc, "docFiscalOutro");
                doc_node.AppendChild(fiscalNode);
                InsertXmlElement(doc, fiscalNode, "cMunDocFiscal", item.CodigoMunicipioDocumento);
                InsertXmlElement(doc, fiscalNode, "nDocFiscal", item.NumeroDocumento ?? string.Empty);
                InsertXmlElement(doc, fiscalNode, "xDocFiscal", item.DescricaoDocumento ?? string.Empty);
            }
            else
            {
                var outroNode = CreateElement(doc, "docOutro");
                doc_node.AppendChild(outroNode);
                InsertXmlElement(doc, outroNode, "nDoc", item.NumeroDocumento ?? string.Empty);
                InsertXmlElement(doc, outroNode, "xDoc", item.DescricaoDocumento ?? string.Empty);
            }

            getFornecedor(doc, doc_node, item.DocumentoFornecedor, item.TipoDocumentoFornecedor, item.RazaoSocialFornecedor);
            InsertXmlElement(doc, doc_node, "dtEmiDoc", item.DataEmissao.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            InsertXmlElement(doc, doc_node, "dtCompDoc", item.DataCompetencia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // D2 pads the type code to two digits, so 1 becomes "01".
            InsertXmlElement(doc, doc_node, "tpReeRepRes", item.TipoReembolsoRepasseRessarcimento.ToString("D2", CultureInfo.InvariantCulture));
            InsertOptionalXmlElement(doc, doc_node, "xTpReeRepRes", item.DescricaoTipoReembolso);
            InsertXmlElement(doc, doc_node, "vlrReeRepRes", Decimal(item.ValorReembolso));
        }
    }

    /// <summary>
    /// The only hard failure is a missing /DPS/infDPS in the NFSe namespace. The Read helpers turn
    /// missing or unparsable values into 0, null or MinValue without raising any error. A root
    /// without versao yields an empty version string.
    /// </summary>
    private void setInfoDPS()
    {
        var infDPSNode = _document.SelectSingleNode("/nfse:DPS/nfse:infDPS", _nsmgr);
        
        if (infDPSNode == null)
            throw new InvalidDataException("Elemento infDPS não encontrado.");

        var root = _document.DocumentElement!;
        _versao = root.GetAttribute("versao");
        var info = new DPS.InfoDPS();
        info.Identificacao = new Identificacao
        {
            IdDPS = infDPSNode.Attributes?["Id"]?.Value ?? string.Empty,
            Ambiente = ReadInt(infDPSNode, "tpAmb"),
            DataEmissao = ReadDateTimeOffset(infDPSNode, "dhEmi"),
            VersaoAplicativo = ReadText(infDPSNode, "verAplic") ?? string.Empty,
            Serie = ReadText(infDPSNode, "serie") ?? string.Empty,
            Numero = ReadLong(infDPSNode, "nDPS"),
            Competencia = ReadDate(infDPSNode, "dCompet"),
            TipoEmitente = ReadInt(infDPSNode, "tpEmit"),
            MotivoEmissaoTI = ReadNullableInt(infDPSNode, "cMotivoEmisTI"),
            FinalidadeNFSe = ReadNullableInt(infDPSNode, "finNFSe") ?? (FindDirectChild(infDPSNode, "IBSCBS") is XmlNode extension ? ReadNullableInt(extension, "finNFSe") ?? 0 : 0),
            ChaveNFSeRejeitada = ReadText(infDPSNode, "chNFSeRej"),
            CodigoMunicipioEmissao = ReadText(infDPSNode, "cLocEmi") ?? string.Empty
        };

        // info is the same object assigned just below, so filling its blocks afterwards still
        // updates _nfse.InfoDps.
        _nfse = new NFSeNacional
        {
            Versao = _versao,
            InfoDps = info
        };

        // Only XmlBloco is set on these models. Because each builder checks XmlBloco first,
        // serialising this model again imports these blocks verbatim. Absent prest, serv and
        // valores are replaced by new empty models, while the optional blocks stay null.
        info.Substituicao = RawModel<Substituicao>(infDPSNode, "subst");
        info.Prestador = RawModel<Prestador>(infDPSNode, "prest") ?? new Prestador();
        info.Tomador = RawModel<Tomador>(infDPSNode, "toma");
        info.Intermediario = RawModel<Intermediario>(infDPSNode, "interm");
        info.Servico = RawModel<Servico>(infDPSNode, "serv") ?? new Servico();
        info.Valores = RawModel<Valores>(infDPSNode, "valores") ?? new Valores();
        info.IBSCBS = RawModel<IBSCBS>(infDPSNode, "IBSCBS");
    }

    /// <summary>
    /// Every element gets the NFSe namespace, including those in the cancellation request.
    /// </summary>
    private static XmlElement CreateElement(XmlDocument doc, string name)
        => doc.CreateElement(name, NamespaceNFSe);

    /// <summary>
    /// Always appends, even when the value is empty, producing an empty element. The text passes
    /// through NormalizeXmlText, keyed by the element name.
    /// </summary>
    private static XmlElement InsertXmlElement(XmlDocument doc, XmlNode parent, string name, string value)
    {
        var element = CreateElement(doc, name);
        element.InnerText = NormalizeXmlText(name, value);
        parent.AppendChild(element);
        return element;
    }

    /// <summary>
    /// Null values are skipped. A boxed decimal, which is what a decimal? with a value becomes,
    /// goes through Decimal. Other IFormattable values such as int use the invariant culture. The
    /// element is added only when the normalised text is not blank.
    /// </summary>
    private static void InsertOptionalXmlElement(XmlDocument doc, XmlNode parent, string name, object? value)
    {
        if (value == null)
            return;
        var text = value is decimal decimalValue ? Decimal(decimalValue) : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString() ?? string.Empty;
        text = NormalizeXmlText(name, text);
        if (!string.IsNullOrWhiteSpace(text))
            InsertXmlElement(doc, parent, name, text);
    }

    /// <summary>
    /// Returns true after importing the raw block, so callers can return early. Returns false when
    /// there is no XmlBloco, and the caller then builds from the fields.
    /// </summary>
    private static bool AppendRawBlock(XmlDocument doc, XmlNode node, BlocoDps block, string expectedName)
    {
        if (string.IsNullOrWhiteSpace(block.XmlBloco))
            return false;
        node.AppendChild(ImportRawBlock(doc, block.XmlBloco!, expectedName));
        return true;
    }

    /// <summary>
    /// The root is checked by local name only, with an ordinal comparison, so its namespace is not
    /// checked. The text of every leaf element is normalised using that element's own name. The
    /// node is deep-imported into the target but not appended, leaving placement to the caller.
    /// </summary>
    private static XmlElement ImportRawBlock(XmlDocument target, string xml, string expectedName)
    {
        var source = NfseXmlSigner.SecureLoad(xml);
        var root = source.DocumentElement ?? throw new InvalidDataException("Bloco XML vazio.");
        if (!string.Equals(root.LocalName, expectedName, StringComparison.Ordinal))
            throw new InvalidDataException($"Bloco XML esperado '{expectedName}', recebido '{root.LocalName}'.");
        // The XPath selects every element without element children, including the root if it is a
        // leaf, so the same text rules apply to raw and built blocks.
        foreach (XmlElement item in root.SelectNodes("descendant-or-self::*[not(*)]")!)
            item.InnerText = NormalizeXmlText(item.LocalName, item.InnerText);
        return (XmlElement)target.ImportNode(root, true);
    }

    /// <summary>
    /// xInfComp has its own routine. Every other name goes through NormalizeFiscalText, with the
    /// flag set only for xDescServ. For fone, parentheses, hyphens, spaces, plus signs and dots are
    /// also removed, so "(11) 1234-5678" becomes "1112345678".
    /// </summary>
    private static string NormalizeXmlText(string name, string value)
    {
        if (name == "xInfComp")
            return NfseFiscalText.ComplementaryInformation(value);
        var result = StringUtils.NormalizeFiscalText(value, name == "xDescServ");
        if (name == "fone")
            result = result.Replace("(", string.Empty).Replace(")", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Replace("+", string.Empty).Replace(".", string.Empty);
        return result;
    }

    /// <summary>
    /// Looks only at immediate element children, matches the local name with an ordinal comparison
    /// regardless of namespace, and returns the first match or null.
    /// </summary>
    private static XmlNode? FindDirectChild(XmlNode parent, string localName)
    {
        foreach (XmlNode child in parent.ChildNodes)
            if (child.NodeType == XmlNodeType.Element && string.Equals(child.LocalName, localName, StringComparison.Ordinal))
                return child;
        return null;
    }

    /// <summary>
    /// The reference is the first child in document order whose name is in the list, not the child
    /// matching the first listed name. If none matches, the child is appended. Passing a node that
    /// is already a child moves it, because the DOM detaches a node before inserting it again.
    /// </summary>
    private static void InsertBefore(XmlNode parent, XmlNode child, params string[] followingNames)
    {
        XmlNode? reference = null;
        foreach (XmlNode item in parent.ChildNodes)
        {
            if (item.NodeType == XmlNodeType.Element && followingNames.Contains(item.LocalName, StringComparer.Ordinal))
            {
                reference = item;
                break;
            }
        }
        if (reference == null)
            parent.AppendChild(child);
        else
            parent.InsertBefore(child, reference);
    }

    /// <summary>
    /// A declared type is trimmed and upper-cased, so " cpf " gives "CPF", and it wins over the
    /// length. An unrecognised declared type falls through to the length rule: 11 characters is
    /// CPF, 14 is CNPJ, and anything else is NIF.
    /// </summary>
    private static string DocumentElement(string document, string? declaredType = null)
    {
        if (!string.IsNullOrWhiteSpace(declaredType))
        {
            var normalizedType = declaredType.Trim().ToUpperInvariant();
            if (normalizedType is "CPF" or "CNPJ" or "NIF")
                return normalizedType;
        }

        var length = NormalizeNationalDocument(document).Length;
        return length == 11 ? "CPF" : length == 14 ? "CNPJ" : "NIF";
    }

    /// <summary>
    /// Keeps only ASCII letters and digits and upper-cases them, so "ab.123/45" becomes "AB12345".
    /// </summary>
    private static string NormalizeNationalDocument(string document)
        => new(document.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// At least two and at most four decimal places, with an invariant decimal point: 7 gives
    /// "7.00" and 2.125 gives "2.125". Null gives an empty string, never null.
    /// </summary>
    private static string Decimal(decimal? value) => value?.ToString("0.00##", CultureInfo.InvariantCulture) ?? string.Empty;

    private static string FormatFiscalDateTime(DateTimeOffset value)
    {
        // Data-hora no formato AAAA-MM-DDThh:mm:ssTZD, convertida para o fuso de Brasília.
        TimeZoneInfo timeZone;
        // The zone id differs between Windows and other systems. If the lookup throws, the
        // fallback is a fixed -03:00 zone with no daylight saving, under which UTC 15:00:00 is
        // written as 12:00:00-03:00.
        try { timeZone = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "E. South America Standard Time" : "America/Sao_Paulo"); }
        catch { timeZone = TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "BRT", "BRT"); }
        return TimeZoneInfo.ConvertTime(value, timeZone).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    private static XmlDocument CloneDocumentPreservingUnicode(XmlDocument source)
    {
        // Loading from OuterXml produces a document that shares no nodes with the source.
        var clone = new XmlDocument { PreserveWhitespace = false };
        clone.LoadXml(source.OuterXml);
        return clone;
    }

    /// <summary>
    /// Returns null when the direct child is missing. InnerText joins all descendant text.
    /// </summary>
    private static string? ReadText(XmlNode parent, string name) => FindDirectChild(parent, name)?.InnerText;

    /// <summary>
    /// Missing and unparsable values both give 0, so callers cannot tell them apart.
    /// </summary>
    private static int ReadInt(XmlNode parent, string name) => int.TryParse(ReadText(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Returns null instead of 0, which lets the finNFSe fallback in setInfoDPS tell an absent
    /// element from a zero.
    /// </summary>
    private static int? ReadNullableInt(XmlNode parent, string name) => int.TryParse(ReadText(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static long ReadLong(XmlNode parent, string name) => long.TryParse(ReadText(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0L;

    /// <summary>
    /// A missing or unparsable date gives DateTime.MinValue. A yyyy-MM-dd value parses under the
    /// invariant culture.
    /// </summary>
    private static DateTime ReadDate(XmlNode parent, string name) => DateTime.TryParse(ReadText(parent, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : DateTime.MinValue;

    /// <summary>
    /// The offset written in the text is kept in the result. Failure gives DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset ReadDateTimeOffset(XmlNode parent, string name) => DateTimeOffset.TryParse(ReadText(parent, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : DateTimeOffset.MinValue;

    /// <summary>
    /// Returns null when the element is absent. Otherwise it returns a new model that holds only
    /// the element's OuterXml in XmlBloco.
    /// </summary>
    private static T? RawModel<T>(XmlNode parent, string name) where T : BlocoDps, new()
    {
        var node = FindDirectChild(parent, name);
        if (node == null) return null;
        return new T { XmlBloco = node.OuterXml };
    }
}
