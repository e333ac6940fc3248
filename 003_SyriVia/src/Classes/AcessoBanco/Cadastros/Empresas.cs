/*
 * Data access for the Empresas table. A static, lazily built dictionary records which optional
 * columns exist in the database schema. GetEmpresaOptionalColumnsSelect turns it into a SELECT
 * fragment that uses either the real column or a typed placeholder, and PreencherCamposOpcionais
 * reads the result back even when a column is absent. Static helpers clean fiscal text, format
 * phones and derive predictable test CNPJ, IE, IM and Fistel values from a company ID. The delete
 * methods need a user context, remove rows through the instance's shared Connection command, and
 * then write a log entry. A static Interlocked flag lets only one background test-company cleanup
 * run at a time.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.MenuSync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        public int _EmpresaID { get => _empresaID; set => _empresaID = value; }

        /// <summary>
        /// Every method of this instance sets CommandText, and often Parameters, on this one
        /// Connection's ComandoSQL before executing. Those settings stay on the command until the
        /// next method overwrites or clears them.
        /// </summary>
        private Connection _cn = null;
        private string strItem = "Empresas";
        /// <summary>
        /// Delete and DeleteNewSale refuse to run while this is null, and they copy its EmpresaID,
        /// UserID and IP into the log entry.
        /// </summary>
        private UsuarioBO _userBO = null;
        private int _empresaID;
        /// <summary>
        /// Builds pipe-joined status codes and labels for each company that has a row in
        /// #InvoiceTargets. Both temp tables must already exist in the same session. Example:
        /// SemIBGE=1 and NotaParada=1 give '|missing-city-ibge|stopped-notes', and STUFF drops the
        /// leading pipe. With every flag at 0, CONCAT yields an empty string, STUFF on it yields
        /// NULL, and COALESCE falls back to 'no-pending' or 'Sem pendências'.
        /// </summary>
        private const string InvoiceCompanyStatusSql = @"UPDATE c SET
            StatusCategory = COALESCE(NULLIF(STUFF(CONCAT(
                CASE WHEN SemIBGE = 1 THEN '|missing-city-ibge' ELSE '' END,
                CASE WHEN TelefoneInvalido = 1 THEN '|invalid-phone' ELSE '' END,
                CASE WHEN NotaParada = 1 THEN '|stopped-notes' ELSE '' END), 1, 1, ''), ''), 'no-pending'),
            StatusDescription = COALESCE(NULLIF(STUFF(CONCAT(
                CASE WHEN SemIBGE = 1 THEN N'|Sem IBGE da Cidade' ELSE N'' END,
                CASE WHEN TelefoneInvalido = 1 THEN N'|Telefone inválido' ELSE N'' END,
                CASE WHEN NotaParada = 1 THEN N'|Nota parada' ELSE N'' END), 1, 1, N''), N''), N'Sem pendências')
            FROM #InvoiceCompanies c INNER JOIN #InvoiceTargets t ON t.EmpresaID = c.EmpresaID;";
        /// <summary>
        /// Single-flight flag for the background cleanup: 0 means idle and 1 means running. It is
        /// an int because Interlocked.CompareExchange and Exchange work on int.
        /// </summary>
        private static int _deleteTestCompaniesInProgress = 0;
        /// <summary>
        /// Process-wide cache shared by all instances. Null means the column list has not been
        /// loaded yet, or was cleared by EnsureSistemaProvedorColumn so the next read queries
        /// sys.columns again.
        /// </summary>
        private static Dictionary<string, bool> _empresaOptionalColumns = null;

        public Empresas(UsuarioBO userBO = null)
            : this(userBO, null)
        {
        }

        /// <summary>
        /// A null, empty or whitespace connection string falls back to the parameterless Connection
        /// constructor.
        /// </summary>
        public Empresas(UsuarioBO userBO, string connectionString)
        {
            _cn = string.IsNullOrWhiteSpace(connectionString) ? new Connection() : new Connection(connectionString);
            _userBO = userBO;
        }

        private void QueueDeleteTestCompanies()
        {
            // The flag moves from 0 to 1 only if it was 0. If another cleanup already holds it,
            // this call returns without queuing anything.
            if (Interlocked.CompareExchange(ref _deleteTestCompaniesInProgress, 1, 0) != 0)
            {
                return;
            }

            // The IP is read here, on the caller's thread, so the task closure captures only a
            // string and not this instance's _userBO. A null user gives an empty IP.
            string ip = _userBO?.IP ?? string.Empty;
            try
            {
                // Keeps the caller's ExecutionContext, including its AsyncLocal values, from
                // flowing into the queued task. Undo must run on the same thread that suppressed
                // the flow, which is why it sits in the inner finally.
                var flow = System.Threading.ExecutionContext.SuppressFlow();
                try
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            // The cleanup runs on a fresh instance with its own Connection and a
                            // user built from Utils.SyncEmpresaID and Utils.SyncUserIDSistema. It
                            // therefore shares no command state with the caller.
                            var empresa = new Classes.AcessoBanco.Cadastros.Empresas(new UsuarioBO()
                            {
                                EmpresaID = (int)Utils.SyncEmpresaID,
                                UserID = (int)Utils.SyncUserIDSistema,
                                IP = ip
                            });
                            empresa.DeleteEmpresasTestes();
                        }
                        catch
                        {
                            // Limpezas de teste nao devem afetar cadastro, convite ou pagina do cliente.
                        }
                        finally
                        {
                            // The flag is released in finally, so a failed cleanup still lets a
                            // later call queue a new one.
                            Interlocked.Exchange(ref _deleteTestCompaniesInProgress, 0);
                        }
                    });
                }
                finally
                {
                    flow.Undo();
                }
            }
            catch
            {
                // This is reached when SuppressFlow throws, for example because flow is already
                // suppressed, or when queuing fails. No task exists then to release the flag, so
                // it is released here.
                Interlocked.Exchange(ref _deleteTestCompaniesInProgress, 0);
            }
        }

        private Dictionary<string, bool> GetEmpresaOptionalColumns()
        {
            // Fast path without locking. The dictionary is published only after it is fully built,
            // so a non-null value is always complete.
            if (_empresaOptionalColumns != null)
            {
                return _empresaOptionalColumns;
            }

            lock (_empresaOptionalColumnsLock)
            {
                // Second check inside the lock, because another thread may have finished loading
                // while this one waited.
                if (_empresaOptionalColumns != null)
                {
                    return _empresaOptionalColumns;
                }

                // Every tracked column starts as false. The case-insensitive comparer lets names
                // from sys.columns match regardless of casing. The key set, the IN list below and
                // the expressions in GetEmpresaOptionalColumnsSelect have to name the same
                // columns.
                var columns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Cancelada"] = false,
                    ["CanceladaData"] = false,
                    ["CanceladaEnvioEmail"] = false,
                    ["CanceladaSolicitante"] = false,
                    ["CanceladaUsuarioExecutor"] = false,
                    ["CanceladaMotivo"] = false,
                    ["CanceladaClienteSafado"] = false,
                    ["SistemaProvedor"] = false,
                    ["Vendedor"] = false,
                    ["NFSE"] = false,
                    ["NFSEDescontoISS"] = false,
                    ["NFSETipoRecolhimento"] = false
                };

                // The query filters on table name only, with no schema condition, and returns one
                // row per optional column that is present.
                _cn.ComandoSQL.CommandText = @"
                    SELECT c.name
                    FROM sys.columns c WITH (NOLOCK)
                    INNER JOIN sys.tables t WITH (NOLOCK) ON t.object_id = c.object_id
                    WHERE t.name = 'Empresas'
                      AND c.name IN (
                        'SistemaProvedor',
                        'Cancelada', 'CanceladaData', 'CanceladaEnvioEmail', 'CanceladaSolicitante',
                        'CanceladaUsuarioExecutor', 'CanceladaMotivo', 'CanceladaClienteSafado', 'Vendedor',
                        'NFSE', 'NFSEDescontoISS',
                        'NFSETipoRecolhimento'
                      )";

                ErrorComando ec = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ec);
                // When the query fails or returns no table, every entry stays false, and that
                // result is still cached. Every optional column then reads as its placeholder
                // until the cache is cleared.
                if (ec.Success && dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string columnName = row["name"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            columns[columnName] = true;
                        }
                    }
                }

                // Publishing the finished dictionary last is what makes the unlocked read at the
                // top of the method return a complete map.
                _empresaOptionalColumns = columns;
            }

            return _empresaOptionalColumns;
        }

        /// <summary>
        /// Example with alias "e": if Vendedor exists, this returns "e.Vendedor AS Vendedor"; if
        /// not, it returns "CAST(N'' AS NVARCHAR(255)) AS Vendedor". A blank alias leaves the bare
        /// column name. Either way the output column keeps the same name, so row readers need no
        /// branching.
        /// </summary>
        private string GetEmpresaOptionalColumnExpression(string tableAlias, string columnName, string fallbackSql)
        {
            var columns = GetEmpresaOptionalColumns();
            bool exists = columns != null && columns.TryGetValue(columnName, out bool found) && found;
            string columnSql = string.IsNullOrWhiteSpace(tableAlias) ? columnName : tableAlias + "." + columnName;

            return exists ? columnSql + " AS " + columnName : fallbackSql + " AS " + columnName;
        }

        private bool EmpresaOptionalColumnExists(string columnName)
        {
            var columns = GetEmpresaOptionalColumns();
            // Names that are not tracked in the dictionary report false, just like columns that
            // are missing.
            return columns != null && columns.TryGetValue(columnName, out bool exists) && exists;
        }

        private ErrorComando EnsureSistemaProvedorColumn()
        {
            // The first check, outside the lock, avoids DDL work when the cache already shows the
            // column.
            if (EmpresaOptionalColumnExists("SistemaProvedor"))
            {
                return new ErrorComando { Success = true };
            }

            lock (_empresaOptionalColumnsLock)
            {
                // The check is repeated under the same lock that guards cache loading, so two
                // threads cannot both reach the ALTER. The lock is a Monitor and therefore
                // reentrant, which lets this check call GetEmpresaOptionalColumns while the lock
                // is held.
                if (EmpresaOptionalColumnExists("SistemaProvedor"))
                {
                    return new ErrorComando { Success = true };
                }

                // This uses a separate Connection, so the DDL batch does not touch the CommandText
                // or Parameters of this instance's _cn.
                Connection cn = new Connection();
                // COL_LENGTH returns NULL when the column does not exist. The column is added only
                // in that case, and the final SELECT re-checks, returning 1 when the column is now
                // present.
                cn.ComandoSQL.CommandText = @"
SET NOCOUNT ON;

IF COL_LENGTH('Empresas', 'SistemaProvedor') IS NULL
BEGIN
    ALTER TABLE Empresas
    ADD SistemaProvedor NVARCHAR(120);
END;

SELECT CASE WHEN COL_LENGTH('Empresas', 'SistemaProvedor') IS NULL THEN 0 ELSE 1 END AS ColumnExists;";

                ErrorComando ec = new ErrorComando();
                DataTable dt = cn.ExecutaSelect(ref ec);

                // The cache is cleared whatever the outcome, so the next lookup re-reads
                // sys.columns and picks up the new column.
                _empresaOptionalColumns = null;

                // The result counts as a failure if the batch failed, returned no row, or reported
                // ColumnExists other than 1. The error message comes from ec when it has one,
                // otherwise from fixed text.
                if (!ec.Success ||
                    dt == null ||
                    dt.Rows.Count == 0 ||
                    Convert.ToInt32(dt.Rows[0]["ColumnExists"]) != 1)
                {
                    return new ErrorComando
                    {
                        Success = false,
                        Mensagem = string.IsNullOrWhiteSpace(ec.Mensagem)
                            ? "Não foi possível criar o campo SistemaProvedor na tabela Empresas."
                            : ec.Mensagem
                    };
                }

                return new ErrorComando { Success = true };
            }
        }

        public List<SelectOption> SelectDistinctSistemaProvedorOptions()
        {
            // The column is ensured first, so the DISTINCT query below cannot fail on a missing
            // SistemaProvedor. If it cannot be created, the caller gets an empty list.
            ErrorComando columnError = EnsureSistemaProvedorColumn();
            if (!columnError.Success)
            {
                return new List<SelectOption>();
            }

            return SelectDistinctEmpresaTextOptions("SistemaProvedor");
        }

        public List<SelectOption> SelectDistinctSeguimentoOutroOptions()
        {
            // This column is not in the optional-column set and is queried without any existence
            // check.
            return SelectDistinctEmpresaTextOptions("SeguimentoOutro");
        }

        private List<SelectOption> SelectDistinctEmpresaTextOptions(string columnName)
        {
            var retorno = new List<SelectOption>();
            // The column name is interpolated straight into the SQL text, so only these two exact
            // names are accepted. Any other name returns an empty list.
            if (columnName != "SistemaProvedor" && columnName != "SeguimentoOutro")
            {
                return retorno;
            }

            // Parameters are cleared because the query takes none and the shared command may still
            // hold parameters from an earlier call.
            _cn.ComandoSQL.Parameters.Clear();
            // DISTINCT runs on trimmed values under the database collation. Values differing only
            // in inner whitespace or, with a case-sensitive collation, in case still come back as
            // separate rows.
            _cn.ComandoSQL.CommandText = $@"
                SELECT DISTINCT LTRIM(RTRIM({columnName})) AS Valor
                FROM Empresas WITH (NOLOCK)
                WHERE {columnName} IS NOT NULL
                  AND LTRIM(RTRIM({columnName})) <> ''
                ORDER BY Valor";

            ErrorComando ec = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ec);
            if (!ec.Success || dt == null || dt.Rows.Count == 0)
            {
                return retorno;
            }

            // A second pass removes those remaining duplicates after whitespace normalization,
            // ignoring case, and keeps the first spelling seen. Example: "Rede  X" and "rede x"
            // both normalize to one key, so only the first becomes an option.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in dt.Rows)
            {
                string value = NormalizeDistinctOptionText(row["Valor"]?.ToString());
                if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                {
                    continue;
                }

                retorno.Add(new SelectOption
                {
                    Value = value,
                    Text = value
                });
            }

            // The list is re-sorted with the current culture because SQL ordered the raw values by
            // database collation, before normalization.
            return retorno.OrderBy(option => option.Text, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static string NormalizeDistinctOptionText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Tabs and line breaks become spaces, then runs of spaces are halved until none
            // remain. Example: " a\t\tb\nc " becomes "a  b c" and then "a b c".
            string normalized = value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        private string GetEmpresaOptionalColumnsSelect(string tableAlias)
        {
            // Joins twelve column expressions into one comma-separated SELECT fragment. Each
            // placeholder is cast to a fixed type, so the result set has the same columns whether
            // or not the real ones exist.
            return string.Join(", ", new[]
            {
                GetEmpresaOptionalColumnExpression(tableAlias, "Cancelada", "CAST(0 AS BIT)"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaData", "CAST(NULL AS DATETIME)"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaEnvioEmail", "CAST(0 AS BIT)"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaSolicitante", "CAST(N'' AS NVARCHAR(150))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaUsuarioExecutor", "CAST(N'' AS NVARCHAR(500))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaMotivo", "CAST(N'' AS NVARCHAR(MAX))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "CanceladaClienteSafado", "CAST(0 AS BIT)"),
                GetEmpresaOptionalColumnExpression(tableAlias, "Vendedor", "CAST(N'' AS NVARCHAR(255))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "NFSE", "CAST(0 AS BIT)"),
                GetEmpresaOptionalColumnExpression(tableAlias, "NFSEDescontoISS", "CAST(0 AS DECIMAL(18,2))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "NFSETipoRecolhimento", "CAST(N'' AS NVARCHAR(255))"),
                GetEmpresaOptionalColumnExpression(tableAlias, "SistemaProvedor", "CAST(NULL AS NVARCHAR(120))")
            });
        }

        private static bool HasColumn(DataRow row, string columnName)
        {
            // Row sets built without the optional-column fragment simply lack these columns. This
            // check lets readers fall back instead of throwing on a missing column.
            return row != null
                && row.Table != null
                && row.Table.Columns != null
                && row.Table.Columns.Contains(columnName);
        }

        private static void PreencherCamposOpcionais(DataRow row, Classes.AcessoDados.Cadastros.Empresas empresa)
        {
            if (row == null || empresa == null)
            {
                return;
            }

            // A missing column yields false, null, an empty string or 0m, matching the
            // placeholders that GetEmpresaOptionalColumnsSelect emits.
            empresa.Cancelada = HasColumn(row, "Cancelada") && SNExtensions.GetValue<bool>(row["Cancelada"], false);
            empresa.CanceladaData = HasColumn(row, "CanceladaData") ? SNExtensions.GetValue<DateTime?>(row["CanceladaData"], (DateTime?)null) : (DateTime?)null;
            empresa.CanceladaEnvioEmail = HasColumn(row, "CanceladaEnvioEmail") && SNExtensions.GetValue<bool>(row["CanceladaEnvioEmail"], false);
            empresa.CanceladaSolicitante = HasColumn(row, "CanceladaSolicitante") ? SNExtensions.GetValue<string>(row["CanceladaSolicitante"], "") : "";
            empresa.CanceladaUsuarioExecutor = HasColumn(row, "CanceladaUsuarioExecutor") ? SNExtensions.GetValue<string>(row["CanceladaUsuarioExecutor"], "") : "";
            empresa.CanceladaMotivo = HasColumn(row, "CanceladaMotivo") ? SNExtensions.GetValue<string>(row["CanceladaMotivo"], "") : "";
            empresa.CanceladaClienteSafado = HasColumn(row, "CanceladaClienteSafado") && SNExtensions.GetValue<bool>(row["CanceladaClienteSafado"], false);
            empresa.Vendedor = HasColumn(row, "Vendedor") ? SNExtensions.GetValue<string>(row["Vendedor"], "") : "";
            empresa.NFSE = HasColumn(row, "NFSE") && SNExtensions.GetValue<bool>(row["NFSE"], false);
            empresa.NFSEDescontoISS = HasColumn(row, "NFSEDescontoISS") ? SNExtensions.GetValue<decimal>(row["NFSEDescontoISS"], 0m) : 0m;
            empresa.NFSETipoRecolhimento = HasColumn(row, "NFSETipoRecolhimento") ? SNExtensions.GetValue<string>(row["NFSETipoRecolhimento"], "") : "";
            empresa.SistemaProvedor = HasColumn(row, "SistemaProvedor") ? SNExtensions.GetValue<string>(row["SistemaProvedor"], "") : "";
        }

        private static bool IsContratoSatisfeito(int empresaId, object contratoAceitoValue)
        {
            // The company whose ID equals Utils.SyncEmpresaID always counts as having the contract
            // satisfied. Any other company depends on the stored value, read as a bool with a
            // default of false.
            if (empresaId == (int)Utils.SyncEmpresaID)
            {
                return true;
            }

            return SNExtensions.GetValue<bool>(contratoAceitoValue, false);
        }

        private static string LimitText(string value, int maxLength, string fallback = "")
        {
            // A blank value is replaced by the fallback, which is not sanitized. A real value is
            // sanitized. Either result is then cut to maxLength, so an over-long fallback is
            // trimmed too.
            string valueWork = string.IsNullOrWhiteSpace(value) ? fallback : SanitizeCadastroFiscalText(value);
            if (valueWork.Length > maxLength)
            {
                valueWork = valueWork.Substring(0, maxLength);
            }

            return valueWork;
        }

        private static string SanitizeCadastroFiscalText(string value)
        {
            return Models.Funcoes.StringUtils.NormalizeCadastroDescricao55_62(value);
        }

        private static string SanitizeNullableCadastroFiscalText(string value)
        {
            // Null stays null, so nullable columns can keep NULL instead of receiving whatever the
            // sanitizer returns.
            return value == null ? null : SanitizeCadastroFiscalText(value);
        }

        private static object SanitizeCadastroFiscalDbValue(string value)
        {
            string sanitized = SanitizeCadastroFiscalText(value);
            // A value that is blank after sanitizing becomes DBNull.Value, so the parameter writes
            // NULL rather than an empty string.
            return string.IsNullOrWhiteSpace(sanitized) ? (object)DBNull.Value : sanitized;
        }

        private static void SanitizeCadastroFiscalFields(Classes.AcessoDados.Cadastros.Empresas classe)
        {
            if (classe == null)
            {
                return;
            }

            // The fields in this first group keep null through SanitizeNullableCadastroFiscalText.
            classe.TipoEmpresa = SanitizeNullableCadastroFiscalText(classe.TipoEmpresa);
            classe.CNPJ = SanitizeNullableCadastroFiscalText(classe.CNPJ);
            classe.IE = SanitizeNullableCadastroFiscalText(classe.IE);
            classe.IM = SanitizeNullableCadastroFiscalText(classe.IM);
            classe.CEP = SanitizeNullableCadastroFiscalText(classe.CEP);
            classe.UF = SanitizeNullableCadastroFiscalText(classe.UF);
            classe.CodigoMunicipio = SanitizeNullableCadastroFiscalText(classe.CodigoMunicipio);
            classe.CodigoPais = SanitizeNullableCadastroFiscalText(classe.CodigoPais);
            classe.Telefone = SanitizeNullableCadastroFiscalText(classe.Telefone);
            classe.Celular = SanitizeNullableCadastroFiscalText(classe.Celular);
            classe.Fax = SanitizeNullableCadastroFiscalText(classe.Fax);
            classe.Sac = SanitizeNullableCadastroFiscalText(classe.Sac);
            classe.Skype = SanitizeNullableCadastroFiscalText(classe.Skype);
            classe.CodFistel = SanitizeNullableCadastroFiscalText(classe.CodFistel);
            // The remaining fields are passed straight to the sanitizer, including when they are
            // null.
            classe.RazaoSocial = SanitizeCadastroFiscalText(classe.RazaoSocial);
            classe.NomeFantasia = SanitizeCadastroFiscalText(classe.NomeFantasia);
            classe.Site = SanitizeCadastroFiscalText(classe.Site);
            classe.EmailContato = SanitizeCadastroFiscalText(classe.EmailContato);
            classe.Logradouro = SanitizeCadastroFiscalText(classe.Logradouro);
            classe.Numero = SanitizeCadastroFiscalText(classe.Numero);
            classe.Complemento = SanitizeCadastroFiscalText(classe.Complemento);
            classe.Bairro = SanitizeCadastroFiscalText(classe.Bairro);
            classe.SeguimentoOutro = SanitizeCadastroFiscalText(classe.SeguimentoOutro);
            classe.SistemaProvedor = SanitizeCadastroFiscalText(classe.SistemaProvedor);
            classe.Vendedor = SanitizeCadastroFiscalText(classe.Vendedor);
            classe.NFSETipoRecolhimento = SanitizeCadastroFiscalText(classe.NFSETipoRecolhimento);
        }

        private static string FormatPhoneForDatabase(string telefone)
        {
            // When no digits come back from Utils.FiltraNumeros, a fixed default number is used in
            // their place.
            string digits = Utils.FiltraNumeros(telefone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(digits))
            {
                digits = "11999999999";
            }

            // A result longer than 11 digits keeps only its last 11. For example, 13 digits drop
            // the first two.
            if (digits.Length > 11)
            {
                digits = digits.Substring(digits.Length - 11);
            }

            if (digits.Length < 10)
            {
                // A result shorter than 10 digits is left-padded with zeros. For example, "12345"
                // becomes "0000012345".
                digits = digits.PadLeft(10, '0');
            }

            return Utils.MascaraTelefone2(digits);
        }

        private static string BuildTestDigits(int empresaID, int length, string prefix = "")
        {
            // The prefix is put before the absolute ID, then the string is cut or padded to the
            // exact length. Example: ID 42, length 14, prefix "12" gives "1242", padded to
            // "00000000001242". Example: ID 1234567, length 6, prefix "1" gives "11234567", which
            // keeps its last six digits, "234567". Math.Abs throws OverflowException for
            // int.MinValue.
            string raw = prefix + Math.Abs(empresaID).ToString(CultureInfo.InvariantCulture);
            if (raw.Length > length)
            {
                return raw.Substring(raw.Length - length);
            }

            return raw.PadLeft(length, '0');
        }

        private static string BuildTestCnpj(int empresaID)
        {
            string cnpjBase = BuildTestDigits(empresaID, 14, "12");
            return Utils.MascaraCnpj(cnpjBase);
        }

        private static string BuildTestIe(int empresaID)
        {
            string digits = BuildTestDigits(empresaID, 12, "123");

            return digits.Insert(3, ".").Insert(7, ".").Insert(11, ".");
        }

        private static string BuildTestIm(int empresaID)
        {
            return BuildTestDigits(empresaID, 6, "1");
        }

        private static string BuildTestCodFistel(int empresaID)
        {
            return BuildTestDigits(empresaID, 11, "");
        }

        /// <summary>
        /// Overwrites a company's fiscal and contact fields with placeholder values derived from
        /// its ID and from the contact details supplied. An ID of zero or less is ignored.
        /// </summary>
        private void AtualizarDadosFiscaisTesteContato(int empresaID, string nomeCompleto, string nomeEmpresa, string email, string telefone)
        {
            if (empresaID <= 0)
            {
                return;
            }

            var razaoSocial = LimitText(nomeEmpresa, 255, "Empresa de Teste ValbeVo");
            // Example: nomeEmpresa "Loja A" with a blank nomeCompleto makes nomeFantasia "Loja A".
            // The NomeFantasia column then receives razaoComUsuario, which is "Loja A - Loja A".
            var nomeFantasia = LimitText(nomeCompleto, 255, razaoSocial);
            var razaoComUsuario = LimitText(razaoSocial + " - " + nomeFantasia, 255, razaoSocial);
            var emailContato = LimitText(email, 255, "teste" + empresaID + "@empresa-teste.example");
            // The one formatted phone is written to Telefone, Celular, Fax and Sac alike.
            var telefoneFormatado = FormatPhoneForDatabase(telefone);

            // Cleared first so parameters left on the shared command by earlier calls do not
            // collide with the ones added below.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE Empresas
                   SET RazaoSocial = @RazaoSocial,
                       NomeFantasia = @NomeFantasia,
                       CNPJ = @CNPJ,
                       IE = @IE,
                       IM = @IM,
                       Site = @Site,
                       EmailContato = @EmailContato,
                       Telefone = @Telefone,
                       Celular = @Celular,
                       Fax = @Fax,
                       SistTributacao = @SistTributacao,
                       SeguimentoEmpresa = @SeguimentoEmpresa,
                       Sac = @Sac,
                       CodFistel = @CodFistel
                 WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", razaoSocial));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", razaoComUsuario));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", BuildTestCnpj(empresaID)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", BuildTestIe(empresaID)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", BuildTestIm(empresaID)));
            // The site value points to this company's public page, built by Utils.GetPublicSiteUrl
            // from its ID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", Utils.GetPublicSiteUrl($"publico/{empresaID}")));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailContato", emailContato));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", telefoneFormatado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", telefoneFormatado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fax", telefoneFormatado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SistTributacao", (object)3));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeguimentoEmpresa", (object)1));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Sac", telefoneFormatado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodFistel", BuildTestCodFistel(empresaID)));
            _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Deleta uma Empresas no Banco de dados pelo ID
        /// </summary>
        public ErrorComando Delete(int EmpresaID)
        {
            // Without a user the method fails with LinhasAfetadas -1. With a user, a company that
            // is not found is reported as success with zero rows affected.
            if (_userBO != null)
            {
                Classes.AcessoDados.Cadastros.Empresas classe = SelectByID(EmpresaID);
                if (classe == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = 0,
                        Success = true,
                        Mensagem = string.Empty
                    };
                }

                // The log text is built from the loaded company before the delete, because the row
                // no longer exists afterward.
                string log = getLogDelete(classe.RazaoSocial);

                // Removes only the Empresas row. Dependent tables are not cleaned here, unlike in
                // DeleteNewSale.
                string Comando = $@"DELETE FROM Empresas WHERE @EmpresaID = EmpresaID";

                _cn.ComandoSQL.CommandText = Comando
                   ;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

                ErrorComando returnValue = _cn.ExecutaComando(false);

                // A log entry is written only when rows were removed. Any exception while logging,
                // including a null UserID or EmpresaID on the user, is swallowed, so the delete
                // result is returned either way.
                if (returnValue.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs newLog = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();

                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.EmpresaID;
                        logDados.Tabela = "Empresas";
                        logDados.Tela = "Cadastros de Empresas";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;

                        newLog.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return returnValue;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Uses the same user check, lookup and logging as Delete, but removes the company together
        /// with the data that depends on it, in one batch.
        /// </summary>
        public ErrorComando DeleteNewSale(int EmpresaID)
        {
            if (_userBO != null)
            {
                Classes.AcessoDados.Cadastros.Empresas classe = SelectByID(EmpresaID);
                if (classe == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = 0,
                        Success = true,
                        Mensagem = string.Empty
                    };
                }

                string log = getLogDelete(classe.RazaoSocial);

                // The whole batch runs only when exactly one Empresas row has the ID. Child rows
                // are removed before their parents: tax-category municipality and UF rows before
                // the categories, activation-pending links and events before the pending rows,
                // receivables with ContaOrigemID set before the origin receivables, and Users and
                // Pessoas before the company. Users whose IDs appear in the NOT IN list are kept.
                string Comando = $@"

                IF (SELECT COUNT(EmpresaID) FROM Empresas WHERE EmpresaID = @EmpresaID) = 1
                BEGIN

                    DELETE FROM CategoriaCBSIBSModelo55_Municipios
                    WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo55 WHERE EmpresaID = @EmpresaID)

                    DELETE FROM CategoriaCBSIBSModelo55_UFs
                    WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo55 WHERE EmpresaID = @EmpresaID)

                    DELETE FROM CategoriaCBSIBSModelo55
                    WHERE EmpresaID = @EmpresaID

                    DELETE FROM CategoriaCBSIBSModelo62_Municipios
                    WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo62 WHERE EmpresaID = @EmpresaID)

                    DELETE FROM CategoriaCBSIBSModelo62_UFs
                    WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo62 WHERE EmpresaID = @EmpresaID)

                    DELETE FROM CategoriaCBSIBSModelo62
                    WHERE EmpresaID = @EmpresaID

                    -- Remove os vinculos da pendencia antes das contas e da empresa.
                    DELETE CRPA FROM ContasReceberPendenciasAtivacao CRPA
                    WHERE CRPA.PendenciaID IN
                    (
                        SELECT PendenciaID
                        FROM EmpresasPendenciasAtivacao
                        WHERE EmpresaID = @EmpresaID
                    )

                    DELETE EPAE FROM EmpresasPendenciasAtivacaoEventos EPAE
                    WHERE EPAE.PendenciaID IN
                    (
                        SELECT PendenciaID
                        FROM EmpresasPendenciasAtivacao
                        WHERE EmpresaID = @EmpresaID
                    )

                    DELETE FROM EmpresasPendenciasAtivacao
                    WHERE EmpresaID = @EmpresaID

                    -- 1) Remove primeiro as contas filhas
                    DELETE CR FROM ContasReceber CR
                    WHERE CR.PessoaID IN (SELECT P.PessoaID FROM Pessoas P  WHERE P.EmpresaOrigemID = @EmpresaID)
                    AND CR.ContaOrigemID IS NOT NULL;

                    -- 2) Remove depois as contas origem
                    DELETE CR FROM ContasReceber CR WHERE CR.PessoaID IN (SELECT P.PessoaID FROM Pessoas P WHERE P.EmpresaOrigemID = @EmpresaID)

                    DELETE FROM Users
                    WHERE EmpresaID = @EmpresaID
                    AND UserID NOT IN (-2147483648, -2147483647, -2147483646)

                    DELETE FROM Pessoas
                    WHERE EmpresaOrigemID = @EmpresaID

                    DELETE FROM EmpresasPlanos
                    WHERE EmpresaID = @EmpresaID

                    DELETE FROM EmpresasPlanosAPIs
                    WHERE EmpresaID = @EmpresaID

                    DELETE FROM Empresas
                    WHERE EmpresaID = @EmpresaID

                END
                ";

                _cn.ComandoSQL.CommandText = Comando;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

                ErrorComando returnValue = _cn.ExecutaComando(false);

                // As in Delete, logging runs only after rows were affected, and logging errors
                // never change the returned result.
                if (returnValue.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs newLog = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs logDados = new Classes.AcessoDados.Logs();

                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.EmpresaID;
                        logDados.Tabela = "Empresas";
                        logDados.Tela = "Cadastros de Empresas";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;

                        newLog.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return returnValue;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Removes the company's signed-contract rows with no user check and no log entry. It
        /// returns true only when at least one row was deleted, so "no contract" and a failed
        /// command both give false.
        /// </summary>
        public bool DeleteContratoAssinado(int EmpresaID)
        {
            string Comando = $@"DELETE FROM EmpresasContrato WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = Comando;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando returnValue = _cn.ExecutaComando(false);

            if (returnValue.LinhasAfetadas > 0)
                return true;

            return false;
        }
    }
}
