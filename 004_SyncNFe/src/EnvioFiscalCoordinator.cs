/*
 * Keeps one canonical send attempt per invoice, environment and model by pairing a locally signed
 * XML with an attempt record obtained through the adapter, and loads that pairing back for
 * transmission or recovery. Preparar holds a named mutex keyed on CNPJ, invoice ID, environment
 * and model. Under that mutex it either reloads the active attempt's XML, or generates, validates,
 * saves and registers a new one, switching to the attempt the service returns when that differs
 * from the candidate. Every load path checks the attempt's metadata against the adapter and the
 * XML's signature, XSD, key and ide fields before returning a context. The recovery entry points
 * attach an authorised key or protocol evidence to an existing attempt instead of registering one,
 * and ConfirmarTransmissao marks a prepared attempt as transmitted.
 */
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using SyriVia.Services.Fiscal;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SyncNFe;

/// <summary>
/// Coordena a tentativa ativa única por nota/ambiente. O WebService permanece
/// autoridade de DB e o emissor apenas valida/reutiliza/transmite esse contexto.
/// </summary>
internal sealed class EnvioFiscalCoordinator
{
    /// <summary>
    /// Age limit used by TentativaExpirada, measured from the attempt's most recent date. An
    /// attempt last touched 25 hours ago counts as expired.
    /// </summary>
    private static readonly TimeSpan ValidadeTentativa = TimeSpan.FromHours(24);
    private readonly string _applicationPath;
    /// <summary>
    /// One signature validator per coordinator, shared by ValidarXmlCanonico and
    /// ValidarXmlEvidenciaProtocolo.
    /// </summary>
    private readonly AssinaturaXmlService _assinaturaXmlService = new();

    public EnvioFiscalCoordinator(string applicationPath)
    {
        // Resolved to an absolute path once here, so every folder derived later through
        // FiscalDataPaths starts from the same root, whatever the current directory is later.
        _applicationPath = Path.GetFullPath(applicationPath ?? throw new ArgumentNullException(nameof(applicationPath)));
    }

