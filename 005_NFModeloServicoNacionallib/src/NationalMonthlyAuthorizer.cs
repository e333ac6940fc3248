/*
 * Authorizes one monthly remittance through the NFS-e workflow while holding a claim in
 * NationalMonthlyStore. AuthorizeAsync returns false without sending when the claim is not
 * obtained. Otherwise it sends the remittance and releases the claim in every outcome. The
 * workflow is built from the store only on first use.
 */
using NFModeloServicoNacional_lib;
using NFServicoABRASF;
using SyriVia.Services.Concurrency;
using SyriVia.Services.Fiscal;
using static SyriVia.Utils;

namespace NFModeloServicoNacional_lib;

public sealed class NationalMonthlyAuthorizer : INfseMonthlyAuthorizer
{
    private readonly NationalMonthlyStore store;
    private readonly Lazy<NfseWorkflow> workflow;

    public NationalMonthlyAuthorizer(string? connectionString = null) : this(
        new NationalMonthlyStore(connectionString),
        store => new NfseWorkflow(store))
    {
    }

    internal NationalMonthlyAuthorizer(NationalMonthlyStore store, Func<INfseProcessingStore, NfseWorkflow> workflow)
    {
        this.store = store;
        // Defers building the workflow until a claimed remittance is sent, so ValidateAsync never
        // constructs it.
        this.workflow = new Lazy<NfseWorkflow>(() => workflow(store));
    }

    public Task ValidateAsync(CancellationToken cancellationToken = default) =>
        store.ValidateRequiredStructuresAsync(cancellationToken);

    public async Task<bool> AuthorizeAsync(long remittanceId, CancellationToken cancellationToken = default)
    {
        if (!await store.PrepareAndClaimAsync(remittanceId, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            FiscalWorkerHeartbeat.Current?.Beat("mensal-nacional", SyncEmpresaID);
            NfseProcessResult result = await workflow.Value
                .SendAsync(remittanceId, "faturamento-mensal-v2", cancellationToken)
                .ConfigureAwait(false);
            // True only when both the fiscal and technical results succeeded.
            return result.FiscalSuccess && result.TechnicalSuccess;
        }
        finally
        {
            // No cancellation token is passed, so the release still runs after the send was
            // cancelled.
            await store.ReleaseClaimAsync(remittanceId).ConfigureAwait(false);
        }
    }
}
