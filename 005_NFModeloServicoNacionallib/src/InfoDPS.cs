/*
 * Builds the DPS.InfoDPS declaration model from an NfseDocument. GetInfoDPS sets the
 * identification fields directly and hands the service, values, recipient and IBS/CBS groups to
 * static helpers. Throughout, Optional takes a block's verbatim XML from source.OptionalBlocks and
 * attaches it to a typed object in XmlBloco, alongside the mapped fields. Repeated XML blocks
 * (order items, deduction documents, NFS-e references) become lists numbered by position from one.
 * Reimbursement documents go to the deduction list when Environment is 2 and to the IBS/CBS group
 * when Environment is 1.
 */
using System.Net.Mail;
using NFModeloServicoNacional_lib.DPS;
using NFModeloServicoNacional_lib.DPS.IBSCBS;
using SyriVia.Models.Funcoes;

namespace NFModeloServicoNacional_lib
{
    /// <summary>
    /// Holds no state, so the same instance can build any number of declarations; the result type
    /// is written as DPS.InfoDPS because this class has the same name.
    /// </summary>
    public sealed class InfoDPS
    {
        /// <summary>
        /// A null source throws ArgumentNullException. A missing IdDps becomes an empty string, a
        /// missing Number becomes 0, and FinalidadeNFSe is 0 when there is no IbsCbs group.
        /// Substituicao and Intermediario stay null unless their raw block exists. Prestador always
        /// gets a mapped object. Tomador stays null only when CreateTomador returns null and there
        /// is no "toma" block.
        /// </summary>
        public DPS.InfoDPS GetInfoDPS(NfseDocument source)
        {
            ArgumentNullException.ThrowIfNull(source);

            return new DPS.InfoDPS
            {
                Identificacao = new DPS.Identificacao
                {
                    IdDPS = source.IdDps ?? string.Empty,
                    Ambiente = source.Environment,
                    DataEmissao = source.IssuedAt,
                    Serie = source.Series,
                    Numero = source.Number ?? 0,
                    Competencia = source.Competence,
                    TipoEmitente = source.IssuerType,
                    FinalidadeNFSe = source.IbsCbs?.FinalidadeNFSe ?? 0,
                    CodigoMunicipioEmissao = source.IssuingCityCode
                },
                Substituicao = Optional<DPS.Substituicao>(source, "subst"),
                Prestador = Optional<DPS.Prestador>(source, "prest", new DPS.Prestador
                {
                    Documento = source.IssuerDocument,
                    TipoDocumento = source.IssuerDocumentType,
                    InscricaoMunicipal = source.IssuerMunicipalRegistration,
                    RegimeTributario = source.IssuerTaxRegime,
                    OpcaoSimplesNacional = source.SimpleNationalOption,
                    RegimeApuracaoTributosSN = source.SimpleNationalTaxRegime
                }),
                Tomador = Optional<DPS.Tomador>(source, "toma", CreateTomador(source)),
                Intermediario = Optional<DPS.Intermediario>(source, "interm"),
                Servico = CreateServico(source),
                Valores = CreateValores(source),
                IBSCBS = CreateIbsCbs(source)
            };
        }

        private static DPS.Servico CreateServico(NfseDocument source)
        {
            // A "serv" block, when present, is attached to the mapped object rather than replacing
            // it, so the mapped fields survive.
            DPS.Servico servico = Optional<DPS.Servico>(source, "serv", new DPS.Servico
            {
                CodigoMunicipioPrestacao = source.ServiceCityCode,
                CodigoPaisPrestacao = source.ServiceCountryCode,
                CodigoTributacaoNacional = source.NationalTaxCode,
                CodigoTributacaoMunicipal = source.MunicipalTaxCode,
                Descricao = source.ServiceDescription,
                CodigoNBS = source.NbsCode,
                CodigoInternoContribuinte = source.ServiceInternalCode,
                ModoPrestacao = source.ServiceMode,
                VinculoPrestacao = source.ServiceLink
            });
            // The foreign-trade group is kept only as a raw XML string and is null when the block
            // is absent.
            servico.ComercioExteriorXml = Raw(source, "comExt");
            // With no block, the source object is used unchanged and may be null. With a block but
            // a null source object, a new empty instance carries only the XML.
            servico.Obra = Optional<Obra>(source, "obra", source.Work);
            servico.AtividadeEvento = Optional<AtividadeEvento>(source, "atvEvento", source.ActivityEvent);
            servico.InformacoesComplementares = Optional<InformacoesComplementares>(source, "infoCompl", source.ComplementaryInformation);

            // Each xItemPed element becomes one item numbered by position, with its text as the
            // description: three elements give Ordem 1, 2 and 3. This replaces any ItensPedido
            // already present on the complementary information.
            if (source.RepeatedBlocks.TryGetValue("xItemPed", out IReadOnlyList<System.Xml.Linq.XElement>? itens) && itens.Count > 0)
            {
                servico.InformacoesComplementares ??= new InformacoesComplementares();
                servico.InformacoesComplementares.ItensPedido = itens
                    .Select((item, index) => new ItemPedido
                    {
                        Ordem = index + 1,
                        Descricao = item.Value
                    })
                    .ToList();
            }

            return servico;
        }

