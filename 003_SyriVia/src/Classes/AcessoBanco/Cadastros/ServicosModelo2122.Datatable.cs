/*
 * Builds and runs one paged SQL Server query for a DataTables-style grid of ServicosModelo2122
 * rows belonging to the current user's company, then maps the rows into objects. Column filters,
 * the global search box, sorting and paging all come from the posted DataTableAjaxPostModelBO.
 * Some filters are written into the SQL text and others are bound as command parameters. After the
 * query runs, the same request object is updated with the total and filtered counts, so the caller
 * can send it back to the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo2122
    {
        /// <summary>
        /// Returns null when no user is set and an empty list when the query fails or matches
        /// nothing. In both of those cases recordsTotal and recordsFiltered keep their incoming
        /// values.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (this._userBO == null)
                return null;

            var items = new List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122>();
            var cmdText = new StringBuilder();

            // The Ativo column filter becomes an IN list of integers only. For example, " 1, x ,0"
            // is split and trimmed, "x" fails int.TryParse and is dropped, and the result is
            // "1,0".
            string Ativo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    Ativo = String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
                        .Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // When no numeric values survive, no Ativo condition is added at all, so every Ativo
            // value matches.
            Ativo = (String.IsNullOrEmpty(Ativo) ? "" : " AND s.Ativo in (" + Ativo + ")");

            // The start of the registration-date range is read from the DataCadastro column's
            // search value.
            DateTime? DataI = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        DataI = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            // The end of the range travels in the same column's search.regex field, and the
            // literal "false" there is treated as no end date.
            DateTime? DataF = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataF = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }

            // FROM/WHERE text is shared by the optional count query and the page query, so both
            // see the same filters. Each date bound is compared against the date part of
            // DataCadastro only, as a yyyy-MM-dd literal, so both ends of the range are inclusive
            // for whole days.
            string queryWhere = $@"
                                FROM ServicosModelo2122 s WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                WHERE s.EmpresaID = @EmpresaID 
                                {(DataI != null ? $"AND CAST(s.DataCadastro AS DATE) >= '{DataI.Value.ToString("yyyy-MM-dd")}'" : "")}
                                {(DataF != null ? $"AND CAST(s.DataCadastro AS DATE) <= '{DataF.Value.ToString("yyyy-MM-dd")}'" : "")}
                                {Ativo}
                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR s.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Unidade IS NULL OR s.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@Modelo IS NULL OR s.Modelo LIKE '%' + @Modelo + '%' )
                                AND (@TipoAssinante IS NULL OR s.TipoAssinante LIKE '%' + @TipoAssinante + '%' )
                                AND (@TipoUtilizacao IS NULL OR s.TipoUtilizacao LIKE '%' + @TipoUtilizacao + '%' )
                                AND (@Search = '' 
                                    OR s.Descricao LIKE '%' + @Search + '%' 
                                    OR s.Codigo LIKE '%' + @Search + '%' 
                                    OR s.Unidade LIKE '%' + @Search + '%' 
                                    OR s.ValorSugerido LIKE '%' + @Search + '%' 
                                    OR s.Modelo LIKE '%' + @Search + '%' 
                                    OR s.AliquotaICMS LIKE '%' + @Search + '%'
                                )
                                ";

            // A recordsTotal of 0 means the total is not yet known, so a separate COUNT_BIG over
            // the filtered set is stored in @QuantidadeTotal. On later requests the known total is
            // echoed back as a literal number and that extra count is skipped.
            if (datatable.recordsTotal == 0)
            {
                cmdText.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                cmdText.AppendLine($@"{queryWhere}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the full filtered count as Resultados, not just the size of the page.
            cmdText.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                s.ServicoID,
                s.GUID,
                s.TipoAssinante,
                s.TipoUtilizacao,
                s.Unidade,
                s.Codigo,
                s.Descricao,
                s.ValorSugerido,
                s.AliquotaICMS,
                s.Modelo,
                s.Ativo,
                s.DataCadastro,
                uc.Nome AS Cadastro 
                ");
            cmdText.AppendLine(queryWhere);

            // Only the first sort entry is used. The column is chosen by its index in the
            // request's columns list.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var columnOrder = datatable.columns[order.column];
                string orderColumn = columnOrder.data;
                // The grid's GUID column is sorted by s.ServicoID instead.
                if (columnOrder.data == "GUID") { orderColumn = "s.ServicoID"; }
                // A name with characters outside letters, digits, underscore and dot falls back to
                // ordinal 1, the first selected column. For example, "Descricao" with dir "asc"
                // yields "ORDER BY Descricao ASC"; any dir other than "asc" gives DESC.
                if (orderColumn == null || !Regex.IsMatch(orderColumn, @"^[A-Za-z0-9_\.]+$")) { orderColumn = "1"; }
                string orderDir = String.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                cmdText.AppendLine($"ORDER BY {orderColumn} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without a sort entry, paging still needs an ORDER BY for OFFSET/FETCH to be
                // valid.
                cmdText.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            this._cn.ComandoSQL.CommandText = cmdText.ToString();
            // @EmpresaID limits the results to the logged-in user's company. @Start and @Length
            // come straight from the grid's paging values.
            this._cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", this._userBO.EmpresaID);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed, and an absent or empty value becomes "", which the
            // @Search = '' test treats as no search.
            this._cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // Each per-column text filter looks up its column by name and passes the trimmed
            // search value, or "" when that value is null.
            this._cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");
            this._cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
            this._cn.ComandoSQL.Parameters.AddWithValue("@Modelo", datatable.columns.Find(x => x.data == "Modelo").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "Modelo").search.value.Trim() ?? "");
            this._cn.ComandoSQL.Parameters.AddWithValue("@TipoAssinante", datatable.columns.Find(x => x.data == "TipoAssinante").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "TipoAssinante").search.value.Trim() ?? "");
            this._cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", datatable.columns.Find(x => x.data == "TipoUtilizacao").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "TipoUtilizacao").search.value.Trim() ?? "");
            this._cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable.columns.Find(x => x.data == "Unidade").search.value == null ? "" :
                datatable.columns.Find(x => x.data == "Unidade").search.value.Trim() ?? "");

            var Error = new ErrorComando();
            // Run the built command; ExecutaSelect reports problems through Error rather than the
            // returned table alone.
            System.Data.DataTable dtResult = this._cn.ExecutaSelect(ref Error);
            if (Error.Success && dtResult != null && dtResult.Rows.Count > 0)
            {
                foreach (DataRow row in dtResult.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 item = new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122();
                    // The direct casts need the database types to match exactly, for example int
                    // for TipoAssinante and decimal for ValorSugerido. A DBNull in any cast column
                    // raises InvalidCastException.
                    item.ServicoID = long.Parse(row["ServicoID"].ToString());
                    item.GUID = (Guid)row["GUID"];
                    item.Codigo = row["Codigo"].ToString();
                    item.TipoAssinante = (int)row["TipoAssinante"];
                    item.TipoUtilizacao = (int)row["TipoUtilizacao"];
                    item.Descricao = row["Descricao"].ToString();
                    item.Unidade = row["Unidade"].ToString();
                    item.ValorSugerido = (decimal)row["ValorSugerido"];
                    item.AliquotaICMS = (decimal)row["AliquotaICMS"];
                    item.Modelo = (int)row["Modelo"];
                    item.Ativo = (bool)row["Ativo"];
                    item.Cadastro = row["Cadastro"].ToString();
                    item.DataCadastro = (DateTime)row["DataCadastro"];

                    items.Add(item);
                }

                // Every row carries the same QuantidadeTotal and Resultados values, so reading
                // them from the first row is enough to fill the grid's counters for the response.
                datatable.recordsTotal = dtResult.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dtResult.Rows[0]["Resultados"].GetValue(0L);
            }
            return items;
        }
    }
}
