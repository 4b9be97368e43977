// Part of the stand-in for the Bitrix24 portal and the app's token server: the one-time
// authorization codes and the access and refresh tokens they have issued, kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZalsaDex.Stubs;

public sealed class TokenStore(TimeSpan lifetime)
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _accessTokens = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string IssueCode()
    {
        var code = NewToken();
        _codes[code] = DateTimeOffset.UtcNow.AddMinutes(10);
        return code;
    }

    public bool IsValid(string? accessToken) =>
        accessToken is not null && _accessTokens.TryGetValue(accessToken, out var expires) && expires > DateTimeOffset.UtcNow;

    /// <summary>
    /// grant_type=authorization_code with a code, or refresh_token with a refresh token; each is
    /// used once. Gives the token answer, or null with the error for an unknown code or token.
    /// </summary>
    public (JsonObject? Tokens, string Error, string Description) Exchange(string? grantType, string? code, string? refreshToken)
    {
        switch (grantType)
        {
            case "authorization_code":
                if (code is null || !_codes.TryRemove(code, out var codeExpires) || codeExpires < DateTimeOffset.UtcNow)
                    return (null, "invalid_grant", "Код авторизации не найден, истёк или уже использован");
                break;
            case "refresh_token":
                if (refreshToken is null || !_refreshTokens.TryRemove(refreshToken, out _))
                    return (null, "invalid_grant", "Токен обновления не найден или уже использован");
                break;
            default:
                return (null, "unsupported_grant_type", "Неизвестный grant_type");
        }

        var accessToken = NewToken();
        var newRefreshToken = NewToken();
        var expires = DateTimeOffset.UtcNow.Add(lifetime);
        _accessTokens[accessToken] = expires;
        _refreshTokens[newRefreshToken] = true;
        return (new JsonObject
        {
            ["access_token"] = accessToken,
            ["refresh_token"] = newRefreshToken,
            ["expires"] = expires.ToUnixTimeSeconds(),
            ["expires_in"] = (int)lifetime.TotalSeconds
        }, "", "");
    }
}