        private static DPS.Valores CreateValores(NfseDocument source)
        {
            // IssTaxation is a string. A value such as "2" gives 2, while null, blank or
            // non-numeric text falls back to 1.
            DPS.Valores valores = Optional<DPS.Valores>(source, "valores", new DPS.Valores
            {
                ValorRecebido = source.ReceivedValue,
                ValorServico = source.ServiceValue,
                DescontoIncondicionado = source.UnconditionalDiscount,
                DescontoCondicionado = source.ConditionalDiscount,
                TributacaoISSQN = int.TryParse(source.IssTaxation, out int tributacaoIss) ? tributacaoIss : 1,
                PaisResultado = source.IssResultCountry,
                TipoImunidade = source.IssImmunityType,
                SuspensaoExigibilidade = source.IssSuspensionType,
                NumeroProcesso = source.IssProcessNumber,
                BeneficioMunicipal = source.IssBenefitNumber,
                AliquotaISSQN = source.IssRate,
                TipoRetencaoISSQN = source.IssRetentionType,
                CSTPISCOFINS = source.PisCofinsCst,
                TipoRetencaoPISCOFINS = source.PisCofinsRetentionType,
                BasePISCOFINS = source.PisCofinsBase,
                AliquotaPIS = source.PisRate,
                AliquotaCOFINS = source.CofinsRate,
                ValorPIS = source.PisValue,
                ValorCOFINS = source.CofinsValue,
                RetencaoIR = source.IrRetention,
                RetencaoCSLL = source.CsllRetention,
                RetencaoCP = source.CpRetention,
                IndicadorTotalTributos = source.TotalTaxesIndicator,
                TotalTributosFederais = source.FederalTaxesTotal,
                TotalTributosEstaduais = source.StateTaxesTotal,
                TotalTributosMunicipais = source.MunicipalTaxesTotal,
                PercentualTotalTributosFederais = source.FederalTaxesPercentage,
                PercentualTotalTributosEstaduais = source.StateTaxesPercentage,
                PercentualTotalTributosMunicipais = source.MunicipalTaxesPercentage,
                PercentualTotalTributosSimplesNacional = source.SimpleNationalTotalTaxPercentage
            });

            valores.DeducaoReducao = Optional<DeducaoReducao>(source, "vAjusteBC", source.DeductionReduction);
            // Deduction documents and, only in environment 2, the converted reimbursement
            // documents are merged and sorted by Ordem. For example, deductions with Ordem 1 and 3
            // plus a reimbursement with Ordem 2 come out as 1, 2, 3. This replaces any Documentos
            // already on DeducaoReducao.
            if (source.DeductionDocuments.Count > 0 ||
                (source.Environment == 2 && source.ReimbursementDocuments.Count > 0))
            {
                valores.DeducaoReducao ??= new DeducaoReducao();
                valores.DeducaoReducao.Documentos = source.DeductionDocuments
                    .Concat(source.Environment == 2
                        ? source.ReimbursementDocuments.Select(ConvertReimbursementDocument)
                        : Array.Empty<DPS.DocumentoDeducaoReducao>())
                    .OrderBy(document => document.Ordem)
                    .ToList();
            }
            // Raw docDedRed blocks are appended after the documents already present. ToList runs
            // before AddRange, so Count stays fixed during numbering: with two existing documents,
            // three blocks get Ordem 3, 4 and 5.
            if (source.RepeatedBlocks.TryGetValue("docDedRed", out IReadOnlyList<System.Xml.Linq.XElement>? documentos) && documentos.Count > 0)
            {
                valores.DeducaoReducao ??= new DeducaoReducao();
                valores.DeducaoReducao.Documentos.AddRange(documentos
                    .Select((document, index) => new DPS.DocumentoDeducaoReducao
                    {
                        Ordem = valores.DeducaoReducao.Documentos.Count + index + 1,
                        XmlBloco = document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)
                    })
                    .ToList());
            }