    /// <summary>
    /// Prepara a tentativa e serializa preparação/registro por nota+ambiente+modelo.
    /// </summary>
    public ContextoEnvioFiscal Preparar(
        IEnvioFiscalAdapter adapter,
        string novoNumeroLote,
        Func<XmlDocument, string, XmlDocument>? validarEnvelopeAntesDoRegistro = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        if (string.IsNullOrWhiteSpace(novoNumeroLote))
        {
            throw new ArgumentException("Número do lote não informado.", nameof(novoNumeroLote));
        }

        // The mutex name comes from CNPJ, invoice ID, environment and model, so only preparations
        // of the same note contend here. The series is not part of the name.
        using var mutex = CriarMutexDaNota(adapter);
        var adquirido = false;
        try
        {
            try
            {
                // Waits up to 30 seconds. When the wait times out the lock is not held, and the
                // method throws before reading or writing any attempt.
                adquirido = mutex.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException means this thread now owns the mutex after a previous
                // owner exited without releasing it. It is therefore counted as acquired, so the
                // finally block releases it.
                adquirido = true;
            }

            if (!adquirido)
            {
                throw new TentativaEnvioBloqueadaException(
                    $"Outra instância está preparando a mesma {adapter.Descricao}. Nenhuma transmissão à SEFAZ foi realizada.");
            }

            // The whole sequence of reading the active attempt, generating the XML and registering
            // it runs inside the lock. Without the lock, two processes could both see no active
            // attempt and each register a different XML for the same note.
            return PrepararProtegido(adapter, novoNumeroLote, validarEnvelopeAntesDoRegistro);
        }
        finally
        {
            if (adquirido)
            {
                // Released only when owned: calling ReleaseMutex on a mutex this thread does not
                // own throws ApplicationException.
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Carrega uma tentativa pela chave autorizada para recuperar receipt/protocolo.
    /// A busca local por chave só ocorre quando permitida explicitamente.
    /// </summary>
    public ContextoEnvioFiscal CarregarParaRecuperacao(
        IEnvioFiscalAdapter adapter,
        string chave,
        bool permitirBuscaLocalPorChave = false)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // Only the digits are kept, so a key written with an "NFe" prefix or with separators
        // reduces to its 44 digits before the length check.
        string chaveNormalizada = NormalizarChave(chave);
        if (chaveNormalizada.Length != 44)
        {
            throw new TentativaEnvioBloqueadaException("A chave recuperada da SEFAZ é inválida.");
        }

        // A match found by key becomes the anchor even when it is no longer active, because
        // recovery passes permitirTentativaInativaParaRecuperacao. A missing file or a bad XML on
        // this path is not marked as a manual error on the attempt.
        TentativaEnvioDto? tentativa = adapter.ConsultarPorChave(chaveNormalizada);
        if (tentativa != null)
        {
            return CarregarContextoCanonico(
                adapter,
                tentativa,
                reutilizado: true,
                tentativaExpirada: TentativaExpirada(tentativa),
                permitirTentativaInativaParaRecuperacao: true,
                marcarErroSeArquivoAusente: false,
                marcarErroSeXmlInvalido: false);
        }

        // Without explicit permission, a key that the service does not know stops here. No local
        // file is consulted.
        if (!permitirBuscaLocalPorChave)
        {
            throw new TentativaEnvioBloqueadaException(
                $"Não foi localizada a tentativa canônica da chave {chaveNormalizada}. " +
                "Nenhuma finalização foi realizada.");
        }

        // Nesse caminho não existe registro remoto ainda. O XML local só pode
        // ser anexado a uma tentativa canônica — nunca cria autoridade própria.
        return CarregarParaRecuperacaoPorChaveLocal(adapter, chaveNormalizada);
    }

    /// <summary>
    /// Finds the signed file under the model folder by CNPJ, invoice ID and key, with no known
    /// relative paths supplied. It then anchors that file to whatever attempt is currently active,
    /// after checking that attempt's metadata.
    /// </summary>
    private ContextoEnvioFiscal CarregarParaRecuperacaoPorChaveLocal(
        IEnvioFiscalAdapter adapter,
        string chaveNormalizada)
    {
        if (!FiscalXmlLocator.TryLocalizar(
                FiscalDataPaths.ModelRoot(_applicationPath, adapter.Modelo),
                adapter.Modelo,
                adapter.Cnpj,
                adapter.NotaFiscalID,
                chaveNormalizada,
                Array.Empty<string>(),
                FiscalXmlLocator.LimiteBuscaLocal,
                out string caminhoLocal,
                null))
        {
            throw new TentativaEnvioBloqueadaException(
                $"Não foi localizada a tentativa canônica da chave {chaveNormalizada} nem o XML assinado local correspondente. " +
                "Nenhuma finalização foi realizada.");
        }

        // The active attempt only anchors the recovery. Its own key and DigestValue are not
        // compared with the file found on disk.
        TentativaEnvioDto? tentativaAtiva = adapter.ConsultarAtiva();
        if (tentativaAtiva == null || tentativaAtiva.ID <= 0)
        {
            throw new TentativaEnvioBloqueadaException(
                $"Nenhuma tentativa canônica pôde ancorar a recuperação local da chave {chaveNormalizada}.");
        }

        ValidarMetadados(adapter, tentativaAtiva);
        // This path validates the file against the recovered key, not the attempt's key.
        var xmlAssinado = new XmlDocument { PreserveWhitespace = false };
        xmlAssinado.Load(caminhoLocal);
        // The digest passed in is read from the same document being validated. This step therefore
        // confirms that a DigestValue exists, and leaves key and ide fields as the real checks.
        ValidarXmlEvidenciaProtocolo(adapter, xmlAssinado, chaveNormalizada, ObterDigestValue(xmlAssinado));
        return new ContextoEnvioFiscal
        {
            Tentativa = tentativaAtiva,
            XmlAssinado = xmlAssinado,
            CaminhoXml = caminhoLocal,
            Reutilizado = true,
            TentativaJaTransmitida = StatusEh(tentativaAtiva, "Transmitida"),
            TentativaExpirada = TentativaExpirada(tentativaAtiva)
        };
    }

    /// <summary>
    /// Localiza evidência fiscal por protocolo somente dentro da área fiscal da nota.
    /// </summary>
    public RecuperacaoProtocoloResultadoDto ConsultarEvidenciasLocaisPorProtocolo(
        IEnvioFiscalAdapter adapter,
        string numeroProtocolo,
        IEnumerable<string> lotesConhecidos)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // Only models 55 and 62 are searched. Any other model gets an empty result object and no
        // file is inspected.
        if (adapter.Modelo is not 55 and not 62)
        {
            return new RecuperacaoProtocoloResultadoDto();
        }

        var resultado = FiscalProtocolEvidenceLocator.Search(new FiscalProtocolEvidenceSearchRequest
        {
            RootPath = FiscalDataPaths.ModelRoot(_applicationPath, adapter.Modelo),
            Cnpj = adapter.Cnpj,
            NotaFiscalID = adapter.NotaFiscalID,
            Model = adapter.Modelo,
            Environment = adapter.TipoAmbiente,
            Series = adapter.Serie,
            Number = adapter.NumeroNF,
            ProtocolNumber = numeroProtocolo,
            KnownLots = lotesConhecidos ?? Array.Empty<string>()
        });

        // Maps the locator's result one to one into the DTO. The lists are copied with ToList, so
        // later changes in the search result do not reach the caller.
        return new RecuperacaoProtocoloResultadoDto
        {
            LimiteAtingido = resultado.LimitReached,
            BloqueioSeguranca = resultado.HasSecurityViolation,
            ArquivosInspecionados = resultado.InspectedFiles,
            ChavesConflitantes = resultado.ConflictingKeys.ToList(),
            MotivosBloqueioSeguranca = resultado.SecurityViolationReasons.ToList(),
            Candidatos = resultado.Candidates.Select(candidato => new RecuperacaoProtocoloCandidatoDto
            {
                Chave = candidato.Key,
                XmlAssinado = candidato.SignedXml,
                DigestValue = candidato.DigestValue,
                NumeroLote = candidato.LotNumber,
                OrigemRelativa = candidato.AbsoluteXmlPath,
                ProtocoloOrigemRelativa = candidato.RelativeProtocolPath
            }).ToList()
        };
    }

    /// <summary>
    /// Reancora uma evidência local/servidor somente depois que o protocolo já foi pesquisado.
    /// O XML é revalidado (assinatura, XSD, chave e DigestValue) antes de finalizar.
    /// </summary>
    public ContextoEnvioFiscal CarregarParaRecuperacaoPorProtocolo(
        IEnvioFiscalAdapter adapter,
        RecuperacaoProtocoloCandidatoDto candidato,
        OrigemEvidenciaProtocolo origem)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(candidato);
        string chave = NormalizarChave(candidato.Chave);
        // Rejects evidence before any adapter call when the model is unsupported, the key does not
        // have 44 digits, or no signed XML text was supplied.
        if (adapter.Modelo is not 55 and not 62 ||
            chave.Length != 44 ||
            string.IsNullOrWhiteSpace(candidato.XmlAssinado))
        {
            throw new TentativaEnvioBloqueadaException("A evidência por protocolo é inválida.");
        }

        // The anchor is chosen in order: the attempt found by this key, then a historical attempt
        // whose normalized key matches, then the currently active attempt. An attempt with ID 0 or
        // less is rejected.
        TentativaEnvioDto? tentativa = adapter.ConsultarPorChave(chave);
        IReadOnlyList<TentativaEnvioDto> historicas = adapter.ConsultarHistoricas();
        tentativa ??= historicas.FirstOrDefault(item => NormalizarChave(item?.Chave) == chave);
        tentativa ??= adapter.ConsultarAtiva();
        if (tentativa == null || tentativa.ID <= 0)
        {
            throw new TentativaEnvioBloqueadaException("Nenhuma tentativa canônica pôde ancorar a recuperação por protocolo.");
        }

        // Inactive attempts are accepted here, because a historical match is by definition no
        // longer the active one.
        ValidarMetadados(adapter, tentativa, permitirTentativaInativaParaRecuperacao: true);
        // XmlResolver is null, so no external DTDs or entities are fetched while the supplied text
        // is parsed. Whitespace is kept as it appears in the candidate text.
        var xmlAssinado = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        xmlAssinado.LoadXml(candidato.XmlAssinado);
        // Unlike the local-key path, this one compares the document's DigestValue with the digest
        // reported by the search. A candidate with no digest therefore fails.
        ValidarXmlEvidenciaProtocolo(adapter, xmlAssinado, chave, candidato.DigestValue);

        return new ContextoEnvioFiscal
        {
            Tentativa = tentativa,
            XmlAssinado = xmlAssinado,
            CaminhoXml = candidato.OrigemRelativa ?? string.Empty,
            EvidenciaProtocoloFonte = origem == OrigemEvidenciaProtocolo.Local ? "Emissor local" : "Servidor",
            EvidenciaProtocoloOrigem = candidato.ProtocoloOrigemRelativa ?? string.Empty,
            EvidenciaProtocoloChave = chave,
            EvidenciaProtocoloLote = candidato.NumeroLote ?? string.Empty,
            EvidenciaProtocoloTentativaEnvioID = candidato.TentativaEnvioID,
            Reutilizado = true,
            TentativaJaTransmitida = StatusEh(tentativa, "Transmitida"),
            TentativaExpirada = TentativaExpirada(tentativa)
        };
    }

