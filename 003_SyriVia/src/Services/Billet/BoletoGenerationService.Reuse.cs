using SyriVia.BusinessObject;
using SyriVia.Models.Billet;
using AcessoBancoFinanceiro = SyriVia.Classes.AcessoBanco.Financeiro;

namespace SyriVia.Services.Billet
{
    public partial class BoletoGenerationService
    {
        /// <summary>
        /// Runs under the receivable's lock (NfseBillingStore.PrepareNewBoleto): when the receivable
        /// already has a committed, non-cancelled slip, that slip is handed back as the result and no
        /// second one is generated. True when it was reused.
        /// </summary>
        private static bool TryReuseExistingBoleto(BoletoGenerationRequest request, UsuarioBO usuario, AcessoBancoFinanceiro.Boletos dtBoletos, ref BoletoGenerationResult reused)
        {
            var existente = dtBoletos.SelectLatestCommittedByContaReceberID(request.ContaReceberID);
            if (existente == null || existente.BoletoID <= 0)
                return false;

            reused = new BoletoGenerationResult
            {
                Success = true,
                Message = $"A cobrança já possui o boleto ativo {existente.BoletoID}; ele foi reaproveitado.",
                BoletoID = existente.BoletoID,
                BoletoGuid = existente.GUID,
                GuidBoleto = existente.GUIDBoleto,
                NossoNumero = existente.NossoNumero,
                LinhaDigitavel = existente.LinhaDigitavel,
                LinkBoleto = PublicBilletUrlHelper.ResolvePublicUrl(existente.GUID, existente.Link),
                Status = existente.Status,
                DataVencimento = existente.DataVencimento,
                ExternalCreationState = BoletoExternalCreationState.NotAttempted,
                LocalPersistenceCompleted = true,
                PersistencePending = false
            };
            return true;
        }
    }
}
