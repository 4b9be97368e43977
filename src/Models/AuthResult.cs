using System.Text.Json.Serialization;

namespace ZalsaDex.Models;

/// <summary>
/// Ответ сервера токенов приложения; Success выставляет PortalClient.
/// </summary>
public class AuthResult
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>Срок действия access token, Unix-секунды.</summary>
    [JsonPropertyName("expires")]
    public long Expires { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }
}
