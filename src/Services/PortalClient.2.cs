/*
 * Sends calls to a Bitrix24 portal REST API and to an OAuth token endpoint, and keeps the current
 * tokens in the shared AppModel.State. CallMethodFullAsync first checks that the user is signed
 * in. If the access token expires within five minutes, it refreshes it through RefreshTokenAsync,
 * with _refreshGate letting only one refresh run at a time. It then sends either a GET with an
 * auth query parameter or a POST with a JSON body, and turns HTTP and Bitrix24 errors into
 * exceptions. HandleCallbackAsync and RefreshTokenAsync build grant requests, send them through
 * GetTokenResponseAsync, which applies a timeout and retries on 429, and return AuthResult objects
 * instead of throwing. MaskSecrets removes token values from text before it reaches logs or error
 * messages.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using ZalsaDex.Models;

namespace ZalsaDex.Services;

public class PortalClient
{
    /// <summary>
    /// One client instance serves both portal calls and token requests, so its 300-second Timeout
    /// applies to all of them.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<PortalClient> _logger;

    /// <summary>
    /// This returns the same instance, so a caller that changes its defaults affects every request
    /// made here.
    /// </summary>
    public HttpClient HttpClient => _httpClient;

    /// <summary>
    /// Returned when the token request fails at the network level or hits the 15-second
    /// cancellation.
    /// </summary>
    internal const string AuthServerUnavailableMessage =
        "Сервер авторизации приложения временно недоступен. Проверьте подключение к интернету и повторите попытку через несколько минут. Если ошибка повторяется — воспользуйтесь кнопкой «Сообщить о проблеме».";

    /// <summary>
    /// Replaces the error code "upstream_unavailable" sent back by the token endpoint.
    /// </summary>
    internal const string BitrixUnavailableMessage =
        "Сервер Bitrix24 временно недоступен. Повторите попытку через несколько минут.";

    /// <summary>
    /// Returned when the token endpoint still answers 429 after GetTokenResponseAsync has used up
    /// its retries.
    /// </summary>
    internal const string TooManyRequestsMessage =
        "Слишком много запросов к серверу авторизации. Подождите минуту и повторите попытку.";

    /// <summary>
    /// Error holds the user-facing text, and the exception message is kept in ErrorDescription for
    /// diagnosis.
    /// </summary>
    private static AuthResult AuthServerUnavailableResult(Exception ex) => new()
    {
        Success = false,
        Error = AuthServerUnavailableMessage,
        ErrorDescription = ex.Message
    };

    /// <summary>
    /// Несколько вызовов незадолго до истечения access_token могут одновременно
    /// запросить обновление токена. Поэтому обновление выполняется
    /// строго одно за раз с двойной проверкой срока.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// A LoadState failure is only logged, so the client is still built and AppModel keeps whatever
    /// state it already had.
    /// </summary>
    public PortalClient(ILogger<PortalClient> logger)
    {
        _logger = logger;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
        try
        {
            AppModel.LoadState();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LoadState при инициализации PortalClient завершился с ошибкой");
        }
    }

    /// <summary>
    /// Returns only Result. Every failure reaches the caller as an exception from
    /// CallMethodFullAsync.
    /// </summary>
    public async Task<T> CallMethodAsync<T>(
        bool isGet,
        string method,
        Dictionary<string, object>? queryParameters,
        object? bodyParameter)
    {
        var response = await CallMethodFullAsync<T>(isGet, method, queryParameters, bodyParameter);
        return response.Result;
    }

    public async Task<PortalApiResponse<T>> CallMethodFullAsync<T>(
        bool isGet,
        string method,
        Dictionary<string, object>? queryParameters,
        object? bodyParameter)
    {
        try
        {
            // InvalidOperationException is excluded from the catch filter below, so this
            // precondition failure is logged only as a warning.
            if (AppModel.State.AuthResult is null || string.IsNullOrEmpty(AppModel.State.AuthResult.AccessToken))
            {
                _logger.LogWarning("CallMethodAsync {Method}: не авторизован", method);
                throw new InvalidOperationException("Не авторизован");
            }

            // This first check is done without the lock, so calls with a fresh token never wait on
            // the semaphore.
            if (TokenExpiresSoon())
            {
                await _refreshGate.WaitAsync();
                try
                {
                    // Другой вызов мог уже обновить токен, пока мы ждали блокировку
                    if (TokenExpiresSoon())
                    {
                        _logger.LogDebug("Обновление токена перед вызовом {Method}", method);
                        // RefreshTokenAsync does not throw for network or server errors. It
                        // reports them through Success = false.
                        var tokenResult = await RefreshTokenAsync(AppModel.State.AuthResult.RefreshToken);
                        if (!tokenResult.Success)
                        {
                            // The old AuthResult is kept as it is. Only the authorized flag is
                            // cleared and saved before the exception is thrown.
                            AppModel.State.IsAuthorized = false;
                            AppModel.SaveState();
                            // The description is preferred over Error. RefreshTokenAsync puts
                            // exception text in Error, so that text shows up here.
                            var refreshError = string.IsNullOrEmpty(tokenResult.ErrorDescription)
                                ? tokenResult.Error
                                : tokenResult.ErrorDescription;
                            _logger.LogWarning("Не удалось обновить токен: {Error} ({Description})",
                                tokenResult.Error, tokenResult.ErrorDescription);
                            throw new InvalidOperationException("Не удалось обновить токен: " + refreshError);
                        }
                        // The whole AuthResult is replaced, including Expires, so the next
                        // TokenExpiresSoon check sees the new expiry.
                        AppModel.State.AuthResult = tokenResult;
                        AppModel.State.IsAuthorized = true;
                        AppModel.SaveState();
                    }
                }
                finally
                {
                    // The release sits in finally so that a failed refresh, which throws, does not
                    // leave the gate held and block every later refresh.
                    _refreshGate.Release();
                }

                // This runs only on the refresh path, including when another call did the refresh.
                // Otherwise the AuthToken the caller set is left unchanged.
                if (bodyParameter is Models.Exporter.PortalBaseRequest portalRequest)
                {
                    portalRequest.AuthToken = AppModel.State.AuthResult.AccessToken;
                }
            }

            HttpResponseMessage response;
            if (isGet)
            {
                // auth is added first, so a caller-supplied "auth" key overwrites it through the
                // indexer.
                var queryParams = new Dictionary<string, object>
                {
                    { "auth", AppModel.State.AuthResult.AccessToken }
                };
                if (queryParameters != null)
                {
                    foreach (var kvp in queryParameters)
                    {
                        queryParams[kvp.Key] = kvp.Value;
                    }
                }

                // Example: {auth: "abc", id: 5} becomes "auth=abc&id=5". Values are turned into
                // text with ToString, so each must be non-null.
                var queryString = string.Join("&", queryParams
                    .Select(kvp => HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value.ToString())));

                // "rest/" is appended directly, so PortalUrl must already end with "/".
                var fullUrl = $"{AppModel.State.Urls.PortalUrl}rest/{method}?{queryString}";
                response = await _httpClient.GetAsync(fullUrl);
            }
            else
            {
                // A null body is sent as "{}". POST adds no auth query parameter, so the token
                // reaches the server only inside the body.
                var jsonBody = JsonSerializer.Serialize(bodyParameter ?? new object());
                var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
                response = await _httpClient.PostAsync(AppModel.State.Urls.PortalUrl + "rest/" + method, content);
            }

            string stringContent;
            bool isSuccessStatusCode;
            System.Net.HttpStatusCode statusCode;
            // Status and body are copied out inside the using block, so the response is disposed
            // before parsing or throwing.
            using (response)
            {
                stringContent = await response.Content.ReadAsStringAsync();
                isSuccessStatusCode = response.IsSuccessStatusCode;
                statusCode = response.StatusCode;
            }

            // Non-2xx status codes become HttpRequestException with a masked body. The catch
            // filter lets it pass without an error log.
            if (!isSuccessStatusCode)
            {
                _logger.LogWarning("API {Method} вернул {StatusCode}: {Response}", method, statusCode, MaskSecrets(stringContent));
                throw new HttpRequestException($"Ошибка API: {statusCode}. {MaskSecrets(stringContent)}");
            }

            // Bitrix24 can answer 200 with an error field, so that field is checked before Result.
            // A malformed body throws JsonException, which the catch below logs as an error.
            var responseObj = JsonSerializer.Deserialize<PortalApiResponse<T>>(stringContent);
            if (responseObj != null && !string.IsNullOrEmpty(responseObj.Error))
            {
                _logger.LogWarning("Bitrix24 ошибка для {Method}: {Error} - {Desc}", method, responseObj.Error, responseObj.ErrorDescription);
                throw new InvalidOperationException($"Ошибка Bitrix24: {responseObj.Error} - {responseObj.ErrorDescription}");
            }

            if (responseObj == null || responseObj.Result == null)
            {
                _logger.LogWarning("Некорректный ответ от Bitrix24 для {Method}", method);
                throw new InvalidOperationException("Некорректный ответ от Bitrix24");
            }

            _logger.LogDebug("CallMethodAsync {Method} успешен", method);
            return responseObj;
        }
        catch (Exception ex) when (ex is not InvalidOperationException and not HttpRequestException)
        {
            // Only unexpected exceptions reach this point, such as JsonException, network failures
            // or timeouts. The method's own exceptions were already logged as warnings. The bare
            // throw keeps the stack trace.
            _logger.LogError(ex, "CallMethodAsync {Method} исключение", method);
            throw;
        }
    }

    private static bool TokenExpiresSoon()
    {
        // Expires is in Unix seconds. Example: with Expires = 1000000, this returns true once the
        // current time reaches 999700. The null-forgiving operator relies on the caller's earlier
        // AuthResult check.
        return DateTimeOffset.UtcNow >= DateTimeOffset.FromUnixTimeSeconds(AppModel.State.AuthResult!.Expires).AddMinutes(-5);
    }

    /// <summary>
    /// Запрос к серверу авторизации с тайм-аутом 15 с. При
    /// HTTP 429 повторяет запрос с учётом
    /// заголовка Retry-After не более 2 раз.
    /// </summary>
    private async Task<(int StatusCode, bool IsSuccess, string Content)> GetTokenResponseAsync(string url)
    {
        // attempt counts retries, so at most three requests are sent.
        int attempt = 0;
        while (true)
        {
            // Each attempt gets a fresh 15-second source that covers both sending and reading the
            // body. The wait between retries is not covered by it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _httpClient.GetAsync(url, cts.Token);

            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < 2)
            {
                // A Retry-After given as a date has no Delta and falls back to 5 s. The delay is
                // kept between 0 and 15 s. Example: Retry-After: 60 waits 15 s.
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(5);
                if (delay < TimeSpan.Zero) delay = TimeSpan.FromSeconds(5);
                if (delay > TimeSpan.FromSeconds(15)) delay = TimeSpan.FromSeconds(15);
                _logger.LogWarning("Сервер авторизации ответил 429, повтор через {Delay} с", delay.TotalSeconds);
                await Task.Delay(delay);
                attempt++;
                // continue ends the iteration, which disposes the response and the cancellation
                // source before the next attempt.
                continue;
            }

            var content = await response.Content.ReadAsStringAsync(cts.Token);
            // A third 429 falls through to here and is returned as status 429, which the callers
            // turn into TooManyRequestsResult.
            return ((int)response.StatusCode, response.IsSuccessStatusCode, content);
        }
    }

    private static AuthResult TooManyRequestsResult() => new()
    {
        Success = false,
        Error = TooManyRequestsMessage
    };

    /// <summary>
    /// Удаляет секреты (access_token, refresh_token и т.п.) из строки перед записью в лог / ответ клиенту.
    /// </summary>
    internal static string MaskSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // JSON form: "access_token": "abc" becomes "access_token": "***". $1 keeps the key and the
        // opening quote.
        text = Regex.Replace(text, @"(""(?:access_token|refresh_token|client_secret|auth)""\s*:\s*"")[^""]*", "$1***");
        // Query form: refresh_token=xyz&a=1 becomes refresh_token=***&a=1. A value ends at &,
        // whitespace or a quote. "code" is masked only in this form.
        text = Regex.Replace(text, @"((?:access_token|refresh_token|client_secret|auth|code)=)[^&\s""']+", "$1***");
        return text;
    }

    public async Task<AuthResult> HandleCallbackAsync(string code, string state, string? error = null)
    {
        try
        {
            // An error from the callback is checked before the code.
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogWarning("HandleCallbackAsync: ошибка авторизации {Error}", error);
                return new AuthResult { Success = false, Error = "Ошибка авторизации: " + error };
            }

            if (string.IsNullOrEmpty(code))
            {
                _logger.LogWarning("HandleCallbackAsync: код авторизации не получен");
                return new AuthResult { Success = false, Error = "Код авторизации не получен" };
            }

            var queryParams = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "app_version", AppModel.AppVersion }
            };

            var queryString = string.Join("&", queryParams.Select(kvp =>
                HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value)));
            var url = AppModel.State.Urls.OAuthUrl + "?" + queryString;

            (int StatusCode, bool IsSuccess, string Content) tokenResult;
            try
            {
                tokenResult = await GetTokenResponseAsync(url);
            }
            catch (Exception netEx) when (netEx is HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(netEx, "HandleCallbackAsync: сервер авторизации недоступен");
                return AuthServerUnavailableResult(netEx);
            }

            // A 429 here means the retries in GetTokenResponseAsync were already used up.
            if (tokenResult.StatusCode == 429)
            {
                _logger.LogWarning("HandleCallbackAsync: сервер авторизации ответил 429");
                return TooManyRequestsResult();
            }

            AuthResult? bitrixToken = null;
            try
            {
                // A body that is not JSON leaves bitrixToken null, which is handled as a failure
                // below.
                bitrixToken = JsonSerializer.Deserialize<AuthResult>(tokenResult.Content);
            }
            catch (JsonException)
            {
            }

            // Success needs a 2xx status and both tokens. A 200 without a refresh token still
            // counts as a failure.
            if (!tokenResult.IsSuccess || bitrixToken == null ||
                string.IsNullOrEmpty(bitrixToken.AccessToken) || string.IsNullOrEmpty(bitrixToken.RefreshToken))
            {
                // Only the Error text is replaced. Any other deserialized fields are returned
                // unchanged.
                if (bitrixToken != null && bitrixToken.Error == "upstream_unavailable")
                {
                    bitrixToken.Success = false;
                    bitrixToken.Error = BitrixUnavailableMessage;
                    _logger.LogWarning("HandleCallbackAsync: OAuth-сервер Bitrix24 недоступен");
                    return bitrixToken;
                }

                // When the server gave no description, the masked raw body is used, so tokens
                // echoed in it do not reach the UI or the log.
                bitrixToken ??= new AuthResult { Success = false };
                bitrixToken.ErrorDescription = string.IsNullOrEmpty(bitrixToken.ErrorDescription)
                    ? MaskSecrets(tokenResult.Content)
                    : bitrixToken.ErrorDescription;
                if (string.IsNullOrEmpty(bitrixToken.Error))
                {
                    bitrixToken.Error = "Не удалось завершить авторизацию. Попробуйте ещё раз.";
                }
                _logger.LogWarning("HandleCallbackAsync: не удалось обменять код на токен. {Desc}", bitrixToken.ErrorDescription);
                return bitrixToken;
            }
            else
            {
                // Success is always set here, whatever the JSON contained.
                bitrixToken.Success = true;
                _logger.LogInformation("HandleCallbackAsync: авторизация успешна");
                return bitrixToken;
            }
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failed AuthResult, so callers always get a result
            // rather than an exception.
            _logger.LogError(ex, "HandleCallbackAsync исключение");
            return new AuthResult { Success = false, Error = "Ошибка получения токена", ErrorDescription = ex.Message };
        }
    }

    /// <summary>
    /// Follows the same flow as HandleCallbackAsync, using grant_type refresh_token. Calling it
    /// directly skips _refreshGate and does not update AppModel.State.
    /// </summary>
    public async Task<AuthResult> RefreshTokenAsync(string refreshToken)
    {
        try
        {
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogWarning("RefreshTokenAsync: токен обновления не передан");
                return new AuthResult { Success = false, Error = "Токен обновления не получен" };
            }

            var queryParams = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "app_version", AppModel.AppVersion }
            };

            var queryString = string.Join("&", queryParams.Select(kvp =>
                HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value)));
            var url = AppModel.State.Urls.OAuthUrl + "?" + queryString;

            (int StatusCode, bool IsSuccess, string Content) tokenResult;
            try
            {
                tokenResult = await GetTokenResponseAsync(url);
            }
            catch (Exception netEx) when (netEx is HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(netEx, "RefreshTokenAsync: сервер авторизации недоступен");
                return AuthServerUnavailableResult(netEx);
            }

            if (tokenResult.StatusCode == 429)
            {
                _logger.LogWarning("RefreshTokenAsync: сервер авторизации ответил 429");
                return TooManyRequestsResult();
            }

            AuthResult? bitrixToken = null;
            try
            {
                bitrixToken = JsonSerializer.Deserialize<AuthResult>(tokenResult.Content);
            }
            catch (JsonException)
            {
            }

            if (!tokenResult.IsSuccess || bitrixToken == null ||
                string.IsNullOrEmpty(bitrixToken.AccessToken) || string.IsNullOrEmpty(bitrixToken.RefreshToken))
            {
                if (bitrixToken != null && bitrixToken.Error == "upstream_unavailable")
                {
                    bitrixToken.Success = false;
                    bitrixToken.Error = BitrixUnavailableMessage;
                    _logger.LogWarning("RefreshTokenAsync: OAuth-сервер Bitrix24 недоступен");
                    return bitrixToken;
                }

                bitrixToken ??= new AuthResult { Success = false };
                bitrixToken.ErrorDescription = string.IsNullOrEmpty(bitrixToken.ErrorDescription)
                    ? MaskSecrets(tokenResult.Content)
                    : bitrixToken.ErrorDescription;
                if (string.IsNullOrEmpty(bitrixToken.Error))
                {
                    bitrixToken.Error = "Ошибка получения токена";
                }
                _logger.LogWarning("RefreshTokenAsync: ошибка. {Desc}", bitrixToken.ErrorDescription);
                return bitrixToken;
            }

            bitrixToken.Success = true;
            _logger.LogDebug("RefreshTokenAsync успешен");
            return bitrixToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshTokenAsync исключение");
            // Unlike HandleCallbackAsync, the exception message goes into Error with an empty
            // ErrorDescription, and CallMethodFullAsync then shows that text.
            return new AuthResult { Success = false, Error = ex.Message };
        }
    }
}
