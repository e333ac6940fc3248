/*
 * Builds tax records for the items of a model 62 invoice: two FUST/FUNTTEL rows per item, one
 * IBS/CBS row per item computed through CalculaImpostos, and invoice totals summed from the
 * IBS/CBS rows already attached to the items. The constructor loads the company's services and
 * active NATOP62 records once and indexes services by code. Later lookups of a service, an
 * operation nature or a service's UF ICMS categories go through per-instance dictionaries, so
 * repeated items do not query the database again. CriarItemIBSCBS throws InvalidOperationException
 * when a service, its CBS/IBS category, a NATOP62 or its IBS/CBS CST and ClassTrib cannot be
 * found. CriarTotaisIBSCBS only counts items whose Itens_IBSCBS is already set.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Enuns;
using System;
using System.Collections.Generic;
using System.Linq;
using ServicosModelo62DB = SyriVia.Classes.AcessoBanco.Cadastros.ServicosModelo62;
using NATOP62DB = SyriVia.Classes.AcessoBanco.Cadastros.NATOP62;
using NaturezaOperecaoDB = SyriVia.Classes.AcessoBanco.Cadastros.NaturezaOperecao;
using CategoriaICMSModelo62_UFsDB = SyriVia.Classes.AcessoBanco.Cadastros.CategoriaICMSModelo62_UFs;
using NotaFiscalModelo62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    /// <summary>
    /// Each instance is tied to one invoice, user, company and customer given at construction, and
    /// its caches last as long as the instance.
    /// </summary>
    public class NFModelo62FiscalFallbackHelper
    {
        private readonly UsuarioBO _usuario;
        private readonly NotaFiscalModelo62 _nota;
        private readonly ConfiguracoesNF62 _config62;
        private readonly Empresas _empresa;
        private readonly Pessoas _pessoa;
        private readonly ServicosModelo62DB _dtServicos62;
        private readonly NATOP62DB _dtNatop62;
        private readonly NaturezaOperecaoDB _dtNaturezaOp;
        private readonly CategoriaICMSModelo62_UFsDB _dtCategoriaIcms62;

        /// <summary>
        /// Holds every service of the user's company, loaded once in the constructor.
        /// </summary>
        private readonly List<ServicosModelo62> _servicos62;
        /// <summary>
        /// Only active records are kept, and ResolveNatop62 searches this list when an item has no
        /// usable NATOPID.
        /// </summary>
        private readonly List<NATOP62> _natops62;
        /// <summary>
        /// Lookups ignore case, and codes are trimmed before they are stored, so " s01 " and "S01"
        /// share a key.
        /// </summary>
        private readonly Dictionary<string, long> _servicoIdPorCodigo;
        /// <summary>
        /// A null result from the database is also stored, so an ID that does not exist is queried
        /// only once.
        /// </summary>
        private readonly Dictionary<long, ServicosModelo62> _servicoCache = new Dictionary<long, ServicosModelo62>();
        private readonly Dictionary<long, NaturezaOperecao> _naturezaCache = new Dictionary<long, NaturezaOperecao>();
        private readonly Dictionary<long, List<CategoriaICMSModelo62_UFs>> _categoriasIcmsCache = new Dictionary<long, List<CategoriaICMSModelo62_UFs>>();

        /// <summary>
        /// usuario and nota are required. A null config62 is replaced with default settings, and
        /// empresa or pessoa may be null, in which case UF and tax regime fall back to the invoice
        /// data or to empty or false.
        /// </summary>
        public NFModelo62FiscalFallbackHelper(UsuarioBO usuario, NotaFiscalModelo62 nota, ConfiguracoesNF62 config62, Empresas empresa, Pessoas pessoa)
        {
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
            _nota = nota ?? throw new ArgumentNullException(nameof(nota));
            _config62 = config62 ?? new ConfiguracoesNF62();
            _empresa = empresa;
            _pessoa = pessoa;
            _dtServicos62 = new ServicosModelo62DB(_usuario);
            _dtNatop62 = new NATOP62DB(_usuario);
            _dtNaturezaOp = new NaturezaOperecaoDB(_usuario);
            _dtCategoriaIcms62 = new CategoriaICMSModelo62_UFsDB(_usuario);

            _servicos62 = _dtServicos62.SelectListByEmpresaID(_usuario.EmpresaID.Value) ?? new List<ServicosModelo62>();
            // A null list from the database becomes an empty list, and inactive or null records
            // are dropped.
            _natops62 = _dtNatop62.SelectListByEmpresaID(_usuario.EmpresaID.Value)?.Where(x => x != null && x.Ativo).ToList() ?? new List<NATOP62>();
            _servicoIdPorCodigo = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            // When two services share a code after trimming and ignoring case, the first one
            // loaded keeps the key.
            foreach (var servico in _servicos62.Where(x => x != null))
            {
                var codigo = (servico.Codigo ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(codigo) && !_servicoIdPorCodigo.ContainsKey(codigo))
                {
                    _servicoIdPorCodigo[codigo] = servico.ServicoID;
                }
            }
        }

        /// <summary>
        /// Returns an empty list when item is null or the configuration does not enable
        /// FUST/FUNTTEL.
        /// </summary>
        public List<NFModelo62_itens_FUST_FUNTTEL> CriarFustFunttel(NFModelo62_Itens item, int cadastroID)
        {
            if (item == null || !_config62.PossuiFUSTFUNTTEL)
            {
                return new List<NFModelo62_itens_FUST_FUNTTEL>();
            }

            var valorProduto = item.ValorTotal;
            // The ICMS value counts toward the base unless the ICMS CST is deferral, in which case
            // zero is passed.
            var valorDifal = item.Itens_ICMS?.CST == eTributacaoICMS.DIFERIMENTO
                ? decimal.Zero
                : (item.Itens_ICMS?.Valor ?? decimal.Zero);

            // The base comes from NFModelo62ConfiguracaoFiscalHelper and is rounded before both
            // rates apply, so both rows share the same base.
            var baseCalculo = RoundCurrency(
                NFModelo62ConfiguracaoFiscalHelper.CalcularBaseFustFunttel(
                    valorProduto,
                    valorDifal,
                    item.Itens_ICMS?.Valor_FCP ?? decimal.Zero,
                    item.GetPis()?.Valor ?? decimal.Zero,
                    item.GetCofins()?.Valor ?? decimal.Zero,
                    _config62.EmitirBasePISCOFINSSemFCP));

            // Fixed rates of 1% and 0.5%. A base of 200.00 gives FUST 2.00 and FUNTTEL 1.00. A
            // base of 0.99 gives 0.0099, rounded to 0.01, and 0.00495, rounded to 0.00.
            return new List<NFModelo62_itens_FUST_FUNTTEL>
            {
                new NFModelo62_itens_FUST_FUNTTEL
                {
                    NotaFiscalID = item.NotaFiscalID,
                    NFItenID = item.NFItenID,
                    Tipo = "FUST",
                    Aliquota = 1m,
                    BaseCalculo = baseCalculo,
                    Valor = RoundCurrency(baseCalculo * 0.01m),
                    CadastroID = cadastroID
                },
                new NFModelo62_itens_FUST_FUNTTEL
                {
                    NotaFiscalID = item.NotaFiscalID,
                    NFItenID = item.NFItenID,
                    Tipo = "FUNTTEL",
                    Aliquota = 0.5m,
                    BaseCalculo = baseCalculo,
                    Valor = RoundCurrency(baseCalculo * 0.005m),
                    CadastroID = cadastroID
                }
            };
        }

        /// <summary>
        /// Returns null for a null item. Otherwise the checks run in this order: service, service
        /// CBS/IBS category, NATOP62, NATOP62 CST and ClassTrib. Each failure throws with the
        /// invoice ID and the item label in the message.
        /// </summary>
        public NFModelo62_Itens_IBSCBS CriarItemIBSCBS(NFModelo62_Itens item, int cadastroID)
        {
            if (item == null)
            {
                return null;
            }

            var servico = ResolveServico(item);
            if (servico == null)
            {
                throw new InvalidOperationException(
                    $"NF 62 {_nota.NotaFiscalID}: não foi possível resolver o Serviço do item {GetItemLabel(item)} pelo código '{item.Codigo}'.");
            }

            // A category ID that is missing, zero or negative counts as not configured.
            if (!servico.CategoriaCBSIBSID.HasValue || servico.CategoriaCBSIBSID.Value <= 0)
            {
                throw new InvalidOperationException(
                    $"NF 62 {_nota.NotaFiscalID}: serviço '{servico.Codigo}' do item {GetItemLabel(item)} sem Categoria CBS/IBS configurada.");
            }

            var natop62 = ResolveNatop62(item);
            if (natop62 == null)
            {
                throw new InvalidOperationException(
                    $"NF 62 {_nota.NotaFiscalID}: não foi possível resolver a NATOP62 do item {GetItemLabel(item)} para o fallback de IBS/CBS.");
            }

            if (string.IsNullOrWhiteSpace(natop62.IBSCBS_CST) || string.IsNullOrWhiteSpace(natop62.IBSCBS_ClassTrib))
            {
                throw new InvalidOperationException(
                    $"NF 62 {_nota.NotaFiscalID}: NATOP62 '{natop62.Codigo}' do item {GetItemLabel(item)} sem CST/ClassTrib de IBS/CBS.");
            }

            var categoriasIcms = ResolveCategoriasIcms(servico);
            // Origin and destination rows are matched by UF, ignoring case. Either one is null
            // when the service's category has no row for that UF.
            var categoriaOrigem = categoriasIcms.FirstOrDefault(x =>
                string.Equals(x.UF, GetEmitenteUF(), StringComparison.OrdinalIgnoreCase));
            var categoriaDestino = categoriasIcms.FirstOrDefault(x =>
                string.Equals(x.UF, GetDestinatarioUF(), StringComparison.OrdinalIgnoreCase));

            // The benefit code is the NATOP62 code whenever the NATOP62 ICMS CST is "51", even if
            // that code is null. Otherwise it takes the item's ICMS benefit code, then the NATOP62
            // code, then an empty string.
            var calculo = new CalculaImpostos(
                item.ValorUnit,
                item.QuantidadeFat,
                item.Desconto,
                item.Outro,
                servico.AliquotaPISPASEP,
                servico.AliquotaCOFINS,
                item.Itens_ICMS?.PercentualDiferimento ?? decimal.Zero,
                item.Itens_ICMS?.Base_FCP_Ret ?? decimal.Zero,
                item.Itens_ICMS?.Aliquota_FCP_Ret ?? decimal.Zero,
                natop62.ICMS_CST,
                natop62.PIS_CST,
                natop62.COFINS_CST,
                natop62.ICMS_CST?.Trim() == "51" ? natop62.Codigo_Beneficio : item.Itens_ICMS?.CodBeneficioFiscal ?? natop62.Codigo_Beneficio ?? string.Empty,
                item.Itens_ICMS?.ICMSDeson ?? decimal.Zero,
                categoriaOrigem,
                categoriaDestino,
                item.CodigoClassificacao ?? string.Empty,
                _config62.EmitirBasePISCOFINSSemICMS,
                _config62.EmitirBasePISCOFINSSemFCP,
                _config62.EmitirBaseIBSCBSSemPISCOFINS,
                EmitenteEhSimples(),
                _nota.DataEmissao.Year,
                ResolveIEDestino(servico, categoriasIcms),
                servico,
                natop62,
                _nota,
                _config62,
                _empresa,
                _pessoa,
                _usuario);

            // A null result from the calculation is passed on as null.
            var itemIBS = calculo.CriarItemIBSCBS(_nota.NotaFiscalID, item.NFItenID, cadastroID);
            if (itemIBS == null)
            {
                return null;
            }

            // The keys and cadastroID are overwritten from the item, so the row always matches the
            // item even if the calculator set them differently.
            itemIBS.NotaFiscalID = item.NotaFiscalID;
            itemIBS.NFItenID = item.NFItenID;
            itemIBS.CadastroID = cadastroID;
            return itemIBS;
        }

        /// <summary>
        /// Returns null when no item has IBS/CBS data. A null itens sequence and null items count
        /// as no data.
        /// </summary>
        public NFModelo62_Totais_IBSCBS CriarTotaisIBSCBS(IEnumerable<NFModelo62_Itens> itens, long notaFiscalID, int cadastroID)
        {
            decimal bcIBSCBS = 0;
            decimal ibs = 0;
            decimal ibsUF = 0;
            decimal ibsMun = 0;
            decimal cbs = 0;
            decimal ibsUFDif = 0;
            decimal ibsMunDif = 0;
            decimal cbsDif = 0;
            decimal ibsUFDev = 0;
            decimal ibsMunDev = 0;
            decimal cbsDev = 0;
            decimal ibsEstorno = 0;
            decimal cbsEstorno = 0;
            var encontrou = false;

            // Sums stay unrounded while looping, and each total is rounded once at the end. Two
            // items of 0.005 each therefore give 0.01 instead of 0.00 + 0.00.
            foreach (var item in itens ?? Enumerable.Empty<NFModelo62_Itens>())
            {
                var itemIBS = item?.Itens_IBSCBS;
                // Rows with no CST, no classification and no positive base or values are left out
                // of every sum.
                if (!TemDadosIBSCBS(itemIBS))
                {
                    continue;
                }

                encontrou = true;
                bcIBSCBS += itemIBS.BaseCalculo;
                ibs += itemIBS.ValorIBS;
                ibsUF += itemIBS.ValorIBSUF ?? 0m;
                ibsMun += itemIBS.ValorIBSMun ?? 0m;
                cbs += itemIBS.ValorCBS ?? 0m;
                ibsUFDif += itemIBS.IBSUF_Diferimento ?? 0m;
                ibsMunDif += itemIBS.IBSMun_Diferimento ?? 0m;
                cbsDif += itemIBS.CBS_Diferimento ?? 0m;
                ibsUFDev += itemIBS.IBSUF_Devolucao ?? 0m;
                ibsMunDev += itemIBS.IBSMun_Devolucao ?? 0m;
                cbsDev += itemIBS.CBS_Devolucao ?? 0m;
                ibsEstorno += itemIBS.IBS_Estorno ?? 0m;
                cbsEstorno += itemIBS.CBS_Estorno ?? 0m;
            }

            if (!encontrou)
            {
                return null;
            }

            return new NFModelo62_Totais_IBSCBS
            {
                NotaFiscalID = notaFiscalID,
                CadastroID = cadastroID,
                BaseCalculo = RoundCurrency(bcIBSCBS),
                IBSUF = RoundCurrency(ibsUF),
                IBSMun = RoundCurrency(ibsMun),
                IBS = RoundCurrency(ibs > 0 ? ibs : ibsUF + ibsMun),
                CBS = RoundCurrency(cbs),
                IBSUF_Diferimento = RoundCurrency(ibsUFDif),
                IBSMun_Diferimento = RoundCurrency(ibsMunDif),
                CBS_Diferimento = RoundCurrency(cbsDif),
                IBSUF_Devolucao = RoundCurrency(ibsUFDev),
                IBSMun_Devolucao = RoundCurrency(ibsMunDev),
                CBS_Devolucao = RoundCurrency(cbsDev),
                IBS_Estorno = RoundCurrency(ibsEstorno),
                CBS_Estorno = RoundCurrency(cbsEstorno)
            };
        }

        /// <summary>
        /// The item's own ServicoID is used first. The code lookup built in the constructor is
        /// tried only when that ID is zero or negative.
        /// </summary>
        private ServicosModelo62 ResolveServico(NFModelo62_Itens item)
        {
            long servicoID = item.ServicoID;
            if (servicoID <= 0)
            {
                var codigo = (item.Codigo ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(codigo) && _servicoIdPorCodigo.TryGetValue(codigo, out var id))
                {
                    servicoID = id;
                }
            }

            if (servicoID <= 0)
            {
                return null;
            }

            // Returns the cached entry even when it is null, so an ID the database did not find
            // stays null without another query.
            if (!_servicoCache.TryGetValue(servicoID, out var servico))
            {
                servico = _dtServicos62.SelectByID(servicoID);
                _servicoCache[servicoID] = servico;
            }

            return servico;
        }

        /// <summary>
        /// A positive NATOPID is read directly from the database and used if it is active.
        /// Otherwise the active list is filtered by CFOP and by ICMS, PIS and COFINS CST.
        /// </summary>
        private NATOP62 ResolveNatop62(NFModelo62_Itens item)
        {
            if (item.NATOPID > 0)
            {
                var apontada = _dtNatop62.SelectByID(item.NATOPID);
                if (apontada != null && apontada.Ativo)
                {
                    return apontada;
                }
            }

            // CFOP is turned to text and reduced to digits so it compares with the digits of the
            // nature code.
            var cfop = OnlyDigits(item.CFOP.ToString());
            var icmsCst = NormalizeIcmsCst(item.Itens_ICMS?.CST);
            var pisCst = NormalizePisCofinsCst(item.GetPis()?.CST);
            var cofinsCst = NormalizePisCofinsCst(item.GetCofins()?.CST);
            var codigoBeneficio = (item.Itens_ICMS?.CodBeneficioFiscal ?? string.Empty).Trim();

            // An empty item value turns its filter into a wildcard. An ICMS CST that does not map
            // to a code therefore matches every NATOP62.
            var candidatas = _natops62
                .Where(x => NaturezaCompativelComCfop(x, cfop))
                .Where(x => string.IsNullOrWhiteSpace(icmsCst) || string.Equals(Normalize2(x.ICMS_CST), icmsCst, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrWhiteSpace(pisCst) || string.Equals(Normalize2(x.PIS_CST), pisCst, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrWhiteSpace(cofinsCst) || string.Equals(Normalize2(x.COFINS_CST), cofinsCst, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The benefit code narrows the candidates only when at least one candidate matches it.
            // If none match, the earlier candidates are kept.
            if (!string.IsNullOrWhiteSpace(codigoBeneficio))
            {
                var comBeneficio = candidatas
                    .Where(x => string.Equals((x.Codigo_Beneficio ?? string.Empty).Trim(), codigoBeneficio, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (comBeneficio.Count > 0)
                {
                    candidatas = comBeneficio;
                }
            }

            // A match counts only when exactly one candidate is left. Zero or several candidates
            // give null, and CriarItemIBSCBS then throws.
            return candidatas.Count == 1 ? candidatas[0] : null;
        }

        /// <summary>
        /// Without a CFOP on the item every NATOP62 passes. With one, a NATOP62 without a
        /// resolvable nature is rejected.
        /// </summary>
        private bool NaturezaCompativelComCfop(NATOP62 natop62, string cfop)
        {
            if (string.IsNullOrWhiteSpace(cfop))
            {
                return true;
            }

            var natureza = ResolveNatureza(natop62?.NaturezaID ?? 0);
            if (natureza == null)
            {
                return false;
            }

            return string.Equals(OnlyDigits(natureza.Codigo), cfop, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The ID is cast to int for the data call. Null results are cached the same way as
        /// services.
        /// </summary>
        private NaturezaOperecao ResolveNatureza(long naturezaID)
        {
            if (naturezaID <= 0)
            {
                return null;
            }

            if (!_naturezaCache.TryGetValue(naturezaID, out var natureza))
            {
                natureza = _dtNaturezaOp.SelectByID((int)naturezaID);
                _naturezaCache[naturezaID] = natureza;
            }

            return natureza;
        }

        /// <summary>
        /// A service with no ICMS category gets a new empty list that is not cached. A list found
        /// in the database is cached by category ID and shared across calls.
        /// </summary>
        private List<CategoriaICMSModelo62_UFs> ResolveCategoriasIcms(ServicosModelo62 servico)
        {
            if (servico == null || servico.CategoriaICMSModelo62ID <= 0)
            {
                return new List<CategoriaICMSModelo62_UFs>();
            }

            if (!_categoriasIcmsCache.TryGetValue(servico.CategoriaICMSModelo62ID, out var categorias))
            {
                categorias = _dtCategoriaIcms62.SelectListByCategoriaICMSID(servico.CategoriaICMSModelo62ID) ?? new List<CategoriaICMSModelo62_UFs>();
                _categoriasIcmsCache[servico.CategoriaICMSModelo62ID] = categorias;
            }

            return categorias;
        }

        /// <summary>
        /// Without a company the issuer is treated as not Simples Nacional.
        /// </summary>
        private bool EmitenteEhSimples()
        {
            if (_empresa == null)
            {
                return false;
            }

            return SistemaTributacaoPolicy.EhSimplesNacional(_empresa.SistTributacao);
        }

        /// <summary>
        /// Keeps only digits. An empty or all-zero value becomes empty, so "000" gives "", and
        /// "12.345" gives "12345".
        /// </summary>
        private static string NormalizarIEDestino(string ieUfDestino)
        {
            var normalizada = Utils.FiltraNumeros(ieUfDestino ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalizada) || normalizada.Trim('0').Length == 0)
            {
                return string.Empty;
            }

            return normalizada.Trim();
        }

        private string GetEmitenteUF()
        {
            // The UF on the invoice's issuer is preferred over the company UF, then trimmed and
            // uppercased to match category rows.
            return (_nota?.Emitente?.UF ?? _empresa?.UF ?? string.Empty).Trim().ToUpperInvariant();
        }

        private string GetDestinatarioUF()
        {
            // The UF on the invoice's recipient is preferred over the customer UF.
            return (_nota?.Destinatario?.UF ?? _pessoa?.UF ?? string.Empty).Trim().ToUpperInvariant();
        }

        private string ResolveIEDestinoFromNota()
        {
            return NormalizarIEDestino(_nota?.Emitente?.IE_UF_Destino);
        }

        /// <summary>
        /// Gives an IE only for interstate operations. It is empty when either UF is missing or
        /// both UFs are equal, and otherwise comes from the category row of the recipient's UF.
        /// </summary>
        private string ResolveIEDestinoFromCategoria(IEnumerable<CategoriaICMSModelo62_UFs> categoriasIcms)
        {
            var emitenteUF = GetEmitenteUF();
            var ufDestinatario = GetDestinatarioUF();
            if (string.IsNullOrWhiteSpace(emitenteUF) ||
                string.IsNullOrWhiteSpace(ufDestinatario) ||
                emitenteUF == ufDestinatario)
            {
                return string.Empty;
            }

            var categoriaDestino = categoriasIcms?.FirstOrDefault(x =>
                string.Equals((x?.UF ?? string.Empty).Trim(), ufDestinatario, StringComparison.OrdinalIgnoreCase));

            return NormalizarIEDestino(categoriaDestino?.IE_UF_Destino);
        }

        /// <summary>
        /// An IE on the invoice takes precedence. The category IE is used only when the invoice IE
        /// is empty or all zeros, and categories are loaded here only if the caller passed none.
        /// </summary>
        private string ResolveIEDestino(ServicosModelo62 servico, IEnumerable<CategoriaICMSModelo62_UFs> categoriasIcms = null)
        {
            var ieNota = ResolveIEDestinoFromNota();
            if (!string.IsNullOrWhiteSpace(ieNota))
            {
                return ieNota;
            }

            if (categoriasIcms == null)
            {
                categoriasIcms = ResolveCategoriasIcms(servico);
            }

            return ResolveIEDestinoFromCategoria(categoriasIcms);
        }

        /// <summary>
        /// One non-empty text field or one positive amount is enough for a row to count.
        /// </summary>
        private static bool TemDadosIBSCBS(NFModelo62_Itens_IBSCBS itemIBS)
        {
            if (itemIBS == null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(itemIBS.CST) ||
                   !string.IsNullOrWhiteSpace(itemIBS.ClassificacaoTrib) ||
                   itemIBS.BaseCalculo > decimal.Zero ||
                   itemIBS.ValorIBS > decimal.Zero ||
                   (itemIBS.ValorIBSUF ?? decimal.Zero) > decimal.Zero ||
                   (itemIBS.ValorIBSMun ?? decimal.Zero) > decimal.Zero ||
                   (itemIBS.ValorCBS ?? decimal.Zero) > decimal.Zero;
        }

        /// <summary>
        /// Used in error messages. It prefers a positive item ID, then the code, then the
        /// description.
        /// </summary>
        private static string GetItemLabel(NFModelo62_Itens item)
        {
            if (item == null)
            {
                return "sem identificação";
            }

            if (item.NFItenID > 0)
            {
                return item.NFItenID.ToString();
            }

            if (!string.IsNullOrWhiteSpace(item.Codigo))
            {
                return item.Codigo;
            }

            return item.Descricao ?? "sem identificação";
        }

        /// <summary>
        /// Maps the enum to two-digit CST text used to compare with the NATOP62 CST. Values outside
        /// these six, and null, give empty text, which disables the ICMS filter.
        /// </summary>
        private static string NormalizeIcmsCst(eTributacaoICMS? cst)
        {
            if (!cst.HasValue)
            {
                return string.Empty;
            }

            switch (cst.Value)
            {
                case eTributacaoICMS.INTEGRAL:
                    return "00";
                case eTributacaoICMS.REDUCAOBC:
                    return "20";
                case eTributacaoICMS.ISENTA:
                    return "40";
                case eTributacaoICMS.NAOTRIBUTADA:
                    return "41";
                case eTributacaoICMS.DIFERIMENTO:
                    return "51";
                case eTributacaoICMS.OUTROS:
                    return "90";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Keeps the last two digits and pads a single digit with a leading zero: "1" gives "01"
        /// and "101" gives "01". Input without digits gives empty text, which disables the filter.
        /// </summary>
        private static string NormalizePisCofinsCst(string cst)
        {
            var valor = OnlyDigits(cst);
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            if (valor.Length == 1)
            {
                return "0" + valor;
            }

            if (valor.Length <= 2)
            {
                return valor;
            }

            return valor.Substring(valor.Length - 2);
        }

        /// <summary>
        /// Same two-digit rule as NormalizePisCofinsCst, applied to stored NATOP62 CSTs. An empty
        /// result falls through the length check unchanged.
        /// </summary>
        private static string Normalize2(string value)
        {
            var valor = OnlyDigits(value);
            if (valor.Length == 1)
            {
                return "0" + valor;
            }

            if (valor.Length <= 2)
            {
                return valor;
            }

            return valor.Substring(valor.Length - 2);
        }

        /// <summary>
        /// Null or whitespace gives empty text before Utils.FiltraNumeros is called.
        /// </summary>
        private static string OnlyDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return Utils.FiltraNumeros(value);
        }

        private static decimal RoundCurrency(decimal value)
        {
            // Midpoint values round away from zero, so 2.345 gives 2.35 where banker's rounding
            // would give 2.34.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
