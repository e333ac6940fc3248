/*
 * Computes the IBS/CBS record of an imported item for one narrow case, whose applicability
 * Aplicavel decides. Calcular does not repeat those checks. It first rejects, each with an
 * InvalidOperationException, any NATOP code combination, missing or inactive configuration,
 * special-treatment flag or rate other than the fixed expected ones. Only then does it build the
 * base from the values the import policy computes for the item and apply the fixed rates.
 */
using System;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public static class NFModelo55ImportacaoHomologacaoIbsCbsPolicy
    {
        // Adaptação temporária restrita ao ambiente de homologação, regime normal,
        // finalidade normal e emissões do segundo semestre de 2026 do IBS/CBS.
        public static bool Aplicavel(bool importacao, int ambiente, int crt, DateTime emissao, int finalidade)
            => importacao && ambiente == 2 && crt == 3 && finalidade == 1 &&
               emissao >= new DateTime(2026, 7, 1) && emissao < new DateTime(2027, 1, 1);

        public static NFModelo5565_Itens_IBSCBS Calcular(NFModelo5565_Itens item, NATOP natop,
            CategoriaCBSIBSModelo55 categoria, CategoriaCBSIBSModelo55_UFs uf, CategoriaCBSIBSModelo55_Municipios municipio)
        {
            // Each component is rounded before it is summed, so the base is the sum of rounded
            // parts.
            static decimal Money(decimal valor) => Math.Round(valor, 2, MidpointRounding.ToEven);
            // Codes are compared after trimming. A null natop fails the first comparison through
            // the null-conditional and throws here, so the later natop accesses never see null.
            if (natop?.IBSCBS_CST?.Trim() != "000" || natop.IBSCBS_ClassTrib?.Trim() != "000001" ||
                natop.ICMS_CST?.Trim() != "00" || natop.PIS_CST?.Trim() != "01" || natop.COFINS_CST?.Trim() != "01")
                throw new InvalidOperationException("IBS/CBS da importação em homologação: o cálculo automático atende CST 000 / classificação 000001, com ICMS 00 e PIS/COFINS 01. Confira o enquadramento da NATOP.");
            if (categoria == null || !categoria.Ativo || uf == null || municipio == null)
                throw new InvalidOperationException("IBS/CBS da importação em homologação: configure uma categoria ativa e a cobertura da UF e do município do estabelecimento importador.");
            if (categoria.UsaReducaoCBS || categoria.UsaDiferimentoCBS || categoria.UsaDevTribCBS ||
                categoria.UsaTribRegular || categoria.UsaCredPresOper || categoria.UsaCredPresIBSZFM ||
                categoria.UsaIBSCBSMono || uf.UsaReducaoIBSUF || uf.UsaDiferimentoIBSUF || uf.UsaDevTribIBSUF ||
                municipio.UsaReducaoIBSMun || municipio.UsaDiferimentoIBSMun || municipio.UsaDevTribIBSMun)
                throw new InvalidOperationException("IBS/CBS da importação em homologação: a categoria possui tratamento especial incompatível com o cálculo integral desta adaptação.");
            // && binds tighter than ||, so the municipal part passes when its zeroing flag is set
            // or its rate is 0.
            if (categoria.ZerarAliquotaCBS || uf.ZerarAliquotaIBSUF || categoria.AliquotaCBS != 0.9m || uf.AliquotaIBSUF != 0.1m ||
                !municipio.ZerarAliquotaIBSMun && municipio.AliquotaIBSMun != 0m)
                throw new InvalidOperationException("IBS/CBS da importação em homologação: confira as alíquotas integrais de 2026 na categoria (CBS 0,90%, IBS UF 0,10% e IBS municipal 0,00%).");

            var valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, natop.IPI_Sujeito);
            // Example: product 1000, freight 50, II 100, PIS 21, COFINS 96.50 and ICMS 180, with
            // no discount or destination ICMS/FCP, give 1000 + 50 + 100 − 21 − 96.50 − 180 =
            // 852.50.
            var baseCalculo = Money(valor.ValorProduto) + Money(item.Frete) + Money(item.Seguro) + Money(item.Outro) + Money(valor.ValorII)
                - Money(item.Desconto) - Money(valor.ValorPis) - Money(valor.ValorCofins) - Money(valor.ValorIcms)
                - Money(item.Itens_ICMS_InterEstaduais?.ValorICMSUFDestino ?? 0m) - Money(item.Itens_ICMS?.Valor_FCP ?? 0m)
                - Money(item.Itens_ICMS_InterEstaduais?.ValorICMSFCPUFDestino ?? 0m);
            if (baseCalculo < 0m)
                throw new InvalidOperationException("IBS/CBS da importação em homologação: a composição dos valores do item resultou em base negativa. Revise os valores informados.");

            // With a base of 852.50, CBS is 852.50 × 0.9 / 100 = 7.6725, rounded to 7.67, and IBS
            // UF is 0.8525, rounded to 0.85. ValorIBS equals the UF value because the municipal
            // part is fixed at zero.
            return new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS
            {
                CST = natop.IBSCBS_CST.Trim(), ClassificacaoTributaria = natop.IBSCBS_ClassTrib.Trim(),
                BaseCalculo = baseCalculo, AliqIBSUF = uf.AliquotaIBSUF, ValorIBSUF = Money(baseCalculo * uf.AliquotaIBSUF / 100m),
                AliqIBSMun = 0m, ValorIBSMun = 0m, AliqCBS = categoria.AliquotaCBS, ValorCBS = Money(baseCalculo * categoria.AliquotaCBS / 100m),
                ValorIBS = Money(baseCalculo * uf.AliquotaIBSUF / 100m)
            };
        }
    }
}
