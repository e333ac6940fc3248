/*
 * Builds and runs one paged, filtered and sorted query over the NFModelo62_SPED records of the
 * current user's company, then turns each returned row into an AcessoDados model. The grid request
 * in the DataTableAjaxPostModelBO supplies the column filters, global search, sort column,
 * direction and page window. Some of these are spliced into the SQL text and the rest are bound as
 * parameters on the shared _cn.ComandoSQL command. After the query runs, the totals from the first
 * row are written back into the same request object so the caller can report them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Transactions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public partial class NFModelo62_SPED
    {
        /// <summary>
        /// Only these names may reach the ORDER BY text, because the sort column is spliced into
        /// the SQL. Anything else falls back to SPEDID.
        /// </summary>
        private static readonly HashSet<string> _colunasOrdenacaoSPED = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SPEDID", "EmpresaID", "Descricao", "Ano", "Mes", "Status", "Perfil", "Tipo", "NomeArquivo", "CaminhoArquivo", "Arquivo",
            "ContadorID", "CadastroID", "DataCadastro", "Cancelado", "CanceladoID", "DataCancelado", "Aprovada", "AprovadaID", "DataAprovada", "Cadastro"
        };

        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // With no user there is no EmpresaID to scope by, so the method returns null rather
            // than an empty list.
            if (_userBO == null)
                return null;

            List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED> lista = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED>();
            var sql = new StringBuilder();

            var where = "";
            // The Aprovada filter is compared case-insensitively: "aprovado" keeps approved rows,
            // "cancelado" keeps cancelled rows, and any other text applies no status filter.
            var fAprovada = datatable.columns.Find(x => x.data == "Aprovada");
            if (fAprovada != null && !string.IsNullOrEmpty(fAprovada.search.value))
            {
                if (fAprovada.search.value.ToLower() == "aprovado")
                    where = "AND s.Aprovada = 1";
                else if (fAprovada.search.value.ToLower() == "cancelado")
                    where = "AND s.Cancelado = 1";
                else
                    where = "";
            }

            // The DataCadastro column carries a date range: search.value holds the start date, and
            // search.regex is reused to hold the end date.
            DateTime? dt1 = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        dt1 = (datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>());

            // A regex value of "false" is treated as no end date and skipped.
            DateTime? dt2 = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            dt2 = (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>());

            // Mes and Ano filters become exact equality conditions in the WHERE text when present.
            int? mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value))
                        mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue<int?>();

            int? ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                        ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue<int?>();

            // The count query and the page query share this FROM/WHERE text, so both see the same
            // filters. Both date bounds are inclusive and compare only the day part. A text filter
            // that is NULL or empty is ignored. A non-empty @Search matches any of six columns by
            // substring.
            var endFrom =
                $@"       FROM NFModelo62_SPED s WITH (NOLOCK) 
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                WHERE s.EmpresaID = @EmpresaID 
								{(dt1.HasValue ? "AND CAST(s.DataCadastro AS DATE) >= '" + dt1.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dt2.HasValue ? "AND CAST(s.DataCadastro AS DATE) <= '" + dt2.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(mes.HasValue ? "AND CAST(s.Mes AS INT) = '" + mes.Value + "'" : "")}
								{(ano.HasValue ? "AND CAST(s.Ano AS INT) = '" + ano.Value + "'" : "")}
                                {where}
                                AND (@Descricao IS NULL OR @Descricao = '' OR s.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Tipo IS NULL OR @Tipo = '' OR s.Tipo LIKE '%' + @Tipo + '%' )
								AND (@Perfil IS NULL OR @Perfil = '' OR s.Perfil LIKE '%' + @Perfil + '%' )
								AND (@Status IS NULL OR @Status = '' OR s.Status LIKE '%' + @Status + '%' )
								AND (@Search = '' 
									OR s.Descricao LIKE '%' + @Search + '%'
                                    OR s.Tipo LIKE '%' + @Search + '%' 
									OR s.Perfil LIKE '%' + @Search + '%' 
									OR s.Mes LIKE '%' + @Search + '%'
									OR s.Ano LIKE '%' + @Search + '%'
									OR s.Status LIKE '%' + @Search + '%'
                                )
                                ";

            // A recordsTotal of 0 means no total is known yet, so a separate count is run into
            // @QuantidadeTotal. Otherwise the total the caller passed back is inlined as a
            // literal, and the count is not run again.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(endFrom + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every row on the page
            // carries the number of rows that match the filters, not just the page size.
            sql.AppendLine(
                $@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                s.SPEDID, s.GUID, s.EmpresaID, s.Descricao, s.Ano, s.Mes, s.Status, s.Perfil, s.Tipo, s.NomeArquivo, s.CaminhoArquivo, s.Arquivo, s.ContadorID, s.CadastroID,
				s.DataCadastro, s.Cancelado, s.CanceladoID, s.DataCancelado, s.Aprovada, s.AprovadaID, s.DataAprovada, uc.Nome as Cadastro
                "
            );
            sql.AppendLine(endFrom);
            if (datatable.order.Count > 0)
            {
                // Only the first sort entry is used; its column index selects the grid column
                // whose data name becomes the sort key.
                var order = datatable.order[0];
                var col = datatable.columns[order.column];
                var colname = col.data;
                // The grid's GUID column is sorted by SPEDID instead.
                if (col.data == "GUID") colname = "SPEDID";
                // A null or unknown column becomes "SPEDID", which gives a stable row order.
                if (colname == null || !_colunasOrdenacaoSPED.Contains(colname)) colname = "SPEDID";
                // Any direction other than "desc", in any letter case, becomes ASC.
                var dir = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                // OFFSET/FETCH needs an ORDER BY to run. For example, start 20 and length 10
                // return matching rows 21 to 30 in this order.
                sql.AppendLine(
                    $"ORDER BY {colname} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine("ORDER BY SPEDID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();
            // Every value bound below is passed as a parameter, not spliced into the text.
            // EmpresaID keeps the result within the user's company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing global search, or an empty one, becomes "", which turns off the @Search
            // condition.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            // Column filter values are trimmed, and null becomes "". So "  abc " searches for
            // "abc", and a blank filter matches every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Tipo", datatable.columns.Find(x => x.data == "Tipo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Tipo").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Perfil", datatable.columns.Find(x => x.data == "Perfil").search.value == null ? "" : datatable.columns.Find(x => x.data == "Perfil").search.value.Trim());
            // Status is looked up with ?., so if there is no Status column the filter becomes ""
            // and is ignored.
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", datatable.columns.Find(x => x.data == "Status")?.search.value == null ? "" : datatable.columns.Find(x => x.data == "Status").search.value.Trim() ?? "");
            
            var msg = new ErrorComando();
            // ExecutaSelect reports failure through msg. If the query fails or returns no rows,
            // the method returns an empty list and leaves recordsTotal and recordsFiltered
            // unchanged.
            var dtQuery = _cn.ExecutaSelect(ref msg);

            if (msg.Success && dtQuery != null && dtQuery.Rows.Count > 0)
            {
                foreach (DataRow row in dtQuery.Rows)
                {
                    // Nullable columns are checked with ToString() != "" because DBNull turns into
                    // an empty string. The cast runs only when a value is present.
                    var retModel = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED()
                    {
                        SPEDID = int.Parse(row["SPEDID"].ToString()),
                        GUID = (Guid)row["GUID"],
                        EmpresaID = (int)row["EmpresaID"],
                        Descricao = row["Descricao"].ToString(),
                        Ano = row["Ano"].ToString() != "" ? (int?)row["Ano"] : null,
                        Mes = row["Mes"].ToString() != "" ? (int?)row["Mes"] : null,
                        Status = row["Status"].ToString(),
                        Perfil = row["Perfil"].ToString(),
                        Tipo = row["Tipo"].ToString() != "" ? (int?)row["Tipo"] : null,
                        NomeArquivo = row["NomeArquivo"].ToString(),
                        CaminhoArquivo = row["CaminhoArquivo"].ToString(),
                        Arquivo = row["Arquivo"].ToString(),
                        ContadorID = row["ContadorID"].ToString() != "" ? (long?)row["ContadorID"] : (long?)null,
                        Cadastro = row["Cadastro"].ToString(),
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                        Cancelado = (bool)row["Cancelado"],
                        CanceladoID = row["CanceladoID"].ToString() != "" ? (int?)row["CanceladoID"] : null,
                        DataCancelado = row["DataCancelado"].ToString() != "" ? (DateTime?)row["DataCancelado"] : null,
                        Aprovada = (bool)row["Aprovada"],
                        AprovadaID = row["AprovadaID"].ToString() != "" ? (int?)row["AprovadaID"] : null,
                        DataAprovada = row["DataAprovada"].ToString() != "" ? (DateTime?)row["DataAprovada"] : null
                    };
                    lista.Add(retModel);
                }
                // Every row carries the same two totals, so the first row is enough. Keeping
                // recordsTotal set lets the next request skip the count query.
                datatable.recordsTotal = dtQuery.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dtQuery.Rows[0]["Resultados"].GetValue<long>();
            }

            return lista;
        }
    }
}
