/*
 * Reads receivable titles from the ContasReceber table for lookups, open-balance lists,
 * card-payment sync and automatic boleto generation. Each method sets the text, type and
 * parameters of the shared command _cn.ComandoSQL and then calls ExecutaSelect, which reports its
 * outcome through an ErrorComando whose Success flag is checked before the table is used.
 * Single-record lookups by a secondary key first fetch only ContaReceberID and then load the full
 * record through SelectByID (or SelectByIDForAutomaticBoletoGeneration), so each hit costs two
 * round trips. Most methods return null or an empty list when there is no user or the query fails;
 * SelectSettlementLinksByGatewayPaymentId throws instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        // ==================================================
        // 2) SELECTS
        // ==================================================
        public AcessoDados.Financeiro.ContasReceber SelectByGUID(Guid GUID)
        {
            // Without a user business object the lookup is skipped, and the caller gets the same
            // null as for a missing record.
            if (_userBO == null)
            {
                return null;
            }
            // The command object is shared across calls, so its type, text and parameters must all
            // be set here, before ExecutaSelect reads them.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            var strSQL = string.Format(@"
                            SELECT ContaReceberID, GUID, ContaOrigemID, ContaDestinoID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, ValorRecebidoRetorno, ValorAntigo, Parcela, NumeroLancamento, Status, Origem, Quitado, QuitadoID, DataQuitado, Parcelado, ParceladoID, DataParcelado, Agrupado, AgrupadoID, DataAgrupado, Cancelado, CanceladoID, DataCancelado, CadastroID, DataCadastro, PagamentoGateway, PagamentoGatewayGUID, PagamentoGatewayStatus, PagamentoGatewayStatusMensagem, FormaPagamento
				FROM ContasReceber WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = strSQL;
            // The GUID is bound as a parameter and not concatenated into the SQL text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            if (objErrorComando.Success)
            {
                // Only the first row is mapped; any further rows with the same GUID are ignored.
                if (objDataTable != null && objDataTable.Rows.Count > 0)
                {
                    var objContasReceber = new AcessoDados.Financeiro.ContasReceber();
                    // The ID is parsed from its string form, so a NULL value (which prints as "")
                    // would throw FormatException.
                    objContasReceber.ContaReceberID = int.Parse(objDataTable.Rows[0]["ContaReceberID"].ToString());
                    objContasReceber.GUID = (Guid)objDataTable.Rows[0]["GUID"];
                    // Nullable columns follow one pattern: DBNull.ToString() is "", which maps to
                    // null; otherwise the boxed value is unboxed directly, which needs the SQL
                    // type to match the C# type exactly (an int column for int?).
                    objContasReceber.ContaOrigemID = (objDataTable.Rows[0]["ContaOrigemID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["ContaOrigemID"]);
                    objContasReceber.ContaDestinoID = (objDataTable.Rows[0]["ContaDestinoID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["ContaDestinoID"]);
                    // Direct casts on required columns throw InvalidCastException if the value is
                    // NULL or has another SQL type, for example a bigint EmpresaID cast to int.
                    objContasReceber.EmpresaID = (int)objDataTable.Rows[0]["EmpresaID"];
                    objContasReceber.PessoaID = (long)objDataTable.Rows[0]["PessoaID"];
                    // Text columns go through ToString, so NULL becomes "" rather than null.
                    objContasReceber.Descricao = objDataTable.Rows[0]["Descricao"].ToString();
                    objContasReceber.Documento = objDataTable.Rows[0]["Documento"].ToString();
                    objContasReceber.DataTitulo = (DateTime)objDataTable.Rows[0]["DataTitulo"];
                    objContasReceber.DataVencimento = (DateTime)objDataTable.Rows[0]["DataVencimento"];
                    objContasReceber.Valor = (decimal)objDataTable.Rows[0]["Valor"];
                    objContasReceber.ValorRecebidoRetorno = (decimal)objDataTable.Rows[0]["ValorRecebidoRetorno"];
                    objContasReceber.ValorAntigo = (decimal)objDataTable.Rows[0]["ValorAntigo"];
                    objContasReceber.Parcela = objDataTable.Rows[0]["Parcela"].ToString();
                    objContasReceber.NumeroLancamento = objDataTable.Rows[0]["NumeroLancamento"].ToString();
                    // Convert.ToInt32 accepts any numeric column type, unlike the direct (int)
                    // casts used elsewhere.
                    objContasReceber.Status = Convert.ToInt32(objDataTable.Rows[0]["Status"]);
                    objContasReceber.Origem = Convert.ToInt32(objDataTable.Rows[0]["Origem"]);
                    objContasReceber.Quitado = (bool)objDataTable.Rows[0]["Quitado"];
                    objContasReceber.QuitadoID = (objDataTable.Rows[0]["QuitadoID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["QuitadoID"]);
                    objContasReceber.DataQuitado = (objDataTable.Rows[0]["DataQuitado"].ToString() == "" ? (DateTime?)null : (DateTime?)objDataTable.Rows[0]["DataQuitado"]);
                    objContasReceber.Parcelado = (bool)objDataTable.Rows[0]["Parcelado"];
                    objContasReceber.ParceladoID = (objDataTable.Rows[0]["ParceladoID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["ParceladoID"]);
                    objContasReceber.DataParcelado = (objDataTable.Rows[0]["DataParcelado"].ToString() == "" ? (DateTime?)null : (DateTime?)objDataTable.Rows[0]["DataParcelado"]);
                    objContasReceber.Agrupado = (bool)objDataTable.Rows[0]["Agrupado"];
                    objContasReceber.AgrupadoID = (objDataTable.Rows[0]["AgrupadoID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["AgrupadoID"]);
                    objContasReceber.DataAgrupado = (objDataTable.Rows[0]["DataAgrupado"].ToString() == "" ? (DateTime?)null : (DateTime?)objDataTable.Rows[0]["DataAgrupado"]);
                    // Cancelado is read as a nullable bool, while Quitado, Parcelado and Agrupado
                    // are cast straight to bool and would throw on NULL.
                    objContasReceber.Cancelado = (objDataTable.Rows[0]["Cancelado"].ToString() == "" ? (bool?)null : (bool?)objDataTable.Rows[0]["Cancelado"]);
                    objContasReceber.CanceladoID = (objDataTable.Rows[0]["CanceladoID"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["CanceladoID"]);
                    objContasReceber.DataCancelado = (objDataTable.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime?)objDataTable.Rows[0]["DataCancelado"]);
                    objContasReceber.CadastroID = (int)objDataTable.Rows[0]["CadastroID"];
                    objContasReceber.DataCadastro = (DateTime)objDataTable.Rows[0]["DataCadastro"];
                    objContasReceber.PagamentoGateway = (int)objDataTable.Rows[0]["PagamentoGateway"];
                    objContasReceber.PagamentoGatewayGUID = objDataTable.Rows[0]["PagamentoGatewayGUID"].ToString();
                    objContasReceber.PagamentoGatewayStatus = (objDataTable.Rows[0]["PagamentoGatewayStatus"].ToString() == "" ? (int?)null : (int?)objDataTable.Rows[0]["PagamentoGatewayStatus"]);
                    objContasReceber.PagamentoGatewayStatusMensagem = objDataTable.Rows[0]["PagamentoGatewayStatusMensagem"].ToString();
                    objContasReceber.FormaPagamento = (int)objDataTable.Rows[0]["FormaPagamento"];
                    return objContasReceber;
                }
            }
            // Null here covers both a failed query and a GUID that matched no row.
            return null;
        }

        public AcessoDados.Financeiro.ContasReceber SelectByPagamentoGatewayGUID(string pagamentoGatewayGuid)
        {
            // A blank gateway id returns null before any query runs.
            if (_userBO == null || string.IsNullOrWhiteSpace(pagamentoGatewayGuid))
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // TOP 1 with ORDER BY ContaReceberID DESC picks the newest title when several share a
            // gateway id; with IDs 10 and 15 stored, 15 is returned.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 ContaReceberID
                FROM ContasReceber WITH (NOLOCK)
                WHERE PagamentoGatewayGUID = @PagamentoGatewayGUID
                ORDER BY ContaReceberID DESC";
            // The value is trimmed, so " abc " is looked up as "abc".
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PagamentoGatewayGUID", pagamentoGatewayGuid.Trim()));

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            // TryParse guards against a non-numeric ID; if it fails, the method falls through to
            // null instead of throwing.
            if (objErrorComando.Success && objDataTable != null && objDataTable.Rows.Count > 0
                && int.TryParse(objDataTable.Rows[0]["ContaReceberID"].ToString(), out int contaReceberId))
            {
                // A second query loads the complete record, so the result has the same shape as
                // SelectByGUID output.
                return SelectByID(contaReceberId);
            }

            return null;
        }

        public AcessoDados.Financeiro.ContasReceber SelectByNumeroLancamento(string numeroLancamento)
        {
            // Same two-step pattern as the gateway lookup, keyed on NumeroLancamento, again
            // returning the highest ContaReceberID on duplicates.
            if (_userBO == null || string.IsNullOrWhiteSpace(numeroLancamento))
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 ContaReceberID
                FROM ContasReceber WITH (NOLOCK)
                WHERE NumeroLancamento = @NumeroLancamento
                ORDER BY ContaReceberID DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLancamento", numeroLancamento.Trim()));

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            if (objErrorComando.Success && objDataTable != null && objDataTable.Rows.Count > 0
                && int.TryParse(objDataTable.Rows[0]["ContaReceberID"].ToString(), out int contaReceberId))
            {
                return SelectByID(contaReceberId);
            }

            return null;
        }

        /// <summary>
        /// Returns every title tied to a gateway payment id, each with its paid flag. Unlike the
        /// other lookups it does not check _userBO, reads without NOLOCK, and throws
        /// InvalidOperationException carrying cmd.Mensagem when the query fails. No match yields an
        /// empty list.
        /// </summary>
        internal List<(int contaReceberId, bool quitado)> SelectSettlementLinksByGatewayPaymentId(
            string paymentId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID, Quitado FROM dbo.ContasReceber
                WHERE PagamentoGatewayGUID = @PaymentId";
            // The parameter is declared as VarChar explicitly instead of letting the type be
            // inferred from the string.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PaymentId", SqlDbType.VarChar)
            {
                Value = paymentId
            });

            ErrorComando cmd = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref cmd);
            if (!cmd.Success || dt == null)
            {
                throw new InvalidOperationException("Não foi possível localizar o título pelo ID do gateway: " + cmd.Mensagem);
            }

            var links = new List<(int, bool)>();
            foreach (DataRow dr in dt.Rows)
            {
                // Both values are unboxed directly, so a NULL Quitado or a non-int ID would throw
                // InvalidCastException.
                links.Add(((int)dr["ContaReceberID"], (bool)dr["Quitado"]));
            }
            return links;
        }

        /// <summary>
        /// Lists the unpaid, uncancelled titles with Status 0 for one person. The optional flag
        /// controls whether rows whose Parcela is 'Compra do Sistema' are included.
        /// </summary>
        public List<AcessoDados.Financeiro.ContasReceber> SelectOpenByPessoaID(
            long pessoaId,
            bool includeSystemPurchase = false)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The parameter collection is cleared first, so values left from an earlier command on
            // the shared object do not remain attached.
            _cn.ComandoSQL.Parameters.Clear();
            // The CASE in ORDER BY sorts 'Compra do Sistema' rows ahead of the rest, then orders
            // by due date and ID. That first sort key only matters when includeSystemPurchase is
            // true, because otherwise the WHERE clause removes those rows.
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID, PessoaID, DataVencimento, Valor, Parcela
                FROM ContasReceber WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                  AND Status = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND (Quitado = 0)
                  AND (@IncludeSystemPurchase = 1 OR Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                ORDER BY
                    CASE WHEN Parcela = 'Compra do Sistema' THEN 0 ELSE 1 END,
                    DataVencimento,
                    ContaReceberID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            // The bool is sent as a bit; when it is true, "@IncludeSystemPurchase = 1" holds and
            // the Parcela filter no longer excludes anything.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IncludeSystemPurchase", includeSystemPurchase));

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            // A failure or zero rows gives an empty list, never null.
            if (objErrorComando.Success && objDataTable != null && objDataTable.Rows.Count > 0)
            {
                var contas = new List<AcessoDados.Financeiro.ContasReceber>();
                foreach (DataRow dataRow in objDataTable.Rows)
                {
                    var conta = new AcessoDados.Financeiro.ContasReceber();
                    conta.ContaReceberID = int.Parse(dataRow["ContaReceberID"].ToString());
                    // NULLs fall back to 0, DateTime.MinValue and 0m; only these five columns are
                    // filled, and all other properties keep their defaults.
                    conta.PessoaID = dataRow["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(dataRow["PessoaID"]);
                    conta.DataVencimento = dataRow["DataVencimento"] == DBNull.Value
                        ? DateTime.MinValue
                        : (DateTime)dataRow["DataVencimento"];
                    conta.Valor = dataRow["Valor"] == DBNull.Value ? 0m : (decimal)dataRow["Valor"];
                    conta.Parcela = dataRow["Parcela"].ToString();
                    contas.Add(conta);
                }

                return contas;
            }

            return new List<AcessoDados.Financeiro.ContasReceber>();
        }

        /// <summary>
        /// Finds the earliest-due open title that shares ContaOrigemID with Status 0 or 9, skipping
        /// 'Compra do Sistema' rows and optionally one specific title, for example the one
        /// currently being processed.
        /// </summary>
        public AcessoDados.Financeiro.ContasReceber SelectNextOpenByContaOrigemID(
            int contaOrigemId,
            int? ignoreContaReceberId = null)
        {
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 ContaReceberID
                FROM ContasReceber WITH (NOLOCK)
                WHERE ContaOrigemID = @ContaOrigemID
                  AND Status IN (0, 9)
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND Quitado = 0
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND (@IgnoreContaReceberID IS NULL OR ContaReceberID <> @IgnoreContaReceberID)
                ORDER BY DataVencimento, ContaReceberID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaOrigemID", contaOrigemId));
            // A null ignore id is sent as DBNull, so "@IgnoreContaReceberID IS NULL" is true and
            // no title is excluded.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IgnoreContaReceberID",
                ignoreContaReceberId.HasValue ? (object)ignoreContaReceberId.Value : DBNull.Value));

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            if (objErrorComando.Success && objDataTable != null && objDataTable.Rows.Count > 0
                && int.TryParse(objDataTable.Rows[0]["ContaReceberID"].ToString(), out int contaReceberId))
            {
                return SelectByID(contaReceberId);
            }

            return null;
        }

        /// <summary>
        /// Selects the company's unpaid titles due today with FormaPagamento 2 or 5 whose gateway
        /// status is NULL or outside (1, 2, 4, 5, 9). The inner join drops titles with no matching
        /// Pessoas row. No _userBO check is made.
        /// </summary>
        public List<AcessoDados.Financeiro.ContasReceber> SelectForGerarPagamentoCartaoSync()
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT c.*
                FROM ContasReceber c WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = c.PessoaID
                WHERE c.EmpresaID = @EmpresaID
                  AND c.Status = 0
                  AND c.Valor > 0
                  AND ISNULL(c.Quitado, 0) = 0
                  AND ISNULL(c.Cancelado, 0) = 0
                  AND (c.Parcela IS NULL OR c.Parcela <> 'Compra do Sistema')
                  AND c.FormaPagamento IN (2, 5)
                  AND (c.PagamentoGatewayStatus IS NULL OR c.PagamentoGatewayStatus NOT IN (1, 2, 4, 5, 9))
                  AND CAST(c.DataVencimento AS DATE) = CAST(GETDATE() AS DATE)
                ORDER BY c.DataVencimento, c.PessoaID, c.ContaReceberID, c.ContaOrigemID";
            // ResolveEmpresaID limits the query to a single company.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", ResolveEmpresaID()));

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            var contas = new List<AcessoDados.Financeiro.ContasReceber>();
            // The list is created before the query runs, so failure and no-match both return it
            // empty.
            if (!objErrorComando.Success || objDataTable == null || objDataTable.Rows.Count == 0)
            {
                return contas;
            }

            foreach (DataRow dataRow in objDataTable.Rows)
            {
                // Only the ID is taken from the c.* row; a row with an unparsable ID is skipped.
                if (!int.TryParse(dataRow["ContaReceberID"]?.ToString(), out int contaReceberId))
                {
                    continue;
                }

                // Each candidate is reloaded through SelectByID, so n matches cost n+1 queries,
                // and any row that reloads as null is left out.
                var conta = SelectByID(contaReceberId);
                if (conta != null)
                {
                    contas.Add(conta);
                }
            }

            return contas;
        }

        public List<AcessoDados.Financeiro.ContasReceber> SelectAutomaticBoletoGenerationCandidates(
            DateTime? dataIni,
            DateTime? dataFim,
            DateTime dataReferencia)
        {
            // The list doubles as the return value for the no-user, failed-query and no-match
            // cases.
            var contas = new List<AcessoDados.Financeiro.ContasReceber>();
            if (_userBO == null)
            {
                return contas;
            }

            // Default window: titles due on or before the reference day plus 7, overdue ones
            // included; for a reference day D, the limit is D+7 with the time part removed.
            var dataReferenciaLimite = dataReferencia.Date.AddDays(7D);
            // Supplying either bound switches to period mode, and the +7 limit is then not
            // applied.
            bool usarFiltroPeriodo = dataIni.HasValue || dataFim.HasValue;
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // Only fixed SQL fragments are concatenated, while the dates stay in parameters. "1 =
            // 1" lets each optional AND attach; with only dataIni set the clause becomes "1 = 1
            // AND CAST(...) >= @DataIni", leaving the period open-ended above.
            string filtroData = usarFiltroPeriodo
                ? @"1 = 1
                    " + (dataIni.HasValue ? @"AND CAST(cr.DataVencimento AS DATE) >= @DataIni" : string.Empty) + @"
                    " + (dataFim.HasValue ? @"AND CAST(cr.DataVencimento AS DATE) <= @DataFim" : string.Empty)
                : @"CAST(cr.DataVencimento AS DATE) <= @DataAlvo";

            // Restricts to FormaPagamento 1 and uses NOT EXISTS to drop any title that already has
            // a boleto not flagged as cancelled.
            _cn.ComandoSQL.CommandText = @"
                SELECT cr.ContaReceberID
                FROM ContasReceber cr
                WHERE cr.EmpresaID = @EmpresaID
                  AND cr.Status = 0
                  AND cr.Valor > 0
                  AND cr.FormaPagamento = 1
                  AND ISNULL(cr.Quitado, 0) = 0
                  AND ISNULL(cr.Cancelado, 0) = 0
                  AND (cr.Parcela IS NULL OR cr.Parcela <> N'Compra do Sistema')
                  AND NOT EXISTS (
                      SELECT 1
                      FROM Boletos b
                      WHERE b.ContaReceberID = cr.ContaReceberID
                        AND ISNULL(b.Cancelado, 0) = 0
                  )
                  AND (" + filtroData + @")
                ORDER BY cr.DataVencimento, cr.PessoaID, cr.ContaReceberID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", ResolveEmpresaID()));
            // The parameters added here must match the placeholders chosen for filtroData above; a
            // placeholder with no parameter would make the query fail.
            if (usarFiltroPeriodo)
            {
                if (dataIni.HasValue)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataIni", dataIni.Value.Date));
                }
                if (dataFim.HasValue)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFim", dataFim.Value.Date));
                }
            }
            else
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAlvo", dataReferenciaLimite));
            }

            ErrorComando objErrorComando = new ErrorComando();
            DataTable objDataTable = _cn.ExecutaSelect(ref objErrorComando);
            if (!objErrorComando.Success || objDataTable == null || objDataTable.Rows.Count == 0)
            {
                return contas;
            }

            foreach (DataRow dataRow in objDataTable.Rows)
            {
                if (!int.TryParse(dataRow["ContaReceberID"]?.ToString(), out int contaReceberId))
                {
                    continue;
                }

                // Candidates are loaded through SelectByIDForAutomaticBoletoGeneration instead of
                // SelectByID, and those that load as null are left out.
                var conta = SelectByIDForAutomaticBoletoGeneration(contaReceberId);
                if (conta != null)
                {
                    contas.Add(conta);
                }
            }

            return contas;
        }

        public DataTable SelectByDataInadimplentesSync()
        {
            // Uses today's date, without a time part, as the reference.
            return SelectByDataInadimplentesSync(DateTime.Today);
        }

        public DataTable SelectByDataInadimplentesSync(DateTime dataReferencia)
        {
            // Delegates to SelectCobrancasDiariasSync with its boolean argument set to true and
            // returns that DataTable unchanged.
            return SelectCobrancasDiariasSync(dataReferencia, true);
        }
    }
}
