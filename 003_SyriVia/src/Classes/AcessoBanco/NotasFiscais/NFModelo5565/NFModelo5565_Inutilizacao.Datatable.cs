/*
 * Builds and runs one paged SQL query over NFModelo5565_Inutilizacao rows joined to Users for a
 * grid request, and maps the returned rows into a list. Filters are read by column name from the
 * request. Status and TipoAmbiente become fixed SQL fragments. Dates are formatted into the text.
 * The remaining filters and paging go in as command parameters. The request object is also written
 * back: its recordsTotal and recordsFiltered are set from the first result row. A later call whose
 * recordsTotal is non-zero skips the count statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{

    public partial class NFModelo5565_Inutilizacao
    {

        /// <summary>
        /// busca registros gravados na base de dados
        /// </summary>
        /// <param name="datatable">Objeto de listagem da tela de registros</param>
        /// <returns>lista de registros</returns>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Without a user there is no EmpresaID to scope the query, so the method returns null
            // here rather than an empty list.
            if (_userBO == null)
            {
                return null;
            }
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao>();
            StringBuilder query = new StringBuilder();

            string filterStatus = null;
            // These two conditions split the Enviada = 0, ComErro = 1 rows by whether MotivoErro
            // starts with the stop prefix. A NULL MotivoErro falls into comErroNoEnvio.
            // paradaEnvio is used again below to compute the ParadaEnvio column.
            string paradaEnvio = "nf55.Enviada = 0 AND nf55.ComErro = 1 AND nf55.MotivoErro LIKE N'Envio de inutilização de numeração parado pelo usu%'";
            string comErroNoEnvio = "nf55.Enviada = 0 AND nf55.ComErro = 1 AND (nf55.MotivoErro IS NULL OR nf55.MotivoErro NOT LIKE N'Envio de inutilização de numeração parado pelo usu%')";
            if (datatable.columns.Find(x => x.data == "Status") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Status")?.search.value))
                {
                    filterStatus = string.Join(",", (datatable.columns.Find(x => x.data == "Status")?.search.value ?? "").GetValue(""));
                }
            }

            if (!string.IsNullOrEmpty(filterStatus))
            {
                // The Status search value is matched against fixed keywords, and each keyword is
                // replaced by a constant SQL fragment. "comerro" and "comerronoenvio" select the
                // same rows.
                if (filterStatus == "enviadas")
                {
                    filterStatus = @" AND nf55.Enviada = 1";
                }
                else if (filterStatus == "naoenviadas")
                {
                    filterStatus = @" AND nf55.Enviada = 0 AND nf55.ComErro = 0";
                }
                else if (filterStatus == "comerro" || filterStatus == "comerronoenvio")
                {
                    filterStatus = " AND " + comErroNoEnvio;
                }
                else if (filterStatus == "paradas")
                {
                    filterStatus = " AND " + paradaEnvio;
                }
                else
                {
                    // An unknown keyword clears the filter, so no status condition is added.
                    filterStatus = "";
                }
            }

            string tpAmb = null;
            if (datatable.columns.Find(x => x.data == "TipoAmbiente") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "TipoAmbiente")?.search.value))
                {
                    // Only comma-separated tokens that parse as int survive. For example, "1, x,2"
                    // becomes "1,2". If no token is valid, the result is empty and no TipoAmbiente
                    // condition is added.
                    tpAmb = string.Join(",", (datatable.columns.Find(x => x.data == "TipoAmbiente")?.search.value ?? "").GetValue("")
                        .Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // For example, "1,2" becomes " AND nf55.TipoAmbiente in (1,2)".
            tpAmb = string.IsNullOrEmpty(tpAmb) ? tpAmb : " AND nf55.TipoAmbiente in (" + tpAmb + ")";

            DateTime? dataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro")?.search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro")?.search.value))
                    {
                        // The start of the date range comes from the DataCadastro column's
                        // search.value.
                        dataInicio = (datatable.columns.Find(x => x.data == "DataCadastro")?.search.value).GetValue((DateTime?)null);
                    }
                }
            }

            DateTime? dataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro")?.search != null)
                {
                    // The end of the range is carried in the same column's search.regex field,
                    // where the literal "false" (any case) means no end date.
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro")?.search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataCadastro")?.search.regex.ToLower() != "false")
                        {
                            dataFim = (datatable.columns.Find(x => x.data == "DataCadastro")?.search.regex).GetValue((DateTime?)null);
                        }
                    }
                }
            }


            // This FROM/WHERE body is shared by the count statement and the page query, so both
            // see identical filters. Dates compare on CAST(... AS DATE), making both bounds
            // inclusive whole days. An empty @Search or empty number/serie parameters disable
            // their conditions.
            string cmd = $@"       FROM NFModelo5565_Inutilizacao nf55 WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = nf55.CadastroID
                                WHERE nf55.EmpresaID = @EmpresaID
                                {(dataInicio.HasValue ? @" AND CAST(nf55.DataCadastro AS DATE) >= '" + dataInicio.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{(dataFim.HasValue ? @" AND CAST(nf55.DataCadastro AS DATE) <= '" + dataFim.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{filterStatus}
								{tpAmb}
                                AND (@NumeroInicial IS NULL OR @NumeroInicial = '' OR nf55.NumeroInicial >= @NumeroInicial )
								AND (@NumeroFinal IS NULL OR @NumeroFinal= '' OR nf55.NumeroFinal <= @NumeroFinal )
								AND (@Serie IS NULL OR @Serie = '' OR nf55.Serie = @Serie)
								AND (@Modelo IS NULL OR nf55.Modelo LIKE '%' + @Modelo + '%' )
								AND (@Motivo IS NULL OR nf55.Motivo LIKE '%' + @Motivo + '%' )
								AND (@Search = ''
                                    OR nf55.NumeroInicial LIKE '%' + @Search + '%'
                                    OR nf55.NumeroFinal LIKE '%' + @Search + '%'
                                    OR nf55.Serie LIKE '%' + @Search + '%'
									OR nf55.Modelo LIKE '%' + @Search + '%'
									OR nf55.Motivo LIKE '%' + @Search + '%'
									)
                                ";

            // recordsTotal of 0 means no count is known yet. A COUNT_BIG is then run first into
            // @QuantidadeTotal over the same filters. Otherwise the caller's number is written
            // into the SELECT as a literal.
            if (datatable.recordsTotal == 0)
            {
                query.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                query.AppendLine($@"{cmd}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the number
            // of matching rows, not just the rows on this page.
            query.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados,
				nf55.ID,
				nf55.GUID,
				nf55.NumeroInicial,
				nf55.NumeroFinal,
				nf55.Serie,
				nf55.Modelo,
				nf55.TipoAmbiente,
				nf55.Motivo,
				nf55.Enviada,
				nf55.ComErro,
				CAST(CASE WHEN {paradaEnvio} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
				nf55.DataCadastro,
				uc.Nome AS Cadastro
            ");

            query.AppendLine(cmd);

            if (datatable.order.Count > 0)
            {
                // Only the first sort entry is used. Its column index must point into
                // datatable.columns.
                Order order = datatable.order[0];
                Column cDir = datatable.columns[order.column];
                string columnSort = cDir.data;
                // GUID is not orderable in a meaningful sequence here, so sorting by it falls back
                // to ID.
                if (cDir.data == "GUID")
                {
                    columnSort = "ID";
                }
                string[] sortableColumns = { "ID", "NumeroInicial", "NumeroFinal", "Serie", "Modelo", "TipoAmbiente", "Motivo", "Enviada", "ComErro", "ParadaEnvio", "DataCadastro", "Cadastro" };
                // Only names in this list reach ORDER BY. Anything else sorts by ID.
                if (Array.IndexOf(sortableColumns, columnSort) < 0)
                {
                    columnSort = "ID";
                }
                // Any direction other than "asc" sorts descending.
                string sortDir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                query.AppendLine($"ORDER BY {columnSort} {sortDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, the newest IDs come first. An ORDER BY is always present
                // because OFFSET/FETCH requires one.
                query.AppendLine("ORDER BY ID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = query.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing global search object or value is sent as an empty string, which the query
            // treats as no search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? datatable.search.value != null ? datatable.search.value.Trim() ?? "" : "": "");
            // The request must contain columns named NumeroInicial, NumeroFinal, Serie, Modelo and
            // Motivo, since Find's result is dereferenced directly. An absent search value becomes
            // "".
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroInicial", datatable.columns.Find(x => x.data == "NumeroInicial").search.value != null ? datatable.columns.Find(x => x.data == "NumeroInicial").search.value.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroFinal", datatable.columns.Find(x => x.data == "NumeroFinal").search.value != null ? datatable.columns.Find(x => x.data == "NumeroFinal").search.value.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Serie", datatable.columns.Find(x => x.data == "Serie").search.value != null ? datatable.columns.Find(x => x.data == "Serie").search.value.Trim() ?? "" : "");
            // An empty Modelo or Motivo is not NULL, so it becomes LIKE '%%', which matches any
            // non-null value.
            _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", datatable.columns.Find(x => x.data == "Modelo").search.value != null ? datatable.columns.Find(x => x.data == "Modelo").search.value.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Motivo", datatable.columns.Find(x => x.data == "Motivo").search.value != null ? datatable.columns.Find(x => x.data == "Motivo").search.value.Trim() ?? "" : "");
            ErrorComando error = new ErrorComando();
            // On a failed query or zero rows, the list comes back empty, and recordsTotal and
            // recordsFiltered keep their incoming values.
            DataTable tbl = _cn.ExecutaSelect(ref error);
            if (error.Success && tbl != null && tbl.Rows.Count > 0)
            {
                foreach (DataRow dr in tbl.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao inut = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao();

                    // ID goes through ToString and long.Parse, so it is read regardless of which
                    // integer type the column returns.
                    inut.ID = long.Parse(dr["ID"].ToString());
                    inut.GUID = (Guid?)dr["GUID"];
                    inut.NumeroInicial = (int)dr["NumeroInicial"];
                    inut.NumeroFinal = (int)dr["NumeroFinal"];
                    inut.TipoAmbiente = (int)dr["TipoAmbiente"];
                    inut.Modelo = (int)dr["Modelo"];
                    inut.Serie = (int)dr["Serie"];
                    inut.Motivo = dr["Motivo"].ToString();
                    inut.Enviada = (bool)dr["Enviada"];
                    inut.ComErro = (bool)dr["ComErro"];
                    // ParadaEnvio is the bit built by the CASE above, and it is converted to bool.
                    inut.ParadaEnvio = Convert.ToBoolean(dr["ParadaEnvio"]);
                    inut.DataCadastro = (DateTime)dr["DataCadastro"];
                    inut.Cadastro = dr["Cadastro"].ToString();

                    lista.Add(inut);
                }

                // Both totals are repeated on every row, so row 0 suffices. Storing recordsTotal
                // lets the next request reuse it and skip the count statement.
                datatable.recordsTotal = tbl.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = tbl.Rows[0]["Resultados"].GetValue(0L);
            }

            return lista;
        }
    }
}
