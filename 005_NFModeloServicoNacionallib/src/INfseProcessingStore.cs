/*
 * Adds to the workflow store the steps of checking required structures, listing companies per
 * operation and range, finding a note's company, and claiming note ids, optionally for one note.
 */
namespace NFModeloServicoNacional_lib;

public interface INfseProcessingStore : INfseWorkflowStore
{
    Task ValidateRequiredStructuresAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<int>> DiscoverCompaniesAsync(NfseOperation operation, string range, CancellationToken cancellationToken = default);
    Task<int?> FindCompanyByNoteAsync(long noteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<long>> ClaimAsync(int companyId, NfseOperation operation, string range, long? noteId = null, CancellationToken cancellationToken = default);
}
