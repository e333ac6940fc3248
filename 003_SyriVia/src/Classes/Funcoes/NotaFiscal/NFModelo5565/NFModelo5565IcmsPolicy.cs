using System;
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Regras de domínio condicional do ICMS do NF-e modelo 55. Mantida sem
    /// dependências de UI.
    /// </summary>
    public static class NFModelo5565IcmsPolicy
    {
        /// <summary>
        /// CSOSN codes accepted for emitters whose regime uses CSOSN; only read through
        /// IsCstCsosnPermitido.
        /// </summary>
        private static readonly HashSet<int> CsosnPermitidos =
            new HashSet<int> { 101, 102, 103, 201, 202, 203, 300, 400, 500, 900 };

        private static readonly HashSet<int> CstPermitidos =
            new HashSet<int> { 0, 2, 10, 15, 20, 30, 40, 41, 50, 51, 53, 60, 61, 70, 90 };

        /// <summary>
        /// Monophasic CSTs are the only CST values also accepted under a CSOSN regime.
        /// </summary>
        private static readonly HashSet<int> CstMonofasicos =
            new HashSet<int> { 2, 15, 53, 61 };

        /// <summary>
        /// Regime codes 1 and 4 use CSOSN; any other value, including null, falls back to CST.
        /// </summary>
        public static bool UsaCsosn(int? crt)
            => crt == 1 || crt == 4;

        /// <summary>
        /// Codes outside this list have no own ICMS base, so ObterBaseIcmsProprio returns zero for
        /// them.
        /// </summary>
        public static bool PossuiBaseIcmsProprio(int codigo)
            => codigo == 0 || codigo == 10 || codigo == 20 ||
               codigo == 51 || codigo == 70 || codigo == 90 || codigo == 900;

        /// <summary>Normaliza a base para os CST/CSOSN que desonaram a operação.</summary>
        public static decimal ObterBaseIcmsProprio(int codigo, decimal baseInformada)
            => PossuiBaseIcmsProprio(codigo) ? baseInformada : 0m;

        public static bool IsCstMonofasico(int cst)
            => CstMonofasicos.Contains(cst);

        /// <summary>Valida o código conforme o regime do emitente.</summary>
        public static bool IsCstCsosnPermitido(int? crt, int codigo)
            => UsaCsosn(crt)
                ? CsosnPermitidos.Contains(codigo) || CstMonofasicos.Contains(codigo)
                : CstPermitidos.Contains(codigo);

        /// <summary>
        /// Label text must match the rule in IsCstCsosnPermitido so validation messages describe
        /// the accepted set.
        /// </summary>
        public static string ObterRotulo(int? crt)
            => UsaCsosn(crt) ? "CSOSN ou CST monofásico" : "CST";
    }
}
