using System.Net;
using System.Net.Http;

namespace SyncNFe
{
    /// <summary>net48 stand-ins for members the emitter's files use from newer frameworks.</summary>
    internal static class Net48Extensions
    {
        extension(HttpRequestException excecao)
        {
            /// <summary>
            /// net48's HttpRequestException carries no status (the property came with .NET 5): the
            /// status of an answer reaches the emitter as WebServiceApiException, never here.
            /// </summary>
            public HttpStatusCode? StatusCode => null;
        }
    }
}
