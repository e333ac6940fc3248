/*
 * Computes ICMS amounts for one invoice line item from a unit value and quantity fixed at
 * construction, plus rates, reductions and a margin set through properties. Calc chooses a routine
 * by Tipo_icms. Each routine writes the shared base, value and rate fields, and Calc then zeroes
 * the groups the chosen type must not report, so the zeroing always follows the computation.
 * CalcFrete, CalcSeguro and CalcDespesas keep separate running totals for freight, insurance and
 * expenses that Calc never touches. Percentage rates are divided by 100, while the ad rem rates
 * are amounts per unit applied to the quantity as they stand.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Fields not written by the branch that Calc takes keep whatever they held before. Values from
    /// an earlier Calc call, or from a caller's own assignment, stay visible after a later call
    /// with another type.
    /// </summary>
    public class Icms
    {
        private decimal _base_icms_desp;

        public decimal Base_icms_desp
        {
            get { return _base_icms_desp; }
            set { _base_icms_desp = value; }
        }
        private decimal _valor_icms_desp;

        public decimal Valor_icms_desp
        {
            get { return _valor_icms_desp; }
            set { _valor_icms_desp = value; }
        }
        private decimal _base_icms_frete;

        public decimal Base_icms_frete
        {
            get { return _base_icms_frete; }
            set { _base_icms_frete = value; }
        }
        private decimal _valor_icms_frete;

        public decimal Valor_icms_frete
        {
            get { return _valor_icms_frete; }
            set { _valor_icms_frete = value; }
        }
        private decimal _base_icms_seguro;

        public decimal Base_icms_seguro
        {
            get { return _base_icms_seguro; }
            set { _base_icms_seguro = value; }
        }
        private decimal _valor_icms_seguro;

        public decimal Valor_icms_seguro
        {
            get { return _valor_icms_seguro; }
            set { _valor_icms_seguro = value; }
        }

        private bool _intra_estadual;
        public bool Intra_estadual
        {
            get { return _intra_estadual; }
            set { _intra_estadual = value; }
        }

        private decimal _base_icms;

        public decimal Base_icms
        {
            get { return _base_icms; }
            set { _base_icms = value; }
        }
        private decimal _valor_icms;

        public decimal Valor_icms
        {
            get { return _valor_icms; }
            set { _valor_icms = value; }
        }
        private decimal _aliq_icms;

        public decimal Aliq_icms
        {
            get { return _aliq_icms; }
            set { _aliq_icms = value; }
        }

        private decimal _aliq_icms_real;

        public decimal Aliq_icms_real
        {
            get { return _aliq_icms_real; }
            set { _aliq_icms_real = value; }
        }

        private decimal _aliq_icms_intra;

        public decimal Aliq_icms_intra
        {
            get { return _aliq_icms_intra; }
            set { _aliq_icms_intra = value; }
        }

        private decimal _base_icms_st;

        public decimal Base_icms_st
        {
            get { return _base_icms_st; }
            set { _base_icms_st = value; }
        }
        private decimal _valor_icms_st;

        public decimal Valor_icms_st
        {
            get { return _valor_icms_st; }
            set { _valor_icms_st = value; }
        }
        private decimal _aliq_icms_st;

        public decimal Aliq_icms_st
        {
            get { return _aliq_icms_st; }
            set { _aliq_icms_st = value; }
        }
        private decimal _iva;

        public decimal Iva
        {
            get { return _iva; }
            set { _iva = value; }
        }
        private decimal _reducao_icms;

        public decimal Reducao_icms
        {
            get { return _reducao_icms; }
            set { _reducao_icms = value; }
        }
        private decimal _reducao_icms_st;

        public decimal Reducao_icms_st
        {
            get { return _reducao_icms_st; }
            set { _reducao_icms_st = value; }
        }
        private decimal _reducao_base;

        public decimal Reducao_base
        {
            get { return _reducao_base; }
            set { _reducao_base = value; }
        }
        private decimal _reducao_base_st;

        public decimal Reducao_base_st
        {
            get { return _reducao_base_st; }
            set { _reducao_base_st = value; }
        }

        /// <summary>
        /// With this default, an item whose type is never assigned goes through the exempt branch
        /// of Calc: its bases are computed and then the own ICMS base and value are zeroed.
        /// </summary>
        private eTipoIcms _tipo_icms = eTipoIcms.ISENTA;

        public eTipoIcms Tipo_icms
        {
            get { return _tipo_icms; }
            set { _tipo_icms = value; }
        }

        /// <summary>
        /// Set only by the constructor and read as a multiplier by every percentage helper; the
        /// monophase helpers also use it directly as the taxable quantity.
        /// </summary>
        private decimal _quantidade;

        /// <summary>
        /// Treated as a unit value, because the helpers multiply it by _quantidade. Passing a line
        /// total here would count the quantity twice.
        /// </summary>
        private decimal _valor_produto;

        private string _dispositivo_legal;

        public string Dispositivo_legal
        {
            get { return _dispositivo_legal; }
            set { _dispositivo_legal = value; }
        }

        private decimal _aliquota_credito_sn;

        public decimal Aliquota_credito_sn
        {
            get { return _aliquota_credito_sn; }
            set { _aliquota_credito_sn = value; }
        }

        private decimal _valor_credito_icms_sn;

        public decimal Valor_credito_icms_sn
        {
            get { return _valor_credito_icms_sn; }
            set { _valor_credito_icms_sn = value; }
        }

        private decimal
            _valor_base_icms_st_ret;

        public decimal Valor_base_icms_st_ret
        {
            get { return _valor_base_icms_st_ret; }
            set { _valor_base_icms_st_ret = value; }
        }

        private decimal _valor_icms_st_ret;

        public decimal Valor_icms_st_ret
        {
            get { return _valor_icms_st_ret; }
            set { _valor_icms_st_ret = value; }
        }

        private decimal _valor_do_ICMS_Próprio_do_Substituto;

        public decimal Valor_do_ICMS_Próprio_do_Substituto
        {
            get { return _valor_do_ICMS_Próprio_do_Substituto; }
            set { _valor_do_ICMS_Próprio_do_Substituto = value; }
        }

        /// <summary>
        /// Neither value is checked. A zero quantity zeroes the product part of every base and
        /// value, leaving only the freight terms that some helpers add once per line.
        /// </summary>
        public Icms(decimal quantidade, decimal valor_produto)
        {
            _quantidade = quantidade;
            _valor_produto = valor_produto;
        }

        private decimal _base_fcp;

        public decimal Base_FCP
        {
            get { return _base_fcp; }
            set { _base_fcp = value; }
        }

        private decimal _aliquota_fcp;

        public decimal Aliquota_FCP
        {
            get { return _aliquota_fcp; }
            set { _aliquota_fcp = value; }
        }

        private decimal _valor_fcp;

        public decimal Valor_FCP
        {
            get { return _valor_fcp; }
            set { _valor_fcp = value; }
        }

        private decimal _base_fcp_st;

        public decimal Base_FCP_ST
        {
            get { return _base_fcp_st; }
            set { _base_fcp_st = value; }
        }

        private decimal _aliquota_fcp_st;

        public decimal Aliquota_FCP_ST
        {
            get { return _aliquota_fcp_st; }
            set { _aliquota_fcp_st = value; }
        }

        private decimal _valor_fcp_st;

        public decimal Valor_FCP_ST
        {
            get { return _valor_fcp_st; }
            set { _valor_fcp_st = value; }
        }

        private decimal _base_fcp_ret;

        public decimal Base_FCP_Ret
        {
            get { return _base_fcp_ret; }
            set { _base_fcp_ret = value; }
        }

        private decimal _aliquota_fcp_ret;

        public decimal Aliquota_FCP_Ret
        {
            get { return _aliquota_fcp_ret; }
            set { _aliquota_fcp_ret = value; }
        }

        private decimal _valor_fcp_ret;

        public decimal Valor_FCP_Ret
        {
            get { return _valor_fcp_ret; }
            set { _valor_fcp_ret = value; }
        }

        private decimal _qtd_Tributada_BC_Mono;
        public decimal Qtd_Tributada_BC_Mono
        {
            get { return _qtd_Tributada_BC_Mono; }
            set { _qtd_Tributada_BC_Mono = value; }
        }

        private decimal _aliquota_adRem_ICMS;
        public decimal Aliquota_adRem_ICMS
        {
            get { return _aliquota_adRem_ICMS; }
            set { _aliquota_adRem_ICMS = value; }
        }

        private decimal _valor_Tributado_BC_Mono;
        public decimal Valor_Tributado_BC_Mono
        {
            get { return _valor_Tributado_BC_Mono; }
            set { _valor_Tributado_BC_Mono = value; }
        }

        private decimal _qtd_Tributada_BC_Mono_Reten;
        public decimal Qtd_Tributada_BC_Mono_Reten
        {
            get { return _qtd_Tributada_BC_Mono_Reten; }
            set { _qtd_Tributada_BC_Mono_Reten = value; }
        }

        private decimal _aliquota_adRem_ICMS_Reten;
        public decimal Aliquota_adRem_ICMS_Reten
        {
            get { return _aliquota_adRem_ICMS_Reten; }
            set { _aliquota_adRem_ICMS_Reten = value; }
        }

        private decimal _valor_Tributado_BC_Mono_Reten;
        public decimal Valor_Tributado_BC_Mono_Reten
        {
            get { return _valor_Tributado_BC_Mono_Reten; }
            set { _valor_Tributado_BC_Mono_Reten = value; }
        }

        private decimal _percentual_Reducao_Aliquota_AdRem;
        public decimal Percentual_Reducao_Aliquota_AdRem
        {
            get { return _percentual_Reducao_Aliquota_AdRem; }
            set { _percentual_Reducao_Aliquota_AdRem = value; }
        }

        private string _motivo_Reducao_AdRem;
        public string Motivo_Reducao_AdRem
        {
            get { return _motivo_Reducao_AdRem; }
            set { _motivo_Reducao_AdRem = value; }
        }

        private decimal _qtd_Tributada_BC_Mono_Retido;
        public decimal Qtd_Tributada_BC_Mono_Retido
        {
            get { return _qtd_Tributada_BC_Mono_Retido; }
            set { _qtd_Tributada_BC_Mono_Retido = value; }
        }

        private decimal _aliquota_adRem_ICMS_Retido;
        public decimal Aliquota_adRem_ICMS_Retido
        {
            get { return _aliquota_adRem_ICMS_Retido; }
            set { _aliquota_adRem_ICMS_Retido = value; }
        }

        private decimal _valor_Tributado_BC_Mono_Retido;
        public decimal Valor_Tributado_BC_Mono_Retido
        {
            get { return _valor_Tributado_BC_Mono_Retido; }
            set { _valor_Tributado_BC_Mono_Retido = value; }
        }

        /// <summary>
        /// Call after setting the rates, reductions, margin and type. simples skips or trims some
        /// branches, ZerarBC and ZerarBCST clear the own and ST groups last, and
        /// ipi_incide_valor_final decides whether IPI and freight reach the helpers.
        /// </summary>
        public void Calc(decimal valor_ipi, decimal valor_ipi_frete, bool ipi_incide_valor_final, bool simples, bool cfop_Nao_Incide_vlTotal_imposto, bool ZerarBC, bool ZerarBCST)
        {
            // IPI is added to the unit value before any helper multiplies by quantity, so
            // valor_ipi is taken per unit. For example, unit 10, IPI 1 and quantity 3 give a base
            // of 33 in the integral case.
            decimal valor_produto = ipi_incide_valor_final == true ? _valor_produto + valor_ipi : _valor_produto;

            // Freight reaches the helpers only together with IPI. With the flag false it is passed
            // as zero, and no routine adds anything for it.
            valor_ipi_frete = ipi_incide_valor_final == true ? valor_ipi_frete : 0;
            switch (_tipo_icms)
            {
                //INTEGRAL é CST 000
                case eTipoIcms.INTEGRAL:
                    // Under simples this branch computes nothing, so base and value keep their
                    // previous contents, which are zero on a new object.
                    if (!simples)
                        calcIcmsIntegral(valor_produto, valor_ipi_frete);
                    break;
                //Operação com redução na BC é CST 020 (Não existe mais no NF-e versão 1.10)
                case eTipoIcms.REDUCAOBC:
                    if (!simples)
                        calcIcmsReducaoBC(valor_produto, valor_ipi_frete);
                    break;
                //ST é CST 010
                case eTipoIcms.ST:
                    // The ST base and ST value from the helper are kept in both regimes; only the
                    // own ICMS pair is cleared under simples.
                    calcIcmsST(valor_produto, valor_ipi_frete);
                    if (simples)
                    {
                        //Simples Nacional não cobra da empresa retenção de ICMS, então tem que zerar a base e o valor.
                        _base_icms = 0;
                        _valor_icms = 0;
                    }
                    break;
                //ISENTA é CST 040
                case eTipoIcms.ISENTA:
                    // Besides the bases, the helper leaves _aliq_icms_real set to the intra rate,
                    // and that survives the zeroing below.
                    calcIcmsIntegral(valor_produto, valor_ipi_frete); //pegar os valores para calcular IPI
                    _base_icms = 0;
                    _valor_icms = 0;
                    break;
                //ICMS ANTERIOR RETIDO
                case eTipoIcms.ANTERIOR_ST:
                    // No computation runs here. Only the three retained-tax fields are cleared,
                    // and every other field keeps its prior value.
                    _valor_base_icms_st_ret = 0;
                    _valor_icms_st_ret = 0;
                    _valor_do_ICMS_Próprio_do_Substituto = 0;
                    break;
                case eTipoIcms.REDUCAOBC_ST:
                case eTipoIcms.OUTROS:
                    // Both types share one path. Under simples the own pair and the unreduced base
                    // are cleared, while the ST base, ST value and _reducao_base_st stay as
                    // computed.
                    calcIcmsReducaoBC_ST(valor_produto, valor_ipi_frete);
                    if (simples)
                    {
                        //Simples Nacional não cobra da empresa retenção de ICMS, então tem que zerar a base e o valor.
                        _base_icms = 0;
                        _valor_icms = 0;
                        _reducao_base = 0;
                    }
                    break;

                case eTipoIcms.CSOSN_101:
                    calcIcmsIntegral(valor_produto, valor_ipi_frete);
                    // The credit must be read before the next line clears the base. For example,
                    // base 200 at a credit rate of 1.25 gives 2.5.
                    _valor_credito_icms_sn = _base_icms * (_aliquota_credito_sn / 100);
                    _base_icms = 0;
                    _valor_icms = 0;
                    break;

                case eTipoIcms.CSOSN_201:
                    calcIcmsST(valor_produto, valor_ipi_frete);
                    // Same order as CSOSN_101, but the base comes from the ST routine, which
                    // applies no reduction; the ST base and value stay filled.
                    _valor_credito_icms_sn = _base_icms * (_aliquota_credito_sn / 100);
                    _base_icms = 0;
                    _valor_icms = 0;
                    break;

                case eTipoIcms.CSOSN_202:
                case eTipoIcms.CSOSN_203:
                    // Same as CSOSN_201 without a credit, so Valor_credito_icms_sn keeps whatever
                    // it held.
                    calcIcmsST(valor_produto, valor_ipi_frete);
                    _base_icms = 0;
                    _valor_icms = 0;
                    break;

                case eTipoIcms.CSOSN_500:
                    // Everything the routine wrote is cleared except _aliq_icms_real and
                    // _aliq_icms_st, so those two rates are the only trace of the computation.
                    calcIcmsReducaoBC_ST(valor_produto, valor_ipi_frete);
                    _valor_base_icms_st_ret = 0;
                    _valor_icms_st_ret = 0;
                    _valor_do_ICMS_Próprio_do_Substituto = 0;
                    _base_icms = 0;
                    _valor_icms = 0;
                    _reducao_base = 0;
                    _base_icms_st = 0;
                    _valor_icms_st = 0;
                    _reducao_base_st = 0;
                    break;

                case eTipoIcms.CSOSN_900:
                    // Nothing is cleared here, and the credit is taken from the reduced own base.
                    // For example, reduced base 80 at a credit rate of 2 gives 1.6.
                    calcIcmsReducaoBC_ST(valor_produto, valor_ipi_frete);
                    _valor_credito_icms_sn = _base_icms * (_aliquota_credito_sn / 100);
                    break;
                case eTipoIcms.ICMS02:
                    // In the fixed-rate cases, the helper uses _base_icms to hold the quantity. It
                    // is cleared afterwards, so the result is carried only in the quantity and
                    // amount fields.
                    CalcIcmsBc_Mono(valor_produto);
                    _base_icms = 0;
                    break;
                case eTipoIcms.ICMS15:
                    CalcIcmsBc_Adrem_Reten(valor_produto);
                    _base_icms = 0;
                    break;
                case eTipoIcms.ICMS53:
                    CalcIcmsBc_Mono_Operacao(valor_produto);
                    _base_icms = 0;
                    break;
                case eTipoIcms.ICMS61:
                    CalcIcmsBc_Mono_Retido(valor_produto);
                    _base_icms = 0;
                    break;
                default:
                    break;
            }
            // These run after every branch, so they override even types that keep their bases. The
            // ST flag does not touch _reducao_base_st or the ST rate.
            if (ZerarBC)
            {
                _base_icms = 0;
                _valor_icms = 0;
            }
            if (ZerarBCST)
            {
                _base_icms_st = 0;
                _valor_icms_st = 0;
            }
        }

        /// <summary>
        /// Uses Aliq_icms_intra, not Aliq_icms. Example: unit 10, quantity 2, rate 18 and freight 5
        /// give base 20 + 5 = 25 and value 3.6 + 0.9 = 4.5.
        /// </summary>
        private void calcIcmsIntegral(decimal valor_produto, decimal valor_ipi_frete)
        {
            // Sem impostos, Alíquota: 17%: valor final 10.00
            // Com o IPI incluido(10): 11.70 * 17.00% = 1.99 / * quantidade = 19.90
            _base_icms = valor_produto; //COM IPI SE ESSA DEFINIÇÃO FOR TRUE

            // Tax is computed per unit here, and both base and tax are scaled by the quantity
            // below.
            decimal icms_produto = _base_icms * (_aliq_icms_intra / 100);
            decimal calc_frete = valor_ipi_frete * (_aliq_icms_intra / 100);

            _base_icms *= _quantidade;
            _valor_icms = icms_produto * _quantidade;

            // Icms em cima do frete
            _base_icms += valor_ipi_frete;
            _valor_icms += calc_frete;

            // Records which rate was applied; callers read it through Aliq_icms_real.
            _aliq_icms_real = _aliq_icms_intra;
        }

        /// <summary>
        /// Reducao_icms is the percent taken off the base. Example: unit 100, reduction 20,
        /// quantity 2, rate 18 and freight 10 give base 160 + 8 = 168, value 28.8 + 1.44 = 30.24,
        /// and _reducao_base 200. The returned value is the product tax alone, 28.8, without
        /// freight.
        /// </summary>
        private decimal calcIcmsReducaoBC(decimal valor_produto, decimal valor_ipi_frete)
        {
            _base_icms = valor_produto - valor_produto * (_reducao_icms / 100);
            _base_icms *= _quantidade;

            //calcula o frete em cima do valor reduzido do produto

            decimal calc_frete = valor_ipi_frete - valor_ipi_frete * (_reducao_icms / 100);
            calc_frete *= _aliq_icms_intra / 100;

            decimal icms_produto = _base_icms * (_aliq_icms_intra / 100);
            _valor_icms = icms_produto;
            // Despite the name, this holds the unreduced line value, the unit value times the
            // quantity.
            _reducao_base = valor_produto * _quantidade;
            _aliq_icms_real = _aliq_icms_intra;

            //Calculando o frete
            _base_icms += valor_ipi_frete - valor_ipi_frete * (_reducao_icms / 100);
            _valor_icms += calc_frete;

            return icms_produto;
        }

        /// <summary>
        /// The own tax uses Aliq_icms_intra and the ST calculation uses Aliq_icms, which is also
        /// copied to Aliq_icms_st at the end.
        /// </summary>
        private void calcIcmsST(decimal valor_produto, decimal valor_ipi_frete)
        {
            _base_icms = valor_produto;
            decimal icms_produto = _base_icms * _aliq_icms_intra / 100;
            _base_icms *= _quantidade;
            _valor_icms = icms_produto * _quantidade;

            // Without a positive margin there is no ST, and both ST fields are set to zero.
            if (_iva > 0)
            {
                // Example: unit 100, quantity 1, intra rate 12, margin 40 and ST rate 18 give own
                // tax 12, ST base 140, and ST value 140 × 0.18 − 12 = 13.2.
                _base_icms_st = valor_produto * _iva / 100 + valor_produto;
                _base_icms_st *= _quantidade;

                decimal _icms_produto_ST = _valor_icms;

                // The line's full own tax, already scaled by quantity, is subtracted from the tax
                // on the scaled ST base.
                decimal icms_produto_st = _base_icms_st * (_aliq_icms / 100) - _icms_produto_ST;
                _valor_icms_st = icms_produto_st;
            }
            else
            {
                _base_icms_st = 0;
                _valor_icms_st = 0;
            }
            _aliq_icms_real = _aliq_icms_intra;
            _aliq_icms_st = _aliq_icms;
        }

        /// <summary>
        /// The own base is reduced by Reducao_icms, and the ST base is reduced separately by
        /// Reducao_icms_st before the margin. Example: unit 100, reductions 20 and 10, margin 40,
        /// quantity 1, intra rate 12 and ST rate 18 give own base 80, own tax 9.6, ST base 126 and
        /// ST value 22.68 − 9.6 = 13.08.
        /// </summary>
        private void calcIcmsReducaoBC_ST(decimal valor_produto, decimal valor_ipi_frete)
        {
            _base_icms = valor_produto - valor_produto * (_reducao_icms / 100);
            _base_icms *= _quantidade;
            decimal icms_produto = _base_icms * _aliq_icms_intra / 100;
            _valor_icms = icms_produto;
            // Holds the unreduced line value, as in calcIcmsReducaoBC.
            _reducao_base = valor_produto * _quantidade;

            if (_iva > 0)
            {
                decimal valor_produto_reduzido =
                    valor_produto - valor_produto * (_reducao_icms_st / 100);
                _base_icms_st = valor_produto_reduzido * (_iva / 100) + valor_produto_reduzido;
                _base_icms_st *= _quantidade;

                decimal _valor_icms_produto_st = _valor_icms;

                // The subtracted own tax is the reduced one, so a larger own reduction raises the
                // ST value.
                decimal icms_produto_st = _base_icms_st * (_aliq_icms / 100) - _valor_icms_produto_st;
                _valor_icms_st = icms_produto_st;
            }
            else
            {
                _base_icms_st = 0;
                _valor_icms_st = 0;
            }

            // Copies the final ST base, which is zero when the margin is not positive.
            _reducao_base_st = _base_icms_st;
            _aliq_icms_real = _aliq_icms_intra;
            _aliq_icms_st = _aliq_icms;
        }

        /// <summary>
        /// _base_icms here holds the quantity, and the tax is that quantity times the ad rem rate
        /// (an amount per unit) with no division by 100. Other ad rem fields are reset so that only
        /// the monophase own-tax group is filled.
        /// </summary>
        private void CalcIcmsBc_Mono(decimal valor_produto)
        {
            _base_icms = _quantidade;

            // Example: quantity 10 at an ad rem rate of 1.5 gives 15.
            decimal ICMs_Produto = _base_icms * Aliquota_adRem_ICMS;

            Valor_Tributado_BC_Mono = ICMs_Produto;
            Qtd_Tributada_BC_Mono = _base_icms;
            Aliquota_adRem_ICMS_Reten = 0;
            Percentual_Reducao_Aliquota_AdRem = 0;
            Motivo_Reducao_AdRem = "";
            Aliquota_adRem_ICMS_Retido = 0;
        }
        /// <summary>
        /// This fills both the own-tax group and the retention group from the same quantity. Only
        /// the retained-before group is reset.
        /// </summary>
        private void CalcIcmsBc_Adrem_Reten(decimal valor_produto)
        {
            _base_icms = _quantidade;

            decimal ICMs_Produto = _base_icms * Aliquota_adRem_ICMS;

            Valor_Tributado_BC_Mono = ICMs_Produto;
            Qtd_Tributada_BC_Mono = _base_icms;

            // Same quantity, second rate. For example, quantity 10 with an own rate of 1.5 and a
            // retention rate of 0.5 gives 15 and 5.
            decimal ICMs_Produto_Reten = _base_icms * Aliquota_adRem_ICMS_Reten;

            Valor_Tributado_BC_Mono_Reten = ICMs_Produto_Reten;
            Qtd_Tributada_BC_Mono_Reten = _base_icms;

            Aliquota_adRem_ICMS_Retido = 0;
        }

        /// <summary>
        /// Performs the same steps as CalcIcmsBc_Mono, filling the own-tax quantity and amount and
        /// resetting the same retention, reduction and retained fields.
        /// </summary>
        private void CalcIcmsBc_Mono_Operacao(decimal valor_produto)
        {
            _base_icms = _quantidade;

            decimal ICMs_Produto_Operacao = _base_icms * Aliquota_adRem_ICMS;

            Valor_Tributado_BC_Mono = ICMs_Produto_Operacao;
            Qtd_Tributada_BC_Mono = _base_icms;
            Aliquota_adRem_ICMS_Reten = 0;
            Percentual_Reducao_Aliquota_AdRem = 0;
            Motivo_Reducao_AdRem = "";
            Aliquota_adRem_ICMS_Retido = 0;
        }

        /// <summary>
        /// Fills only the retained-before group, using Aliquota_adRem_ICMS_Retido. It clears
        /// Aliquota_adRem_ICMS and the retention rate but leaves the own and retention quantity and
        /// amount fields as they were.
        /// </summary>
        private void CalcIcmsBc_Mono_Retido(decimal valor_produto)
        {
            _base_icms = _quantidade;

            decimal ICMs_Produto_Retido = _base_icms * Aliquota_adRem_ICMS_Retido;

            Valor_Tributado_BC_Mono_Retido = ICMs_Produto_Retido;
            Qtd_Tributada_BC_Mono_Retido = _base_icms;
            Aliquota_adRem_ICMS_Reten = 0;
            Percentual_Reducao_Aliquota_AdRem = 0;
            Motivo_Reducao_AdRem = "";
            Aliquota_adRem_ICMS = 0;

        }

        #region calculo para frente,seguro e despesas individual

        /// <summary>
        /// This adds to the freight totals, so calling it again for the same item accumulates. Each
        /// call taxes only the value it adds, so two calls of 100 at 18 give a tax of 18 plus 18.
        /// Types other than the ones listed leave the freight fields unchanged.
        /// </summary>
        public void CalcFrete(decimal valor, bool simples)
        {
            switch (_tipo_icms)
            {
                case eTipoIcms.INTEGRAL:
                    // Under simples this type adds nothing, so the freight totals stay as they
                    // were.
                    if (!simples)
                    {
                        _base_icms_frete += valor;
                        _valor_icms_frete += valor * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.REDUCAOBC:
                    if (!simples)
                    {
                        // Example: 100 with reduction 20 at rate 18 adds 80 to the base and 14.4
                        // to the tax.
                        _base_icms_frete += valor - valor * _reducao_icms / 100;
                        _valor_icms_frete += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.ST:
                    // ST adds the full value at the intra rate whether or not simples is set.
                    _base_icms_frete += valor;
                    _valor_icms_frete += valor * (_aliq_icms_intra / 100);
                    if (simples) //retenção ST em cima do frete, caso a empresa seja Simples Nacional não deverá calcular ST
                    {
                        _base_icms_frete += 0;
                        _valor_icms_frete += 0;
                    }
                    break;
                case eTipoIcms.ISENTA:
                    _base_icms_frete += 0;
                    _valor_icms_frete += 0;
                    break;
                // Uses the own reduction Reducao_icms, not Reducao_icms_st.
                case eTipoIcms.REDUCAOBC_ST:
                    if (!simples)
                    {
                        _base_icms_frete += valor - valor * _reducao_icms / 100;
                        _valor_icms_frete += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This accumulates in the same way as CalcFrete, each call taxing only the insurance value
        /// it adds.
        /// </summary>
        public void CalcSeguro(decimal valor, bool simples)
        {
            switch (_tipo_icms)
            {
                case eTipoIcms.INTEGRAL:
                    // Under simples this type adds nothing to the insurance totals.
                    if (!simples)
                    {
                        _base_icms_seguro += valor;
                        _valor_icms_seguro += valor * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.REDUCAOBC:
                    if (!simples)
                    {
                        // The reduction is applied before the rate, so 200 with reduction 10 at
                        // rate 12 adds 180 to the base and 21.6 to the tax.
                        _base_icms_seguro += valor - valor * _reducao_icms / 100;
                        _valor_icms_seguro += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.ST:
                    // ST adds the full insurance value at the intra rate for both regimes.
                    _base_icms_seguro += valor;
                    _valor_icms_seguro += valor * (_aliq_icms_intra / 100);
                    if (simples) //retenção ST em cima do seguro, caso a empresa seja Simples Nacional não deverá calcular ST
                        
                    {
                        _base_icms_seguro += 0;
                        _valor_icms_seguro += 0;
                    }
                    break;
                case eTipoIcms.ISENTA:
                    _base_icms_seguro += 0;
                    _valor_icms_seguro += 0;
                    break;
                case eTipoIcms.REDUCAOBC_ST:
                    if (!simples)
                    {
                        // As with freight, the own reduction Reducao_icms is used here, not the ST
                        // reduction.
                        _base_icms_seguro += valor - valor * _reducao_icms / 100;
                        _valor_icms_seguro += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This accumulates in the same way as CalcFrete, each call taxing only the expense value
        /// it adds.
        /// </summary>
        public void CalcDespesas(decimal valor, bool simples)
        {
            // Types outside the five listed leave the expense totals unchanged.
            switch (_tipo_icms)
            {
                case eTipoIcms.INTEGRAL:
                    // Under simples this type adds nothing to the expense totals.
                    if (!simples)
                    {
                        _base_icms_desp += valor;
                        _valor_icms_desp += valor * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.REDUCAOBC:
                    if (!simples)
                    {
                        // Example: 50 with reduction 10 at rate 12 adds 45 to the base and 5.4 to
                        // the tax.
                        _base_icms_desp += valor - valor * _reducao_icms / 100;
                        _valor_icms_desp += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                case eTipoIcms.ST:
                    // ST adds the full expense value at the intra rate for both regimes.
                    _base_icms_desp += valor;
                    _valor_icms_desp += valor * (_aliq_icms_intra / 100);
                    if (simples) //retenção ST em cima de despesas, caso a empresa seja Simples Nacional não deverá calcular ST
                        
                    {
                        _base_icms_desp += 0;
                        _valor_icms_desp += 0;
                    }
                    break;
                case eTipoIcms.ISENTA:
                    _base_icms_desp += 0;
                    _valor_icms_desp += 0;
                    break;
                case eTipoIcms.REDUCAOBC_ST:
                    if (!simples)
                    {
                        // Uses Reducao_icms, the same reduction as the own ICMS base.
                        _base_icms_desp += valor - valor * _reducao_icms / 100;
                        _valor_icms_desp += (valor - valor * _reducao_icms / 100) * (_aliq_icms_intra / 100);
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
