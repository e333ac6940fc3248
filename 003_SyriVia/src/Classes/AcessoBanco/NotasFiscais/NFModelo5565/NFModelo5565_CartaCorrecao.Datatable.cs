/*
 * Builds and runs a paged, filtered SQL Server query over correction letters
 * (NFModelo5565_CartaCorrecao rows joined to the user who created them) for a grid request, and
 * maps the rows into data objects. SelectDataToDatatable reads the per-column filters and the
 * global search from the request model and composes one shared FROM/WHERE fragment. That fragment
 * feeds both an optional total count and the page query. It depends on _userBO for the company and
 * on the shared _cn command, to which it adds parameters before executing. Besides the returned
 * list, it writes recordsTotal and recordsFiltered back into the request model so the caller can
 * pass them to the grid.
 */
using SyriVia.BusinessObject;
using CartaCorrecaoDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Classe NFModelo5565_CartaCorrecao.
    /// </summary>
    public partial class NFModelo5565_CartaCorrecao
    {
        /// <summary>
        /// Seleciona uma página filtrada dos itens da tabela do NFModelo5565_CartaCorrecao para uma <see cref="List{CartaCorrecaoDados}"/> interando o resultado.
        /// </summary>
        public List<CartaCorrecaoDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Without a user there is no EmpresaID to scope the query, so null is returned instead
            // of an empty list.
            if (_userBO == null)
                return null;

            var listRetorno = new List<CartaCorrecaoDados>();
            var sql = new StringBuilder();

            string statusFilter = null;
            // The two predicates split unsent, failed letters by the DescricaoErro prefix. A
            // description starting with the stop message means paused; anything else, including
            // NULL, means error, so no row matches both. stopped is reused below to compute the
            // ParadaEnvio column.
            string stopped = "cc.Enviada = 0 AND cc.Erro = 1 AND cc.DescricaoErro LIKE N'Envio da carta de correção parado pelo usu%'"; // parada (independente se tem DataCriptografia)
            string error = "cc.Enviada = 0 AND cc.Erro = 1 AND (cc.DescricaoErro IS NULL OR cc.DescricaoErro NOT LIKE N'Envio da carta de correção parado pelo usu%')"; // erro (independente se tem DataCriptografia)

            // The Status column's search value names one state, which is turned into a SQL
            // fragment starting with AND so it can be pasted after the WHERE conditions.
            if (datatable.columns.Find(x => x.data == "Status") != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Status").search.value))
                    statusFilter = string.Join(",", datatable.columns.Find(x => x.data == "Status").search.value.GetValue(""));

            if (!string.IsNullOrEmpty(statusFilter))
            {
                // Example: 'paradas' becomes ' AND ' followed by the stopped predicate. Any
                // unrecognized value becomes an empty string, so no status filter is applied.
                if (statusFilter == "enviadas") statusFilter = " AND cc.Enviada = 1";
                else if (statusFilter == "naoenviadas") statusFilter = " AND cc.Enviada = 0 AND cc.Erro = 0";
                else if (statusFilter == "comerro" || statusFilter == "comerronoenvio") statusFilter = $" AND {error}";
                else if (statusFilter == "paradas") statusFilter = $" AND {stopped}";
                else statusFilter = "";
            }


            // Range filters take the lower bound from the column's search.value and the upper
            // bound from search.regex.
            DateTime? dataCadastroInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        dataCadastroInicio = (datatable.columns.Find(x => x.data == "DataCadastro").search.value).GetValue<DateTime?>();

            // The upper bound comes from search.regex, where the text 'false' in any case is
            // treated as no bound.
            DateTime? dataCadastroFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex) && datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        dataCadastroFim = (datatable.columns.Find(x => x.data == "DataCadastro").search.regex).GetValue<DateTime?>();

            // Numero uses the same pairing: search.value is the lowest number and search.regex,
            // unless it is 'false', is the highest.
            int? numeroInicio = null;
            if (datatable.columns.Find(x => x.data == "Numero") != null)
                if (datatable.columns.Find(x => x.data == "Numero").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Numero").search.value))
                        numeroInicio = (datatable.columns.Find(x => x.data == "Numero").search.value).GetValue<int?>();

            int? numeroFim = null;
            if (datatable.columns.Find(x => x.data == "Numero") != null)
                if (datatable.columns.Find(x => x.data == "Numero").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Numero").search.regex) && datatable.columns.Find(x => x.data == "Numero").search.regex.ToLower() != "false")
                        numeroFim = (datatable.columns.Find(x => x.data == "Numero").search.regex).GetValue<int?>();

            // This fragment is appended to both the count and the page query, so the total and the
            // page apply the same filters. Dates are compared after CAST to DATE, so the time of
            // day is ignored and an end bound includes every row created on that day. An empty
            // @Search disables the global search; otherwise a row matches when Numero, Chave or
            // Correcao contains the text.
            string sqlFiltroLista = $@"       FROM NFModelo5565_CartaCorrecao cc WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = cc.CadastroID
                                WHERE cc.EmpresaID = @EmpresaID
								{(dataCadastroInicio.HasValue ? "AND CAST(cc.DataCadastro AS DATE) >= '" + dataCadastroInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dataCadastroFim.HasValue ? "AND CAST(cc.DataCadastro AS DATE) <= '" + dataCadastroFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(numeroInicio.HasValue ? "AND CAST(cc.Numero AS INT) >= '" + numeroInicio.Value + "'" : "")}
                                {(numeroFim.HasValue ? "AND CAST(cc.Numero AS INT) <= '" + numeroFim.Value + "'" : "")}
                                {statusFilter}
                                AND (@Serie IS NULL OR Serie LIKE '%' + @Serie + '%' )
                                AND (@Chave IS NULL OR Chave LIKE '%' + @Chave + '%' )
                                AND (@TipoAmbiente IS NULL OR TipoAmbiente LIKE '%' + @TipoAmbiente + '%' )
                                AND (@Correcao IS NULL OR Correcao LIKE '%' + @Correcao + '%' )
                                AND (@SequenciaEvento IS NULL OR SequenciaEvento LIKE '%' + @SequenciaEvento + '%')
                                AND (@Search = ''
									OR cc.Numero LIKE '%' + @Search + '%'
									OR cc.Chave LIKE '%' + @Search + '%'
									OR cc.Correcao LIKE '%' + @Search + '%'
								)
                                ";

            // A recordsTotal of zero is read as "no total yet", so the filtered rows are counted
            // once into @QuantidadeTotal. Otherwise the known total is written into the SELECT as
            // a literal and the extra count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlFiltroLista + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned row carries
            // the full filtered count. With 250 matches, @Start 50 and @Length 25, 25 rows come
            // back, each with Resultados 250.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados,
                cc.ID,
                cc.GUID,
                cc.Numero,
                cc.Serie,
                cc.Modelo,
                cc.SequenciaEvento,
                cc.Chave,
                cc.TipoAmbiente,
                cc.Correcao,
                cc.Enviada,
                cc.Erro,
                CAST(CASE WHEN {stopped} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                cc.DataCadastro,
                uc.Nome AS Cadastro,
                cc.Nome
            ");
            sql.AppendLine(sqlFiltroLista);

            // Only the first sort entry is used. Its column index selects the grid column whose
            // data name becomes the ORDER BY expression.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];

                var columnSort = column.data;
                // The GUID column is sorted by the numeric ID instead.
                if (column.data == "GUID")
                    columnSort = "ID";
                // A name that is null or not a plain identifier is replaced by ordinal 1, so free
                // text from the request never reaches the ORDER BY clause.
                if (columnSort == null || !Regex.IsMatch(columnSort, "^[A-Za-z_][A-Za-z0-9_]*$"))
                    columnSort = "1";

                // Only 'desc', in any case, gives DESC; every other value, including null, gives
                // ASC.
                var direction = string.Equals(order.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                sql.AppendLine($"ORDER BY {columnSort} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            // Values are trimmed before being added to the shared command, and a null column
            // search value is sent as an empty string.
            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Numero", datatable.columns.Find(x => x.data == "Numero").search.value == null ? "" : datatable.columns.Find(x => x.data == "Numero").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Serie", datatable.columns.Find(x => x.data == "Serie").search.value == null ? "" : datatable.columns.Find(x => x.data == "Serie").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Chave", datatable.columns.Find(x => x.data == "Chave").search.value == null ? "" : datatable.columns.Find(x => x.data == "Chave").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAmbiente", datatable.columns.Find(x => x.data == "TipoAmbiente").search.value == null ? "" : datatable.columns.Find(x => x.data == "TipoAmbiente").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Correcao", datatable.columns.Find(x => x.data == "Correcao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Correcao").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@SequenciaEvento", datatable.columns.Find(x => x.data == "SequenciaEvento").search.value == null ? "" : datatable.columns.Find(x => x.data == "SequenciaEvento").search.value.Trim());
             // ExecutaSelect reports failure through errorComando. When Success is false or no
             // table comes back, an empty list is returned and the grid counts are left unchanged.
             var errorComando = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref errorComando);

            if (errorComando.Success && dataTable != null)
                if (dataTable.Rows.Count > 0)
                {

                    foreach (System.Data.DataRow item in dataTable.Rows)
                    {
                        var cc = new CartaCorrecaoDados();

                        // ID is parsed from its text form. The direct casts that follow require
                        // the database values to have exactly these types (Guid, int, bool,
                        // DateTime).
                        cc.ID = long.Parse(item["ID"].ToString());
                        cc.GUID = (Guid?)item["GUID"];
                        cc.Serie = (int)item["Serie"];
                        cc.Numero = (int)item["Numero"];
                        cc.Modelo = (int)item["Modelo"];
                        cc.SequenciaEvento = (int)item["SequenciaEvento"];
                        cc.Chave = item["Chave"].ToString();
                        cc.TipoAmbiente = (int)item["TipoAmbiente"];
                        cc.Correcao = item["Correcao"].ToString();
                        cc.Enviada = (bool)item["Enviada"];
                        cc.Erro = (bool)item["Erro"];
                        // ParadaEnvio is the bit computed by the CASE over the stopped predicate;
                        // Convert.ToBoolean turns it into a bool.
                        cc.ParadaEnvio = Convert.ToBoolean(item["ParadaEnvio"]);
                        cc.DataCadastro = (DateTime)item["DataCadastro"];
                        cc.Cadastro = item["Cadastro"].ToString();
                        cc.Nome = item["Nome"].ToString();

                        listRetorno.Add(cc);
                    }

                    // Every row carries the same QuantidadeTotal and Resultados, so the first row
                    // supplies both counts written back to the request. GetValue(0L) falls back to
                    // 0.
                    datatable.recordsTotal = dataTable.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dataTable.Rows[0]["Resultados"].GetValue(0L);
                }
            // An empty list means either no matches or a failed query; the two cases are not told
            // apart here.
            return listRetorno;
        }
    }
}
