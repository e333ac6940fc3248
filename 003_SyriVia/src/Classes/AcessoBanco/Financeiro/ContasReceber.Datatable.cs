/*
 * Reads receivables for the logged-in user's company through the shared `_cn` command object.
 * `SelectDataToDatatable` turns a grid request into one SQL batch: filters, an optional total
 * count, ordering and paging. It maps each row to a `ContasReceberBoleto` and writes the counts
 * back onto the request. The three `SelectByID` entry points differ in the user check and the
 * `NOLOCK` hint, and all load one full record through `SelectByIDCore`.
 * `SelectFirstRecurringByPessoaID` first finds an id, then reuses `SelectByID`. Because
 * `_cn.ComandoSQL` is shared, its text and parameters have to be reset between queries, and the
 * methods that check `_userBO` return null when it is null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.BusinessObject;
using ContasReceberDados = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;


namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        /// <summary>
        /// Returns null with no user, otherwise a list that may be empty. As a side effect it sets
        /// `datatable.recordsTotal` and `recordsFiltered`, but only when at least one row comes
        /// back.
        /// </summary>
        public List<ContasReceberBoleto> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            var list = new List<ContasReceberBoleto>();
            var sql = new StringBuilder();
            // The command is shared across calls, so parameters left over from an earlier query
            // would clash with the ones added below.
            _cn.ComandoSQL.Parameters.Clear();

            string vStatus = "";
            if (datatable.columns.Find(x => x.data == "Status") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Status").search.value))
                {
                    // The Status column's search value is split on commas, trimmed, and only
                    // entries that parse as integers are kept before being rejoined; for example
                    // "1, x,3" becomes "1,3". Because only digits survive, the list is placed
                    // straight into the SQL text rather than passed as a parameter.
                    vStatus = string.Join(",", datatable.columns.Find(x => x.data == "Status").search.value.GetValue("")
                        .Split(',')
                        .Select(s => s.Trim())
                        .Where(s => int.TryParse(s, out _)));
                }
            }
            // An empty list produces no clause at all, since `IN ()` would be invalid SQL.
            vStatus = (string.IsNullOrEmpty(vStatus)) ? "" : " AND cr.Status in (" + vStatus + ")";

            // The start date comes from the `DataVencimento` column's search value, converted with
            // `GetValue` with null as the fallback. It stays null when the column, its search
            // object or its value is missing.
            DateTime? inicio = null;
            if (datatable.columns.Find(x => x.data == "DataVencimento") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataVencimento").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataVencimento").search.value))
                    {
                        inicio = datatable.columns.Find(x => x.data == "DataVencimento").search.value.GetValue<DateTime?>(null);
                    }
                }
            }
            // The end date for the same column is carried in the `search.regex` field rather than
            // in `search.value`.
            DateTime? fim = null;
            if (datatable.columns.Find(x => x.data == "DataVencimento") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataVencimento").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataVencimento").search.regex))
                    {
                        // A regex value of "false", in any letter case, is skipped instead of
                        // being parsed as a date.
                        if (datatable.columns.Find(x => x.data == "DataVencimento").search.regex.ToLower() != "false")
                        {
                            fim = datatable.columns.Find(x => x.data == "DataVencimento").search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }

            // Shared FROM/WHERE text, used by both the total count and the page query so both
            // apply identical filters. It keeps open (`Status` 0), positive, non-'Compra do
            // Sistema' entries with `FormaPagamento` 1 that have no row in `Boletos`. The person
            // must either have a `Status` 1 'Compra do Sistema' entry while `EmpresaOrigemID` is
            // set, or have any `Status` 1 entry while `EmpresaOrigemID` is null. Each date clause
            // is emitted only when its date was parsed, matching the parameters added later.
            string selectCount = $@"       FROM ContasReceber cr WITH (NOLOCK)
                                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cr.PessoaID
                                LEFT JOIN Users u WITH (NOLOCK) ON u.UserID = cr.CadastroID
                                WHERE cr.EmpresaID = @EmpresaID
                                AND cr.Status = 0
                                AND cr.Valor > 0
                                AND cr.Parcela <> 'Compra do Sistema'
                                AND cr.FormaPagamento = 1
                                AND cr.ContaReceberID NOT IN (SELECT b.ContaReceberID FROM Boletos b WITH (NOLOCK))
                                AND (cr.PessoaID IN (SELECT TOP 1 cc.PessoaID
                                                    FROM ContasReceber cc WITH (NOLOCK)
                                                    WHERE cc.EmpresaID = @EmpresaID
                                                      AND cc.Status = 1
                                                      AND cc.PessoaID = cr.PessoaID
                                                      AND p.EmpresaOrigemID IS NOT NULL
                                                      AND cc.Parcela = 'Compra do Sistema')
                                     OR cr.PessoaID IN (SELECT TOP 1 cc.PessoaID
                                                        FROM ContasReceber cc WITH (NOLOCK)
                                                        WHERE cc.EmpresaID = @EmpresaID
                                                          AND cc.Status = 1
                                                          AND cc.PessoaID = cr.PessoaID
                                                          AND p.EmpresaOrigemID IS NULL))
                                {(inicio == null ? "" : "AND cr.DataVencimento >= @DataIni")}
                                {(fim == null ? "" : "AND cr.DataVencimento <= @DataFim")}
                                {vStatus}
                                AND (@Cliente IS NULL OR p.RazaoSocial LIKE '%' + @Cliente + '%' OR p.NomeFantasia LIKE '%' + @Cliente + '%')
                                AND (@Documento IS NULL OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Documento) + '%')
                                AND (@Search = ''
                                    OR cr.NumeroLancamento LIKE '%' + @Search + '%'
                                    OR p.RazaoSocial LIKE '%' + @Search + '%'
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR cr.Descricao LIKE '%' + @Search + '%'
                                    OR ISNULL(u.Nome, '') LIKE '%' + @Search + '%'
                                )
                                ";

            // A `recordsTotal` of 0 means the total is not yet known, so the batch first computes
            // it into `@QuantidadeTotal`. When the caller sends a known total, such as 250, the
            // select uses the literal `250 AS QuantidadeTotal` and the count query is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(selectCount + "); ");
            }

            // `COUNT_BIG(1) OVER()` is evaluated before `OFFSET/FETCH`, so `Resultados` is the
            // filtered count across all pages, not just this page. `EmpresaID` is the person's
            // origin company when that is set and nonzero, otherwise the entry's own company.
            // `TipoFinan` counts the person's open, overdue (before `GETDATE()`), non-'Compra do
            // Sistema' entries: more than 0 gives 'Inadimplente', 0 gives 'Adimplente'.
            sql.AppendLine($@"
                                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                                COUNT_BIG(1) OVER() AS Resultados,
                cr.ContaReceberID, COALESCE(NULLIF(p.EmpresaOrigemID, 0), cr.EmpresaID) AS EmpresaID, cr.PessoaID, cr.NumeroLancamento, cr.DataTitulo, cr.DataVencimento, cr.Valor, cr.Descricao,
                cr.DataCadastro, ISNULL(u.Nome, '') AS Cadastro,
                p.RazaoSocial AS Cliente, p.CNPJCPF AS Documento,
                CASE
                    WHEN (SELECT COUNT(cc.PessoaID)
                          FROM ContasReceber cc WITH (NOLOCK)
                          WHERE cc.EmpresaID = @EmpresaID
                            AND cc.Status = 0
                            AND cc.PessoaID = cr.PessoaID
                            AND cc.Parcela <> 'Compra do Sistema'
                            AND cc.DataVencimento < GETDATE()) > 0 THEN 'Inadimplente'
                    WHEN (SELECT COUNT(cc.PessoaID)
                          FROM ContasReceber cc WITH (NOLOCK)
                          WHERE cc.EmpresaID = @EmpresaID
                            AND cc.Status = 0
                            AND cc.PessoaID = cr.PessoaID
                            AND cc.Parcela <> 'Compra do Sistema'
                            AND cc.DataVencimento < GETDATE()) = 0 THEN 'Adimplente'
                    WHEN (SELECT COUNT(cc.PessoaID)
                          FROM ContasReceber cc WITH (NOLOCK)
                          WHERE cc.EmpresaID = @EmpresaID
                            AND cc.Status = 0
                            AND cc.PessoaID = cr.PessoaID
                            AND cc.Parcela = 'Compra do Sistema') > 0 THEN '1º MensalidadeNOK'
                    ELSE 'Não Informado'
                END AS TipoFinan

                                ");

            sql.AppendLine(selectCount);
            // Only the first sort instruction is used, and its column index picks the column from
            // `datatable.columns`.
            if (datatable.order.Count > 0)
            {
                var ordenacao = datatable.order[0];
                var coluna = datatable.columns[ordenacao.column];

                var coluname = coluna.data;
                // Display column names are mapped to qualified SQL columns. Any name not listed
                // falls through unchanged and is used as the sort column as it stands.
                switch (coluna.data)
                {
                    case "DataTituloStr":
                        coluname = "cr.DataTitulo";
                        break;
                    case "DataVencimentoStr":
                    case "DataVencimento":
                        coluname = "cr.DataVencimento";

                        break;
                    case "ValorFormatado":
                    case "Valor":
                        coluname = "cr.Valor";

                        break;
                    case "DataCadastro":
                        coluname = "cr.DataCadastro";

                        break;
                    case "Cadastro":
                        coluname = "u.Nome";

                        break;
                    case "Cliente":
                        coluname = "p.RazaoSocial";
                        break;
                }

                // The sort column is interpolated into SQL, so any name with characters other than
                // letters, digits, underscore or dot (for example "a b" or "x;y") is replaced by
                // `cr.DataVencimento`.
                if (string.IsNullOrEmpty(coluname) || !coluname.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                    coluname = "cr.DataVencimento";
                // Only the exact words `DESC` or `ASC` can reach the SQL. Anything else, including
                // null, becomes `ASC`.
                var direcao = ordenacao.dir?.Trim().ToUpper() == "DESC" ? "DESC" : "ASC";

                sql.Append($"ORDER BY {coluname} {direcao}");
            }
            else
                sql.Append("ORDER BY cr.DataVencimento DESC");

            // A length of -1 asks for every row, so no paging clause is added. `OFFSET/FETCH`
            // needs an `ORDER BY`, which both branches above always write first.
            if (datatable.length == -1)
                sql.AppendLine();
            else
                sql.AppendLine(" OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // `@Start` and `@Length` are added only when the `OFFSET` clause was written, keeping
            // the parameter list in step with the SQL text.
            if (datatable.length != -1)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            }
            // A missing or empty global search becomes "", which takes the `@Search = ''` branch
            // and matches all rows. Otherwise the value is trimmed.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // Requires the request to contain `Cliente` and `Documento` columns with non-null
            // search objects, or `Find` or `.search` will throw. A null value is sent as "".
            _cn.ComandoSQL.Parameters.AddWithValue("@Cliente", datatable.columns.Find(x => x.data == "Cliente").search.value == null ? "" : datatable.columns.Find(x => x.data == "Cliente")!.search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Documento", datatable.columns.Find(x => x.data == "Documento").search.value == null ? "" : datatable.columns.Find(x => x.data == "Documento")!.search.value.Trim() ?? "");
            // Date parameters are added under the same null checks that decided whether their
            // clauses were emitted.
            if (inicio != null)
                _cn.ComandoSQL.Parameters.AddWithValue("@DataIni", (DateTime)inicio);
            if (fim != null)
                _cn.ComandoSQL.Parameters.AddWithValue("@DataFim", (DateTime)fim);

            ErrorComando erro = new ErrorComando();

            // On a failed query or zero rows the list stays empty and the request's counts are
            // left as they were.
            var dt = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {

                foreach (System.Data.DataRow r in dt.Rows)
                {
                    var contasReceberBoleto = new ContasReceberBoleto();

                    // Ids go through `ToString` and `Parse`, so a database NULL in these columns
                    // would throw here.
                    contasReceberBoleto.ContaReceberID = int.Parse(r["ContaReceberID"].ToString());
                    contasReceberBoleto.EmpresaID = int.Parse(r["EmpresaID"].ToString());
                    contasReceberBoleto.PessoaID = long.Parse(r["PessoaID"].ToString());
                    contasReceberBoleto.NumeroLancamento = r["NumeroLancamento"].ToString();
                    contasReceberBoleto.DataTitulo = (DateTime)r["DataTitulo"];
                    contasReceberBoleto.DataVencimento = (DateTime)r["DataVencimento"];
                    contasReceberBoleto.Valor = (decimal)r["Valor"];
                    contasReceberBoleto.Descricao = r["Descricao"].ToString();
                    contasReceberBoleto.Cliente = r["Cliente"].ToString();
                    contasReceberBoleto.Documento = r["Documento"].ToString();
                    contasReceberBoleto.TipoFinan = r["TipoFinan"].ToString();
                    // A NULL `DataCadastro` arrives as `DBNull`, whose `ToString` is "", so it
                    // maps to null instead of failing the `DateTime` cast.
                    contasReceberBoleto.DataCadastro = r["DataCadastro"].ToString() == "" ? null : (DateTime?)r["DataCadastro"];
                    contasReceberBoleto.Cadastro = r["Cadastro"].ToString();

                    list.Add(contasReceberBoleto);
                }
                // Every row carries the same two counts, so reading them from the first row is
                // enough.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return list;
        }

        #region METODOS_PUBLICOS

        /// <summary>
        /// Interactive lookup: requires a user and reads with `NOLOCK`.
        /// </summary>
        public ContasReceberDados SelectByID(int ContaReceberID)
        {
            if (_userBO == null)
                return null;

            return SelectByIDCore(ContaReceberID, useNoLock: true);
        }

        /// <summary>
        /// Skips the user check entirely, so it works even when `_userBO` is null.
        /// </summary>
        internal ContasReceberDados SelectByIDForPublicBillet(int ContaReceberID)
        {
            return SelectByIDCore(ContaReceberID, useNoLock: true);
        }

        /// <summary>
        /// Requires a user and omits `NOLOCK`, so the read follows the connection's isolation level
        /// instead of reading uncommitted rows.
        /// </summary>
        internal ContasReceberDados SelectByIDForAutomaticBoletoGeneration(int contaReceberId)
        {
            if (_userBO == null)
                return null;

            return SelectByIDCore(contaReceberId, useNoLock: false);
        }

        private ContasReceberDados SelectByIDCore(int ContaReceberID, bool useNoLock)
        {
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            // The hint is either " WITH (NOLOCK)" or nothing, appended directly after the table
            // name.
            var tableHint = useNoLock ? " WITH (NOLOCK)" : string.Empty;
            string comando = $@"
                                SELECT ContaReceberID, GUID, ContaOrigemID, ContaDestinoID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, ValorRecebidoRetorno, ValorAntigo, Parcela, NumeroLancamento, Status, Origem, Quitado, QuitadoID, DataQuitado, Parcelado, ParceladoID, DataParcelado, Agrupado, AgrupadoID, DataAgrupado, Cancelado, CanceladoID, DataCancelado, CadastroID, DataCadastro, PagamentoGateway, PagamentoGatewayGUID, PagamentoGatewayStatus, PagamentoGatewayStatusMensagem, FormaPagamento
			    FROM ContasReceber{tableHint}
				WHERE ContaReceberID = @ContaReceberID";
            _cn.ComandoSQL.CommandText = comando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", ContaReceberID));
            ErrorComando erro = new ErrorComando();
            using System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);
            // Only the first row is used. Null is returned on a query error or when no row matches
            // the id.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {

                // Nullable columns are tested with `ToString() == ""`, because `DBNull` renders as
                // an empty string, before being cast. The other columns are cast directly, so a
                // NULL in any of them throws `InvalidCastException`.
                var contasreceber = new ContasReceberDados
                {
                    ContaReceberID = int.Parse(dt.Rows[0]["ContaReceberID"].ToString()),
                    GUID = (Guid?)dt.Rows[0]["GUID"],
                    ContaOrigemID = dt.Rows[0]["ContaOrigemID"].ToString() == "" ? null : (int?)dt.Rows[0]["ContaOrigemID"],
                    ContaDestinoID = dt.Rows[0]["ContaDestinoID"].ToString() == "" ? null : (int?)dt.Rows[0]["ContaDestinoID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    PessoaID = (long)dt.Rows[0]["PessoaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Documento = dt.Rows[0]["Documento"].ToString(),
                    DataTitulo = (DateTime)dt.Rows[0]["DataTitulo"],
                    DataVencimento = (DateTime)dt.Rows[0]["DataVencimento"],
                    Valor = (decimal)dt.Rows[0]["Valor"],
                    ValorRecebidoRetorno = (decimal)dt.Rows[0]["ValorRecebidoRetorno"],
                    ValorAntigo = (decimal)dt.Rows[0]["ValorAntigo"],
                    Parcela = dt.Rows[0]["Parcela"].ToString(),
                    NumeroLancamento = dt.Rows[0]["NumeroLancamento"].ToString(),
                    Status = Convert.ToInt32(dt.Rows[0]["Status"]),
                    Origem = Convert.ToInt32(dt.Rows[0]["Origem"]),
                    Quitado = (bool)dt.Rows[0]["Quitado"],
                    QuitadoID = dt.Rows[0]["QuitadoID"].ToString() == "" ? null : (int?)dt.Rows[0]["QuitadoID"],
                    DataQuitado = dt.Rows[0]["DataQuitado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataQuitado"],
                    Parcelado = (bool)dt.Rows[0]["Parcelado"],
                    ParceladoID = dt.Rows[0]["ParceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["ParceladoID"],
                    DataParcelado = dt.Rows[0]["DataParcelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataParcelado"],
                    Agrupado = (bool)dt.Rows[0]["Agrupado"],
                    AgrupadoID = dt.Rows[0]["AgrupadoID"].ToString() == "" ? null : (int?)dt.Rows[0]["AgrupadoID"],
                    DataAgrupado = dt.Rows[0]["DataAgrupado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAgrupado"],
                    Cancelado = dt.Rows[0]["Cancelado"].ToString() == "" ? null : (bool?)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    PagamentoGateway = (int)dt.Rows[0]["PagamentoGateway"],
                    PagamentoGatewayGUID = dt.Rows[0]["PagamentoGatewayGUID"].ToString(),
                    PagamentoGatewayStatus = dt.Rows[0]["PagamentoGatewayStatus"].ToString() == "" ? null : (int?)dt.Rows[0]["PagamentoGatewayStatus"],
                    PagamentoGatewayStatusMensagem = dt.Rows[0]["PagamentoGatewayStatusMensagem"].ToString(),
                    FormaPagamento = (int)dt.Rows[0]["FormaPagamento"]
                };
                return contasreceber;

            }
            return null;
        }

        /// <summary>
        /// Returns the earliest non-'Compra do Sistema', non-cancelled entry for the person, with
        /// ties on `DataVencimento` broken by the lowest `ContaReceberID`. A null `Parcela` or
        /// `Cancelado` still counts as eligible.
        /// </summary>
        public ContasReceberDados SelectFirstRecurringByPessoaID(long pessoaId)
        {
            if (_userBO == null)
                return null;

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1) ContaReceberID
                FROM ContasReceber WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND (Cancelado IS NULL OR Cancelado = 0)
                ORDER BY DataVencimento, ContaReceberID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            ErrorComando erro = new ErrorComando();
            using System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);
            // Returns null on a query error or when the person has no eligible entry.
            if (!erro.Success || dt == null || dt.Rows.Count == 0)
                return null;

            // Only the id is fetched here; the full record is loaded by a second query.
            var contaReceberId = Convert.ToInt32(dt.Rows[0]["ContaReceberID"]);
            // Clears `@PessoaID` so the shared command holds only `@ContaReceberID` when
            // `SelectByID` runs.
            _cn.ComandoSQL.Parameters.Clear();
            return SelectByID(contaReceberId);
        }

        #endregion
    }
}
