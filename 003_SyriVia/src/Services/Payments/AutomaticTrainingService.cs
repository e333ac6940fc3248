/*
 * Creates a company's automatic training records once, based on the plans and active APIs it
 * holds. EnsureAutomaticTrainingsByCompanyId loads the company, its plans and its APIs, then hands
 * them to EnsureAutomaticTrainings. That method stops if the company already has any training.
 * Otherwise it resolves a seller login, a creator user id and a creator label, and inserts one
 * record for each type that ResolveAutomaticTrainingTypes picks. Each record gets an internal note
 * and a history block built from its own fields. All data access goes through table objects built
 * in the constructor from the same user object, and any exception during creation is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using Banco = SyriVia.Classes.AcessoBanco.Cadastros;

namespace SyriVia.Services.Payments
{
    public class AutomaticTrainingService
    {
        /// <summary>
        /// Fallback seller login used when a company has no usable seller; when the resolved seller
        /// equals it (case-insensitive), the trainings get status 10 instead of 0.
        /// </summary>
        private const string VendedorWebPadrao = "web@vendor.example";

        /// <summary>
        /// The current user; it is passed to every table object and is the last fallback in
        /// ResolveTrainingCreatorLabel.
        /// </summary>
        private readonly BusinessObject.UsuarioBO _usuario;
        private readonly Banco.Empresas _dtCompanies;
        private readonly Banco.EmpresasPlanos _dtCompanyPlans;
        private readonly Banco.EmpresasPlanosAPIs _dtCompanyPlanApis;
        private readonly Banco.Treinamentos _dtTrainings;
        private readonly Banco.Users _dtUsers;

        /// <summary>
        /// Builds all five table objects up front with the same user, so every query and insert
        /// made by one instance runs under that user.
        /// </summary>
        public AutomaticTrainingService(BusinessObject.UsuarioBO usuario)
        {
            _usuario = usuario;
            _dtCompanies = new Banco.Empresas(_usuario);
            _dtCompanyPlans = new Banco.EmpresasPlanos(_usuario);
            _dtCompanyPlanApis = new Banco.EmpresasPlanosAPIs(_usuario);
            _dtTrainings = new Banco.Treinamentos(_usuario);
            _dtUsers = new Banco.Users(_usuario);
        }

        public void EnsureAutomaticTrainingsByCompanyId(int companyId, string historyText)
        {
            // Non-positive ids are ignored silently, and no query is issued.
            if (companyId <= 0)
            {
                return;
            }

            var company = _dtCompanies.SelectByID(companyId);
            if (company == null)
            {
                return;
            }

            // Null results become empty lists; an empty plan list yields no training types,
            // because only plans decide which types are produced.
            var plans = _dtCompanyPlans.SelectListByEmpresaID(companyId) ?? new List<EmpresasPlanos>();
            var apis = _dtCompanyPlanApis.SelectListByEmpresaID(companyId) ?? new List<EmpresasPlanosAPIs>();
            EnsureAutomaticTrainings(company, plans, apis, historyText);
        }

        public void EnsureAutomaticTrainings(
            Empresas empresa,
            IEnumerable<EmpresasPlanos> plans,
            IEnumerable<EmpresasPlanosAPIs> apis,
            string historyText)
        {
            // Because the catch swallows everything, callers get no signal on failure, and records
            // inserted before the failing one stay inserted.
            try
            {
                if (empresa == null)
                {
                    return;
                }

                // Any non-null result, even a single training, means the company was already
                // handled, so this works as a one-time guard.
                var treinamentos = _dtTrainings.SelectByEmpresaID(empresa.EmpresaID);
                if (treinamentos != null)
                {
                    return;
                }

                // These must run in this order: the user id depends on the resolved login, and the
                // label depends on both.
                var vendedorLogin = ResolveTrainingSellerLogin(empresa);
                var cadastroUserId = ResolveTrainingCreatorUserId(vendedorLogin);
                var quemCriou = ResolveTrainingCreatorLabel(vendedorLogin, cadastroUserId);
                // Example: a blank seller or "undefined" resolves to the fallback login and gives
                // status 10; any other seller gives 0.
                var status = string.Equals(vendedorLogin, VendedorWebPadrao, StringComparison.OrdinalIgnoreCase) ? 10 : 0;

                foreach (var tipo in ResolveAutomaticTrainingTypes(plans, apis))
                {
                    var treinamento = new Treinamentos
                    {
                        EmpresaID = empresa.EmpresaID,
                        STATUS = status,
                        CadastroID = cadastroUserId,
                        DataCadastro = DateTime.Now,
                        DataHoraAgendamento = null,
                        DataHoraAgendamentoInicio = null,
                        DataHoraAgendamentoFim = null,
                        ResponsavelTreinamento = string.Empty,
                        ResponsavelFinanceiro = string.Empty,
                        TelefoneExtras = string.Empty,
                        TextoConclusaoStatus = string.Empty,
                        ObservacaoInterna = BuildAutomaticTrainingObservation(tipo),
                        Historico = string.Empty,
                        Tipo = tipo
                    };

                    // History is built after the object exists because it reads DataCadastro,
                    // STATUSDesc, TipoDesc and ObservacaoInterna from the record itself.
                    treinamento.Historico = BuildAutomaticTrainingHistory(treinamento, quemCriou, historyText);
                    // Passed by ref; each iteration builds a fresh object, so whatever Insert does
                    // to it affects only that record.
                    _dtTrainings.Insert(ref treinamento);
                }
            }
            catch
            {
                /* treinamento nao pode impedir a operacao principal */
            }
        }

        /// <summary>
        /// Trims the company's seller login; null, blank or the literal "undefined" in any casing
        /// all map to the fallback login, so the result is never empty.
        /// </summary>
        private string ResolveTrainingSellerLogin(Empresas empresa)
        {
            var vendedorLogin = (empresa?.Vendedor ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(vendedorLogin) ||
                string.Equals(vendedorLogin, "undefined", StringComparison.OrdinalIgnoreCase))
            {
                return VendedorWebPadrao;
            }

            return vendedorLogin;
        }

        /// <summary>
        /// Looks the login up among users; a missing user or a UserID of 0 falls back to
        /// Utils.SyncUserIDSistema.
        /// </summary>
        private int ResolveTrainingCreatorUserId(string vendedorLogin)
        {
            Users? vendedorUsuario = null;

            if (!string.IsNullOrWhiteSpace(vendedorLogin))
            {
                vendedorUsuario = _dtUsers.SelectByLogin(vendedorLogin);
            }

            if (vendedorUsuario != null &&
                vendedorUsuario.UserID != 0)
            {
                return vendedorUsuario.UserID;
            }

            return Utils.SyncUserIDSistema;
        }

        /// <summary>
        /// Label written as "Quem Criou" in the history: the login when it has text, otherwise
        /// "sistema" for the system id, otherwise the current user's login, or "sistema" when that
        /// is null.
        /// </summary>
        private string ResolveTrainingCreatorLabel(string vendedorLogin, int cadastroID)
        {
            if (!string.IsNullOrWhiteSpace(vendedorLogin))
            {
                return vendedorLogin;
            }

            if (cadastroID == Utils.SyncUserIDSistema)
            {
                return "sistema";
            }

            return _usuario?.Login ?? "sistema";
        }

        /// <summary>
        /// Maps plans to training types; APIs are filtered to active ones but only count in the
        /// early empty check, not in which types are produced.
        /// </summary>
        private static IEnumerable<int> ResolveAutomaticTrainingTypes(
            IEnumerable<EmpresasPlanos> plans,
            IEnumerable<EmpresasPlanosAPIs> apis)
        {
            var companyPlans = (plans ?? Enumerable.Empty<EmpresasPlanos>()).Where(item => item != null).ToList();
            var companyApis = (apis ?? Enumerable.Empty<EmpresasPlanosAPIs>()).Where(item => item != null && item.Ativo).ToList();
            if (!companyPlans.Any() && !companyApis.Any())
            {
                return Array.Empty<int>();
            }

            // Each check matches by plan id or by plan type name, and ids and types cross over:
            // plan id 3 / NFE62 adds type 4, while plan id 4 / NFFATURA adds type 3. Example: one
            // plan with PlanoID 2 and TipoPlano "NFE62" sets both hasPlan55 and hasPlan62,
            // yielding types 2 and 4.
            var hasPlan21 = HasCompanyPlan(companyPlans, 1, "NF2122");
            var hasPlan55 = HasCompanyPlan(companyPlans, 2, "NFE55", "NFE5565");
            var hasPlan62 = HasCompanyPlan(companyPlans, 3, "NFE62");
            var hasPlanFatura = HasCompanyPlan(companyPlans, 4, "NFFATURA");

            // Types are added in the fixed order 1, 2, 3, 4, each at most once, so a company gets
            // at most four trainings.
            var tipos = new List<int>();

            if (hasPlan21)
            {
                tipos.Add(1);
            }

            if (hasPlan55)
            {
                tipos.Add(2);
            }

            if (hasPlanFatura)
            {
                tipos.Add(3);
            }

            if (hasPlan62)
            {
                tipos.Add(4);
            }

            return tipos;
        }

        /// <summary>
        /// True when any non-null plan has the given id, or a TipoPlano that, trimmed and
        /// upper-cased, equals one of the expected names; blank names are dropped and a null
        /// TipoPlano compares as empty.
        /// </summary>
        private static bool HasCompanyPlan(IEnumerable<EmpresasPlanos> plans, int expectedPlanId, params string[] expectedTypes)
        {
            if (plans == null)
            {
                return false;
            }

            var expectedTypeSet = new HashSet<string>(
                (expectedTypes ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim().ToUpperInvariant()),
                StringComparer.OrdinalIgnoreCase);

            return plans.Any(plan =>
                plan != null &&
                (plan.PlanoID == expectedPlanId ||
                 expectedTypeSet.Contains((plan.TipoPlano ?? string.Empty).Trim().ToUpperInvariant())));
        }

        /// <summary>
        /// Type 4 has no case of its own and falls to the generic text, as does any other value.
        /// </summary>
        private static string BuildAutomaticTrainingObservation(int tipo)
        {
            return tipo switch
            {
                1 => "Treinamento Modelo 21/22",
                2 => "Treinamento Modelo 55",
                3 => "Treinamento Nota Fatura",
                _ => "Treinamento Automático"
            };
        }

        /// <summary>
        /// historyText is placed between fixed runs of equals signs, every line ends with a line
        /// break from AppendLine, and DataCadastro uses the current culture's default format.
        /// </summary>
        private static string BuildAutomaticTrainingHistory(Treinamentos treinamento, string responsavel, string historyText)
        {
            var historico = new StringBuilder();
            historico.AppendLine("==================================================");
            historico.AppendLine("======" + historyText + "====");
            historico.AppendLine("Quem Criou: " + responsavel);
            historico.AppendLine("Criação: " + treinamento.DataCadastro.ToString());
            historico.AppendLine("STATUS: " + treinamento.STATUSDesc);
            historico.AppendLine("Tipo Treinamento: " + treinamento.TipoDesc);
            historico.AppendLine("ObservacaoInterna: " + treinamento.ObservacaoInterna);
            historico.AppendLine("==================================================");
            historico.AppendLine("==================================================");
            return historico.ToString();
        }
    }
}
