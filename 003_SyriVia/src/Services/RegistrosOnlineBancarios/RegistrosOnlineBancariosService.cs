/*
 * Dispatches boleto registration to a bank-specific provider chosen by the bank account's
 * online-registration type. The service indexes its providers by their Tipo once, at construction.
 * RegistrarAsync then checks the request in a fixed order: account present, type configured,
 * provider known. It either returns an already-completed failure result or hands the whole request
 * to the chosen provider's RegistrarAsync. The request and result classes only carry data between
 * the caller and the provider.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models;
using SyriVia.Models.Enums;
using System.Threading.Tasks;

namespace SyriVia.Services.RegistrosOnlineBancarios
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    public class RegistrarBoletoBancoRequest
    {
        public string CodigoBanco { get; set; } = string.Empty;
        public Empresas? Empresa { get; set; }
        public Pessoas? Sacado { get; set; }
        public ContasBancarias? ContaBancaria { get; set; }
        public Boletos? Boleto { get; set; }
    }

    /// <summary>
    /// Failures produced by the service itself set only Success=false and Message; the other fields
    /// are left for a provider to fill.
    /// </summary>
    public class RegistrarBoletoBancoResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ExternalErrorCode { get; set; } = string.Empty;
        public string NossoNumero { get; set; } = string.Empty;
        public string LinhaDigitavel { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string LinkBoleto { get; set; } = string.Empty;
        public string GuidBoleto { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public System.DateTime? DataVencimento { get; set; }
    }

    public class RegistroOnlineBancarioService
    {
        private readonly System.Collections.Generic.Dictionary<RegistroOnlineContaTipo, IRegistroOnlineBancarioProvider> _providers;

        public RegistroOnlineBancarioService()
            : this(new IRegistroOnlineBancarioProvider[] { new Bradesco.BradescoRegistroOnlineProvider() })
        {
        }

        public RegistroOnlineBancarioService(System.Collections.Generic.IEnumerable<IRegistroOnlineBancarioProvider> providers)
        {
            // Groups providers by Tipo and keeps the first of each group, so duplicates don't
            // throw and the earlier one wins. A null sequence gives an empty map, which makes
            // every call end with the not-implemented result.
            _providers = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(
                    providers ?? System.Linq.Enumerable.Empty<IRegistroOnlineBancarioProvider>(),
                    provider => provider.Tipo),
                group => group.Key,
                group => System.Linq.Enumerable.First(group));
        }

        public Task<RegistrarBoletoBancoResult> RegistrarAsync(RegistrarBoletoBancoRequest request)
        {
            if (request?.ContaBancaria == null)
                return Task.FromResult(new RegistrarBoletoBancoResult { Success = false, Message = "Conta bancaria nao informada para registro online." });

            // A numeric value with no matching enum member still casts, and then simply misses the
            // dictionary lookup below.
            var tipo = (RegistroOnlineContaTipo)request.ContaBancaria.TipoRegistroOnline;
            if (tipo == RegistroOnlineContaTipo.Nenhum)
                return Task.FromResult(new RegistrarBoletoBancoResult { Success = false, Message = "Tipo de registro online nao configurado para a conta bancaria." });

            if (!_providers.TryGetValue(tipo, out var provider))
                return Task.FromResult(new RegistrarBoletoBancoResult { Success = false, Message = $"O provider '{tipo}' ainda nao possui registro online implementado no V2." });

            return provider.RegistrarAsync(request);
        }
    }
}
