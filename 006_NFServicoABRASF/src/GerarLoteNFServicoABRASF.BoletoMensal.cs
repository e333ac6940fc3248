/*
 * Generates the monthly billet for one payer and competence, or skips it when that payer's
 * receivable is already paid. The receivable comes from ObterContaReceberUnica, and any billet
 * comes from BoletoGenerationService through the Bradesco account. The result goes back as a
 * ResultadoBoletoMensal, and the worker's boletoQuitado and guidBoleto fields are set along the
 * way.
 */
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Billet;
using SyriVia.Services.Billet;

namespace NFServicoABRASF
{
    public partial class GerarLoteNFServicoABRASF
    {
        /// <summary>
        /// The billet stage of the monthly run: revalidates the payer's single receivable; a paid
        /// one gets no billet, otherwise the Bradesco online account's billet is generated (the
        /// generation service reuses one already registered for the receivable).
        /// </summary>
        internal async Task<ResultadoBoletoMensal> GerarBoletoMensalAsync(TomadorMensalNfse tomador, DateTime competencia, int? contaBancariaId)
        {
            // The receivable is also kept on the payer object, so it travels with the payer as
            // well as in the returned result.
            ContasReceber contaReceber = ObterContaReceberUnica(tomador, competencia);
            tomador.ContaReceber = contaReceber;
            if (contaReceber.Quitado)
            {
                // A paid receivable sets the worker's boletoQuitado flag and returns a result with
                // no billet data. Only the receivable and its due date are filled in, and no
                // generation request is made.
                boletoQuitado = true;
                ResultadoBoletoMensal quitado = RetornoSemBoleto($"Conta a receber {contaReceber.ContaReceberID} já quitada; e-mail enviado sem boleto.");
                quitado.ContaReceber = contaReceber;
                quitado.DataVencimento = contaReceber.DataVencimento;
                return quitado;
            }

            int contaBancariaBradesco = ResolverContaBancariaBradesco(contaBancariaId);
            BoletoGenerationRequest request = new BoletoGenerationRequestFactory(usuarioBO).Create(
                contaReceber.ContaReceberID,
                BoletoChargeSourceType.ContaBancaria,
                contaBancariaBradesco,
                null);
            // A null result and an unsuccessful one both throw. With a null result the message
            // part of the text is empty.
            BoletoGenerationResult result = await new BoletoGenerationService().GenerateAsync(request, usuarioBO).ConfigureAwait(false);
            if (result == null || !result.Success)
            {
                throw new InvalidOperationException($"Boleto mensal da conta a receber {contaReceber.ContaReceberID} não gerado: {result?.Message}");
            }

            // Prefers the text GuidBoleto, then the string form of BoletoGuid, then an empty
            // string. For example, a null GuidBoleto with a set BoletoGuid stores that Guid's
            // string.
            guidBoleto = result.GuidBoleto ?? result.BoletoGuid?.ToString() ?? string.Empty;
            // A due date missing from the generation result falls back to the receivable's own due
            // date.
            return new ResultadoBoletoMensal
            {
                ContaReceber = contaReceber,
                BoletoGuid = result.BoletoGuid,
                DataVencimento = result.DataVencimento ?? contaReceber.DataVencimento,
                LinkBoleto = result.LinkBoleto,
                Quitado = false,
                Message = result.Message
            };
        }
    }
}
