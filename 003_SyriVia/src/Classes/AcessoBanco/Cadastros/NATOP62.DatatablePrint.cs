/*
 * Builds and runs one SQL batch that lists the NATOP62 records of the current user's company for
 * printing, with date, status, per-column and free-text filters, and maps each result row to a
 * data object. The FROM/WHERE text in sqlcount is used twice: first inside a COUNT_BIG that sets
 * @QuantidadeTotal, then after the main SELECT, so the total and the listed rows see the same
 * joins and filters. The finished text and its parameters go onto _cn.ComandoSQL, ExecutaSelect
 * runs them, and the rows come back as a list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP62
    {
        public List<Classes.AcessoDados.Cadastros.NATOP62> SelectDataToDatatablePrint(dynamic datatable)
        {
            // With no user there is no EmpresaID to scope the query, so this returns null rather
            // than an empty list, and callers must handle both outcomes.
            if (_userBO == null) return null;
            List<Classes.AcessoDados.Cadastros.NATOP62> Lista = new List<Classes.AcessoDados.Cadastros.NATOP62>();
            System.Text.StringBuilder autstrQuerysched = new System.Text.StringBuilder();

            // A null result is later sent as DBNull for @Status, which the WHERE clause reads as
            // no status filter.
            bool? Status = NormalizeStatusFilter(datatable.Status);
            DateTime? DataIni = null;
            // A missing or empty date string leaves the bound null, and then no date condition is
            // added to the WHERE text.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }
            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }
            // Rows with NFComSVA = 1 show 'NATOP SVA'; other rows join code and description with "
            // - " only when both are non-empty, so code "X1" with description "Venda" gives "X1 -
            // Venda" and code "X1" alone gives "X1". The same expression feeds the column filter,
            // the free-text search and the selected column, so a search matches the displayed
            // text.
            string naturezaOperacaoExpr = @"CASE WHEN n.NFComSVA = 1 THEN 'NATOP SVA' ELSE LTRIM(RTRIM(ISNULL(no.Codigo, '') + CASE WHEN ISNULL(no.Codigo, '') <> '' AND ISNULL(no.Descricao, '') <> '' THEN ' - ' ELSE '' END + ISNULL(no.Descricao, ''))) END";

            // SQL para contar a quantidade total de registros
            string sqlcount = @"FROM NATOP62 n WITH (NOLOCK) 
                                LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = n.CadastroID
                                LEFT JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = n.NaturezaID
                                WHERE n.EmpresaID = @EmpresaID 
                                " + (DataIni != null ? ("AND CAST(n.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-"+ "dd") + "'") : "") + @"
                                " + (DataFim != null ? ("AND CAST(n.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-"+ "dd") + "'") : "") + @"
                                AND (@Status IS NULL OR n.Ativo = @Status)
                                AND (@Codigo IS NULL OR @Codigo = '' OR n.Codigo LIKE '%' + @Codigo + '%' )
								AND (@NaturezaOperacao IS NULL OR @NaturezaOperacao = '' OR " + naturezaOperacaoExpr + @" LIKE '%' + @NaturezaOperacao + '%' )
                                AND (@ICMS_CST IS NULL OR @ICMS_CST = '' OR n.ICMS_CST LIKE '%' + @ICMS_CST + '%' )
                                AND (@PIS_CST IS NULL OR @PIS_CST = '' OR n.PIS_CST LIKE '%' + @PIS_CST + '%' )
                                AND (@COFINS_CST IS NULL OR @COFINS_CST = '' OR n.COFINS_CST LIKE '%' + @COFINS_CST + '%' )
                                AND (@Search = '' 
                                    OR n.Codigo LIKE '%' + @Search + '%'
                                    OR n.ICMS_CST LIKE '%' + @Search + '%'
                                    OR n.PIS_CST LIKE '%' + @Search + '%'
                                    OR n.COFINS_CST LIKE '%' + @Search + '%'
									OR " + naturezaOperacaoExpr + @" LIKE '%' + @Search + '%'
                                )";
            // The semicolon closing this statement comes from the next append, which also closes
            // the subquery's parenthesis.
            autstrQuerysched.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            autstrQuerysched.AppendLine(sqlcount+"); ");

            // SQL principal para listar os dados
            autstrQuerysched.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                n.NATOP62ID, n.GUID, n.EmpresaID, n.NaturezaID, n.NFComSVA, no.Codigo as CFOP, no.Descricao,
                {naturezaOperacaoExpr} as NaturezaOperacao, n.Codigo, n.ICMS_CST,
                n.PIS_CST, n.COFINS_CST, n.ICMS_Calc_INTerestadual, n.ICMS_Calc_INTerestadualPossui, n.Codigo_Beneficio, n.Ativo, n.CadastroID, n.DataCadastro,
                ISNULL(uc.Nome, '') as Cadastro
                ");
            // Reusing sqlcount here means any change to the joins or filters affects both the
            // total and the listing.
            autstrQuerysched.AppendLine(sqlcount);

            if (datatable.Order != null)
            {
                string ordercolumn = (string)datatable.OrderColumn;
				// A "GUID" sort column is replaced with the numeric key before the name check.
				if (ordercolumn == "GUID")
				{
					ordercolumn = "n.NATOP62ID";
				}
                // Only names made of letters, digits, underscores and dots go into ORDER BY; a
                // null or any other name becomes ordinal 1, the first column of the select list.
                if (ordercolumn == null || !Regex.IsMatch(ordercolumn, @"^[A-Za-z0-9_\.]+$"))
                {
                    ordercolumn = "1";
                }
                // The direction is DESC only when Order, uppercased, equals "DESC"; any other
                // value sorts ascending.
                autstrQuerysched.AppendLine($"ORDER BY {ordercolumn} "+(datatable.Order.ToUpper()=="DESC"? "DESC" : "ASC")+" ");
            }
            else
            {
                autstrQuerysched.AppendLine(@"ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = autstrQuerysched.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Typing the parameter as Bit lets DBNull reach the "@Status IS NULL" test as a null
            // bit.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", System.Data.SqlDbType.Bit) { Value = Status.HasValue ? (object)Status.Value : DBNull.Value });
            // @Search is always a string, never null, because its WHERE test checks only for ''
            // and has no IS NULL branch.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null && datatable.Search != "" ? datatable.Search.Trim() : "");
            // These filters also send "" when empty; the WHERE treats "" as no filter, so rows
            // whose column is NULL are kept.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo != null && datatable.Codigo != "" ? datatable.Codigo.Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@ICMS_CST", datatable.ICMS_CST != null && datatable.ICMS_CST != "" ? datatable.ICMS_CST.Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@PIS_CST", datatable.PIS_CST != null && datatable.PIS_CST != "" ? datatable.PIS_CST.Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@COFINS_CST", datatable.COFINS_CST != null && datatable.COFINS_CST != "" ? datatable.COFINS_CST.Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NaturezaOperacao", datatable.NaturezaOperacao != null && datatable.NaturezaOperacao != "" ? datatable.NaturezaOperacao.Trim() : "");

            var ds = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ds);
            // A failed query, a null table or zero rows all return the empty list built earlier.
            if (ds.Success == true && dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    var obj = new Classes.AcessoDados.Cadastros.NATOP62();
                    obj.NATOP62ID = long.Parse(dr["NATOP62ID"].ToString());
                    obj.GUID = (Guid?)dr["GUID"];
                    obj.EmpresaID = (int)dr["EmpresaID"];
                    obj.NaturezaID = GetNullableInt(dr["NaturezaID"]);
                    obj.NFComSVA = GetBool(dr["NFComSVA"]);
                    obj.Codigo = dr["Codigo"].ToString();
                    obj.ICMS_CST = dr["ICMS_CST"].ToString();
                    obj.PIS_CST = dr["PIS_CST"].ToString();
                    obj.COFINS_CST = dr["COFINS_CST"].ToString();
                    obj.ICMS_Calc_INTerestadual = (bool)dr["ICMS_Calc_INTerestadual"];
                    obj.ICMS_Calc_INTerestadualPossui = (bool)dr["ICMS_Calc_INTerestadualPossui"];
                    obj.Codigo_Beneficio = dr["Codigo_Beneficio"].ToString();
                    obj.Ativo = (bool)dr["Ativo"];
                    // Cadastro is already '' when no user matches, because the SELECT wraps
                    // uc.Nome in ISNULL.
                    obj.Cadastro = dr["Cadastro"].ToString();
                    obj.CadastroID = dr["CadastroID"].GetValue<int>();
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    // This is the composed text from naturezaOperacaoExpr, not a stored column.
                    obj.NaturezaOperacao = dr["NaturezaOperacao"].ToString();
                    Lista.Add(obj);
                }
            }
            return Lista;
        }
    }
}
