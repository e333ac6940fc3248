/*
 * Checks whether a company document or a user login already exists in the V1 database. Each public
 * check normalizes its input first and returns false for blank input without any query. Otherwise
 * it runs a parameterized SELECT TOP 1 through ExecuteExists. The connection string is fixed at
 * construction, either from the argument or from Utils configuration.
 */
using System.Data.SqlClient;
using SyriVia.Classes.Funcoes;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Companies
{
    /// <summary>
    /// Centralizes legacy V1 registration checks: V2 has to reject documents and
    /// logins that already exist in the old system before creating a new tenant.
    /// </summary>
    public class LegacyV1CadastroValidationService
    {
        private const int CommandTimeoutSeconds = 30;

        private readonly string _connectionString;

        /// <summary>
        /// Delegates with null, so the connection string is resolved from configuration.
        /// </summary>
        public LegacyV1CadastroValidationService()
            : this(null)
        {
        }

        public LegacyV1CadastroValidationService(string connectionString)
        {
            _connectionString = string.IsNullOrWhiteSpace(connectionString)
                ? ResolveConnectionString()
                : connectionString.Trim();
        }

        public bool ExistsEmpresaDocument(string cnpj)
        {
            // Both spellings are matched. For input "12.ABC.345/0001-90" the alphanumeric form is
            // "12ABC345000190" and the numeric form is "12345000190".
            string normalizedDocument = NormalizeDocumentAlphanumeric(cnpj);
            if (string.IsNullOrWhiteSpace(normalizedDocument))
            {
                return false;
            }

            string numericDocument = NormalizeDocumentNumeric(cnpj);
            // The stored CNPJ loses dots, slashes, hyphens, spaces and tabs. It is upper-cased
            // only for the alphanumeric comparison. The numeric branch is skipped when the input
            // had no digits.
            const string sql = @"
SELECT TOP 1 1
  FROM dbo.Empresas WITH (NOLOCK)
 WHERE UPPER(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(ISNULL(CNPJ, ''), '.', ''), '/', ''), '-', ''), ' ', ''), CHAR(9), '')) = @DocumentoAlfanumerico
    OR (@DocumentoNumerico <> '' AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(ISNULL(CNPJ, ''), '.', ''), '/', ''), '-', ''), ' ', ''), CHAR(9), '') = @DocumentoNumerico)";

            return ExecuteExists(sql, command =>
            {
                command.Parameters.Add(new SqlParameter("@DocumentoAlfanumerico", SqlDbType.VarChar, 32) { Value = normalizedDocument });
                command.Parameters.Add(new SqlParameter("@DocumentoNumerico", SqlDbType.VarChar, 32) { Value = numericDocument });
            });
        }

        public bool ExistsUserLogin(string login)
        {
            string normalizedLogin = NormalizeLogin(login);
            if (string.IsNullOrWhiteSpace(normalizedLogin))
            {
                return false;
            }

            // The stored login is trimmed and lower-cased so it matches NormalizeLogin's output.
            const string sql = @"
SELECT TOP 1 1
  FROM dbo.Users WITH (NOLOCK)
 WHERE LOWER(LTRIM(RTRIM(ISNULL(Login, '')))) = @Login";

            return ExecuteExists(sql, command =>
            {
                command.Parameters.Add(new SqlParameter("@Login", SqlDbType.VarChar, 256) { Value = normalizedLogin });
            });
        }

        /// <summary>
        /// An explicit V1 connection string wins. Otherwise one is built from the database name,
        /// which must first pass ValidateDatabaseName.
        /// </summary>
        private static string ResolveConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(Utils.ConnectionStringV1))
            {
                return Utils.ConnectionStringV1.Trim();
            }

            string database = ValidateDatabaseName(Utils.DATABASEV1);
            return $"Data Source=.\\MSSQL2012;User ID=sa;Password=YOUR_PASSWORD;Initial Catalog={database};";
        }

        /// <summary>
        /// Letters, digits and underscores are the only characters allowed because the name is
        /// interpolated straight into the connection string. A blank name throws instead of falling
        /// back.
        /// </summary>
        private static string ValidateDatabaseName(string database)
        {
            string value = (database ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Banco V1 não configurado. Configure VALBEVO_V1_CONNECTION_STRING ou VALBEVO_V1_DATABASE.");
            }

            if (!Regex.IsMatch(value, "^[A-Za-z0-9_]+$"))
            {
                throw new InvalidOperationException("Nome do banco V1 inválido. Configure VALBEVO_V1_CONNECTION_STRING para conexões customizadas.");
            }

            return value;
        }

        /// <summary>
        /// Returns true when the query yields any row. Any exception, including one from
        /// configureCommand or Open, is wrapped in an InvalidOperationException that keeps the
        /// cause as its inner exception.
        /// </summary>
        private bool ExecuteExists(string sql, Action<SqlCommand> configureCommand)
        {
            try
            {
                using SqlConnection connection = new SqlConnection(_connectionString);
                using SqlCommand command = new SqlCommand(sql, connection)
                {
                    CommandType = CommandType.Text,
                    CommandTimeout = CommandTimeoutSeconds
                };

                configureCommand(command);
                connection.Open();
                // ExecuteScalar returns null when no row is returned, which is how "not found" is
                // told apart from found.
                return command.ExecuteScalar() != null;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Falha ao consultar o banco V1 para validação de cadastro.", exception);
            }
        }

        /// <summary>
        /// Upper-cases first, so lowercase letters survive the filter. Everything except ASCII
        /// letters and digits is removed.
        /// </summary>
        private static string NormalizeDocumentAlphanumeric(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            return Regex.Replace(normalized, @"[^0-9A-Z]", string.Empty);
        }

        private static string NormalizeDocumentNumeric(string value)
        {
            // Keeps only digits. \D also drops letters, so this form can differ from the
            // alphanumeric one.
            return Regex.Replace(value ?? string.Empty, @"\D", string.Empty);
        }

        private static string NormalizeLogin(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }
    }
}