    /// <summary>
    /// Runs only while Preparar holds the note mutex. It returns the reused active attempt, the
    /// newly registered candidate, or the canonical attempt the service chose instead of the
    /// candidate.
    /// </summary>
    private ContextoEnvioFiscal PrepararProtegido(
        IEnvioFiscalAdapter adapter,
        string novoNumeroLote,
        Func<XmlDocument, string, XmlDocument>? validarEnvelopeAntesDoRegistro)
    {
        TentativaEnvioDto? tentativaAtiva = adapter.ConsultarAtiva();
        // Computed before loading so the flag is reported even though an expired active attempt is
        // still reused.
        bool tentativaExpirada = tentativaAtiva != null && TentativaExpirada(tentativaAtiva);

        // Quando existe tentativa ativa, ela é reutilizada antes de qualquer geração
        // ou assinatura de um novo XML.
        if (tentativaAtiva != null)
        {
            // The reuse path marks the attempt with a manual error when its XML is missing from
            // this machine or fails validation. This differs from the collision path below.
            ContextoEnvioFiscal contextoServidor = CarregarContextoCanonico(
                adapter,
                tentativaAtiva,
                reutilizado: true,
                tentativaExpirada: tentativaExpirada,
                permitirTentativaInativaParaRecuperacao: false,
                marcarErroSeArquivoAusente: true,
                marcarErroSeXmlInvalido: true);
            // The envelope check runs against the reused XML and the attempt's own lot number. The
            // new lot number is used only when a new attempt is registered.
            ValidarEnvelopeDeTentativaExistente(adapter, contextoServidor, validarEnvelopeAntesDoRegistro);
            return contextoServidor;
        }

        XmlDocument? xmlAssinado;
        try
        {
            xmlAssinado = adapter.GerarXmlAssinado();
        }
        catch (XmlFiscalLocalInvalidoException)
        {
            // Already the local-invalid type, so it passes through unchanged. Any other failure
            // from generation is wrapped below, so callers deal with a single exception type.
            throw;
        }
        catch (Exception ex)
        {
            throw new XmlFiscalLocalInvalidoException(
                $"Não foi possível gerar e validar o XML assinado da {adapter.Descricao}: {ex.Message}",
                ex);
        }

        if (xmlAssinado?.DocumentElement == null)
        {
            throw new InvalidOperationException($"O XML assinado da {adapter.Descricao} não foi gerado.");
        }

        // The key is taken from the adapter after generation, not read from the XML.
        // ValidarXmlCanonico with a null attempt then checks that the XML's Id matches it.
        string chaveGerada = NormalizarChave(adapter.ChaveAtual);
        if (chaveGerada.Length != 44)
        {
            throw new InvalidOperationException($"A chave gerada para {adapter.Descricao} é inválida.");
        }

        try
        {
            // Sem tentativa ativa, o XML precisa passar por XSD e assinatura antes de virar
            // prova fiscal persistida. Falhas ficam locais porque o servidor ainda não o conhece.
            ValidarXmlCanonico(adapter, xmlAssinado, null);
        }
        catch (Exception ex)
        {
            throw new XmlFiscalLocalInvalidoException(
                $"O XML assinado gerado para {adapter.Descricao} é inválido: {ex.Message}",
                ex);
        }

        // Antes do registro, valida o envelope transmissível derivado do XML assinado.
        var xmlEnvelopeValidado = ValidarEnvelopeAntesDoRegistro(
            validarEnvelopeAntesDoRegistro,
            xmlAssinado,
            novoNumeroLote);
        // For example, with prefix "NFe" the file is <TentativasRoot>/<14-digit
        // CNPJ>/<NotaFiscalID>/NFe_<44-digit key>.xml. The same relative path is sent to
        // Registrar.
        string nomeArquivo = $"{adapter.PrefixoArquivo}_{chaveGerada}.xml";
        string caminhoRelativo = Path.Combine(NormalizarCnpj(adapter.Cnpj), adapter.NotaFiscalID.ToString(), nomeArquivo);
        string caminhoCandidato = ObterCaminhoEmTentativas(adapter, caminhoRelativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminhoCandidato)!);
        // The candidate is written to disk before Registrar is called. If registration then
        // returns a different attempt, PrepararCaminhoAposColisao decides what happens to this
        // file.
        Utils.SaveXmlDocument(xmlAssinado, caminhoCandidato);

