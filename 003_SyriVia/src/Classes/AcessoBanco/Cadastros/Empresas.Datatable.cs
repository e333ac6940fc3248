/*
 * Handles company records in three ways: it toggles a company's cancelled flag and writes an audit
 * log, it builds SQL fragments that narrow a company listing by financial status or by a user
 * e-mail, and it runs the paged DataTables listing and maps the rows into company objects. The
 * financial filter has two halves. BuildFinancialStatusFilterSetup emits a batch that fills
 * #EmpresasFiltroFinanceiro, and BuildFinancialStatusFilter emits the WHERE fragment that reads
 * that table, so the setup must run first in the same session. The listing methods run their SQL
 * through the shared _cn.ComandoSQL, after moving the prepared parameters onto it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using SyriVia.Classes.AcessoBanco;
using NENo = SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using System.Data.SqlClient;
using System.Data.Common;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Encapsula operações de cadastro de empresas no banco.
    /// </summary>
    public partial class Empresas
    {
        /// <summary>
        /// Alterna o estado cancelado da empresa e grava log de auditoria.
        /// </summary>
        public ErrorComando SetCancel(int EmpresaID)
        {
            // The acting user supplies both the actor parameter and the log fields. Without one,
            // no query runs and a failure with LinhasAfetadas -1 is returned.
            if (_userBO != null)
            {
                NENo.Empresas obj = this.SelectByID(EmpresaID);

                // The log is built from the state loaded before the update, using the inverted
                // flag, which is the value the UPDATE is about to store. For example, a company
                // loaded with Cancelada false is logged with true.
                string log = getLogSetCancel(obj.EmpresaID.ToString(), !obj.Cancelada);

                // Cancelada^1 flips 0 to 1 and 1 to 0. In a SQL Server UPDATE, the CASE sees the
                // pre-update column, so Cancelada^1 there is the new value. A company being
                // cancelled gets GETDATE() as its date, and a reactivated one gets its date
                // cleared to NULL.
                string sql = @"UPDATE Empresas 
                                    SET Cancelada = Cancelada^1, 
                                    CanceladaData = CASE WHEN Cancelada^1 = 1 THEN GETDATE() 
                                                         ELSE NULL
                                                        END
                                    WHERE EmpresaID = @EmpresaID";

                // The statement is wrapped by WithActivationPendingActor, and the wrapped text
                // expects @ActivationPendingActor, which carries the acting user's ID.
                _cn.ComandoSQL.CommandText = WithActivationPendingActor(sql);
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ActivationPendingActor", _userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
                ErrorComando cError = _cn.ExecutaComando(false);

                // Only an update that actually changed a row is logged, so an EmpresaID that
                // matches nothing produces no log entry.
                if (cError.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is swallowed, so the result of the
                    // toggle is returned whether or not logging succeeds.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs cnLog = new SyriVia.Classes.AcessoBanco.Logs(null);

                        SyriVia.Classes.AcessoDados.Logs logObj = new SyriVia.Classes.AcessoDados.Logs();
                        // The log's EmpresaID and CadastroID identify the acting user and that
                        // user's company. IDTabela holds the company that was toggled.
                        logObj.EmpresaID = _userBO.EmpresaID.Value;
                        logObj.CadastroID = _userBO.UserID.Value;
                        logObj.IDTabela = obj.EmpresaID;
                        logObj.Tabela = "Empresas";
                        logObj.Tela = "Cadastros de Empresas";
                        logObj.Log = log;
                        logObj.IP = _userBO.IP;

                        cnLog.Insert(logObj);
                    }
                    catch (Exception)
                    {
                    }
                }

                return cError;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação SetCancel. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Trims and lower-cases the input and keeps it only if it is "released" or "zeroed". For
        /// example, " Released " becomes "released", while "activation-pending" or any other value
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeFinancialStatusFilter(string financialStatus)
        {
            if (string.IsNullOrWhiteSpace(financialStatus))
            {
                return string.Empty;
            }

            var normalized = financialStatus.Trim().ToLowerInvariant();
            return normalized == "released" || normalized == "zeroed"
                ? normalized
                : string.Empty;
        }

        /// <summary>
        /// An unrecognised status yields an empty string, so no setup batch and no temp table are
        /// produced.
        /// </summary>
        private static string BuildFinancialStatusFilterSetup(string financialStatus)
        {
            var normalizedStatus = NormalizeFinancialStatusFilter(financialStatus);
            if (string.IsNullOrEmpty(normalizedStatus))
            {
                return string.Empty;
            }

            // "released" keeps open receivables with Status = 1. "zeroed" keeps open receivables
            // with a null or zero value whose person is not grouped under a different paying
            // person.
            var candidateQuitadoFilter = normalizedStatus == "released"
                ? "AND cr.Status = 1"
                : @"AND ISNULL(cr.Valor, 0) = 0
                  AND NOT EXISTS (
                      SELECT 1
                      FROM dbo.PessoasAgrupadas agrupamento
                      WHERE agrupamento.PessoaSistemaID = p.PessoaID
                        AND agrupamento.PessoaPagadoraID <> p.PessoaID
                  )";

            // The batch collects the qualifying persons, and then the companies reached through a
            // person's origin company, linked company, or normalised document matching a company
            // CNPJ. UNION removes duplicates, matching the primary key on the result table. Blank
            // documents are excluded on both sides of the document join.
            return $@"
                SET NOCOUNT ON;

                SELECT DISTINCT
                    p.EmpresaOrigemID,
                    p.EmpresaID,
                    CONVERT(NVARCHAR(100), dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF)) AS Documento
                INTO #PessoasFiltroFinanceiro
                FROM ContasReceber cr WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cr.PessoaID
                WHERE cr.Quitado = 0
                  AND (cr.Cancelado IS NULL OR cr.Cancelado = 0)
                  {candidateQuitadoFilter};

                SELECT
                    e.EmpresaID,
                    CONVERT(NVARCHAR(100), dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ)) AS Documento
                INTO #DocumentosEmpresas
                FROM Empresas e WITH (NOLOCK)
                WHERE ISNULL(dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ), '') <> '';

                CREATE INDEX IX_DocumentosEmpresas_Documento
                    ON #DocumentosEmpresas (Documento)
                    INCLUDE (EmpresaID);

                CREATE TABLE #EmpresasFiltroFinanceiro
                (
                    EmpresaID INT NOT NULL PRIMARY KEY
                );

                INSERT INTO #EmpresasFiltroFinanceiro (EmpresaID)
                SELECT EmpresaID
                FROM (
                    SELECT empresaOrigem.EmpresaID
                    FROM #PessoasFiltroFinanceiro pessoaFinanceira
                    INNER JOIN Empresas empresaOrigem WITH (NOLOCK)
                        ON empresaOrigem.EmpresaID = pessoaFinanceira.EmpresaOrigemID

                    UNION

                    SELECT empresaVinculada.EmpresaID
                    FROM #PessoasFiltroFinanceiro pessoaFinanceira
                    INNER JOIN Empresas empresaVinculada WITH (NOLOCK)
                        ON empresaVinculada.EmpresaID = pessoaFinanceira.EmpresaID

                    UNION

                    SELECT empresaDocumento.EmpresaID
                    FROM #PessoasFiltroFinanceiro pessoaFinanceira
                    INNER JOIN #DocumentosEmpresas empresaDocumento
                        ON empresaDocumento.Documento = pessoaFinanceira.Documento
                    WHERE ISNULL(pessoaFinanceira.Documento, '') <> ''
                ) empresasFinanceiras;";
        }

        /// <summary>
        /// "activation-pending" is matched exactly and before normalisation, because normalisation
        /// would discard it. This filter reads open pending-activation rows (Situacao = 0) directly
        /// and needs no setup table. Every fragment starts with AND and uses the alias e, so it
        /// must be appended to a WHERE clause over Empresas aliased as e.
        /// </summary>
        private static string BuildFinancialStatusFilter(string financialStatus)
        {
            if (financialStatus == "activation-pending")
            {
                return " AND EXISTS(SELECT 1 FROM dbo.EmpresasPendenciasAtivacao pend WHERE pend.EmpresaID=e.EmpresaID AND pend.Situacao=0)";
            }

            var normalizedStatus = NormalizeFinancialStatusFilter(financialStatus);
            if (string.IsNullOrEmpty(normalizedStatus))
            {
                return string.Empty;
            }

            // "zeroed" also requires the company not to be cancelled, and excludes any company
            // whose own persons are grouped under a different payer.
            var zeroedExclusion = normalizedStatus == "zeroed"
                ? @"
                                AND e.Cancelada = 0
                                AND NOT EXISTS (
                                    SELECT 1
                                    FROM dbo.Pessoas pessoaIntegrante
                                    INNER JOIN dbo.PessoasAgrupadas agrupamento
                                        ON agrupamento.PessoaSistemaID = pessoaIntegrante.PessoaID
                                       AND agrupamento.PessoaPagadoraID <> pessoaIntegrante.PessoaID
                                    WHERE pessoaIntegrante.EmpresaOrigemID = e.EmpresaID
                                )"
                : string.Empty;

            // This fragment reads #EmpresasFiltroFinanceiro, which only the setup batch for the
            // same status creates.
            return $@"
                                AND EXISTS (
                                    SELECT 1
                                    FROM #EmpresasFiltroFinanceiro empresaFinanceira
                                    WHERE empresaFinanceira.EmpresaID = e.EmpresaID
                                ){zeroedExclusion}";
        }

        /// <summary>
        /// tableName and parameterName are pasted into the SQL text, so they must be a table name
        /// and a parameter name, never user values. The table is always created. It is filled only
        /// when the parameter is non-blank and contains '@', from the user's own EmpresaID plus
        /// active UsersEmpresas links. If an exact Login match finds nothing, the search is
        /// repeated as a substring match. For example, "ana@x" with no exact login becomes LIKE
        /// '%ana@x%'.
        /// </summary>
        private static string BuildUserEmailCompanyFilterSetup(string tableName, string parameterName)
        {
            return $@"
                SET NOCOUNT ON;

                CREATE TABLE {tableName}
                (
                    EmpresaID INT NOT NULL PRIMARY KEY
                );

                IF (ISNULL(LTRIM(RTRIM({parameterName})), '') <> '' AND CHARINDEX('@', {parameterName}) > 0)
                BEGIN
                    INSERT INTO {tableName} (EmpresaID)
                    SELECT DISTINCT empresasUsuario.EmpresaID
                    FROM (
                        SELECT u.EmpresaID
                        FROM Users u WITH (NOLOCK)
                        WHERE u.EmpresaID IS NOT NULL
                          AND u.Login = {parameterName}

                        UNION

                        SELECT ue.EmpresaID
                        FROM Users u WITH (NOLOCK)
                        INNER JOIN UsersEmpresas ue WITH (NOLOCK)
                            ON ue.UserID = u.UserID
                           AND ue.Ativo = 1
                        WHERE ue.EmpresaID IS NOT NULL
                          AND u.Login = {parameterName}
                    ) empresasUsuario;

                    IF NOT EXISTS (SELECT 1 FROM {tableName})
                    BEGIN
                        INSERT INTO {tableName} (EmpresaID)
                        SELECT DISTINCT empresasUsuario.EmpresaID
                        FROM (
                            SELECT u.EmpresaID
                            FROM Users u WITH (NOLOCK)
                            WHERE u.EmpresaID IS NOT NULL
                              AND u.Login LIKE '%' + {parameterName} + '%'

                            UNION

                            SELECT ue.EmpresaID
                            FROM Users u WITH (NOLOCK)
                            INNER JOIN UsersEmpresas ue WITH (NOLOCK)
                                ON ue.UserID = u.UserID
                               AND ue.Ativo = 1
                            WHERE ue.EmpresaID IS NOT NULL
                              AND u.Login LIKE '%' + {parameterName} + '%'
                        ) empresasUsuario;
                    END
                END";
        }

        /// <summary>
        /// Busca dados de Empresas de acordo com os parâmetros passados no modelo Datatable
        /// </summary>
        public List<NENo.Empresas> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // With no acting user, the method returns null rather than an empty list.
            if (_userBO == null)
            {
                return null;
            }

            List<NENo.Empresas> listObj = new List<NENo.Empresas>();

            // The two optional column expressions fall back to typed empty strings. The built
            // command is disposed when the using block ends.
            using (var command = BuildCompanyListCommand(
                datatable,
                GetEmpresaOptionalColumnExpression("e", "CanceladaSolicitante", "CAST(N'' AS NVARCHAR(150))"),
                GetEmpresaOptionalColumnExpression("e", "CanceladaUsuarioExecutor", "CAST(N'' AS NVARCHAR(500))")))
            {
                // This reference stays usable after the parameter moves to _cn.ComandoSQL, and its
                // Value is read after execution.
                var filteredCountParameter = command.Parameters["@FilteredCount"];
                _cn.ComandoSQL.CommandText = command.CommandText;

                // Move the parameters over instead of reusing the same SqlParameter instance
                // owned by another SqlCommand.
                foreach (var commandParameter in command.Parameters.Cast<SqlParameter>().ToArray())
                {
                    command.Parameters.Remove(commandParameter);
                    _cn.ComandoSQL.Parameters.Add(commandParameter);
                }

                var cError = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref cError);
                // A failed query throws instead of returning the ErrorComando, so callers see an
                // exception.
                if (!cError.Success)
                {
                    throw new InvalidOperationException("Não foi possível consultar as empresas.");
                }

                // The filtered count is converted through GetValue with 0L as its fallback.
                datatable.recordsFiltered = filteredCountParameter.Value.GetValue(0L);
                // A caller that supplies no total (0) gets the filtered count as the total.
                if (datatable.recordsTotal == 0)
                {
                    datatable.recordsTotal = datatable.recordsFiltered;
                }

                // A null or empty result yields an empty list.
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            NENo.Empresas obj = new NENo.Empresas();

                            obj.EmpresaID = int.Parse(dr["EmpresaID"].ToString());
                            obj.RazaoSocial = dr["RazaoSocial"].ToString();
                            obj.NomeFantasia = dr["NomeFantasia"].ToString();
                            obj.TipoEmpresa = dr["TipoEmpresa"].ToString();
                            obj.CNPJ = dr["CNPJ"].ToString();
                            obj.EmailContato = dr["EmailContato"].ToString();
                            obj.Telefone = dr["Telefone"].ToString();
                            obj.Celular = dr["Celular"].ToString();
                            // Cancelada and CadastroData are cast directly, so a DBNull in either
                            // column throws InvalidCastException. The nullable columns below use
                            // GetValue fallbacks instead.
                            obj.Cancelada = ((bool)dr["Cancelada"]);
                            obj.CanceladaData = dr["CanceladaData"].GetValue<DateTime?>(null);
                            obj.CanceladaSolicitante = dr["CanceladaSolicitante"].GetValue("");
                            obj.CanceladaUsuarioExecutor = dr["CanceladaUsuarioExecutor"].GetValue("");
                            obj.CadastroData = ((DateTime)dr["CadastroData"]);
                            obj.UF = dr["UF"].ToString();
                            obj.CodigoMunicipio = dr["CodigoMunicipio"].ToString();
                            // ContratoAssinado is decided by IsContratoSatisfeito from the company
                            // ID and the raw column value, not copied from the row.
                            obj.ContratoAssinado = IsContratoSatisfeito(obj.EmpresaID, dr["ContratoAssinado"]);

                            listObj.Add(obj);
                        }
                    }
                }

                return listObj;
            }
        }

        /// <summary>
        /// Lista as empresas do modelo 55 no modelo Datatable.
        /// </summary>
        public List<NENo.Empresas> SelectDataToDatatableModel55(DataTableAjaxPostModelBO datatable)
        {
            // Delegates to the shared invoice-company listing with model number 55.
            return SelectInvoiceCompanyList(datatable, 55);
        }

        /// <summary>
        /// Lista as empresas do modelo 62 no modelo Datatable.
        /// </summary>
        public List<NENo.Empresas> SelectDataToDatatableModel62(DataTableAjaxPostModelBO datatable)
        {
            // Same as the model 55 listing but passes model number 62.
            return SelectInvoiceCompanyList(datatable, 62);
        }
    }
}
