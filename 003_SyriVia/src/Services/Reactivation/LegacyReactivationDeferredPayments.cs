/*
 * Defers payment settlements that arrive while a reactivation block is open, and applies them
 * later. Preserve stores a serialized copy of the request, keyed by its hash so an identical
 * payload is stored once, and reports whether it deferred. ReplayAsync is guarded by an exclusive
 * application lock, so one runner works at a time. It feeds each unprocessed row back through
 * PaymentSettlementService and stamps it processed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Services.Payments;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationDeferredPayments
{
    /// <summary>
    /// Returns false when the caller should settle now: the block table is missing, or no
    /// unreleased block matches the person or company. With a null person, any unreleased block
    /// counts.
    /// </summary>
    public static bool Preserve(PaymentSettlementRequest request, long? person, int? company)
    {
        using (SqlConnection cn = new(Connection.ResolveEffectiveConnectionString()))
        {
            cn.Open();
            using (SqlCommand lockCommand = LegacyReactivationRepository.Command(cn, null, @"
IF OBJECT_ID(N'dbo.ReativacaoV1Bloqueios',N'U') IS NULL SELECT 0;
ELSE SELECT COUNT(*) FROM dbo.ReativacaoV1Bloqueios WHERE Liberado=0 AND (@person IS NULL OR PessoaID=@person OR EmpresaID=@company);",
                ("@person", person), ("@company", company)))
                if (Convert.ToInt32(lockCommand.ExecuteScalar()) == 0) return false;

            // Copies the fields to persist. When the lookup has no receivable id but a matched
            // account exists, that account's id is stored so the replay targets the same
            // receivable.
            PaymentSettlementRequest replay = new()
            {
                GatewayTipo = request.GatewayTipo, PaymentType = request.PaymentType, Source = request.Source,
                Lookup = request.Lookup, Status = request.Status, Payload = request.Payload,
                EnableDuplicateSettlement = request.EnableDuplicateSettlement
            };
            if (!replay.Lookup.ContaReceberId.HasValue && request.MatchedConta != null)
                replay.Lookup.ContaReceberId = request.MatchedConta.ContaReceberID;
            string payload = JsonConvert.SerializeObject(replay);
            // The key is uppercase hex of SHA-256 over the UTF-8 JSON, so two requests that
            // serialize identically map to one row.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
            using SqlTransaction tx = cn.BeginTransaction(IsolationLevel.Serializable);
            using SqlCommand insert = LegacyReactivationRepository.Command(cn, tx, @"
IF NOT EXISTS(SELECT 1 FROM dbo.ReativacaoV1Liquidacoes WITH(UPDLOCK,HOLDLOCK) WHERE HashPayload=@hash)
 INSERT dbo.ReativacaoV1Liquidacoes(HashPayload,Payload) VALUES(@hash,@payload);",
                ("@hash", hash), ("@payload", payload));
            // Serializable isolation plus UPDLOCK and HOLDLOCK on the existence check keeps two
            // concurrent calls with the same hash from both inserting.
            insert.ExecuteNonQuery();
            tx.Commit();
            return true;
        }
    }

    public static async Task ReplayAsync()
    {
        // Pooling is off, so disposing the connection ends the session, which releases the
        // session-owned app lock.
        SqlConnectionStringBuilder builder = new(Connection.ResolveEffectiveConnectionString()) { Pooling = false };
        using SqlConnection cn = new(builder.ConnectionString);
        cn.Open();
        // LockTimeout 0 makes sp_getapplock return a negative code at once when another session
        // holds the lock. This run then exits without touching any rows.
        using (SqlCommand gate = LegacyReactivationRepository.Command(cn, null,
            @"
DECLARE @r INT;
EXEC @r=sys.sp_getapplock @Resource=N'ValbeVo.ReativacaoV1.Liquidacoes',@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0;
SELECT @r;"))
            if (Convert.ToInt32(gate.ExecuteScalar()) < 0) return;

        using SqlCommand command = LegacyReactivationRepository.Command(cn, null,
            "SELECT EventoID,Payload FROM dbo.ReativacaoV1Liquidacoes WHERE ProcessadoEm IS NULL ORDER BY EventoID");
        // All pending rows are loaded and the reader closed before replaying, because the same
        // connection then issues the mark updates.
        DataTable rows = new();
        using (SqlDataReader reader = command.ExecuteReader()) rows.Load(reader);
        PaymentSettlementService service = new();
        foreach (DataRow row in rows.Rows)
        {
            PaymentSettlementResult result = await service.ApplyAsync(
                JsonConvert.DeserializeObject<PaymentSettlementRequest>((string)row["Payload"])!);
            // Only a successful settlement that found a local target is stamped. Any other outcome
            // keeps ProcessadoEm null, and the row is retried in EventoID order on the next run.
            if (result.Success && !result.IgnoredWithoutLocalTarget)
                using (SqlCommand mark = LegacyReactivationRepository.Command(cn, null,
                    "UPDATE dbo.ReativacaoV1Liquidacoes SET ProcessadoEm=SYSUTCDATETIME() WHERE EventoID=@id",
                    ("@id", row["EventoID"])))
                    mark.ExecuteNonQuery();
        }
    }
}