        TentativaEnvioDto tentativaRegistrada = adapter.Registrar(
            novoNumeroLote,
            xmlAssinado,
            nomeArquivo,
            caminhoRelativo)
            ?? throw new InvalidOperationException($"O WebService não devolveu a tentativa canônica da {adapter.Descricao}.");

        // A null result is already turned into an exception by the coalesce above. An ID of 0 or
        // less is rejected separately.
        if (tentativaRegistrada.ID <= 0)
        {
            throw new InvalidOperationException($"O WebService devolveu uma tentativa canônica sem ID para {adapter.Descricao}.");
        }

        ValidarMetadados(adapter, tentativaRegistrada);
        // The service adopted this candidate only when the key, the DigestValue and the trimmed
        // lot number all match what was just generated. Any mismatch means another attempt is
        // canonical.
        bool ehTentativaCandidata = ChavesIguais(tentativaRegistrada.Chave, chaveGerada)
            && string.Equals(tentativaRegistrada.DigestValue?.Trim(), ObterDigestValue(xmlAssinado), StringComparison.Ordinal)
            && string.Equals(tentativaRegistrada.NumeroLote?.Trim(), novoNumeroLote.Trim(), StringComparison.Ordinal);

        if (ehTentativaCandidata)
        {
            // Validated again against the registered attempt, so its DigestValue must now equal
            // the file's. The key is applied to the adapter only after this passes.
            ValidarXmlCanonico(adapter, xmlAssinado, tentativaRegistrada);
            adapter.AplicarChaveCanonica(tentativaRegistrada.Chave);

            return new ContextoEnvioFiscal
            {
                Tentativa = tentativaRegistrada,
                XmlAssinado = xmlAssinado,
                XmlEnvelopeValidado = xmlEnvelopeValidado,
                CaminhoXml = caminhoCandidato,
                Reutilizado = false,
                TentativaJaTransmitida = StatusEh(tentativaRegistrada, "Transmitida"),
                TentativaExpirada = TentativaExpirada(tentativaRegistrada)
            };
        }

        // O WebService pode rejeitar um XML recebido antes do registro, retornando a tentativa
        // ativa gerada por outra requisição. Nesse caso, nada da nova geração é transmitido.
        string? caminhoParaCarregarCanonico = PrepararCaminhoAposColisao(
            caminhoCandidato,
            xmlAssinado,
            tentativaRegistrada);

