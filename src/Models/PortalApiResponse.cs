using System.Text.Json.Serialization;

namespace ZalsaDex.Models;

/// <summary>
/// Ответ REST-метода портала: result, либо error с описанием; next и total у списочных методов.
/// </summary>
public class PortalApiResponse<T>
{
    [JsonPropertyName("result")]
    public T Result { get; set; } = default!;

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }

    [JsonPropertyName("next")]
    public int? Next { get; set; }

    [JsonPropertyName("total")]
    public long Total { get; set; }
}
