/*
 * Reads and rewrites receivables in ContasReceber for people grouped under a paying person, whose
 * links live in PessoasAgrupadas. The methods zero, shift, overwrite or re-date amounts and due
 * dates, rewrite plan values and descriptions on future open rows, settle a paying person's
 * grouped receivables for one month, and load one person's receivables. Every method resets
 * ComandoSQL's CommandType and CommandText before it runs, so each call replaces the previous
 * statement. The row-by-row methods return false at the first failed update, and nothing here
 * undoes the rows already changed. AtualizarVencimentosClienteSync2 runs
 * AtualizarVencimentosClienteSync for the payer before it touches the grouped people's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        /// <summary>
        /// Returns false when SelectContasAgrupadasParaZerar yields no rows or any update fails,
        /// and true once every row is updated. Each row gets Valor 0. It is then either moved to
        /// the payer's due day or marked settled, depending on its due month.
        /// </summary>
        public bool ZerarAgrupadorClienteSync(string cnpj, int empresaOrigemId, DateTime dataVencimentoPagadora, DateTime dataVencimentoAgrupada)
        {
            DataTable dtData = SelectContasAgrupadasParaZerar(cnpj, empresaOrigemId, dataVencimentoAgrupada);

            if (dtData == null || dtData.Rows.Count == 0)
            {
                return false;
            }

            foreach (DataRow row in dtData.Rows)
            {
                DateTime dataAtual = Convert.ToDateTime(row["DataVencimento"]);
                // Both dates are cut to the first of their month, so only year and month are
                // compared. A row due earlier in the payer's own month still counts as "same or
                // later" and is re-dated. Only rows in an earlier month are settled.
                bool atualizarData = new DateTime(dataAtual.Year, dataAtual.Month, 1) >= new DateTime(dataVencimentoPagadora.Year, dataVencimentoPagadora.Month, 1);
                bool quitar = !atualizarData;

                // Stays null on the settle path and is sent as DBNull. The CASE on @AtualizarData
                // then keeps the stored DataVencimento, so the null is never written.
                DateTime? dataAjustada = null;
                if (atualizarData)
                {
                    int dia = dataVencimentoPagadora.Day;
                    // Clamps the payer's day to the length of the row's own month. For example,
                    // payer day 31 on a row in a 30-day month gives day 30, and in February it
                    // gives 28 or 29.
                    dia = Math.Min(dia, DateTime.DaysInMonth(dataAtual.Year, dataAtual.Month));
                    dataAjustada = new DateTime(dataAtual.Year, dataAtual.Month, dia);
                }

                _cn.ComandoSQL.CommandType = CommandType.Text;
                // Valor and ValorRecebidoRetorno are zeroed on both paths. With @Quitar = 1 the
                // row becomes Status 1, Quitado 1, QuitadoID 1 and DataQuitado set to the server's
                // current time, and its cancellation fields are cleared. With @Quitar = 0 those
                // columns keep their stored values.
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = 0,
                        DataVencimento = CASE WHEN @AtualizarData = 1 THEN @NovaData ELSE DataVencimento END,
                        Status = CASE WHEN @Quitar = 1 THEN 1 ELSE Status END,
                        Quitado = CASE WHEN @Quitar = 1 THEN 1 ELSE Quitado END,
                        QuitadoID = CASE WHEN @Quitar = 1 THEN 1 ELSE QuitadoID END,
                        DataQuitado = CASE WHEN @Quitar = 1 THEN GETDATE() ELSE DataQuitado END,
                        ValorRecebidoRetorno = 0,
                        Cancelado = CASE WHEN @Quitar = 1 THEN 0 ELSE Cancelado END,
                        CanceladoID = CASE WHEN @Quitar = 1 THEN NULL ELSE CanceladoID END,
                        DataCancelado = CASE WHEN @Quitar = 1 THEN NULL ELSE DataCancelado END
                    WHERE ContaReceberID = @ContaReceberID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AtualizarData", atualizarData));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NovaData", (object)dataAjustada ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quitar", quitar));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(row["ContaReceberID"])));

                var retorno = _cn.ExecutaComando();
                // A null result or Success false stops the loop at once. Rows updated on earlier
                // passes keep their new values.
                if (retorno == null || retorno.Success == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For each open row returned by SelectContasAbertasAgrupamento for the payer, subtracts
        /// valorTotalPlano and removes the grouped person's formatted name from Descricao. Returns
        /// false on no rows or the first failed update.
        /// </summary>
        public bool AtualizarValoresClienteSyncRemoveAgrupado(long pessoaIdPagadora, int contaReceberIdPagadora, string descricao, decimal valorTotalPlano)
        {
            DataTable dtData = SelectContasAbertasAgrupamento(pessoaIdPagadora, contaReceberIdPagadora);

            if (dtData == null || dtData.Rows.Count == 0)
            {
                return false;
            }

            foreach (DataRow row in dtData.Rows)
            {
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // The inner REPLACE removes ", " plus the formatted text, so the separator goes
                // with it. The outer REPLACE then drops any bare occurrence left over. For
                // example, "A, B" with formatted text "B" becomes "A". The subtraction is not
                // floored, so a plan value above Valor leaves a negative amount.
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = Valor - @ValorTotalPlano,
                        Descricao = REPLACE(REPLACE(Descricao, @SeparadorGrupo + @Descricao, ''), @Descricao, '')
                    WHERE ContaReceberID = @ContaReceberID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(row["ContaReceberID"])));
                // The text removed is the output of FormatGroupedCompany, not the raw descricao.
                // It must match how the name was written into Descricao for the REPLACE to find
                // it.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Services.Payments.ReceivableDescriptionFormatter.FormatGroupedCompany(descricao)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeparadorGrupo", ", "));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotalPlano", valorTotalPlano));

                var retorno = _cn.ExecutaComando();
                if (retorno == null || retorno.Success == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets each returned row's Valor to valorTotal as an absolute value, not a delta, so
        /// running it twice leaves the same amounts. It returns false on no rows or on the first
        /// failed update.
        /// </summary>
        public bool AtualizarValoresClienteSyncdoDesagrupado(long pessoaIdAgrupada, int contaReceberIdAgrupada, decimal valorTotal)
        {
            DataTable dtData = SelectContasAbertasAgrupamento(pessoaIdAgrupada, contaReceberIdAgrupada);

            if (dtData == null || dtData.Rows.Count == 0)
            {
                return false;
            }

            foreach (DataRow row in dtData.Rows)
            {
                _cn.ComandoSQL.CommandType = CommandType.Text;
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = @ValorTotal
                    WHERE ContaReceberID = @ContaReceberID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(row["ContaReceberID"])));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", valorTotal));

                var retorno = _cn.ExecutaComando();
                if (retorno == null || retorno.Success == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Re-dates every returned row to day dia within its own month. Only the row whose ID
        /// equals contaReceberId also has proporcional added. The others get +0, so their amounts
        /// stay the same.
        /// </summary>
        public bool AtualizarVencimentosClienteSync(long pessoaId, int contaReceberId, decimal proporcional, int dia)
        {
            DataTable dtData = SelectContasAbertasAgrupamento(pessoaId, contaReceberId);

            if (dtData == null || dtData.Rows.Count == 0)
            {
                return false;
            }

            foreach (DataRow row in dtData.Rows)
            {
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // The day is clamped to the month's last day with EOMONTH, while year and month
                // are kept. For example, @Dia 31 on a row due in April becomes April 30, and @Dia
                // 10 becomes the 10th.
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = Valor + @Valor,
                        DataVencimento = DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), CASE WHEN @Dia > DAY(EOMONTH(DataVencimento)) THEN DAY(EOMONTH(DataVencimento)) ELSE @Dia END)
                    WHERE ContaReceberID = @ContaReceberID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(row["ContaReceberID"])));
                // Picks the amount per row, so one statement text serves both the target row and
                // the rows that are only re-dated.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", contaReceberId == Convert.ToInt32(row["ContaReceberID"]) ? proporcional : 0m));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Dia", dia));

                var retorno = _cn.ExecutaComando();
                if (retorno == null || retorno.Success == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// First adjusts the payer's own rows through AtualizarVencimentosClienteSync and stops
        /// with false if that fails. It then moves the open receivables of each person grouped
        /// under the payer to the same day dia, leaving their amounts untouched.
        /// </summary>
        public bool AtualizarVencimentosClienteSync2(long pessoaPagadoraId, int contaReceberId, decimal proporcional, int dia)
        {
            if (!AtualizarVencimentosClienteSync(pessoaPagadoraId, contaReceberId, proporcional, dia))
            {
                return false;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Selects rows of people listed as PessoaSistemaID for this payer, leaving out any row
            // owned by the payer itself. It also skips 'Compra do Sistema' installments and keeps
            // only Status 0. NOLOCK lets the read see uncommitted rows.
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID
                FROM ContasReceber cr WITH (NOLOCK)
                WHERE PessoaID IN (SELECT pe.PessoaSistemaID FROM PessoasAgrupadas pe WITH (NOLOCK) WHERE pe.PessoaPagadoraID = @PessoaID)
                  AND ContaReceberID NOT IN (SELECT c.ContaReceberID FROM ContasReceber c WITH (NOLOCK) WHERE c.PessoaID = @PessoaID)
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND Status = 0
                ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaPagadoraId));

            ErrorComando retorno = new ErrorComando();
            DataTable? dt = _cn.ExecutaSelect(ref retorno);
            // A failed select returns false even though the payer's rows were already re-dated
            // above. An empty result skips the loop and returns true.
            if (retorno.Success == false || dt == null)
            {
                return false;
            }

            foreach (DataRow row in dt.Rows)
            {
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // Uses the same end-of-month clamp as AtualizarVencimentosClienteSync, but changes
                // only DataVencimento.
                _cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET DataVencimento = DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), CASE WHEN @Dia > DAY(EOMONTH(DataVencimento)) THEN DAY(EOMONTH(DataVencimento)) ELSE @Dia END)
                    WHERE ContaReceberID = @ContaReceberID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(row["ContaReceberID"])));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Dia", dia));

                var retornoUpdate = _cn.ExecutaComando();
                if (retornoUpdate == null || retornoUpdate.Success == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rewrites Descricao and Valor on the person's future open receivables and returns the
        /// execution result directly. It touches only rows with Status 0, not Quitado, not
        /// cancelled, non-zero Valor, outside 'Compra do Sistema', and with no Boletos row pointing
        /// at them. The due date must also fall in a calendar month after the current one. A row
        /// due later in the current month is excluded even though it is after today.
        /// </summary>
        public ErrorComando UpdateReajustePlano(long pessoaId, string descricao, decimal valor)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Clears earlier parameters first, because ComandoSQL is reused between calls.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                   SET Descricao = @Descricao,
                       Valor = @Valor
                 WHERE PessoaID = @PessoaID
                   AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                   AND ISNULL(Quitado, 0) = 0
                   AND Status = 0
                   AND ISNULL(Cancelado, 0) = 0
                   AND Valor <> 0
                   AND NOT EXISTS (
                       SELECT 1
                         FROM Boletos b WITH (NOLOCK)
                        WHERE b.ContaReceberID = ContasReceber.ContaReceberID
                          AND b.ContaReceberID IS NOT NULL
                          AND b.ContaReceberID <> 0
                   )
                   AND CAST(DataVencimento AS DATE) > CAST(GETDATE() AS DATE)
                   AND DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), 1) > DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            // A null descricao is stored as an empty string.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", descricao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", valor));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Same filter as the overload above, including Valor &lt;&gt; 0, but only Valor is written
        /// and Descricao is left as stored.
        /// </summary>
        public ErrorComando UpdateReajustePlano(long pessoaId, decimal valor)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                   SET Valor = @Valor
                 WHERE PessoaID = @PessoaID
                   AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                   AND ISNULL(Quitado, 0) = 0
                   AND Status = 0
                   AND ISNULL(Cancelado, 0) = 0
                   AND Valor <> 0
                   AND NOT EXISTS (
                       SELECT 1
                         FROM Boletos b WITH (NOLOCK)
                        WHERE b.ContaReceberID = ContasReceber.ContaReceberID
                          AND b.ContaReceberID IS NOT NULL
                          AND b.ContaReceberID <> 0
                   )
                   AND CAST(DataVencimento AS DATE) > CAST(GETDATE() AS DATE)
                   AND DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), 1) > DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", valor));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Writes only Descricao. Unlike the two overloads above, this filter has no Valor &lt;&gt;
        /// 0 condition, so zero-valued future rows also get the new text.
        /// </summary>
        public ErrorComando UpdateReajustePlano(long pessoaId, string descricao)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                   SET Descricao = @Descricao
                 WHERE PessoaID = @PessoaID
                   AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                   AND ISNULL(Quitado, 0) = 0
                   AND Status = 0
                   AND ISNULL(Cancelado, 0) = 0
                   AND NOT EXISTS (
                       SELECT 1
                         FROM Boletos b WITH (NOLOCK)
                        WHERE b.ContaReceberID = ContasReceber.ContaReceberID
                          AND b.ContaReceberID IS NOT NULL
                          AND b.ContaReceberID <> 0
                   )
                   AND CAST(DataVencimento AS DATE) > CAST(GETDATE() AS DATE)
                   AND DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), 1) > DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", descricao ?? string.Empty));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Returns true only when the query succeeds and the payer has at least one
        /// PessoasAgrupadas link with a non-null PessoaSistemaID. A failed query also returns
        /// false, so the caller cannot tell it apart from "no links".
        /// </summary>
        public bool ExistsPessoaPagadoraAgrupamento(long pessoaPagadoraId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1) PessoaPagadoraID
                FROM PessoasAgrupadas WITH (NOLOCK)
                WHERE PessoaPagadoraID = @PessoaPagadoraID
                  AND PessoaSistemaID IS NOT NULL";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            ErrorComando retorno = new ErrorComando();
            DataTable? dt = _cn.ExecutaSelect(ref retorno);
            return retorno.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Settles, in one batch, the grouped people's receivables due in ano/mes and reports how
        /// many changed. The payer's own person ID and contaReceberPrincipalId are excluded. A row
        /// qualifies when it is not cancelled, is not 'Compra do Sistema', and is either open
        /// (Status 0 and not Quitado) or already Quitado but inconsistent (Status not 1, or
        /// DataQuitado or QuitadoID missing). OUTPUT reads DELETED, the values before the update,
        /// so each updated row is tagged FoiQuitada if it was open or FoiNormalizada if it was
        /// inconsistent. Because the WHERE admits only those two cases, each row falls in exactly
        /// one. The closing SELECT sums the tags, and ISNULL returns 0 and 0 when nothing matched.
        /// </summary>
        public AcessoDados.Financeiro.GroupedReceivableSettlementResult UpdateQuitadoAgrupadoPorPagador(long pessoaPagadoraId, int contaReceberPrincipalId, int ano, int mes, int quitadoId, DateTime dataQuitado)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                DECLARE @Alteradas TABLE
                (
                    FoiQuitada BIT NOT NULL,
                    FoiNormalizada BIT NOT NULL
                );

                UPDATE cr
                SET Status = 1,
                    Quitado = 1,
                    QuitadoID = @QuitadoID,
                    DataQuitado = @DataQuitado,
                    ValorRecebidoRetorno = 0,
                    Cancelado = 0,
                    CanceladoID = NULL,
                    DataCancelado = NULL
                OUTPUT
                    CASE
                        WHEN ISNULL(DELETED.Quitado, 0) = 0 THEN 1
                        ELSE 0
                    END,
                    CASE
                        WHEN ISNULL(DELETED.Quitado, 0) = 1
                         AND (ISNULL(DELETED.Status, 0) <> 1 OR DELETED.DataQuitado IS NULL OR DELETED.QuitadoID IS NULL)
                        THEN 1
                        ELSE 0
                    END
                INTO @Alteradas (FoiQuitada, FoiNormalizada)
                FROM ContasReceber cr
                INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON pa.PessoaSistemaID = cr.PessoaID
                WHERE pa.PessoaPagadoraID = @PessoaPagadoraID
                  AND pa.PessoaSistemaID IS NOT NULL
                  AND pa.PessoaSistemaID <> @PessoaPagadoraID
                  AND cr.ContaReceberID <> @ContaReceberPrincipalID
                  AND YEAR(cr.DataVencimento) = @Ano
                  AND MONTH(cr.DataVencimento) = @Mes
                  AND ISNULL(cr.Cancelado, 0) = 0
                  AND (cr.Parcela IS NULL OR cr.Parcela <> N'Compra do Sistema')
                  AND
                  (
                      (cr.Status = 0 AND ISNULL(cr.Quitado, 0) = 0)
                      OR
                      (
                          ISNULL(cr.Quitado, 0) = 1
                          AND (ISNULL(cr.Status, 0) <> 1 OR cr.DataQuitado IS NULL OR cr.QuitadoID IS NULL)
                      )
                  );

                SELECT
                    ISNULL(SUM(CASE WHEN FoiQuitada = 1 THEN 1 ELSE 0 END), 0) AS Quitadas,
                    ISNULL(SUM(CASE WHEN FoiNormalizada = 1 THEN 1 ELSE 0 END), 0) AS Normalizadas
                FROM @Alteradas;";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberPrincipalID", contaReceberPrincipalId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuitadoID", quitadoId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataQuitado", dataQuitado));

            ErrorComando retorno = new ErrorComando();
            DataTable? dt = _cn.ExecutaSelect(ref retorno);
            // Executed is set to true whenever the statement has been sent, while Success,
            // Mensagem and CodigoErroSql come from the execution result. If the query fails or
            // returns no row, the counts are left unassigned.
            AcessoDados.Financeiro.GroupedReceivableSettlementResult resultado = new AcessoDados.Financeiro.GroupedReceivableSettlementResult
            {
                Executed = true,
                Success = retorno.Success,
                Mensagem = retorno.Mensagem,
                CodigoErroSql = retorno.CodigoErroSql
            };

            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
            {
                return resultado;
            }

            resultado.SettledCount = Convert.ToInt32(dt.Rows[0]["Quitadas"]);
            resultado.NormalizedCount = Convert.ToInt32(dt.Rows[0]["Normalizadas"]);
            // LinhasAfetadas is taken from TotalCount after both counts have been assigned.
            resultado.LinhasAfetadas = resultado.TotalCount;

            // A result with no rows changed keeps Success as returned but replaces Mensagem with
            // this notice.
            if (resultado.TotalCount == 0)
            {
                resultado.Mensagem = "Nenhuma mensalidade agrupada pendente de quitação ou normalização foi encontrada para a competência.";
            }

            return resultado;
        }

        /// <summary>
        /// Loads every receivable of the person, whatever its status, ordered by due date, then ID,
        /// then origin ID. The OUTER APPLY adds the NossoNumero of the highest BoletoID that is not
        /// cancelled. Rows without such a boleto are still returned, with NossoNumero NULL.
        /// </summary>
        public List<AcessoDados.Financeiro.ContasReceber> SelectReceivablesByPessoaID(long pessoaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT cr.ContaReceberID, cr.ContaOrigemID, cr.EmpresaID, cr.PessoaID, cr.Descricao,
                       cr.DataTitulo, cr.DataVencimento, cr.Valor, cr.ValorAntigo, cr.Parcela,
                       cr.NumeroLancamento, cr.Status, cr.Quitado, cr.QuitadoID, cr.DataQuitado,
                       ISNULL(cr.Cancelado, 0) AS Cancelado, cr.CanceladoID, cr.DataCancelado,
                       cr.FormaPagamento, boleto.NossoNumero
                FROM ContasReceber cr WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 b.NossoNumero
                    FROM Boletos b WITH (NOLOCK)
                    WHERE b.ContaReceberID = cr.ContaReceberID
                      AND (b.Cancelado = 0 OR b.Cancelado IS NULL)
                    ORDER BY b.BoletoID DESC
                ) boleto
                WHERE cr.PessoaID = @PessoaID
                ORDER BY cr.DataVencimento, cr.ContaReceberID, cr.ContaOrigemID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            ErrorComando retorno = new ErrorComando();
            DataTable? dt = _cn.ExecutaSelect(ref retorno);
            List<AcessoDados.Financeiro.ContasReceber> lista = new List<AcessoDados.Financeiro.ContasReceber>();
            // A failed query and an empty result both return an empty list, so callers cannot tell
            // them apart.
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
            {
                return lista;
            }

            foreach (DataRow row in dt.Rows)
            {
                // NULL columns map to 0, DateTime.MinValue, false or null depending on the
                // property. Text columns use ToString, and DBNull.ToString returns an empty
                // string, so NULL Descricao, Parcela, NumeroLancamento or NossoNumero come back as
                // "" rather than null.
                lista.Add(new AcessoDados.Financeiro.ContasReceber
                {
                    ContaReceberID = Convert.ToInt32(row["ContaReceberID"]),
                    ContaOrigemID = row["ContaOrigemID"] == DBNull.Value ? null : Convert.ToInt32(row["ContaOrigemID"]),
                    EmpresaID = row["EmpresaID"] == DBNull.Value ? 0 : Convert.ToInt32(row["EmpresaID"]),
                    PessoaID = row["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(row["PessoaID"]),
                    Descricao = row["Descricao"]?.ToString(),
                    DataTitulo = row["DataTitulo"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataTitulo"]),
                    DataVencimento = row["DataVencimento"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataVencimento"]),
                    Valor = row["Valor"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Valor"]),
                    ValorAntigo = row["ValorAntigo"] == DBNull.Value ? 0 : Convert.ToDecimal(row["ValorAntigo"]),
                    Parcela = row["Parcela"]?.ToString(),
                    NumeroLancamento = row["NumeroLancamento"]?.ToString(),
                    Status = row["Status"] == DBNull.Value ? 0 : Convert.ToInt32(row["Status"]),
                    Quitado = row["Quitado"] != DBNull.Value && Convert.ToBoolean(row["Quitado"]),
                    QuitadoID = row["QuitadoID"] == DBNull.Value ? null : Convert.ToInt32(row["QuitadoID"]),
                    DataQuitado = row["DataQuitado"] == DBNull.Value ? null : Convert.ToDateTime(row["DataQuitado"]),
                    Cancelado = row["Cancelado"] == DBNull.Value ? null : Convert.ToBoolean(row["Cancelado"]),
                    CanceladoID = row["CanceladoID"] == DBNull.Value ? null : Convert.ToInt32(row["CanceladoID"]),
                    DataCancelado = row["DataCancelado"] == DBNull.Value ? null : Convert.ToDateTime(row["DataCancelado"]),
                    FormaPagamento = row["FormaPagamento"] == DBNull.Value ? 0 : Convert.ToInt32(row["FormaPagamento"]),
                    NossoNumeroBoleto = row["NossoNumero"]?.ToString()
                });
            }

            return lista;
        }
    }
}
