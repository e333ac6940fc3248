/*
 * Builds an NF.InfoNFe model of one stored fiscal note by reading its database rows and mapping
 * each one onto the matching model object. getInfoNFe loads the header row by id and fetches every
 * section row (references, emitter, recipient, places, transport, billing, totals, payments,
 * technical contact) through NFModelo5565GetNFe. It then hands each row to a private mapper. The
 * items and their per-item tax rows are fetched inside getProdutos. Emitter UF, municipality code,
 * environment and an IBS/CBS homologation flag are kept in fields during getInfoNFe and read later
 * by getIdentificacao and getProdutos, so those mappers rely on running inside getInfoNFe in its
 * order. A missing row usually yields null or an empty object, and optional subgroups are only
 * built when their values are positive or non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565;
using System.Net;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Holds per-call state: every getInfoNFe call overwrites the emitter fields, the homologation
    /// flag and the four data-access objects, so between calls they reflect only the note most
    /// recently built.
    /// </summary>
    public class InfoNFe
    {
        /// <summary>
        /// Created once per instance from SyriVia.Utils.SyncEmpresaID and SyncUserIDSistema, and
        /// passed to the three data-access constructors on each getInfoNFe call.
        /// </summary>
        private UsuarioBO userBO = new UsuarioBO() { EmpresaID = SyriVia.Utils.SyncEmpresaID, UserID = SyriVia.Utils.SyncUserIDSistema };
        /// <summary>
        /// Header data access, recreated in getInfoNFe and used there to load the note by id.
        /// </summary>
        private SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565 _dtNFModelo5565;
        /// <summary>
        /// Section and item reader shared by getInfoNFe, getProdutos and every per-item tax mapper,
        /// so it must be assigned before any of them run.
        /// </summary>
        private NFModelo5565GetNFe _dtNFModelo5565GetNFe;
        /// <summary>
        /// Assigned in getInfoNFe alongside the other data-access objects.
        /// </summary>
        private SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Erros _dtNFModelo5565_Erros;
        /// <summary>
        /// Used only when TemProtocolo is true, to load the sending/authorization row for the
        /// protocol.
        /// </summary>
        private SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Envio _dtNFModelo5565_Envio;
        /// <summary>
        /// Copied from the NFeCache at the start of each getInfoNFe call.
        /// </summary>
        private string _EmitenteCNPJ = "";
        /// <summary>
        /// Taken from the cache; when blank, replaced by the emitter row's UF before
        /// getIdentificacao reads it into ide.Uf.
        /// </summary>
        private string _EmitenteUF = "";
        /// <summary>
        /// Cast from the cache's TipoAmbiente; the protocol and identification use the header's own
        /// TipoAmbiente instead.
        /// </summary>
        private eAmbiente _Ambiente;
        /// <summary>
        /// Taken from the cache; when zero or negative, replaced by the emitter row's municipality
        /// code before it is written to ide.Codigo_Municipio.
        /// </summary>
        private int _EmitenteCodMunicipio = 0;
        /// <summary>
        /// Result of NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel for the current note;
        /// getProdutos combines it per item with whether that item has import-declaration data.
        /// </summary>
        private bool _IbsCbsIntegralZeradoHomologacao = false;

        /// <summary>
        /// Entry point: resets the per-note fields from the cache, loads the header and every
        /// section for note id, maps them in a fixed order and optionally attaches the protocol.
        /// versao is passed through to Identificacao, and notafiscal supplies emitter values that
        /// may be completed from the emitter row.
        /// </summary>
        public NF.InfoNFe getInfoNFe(long id, string versao, bool TemProtocolo, NFeCache notafiscal)
        {
            // The four cache values are copied first because the fallbacks below only fill in what
            // the cache left blank or zero.
            _EmitenteCNPJ = notafiscal.EmitenteCNPJ;
            _EmitenteUF = notafiscal.EmitenteUF;
            _Ambiente = (eAmbiente)notafiscal.TipoAmbiente;
            _EmitenteCodMunicipio = notafiscal.EmitenteCodMunicipio;

            // Fresh data-access objects on every call, all built with the same userBO.
            _dtNFModelo5565 = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565(userBO);
            _dtNFModelo5565GetNFe = new NFModelo5565GetNFe();
            _dtNFModelo5565_Erros = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Erros(userBO);
            _dtNFModelo5565_Envio = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Envio(userBO);
            // A null header aborts the whole build before any section is queried, with the id in
            // the exception message.
            var classe = _dtNFModelo5565.SelectByID(id);
            if (classe == null)
            {
                throw new InvalidOperationException($"NFModelo5565 NotaFiscalID {id} nao foi localizada para gerar o XML.");
            }

            // All section rows are read before mapping starts; any of them may come back null, and
            // the mappers below handle that case individually.
            var classeReferencia = _dtNFModelo5565GetNFe.Referenciado_SelectByNotaFiscalID(id);
            var classeGrupoAut = _dtNFModelo5565GetNFe.GrupoAutorizacao_SelectByNotaFiscalID(id);
            var classeEmitente = _dtNFModelo5565GetNFe.Emitente_SelectByNotaFiscalID(id);
            var classeDestinatario = _dtNFModelo5565GetNFe.Destinatario_SelectByNotaFiscalID(id);
            var classeLocalRetirada = _dtNFModelo5565GetNFe.LocalRetirada_SelectByNotaFiscalID(id);
            var classeLocalEntrega = _dtNFModelo5565GetNFe.LocalEntrega_SelectByNotaFiscalID(id);
            var classeTransporte = _dtNFModelo5565GetNFe.Transporte_SelectByNotaFiscalID(id);
            var classeCobranca = _dtNFModelo5565GetNFe.Cobranca_SelectByNotaFiscalID(id);
            var classeTotais = _dtNFModelo5565GetNFe.Totais_SelectByNotaFiscalID(id);
            var classePagamentos = _dtNFModelo5565GetNFe.Pagamentos_SelectByNotaFiscalID(id);
            var classeResponsavelTecnico = _dtNFModelo5565GetNFe.ResponsavelTecnico_SelectByNotaFiscalID(id);
            // Fallback for UF: a null, empty or whitespace cache value is replaced by the emitter
            // row's UF, provided that row exists. It must happen before getIdentificacao, which
            // copies _EmitenteUF.
            if (string.IsNullOrWhiteSpace(_EmitenteUF) && classeEmitente != null)
            {
                _EmitenteUF = classeEmitente.UF;
            }
            // Fallback for the municipality code: for example, a cache value of 0 with an emitter
            // row present makes the row's Codigo_Mun the value used by getIdentificacao; a
            // positive cache value is kept as is.
            if (_EmitenteCodMunicipio <= 0 && classeEmitente != null)
            {
                _EmitenteCodMunicipio = classeEmitente.Codigo_Mun;
            }

            NF.InfoNFe danfe = new NF.InfoNFe();
            // Copied straight from the header row onto the model.
            danfe.PreservarTotalNFImportacao = classe.PreservarTotalNFImportacao;
            // Must follow the two fallbacks above, since Identificacao reads _EmitenteUF and
            // _EmitenteCodMunicipio.
            danfe.Identificacao = getIdentificacao(classe, versao, classeReferencia);
            danfe.Emitente = getEmitente(classeEmitente);
            // The flag depends on the emitter's CRT, which falls back to 0 when there is no
            // emitter row. It also uses the header's environment, emission date and purpose, with
            // a literal true as the first argument. It has to be set before getProdutos runs
            // further down, because every item's IBS/CBS group reads it.
            _IbsCbsIntegralZeradoHomologacao = SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel(
                true,
                classe.TipoAmbiente,
                classeEmitente != null ? classeEmitente.CRT : 0,
                classe.DataEmissao,
                classe.Finalidade);
            danfe.Destinatario = getDestinatario(classeDestinatario);
            danfe.Retirada = getRetirada(classeLocalRetirada);
            danfe.Entrega = getEntrega(classeLocalEntrega);
            // Null when the note has no authorization-group rows, so the group is left out of the
            // model.
            danfe.AutXML = getAutXML(classeGrupoAut);
            // Never null here: a missing transport row still yields an empty Transporte.
            danfe.Transporte = getTransporte(classeTransporte);
            danfe.Informacoes_Adicionais = getInformacoesAdicionais(classe);
            danfe.Cobranca = getCobranca(classeCobranca);
            // Items are loaded by note id inside getProdutos rather than from a row fetched above,
            // and each item triggers its own tax queries.
            danfe.Produtos = getProdutos(id);
            danfe.Totais = getTotais(classeTotais);
            // Export data is read from the recipient row, so it exists only when that row carries
            // both the embarkation UF and the embarkation place.
            danfe.Exportacao = getExportacao(classeDestinatario);
            danfe.Pagamentos = getPagamentos(classePagamentos);
            danfe.ResponsavelTecnico = getResponsavelTecnico(classeResponsavelTecnico);

            // The protocol is queried only on request. Its environment comes from the header row
            // rather than from the cache.
            if (TemProtocolo)
            {
                var classeProtocolo = _dtNFModelo5565_Envio.SelectByNotaFiscalID(id);
                danfe.Protocolo = getProtocolo(classeProtocolo, (eAmbiente)classe.TipoAmbiente);
            }

            return danfe;
        }

        #region Private Methods

        /// <summary>
        /// Maps the header row onto Identificacao. A null row yields a bare Identificacao built
        /// only with versao.
        /// </summary>
        private Identificacao getIdentificacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe, string versao, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado> classeReferencia)
        {
            if (classe != null)
            {
                 
                Identificacao ide = new Identificacao(versao);
                ide.NotaFiscalID = classe.NotaFiscalID;
                // The access key is left empty here; nothing in this class fills it in.
                ide.Chave = "";
                ide.Numero = classe.Numero;
                ide.Ambiente = (eAmbiente)classe.TipoAmbiente;
                ide.Serie = classe.Serie;
                ide.Pgto = (eTipoPgto)classe.FormaPagamento;
                // Tipo is nullable and is read with .Value, so a header without Tipo throws
                // InvalidOperationException here.
                ide.Tipo = (eTipoDocumento)classe.Tipo.Value;
                ide.Finalidade = (eFinalidade)classe.Finalidade;
                // Emission form, print format and process are fixed values and do not come from
                // the row.
                ide.Forma_emissao = eFormaEmissao.Normal;
                ide.Formato_impressao = eFormatoImpressao.Retrato;
                ide.Processo = eProcesso.Aplicativo_contribuinte;
                ide.Emissao = classe.DataEmissao;
                // When the row has no exit/entry date, Saida_entrada keeps whatever default
                // Identificacao gives it.
                if (classe.DataSaidaOuEntrada.HasValue) ide.Saida_entrada = classe.DataSaidaOuEntrada.Value;
                // Municipality and UF come from the fields set in getInfoNFe, not from the header
                // row.
                ide.Codigo_Municipio = _EmitenteCodMunicipio;
                ide.Uf = _EmitenteUF;
                // Keeps at most the first 60 characters: a 75-character nature of operation
                // becomes its first 60, and a 20-character one is copied unchanged.
                ide.NatOp = classe.NaturezaOperacao.Substring(0, classe.NaturezaOperacao.Length >= 60 ? 60 : classe.NaturezaOperacao.Length);
                ide.Consumidor = (classe.ConsumidorFinal ? eConsumidorFinal.ConsumidorFinal : eConsumidorFinal.Nao);
                ide.PresencaConsumidor = (ePresencaConsumidor)classe.PresencaComprador;
                ide.CNPJIntermediador = classe.CNPJIntermediador;
                ide.IDCadIntTran = classe.NomeUsuarioPerfilIntermediador;
                // Converts the flag to an integer indicator: true becomes 1 and false becomes 0.
                ide.Intermediador = (classe.Intermediador != false ? 1 : 0);

                // Each referenced-document row contributes its access key in row order. Rows whose
                // key equals the empty string are skipped, and duplicate keys are kept.
                if (classeReferencia != null)
                {
                    foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado r in classeReferencia)
                    {
                        if (r.ChaveNFe != "")
                            ide.Referencia_nfe.Add(r.ChaveNFe);
                    }
                }


                return ide;
            }
            else
                return new Identificacao(versao);
        }

        /// <summary>
        /// Maps the emitter row. A null row yields an empty Emitente, so later code still gets a
        /// non-null object.
        /// </summary>
        private Emitente getEmitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Emitente classe)
        {
            if (classe != null)
            {
                Emitente emitente = new Emitente();
                // CNAE is always sent empty, whatever the row holds.
                emitente.CNAE = "";
                emitente.Nome = classe.Razao;
                emitente.Fantasia = classe.NomeFantasia;
                emitente.IE = classe.IE;
                emitente.CRT = classe.CRT;
                emitente.Endereco = new Endereco();
                emitente.Endereco.Logradouro = classe.Logradouro;
                emitente.Endereco.Numero = classe.Numero;
                emitente.Endereco.Complemento = classe.Complemento;
                emitente.Endereco.Bairro = classe.Bairro;
                emitente.Endereco.Fone = classe.Telefone;
                emitente.Endereco.Codigo_municipio = classe.Codigo_Mun;
                emitente.Endereco.Municipio = classe.Municipio;
                emitente.Endereco.Uf = classe.UF;
                emitente.Endereco.Cep = classe.CEP;
                // Country code and name are fixed constants, not read from the row.
                emitente.Endereco.Codigo_pais = 1058;
                emitente.Endereco.Pais = "Brasil";

                // Counts only the digits: a document with 14 digits after punctuation is removed
                // is treated as a CNPJ and any other length as a CPF. The value is stored as it
                // came, punctuation included, and the other field is set to empty.
                if (Utils.limpaNaoNumerico(classe.CNPJCPF).Length == 14)
                {
                    emitente.Cnpj = classe.CNPJCPF;
                    emitente.Cpf = "";
                }
                else
                {
                    emitente.Cnpj = "";
                    emitente.Cpf = classe.CNPJCPF;
                }
                return emitente;

            }
            else
                return new Emitente();
        }

        /// <summary>
        /// Maps the recipient row, including its address and document. A null row yields an empty
        /// Destinatario rather than null.
        /// </summary>
        private Destinatario getDestinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Destinatario classe)
        {
            if (classe != null)
            {
                Destinatario dest = new Destinatario();
                dest.Nome = classe.Razao;
                dest.Fantasia = classe.NomeFantasia;
                dest.IE = classe.IE;
                dest.Email = classe.Email;
                dest.IdEstrangeiro = classe.idEstrangeiro;
                dest.IM = classe.IM;
                // Flags exemption when IE contains "isent" in any letter case, so "ISENTO" or
                // "Isenta" set it; a null or empty IE leaves it false.
                dest.IE_ISENTO = (!string.IsNullOrEmpty(classe.IE) && classe.IE.ToLower().Contains("isent"));
                dest.IndicadorIE = classe.IndicadorIE;

                dest.Endereco = new Endereco();
                dest.Endereco.Logradouro = classe.Logradouro;
                dest.Endereco.Numero = classe.Numero;
                dest.Endereco.Complemento = classe.Complemento;
                dest.Endereco.Bairro = classe.Bairro;
                dest.Endereco.Fone = classe.Telefone;
                dest.Endereco.Codigo_municipio = classe.Codigo_Mun;
                dest.Endereco.Municipio = classe.Municipio;
                dest.Endereco.Uf = classe.UF;
                // Unlike the emitter, the recipient CEP is reduced to digits only.
                dest.Endereco.Cep = Utils.limpaNaoNumerico(classe.CEP);
                // Codigo_Pais is read with .Value, so a recipient row with no country code throws
                // InvalidOperationException.
                dest.Endereco.Codigo_pais = classe.Codigo_Pais.Value;
                dest.Endereco.Pais = classe.Pais;

                // Same digit-count rule as the emitter: 14 digits means CNPJ, anything else goes
                // to Cpf, and the raw value is kept.
                if (Utils.limpaNaoNumerico(classe.CNPJCPF).Length == 14)
                {
                    dest.Cnpj = classe.CNPJCPF;
                    dest.Cpf = "";
                }
                else
                {
                    dest.Cnpj = "";
                    dest.Cpf = classe.CNPJCPF;
                }
                return dest;
            }
            else
                return new Destinatario();
        }

        /// <summary>
        /// Builds the pickup place. It returns null when there is no row, so the note simply
        /// carries no pickup group. Exterior is always false, and the document goes to Cnpj
        /// whatever its length.
        /// </summary>
        private Local getRetirada(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada classe)
        {
            if (classe != null)
            {
                Local local = new Local();
                local.Exterior = false;
                local.Cnpj = classe.CNPJCPF;
                local.Logradouro = classe.Logradouro;
                local.Numero = classe.Numero;
                local.Complemento = classe.Complemento;
                local.Bairro = classe.Bairro;
                local.Codigo_municipio = classe.Codigo_Mun;
                local.Municipio = classe.Municipio;
                local.Uf = classe.UF;

                return local;

            }
            else
                return null;
        }

        /// <summary>
        /// Delivery-place counterpart of getRetirada, with the same field mapping: null without a
        /// row, Exterior false, and the document always in Cnpj.
        /// </summary>
        private Local getEntrega(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega classe)
        {
            if (classe != null)
            {
                Local local = new Local();
                local.Exterior = false;
                local.Cnpj = classe.CNPJCPF;
                local.Logradouro = classe.Logradouro;
                local.Numero = classe.Numero;
                local.Complemento = classe.Complemento;
                local.Bairro = classe.Bairro;
                local.Codigo_municipio = classe.Codigo_Mun;
                local.Municipio = classe.Municipio;
                local.Uf = classe.UF;

                return local;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns null for a null or empty list, so the group is omitted rather than sent empty.
        /// Otherwise each row becomes one AutXML, in the same order.
        /// </summary>
        private List<NF.AutXML> getAutXML(List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao> classes)
        {
            if (classes != null && classes.Count > 0)
            {
                List<NF.AutXML> aut = new List<NF.AutXML>();


                foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao ga in classes)
                {
                    NF.AutXML local = new NF.AutXML();
                    local.Documento = ga.CNPJCPF;
                    // TipoEmpresa is turned into text with ToString, so the model receives its
                    // textual form.
                    local.Tipo = ga.TipoEmpresa.ToString();
                    aut.Add(local);
                }
                return aut;
            }
            else
                return null;
        }

        /// <summary>
        /// Maps the transport row. A missing row gives an empty Transporte, not null, so getInfoNFe
        /// always assigns an object.
        /// </summary>
        private Transporte getTransporte(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte classe)
        {
            if (classe != null)
            {
                eModalidadeFrete modalidade;
                // Resolves the freight mode in three steps. A number such as "9" is cast directly,
                // even when the enum has no member with that value. Otherwise the text is matched
                // against enum names ignoring case. Anything else, including null or empty, falls
                // back to SemFrete.
                string modalidadeRaw = classe.Modalidade ?? string.Empty;
                if (int.TryParse(modalidadeRaw, out int modalidadeNumero))
                {
                    modalidade = (eModalidadeFrete)modalidadeNumero;
                }
                else if (!Enum.TryParse(modalidadeRaw, true, out modalidade))
                {
                    modalidade = eModalidadeFrete.SemFrete;
                }

                // The carrier is built only when CNPJCPF is not the empty string, and the vehicle
                // only when the plate is neither empty nor "0". Reboque and Volume start as empty
                // lists so the additions below never hit null.
                Transporte transp = new Transporte
                {
                    Modalidade = modalidade,
                    Transportador = (classe.CNPJCPF != "" ? new Transportador()
                    {
                        CNPJ = classe.CNPJCPF,
                        CPF = "",
                        Nome = classe.Nome,
                        IE = classe.IE,
                        Endereco = classe.Logradouro,
                        Municipio = classe.Municipio,
                        UF = classe.UF
                    } : null),
                    Veiculo = (classe.Veiculo_Placa != "" && classe.Veiculo_Placa != "0" ? new VeiculoTransp()
                    {
                        Placa = classe.Veiculo_Placa,
                        UF = classe.Veiculo_UF,
                        RNTC = classe.Veiculo_RTNC
                    } : null),
                    Reboque = new List<Reboque>(),
                    Volume = new List<Volume>()
                };
                // A document with fewer than 14 letters and digits is moved into CPF, after the
                // carrier is first built with it as CNPJ.
                if (transp.Transportador != null && SyriVia.Utils.NormalizarDocumentoAlfanumerico(transp.Transportador.CNPJ).Length < 14)
                {
                    transp.Transportador.CPF = transp.Transportador.CNPJ;
                    transp.Transportador.CNPJ = "";
                }

                // Exactly one trailer entry is always added from the row, even when its plate is
                // empty.
                transp.Reboque.Add(new Reboque()
                {
                    Placa = classe.Reboque_Placa,
                    UF = classe.Reboque_UF,
                    RNTC = classe.Reboque_RTNC
                });

                // A null volume quantity becomes 0; the other volume fields are copied as they
                // are.
                Volume vol = new Volume()
                {
                    Quantidade = (classe.Volume_Quantidade != null ? (int)classe.Volume_Quantidade : 0),
                    Especie = classe.Volume_Especie,
                    Marca = classe.Volume_Marca,
                    Numeracao = classe.Volume_Numeracao,
                    Peso_Liquido = classe.Volume_Peso_Liquido,
                    Peso_Bruto = classe.Volume_Peso_Bruto,
                    Lacres = new List<string>()
                };

                // Turns hyphens, slashes, semicolons and spaces into commas and then splits,
                // dropping empty pieces. For example, "A1-B2/C3; D4" becomes "A1,B2,C3,,D4" and
                // yields A1, B2, C3 and D4. A hyphen inside a single seal number also splits it
                // into two seals.
                foreach(string l in classe.Volume_Lacres.Replace('-',',').Replace('/', ',').Replace(';', ',').Replace(' ', ',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    vol.Lacres.Add(l.Trim());
                }

                // The transport always carries exactly one volume built from the row's volume
                // columns.
                transp.Volume.Add(vol);

                return transp;
            }
            else
                return new Transporte();
        }

        /// <summary>
        /// Returns the additional-information group only when the tax-authority text or the
        /// taxpayer text differs from the empty string. A null row, or one where both texts are
        /// empty, yields null.
        /// </summary>
        private InformacoesAdicionais getInformacoesAdicionais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (classe != null)
            {
                if((classe.Info_Fisco != "") || (classe.Info_ContribuINTe != ""))
                    return new InformacoesAdicionais()
                    {
                        Info_Fisco = classe.Info_Fisco,
                        Info_Contribuinte = classe.Info_ContribuINTe
                    };
            }
            return null;
        }

        /// <summary>
        /// Builds billing from the billing rows; the first row's Tipo decides the shape. A null
        /// list returns null. A non-null list needs at least one row, because the first element is
        /// read directly and an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        private Cobranca getCobranca(List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> classe)
        {
            if (classe != null)
            {

                // For "Fatura", only the first row is used: its Numero is copied, gross and net
                // both equal its Valor, the discount is 0 and no installments are created.
                if (classe[0].Tipo == "Fatura")
                {
                    return new Cobranca()
                    {
                        Desconto = 0,
                        Numero = classe[0].Numero,
                        Valor_Bruto = classe[0].Valor.Value,
                        Valor_Liquido = classe[0].Valor.Value,
                    };

                }
                else
                {
                    // Otherwise every row becomes an installment, and the invoice header is filled
                    // from the running total afterwards.
                    Cobranca cob = new Cobranca();
                    cob.Desconto = 0;
                    cob.Numero = "";
                    cob.Valor_Bruto = 0;
                    cob.Valor_Liquido = 0;
                    cob.Duplicatas = new List<Duplicata>();

                    decimal total = 0;
                    int seq = 0;

                    foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca c in classe)
                    {
                        // seq numbers installments by their position in the list, starting at 1,
                        // regardless of any number stored in the row.
                        seq++;
                        cob.Duplicatas.Add(new Duplicata()
                        {
                            Numero = string.Format("{0:000}", seq),
                            Valor = c.Valor.Value,
                            Vencimento = c.Vencimento.Value,
                        });

                        // Example: rows of 100.00 and 50.50 produce installments "001" and "002"
                        // and a total of 150.50.
                        total += c.Valor.Value;
                    }

                    if (classe[0].Tipo != "Fatura")
                    {
                        // With a positive total, the header takes the first row's Numero and the
                        // total as both gross and net. A total of 0 leaves Numero empty and both
                        // values at 0.
                        if (total > 0)
                        {
                            cob.Desconto = 0;
                            cob.Numero = classe[0].Numero;
                            cob.Valor_Bruto = total;
                            cob.Valor_Liquido = total;

                        }
                    }



                    return cob;

                }




            }

            else
                return null;
        }

        /// <summary>
        /// Maps each payment row one-to-one and keeps the order. A null list gives null, while an
        /// empty list gives an empty list.
        /// </summary>
        private List<NF.Pagamentos> getPagamentos(List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> classe)
        {
            if (classe != null)
            {
                List<NF.Pagamentos> pag = new List<NF.Pagamentos>();
                foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos p in classe)
                {

                    pag.Add(new NF.Pagamentos()
                    {
                        MeioPagamento = p.MeioPagamento,
                        ValorPagamento = p.ValorPagamento,
                        IndicadorFormaPagamento = p.FormaPagamento,
                        Descricao = p.Descricao,
                        TipoIntegracaoTEF_POS = p.TipoIntegracaoTEF_POS,
                        CnpjOperadora = p.CnpjOperadora,
                        BandeiraOperadora = p.BandeiraOperadora,
                        NumeroOperacao = p.NumeroOperacao,
                        CnpjBeneficiario = p.CnpjBeneficiario,
                        IdentificacaoTerminalPagamento = p.IdentificacaoTerminalPagamento
                    });
                }
                return pag;
            }
            else
                return null;
        }

        /// <summary>
        /// Maps the totals row into ICMS, withholding and ISSQN totals, and then attaches the
        /// IBS/CBS totals. A null row returns an empty Total without querying IBS/CBS.
        /// </summary>
        private Total getTotais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais classe)
        {
            if (classe != null)
            {
                // The IBS/CBS totals are fetched here by the row's own NotaFiscalID rather than in
                // getInfoNFe. Their data-access object is built with a null UsuarioBO.
                var classeIBSCBS = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Totais_IBSCBS((UsuarioBO)null).SelectByNotaFiscalID(classe.NotaFiscalID);

                // Every value in the initializer is copied as it is, with no rounding or
                // recalculation.
                Total tot = new Total()
                {
                    ICMS = new ICMSTotal()
                    {
                        Base_Calculo = classe.BaseCalculo_ICMS,
                        Base_Calculo_ST = classe.BaseCalculo_ICMSST,
                        COFINS = classe.COFINS,
                        Desconto = classe.Desconto,
                        Frete = classe.Frete,
                        Imposto_Importacao = classe.II,
                        IPI = classe.IPI,
                        Outro = classe.OUTRO,
                        PIS = classe.PIS,
                        Seguro = classe.Seguro,
                        Valor_ICMS = classe.Valor_ICMS,
                        Valor_ST = classe.Valor_ICMSST,
                        Total_Produtos_Servicos = classe.Total_Prod_Serv,
                        Total_NF = classe.Total_NF,
                        TotTrib = classe.TotTrib,
                        ICMSDeson = classe.ICMS_Deson,
                        Valor_FCP = classe.Valor_FCP,
                        Valor_FCP_ST = classe.Valor_FCP_ST,
                        Valor_FCP_Ret = classe.Valor_FCP_Ret,
                        Valor_IPI_Devolvido = classe.Valor_IPI_Devolvido,
                        Qtd_Tributada_BC_Mono = classe.Qtd_Tributada_BC_Mono,
                        Qtd_Tributada_BC_Mono_Reten = classe.Qtd_Tributada_BC_Mono_Reten,
                        Qtd_Tributada_BC_Mono_Retido = classe.Qtd_Tributada_BC_Mono_Retido,
                        Valor_Tributado_BC_Mono = classe.Valor_Tributado_BC_Mono,
                        Valor_Tributado_BC_Mono_Reten = classe.Valor_Tributado_BC_Mono_Reten,
                        Valor_Tributado_BC_Mono_Retido = classe.Valor_Tributado_BC_Mono_Retido,
                    },
                    Retencoes = new RetencoesTrib()
                    {
                        PIS = classe.PIS_Retencao,
                        COFINS = classe.COFINS_Retencao,
                        CSLL = classe.CSLL_Retencao,
                        IRRF = classe.IRRF_Retencao,
                        INSS = classe.INSS_Retencao,
                        Base_INSS = classe.Base_INSS_Retencao,
                        Base_Calculo_IRRF = classe.Base_IRRF_Retencao,
                    },
                    ISSQN = new ISSQNTotal()
                    {
                        Base_Calculo = classe.Base_Calculo_ISSQN,
                        COFINS = classe.COFINS_ISSQN,
                        PIS = classe.PIS_ISSQN,
                        ISS = classe.Valor_ISSQN,
                        Data_prestacao = (classe.Data_Prestacao_ISSQN != null ? classe.Data_Prestacao_ISSQN.Value : DateTime.Now),
                        Servico = classe.Total_Servico,
                        Deducao = classe.Deducao_ISSQN,
                        Outro = classe.Outro_ISSQN,
                        Desccond = classe.Desccond_ISSQN,
                        Descincond = classe.Descincond_ISSQN,
                        Issret = classe.Issret_ISSQN,
                        Regtrib = classe.Regtrib_ISSQN,
                    }
                };
                // Null when there is no IBS/CBS totals row or when its base, IBS and CBS are all
                // zero or less.
                tot.IBSCBSTot = getTotaisIBSCBS(classeIBSCBS);
                // The three UF-destination ICMS totals are assigned after the initializer, onto
                // the ICMS object created there.
                tot.ICMS.Valor_ICMS_FCP_UF_Destino = classe.TOT_Valor_ICMS_FCP_UF_Destino;
                tot.ICMS.Valor_ICMS_UF_Destino = classe.TOT_Valor_ICMS_UF_Destino;
                tot.ICMS.Valor_ICMS_UF_Remetente = classe.TOT_Valor_ICMS_UF_Remetente;
                return tot;
            }
            else
                return new Total();
        }

        /// <summary>
        /// Builds the authorization protocol from the sending row. It returns null when the note
        /// has no such row, so no protocol is attached.
        /// </summary>
        private SEFAZ.Protocolo getProtocolo(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Envio classe, eAmbiente ambiente)
        {
            if (classe != null)
            {
                return new SEFAZ.Protocolo()
                {
                    Ambiente = ambiente,
                    Autorizada = (classe.Aprovada == "S" ? true : false),
                    Chave = classe.Chave,
                    Data_Autorizada = classe.DataAprovacao,
                    Motivo_Protocolo = classe.MotivoProtocolo,
                    Numero_Protocolo = classe.NumeroProtocolo,
                    Status_Protocolo = classe.StatusProtocolo
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Export data requires both the embarkation UF and the embarkation place to differ from
        /// the empty string. The dispatch place is optional and copied as it is.
        /// </summary>
        private Exportacao getExportacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Destinatario classe)
        {
            if (classe != null && classe.Exportacao_UF != "" && classe.Exportacao_Local_Embarq != "")
            {
                return new Exportacao()
                {
                    Uf_Embarq = classe.Exportacao_UF,
                    Local_Embarq = classe.Exportacao_Local_Embarq,
                    Local_Despacho = classe.Exportacao_Local_Despacho
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Builds one ItemNFe per item row, in the order returned, numbering them from 1. Each item
        /// triggers separate queries for fuel, DI, each tax and IBS/CBS data.
        /// </summary>
        private List<ItemNFe> getProdutos(long id)
        {
            var classeProdutos = _dtNFModelo5565GetNFe.Itens_SelectByNotaFiscalID(id);
            var dtItensIbsCbs = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS((UsuarioBO)null);
            List<ItemNFe> produtos = new List<ItemNFe>();
            // i is both the item number written to N_Item and the position reported in the CFOP
            // error message.
            int i = 1;
            // sequenciaAdicao and seqAdicao count consecutive items that share the same Adicao,
            // which gives each item its sequence inside its import addition.
            string sequenciaAdicao = "";
            int seqAdicao = 0;

            foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens prod in classeProdutos)
            {

                int origem = 0;
                try
                {
                    // Origin defaults to 0 when reading it fails.
                    origem = prod.Origem;
                }
                catch
                {
                }

                // The item's IBS/CBS row is fetched by note and item id. It may be null, in which
                // case getIBSCBSItem returns null.
                var classeItemIbsCbs = dtItensIbsCbs.SelectByNotaFiscalID(id, prod.NFItenID);

                // Only the previous item is compared. Adicao values "1", "1", "2", "1" get
                // sequences 1, 2, 1, 1, so returning to an earlier addition restarts at 1. A first
                // item with an empty Adicao falls into the else branch and also gets 1.
                if (prod.Adicao != sequenciaAdicao)
                {
                    sequenciaAdicao = prod.Adicao;
                    seqAdicao = 1;
                }
                else
                {
                    seqAdicao++;
                }

                // Strips dots, commas and surrounding spaces before parsing, so "1.234" and
                // "1,234" both give 1234. Null becomes "" and fails to parse. Any unparsable CFOP
                // stops the whole build with an IntegrationException naming the value, the item
                // position and NFItenID.
                if (!int.TryParse((prod.CFOP ?? "").Replace(".", "").Replace(",", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cfopItem))
                {
                    throw new SEFAZ.IntegrationException(new WebException(string.Format("CFOP inválido '{0}' no item {1} (NFItenID {2}) da NF", prod.CFOP, i, prod.NFItenID)));
                }

                // Computed before the item is built because the same list is used twice: as the
                // product's DI and to decide the IBS/CBS homologation case.
                var diItem = getDIItem(id, prod.NFItenID, prod.Adicao, seqAdicao, prod.Codigo);

                produtos.Add(new ItemNFe()
                {
                    N_Item = i,
                    Produto = new Produto()
                    {
                        CFOP = cfopItem,
                        Codigo = prod.Codigo,
                        Desconto = prod.Desconto,
                        Descricao = prod.Descricao,
                        EAN = prod.EAN,
                        EAN_Tributario = prod.EAN,
                        Ex_tipi = "",
                        Frete = prod.Frete,
                        Genero = "",
                        NCM = prod.NCM,
                        Seguro = prod.Seguro,
                        Unidade = prod.Unidade,
                        Quantidade = prod.Quantidade,
                        Valor_unitario = prod.ValorUnit,
                        Unidade_Tributaria = prod.UnidadeTrib,
                        Qtd_Tributaria = prod.QuantidadeTrib,
                        Valor_Unit_tributaria = prod.ValorUnitTrib,
                        OutrasDesp = prod.Outro,
                        IndTotal = prod.CompoeTotalNF,
                        NumPedido = prod.NumeroPedidoCompra,
                        NumItemPedido = prod.ItemPedidoCompra,
                        NumFCI = prod.FCI,
                        TotTrib = prod.TotTrib,
                        Adicao = prod.Adicao,
                        NumRECOPI = "",
                        CEST = prod.CEST,
                        Indicador_Escala = prod.Indicador_Escala,
                        CNPJ_Fabricante = prod.CNPJ_Fabricante,
                        Codigo_Beneficio = prod.Codigo_Beneficio,
                        Combustiveis = getCombustiveis(id, prod.NFItenID),
                        DI = diItem
                    },
                    Valor_IPI_Devolvido = prod.Valor_IPI_Devolvido,
                    Percentual_IPI_Devolvido = prod.Percentual_IPI_Devolvido,
                    Informacao_Adic = new InformacoesAdicionaisProd()
                    {
                        Informacoes = prod.InfAdProd
                    },
                    ICMS = getICMSItem(id, prod.NFItenID, origem),
                    ICMSInter = getICMSINTERESTAUALItem(id, prod.NFItenID, origem),
                    IPI = getIPIItem(id, prod.NFItenID),
                    II = getIIItem(id, prod.NFItenID),
                    PIS = getPISItem(id, prod.NFItenID),
                    COFINS = getCofinsItem(id, prod.NFItenID),
                    ISSQN = getISSQNItem(id, prod.NFItenID),
                    IBSCBS = getIBSCBSItem(classeItemIbsCbs, _IbsCbsIntegralZeradoHomologacao && diItem?.Count > 0)
                });
                i++;
            }

            return produtos;
        }

        /// <summary>
        /// Builds the fuel group for an item. It returns null when there is no row or when
        /// Codigo_ANP is the empty string.
        /// </summary>
        private NFModelo5565_lib.ItemNF.OperacoesCombustiveis getCombustiveis(long id_nota, long id_item)
        {

            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel classe = _dtNFModelo5565GetNFe.Itens_Combustivel_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                if (classe.Codigo_ANP != "")
                {
                    NFModelo5565_lib.ItemNF.OperacoesCombustiveis oc = new NFModelo5565_lib.ItemNF.OperacoesCombustiveis();
                    oc.Codigo_ANP = classe.Codigo_ANP;
                    oc.Descricao_ANP = classe.Descricao_ANP;
                    oc.Percentual_Petroleo_GLP = classe.Percentual_Petroleo_GLP;
                    oc.Percentual_GasNatural_GLP = classe.Percentual_GasNatural_GLP;
                    oc.Percentual_GasNaturalImportado_GLP = classe.Percentual_GasNaturalImportado_GLP;
                    oc.ValorPartida = classe.ValorPartida;
                    oc.CODIF = classe.CODIF;
                    oc.Qtde_Combustivel_Faturada_Temperatura_Ambiente = classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente;
                    oc.UFConsumo = classe.UFConsumo;

                    // The CIDE subgroup is created only for a positive CIDE base; otherwise
                    // oc.CIDE is left unset.
                    if (classe.Base_CIDE > 0)
                    {
                        NFModelo5565_lib.ItemNF.CIDE ci = new NFModelo5565_lib.ItemNF.CIDE();
                        ci.Base_CIDE = classe.Base_CIDE;
                        ci.Aliquota_CIDE = classe.Aliquota_CIDE;
                        ci.Valor_CIDE = classe.Valor_CIDE;

                        oc.CIDE = ci;
                    }

                    // The pump-closing subgroup exists only when a nozzle number is present.
                    if (classe.NumeroBico != "")
                    {
                        NFModelo5565_lib.ItemNF.Encerrante encerrante = new NFModelo5565_lib.ItemNF.Encerrante();
                        encerrante.NumeroBico = classe.NumeroBico;
                        encerrante.NumeroBomba = classe.NumeroBomba;
                        encerrante.NumeroTanque = classe.NumeroTanque;
                        encerrante.Valor_Inicio_Abastecimento = classe.Valor_Inicio_Abastecimento;
                        encerrante.Valor_Final_Abastecimento = classe.Valor_Final_Abastecimento;

                        oc.Encerrante = encerrante;
                    }

                    oc.Percentual_Mistura_BioDiesel = classe.Percentual_Mistura_BioDiesel;
                    oc.Indicador_Importacao = classe.Indicador_Importacao;
                    oc.Cod_UF_Importador = classe.Cod_UF_Importador;
                    oc.Percentual_Origem_UF = classe.Percentual_Origem_UF;

                    return oc;
                }
                else
                    return null;
            }
            else
                return null;

        }

        /// <summary>
        /// Maps the item's ICMS row, with origin supplied by getProdutos. Without a row it returns
        /// a default ICMS object rather than null.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.ICMS getICMSItem(long id_nota, long id_item, int origem)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classe = _dtNFModelo5565GetNFe.Itens_ICMS_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.ICMS i = new NFModelo5565_lib.ItemNF.Impostos.ICMS();
                i.Origem = (NFModelo5565_lib.ItemNF.Impostos.eOrigemMercadoria)origem;
                i.CST = (NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS)classe.CST;
                // Both calculation-basis modes are fixed values whatever the row holds.
                i.Modalidade = NFModelo5565_lib.ItemNF.Impostos.eModalidadeBC.ValorAgregado;
                i.Modalidade_ST = NFModelo5565_lib.ItemNF.Impostos.eModalidadeBCST.ValorAgregado;
                i.Base_ICMS = classe.BaseCalculo;
                i.Aliquota_ICMS = classe.Aliquota;
                i.Valor_ICMS = classe.Valor;
                i.Valor_Base_ST = classe.BaseCalculoST;
                i.Aliquota_ICMS_ST = classe.AliquotaST;
                i.Valor_ICMS_ST = classe.ValorST;
                i.Reducao_Base_ICMS = classe.ReducaoBaseCalculo;
                i.Reducao_Base_ST = classe.ReducaoBaseCalculoST;
                i.Perc_Reducao_Base = classe.PercReducaoBase;
                i.Perc_Reducao_Base_ST = classe.PercReducaoBaseST;
                i.IVA = classe.IVA;
                // CST values above 100 are copied into CSOSN as well, and other values give CSOSN
                // 0. For example, 102 gives CSOSN 102, while 40 gives 0. CST itself is cast in
                // both cases.
                i.CSOSN = (classe.CST > 100 ? classe.CST : 0);
                i.Aliquota_Credito_SN = classe.AliquotaCreditoSimplesNacional;
                i.Valor_Credito_ICMSSN = classe.ValorCreditoSimplesNacional;
                i.Valor_Base_ICMS_ST_Ret = classe.ValorBaseCalculoSTRet;
                i.Valor_ICMS_ST_Ret = classe.ValorSTRet;
                i.Valor_Base_ICMS_ST_Ret_Dest = classe.ValorBaseCalculoSTRetDest;
                i.Valor_ICMS_ST_Ret_Dest = classe.ValorSTRetDest;
                i.Valor_do_ICMS_Próprio_do_Substituto = classe.Valor_do_ICMS_Próprio_do_Substituto;
                i.ICMS_Desoneracao = classe.ICMSDeson;
                // An empty relief reason is replaced by the constant "9"; any other value, null
                // included, is copied as it is.
                i.MotivoDesoneracao = (classe.MotivoDeson == "" ? "9" : classe.MotivoDeson);
                i.ICMS_Operacao = classe.ValorICMSOperacao;
                i.ICMS_Diferido = classe.ValoICMSDiferido;
                i.Percen_Dif = classe.PercentualDiferimento;
                i.Base_FCP = classe.Base_FCP;
                i.Aliquota_FCP = classe.Aliquota_FCP;
                i.Valor_FCP = classe.Valor_FCP;
                i.Base_FCP_ST = classe.Base_FCP_ST;
                i.Aliquota_FCP_ST = classe.Aliquota_FCP_ST;
                i.Valor_FCP_ST = classe.Valor_FCP_ST;
                i.Base_FCP_Ret = classe.Base_FCP_Ret;
                i.Aliquota_FCP_Ret = classe.Aliquota_FCP_Ret;
                i.Valor_FCP_Ret = classe.Valor_FCP_Ret;
                i.Qtd_Tributada_BC_Mono = classe.Qtd_Tributada_BC_Mono;
                i.Aliquota_adRem_ICMS = classe.Aliquota_adRem_ICMS;
                i.Valor_Tributado_BC_Mono = classe.Valor_Tributado_BC_Mono;
                i.Qtd_Tributada_BC_Mono_Reten = classe.Qtd_Tributada_BC_Mono_Reten;
                i.Aliquota_adRem_ICMS_Reten = classe.Aliquota_adRem_ICMS_Reten;
                i.Valor_Tributado_BC_Mono_Reten = classe.Valor_Tributado_BC_Mono_Reten;
                i.Percentual_Reducao_Aliquota_AdRem = classe.Percentual_Reducao_Aliquota_AdRem;
                i.Motivo_Reducao_AdRem = classe.Motivo_Reducao_AdRem;
                i.Qtd_Tributada_BC_Mono_Retido = classe.Qtd_Tributada_BC_Mono_Retido;
                i.Aliquota_adRem_ICMS_Retido = classe.Aliquota_adRem_ICMS_Retido;
                i.Valor_Tributado_BC_Mono_Retido = classe.Valor_Tributado_BC_Mono_Retido;
                return i;
            }
            else
                return new NFModelo5565_lib.ItemNF.Impostos.ICMS();
        }

        /// <summary>
        /// Interstate ICMS group for the item, copied field by field; null when the item has no
        /// such row.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.ICMSINTERESTAUAL getICMSINTERESTAUALItem(long id_nota, long id_item, int origem)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classe = _dtNFModelo5565GetNFe.Itens_ICMS_InterEstaduais_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.ICMSINTERESTAUAL i = new NFModelo5565_lib.ItemNF.Impostos.ICMSINTERESTAUAL();
                i.Base_Calculo_ICMS_UF_Destino = classe.BaseCalculoICMSUFDestino;
                i.Aliquota_ICMS_UF_Destino = classe.AliquotaICMSUFDestino;
                i.Valor_ICMS_UF_Destino = classe.ValorICMSUFDestino;
                i.Valor_ICMS_UF_Remetente = classe.ValorICMSUFRemetente;
                i.Perc_ICMS_FCP_UF_Destino = classe.PercICMSFCPUFDestino;
                i.Valor_ICMS_FCP_UF_Destino = classe.ValorICMSFCPUFDestino;
                i.Aliquota_Inter_Envolvidas = classe.AliquotaInterEnvolvidas;
                i.Perc_Prov_ICMS_Interestadual = classe.PercProvICMSInterEstadual;
                i.Base_Calculo_FCP_UF_Destino = classe.Base_Calculo_FCP_UF_Destino;

                return i;
            }
            else
                return null;
        }

        /// <summary>
        /// IPI group for the item; null without a row. Producer CNPJ, seal code, seal quantity and
        /// the textual Enquadramento are fixed blanks or zero. The row's Valor fills both Valor and
        /// Valor_IPI.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IPI getIPIItem(long id_nota, long id_item)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe = _dtNFModelo5565GetNFe.Itens_IPI_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.IPI i = new NFModelo5565_lib.ItemNF.Impostos.IPI();
                i.Aliquota_IPI = classe.Aliquota;
                i.Base_Calculo = classe.BaseCalculo;
                i.CNPJ_Produtor = "";
                i.Codigo_Selo = "";
                i.CST = (NFModelo5565_lib.ItemNF.Impostos.eCST_IPI)classe.CST;
                i.Enquadramento = "";
                i.Quantidade_Selo = 0;
                i.Quantidade = classe.Quantidade;
                i.Valor = classe.Valor;
                i.Valor_IPI = classe.Valor;
                i.Codigo_Enquadramento = classe.CodigoEnquadramento;

                return i;
            }
            else
                return null;
        }

        /// <summary>
        /// Import-tax group for the item: base, IOF, value and customs expenses; null without a
        /// row.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.II getIIItem(long id_nota, long id_item)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao classe = _dtNFModelo5565GetNFe.Itens_Imposto_Importacao_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.II i = new NFModelo5565_lib.ItemNF.Impostos.II();
                i.Base_Calculo = classe.BaseCalculo;
                i.IOF = classe.IOF;
                i.Valor = classe.Valor;
                i.DespAdu = classe.DespesaAduaneira;

                return i;
            }
            else
                return null;
        }

        /// <summary>
        /// Fetches the item's import-declaration row and delegates the mapping to BuildDIItem,
        /// together with the addition and sequence worked out in getProdutos.
        /// </summary>
        private List<DeclaracaoImportacao> getDIItem(long id_nota, long id_item, string adicao, int seq, string pCodigo)
        {
            return BuildDIItem(_dtNFModelo5565GetNFe.Itens_Declaracao_Importacao_SelectByNotaFiscalID(id_nota, id_item), adicao, seq, pCodigo);
        }

        /// <summary>
        /// Turns one declaration row into a list holding a single declaration with a single
        /// addition. A null row gives null, which getProdutos treats as no DI.
        /// </summary>
        private static List<DeclaracaoImportacao> BuildDIItem(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao classe, string adicao, int seq, string pCodigo)
        {
            if (classe != null)
            {
                List<DeclaracaoImportacao> list = new List<DeclaracaoImportacao>();

                DeclaracaoImportacao di = new DeclaracaoImportacao();
                di.Numero = classe.NumeroDI;
                di.Data = classe.DataDI;
                di.Local_Desembaraco = classe.LocalDesembaraco;
                di.Data_Desembaraco = classe.DataDesembaraco;
                di.UF_Desembaraco = classe.UFDesembaraco;
                // ViaTransporte and TipoIntermedio must be integer text; int.Parse throws
                // FormatException on other text and ArgumentNullException on null, which aborts
                // the build.
                di.Via_Transporte = (eViaEransporteInternacional)int.Parse(classe.ViaTransporte);
                di.AFRMM = classe.ValorAFRMM;
                di.TipoIntermedio = (eIntermedio)int.Parse(classe.TipoIntermedio);
                di.CNPJTerceito = classe.CNPJ;
                di.UFTerceito = classe.UFTerceiro;
                di.Codigo_Exportador = classe.Exportador;

                di.Adicoes = new List<Adicao>();

                // The addition takes the item's Adicao, sequence and product code. For example,
                // Adicao "3" at sequence 2 gives Numero "3" and Sequencia "2", with a discount of
                // 0.
                Adicao ad = new Adicao();
                ad.Numero = adicao;
                ad.Sequencia = seq.ToString();
                ad.CodigoFabricante = pCodigo;
                ad.ValorDesconto = 0;

                di.Adicoes.Add(ad);
                list.Add(di);

                return list;
            }
            else
                return null;
        }

        /// <summary>
        /// PIS group for the item, with CST cast to the PIS enum; null when the item has no PIS
        /// row.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.PIS getPISItem(long id_nota, long id_item)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS classe = _dtNFModelo5565GetNFe.Itens_PIS_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.PIS p = new NFModelo5565_lib.ItemNF.Impostos.PIS();
                p.CST = (NFModelo5565_lib.ItemNF.Impostos.eCST_PIS)classe.CST;
                p.Aliquota = classe.Aliquota;
                p.Aliquota_Reais = classe.AliquotaReais;
                p.Base_Calculo = classe.BaseCalculo;
                p.Quantidade = classe.Quantidade;
                p.Valor = classe.Valor;

                return p;
            }
            else
                return null;
        }

        /// <summary>
        /// COFINS group mapped the same way as PIS; null when the item has no COFINS row.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.COFINS getCofinsItem(long id_nota, long id_item)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_COFINS classe = _dtNFModelo5565GetNFe.Itens_COFINS_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.COFINS c = new NFModelo5565_lib.ItemNF.Impostos.COFINS();
                c.CST = (NFModelo5565_lib.ItemNF.Impostos.eCST_COFINS)classe.CST;
                c.Aliquota = classe.Aliquota;
                c.Aliquota_Reais = classe.AliquotaReais;
                c.Base_Calculo = classe.BaseCalculo;
                c.Quantidade = classe.Quantidade;
                c.Valor = classe.Valor;

                return c;
            }
            else
                return null;
        }

        /// <summary>
        /// ISSQN group for the item; null without a row. The incidence municipality and the country
        /// code are read with .Value, so a row missing either throws InvalidOperationException.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.ISSQN getISSQNItem(long id_nota, long id_item)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_ISSQN classe = _dtNFModelo5565GetNFe.Itens_ISSQN_SelectByNotaFiscalID(id_nota, id_item);

            if (classe != null)
            {
                NFModelo5565_lib.ItemNF.Impostos.ISSQN s = new NFModelo5565_lib.ItemNF.Impostos.ISSQN()
                {
                    Base_Calculo = classe.BaseCalculo,
                    Aliquota = classe.Aliquota,
                    Codidgo_municipio = classe.CodigoMunicipioFatoGerador,
                    Codigo_LS = classe.ItemListaServicos,
                    Valor = classe.Valor,
                    Deducao = classe.ValorDeducao,
                    Outro = classe.Outro,
                    DescIncond = classe.DescIncond,
                    DescCond = classe.DescCond,
                    ISSRet = classe.ISSRet,
                    indISS = (eIndicadorExigibilidadeISS)classe.IndISS,
                    Codigo_Servico = classe.CodigoServico,
                    Codigo_municipio = classe.CodigoMunicipioIncideImposto.Value,
                    Codigo_pais = classe.CodigoPais.Value,
                    Processo = classe.NumeroProcesso,
                    Ind_Incentivo = classe.IndIncentivo
                };

                return s;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds the item's IBS/CBS group, or returns null when the row lacks a CST or
        /// classification. The header fields are always filled from the row; the detailed Geral
        /// block is only added under the condition below.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS getIBSCBSItem(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe, bool importacaoHomologacao = false)
        {
            if (!TemDadosIBSCBS(classe))
            {
                return null;
            }

            var ibscbs = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS()
            {
                CST = classe.CST.Trim(),
                ClassificacaoTributaria = classe.ClassificacaoTributaria.Trim(),
                IndicadorDoacao = classe.IndicadorDoacao
            };

            // Geral is built when the base or the IBS value is positive, or in the homologation
            // case where the trimmed CST and classification equal the two literals shown.
            // Otherwise the group carries only CST, classification and the donation indicator.
            if (classe.BaseCalculo > 0 || classe.ValorIBS > 0 || (importacaoHomologacao && classe.CST.Trim() == "000" && classe.ClassificacaoTributaria.Trim() == "000001"))
            {
                ibscbs.Geral = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Geral()
                {
                    BaseCalculo = classe.BaseCalculo,
                    ValorIBS = classe.ValorIBS > 0 ? classe.ValorIBS : (classe.ValorIBSUF ?? 0) + (classe.ValorIBSMun ?? 0),
                    IBSUF = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_UF()
                    {
                        Aliquota = classe.AliqIBSUF ?? 0,
                        Valor = classe.ValorIBSUF ?? 0,
                        Diferimento = getIBSCBSDiferimento(classe.IBSUF_PercDif, classe.IBSUF_Dif),
                        Devolucao = getIBSCBSDevolucao(classe.IBSUF_Dev),
                        Reducao = getIBSCBSReducao(classe.IBSUF_PercRed, null)
                    },
                    IBSMun = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Municipio()
                    {
                        Aliquota = classe.AliqIBSMun ?? 0,
                        Valor = classe.ValorIBSMun ?? 0,
                        Diferimento = getIBSCBSDiferimento(classe.IBSMun_PercDif, classe.IBSMun_Dif),
                        Devolucao = getIBSCBSDevolucao(classe.IBSMun_Dev),
                        Reducao = getIBSCBSReducao(classe.IBSMun_PercRed, null)
                    },
                    CBS = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CBS()
                    {
                        Aliquota = classe.AliqCBS ?? 0,
                        Valor = classe.ValorCBS ?? 0,
                        Diferimento = getIBSCBSDiferimento(classe.CBS_PercDif, classe.CBS_Dif),
                        Devolucao = getIBSCBSDevolucao(classe.CBS_Dev),
                        Reducao = getIBSCBSReducao(classe.CBS_PercRed, null)
                    },
                    TribCompraGov = getIBSCBSTribCompraGov(classe),
                    TribRegular = getIBSCBSTribRegular(classe),
                    EstornoCredito = getIBSCBSEstorno(classe.IBS_Estorno, classe.CBS_Estorno),
                    IBSCBSMono = getIBSCBSMono(classe),
                    TransferenciaCredito = getIBSCBSTransfCred(classe),
                    AjusteCompetencia = getIBSCBSAjusteCompet(classe),
                    CreditoPresumido = getIBSCBSCredPresOper(classe),
                    CredPresIBSZFM = getIBSCBSCredPresZFM(classe)
                };
            }

            return ibscbs;
        }

        /// <summary>
        /// True only for a non-null row whose CST and classification both contain something other
        /// than whitespace.
        /// </summary>
        private static bool TemDadosIBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if (classe == null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(classe.CST) &&
                   !string.IsNullOrWhiteSpace(classe.ClassificacaoTributaria);
        }

        /// <summary>
        /// Returns null unless the deferred value is positive. A percentage alone does not create
        /// the subgroup: 10% with value 0 gives null.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Diferimento getIBSCBSDiferimento(decimal? percentual, decimal? valor)
        {
            if ((valor ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Diferimento()
            {
                PercentualDiferimento = percentual ?? 0,
                ValorDiferimento = valor ?? 0
            };
        }

        /// <summary>
        /// A refund subgroup is created only for a positive refunded value.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Devolucao getIBSCBSDevolucao(decimal? valor)
        {
            if ((valor ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Devolucao()
            {
                ValorDevolvido = valor ?? 0
            };
        }

        /// <summary>
        /// Driven by the percentage only; a percentage of zero or less gives null. With the callers
        /// in this class the effective rate is always 0.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Reducao getIBSCBSReducao(decimal? percentual, decimal? aliquotaEfetiva)
        {
            if ((percentual ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Reducao()
            {
                PercentualReducao = percentual ?? 0,
                AliquotaEfetiva = aliquotaEfetiva ?? 0
            };
        }

        /// <summary>
        /// Returns null when all six rates and values are zero, negative or null. If any one is
        /// positive, all six are filled, with nulls as 0.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribCompraGov getIBSCBSTribCompraGov(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if ((classe.TribCompraGov_AliqIBSUF ?? 0) <= 0 && (classe.TribCompraGov_ValorIBSUF ?? 0) <= 0 &&
                (classe.TribCompraGov_AliqIBSMun ?? 0) <= 0 && (classe.TribCompraGov_ValorIBSMun ?? 0) <= 0 &&
                (classe.TribCompraGov_AliqCBS ?? 0) <= 0 && (classe.TribCompraGov_ValorCBS ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribCompraGov()
            {
                AliquotaIBSUF = classe.TribCompraGov_AliqIBSUF ?? 0,
                ValorIBSUF = classe.TribCompraGov_ValorIBSUF ?? 0,
                AliquotaIBSMun = classe.TribCompraGov_AliqIBSMun ?? 0,
                ValorIBSMun = classe.TribCompraGov_ValorIBSMun ?? 0,
                AliquotaCBS = classe.TribCompraGov_AliqCBS ?? 0,
                ValorCBS = classe.TribCompraGov_ValorCBS ?? 0
            };
        }

        /// <summary>
        /// Needs both regular-taxation codes to be filled in. Then at least one of the six rates or
        /// values must merely have a value, so an explicit 0 is enough, unlike the positive checks
        /// used elsewhere.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribRegular getIBSCBSTribRegular(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if (string.IsNullOrWhiteSpace(classe.TribReg_CSTReg) || string.IsNullOrWhiteSpace(classe.TribReg_ClassificacaoTributariaReg))
            {
                return null;
            }

            if (!classe.TribReg_AliqEfetUF.HasValue &&
                !classe.TribReg_ValorUF.HasValue &&
                !classe.TribReg_AliqEfetMun.HasValue &&
                !classe.TribReg_ValorMun.HasValue &&
                !classe.TribReg_AliqEfetCBS.HasValue &&
                !classe.TribReg_ValorCBS.HasValue)
            {
                return null;
            }

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribRegular()
            {
                CSTReg = classe.TribReg_CSTReg,
                ClassificacaoTributariaReg = classe.TribReg_ClassificacaoTributariaReg,
                AliqEfetUF = classe.TribReg_AliqEfetUF.GetValueOrDefault(),
                ValorUF = classe.TribReg_ValorUF.GetValueOrDefault(),
                AliqEfetMun = classe.TribReg_AliqEfetMun.GetValueOrDefault(),
                ValorMun = classe.TribReg_ValorMun.GetValueOrDefault(),
                AliqEfetCBS = classe.TribReg_AliqEfetCBS.GetValueOrDefault(),
                ValorCBS = classe.TribReg_ValorCBS.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Null when neither reversed amount is positive; otherwise both are set, with null as 0.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_EstornoCred getIBSCBSEstorno(decimal? valorIBS, decimal? valorCBS)
        {
            if ((valorIBS ?? 0) <= 0 && (valorCBS ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_EstornoCred()
            {
                ValorIBSEstornado = valorIBS ?? 0,
                ValorCBSEstornado = valorCBS ?? 0
            };
        }

        /// <summary>
        /// Single-phase block built from four optional subgroups plus two item totals. Null when no
        /// single-phase field is meaningful.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBSMono getIBSCBSMono(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            // "Meaningful" means present and non-zero, so negative values count here, while most
            // other helpers in this class require a positive value.
            static bool HasMeaningfulMonoValue(decimal? value) => value.HasValue && value.Value != 0;

            var hasMonoData =
                HasMeaningfulMonoValue(classe.Mono_Qtd) ||
                HasMeaningfulMonoValue(classe.Mono_AdRemIBS) ||
                HasMeaningfulMonoValue(classe.Mono_AdRemCBS) ||
                HasMeaningfulMonoValue(classe.Mono_ValorIBS) ||
                HasMeaningfulMonoValue(classe.Mono_ValorCBS) ||
                HasMeaningfulMonoValue(classe.MonoReten_Qtd) ||
                HasMeaningfulMonoValue(classe.MonoReten_AdRemIBS) ||
                HasMeaningfulMonoValue(classe.MonoReten_ValorIBS) ||
                HasMeaningfulMonoValue(classe.MonoReten_AdRemCBS) ||
                HasMeaningfulMonoValue(classe.MonoReten_ValorCBS) ||
                HasMeaningfulMonoValue(classe.MonoRet_Qtd) ||
                HasMeaningfulMonoValue(classe.MonoRet_AdRemIBS) ||
                HasMeaningfulMonoValue(classe.MonoRet_ValorIBS) ||
                HasMeaningfulMonoValue(classe.MonoRet_AdRemCBS) ||
                HasMeaningfulMonoValue(classe.MonoRet_ValorCBS) ||
                HasMeaningfulMonoValue(classe.MonoDif_PercIBS) ||
                HasMeaningfulMonoValue(classe.MonoDif_ValorIBS) ||
                HasMeaningfulMonoValue(classe.MonoDif_PercCBS) ||
                HasMeaningfulMonoValue(classe.MonoDif_ValorCBS) ||
                HasMeaningfulMonoValue(classe.Mono_TotIBSMonoItem) ||
                HasMeaningfulMonoValue(classe.Mono_TotCBSMonoItem);

            // Every field checked by the subgroups below, and both totals, is already part of this
            // test, so a mono object is only created when at least one of them matters.
            if (!hasMonoData) return null;

            var mono = new NFModelo5565_lib.ItemNF.Impostos.IBSCBSMono();

            // Each subgroup is tested separately on its own fields and left null when none of them
            // is meaningful. For example, a row with only a retained quantity gets MonoRetencao
            // and nothing else.
            mono.MonoPadrao = (!HasMeaningfulMonoValue(classe.Mono_Qtd) &&
                               !HasMeaningfulMonoValue(classe.Mono_AdRemIBS) &&
                               !HasMeaningfulMonoValue(classe.Mono_AdRemCBS) &&
                               !HasMeaningfulMonoValue(classe.Mono_ValorIBS) &&
                               !HasMeaningfulMonoValue(classe.Mono_ValorCBS)) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_MonoPadrao()
                               {
                                   Quantidade = classe.Mono_Qtd ?? 0,
                                   AliquotaAdRemIBS = classe.Mono_AdRemIBS ?? 0,
                                   AliquotaAdRemCBS = classe.Mono_AdRemCBS ?? 0,
                                   ValorIBS = classe.Mono_ValorIBS ?? 0,
                                   ValorCBS = classe.Mono_ValorCBS ?? 0
                               };

            mono.MonoRetencao = (!HasMeaningfulMonoValue(classe.MonoReten_Qtd) &&
                                 !HasMeaningfulMonoValue(classe.MonoReten_AdRemIBS) &&
                                 !HasMeaningfulMonoValue(classe.MonoReten_ValorIBS) &&
                                 !HasMeaningfulMonoValue(classe.MonoReten_AdRemCBS) &&
                                 !HasMeaningfulMonoValue(classe.MonoReten_ValorCBS)) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_MonoReten()
                                 {
                                     Quantidade = classe.MonoReten_Qtd ?? 0,
                                     AliquotaIBS = classe.MonoReten_AdRemIBS ?? 0,
                                     ValorIBS = classe.MonoReten_ValorIBS ?? 0,
                                     AliquotaCBS = classe.MonoReten_AdRemCBS ?? 0,
                                     ValorCBS = classe.MonoReten_ValorCBS ?? 0
                                 };

            mono.MonoRetidoAnterior = (!HasMeaningfulMonoValue(classe.MonoRet_Qtd) &&
                                       !HasMeaningfulMonoValue(classe.MonoRet_AdRemIBS) &&
                                       !HasMeaningfulMonoValue(classe.MonoRet_ValorIBS) &&
                                       !HasMeaningfulMonoValue(classe.MonoRet_AdRemCBS) &&
                                       !HasMeaningfulMonoValue(classe.MonoRet_ValorCBS)) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_MonoRet()
                                       {
                                           Quantidade = classe.MonoRet_Qtd ?? 0,
                                           AliquotaIBS = classe.MonoRet_AdRemIBS ?? 0,
                                           ValorIBS = classe.MonoRet_ValorIBS ?? 0,
                                           AliquotaCBS = classe.MonoRet_AdRemCBS ?? 0,
                                           ValorCBS = classe.MonoRet_ValorCBS ?? 0
                                       };

            mono.MonoDiferimento = (!HasMeaningfulMonoValue(classe.MonoDif_PercIBS) &&
                                    !HasMeaningfulMonoValue(classe.MonoDif_ValorIBS) &&
                                    !HasMeaningfulMonoValue(classe.MonoDif_PercCBS) &&
                                    !HasMeaningfulMonoValue(classe.MonoDif_ValorCBS)) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_MonoDif()
                                    {
                                        PercentualDifIBS = classe.MonoDif_PercIBS ?? 0,
                                        ValorDifIBS = classe.MonoDif_ValorIBS ?? 0,
                                        PercentualDifCBS = classe.MonoDif_PercCBS ?? 0,
                                        ValorDifCBS = classe.MonoDif_ValorCBS ?? 0
                                    };

            // Both totals are set whenever the mono block exists, with null becoming 0.
            mono.TotalIBSMonoItem = classe.Mono_TotIBSMonoItem ?? 0;
            mono.TotalCBSMonoItem = classe.Mono_TotCBSMonoItem ?? 0;

            return mono;
        }

        /// <summary>
        /// Credit transfer is built when either the IBS or the CBS value is positive; both are then
        /// filled, with null as 0.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TransfCred getIBSCBSTransfCred(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if ((classe.TransfCred_ValorIBS ?? 0) <= 0 && (classe.TransfCred_ValorCBS ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TransfCred()
            {
                ValorIBS = classe.TransfCred_ValorIBS ?? 0,
                ValorCBS = classe.TransfCred_ValorCBS ?? 0
            };
        }

        /// <summary>
        /// Only the CBS value decides: a positive IBS adjustment with a CBS of 0 yields null. The
        /// period is copied as it is.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_AjusteCompet getIBSCBSAjusteCompet(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if ((classe.AjusteCompet_ValorCBS ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_AjusteCompet()
            {
                CompetenciaApuracao = classe.AjusteCompet_CompetApur,
                ValorIBS = classe.AjusteCompet_ValorIBS ?? 0,
                ValorCBS = classe.AjusteCompet_ValorCBS ?? 0
            };
        }

        /// <summary>
        /// Presumed credit requires a positive base. Its IBS and CBS subgroups appear as soon as
        /// any of their three fields is non-null, so explicit zeros still create them.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPresOper getIBSCBSCredPresOper(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if ((classe.CredPres_Base ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPresOper()
            {
                BaseCalculo = classe.CredPres_Base ?? 0,
                CodigoCredPres = classe.CredPres_Codigo,
                IBS = (classe.CredPres_IBS == null && classe.CredPres_PercIBS == null && classe.CredPres_IBS_CondSus == null) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPres_IBS()
                {
                    Percentual = classe.CredPres_PercIBS ?? 0,
                    Valor = classe.CredPres_IBS ?? 0,
                    ValorCondicaoSuspensiva = classe.CredPres_IBS_CondSus ?? 0
                },
                CBS = (classe.CredPres_CBS == null && classe.CredPres_PercCBS == null && classe.CredPres_CBS_CondSus == null) ? null : new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPres_CBS()
                {
                    Percentual = classe.CredPres_PercCBS ?? 0,
                    Valor = classe.CredPres_CBS ?? 0,
                    ValorCondicaoSuspensiva = classe.CredPres_CBS_CondSus ?? 0
                }
            };
        }

        /// <summary>
        /// Needs a period that is not just whitespace and a positive credit value; a null credit
        /// type becomes 0.
        /// </summary>
        private NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPresIBSZFM getIBSCBSCredPresZFM(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            if (string.IsNullOrWhiteSpace(classe.CredPresZFM_CompetApur) || (classe.CredPresZFM_Valor ?? 0) <= 0) return null;

            return new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPresIBSZFM()
            {
                CompetenciaApuracao = classe.CredPresZFM_CompetApur,
                TipoCredPresZFM = classe.CredPresZFM_Tipo ?? 0,
                ValorCredito = classe.CredPresZFM_Valor ?? 0
            };
        }

        /// <summary>
        /// Maps the IBS/CBS totals row. It returns null for a null row, or when base, IBS and CBS
        /// are all zero or less.
        /// </summary>
        private NFModelo5565_lib.TotalRTC.IBSCBSTotal getTotaisIBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais_IBSCBS classe)
        {
            if (classe == null) return null;
            if (classe.Base_IBSCBS <= 0 && classe.Valor_IBS <= 0 && classe.Valor_CBS <= 0) return null;

            return new NFModelo5565_lib.TotalRTC.IBSCBSTotal()
            {
                BaseCalculo = classe.Base_IBSCBS,
                IBS = classe.Valor_IBS_Total > 0 ? classe.Valor_IBS_Total : (classe.Valor_IBS_UF + classe.Valor_IBS_Mun),
                IBSUF = classe.Valor_IBS_UF,
                IBSMun = classe.Valor_IBS_Mun,
                CBS = classe.Valor_CBS,
                IBSUF_Diferimento = classe.IBS_UF_Diferimento,
                IBSMun_Diferimento = classe.IBS_Mun_Diferimento,
                CBS_Diferimento = classe.CBS_Diferimento,
                IBSUF_Devolucao = classe.IBS_UF_Devolucao,
                IBSMun_Devolucao = classe.IBS_Mun_Devolucao,
                CBS_Devolucao = classe.CBS_Devolucao,
                IBS_Estorno = classe.IBS_Estorno,
                CBS_Estorno = classe.CBS_Estorno,
                IBS_Mono = classe.Total_IBS_Mono,
                CBS_Mono = classe.Total_CBS_Mono,
                IBS_CredPres = classe.IBS_CredPres,
                IBS_CredPresCondSus = classe.IBS_CredPresCondSus,
                CBS_CredPres = classe.CBS_CredPres,
                CBS_CredPresCondSus = classe.CBS_CredPresCondSus,
                IBS_MonoReten = classe.Total_IBS_MonoReten,
                CBS_MonoReten = classe.Total_CBS_MonoReten,
                IBS_MonoRet = classe.Total_IBS_MonoRet,
                CBS_MonoRet = classe.Total_CBS_MonoRet
            };
        }

        /// <summary>
        /// Technical-contact group copied field by field; null when the note has no such row.
        /// </summary>
        private ResponsavelTecnico getResponsavelTecnico(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico classe)
        {
            if (classe != null)
            {
                return new ResponsavelTecnico()
                {
                    CNPJ = classe.CNPJ,
                    Contato = classe.Contato,
                    Email = classe.Email,
                    TeleFone = classe.TeleFone
                };
            }
            else
                return null;
        }

        #endregion Private Methods
    }
}
