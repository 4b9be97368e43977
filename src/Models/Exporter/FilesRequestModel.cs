/*
 * Request body naming deals, fields and entity type, each carried as a single string under
 * camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace ZalsaDex.Models.Exporter
{
    public class FilesRequestModel
    {
        [JsonPropertyName("dealIds")]
        public string DealIds { get; set; }

        [JsonPropertyName("fields")]
        public string Fields { get; set; }

        [JsonPropertyName("entityType")]
        public string EntityType { get; set; }
    }
}
