/*
 * Two init-only flags saying whether model 55 and model 62 are included, fixed once the object is
 * built.
 */
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SyriVia.Services.Accounting
{
    internal sealed class AccountingDeliveryModelScope
    {
        public bool IncludeModel55 { get; init; }

        public bool IncludeModel62 { get; init; }
    }
}
