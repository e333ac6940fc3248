/*
 * Builds and runs a paged, filtered and sorted query over service orders for a server-side table
 * grid, scoped to the logged-in user's company. It turns the request model's per-column and global
 * searches into WHERE conditions and command parameters on the shared `_cn.ComandoSQL`, then runs
 * the query through `_cn.ExecutaSelect`. Each row is mapped into an `AcessoDados` service-order
 * entity. The total and filtered counts from the first row are written back onto the request
 * model, so the caller can return it with the list.
 */
using Newtonsoft.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using static System.Net.Mime.MediaTypeNames;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class OrdemdeServico
    {
        /// <summary>
        /// The `datatable` argument is both input and output: its `recordsTotal` steers whether a
        /// count is computed, and it is overwritten with the counts after a successful non-empty
        /// read.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.OrdemdeServico> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // With no logged-in user, null is returned instead of an empty list, and no command is
            // built or run.
            if (_userBO == null)
            {
                return null;
            }
            List<Classes.AcessoDados.Cadastros.OrdemdeServico> lstOrdemdeServico = new List<AcessoDados.Cadastros.OrdemdeServico>();
            StringBuilder sb = new StringBuilder();

            string _cancelado = "";
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                {
                    // The filter value is split on commas and only pieces that parse as integers
                    // are kept, re-rendered by int.Parse; for example "1,x,0" becomes "1,0" and
                    // "x" becomes an empty string.
                    _cancelado = string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue("").Split(',').Where(v => int.TryParse(v, out _)).Select(v => int.Parse(v).ToString()));
                }
            }
            // An empty list adds no clause; "1,0" becomes " AND o.Cancelado in (1,0)".
            _cancelado = string.IsNullOrEmpty(_cancelado) ? "" : " AND o.Cancelado in (" + _cancelado + ")";

            DateTime? filtroDataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        // The DataCadastro column carries a range: its search value is the start
                        // date, and its regex slot (read below) is the end date.
                        filtroDataInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            DateTime? filtroDataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        // The literal "false", in any letter case, in the regex slot is treated as
                        // no end date.
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            filtroDataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }

            // DataInicio and DataEntrega filters match a single day exactly rather than a range.
            DateTime? filtroDataInicioIS = null;
            if (datatable.columns.Find(x => x.data == "DataInicio") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataInicio").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataInicio").search.value))
                    {
                        filtroDataInicioIS = datatable.columns.Find(x => x.data == "DataInicio").search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            DateTime? filtroDataInicioIE = null;
            if (datatable.columns.Find(x => x.data == "DataEntrega") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataEntrega").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataEntrega").search.value))
                    {
                        filtroDataInicioIE = datatable.columns.Find(x => x.data == "DataEntrega").search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            // One shared FROM/WHERE text feeds both the optional count and the page query, so both
            // see the same filters. Dates are compared after CAST AS DATE, so the time of day is
            // ignored and a row stamped late on the end date still matches. Each nullable
            // parameter switches its condition off when NULL, and an empty @Search switches off
            // the multi-column text search.
            string clausulaWhere = $@"       FROM OrdemdeServico o WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = o.PessoaID
                                LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = o.CanceladoID
                                WHERE o.EmpresaID = @EmpresaID 
                                {(filtroDataInicio.HasValue ? "AND CAST(o.DataCadastro AS DATE) >= '" + filtroDataInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(filtroDataFim.HasValue ? "AND CAST(o.DataCadastro AS DATE) <= '" + filtroDataFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(filtroDataInicioIS.HasValue ? "AND CAST(o.DataInicio AS DATE) = '" + filtroDataInicioIS.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(filtroDataInicioIE.HasValue ? "AND CAST(o.DataEntrega AS DATE) = '" + filtroDataInicioIE.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {_cancelado}
                                AND (@NumeroOS IS NULL OR o.NumeroOS LIKE '%' + @NumeroOS + '%' )
								AND (@RazaoSocial IS NULL OR p.RazaoSocial LIKE '%' + @RazaoSocial + '%' )
								AND (@StatusOrdem IS NULL OR o.StatusOrdem LIKE '%' + @StatusOrdem + '%' )
								AND (@FormaPagamento IS NULL OR o.FormaPagamento LIKE '%' + @FormaPagamento + '%' )
								AND (@Responsavel IS NULL OR o.Responsavel LIKE '%' + @Responsavel + '%' )
                                AND (@Search = '' 
                                    OR o.NumeroOS LIKE '%' + @Search + '%' 
                                    OR o.DescricaoProblema LIKE '%' + @Search + '%'
									OR p.RazaoSocial LIKE '%' + @Search + '%'  
									OR o.StatusOrdem LIKE '%' + @Search + '%'  
									OR o.FormaPagamento LIKE '%' + @Search + '%' 
									OR o.Equipamento LIKE '%' + @Search + '%' 
									OR o.NumeroSerie LIKE '%' + @Search + '%'
									OR o.Marca LIKE '%' + @Search + '%'
									OR o.Modelo LIKE '%' + @Search + '%'
									OR o.Responsavel LIKE '%' + @Search + '%'
                                )
                                ";

            // The total is counted only when the caller sends `recordsTotal` as 0. Otherwise the
            // caller's earlier count is echoed back as a literal in the SELECT below.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine(clausulaWhere + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the full filtered count. The ValorTotal subquery is NULL for an order with no items.
            sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                COUNT_BIG(1) OVER() AS Resultados, 
                o.OrdemServicoID, o.GUID, o.NumeroOS, p.RazaoSocial, o.DescricaoProblema, o.DataInicio, o.DataEntrega, o.DataAgendamento, o.Responsavel, o.FormaPagamento, 
                (SELECT SUM(os.ValorTotal) FROM OrdemdeServicoItens os WHERE os.OrdemServicoID = o.OrdemServicoID) AS ValorTotal, 
                o.StatusOrdem, o.Cancelado, o.DataCadastro, uc.Nome AS Cadastro 
                ");
            sb.AppendLine(clausulaWhere);
            // Only the first sort entry is used; its column index picks the column definition
            // whose data name becomes the ORDER BY field.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var field = datatable.columns[order.column];
                var campo = field.data;
                // A sort on GUID is redirected to o.OrdemServicoID.
                if (field.data == "GUID")
                {
                    campo = "o.OrdemServicoID";
                }
                // Only names made of letters, digits, '_' and '.' reach the ORDER BY text.
                // Anything else becomes ordinal 1, the first output column, which holds the same
                // total on every row.
                if (string.IsNullOrEmpty(campo) || !campo.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                {
                    campo = "1";
                }
                // Any direction other than "asc", in any letter case, sorts descending.
                var direcao = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                sb.AppendLine($"ORDER BY {campo} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, the same ordinal-1 descending ordering is used.
                sb.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed. A null search object or an empty value becomes '',
            // which the WHERE text treats as no search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // An empty column search becomes DBNull, which makes the matching "@X IS NULL OR"
            // condition pass every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroOS", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroOS").search.value) ? (object)DBNull.Value : (datatable.columns.Find(x => x.data == "NumeroOS").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "RazaoSocial").search.value) ? (object)DBNull.Value : (datatable.columns.Find(x => x.data == "RazaoSocial").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@StatusOrdem", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "StatusOrdem").search.value) ? (object)DBNull.Value : (datatable.columns.Find(x => x.data == "StatusOrdem").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@FormaPagamento", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "FormaPagamento").search.value) ? (object)DBNull.Value : (datatable.columns.Find(x => x.data == "FormaPagamento").search.value.Trim() ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Responsavel", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Responsavel").search.value) ? (object)DBNull.Value : (datatable.columns.Find(x => x.data == "Responsavel").search.value.Trim() ?? ""));

            // On failure or a null table, the empty list is returned and the counts on `datatable`
            // are left as they were.
            ErrorComando ec = new();
            DataTable tb = _cn.ExecutaSelect(ref ec);
            if (ec.Success && tb != null)
            {
                if (tb.Rows.Count > 0)
                {
                    foreach (DataRow r in tb.Rows)
                    {
                        Classes.AcessoDados.Cadastros.OrdemdeServico ent = new Classes.AcessoDados.Cadastros.OrdemdeServico();
                        // OrdemServicoID is parsed from text, so any integer column type that fits
                        // a long is accepted.
                        ent.OrdemServicoID = long.Parse(r["OrdemServicoID"].ToString());
                        ent.GUID = (Guid?)r["GUID"];
                        ent.NumeroOS = (int)r["NumeroOS"];
                        ent.RazaoSocial = r["RazaoSocial"].ToString();
                        ent.DescricaoProblema = r["DescricaoProblema"].ToString();
                        // A DBNull value renders as an empty string through ToString(), which is
                        // the test used here for a missing date.
                        ent.DataInicio = r["DataInicio"].ToString() != "" ? (DateTime?)r["DataInicio"] : null;
                        ent.DataEntrega = r["DataEntrega"].ToString() != "" ? (DateTime?)r["DataEntrega"] : null;
                        ent.DataAgendamento = r["DataAgendamento"].ToString() != "" ? (DateTime?)r["DataAgendamento"] : null;
                        ent.Responsavel = r["Responsavel"].ToString();
                        ent.FormaPagamento = (int)r["FormaPagamento"];
                        // Orders without items get a ValorTotal of 0 instead of null.
                        ent.ValorTotal = r["ValorTotal"] == DBNull.Value ? 0 : (decimal)r["ValorTotal"];
                        ent.StatusOrdem = (int)r["StatusOrdem"];
                        ent.Cancelado = (bool)r["Cancelado"];
                        ent.DataCadastro = (DateTime)r["DataCadastro"];
                        ent.Cadastro = r["Cadastro"].ToString();
                        lstOrdemdeServico.Add(ent);
                    }

                    // The counts are read from the first row because every row carries the same
                    // values. When the page is empty, neither count is updated.
                    datatable.recordsTotal = tb.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                    datatable.recordsFiltered = tb.Rows[0]["Resultados"].GetValue<long>(0);
                }
            }

            return lstOrdemdeServico;
        }
    }
}
