/*
 * Builds a Portuguese change log by comparing two receivable records field by field, and runs
 * parameterized SQL updates on the ContasReceber table through the shared _cn.ComandoSQL command.
 * QuitaZeradoVencido settles one person's open zero-value receivables that are due before a given
 * date. AtualizarValoresClienteSyncPagador first loads the payer's open rows with
 * SelectContasAbertasAgrupamento. For each row it adds an amount and appends a company
 * description, and AtualizarValoresClienteSyncPagadorError subtracts the same kind of amount and
 * restores a given description. Each update sets the command text and parameters, then calls
 * ExecutaComando; the loops return false at the first failed command without running the remaining
 * rows.
 */
using ContasReceberCLS = SyriVia.Classes.AcessoDados.Financeiro.ContasReceber;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Financeiro;

public partial class ContasReceber
{
    /// <summary>
    /// Compares each listed field of OLD and NEW with != and writes one line per difference, such
    /// as "Valor da &lt;item&gt; alterado de '10' para '12'.", with the item label lowercased.
    /// ContaReceberID itself is not compared and is read only from NEW, for the header. Values are
    /// turned into text by string concatenation, so dates and decimals follow the current culture's
    /// formatting.
    /// </summary>
    private string getLogUpdate(ContasReceberCLS OLD, ContasReceberCLS NEW)
    {
        // Every appended line ends in "\n", so the finished log holds one change per line.
        StringBuilder strLog = new StringBuilder();

        if (OLD.GUID != NEW.GUID) strLog.Append("GUID da " + this.strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
        if (OLD.ContaOrigemID != NEW.ContaOrigemID) strLog.Append("ID da Conta de Origem da " + this.strItem.ToLower() + " alterado de '" + OLD.ContaOrigemID + "' para '" + NEW.ContaOrigemID + "'.\n");
        if (OLD.ContaDestinoID != NEW.ContaDestinoID) strLog.Append("ID da Conta de Destino da " + this.strItem.ToLower() + " alterado de '" + OLD.ContaDestinoID + "' para '" + NEW.ContaDestinoID + "'.\n");
        if (OLD.EmpresaID != NEW.EmpresaID) strLog.Append("ID da Empresa da " + this.strItem.ToLower() + " alterado de '" + OLD.EmpresaID + "' para '" + NEW.EmpresaID + "'.\n");
        if (OLD.PessoaID != NEW.PessoaID) strLog.Append("ID da Pessoa da " + this.strItem.ToLower() + " alterado de '" + OLD.PessoaID + "' para '" + NEW.PessoaID + "'.\n");
        if (OLD.Descricao != NEW.Descricao) strLog.Append("Descricao da " + this.strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
        if (OLD.Documento != NEW.Documento) strLog.Append("Documento da " + this.strItem.ToLower() + " alterado de '" + OLD.Documento + "' para '" + NEW.Documento + "'.\n");
        if (OLD.DataTitulo != NEW.DataTitulo) strLog.Append("Data de Titulo da " + this.strItem.ToLower() + " alterado de '" + OLD.DataTitulo + "' para '" + NEW.DataTitulo + "'.\n");
        if (OLD.DataVencimento != NEW.DataVencimento) strLog.Append("Data de Vencimento da " + this.strItem.ToLower() + " alterado de '" + OLD.DataVencimento + "' para '" + NEW.DataVencimento + "'.\n");
        if (OLD.Valor != NEW.Valor) strLog.Append("Valor da " + this.strItem.ToLower() + " alterado de '" + OLD.Valor + "' para '" + NEW.Valor + "'.\n");
        if (OLD.ValorRecebidoRetorno != NEW.ValorRecebidoRetorno) strLog.Append("Valor de Recebido de Retorno da " + this.strItem.ToLower() + " alterado de '" + OLD.ValorRecebidoRetorno + "' para '" + NEW.ValorRecebidoRetorno + "'.\n");
        if (OLD.ValorAntigo != NEW.ValorAntigo) strLog.Append("Valor Antigo da " + this.strItem.ToLower() + " alterado de '" + OLD.ValorAntigo + "' para '" + NEW.ValorAntigo + "'.\n");
        if (OLD.Parcela != NEW.Parcela) strLog.Append("Parcela da " + this.strItem.ToLower() + " alterado de '" + OLD.Parcela + "' para '" + NEW.Parcela + "'.\n");
        if (OLD.NumeroLancamento != NEW.NumeroLancamento) strLog.Append("Numero de Lancamento da " + this.strItem.ToLower() + " alterado de '" + OLD.NumeroLancamento + "' para '" + NEW.NumeroLancamento + "'.\n");
        if (OLD.Status != NEW.Status) strLog.Append("Status da " + this.strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n");
        if (OLD.Origem != NEW.Origem) strLog.Append("Origem da " + this.strItem.ToLower() + " alterado de '" + OLD.Origem + "' para '" + NEW.Origem + "'.\n");
        if (OLD.Quitado != NEW.Quitado) strLog.Append("Quitado da " + this.strItem.ToLower() + " alterado de '" + OLD.Quitado + "' para '" + NEW.Quitado + "'.\n");
        if (OLD.QuitadoID != NEW.QuitadoID) strLog.Append("ID de Quitado da " + this.strItem.ToLower() + " alterado de '" + OLD.QuitadoID + "' para '" + NEW.QuitadoID + "'.\n");
        if (OLD.DataQuitado != NEW.DataQuitado) strLog.Append("Data de Quitado da " + this.strItem.ToLower() + " alterado de '" + OLD.DataQuitado + "' para '" + NEW.DataQuitado + "'.\n");
        if (OLD.Parcelado != NEW.Parcelado) strLog.Append("Parcelado da " + this.strItem.ToLower() + " alterado de '" + OLD.Parcelado + "' para '" + NEW.Parcelado + "'.\n");
        if (OLD.ParceladoID != NEW.ParceladoID) strLog.Append("ID de Parcelado da " + this.strItem.ToLower() + " alterado de '" + OLD.ParceladoID + "' para '" + NEW.ParceladoID + "'.\n");
        if (OLD.DataParcelado != NEW.DataParcelado) strLog.Append("Data de Parcelado da " + this.strItem.ToLower() + " alterado de '" + OLD.DataParcelado + "' para '" + NEW.DataParcelado + "'.\n");
        if (OLD.Agrupado != NEW.Agrupado) strLog.Append("Agrupado da " + this.strItem.ToLower() + " alterado de '" + OLD.Agrupado + "' para '" + NEW.Agrupado + "'.\n");
        if (OLD.AgrupadoID != NEW.AgrupadoID) strLog.Append("ID de Agrupado da " + this.strItem.ToLower() + " alterado de '" + OLD.AgrupadoID + "' para '" + NEW.AgrupadoID + "'.\n");
        if (OLD.DataAgrupado != NEW.DataAgrupado) strLog.Append("Data de Agrupado da " + this.strItem.ToLower() + " alterado de '" + OLD.DataAgrupado + "' para '" + NEW.DataAgrupado + "'.\n");
        if (OLD.Cancelado != NEW.Cancelado) strLog.Append("Cancelada da " + this.strItem.ToLower() + " alterado de '" + OLD.Cancelado + "' para '" + NEW.Cancelado + "'.\n");
        if (OLD.CanceladoID != NEW.CanceladoID) strLog.Append("ID de Cancelado da " + this.strItem.ToLower() + " alterado de '" + OLD.CanceladoID + "' para '" + NEW.CanceladoID + "'.\n");
        if (OLD.DataCancelado != NEW.DataCancelado) strLog.Append("Data de Cancelado da " + this.strItem.ToLower() + " alterado de '" + OLD.DataCancelado + "' para '" + NEW.DataCancelado + "'.\n");
        if (OLD.CadastroID != NEW.CadastroID) strLog.Append("ID de Cadastro da " + this.strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");
        if (OLD.DataCadastro != NEW.DataCadastro) strLog.Append("Data de Cadastro da " + this.strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
        if (OLD.PagamentoGateway != NEW.PagamentoGateway) strLog.Append("Gateway de Pagamento do " + this.strItem.ToLower() + " alterado de '" + OLD.PagamentoGateway + "' para '" + NEW.PagamentoGateway + "'.\n");
        if (OLD.PagamentoGatewayGUID != NEW.PagamentoGatewayGUID) strLog.Append("GUID Gateway de Pagamento da " + this.strItem.ToLower() + " alterado de '" + OLD.PagamentoGatewayGUID + "' para '" + NEW.PagamentoGatewayGUID + "'.\n");
        if (OLD.PagamentoGatewayStatus != NEW.PagamentoGatewayStatus) strLog.Append("Status do Gateway de Pagamento da " + this.strItem.ToLower() + " alterado de '" + OLD.PagamentoGatewayStatus + "' para '" + NEW.PagamentoGatewayStatus + "'.\n");
        if (OLD.PagamentoGatewayStatusMensagem != NEW.PagamentoGatewayStatusMensagem) strLog.Append("Mensagem de Status do Gateway de Pagamento da " + this.strItem.ToLower() + " alterado de '" + OLD.PagamentoGatewayStatusMensagem + "' para '" + NEW.PagamentoGatewayStatusMensagem + "'.\n");
        if (OLD.FormaPagamento != NEW.FormaPagamento) strLog.Append("Forma de Pagamento da " + this.strItem.ToLower() + " alterado de '" + OLD.FormaPagamento + "' para '" + NEW.FormaPagamento + "'.\n");

        // The header goes in front only when at least one field differed. An unchanged record
        // therefore yields an empty string rather than a bare header, and a caller can test for ""
        // to mean no change.
        if (strLog.ToString() != "")
            strLog.Insert(0, strItem + " '" + NEW.ContaReceberID + "' alterado:\n");

        return strLog.ToString();
    }

    /// <summary>
    /// Marks as paid every receivable of pessoaId with Valor 0, Status 0 and Quitado 0 whose
    /// DataVencimento is strictly earlier than dataVencimento. It sets Status, Quitado and
    /// QuitadoID to 1, stamps DataQuitado with the server clock and clears the cancellation fields.
    /// A row due exactly at dataVencimento is left open.
    /// </summary>
    public bool QuitaZeradoVencido(long pessoaId, DateTime dataVencimento)
    {
        this._cn.ComandoSQL.CommandType = CommandType.Text;
        this._cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET Status = 1,
                    Quitado = 1,
                    QuitadoID = 1,
                    DataQuitado = GETDATE(),
                    ValorRecebidoRetorno = 0,
                    Cancelado = 0,
                    CanceladoID = NULL,
                    DataCancelado = NULL
                WHERE PessoaID = @PessoaID
                  AND Valor = 0
                  AND Status = 0
                  AND Quitado = 0
                  AND DataVencimento < @DataVencimento";
        this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
        this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", dataVencimento));

        // A null result from ExecutaComando counts as failure, the same as an unsuccessful one.
        var er = this._cn.ExecutaComando(false);
        return er != null && er.Success;
    }

    /// <summary>
    /// Returns false when the payer has no open rows for the grouping. Each payer row grows by two
    /// parts. The first is proporcional, applied only to the row whose ID equals
    /// contaReceberIdPagadora. The second is the sum of the grouped person's open receivables due
    /// in that row's year and month. Example: a March row of 100 that is the payer row, with
    /// proporcional 20 and grouped March receivables of 30 and 15, becomes 165; an April payer row
    /// with grouped April receivables of 30 just gains 30.
    /// </summary>
    public bool AtualizarValoresClienteSyncPagador(long pessoaIdPagadora, long pessoaIdAgrupada, int contaReceberIdPagadora, int contaReceberIdAgrupada, string descricao, decimal proporcional)
    {
        var parcelas = this.SelectContasAbertasAgrupamento(pessoaIdPagadora, contaReceberIdPagadora);
        if (parcelas is null || parcelas.Rows.Count == 0) return false;

        // The command text and parameters are rebuilt for every row because @ContaReceberID,
        // @Valor and @DataVencimentoPagadora depend on the current row.
        foreach (DataRow tabela in parcelas.Rows)
        {
            this._cn.ComandoSQL.CommandType = CommandType.Text;
            // The subquery counts only grouped receivables with no Boletos row for that person, a
            // Parcela other than 'Compra do Sistema', Status 0 and an ID at or above
            // contaReceberIdAgrupada. ISNULL turns an empty match into 0, so the Valor is never
            // set to NULL. An empty description becomes the prefix plus the company text;
            // otherwise the text is appended after ", ".
            this._cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = Valor + @Valor +
                          ISNULL((SELECT SUM(a.Valor)
                           FROM ContasReceber a WITH (NOLOCK)
                           WHERE a.PessoaID = @PessoaIDAgrupada
                             AND a.ContaReceberID NOT IN (SELECT b.ContaReceberID FROM Boletos b WITH (NOLOCK) WHERE b.PessoaID = @PessoaIDAgrupada)
                             AND a.Parcela <> 'Compra do Sistema'
                             AND a.Status = 0
                             AND a.ContaReceberID >= @ContaReceberIDAgrupada
                             AND YEAR(a.DataVencimento) = YEAR(@DataVencimentoPagadora)
                             AND MONTH(a.DataVencimento) = MONTH(@DataVencimentoPagadora)), 0),
                        Descricao = CASE
                              WHEN Descricao IS NULL OR Descricao = '' THEN @PrefixoGrupo + @Descricao
                              ELSE Descricao + @SeparadorGrupo + @Descricao
                        END
                    WHERE ContaReceberID = @ContaReceberID";
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(tabela["ContaReceberID"])));
            // Convert.ToInt32 reads the row's ID so that it can be compared with the int argument;
            // every other row gets 0 here and changes only by the subquery sum.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", contaReceberIdPagadora == Convert.ToInt32(tabela["ContaReceberID"]) ? proporcional : 0));
            // The formatted company text is computed from the same arguments on every pass, so
            // each payer row receives identical appended text.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Services.Payments.ReceivableDescriptionFormatter.FormatGroupedCompany(descricao, false)));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PrefixoGrupo", "Pagamento das empresas "));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeparadorGrupo", ", "));
            // This row's due date drives the year-and-month filter of the subquery.
            // Convert.ToDateTime throws if the column holds DBNull.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimentoPagadora", Convert.ToDateTime(tabela["DataVencimento"])));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberIDAgrupada", contaReceberIdAgrupada));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaIDAgrupada", pessoaIdAgrupada));

            var er = this._cn.ExecutaComando(false);
            // Stops at the first failed update; rows already processed in this loop are not
            // reverted here.
            if (er is null || !er.Success) return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors AtualizarValoresClienteSyncPagador with subtraction: the payer row loses
    /// proporcional, and every payer row loses the grouped person's matching monthly sum. The sum
    /// is recomputed at call time, so the amount removed equals the amount added earlier only while
    /// the grouped person's matching rows and values are unchanged.
    /// </summary>
    public bool AtualizarValoresClienteSyncPagadorError(long pessoaIdPagadora, long pessoaIdAgrupada, int contaReceberIdPagadora, int contaReceberIdAgrupada, string descricaoOriginal, decimal proporcional)
    {
        var parcelas = this.SelectContasAbertasAgrupamento(pessoaIdPagadora, contaReceberIdPagadora);
        if (parcelas is null || parcelas.Rows.Count == 0) return false;

        foreach (DataRow tabela in parcelas.Rows)
        {
            this._cn.ComandoSQL.CommandType = CommandType.Text;
            // Descricao is overwritten outright rather than edited, so any text appended to it
            // since the original was captured is discarded.
            this._cn.ComandoSQL.CommandText = @"
                    UPDATE ContasReceber
                    SET Valor = Valor - @Valor -
                          ISNULL((SELECT SUM(a.Valor)
                           FROM ContasReceber a WITH (NOLOCK)
                           WHERE a.PessoaID = @PessoaIDAgrupada
                             AND a.ContaReceberID NOT IN (SELECT b.ContaReceberID FROM Boletos b WITH (NOLOCK) WHERE b.PessoaID = @PessoaIDAgrupada)
                             AND a.Parcela <> 'Compra do Sistema'
                             AND a.Status = 0
                             AND a.ContaReceberID >= @ContaReceberIDAgrupada
                             AND YEAR(a.DataVencimento) = YEAR(@DataVencimentoPagadora)
                             AND MONTH(a.DataVencimento) = MONTH(@DataVencimentoPagadora)), 0),
                        Descricao = @Descricao
                    WHERE ContaReceberID = @ContaReceberID";
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", Convert.ToInt32(tabela["ContaReceberID"])));
            // As in the forward update, only the row matching contaReceberIdPagadora has
            // proporcional removed; the others subtract just the subquery sum.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", contaReceberIdPagadora == Convert.ToInt32(tabela["ContaReceberID"]) ? proporcional : 0));
            // A null descricaoOriginal is stored as an empty string, and every payer row in the
            // loop gets this same description.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", descricaoOriginal ?? String.Empty));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimentoPagadora", Convert.ToDateTime(tabela["DataVencimento"])));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberIDAgrupada", contaReceberIdAgrupada));
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaIDAgrupada", pessoaIdAgrupada));

            var er = this._cn.ExecutaComando(false);
            // Returns false on the first failure and leaves the remaining payer rows unchanged.
            if (er is null || !er.Success) return false;
        }

        return true;
    }
}