        // Marking of manual errors is off here, because the failure would concern an attempt
        // created by another request rather than by this one.
        ContextoEnvioFiscal contexto = CarregarContextoCanonico(
            adapter,
            tentativaRegistrada,
            reutilizado: true,
            tentativaExpirada: TentativaExpirada(tentativaRegistrada),
            permitirTentativaInativaParaRecuperacao: false,
            marcarErroSeArquivoAusente: false,
            marcarErroSeXmlInvalido: false,
            caminhoLocalIgnorado: caminhoParaCarregarCanonico);
        ValidarEnvelopeDeTentativaExistente(adapter, contexto, validarEnvelopeAntesDoRegistro);
        return contexto;
    }

    /// <summary>
    /// With no delegate nothing is checked and null is returned, which leaves XmlEnvelopeValidado
    /// empty in the context.
    /// </summary>
    private static XmlDocument? ValidarEnvelopeAntesDoRegistro(
        Func<XmlDocument, string, XmlDocument>? validarEnvelope,
        XmlDocument xmlAssinado,
        string numeroLote)
    {
        if (validarEnvelope == null)
        {
            return null;
        }

        XmlDocument? xmlEnvelope = validarEnvelope(xmlAssinado, numeroLote);
        if (xmlEnvelope?.DocumentElement == null)
        {
            // The message is passed twice, likely as both the text and the validation detail. The
            // returned document is attached to the exception, which may be null.
            throw new XmlFiscalLocalInvalidoException(
                "O envelope fiscal validado não foi gerado.",
                "O envelope fiscal validado não foi gerado.",
                xmlEnvelope);
        }

        return xmlEnvelope;
    }

    private static void ValidarEnvelopeDeTentativaExistente(
        IEnvioFiscalAdapter adapter,
        ContextoEnvioFiscal contexto,
        Func<XmlDocument, string, XmlDocument>? validarEnvelope)
    {
        if (validarEnvelope == null)
        {
            return;
        }

        try
        {
            // Rebuilds the envelope from the existing attempt's XML and stored lot, so a reused
            // attempt is checked the same way as a new one.
            contexto.XmlEnvelopeValidado = ValidarEnvelopeAntesDoRegistro(
                validarEnvelope,
                contexto.XmlAssinado,
                contexto.Tentativa.NumeroLote);
        }
        catch (XmlFiscalLocalInvalidoException ex)
        {
            // O erro é registrado na tentativa existente.
            try
            {
                // The validation detail is written to the existing attempt before rethrowing, so
                // the attempt records why it cannot be sent.
                adapter.MarcarErroManual(contexto.Tentativa.ID, ex.DetalheValidacao);
            }
            catch (Exception marcarEx)
            {
                // If marking fails, that failure is added to the original exception rather than
                // replacing it. The rethrow below keeps the validation error as the primary cause.
                ex.AdicionarFalhaSecundaria(
                    $"Não foi possível marcar a tentativa {contexto.Tentativa.ID} como erro manual: " +
                    marcarEx.GetBaseException().Message);
            }
            throw;
        }
    }

    public void ConfirmarTransmissao(IEnvioFiscalAdapter adapter, ContextoEnvioFiscal contexto)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(contexto);

        if (contexto.Tentativa == null || contexto.Tentativa.ID <= 0)
        {
            throw new InvalidOperationException("Não existe tentativa canônica para confirmar a transmissão.");
        }

        if (string.IsNullOrWhiteSpace(contexto.Tentativa.NumeroLote))
        {
            throw new InvalidOperationException("A tentativa canônica não possui número de lote.");
        }

        // Only "Gerada" and "Transmitida" may be confirmed, compared after trimming and ignoring
        // case. Confirming an already transmitted attempt again is allowed.
        if (!StatusEh(contexto.Tentativa, "Gerada") &&
            !StatusEh(contexto.Tentativa, "Transmitida"))
        {
            throw new InvalidOperationException(
                $"A tentativa canônica está no estado '{contexto.Tentativa.Status}' e não pode ser transmitida.");
        }

        // The remote mark happens first. The local DTO is updated only if that call does not
        // throw, so a failure leaves the context unchanged.
        adapter.MarcarTransmitida(contexto.Tentativa.ID, contexto.Tentativa.NumeroLote);
        contexto.Tentativa.Status = "Transmitida";
        // The first transmission date is kept if one already exists. DataUltimaTentativa is always
        // refreshed, which restarts the 24-hour window in TentativaExpirada.
        contexto.Tentativa.DataTransmissao ??= DateTime.Now;
        contexto.Tentativa.DataUltimaTentativa = DateTime.Now;
    }

    /// <summary>
    /// Recarrega o XML da tentativa canônica, valida DigestValue e anexa a chave ao
    /// emissor somente depois que a integridade foi confirmada.
    /// </summary>
    private ContextoEnvioFiscal CarregarContextoCanonico(
        IEnvioFiscalAdapter adapter,
        TentativaEnvioDto tentativa,
        bool reutilizado,
        bool tentativaExpirada = false,
        bool permitirTentativaInativaParaRecuperacao = false,
        bool marcarErroSeArquivoAusente = true,
        bool marcarErroSeXmlInvalido = true,
        string? caminhoLocalIgnorado = null)
    {
        // Metadata is checked before any file access, so an attempt for another note, environment
        // or model never leads to a read or a write.
        ValidarMetadados(adapter, tentativa, permitirTentativaInativaParaRecuperacao);
        string? caminhoXml = LocalizarXmlTentativa(adapter, tentativa, caminhoLocalIgnorado);
        if (string.IsNullOrWhiteSpace(caminhoXml))
        {
            // Sem cópia local, o XML assinado guardado no servidor é gravado na pasta de tentativas.
            string? xmlServidor = adapter.ObterXmlAssinado(tentativa);
            if (!string.IsNullOrWhiteSpace(xmlServidor))
            {
                var documentoServidor = new XmlDocument { PreserveWhitespace = false };
                documentoServidor.LoadXml(xmlServidor);
                string nomeArquivo = $"{adapter.PrefixoArquivo}_{NormalizarChave(tentativa.Chave)}.xml";
                string caminhoRelativo = Path.Combine(NormalizarCnpj(adapter.Cnpj), adapter.NotaFiscalID.ToString(), nomeArquivo);
                caminhoXml = ObterCaminhoEmTentativas(adapter, caminhoRelativo);
                Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml)!);
                Utils.SaveXmlDocument(documentoServidor, caminhoXml);
            }
        }

        if (string.IsNullOrWhiteSpace(caminhoXml))
        {
            // A missing file marks the attempt as a manual error only when the attempt's origin
            // matches this machine name, ignoring case, and the caller enabled marking. Absence on
            // a different machine leaves the attempt untouched.
            bool origemNestaMaquina = !string.IsNullOrWhiteSpace(tentativa.IdentificadorOrigem) &&
                string.Equals(tentativa.IdentificadorOrigem.Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            string maquinaOrigem = string.IsNullOrWhiteSpace(tentativa.IdentificadorOrigem)
                ? "não informada"
                : tentativa.IdentificadorOrigem.Trim();
            string mensagemAusente = $"XML assinado da tentativa {tentativa.ID} não foi localizado neste Emissor. Máquina de origem: {maquinaOrigem}.";
            if (origemNestaMaquina && marcarErroSeArquivoAusente)
            {
                adapter.MarcarErroManual(tentativa.ID, mensagemAusente);
            }
            throw new TentativaEnvioBloqueadaException(mensagemAusente + " Nenhuma transmissão à SEFAZ foi realizada.");
        }

        try
        {
            var xmlAssinado = new XmlDocument { PreserveWhitespace = false };
            xmlAssinado.Load(caminhoXml);
            // Checks signature, XSD, key against the attempt, DigestValue against the attempt, and
            // the ide fields. The canonical key is applied to the adapter only after all of these
            // pass.
            ValidarXmlCanonico(adapter, xmlAssinado, tentativa);
            adapter.AplicarChaveCanonica(tentativa.Chave);

            return new ContextoEnvioFiscal
            {
                Tentativa = tentativa,
                XmlAssinado = xmlAssinado,
                CaminhoXml = caminhoXml,
                Reutilizado = reutilizado,
                TentativaJaTransmitida = StatusEh(tentativa, "Transmitida"),
                TentativaExpirada = tentativaExpirada
            };
        }
        catch (TentativaEnvioBloqueadaException)
        {
            // Blocking exceptions pass through as they are, so they are not re-wrapped or marked
            // twice.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including an unreadable file, becomes a blocking exception. The
            // attempt is optionally marked with the same message.
            string mensagem = $"XML assinado da tentativa {tentativa.ID} está inválido ou adulterado: {ex.Message}";
            if (marcarErroSeXmlInvalido)
            {
                adapter.MarcarErroManual(tentativa.ID, mensagem);
            }
            throw new TentativaEnvioBloqueadaException(mensagem + " Nenhuma transmissão à SEFAZ foi realizada.");
        }
    }

    /// <summary>
    /// Trims and ignores case, so " transmitida " matches "Transmitida". A null attempt or a null
    /// status gives false.
    /// </summary>
    private static bool StatusEh(TentativaEnvioDto? tentativa, string status)
        => string.Equals(tentativa?.Status?.Trim(), status, StringComparison.OrdinalIgnoreCase);

    private void ValidarXmlCanonico(IEnvioFiscalAdapter adapter, XmlDocument document, TentativaEnvioDto? tentativa)
    {
        // The order is signature, XSD, key, DigestValue, then ide fields. The first failing check
        // throws and the later ones are not evaluated.
        if (!_assinaturaXmlService.ValidarAssinatura(document))
        {
            throw new InvalidOperationException("assinatura digital inválida");
        }

        string erroXsd = adapter.ValidarXsd(document);
        if (!string.IsNullOrWhiteSpace(erroXsd))
        {
            throw new InvalidOperationException("XML reprovado no XSD: " + erroXsd.Trim());
        }

        // Model 62 reads the key from infNFCom, and every other model reads it from infNFe.
        string chaveXml = ExtrairChave(document, adapter.Modelo == 62 ? "infNFCom" : "infNFe");
        // Without an attempt, the adapter's current key is the expected value.
        string chaveCanonica = NormalizarChave(tentativa?.Chave ?? adapter.ChaveAtual);
        if (!ChavesIguais(chaveXml, chaveCanonica))
        {
            throw new InvalidOperationException("chave do XML diferente da tentativa");
        }

        string digestValue = ObterDigestValue(document);
        if (string.IsNullOrWhiteSpace(digestValue))
        {
            throw new InvalidOperationException("DigestValue não encontrado no XML assinado");
        }

        // The digest comparison is exact and case-sensitive, after trimming only the attempt's
        // stored value.
        if (tentativa != null && !string.Equals(digestValue, tentativa.DigestValue?.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("DigestValue do XML diferente da tentativa canônica");
        }

        // Missing or non-numeric ide values read as 0, so they fail the comparison unless the
        // adapter's own value is also 0.
        int tpAmb = ObterInteiro(document, "tpAmb");
        int modelo = ObterInteiro(document, "mod");
        int serie = ObterInteiro(document, "serie");
        int nNF = ObterInteiro(document, "nNF");
        if (tpAmb != adapter.TipoAmbiente || modelo != adapter.Modelo || serie != adapter.Serie || nNF != adapter.NumeroNF)
        {
            throw new InvalidOperationException("ambiente, modelo, série ou número do XML não correspondem à nota consultada");
        }
    }

    private void ValidarXmlEvidenciaProtocolo(
        IEnvioFiscalAdapter adapter,
        XmlDocument document,
        string chaveEsperada,
        string? digestEsperado)
    {
        // Same sequence as ValidarXmlCanonico, but the key and digest are compared with the values
        // supplied by the caller rather than with an attempt.
        if (!_assinaturaXmlService.ValidarAssinatura(document))
        {
            throw new InvalidOperationException("assinatura digital inválida na evidência por protocolo");
        }

        string erroXsd = adapter.ValidarXsd(document);
        if (!string.IsNullOrWhiteSpace(erroXsd))
        {
            throw new InvalidOperationException("XML da evidência por protocolo reprovado no XSD: " + erroXsd.Trim());
        }

        if (!ChavesIguais(ExtrairChave(document, adapter.Modelo == 62 ? "infNFCom" : "infNFe"), chaveEsperada))
        {
            throw new InvalidOperationException("chave do XML diferente da evidência por protocolo");
        }

        string digest = ObterDigestValue(document);
        // A null or blank expected digest never matches, because the document's digest must be
        // non-empty and equal to it.
        if (string.IsNullOrWhiteSpace(digest) || !string.Equals(digest, digestEsperado?.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("DigestValue do XML diferente da evidência por protocolo");
        }

        int tpAmb = ObterInteiro(document, "tpAmb");
        int modelo = ObterInteiro(document, "mod");
        int serie = ObterInteiro(document, "serie");
        int nNF = ObterInteiro(document, "nNF");
        if (tpAmb != adapter.TipoAmbiente || modelo != adapter.Modelo || serie != adapter.Serie || nNF != adapter.NumeroNF)
        {
            throw new InvalidOperationException("ambiente, modelo, série ou número da evidência não correspondem à nota");
        }
    }

    private static void ValidarMetadados(
        IEnvioFiscalAdapter adapter,
        TentativaEnvioDto tentativa,
        bool permitirTentativaInativaParaRecuperacao = false)
    {
        // The null check also protects callers that reach this method with a value that may be
        // missing.
        if (tentativa == null || tentativa.ID <= 0)
        {
            throw new InvalidOperationException("Tentativa canônica inválida.");
        }

        // Inactive attempts pass only when the caller allows them for recovery. Every other path
        // requires Ativa.
        bool tentativaInativaPermitidaParaRecuperacao =
            permitirTentativaInativaParaRecuperacao && !tentativa.Ativa;
        if (!tentativa.Ativa && !tentativaInativaPermitidaParaRecuperacao)
        {
            throw new InvalidOperationException("O WebService devolveu uma tentativa canônica inativa.");
        }

        if (tentativa.NotaFiscalID != adapter.NotaFiscalID || tentativa.TipoAmbiente != adapter.TipoAmbiente)
        {
            throw new InvalidOperationException("Tentativa canônica pertence a outra nota ou ambiente.");
        }

        // A value of 0 in the attempt's model, series or number is treated as not informed and
        // skips that comparison. Note ID and environment are always compared.
        if (tentativa.Modelo != 0 && tentativa.Modelo != adapter.Modelo)
        {
            throw new InvalidOperationException("Tentativa canônica pertence a outro modelo fiscal.");
        }

        if (tentativa.Serie != 0 && tentativa.Serie != adapter.Serie)
        {
            throw new InvalidOperationException("Tentativa canônica pertence a outra série.");
        }

        if (tentativa.NumeroNF != 0 && tentativa.NumeroNF != adapter.NumeroNF)
        {
            throw new InvalidOperationException("Tentativa canônica pertence a outro número fiscal.");
        }

        // Key and lot are required in every case, because file names, transmission and envelope
        // building all depend on them.
        if (NormalizarChave(tentativa.Chave).Length != 44)
        {
            throw new InvalidOperationException("Tentativa canônica possui chave inválida.");
        }

        if (string.IsNullOrWhiteSpace(tentativa.NumeroLote))
        {
            throw new InvalidOperationException("Tentativa canônica não possui lote.");
        }
    }

    /// <summary>Localiza o XML apenas pela pasta isolada do modelo fiscal.</summary>
    private string? LocalizarXmlTentativa(
        IEnvioFiscalAdapter adapter,
        TentativaEnvioDto tentativa,
        string? caminhoLocalIgnorado = null)
    {
        // Searches only under this model's root, using the attempt's stored relative path as the
        // known location. When nothing is found it returns an empty string rather than null.
        return FiscalXmlLocator.TryLocalizar(
            FiscalDataPaths.ModelRoot(_applicationPath, adapter.Modelo),
            adapter.Modelo,
            adapter.Cnpj,
            adapter.NotaFiscalID,
            tentativa.Chave,
            new[] { tentativa.CaminhoXmlRelativo },
            FiscalXmlLocator.LimiteBuscaLocal,
            out var caminhoEncontrado,
            caminhoLocalIgnorado) ? caminhoEncontrado : string.Empty;
    }

    private static Mutex CriarMutexDaNota(IEnvioFiscalAdapter adapter)
    {
        // For example, NotaFiscalID 100, TipoAmbiente 2 and Modelo 55 give "<14 digits>|100|2|55".
        // The hash turns this into a fixed-length hexadecimal name.
        string chaveRecurso = string.Join("|",
            NormalizarCnpj(adapter.Cnpj),
            adapter.NotaFiscalID,
            adapter.TipoAmbiente,
            adapter.Modelo);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chaveRecurso)));
        // The Local\ prefix keeps the name in the session namespace on Windows, so the mutex
        // serializes processes within one session only.
        return new Mutex(false, @"Local\SyncNFe_EnvioFiscal_" + hash);
    }

    private static string? PrepararCaminhoAposColisao(
        string caminhoCandidato,
        XmlDocument candidato,
        TentativaEnvioDto canonica)
    {
        string caminhoCompleto = Path.GetFullPath(caminhoCandidato);
        try
        {
            // If the file is missing, the full path is still returned so the loader skips that
            // location.
            if (!File.Exists(caminhoCompleto))
            {
                return caminhoCompleto;
            }

            var existente = new XmlDocument { PreserveWhitespace = false };
            existente.Load(caminhoCompleto);
            string digestExistente = ObterDigestValue(existente);
            string digestCanonico = canonica?.DigestValue?.Trim() ?? string.Empty;

            // A blank canonical digest never counts as a match, so an empty value cannot make an
            // unrelated file look canonical.
            if (!string.IsNullOrWhiteSpace(digestCanonico) &&
                string.Equals(digestExistente, digestCanonico, StringComparison.Ordinal))
            {
                // O próprio arquivo gerado é o XML canônico; não há nada a remover.
                return null;
            }

            string digestCandidato = ObterDigestValue(candidato);
            // Both digests come from parsed XML. A candidate file that can no longer be read
            // throws, and that is swallowed below.
            if (string.Equals(digestExistente, digestCandidato, StringComparison.Ordinal))
            {
                // Remove apenas a duplicidade já provada idêntica ao candidato descartado.
                File.Delete(caminhoCompleto);
            }
            // Se o arquivo existente divergir do canônico, não é removido; o caminho é
            // devolvido para ser ignorado no carregamento canônico.
        }
        catch
        {
            // Falha de limpeza/leitura do arquivo anterior não bloqueia a transmissão canônica.
            // Procurar um caminho alternativo criaria uma segunda identidade local fora do WebService.
        }

        return caminhoCompleto;
    }

    /// <summary>
    /// Builds a path under this model's attempts folder from a relative path.
    /// </summary>
    private string ObterCaminhoEmTentativas(IEnvioFiscalAdapter adapter, string caminhoRelativo)
    {
        string pastaTentativas = FiscalDataPaths.TentativasRoot(_applicationPath, adapter.Modelo);
        // Leading separators are removed so Path.Combine does not treat the value as rooted and
        // discard the attempts folder.
        string caminhoSemPrefixo = (caminhoRelativo ?? string.Empty)
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (caminhoSemPrefixo.StartsWith($"tentativas{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
            caminhoSemPrefixo.StartsWith($"tentativas{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        {
            // A leading "tentativas" segment is removed, so "tentativas\x\y.xml" and "x\y.xml"
            // resolve to the same file instead of a nested tentativas folder.
            caminhoSemPrefixo = caminhoSemPrefixo["tentativas".Length..]
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        string caminhoCompleto = Path.GetFullPath(Path.Combine(pastaTentativas, caminhoSemPrefixo));
        // The trailing separator makes a sibling folder such as "tentativas2" fail the prefix
        // test. A value like "..\outra\a.xml" resolves outside the root and throws.
        string raizPermitida = Path.GetFullPath(pastaTentativas).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!caminhoCompleto.StartsWith(raizPermitida, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Caminho da tentativa fora da pasta local permitida.");
        }

        return caminhoCompleto;
    }

    private static bool TentativaExpirada(TentativaEnvioDto tentativa)
    {
        // The reference date is DataUltimaTentativa, then DataTransmissao, then DataCriacao. A
        // reference equal to DateTime.MinValue never counts as expired.
        DateTime referencia = tentativa.DataUltimaTentativa ?? tentativa.DataTransmissao ?? tentativa.DataCriacao;
        return referencia != DateTime.MinValue && DateTime.Now - referencia > ValidadeTentativa;
    }

    private static string ExtrairChave(XmlDocument document, string nomeInf)
    {
        // A chave autorizada pelo leiaute fica no atributo Id de infNFe/infNFCom.
        var inf = document.SelectSingleNode("//*[local-name()='" + nomeInf + "']") as XmlElement;
        // When no element is found, or it has no Id attribute, the result is an empty string.
        // ChavesIguais then rejects it because it is not 44 digits long.
        return NormalizarChave(inf?.GetAttribute("Id") ?? string.Empty);
    }

    private static int ObterInteiro(XmlDocument document, string localName)
    {
        // Only children of an ide element are read, whatever their namespace. Text that is missing
        // or does not parse as an integer yields 0.
        return int.TryParse(document.SelectSingleNode("//*[local-name()='ide']/*[local-name()='" + localName + "']")?.InnerText, out int valor)
            ? valor
            : 0;
    }

    /// <summary>
    /// Takes the first DigestValue in document order, trimmed. It returns an empty string when the
    /// document is null or has no DigestValue.
    /// </summary>
    internal static string ObterDigestValue(XmlDocument document)
        => document?.SelectSingleNode("//*[local-name()='DigestValue']")?.InnerText?.Trim() ?? string.Empty;

    /// <summary>
    /// Regra obrigatória para qualquer documento derivado: um payload reprovado no XSD
    /// nunca é registrado como tentativa.
    /// </summary>
    internal static void GarantirXsdValido(
        string descricao,
        XmlDocument document,
        Func<XmlDocument, string> validar)
    {
        if (string.IsNullOrWhiteSpace(descricao))
        {
            throw new ArgumentException("Descrição do documento fiscal não informada.", nameof(descricao));
        }

        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(validar);
        string erroXsd = validar(document);
        if (string.IsNullOrWhiteSpace(erroXsd))
        {
            return;
        }

        erroXsd = erroXsd.Trim();
        throw new XmlFiscalLocalInvalidoException(
            $"XML da {descricao} reprovado no XSD antes do registro da tentativa: {erroXsd}",
            erroXsd,
            document);
    }

    /// <summary>
    /// Drops every character that is not a digit. Null and empty input both give an empty string.
    /// </summary>
    internal static string NormalizarChave(string? chave)
        => new((chave ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Two empty or short keys are never equal, because both sides must have exactly 44 digits
    /// after normalization.
    /// </summary>
    private static bool ChavesIguais(string? primeira, string? segunda)
    {
        string a = NormalizarChave(primeira);
        string b = NormalizarChave(segunda);
        return a.Length == 44 && string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts punctuated input such as "xx.xxx.xxx/xxxx-xx", reducing it to 14 digits. Any other
    /// digit count throws, which blocks both the mutex name and the attempt paths.
    /// </summary>
    private static string NormalizarCnpj(string? cnpj)
    {
        string valor = new((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        if (valor.Length != 14)
        {
            throw new InvalidOperationException("CNPJ inválido para armazenar a tentativa local.");
        }
        return valor;
    }
}
