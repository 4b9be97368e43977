/*
 * Batch call payload that adds a halt value and a name-to-command map to the shared portal request
 * fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalsaDex.Models.Exporter
{
    public class BatchRequest : PortalBaseRequest
    {
        [JsonPropertyName("halt")]
        public int Halt { get; set; }

        [JsonPropertyName("cmd")]
        public Dictionary<string, string> Commands { get; set; } = new();
    }
}
