/*
 * Builds a filtered, sorted list of one company's users from a dynamic filter object, runs it as a
 * single SQL batch on the shared `_cn` command, and maps each row into a `Users` data object. The
 * same FROM/WHERE text is used twice: first to count every match into `@QuantidadeTotal`, then to
 * select the rows. Most filter values are bound as named parameters. Only the date bounds and the
 * sort clause are written into the SQL text itself. The query takes the company from `_userBO`,
 * and `_userBO` also supplies the GUID that marks the logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        public List<SyriVia.Classes.AcessoDados.Cadastros.Users> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without `_userBO` there is no company to scope by and no user GUID to compare, so
            // the method returns null here. Every other path returns a list, which may be empty.
            if (_userBO == null) { return null; }
            var _retorno = new List<SyriVia.Classes.AcessoDados.Cadastros.Users>();
            var _Parametros = new StringBuilder();

            // A null result means no status filter, because the SQL only tests `u.Ativo` when
            // `@Status` is not null.
            bool? status = NormalizeStatusFilter(datatable.Status);
            DateTime? diaIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                // `GetValue` falls back to null, so a date that cannot be read leaves that bound
                // out of the query.
                diaIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }
            DateTime? diaFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                diaFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }
            // As with status, null disables the `TipoAcesso` condition in the SQL.
            int? tipoAcessoFiltro = NormalizeTipoAcessoFilter(datatable.TipoAcesso);

            // The text begins at FROM so it can follow either SELECT head. Dates are compared by
            // calendar day: with `DataIni` and `DataFim` on the same day, every user registered at
            // any time on that day is included. Search also matches the label Ativado/Desativado
            // and the role words: "admin" selects `TipoAcesso` 1 and "usuario" selects
            // `TipoAcesso` 2.
            var parametros = $@"       FROM Users u WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = u.CadastroID
                                WHERE u.EmpresaID = @EmpresaID
                                AND u.UserID NOT IN (-2147483648, -2147483647, -2147483646)
                                AND (@Status IS NULL OR u.Ativo = @Status)
                                AND (@TipoAcessoFiltro IS NULL OR u.TipoAcesso = @TipoAcessoFiltro)
                                {(diaIni == null ? "" : "AND CAST(u.DataCadastro AS DATE) >= '" + ((DateTime)diaIni).ToString("yyyy-MM-dd") + "'")}
                                {(diaFim == null ? "" : "AND CAST(u.DataCadastro AS DATE) <= '" + ((DateTime)diaFim).ToString("yyyy-MM-dd") + "'")}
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

            // This total ignores the ORDER BY and is repeated on every returned row.
            _Parametros.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            _Parametros.AppendLine(parametros + "); ");

            // `Resultados` counts the rows returned by this SELECT. Since it uses the same filter
            // text, it equals `QuantidadeTotal`.
            _Parametros.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                 u.UserID, u.GUID, u.EmpresaID, u.Nome, u.Login, u.Ativo, u.UserPrincipal, u.DataCadastro, uc.Nome as Cadastro, u.TipoAcesso, u.CNPJCPF
                ");
            _Parametros.AppendLine(parametros);
            if (datatable.Order != null)
            {
                string _column = datatable.OrderColumn;
                // Sorting by `GUID` is redirected to `UserID`.
                if (_column == "GUID") { _column = "UserID"; }
                // Only plain or dotted identifiers such as `u.Nome` reach the ORDER BY. Anything
                // else falls back to column position 1.
                if (_column == null || !Regex.IsMatch(_column, @"^[A-Za-z_][A-Za-z0-9_\.]*$")) { _column = "1"; }
                // Any direction other than DESC, in any letter case, becomes ASC.
                string _direction = datatable.Order.ToUpper() == "DESC" ? "DESC" : "ASC";
                _Parametros.AppendLine($"ORDER BY {_column} {_direction} ");

            }
            else
            {
                // With no order given, rows are sorted descending by the first column in the
                // select list.
                _Parametros.AppendLine($"ORDER BY 1 DESC ");

            }
            _cn.ComandoSQL.CommandText = _Parametros.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", status.HasValue ? (object)status.Value : DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAcessoFiltro", tipoAcessoFiltro.HasValue ? (object)tipoAcessoFiltro.Value : DBNull.Value);
            // A missing or blank search is bound as an empty string, which makes `@Search = ''`
            // true and turns the whole search block off.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            // Missing fields are bound as "" rather than null, so the IS NULL test is false.
            // Instead, `LIKE '%' + '' + '%'` matches every non-null value, so an empty field acts
            // as no filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.UserID != null ? datatable.UserID.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", datatable.Nome != null ? datatable.Nome.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Login", datatable.Login != null ? datatable.Login.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", datatable.CNPJCPF != null ? datatable.CNPJCPF.Trim() ?? "" : "");


            // `ExecutaSelect` reports failure through `error`. A failure or a null table leaves
            // `_retorno` empty.
            ErrorComando error = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref error);

            if (error.Success && tb != null)
                if (tb.Rows.Count > 0)
                    foreach (DataRow row in tb.Rows)
                    {
                        // The password is always masked. An empty `EmpresaID` (a DB null renders
                        // as "") maps to null. `UserLogadoAtual` flags the row whose GUID matches
                        // the current user.
                        _retorno.Add(new SyriVia.Classes.AcessoDados.Cadastros.Users
                        {
                            UserID = int.Parse(row["UserID"].ToString()),
                            GUID = (Guid)row["GUID"],
                            EmpresaID = row["EmpresaID"].ToString() == "" ? (int?)null : (int)row["EmpresaID"],
                            Nome = row["Nome"].ToString(),
                            Login = row["Login"].ToString(),
                            Senha = "************",
                            Ativo = (Boolean)row["Ativo"],
                            UserPrincipal = (Boolean)row["UserPrincipal"],
                            Cadastro = row["Cadastro"].ToString(),
                            DataCadastro = (DateTime)row["DataCadastro"],
                            UserLogadoAtual = (Guid)row["GUID"] == _userBO.UserGUID ? true : false,
                            TipoAcesso = int.Parse(row["TipoAcesso"].ToString()),
                            CNPJCPF = row["CNPJCPF"].ToString()
                        });
                    }
            return _retorno;
        }

    }
}
