/*
 * Contract for registering a boleto online with a bank. Tipo reports the RegistroOnlineContaTipo a
 * provider serves, and RegistrarAsync turns a request into a result asynchronously.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using Newtonsoft.Json.Linq;

namespace SyriVia.Services.RegistrosOnlineBancarios;

public interface IRegistroOnlineBancarioProvider
{
    RegistroOnlineContaTipo Tipo { get; }
    Task<RegistrarBoletoBancoResult> RegistrarAsync(RegistrarBoletoBancoRequest request);
}
