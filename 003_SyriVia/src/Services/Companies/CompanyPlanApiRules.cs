/*
 * Checks whether a company's active API selections are compatible with its contracted plans and
 * returns an ErrorComando. Null collections and null or non-positive entries are ignored. The
 * checks run in a fixed order and the first failure is returned, so only one message is ever
 * reported. For example, plans {2} with APIs {2,3} fail the model 62 check before the Pessoas
 * combination check is reached.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Services.Companies
{
    /// <summary>
    /// Validation rules for the plans and APIs contracted by a company.
    /// </summary>
    public static class CompanyPlanApiRules
    {
        public const int PlanoModelo55 = 2;
        public const int PlanoModelo62 = 3;
        public const int ApiPessoas = 2;
        public const int ApiNf62Pessoas = 3;

        public static ErrorComando Validate(
            IEnumerable<EmpresasPlanos> planos,
            IEnumerable<EmpresasPlanosAPIs> apis)
        {
            // Collects the plan ids into a set so the later plan checks are simple lookups.
            // Duplicates collapse into one entry.
            var planIds = (planos ?? Enumerable.Empty<EmpresasPlanos>())
                .Where(plano => plano != null && plano.PlanoID > 0)
                .Select(plano => plano.PlanoID)
                .ToHashSet();

            // Inactive APIs are left out, so they skip every rule below, including the value
            // check.
            var selectedApis = (apis ?? Enumerable.Empty<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.PlanoAPIID > 0 && api.Ativo)
                .ToList();

            if (selectedApis.Any(api => api.Valor <= 0))
            {
                return Error("Informe um valor válido para a API selecionada.");
            }

            bool hasPessoas = selectedApis.Any(api => api.PlanoAPIID == ApiPessoas);
            bool hasNf62Pessoas = selectedApis.Any(api => api.PlanoAPIID == ApiNf62Pessoas);

            if (hasPessoas && !planIds.Contains(PlanoModelo55))
            {
                return Error("A API Pessoas está disponível somente para o plano Nota Fiscal modelo 55.");
            }

            // Any API other than Pessoas, ApiNf62Pessoas included, needs plan 62.
            if (selectedApis.Any(api => api.PlanoAPIID != ApiPessoas)
                && !planIds.Contains(PlanoModelo62))
            {
                return Error("A API selecionada está disponível somente para o plano Nota Fiscal modelo 62.");
            }

            // Reached only when both plans 55 and 62 are present. For example, APIs {2,3} with
            // plans {2,3} pass the earlier checks and fail here.
            if (hasPessoas && hasNf62Pessoas)
            {
                return Error("Não é permitido combinar API Pessoas com API NF 62 + Pessoas, pois a funcionalidade de pessoas seria contratada duas vezes.");
            }

            return new ErrorComando { Success = true, Mensagem = string.Empty };
        }

        private static ErrorComando Error(string mensagem)
        {
            return new ErrorComando { Success = false, Mensagem = mensagem };
        }
    }
}
