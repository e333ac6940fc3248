/*
 * Builds a person's overdue-receivable context for a dispatch, and rebuilds a campaign's send
 * queue. LoadInadimplentesAsync reads the person's open rows in one SQL batch, then prepares each
 * boleto once through the due-date updater. It drops entries the prepared data shows as paid or
 * cancelled, optionally fetches a fresh digitable line through TorveDor, and returns the survivors
 * with their total. CreateCampanhaFilaAsync works inside one transaction: it stores the message,
 * deletes items in status 1, 4 or 5 with their pendencies, reads the campaign's people and inserts
 * a pending item for each, rolling back on any exception.
 */
using System.Data.SqlClient;
using SyriVia.Classes;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.BusinessObject;
using SyriVia.Services.Boletos;
using SyriVia.Services.TorveDor;
using SyriVia.Services.Billet;

namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    /// <summary>
    /// Returns null when pessoaId is not positive, when the query yields no rows, or when every row
    /// is filtered out. Otherwise the context's single-value fields (ContaReceberID, Vencimento,
    /// link, line) come from the first remaining pendency, and Valor is the sum of all remaining
    /// rounded values.
    /// </summary>
    public async Task<DisparoContextoFinanceiro?> LoadInadimplentesAsync(long pessoaId, int? diaVencimento, int usuarioId, bool atualizarBoletos, bool consultarLinhaTorveDor, CancellationToken ct)
    {
        if (pessoaId <= 0)
            return null;

        // Taken once, so the query, Prepare and DataAtualizacao all use the same date.
        var today = _today().Date;
        using var conn = await OpenAsync(ct);
        // A null diaVencimento switches the day-of-month filter off through the IS NULL test.
        // Ordering by due date, then ContaReceberID, puts the earliest pendency first.
        using var cmd = new System.Data.SqlClient.SqlCommand(
            "SET NOCOUNT ON;\r\n"
            + SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber.BuildInadimplentesBaseSql(" AND c.PessoaID = @PessoaID AND (@DiaVencimento IS NULL OR DAY(c.DataVencimento) = @DiaVencimento)")
            + "\r\n"
            + "SELECT b.*, contato.Whatsapp FROM #InadimplentesBase b\r\n"
            + "INNER JOIN dbo.Pessoas contato ON contato.PessoaID=b.PessoaID\r\n"
            + "ORDER BY b.DataVencimentoRealDate, b.ContaReceberID;",
            conn);
        AddInadimplentesParameters(cmd, diaVencimento, pessoaId, today);
        using var reader = await cmd.ExecuteReaderAsync(ct);
        var pendencias = new List<DisparoPendencia>();
        var cliente = string.Empty;
        var email = string.Empty;
        var whatsapp = string.Empty;
        var numeroFatura = string.Empty;
        var empresaId = 0;
        while (await reader.ReadAsync(ct))
        {
            // Customer fields are read from the first row only; values on later rows are ignored.
            if (pendencias.Count == 0)
            {
                cliente = Convert.ToString(reader["NomeSacado"]) ?? string.Empty;
                email = Convert.ToString(reader["Email"]) ?? string.Empty;
                whatsapp = Convert.ToString(reader["Whatsapp"]) ?? string.Empty;
                numeroFatura = Convert.ToString(reader["NumeroLancamento"]) ?? string.Empty;
                empresaId = Convert.ToInt32(reader["EmpresaID"]);
            }

            // Item1 is used as the link and Item2 as the digitable line.
            var boleto = ReadBoleto(reader, reader.GetOrdinal("BoletoGUID"), reader.GetOrdinal("LinkBoleto"), reader.GetOrdinal("LinhaDigitavel"));
            pendencias.Add(new DisparoPendencia
            {
                ContaReceberID = Convert.ToInt32(reader["ContaReceberID"]),
                BoletoID = reader["BoletoID"] == DBNull.Value ? 0 : Convert.ToInt64(reader["BoletoID"]),
                Vencimento = Convert.ToDateTime(reader["DataVencimentoRealDate"]),
                Valor = Convert.ToDecimal(reader["ValorReal"]),
                NossoNumero = Convert.ToString(reader["NossoNumero"]) ?? string.Empty,
                LinkBoleto = boleto.Item1,
                LinhaDigitavel = boleto.Item2
            });
        }
        // Closed before other commands run on this connection, including the TorveDor lookup,
        // which receives conn.
        reader.Close();

        if (pendencias.Count == 0)
            return null;

        // Built with EmpresaID 1. When usuarioId is zero or negative, the user falls back to
        // Utils.SyncUserIDSistema.
        var dueDateService = _dueDateUpdater(new UsuarioBO
        {
            EmpresaID = 1,
            UserID = usuarioId > 0 ? usuarioId : Utils.SyncUserIDSistema
        });
        // Several receivables can share one boleto, so Prepare and the TorveDor lookup run at most
        // once per BoletoID.
        var preparedBoletos = new Dictionary<long, BilletDueDatePreparation>();
        var linhaPorBoleto = new Dictionary<long, string>();
        var validas = new List<DisparoPendencia>();

        foreach (var pendencia in pendencias)
        {
            ct.ThrowIfCancellationRequested();
            BilletDueDatePreparation? preparation = null;
            if (pendencia.BoletoID > 0)
            {
                if (!preparedBoletos.TryGetValue(pendencia.BoletoID, out preparation))
                {
                    preparation = dueDateService.Prepare(
                        pendencia.BoletoID,
                        today,
                        atualizarBoletos,
                        true);
                    preparedBoletos[pendencia.BoletoID] = preparation;
                }

                // A failed preparation aborts the whole load with an exception naming the boleto
                // and client, instead of skipping the row.
                if (preparation.Status == "failed")
                    throw new InvalidOperationException($"Boleto {pendencia.BoletoID} ({cliente}): {preparation.Reason}");

                var currentReceivable = preparation.ContaReceber;
                if (currentReceivable is not null)
                {
                    // The row is dropped when the prepared receivable is settled, cancelled, not
                    // in AReceber status, or carries a settlement or cancellation date.
                    if (currentReceivable.Quitado
                        || currentReceivable.Cancelado == true
                        || currentReceivable.Status != (int)SyriVia.Classes.AcessoDados.Financeiro.ContasReceber.StatusConta.AReceber
                        || currentReceivable.DataQuitado.HasValue
                        || currentReceivable.DataCancelado.HasValue)
                    {
                        continue;
                    }
                }

                var currentBoleto = preparation.Boleto;
                if (currentBoleto is not null)
                {
                    // The row is dropped when the boleto is cancelled, has a payment date, or its
                    // status is "Pago", compared case-insensitively after trimming.
                    if (currentBoleto.Cancelado
                        || currentBoleto.DataCancelado.HasValue
                        || currentBoleto.DataPagamento.HasValue
                        || string.Equals(currentBoleto.Status?.Trim(), "Pago", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
            }

            var effectiveBoleto = preparation?.Boleto;
            // The prepared boleto's line wins when it is not blank; otherwise the line read by the
            // query is kept.
            var linha = string.IsNullOrWhiteSpace(effectiveBoleto?.LinhaDigitavel)
                ? pendencia.LinhaDigitavel
                : effectiveBoleto!.LinhaDigitavel;

            // The lookup runs only when requested, for TipoRegistroOnline 11 with a positive
            // gateway, and when Validar rejects the current line. A cache hit makes TryGetValue
            // overwrite linha with the cached value. For example, two receivables on boleto 500
            // with an invalid line: the first fetches and caches, the second reuses the cached
            // line without fetching.
            if (consultarLinhaTorveDor
                && effectiveBoleto != null
                && effectiveBoleto.TipoRegistroOnline == 11
                && effectiveBoleto.GatewayPagamentoID is > 0
                && TorveDorLinhaDigitavel.Validar(linha) is null
                && !linhaPorBoleto.TryGetValue(effectiveBoleto.BoletoID, out linha))
            {
                linha = await ObterLinhaDigitavelTorveDorAsync(effectiveBoleto, conn, ct);
                linhaPorBoleto[effectiveBoleto.BoletoID] = linha;
            }

            // ValorOriginal takes the prepared receivable's value only when it is this same
            // receivable. Valor prefers the boleto's ValorDocumento, rounded to two places
            // (150.456 becomes 150.46). DataAtualizacao is today only when Prepare reported
            // "updated".
            validas.Add(new DisparoPendencia
            {
                ContaReceberID = pendencia.ContaReceberID,
                BoletoID = pendencia.BoletoID,
                Vencimento = pendencia.Vencimento,
                ValorOriginal = preparation?.ContaReceber?.ContaReceberID == pendencia.ContaReceberID
                    ? preparation!.ContaReceber!.Valor
                    : pendencia.Valor,
                Valor = decimal.Round(effectiveBoleto?.ValorDocumento ?? pendencia.Valor, 2),
                DataAtualizacao = preparation?.Status == "updated" ? today : null,
                NossoNumero = string.IsNullOrWhiteSpace(effectiveBoleto?.NossoNumero)
                    ? pendencia.NossoNumero
                    : effectiveBoleto!.NossoNumero,
                LinkBoleto = effectiveBoleto == null
                    ? pendencia.LinkBoleto
                    : PublicBilletUrlHelper.ResolvePublicUrl(
                    effectiveBoleto.GUID,
                    effectiveBoleto.Link),
                LinhaDigitavel = linha
            });
        }
        pendencias = validas;
        // Checked again because every row may have been filtered out above.
        if (pendencias.Count == 0)
            return null;
        var first = pendencias[0];
        return new DisparoContextoFinanceiro
        {
            PessoaID = pessoaId,
            EmpresaClienteID = empresaId,
            ContaReceberID = first.ContaReceberID,
            Cliente = cliente,
            Whatsapp = whatsapp,
            Email = email,
            Valor = pendencias.Sum(p => p.Valor),
            Vencimento = first.Vencimento,
            LinkBoleto = first.LinkBoleto,
            LinhaDigitavel = first.LinhaDigitavel,
            NumeroFatura = numeroFatura,
            Pendencias = pendencias,
            DataReferenciaAtualizacao = today
        };
    }

    /// <summary>
    /// Returns the number of items inserted. The update, deletes and inserts commit together or not
    /// at all.
    /// </summary>
    public async Task<int> CreateCampanhaFilaAsync(long campanhaID, string mensagem, CancellationToken ct)
    {
        using var conn = await OpenAsync(ct);
        using var transaction = conn.BeginTransaction();
        try
        {
            // Stored on the campaign, and also copied into each new item's MensagemOriginal.
            using (var cmd = new SqlCommand("UPDATE dbo.DisparoCampanhas SET Mensagem=@Mensagem WHERE CampanhaID=@CampanhaID", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@CampanhaID", campanhaID);
                cmd.Parameters.AddWithValue("@Mensagem", mensagem);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Pendencies are deleted first because they are found through the items'
            // CampanhaItemID. Deleting the items first would leave this subquery matching nothing.
            // Items in other statuses, and their pendencies, are kept.
            using var clearPending = new SqlCommand(
                "DELETE FROM dbo.DisparoCampanhaPendencias " +
                "WHERE CampanhaItemID IN (SELECT CampanhaItemID FROM dbo.DisparoCampanhaItens WHERE CampanhaID=@CampanhaID AND Status IN (1,4,5))",
                conn,
                transaction);
            clearPending.Parameters.AddWithValue("@CampanhaID", campanhaID);
            await clearPending.ExecuteNonQueryAsync(ct);

            using var clear = new SqlCommand("DELETE FROM dbo.DisparoCampanhaItens WHERE CampanhaID=@CampanhaID AND Status IN (1,4,5)", conn, transaction);
            clear.Parameters.AddWithValue("@CampanhaID", campanhaID);
            await clear.ExecuteNonQueryAsync(ct);

            // Cancelled people are excluded. CidadeNome and Estado become empty strings when the
            // person has no matching city.
            const string sql = """
                WITH Fonte AS (
                    SELECT c.*, COALESCE(t.Nome, '') AS CidadeNome, COALESCE(t.UF, '') AS Estado
                    FROM dbo.DisparoCampanhaPessoas cp
                    INNER JOIN dbo.Pessoas c ON c.PessoaID = cp.PessoaID
                    LEFT JOIN dbo.tab_cidades t ON t.CidadeID = c.CidadeID
                    WHERE cp.CampanhaID=@CampanhaID AND c.Cancelado=0
                )
                SELECT * FROM Fonte ORDER BY PessoaID;
                """;
            using var cmd2 = new SqlCommand(sql, conn, transaction);
            cmd2.Parameters.AddWithValue("@CampanhaID", campanhaID);
            using var r = await cmd2.ExecuteReaderAsync(ct);
            var itens = new List<DisparosCampanhaItensBD>();
            while (await r.ReadAsync(ct))
            {
                // EstadoID is parsed from the UF text, so a non-numeric UF gives 0. TipoMensagem
                // is filled from the person's EmpresaID, and every item starts as Pendente with no
                // pendency link.
                itens.Add(new DisparosCampanhaItensBD
                {
                    CampanhaID = campanhaID,
                    CidadeID = r["CidadeID"] == DBNull.Value ? 0 : Convert.ToInt32(r["CidadeID"]),
                    CidadeNome = Convert.ToString(r["CidadeNome"]) ?? "",
                    EstadoID = int.TryParse(Convert.ToString(r["Estado"]), out var estadoId) ? estadoId : 0,
                    ClienteID = Convert.ToInt64(r["PessoaID"]),
                    NomeCliente = Convert.ToString(r["Nome"]) ?? "",
                    TelefoneCliente = Convert.ToString(r["Whatsapp"]) ?? "",
                    MensagemOriginal = mensagem,
                    MensagemEnviada = "",
                    CodigoResposta = 0,
                    CodigoStatus = 0,
                    MensagemRetorno = "",
                    Destino = "",
                    ChatID = "",
                    DataHoraEnvio = null,
                    TipoMensagem = Convert.ToInt64(r["EmpresaID"]),
                    ViaPessoa = 0,
                    EnviarWhatsApp = true,
                    Envido = 0,
                    Status = (int)SyriVia.DisparosCampanhaItensStatus.Pendente,
                    CampanhaItemPendenciaID = null
                });
            }
            r.Close();

            // Items are inserted only after the reader is closed and all rows are read, on the same
            // connection and transaction. Each item receives the id assigned on insert.
            foreach (var item in itens)
                item.CampanhaItemID = DisparosCampanhaItensBD.atInsert(item, conn, transaction);

            // Reached only after every insert succeeded.
            transaction.Commit();
            return itens.Count;
        }
        catch
        {
            // Any exception, cancellation included, undoes the message update and the deletes
            // before rethrowing.
            transaction.Rollback();
            throw;
        }
    }
}
