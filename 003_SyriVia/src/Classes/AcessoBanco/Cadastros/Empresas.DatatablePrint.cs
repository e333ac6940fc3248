/*
 * Builds and runs one SQL Server batch that lists companies for a printable table view, filtered
 * by the datatable object's fields and by a company scope, and maps each row to a data object.
 * Filter values reach the SQL in two ways. Free-text fields are sent as command parameters. Status
 * values, dates, the financial-status filter and the sort are checked or formatted and then
 * spliced into the SQL text. One shared FROM/WHERE block is used twice: first to count the matches
 * into @QuantidadeTotal, then to select the rows. Every row that matches is returned, because the
 * query has no paging.
 */
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        public List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> SelectDataToDatatablePrint(dynamic datatable, long? pessoaPagadoraId = null, int? empresaId = null)
        {
            // Without a user context the method returns null rather than an empty list, so callers
            // must handle both.
            if (_userBO == null)
            {
                return null;
            }

            List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> listEmpresas = new List<SyriVia.Classes.AcessoDados.Cadastros.Empresas>();
            StringBuilder sbList = new StringBuilder();
            string selectColumnsOpcionais = GetEmpresaOptionalColumnsSelect("e");
            List<string> empresaScopePredicates = new List<string>();
            // The helper is given the command's parameter collection before any query text exists.
            // It must therefore act on the same _cn command that is executed below.
            AddCompanyScopePredicates(empresaScopePredicates, _cn.ComandoSQL.Parameters, pessoaPagadoraId, empresaId);
            // An empty scope list adds nothing to the query. Two predicates a and b become "AND a
            // AND b".
            string empresaScopeClause = empresaScopePredicates.Count == 0 ? "" : "AND " + string.Join(" AND ", empresaScopePredicates);
            string statusFilterValues = "";
            if (datatable.Status != null)
            {
                statusFilterValues = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));
            }
            // Only digits, commas, single quotes and whitespace are accepted. For example, "0,1"
            // passes and becomes " AND e.Cancelada in (0,1)". Any other character drops the status
            // filter entirely instead of failing.
            if (!string.IsNullOrEmpty(statusFilterValues) && !Regex.IsMatch(statusFilterValues, @"^[0-9,'\s]+$"))
            {
                statusFilterValues = "";
            }
            statusFilterValues = string.IsNullOrEmpty(statusFilterValues) ? "" : " AND e.Cancelada in (" + statusFilterValues + ")";
            string financialStatusRaw = datatable.StatusFinanceiro != null ? SNExtensions.GetValue<string>(datatable.StatusFinanceiro, "") : "";
            string financialStatusSetup = BuildFinancialStatusFilterSetup(financialStatusRaw);
            string financialStatusFilter = BuildFinancialStatusFilter(financialStatusRaw);
            DateTime? dataInicial = null;
            // A null DataIni and an empty DataIni are both treated as "no lower bound". The same
            // holds for DataFim below.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                dataInicial = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }

            DateTime? dataFinal = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                dataFinal = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }
            // The dates are written as yyyy-MM-dd and compared against the day part of
            // CadastroData. Both bounds are inclusive, so equal start and end dates select the
            // companies registered on that single day. @Search is tested only against '' because
            // it is always sent as a string.
            string sqlComplementTEMP =
                $@"            FROM Empresas e WITH (NOLOCK)
                                LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = e.PaisID
							    LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = e.MunicipioID
                                WHERE 
                                (@RazaoSocial IS NULL OR @RazaoSocial = '' OR e.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR e.NomeFantasia LIKE '%' + @RazaoSocial + '%' )
                                {(dataInicial.HasValue ? "AND CAST(e.CadastroData AS DATE) >= '" + dataInicial.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dataFinal.HasValue ? "AND CAST(e.CadastroData AS DATE) <= '" + dataFinal.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {statusFilterValues}
                                {financialStatusFilter}
                                {empresaScopeClause}
                                AND (@CNPJ IS NULL OR @CNPJ = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ) + '%')
                                AND (@EmailContato IS NULL OR @EmailContato = '' OR e.EmailContato LIKE '%' + @EmailContato + '%')
                                AND (@Estado IS NULL OR @Estado = '' OR e.UF LIKE '%' + @Estado + '%')
								AND (@Cidade IS NULL OR @Cidade = '' OR m.Codigo LIKE '%' + @Cidade + '%')
                                AND (@Search = '' 
                                    OR e.RazaoSocial LIKE '%' + @Search + '%' 
                                    OR e.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR e.EmailContato LIKE '%' + @Search + '%')
                                ";

            sbList.AppendLine(financialStatusSetup);
            // The count comes from the same WHERE as the row select below. Because nothing is
            // paged, QuantidadeTotal and the windowed Resultados column give the same number.
            sbList.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sbList.AppendLine(sqlComplementTEMP + "); ");
            sbList.AppendLine($@"
                SELECT  @QuantidadeTotal AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.TipoEmpresa, e.CNPJ, e.IE, e.IM, e.Site, e.EmailContato, e.Telefone, e.Celular, e.Fax, e.Logradouro, e.Numero, 
                e.Complemento, e.Bairro, e.PaisID, pa.Codigo as CodigoPais, m.Codigo as CodigoMunicipio, e.MunicipioID, e.UF, e.CEP, e.SistTributacao, e.SeguimentoEmpresa, e.SeguimentoOutro, e.TesteContato, e.Sac, e.CodFistel, 
                e.Skype, {selectColumnsOpcionais}, e.CadastroData, e.CadastroIP
                ");
            sbList.AppendLine(sqlComplementTEMP);

            if (datatable.Order != null)
            {
                string column = datatable.OrderColumn;
                if (column == "GUID")
                {
                    column = "p.PessoaID";
                }
                // The column name is limited to letters, digits, underscores, dots and brackets. A
                // null or non-matching value falls back to ordinal 1, which is the first column of
                // the select list.
                if (column == null || !Regex.IsMatch(column, @"^[A-Za-z0-9_\.\[\]]+$"))
                {
                    column = "1";
                }
                // Direction is compared after upper-casing, so "desc" is accepted. Any other text
                // becomes ASC.
                string orderDirection = datatable.Order.ToUpper();
                if (orderDirection != "ASC" && orderDirection != "DESC")
                {
                    orderDirection = "ASC";
                }
                sbList.AppendLine("ORDER BY " + column + " " + orderDirection + " ");
            }
            else
            {
                sbList.AppendLine("ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = sbList.ToString();
            // A null or empty input is sent as "", never as DB NULL. An empty value skips that
            // filter, so rows with a NULL column still match.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (string.IsNullOrEmpty(datatable.Search) ? "" : datatable.Search.Trim() ?? "") : "");
            // Each filter field is trimmed, so input made only of spaces becomes "" and its filter
            // is skipped.
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.RazaoSocial != null ? datatable.RazaoSocial.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJ", datatable.CNPJ != null ? datatable.CNPJ.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@EmailContato", datatable.EmailContato != null ? datatable.EmailContato.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Estado", datatable.Estado != null ? datatable.Estado.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Cidade", datatable.Cidade != null ? datatable.Cidade.Trim() ?? "" : "");

            ErrorComando erroComando = new ErrorComando();
            // The result is used only when the command succeeded and returned at least one row. On
            // an error or an empty result, the empty list created earlier is returned, not null.
            DataTable listaDataTable = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success && listaDataTable != null && listaDataTable.Rows.Count > 0)
            {
                foreach (DataRow row in listaDataTable.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas();
                    // EmpresaID is parsed from its text form, while PaisID, MunicipioID,
                    // SistTributacao, TesteContato and CadastroData below use direct casts. Those
                    // casts need non-null values of the matching type, and a DBNull in any of
                    // those columns throws.
                    emp.EmpresaID = int.Parse(row["EmpresaID"].ToString());
                    emp.RazaoSocial = row["RazaoSocial"].ToString();
                    emp.NomeFantasia = row["NomeFantasia"].ToString();
                    emp.TipoEmpresa = row["TipoEmpresa"].ToString();
                    emp.CNPJ = row["CNPJ"].ToString();
                    emp.IE = row["IE"].ToString();
                    emp.IM = row["IM"].ToString();
                    emp.Site = row["Site"].ToString();
                    emp.EmailContato = row["EmailContato"].ToString();
                    emp.Telefone = row["Telefone"].ToString();
                    emp.Celular = row["Celular"].ToString();
                    emp.Fax = row["Fax"].ToString();
                    emp.Logradouro = row["Logradouro"].ToString();
                    emp.Numero = row["Numero"].ToString();
                    emp.Complemento = row["Complemento"].ToString();
                    emp.Bairro = row["Bairro"].ToString();
                    emp.PaisID = (int)row["PaisID"];
                    emp.CodigoPais = row["CodigoPais"].ToString();
                    emp.MunicipioID = (int)row["MunicipioID"];
                    emp.CodigoMunicipio = row["CodigoMunicipio"].ToString();
                    emp.UF = row["UF"].ToString();
                    emp.CEP = row["CEP"].ToString();
                    emp.SistTributacao = (int)row["SistTributacao"];
                    // A DBNull turns into "" through ToString, so a missing segment maps to 99.
                    emp.SeguimentoEmpresa = row["SeguimentoEmpresa"].ToString() == "" ? 99 : (int)row["SeguimentoEmpresa"];
                    emp.SeguimentoOutro = row["SeguimentoOutro"].ToString();
                    emp.TesteContato = (bool)row["TesteContato"];
                    emp.Sac = row["Sac"].ToString();
                    emp.CodFistel = row["CodFistel"].ToString();
                    emp.Skype = row["Skype"].ToString();
                    // This call receives the row after the fixed columns have been read. The
                    // select list at the top includes the columns from
                    // GetEmpresaOptionalColumnsSelect for the same alias "e".
                    PreencherCamposOpcionais(row, emp);
                    emp.CadastroData = (DateTime)row["CadastroData"];
                    emp.CadastroIP = row["CadastroIP"].ToString();
                    listEmpresas.Add(emp);
                }
            }

            // Rows come back in the SQL ORDER BY sequence, since each one is appended as it is
            // read.
            return listEmpresas;
        }
    }
}
