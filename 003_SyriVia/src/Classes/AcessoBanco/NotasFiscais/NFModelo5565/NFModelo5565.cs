using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using SyriVia.BusinessObject;
using Org.BouncyCastle.Bcpg;
using SyriVia.Services;
using PdfSharp;
using System.Dynamic;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
	public partial class NFModelo5565
	{
		/// <summary>
		/// Written to the Tabela field of the log entry that DeleteAllTables inserts.
		/// </summary>
		string strItem = "NFModelo5565";

		/// <summary>
		/// userBO may be omitted, but DeleteAllTables then does nothing and returns a failure with
		/// LinhasAfetadas = -1.
		/// </summary>
		public NFModelo5565(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		private bool HasExcluidoColumn()
		{
			// A stored answer, true or false, is returned without touching the database again.
			if (_hasExcluidoColumn.HasValue)
			{
				return _hasExcluidoColumn.Value;
			}

			try
			{
				// Uses its own Connection, so the command text and parameters on the shared _cn
				// are left as they are.
				Connection cn = new Connection();
				cn.ComandoSQL.CommandType = CommandType.Text;
				cn.ComandoSQL.CommandText = @"
                    SELECT TOP 1 1
                    FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                    WHERE TABLE_NAME = 'NFModelo5565'
                      AND COLUMN_NAME = 'Excluido'";

				ErrorComando erro = new ErrorComando();
				DataTable dt = cn.ExecutaSelect(ref erro);
				// A failed query (erro.Success false) or an empty result counts as "column
				// absent".
				_hasExcluidoColumn = erro.Success && dt != null && dt.Rows.Count > 0;
			}
			catch
			{
				// An exception counts as "present", so callers still add the Excluido filter and
				// deleted rows stay hidden.
				_hasExcluidoColumn = true;
			}

			return _hasExcluidoColumn.Value;
		}

		private string GetExcluidoFilter(string alias = null)
		{
			// With no Excluido column there are no deleted rows to hide, so the filter is empty
			// rather than naming a missing column.
			if (!HasExcluidoColumn())
			{
				return string.Empty;
			}

			// Example: alias "NF" gives "AND ISNULL(NF.Excluido, 0) = 0", so NULL counts as not
			// deleted.
			string column = string.IsNullOrWhiteSpace(alias) ? "Excluido" : alias + ".Excluido";

			return $"AND ISNULL({column}, 0) = 0";
		}

		private string GetExcluidoInlineFilter(string alias = null)
		{
			string filter = GetExcluidoFilter(alias);
			// Adds a leading space so the result can be appended straight after another clause. If
			// the filter is empty, nothing is appended.
			return string.IsNullOrEmpty(filter) ? string.Empty : $" {filter}";
		}

		private bool HasAvisoErroCancelamentoColumn()
		{
			if (_hasAvisoErroCancelamentoColumn.HasValue)
			{
				return _hasAvisoErroCancelamentoColumn.Value;
			}

			try
			{
				Connection cn = new Connection();
				cn.ComandoSQL.CommandType = CommandType.Text;
				cn.ComandoSQL.CommandText = @"
                    SELECT TOP 1 1
                    FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                    WHERE TABLE_NAME = 'NFModelo5565'
                      AND COLUMN_NAME = 'AvisoErroCancelamento'";

				ErrorComando erro = new ErrorComando();
				DataTable dt = cn.ExecutaSelect(ref erro);
				_hasAvisoErroCancelamentoColumn = erro.Success && dt != null && dt.Rows.Count > 0;
			}
			catch
			{
				// Unlike the Excluido and GUIDTorveDor probes, an exception here counts as
				// "absent".
				_hasAvisoErroCancelamentoColumn = false;
			}

			return _hasAvisoErroCancelamentoColumn.Value;
		}

		public List<InvoiceStatusSnapshotBO> SelectStatusSnapshot(IReadOnlyCollection<long> ids)
		{
			// Checks the ids before any SQL fragment is built or the query runs.
			InvoiceStatusSnapshotBO.ValidateIds(ids);

			// The fragments are built with alias "NF", so the snapshot query must alias the
			// invoice table as NF.
			return InvoiceStatusSnapshotQuery.Execute(
				_userBO,
				ids,
				true,
				GetFiltroEnvioParado("NF"),
				GetExcluidoFilter("NF"),
				HasAvisoErroCancelamentoColumn());
		}

		private static string GetFiltroEnvioParado(string alias)
		{
			// Needs a source aliased UltimoErro in the query. Together with GetFiltroErroEnvioReal
			// it splits the unsent rows that have an error: a last error matching the stop prefix
			// is "parado", and anything else, including a NULL error, is a real send error.
			return $"{alias}.Enviada = 0 AND {alias}.ComErro = 1 AND UltimoErro.Erro LIKE N'{ErroEnvioParadoPrefixSql}'";
		}

		private static string GetFiltroErroEnvioReal(string alias)
		{
			return $"{alias}.Enviada = 0 AND {alias}.ComErro = 1 AND (UltimoErro.Erro IS NULL OR UltimoErro.Erro NOT LIKE N'{ErroEnvioParadoPrefixSql}')";
		}

		private static string GetListStatusFilter(
			string status,
			string filtroEnvioParado,
			string filtroErroEnvioReal,
			string filtroErroCancelamento)
		{
			// The match is exact and case-sensitive. Null or any unknown status falls to default,
			// which means no status filter.
			switch (status)
			{
				case "cancelados":
					return "AND NF.Cancelado = 1";
				case "enviadas":
					// filtroErroCancelamento is wrapped in NOT ( ... ) and in parentheses
					// elsewhere, because it may contain OR and would otherwise bind wrongly with
					// the surrounding ANDs.
					return "AND NF.Enviada = 1 AND NF.Cancelado = 0 AND NF.Cancelar = 0 AND NF.ComErro = 0 AND NOT (" + filtroErroCancelamento + ")";
				case "naoenviadas":
					return "AND NF.Enviada = 0 AND NF.ComErro = 0";
				case "comerrocancelamento":
					return "AND " + filtroErroCancelamento;
				case "comerronoenvio":
					return "AND " + filtroErroEnvioReal;
				case "rejeitadas":
					// "rejeitadas" is the union of the three error states: stopped sends, real
					// send errors and cancellation errors.
					return $"AND ({filtroEnvioParado} OR {filtroErroEnvioReal} OR ({filtroErroCancelamento}))";
				case "paradas":
					return "AND " + filtroEnvioParado;
				case "aguardandocancelamento":
					return "AND NF.Cancelar = 1 AND NF.Cancelado = 0";
				default:
					return string.Empty;
			}
		}

		private string BuildListFilterWhereSql(
			string statusFilter,
			string cfopSearchSql,
			bool includeExactGuids)
		{
			// Only when includeExactGuids is true does the SQL reference @ExactGUIDs, so the
			// caller must add that parameter in that case only.
			string exactGuidWhereSql = includeExactGuids ?
				@"AND (@ExactGUIDs = '' OR NF.GUID IN (
                    SELECT TRY_CONVERT(UNIQUEIDENTIFIER, value)
                      FROM STRING_SPLIT(@ExactGUIDs, ',')
                     WHERE TRY_CONVERT(UNIQUEIDENTIFIER, value) IS NOT NULL
                ))" :
				string.Empty;

			// Each optional filter is written as "@p = '' OR ..." or "@p IS NULL OR ...", so one
			// statement serves every combination. The caller must supply all these parameters,
			// using '' or NULL for "no filter". The query must alias the invoice table as NF and
			// the recipient as Dest.
			return $@"WHERE NF.EmpresaID = @EmpresaID
              {GetExcluidoFilter("NF")}
              {statusFilter}
              {exactGuidWhereSql}
              AND (@AvisoErroCancelamentoIDs = '' OR NF.NotaFiscalID IN (
                    SELECT TRY_CONVERT(BIGINT, value)
                    FROM STRING_SPLIT(@AvisoErroCancelamentoIDs, ',')
                    WHERE TRY_CONVERT(BIGINT, value) IS NOT NULL
              ))
              AND (@NumeroInicial IS NULL OR NF.Numero >= @NumeroInicial)
              AND (@NumeroFinal IS NULL OR NF.Numero <= @NumeroFinal)
              AND (@EmissaoInicial IS NULL OR NF.DataEmissao >= @EmissaoInicial)
              AND (@EmissaoFinalExclusiva IS NULL OR NF.DataEmissao < @EmissaoFinalExclusiva)
              AND (@CadastroInicial IS NULL OR NF.DataCadastro >= @CadastroInicial)
              AND (@CadastroFinalExclusiva IS NULL OR NF.DataCadastro < @CadastroFinalExclusiva)
              AND (@RazaoSocial = '' OR Dest.Razao LIKE '%' + @RazaoSocial + '%')
              AND (@CNPJCPF = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(Dest.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF) + '%')
              AND (@Serie = '' OR CONVERT(VARCHAR(20), NF.Serie) LIKE '%' + @Serie + '%')
              AND (@Estado = '' OR Dest.UF = @Estado)
              AND (@Cidade = '' OR CONVERT(VARCHAR(20), Dest.Codigo_Mun) = @Cidade)
              AND (@TipoEmpresa = '' OR LEN(dbo.fn_NormalizaDocumentoAlfanumerico(Dest.CNPJCPF)) = CASE WHEN @TipoEmpresa = 'J' THEN 14 ELSE 11 END)
              AND (@Search = ''
                   OR Dest.Razao LIKE '%' + @Search + '%'
                   OR CONVERT(VARCHAR(30), NF.Numero) LIKE '%' + @Search + '%'
                   OR CONVERT(VARCHAR(10), NF.Modelo) LIKE '%' + @Search + '%'
                   OR NF.NaturezaOperacao LIKE '%' + @Search + '%'
                   {cfopSearchSql}
                   OR CONVERT(VARCHAR(20), NF.Serie) LIKE '%' + @Search + '%'
                   OR dbo.fn_NormalizaDocumentoAlfanumerico(Dest.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%')";
		}

		private static string GetStatusOrderExpression(string alias)
		{
			// A null or blank alias falls back to "nf". Other text is trimmed and used unchanged.
			// The envio columns always come from the fixed alias env, which the calling query must
			// join.
			string effectiveAlias = string.IsNullOrWhiteSpace(alias) ? "nf" : alias.Trim();
			string envioAlias = "env";

			// The WHEN branches are tried in order and the first match wins. Example: Enviada 0,
			// ComErro 0, EmProcessamento 1 with no cancel flags gives 'Transmitindo', and the same
			// row with EmProcessamento 0 gives 'Aguardando envio'. 'Envio parado' comes before
			// 'Erro no envio', so errors matching the stop prefix never reach the generic error
			// label.
			return $@"CASE
                        WHEN ISNULL({effectiveAlias}.EmProcessamento, 0) = 1
                             AND ISNULL({effectiveAlias}.Enviada, 0) = 0
                             AND ISNULL({effectiveAlias}.ComErro, 0) = 0
                             AND ISNULL({effectiveAlias}.Cancelar, 0) = 0
                             AND ISNULL({effectiveAlias}.Cancelado, 0) = 0
                            THEN 'Transmitindo'
                        WHEN ISNULL({effectiveAlias}.Enviada, 0) = 0
                             AND ISNULL({effectiveAlias}.ComErro, 0) = 0
                            THEN 'Aguardando envio'
                        WHEN {GetFiltroEnvioParado(effectiveAlias)} THEN 'Envio parado'
                        WHEN ISNULL({effectiveAlias}.Enviada, 0) = 0
                             AND ISNULL({effectiveAlias}.ComErro, 0) = 1
                            THEN 'Erro no envio'
                        WHEN ISNULL({effectiveAlias}.Cancelar, 0) = 1
                             AND ISNULL({effectiveAlias}.Cancelado, 0) = 0
                            THEN 'Aguardando cancelamento'
                        WHEN ISNULL({effectiveAlias}.Cancelado, 0) = 0
                             AND ISNULL({effectiveAlias}.Cancelar, 0) = 0
                             AND (
                                 NULLIF(LTRIM(RTRIM(ISNULL({effectiveAlias}.MotivoCancelamento, ''))), '') IS NOT NULL
                                 OR ISNULL({envioAlias}.CancelamentoStatus, 0) <> 0
                                 OR NULLIF(LTRIM(RTRIM(ISNULL({envioAlias}.CancelamentoMotivo, ''))), '') IS NOT NULL
                             )
                            THEN 'Erro cancelamento'
                        WHEN ISNULL({effectiveAlias}.Cancelado, 0) = 1 THEN 'Cancelada'
                        WHEN ISNULL({effectiveAlias}.Enviada, 0) = 1 THEN 'Enviada'
                        ELSE 'Aguardando envio'
                    END";
		}

		private static string GetSafeOrderColumnExpression(string orderColumnName, string alias = "nf")
		{
			string effectiveAlias = string.IsNullOrWhiteSpace(alias) ? "nf" : alias.Trim();

			// Works as a whitelist: caller text only selects a branch and is never put into the
			// SQL. A null, blank or unknown name sorts by NotaFiscalID.
			switch ((orderColumnName ?? string.Empty).Trim())
			{
				case "GUID":
				// "GUID" sorts by NotaFiscalID, not by the GUID column.
				case "NotaFiscalID":
					return effectiveAlias + ".NotaFiscalID";
				case "Numero":
				case "NumeroNF":
					return effectiveAlias + ".Numero";
				case "Serie":
					return effectiveAlias + ".Serie";
				case "Modelo":
					return effectiveAlias + ".Modelo";
				case "NaturezaOperacao":
					return effectiveAlias + ".NaturezaOperacao";
				case "Razao":
				case "RazaoSocial":
					// Always uses alias nf_d, whatever alias was passed.
					return "nf_d.Razao";
				case "CNPJCPF":
					return "nf_d.CNPJCPF";
				case "DataEmissao":
				case "DataEmissaoStr":
					return effectiveAlias + ".DataEmissao";
				case "TotalProdutos":
					// Unqualified names here and for ValorTotal and Cadastro must exist as
					// computed columns in the calling query.
					return "TotalProdutos";
				case "TotalNF":
				case "ValorTotal":
					return "ValorTotal";
				case "DataCadastro":
				case "GeradoEm":
					return effectiveAlias + ".DataCadastro";
				case "Cadastro":
				case "GeradoPor":
					return "Cadastro";
				case "Status":
					return GetStatusOrderExpression(effectiveAlias);
				default:
					return effectiveAlias + ".NotaFiscalID";
			}
		}

		private static string GetSafeOrderDirection(string direction)
		{
			// Only "ASC", in any letter case, gives ascending order. Null, empty or any other
			// value gives DESC.
			return string.Equals(direction, "ASC", StringComparison.OrdinalIgnoreCase)
				? "ASC"
				: "DESC";
		}

		private static string GetSafeListOrderColumn(string column)
		{
			// Same whitelist idea for the outer query aliased F. Unlike
			// GetSafeOrderColumnExpression, it accepts CFOP and maps Status to the precomputed
			// F.StatusOrdenacao.
			switch ((column ?? string.Empty).Trim())
			{
				case "Numero":
				case "NumeroNF":
					return "F.Numero";
				case "Serie":
					return "F.Serie";
				case "Modelo":
					return "F.Modelo";
				case "NaturezaOperacao":
					return "F.NaturezaOperacao";
				case "CFOP":
					return "F.CFOP";
				case "Razao":
				case "RazaoSocial":
					return "F.Razao";
				case "CNPJCPF":
					return "F.CNPJCPF";
				case "DataEmissao":
				case "DataEmissaoStr":
					return "F.DataEmissao";
				case "TotalProdutos":
					return "F.TotalProdutos";
				case "TotalNF":
				case "ValorTotal":
					return "F.ValorTotal";
				case "GeradoEm":
				case "DataCadastro":
					return "F.DataCadastro";
				case "Cadastro":
				case "GeradoPor":
					return "F.Cadastro";
				case "Status":
					return "F.StatusOrdenacao";
				default:
					return "F.NotaFiscalID";
			}
		}

		/// <summary>
		/// Same check for GUIDTorveDor. A thrown exception counts as "present", so the column is
		/// then selected directly.
		/// </summary>
		private bool HasGuidTorveDorColumn()
		{
			// A stored answer is returned without querying again.
			if (_hasGuidTorveDorColumn.HasValue)
			{
				return _hasGuidTorveDorColumn.Value;
			}

			try
			{
				Connection cn = new Connection();
				cn.ComandoSQL.CommandType = CommandType.Text;
				cn.ComandoSQL.CommandText = @"
                    SELECT TOP 1 1
                    FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                    WHERE TABLE_NAME = 'NFModelo5565'
                      AND COLUMN_NAME = 'GUIDTorveDor'";

				ErrorComando erro = new ErrorComando();
				DataTable dt = cn.ExecutaSelect(ref erro);
				// A failed query or an empty result counts as "absent".
				_hasGuidTorveDorColumn = erro.Success && dt != null && dt.Rows.Count > 0;
			}
			catch
			{
				_hasGuidTorveDorColumn = true;
			}

			return _hasGuidTorveDorColumn.Value;
		}

		private string GetGuidTorveDorSelect(string alias = null)
		{
			string prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias + ".";
			// When the column is missing, an empty string is returned under the same name, so
			// readers of the result can always expect a GUIDTorveDor column.
			return HasGuidTorveDorColumn() ?
				prefix + "GUIDTorveDor AS GUIDTorveDor" :
				"CAST('' AS VARCHAR(50)) AS GUIDTorveDor";
		}

		private bool HasNatopIdColumn()
		{
			if (_hasNatopIdColumn.HasValue)
			{
				return _hasNatopIdColumn.Value;
			}

			try
			{
				Connection cn = new Connection();
				cn.ComandoSQL.CommandType = CommandType.Text;
				cn.ComandoSQL.CommandText = @"
                    SELECT TOP 1 1
                    FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                    WHERE TABLE_NAME = 'NFModelo5565'
                      AND COLUMN_NAME = 'NatopID'";

				ErrorComando erro = new ErrorComando();
				DataTable dt = cn.ExecutaSelect(ref erro);
				_hasNatopIdColumn = erro.Success && dt != null && dt.Rows.Count > 0;
			}
			catch
			{
				// An exception counts as "absent", so no fragment names nf.NatopID.
				_hasNatopIdColumn = false;
			}

			return _hasNatopIdColumn.Value;
		}

		private static string GetNatopJoinSql(bool hasNatopIdColumn)
		{
			// Defines aliases nat and no. GetCfopSelectSql and GetCfopSearchSql reference no only
			// when given true, so all three must get the same flag.
			return hasNatopIdColumn ? @"
								LEFT JOIN NATOP nat WITH (NOLOCK) ON nat.NATOPID = nf.NatopID AND nat.EmpresaID = nf.EmpresaID
								LEFT JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = nat.NaturezaID" : string.Empty;
		}

		private static string GetNatopIdSelectSql(bool hasNatopIdColumn)
		{
			// A stored NatopID of 0 is treated as unset through NULLIF. The legacy inferred value
			// is used next, then 0. This needs the natopLegado alias from GetLegacyNatopApplySql
			// in the same query.
			return hasNatopIdColumn ? "COALESCE(NULLIF(nf.NatopID, 0), natopLegado.NatopID, 0) AS NatopID" : "COALESCE(natopLegado.NatopID, 0) AS NatopID";
		}

		internal static string GetImportacaoTotalSelectSql(bool hasNatopIdColumn)
		{
			// Removes the alias so the resolved-ID expression can be reused inside a WHERE clause.
			string natopIdSql = GetNatopIdSelectSql(hasNatopIdColumn).Replace(" AS NatopID", "");
			string exists = @"SELECT 1 FROM NATOP natTotal
                INNER JOIN NaturezaOperecao naturezaTotal ON naturezaTotal.NaturezaID = natTotal.NaturezaID
                WHERE natTotal.EmpresaID = nf.EmpresaID AND natTotal.NATOPID = " + natopIdSql;
			// Gives 1 when the resolved NATOP of the company has Importacao = 1. It also gives 1
			// when no NATOP matches the resolved ID and the note has import declaration rows.
			// Example: a NATOP that matches but has Importacao = 0 gives 0, even if declarations
			// exist.
			return "CAST(CASE WHEN EXISTS (" + exists + @" AND naturezaTotal.Importacao = 1)
                OR (NOT EXISTS (" + exists + @") AND EXISTS (
                    SELECT 1 FROM NFModelo5565_itens_Declaracao_Importacao diTotal
                    WHERE diTotal.NotaFiscalID = nf.NotaFiscalID))
                THEN 1 ELSE 0 END AS bit) AS PreservarTotalNFImportacao";
		}

		private static string GetLegacyNatopApplySql(bool hasNatopIdColumn)
		{
			// Infers a NATOP only when exactly one candidate qualifies. In that case COUNT(*) = 1
			// and MIN returns its ID. With zero or several candidates the result is NULL. When the
			// NatopID column exists, inference runs only for notes whose NatopID is NULL or 0.
			return $@"
OUTER APPLY (
    SELECT CASE WHEN COUNT(*) = 1 THEN MIN(nat.NATOPID) END AS NatopID
    FROM NATOP nat
    INNER JOIN NaturezaOperecao natureza ON natureza.NaturezaID = nat.NaturezaID
    WHERE nat.EmpresaID = nf.EmpresaID
      {(hasNatopIdColumn ? "AND ISNULL(nf.NatopID, 0) = 0" : string.Empty)}
      AND (
          LTRIM(RTRIM(nf.NaturezaOperacao)) = LEFT(LTRIM(RTRIM(natureza.Descricao)), 60)
          OR LTRIM(RTRIM(nf.NaturezaOperacao)) = LEFT(natureza.Codigo + ' - ' + natureza.Descricao, 60)
          OR LTRIM(RTRIM(nf.NaturezaOperacao)) = natureza.Codigo
      )
      AND EXISTS (SELECT 1 FROM NFModelo5565_Itens item WHERE item.NotaFiscalID = nf.NotaFiscalID)
      AND NOT EXISTS (
          SELECT 1
          FROM NFModelo5565_Itens item
          LEFT JOIN NFModelo5565_Itens_ICMS icms ON icms.NFItenID = item.NFItenID AND icms.NotaFiscalID = item.NotaFiscalID
          LEFT JOIN NFModelo5565_itens_IPI ipi ON ipi.NFItenID = item.NFItenID AND ipi.NotaFiscalID = item.NotaFiscalID
          LEFT JOIN NFModelo5565_itens_PIS pis ON pis.NFItenID = item.NFItenID AND pis.NotaFiscalID = item.NotaFiscalID
          LEFT JOIN NFModelo5565_itens_COFINS cofins ON cofins.NFItenID = item.NFItenID AND cofins.NotaFiscalID = item.NotaFiscalID
          WHERE item.NotaFiscalID = nf.NotaFiscalID
            AND (
                icms.NFItenID IS NULL OR TRY_CONVERT(int, nat.ICMS_CST) IS NULL OR TRY_CONVERT(int, nat.ICMS_CST) <> icms.CST
                OR pis.NFItenID IS NULL OR TRY_CONVERT(int, nat.PIS_CST) IS NULL OR TRY_CONVERT(int, nat.PIS_CST) <> pis.CST
                OR cofins.NFItenID IS NULL OR TRY_CONVERT(int, nat.COFINS_CST) IS NULL OR TRY_CONVERT(int, nat.COFINS_CST) <> cofins.CST
                OR ISNULL(nat.IPI_Sujeito, 0) <> CASE WHEN ipi.NFItenID IS NULL THEN 0 ELSE 1 END
                OR (nat.IPI_Sujeito = 1 AND (TRY_CONVERT(int, nat.IPI_CST) IS NULL OR TRY_CONVERT(int, nat.IPI_CST) <> ipi.CST))
                OR (NULLIF(LTRIM(RTRIM(item.CFOP)), '') IS NOT NULL
                    AND REPLACE(item.CFOP, '.', '') <> REPLACE(natureza.Codigo, '.', ''))
            )
      )
) natopLegado";
		}

		private static string GetCfopSelectSql(bool hasNatopIdColumn)
		{
			// Prefers the code of the linked nature. If it is empty or absent, uses the note's
			// NaturezaOperacao, and an empty value becomes NULL.
			return hasNatopIdColumn ? "COALESCE(NULLIF(no.Codigo, ''), NULLIF(nf.NaturezaOperacao, ''))" : "NULLIF(nf.NaturezaOperacao, '')";
		}

		private static string GetCfopSearchSql(bool hasNatopIdColumn)
		{
			// Starts with OR because BuildListFilterWhereSql puts it inside the @Search OR chain.
			// When there is no NatopID column, it adds nothing.
			return hasNatopIdColumn ? "OR no.Codigo LIKE '%' + @Search + '%'" : string.Empty;
		}

		private static decimal GetDecimalOrDefault(DataRow row, string columnName, decimal defaultValue = 0m)
		{
			// A null row, a blank name or a column missing from the table gives defaultValue
			// rather than an exception.
			if (row == null || string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
			{
				return defaultValue;
			}

			object value = row[columnName];
			// DBNull and blank text also give defaultValue. Any other value goes through
			// Convert.ToDecimal, which throws on non-numeric text.
			return value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString())
				? defaultValue
				: Convert.ToDecimal(value);
		}

		public ErrorComando DeleteAllTables(
			Guid GUID,
			string motivoExclusao = null,
			bool consultaFiscalConfirmada = false,
			long? empresaId = null,
			long? ultimaTentativaIdValidada = null,
			long? ultimoEnvioIdValidado = null)
		{
			var error = new ErrorComando();

			// Without a user nothing is queried, deleted or logged.
			if (_userBO != null)
			{
				// Clears leftover parameters on the shared _cn before the lookup by GUID.
				_cn.ComandoSQL.Parameters.Clear();
				var select = SelectToLogByGUID(GUID);
				// A note from another company gets the same "not found" answer as a missing note.
				if (select == null
					|| (empresaId.HasValue && select.EmpresaID != empresaId.Value))
				{
					return new ErrorComando
					{
						LinhasAfetadas = 0,
						Success = false,
						Mensagem = "Nota fiscal nao encontrada."
					};
				}

				// Only logical deletion exists here. If the Excluido column is missing, the call
				// fails without running SQL.
				if (!HasExcluidoColumn())
				{
					return new ErrorComando
					{
						LinhasAfetadas = 0,
						Success = false,
						Mensagem = "A base atual nao suporta exclusao logica para NF Modelo 55."
					};
				}

				// The log text is built before the delete, from the number read in the lookup.
				string logDelete = getLogDelete(select.Numero.ToString());
				if (!string.IsNullOrWhiteSpace(motivoExclusao))
				{
					logDelete += Environment.NewLine + "Motivo da exclusão: " + motivoExclusao.Trim();
				}

				// XACT_ABORT together with TRY/CATCH rolls back the whole transaction on any error
				// and rethrows it. UPDLOCK with HOLDLOCK keeps the checked rows locked until
				// commit. Errors 51000 to 51006 report each refused case. If the note has send
				// attempts or envio rows, the caller must confirm a fiscal query and pass back the
				// highest attempt and envio IDs it saw. Example: it validated attempt 7, and
				// attempt 8 appeared since, so 51006 is raised. A NULL validated ID is compared as
				// -1, so it never matches a current value.
				string strComando = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDValidada BIGINT;

    SELECT @NotaFiscalIDValidada = nf.NotaFiscalID
      FROM NFModelo5565 nf WITH (UPDLOCK, HOLDLOCK)
     WHERE nf.NotaFiscalID = @NotaFiscalID
       AND nf.GUID = @GUID
       AND (@EmpresaID IS NULL OR nf.EmpresaID = @EmpresaID)
       AND ISNULL(nf.Excluido, 0) = 0;

    IF @NotaFiscalIDValidada IS NULL
    BEGIN
        THROW 51000, N'Nota fiscal não encontrada ou já excluída.', 1;
    END;

    IF EXISTS (
        SELECT 1
          FROM NFModelo5565 nf
         WHERE nf.NotaFiscalID = @NotaFiscalIDValidada
           AND (
                ISNULL(nf.Enviada, 0) = 1
                OR ISNULL(nf.Cancelar, 0) = 1
                OR ISNULL(nf.Cancelado, 0) = 1
                OR ISNULL(nf.EmTransmissao, 0) = 1
                OR ISNULL(nf.EmProcessamento, 0) = 1
           )
    )
    BEGIN
        THROW 51001, N'A nota está enviada, cancelada, em cancelamento, transmissão ou processamento.', 1;
    END;

    -- NFModelo5565_TentativaEnvio is optional, as in GetDeleteChildrenSql: read only under IF OBJECT_ID.
    DECLARE @UltimaTentativaID BIGINT = 0;
    IF OBJECT_ID('NFModelo5565_TentativaEnvio') IS NOT NULL
        SELECT @UltimaTentativaID = ISNULL(MAX(tentativa.ID), 0)
          FROM NFModelo5565_TentativaEnvio tentativa WITH (UPDLOCK, HOLDLOCK)
         WHERE tentativa.NotaFiscalID = @NotaFiscalIDValidada;

    IF OBJECT_ID('NFModelo5565_TentativaEnvio') IS NOT NULL
    IF EXISTS (
        SELECT 1
          FROM NFModelo5565_TentativaEnvio tentativa WITH (UPDLOCK, HOLDLOCK)
         WHERE tentativa.NotaFiscalID = @NotaFiscalIDValidada
           AND ISNULL(tentativa.Ativa, 0) = 1
    )
    BEGIN
        THROW 51002, N'A nota possui uma tentativa de envio ativa.', 1;
    END;

    IF EXISTS (
        SELECT 1
          FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
         WHERE envio.NotaFiscalID = @NotaFiscalIDValidada
           AND (
                UPPER(LTRIM(RTRIM(ISNULL(envio.Aprovada, 'N')))) = 'S'
                OR ISNULL(envio.StatusProtocolo, 0) IN (100, 101, 110, 150, 301, 302)
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.NumeroProtocolo, ''))), '') IS NOT NULL
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.ProtocoloAprovacao, ''))), '') IS NOT NULL
                OR UPPER(LTRIM(RTRIM(ISNULL(envio.Cancelada, 'N')))) = 'S'
                OR ISNULL(envio.CancelamentoStatus, 0) <> 0
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.CancelamentoProtocolo, ''))), '') IS NOT NULL
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.ProtocoloCancelamento, ''))), '') IS NOT NULL
           )
    )
    BEGIN
        THROW 51003, N'A nota possui autorização, protocolo ou cancelamento fiscal registrado.', 1;
    END;

    IF @ConsultaFiscalConfirmada = 0
       AND (
            @UltimaTentativaID > 0
            OR EXISTS (
                SELECT 1
                  FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                 WHERE envio.NotaFiscalID = @NotaFiscalIDValidada
            )
       )
    BEGIN
        THROW 51004, N'A nota possui histórico fiscal e exige consulta conclusiva antes da exclusão.', 1;
    END;

    IF @ConsultaFiscalConfirmada = 1
       AND (
            @UltimaTentativaID <> ISNULL(@UltimaTentativaIDValidada, -1)
            OR ISNULL((
                SELECT MAX(envio.ID)
                  FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                 WHERE envio.NotaFiscalID = @NotaFiscalIDValidada
            ), 0) <> ISNULL(@UltimoEnvioIDValidado, -1)
       )
    BEGIN
        THROW 51006, N'O histórico de envio mudou depois da consulta fiscal. Atualize a listagem e tente novamente.', 1;
    END;

    UPDATE NFModelo5565
       SET Excluido = 1,
           DataInicioParadaUtc = NULL
     WHERE NotaFiscalID = @NotaFiscalIDValidada
       AND ISNULL(Excluido, 0) = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51005, N'A nota mudou de estado e não foi excluída.', 1;
    END;

    COMMIT TRAN;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
        ROLLBACK TRAN;
    THROW;
