/*
 * Loads a payment gateway record and checks it is usable as the Asaas gateway for the sync flow.
 * ResolveDefault uses the configured default ID and ResolveExisting a caller-supplied ID; both
 * hand the record to Evaluate. Evaluate runs its checks in a fixed order and returns the first
 * failure as an error code with a message, or a success carrying the gateway. The expected sandbox
 * setting always comes from Utils.GatewayPagamentoAsaasPadraoSandbox.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Models.Enums;

namespace SyriVia.Services.Asaas
{
    /// <summary>
    /// Success needs both no error and a gateway, so a result built by Fail is never successful.
    /// </summary>
    public sealed class SyncAsaasGatewayResolutionResult
    {
        public bool Success => Error == SyncAsaasGatewayConfigurationError.None && Gateway != null;
        public SyncAsaasGatewayConfigurationError Error { get; set; }
        public string Message { get; set; }
        public GatewayPagamentos Gateway { get; set; }
    }

    public sealed class SyncAsaasGatewayResolver
    {
        /// <summary>
        /// Every accepted gateway must have EmpresaID equal to this value.
        /// </summary>
        private const int SyncMainCompanyId = 1;
        private readonly Classes.AcessoBanco.Cadastros.GatewayPagamentos _gateways;

        /// <summary>
        /// The optional user is passed straight to the data-access object; null is allowed by
        /// default.
        /// </summary>
        public SyncAsaasGatewayResolver(UsuarioBO usuario = null)
        {
            _gateways = new Classes.AcessoBanco.Cadastros.GatewayPagamentos(usuario);
        }

        public SyncAsaasGatewayResolutionResult ResolveDefault(bool requirePix = false)
        {
            int gatewayId = Utils.GatewayPagamentoAsaasPadraoID;
            // A non-positive ID skips the database lookup; Evaluate then reports InvalidGatewayId.
            GatewayPagamentos gateway = gatewayId > 0 ? _gateways.SelectByID(gatewayId) : null;
            return Evaluate(gateway, gatewayId, Utils.GatewayPagamentoAsaasPadraoSandbox, requirePix, requireDefaultId: true);
        }

        public SyncAsaasGatewayResolutionResult ResolveExisting(int gatewayId, bool requirePix = false)
        {
            // Returns before any lookup, with its own message instead of Evaluate's.
            if (gatewayId <= 0)
            {
                return Fail(SyncAsaasGatewayConfigurationError.InvalidGatewayId, "Gateway Asaas vinculado à cobrança não foi informado.");
            }

            GatewayPagamentos gateway = _gateways.SelectByID(gatewayId);
            return Evaluate(gateway, gatewayId, Utils.GatewayPagamentoAsaasPadraoSandbox, requirePix, requireDefaultId: false);
        }

        /// <summary>
        /// Static and internal, so it needs no database. Check order: ID, existence, ID match
        /// (default only), company, type, active, API key, environment, PIX. Only the first failure
        /// is reported: an inactive gateway that also lacks a key returns Inactive, not
        /// MissingApiKey.
        /// </summary>
        internal static SyncAsaasGatewayResolutionResult Evaluate(
            GatewayPagamentos gateway,
            int expectedGatewayId,
            bool expectedSandbox,
            bool requirePix,
            bool requireDefaultId)
        {
            string referencia = requireDefaultId ? "padrão" : "vinculado à cobrança";
            if (expectedGatewayId <= 0)
            {
                return Fail(SyncAsaasGatewayConfigurationError.InvalidGatewayId, $"Gateway Asaas {referencia} está com ID inválido.");
            }

            if (gateway == null)
            {
                return Fail(SyncAsaasGatewayConfigurationError.NotFound, $"Gateway Asaas {referencia} não encontrado. ID esperado: {expectedGatewayId}.");
            }

            // A loaded record whose ID differs from the default is reported with the NotFound
            // code.
            if (requireDefaultId && gateway.GatewayPagamentoID != expectedGatewayId)
            {
                return Fail(SyncAsaasGatewayConfigurationError.NotFound, $"Gateway Asaas padrão divergente. ID esperado: {expectedGatewayId}.");
            }

            if (gateway.EmpresaID != SyncMainCompanyId)
            {
                return Fail(SyncAsaasGatewayConfigurationError.WrongCompany, $"Gateway Asaas {referencia} pertence a outra empresa. ID: {expectedGatewayId}.");
            }

            if (gateway.Tipo != (int)GatewayTipo.Asaas)
            {
                return Fail(SyncAsaasGatewayConfigurationError.WrongType, $"Gateway Asaas {referencia} está configurado com tipo inválido. ID: {expectedGatewayId}.");
            }

            if (!gateway.Ativo)
            {
                return Fail(SyncAsaasGatewayConfigurationError.Inactive, $"Gateway Asaas {referencia} está inativo. ID: {expectedGatewayId}.");
            }

            if (string.IsNullOrWhiteSpace(gateway.ApiKey))
            {
                return Fail(SyncAsaasGatewayConfigurationError.MissingApiKey, $"Gateway Asaas {referencia} está sem chave de API. ID: {expectedGatewayId}.");
            }

            // For example, if sandbox is expected but the record is production, the result is
            // WrongEnvironment and the message names "sandbox".
            if (gateway.Sandbox != expectedSandbox)
            {
                string ambienteEsperado = expectedSandbox ? "sandbox" : "produção";
                return Fail(SyncAsaasGatewayConfigurationError.WrongEnvironment, $"Gateway Asaas {referencia} não pertence ao ambiente esperado ({ambienteEsperado}). ID: {expectedGatewayId}.");
            }

            // PIX is checked only when the caller asks for it.
            if (requirePix && !gateway.PixUsar)
            {
                return Fail(SyncAsaasGatewayConfigurationError.PixDisabled, $"Gateway Asaas {referencia} não está habilitado para PIX. ID: {expectedGatewayId}.");
            }

            return new SyncAsaasGatewayResolutionResult
            {
                Error = SyncAsaasGatewayConfigurationError.None,
                Message = string.Empty,
                Gateway = gateway
            };
        }

        /// <summary>
        /// Builds a failure with a null gateway, which keeps Success false whatever the error code.
        /// </summary>
        private static SyncAsaasGatewayResolutionResult Fail(SyncAsaasGatewayConfigurationError error, string message)
        {
            return new SyncAsaasGatewayResolutionResult
            {
                Error = error,
                Message = message,
                Gateway = null
            };
        }
    }
}
