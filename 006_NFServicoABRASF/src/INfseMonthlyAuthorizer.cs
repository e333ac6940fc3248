/*
 * Contract with a validation call and a per-remittance authorization call returning a success
 * flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NFServicoABRASF
{
    public interface INfseMonthlyAuthorizer
    {
        Task ValidateAsync(CancellationToken cancellationToken = default);

        Task<bool> AuthorizeAsync(long remittanceId, CancellationToken cancellationToken = default);
    }
}
