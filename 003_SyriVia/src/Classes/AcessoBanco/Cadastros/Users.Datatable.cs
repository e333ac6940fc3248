/*
 * Builds one page of the company's user list for a server-side grid request, with its filters,
 * search, sort and counts. Column filters from the request become SQL: integer lists for Ativo and
 * TipoAcesso, and a DataCadastro range. These join a shared FROM/WHERE block that is used for an
 * optional total count and again for the paged select. Parameters are bound on the shared command
 * in _cn and the query is run. Each row is mapped to a user object, and the request's recordsTotal
 * and recordsFiltered are overwritten from the first row.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using SyriVia.BusinessObject;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Text;
using System.Data.Common;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        /// <summary>
        /// Returns null when no user context is set. Returns an empty list when the query fails and
        /// throwOnError is false. Otherwise returns the page of users and updates the counts on the
        /// passed request object.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Users> SelectDataToDatatable(DataTableAjaxPostModelBO datatable, bool throwOnError)
        {
            // _userBO supplies both the EmpresaID filter and the GUID used to flag the logged-in
            // user, so nothing can run without it.
            if (this._userBO == null) { return null; }

            List<SyriVia.Classes.AcessoDados.Cadastros.Users> objUsers = new List<SyriVia.Classes.AcessoDados.Cadastros.Users>();

            StringBuilder sQuery = new StringBuilder();

            string Ativo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    // Keeps only comma-separated entries that parse as int, after trimming. For
                    // example, "1, x,0" becomes "1,0". If nothing survives, the string stays empty
                    // and no clause is added below.
                    Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            Ativo = string.IsNullOrEmpty(Ativo) 
                ? "" 
                : $@" AND u.Ativo in ({Ativo})";

            // The start of the date range comes from the DataCadastro column's search.value.
            DateTime? SearchInicial = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        SearchInicial = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            // The end of the date range is carried in the same column's search.regex field. A
            // literal "false", in any case, means no end date.
            DateTime? SearchFinal = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            SearchFinal = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }

            string TipoAcesso = "";
            if (datatable.columns.Find(x => x.data == "TipoAcesso") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "TipoAcesso").search.value))
                {
                    // Built the same way as the Ativo list: only integer entries are kept, so
                    // "1,2" gives " AND u.TipoAcesso in (1,2)".
                    TipoAcesso = string.Join(",", datatable.columns.Find(x => x.data == "TipoAcesso").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            TipoAcesso = string.IsNullOrEmpty(TipoAcesso) 
                ? "" 
                : $@" AND u.TipoAcesso in ({TipoAcesso})";

            // This text is used twice, once inside the count and once for the page, so both see
            // identical filters. Dates compare against DataCadastro cast to DATE, which ignores
            // time of day and makes both bounds inclusive. The global search also matches the
            // status words 'Ativado'/'Desativado'. It maps admin/administrador to TipoAcesso 1 and
            // usuário/usuario to TipoAcesso 2.
            string queryUsuarios = $@"       FROM Users u WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = u.CadastroID
                                WHERE u.EmpresaID = @EmpresaID
                                AND u.UserID NOT IN (-2147483648, -2147483647, -2147483646)
                                {Ativo}
                                {TipoAcesso}
                                {(SearchInicial != null ? $@"AND CAST(u.DataCadastro AS DATE) >= '{SearchInicial?.ToString("yyyy-MM-dd")}'" : "")}
                                {(SearchFinal != null ? $@"AND CAST(u.DataCadastro AS DATE) <= '{SearchFinal?.ToString("yyyy-MM-dd")}'" : "")}
                                AND (@Codigo IS NULL OR u.UserID LIKE '%' + @Codigo + '%' )
                                AND (@Nome IS NULL OR u.Nome LIKE '%' + @Nome + '%' )
                                AND (@Login IS NULL OR u.Login LIKE '%' + @Login + '%' )
                                AND (COALESCE(@CNPJCPF, '') = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(u.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF))
                                AND (@Search = '' 
                                        OR u.UserID LIKE '%' + @Search + '%' 
                                        OR u.Nome LIKE '%' + @Search + '%' 
                                        OR u.Login LIKE '%' + @Search + '%'
                                        OR CASE WHEN u.Ativo = 1 THEN 'Ativado' ELSE 'Desativado' END LIKE '%' + @Search + '%'
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(u.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                        OR (
                                            (LOWER(@Search) LIKE '%admin%' OR LOWER(@Search) LIKE '%administrador%')
                                            AND u.TipoAcesso = 1
                                        )
                                        OR (
                                            (LOWER(@Search) LIKE '%usuário%' OR LOWER(@Search) LIKE '%usuario%')
                                            AND u.TipoAcesso = 2
                                        )
                                    )
                                ";

            // A recordsTotal of 0 makes the query count the matching rows into @QuantidadeTotal.
            // Any other value is echoed back as a literal and the count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sQuery.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sQuery.AppendLine(queryUsuarios + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so it gives every filtered row
            // rather than the page size. With 57 matches, start 50 and length 10, the query
            // returns 7 rows and each carries Resultados 57.
            sQuery.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : (datatable.recordsTotal).ToString())} AS QuantidadeTotal, 
                    COUNT_BIG(1) OVER() AS Resultados, 
                    u.UserID, u.GUID, u.EmpresaID, u.Nome, u.Login, u.Ativo, u.UserPrincipal, u.DataCadastro, uc.Nome as Cadastro, u.TipoAcesso, u.CNPJCPF
                ");

            sQuery.AppendLine(queryUsuarios);

            // Only the first sort entry is used. Its column index selects from the request's
            // columns list.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                string columnName = column.data;

                // A sort on GUID is turned into a sort on UserID.
                if(column.data == "GUID")
                {
                    columnName = "UserID";
                }

                // Any direction other than "asc" (case-insensitive) becomes DESC, so only the two
                // keywords ever reach the SQL.
                string direction = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                // The column name is wrapped in brackets, and any closing bracket inside it is
                // doubled.
                sQuery.AppendLine($@"ORDER BY [{columnName.Replace("]", "]]")}] {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, results are ordered by UserID descending, which gives a
                // stable row order across pages.
                sQuery.AppendLine($@"ORDER BY u.UserID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }


            // The command object belongs to _cn and is shared, so its text and parameters are set
            // just before execution.
            this._cn.ComandoSQL.CommandText = sQuery.ToString();

            this._cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", this._userBO.EmpresaID);

            this._cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            // An absent or blank global search becomes an empty string, which the SQL treats as
            // "no search" through @Search = ''.
            this._cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "")));
            // The UserID, Nome, Login and CNPJCPF columns must be present in the request. Find
            // returns null otherwise and the dereference throws. A null search value is bound as
            // "".
            this._cn.ComandoSQL.Parameters.AddWithValue("@Codigo", (datatable.columns.Find(x => x.data == "UserID")!.search.value == null ? "" : datatable.columns.Find(x => x.data == "UserID")!.search.value.Trim()));
            this._cn.ComandoSQL.Parameters.AddWithValue("@Nome", (datatable.columns.Find(x => x.data == "Nome")!.search.value == null ? "" : datatable.columns.Find(x => x.data == "Nome")!.search.value.Trim()));
            this._cn.ComandoSQL.Parameters.AddWithValue("@Login", (datatable.columns.Find(x => x.data == "Login")!.search.value == null ? "" : datatable.columns.Find(x => x.data == "Login")!.search.value.Trim()));
            this._cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", (datatable.columns.Find(x => x.data == "CNPJCPF")!.search.value == null ? "" : datatable.columns.Find(x => x.data == "CNPJCPF")!.search.value.Trim()));

            ErrorComando ErrorComando = new ErrorComando();
            // Failure is reported through ErrorComando rather than by an exception.
            DataTable dtResultadosSQL = this._cn.ExecutaSelect(ref ErrorComando);

            // With throwOnError false, a failure falls through and returns an empty list with the
            // request counts left untouched.
            if (throwOnError && !ErrorComando.Success)
            {
                throw new InvalidOperationException("Não foi possível consultar os usuários.");
            }

            if (ErrorComando.Success)
            {
                if (dtResultadosSQL != null)
                {
                    if (dtResultadosSQL.Rows.Count > 0)
                    {
                        foreach (DataRow drResultado in dtResultadosSQL.Rows)
                        {
                            SyriVia.Classes.AcessoDados.Cadastros.Users objUser = new SyriVia.Classes.AcessoDados.Cadastros.Users();

                            objUser.UserID = int.Parse(drResultado["UserID"].ToString()!);
                            objUser.GUID = (Guid)drResultado["GUID"];
                            // A NULL EmpresaID reads as DBNull, whose ToString() is "", so it maps
                            // to null.
                            objUser.EmpresaID = drResultado["EmpresaID"].ToString() == "" ? null : (int)drResultado["EmpresaID"];
                            objUser.Nome = drResultado["Nome"].ToString()!;
                            objUser.Login = drResultado["Login"].ToString()!;
                            // The password column is never selected, so a fixed mask is returned
                            // instead.
                            objUser.Senha = "************";
                            objUser.Ativo = (bool)drResultado["Ativo"];
                            objUser.UserPrincipal = (bool)drResultado["UserPrincipal"];
                            objUser.Cadastro = drResultado["Cadastro"].ToString()!;
                            objUser.DataCadastro = (DateTime)drResultado["DataCadastro"];
                            // Marks the row that belongs to the logged-in user by comparing GUIDs.
                            objUser.UserLogadoAtual = ((Guid)drResultado["GUID"]) == this._userBO.UserGUID;
                            objUser.TipoAcesso = int.Parse(drResultado["TipoAcesso"].ToString()!);
                            objUser.CNPJCPF = drResultado["CNPJCPF"].ToString()!;

                            objUsers.Add(objUser);
                        }

                        // Every row carries the same two counts, so the first row is enough. On an
                        // empty result these assignments are skipped and the previous counts
                        // remain.
                        datatable.recordsTotal = dtResultadosSQL.Rows[0]["QuantidadeTotal"].GetValue(0L);
                        datatable.recordsFiltered = dtResultadosSQL.Rows[0]["Resultados"].GetValue(0L);
                    }
                }
            }

            // The list is empty on failure or when no rows match.
            return objUsers;
        }
    }
}
