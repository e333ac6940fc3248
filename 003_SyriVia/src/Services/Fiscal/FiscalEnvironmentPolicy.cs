using System;

namespace SyriVia.Services.Fiscal
{
    /// <summary>
    /// Decides whether a fiscal document may be processed in its environment (tpAmb 1 production,
    /// 2 homologation). Homologation is always allowed; production is refused while the
    /// application is fixed to homologation (Utils.Homologacao, or an environment named
    /// Homologacao/Sandbox) or the company is a test company (Empresas.TesteContato).
    /// </summary>
    public static class FiscalEnvironmentPolicy
    {
        public const int AmbienteProducao = 1;
        public const int AmbienteHomologacao = 2;

        /// <summary>True when production is closed: for the whole application, or for a test company.</summary>
        public static bool IsLocked(bool empresaTeste = false)
        {
            return empresaTeste || IsApplicationLocked(Utils.Homologacao, Utils.NomeAmbiente);
        }

        internal static bool IsApplicationLocked(bool homologacao, string nomeAmbiente)
        {
            string nome = (nomeAmbiente ?? string.Empty).Trim();
            return homologacao
                || nome.Equals("Homologacao", StringComparison.OrdinalIgnoreCase)
                || nome.Equals("Homologação", StringComparison.OrdinalIgnoreCase)
                || nome.Equals("Homol", StringComparison.OrdinalIgnoreCase)
                || nome.Equals("Sandbox", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A homologation document can always be processed; any other only while production is open.</summary>
        public static bool CanProcess(int? ambiente, bool empresaTeste)
        {
            return ambiente == AmbienteHomologacao || !IsLocked(empresaTeste);
        }

        /// <summary>
        /// SQL predicate with the same rule for rows: homologation rows always qualify; when
        /// locked only they do, otherwise production rows qualify unless their company is a test
        /// company. The arguments are column expressions of the caller's query, not values.
        /// </summary>
        public static string SqlEligibility(string colunaEmpresaID, string colunaAmbiente, bool locked)
        {
            if (locked)
                return "(" + colunaAmbiente + " = " + AmbienteHomologacao + ")";
            return "(" + colunaAmbiente + " = " + AmbienteHomologacao
                + " OR NOT EXISTS (SELECT 1 FROM dbo.Empresas AS fepEmpresa WITH (NOLOCK) WHERE fepEmpresa.EmpresaID = " + colunaEmpresaID
                + " AND fepEmpresa.TesteContato = 1))";
        }
    }
}
