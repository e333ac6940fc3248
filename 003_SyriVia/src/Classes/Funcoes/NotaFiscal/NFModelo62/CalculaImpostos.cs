/*
 * Computes the taxes for one item of a model-62 fiscal document: ICMS with FCP, PIS, COFINS, the
 * interstate ICMS share and IBS/CBS. A constructor stores the item's amounts and rates, then calls
 * CalculaICMS, CalculaPIS and CalculaCOFINS in that order; the fuller constructor also runs
 * CalculaICMS_InterEstadual and then CalcularIBSCBS. The Calcula methods only adjust rates and
 * flags or fill stored fields such as the deferral amounts and EhDiferimento. The value properties
 * read that state and recompute on every read, so a later rate change also changes every dependent
 * result. IBS/CBS rates are loaded through the SyncBanco classes into an IBSCBSConfig, turned into
 * an IBSCBSCalc, and CriarItemIBSCBS maps that into a persistable row.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System;
using System.Linq;
using SyncModels = SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyncBanco = SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.BusinessObject;
using SyriVia.Enuns;


namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    using NFModelo62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;
    /// <summary>
    /// Holds one item's inputs, with results computed on demand; public setters and the public
    /// Calcula methods let callers change rates after construction, and every property reflects the
    /// change.
    /// </summary>
    public class CalculaImpostos
    {

        /// <summary>
        /// Source of the ICMS, FCP and reduction rates in the fuller constructor and of the
        /// deferral settings in CalculaICMS; it stays null with the short constructor.
        /// </summary>
        private CategoriaICMSModelo62_UFs _categoriaICMS62_Emitente;
        /// <summary>
        /// Used only as an argument to IcmsInterEstadual.
        /// </summary>
        private CategoriaICMSModelo62_UFs _categoriaICMS62_Destinatario;
        private IcmsInterEstadual icms_inter_estadual;
        /// <summary>
        /// Passed with the issue year to IBSCBSRegimePolicy, which can suppress IBS/CBS entirely.
        /// </summary>
        private readonly bool _emitenteSimplesNacional;
        /// <summary>
        /// Turned into the first of January of that year for the regime policy check.
        /// </summary>
        private readonly int _anoEmissao;
        /// <summary>
        /// Forwarded unchanged to IcmsInterEstadual.
        /// </summary>
        private string _codClassificacao;
        /// <summary>
        /// Required, with _natop62 and _usuario, for BuildIBSCBSConfig to return anything; if any
        /// of the three is null, IBS/CBS is not calculated.
        /// </summary>
        private readonly ServicosModelo62 _servico62;
        private readonly NATOP62 _natop62;
        /// <summary>
        /// Read only for the government-purchase fields and the issue date.
        /// </summary>
        private readonly NFModelo62 _nf62;
        /// <summary>
        /// Its MunicipioFatoGeradorEmitente flag decides whether the issuer or the recipient gives
        /// the UF and municipality; when it is null, the recipient is used.
        /// </summary>
        private readonly ConfiguracoesNF62 _config62;
        private readonly Empresas _empresa;
        private readonly Pessoas _pessoa;
        private readonly UsuarioBO _usuario;

        /// <summary>
        /// Null under deferral or when CalculaICMS_InterEstadual was never run, which is the case
        /// with the short constructor.
        /// </summary>
        public IcmsInterEstadual ICMS_InterEstadual 
        { 
            get { return icms_inter_estadual; } 
            set { icms_inter_estadual = value; }
        }


        public decimal ValorUnitario { get; set; }

        public decimal Quantidade { get; set; }

        public decimal Desconto { get; set; }

        public decimal Outro { get; set; }

        /// <summary>
        /// Rates here are percentages, as in 18 for 18%; every value property divides them by 100.
        /// </summary>
        public decimal AliquotaICMS { get; set; }

        public decimal AliquotaFCP { get; set; }

        public decimal AliquotaPIS { get; set; }

        public decimal AliquotaCOFINS { get; set; }

        /// <summary>
        /// Percentage removed from ValorTotal before ICMS is applied; CalculaICMS clamps it to
        /// 0..100 for CST 20 and forces it to zero for CST 00.
        /// </summary>
        public decimal PercReducaoBase { get; set; }

        public decimal AliquotaCreditoSimplesNacional { get; set; }
        
        /// <summary>
        /// Filled only by the CST 90 branch, with the benefit code argument.
        /// </summary>
        public string MotivoDeson { get; set; } = string.Empty;
        public decimal PercentualDiferimento { get; set; }
        /// <summary>Corresponde ao campo vBCFCPSTRet da TAG ST no Produto das notas emitidas pelo MEI</summary>
        public decimal BaseFCPRet { get; set; }
        /// <summary>Corresponde ao campo pFCPSTRet da TAG ST no Produto das notas emitidas pelo MEI</summary>
        public decimal AliquotaFCPRet { get; set; }
        /// <summary>
        /// Set only in the deferral branch, to the trimmed benefit code.
        /// </summary>
        public string cBenef = "";
        /// <summary>
        /// Set at the start of every CalculaICMS call; most ICMS properties switch to the stored
        /// deferral fields while it is true.
        /// </summary>
        public bool EhDiferimento { get; private set; } // Marca operação em diferimento
        /// <summary>True quando modalidade diferimento sem cálculo obrigatório (registro em campo de informações complementares)</summary>
        public bool IcmsDiferidoSemCalculo => EhDiferimento && _categoriaICMS62_Emitente?.DefinirDiferimento != true;
        /// <summary>
        /// All three flags are false with the short constructor.
        /// </summary>
        private readonly bool _emitirBasePISCOFINSSemICMS;
        private readonly bool _emitirBasePISCOFINSSemFCP;
        private readonly bool _emitirBaseIBSCBSSemPISCOFINS;
        /// <summary>
        /// These three are filled only when the emitter category has DefinirDiferimento, each
        /// rounded to 2 places away from zero.
        /// </summary>
        private decimal _baseDiferimento;      // Base de cálculo do imposto diferido (B)
        private decimal _icmsOperacaoDiferimento;  // ICMS da operação (B × alíquota)
        private decimal _icmsDiferido;         // ICMS diferido (operação × percentual)
        /// <summary>
        /// Public field: the CST 90 argument, the deferred ICMS under computed deferral, and 0
        /// otherwise.
        /// </summary>
        public decimal ValorICMSDeson;
        /// <summary>
        /// Unrounded and unclamped; for example, 3 × 10.00 − 5.00 + 2.00 = 27.00, and a discount
        /// larger than the subtotal gives a negative total.
        /// </summary>
        public decimal ValorTotal
        {
            get
            {
                // 1. Calcula o subtotal de itens (produto)
                decimal subtotal = Quantidade * ValorUnitario;

                // 2. Aplica o Desconto (subtrai)
                decimal totalDesconto = subtotal - Desconto;
                
                // 3. Aplica Outros Acréscimos (soma)
                // O Campo "Outro" monetário é adicionado ao subtotal após o desconto.
                decimal valorTotal = totalDesconto + Outro;

                return valorTotal;
            }
        }
        #region BASES DE CALCULOS
        public decimal BaseCalculoICMS
        {
            get
            {
                // Under deferral the stored base is returned even though the deferral branch can
                // leave AliquotaICMS at zero.
                if (EhDiferimento) return _baseDiferimento;
                decimal aliq = AliquotaICMS;
                // A zero rate gives a zero base, which is how CST 40/41 report no ICMS base once
                // their rate is cleared.
                if (aliq <= 0) return 0;

                // For example, a total of 100 with PercReducaoBase 20 gives 100 × 0.8 = 80.
                return ValorTotal * (1 - (PercReducaoBase / 100));
            }
        }

        /// <summary>
        /// The "destacado" pair reports zero under deferral; ValorICMSDestacado is the ICMS figure
        /// handed to the PIS/COFINS base helper.
        /// </summary>
        public decimal BaseCalculoICMSDestacado
        {
            get
            {
                return EhDiferimento ? 0m : BaseCalculoICMS;
            }
        }

        public decimal ValorICMSDestacado
        {
            get
            {
                return EhDiferimento ? 0m : ValorICMS;
            }
        }


        /// <summary>
        /// Has the same value as BaseCalculoICMS outside deferral.
        /// </summary>
        public decimal BaseCalculoFCP
        {
            get
            {
                if (EhDiferimento) return 0;

                return BaseCalculoICMS;
            }
        }

        public decimal ValorICMS
        {
            get
            {
                // Under deferral this is the net ICMS: with an operation ICMS of 18.00 and 40%
                // deferred (7.20), it returns 10.80.
                if (EhDiferimento) return _icmsOperacaoDiferimento - _icmsDiferido;
                decimal aliq = AliquotaICMS;
                if (aliq <= 0) return 0;

                return BaseCalculoICMS * (AliquotaICMS / 100);
            }
        }

        /// <summary>
        /// Built on BaseCalculoICMS, so FCP is also zero whenever the ICMS rate is zero, even if
        /// AliquotaFCP is set.
        /// </summary>
        public decimal ValorFCP
        {
            get
            {
                decimal aliq = AliquotaFCP;
                if (aliq <= 0) return 0;

                return BaseCalculoICMS * (AliquotaFCP / 100);
            }
        }

        /// <summary>
        /// PIS and COFINS share one base, so the two differ only by rate.
        /// </summary>
        public decimal BaseCalculoPIS
        {
            get
            {
                decimal aliq = AliquotaPIS;
                if (aliq <= 0) return 0;

                // A zero PIS rate returns 0 before the helper is consulted.
                return CalcularBasePisCofins();
            }
        }

        public decimal ValorPIS
        {
            get
            {
                decimal aliq = AliquotaPIS;
                if (aliq <= 0) return 0;

                return BaseCalculoPIS * (AliquotaPIS / 100);
            }
        }

        public decimal BaseCalculoCOFINS
        {
            get
            {
                decimal aliq = AliquotaCOFINS;
                if (aliq <= 0) return 0;

                return CalcularBasePisCofins();
            }
        }

        /// <summary>
        /// Has no rate check of its own; outside deferral a zero ICMS rate already makes the base
        /// zero.
        /// </summary>
        public decimal ValorICMSOperacao
        {
            get
            {
                if (!EhDiferimento)
                    return BaseCalculoICMS * (AliquotaICMS / 100);
                return _icmsOperacaoDiferimento;
            }
        }

        /// <summary>
        /// Outside deferral this is a projection, operation ICMS × PercentualDiferimento, even
        /// though no deferral is applied to ValorICMS.
        /// </summary>
        public decimal ValorICMSDiferido
        {
            get
            {
                if (!EhDiferimento)
                    return ValorICMSOperacao * (PercentualDiferimento / 100);
                return _icmsDiferido;
            }
        }

        /// <summary>
        /// Matches ValorICMSDeson under deferral, but is zero in the CST 90 case.
        /// </summary>
        public decimal ICMSDeson
        {
            get { return EhDiferimento ? _icmsDiferido : 0; }
        }

        /// <summary>
        /// Has no guard; the value is zero whenever either the retained base or its rate is zero.
        /// </summary>
        public decimal ValorFCPRet
        {
            get
            {
                return  BaseFCPRet * (AliquotaFCPRet / 100);    
            }
        }

        public decimal ValorCOFINS
        {
            get
            {
                decimal aliq = AliquotaCOFINS;
                if (aliq <= 0) return 0;

                return BaseCalculoCOFINS * (AliquotaCOFINS / 100);
            }
        }

        #endregion

        public decimal ValorCreditoSimplesNacional
        {
            get
            {
                decimal vcrd = 0;

                return vcrd;
            }
        }

        /// <summary>
        /// Unlike BaseCalculoICMS, this ignores the ICMS rate and the deferral flag, so it can be
        /// non-zero when the ICMS base is zero.
        /// </summary>
        public decimal ReducaoBaseCalculo
        {
            get
            {
                decimal red = 0;

                // The amount left out of the base (SPED D730 VL_RED_BC): 90 at 20% gives 18.
                if (PercReducaoBase > 0)
                {
                    red = ValorTotal * (PercReducaoBase / 100);
                }

                return red;
            }
        }



        /// <summary>
        /// Short form: rates are passed directly, no emitter or destination category is set, and
        /// neither the interstate ICMS nor IBS/CBS is calculated, so ICMS_InterEstadual and IBSCBS
        /// stay null.
        /// </summary>
        public CalculaImpostos(
          decimal _valorUnitario,
          decimal _quantidade,
          decimal _desconto,
          decimal _outro,
          decimal _aliquotaICMS,
          decimal _aliquotaFCP,
          decimal _aliquotaPIS,
          decimal _aliquotaCOFINS,
          decimal _percReducaoBase,
          decimal _aliquotaCreditoSimplesNacional,
          decimal _percentualDiferimento,
          decimal _baseFCPRet,
          decimal _aliquotaFCPRet,
          string _tribICMS,                 // CST
          string _tribPIS,                  // CST PIS
          string _tribCOFINS,               // CST COFINS
          string _codigoBeneficioFiscal = "",
          decimal vICMSDeson = 0
      )
        {
            ValorUnitario = _valorUnitario;
            Quantidade = _quantidade;
            Desconto = _desconto;
            Outro = _outro;
            AliquotaICMS = _aliquotaICMS;
            AliquotaFCP = _aliquotaFCP;
            AliquotaPIS = _aliquotaPIS;
            AliquotaCOFINS = _aliquotaCOFINS;
            PercReducaoBase = _percReducaoBase;
            AliquotaCreditoSimplesNacional = _aliquotaCreditoSimplesNacional;
            MotivoDeson = string.Empty;
            PercentualDiferimento = _percentualDiferimento;
            BaseFCPRet = _baseFCPRet;
            AliquotaFCPRet = _aliquotaFCPRet;
            // The three base flags, Simples Nacional and the classification are fixed defaults
            // here and cannot be changed from outside after construction.
            _emitirBasePISCOFINSSemICMS = false;
            _emitirBasePISCOFINSSemFCP = false;
            _emitirBaseIBSCBSSemPISCOFINS = false;

            _emitenteSimplesNacional = false;
            _anoEmissao = DateTime.Today.Year;
            _codClassificacao = "";
            _ie_UF_Dest = "";

            //Tributações estaduais
            CalculaICMS(
                (eTributacaoICMS)Enum.Parse(typeof(eTributacaoICMS), _tribICMS),
                _codigoBeneficioFiscal,
                vICMSDeson
            );
            CalculaPIS((eTributacaoPISCOFINS)Enum.Parse(typeof(eTributacaoPISCOFINS), _tribPIS));
            CalculaCOFINS((eTributacaoPISCOFINS)Enum.Parse(typeof(eTributacaoPISCOFINS), _tribCOFINS));
        }

        /// <summary>
        /// Fuller form: the ICMS, FCP, reduction and Simples-credit rates come from
        /// categoriaUF_Emitente instead of parameters; if that category is null, they keep their
        /// default of zero.
        /// </summary>
        public CalculaImpostos(
               decimal _valorUnitario,
               decimal _quantidade,
               decimal _desconto,
               decimal _outro,
               decimal _aliquotaPIS,
               decimal _aliquotaCOFINS,
               decimal _percentualDiferimento,
               decimal _baseFCPRet,
               decimal _aliquotaFCPRet,
               string _tribICMS,                 // CST
               string _tribPIS,                  // CST PIS
               string _tribCOFINS,               // CST COFINS
               string _codigoBeneficioFiscal,
               decimal vICMSDeson,
               CategoriaICMSModelo62_UFs categoriaUF_Emitente,
               CategoriaICMSModelo62_UFs categoriaUF_Destinatario,
               string cod_classificacao,
               bool emitirBasePISCOFINSSemICMS = false,
               bool emitirBasePISCOFINSSemFCP = false,
               bool emitirBaseIBSCBSSemPISCOFINS = false,
               bool emitenteSimplesNacional = false,
               int? anoEmissao = null,
               string ieUFDestino = "", // I/E do participante destinatário
               ServicosModelo62 servico62 = null,
               NATOP62 natop62 = null,
               NFModelo62 nf62 = null,
               ConfiguracoesNF62 config62 = null,
               Empresas empresa = null,
               Pessoas pessoa = null,
               UsuarioBO usuario = null
           )
        {
            ValorUnitario = _valorUnitario;
            Quantidade = _quantidade;
            Desconto = _desconto;
            Outro = _outro;
            _emitirBasePISCOFINSSemICMS = emitirBasePISCOFINSSemICMS;
            _emitirBasePISCOFINSSemFCP = emitirBasePISCOFINSSemFCP;
            _emitirBaseIBSCBSSemPISCOFINS = emitirBaseIBSCBSSemPISCOFINS;
            // A null destination registration becomes empty before it is passed to
            // IcmsInterEstadual.
            _ie_UF_Dest = ieUFDestino ?? string.Empty;

            if (categoriaUF_Destinatario != null)
            {
                _categoriaICMS62_Destinatario = categoriaUF_Destinatario;
            }

            if (categoriaUF_Emitente != null)
            {
                _categoriaICMS62_Emitente = categoriaUF_Emitente;
                // These assignments happen before CalculaICMS, which can later override them (CST
                // 00 clears the reduction, exempt codes clear rates, deferral replaces them).
                AliquotaICMS = categoriaUF_Emitente.Aliquota;
                AliquotaFCP = categoriaUF_Emitente.AliquotaFCP;
                PercReducaoBase = categoriaUF_Emitente.Reducao;
                AliquotaCreditoSimplesNacional = categoriaUF_Emitente.AliquotaCreditoSimplesNacional;
            }

            AliquotaPIS = _aliquotaPIS;
            AliquotaCOFINS = _aliquotaCOFINS;
            _emitenteSimplesNacional = emitenteSimplesNacional;
            // Without an explicit year, the current year decides the IBS/CBS regime check.
            _anoEmissao = anoEmissao ?? DateTime.Today.Year;
            _servico62 = servico62;
            _natop62 = natop62;
            _nf62 = nf62;
            _config62 = config62;
            _empresa = empresa;
            _pessoa = pessoa;
            _usuario = usuario;
            MotivoDeson = string.Empty;
            PercentualDiferimento = _percentualDiferimento;
            BaseFCPRet = _baseFCPRet;
            AliquotaFCPRet = _aliquotaFCPRet;
            _codClassificacao = cod_classificacao;

            //Tributações estaduais
            CalculaICMS(
                (eTributacaoICMS)Enum.Parse(typeof(eTributacaoICMS), _tribICMS),
                _codigoBeneficioFiscal,
                vICMSDeson
            );
            CalculaPIS((eTributacaoPISCOFINS)Enum.Parse(typeof(eTributacaoPISCOFINS), _tribPIS));
            CalculaCOFINS((eTributacaoPISCOFINS)Enum.Parse(typeof(eTributacaoPISCOFINS), _tribCOFINS));
            // Runs after CalculaICMS because it reads EhDiferimento and the final BaseCalculoICMS.
            CalculaICMS_InterEstadual();

            // Runs last because the IBS/CBS base may subtract ValorPIS and ValorCOFINS, which
            // depend on rates adjusted just above.
            CalcularIBSCBS(BuildIBSCBSConfig());
        }

        #region Bases diferenciadas

        /// <summary>
        /// The helper receives the item total, the non-deferred ICMS, the FCP and the two exclusion
        /// flags; the last argument is always false here.
        /// </summary>
        private decimal CalcularBasePisCofins()
        {
            return NFModelo62ConfiguracaoFiscalHelper.CalcularBasePisCofins(
                ValorTotal,
                ValorICMSDestacado,
                ValorFCP,
                _emitirBasePISCOFINSSemICMS,
                _emitirBasePISCOFINSSemFCP,
                false);
        }

        /// <summary>
        /// For example, a total of 100.004 rounds to 100.00; with the PIS/COFINS exclusion and PIS
        /// 1.65 plus COFINS 7.60, the base becomes 90.75, and a negative result is clamped to 0.
        /// </summary>
        private decimal CalcularBaseIBSCBS()
        {
            decimal baseIbsCbs = Math.Round(ValorTotal, 2);

            if (_emitirBaseIBSCBSSemPISCOFINS)
                baseIbsCbs -= ValorPIS + ValorCOFINS;

            if (baseIbsCbs < 0)
                baseIbsCbs = 0;

            return baseIbsCbs;
        }
        #endregion
        #region CST

        #region ICMS

        /// <summary>
        /// Can be called again after construction; each call sets EhDiferimento afresh but only
        /// resets the fields its branch touches.
        /// </summary>
        public void CalculaICMS(eTributacaoICMS tipoICMS, string _codigoBeneficioFiscal, decimal vICMSDeson)
        {
            EhDiferimento = tipoICMS == eTributacaoICMS.DIFERIMENTO;

            switch (tipoICMS)
            {
                case eTributacaoICMS.DIFERIMENTO:
                    {
                        // Validation runs with the fixed code "51"; on a non-empty message it
                        // throws ArgumentException, with EhDiferimento already true.
                        string erroBeneficio = NFModelo62DiferimentoPolicy.ValidarBeneficio(
                            "51",
                            _codigoBeneficioFiscal,
                            false);
                        if (!string.IsNullOrEmpty(erroBeneficio))
                            throw new ArgumentException(erroBeneficio);

                        var cat = _categoriaICMS62_Emitente;
                        // The emitter category may be null here, which is the case with the short
                        // constructor; the policy decides whether that is an error.
                        string erroConfig = NFModelo62DiferimentoPolicy.ValidarConfiguracao(cat);
                        if (!string.IsNullOrEmpty(erroConfig))
                            throw new ArgumentException(erroConfig);

                        // Cleared first so that a repeated call, or a category without
                        // DefinirDiferimento, leaves no earlier deferral amounts.
                        _baseDiferimento = 0;
                        _icmsOperacaoDiferimento = 0;
                        _icmsDiferido = 0;

                        // CST 51: zera todas as alíquotas (o total líquido do diferimento segue na mercadoria)
                        AliquotaICMS = 0;
                        AliquotaFCP = 0;
                        PercReducaoBase = 0;
                        AliquotaCreditoSimplesNacional = 0;
                        PercentualDiferimento = 0;
                        BaseFCPRet = 0;
                        AliquotaFCPRet = 0;
                        ValorICMSDeson = 0;
                        MotivoDeson = string.Empty;
                        cBenef = _codigoBeneficioFiscal.Trim();
                        // Deferral never produces an interstate share.
                        ICMS_InterEstadual = null;

                        // Without DefinirDiferimento, every deferral value stays zero and
                        // IcmsDiferidoSemCalculo becomes true.
                        if (cat?.DefinirDiferimento == true)
                        {
                            // With IncluirFCPDiferimento, the FCP rate is added into the ICMS
                            // rate, so 17 + 2 gives 19; AliquotaFCP itself remains zero.
                            AliquotaICMS = cat.Aliquota + (cat.IncluirFCPDiferimento ? cat.AliquotaFCP : 0);
                            PercReducaoBase = cat.Reducao;
                            PercentualDiferimento = cat.PercentualDiferimento;

                            // Base B conforme modalidade 1 (por dentro) ou 2 (por fora)
                            decimal T = ValorTotal;
                            decimal redFator = (1 - (PercReducaoBase / 100));
                            decimal B = T * redFator;
                            decimal aliq = AliquotaICMS / 100;
                            // Modality 2 grosses the base up: a total of 100 at 18% gives 100 /
                            // 0.82 = 121.95 and operation ICMS 21.95, while modality 1 keeps 100
                            // and gives 18.00.
                            if (cat.FormacaoBaseDiferimento == 2)
                                B = B / (1 - aliq);

                            decimal icmsOp = B * aliq;
                            // Each figure is rounded on its own from the unrounded operation ICMS,
                            // so the net ValorICMS is the difference of two rounded values.
                            _baseDiferimento = Math.Round(B, 2, MidpointRounding.AwayFromZero);
                            _icmsOperacaoDiferimento = Math.Round(icmsOp, 2, MidpointRounding.AwayFromZero);
                            _icmsDiferido = Math.Round(icmsOp * PercentualDiferimento / 100, 2, MidpointRounding.AwayFromZero);
                            ValorICMSDeson = _icmsDiferido;
                        }
                        break;
                    }

                // Clearing the reduction makes the ICMS base the full item total.
                case eTributacaoICMS.INTEGRAL:
                    // CST 00
                    PercReducaoBase = 0;
                    break;

                // Keeps the reduction between 0 and 100 so that the base cannot exceed the total
                // or go negative.
                case eTributacaoICMS.REDUCAOBC:
                    // CST 20
                    if (PercReducaoBase < 0) PercReducaoBase = 0;
                    if (PercReducaoBase > 100) PercReducaoBase = 100;
                    break;

                // With the ICMS rate cleared, BaseCalculoICMS is zero, so ICMS and FCP are both
                // zero.
                case eTributacaoICMS.INDSEMCST:
                case eTributacaoICMS.ISENTA:    // CST 40
                case eTributacaoICMS.NAOTRIBUTADA: // CST 41
                    //Zera alíquota de ICMS
                    AliquotaICMS = 0;
                    AliquotaFCP = 0;
                    break;
                // The ICMS rate and reduction are kept; only the exemption amount and its reason
                // code are recorded.
                case eTributacaoICMS.OUTROS:    // CST 90
                    //Informar valor da desoneração do ICMS
                    ValorICMSDeson = vICMSDeson;
                    MotivoDeson = _codigoBeneficioFiscal;
                    break;

                // Any other ICMS code stops the whole calculation with NotImplementedException.
                default:
                    throw new NotImplementedException($"Tipo ICMS {tipoICMS} não implementado.");
            }
        }

        #endregion

        #region PIS
        // ------------------- PIS -------------------
        public void CalculaPIS(eTributacaoPISCOFINS pis)
        {
            // Taxed codes, including zero-rate, keep the PIS rate they were given; exempt,
            // non-incidence and suspension clear it; codes in neither list leave it unchanged.
            switch (pis)
            {
                case eTributacaoPISCOFINS.Trib_Aliq_Basica:
                case eTributacaoPISCOFINS.Trib_Aliq_Dif:
                case eTributacaoPISCOFINS.Trib_Aliq_PorQtd:
                case eTributacaoPISCOFINS.Trib_Aliq_Monof:
                case eTributacaoPISCOFINS.Trib_Aliq_PorQtdMonof:
                case eTributacaoPISCOFINS.Trib_Aliq_Zero:
                    break;

                case eTributacaoPISCOFINS.Isenta:
                case eTributacaoPISCOFINS.Sem_Incidencia:
                case eTributacaoPISCOFINS.Suspensao:
                    AliquotaPIS = 0;
                    break;
            }
        }
        #endregion
        #region COFINS
        // ------------------- COFINS -------------------
        public void CalculaCOFINS(eTributacaoPISCOFINS cofins)
        {
            // Same rule as CalculaPIS, applied to the COFINS rate.
            switch (cofins)
            {
                case eTributacaoPISCOFINS.Trib_Aliq_Basica:
                case eTributacaoPISCOFINS.Trib_Aliq_Dif:
                case eTributacaoPISCOFINS.Trib_Aliq_PorQtd:
                case eTributacaoPISCOFINS.Trib_Aliq_Monof:
                case eTributacaoPISCOFINS.Trib_Aliq_PorQtdMonof:
                case eTributacaoPISCOFINS.Trib_Aliq_Zero:
                    break;
                case eTributacaoPISCOFINS.Isenta:
                case eTributacaoPISCOFINS.Sem_Incidencia:
                case eTributacaoPISCOFINS.Suspensao:
                    AliquotaCOFINS = 0;
                    break;
            }
        }
        #endregion
        #endregion

        #region ICMS Inter
        // ------------------ ICMS Diferencial
        public void CalculaICMS_InterEstadual()
        {
            if (EhDiferimento)
            {
                ICMS_InterEstadual = null;
                return;
            }

            ICMS_InterEstadual = new IcmsInterEstadual(
                                        BaseCalculoICMS,
                                        _categoriaICMS62_Destinatario, _categoriaICMS62_Emitente,
                                        _codClassificacao,
                                        _ie_UF_Dest);
        }
        #endregion
        
        private string _ie_UF_Dest = string.Empty;
        /// <summary>
        /// Null when the regime policy omits IBS/CBS, when no configuration could be built, or when
        /// every rate is zero outside CST 410.
        /// </summary>
        public IBSCBSCalc IBSCBS { get; private set; }

        /// <summary>
        /// Returns null when no IBS/CBS was calculated; otherwise it copies the calculation into a
        /// row, turning each rate or amount that is not positive into null.
        /// </summary>
        public NFModelo62_Itens_IBSCBS CriarItemIBSCBS(long notaFiscalID, long nfItenID, int cadastroID = 0)
        {
            if (IBSCBS == null)
                return null;

            var entity = new NFModelo62_Itens_IBSCBS()
            {
                NotaFiscalID = notaFiscalID,
                NFItenID     = nfItenID,
                CadastroID   = cadastroID,
                CST                   = IBSCBS.CST,
                ClassificacaoTrib     = IBSCBS.ClassificacaoTributaria,
                IndicadorDoacao       = IBSCBS.IndicadorDoacao,
                BaseCalculo           = Math.Round(IBSCBS.BaseCalculo,           2),
                ValorIBS              = Math.Round(IBSCBS.ValorIBS,              2),
                AliqIBSUF      = IBSCBS.AliqIBSUF > 0 ? (decimal?)IBSCBS.AliqIBSUF : null,
                ValorIBSUF     = IBSCBS.ValorIBSUF > 0 ? (decimal?)Math.Round(IBSCBS.ValorIBSUF, 2) : null,
                AliqIBSMun     = IBSCBS.AliqIBSMun > 0 ? (decimal?)IBSCBS.AliqIBSMun : null,
                ValorIBSMun    = IBSCBS.ValorIBSMun > 0 ? (decimal?)Math.Round(IBSCBS.ValorIBSMun, 2) : null,
                AliqCBS        = IBSCBS.AliqCBS > 0 ? (decimal?)IBSCBS.AliqCBS : null,
                ValorCBS       = IBSCBS.ValorCBS > 0 ? (decimal?)Math.Round(IBSCBS.ValorCBS, 2) : null,
                IBSUF_Diferimento = IBSCBS.IBSUF_Diferimento > 0 ? (decimal?)Math.Round(IBSCBS.IBSUF_Diferimento, 2) : null,
                IBSMun_Diferimento = IBSCBS.IBSMun_Diferimento > 0 ? (decimal?)Math.Round(IBSCBS.IBSMun_Diferimento, 2) : null,
                CBS_Diferimento = IBSCBS.CBS_Diferimento > 0 ? (decimal?)Math.Round(IBSCBS.CBS_Diferimento, 2) : null,
                IBSUF_Devolucao = IBSCBS.IBSUF_Devolucao > 0 ? (decimal?)Math.Round(IBSCBS.IBSUF_Devolucao, 2) : null,
                IBSMun_Devolucao = IBSCBS.IBSMun_Devolucao > 0 ? (decimal?)Math.Round(IBSCBS.IBSMun_Devolucao, 2) : null,
                CBS_Devolucao = IBSCBS.CBS_Devolucao > 0 ? (decimal?)Math.Round(IBSCBS.CBS_Devolucao, 2) : null,
                IBS_Estorno = IBSCBS.IBS_Estorno > 0 ? (decimal?)Math.Round(IBSCBS.IBS_Estorno, 2) : null,
                CBS_Estorno = IBSCBS.CBS_Estorno > 0 ? (decimal?)Math.Round(IBSCBS.CBS_Estorno, 2) : null,
                IBSUF_PercRed = IBSCBS.ReducaoAliqIBSUF > 0 ? (decimal?)Math.Round(IBSCBS.ReducaoAliqIBSUF, 2) : null,
                IBSMun_PercRed = IBSCBS.ReducaoAliqIBSMun > 0 ? (decimal?)Math.Round(IBSCBS.ReducaoAliqIBSMun, 2) : null,
                CBS_PercRed = IBSCBS.ReducaoAliqCBS > 0 ? (decimal?)Math.Round(IBSCBS.ReducaoAliqCBS, 2) : null,
                AliqEfetUF = IBSCBS.AliqEfetUF > 0 ? (decimal?)Math.Round(IBSCBS.AliqEfetUF, 2) : null,
                AliqEfetMun = IBSCBS.AliqEfetMun > 0 ? (decimal?)Math.Round(IBSCBS.AliqEfetMun, 2) : null,
                AliqEfetCBS = IBSCBS.AliqEfetCBS > 0 ? (decimal?)Math.Round(IBSCBS.AliqEfetCBS, 2) : null
            };

            // The regular-taxation group comes from the operation nature, not from the
            // calculation, and blank texts are stored as null.
            if (_natop62 != null && _natop62.IBSCBS_TribRegularPossui)
            {
                entity.CSTReg = NormalizarTextoOpcional(_natop62.IBSCBS_CSTReg);
                entity.ClassTribReg = NormalizarTextoOpcional(_natop62.IBSCBS_ClassTribReg);
            }

            // Grupo de compra governamental — só grava se o calculador preencheu
            if (IBSCBS.TribGov_AliqIBSUF.HasValue
                || IBSCBS.TribGov_AliqIBSMun.HasValue
                || IBSCBS.TribGov_AliqCBS.HasValue)
            {
                // The nominal values are copied as calculated, without the extra rounding applied
                // to the other fields.
                entity.TribGov_AliqIBSUF = IBSCBS.TribGov_AliqIBSUF;
                entity.TribGov_ValorIBSUF = IBSCBS.TribGov_ValorIBSUF;
                entity.TribGov_AliqIBSMun = IBSCBS.TribGov_AliqIBSMun;
                entity.TribGov_ValorIBSMun = IBSCBS.TribGov_ValorIBSMun;
                entity.TribGov_AliqCBS = IBSCBS.TribGov_AliqCBS;
                entity.TribGov_ValorCBS = IBSCBS.TribGov_ValorCBS;
            }

            return entity;
        }

        /// <summary>
        /// Returns null when the service, operation nature or user is missing, the service has no
        /// positive category, the nature lacks a CST or classification, or the category is missing
        /// or inactive.
        /// </summary>
        private IBSCBSConfig BuildIBSCBSConfig()
        {
            if (_servico62 == null || _natop62 == null || _usuario == null)
                return null;
            if (!_servico62.CategoriaCBSIBSID.HasValue || _servico62.CategoriaCBSIBSID.Value <= 0)
                return null;

            var cstEmitente    = (_natop62.IBSCBS_CST            ?? "").Trim();
            var classeEmitente = (_natop62.IBSCBS_ClassTrib      ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cstEmitente) || string.IsNullOrWhiteSpace(classeEmitente))
                return null;

            long categoriaID = _servico62.CategoriaCBSIBSID.Value;

            // Busca as alíquotas da categoria CBS/IBS para a UF e municípioFatoGerador
            var catPrinc   = new SyncBanco.CategoriaCBSIBSModelo62(_usuario);
            var catUFBO    = new SyncBanco.CategoriaCBSIBSModelo62_UFs(_usuario);
            var catMunBO   = new SyncBanco.CategoriaCBSIBSModelo62_Municipios(_usuario);

            SyncModels.CategoriaCBSIBSModelo62 categoria = catPrinc.SelectByID(categoriaID);
            if (categoria == null || !categoria.Ativo)
                return null;

            string ufFatoGerador = ObterUfFatoGerador();
            int    municipioFatoGerador = ObterMunicipioIDFatoGerador();

            // Takes the first UF rule matching the fact-generator UF, ignoring case; an empty UF
            // skips the lookup.
            var regraUF   = !string.IsNullOrWhiteSpace(ufFatoGerador)
                ? catUFBO.SelectByCategoriaCBSIBSID(categoriaID)?.FirstOrDefault(x =>
                    string.Equals(x.UF, ufFatoGerador, StringComparison.OrdinalIgnoreCase))
                : null;

            // A municipality ID of 0 means no municipal rule is looked up.
            var regraMun  = municipioFatoGerador > 0
                ? catMunBO.SelectByCategoriaCBSIBSID(categoriaID)?.FirstOrDefault(x =>
                    x.MunicipioID == municipioFatoGerador)
                : null;

            // Alíquotas (estado, município e CBS), ou zero quando marcadas para zerar
            decimal aliqIBSUF  = 0m;  decimal redIBSUF = 0m;
            // A missing rule or a zero flag leaves the rate at 0; the reduction is taken only when
            // its flag is set and the value is positive.
            if (regraUF != null && !regraUF.ZerarAliquotaIBSUF)
            {
                aliqIBSUF = regraUF.AliquotaIBSUF;
                if (regraUF.UsaReducaoIBSUF && regraUF.ReducaoAliquotaIBSUF > 0)
                    redIBSUF = regraUF.ReducaoAliquotaIBSUF;
            }

            decimal aliqIBSMun = 0m;  decimal redIBSMun = 0m;
            if (regraMun != null && !regraMun.ZerarAliquotaIBSMun)
            {
                aliqIBSMun = regraMun.AliquotaIBSMun;
                if (regraMun.UsaReducaoIBSMun && regraMun.ReducaoAliquotaIBSMun > 0)
                    redIBSMun = regraMun.ReducaoAliquotaIBSMun;
            }

            decimal aliqCBS = 0m;  decimal redCBS = 0m;
            // CBS is read from the category itself, not from a UF or municipal rule.
            if (!categoria.ZerarAliquotaCBS)
            {
                aliqCBS = categoria.AliquotaCBS;
                if (categoria.UsaReducaoCBS && categoria.ReducaoAliquotaCBS > 0)
                    redCBS = categoria.ReducaoAliquotaCBS;
            }

            // Compra governamental — percentual do redutor limitado entre 0 e 100
            decimal? compraGovRedutorPct = null;
            // Present only when the document has a government entity type; a null reducer counts
            // as 0, and the value is clamped and rounded to 4 places.
            if (_nf62?.CompraGov_TipoEnte != null)
            {
                decimal r = _nf62.CompraGov_pRedutor ?? 0m;
                if (r < 0) r = 0;
                if (r > 100) r = 100;
                compraGovRedutorPct = Math.Round(r, 4, MidpointRounding.AwayFromZero);
            }

            var cfg = new IBSCBSConfig
            {
                CST                          = cstEmitente,
                ClassificacaoTributaria      = classeEmitente,
                IndicadorDoacao              = null,
                AliqIBSUF                    = RoundAliq4(aliqIBSUF),
                AliqIBSMun                   = RoundAliq4(aliqIBSMun),
                AliqCBS                      = RoundAliq4(aliqCBS),
                ReducaoAliqIBSUF             = RoundAliq4(redIBSUF),
                ReducaoAliqIBSMun            = RoundAliq4(redIBSMun),
                ReducaoAliqCBS               = RoundAliq4(redCBS),
                CompraGovTipoEnte            = _nf62?.CompraGov_TipoEnte,
                CompraGovApos2033            = _nf62 != null && _nf62.DataEmissao >= new DateTime(2033, 1, 1),
                CompraGovRedutorPercentual   = compraGovRedutorPct
            };

            return cfg;
        }

        /// <summary>
        /// The issuer's UF is used only when the configuration exists and has the flag; otherwise
        /// the recipient's UF is used, trimmed, with blank becoming empty.
        /// </summary>
        private string ObterUfFatoGerador()
        {
            string ufFatoGerador = _config62 != null && _config62.MunicipioFatoGeradorEmitente
                ? _empresa?.UF
                : _pessoa?.UF;

            return string.IsNullOrWhiteSpace(ufFatoGerador)
                ? string.Empty
                : ufFatoGerador.Trim();
        }

        /// <summary>
        /// Follows the same choice as the UF and yields 0 when the chosen party or its municipality
        /// is missing.
        /// </summary>
        private int ObterMunicipioIDFatoGerador()
        {
            return _config62 != null && _config62.MunicipioFatoGeradorEmitente
                ? _empresa?.MunicipioID ?? 0
                : _pessoa?.MunicipioID ?? 0;
        }

        /// <summary>
        /// Midpoints go away from zero, so 0.12345 becomes 0.1235.
        /// </summary>
        private static decimal RoundAliq4(decimal valor) => Math.Round(valor, 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Blank or whitespace becomes null, and anything else is trimmed.
        /// </summary>
        private static string NormalizarTextoOpcional(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }

        /// <summary>
        /// Public so that a caller can supply its own configuration; the regime check runs before
        /// the null check, so even a valid configuration yields nothing in an omitted regime.
        /// </summary>
        public void CalcularIBSCBS(IBSCBSConfig cfg)
        {
            if (IBSCBSRegimePolicy.DeveOmitirIbsCbs(_emitenteSimplesNacional, new DateTime(_anoEmissao, 1, 1)))
            {
                IBSCBS = null;
                return;
            }

            if (cfg == null)
            {
                IBSCBS = null;
                return;
            }

            // For CST 410, the base and every nominal rate are forced to zero, and the all-zero
            // exit below is skipped, so a zero-value calculation is still produced.
            bool isCst410   = string.Equals(cfg.CST, "410", StringComparison.Ordinal);
            var baseIbsCbs  = isCst410 ? 0m : CalcularBaseIBSCBS();
            var aliqUFBase  = isCst410 ? 0m : cfg.AliqIBSUF;
            var aliqMunBase = isCst410 ? 0m : cfg.AliqIBSMun;
            var aliqCBSBase = isCst410 ? 0m : cfg.AliqCBS;
            var redAliqUF   = cfg.ReducaoAliqIBSUF;
            var redAliqMun  = cfg.ReducaoAliqIBSMun;
            var redAliqCBS  = cfg.ReducaoAliqCBS;

            // When every rate is zero for another CST, no IBS/CBS group is produced at all.
            if (!isCst410 && aliqUFBase <= 0 && aliqMunBase <= 0 && aliqCBSBase <= 0)
            {
                IBSCBS = null;
                return;
            }

            var calc = new IBSCBSCalc
            {
                CST                     = cfg.CST ?? "",
                ClassificacaoTributaria = cfg.ClassificacaoTributaria ?? "",
                IndicadorDoacao         = cfg.IndicadorDoacao,
                BaseCalculo             = baseIbsCbs,
                ReducaoAliqIBSUF        = redAliqUF,
                ReducaoAliqIBSMun       = redAliqMun,
                ReducaoAliqCBS          = redAliqCBS
            };

            // Compra governamental: grava alíquotas e valores nominais
            bool compraGov = cfg.CompraGovTipoEnte.HasValue;
            // Government-purchase nominal values use the rates before any reduction or entity
            // rule.
            if (compraGov)
            {
                calc.TribGov_AliqIBSUF  = aliqUFBase;
                calc.TribGov_ValorIBSUF = Math.Round(baseIbsCbs * (aliqUFBase / 100m), 2);
                calc.TribGov_AliqIBSMun = aliqMunBase;
                calc.TribGov_ValorIBSMun = Math.Round(baseIbsCbs * (aliqMunBase / 100m), 2);
                calc.TribGov_AliqCBS    = aliqCBSBase;
                calc.TribGov_ValorCBS   = Math.Round(baseIbsCbs * (aliqCBSBase / 100m), 2);
            }

            // Alíquotas efetivas: redução cadastral e, na compra governamental, regras do ente + redutor
            decimal aliqUF  = aliqUFBase;
            decimal aliqMun = aliqMunBase;
            decimal aliqCBS = aliqCBSBase;

            // Reduções cadastrais (IBS UF, IBS Mun, CBS)
            AplicarReducaoAliquota(ref aliqUF,  redAliqUF);
            AplicarReducaoAliquota(ref aliqMun, redAliqMun);
            AplicarReducaoAliquota(ref aliqCBS, redAliqCBS);

            if (compraGov)
            {
                // Regras fixas por ente + redutor tp
                AplicarRegrasCompraGov(cfg.CompraGovTipoEnte!.Value, cfg.CompraGovApos2033,
                    ref aliqUF, ref aliqMun, ref aliqCBS);

                decimal redutor = cfg.CompraGovRedutorPercentual ?? 0m;
                // Clamped again here because the configuration can come from any caller, not only
                // BuildIBSCBSConfig.
                if (redutor < 0) redutor = 0;
                if (redutor > 100) redutor = 100;
                decimal fator = 1m - (redutor / 100m);
                aliqUF  = Math.Round(aliqUF  * fator, 4, MidpointRounding.AwayFromZero);
                aliqMun = Math.Round(aliqMun * fator, 4, MidpointRounding.AwayFromZero);
                aliqCBS = Math.Round(aliqCBS * fator, 4, MidpointRounding.AwayFromZero);
            }

            // Math.Round without a mode rounds midpoints to even; the IBS total is the sum of the
            // two rounded parts, not a separately rounded product.
            decimal valorUF  = Math.Round(baseIbsCbs * (aliqUF  / 100m), 2);
            decimal valorMun = Math.Round(baseIbsCbs * (aliqMun / 100m), 2);
            decimal valorIBS = Math.Round(valorUF + valorMun, 2);
            decimal valorCBS = Math.Round(baseIbsCbs * (aliqCBS / 100m), 2);

            // Nominal rates are stored apart from the effective ones so the row can carry both.
            calc.AliqIBSUF  = aliqUFBase;
            calc.AliqIBSMun = aliqMunBase;
            calc.AliqCBS    = aliqCBSBase;
            calc.AliqEfetUF  = aliqUF;
            calc.AliqEfetMun = aliqMun;
            calc.AliqEfetCBS = aliqCBS;
            calc.ValorIBSUF  = valorUF;
            calc.ValorIBSMun = valorMun;
            calc.ValorIBS    = valorIBS;
            calc.ValorCBS    = valorCBS;

            IBSCBS = calc;
        }

        /// <summary>
        /// Aplica o percentual de redução na alíquota (redução de aliquota)
        /// aliqEfetiva = aliquota × (1 − pRedAliq/100)
        /// </summary>
        private static void AplicarReducaoAliquota(ref decimal aliq, decimal percentualReducao)
        {
            if (percentualReducao <= 0) return;
            if (percentualReducao < 0) percentualReducao = 0;
            if (percentualReducao > 100) percentualReducao = 100;
            decimal fator = 1m - (percentualReducao / 100m);
            aliq = Math.Round(aliq * fator, 4, MidpointRounding.AwayFromZero);
            if (aliq < 0) aliq = 0;
        }

        /// <summary>
        /// Aplica a regra de isenção por tipo de ente na compra governamental:
        /// 1 União → zera IBS UF e IBS Mun
        /// 2 Estado, 3 Município → zera IBS Mun (e CBS a partir de 2033)
        /// 4 DF → zera IBS UF (e CBS a partir de 2033)
        /// </summary>
        private static void AplicarRegrasCompraGov(int tpEnteGov, bool apos2033,
            ref decimal aliqIBSUF, ref decimal aliqIBSMun, ref decimal aliqCBS)
        {
            // An entity type outside 1–4 leaves all three rates unchanged.
            switch (tpEnteGov)
            {
                case 1: // União
                    aliqIBSUF = 0m;
                    aliqIBSMun = 0m;
                    break;
                case 2: // Estado
                case 3: // Município
                    aliqIBSMun = 0m;
                    if (apos2033) aliqCBS = 0m;
                    break;
                case 4: // DF
                    aliqIBSUF = 0m;
                    if (apos2033) aliqCBS = 0m;
                    break;
            }
        }
    }
}
