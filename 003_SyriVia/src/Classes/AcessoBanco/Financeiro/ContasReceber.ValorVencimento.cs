/*
 * Applies single-row and per-person changes to receivable charges in the ContasReceber table:
 * amounts, due dates, the zeroing of open charges and its undo, and the state reported back by a
 * payment gateway. Each database method sets the text, type and parameters of the shared
 * `_cn.ComandoSQL` command and then runs it through `_cn.ExecutaComando(false)`.
 * `ZerarContasPorPessoa` and `DesfazerZeramentoContaReceberEmpresa` work as a pair: the first
 * moves the amount into `ValorAntigo` and marks charges with status 3, and the second only accepts
 * rows in that zeroed state. Before `UpdateCheckoutGateway` builds its parameters, it runs two
 * static normalizers that rewrite the gateway object in memory.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Services.Companies;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {

        /// <summary>
        /// Puts a proven amount back on one zeroed charge of the given person and resets its
        /// grouping columns, so the row looks like an ordinary open charge again with `Valor` and
        /// `ValorAntigo` both equal to the proven amount.
        /// </summary>
        public ErrorComando DesfazerZeramentoContaReceberEmpresa(int contaReceberId, long pessoaId, decimal valorComprovado)
        {
            // The activation-pending check runs before the command is touched, so whatever it does
            // on a pending person happens before any SQL is prepared.
            ActivationPendingService.EnsureNoPending(pessoaId);
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Reopens a zeroed charge (status 0 or 3) only if it is unpaid, uncancelled, not the
            // system purchase, has no boleto, and its old amount is either zero or equal to the
            // proven amount, so a different value cannot be put back.
            _cn.ComandoSQL.CommandText = @"
                UPDATE cr
                SET cr.Valor = @ValorComprovado,
                    cr.ValorAntigo = @ValorComprovado,
                    cr.Status = 0,
                    cr.Agrupado = 0,
                    cr.AgrupadoID = NULL,
                    cr.DataAgrupado = NULL
                FROM ContasReceber cr
                WHERE cr.ContaReceberID = @ContaReceberID
                  AND cr.PessoaID = @PessoaID
                  AND cr.Status IN (0, 3)
                  AND cr.Quitado = 0
                  AND (cr.Cancelado IS NULL OR cr.Cancelado = 0)
                  AND cr.Parcela <> 'Compra do Sistema'
                  AND cr.Valor = 0
                  AND @ValorComprovado > 0
                  AND (cr.ValorAntigo = @ValorComprovado OR cr.ValorAntigo = 0)
                  AND NOT EXISTS (
                      SELECT 1
                      FROM Boletos b
                      WHERE b.ContaReceberID = cr.ContaReceberID
                  )";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            // Typed explicitly as DECIMAL(18,4) so the `@ValorComprovado > 0` and `ValorAntigo =
            // @ValorComprovado` comparisons use the same precision as the stored amounts rather
            // than an inferred type.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorComprovado", SqlDbType.Decimal){Precision = 18, Scale = 4, Value = valorComprovado});

            var result = _cn.ExecutaComando(false);
            // The result goes to `EnsureRowsAffected` with a message for the case where the
            // filters matched no row, such as a charge that is already paid or has a boleto.
            return EnsureRowsAffected(result, "Nenhum recebimento elegível teve o zeramento desfeito.");
        }

        /// <summary>
        /// Changes the amount of one open, unpaid, uncancelled charge and keeps the previous amount
        /// in `ValorAntigo`; the return is a plain boolean instead of the `ErrorComando`.
        /// </summary>
        public bool UpdateValorContaReceberAlteracao(int contaReceberId, decimal valor, int modificaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The UPDATE is assembled as a string so that the `ModificaID` and `DataModifica`
            // assignments are included only when `COL_LENGTH` finds those columns; the same
            // statement then runs on tables that lack them.
            _cn.ComandoSQL.CommandText = @"
                DECLARE @sql NVARCHAR(MAX) = N'
                    UPDATE ContasReceber
                    SET ValorAntigo = Valor,
                        Valor = @Valor' +
                    CASE
                        WHEN COL_LENGTH('ContasReceber', 'ModificaID') IS NOT NULL THEN N',
                        ModificaID = @ModificaID'
                        ELSE N''
                    END +
                    CASE
                        WHEN COL_LENGTH('ContasReceber', 'DataModifica') IS NOT NULL THEN N',
                        DataModifica = GETDATE()'
                        ELSE N''
                    END + N'
                    WHERE ContaReceberID = @ContaReceberID
                      AND Status = 0
                      AND Quitado = 0
                      AND ISNULL(Cancelado, 0) = 0';

                EXEC sp_executesql
                    @sql,
                    N'@Valor DECIMAL(18, 4), @ModificaID INT, @ContaReceberID INT',
                    @Valor = @Valor,
                    @ModificaID = @ModificaID,
                    @ContaReceberID = @ContaReceberID;";

            // No SqlDbType is set here, but `sp_executesql` declares `@Valor` as DECIMAL(18, 4),
            // so the value is converted to that scale inside the dynamic statement.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", valor));
            // `@ModificaID` is always passed and declared, even when the built string does not
            // reference it because the column is absent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", modificaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            var result = _cn.ExecutaComando(false);
            var normalized = EnsureRowsAffected(result, "Nenhum recebimento elegível teve o valor alterado.");
            // True only when the normalized result reports success and at least one row changed,
            // so a charge that no longer qualifies yields false.
            return normalized.Success && normalized.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Raises the amount and pushes the due date forward on one overdue open charge of the
        /// person, provided the charge is not tied to a gateway payment, is not the system purchase
        /// and has no boleto.
        /// </summary>
        public ErrorComando AtualizarValorEVencimentoCobrancaVencida(int contaReceberId, long pessoaId, decimal valor, DateTime dataVencimento, int? modificaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // `DataVencimento < @DataVencimento` lets the date only move later: a charge already
            // due on or after the new date is left unchanged and no row is affected.
            _cn.ComandoSQL.CommandText = @"
                DECLARE @sql NVARCHAR(MAX) = N'
                    UPDATE ContasReceber
                    SET ValorAntigo = Valor,
                        Valor = @Valor,
                        DataVencimento = @DataVencimento' +
                    CASE
                        WHEN COL_LENGTH('ContasReceber', 'ModificaID') IS NOT NULL THEN N',
                        ModificaID = @ModificaID'
                        ELSE N''
                    END +
                    CASE
                        WHEN COL_LENGTH('ContasReceber', 'DataModifica') IS NOT NULL THEN N',
                        DataModifica = GETDATE()'
                        ELSE N''
                    END + N'
                    WHERE ContaReceberID = @ContaReceberID
                      AND PessoaID = @PessoaID
                      AND Status = 0
                      AND Quitado = 0
                      AND ISNULL(Cancelado, 0) = 0
                      AND DataVencimento < @DataVencimento
                      AND (PagamentoGatewayGUID IS NULL OR LTRIM(RTRIM(PagamentoGatewayGUID)) = '''')
                      AND (Parcela IS NULL OR LTRIM(RTRIM(Parcela)) <> ''Compra do Sistema'')
                      AND NOT EXISTS (
                          SELECT 1
                          FROM Boletos
                          WHERE Boletos.ContaReceberID = ContasReceber.ContaReceberID
                      )';

                EXEC sp_executesql
                    @sql,
                    N'@ContaReceberID INT, @PessoaID BIGINT, @Valor DECIMAL(18, 4), @DataVencimento DATETIME, @ModificaID INT',
                    @ContaReceberID = @ContaReceberID,
                    @PessoaID = @PessoaID,
                    @Valor = @Valor,
                    @DataVencimento = @DataVencimento,
                    @ModificaID = @ModificaID;";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", valor));
            // `.Date` drops the time part, so a new due date given with a clock time is compared
            // and stored as midnight of that day.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", dataVencimento.Date));
            // A null `modificaId` is sent as DBNull, so `ModificaID` is set to NULL when that
            // column exists.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", modificaId.HasValue ? (object)modificaId.Value : DBNull.Value));
            var result = _cn.ExecutaComando(false);
            return EnsureRowsAffected(result, "Nenhum recebimento elegível teve valor e vencimento atualizados.");
        }

        /// <summary>
        /// Zeroes every open, unpaid, uncancelled charge of the person apart from the system
        /// purchase, and records who grouped them and when.
        /// </summary>
        public bool ZerarContasPorPessoa(long pessoaId, int? usuarioId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The WHERE keeps only Status 0, so the CASE always produces 3; that status and `Valor
            // = 0` are what the undo method later requires.
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET ValorAntigo = Valor,
                    Valor = 0,
                    Status = CASE WHEN Status = 0 THEN 3 ELSE Status END,
                    Agrupado = 1,
                    AgrupadoID = @UsuarioID,
                    DataAgrupado = GETDATE()
                WHERE PessoaID = @PessoaID
                  AND Status = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND (Quitado = 0)
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            // A null user is stored as NULL in `AgrupadoID`.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsuarioID", usuarioId.HasValue ? (object)usuarioId.Value : DBNull.Value));

            var result = _cn.ExecutaComando(false);
            // Only `Success` is returned, so a person with no open charges still yields true even
            // though no row changed.
            return result.Success;
        }

        /// <summary>
        /// Moves one charge's due date with no filter on status, payment or cancellation, and keeps
        /// any time part of `novaData`.
        /// </summary>
        public bool AtualizarDataVencimento(int contaReceberId, DateTime novaData)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET DataVencimento = @DataVencimento
                WHERE ContaReceberID = @ContaReceberID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", novaData));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));

            var result = _cn.ExecutaComando(false);
            // False both when the command fails and when the ID matches no row.
            return result.Success && result.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Moves the day of month of a person's open installments to `dia` while keeping each
        /// installment's year and month.
        /// </summary>
        public bool AtualizarDiaVencimentoProximasParcelas(long pessoaId, int dia)
        {
            // If the person has any rows in `EmpresasPendenciasAtivacao`, the method returns true
            // before the command is set up, so nothing is updated.
            var pendencias = ActivationPendingService.Query<ActivationPending>("SELECT * FROM dbo.EmpresasPendenciasAtivacao WHERE PessoaID=@id", ("@id", (object)pessoaId));
            if (pendencias.Count > 0)
            {
                return true;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Clears parameters left from an earlier use of the shared command before adding this
            // statement's own.
            _cn.ComandoSQL.Parameters.Clear();
            // The day is clamped to the month: `dia` 31 on an installment in a 30-day month gives
            // day 30, and `dia` 0 gives day 1. Only installments whose `ContaOrigemID` points to a
            // system-purchase row of the same person and company, with a `DataTitulo` day from 1
            // to 27, are affected.
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET DataVencimento = DATEFROMPARTS(
                    YEAR(DataVencimento),
                    MONTH(DataVencimento),
                    CASE
                        WHEN @Dia > DAY(EOMONTH(DataVencimento)) THEN DAY(EOMONTH(DataVencimento))
                        WHEN @Dia < 1 THEN 1
                        ELSE @Dia
                    END
                )
                WHERE PessoaID = @PessoaID
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND Status = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND Quitado = 0
                  AND EXISTS (
                      SELECT 1 FROM ContasReceber compra
                      WHERE compra.ContaReceberID = ContasReceber.ContaOrigemID
                        AND compra.PessoaID = ContasReceber.PessoaID
                        AND compra.EmpresaID = ContasReceber.EmpresaID
                        AND compra.Parcela = N'Compra do Sistema'
                        AND DAY(compra.DataTitulo) BETWEEN 1 AND 27
                  )";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Dia", dia));

            var result = _cn.ExecutaComando(false);
            // The result depends only on the affected-row count; `result.Success` is not
            // consulted.
            return result.LinhasAfetadas >= 0; // Pode afetar 0 linhas se não houver parcelas futuras
        }

        /// <summary>
        /// Writes the gateway's payment, settlement and cancellation state onto a charge, using the
        /// statement held in `UpdateCheckoutGatewaySql`.
        /// </summary>
        public ErrorComando UpdateCheckoutGateway(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber classe)
        {
            // A missing object or GUID returns a failed result with -1 rows, and no parameters are
            // added and no SQL is run.
            if (classe == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Dados da conta a receber nao informados."
                };
            }

            if (classe.GUID == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "GUID da conta a receber nao informado."
                };
            }

            // The normalizers run in this order and change `classe` itself, so the caller's object
            // also ends up with the adjusted Status, cancellation fields and received amount.
            NormalizeCancellationWhenSettled(classe);
            NormalizeReceiptAmountBySettlementState(classe);

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = UpdateCheckoutGatewaySql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGateway", classe.PagamentoGateway));
            // Blank or whitespace-only gateway GUIDs and messages are stored as NULL rather than
            // as empty text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayGUID", string.IsNullOrWhiteSpace(classe.PagamentoGatewayGUID) ? (object)DBNull.Value : classe.PagamentoGatewayGUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayStatus", classe.PagamentoGatewayStatus == null ? (object)DBNull.Value : classe.PagamentoGatewayStatus.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayStatusMensagem", string.IsNullOrWhiteSpace(classe.PagamentoGatewayStatusMensagem) ? (object)DBNull.Value : classe.PagamentoGatewayStatusMensagem));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", classe.FormaPagamento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorRecebidoRetorno", classe.ValorRecebidoRetorno));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quitado", classe.Quitado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuitadoID", classe.QuitadoID == null ? (object)DBNull.Value : classe.QuitadoID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataQuitado", classe.DataQuitado == null ? (object)DBNull.Value : classe.DataQuitado.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", classe.Cancelado == null ? (object)DBNull.Value : classe.Cancelado.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", classe.CanceladoID == null ? (object)DBNull.Value : classe.CanceladoID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCancelado", classe.DataCancelado == null ? (object)DBNull.Value : classe.DataCancelado.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID.Value));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Applies only to settled charges; an unsettled or null charge is left as it is.
        /// </summary>
        internal static void NormalizeCancellationWhenSettled(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            if (conta == null || !conta.Quitado)
            {
                return;
            }

            // Cobrança paga pelo gateway não pode permanecer cancelada depois da baixa automática.
            conta.Status = 1;
            // All three cancellation fields are cleared together, so a settled charge never keeps
            // a cancelling user or date without the flag.
            conta.Cancelado = false;
            conta.CanceladoID = null;
            conta.DataCancelado = null;
        }

        /// <summary>
        /// Keeps `ValorRecebidoRetorno` consistent with settlement: it is zero unless the charge is
        /// settled with a positive amount.
        /// </summary>
        internal static void NormalizeReceiptAmountBySettlementState(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta)
        {
            if (conta == null)
            {
                return;
            }

            // Unsettled or zero-value charges get a received amount of 0. For example, a charge
            // with `Valor` 0 and a received amount of 50 ends with 0.
            if (!conta.Quitado || conta.Valor <= 0M)
            {
                conta.ValorRecebidoRetorno = 0M;
                return;
            }

            // A settled charge with no received amount takes its face value: `Valor` 150 with a
            // received amount of 0 becomes 150, while a reported 140 is kept as 140.
            if (conta.ValorRecebidoRetorno <= 0M)
            {
                conta.ValorRecebidoRetorno = conta.Valor;
            }
        }

        /// <summary>
        /// Builds a deletion log line from the `strItem` field and the quoted name, ending in
        /// "excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var strLog = new System.Text.StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluído.");
            return strLog.ToString();
        }

        /// <summary>
        /// Same format as the deletion log line, but ending in "inserido."
        /// </summary>
        private string getLogInsert(string Nome)
        {
            var strLog = new System.Text.StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");
            return strLog.ToString();
        }

    }
}
