/*
 * Webhook body: the event name, the payment kept as a raw JToken for later reading, and every
 * other top-level key collected into ExtraData by JsonExtensionData.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Services.Asaas.Objetos
{
    public class AsaasWebhookNotification
    {
        public string @event { get; set; }

        public JToken payment { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraData { get; set; }
    }
}
