/*
 * Reads and updates receivable rows in the ContasReceber table through the shared _cn command
 * object, mostly around "zeroing" open installments. Each method overwrites the command text, adds
 * its own parameters, runs the command, and maps the result to a bool, an ErrorComando, a list or
 * a single FinanceInfo. The zeroing pair works as a round trip: ZerarContaReceber and
 * ZerarContaReceberEmpresa copy Valor into ValorAntigo and set Valor to 0, and
 * DesfazerZeramentoContaReceber puts ValorAntigo back. The three SelectByVencimentosParaZerarSync
 * variants each return only the earliest-due open installment for one person.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Classes.AcessoBanco;
using ContasReceberClass = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        /// <summary>
        /// Sets the payment method on every open installment of the person: Status 0, not cancelled
        /// (a NULL Cancelado counts as not cancelled), not settled, and not the 'Compra do Sistema'
        /// parcel. The result depends only on ret.Success, so a person with no matching rows still
        /// gets true.
        /// </summary>
        public bool UpdateFormaPagamentoOpenByPessoaID(long pessoaId, int formaPagamento, int? usuarioId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET FormaPagamento = @FormaPagamento
                WHERE PessoaID = @PessoaID
                  AND Status = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND Quitado = 0
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')";

            // Each method adds its parameters to the same _cn.ComandoSQL object, and the names
            // here must match the @-placeholders in the text set above.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", formaPagamento));

            ErrorComando ret = _cn.ExecutaComando(false);
            return ret != null && ret.Success;
        }

        /// <summary>
        /// Loads every column of the rows whose XYZ column equals the argument, mapping each row
        /// into a ContasReceberClass. The method returns null in three cases: _userBO is unset, the
        /// query reports failure, or no row matches. Callers cannot tell these cases apart, and
        /// they never receive an empty list.
        /// </summary>
        public List<ContasReceberClass> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;
            string sql = $@"
                            SELECT ContaReceberID, GUID, ContaOrigemID, ContaDestinoID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, ValorRecebidoRetorno, ValorAntigo, Parcela, NumeroLancamento, Status, Origem, Quitado, QuitadoID, DataQuitado, Parcelado, ParceladoID, DataParcelado, Agrupado, AgrupadoID, DataAgrupado, Cancelado, CanceladoID, DataCancelado, CadastroID, DataCadastro, PagamentoGateway, PagamentoGatewayGUID, PagamentoGatewayStatus, PagamentoGatewayStatusMensagem, FormaPagamento
			    FROM ContasReceber WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando erroComando = new ErrorComando();

            // The ErrorComando is passed by ref and is filled by ExecutaSelect, so its Success
            // flag must be checked before dt is used.
            DataTable dt = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    List<ContasReceberClass> retorno = new List<ContasReceberClass>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        ContasReceberClass contasReceber = new ContasReceberClass();
                        // For nullable columns, DBNull.ToString() returns "", so the `== ""` tests
                        // map a database NULL to a C# null. The unboxing casts such as (int?) or
                        // (long) need the stored type to match exactly, otherwise they throw
                        // InvalidCastException. The non-nullable casts also throw when the column
                        // is NULL.
                        contasReceber.ContaReceberID = int.Parse(dr["ContaReceberID"].ToString());
                        contasReceber.GUID = (Guid)dr["GUID"];
                        contasReceber.ContaOrigemID = ((dr["ContaOrigemID"].ToString() == "") ? null : (int?)dr["ContaOrigemID"]);
                        contasReceber.ContaDestinoID = ((dr["ContaDestinoID"].ToString() == "") ? null : (int?)dr["ContaDestinoID"]);
                        contasReceber.EmpresaID = (int)dr["EmpresaID"];
                        // The direct (long) unbox requires PessoaID to come back as a 64-bit value
                        // (bigint). An int column would throw here.
                        contasReceber.PessoaID = (long)dr["PessoaID"];
                        contasReceber.Descricao = dr["Descricao"].ToString();
                        contasReceber.Documento = dr["Documento"].ToString();
                        contasReceber.DataTitulo = (DateTime)dr["DataTitulo"];
                        contasReceber.DataVencimento = (DateTime)dr["DataVencimento"];
                        contasReceber.Valor = (decimal)dr["Valor"];
                        contasReceber.ValorRecebidoRetorno = (decimal)dr["ValorRecebidoRetorno"];
                        contasReceber.ValorAntigo = (decimal)dr["ValorAntigo"];
                        contasReceber.Parcela = dr["Parcela"].ToString();
                        contasReceber.NumeroLancamento = dr["NumeroLancamento"].ToString();
                        contasReceber.Status = System.Convert.ToInt32(dr["Status"]);
                        contasReceber.Origem = System.Convert.ToInt32(dr["Origem"]);
                        contasReceber.Quitado = (bool)dr["Quitado"];
                        contasReceber.QuitadoID = ((dr["QuitadoID"].ToString() == "") ? null : (int?)dr["QuitadoID"]);
                        contasReceber.DataQuitado = ((dr["DataQuitado"].ToString() == "") ? null : (DateTime?)dr["DataQuitado"]);
                        contasReceber.Parcelado = (bool)dr["Parcelado"];
                        contasReceber.ParceladoID = ((dr["ParceladoID"].ToString() == "") ? null : (int?)dr["ParceladoID"]);
                        contasReceber.DataParcelado = ((dr["DataParcelado"].ToString() == "") ? null : (DateTime?)dr["DataParcelado"]);
                        contasReceber.Agrupado = (bool)dr["Agrupado"];
                        contasReceber.AgrupadoID = ((dr["AgrupadoID"].ToString() == "") ? null : (int?)dr["AgrupadoID"]);
                        contasReceber.DataAgrupado = ((dr["DataAgrupado"].ToString() == "") ? null : (DateTime?)dr["DataAgrupado"]);
                        // This is the same NULL-to-null mapping as the ternaries, written as an
                        // if/else. Cancelado stays null when the column is NULL, which differs
                        // from false.
                        bool? cancelado;
                        if (dr["Cancelado"].ToString() != "")
                        {
                            bool? nullable = (bool?)dr["Cancelado"];
                            cancelado = nullable;
                        }
                        else
                        {
                            cancelado = null;
                        }

                        contasReceber.Cancelado = cancelado;
                        contasReceber.CanceladoID = ((dr["CanceladoID"].ToString() == "") ? null : (int?)dr["CanceladoID"]);
                        contasReceber.DataCancelado = ((dr["DataCancelado"].ToString() == "") ? null : (DateTime?)dr["DataCancelado"]);
                        contasReceber.CadastroID = (int)dr["CadastroID"];
                        contasReceber.DataCadastro = (DateTime)dr["DataCadastro"];
                        contasReceber.PagamentoGateway = (int)dr["PagamentoGateway"];
                        contasReceber.PagamentoGatewayGUID = dr["PagamentoGatewayGUID"].ToString();
                        contasReceber.PagamentoGatewayStatus = ((dr["PagamentoGatewayStatus"].ToString() == "") ? null : (int?)dr["PagamentoGatewayStatus"]);
                        contasReceber.PagamentoGatewayStatusMensagem = dr["PagamentoGatewayStatusMensagem"].ToString();
                        contasReceber.FormaPagamento = (int)dr["FormaPagamento"];


                        retorno.Add(contasReceber);
                    }
                    return retorno;
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the person by CNPJCPF within the given EmpresaOrigemID, then returns only the
        /// first of that person's open installments (Status 0, Valor &gt; 0, not the 'Compra do
        /// Sistema' parcel). The ORDER BY makes that first row the earliest DataVencimento, with
        /// ties broken by ContaReceberID. The result is null on failure or when nothing qualifies.
        /// </summary>
        public SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo SelectByVencimentosParaZerarSync(string CNPJ, int EmpresaOrigemID)
        {


            // If no pessoas row matches, @PessoaID stays NULL. The comparison PessoaID = NULL is
            // then never true, so the second query returns no rows and the method returns null.
            // Rows with a NULL Parcela are also left out, because NULL <> 'Compra do Sistema' is
            // not true.
            string sql = $@"
            Declare @PessoaID int;
            SELECT @PessoaID = PessoaID from pessoas where CNPJCPF = @CNPJ and EmpresaOrigemID = @EmpresaOrigemID

            SELECT        Parcela + ' - R$ ' + cast( cast(Valor as money) as varchar)+ ' - ' + convert(varchar(10),DataVencimento,103) as DataVencimentoStr,
                          DataVencimento, cr.ContaReceberID, cr.Valor, cr.PessoaID, cr.Descricao
            FROM            ContasReceber cr
            WHERE        (PessoaID = @PessoaID)
            and Parcela <> 'Compra do Sistema' and Status = 0 and Valor > 0
            ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", EmpresaOrigemID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));

            ErrorComando erroComando = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only row 0 is mapped, and any later installments in dt are discarded.
                    DataRow dr = dt.Rows[0];

                    // Each field checks for DBNull before converting, so a NULL column becomes a
                    // null property instead of throwing.
                    SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo ret = new SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo() {
                        ContaReceberID = (dr["ContaReceberID"] != System.DBNull.Value) ? (int?)System.Convert.ToInt32(dr["ContaReceberID"]) : null,
                        DataVencimento = (dr["DataVencimento"] != System.DBNull.Value) ? (DateTime?)System.Convert.ToDateTime(dr["DataVencimento"]) : null,
                        Valor = (dr["Valor"] != System.DBNull.Value) ? (decimal?)System.Convert.ToDecimal(dr["Valor"]) : null,
                        DataVencimentoStr = dr["DataVencimentoStr"] == System.DBNull.Value ? null : dr["DataVencimentoStr"].ToString(),
                        PessoaID = (dr["PessoaID"] != System.DBNull.Value) ? (long?)System.Convert.ToInt64(dr["PessoaID"]) : null,
                        Descricao = dr["Descricao"] == System.DBNull.Value ? null : dr["Descricao"].ToString()
                    }; 
                    return ret;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Works like SelectByVencimentosParaZerarSync, but takes the PessoaID directly instead of
        /// resolving it from CNPJ. It does not filter on Valor &gt; 0, so an installment that is
        /// already zeroed can still come back as the earliest open one.
        /// </summary>
        public SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo SelectByVencimentosParaZerarSync2(string CNPJ, int PessoaID)
        {
            string sql = $@"

            SELECT        Parcela + ' - R$ ' + cast( cast(Valor as money) as varchar)+ ' - ' + convert(varchar(10),DataVencimento,103) as DataVencimentoStr,
                          DataVencimento, cr.ContaReceberID, cr.Valor, cr.PessoaID, cr.Descricao
            FROM            ContasReceber cr
            WHERE        (PessoaID = @PessoaID)
            --and ContaReceberID not in (select b.ContaReceberID from Boletos b where b.PessoaID = @PessoaID)
            and Parcela <> 'Compra do Sistema' and Status = 0
            ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", PessoaID));
            // The query text contains no @CNPJ placeholder outside the commented-out SQL line.
            // Adding this parameter does not change which rows are selected.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));

            ErrorComando erroComando = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];

                    SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo ret = new SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo()
                    {
                        ContaReceberID = (dr["ContaReceberID"] != System.DBNull.Value) ? (int?)System.Convert.ToInt32(dr["ContaReceberID"]) : null,
                        DataVencimento = (dr["DataVencimento"] != System.DBNull.Value) ? (DateTime?)System.Convert.ToDateTime(dr["DataVencimento"]) : null,
                        Valor = (dr["Valor"] != System.DBNull.Value) ? (decimal?)System.Convert.ToDecimal(dr["Valor"]) : null,
                        DataVencimentoStr = dr["DataVencimentoStr"] == System.DBNull.Value ? null : dr["DataVencimentoStr"].ToString(),
                        PessoaID = (dr["PessoaID"] != System.DBNull.Value) ? (long?)System.Convert.ToInt64(dr["PessoaID"]) : null,
                        Descricao = dr["Descricao"] == System.DBNull.Value ? null : dr["Descricao"].ToString()
                    };
                    return ret;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Resolves the person from CNPJ and EmpresaOrigemID like the first variant, but drops the
        /// Valor &gt; 0 filter. The earliest Status-0 installment is returned even when its Valor
        /// is already 0.
        /// </summary>
        public SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo SelectByVencimentosParaZerarSync3(string CNPJ, int EmpresaOrigemID)
        {
            string sql = $@"
            Declare @PessoaID int;
            SELECT @PessoaID = PessoaID from pessoas where CNPJCPF = @CNPJ and EmpresaOrigemID = @EmpresaOrigemID

            SELECT        Parcela + ' - R$ ' + cast( cast(Valor as money) as varchar)+ ' - ' + convert(varchar(10),DataVencimento,103) as DataVencimentoStr,
                          DataVencimento, cr.ContaReceberID, cr.Valor, cr.PessoaID, cr.Descricao
            FROM            ContasReceber cr
            WHERE        (PessoaID = @PessoaID)
            --and ContaReceberID not in (select b.ContaReceberID from Boletos b where b.PessoaID = @PessoaID)
            and Parcela <> 'Compra do Sistema' and Status = 0
            ORDER BY PessoaID, DataVencimento, ContaReceberID, ContaOrigemID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", EmpresaOrigemID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));

            ErrorComando erroComando = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];

                    SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo ret = new SyriVia.Classes.AcessoDados.MenuSync.FinanceInfo()
                    {
                        ContaReceberID = (dr["ContaReceberID"] != System.DBNull.Value) ? (int?)System.Convert.ToInt32(dr["ContaReceberID"]) : null,
                        DataVencimento = (dr["DataVencimento"] != System.DBNull.Value) ? (DateTime?)System.Convert.ToDateTime(dr["DataVencimento"]) : null,
                        Valor = (dr["Valor"] != System.DBNull.Value) ? (decimal?)System.Convert.ToDecimal(dr["Valor"]) : null,
                        DataVencimentoStr = dr["DataVencimentoStr"] == System.DBNull.Value ? null : dr["DataVencimentoStr"].ToString(),
                        PessoaID = (dr["PessoaID"] != System.DBNull.Value) ? (long?)System.Convert.ToInt64(dr["PessoaID"]) : null,
                        Descricao = dr["Descricao"] == System.DBNull.Value ? null : dr["Descricao"].ToString()
                    };
                    return ret;
                }
                return null;
            }
            return null;
        }
    
        /// <summary>
        /// Adds valorAcrescentar to one receivable and saves the previous amount in ValorAntigo.
        /// SQL Server evaluates every SET right-hand side against the pre-update row. For example,
        /// Valor 100 plus 25 stores ValorAntigo 100 and Valor 125, whatever the order of the
        /// assignments.
        /// </summary>
        public bool AcrescentarValorContaReceber(int contaReceberId, decimal valorAcrescentar)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET ValorAntigo = Valor,
                    Valor = Valor + @ValorAcrescentar
                WHERE ContaReceberID = @ContaReceberID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAcrescentar", valorAcrescentar));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));

            ErrorComando ret = _cn.ExecutaComando(false);
            // The method returns true only when the command succeeded and the ContaReceberID
            // matched at least one row.
            return (ret.Success && ret.LinhasAfetadas > 0);
        }

        /// <summary>
        /// Rewrites Valor and Descricao on all of the person's open, unsettled, uncancelled
        /// installments that fall due strictly after dataVencimentoAtual. The installment on that
        /// date itself is left alone. Each changed row keeps its prior amount in ValorAntigo.
        /// </summary>
        public bool AtualizarPlanoParcelasFuturas(long pessoaId, DateTime dataVencimentoAtual, decimal valor, string descricao, int? modificaId)
        {

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The UPDATE is assembled as dynamic SQL so that ModificaID and DataModifica are set
            // only when COL_LENGTH finds those columns in the table. The same text therefore runs
            // against schemas with or without them. The doubled quotes around 'Compra do Sistema'
            // escape the literal inside the N'...' string.
            _cn.ComandoSQL.CommandText = @"
                DECLARE @sql NVARCHAR(MAX) = N'
                    UPDATE ContasReceber
                    SET ValorAntigo = Valor,
                        Valor = @Valor,
                        Descricao = @Descricao' +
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
                    WHERE PessoaID = @PessoaID
                      AND DataVencimento > @DataVencimentoAtual
                      AND Status = 0
                      AND Quitado = 0
                      AND ISNULL(Cancelado, 0) = 0
                      AND (Parcela IS NULL OR Parcela <> ''Compra do Sistema'')';

                EXEC sp_executesql
                    @sql,
                    N'@PessoaID BIGINT, @DataVencimentoAtual DATETIME, @Valor DECIMAL(18, 4), @Descricao NVARCHAR(MAX), @ModificaID INT',
                    @PessoaID = @PessoaID,
                    @DataVencimentoAtual = @DataVencimentoAtual,
                    @Valor = @Valor,
                    @Descricao = @Descricao,
                    @ModificaID = @ModificaID;";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimentoAtual", dataVencimentoAtual));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", valor));
            // A null descricao is written as an empty string, and a null modificaId is sent as
            // DBNull. The declared parameter list therefore always receives a value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", descricao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", (object)modificaId ?? DBNull.Value));

            ErrorComando ret = _cn.ExecutaComando(false);
            return ret != null && ret.Success;
        }

        /// <summary>
        /// Changes Status only when the row's current Status equals statusAtual, acting like a
        /// compare-and-set. For example, statusAtual 0 and novoStatus 3 update nothing if the row
        /// has already moved off status 0. It also requires the row to be unsettled and
        /// uncancelled. The command result is passed to EnsureRowsAffected with a message for the
        /// case where no eligible row changed.
        /// </summary>
        public ErrorComando UpdateStatusContaReceber(int contaReceberId, long pessoaId, int statusAtual, int novoStatus)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET Status = @NovoStatus
                WHERE ContaReceberID = @ContaReceberID
                  AND PessoaID = @PessoaID
                  AND Status = @StatusAtual
                  AND Quitado = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusAtual", statusAtual));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NovoStatus", novoStatus));

            return EnsureRowsAffected(_cn.ExecutaComando(false), "Nenhum recebimento elegível foi atualizado.");
        }

        /// <summary>
        /// Zeroes one open installment: it copies Valor into ValorAntigo and sets Valor to 0. It
        /// requires a matching PessoaID, Status 0, not settled, not cancelled, not the 'Compra do
        /// Sistema' parcel, and Valor &gt; 0. The Valor &gt; 0 guard makes a second call affect no
        /// rows, so ValorAntigo is not overwritten with 0.
        /// </summary>
        public ErrorComando ZerarContaReceber(int contaReceberId, long pessoaId, int? usuarioId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET ValorAntigo = Valor,
                    Valor = 0
                WHERE ContaReceberID = @ContaReceberID
                  AND PessoaID = @PessoaID
                  AND Quitado = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND Status = 0
                  AND Valor > 0";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            return EnsureRowsAffected(_cn.ExecutaComando(false), "Nenhum recebimento elegível foi zerado.");
        }

        /// <summary>
        /// Reverses a zeroing for one receivable whose Valor is currently 0. EnsureNoPending runs
        /// before any SQL is set up, so if it throws, no update is issued.
        /// </summary>
        public ErrorComando DesfazerZeramentoContaReceber(int contaReceberId, long pessoaId)
        {
            SyriVia.Services.Companies.ActivationPendingService.EnsureNoPending(pessoaId);

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Valor is restored only when ValorAntigo is positive. For example, Valor 0 with
            // ValorAntigo 80 becomes 80, while ValorAntigo 0 leaves Valor at 0. Status 3 is reset
            // to 0, and the grouping fields are cleared in every matching row.
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET Valor = CASE WHEN Valor = 0 AND ValorAntigo > 0 THEN ValorAntigo ELSE Valor END,
                    Status = CASE WHEN Status = 3 THEN 0 ELSE Status END,
                    Agrupado = 0,
                    AgrupadoID = NULL,
                    DataAgrupado = NULL
                WHERE ContaReceberID = @ContaReceberID
                  AND PessoaID = @PessoaID
                  AND Quitado = 0
                  AND (Cancelado IS NULL OR Cancelado = 0)
                  AND (Parcela IS NULL OR Parcela <> 'Compra do Sistema')
                  AND Valor = 0";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            return EnsureRowsAffected(_cn.ExecutaComando(false), "Nenhum recebimento elegível teve o zeramento desfeito.");
        }

        /// <summary>
        /// A stricter form of ZerarContaReceber that also refuses any receivable referenced by a
        /// row in Boletos. Its Parcela test has no IS NULL branch, so a receivable with a NULL
        /// Parcela never matches here. ZerarContaReceber, by contrast, accepts a NULL Parcela.
        /// </summary>
        public ErrorComando ZerarContaReceberEmpresa(int contaReceberId, long pessoaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE cr
                SET cr.ValorAntigo = cr.Valor,
                    cr.Valor = 0
                FROM ContasReceber cr
                WHERE cr.ContaReceberID = @ContaReceberID
                  AND cr.PessoaID = @PessoaID
                  AND cr.Status = 0
                  AND cr.Quitado = 0
                  AND (cr.Cancelado IS NULL OR cr.Cancelado = 0)
                  AND cr.Parcela <> 'Compra do Sistema'
                  AND cr.Valor > 0
                  AND NOT EXISTS (
                      SELECT 1
                      FROM Boletos b
                      WHERE b.ContaReceberID = cr.ContaReceberID
                  )";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            // The same message as ZerarContaReceber is used, so a caller cannot tell whether the
            // refusal came from a Boletos link or from the other conditions.
            return EnsureRowsAffected(_cn.ExecutaComando(false), "Nenhum recebimento elegível foi zerado.");
        }

    }
}