END CATCH;";

				// Cleared again so the command carries only the six parameters below, whatever the
				// lookup left on _cn.
				_cn.ComandoSQL.Parameters.Clear();
				_cn.ComandoSQL.CommandText = strComando;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", select.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConsultaFiscalConfirmada", consultaFiscalConfirmada));
				// A NULL @EmpresaID makes the SQL skip the company check.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)empresaId ?? DBNull.Value));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UltimaTentativaIDValidada", (object)ultimaTentativaIdValidada ?? DBNull.Value));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UltimoEnvioIDValidado", (object)ultimoEnvioIdValidado ?? DBNull.Value));

				error = _cn.ExecutaComando(false);

				// The log is written only when rows were affected. Any failure while logging is
				// swallowed, so the delete result is returned unchanged.
				if (error.LinhasAfetadas > 0)
				{
					try
					{
						Logs log = new Logs();

						var objLog = new SyriVia.Classes.AcessoDados.Logs()
						{
							EmpresaID = _userBO.EmpresaID.Value,
							CadastroID = _userBO.UserID.Value,
							IDTabela = select.NotaFiscalID,
							Tabela = strItem,
							Tela = "Nota Fiscal / Notas Fiscais",
							Log = logDelete,
							IP = _userBO.IP
						};

						log.Insert(objLog);
					}
					catch
					{
					}
				}
			}
			else
				error = new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };

			return error;
		}
	}
}