            return valores;
        }

        /// <summary>
        /// Returns null when none of the four IBS/CBS inputs is present.
        /// </summary>
        private static DPS.IBSCBS.IBSCBS? CreateIbsCbs(NfseDocument source)
        {
            // The general group counts as present through either its raw block or a mapped
            // source.IbsCbs.
            bool hasGeneralGroup = source.OptionalBlocks.ContainsKey("IBSCBS") || source.IbsCbs is not null;
            bool hasNfseReferences = source.RepeatedBlocks.TryGetValue("refNFSe", out IReadOnlyList<System.Xml.Linq.XElement>? references) &&
                                     references.Count > 0;
            bool hasRecipient = source.OptionalBlocks.ContainsKey("IBSCBS_dest");
            bool hasProperty = source.OptionalBlocks.ContainsKey("IBSCBS_imovel");
            // In environment 1, reimbursements can only be declared inside the IBS/CBS group.
            // Without that group the call fails instead of dropping them.
            if (source.Environment == 1 && source.ReimbursementDocuments.Count > 0 && !hasGeneralGroup)
            {
                throw new InvalidOperationException(
                    "Informe o grupo IBS/CBS para declarar reembolsos no leiaute de produção.");
            }
            if (!hasGeneralGroup && !hasNfseReferences && !hasRecipient && !hasProperty)
            {
                return null;
            }

            // The type argument is inferred from the fallback. If neither a block nor
            // source.IbsCbs exists, an empty group is built here so that references, recipient or
            // property can be attached.
            IBSCBS ibsCbs = Optional(source, "IBSCBS", source.IbsCbs ?? new IBSCBS());
            ibsCbs.Destinatario = Optional<DPS.IBSCBS.Destinatario>(source, "IBSCBS_dest", ibsCbs.Destinatario);
            ibsCbs.Imovel = Optional<DPS.IBSCBS.Imovel>(source, "IBSCBS_imovel", ibsCbs.Imovel);
            // Environment 1 places reimbursement documents here sorted by Ordem, whereas
            // CreateValores routes them into deductions in environment 2.
            if (source.Environment == 1 && source.ReimbursementDocuments.Count > 0)
            {
                ibsCbs.DocumentosReembolso = source.ReimbursementDocuments
                    .OrderBy(document => document.Ordem)
                    .ToList();
            }
            // Reuses the out variable. A present but empty refNFSe list still sets ReferenciasNFSe
            // to an empty list. Each element's text becomes ChaveNFSe, with Ordem given by
            // position.
            if (source.RepeatedBlocks.TryGetValue("refNFSe", out references))
            {
                ibsCbs.ReferenciasNFSe = references
                    .Select((reference, index) => new ReferenciaNFSe
                    {
                        Ordem = index + 1,
                        ChaveNFSe = reference.Value
                    })
                    .ToList();
            }

            return ibsCbs;
        }

        /// <summary>
        /// Reimbursement types 1 to 4 map to deduction types 101 to 104, and any other value maps
        /// to 199. ValorDocumento falls back to the reimbursement value. Key type 1 fills
        /// ChaveNFSe, 2 fills ChaveNFe, and any other value leaves both null. The other-deduction
        /// description prefers the reimbursement type description over the document description.
        /// </summary>
        private static DocumentoDeducaoReducao ConvertReimbursementDocument(DocumentoReembolso document) => new()
        {
            Ordem = document.Ordem,
            TipoDocumento = document.TipoDocumento,
            TipoDeducaoReducao = document.TipoReembolsoRepasseRessarcimento switch
            {
                1 => 101,
                2 => 102,
                3 => 103,
                4 => 104,
                _ => 199
            },
            DataEmissao = document.DataEmissao,
            DataCompetencia = document.DataCompetencia,
            TipoDocumentoFornecedor = document.TipoDocumentoFornecedor,
            DocumentoFornecedor = document.DocumentoFornecedor,
            RazaoSocialFornecedor = document.RazaoSocialFornecedor,
            ValorDocumento = document.ValorDocumento ?? document.ValorReembolso,
            ValorDeducao = document.ValorReembolso,
            ChaveNFSe = document.TipoChaveDFe == 1 ? document.ChaveDocumento : null,
            ChaveNFe = document.TipoChaveDFe == 2 ? document.ChaveDocumento : null,
            CodigoMunicipioNFSe = document.CodigoMunicipioDocumento,
            NumeroDocumento = document.NumeroDocumento,
            DescricaoOutraDeducao = document.DescricaoTipoReembolso ?? document.DescricaoDocumento
        };

