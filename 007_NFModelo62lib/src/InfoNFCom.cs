/*
 * Builds an NF.InfoNFCom for one stored note. getInfoNFCom first copies emitter data from the
 * NFComCache into instance fields. It then loads the note header, both parties, the substitution,
 * the items with each tax table, the billing data and the totals by note id through
 * NFModelo62GetNFe. Each record goes to a private get method that maps it onto the NF, ItemNF and
 * TotalNF types, and per-item taxes are joined to items by NFItenID, with the first matching row
 * of each table taken. The emitter fields must be set before getIdentificacao and getSubstituicao
 * run, because both read them as fallbacks. Once everything is mapped, the ICMS partilha flag is
 * settled, and the destination IE is kept on the emitter only when that flag is true.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using NFModelo62_lib.ItemNF;
using NFModelo62_lib.ItemNF.Impostos;
using NFModelo62_lib.NF;
using NFModelo62_lib.TotalNF;
using SyriVia;
using SyriVia.Enuns;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NFModelo62_lib
{
    /// <summary>
    /// Holds state for one build at a time: getInfoNFCom overwrites the emitter fields on every
    /// call, and the mapping methods read them during that same call.
    /// </summary>
    public class InfoNFCom
    {
        /// <summary>
        /// User object handed to the NFModelo62_Erros and NFModelo62_Envio constructors on each
        /// call to getInfoNFCom.
        /// </summary>
        private UsuarioBO _userBO = new UsuarioBO
        {
            UserID = 1,
            Login = "admin@empresa.example"
        };
        /// <summary>
        /// Data access object recreated on every getInfoNFCom call; all the Select calls below go
        /// through it.
        /// </summary>
        private NFModelo62GetNFe _dtNFModelo62GetNFe;
        private NFModelo62_Erros _dtNFModelo62_Erros;
        private NFModelo62_Envio _dtNFModelo62_Envio;
        /// <summary>
        /// Emitter CNPJ from the cache; getSubstituicao uses it when the substitution row has no
        /// CNPJ of its own.
        /// </summary>
        private string _EmitenteCNPJ = "";
        /// <summary>
        /// Emitter UF from the cache, copied into Identificacao.Uf no matter what UF the note row
        /// holds.
        /// </summary>
        private string _EmitenteUF = "";
        private eAmbienteNFCom _Ambiente;
        /// <summary>
        /// Fallback municipality code, used by getIdentificacao when the note's fato gerador
        /// municipality is zero or negative.
        /// </summary>
        private int _EmitenteCodMunicipio;

        /// <summary>
        /// Entry point: returns a fully mapped note, or a partly empty one if some rows are
        /// missing. The header, recipient and emitter come back as empty objects when missing, but
        /// substitution, billing, IBS/CBS totals and additional info come back null.
        /// </summary>
        public NF.InfoNFCom getInfoNFCom(long id, string versao, bool TemProtocolo, NFComCache notafiscal)
        {
            // These assignments must come before the mapping calls below, because getIdentificacao
            // and getSubstituicao read the fields they set.
            _EmitenteCNPJ = notafiscal.EmitenteCNPJ;
            _EmitenteUF = notafiscal.EmitenteUF;
            _Ambiente = (eAmbienteNFCom)notafiscal.TipoAmbiente;
            _EmitenteCodMunicipio = notafiscal.EmitenteCodMunicipio;

            //BUSCANDO NOTA FISCAL
            _dtNFModelo62GetNFe = new NFModelo62GetNFe();
            _dtNFModelo62_Erros = new NFModelo62_Erros(_userBO);
            _dtNFModelo62_Envio = new NFModelo62_Envio(_userBO);
            // Every query is keyed by the same note id. Any single-row query may return null, and
            // each get method below handles its own null case.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 dtNF = _dtNFModelo62GetNFe.SelectNotaFiscalByID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario dtNFDestinatario = _dtNFModelo62GetNFe.SelectDestinatarioByNotaFiscalID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente dtNFEmitente = _dtNFModelo62GetNFe.SelectEmitenteByNotaFiscalID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao dtNFSubstituicao = _dtNFModelo62GetNFe.SelectSubstituicaoByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> dtNFItens = _dtNFModelo62GetNFe.SelectItensByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS> dtItensICMS = _dtNFModelo62GetNFe.SelectICMSByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS> dtItensIBSCBS = _dtNFModelo62GetNFe.Select_IBSCBS_ByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> dtItensPIS_COFINS = _dtNFModelo62GetNFe.SelectPIS_COFINS_ByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais> dtItensInter = _dtNFModelo62GetNFe.SelectICMSInterEstaduaisByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL> dtItensFustFunttel = _dtNFModelo62GetNFe.SelectFustFunttelByNotaFiscalID(id);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib> dtItensRetTrib = _dtNFModelo62GetNFe.Select_Retencao_ByNotaFiscalID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento dtFat = _dtNFModelo62GetNFe.SelecFaturamentotByNotaFiscalID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais dtTot = _dtNFModelo62GetNFe.SelectTotaisByNotaFiscalID(id);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS dtTotIBSCBS = _dtNFModelo62GetNFe.SelectTotaisIBSCBSByNotaFiscalID(id);
            // The technical responsible is built here from fixed values instead of being loaded,
            // so getRespTec always receives a non-null object.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_ResponsavelTec resp = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_ResponsavelTec();
            resp.CNPJ = "00000000000000";
            resp.Email = "contato@empresa.example";
            resp.Fone = "1900000000";
            resp.NomeContato = "Comercial";

            NF.InfoNFCom objetoInfo = new NF.InfoNFCom();

            // Mapping order matters only for Emitente, which receives objetoInfo and reads its
            // Destinatario and Produtos. Destinatario is already set at that point, but Produtos
            // is filled two lines later.
            objetoInfo.Identificacao = getIdentificacao(dtNF);
            objetoInfo.Destinatario = getDestinatario(dtNFDestinatario);
            // getEmitente computes TemPartilhaICMS before this note's items are assigned, so the
            // item check cannot find a matching code yet. The flag and IE_UF_Destino are computed
            // again below, after Produtos is set.
            objetoInfo.Emitente = getEmitente(dtNFEmitente, objetoInfo);
            objetoInfo.Substituicao = getSubstituicao(dtNFSubstituicao);
            objetoInfo.Produtos = getProdutos(dtNFItens, dtItensICMS, dtItensPIS_COFINS, dtItensIBSCBS, dtItensInter, dtItensFustFunttel, dtItensRetTrib);
            objetoInfo.Faturamento = getFaturamento(dtFat);
            // getTotais never returns null, which is what lets the next line assign IBSCBSTot
            // without a null check.
            objetoInfo.Totais = getTotais(dtTot);
            // IBSCBSTot ends up null when the note has no IBS/CBS totals row.
            objetoInfo.Totais.IBSCBSTot = getTotaisIBSCBS(dtTotIBSCBS);
            objetoInfo.InformacoesAdicionais = infoAdicionais(dtNF);
            objetoInfo.ResponsavelTec = getRespTec(resp);

            // The same normalization getEmitente applied to its own copy of the record. Repeating
            // it keeps this path correct even when dtNFEmitente is null and getEmitente returned
            // an empty emitter.
            string ieUfDestino = NormalizarIeUfDestino(dtNFEmitente?.IE_UF_Destino);
            // The emitter UF comes from the database row first. If that row is null, it falls back
            // to the mapped emitter address, which for an empty emitter is itself null, and the
            // check then returns false.
            objetoInfo.TemPartilhaICMS = TemPartilhaICMS(objetoInfo, dtNFEmitente?.UF ?? objetoInfo.Emitente?.Endereco?.Uf, ieUfDestino);
            if (objetoInfo.Emitente != null)
            {
                // This overwrites what getEmitente set. The IE goes out only when partilha
                // applies; otherwise the property is cleared to null.
                objetoInfo.Emitente.IE_UF_Destino = objetoInfo.TemPartilhaICMS ? ieUfDestino : null;
            }

            return objetoInfo;
        }

        /// <summary>
        /// Reduces an IE to the output of Utils.limpaNaoNumerico. It returns an empty string when
        /// that output is blank or made only of zeros, so a placeholder such as "0000" is treated
        /// as no IE.
        /// </summary>
        private static string NormalizarIeUfDestino(string ieUfDestino)
        {
            string ie = Utils.limpaNaoNumerico(ieUfDestino ?? string.Empty);
            // Trim('0') strips zeros from both ends. A value of only zeros, such as "000", becomes
            // "" and counts as empty, while "10203" keeps its inner zeros and passes.
            if (string.IsNullOrWhiteSpace(ie) || ie.Trim('0').Length == 0)
            {
                return string.Empty;
            }

            return ie.Trim();
        }

        /// <summary>
        /// Returns true only when all four conditions hold: both UFs are present, the UFs differ, a
        /// destination IE exists, and at least one item has a classification code in
        /// CodigosPartilhaICMS.
        /// </summary>
        private static bool TemPartilhaICMS(NF.InfoNFCom nf, string ufEmitente, string ieUfDestino)
        {
            // A null note, recipient or address gives an empty destination UF, which falls into
            // the false branch just below.
            string ufDestino = nf?.Destinatario?.Endereco?.Uf ?? string.Empty;
            if (string.IsNullOrWhiteSpace(ufEmitente) || string.IsNullOrWhiteSpace(ufDestino))
            {
                return false;
            }

            // The comparison ignores case and surrounding spaces, so "SP" and " sp" count as the
            // same state and give false.
            if (string.Equals(ufEmitente.Trim(), ufDestino.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Expects the output of NormalizarIeUfDestino, where an all-zero IE has already become
            // empty.
            if (string.IsNullOrWhiteSpace(ieUfDestino))
            {
                return false;
            }

            IEnumerable<ItemNFCom> itens = nf?.Produtos;
            // Null items and items without a Produto are skipped. With no items at all, Any
            // returns false. The code must match an entry of the set exactly, with the same case
            // and no padding.
            return (itens ?? Enumerable.Empty<ItemNFCom>()).Any(p => p?.Produto != null && CodigosPartilhaICMS.Contains(p.Produto.Cod_Classificacao));
        }

        /// <summary>
        /// Classification codes that make an interstate note subject to partilha in
        /// TemPartilhaICMS.
        /// </summary>
        private static readonly HashSet<string> CodigosPartilhaICMS = new HashSet<string>
        {
            "0400101", "0400201", "0400301", "0400401", "0400501", "0400601"
        };

        /// <summary>
        /// Maps the note header. A null row gives an empty Identificacao, not null.
        /// </summary>
        private Identificacao getIdentificacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 classe)
        {
            if (classe == null)
                return new Identificacao();

            // Chave is left empty here, and Processo is fixed rather than read from the row. The
            // numeric enums are cast directly, so a stored value outside an enum stays as an
            // unnamed number instead of failing.
            NF.Identificacao id = new NF.Identificacao
            {
                NotaFiscalID = classe.NotaFiscalID,
                Chave = "",
                Numero = classe.NumeroNF,
                Ambiente = (eAmbienteNFCom)classe.TipoAmbiente,
                Serie = classe.Serie,
                Tipo = (eTipoEmissao)classe.TipoEmissao,
                Finalidade = (eFinalidade)classe.Finalidade,
                Faturamento_Tipo = (eTipoFaturamento)classe.TipoFaturamento,
                Processo = eProcesso.Aplicativo_contribuinte,
                Emissao = classe.DataEmissao,
                Codigo_Municipio = classe.CodigoMunicipioFatoGerador > 0 ? classe.CodigoMunicipioFatoGerador : _EmitenteCodMunicipio,
                Uf = _EmitenteUF,
                IndPrePago = classe.IndPrePago
            };

            // The government purchase group is added only when both the entity type and the
            // reduction are present and the type is a defined TipoEnteGovernamental value. For
            // example, a type of 2 with no pRedutor leaves CompraGovernamental unset.
            if (classe.CompraGov_TipoEnte.HasValue && classe.CompraGov_pRedutor.HasValue && Enum.IsDefined(typeof(TipoEnteGovernamental), classe.CompraGov_TipoEnte.Value))
            {
                id.CompraGovernamental = new CompraGovernamental
                {
                    TipoEnteGovernamental = (TipoEnteGovernamental)classe.CompraGov_TipoEnte.Value,
                    PercentualReducao = classe.CompraGov_pRedutor.Value
                };
            }

            return id;
        }

        /// <summary>
        /// Maps the emitter and also sets nf.TemPartilhaICMS as a side effect. getInfoNFCom later
        /// replaces that value once items exist.
        /// </summary>
        private NF.Emitente getEmitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente classe, NF.InfoNFCom nf)
        {
            if (classe == null)
                return new NF.Emitente();

            // This writes the normalized IE back onto the database object, so later reads of
            // classe.IE_UF_Destino see the cleaned value.
            classe.IE_UF_Destino = NormalizarIeUfDestino(classe.IE_UF_Destino);
            nf.TemPartilhaICMS = TemPartilhaICMS(nf, classe.UF, classe.IE_UF_Destino);

            // Cnpj takes CNPJCPF as is through ToString, with no digit cleaning, unlike the
            // recipient below.
            NF.Emitente emitente = new NF.Emitente
            {
                Cnpj = classe.CNPJCPF.ToString(),
                Fantasia = classe.NomeFantasia,
                Nome = classe.Razao,
                IE = classe.IE,
                IE_UF_Destino = nf.TemPartilhaICMS ? classe.IE_UF_Destino : null,
                Endereco = new NF.Endereco
                {
                    Logradouro = classe.Logradouro,
                    Numero = classe.Numero,
                    Complemento = classe.Complemento,
                    Bairro = classe.Bairro,
                    Municipio = classe.Municipio,
                    Codigo_municipio = classe.Codigo_Mun,
                    Uf = classe.UF,
                    Cep = classe.CEP,
                    Pais = classe.Pais,
                    Codigo_pais = classe.Codigo_Pais ?? 1058, // valor padrão seguro
                    Fone = classe.Telefone
                },
                CRT = classe.CRT
            };

            return emitente;
        }

        /// <summary>
        /// Maps the recipient. A null row gives an empty Destinatario, and the flow falls through
        /// to that return.
        /// </summary>
        private NF.Destinatario getDestinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario classe)
        {
            if (classe != null)
            {
                // Only the digits of the document are kept, and their count decides below whether
                // it is stored as a CPF or a CNPJ.
                string cpfcnpj = Utils.limpaNaoNumerico(classe.CNPJCPF ?? string.Empty);
                NF.Destinatario nf = new NF.Destinatario
                {
                    Fantasia = classe.NomeFantasia,
                    Nome = classe.Razao,
                    IE = classe.IE ?? string.Empty,
                    IndicadorIE = classe.IndicadorIE,
                    IE_ISENTO = !string.IsNullOrEmpty(classe.IE) && classe.IE.IndexOf("isent", StringComparison.OrdinalIgnoreCase) >= 0,
                    ProdutorRural = (classe.TipoAssinante == 4),
                    Email = classe.Email,
                    IdEstrangeiro = classe.idEstrangeiro,
                    Endereco = new NF.Endereco
                    {
                        Logradouro = classe.Logradouro,
                        Numero = classe.Numero,
                        Complemento = classe.Complemento,
                        Bairro = classe.Bairro,
                        Municipio = classe.Municipio,
                        Codigo_municipio = classe.Codigo_Mun,
                        Uf = classe.UF,
                        Cep = classe.CEP,
                        Pais = classe.Pais,
                        Codigo_pais = classe.Codigo_Pais ?? 0,
                        Fone = classe.Telefone
                    },
                    Assinante = new NF.Assinante
                    {
                        Tipo_Assinante = classe.TipoAssinante,
                        Tipo_Utilizacao = classe.TipoUtilizacao,
                        Codigo_Assinante = classe.CodigoConsumidor,
                        Num_Contrato = classe.NumContrato,
                        Data_Inicio_Contrato = (classe.InicioContrato.ToString() == "") ? new DateTime() : classe.InicioContrato.Value,
                        Data_Fim_Contrato = (classe.FimContrato.ToString() == "") ? new DateTime() : classe.FimContrato.Value
                    }
                };

                // An empty document sets neither Cnpj nor Cpf.
                if (!string.IsNullOrEmpty(cpfcnpj))
                {
                    // More than 11 digits means CNPJ. For example, "12.345.678/0001-90" becomes 14
                    // digits and goes to Cnpj, while "123.456.789-01" becomes 11 digits and goes
                    // to Cpf.
                    if (cpfcnpj.Length > 11)
                        nf.Cnpj = cpfcnpj;
                    else
                        nf.Cpf = cpfcnpj;
                }
                return nf;
            }
            return new NF.Destinatario();
        }

        /// <summary>
        /// Turns each item row into an ItemNFCom and attaches its taxes by matching NFItenID in
        /// each tax list. A null item list gives an empty list.
        /// </summary>
        private List<ItemNFCom> getProdutos(List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> itens, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS> itens_icms, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> itens_pis_cofins, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS> itens_ibscbs, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais> itens_inter, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL> itens_fust, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib> itens_ret)
        {
            List<ItemNF.ItemNFCom> produtos = new List<ItemNF.ItemNFCom>();
            // Item numbers start at 1 and follow the order of the item list, not any id. For
            // example, three rows are numbered 1, 2 and 3.
            int n_item = 1;

            if (itens == null)
                return produtos;

            foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens linha in itens)
            {
                ItemNF.Produto item = new ItemNF.Produto
                {
                    Codigo = linha.Codigo,
                    Descricao = linha.Descricao,
                    Cod_Classificacao = linha.CodigoClassificacao,
                    CFOP = SyriVia.Utils.FiltraNumeros(linha.CFOP.ToString()),
                    Unidade_Med = (int)Enum.Parse(typeof(eUnidadeModelo62), linha.Unidade.ToString()),
                    CNPJLD = linha.CNPJLD,
                    CNPJCobrTerc = CnpjCobrancaTerceiros62.Normalizar(linha.CodigoClassificacao, linha.CNPJCobrTerc),
                    Quantidade_Fat = linha.QuantidadeFat,
                    Valor_unitario_item = linha.ValorUnit,
                    Desconto = linha.Desconto,
                    Valor_Outro = linha.Outro,
                    Valor_Total_Produto = linha.ValorTotal,
                    ICMS = getIcms(linha.NFItenID, itens_icms),
                    PIS = getPIS(linha.NFItenID, itens_pis_cofins),
                    COFINS = getCOFINS(linha.NFItenID, itens_pis_cofins),
                    FUST = getFUST(linha.NFItenID, itens_fust),
                    FUNTTEL = getFUNTTEL(linha.NFItenID, itens_fust),
                    IBSCBS = getIBSCBS(linha.NFItenID, itens_ibscbs),
                    ICMSINTERESTADUAL = getIcmsInter(linha.NFItenID, itens_inter),
                    RetTrib = getRetTrib(linha.NFItenID, itens_ret)
                };

                produtos.Add(new ItemNF.ItemNFCom
                {
                    N_Item = n_item++,
                    Produto = item
                });
            }
            return produtos;
        }
        /// <summary>
        /// Returns the first ICMS row for the item, or null when the list or the row is missing.
        /// </summary>
        private ItemNF.Impostos.ICMS getIcms(long id, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS> itens_icms)
        {
            if (itens_icms == null)
                return null;

            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS icms =
                itens_icms.FirstOrDefault(x => x.NFItenID == id);

            if (icms == null)
                return null;

            ItemNF.Impostos.eTributacaoICMS cst;
            // A CST whose text does not parse into eTributacaoICMS is replaced by INTEGRAL instead
            // of failing the note.
            if (!Enum.TryParse(icms.CST.ToString(), out cst))
                cst = ItemNF.Impostos.eTributacaoICMS.INTEGRAL;

            ItemNF.Impostos.ICMS classe = new ICMS
            {
                CST = cst,
                Base_ICMS = icms.BaseCalculo,
                Aliquota_ICMS = icms.Aliquota,
                Valor_ICMS = icms.Valor,
                Aliquota_FCP = icms.Aliquota_FCP,
                Valor_FCP = icms.Valor_FCP,
                Percentual_Reducao_BC = icms.PercReducaoBase,
                CodBeneficio = icms.CodBeneficioFiscal?.Trim() ?? string.Empty,
                Valor_ICMS_Deson = icms.ICMSDeson
            };
            return classe;
        }
        /// <summary>
        /// Both PIS and COFINS read the same list and tell rows apart by Tipo. Here Tipo must equal
        /// "PIS", ignoring case.
        /// </summary>
        private ItemNF.Impostos.PIS getPIS(long id, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> itens_pis_cofins)
        {
            if (itens_pis_cofins == null)
                return new ItemNF.Impostos.PIS();

            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS pis = itens_pis_cofins.FirstOrDefault(_pis => string.Equals(_pis?.Tipo, "PIS", StringComparison.OrdinalIgnoreCase) && _pis.NFItenID == id);
            if (pis == null)
                return new ItemNF.Impostos.PIS();

            // The raw CST is kept in CSTOriginal, so an invalid code stays visible even though CST
            // itself falls back to the enum default.
            string cstOriginal = pis.CST ?? string.Empty;
            eTributacaoPIS_COFINS cst = default;
            // Valid only when NFModelo62PisCofinsCst.TryNormalizarCodigoBanco accepts the code and
            // its output then parses as eTributacaoPIS_COFINS. If either step fails, valido is
            // false.
            bool valido = NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstOriginal, out string codigoBanco) && Enum.TryParse(codigoBanco, out cst);

            return new ItemNF.Impostos.PIS
            {
                RegistroInformado = true,
                CSTValido = valido,
                CSTOriginal = cstOriginal,
                CST = valido ? cst : default(eTributacaoPIS_COFINS),
                Base_PIS = pis.BaseCalculo,
                Aliquota_PIS = pis.Aliquota,
                Valor_PIS = pis.Valor
            };
        }
        /// <summary>
        /// Same as getPIS, but selects rows whose Tipo is "COFINS".
        /// </summary>
        private ItemNF.Impostos.COFINS getCOFINS(long id, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> itens_pis_cofins)
        {
            if (itens_pis_cofins == null)
                return new ItemNF.Impostos.COFINS();

            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS cofins = itens_pis_cofins.FirstOrDefault(_cofins => string.Equals(_cofins?.Tipo, "COFINS", StringComparison.OrdinalIgnoreCase) && _cofins.NFItenID == id);
            if (cofins == null)
                return new ItemNF.Impostos.COFINS();

            string cstOriginal = cofins.CST ?? string.Empty;
            eTributacaoPIS_COFINS cst = default;
            // Uses the same two-step validation as PIS, so a CST rejected there is rejected here
            // as well.
            bool valido = NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstOriginal, out string codigoBanco) && Enum.TryParse(codigoBanco, out cst);

            return new ItemNF.Impostos.COFINS
            {
                RegistroInformado = true,
                CSTValido = valido,
                CSTOriginal = cstOriginal,
                CST = valido ? cst : default(eTributacaoPIS_COFINS),
                Base_COFINS = cofins.BaseCalculo,
                Aliquota_COFINS = cofins.Aliquota,
                Valor_COFINS = cofins.Valor
            };
        }

        /// <summary>
        /// Trims Tipo before comparing, so "FUST " or "fust" both match. A null list or no match
        /// gives null.
        /// </summary>
        private ItemNF.Impostos.FUST getFUST(long id, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL> itens_fust_funttel)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL fust = itens_fust_funttel?.FirstOrDefault(x => x.NFItenID == id && string.Equals(x.Tipo?.Trim(), "FUST", StringComparison.OrdinalIgnoreCase));
            if (fust == null)
                return null;

            return new ItemNF.Impostos.FUST
            {
                Base_FUST = fust.BaseCalculo,
                Aliquota_FUST = fust.Aliquota,
                Valor_FUST = fust.Valor
            };
        }

        /// <summary>
        /// Reads the same list as getFUST but selects Tipo "FUNTTEL", using the same trimming and
        /// case rule.
        /// </summary>
        private ItemNF.Impostos.FUNTTEL getFUNTTEL(long id, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL> itens_fust_funttel)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL funttel = itens_fust_funttel?.FirstOrDefault(x => x.NFItenID == id && string.Equals(x.Tipo?.Trim(), "FUNTTEL", StringComparison.OrdinalIgnoreCase));
            if (funttel == null)
                return null;

            return new ItemNF.Impostos.FUNTTEL
            {
                Base_FUNTTEL = funttel.BaseCalculo,
                Aliquota_FUNTTEL = funttel.Aliquota,
                Valor_FUNTTEL = funttel.Valor
            };
        }

        /// <summary>
        /// Copies the first interstate ICMS row for the item field by field, or returns null when
        /// there is none.
        /// </summary>
        private ItemNF.Impostos.ICMSINTERESTADUAL getIcmsInter(long nfItemID, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais> itens)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais item = itens?.FirstOrDefault(x => x.NFItenID == nfItemID);
            if (item == null)
                return null;

            return new ItemNF.Impostos.ICMSINTERESTADUAL
            {
                CodigoUFDestino = item.CodigoUFDestino,
                BaseCalculoICMSUFDestino = item.BaseCalculoICMSUFDestino,
                PercICMSFCPUFDestino = item.PercICMSFCPUFDestino,
                AliquotaICMSUFDestino = item.AliquotaICMSUFDestino,
                ValorFCPUFDestino = item.ValorFCPUFDestino,
                ValorICMSUFDestino = item.ValorICMSUFDestino,
                ValorICMSUFRemetente = item.ValorICMSUFRemetente,
                CodigoBeneficioFiscalUFDest = item.CodigoBeneficioFiscalUFDest
            };
        }

        /// <summary>
        /// Copies the first withholding row for the item, or returns null when the list is null or
        /// has no row for it.
        /// </summary>
        private ItemNF.Impostos.RetTrib getRetTrib(long nfItemID, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib> itens)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib item = itens?.FirstOrDefault(x => x.NFItenID == nfItemID);
            if (item == null)
                return null;

            return new ItemNF.Impostos.RetTrib
            {
                PIS_Retencao = item.PIS_Retencao,
                COFINS_Retencao = item.COFINS_Retencao,
                CSLL_Retencao = item.CSLL_Retencao,
                Base_IRRF_Retencao = item.Base_IRRF_Retencao,
                IRRF_Retencao = item.IRRF_Retencao
            };
        }

        /// <summary>
        /// Returns null when there is no row, or when CST or the tax classification is blank after
        /// trimming, so the item carries no IBSCBS group.
        /// </summary>
        private ItemNF.Impostos.IBSCBS getIBSCBS(long nfItemID, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS> itens_ibscbs)
        {

            if (itens_ibscbs == null)
                return null;

            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS item = itens_ibscbs.FirstOrDefault(x => x.NFItenID == nfItemID);
            if (item == null)
                return null;

            string cst = (item.CST ?? string.Empty).Trim();
            string cClassTrib = (item.ClassificacaoTrib ?? string.Empty).Trim();

            // Regras do schema: CST e classificação tributária obrigatórios
            if (string.IsNullOrWhiteSpace(cst) || string.IsNullOrWhiteSpace(cClassTrib))
                return null;

            ItemNF.Impostos.IBSCBS classe = new IBSCBS();
            classe.CST = cst;
            classe.ClassificacaoTributaria = cClassTrib;
            classe.IndicadorDoacao = item.IndicadorDoacao;

            // The Geral block is built only when the base or the IBS value is positive. With both
            // at 0, only CST, classification and the donation flag are sent.
            if (item.BaseCalculo > 0m || item.ValorIBS > 0m)
            {
                classe.Geral = new IBSCBS_Geral
                {
                    BaseCalculo = item.BaseCalculo,
                    ValorIBS = item.ValorIBS,
                    IBSUF = new IBSCBS_UF
                    {
                        Aliquota = item.AliqIBSUF ?? 0m,
                        Valor = item.ValorIBSUF ?? 0m
                    },
                    IBSMun = new IBSCBS_Municipio
                    {
                        Aliquota = item.AliqIBSMun ?? 0m,
                        Valor = item.ValorIBSMun ?? 0m
                    },
                    CBS = new IBSCBS_CBS
                    {
                        Aliquota = item.AliqCBS ?? 0m,
                        Valor = item.ValorCBS ?? 0m
                    }
                };
            }
            return classe;
        }

        /// <summary>
        /// Maps the billing group, or returns null when the note has no billing row.
        /// </summary>
        private Faturamento getFaturamento(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento classe)
        {
            if (classe == null)
                return null;

            Faturamento tipoFat = new NF.Faturamento
            {
                Agencia = string.IsNullOrEmpty(classe.AgenciaNumero) ? 0 : int.Parse(Utils.limpaNaoNumerico(classe.AgenciaNumero)),
                Codigo_De_Barra = classe.CodigoBarras,
                Cod_Debito_Automatico = classe.CodigoDebitoAuto,
                Competencia_Fat = classe.CompetenciaFaturamento,
                Cod_Banco = classe.BancoNumero,
                Data_Vencimento_Fat = classe.DataVencimento,
                Fim_Periodo_uso = classe.PeriodoUsoFinal.HasValue ? classe.PeriodoUsoFinal.GetValueOrDefault() : DateTime.MinValue,
                Inicio_Periodo_uso = classe.PeriodoUsoInicial.HasValue ? classe.PeriodoUsoInicial.GetValueOrDefault() : DateTime.MinValue,
                CNPJFiscal_FatCentral = classe.CNPJFiscal_FatCentral,
                URLQRCodePIX = classe.URLQRCodePIX
            };
            return tipoFat;
        }
        /// <summary>
        /// Maps the substitution group, or returns null when the note replaces no other document.
        /// </summary>
        private Substituicao getSubstituicao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao classe)
        {
            if (classe == null)
                return null;

            Substituicao tipoSub = new NF.Substituicao
            {
                ID = classe.ID,
                ChaveNFComOriginal_Sub = classe.ChaveNFComOriginal_Sub,
                CNPJFiscal_Sub = Utils.limpaNaoNumerico(string.IsNullOrWhiteSpace(classe.CNPJFiscal_Sub) ? (_EmitenteCNPJ ?? string.Empty) : classe.CNPJFiscal_Sub),
                GrupoNFModelo_Sub = classe.GrupoNFModelo_Sub,
                ModeloDocumento_Sub = classe.ModeloDocumento_Sub,
                SerieDocumento_Sub = classe.SerieDocumento_Sub,
                NumeroDocumentoFiscal_Sub = classe.NumeroDocumentoFiscal_Sub,
                CompetenciaEmissao_Sub = classe.CompetenciaEmissao_Sub,
                Hash115_Sub = classe.Hash115_Sub ?? string.Empty,
                Motivo_Sub = classe.Motivo_Sub,
                NotaFiscalID = classe.NotaFiscalID
            };

            return tipoSub;
        }

        /// <summary>
        /// Never returns null. With no totals row, it returns a Totais holding an empty ICMSTotal,
        /// so the caller can set IBSCBSTot on it.
        /// </summary>
        private Totais getTotais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais totais)
        {
            if (totais == null)
                return new TotalNF.Totais
                {
                    ICMS = new TotalNF.ICMSTotal()
                };

            return new TotalNF.Totais
            {
                Total_NF = totais.Total_NF,
                Total_Prod_Serv = totais.Total_Prod_Serv,
                ICMS = new ICMSTotal
                {
                    Base_Calculo = totais.BaseCalculo_ICMS,
                    Valor_ICMS = totais.Valor_ICMS,
                    Valor_FCP = totais.Valor_FCP,
                    COFINS = totais.COFINS,
                    PIS = totais.PIS,
                    Valor_Funttel = totais.Valor_FUNTTEL,
                    Valor_Fust = totais.Valor_FUST
                }
            };
        }
        /// <summary>
        /// Returns null when there is no IBS/CBS totals row. Missing reversal amounts become 0.
        /// </summary>
        private IBSCBSTotal getTotaisIBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS t)
        {
            if (t == null)
                return null;

            return new IBSCBSTotal
            {
                BaseCalculo = t.BaseCalculo,
                IBS = t.IBS,
                IBSUF = t.IBSUF,
                IBSMun = t.IBSMun,
                CBS = t.CBS,
                IBS_Estorno = t.IBS_Estorno.GetValueOrDefault(),
                CBS_Estorno = t.CBS_Estorno.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Copies the technical responsible as is, or returns null when none is given.
        /// </summary>
        private NF.ResponsavelTec getRespTec(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_ResponsavelTec responsavelTec)
        {
            if (responsavelTec == null)
                return null;

            return new ResponsavelTec
            {
                CNPJ = responsavelTec.CNPJ,
                Email = responsavelTec.Email,
                Fone = responsavelTec.Fone,
                NomeContato = responsavelTec.NomeContato
            };
        }

        /// <summary>
        /// Builds the additional info from the fiscal text and two contributor texts, the
        /// observation followed by the Anatel text, in that order.
        /// </summary>
        private NF.InformacoesAdicionais infoAdicionais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 nf)
        {
            if (nf == null)
                return null;

            NF.InformacoesAdicionais info = new NF.InformacoesAdicionais();
            info.Info_Fisco = nf.InfoAdFisco;

            info.AddInfoContribuinte(nf.Observacao);
            info.AddInfoContribuinte(nf.InfoAdAnatel);

            // HasInformacao decides whether anything was collected; if nothing was, null is
            // returned so the group is left out.
            if (!info.HasInformacao())
                return null; //xml ignora o grupo inteiro

            return info;
        }
    }
}
