/*
 * Decides whether the IBS/CBS tax groups are left out for an issuer. It first recognises a Simples
 * Nacional issuer, either from a tax-system code or from a CRT code, then checks the issue year
 * against UltimoAnoDispensaSimplesNacional; both entry points end in DeveOmitirIbsCbs.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal
{
	public static class IBSCBSRegimePolicy
	{
		/// <summary>Último ano civil em que o Simples Nacional tem dispensa de IBS/CBS.</summary>
		public const int UltimoAnoDispensaSimplesNacional = 2026;

		public static bool EhSimplesPorSistemaTributacao(int sistemaTributacao)
		{
			return SistemaTributacaoPolicy.EhSimplesNacional(sistemaTributacao);
		}

		/// <summary>CRT: 1 Simples Nacional, 2 Simples excesso sublimite, 4 Simples MEI.</summary>
		public static bool EhSimplesPorCrt(int crt)
		{
			// CRT 3 and any other value count as not Simples, so such issuers never have IBS/CBS
			// omitted.
			return crt == 1 || crt == 2 || crt == 4;
		}

		public static bool DeveOmitirIbsCbsPorSistemaTributacao(int sistemaTributacao, DateTime dataEmissao)
		{
			return DeveOmitirIbsCbs(EhSimplesPorSistemaTributacao(sistemaTributacao), dataEmissao);
		}

		public static bool DeveOmitirIbsCbsPorCrt(int crt, DateTime dataEmissao)
		{
			return DeveOmitirIbsCbs(EhSimplesPorCrt(crt), dataEmissao);
		}

		public static bool DeveOmitirIbsCbs(bool emitenteSimplesNacional, DateTime dataEmissao)
		{
			// Only the calendar year of the issue date is compared, so 31 December of the limit
			// year still omits while 1 January of the next year does not.
			return emitenteSimplesNacional && dataEmissao.Year <= UltimoAnoDispensaSimplesNacional;
		}
	}
}