        /// <summary>
        /// Returns null only when the recipient document and name are both blank and there is no
        /// "toma" block.
        /// </summary>
        private static DPS.Tomador? CreateTomador(NfseDocument source)
        {
            if (string.IsNullOrWhiteSpace(source.RecipientDocument) &&
                string.IsNullOrWhiteSpace(source.RecipientName) &&
                !source.OptionalBlocks.ContainsKey("toma"))
            {
                return null;
            }

            // An Endereco is created only when at least one of city code, postal code, street,
            // country code, foreign postal code or foreign city is non-blank. Number, complement,
            // district or foreign state alone leave it null.
            return new DPS.Tomador
            {
                Documento = source.RecipientDocument,
                TipoDocumento = source.RecipientDocumentType,
                InscricaoMunicipal = source.RecipientMunicipalRegistration,
                RazaoSocial = source.RecipientName,
                Endereco = string.IsNullOrWhiteSpace(source.RecipientCityCode) &&
                           string.IsNullOrWhiteSpace(source.RecipientPostalCode) &&
                           string.IsNullOrWhiteSpace(source.RecipientStreet) &&
                           string.IsNullOrWhiteSpace(source.RecipientCountryCode) &&
                           string.IsNullOrWhiteSpace(source.RecipientForeignPostalCode) &&
                           string.IsNullOrWhiteSpace(source.RecipientForeignCity)
                    ? null
                    : new DPS.Endereco
                    {
                        CodigoPais = source.RecipientCountryCode,
                        CEP = source.RecipientPostalCode,
                        CodigoMunicipio = source.RecipientCityCode,
                        Logradouro = source.RecipientStreet,
                        Numero = source.RecipientNumber,
                        Complemento = source.RecipientComplement,
                        Bairro = source.RecipientDistrict,
                        CodigoPostalExterior = source.RecipientForeignPostalCode,
                        CidadeExterior = source.RecipientForeignCity,
                        EstadoExterior = source.RecipientForeignState
                    },
                Telefone = source.RecipientPhone,
                Email = ValidEmail(source.RecipientEmail)
            };
        }

        /// <summary>
        /// Returns the normalized text only when MailAddress parses it and its Address matches the
        /// whole text, ignoring case. Input with a display name or extra text around the address
        /// therefore yields null. Blank input also yields null.
        /// </summary>
        private static string? ValidEmail(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string normalized = StringUtils.NormalizeFiscalText(value, false);
            MailAddress? address;
            // Only FormatException is treated as an invalid address. Any other exception
            // propagates to the caller.
            try { address = new MailAddress(normalized); } catch (FormatException) { address = null; }
            return address != null &&
                   string.Equals(address.Address, normalized, StringComparison.OrdinalIgnoreCase)
                ? normalized
                : null;
        }

        /// <summary>
        /// When the key is absent, the fallback is returned unchanged and may be null. When it is
        /// present, the fallback or a new T receives the raw XML, so a passed-in fallback object is
        /// modified in place.
        /// </summary>
        private static T? Optional<T>(NfseDocument source, string key, T? fallback = null) where T : BlocoDps
        {
            string? xml = Raw(source, key);
            if (xml is null)
            {
                return fallback;
            }

            // Activator.CreateInstance<T> needs a public parameterless constructor on T and throws
            // without one.
            fallback ??= Activator.CreateInstance<T>();
            fallback.XmlBloco = xml;
            return fallback;
        }

        private static string? Raw(NfseDocument source, string key)
        {
            // DisableFormatting writes the element on a single line without indentation.
            return source.OptionalBlocks.TryGetValue(key, out System.Xml.Linq.XElement? block)
                ? block.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)
                : null;
        }
    }
}
