/*
 * Sums enriched invoice items into invoice-level totals and copies them onto the persisted totals
 * records. NFModelo62TotalsCalculator.Calculate reads the tax detail objects already attached to
 * each item and accumulates them into an NFModelo62CalculatedTotals. That object's setters are
 * internal, so only this assembly fills it. ApplyTo then writes the results into either the
 * general totals record or the IBS/CBS totals record, so Calculate must run before ApplyTo.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
    using SyriVia.Enuns;

    /// <summary>
    /// Holds the results of one Calculate call. Every amount starts at zero, and HasIbsCbs is set
    /// only when some item carries IBS/CBS data.
    /// </summary>
    public sealed class NFModelo62CalculatedTotals
    {
        /// <summary>
        /// True when at least one non-null item was summed.
        /// </summary>
        public bool HasItems { get; internal set; }
        public bool HasIbsCbs { get; internal set; }
        public decimal TotalProdutos { get; internal set; }
        public decimal TotalDesconto { get; internal set; }
        public decimal TotalOutros { get; internal set; }
        public decimal TotalICMSBase { get; internal set; }
        public decimal TotalICMSValor { get; internal set; }
        public decimal TotalICMSDeson { get; internal set; }
        public decimal TotalFCP { get; internal set; }
        public decimal TotalFCPUFDestino { get; internal set; }
        public decimal TotalICMSUFDestino { get; internal set; }
        public decimal TotalICMSUFRemetente { get; internal set; }
        public decimal TotalPIS { get; internal set; }
        public decimal TotalCOFINS { get; internal set; }
        public decimal TotalFUST { get; internal set; }
        public decimal TotalFUNTTEL { get; internal set; }
        public decimal TotalPISRetencao { get; internal set; }
        public decimal TotalCOFINSRetencao { get; internal set; }
        public decimal TotalCSLLRetencao { get; internal set; }
        public decimal TotalBaseIRRFRetencao { get; internal set; }
        public decimal TotalIRRFRetencao { get; internal set; }
        public decimal TotalNF { get; internal set; }
        public decimal TotalIBSCBSBaseCalculo { get; internal set; }
        public decimal TotalIBS { get; internal set; }
        public decimal TotalIBSUF { get; internal set; }
        public decimal TotalIBSMun { get; internal set; }
        public decimal TotalCBS { get; internal set; }
        public decimal TotalIBSUFDiferimento { get; internal set; }
        public decimal TotalIBSMunDiferimento { get; internal set; }
        public decimal TotalCBSDiferimento { get; internal set; }
        public decimal TotalIBSUFDevolucao { get; internal set; }
        public decimal TotalIBSMunDevolucao { get; internal set; }
        public decimal TotalCBSDevolucao { get; internal set; }
        public decimal TotalIBSEstorno { get; internal set; }
        public decimal TotalCBSEstorno { get; internal set; }

        /// <summary>
        /// Overwrites the listed fields of target and stamps it with notaFiscalID. TotTrib is
        /// forced to 0, and both Total_Servico and Total_Prod_Serv receive TotalProdutos.
        /// </summary>
        public void ApplyTo(NFModelo62_Totais target, long notaFiscalID)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            target.NotaFiscalID = notaFiscalID;
            target.BaseCalculo_ICMS = TotalICMSBase;
            target.Valor_ICMS = TotalICMSValor;
            target.ICMS_Deson = TotalICMSDeson;
            target.Desconto = TotalDesconto;
            target.PIS = TotalPIS;
            target.COFINS = TotalCOFINS;
            target.OUTRO = TotalOutros;
            target.TOT_Valor_ICMS_FCP_UF_Destino = TotalFCPUFDestino;
            target.TOT_Valor_ICMS_UF_Destino = TotalICMSUFDestino;
            target.TOT_Valor_ICMS_UF_Remetente = TotalICMSUFRemetente;
            target.PIS_Retencao = TotalPISRetencao;
            target.COFINS_Retencao = TotalCOFINSRetencao;
            target.CSLL_Retencao = TotalCSLLRetencao;
            target.Base_IRRF_Retencao = TotalBaseIRRFRetencao;
            target.IRRF_Retencao = TotalIRRFRetencao;
            target.Valor_FUST = TotalFUST;
            target.Valor_FUNTTEL = TotalFUNTTEL;
            target.TotTrib = 0m;
            target.Total_NF = TotalNF;
            target.Total_Servico = TotalProdutos;
            target.Total_Prod_Serv = TotalProdutos;
            target.Valor_FCP = TotalFCP;
        }

        /// <summary>
        /// Follows the same pattern for the IBS/CBS totals record; a null target throws before any
        /// field is written.
        /// </summary>
        public void ApplyTo(NFModelo62_Totais_IBSCBS target, long notaFiscalID)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            target.NotaFiscalID = notaFiscalID;
            target.BaseCalculo = TotalIBSCBSBaseCalculo;
            target.IBS = TotalIBS;
            target.IBSUF = TotalIBSUF;
            target.IBSMun = TotalIBSMun;
            target.CBS = TotalCBS;
            target.IBSUF_Diferimento = TotalIBSUFDiferimento;
            target.IBSMun_Diferimento = TotalIBSMunDiferimento;
            target.CBS_Diferimento = TotalCBSDiferimento;
            target.IBSUF_Devolucao = TotalIBSUFDevolucao;
            target.IBSMun_Devolucao = TotalIBSMunDevolucao;
            target.CBS_Devolucao = TotalCBSDevolucao;
            target.IBS_Estorno = TotalIBSEstorno;
            target.CBS_Estorno = TotalCBSEstorno;
        }
    }

    public static class NFModelo62TotalsCalculator
    {
        /// <summary>
        /// A null source yields totals with HasItems false and every amount zero, and null items
        /// are skipped. The list is materialized once, so the count and the loop see the same
        /// items.
        /// </summary>
        public static NFModelo62CalculatedTotals Calculate(IEnumerable<NFModelo62_Itens> source)
        {
            var itens = (source ?? Enumerable.Empty<NFModelo62_Itens>())
                .Where(item => item != null)
                .ToList();

            var totals = new NFModelo62CalculatedTotals
            {
                HasItems = itens.Count > 0
            };

            foreach (var item in itens)
            {
                // Each item's ValorTotal is rounded before it is added, while discount and other
                // expenses are summed raw: items of 1.005 and 2.004 add 1.01 + 2.00 = 3.01.
                totals.TotalProdutos += RoundFiscal(item.ValorTotal);
                totals.TotalDesconto += item.Desconto;
                totals.TotalOutros += item.Outro;

                if (item.Itens_ICMS != null)
                {
                    // Items whose ICMS CST is DIFERIMENTO add nothing to the ICMS base and value,
                    // but they still contribute their desonerated ICMS and FCP.
                    if (item.Itens_ICMS.CST != eTributacaoICMS.DIFERIMENTO)
                    {
                        totals.TotalICMSBase += item.Itens_ICMS.BaseCalculo;
                        totals.TotalICMSValor += item.Itens_ICMS.Valor;
                    }

                    totals.TotalICMSDeson += item.Itens_ICMS.ICMSDeson;
                    totals.TotalFCP += item.Itens_ICMS.Valor_FCP;
                }

                if (item.Itens_ICMS_InterEstaduais != null)
                {
                    totals.TotalFCPUFDestino += item.Itens_ICMS_InterEstaduais.ValorFCPUFDestino;
                    totals.TotalICMSUFDestino += item.Itens_ICMS_InterEstaduais.ValorICMSUFDestino;
                    totals.TotalICMSUFRemetente += item.Itens_ICMS_InterEstaduais.ValorICMSUFRemetente;
                }

                // A missing PIS or COFINS record adds zero through the null-conditional fallback.
                totals.TotalPIS += item.GetPis()?.Valor ?? 0m;
                totals.TotalCOFINS += item.GetCofins()?.Valor ?? 0m;

                foreach (var fust in item.Itens_FUST_FUNTTEL ?? Enumerable.Empty<NFModelo62_itens_FUST_FUNTTEL>())
                {
                    if (fust == null)
                        continue;

                    // Tipo is trimmed and compared case-insensitively, so " fust " counts as FUST;
                    // any other type is ignored.
                    if (string.Equals(fust.Tipo?.Trim(), "FUST", StringComparison.OrdinalIgnoreCase))
                        totals.TotalFUST += fust.Valor;
                    else if (string.Equals(fust.Tipo?.Trim(), "FUNTTEL", StringComparison.OrdinalIgnoreCase))
                        totals.TotalFUNTTEL += fust.Valor;
                }

                if (item.Itens_RetTrib != null)
                {
                    // Retention amounts are summed here and later subtracted from the invoice
                    // total; the IRRF base is summed but never subtracted.
                    totals.TotalPISRetencao += item.Itens_RetTrib.PIS_Retencao;
                    totals.TotalCOFINSRetencao += item.Itens_RetTrib.COFINS_Retencao;
                    totals.TotalCSLLRetencao += item.Itens_RetTrib.CSLL_Retencao;
                    totals.TotalBaseIRRFRetencao += item.Itens_RetTrib.Base_IRRF_Retencao;
                    totals.TotalIRRFRetencao += item.Itens_RetTrib.IRRF_Retencao;
                }

                if (HasIbsCbsContent(item.Itens_IBSCBS))
                {
                    // A single item with IBS/CBS content is enough to flag the whole invoice.
                    // ValorIBS is non-nullable and added directly, and the nullable parts add zero
                    // when null.
                    totals.HasIbsCbs = true;
                    totals.TotalIBSCBSBaseCalculo += item.Itens_IBSCBS.BaseCalculo;
                    totals.TotalIBS += item.Itens_IBSCBS.ValorIBS;
                    totals.TotalIBSUF += item.Itens_IBSCBS.ValorIBSUF ?? 0m;
                    totals.TotalIBSMun += item.Itens_IBSCBS.ValorIBSMun ?? 0m;
                    totals.TotalCBS += item.Itens_IBSCBS.ValorCBS ?? 0m;
                    totals.TotalIBSUFDiferimento += item.Itens_IBSCBS.IBSUF_Diferimento ?? 0m;
                    totals.TotalIBSMunDiferimento += item.Itens_IBSCBS.IBSMun_Diferimento ?? 0m;
                    totals.TotalCBSDiferimento += item.Itens_IBSCBS.CBS_Diferimento ?? 0m;
                    totals.TotalIBSUFDevolucao += item.Itens_IBSCBS.IBSUF_Devolucao ?? 0m;
                    totals.TotalIBSMunDevolucao += item.Itens_IBSCBS.IBSMun_Devolucao ?? 0m;
                    totals.TotalCBSDevolucao += item.Itens_IBSCBS.CBS_Devolucao ?? 0m;
                    totals.TotalIBSEstorno += item.Itens_IBSCBS.IBS_Estorno ?? 0m;
                    totals.TotalCBSEstorno += item.Itens_IBSCBS.CBS_Estorno ?? 0m;
                }
            }

            // The invoice total is the rounded product total minus the four retained taxes;
            // discount, other expenses and the ICMS, IBS and CBS amounts do not enter it. For
            // example, products of 100.00 with PIS 0.65, COFINS 3.00, CSLL 1.00 and IRRF 1.50
            // retained give 93.85.
            totals.TotalNF = totals.TotalProdutos
                - totals.TotalPISRetencao
                - totals.TotalCOFINSRetencao
                - totals.TotalCSLLRetencao
                - totals.TotalIRRFRetencao;

            // IBS/CBS sums are rounded once after accumulation, unlike the product total, which is
            // rounded per item; the other tax sums are not rounded here.
            totals.TotalIBSCBSBaseCalculo = RoundFiscal(totals.TotalIBSCBSBaseCalculo);
            totals.TotalIBSUF = RoundFiscal(totals.TotalIBSUF);
            totals.TotalIBSMun = RoundFiscal(totals.TotalIBSMun);
            totals.TotalCBS = RoundFiscal(totals.TotalCBS);
            totals.TotalIBS = RoundFiscal(totals.TotalIBS);
            totals.TotalIBSUFDiferimento = RoundFiscal(totals.TotalIBSUFDiferimento);
            totals.TotalIBSMunDiferimento = RoundFiscal(totals.TotalIBSMunDiferimento);
            totals.TotalCBSDiferimento = RoundFiscal(totals.TotalCBSDiferimento);
            totals.TotalIBSUFDevolucao = RoundFiscal(totals.TotalIBSUFDevolucao);
            totals.TotalIBSMunDevolucao = RoundFiscal(totals.TotalIBSMunDevolucao);
            totals.TotalCBSDevolucao = RoundFiscal(totals.TotalCBSDevolucao);
            totals.TotalIBSEstorno = RoundFiscal(totals.TotalIBSEstorno);
            totals.TotalCBSEstorno = RoundFiscal(totals.TotalCBSEstorno);

            // When items carry only the state and municipal parts, the IBS total is rebuilt from
            // them: a TotalIBS of 0 with UF 1.20 and Mun 0.30 becomes 1.50.
            if (totals.TotalIBS <= 0m && (totals.TotalIBSUF > 0m || totals.TotalIBSMun > 0m))
                totals.TotalIBS = RoundFiscal(totals.TotalIBSUF + totals.TotalIBSMun);

            return totals;
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero: 2.345 gives 2.35 and -2.345 gives
        /// -2.35.
        /// </summary>
        private static decimal RoundFiscal(decimal value)
        {
            return System.Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Treats an IBS/CBS record as present when it has a database ID, a GUID, any CST or
        /// classification text, a donation indicator, or any non-zero base, rate or amount. A
        /// record left at its defaults is ignored, so it neither sets HasIbsCbs nor adds to the
        /// sums; null nullable amounts count as zero.
        /// </summary>
        private static bool HasIbsCbsContent(NFModelo62_Itens_IBSCBS item)
        {
            return item != null
                && (item.ID > 0
                    || item.GUID != Guid.Empty
                    || !string.IsNullOrWhiteSpace(item.CST)
                    || !string.IsNullOrWhiteSpace(item.ClassificacaoTrib)
                    || item.IndicadorDoacao.HasValue
                    || item.BaseCalculo != 0m
                    || item.ValorIBS != 0m
                    || item.AliqIBSUF.GetValueOrDefault() != 0m
                    || item.ValorIBSUF.GetValueOrDefault() != 0m
                    || item.AliqIBSMun.GetValueOrDefault() != 0m
                    || item.ValorIBSMun.GetValueOrDefault() != 0m
                    || item.AliqCBS.GetValueOrDefault() != 0m
                    || item.ValorCBS.GetValueOrDefault() != 0m
                    || item.IBSUF_Diferimento.GetValueOrDefault() != 0m
                    || item.IBSMun_Diferimento.GetValueOrDefault() != 0m
                    || item.CBS_Diferimento.GetValueOrDefault() != 0m
                    || item.IBSUF_Devolucao.GetValueOrDefault() != 0m
                    || item.IBSMun_Devolucao.GetValueOrDefault() != 0m
                    || item.CBS_Devolucao.GetValueOrDefault() != 0m
                    || item.IBS_Estorno.GetValueOrDefault() != 0m
                    || item.CBS_Estorno.GetValueOrDefault() != 0m);
        }
    }
}
