/*
 * Reads and rewrites receivables for due-date changes, all through the shared _cn command, whose
 * text and parameters each method overwrites before running. SelectDueDateChangeAccounts gathers
 * the open installments a change may touch, and ReadDueDateRows records each row's original due
 * date and value. ApplyDueDateChangePlan writes a plan back inside one transaction scope, with
 * every UPDATE guarded by those original values. SelectReceivablesByPessoaIDsAndMonth is a
 * separate month-window lookup for a set of people.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SyriVia.Classes.AcessoDados.Financeiro;
using ContaReceberDados = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        /// <summary>
        /// Returns the given people's receivables due in month mes of year ano, ordered by due date
        /// and ID. An empty ID set, a failed query and a query with no rows all give an empty list,
        /// not null.
        /// </summary>
        public List<ContaReceberDados> SelectReceivablesByPessoaIDsAndMonth(
            IEnumerable<long> pessoaIds,
            int ano,
            int mes,
            bool includeSystemPurchase = false)
        {
            // A null input counts as empty, and non-positive and repeated IDs are dropped: {5, 0,
            // 5, 9} becomes [5, 9].
            var ids = (pessoaIds ?? Enumerable.Empty<long>())
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            var lista = new List<ContaReceberDados>();
            // Returning before any SQL is built avoids an empty IN () list, which SQL Server
            // rejects.
            if (ids.Count == 0)
            {
                return lista;
            }

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            var paramList = new List<string>();
            // Each ID gets its own numbered parameter, so [5, 9] yields @PessoaID0 and @PessoaID1.
            // Only parameter names are spliced into the SQL text, never the values.
            for (int i = 0; i < ids.Count; i++)
            {
                string param = "@PessoaID" + i;
                paramList.Add(param);
                _cn.ComandoSQL.Parameters.Add(new SqlParameter(param, ids[i]));
            }

            // The Parcela IS NULL branch keeps rows that have no installment label, which a bare
            // <> test would drop. 'Compra do Sistema' rows are excluded unless
            // includeSystemPurchase is true. ISNULL returns Cancelado as 0 instead of NULL.
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID, ContaOrigemID, EmpresaID, PessoaID, Descricao, DataTitulo, DataVencimento, Valor, ValorAntigo,
                       Parcela, NumeroLancamento, Status, Quitado, QuitadoID, DataQuitado,
                       ISNULL(Cancelado, 0) AS Cancelado, CanceladoID, DataCancelado
                FROM ContasReceber WITH (NOLOCK)
                WHERE PessoaID IN (" + string.Join(", ", paramList) + @")
                  AND YEAR(DataVencimento) = @Ano
                  AND MONTH(DataVencimento) = @Mes
                  AND (@IncludeSystemPurchase = 1 OR Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                ORDER BY DataVencimento, ContaReceberID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IncludeSystemPurchase", includeSystemPurchase));

            var erro = new ErrorComando();
            var table = _cn.ExecutaSelect(ref erro);
            if (!erro.Success || table == null || table.Rows.Count == 0)
            {
                return lista;
            }

            foreach (System.Data.DataRow row in table.Rows)
            {
                // Missing numbers become 0, missing title and due dates become DateTime.MinValue,
                // and the optional IDs and dates become null. DBNull.ToString() returns an empty
                // string, so a NULL Descricao, Parcela or NumeroLancamento arrives as "".
                var conta = new ContaReceberDados
                {
                    ContaReceberID = Convert.ToInt32(row["ContaReceberID"]),
                    ContaOrigemID = row["ContaOrigemID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["ContaOrigemID"]),
                    EmpresaID = row["EmpresaID"] == DBNull.Value ? 0 : Convert.ToInt32(row["EmpresaID"]),
                    PessoaID = row["PessoaID"] == DBNull.Value ? 0L : Convert.ToInt64(row["PessoaID"]),
                    Descricao = row["Descricao"]?.ToString(),
                    DataTitulo = row["DataTitulo"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataTitulo"]),
                    DataVencimento = row["DataVencimento"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataVencimento"]),
                    Valor = row["Valor"] == DBNull.Value ? 0M : Convert.ToDecimal(row["Valor"]),
                    ValorAntigo = row["ValorAntigo"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ValorAntigo"]),
                    Parcela = row["Parcela"]?.ToString(),
                    NumeroLancamento = row["NumeroLancamento"]?.ToString(),
                    Status = row["Status"] == DBNull.Value ? 0 : Convert.ToInt32(row["Status"]),
                    Quitado = row["Quitado"] != DBNull.Value && Convert.ToBoolean(row["Quitado"]),
                    QuitadoID = row["QuitadoID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["QuitadoID"]),
                    DataQuitado = row["DataQuitado"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DataQuitado"]),
                    Cancelado = row["Cancelado"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(row["Cancelado"]),
                    CanceladoID = row["CanceladoID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CanceladoID"]),
                    DataCancelado = row["DataCancelado"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DataCancelado"])
                };

                lista.Add(conta);
            }

            return lista;
        }

        /// <summary>
        /// Returns one person's open (Status = 0) receivables that have no boleto and are not
        /// 'Compra do Sistema', with IDs from contaReceberId upward. The person's RazaoSocial comes
        /// back as Empresa. Errors are not inspected here; ReadDueDateRows throws on a null table.
        /// </summary>
        private System.Data.DataTable SelectContasAbertasAgrupamento(long pessoaId, int contaReceberId)
        {
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // Parcela <> 'Compra do Sistema' is not true for NULL, so rows with no Parcela are
            // left out of this query.
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID, DataVencimento, PessoaID, Parcela, Valor,
                       (SELECT p.RazaoSocial FROM Pessoas p WHERE p.PessoaID = cr.PessoaID) AS Empresa
                FROM ContasReceber cr WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                  AND ContaReceberID NOT IN (SELECT b.ContaReceberID FROM Boletos b WITH (NOLOCK) WHERE b.PessoaID = @PessoaID)
                  AND Parcela <> 'Compra do Sistema'
                  AND Status = 0
                  AND ContaReceberID >= @ContaReceberID
                ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            var erro = new ErrorComando();
            return _cn.ExecutaSelect(ref erro);
        }

        private System.Data.DataTable SelectContasAgrupadasParaZerar(string cnpj, int empresaOrigemId, DateTime dataVencimentoAgrupada)
        {
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                DECLARE @PessoaID int;
                SELECT @PessoaID = PessoaID
                FROM Pessoas WITH (NOLOCK)
                WHERE CNPJCPF = @CNPJ
                  AND EmpresaOrigemID = @EmpresaOrigemID;

                SELECT ContaReceberID, DataVencimento
                FROM ContasReceber cr WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                  AND ContaReceberID NOT IN (SELECT b.ContaReceberID FROM Boletos b WITH (NOLOCK) WHERE b.PessoaID = @PessoaID)
                  AND Parcela <> 'Compra do Sistema'
                  AND Status = 0
                  AND Valor > 0
                  AND DataVencimento >= @DataVencimentoAgrupada
                ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", empresaOrigemId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", cnpj));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimentoAgrupada", dataVencimentoAgrupada));
            var erro = new ErrorComando();
            return _cn.ExecutaSelect(ref erro);
        }

        /// <summary>
        /// For a single payer, reuses SelectOpenByPessoaID and labels every row with companyName.
        /// For a grouped payer, it returns the payer's own rows from baseId upward, followed by the
        /// open rows of every company linked to it in PessoasAgrupadas, each labeled with that
        /// company's RazaoSocial.
        /// </summary>
        public List<Services.Payments.DueDateChangeRow> SelectDueDateChangeAccounts(
            long payerId,
            int baseId,
            bool grouped,
            string companyName)
        {
            if (!grouped)
            {
                return SelectOpenByPessoaID(payerId, false)
                    .Select(x => new Services.Payments.DueDateChangeRow
                    {
                        ContaReceberID = x.ContaReceberID,
                        PessoaID = x.PessoaID,
                        Empresa = companyName,
                        Parcela = x.Parcela,
                        VencimentoAnterior = x.DataVencimento,
                        ValorAnterior = x.Valor
                    })
                    .ToList();
            }

            var result = ReadDueDateRows(
                SelectContasAbertasAgrupamento(payerId, baseId));

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // The NOT IN filter removes receivables owned by the payer itself, so none of the
            // payer's rows is listed twice. This query applies no boleto or baseId filter.
            _cn.ComandoSQL.CommandText = @"
                SELECT cr.ContaReceberID, cr.PessoaID, cr.Parcela, cr.DataVencimento, cr.Valor,
                       p.RazaoSocial AS Empresa
                FROM ContasReceber cr WITH (NOLOCK)
                JOIN Pessoas p ON p.PessoaID = cr.PessoaID
                WHERE cr.PessoaID IN (SELECT pe.PessoaSistemaID FROM PessoasAgrupadas pe WITH (NOLOCK) WHERE pe.PessoaPagadoraID = @PessoaID)
                  AND cr.ContaReceberID NOT IN (SELECT c.ContaReceberID FROM ContasReceber c WITH (NOLOCK) WHERE c.PessoaID = @PessoaID)
                  AND (cr.Parcela IS NULL OR cr.Parcela <> 'Compra do Sistema') AND cr.Status = 0
                ORDER BY cr.PessoaID, cr.DataVencimento, cr.ContaReceberID, cr.ContaOrigemID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", payerId));
            var erro = new ErrorComando();
            var related = _cn.ExecutaSelect(ref erro);
            // Throwing here, instead of returning only the payer's rows, keeps a caller from
            // planning against a partial list.
            if (!erro.Success)
            {
                throw new InvalidOperationException("Não foi possível consultar as parcelas das empresas agrupadas.");
            }

            result.AddRange(ReadDueDateRows(related));
            return result;
        }

        private static List<Services.Payments.DueDateChangeRow> ReadDueDateRows(System.Data.DataTable table)
        {
            if (table == null)
            {
                throw new InvalidOperationException("Não foi possível consultar as parcelas afetadas.");
            }

            // Convert.ToString turns a NULL Parcela or Empresa into "". The ID, date and value
            // columns must be non-null for these conversions.
            return table.AsEnumerable().Select(x => new Services.Payments.DueDateChangeRow
            {
                ContaReceberID = Convert.ToInt32(x["ContaReceberID"]),
                PessoaID = Convert.ToInt64(x["PessoaID"]),
                Empresa = Convert.ToString(x["Empresa"]),
                Parcela = Convert.ToString(x["Parcela"]),
                VencimentoAnterior = Convert.ToDateTime(x["DataVencimento"]),
                ValorAnterior = Convert.ToDecimal(x["Valor"])
            }).ToList();
        }

        /// <summary>
        /// Returns true only when every planned row updated exactly one record. A null or empty
        /// plan returns false without touching the database.
        /// </summary>
        public bool ApplyDueDateChangePlan(Services.Payments.DueDateChangePlan plan)
        {
            if (plan?.Parcelas == null || plan.Parcelas.Count == 0)
            {
                return false;
            }

            // Scope.Complete is called only after the whole loop, so any early return disposes the
            // scope without it.
            using var scope = Connection.BeginSharedSerializableTransactionScope();
            foreach (var row in plan.Parcelas)
            {
                _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
                _cn.ComandoSQL.Parameters.Clear();
                // The WHERE clause repeats the status, due date and value read earlier, so a row
                // paid or edited since then matches nothing. In SET, Valor on the right side is
                // the pre-update value, so ValorAntigo captures the old amount.
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET DataVencimento = @NovoVencimento,
                        ValorAntigo = CASE WHEN @GuardarValorAntigo = 1 THEN Valor ELSE ValorAntigo END,
                        Valor = @ValorFinal
                    WHERE ContaReceberID = @ContaReceberID AND PessoaID = @PessoaID
                      AND Status = 0 AND DataVencimento = @VencimentoAnterior AND Valor = @ValorAnterior";

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", row.ContaReceberID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", row.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NovoVencimento", row.NovoVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@VencimentoAnterior", row.VencimentoAnterior));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAnterior", row.ValorAnterior));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorFinal", row.ValorFinal));
                // For example, with Valor 100, ValorFinal 110 and Ajuste 10 for a non-grouped
                // payer, ValorAntigo becomes 100 and Valor becomes 110. With Ajuste 0, ValorAntigo
                // is left as it was.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter(
                    "@GuardarValorAntigo",
                    plan.PagadorAgrupado == false && row.Ajuste != 0M));

                // Zero affected rows means the guard no longer matched, and the whole plan is then
                // reported as failed.
                var erro = _cn.ExecutaComando(false);
                if (!erro.Success || erro.LinhasAfetadas != 1)
                {
                    return false;
                }
            }

            scope.Complete();
            return true;
        }
    }
}
