/*
 * Builds and runs one paged, filtered SQL query over NATOP records for a grid request, and maps
 * each returned row into a NATOP data object. The request's column search values become parts of
 * the WHERE clause, either as SQL parameters or as text built into the query. Its order entry
 * becomes ORDER BY with OFFSET/FETCH. The command runs on the shared `_cn` connection object.
 * Afterward the same request object receives the total and filtered counts, so the caller reads
 * the result list and the counts from two places.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.Text;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP
    {

        public List<AcessoDados.Cadastros.NATOP> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // A missing user gives null, while a query with no rows gives an empty list, so
            // callers must handle both.
            if (_userBO == null) return null;

            List<AcessoDados.Cadastros.NATOP> arrNatOP = new List<AcessoDados.Cadastros.NATOP>();

            var sbSql = new StringBuilder();

            var strAtivo = "";
            
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    strAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));

            // Keeps only boolean-like tokens, so a value such as "true, False,x" becomes "1,0" and
            // "x" is dropped; if nothing survives, no Ativo filter is added.
            if (!string.IsNullOrEmpty(strAtivo))
                strAtivo = string.Join(",", strAtivo.Split(',')
                    .Select(x => x.Trim().ToLower())
                    .Select(x => x == "true" ? "1" : x == "false" ? "0" : x)
                    .Where(x => x == "0" || x == "1"));
            
            strAtivo = string.IsNullOrEmpty(strAtivo) ? "" : " AND n.Ativo in (" + strAtivo + ")";

            // The date range comes from a single column: search.value holds the start date and
            // search.regex holds the end date.
            DateTime? dtInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        dtInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue(new DateTime?());

            DateTime? dtFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            dtFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue(new DateTime?());

            // The value "XX" for IPI_CST is a marker that switches the IPI filter below to rows
            // whose IPI_CST is null or empty.
            var strNGCST = "";
            if (datatable.columns.Find(x => x.data == "IPI_CST").search.value != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "IPI_CST").search.value))
                    strNGCST = datatable.columns.Find(x => x.data == "IPI_CST").search.value.GetValue("");
            

            // This shared FROM/WHERE text is used both by the optional total count and by the page
            // query, so both see the same filters. Dates are written as yyyy-MM-dd and compared
            // against the date part only, and both ends of the range are inclusive.
            var strSqlFiltro = $@"           FROM NATOP n WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = n.CadastroID
                                INNER JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = n.NaturezaID
                                WHERE n.EmpresaID = @EmpresaID 
                                {(dtInicio == null ? "" : @"AND CAST(n.DataCadastro AS DATE) >= '" + dtInicio.Value.ToString("yyyy-MM-dd") + "'")}
                                {(dtFim == null ? "" : @"AND CAST(n.DataCadastro AS DATE) <= '" + dtFim.Value.ToString("yyyy-MM-dd") + "'")}
                                {strAtivo}
                                AND (@Codigo IS NULL OR n.Codigo LIKE '%' + @Codigo + '%' )
								AND (@NaturezaOperacao IS NULL OR no.Codigo + ' - ' + no.Descricao LIKE '%' + @NaturezaOperacao + '%' )
                                AND (@ICMS_CST IS NULL OR n.ICMS_CST LIKE '%' + @ICMS_CST + '%' )
                                {(strNGCST == "XX" ? " AND (n.IPI_CST IS NULL OR n.IPI_CST = '')" : "AND(n.IPI_CST IS NULL OR n.IPI_CST LIKE '%' + @IPI_CST + '%')")}
                                AND (@PIS_CST IS NULL OR n.PIS_CST LIKE '%' + @PIS_CST + '%' )
                                AND (@COFINS_CST IS NULL OR n.COFINS_CST LIKE '%' + @COFINS_CST + '%' )
                                AND (@Search = '' 
                                    OR n.Codigo LIKE '%' + @Search + '%'
                                    OR n.ICMS_CST LIKE '%' + @Search + '%'
                                    OR n.IPI_CST LIKE '%' + @Search + '%'
                                    OR n.PIS_CST LIKE '%' + @Search + '%'
                                    OR n.COFINS_CST LIKE '%' + @Search + '%'
									OR no.Codigo LIKE '%' + @Search + '%'
									OR no.Descricao LIKE '%' + @Search + '%'
                                )
                                ";

            // A recordsTotal of zero means the request has no total yet, so it is counted in SQL;
            // otherwise the caller's value is written back as a literal and the extra count is
            // skipped.
            if (datatable.recordsTotal == 0)
            {
                sbSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSql.AppendLine(strSqlFiltro + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the number of
            // filtered rows across all pages, not just this page.
            sbSql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                COUNT_BIG(1) OVER() AS Resultados, 
                n.NATOPID, n.GUID, n.NaturezaID, no.Codigo as CFOP, no.Descricao, no.Codigo + ' - ' + no.Descricao as NaturezaOperacao,
                n.Codigo, n.ICMS_CST, n.IPI_CST, n.PIS_CST, n.COFINS_CST, n.Ativo, n.DataCadastro, uc.Nome as Cadastro 
                ");
            sbSql.AppendLine(strSqlFiltro);

            if (datatable.order.Count > 0)
            {
                // Only the first order entry is used; any further sort columns are ignored.
                var order = datatable.order?[0];
                var column = datatable.columns[order.column];

                var column_data = column.data;
                // GUID is sorted by the numeric key instead. Any other name that is not a plain
                // identifier is replaced by ordinal 1, which is the QuantidadeTotal column and so
                // leaves the order unspecified.
                if (column.data == "GUID")
                    column_data = "n.NATOPID";
                else if (!Regex.IsMatch(column_data ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                    column_data = "1";

                // Any direction other than "asc", in any case, sorts descending; an empty value,
                // for example, gives DESC.
                var order_dir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                sbSql.AppendLine($"ORDER BY {column_data} {order_dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no order requested, the query still needs an ORDER BY because OFFSET/FETCH
                // requires one.
                sbSql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sbSql.ToString();

            // @Start and @Length page the results; for example, a start of 20 and a length of 10
            // return rows 21 to 30 of the sorted set.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");

            // Each of these lookups expects the named column to exist in the request, and a null
            // search value is sent as an empty string. Empty LIKE patterns become '%%', which
            // matches any non-null value in that column.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@ICMS_CST", datatable.columns.Find(x => x.data == "ICMS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "ICMS_CST").search.value.Trim() ?? "");
            // When the "XX" marker is set, the SQL above does not reference @IPI_CST, so the value
            // bound here has no effect.
            _cn.ComandoSQL.Parameters.AddWithValue("@IPI_CST", datatable.columns.Find(x => x.data == "IPI_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "IPI_CST").search.value.Trim() ?? strNGCST);
            _cn.ComandoSQL.Parameters.AddWithValue("@PIS_CST", datatable.columns.Find(x => x.data == "PIS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "PIS_CST").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@COFINS_CST", datatable.columns.Find(x => x.data == "COFINS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "COFINS_CST").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NaturezaOperacao", datatable.columns.Find(x => x.data == "NaturezaOperacao").search.value == null ? "" : datatable.columns.Find(x => x.data == "NaturezaOperacao").search.value.Trim() ?? "");
            

            var objErrCmd = new ErrorComando();
            // ExecutaSelect reports failure through objErrCmd rather than by throwing, so the
            // Success flag is checked before any row is read.
            DataTable dt = _cn.ExecutaSelect(ref objErrCmd);

            if (objErrCmd.Success && dt != null && dt.Rows.Count > 0)
            {
                // The casts expect the database column types to match exactly: uniqueidentifier
                // for GUID, int for NaturezaID, bit for Ativo and a datetime type for
                // DataCadastro. A null in any of these columns would make the cast fail.
                foreach (DataRow row in dt.Rows)
                {
                    var objNATOP = new AcessoDados.Cadastros.NATOP();
                    objNATOP.NATOPID = long.Parse(row["NATOPID"].ToString());
                    objNATOP.GUID = (Guid)row["GUID"];
                    objNATOP.NaturezaID = (int)row["NaturezaID"];
                    objNATOP.Codigo = row["Codigo"].ToString();
                    objNATOP.ICMS_CST = row["ICMS_CST"].ToString();
                    objNATOP.IPI_CST = row["IPI_CST"].ToString();
                    objNATOP.PIS_CST = row["PIS_CST"].ToString();
                    objNATOP.COFINS_CST = row["COFINS_CST"].ToString();
                    objNATOP.Ativo = (bool)row["Ativo"];
                    objNATOP.DataCadastro = (DateTime)row["DataCadastro"];
                    objNATOP.Cadastro = (string)row["Cadastro"].ToString();
                    objNATOP.Cfop = (string)row["CFOP"].ToString();
                    objNATOP.CfopDescricao = (string)row["Descricao"].ToString();

                    arrNatOP.Add(objNATOP);
                }

                // Every row carries the same two counts, so they are read from the first row. When
                // no rows come back, both counts keep the values the request already had.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return arrNatOP;
        }
    }
}
