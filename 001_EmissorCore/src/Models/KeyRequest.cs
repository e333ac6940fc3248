/*
 * Request body with a key and optional event XML; System.Text.Json omits XmlEvento from the
 * written JSON when it is null.
 */
using System.Text.Json.Serialization;

namespace Emissor.Core.Models
{
    public class KeyRequest
    {
        public string Key { get; set; } = string.Empty;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? XmlEvento { get; set; }
    }
}
