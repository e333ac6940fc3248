/*
 * Runs a paged, filtered and sorted query over the current company's ServicosModelo62 records for
 * a server-side grid, then maps the rows into objects. Filters come from the grid's per-column
 * search values and its global search box. One shared FROM/WHERE fragment feeds both an optional
 * total-count query and the page query, in a single command. The method reads _userBO and the
 * command held by _cn, and it writes recordsTotal and recordsFiltered back into the request model
 * for the caller to report.
 */
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
        /// <summary>
        /// Returns null when no user is set. Otherwise it returns the requested page, which may be
        /// an empty list. The count fields on datatable change only when at least one row comes
        /// back.
        /// </summary>
        public List<AcessoDados.Cadastros.ServicosModelo62> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            List<AcessoDados.Cadastros.ServicosModelo62> list = new List<AcessoDados.Cadastros.ServicosModelo62>();

            StringBuilder stringBuilder = new StringBuilder();

            // Filters 
            string str_filter_ativo = "";
            // The Ativo search value is comma-separated. Only the entries that parse as int are
            // kept, so "1, x ,0" becomes "1,0". Only numeric text reaches the IN list.
            if (datatable.columns.Find((Column x) => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find((Column x) => x.data == "Ativo").search.value))
                {
                    str_filter_ativo = string.Join(",", datatable.columns.Find((Column x) => x.data == "Ativo").search.value.GetValue("")
                        .Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // If nothing numeric is left after filtering, no clause is added, so a value such as
            // "abc" does not filter anything.
            str_filter_ativo = (string.IsNullOrEmpty(str_filter_ativo)) ? "" : " AND s.Ativo in (" + str_filter_ativo + ")";


            // Inicio
            DateTime? Inicio = null;
            // The DataCadastro column carries a date range. Its search.value holds the start date.
            if (datatable.columns.Find((Column x) => x.data == "DataCadastro") != null)
                if (datatable.columns.Find((Column x) => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find((Column x) => x.data == "DataCadastro").search.value))
                        Inicio = datatable.columns.Find((Column x) => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
            DateTime? Fim = null;
            // The end date is read from search.regex. A regex of "false", in any case, means there
            // is no end date.
            if (datatable.columns.Find((Column x) => x.data == "DataCadastro") != null)
                if (datatable.columns.Find((Column x) => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find((Column x) => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find((Column x) => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            Fim = datatable.columns.Find((Column x) => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);


            // The fragment starts at FROM so it can follow either the COUNT_BIG select or the
            // column list. Both date bounds compare only the date part and include their end days.
            // Each column filter below gets an empty string rather than null, and LIKE '%' + '' +
            // '%' matches any non-null value. The global search also matches the creation date as
            // dd/MM/yyyy text, so typing part of a date finds records from that day or month.
            string strCommand = $@"       FROM ServicosModelo62 s WITH (NOLOCK) 
                                INNER JOIN Users u ON u.UserID = s.CadastroID 
                                INNER JOIN ClassificacaoModelo62 cl  WITH (NOLOCK) ON cl.ClassificacaoID = s.ClassificacaoID
                                INNER JOIN CategoriaICMSModelo62 cat WITH (NOLOCK) ON cat.CategoriaICMSModelo62ID = s.CategoriaICMSModelo62ID
                                WHERE s.EmpresaID = @EmpresaID 
                                {(((Inicio.HasValue) ? "AND CAST(s.DataCadastro AS DATE) >= '" + Inicio.Value.ToString("yyyy-MM-dd") + "'" : ""))}
                                {(((Fim.HasValue) ? "AND CAST(s.DataCadastro AS DATE) <= '" + Fim.Value.ToString("yyyy-MM-dd") + "'" : ""))}
                                {str_filter_ativo}
                                AND (@Codigo IS NULL OR s.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Unidade IS NULL OR s.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@TipoAssinante IS NULL OR s.TipoAssinante LIKE '%' + @TipoAssinante + '%' )
                                AND (@TipoUtilizacao IS NULL OR s.TipoUtilizacao LIKE '%' + @TipoUtilizacao + '%' )
                                AND (@Search = '' 
									OR s.Codigo LIKE '%' + @Search + '%'
									OR s.Descricao LIKE '%' + @Search + '%'
                                    OR FORMAT(CAST(s.DataCadastro AS DATE), 'dd/MM/yyyy') LIKE '%' + @Search + '%'
                                    OR s.ValorSugerido LIKE '%' + @Search + '%'
                                    OR u.Nome LIKE '%' + @Search + '%'
                                )";


            // Se é a primeira vez que esta chamando o Data, preenche o recordsTotal,
            // Evitando mais um SELECT na sequencia, pois o recordsTotal tem valor e não será chamada a variavel @QuantidadeTotal
            if (datatable.recordsTotal == 0)
            {
                // When recordsTotal is 0, the count runs in the same batch with the same WHERE
                // clause, so its total already reflects every filter. On later calls, the caller's
                // recordsTotal is echoed back as a literal and this count is skipped.
                stringBuilder.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                stringBuilder.AppendLine(strCommand + "); ");
            }


            // SELECT ACTUAL
            stringBuilder.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                s.ServicoID, s.GUID, s.Codigo, s.Descricao, s.Unidade, s.ValorSugerido, s.TipoAssinante, 
                s.TipoUtilizacao, s.ClassificacaoID, s.CNPJCobrTerc, s.CategoriaICMSModelo62ID, s.CategoriaCBSIBSID, s.Ativo, s.DataCadastro,
                u.Nome as 'Cadastro', cl.Descricao AS 'Classificacao', cat.Descricao AS 'CategoriaICMS'
                ");
            // The column list above is computed before OFFSET/FETCH. So COUNT_BIG(1) OVER() gives
            // the full filtered row count, not the page size.
            stringBuilder.AppendLine(strCommand);
            // ORDER
            if (datatable.order.Count > 0)
            {
                // Only the first sort entry is used, and order.column indexes into the columns
                // list.
                Order order = datatable.order[0];
                Column column = datatable.columns[order.column];
                string data = column.data;
                // GUID is sorted through ServicoID instead.
                if (column.data == "GUID")
                {
                    data = "ServicoID";
                }
                // The column name is placed straight into the SQL. Names that are empty or contain
                // anything besides letters, digits or underscores fall back to the first
                // select-list column.
                if (string.IsNullOrEmpty(data) || !data.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                {
                    data = "1";
                }
                // Any direction other than "asc", in any case, becomes DESC.
                string dir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                stringBuilder.AppendLine($"ORDER BY {data} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // SQL Server requires an ORDER BY for OFFSET/FETCH, so a default sort is always
                // appended.
                stringBuilder.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }



            _cn.ComandoSQL.CommandText = stringBuilder.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start and length become OFFSET and FETCH. For example, start 20 with length 10
            // returns rows 21 to 30 of the sorted result.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed and is empty when absent, which makes the @Search = ''
            // branch of the WHERE clause match every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            // Each filter assumes its named column exists in the request's column list.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find((Column x) => x.data == "Codigo").search.value == null ? "" : (datatable.columns.Find((Column x) => x.data == "Codigo").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find((Column x) => x.data == "Descricao").search.value == null ? "" : (datatable.columns.Find((Column x) => x.data == "Descricao").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable.columns.Find((Column x) => x.data == "Unidade").search.value == null ? "" : (datatable.columns.Find((Column x) => x.data == "Unidade").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAssinante", datatable.columns.Find((Column x) => x.data == "TipoAssinante").search.value == null ? "" : (datatable.columns.Find((Column x) => x.data == "TipoAssinante").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", datatable.columns.Find((Column x) => x.data == "TipoUtilizacao").search.value == null ? "" : (datatable.columns.Find((Column x) => x.data == "TipoUtilizacao").search.value.Trim() ?? ""));

            ErrorComando error = new ErrorComando();
            // ExecutaSelect reports failure through error. On failure or when no rows come back,
            // the empty list is returned and the counts are left as they were.
            DataTable dataTable = _cn.ExecutaSelect(ref error);
            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // The direct casts expect the database types to match exactly: bigint for
                    // CategoriaICMSModelo62ID, int for the type columns, decimal for ValorSugerido
                    // and bit for Ativo. ServicoID and Unidade are parsed from text instead.
                    AcessoDados.Cadastros.ServicosModelo62 item = new AcessoDados.Cadastros.ServicosModelo62
                    {
                        ServicoID = long.Parse(row["ServicoID"].ToString()),
                        GUID = (GetGuidValue(row["GUID"])),
                        Codigo = row["Codigo"].ToString(),
                        Descricao = row["Descricao"].ToString(),
                        Unidade = int.Parse(row["Unidade"].ToString()),
                        ValorSugerido = (decimal)row["ValorSugerido"],
                        TipoAssinante = (int)row["TipoAssinante"],
                        TipoUtilizacao = (int)row["TipoUtilizacao"],
                        ClassificacaoID = (int)row["ClassificacaoID"],
                        CNPJCobrTerc = (row["CNPJCobrTerc"] == System.DBNull.Value) ? null : row["CNPJCobrTerc"].ToString(),
                        CategoriaICMSModelo62ID = (long)row["CategoriaICMSModelo62ID"],
                        Ativo = (bool)row["Ativo"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                        Cadastro = row["Cadastro"].ToString(),
                        ClassificaoStr = row["Classificacao"].ToString(),
                        CategoriaICMSStr = row["CategoriaICMS"].ToString()
                    };
                    list.Add(item);
                }
                // The counts are read from the first row because every row carries the same
                // QuantidadeTotal and Resultados values.
                datatable.recordsTotal = dataTable.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dataTable.Rows[0]["Resultados"].GetValue<long>(0);
            }
            return list;
        }
    }
}
