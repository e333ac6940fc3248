/*
 * Builds and runs one filtered, sorted SQL query over the NATOP rows of the current user's
 * company. Each row is joined to Users for the creator's name and to NaturezaOperecao for its code
 * and description, then mapped into a data-layer NATOP object for printing. The same FROM/WHERE
 * text is used twice, once inside a COUNT_BIG that sets @QuantidadeTotal and once for the row
 * select, so the total and the rows share identical filters. The date bounds, the IPI "XX" choice
 * and the sort clause are written into the SQL text, while the other filters are bound as
 * parameters on the shared _cn command before ExecutaSelect runs it.
 */
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP
    {
        /// <summary>
        /// Returns null when no user is set. It returns an empty list when the query fails or finds
        /// nothing, and otherwise one object per row in the query's order.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null)
                return null;

            List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> listReturn = new();

            StringBuilder strCommand = new();

            // When NormalizeStatusFilter yields null, @Status is bound as DBNull below, so the
            // Ativo condition passes for every row.
            bool? Situacao = NormalizeStatusFilter(datatable.Status);

            DateTime? DataIni = null;
            // A date is parsed only when text is present. If GetValue falls back to null, that
            // bound is left out of the WHERE clause.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);

            // Only the exact value "XX" matters here: it switches the IPI condition to rows whose
            // IPI_CST is null or empty, instead of a LIKE match.
            string CST_IPI = "";
            if (datatable.IPI_CST != null && !string.IsNullOrEmpty(datatable.IPI_CST))
                CST_IPI = SNExtensions.GetValue<string>(datatable.IPI_CST, "");

            // The dates are embedded as yyyy-MM-dd literals compared against the date part of
            // DataCadastro. Text filters are bound as "" rather than null, so their IS NULL branch
            // does not apply, and LIKE '%' + '' + '%' matches any non-null value. An empty @Search
            // skips the whole free-text block.
            string from = $@"       FROM NATOP n WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = n.CadastroID
                                INNER JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = n.NaturezaID
                                WHERE n.EmpresaID = @EmpresaID 
                                {(!DataIni.HasValue ? "" : "AND CAST(n.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(n.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Status IS NULL OR n.Ativo = @Status)
                                AND (@Codigo IS NULL OR n.Codigo LIKE '%' + @Codigo + '%' )
								AND (@NaturezaOperacao IS NULL OR no.Codigo + ' - ' + no.Descricao LIKE '%' + @NaturezaOperacao + '%' )
                                AND (@ICMS_CST IS NULL OR n.ICMS_CST LIKE '%' + @ICMS_CST + '%' )
                                {(CST_IPI == "XX" ? " AND (n.IPI_CST IS NULL OR n.IPI_CST = '')" : "AND(n.IPI_CST IS NULL OR n.IPI_CST LIKE '%' + @IPI_CST + '%')")}
                                AND (@PIS_CST IS NULL OR n.PIS_CST LIKE '%' + @PIS_CST + '%' )
                                AND (@COFINS_CST IS NULL OR n.COFINS_CST LIKE '%' + @COFINS_CST + '%' )
                                AND (@Search = '' 
                                    OR n.Codigo LIKE '%' + @Search + '%'
                                    OR n.ICMS_CST LIKE '%' + @Search + '%'
                                    OR n.IPI_CST LIKE '%' + @Search + '%'
                                    OR n.PIS_CST LIKE '%' + @Search + '%'
                                    OR n.COFINS_CST LIKE '%' + @Search + '%'
									OR no.Codigo LIKE '%' + @Search + '%'
									OR no.Descricao LIKE '%' + @Search + '%'
                                )
                                ";

            // The total comes from the same FROM text, so it applies every filter. Resultados,
            // from COUNT_BIG(1) OVER(), counts the rows the second select returns.
            strCommand.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            strCommand.AppendLine(from + "); ");

            strCommand.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                n.NATOPID, n.GUID, n.EmpresaID, n.NaturezaID, no.Codigo as CFOP, no.Descricao, no.Codigo + ' - ' + no.Descricao as NaturezaOperacao , n.Codigo, n.ICMS_CST, n.IPI_Sujeito, n.IPI_CST, n.IPI_CodEnquadramento, 
                n.PIS_CST, n.COFINS_CST, n.ICMS_Calc_INTerestadual, n.ICMS_Calc_INTerestadualPossui, n.Codigo_Beneficio, n.Ativo, n.CadastroID, n.DataCadastro, 
                uc.Nome as Cadastro
                ");

            strCommand.AppendLine(from);

            if ((datatable.Order != null))
            {
                string column = datatable.OrderColumn;
                // The GUID column is sorted by NATOPID instead.
                if (column == "GUID") column = "n.NATOPID";
                // The pattern accepts a plain name or one alias-qualified name such as n.Codigo.
                // Anything else becomes ordinal 1, the first selected column.
                if (column == null || !Regex.IsMatch(column, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$")) column = "1";
                // The comparison ignores case, and any value other than DESC gives ASC.
                string order = datatable.Order.ToUpper() == "DESC" ? "DESC" : "ASC";
                strCommand.AppendLine($"ORDER BY {column} {order} ");
            }
            else
            {
                strCommand.AppendLine("ORDER BY 1 ASC ");
            }

            // The text and parameters are set on the command held by _cn, which ExecutaSelect then
            // runs. @IPI_CST is bound even when the XX branch leaves it out of the text.
            _cn.ComandoSQL.CommandText = strCommand.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Typed as Bit so a missing status is sent as DBNull and the @Status IS NULL test
            // succeeds.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", System.Data.SqlDbType.Bit) { Value = (Situacao.HasValue ? (object)Situacao.Value : System.DBNull.Value) });
            // Each text filter is trimmed, and null input becomes "".
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search != null ? datatable.Search : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", (datatable.Codigo != null ? datatable.Codigo : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@ICMS_CST", (datatable.ICMS_CST != null ? datatable.ICMS_CST : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@IPI_CST", (datatable.IPI_CST != null ? datatable.IPI_CST : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@PIS_CST", (datatable.PIS_CST != null ? datatable.PIS_CST : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@COFINS_CST", (datatable.COFINS_CST != null ? datatable.COFINS_CST : "")?.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NaturezaOperacao", (datatable.NaturezaOperacao != null ? datatable.NaturezaOperacao : "")?.Trim() ?? "");

            ErrorComando errorComand = new();
            var resultado = _cn.ExecutaSelect(ref errorComand);

            // An error or an empty result leaves the list empty rather than returning null.
            if (errorComand.Success && resultado != null && resultado.Rows.Count > 0)
            {
                foreach (System.Data.DataRow rw in resultado.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.NATOP obj = new();

                    // NATOPID is parsed from its text form, so any integer column type works. The
                    // direct casts below expect non-null values of exactly those types.
                    obj.NATOPID = long.Parse(rw["NATOPID"].ToString());
                    obj.GUID = (Guid)rw["GUID"];
                    obj.EmpresaID = (int)rw["EmpresaID"];
                    obj.NaturezaID = (int)rw["NaturezaID"];
                    obj.Codigo = rw["Codigo"].ToString();
                    obj.ICMS_CST = rw["ICMS_CST"].ToString();
                    obj.IPI_Sujeito = (bool)rw["IPI_Sujeito"];
                    obj.IPI_CST = rw["IPI_CST"].ToString();
                    obj.IPI_CodEnquadramento = rw["IPI_CodEnquadramento"].ToString();
                    obj.PIS_CST = rw["PIS_CST"].ToString();
                    obj.COFINS_CST = rw["COFINS_CST"].ToString();
                    obj.ICMS_Calc_INTerestadual = (bool)rw["ICMS_Calc_INTerestadual"];
                    obj.ICMS_Calc_INTerestadualPossui = (bool)rw["ICMS_Calc_INTerestadualPossui"];
                    obj.Codigo_Beneficio = rw["Codigo_Beneficio"].ToString();
                    obj.Ativo = (bool)rw["Ativo"];
                    obj.Cadastro = rw["Cadastro"].ToString();
                    obj.CadastroID = (int)rw["CadastroID"];
                    obj.DataCadastro = (DateTime)rw["DataCadastro"];
                    // Cfop and CfopDescricao come from the joined NaturezaOperecao columns aliased
                    // CFOP and Descricao.
                    obj.Cfop = rw["CFOP"].ToString();
                    obj.CfopDescricao = rw["Descricao"].ToString();

                    listReturn.Add(obj);
                }
            }

            return listReturn;
        }
    }
};
