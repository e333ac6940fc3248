/*
 * Validates the deferral settings of an ICMS category and the benefit code required for CST 51.
 * Each method returns an empty string when the input passes, or a single user-facing message
 * otherwise. The checks run in order and stop at the first failure, so only one problem is
 * reported at a time.
 */
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public static class NFModelo62DiferimentoPolicy
    {
        public const string BeneficioObrigatorio = "Informe o código de benefício fiscal na NATOP para utilizar o CST 51 — Diferimento.";
        public const int BaseNormal = 1;
        public const int BasePorDentro = 2;

        public static string ValidarConfiguracao(CategoriaICMSModelo62_UFs categoria)
        {
            // A missing category is treated as having nothing to validate.
            if (categoria == null)
                return string.Empty;

            if (!categoria.DefinirDiferimento)
            {
                // With deferral off, leftover percentage, base formation or FCP inclusion must all
                // be back at their defaults.
                return categoria.PercentualDiferimento == 0
                    && categoria.FormacaoBaseDiferimento == 0
                    && !categoria.IncluirFCPDiferimento
                    ? string.Empty
                    : "Complete ou remova a configuração de diferimento da categoria de ICMS.";
            }

            // Comparing against the value rounded to 4 places rejects extra decimals: 33.33335
            // rounds to 33.3334, which differs.
            if (categoria.PercentualDiferimento <= 0
                || categoria.PercentualDiferimento > 100
                || decimal.Round(categoria.PercentualDiferimento, 4) != categoria.PercentualDiferimento)
            {
                return "Informe um percentual de diferimento maior que zero e até 100%, com até quatro casas decimais.";
            }

            // Only the two constants above are accepted, so an unset 0 fails here.
            if (categoria.FormacaoBaseDiferimento != BaseNormal
                && categoria.FormacaoBaseDiferimento != BasePorDentro)
            {
                return "Selecione a formação da base do diferimento.";
            }

            if (categoria.Reducao < 0 || categoria.Reducao > 100)
                return "A redução da base do diferimento deve estar entre 0% e 100%.";

            if (categoria.Aliquota < 0 || categoria.AliquotaFCP < 0 || categoria.AliquotaFCP > 100)
                return "Informe alíquotas válidas de ICMS e FCP para o diferimento.";

            // Example: rate 18 plus FCP 2 when included gives 20, which passes; a sum of 100 or
            // more is rejected.
            decimal aliquotaCalculo = categoria.Aliquota + (categoria.IncluirFCPDiferimento ? categoria.AliquotaFCP : 0);
            return aliquotaCalculo <= 0 || aliquotaCalculo >= 100
                ? "A alíquota utilizada no diferimento deve ser maior que zero e menor que 100%."
                : string.Empty;
        }

        public static string ValidarBeneficio(string cst, string codigoBeneficio, bool nfcomSva = false)
        {
            // A non-numeric CST, any CST other than 51, or the SVA flag skips the check entirely.
            if (nfcomSva || !int.TryParse(cst, out int cstValor) || cstValor != 51)
                return string.Empty;

            if (string.IsNullOrWhiteSpace(codigoBeneficio))
                return BeneficioObrigatorio;

            // Length is measured after trimming, so surrounding spaces don't count toward the
            // 10-character limit.
            return codigoBeneficio.Trim().Length <= 10
                ? string.Empty
                : "O código de benefício fiscal do CST 51 deve possuir até 10 caracteres.";
        }
    }
}
