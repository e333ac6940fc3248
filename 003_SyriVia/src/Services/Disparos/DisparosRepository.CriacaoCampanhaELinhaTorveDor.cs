/*
 * Saves a dispatch campaign and its recipients, and fetches a boleto's typeable line from the
 * payment gateway. Campaign creation runs on one transaction: it inserts the header row, reads the
 * generated ID through OUTPUT, and then inserts recipients in batches of multi-row parameterized
 * INSERTs. The line lookup uses the caller's connection to read the company's gateway key, then
 * calls the gateway with an eight-second limit. Missing data, an unexpected response shape, a
 * mismatched GUID, a BnException or that timeout all yield null, but cancellation by the caller
 * still propagates.
 */
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services.TorveDor;
using SyriVia.Services.TorveDor.SDK;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BoletoReqs = SyriVia.Services.TorveDor.Requests;

namespace SyriVia.Services.Disparos
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    public sealed partial class DisparosRepository
    {
        // Cria a campanha + os destinatários (em lote de 200) na mesma transação.
        public async Task<long> CriarCampanhaAsync(DisparoCampanha campanha, string mensagem, string? assunto,
            IReadOnlyList<(int contaReceberId, long pessoaId)> alvos, int userID, CancellationToken ct)
        {
            using var connection = await OpenAsync(ct);
            // Every command below is enlisted in this transaction, so a failure in any recipient
            // batch also discards the campaign header.
            using var trans = connection.BeginTransaction();
            try
            {
                // The campaign starts as 'na_fila', and TotalDestinatarios is alvos.Count,
                // recorded before any recipient row exists.
                const string insertCampanha =
                    @"INSERT dbo.DisparosCampanhas(Nome,TipoAlvo,Canal,CanalWhatsappID,IntervaloSegundos,MensagemTemporaria,AssuntoTemporario,TotalDestinatarios,Status,CadastroID,DiaVencimento)
                      OUTPUT inserted.CampanhaID VALUES(@Nome,@TipoAlvo,@CanalTipo,@CanalWpp,@Intervalo,@Msg,@Assunto,@Total,'na_fila',@User,@DiaVencimento)";
                using var cmd = new SqlCommand(insertCampanha, connection, trans);
                cmd.Parameters.AddWithValue("@Nome", campanha.Nome ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TipoAlvo", campanha.TipoAlvo);
                cmd.Parameters.Add("@DiaVencimento", SqlDbType.TinyInt).Value = campanha.DiaVencimento ?? (object)DBNull.Value;
                cmd.Parameters.AddWithValue("@CanalTipo", string.IsNullOrWhiteSpace(campanha.Canal) ? "whatsapp" : campanha.Canal);
                cmd.Parameters.AddWithValue("@CanalWpp", campanha.CanalWhatsappID ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Intervalo", campanha.IntervaloSegundos);
                cmd.Parameters.AddWithValue("@Msg", mensagem);
                // The subject is trimmed, and a blank subject is stored as NULL instead of an
                // empty string.
                cmd.Parameters.AddWithValue("@Assunto", string.IsNullOrWhiteSpace(assunto) ? (object)DBNull.Value : assunto.Trim());
                cmd.Parameters.AddWithValue("@Total", alvos.Count);
                cmd.Parameters.AddWithValue("@User", userID);
                // The unboxing cast only succeeds if the OUTPUT column comes back as a 64-bit
                // integer.
                long campanhaID = (long)(await cmd.ExecuteScalarAsync(ct))!;

                // With 450 targets the offsets are 0, 200 and 400, giving batches of 200, 200 and
                // 50. Each statement carries at most 401 parameters. An empty list skips the loop
                // and commits a campaign with zero recipients.
                for (int offset = 0; offset < alvos.Count; offset += 200)
                {
                    var lote = alvos.Skip(offset).Take(200).ToList();
                    var sb = new StringBuilder("INSERT dbo.DisparosCampanhaAlvos(CampanhaID,ContaReceberID,PessoaID) VALUES ");
                    // CommandText is assigned only after the loop, because the VALUES list is
                    // built alongside the parameters.
                    using var cmdLote = new SqlCommand(null, connection, trans);
                    for (int i = 0; i < lote.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // Names restart at @c0/@p0 for each batch, which is fine because every
                        // batch gets its own command.
                        sb.Append($"(@camp,@c{i},@p{i})");
                        cmdLote.Parameters.AddWithValue($"@c{i}", lote[i].contaReceberId);
                        cmdLote.Parameters.AddWithValue($"@p{i}", lote[i].pessoaId);
                    }
                    // A single @camp parameter is shared by every row tuple in the batch.
                    cmdLote.Parameters.AddWithValue("@camp", campanhaID);
                    cmdLote.CommandText = sb.ToString();
                    await cmdLote.ExecuteNonQueryAsync(ct);
                }

                trans.Commit();
                return campanhaID;
            }
            catch
            {
                // The rollback is followed by a rethrow, so the caller sees the original
                // exception.
                trans.Rollback();
                throw;
            }
        }

        // Consulta o boleto no gateway (credenciais do gateway Tipo 3 da empresa) e devolve a
        // linha digitável somente quando o GUID retornado confere com o do boleto.
        private async Task<string?> ObterLinhaDigitavelTorveDorAsync(Boletos boleto, SqlConnection connection, CancellationToken ct)
        {
            // A null or malformed GUID returns null before any database or gateway work.
            if (!Guid.TryParse(boleto.GUIDBoleto, out Guid guidBoleto))
                return null;

            const string sql = @"SELECT ApiKey, Sandbox FROM dbo.GatewayPagamentos
WHERE GatewayPagamentoID = @Gateway AND EmpresaID = @Empresa AND Tipo = @Tipo";

            using var command = new SqlCommand(sql, connection);
            // Reading .Value throws if the boleto has no gateway ID, so callers must only pass
            // boletos with one set.
            command.Parameters.Add("@Gateway", SqlDbType.Int).Value = boleto.GatewayPagamentoID!.Value;
            command.Parameters.Add("@Empresa", SqlDbType.Int).Value = boleto.EmpresaID;
            command.Parameters.Add("@Tipo", SqlDbType.Int).Value = (int)SyriVia.Models.Enums.GatewayTipo.TorveDor;

            BoletoReqs.CredentialsRequest credenciais;
            using (var reader = await command.ExecuteReaderAsync(ct))
            {
                // No matching row, a NULL key or a blank key all mean no usable credentials.
                // Column 1 is read as the sandbox flag.
                if (!await reader.ReadAsync(ct) || reader.IsDBNull(0) || string.IsNullOrWhiteSpace(reader.GetString(0)))
                    return null;

                credenciais = new BoletoReqs.CredentialsRequest
                {
                    AccessToken = reader.GetString(0),
                    Sandbox = reader.GetBoolean(1)
                };
            }

            // The linked token fires on caller cancellation or after 8 seconds, whichever comes
            // first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                var requisicao = new BoletoReqs.ConsultBilletRequest
                {
                    CredenciaisTorveDor = credenciais,
                    GuidBoleto = boleto.GUIDBoleto
                };

                if (await _consultarTorveDor(requisicao, cts.Token) is not JObject resposta)
                    return null;

                if (resposta.GetValue("Data", StringComparison.OrdinalIgnoreCase) is not JObject dados)
                    return null;

                // Rejects a response whose Data.Guid is missing, unparseable or different from the
                // requested boleto's GUID.
                if (!Guid.TryParse(dados.GetValue("Guid", StringComparison.OrdinalIgnoreCase)?.ToString(), out Guid guidRetornado)
                    || guidRetornado != guidBoleto)
                    return null;

                return TorveDorLinhaDigitavel.Resolver(dados);
            }
            catch (BnException)
            {
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }
    }
}
