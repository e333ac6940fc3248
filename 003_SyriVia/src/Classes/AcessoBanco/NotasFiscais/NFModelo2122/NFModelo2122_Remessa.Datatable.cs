/*
 * Builds and runs a paged, filtered SQL Server query over the current company's remittance rows
 * for a table-style server-side request, and turns each result row into a RemessaDados item.
 * Column search values supply filters for the cancelled flag, registration date range, status,
 * month, year and description. The global search value is matched against several text columns.
 * The shared _cn command gets its text first and its parameters after, and ExecutaSelect runs
 * last. The total and filtered counts are written back into the request object for the caller.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using RemessaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Remessa
    {
        /// <summary>
        /// Returns null when there is no user. It returns an empty list when the query fails or
        /// finds no rows, and otherwise one item per row of the requested page.
        /// </summary>
        public List<RemessaDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }
            List<RemessaDados> lista = new List<RemessaDados>();
            StringBuilder sql = new StringBuilder();

            string Cancelado = "";
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
            {
                if (datatable.columns.Find(x => x.data == "Cancelado").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                    {
                        // The Cancelado column's search value may hold several comma-separated
                        // values, and each one becomes its own parameter below.
                        Cancelado = string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue(""));
                    }
                }
            }
            List<string> valoresCancelado = string.IsNullOrEmpty(Cancelado) ? new List<string>() : Cancelado.Split(',').Select(s => s.Trim()).ToList();
            // Example: a value of "true, false" is trimmed to ["true","false"] and yields " AND
            // r.Cancelado IN (@Cancelado0,@Cancelado1)". An empty value adds no condition.
            Cancelado = valoresCancelado.Count == 0 ? "" : " AND r.Cancelado IN (" + string.Join(",", valoresCancelado.Select((s, idx) => "@Cancelado" + idx)) + ")";
            DateTime? DataCadastroDe = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        // The DataCadastro column carries both ends of the range. The search value
                        // is the lower bound and the regex field is the upper bound.
                        DataCadastroDe = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue((DateTime?)null);
                    }
                }
            }
            DateTime? DataCadastroAte = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        // A regex field holding the text "false", in any case, is treated as no
                        // upper bound.
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataCadastroAte = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue((DateTime?)null);
                        }
                    }
                }
            }
            string Status = "";
            List<string> valoresStatus = new List<string>();
            var filterStatus = datatable.columns.Find(x => x.data == "Status");
            if (filterStatus != null && !string.IsNullOrEmpty(filterStatus.search.value))
            {
                // Status uses the same pattern as Cancelado: "A, B" becomes @Status0 and @Status1,
                // whose values are bound after the command text is set.
                valoresStatus = filterStatus.search.value.GetValue<string>("").Split(',').Select(s => s.Trim()).ToList();
                Status = string.Join(",", valoresStatus.Select((s, idx) => "@Status" + idx));
            }

            Status = string.IsNullOrEmpty(Status) ? "" : " AND r.Status IN (" + Status + ")";
            int? Mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
            {
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value))
                    {
                        Mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue((int?)null);
                    }
                }
            }
            int? Ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
            {
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                    {
                        Ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue((int?)null);
                    }
                }
            }
            // This FROM/WHERE text is shared by the count query and the page query, so both see
            // the same filters. Because the dates are cast to DATE and compared with >= and <=,
            // both ends of the range are whole days and inclusive.
            string tabelaSQL =
                $@"       FROM NFModelo2122_Remessa r WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = r.CadastroID
                                WHERE r.EmpresaID = @EmpresaID 
								{(DataCadastroDe.HasValue ? "AND CAST(r.DataCadastro AS DATE) >= '" + DataCadastroDe.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataCadastroAte.HasValue ? "AND CAST(r.DataCadastro AS DATE) <= '" + DataCadastroAte.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(Mes.HasValue ? "AND CAST(r.Mes AS INT) = '" + Mes + "'" : "")}
								{(Ano.HasValue ? "AND CAST(r.Ano AS INT) = '" + Ano + "'" : "")}
                                {Cancelado}
								{Status}
                                AND (@Descricao IS NULL OR @Descricao = '' OR r.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR r.Descricao LIKE '%' + @Search + '%'
									OR r.Mes LIKE '%' + @Search + '%'
									OR r.Ano LIKE '%' + @Search + '%'
									OR r.Status LIKE '%' + @Search + '%'
									)
                                ";

            // The total is counted only when the request arrives with recordsTotal 0. Otherwise
            // the value passed in is written straight into the SELECT, which saves a second scan.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(tabelaSQL + "); ");
            }

            // COUNT_BIG(1) OVER() is computed before OFFSET/FETCH. Every returned row therefore
            // carries the full filtered count, not just the size of the page.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
				r.RemessaID,
				r.GUID,
				r.Descricao,
				r.Mes,
				r.Ano,
				r.Status,
				r.Cancelado,
				r.DataCadastro,
				uc.Nome AS Cadastro 
            ");
            sql.AppendLine(tabelaSQL);
            if (datatable.order.Count > 0)
            {
                // The sort column comes from request data and is inserted into the SQL text, so
                // only names in this list pass through unchanged.
                string[] colunasPermitidas = { "QuantidadeTotal", "Resultados", "RemessaID", "Descricao", "Mes", "Ano", "Status", "Cancelado", "DataCadastro", "Cadastro" };
                Order varOrder = datatable.order[0];
                Column colOrdenar = datatable.columns[varOrder.column];
                string colunaOrdenar = colOrdenar.data;
                // Sorting on GUID is mapped to RemessaId, and any name not in the list falls back
                // to "1", the first selected column by position.
                if (colOrdenar.data == "GUID")
                {
                    colunaOrdenar = "r.RemessaId";
                }
                else if (!colunasPermitidas.Contains(colunaOrdenar, StringComparer.OrdinalIgnoreCase))
                {
                    colunaOrdenar = "1";
                }
                // Any direction other than DESC, in any case, becomes ASC, so only these two
                // keywords reach the SQL.
                string direcao = varOrder.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {colunaOrdenar} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no order requested, the page is ordered by the first selected column
                // descending, because OFFSET/FETCH needs an ORDER BY.
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing global search is sent as "", so the @Search = '' test turns that filter
            // off.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (object)datatable.search?.value?.Trim() ?? "");
            // This throws when the request has no "Descricao" column. A missing value is sent as
            // "", which the @Descricao = '' test treats as no filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value?.Trim() ?? "");
            // These names match the @Cancelado0, @Cancelado1… placeholders built earlier. They
            // must be added in the same count as valoresCancelado.
            for (int idx = 0; idx < valoresCancelado.Count; idx++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Cancelado" + idx, valoresCancelado[idx]);
            }
            for (int idx = 0; idx < valoresStatus.Count; idx++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Status" + idx, valoresStatus[idx]);
            }

            ErrorComando errorComando = new ErrorComando();
            DataTable dataTable = _cn.ExecutaSelect(ref errorComando);

            if (errorComando.Success)
            {
                if (dataTable != null)
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        // Database nulls in Ano and Mes turn into an empty string through ToString
                        // and map to null. The other columns are cast directly.
                        foreach (DataRow dataRow in dataTable.Rows)
                            lista.Add(new RemessaDados()
                            {
                                RemessaID = int.Parse(dataRow["RemessaId"].ToString()),
                                GUID = (Guid)dataRow["GUID"],
                                Descricao = dataRow["Descricao"].ToString(),
                                Ano = dataRow["Ano"].ToString() == "" ? null : (int?)dataRow["Ano"],
                                Mes = dataRow["Mes"].ToString() == "" ? null : (int?)dataRow["Mes"],
                                Status = dataRow["Status"].ToString(),
                                Cancelado = (bool)dataRow["Cancelado"],
                                DataCadastro = (DateTime)dataRow["DataCadastro"],
                                Cadastro = dataRow["Cadastro"].ToString(),
                            });

                        // Both counts are read from the first row because every row repeats them.
                        // When no rows come back, recordsTotal and recordsFiltered keep their
                        // incoming values.
                        datatable.recordsTotal = dataTable.Rows[0]["QuantidadeTotal"].GetValue(0L);
                        datatable.recordsFiltered = dataTable.Rows[0]["Resultados"].GetValue(0L);
                    }
                }
            }

            // If the query fails or returns nothing, the list stays empty.
            return lista;
        }
    }
}
