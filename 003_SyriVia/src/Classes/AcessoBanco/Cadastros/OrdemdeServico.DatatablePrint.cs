/*
 * Loads every service order of the current user's company that matches the filter values on a
 * dynamic datatable object, and maps each row to a data object for printing. One FROM/WHERE text
 * is built once and reused in a single SQL batch, first to count the matches into @QuantidadeTotal
 * and then to select the rows with their joined user and client names. The filter values go in as
 * parameters on the shared `_cn.ComandoSQL`, except the date filters, which are written into the
 * SQL as literals. The query is run with `ExecutaSelect`, and each returned row becomes one list
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoBanco.Cadastros;
using static System.Net.Mime.MediaTypeNames;
using System.Diagnostics.Metrics;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class OrdemdeServico
    {

        /// <summary>
        /// Returns null when there is no logged-in user. Returns an empty list when the query fails
        /// or finds no rows. There is no paging, so every matching row is returned.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.OrdemdeServico> SelectDataToDatatablePrint(dynamic datatable)
        {
            // `_userBO.EmpresaID` scopes the whole query to one company, so nothing can run
            // without it.
            if (_userBO == null)
                return null;

            var Lista = new List<Classes.AcessoDados.Cadastros.OrdemdeServico>();

            var sb = new StringBuilder();

            // A null result is sent as DBNull, which makes `@Cancelado IS NULL` true, so cancelled
            // and active orders both pass.
            bool? Cancelado = NormalizeCanceladoFilter(datatable.Cancelado);

            // Each date filter is converted only when its string is non-empty. A null result drops
            // its AND line from the SQL entirely.
            DateTime? DataInicioI = datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni) ? (DateTime?)SNExtensions.GetValue<DateTime?>(datatable.DataIni, null) : null;
            DateTime? DataFimF = datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim) ? (DateTime?)SNExtensions.GetValue<DateTime?>(datatable.DataFim, null) : null;
            DateTime? DataInicioOSI = datatable.DataInicioOS != null && !string.IsNullOrEmpty(datatable.DataInicioOS) ? (DateTime?)SNExtensions.GetValue<DateTime?>(datatable.DataInicioOS, null) : null;
            DateTime? DataPrevisaoEntregaF  = datatable.PrevEntrega != null && !string.IsNullOrEmpty(datatable.PrevEntrega) ? (DateTime?)SNExtensions.GetValue<DateTime?>(datatable.PrevEntrega, null) : null;

            // Casting to DATE ignores the time of day. The DataCadastro range is inclusive at both
            // ends, while DataInicio and DataEntrega must fall on exactly the given day. The count
            // and the select share this text, so both apply the same filters.
            var whereClause = $@"       FROM OrdemdeServico o WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = o.PessoaID
                                LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = o.CanceladoID
                                WHERE o.EmpresaID = @EmpresaID 
                                {(DataInicioI == null ? "" : "AND CAST(o.DataCadastro AS DATE) >= '" + DataInicioI.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFimF == null ? "" : "AND CAST(o.DataCadastro AS DATE) <= '" + DataFimF.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataInicioOSI == null ? "" : "AND CAST(o.DataInicio AS DATE) = '" + DataInicioOSI.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataPrevisaoEntregaF == null ? "" : "AND CAST(o.DataEntrega AS DATE) = '" + DataPrevisaoEntregaF.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Cancelado IS NULL OR o.Cancelado = @Cancelado)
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

            // Because the select below has no paging, @QuantidadeTotal always equals the
            // COUNT_BIG(1) OVER() column. Neither column is read when the rows are mapped.
            sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sb.AppendLine(whereClause + "); ");

            // The correlated SUM returns NULL for an order with no items; the mapping turns that
            // NULL into zero.
            sb.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                o.OrdemServicoID, o.GUID, o.EmpresaID, o.PessoaID, p.RazaoSocial, o.StatusOrdem, o.DataInicio, o.DataEntrega, o.Responsavel, 
                o.Equipamento, o.NumeroSerie, o.Marca, o.Modelo, o.DescricaoProblema, o.Observacao, o.FormaPagamento, 
				(SELECT SUM(os.ValorTotal) from OrdemdeServicoItens os WHERE os.OrdemServicoID = o.OrdemServicoID) as ValorTotal, 
				o.NumeroOS, o.DataAgendamento, 
                o.CadastroID, o.DataCadastro, o.Cancelado, o.CanceladoID, o.DataCancelado, uc.Nome as Cadastro, uca.Nome as Cancelador
                ");

            sb.AppendLine(whereClause);

            // OrderColumn goes into the SQL text directly, so it is checked first. "GUID" sorts by
            // the numeric ID instead. The pattern accepts alias-qualified names such as
            // `o.NumeroOS`. Anything else falls back to ordinal 1, the constant QuantidadeTotal
            // column, so no real ordering is applied.
            if (datatable.Order != null)
            {
                string strOrderColumnTemp = datatable.OrderColumn;
                if (strOrderColumnTemp == "GUID")
                    strOrderColumnTemp = "o.OrdemServicoID";

                if (strOrderColumnTemp == null || !Regex.IsMatch(strOrderColumnTemp, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                    strOrderColumnTemp = "1";

                // Only a case-insensitive "desc" gives DESC; every other value, including an empty
                // one, gives ASC.
                string strOrderTemp = ((string)datatable.Order).ToUpper() == "DESC" ? "DESC" : "ASC";

                sb.AppendLine($@"ORDER BY {strOrderColumnTemp} {strOrderTemp} ");
            }
            else
                sb.AppendLine(@"ORDER BY 1 ASC ");

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Cancelado", Cancelado.HasValue ? (object)Cancelado.Value : System.DBNull.Value);

            // A null or empty search is sent as "". A search of only spaces trims to "" as well,
            // and "" makes `@Search = ''` true, which turns off the text search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null && !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "");
            // Apart from @Responsavel, which sends DBNull when blank, these filters are sent as ""
            // rather than DBNull, so the IS NULL branch is not taken.
            // LIKE '%' + '' + '%' then matches every non-null value of the column, while rows
            // where that column is NULL are excluded.
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.RazaoSocial != null ? datatable.RazaoSocial.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@StatusOrdem", datatable.StatusOrdem != null ? datatable.StatusOrdem.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@FormaPagamento", datatable.FormaPagamento != null ? datatable.FormaPagamento.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Responsavel", datatable.Responsavel != null && !string.IsNullOrWhiteSpace(datatable.Responsavel) ? (object)datatable.Responsavel.Trim() : System.DBNull.Value);

            var errorCmd = new ErrorComando();
            // Failures come back through `errorCmd` and are not thrown, so the success check below
            // is the only error handling.
            var dt = _cn.ExecutaSelect(ref errorCmd);

            if (errorCmd.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    var item = new Classes.AcessoDados.Cadastros.OrdemdeServico();
                     // The direct casts need the exact SQL types (int, bigint, bit, datetime,
                     // uniqueidentifier). A column stored as a different type throws
                     // InvalidCastException for the whole call. The ID alone is parsed through its
                     // string form.
                     item.OrdemServicoID = long.Parse(row["OrdemServicoID"].ToString());
                     item.GUID = (Guid)row["GUID"];
                     item.EmpresaID = (int)row["EmpresaID"];
                     item.PessoaID = (long)row["PessoaID"];
                     item.StatusOrdem = (int)row["StatusOrdem"];
                     // For these nullable columns, DBNull.ToString() gives "", so the empty-string
                     // test detects SQL NULL.
                     item.DataInicio        = row["DataInicio"].ToString() == "" ? null : (DateTime?)row["DataInicio"];
                     item.DataEntrega       = row["DataEntrega"].ToString() == "" ? null : (DateTime?)row["DataEntrega"];
                     // Text columns that are NULL become "" rather than null.
                     item.Responsavel       = row["Responsavel"].ToString();
                     item.Equipamento       = row["Equipamento"].ToString();
                     item.NumeroSerie       = row["NumeroSerie"].ToString();
                     item.Marca             = row["Marca"].ToString();
                     item.Modelo            = row["Modelo"].ToString();
                     item.DescricaoProblema = row["DescricaoProblema"].ToString();
                     item.Observacao        = row["Observacao"].ToString();
                     item.FormaPagamento    = (int)row["FormaPagamento"];
                     // A DBNull total, meaning an order with no items, becomes 0. Any other value
                     // must be decimal.
                     item.ValorTotal        = row["ValorTotal"] == System.DBNull.Value ? 0m : (decimal)row["ValorTotal"];
                     item.NumeroOS          = (int)row["NumeroOS"];
                     item.DataAgendamento   = row["DataAgendamento"].ToString() == "" ? null : (DateTime?)(row["DataAgendamento"]);
                     item.Cadastro          = row["Cadastro"].ToString();
                     item.CadastroID        = (int)row["CadastroID"];
                     item.DataCadastro      = (DateTime)row["DataCadastro"];
                     // Cancelador comes from the LEFT JOIN, so it is "" for orders that were never
                     // cancelled.
                     item.Cancelador        = row["Cancelador"].ToString();
                     item.Cancelado         = (bool)row["Cancelado"];
                     // CanceladoID is set to null when the column is NULL, which also keeps the
                     // (int?) cast from seeing DBNull.
                     item.CanceladoID       = row["CanceladoID"].ToString() == "" ? null : (int?)(row["CanceladoID"]);
                     item.DataCancelado     = row["DataCancelado"].ToString() == "" ? null : (DateTime?)(row["DataCancelado"]);
                    item.RazaoSocial = row["RazaoSocial"].ToString();

                    Lista.Add(item);
                }
            }

            // The list keeps the row order given by the ORDER BY clause built above.
            return Lista;
        }

    }
}
