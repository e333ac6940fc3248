/*
 * Generates a boleto asynchronously from a request, using the given user context.
 */
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Models.Billet;

namespace SyriVia.Services.Billet
{
    public interface IBoletoGenerationService
    {
        Task<BoletoGenerationResult> GenerateAsync(BoletoGenerationRequest request, UsuarioBO usuario);
    }
}
