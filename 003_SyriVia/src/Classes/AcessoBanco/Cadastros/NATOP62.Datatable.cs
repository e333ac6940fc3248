/*
 * Builds one paged, filtered and sorted SQL query over the current company's NATOP62 rows for a
 * DataTables-style request, runs it and maps each returned row to a NATOP62 object. Filters come
 * from the column searches (Ativo list, DataCadastro range, text columns) and the global search
 * box. The total count is computed in SQL only when the request arrives with recordsTotal 0;
 * otherwise the passed value is echoed back. After a non-empty result, recordsTotal and
 * recordsFiltered are written back onto the same request object so the caller can return it to the
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia;
using SyriVia.BusinessObject;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP62
    {
        /// <summary>
        /// Returns null when no user is set, and an empty list when the query fails or matches
        /// nothing; callers can tell these two cases apart.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.NATOP62> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            var ret = new List<SyriVia.Classes.AcessoDados.Cadastros.NATOP62>();
            StringBuilder sql = new StringBuilder();

            String varias = "";
            // The Ativo filter keeps only the comma-separated tokens that parse as int, trimmed.
            // For example, "1, x,0" becomes "1,0", which yields " AND n.Ativo in (1,0)". Only
            // these numeric tokens are spliced into the SQL text.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    varias = String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            }
            // If no valid token is left, no Ativo condition is added.
            varias = string.IsNullOrEmpty(varias) ? "" : " AND n.Ativo in (" + varias + ")";

            // The range start is read from the DataCadastro column's search.value.
            DateTime? DataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        DataInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue((DateTime?)null);
            }
            // The range end travels in the same column's search.regex field. A regex of "false",
            // in any letter case, means there is no end date.
            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue((DateTime?)null);
            }

            // Builds the displayed nature text. SVA rows get a fixed label. Other rows get Codigo
            // and Descricao joined by " - ", with the dash only when both are non-empty. For
            // example, Codigo "5102" with Descricao "Venda" gives "5102 - Venda", and Codigo
            // "5102" with no Descricao gives "5102". The same expression is used in the SELECT,
            // the column filter and the global search, so filtering matches what the grid shows.
            string descricaoExp = "CASE WHEN n.NFComSVA = 1 THEN 'NATOP SVA' ELSE LTRIM(RTRIM(ISNULL(no.Codigo, '') + CASE WHEN ISNULL(no.Codigo, '') <> '' AND ISNULL(no.Descricao, '') <> '' THEN ' - ' ELSE '' END + ISNULL(no.Descricao, ''))) END";
            string fromBase;
            ErrorComando erroSql;
            DataTable data;

            // Both the count and the page query share this FROM/WHERE, so they apply identical
            // filters. Dates are compared on their date part only and are inclusive at both ends.
            // The LEFT JOINs keep rows that have no matching user or nature.
            fromBase = $@"       FROM NATOP62 n WITH (NOLOCK) 
                                LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = n.CadastroID
                                LEFT JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = n.NaturezaID
                                WHERE n.EmpresaID = @EmpresaID 
                                {(DataInicio != null ? "AND CAST(n.DataCadastro AS DATE) >= '" + DataInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataFim != null ? "AND CAST(n.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {varias}
                                AND (@Codigo IS NULL OR @Codigo = '' OR n.Codigo LIKE '%' + @Codigo + '%' )
				                AND (@NaturezaOperacao IS NULL OR @NaturezaOperacao = '' OR {descricaoExp} LIKE '%' + @NaturezaOperacao + '%' )
                                AND (@ICMS_CST IS NULL OR @ICMS_CST = '' OR n.ICMS_CST LIKE '%' + @ICMS_CST + '%' )
                                AND (@PIS_CST IS NULL OR @PIS_CST = '' OR n.PIS_CST LIKE '%' + @PIS_CST + '%' )
                                AND (@COFINS_CST IS NULL OR @COFINS_CST = '' OR n.COFINS_CST LIKE '%' + @COFINS_CST + '%' )
                                AND (@Search = '' 
                                    OR n.Codigo LIKE '%' + @Search + '%'
                                    OR n.ICMS_CST LIKE '%' + @Search + '%'
                                    OR n.PIS_CST LIKE '%' + @Search + '%'
                                    OR n.COFINS_CST LIKE '%' + @Search + '%'
				                    OR {descricaoExp} LIKE '%' + @Search + '%'
                                )
                                ";
            // The count query runs only on a request that carries recordsTotal 0. Later requests
            // reuse their recordsTotal as a literal, so filter changes are not reflected in that
            // value.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(fromBase + "); ");
            }
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the
            // filtered row count rather than the page size.
            sql.AppendLine(@$"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                n.NATOP62ID, n.GUID, n.NaturezaID, n.NFComSVA, no.Codigo as CFOP, no.Descricao,
                {descricaoExp} as NaturezaOperacao,
                n.Codigo, n.ICMS_CST, n.PIS_CST, n.COFINS_CST, n.ICMS_Calc_INTerestadual, n.ICMS_Calc_INTerestadualPossui, n.Ativo, n.DataCadastro, ISNULL(uc.Nome, '') as Cadastro
                ");
            sql.AppendLine(fromBase);

            // Only the first order entry is used. order.column indexes the columns list by
            // position, so it must be within range.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column columnOrder = datatable.columns[order.column];
                string dataColumnOrder = columnOrder.data;
                // The sort column is spliced into the SQL, so only letters, digits and underscores
                // pass through; anything else sorts by the numeric id. GUID sorts by the
                // numeric id instead.
                if (columnOrder.data == "GUID") dataColumnOrder = "n.NATOP62ID";
                else if (string.IsNullOrEmpty(dataColumnOrder) || !dataColumnOrder.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) dataColumnOrder = "n.NATOP62ID";
                // Any direction other than "DESC", in any letter case, sorts ascending.
                string dirOrder = order.dir != null && order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {dataColumnOrder} {dirOrder} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without a requested order, the newest by id come first. OFFSET/FETCH
                // requires an ORDER BY.
                sql.AppendLine($"ORDER BY n.NATOP62ID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed and becomes "" when it is absent. "" matches every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
            // These column filters are always sent as strings, never DBNull, so the "IS NULL"
            // branches in the SQL do not fire; the WHERE treats "" as no filter, so rows whose
            // column is NULL are kept. Each named column must be present in the request.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@ICMS_CST", datatable.columns.Find(x => x.data == "ICMS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "ICMS_CST").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@PIS_CST", datatable.columns.Find(x => x.data == "PIS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "PIS_CST").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@COFINS_CST", datatable.columns.Find(x => x.data == "COFINS_CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "COFINS_CST").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NaturezaOperacao", datatable.columns.Find(x => x.data == "NaturezaOperacao").search.value == null ? "" : datatable.columns.Find(x => x.data == "NaturezaOperacao").search.value.Trim() ?? "");
            erroSql = new ErrorComando();
            data = _cn.ExecutaSelect(ref erroSql);
            // On an error or an empty result, the request's recordsTotal and recordsFiltered are
            // left as they were.
            if (erroSql.Success && data != null && data.Rows.Count > 0)
            {
                foreach (DataRow row in data.Rows)
                {
                    var q = new SyriVia.Classes.AcessoDados.Cadastros.NATOP62();
                    // Columns read with a direct cast or unboxing must hold a non-null value of
                    // that type. Only NaturezaID and NFComSVA go through the helper converters.
                    q.NATOP62ID = Int64.Parse(row["NATOP62ID"].ToString());
                    q.GUID = (Guid?)row["GUID"];
                    q.NaturezaID = GetNullableInt(row["NaturezaID"]);
                    q.NFComSVA = GetBool(row["NFComSVA"]);
                    q.Codigo = row["Codigo"].ToString();
                    q.ICMS_CST = row["ICMS_CST"].ToString();
                    q.PIS_CST = row["PIS_CST"].ToString();
                    q.COFINS_CST = row["COFINS_CST"].ToString();
                    q.ICMS_Calc_INTerestadual = (bool)row["ICMS_Calc_INTerestadual"];
                    q.ICMS_Calc_INTerestadualPossui = (bool)row["ICMS_Calc_INTerestadualPossui"];
                    q.Ativo = (bool)row["Ativo"];
                    q.Cadastro = row["Cadastro"].ToString();
                    q.DataCadastro = (DateTime)row["DataCadastro"];
                    q.NaturezaOperacao = row["NaturezaOperacao"].ToString();
                    ret.Add(q);
                }
                // Every row carries the same QuantidadeTotal and Resultados values, so the first
                // row is enough.
                datatable.recordsTotal = data.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = data.Rows[0]["Resultados"].GetValue(0L);
            }
            return ret;
        }
    }
}
