/*
 * Decides whether a fiscal document may be e-mailed automatically, based on a per-company setting
 * for models 55 and 62. Evaluate allows everything except those two models from the Console or
 * Emissor origins, which it checks through an injectable reader. The default reader queries one
 * settings table per model. Read errors become a Failure decision instead of an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Services.Invoices
{
    public sealed class FiscalAutomaticEmailPolicy
    {
        private readonly Func<int, int, bool> _readSetting;

        /// <summary>
        /// Returns 65 only when ide/mod under infNFe reads "65"; any other value, a missing node or
        /// a null document gives 55. local-name() matches regardless of namespace.
        /// </summary>
        public static int ResolveNFeModel(XmlDocument document)
            => document?.SelectSingleNode("//*[local-name()='infNFe']/*[local-name()='ide']/*[local-name()='mod']")?.InnerText == "65" ? 65 : 55;

        public FiscalAutomaticEmailPolicy() : this(ReadSetting) { }

        /// <summary>
        /// Tests can pass their own reader; null throws ArgumentNullException.
        /// </summary>
        public FiscalAutomaticEmailPolicy(Func<int, int, bool> readSetting)
        {
            _readSetting = readSetting ?? throw new ArgumentNullException(nameof(readSetting));
        }

        public FiscalAutomaticEmailDecision Evaluate(int empresaID, int model, string origin)
        {
            // Origins are compared case-insensitively; a null origin matches neither and is
            // allowed.
            if ((model != 55 && model != 62) || (!string.Equals(origin, "Console", StringComparison.OrdinalIgnoreCase) && !string.Equals(origin, "Emissor", StringComparison.OrdinalIgnoreCase)))
                return FiscalAutomaticEmailDecision.Enabled();

            try
            {
                // Thrown inside the try, so a non-positive ID comes back as a Failure decision.
                if (empresaID <= 0)
                    throw new ArgumentOutOfRangeException(nameof(empresaID));

                return _readSetting(empresaID, model)
                    ? FiscalAutomaticEmailDecision.Enabled()
                    : FiscalAutomaticEmailDecision.Suppressed($"O e-mail desta nota não foi enviado automaticamente porque essa opção está desativada nas configurações do modelo {model}.");
            }
            catch (Exception ex)
            {
                // GetBaseException puts the innermost cause in the message.
                return FiscalAutomaticEmailDecision.Failure($"Envio automático de e-mail não realizado: falha ao consultar a configuração do modelo {model} da empresa {empresaID}. {ex.GetBaseException().Message}");
            }
        }

        private static bool ReadSetting(int empresaID, int model)
        {
            // The table name comes from this fixed switch before it is placed in the SQL text,
            // while the company ID goes in as a parameter.
            var table = model switch
            {
                55 => "ConfiguracoesNF55",
                62 => "ConfiguracoesNF62",
                _ => throw new ArgumentOutOfRangeException(nameof(model))
            };

            var connection = new Connection();
            connection.ComandoSQL.CommandText = $"SELECT EnviarEmailAutomatico FROM {table} WHERE EmpresaID = @EmpresaID";
            connection.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", SqlDbType.Int) { Value = empresaID });

            var error = new ErrorComando();
            using var dt = connection.ExecutaSelect(ref error);
            // A failed query or a null table throws, and Evaluate turns that into Failure.
            if (!error.Success || dt == null)
                throw new InvalidOperationException(error.Mensagem ?? "Consulta da configuração indisponível.");

            // Every row must allow sending: any false row returns false, a null value throws, and
            // no rows at all returns true.
            foreach (DataRow row in dt.Rows)
            {
                if (Convert.IsDBNull(row["EnviarEmailAutomatico"]))
                    throw new InvalidOperationException("Configuração de envio automático inválida.");
                if (!Convert.ToBoolean(row["EnviarEmailAutomatico"]))
                    return false;
            }

            return true;
        }
    }
}
