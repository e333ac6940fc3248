/*
 * Works out the taxes of one invoice item: ICMS with its interstate, destination-share and
 * poverty-fund parts, plus IPI, PIS, COFINS and the IBSCBS group. The constructor reads the
 * product, the operation nature and per-state ICMS category rows for the emitter and destination
 * states, and loads their rates, CSTs and flags into the Icms, Ipi, Pis and Cofins objects. The
 * constructor leaves Simples, Frete, Seguro, Despesas, Desconto and DataEmissao at their defaults,
 * so callers set these before calling Calc. Calc then runs the per-tax steps in a fixed order,
 * merges the ICMS on extra charges and fills the destination share or poverty-fund values. It
 * finishes with CalcRTC and Valor_final.
 */
using System;
using System.Linq;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Holds the state of one item between construction and Calc. The object is not reset, so a
    /// second Calc call runs again on values the first call already changed.
    /// </summary>
    public class CalculaImpostos
    {
        private BusinessObject.UsuarioBO _usuario;
        private bool _simples;
        private decimal _frete;
        private decimal _seguro;
        private decimal _despesas;
        private decimal _desconto;
        private Icms _icms;
        private IcmsInterEstadual _icms_interestadual;
        private Ipi _ipi;
        private bool _ipi_incide_valor_final;
        private decimal _valor_final;
        private decimal _total_nota;
        private decimal _quantidade;
        private decimal _valor_unitario;
        /// <summary>
        /// Holds the inverse of CompoeTotalNF. When true, the IPI step gets that flag and CalcRTC
        /// uses a zero IBS/CBS base.
        /// </summary>
        private bool _cfop_Nao_Incide_vlTotal_imposto;
        private decimal _aliqTributos;
        private decimal _tottrib;
        private string _fontetottrib;
        private bool _naoSujeitoaIPI;
        private bool _consumidorFinal;
        private string _uf_destinatario;
        private string _uf_emitente;
        private decimal _aliquota_icms_uf_destino;
        /// <summary>
        /// Comes from the destination state's category row. It is used for the destination-share
        /// calculation or for the FCP, FCP ST and retained FCP rates, depending on the branch in
        /// Calc.
        /// </summary>
        private decimal _PercICMSFCP;
        private bool _produtoImportado;
        /// <summary>
        /// Comes always from the emitter's row, unlike _ZerarBCST, which follows the recipient's
        /// state-registration rule.
        /// </summary>
        private bool _ZerarBC;
        private bool _ZerarBCST;
        private bool _Contribuinte;
        private SyriVia.Classes.AcessoDados.Cadastros.ProdutosModelo5565 _produto;
        private SyriVia.Classes.AcessoDados.Cadastros.NATOP _natop;
        private readonly string _codigoMunicipioIBS;

        public bool Simples { get => _simples; set => _simples = value; }
        public decimal Frete { get => _frete; set => _frete = value; }
        public decimal Seguro { get => _seguro; set => _seguro = value; }
        public decimal Despesas { get => _despesas; set => _despesas = value; }
        public decimal Desconto { get => _desconto; set => _desconto = value; }
        public Icms Icms { get => _icms; set => _icms = value; }
        public IcmsInterEstadual Icms_InterEstadual { get => _icms_interestadual; set => _icms_interestadual = value; }
        public Ipi Ipi { get => _ipi; set => _ipi = value; }
        public Pis Pis { get; set; }
        public Cofins Cofins { get; set; }
        public DateTime? DataEmissao { get; set; }
        public bool Ipi_incide_valor_final { get => _ipi_incide_valor_final; set => _ipi_incide_valor_final = value; }
        public decimal Valor_final { get => _valor_final; set => _valor_final = value; }
        public decimal Total_nota { get => _total_nota; set => _total_nota = value; }
        public bool Cfop_Nao_Incide_vlTotal_imposto { get => _cfop_Nao_Incide_vlTotal_imposto; set => _cfop_Nao_Incide_vlTotal_imposto = value; }
        public decimal AliqTributos { get => _aliqTributos; set => _aliqTributos = value; }
        public decimal TotTrib { get => _tottrib; set => _tottrib = value; }
        public string FonteTotTrib { get => _fontetottrib; set => _fontetottrib = value; }
        public bool NaoSujeitoaIPI { get => _naoSujeitoaIPI; set => _naoSujeitoaIPI = value; }
        public bool ConsumidorFinal { get => _consumidorFinal; set => _consumidorFinal = value; }
        /// <summary>
        /// Starts as an empty instance. CalcRTC replaces it with a new one, or sets it to null when
        /// the regime policy says to omit the group.
        /// </summary>
        public RtcIBSCBS IBSCBS { get; private set; } = new();
        public RtcIS IS { get; private set; } = new();

        /// <summary>
        /// Defaults to true when no operation nature is given. It gates the fixed 4, 7 or 12
        /// interstate rate chosen in Calc.
        /// </summary>
        private bool _AliqICMSAutomaticoInterEstadual = true;

        public CalculaImpostos(
            long id_produto,
            decimal quantidade,
            decimal valor_unitario,
            long natopid,
            string uf_destinatario,
            string uf_emitente,
            bool consumidorFinal,
            bool pessoa_fisica,
            string insc_Estadual,
            bool CompoeTotalNF,
            bool Contribuinte,
            BusinessObject.UsuarioBO usuario,
            SyriVia.Classes.AcessoDados.Cadastros.ProdutosModelo5565 _produto,
            SyriVia.Classes.AcessoDados.Cadastros.NATOP _natop,
            string codigoMunicipioIBS = null)
        {
            _usuario = usuario;

            this._produto = _produto;
            this._natop = _natop;
            // Trimmed once here so CalcRTC can test it for blank and pass it to the municipality
            // lookup; null stays null.
            _codigoMunicipioIBS = codigoMunicipioIBS?.Trim();

            SyriVia.Classes.AcessoDados.Cadastros.ProdutosModelo5565 produto = _produto;
            SyriVia.Classes.AcessoBanco.Cadastros.CategoriaICMSModelo5565_UFs bcategoriaicmsufs = new SyriVia.Classes.AcessoBanco.Cadastros.CategoriaICMSModelo5565_UFs(_usuario);
            SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs catIcms_Emitente = produto != null ? bcategoriaicmsufs.SelectByCategoriaICMSID_UF(produto.ICMSCategoriaID, uf_emitente) : null;
            SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs catIcms_Destinatario = produto != null ? bcategoriaicmsufs.SelectByCategoriaICMSID_UF(produto.ICMSCategoriaID, uf_destinatario) : null;
            SyriVia.Classes.AcessoDados.Cadastros.NATOP natop = this._natop;

            if (natop != null)
            {
                this._AliqICMSAutomaticoInterEstadual = natop.ICMS_Calc_INTerestadual;
                this._naoSujeitoaIPI = !natop.IPI_Sujeito;
            }
            this._quantidade = quantidade;
            this._valor_unitario = valor_unitario;
            this._uf_emitente = uf_emitente;
            this._uf_destinatario = uf_destinatario;
            this._icms = new Icms(quantidade, valor_unitario);
            // Sempre instancia o campo privado _ipi e a propriedade pública Ipi
            if (!_naoSujeitoaIPI)
            {
                _ipi = new Ipi(quantidade, valor_unitario);
            }
            else
            {
                // An item not subject to IPI still gets an Ipi object, so Calc can call it without
                // null checks. It is built with zero quantity and unit price instead of the item's
                // own.
                _ipi = new Ipi(0, 0);
            }
            // Inicializa PIS
            Pis = new Pis(quantidade, valor_unitario);
            // Inicializa COFINS
            Cofins = new Cofins(quantidade, valor_unitario);
            this._consumidorFinal = consumidorFinal;
            // IPI counts toward the final value only for a final consumer; this flag is passed on
            // to Icms.Calc.
            this._ipi_incide_valor_final = consumidorFinal;
            this._cfop_Nao_Incide_vlTotal_imposto = !CompoeTotalNF;
            this._Contribuinte = Contribuinte;

            if (natop != null)
            {
                this._naoSujeitoaIPI = !natop.IPI_Sujeito;
                // ICMS
                this._icms.Tipo_icms = (eTipoIcms)int.Parse(natop.ICMS_CST);
                // IPI
                if (natop.IPI_CST != "")
                {
                    this._ipi.Tipo_ipi = (eTipoIpi)int.Parse(natop.IPI_CST);
                }
                this._ipi.CodEnquadramento = natop.IPI_CodEnquadramento;
                // PIS
                this.Pis.Tipo_pis = (eTipoPis)int.Parse(natop.PIS_CST);
                // COFINS
                this.Cofins.Tipo_cofins = (eTipoCofins)int.Parse(natop.COFINS_CST);
            }

            if (produto != null)
            {
                this._aliqTributos = produto.AliquotaAproximadaTributos;
                // The approximate tax total is the item value times the product's percentage. For
                // example, 10 units at 5.00 with 20 gives 50.00 × 0.20 = 10.00.
                this._tottrib = (this._valor_unitario * this._quantidade) * (this._aliqTributos / 100);
                this._fontetottrib = produto.FonteAproximadaTributos;
                // Origin codes 1, 2, 3 and 8 mark the product as imported. That flag forces the 4
                // rate in Calc and is passed to IcmsInterEstadual.
                this._produtoImportado = produto.Origem == 1 || produto.Origem == 2 || produto.Origem == 3 || produto.Origem == 8 ? true : false;
                this._ipi.Aliq_ipi = produto.IPI_Aliquota;
                // Definir PIS/COFINS a partir do produto
                this.Pis.Aliquota = produto.PIS_Aliquota;
                this.Cofins.Aliquota = produto.COFINS_Aliquota;
            }

            // Both state rows must exist. If either is missing, every ICMS rate, reduction, FCP
            // percentage and zero-base flag below keeps its default.
            if (catIcms_Emitente != null && catIcms_Destinatario != null)
            {
                this._PercICMSFCP = catIcms_Destinatario.AliquotaFCP;
                this._icms.Intra_estadual = (uf_destinatario == uf_emitente);
                this._icms.Aliq_icms_intra = catIcms_Emitente.Aliquota;
                // Se for pessoa física ou IE isenta/vazia, usa a alíquota da UF do emitente (intra-estadual).
                // Caso contrário, usa a alíquota da UF do destinatário.
                this._icms.Aliq_icms = pessoa_fisica
                    ? catIcms_Emitente.Aliquota
                    : (insc_Estadual.ToLower() == "isento" ||
                       insc_Estadual.ToLower() == "" ||
                       insc_Estadual.ToLower() == "000000000000" ||
                       insc_Estadual.ToLower() == "isenta")
                       ? catIcms_Emitente.Aliquota
                       : catIcms_Destinatario.Aliquota;
                // The IVA comes from the destination row, while the reductions, credit rate and ad
                // rem values come from the emitter row.
                this._icms.Iva = catIcms_Destinatario.IVA;
                // A final consumer gets the emitter's reduction only when ReduzConsumidorFinal is
                // set, and otherwise 0; any other buyer always gets it.
                this._icms.Reducao_icms = consumidorFinal ? catIcms_Emitente.ReduzConsumidorFinal ? catIcms_Emitente.Reducao : 0 : catIcms_Emitente.Reducao;
                this._icms.Reducao_icms_st = catIcms_Emitente.ReducaoST; // AQUI PEGA A REDUÇÃO ST DA EMPRESA EMITENTE CONFORME SOLICITADO
                this._aliquota_icms_uf_destino = catIcms_Destinatario.Aliquota;
                this._icms.Aliquota_credito_sn = catIcms_Emitente.AliquotaCreditoSimplesNacional;
                this._ZerarBC = catIcms_Emitente.ZerarBC;
                this._ZerarBCST = pessoa_fisica
                    ? catIcms_Emitente.ZerarBCST
                    : (insc_Estadual.ToLower() == "isento" ||
                       insc_Estadual.ToLower() == "" ||
                       insc_Estadual.ToLower() == "000000000000" ||
                       insc_Estadual.ToLower() == "isenta")
                       ? catIcms_Emitente.ZerarBCST
                       : catIcms_Destinatario.ZerarBCST;
                this._icms.Aliquota_adRem_ICMS = catIcms_Emitente.Aliquota_adRem_ICMS;
                this._icms.Aliquota_adRem_ICMS_Reten = catIcms_Emitente.Aliquota_adRem_ICMS_Reten;
                this._icms.Percentual_Reducao_Aliquota_AdRem = catIcms_Emitente.Percentual_Reducao_Aliquota_AdRem;
                // A null reason becomes an empty string, so Icms never holds null here.
                this._icms.Motivo_Reducao_AdRem = catIcms_Emitente.Motivo_Reducao_AdRem ?? "";
                this._icms.Aliquota_adRem_ICMS_Retido = catIcms_Emitente.Aliquota_adRem_ICMS_Retido;
            }
        }  // fim metodo construtor

        /// <summary>
        /// Needs the properties set by the caller first. DataEmissao in particular decides whether
        /// CalcRTC omits the IBS/CBS group.
        /// </summary>
        public void Calc()
        {
            // Applies to non-Simples sales across states to a final consumer who is not a
            // contributor, when the operation nature allows the automatic rate. The chosen rate
            // replaces the intra-state rate loaded from the emitter row.
            if (!_simples
                && _uf_emitente != _uf_destinatario
                && _consumidorFinal
                && !_Contribuinte
                && _AliqICMSAutomaticoInterEstadual)
            {
                if (_produtoImportado)
                {
                    _icms.Aliq_icms_intra = 4M;
                }
                else if ((_uf_emitente.ToLower() == "sp" || _uf_emitente.ToLower() == "rj" || _uf_emitente.ToLower() == "mg" || _uf_emitente.ToLower() == "rs" || _uf_emitente.ToLower() == "sc" || _uf_emitente.ToLower() == "pr")
                    && (_uf_destinatario.ToLower() == "ac" || _uf_destinatario.ToLower() == "al" || _uf_destinatario.ToLower() == "ap" || _uf_destinatario.ToLower() == "am" || _uf_destinatario.ToLower() == "ba" || _uf_destinatario.ToLower() == "ce" || _uf_destinatario.ToLower() == "df" || _uf_destinatario.ToLower() == "es" || _uf_destinatario.ToLower() == "go" || _uf_destinatario.ToLower() == "ma" || _uf_destinatario.ToLower() == "mt" || _uf_destinatario.ToLower() == "ms" || _uf_destinatario.ToLower() == "pa" || _uf_destinatario.ToLower() == "pb" || _uf_destinatario.ToLower() == "pe" || _uf_destinatario.ToLower() == "pi" || _uf_destinatario.ToLower() == "rn" || _uf_destinatario.ToLower() == "ro" || _uf_destinatario.ToLower() == "rr" || _uf_destinatario.ToLower() == "se" || _uf_destinatario.ToLower() == "to"))
                {
                    _icms.Aliq_icms_intra = 7;
                }
                else
                {
                    _icms.Aliq_icms_intra = 12;
                }
            }
            _icms.CalcFrete(_frete, _simples);
            _icms.CalcSeguro(_seguro, _simples);
            _icms.CalcDespesas(_despesas, _simples);
            // IPI on freight and on the item must run before Icms.Calc, which takes both IPI
            // values as inputs; PIS and COFINS do not depend on this order.
            _ipi.CalcFrete(_frete, _cfop_Nao_Incide_vlTotal_imposto);
            Pis.Calc();
            Cofins.Calc();
            _ipi.Calc(_cfop_Nao_Incide_vlTotal_imposto);
            _icms.Calc(_ipi.Valor_ipi, _ipi.Valor_ipi_frete, _ipi_incide_valor_final, _simples, _cfop_Nao_Incide_vlTotal_imposto, _ZerarBC, _ZerarBCST);

            decimal vl_icms_desc = Icms.Valor_icms_frete + Icms.Valor_icms_seguro + Icms.Valor_icms_desp;
            decimal bs_icms_desc = Icms.Base_icms_frete + Icms.Base_icms_seguro + Icms.Base_icms_desp;

            // The extra-charge ICMS is added only when the item itself has a positive base and
            // value. Otherwise those amounts stay only in their own fields.
            if (Icms.Base_icms > 0 && Icms.Valor_icms > 0)
            {
                Icms.Base_icms = Icms.Base_icms + bs_icms_desc;
                Icms.Valor_icms = Icms.Valor_icms + vl_icms_desc;
            }

            // Destination-state "EX" skips both the destination share and the FCP block below.
            if (_uf_destinatario.ToLower() != "ex")
            {
                if (!_simples
                    && _uf_emitente != _uf_destinatario
                    && _consumidorFinal
                    && !_Contribuinte)
                {
                    decimal valor_bc_icms_desonerado = _icms.Base_icms;
                    _icms_interestadual = new IcmsInterEstadual(valor_bc_icms_desonerado, _aliquota_icms_uf_destino, _PercICMSFCP, _uf_emitente, _uf_destinatario, _produtoImportado);
                    _icms_interestadual.Calc();
                }
                else
                {
                    // Outside the destination-share case, one FCP percentage is applied to each
                    // base that is positive. For example, a base of 1000.00 at 2 gives an FCP of
                    // 20.00.
                    if (_PercICMSFCP > 0) // PERCENTUAL DO FECP (fundo de combate a pobreza) da UF de destino
                    {
                        // FCP
                        if (_icms.Base_icms > 0) // BASE ICMS NORMAL
                        {
                            _icms.Base_FCP = _icms.Base_icms; // BC ICMS NORMAL = ST = BC FECP = BC FECP ST
                            _icms.Aliquota_FCP = _PercICMSFCP;
                            _icms.Valor_FCP = _icms.Base_FCP * (_icms.Aliquota_FCP / 100);
                        }
                        // FCPST
                        if (_icms.Base_icms_st > 0) // BASE DO ICMS ST
                        {
                            _icms.Base_FCP_ST = _icms.Base_icms_st; // BC ICMS NORMAL = ST = BC FECP = BC FECP ST
                            _icms.Aliquota_FCP_ST = _PercICMSFCP;
                            _icms.Valor_FCP_ST = _icms.Base_FCP_ST * (_icms.Aliquota_FCP_ST / 100);
                        }
                        // FCPST Retido Anteriormente
                        if (_icms.Valor_base_icms_st_ret > 0)
                        {
                            _icms.Base_FCP_Ret = _icms.Valor_base_icms_st_ret; // // BC ICMS ST RETIDO  = BC FECP RETIDO
                            _icms.Aliquota_FCP_Ret = _PercICMSFCP;
                            _icms.Valor_FCP_Ret = _icms.Base_FCP_Ret * (_icms.Aliquota_FCP_Ret / 100);
                        }
                    }
                }
            }
            // Runs after ICMS so that a return inside CalcRTC cannot skip setting Valor_final.
            CalcRTC();
            // The final value is just quantity times unit price, with no freight, discount or
            // taxes.
            Valor_final = (_quantidade * _valor_unitario);
        } // fim Calc

        private static decimal RoundMoney(decimal? value)
        {
            // A null value counts as zero. Math.Round with no mode uses banker's rounding, so
            // 2.345 becomes 2.34 and 2.355 becomes 2.36.
            return Math.Round(value ?? 0m, 2);
        }

        private static decimal RoundPerc(decimal? value)
        {
            // Rates are kept to six decimal places with the same null-to-zero rule.
            return Math.Round(value ?? 0m, 6);
        }

        private void CalcRTC()
        {
            // With no issue date the policy is never asked, and the group is always calculated.
            if (DataEmissao.HasValue && IBSCBSRegimePolicy.DeveOmitirIbsCbs(_simples, DataEmissao.Value))
            {
                IBSCBS = null;
                IS = null;
                return;
            }

            // Fresh instances replace any earlier ones. Each early return below leaves them empty,
            // without setting Possui.
            IBSCBS = new RtcIBSCBS();
            IS = new RtcIS();

            // The base is the item value plus freight, insurance and expenses, minus the discount.
            // For example, 2 × 50.00 + 10.00 − 5.00 gives 105.00, and it is zero when the CFOP
            // does not compose the total.
            decimal bcIbsCbs = _cfop_Nao_Incide_vlTotal_imposto
                ? 0m
                : (_quantidade * _valor_unitario) + _frete + _seguro + _despesas - _desconto;

            // A base of zero or less, such as a discount larger than the item value, leaves the
            // group empty.
            if (bcIbsCbs <= 0) return;

            var categoriaId = _produto?.CategoriaCBSIBSID;
            // The product needs a positive IBS/CBS category and the operation nature needs both a
            // CST and a classification. Otherwise nothing is filled.
            if (!categoriaId.HasValue || categoriaId <= 0) return;

            var bCategoria = new SyriVia.Classes.AcessoBanco.Cadastros.CategoriaCBSIBSModelo55(_usuario);
            var categoria = bCategoria.SelectByID(categoriaId.Value);
            if (categoria == null) return;

            var cst = _natop?.IBSCBS_CST?.Trim() ?? string.Empty;
            var cClassTrib = _natop?.IBSCBS_ClassTrib?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cst) || string.IsNullOrWhiteSpace(cClassTrib)) return;

            decimal aliqIbsUf = 0m;
            decimal aliqIbsMun = 0m;

            var bIbsUf = new SyriVia.Classes.AcessoBanco.Cadastros.CategoriaCBSIBSModelo55_UFs(_usuario);
            var ufsCategoria = bIbsUf.SelectByCategoriaCBSIBSID(categoriaId.Value);
            // The state rate comes from the row whose state matches the destination, ignoring
            // case. No match leaves the rate at 0.
            var catIbsUf = ufsCategoria?.FirstOrDefault(u => string.Equals(u.UF, _uf_destinatario, StringComparison.OrdinalIgnoreCase));

            if (catIbsUf != null && !catIbsUf.ZerarAliquotaIBSUF)
            {
                aliqIbsUf = catIbsUf.AliquotaIBSUF;
            }

            var catIbsMun = (SyriVia.Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios)null;

            // Em operação de exportação (UF = EX), não aplica alíquotas de municípios
            if (!string.IsNullOrWhiteSpace(_codigoMunicipioIBS) && !string.Equals(_uf_destinatario, "EX", StringComparison.OrdinalIgnoreCase))
            {
                var bMun = new SyriVia.Classes.AcessoBanco.Cadastros.Municipios(_usuario);
                // The municipality is looked up by destination state and code. Its rate row must
                // then belong to the same IBS/CBS category.
                var municipio = bMun.SelectByUFCodigo(_uf_destinatario, _codigoMunicipioIBS);

                if (municipio != null && municipio.MunicipioID > 0)
                {
                    var bIbsMun = new SyriVia.Classes.AcessoBanco.Cadastros.CategoriaCBSIBSModelo55_Municipios(_usuario);
                    var lCatIbsMun = bIbsMun.SelectByCategoriaCBSIBSID(categoriaId.Value);
                    catIbsMun = lCatIbsMun?.FirstOrDefault(m => m.MunicipioID == municipio.MunicipioID);
                }

                if (catIbsMun != null && !catIbsMun.ZerarAliquotaIBSMun)
                {
                    aliqIbsMun = catIbsMun.AliquotaIBSMun;
                }
            }

            // A category flagged to zero CBS keeps its reduction and deferral settings, but they
            // then act on a zero rate.
            decimal aliqCbs = categoria.ZerarAliquotaCBS ? 0m : categoria.AliquotaCBS;

            // CST 410: não calcular IBS/CBS na base da NF.
            if (string.Equals(cst, "410", StringComparison.Ordinal))
            {
                // CST 410 still fills CST, classification and zero rates and values, so Possui is
                // true with a zero base.
                bcIbsCbs = 0m;
                aliqCbs = 0m;
                aliqIbsUf = 0m;
                aliqIbsMun = 0m;
            }

            IBSCBS.Possui = true;
            IBSCBS.CST = cst;
            IBSCBS.ClassificacaoTributaria = cClassTrib;
            IBSCBS.BaseCalculo = RoundMoney(bcIbsCbs);

            IBSCBS.AliqIBSUF = RoundPerc(aliqIbsUf);
            IBSCBS.AliqIBSMun = RoundPerc(aliqIbsMun);
            IBSCBS.AliqCBS = RoundPerc(aliqCbs);

            // These are the full-rate values. The reduction blocks below may overwrite them.
            IBSCBS.ValorIBSUF = RoundMoney(bcIbsCbs * (aliqIbsUf / 100m));
            IBSCBS.ValorIBSMun = RoundMoney(bcIbsCbs * (aliqIbsMun / 100m));
            IBSCBS.ValorCBS = RoundMoney(bcIbsCbs * (aliqCbs / 100m));

            if (catIbsUf != null)
            {
                if ((catIbsUf.UsaReducaoIBSUF || catIbsUf.UsaDevTribIBSUF) && catIbsUf.ReducaoAliquotaIBSUF > 0)
                {
                    IBSCBS.IBSUF_PercRed = RoundPerc(catIbsUf.ReducaoAliquotaIBSUF);
                    // The reduction lowers the rate and not the base, and the value is recomputed
                    // from the rounded base. For example, a base of 105.00 at 10 with a 40
                    // reduction gives an effective 6, so 6.30.
                    var aliqIbsUfEfetiva = IBSCBS.AliqIBSUF * (1m - (IBSCBS.IBSUF_PercRed / 100m));
                    IBSCBS.ValorIBSUF = RoundMoney(IBSCBS.BaseCalculo * (aliqIbsUfEfetiva / 100m));
                }

                // Deferral is taken from the state value after the reduction above.
                // For example, 10.00 at a 40 deferral gives 4.00.
                if (catIbsUf.UsaDiferimentoIBSUF && catIbsUf.DiferimentoIBSUF > 0)
                {
                    IBSCBS.IBSUF_PercDif = RoundPerc(catIbsUf.DiferimentoIBSUF);
                    IBSCBS.IBSUF_Dif = RoundMoney(IBSCBS.ValorIBSUF * (IBSCBS.IBSUF_PercDif / 100m));
                }
            }

            if (catIbsMun != null)
            {
                // The municipal part follows the same reduction rule as the state part but has no
                // deferral step.
                if ((catIbsMun.UsaReducaoIBSMun || catIbsMun.UsaDevTribIBSMun) && catIbsMun.ReducaoAliquotaIBSMun > 0)
                {
                    IBSCBS.IBSMun_PercRed = RoundPerc(catIbsMun.ReducaoAliquotaIBSMun);
                    var aliqIbsMunEfetiva = IBSCBS.AliqIBSMun * (1m - (IBSCBS.IBSMun_PercRed / 100m));
                    IBSCBS.ValorIBSMun = RoundMoney(IBSCBS.BaseCalculo * (aliqIbsMunEfetiva / 100m));
                }
            }

            // Either the reduction flag or the tax-return flag enables the CBS reduction, as long
            // as a positive percentage is set.
            if ((categoria.UsaReducaoCBS || categoria.UsaDevTribCBS) && categoria.ReducaoAliquotaCBS > 0)
            {
                IBSCBS.CBS_PercRed = RoundPerc(categoria.ReducaoAliquotaCBS);
                var aliqCbsEfetiva = IBSCBS.AliqCBS * (1m - (IBSCBS.CBS_PercRed / 100m));
                IBSCBS.ValorCBS = RoundMoney(IBSCBS.BaseCalculo * (aliqCbsEfetiva / 100m));
            }

            // As with the state part, the CBS deferral is worked out on the value after any
            // reduction.
            if (categoria.UsaDiferimentoCBS && categoria.DiferimentoCBS > 0)
            {
                IBSCBS.CBS_PercDif = RoundPerc(categoria.DiferimentoCBS);
                IBSCBS.CBS_Dif = RoundMoney(IBSCBS.ValorCBS * (IBSCBS.CBS_PercDif / 100m));
            }

            // The presumed credit uses the unrounded base. A null percentage stores 0 and gives a
            // zero credit.
            if (categoria.UsaCredPresOper && !string.IsNullOrWhiteSpace(categoria.CredPres_Codigo))
            {
                IBSCBS.CredPres_Base = RoundMoney(bcIbsCbs);
                IBSCBS.CredPres_Codigo = categoria.CredPres_Codigo;
                IBSCBS.CredPres_PercIBS = RoundPerc(categoria.CredPres_PercIBS);
                IBSCBS.CredPres_PercCBS = RoundPerc(categoria.CredPres_PercCBS);
                IBSCBS.CredPres_IBS = RoundMoney(bcIbsCbs * ((categoria.CredPres_PercIBS ?? 0m) / 100m));
                IBSCBS.CredPres_CBS = RoundMoney(bcIbsCbs * ((categoria.CredPres_PercCBS ?? 0m) / 100m));
                // Crédito presumido operação: CredPresCondSus só com indicador de diferimento; não usar na operação padrão.
                IBSCBS.CredPres_IBS_CondSus = 0m;
                IBSCBS.CredPres_CBS_CondSus = 0m;
            }

            // The IBS total is the state value plus the municipal value, both after reduction. The
            // deferred amounts are kept in their own fields and are not taken off here.
            IBSCBS.ValorIBS = RoundMoney(IBSCBS.ValorIBSUF + IBSCBS.ValorIBSMun);
        }
    }
}
