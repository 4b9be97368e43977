/*
 * Calls Bitrix24 REST methods with the access token held in AppModel.State, and gets or refreshes
 * that token from the OAuth server at AppModel.State.Urls.OAuthUrl. Each REST call checks that a
 * token exists and refreshes it through EnsureFreshTokenAsync, where a semaphore lets one refresh
 * run at a time and the result is saved. It then builds a request factory (GET query or POST JSON)
 * and sends it through a retry loop for rate limits, which rebuilds the request on each attempt.
 * HTTP errors, a Bitrix error field or a missing result become exceptions. The token methods
 * instead return an AuthResult with Success = false, and response bodies pass through MaskSecrets
 * before they reach exceptions or error descriptions.
 */
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZalsaDex.Services
{
    public class PortalClient
    {
        /// <summary>
        /// User-facing texts placed in AuthResult.Error; the raw technical detail, when there is
        /// any, goes to ErrorDescription.
        /// </summary>
        internal const string AuthServerUnavailableMessage = "Сервер авторизации приложения временно недоступен. "
            + "Проверьте подключение к интернету и повторите попытку через несколько минут. "
            + "Если ошибка повторяется — воспользуйтесь кнопкой «Сообщить о проблеме».";
        internal const string BitrixUnavailableMessage = "Сервер Bitrix24 временно недоступен. Повторите попытку через несколько минут.";
        internal const string TooManyRequestsMessage = "Слишком много запросов к серверу авторизации. Подождите минуту и повторите попытку.";
        /// <summary>
        /// Carries both REST and token traffic, so its Timeout (300 s from the public constructor)
        /// applies to each of them.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<PortalClient> _logger;
        /// <summary>
        /// Has a single slot, so concurrent callers that find the token near expiry wait here
        /// instead of each sending a refresh.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Counts the first attempt too, so a rate-limited call makes at most 10 requests and waits
        /// at most 9 times.
        /// </summary>
        internal const int MaxRateLimitAttempts = 10;
        /// <summary>
        /// CallBatchAsync rejects larger command sets before any request is sent.
        /// </summary>
        internal const int BatchCommandLimit = 50;

        internal static readonly TimeSpan[] NetworkRetryDelays =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2)
        };

        // паттерн access-параметра: auth, auth[auth], auth%5Bauth%5D (регистр не важен)
        private static readonly Regex AuthParameter =
            new Regex("([?&]auth(?:%5Bauth%5D|\\[auth\\])?=)[^&#]*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the same instance this class sends through, so changes made to it (timeout,
        /// default headers) affect every call here.
        /// </summary>
        public HttpClient HttpClient => _httpClient;

        /// <summary>
        /// Used for transport failures: Error gets the fixed user text and ErrorDescription the
        /// exception message.
        /// </summary>
        private static AuthResult AuthServerUnavailableResult(Exception ex) => new AuthResult
        {
            Success = false,
            Error = AuthServerUnavailableMessage,
            ErrorDescription = ex.Message
        };

        /// <summary>
        /// The 300 s timeout covers the whole exchange, including reading a large response body.
        /// </summary>
        public PortalClient(ILogger<PortalClient> logger)
            : this(logger, new HttpClient
            {
                // включая внутреннюю сериализацию/чтение ответа
                Timeout = TimeSpan.FromSeconds(300)
            })
        {
        }

        /// <summary>
        /// Lets a caller supply its own HttpClient, for example one built on a custom handler.
        /// </summary>
        internal PortalClient(ILogger<PortalClient> logger, HttpClient httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;

            try
            {
                // A failed load is only logged, so construction still succeeds and later calls
                // work with whatever AppModel.State then holds.
                AppModel.LoadState();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LoadState при инициализации PortalClient завершился с ошибкой");
            }
        }

        /// <summary>
        /// Returns only the Result part; every failure reaches the caller as an exception from
        /// CallMethodFullAsync.
        /// </summary>
        public async Task<T> CallMethodAsync<T>(bool isGet, string method, Dictionary<string, object>? fields = null, object? selectModel = null)
        {
            var result = await CallMethodFullAsync<T>(isGet, method, fields, selectModel);
            return result.Result;
        }

        public async Task<PortalApiResponse<T>> CallMethodFullAsync<T>(bool isGet, string method, Dictionary<string, object>? fields = null, object? selectModel = null)
        {
            try
            {
                // Must run before EnsureFreshTokenAsync, which reads AuthResult.Expires and
                // RefreshToken and would fail on a null AuthResult.
                if (AppModel.State.AuthResult == null || string.IsNullOrEmpty(AppModel.State.AuthResult.AccessToken))
                {
                    _logger.LogWarning("CallMethodAsync {Method}: не авторизован", method);
                    throw new InvalidOperationException("Не авторизован");
                }

                // May replace AppModel.State.AuthResult, so the token is read only after this
                // line.
                await EnsureFreshTokenAsync(method);

                // In the POST path the token travels inside the body model; a selectModel that is
                // not a PortalBaseRequest is sent without one. GET ignores selectModel and POST
                // ignores fields.
                if (selectModel is PortalBaseRequest br)
                    br.AuthToken = AppModel.State.AuthResult.AccessToken;

                Func<HttpRequestMessage> buildRequest;

                if (isGet)
                {
                    // auth is added first, so a field named "auth" overwrites the token. Values go
                    // through ToString, so fields {id = 5} give "auth=<token>&id=5".
                    var urlParams = new Dictionary<string, object>
                    {
                        ["auth"] = AppModel.State.AuthResult.AccessToken
                    };

                    if (fields != null)
                        foreach (var kvp in fields)
                            urlParams[kvp.Key] = kvp.Value;

                    string queryString = string.Join("&", urlParams.Select(kvp =>
                        HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value.ToString())));

                    // PortalUrl is joined directly to "rest/", so it must end with a slash.
                    string url = $"{AppModel.State.Urls.PortalUrl}rest/{method}?{queryString}";
                    // A factory is used because an HttpRequestMessage cannot be sent twice; the
                    // retry loop builds a new one for each attempt.
                    buildRequest = () => new HttpRequestMessage(HttpMethod.Get, url);
                }
                else
                {
                    // Serialized once, outside the factory, so every attempt sends the same body;
                    // a null selectModel becomes "{}".
                    string json = JsonSerializer.Serialize(selectModel ?? new object());
                    string url = AppModel.State.Urls.PortalUrl + "rest/" + method;

                    buildRequest = () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                }

                // Returns only after the rate-limit retries are used up or the response is not
                // rate-limited.
                var (statusCode, isSuccessStatusCode, content) = await SendWithRateLimitRetryAsync(method, buildRequest);

                // Also reached when the last retry still got 429 or 503; the body is masked before
                // it goes into the log and the exception.
                if (!isSuccessStatusCode)
                {
                    _logger.LogWarning("API {Method} вернул {StatusCode}: {Response}", method, statusCode, MaskSecrets(content));
                    throw new HttpRequestException($"Ошибка API: {statusCode}. {MaskSecrets(content)}");
                }

                // A body that is not valid JSON throws JsonException here, which the filter below
                // logs as an error and rethrows.
                var parsed = JsonSerializer.Deserialize<PortalApiResponse<T>>(content);

                // Bitrix24 can return an error field with a success status, so the body is checked
                // after the status code.
                if (parsed != null && !string.IsNullOrEmpty(parsed.Error))
                {
                    _logger.LogWarning("Bitrix24 ошибка для {Method}: {Error} - {Desc}", method, parsed.Error, parsed.ErrorDescription);
                    throw new InvalidOperationException($"Ошибка Bitrix24: {parsed.Error} - {parsed.ErrorDescription}");
                }

                if (parsed == null || parsed.Result == null)
                {
                    _logger.LogWarning("Некорректный ответ от Bitrix24 для {Method}", method);
                    throw new InvalidOperationException("Некорректный ответ от Bitrix24");
                }

                _logger.LogDebug("CallMethodAsync {Method} успешен", method);
                return parsed;
            }
            catch (Exception ex) when (!(ex is InvalidOperationException) && !(ex is HttpRequestException))
            {
                // InvalidOperationException and HttpRequestException are mostly thrown above after
                // a warning has already been logged, so the filter skips them. Others (timeouts,
                // JSON errors) are logged at error level and rethrown unchanged.
                _logger.LogError(ex, "CallMethodAsync {Method} исключение", method);
                throw;
            }
        }

        /// <summary>
        /// Выполняет запрос с повтором при лимитах Bitrix24: до 10 попыток,
        /// между ними пауза 1, 2, 3, 4, 5 и далее 5 секунд; уважает Retry-After.
        /// </summary>
        private async Task<(System.Net.HttpStatusCode statusCode, bool isSuccess, string content)> SendWithRateLimitRetryAsync(
            string method, Func<HttpRequestMessage> buildRequest)
        {
            // Without Retry-After the waits after attempts 1–9 are 1, 2, 3, 4, 5, 5, 5, 5, 5 s, so
            // up to 35 s in total.
            for (int attempt = 1; attempt <= MaxRateLimitAttempts; attempt++)
            {
                // The request and response are disposed on each pass, and the next attempt gets a
                // fresh request from the factory.
                using (var request = buildRequest())
                using (var response = await _httpClient.SendAsync(request))
                {
                    // The body is read before the check because a rate limit can show up only in
                    // the body.
                    string content = await response.Content.ReadAsStringAsync();

                    if (!IsRateLimited(response.StatusCode, content))
                        return (response.StatusCode, response.IsSuccessStatusCode, content);

                    if (attempt < MaxRateLimitAttempts)
                    {
                        // Only a delta Retry-After is used; a date-form header leaves Delta null,
                        // so the computed delay applies.
                        TimeSpan delay = response.Headers.RetryAfter?.Delta ?? RateLimitDelay(attempt);
                        if (delay < TimeSpan.Zero) delay = RateLimitDelay(attempt);
                        _logger.LogWarning("API {Method}: лимит, повтор {Attempt} из {Max} через {Delay} с",
                            method, attempt + 1, MaxRateLimitAttempts, delay.TotalSeconds);
                        await Delay(delay);
                    }
                    else
                    {
                        // The last rate-limited response is returned as is. A 429 or 503 becomes
                        // an HttpRequestException in the caller, while a 200 with
                        // QUERY_LIMIT_EXCEEDED goes to the Bitrix error branch.
                        return (response.StatusCode, response.IsSuccessStatusCode, content);
                    }
                }
            }

            // Reached only if MaxRateLimitAttempts is below 1; otherwise the loop returns on its
            // final pass.
            return (System.Net.HttpStatusCode.TooManyRequests, false, string.Empty);
        }

        // задержка ожидания; перехватывается тестами
        internal Func<TimeSpan, Task> DelayAsync { get; set; } = Task.Delay;

        /// <summary>
        /// Only the REST retry loop goes through DelayAsync; GetTokenResponseAsync calls Task.Delay
        /// directly.
        /// </summary>
        private Task Delay(TimeSpan delay) => DelayAsync(delay);

        /// <summary>
        /// 429 and 503 always count as limits. A body counts only with the exact compact text
        /// "error":"QUERY_LIMIT_EXCEEDED", so a space after the colon is not detected.
        /// </summary>
        internal static bool IsRateLimited(System.Net.HttpStatusCode statusCode, string body)
        {
            if (statusCode == System.Net.HttpStatusCode.TooManyRequests
                || statusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                return true;

            return body.Contains("\"error\":\"QUERY_LIMIT_EXCEEDED\"", StringComparison.Ordinal);
        }

        /// <summary>
        /// Grows by one second per attempt and caps at 5: attempt 1 gives 1 s, 3 gives 3 s, 7 gives
        /// 5 s.
        /// </summary>
        internal static TimeSpan RateLimitDelay(int attempt) =>
            TimeSpan.FromSeconds(Math.Min(attempt, 5));

        /// <summary>Пакетный вызов Bitrix24 batch (до 50 команд, без вложенных batch).</summary>
        public async Task<BatchResult> CallBatchAsync(IReadOnlyDictionary<string, string> commands)
        {
            // An empty set is allowed; only counts above 50 are rejected.
            if (commands.Count > BatchCommandLimit)
                throw new ArgumentException(
                    $"batch accepts at most {BatchCommandLimit} commands", nameof(commands));

            // Halt = 0 is sent with the batch; the commands are copied into a new Dictionary and
            // the raw JsonElement result is parsed by BatchResult.Parse.
            var response = await CallMethodFullAsync<JsonElement>(
                false, "batch", null,
                new BatchRequest
                {
                    Halt = 0,
                    Commands = commands.ToDictionary(c => c.Key, c => c.Value)
                });

            return BatchResult.Parse(response.Result);
        }

        // Проверка access token перед вызовом REST API: обновление не позднее чем за 5 минут до истечения.
        public async Task EnsureFreshTokenAsync(string reason)
        {
            // This check runs without the lock so that the usual case, a token far from expiry,
            // does not wait on the semaphore.
            if (!TokenExpiresSoon()) return;

            await _refreshGate.WaitAsync();
            try
            {
                // после ожидания gate другой поток мог уже обновить токен
                if (!TokenExpiresSoon()) return;

                _logger.LogDebug("Обновление токена перед {Reason}", reason);
                // Runs under the gate, so at most one refresh request is in flight from this
                // instance.
                var refreshed = await RefreshTokenAsync(AppModel.State.AuthResult.RefreshToken);

                if (!refreshed.Success)
                {
                    // The old AuthResult is kept, so later calls still pass the token check and
                    // try to refresh again; only IsAuthorized records the failure.
                    AppModel.State.IsAuthorized = false;
                    AppModel.SaveState();

                    // Prefers the description, which for a failed exchange is often the masked
                    // server body.
                    string detail = !string.IsNullOrEmpty(refreshed.ErrorDescription)
                        ? refreshed.ErrorDescription
                        : refreshed.Error;
                    _logger.LogWarning("Не удалось обновить токен: {Error} ({Description})", refreshed.Error, refreshed.ErrorDescription);
                    throw new InvalidOperationException($"Не удалось обновить токен: {detail}");
                }

                // The new Expires value drives the next TokenExpiresSoon check.
                AppModel.State.AuthResult = refreshed;
                AppModel.State.IsAuthorized = true;
                AppModel.SaveState();
            }
            finally
            {
                // Released in finally, so a failed refresh or an exception does not leave later
                // callers blocked.
                _refreshGate.Release();
            }
        }

        /// <summary>
        /// True when the URL has an auth, auth[auth] or auth%5Bauth%5D parameter right after ? or
        /// &amp;, in any letter case.
        /// </summary>
        internal static bool HasAccessToken(string url) =>
            AuthParameter.IsMatch(url);

        internal static string WithAccessToken(string url, string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken)) return url;
            // Keeps the parameter name and replaces only its value, escaped. "…?auth=old&id=1"
            // with token "a b" gives "…?auth=a%20b&id=1"; a URL without such a parameter comes
            // back unchanged.
            return AuthParameter.Replace(url, m => m.Groups[1].Value + Uri.EscapeDataString(accessToken));
        }

        /// <summary>
        /// Expires is in Unix seconds and the refresh starts 5 minutes early: with Expires =
        /// 1,000,000 it is due from 999,700 on, and Expires = 0 makes it due on every call.
        /// </summary>
        private static bool TokenExpiresSoon() =>
            DateTimeOffset.UtcNow >= DateTimeOffset.FromUnixTimeSeconds(
                AppModel.State.AuthResult.Expires).AddMinutes(-5);

        /// <summary>
        /// Attempts 0 and 1 retry on 429 and attempt 2 returns it, so at most three requests are
        /// made. Each attempt has its own 15 s cancellation covering both send and body read.
        /// </summary>
        private async Task<(int StatusCode, bool IsSuccessStatusCode, string Body)> GetTokenResponseAsync(string url)
        {
            // 429 от сервера авторизации: до двух повторов с паузой по Retry-After (по умолчанию 5 с, не более 15 с)
            for (int attempt = 0; ; attempt++)
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                using (var response = await _httpClient.GetAsync(url, cts.Token))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 2)
                    {
                        // The Retry-After delta is clamped to 0–15 s, and 5 s is used when the
                        // header is missing or negative.
                        TimeSpan delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(5);
                        if (delay < TimeSpan.Zero) delay = TimeSpan.FromSeconds(5);
                        if (delay > TimeSpan.FromSeconds(15)) delay = TimeSpan.FromSeconds(15);
                        _logger.LogWarning("Сервер авторизации ответил 429, повтор через {Delay} с", delay.TotalSeconds);
                        await Task.Delay(delay);
                        continue;
                    }

                    string body = await response.Content.ReadAsStringAsync(cts.Token);
                    return ((int)response.StatusCode, response.IsSuccessStatusCode, body);
                }
            }
        }

        /// <summary>
        /// Has no ErrorDescription, because a 429 from the auth server carries nothing more for the
        /// user.
        /// </summary>
        private static AuthResult TooManyRequestsResult() => new AuthResult
        {
            Success = false,
            Error = TooManyRequestsMessage
        };

        /// <summary>
        /// Маскирует секреты в тексте ответа перед попаданием в исключение.
        /// </summary>
        internal static string MaskSecrets(string text)
        {
            // Null or empty input gives an empty string, so the callers can put the result
            // straight into messages.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // Masks JSON string values by key, case-sensitively: {"access_token":"abc","x":1}
            // becomes {"access_token":"***","x":1}.
            text = Regex.Replace(text, "(\"(?:access_token|refresh_token|client_secret|auth)\"\\s*:\\s*\")[^\"]*", "$1***");
            // Masks query-style values without regard to case, including code and the auth[auth]
            // forms: "refresh_token=xyz&a=1" becomes "refresh_token=***&a=1".
            text = Regex.Replace(text, "((?:access_token|refresh_token|client_secret|auth|code)(?:%5Bauth%5D|\\[auth\\])?=)[^&\\s\"']+", "$1***", RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Exchanges the callback code for tokens; it never throws and reports every failure
        /// through AuthResult. An error passed in wins over the code.
        /// </summary>
        public async Task<AuthResult> HandleCallbackAsync(string code, string state, string error = null)
        {
            try
            {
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

                // app_version is sent to the OAuth server along with the grant.
                var tokenParams = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["app_version"] = AppModel.AppVersion
                };

                string queryString = string.Join("&", tokenParams.Select(kvp =>
                    HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value)));

                // The parameters travel in the query string of a GET, so the code appears in the
                // URL; any exception text that echoes it is masked further down.
                string url = AppModel.State.Urls.OAuthUrl + "?" + queryString;

                int statusCode;
                bool isSuccessStatusCode;
                string content;
                try
                {
                    (statusCode, isSuccessStatusCode, content) = await GetTokenResponseAsync(url);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    // Covers connection failures and both timeouts (15 s per attempt and the
                    // HttpClient Timeout), which surface as TaskCanceledException.
                    _logger.LogWarning(ex, "HandleCallbackAsync: сервер авторизации недоступен");
                    return AuthServerUnavailableResult(ex);
                }

                // Reached only after GetTokenResponseAsync has used its two retries.
                if (statusCode == (int)System.Net.HttpStatusCode.TooManyRequests)
                {
                    _logger.LogWarning("HandleCallbackAsync: сервер авторизации ответил 429");
                    return TooManyRequestsResult();
                }

                AuthResult result = null;
                try
                {
                    // A non-JSON body leaves result null and is handled as a failure below.
                    result = JsonSerializer.Deserialize<AuthResult>(content);
                }
                catch (JsonException)
                {
                    // не JSON: деталь маскируется ниже
                }

                // Success needs a success status and both tokens; an access token without a
                // refresh token is still a failure.
                if (!isSuccessStatusCode || result == null || string.IsNullOrEmpty(result.AccessToken) || string.IsNullOrEmpty(result.RefreshToken))
                {
                    // upstream_unavailable from the OAuth server is shown as the Bitrix24 outage
                    // message instead of the server's own text.
                    if (result != null && result.Error == "upstream_unavailable")
                    {
                        result.Success = false;
                        result.Error = BitrixUnavailableMessage;
                        _logger.LogWarning("HandleCallbackAsync: OAuth-сервер Bitrix24 недоступен");
                        return result;
                    }

                    // When the server gave no description, the masked raw body is used so the
                    // user-facing result never carries a token or code.
                    if (result == null) result = new AuthResult { Success = false };
                    result.ErrorDescription = string.IsNullOrEmpty(result.ErrorDescription)
                        ? MaskSecrets(content)
                        : result.ErrorDescription;
                    if (string.IsNullOrEmpty(result.Error))
                        result.Error = "Не удалось завершить авторизацию. Попробуйте ещё раз.";
                    _logger.LogWarning("HandleCallbackAsync: не удалось обменять код на токен. {Desc}", result.ErrorDescription);
                    return result;
                }

                // Success is set here rather than taken from the response JSON.
                result.Success = true;
                _logger.LogInformation("HandleCallbackAsync: авторизация успешна");
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a missing OAuthUrl in state, also becomes a failure
                // result instead of escaping.
                _logger.LogError(ex, "HandleCallbackAsync исключение");
                return new AuthResult { Success = false, Error = "Ошибка получения токена", ErrorDescription = ex.Message };
            }
        }

        /// <summary>
        /// Follows the same flow as HandleCallbackAsync but uses the refresh_token grant;
        /// EnsureFreshTokenAsync turns its failure result into an exception.
        /// </summary>
        public async Task<AuthResult> RefreshTokenAsync(string refreshToken)
        {
            try
            {
                // An empty token is rejected without contacting the server.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    _logger.LogWarning("RefreshTokenAsync: токен обновления не передан");
                    return new AuthResult { Success = false, Error = "Токен обновления не получен" };
                }

                var tokenParams = new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["app_version"] = AppModel.AppVersion
                };

                string queryString = string.Join("&", tokenParams.Select(kvp =>
                    HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value)));

                string url = AppModel.State.Urls.OAuthUrl + "?" + queryString;

                int statusCode;
                bool isSuccessStatusCode;
                string content;
                try
                {
                    (statusCode, isSuccessStatusCode, content) = await GetTokenResponseAsync(url);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    _logger.LogWarning(ex, "RefreshTokenAsync: сервер авторизации недоступен");
                    return AuthServerUnavailableResult(ex);
                }

                if (statusCode == (int)System.Net.HttpStatusCode.TooManyRequests)
                {
                    _logger.LogWarning("RefreshTokenAsync: сервер авторизации ответил 429");
                    return TooManyRequestsResult();
                }

                AuthResult result = null;
                try
                {
                    result = JsonSerializer.Deserialize<AuthResult>(content);
                }
                catch (JsonException)
                {
                    // не JSON: деталь маскируется ниже
                }

                if (!isSuccessStatusCode || result == null || string.IsNullOrEmpty(result.AccessToken) || string.IsNullOrEmpty(result.RefreshToken))
                {
                    if (result != null && result.Error == "upstream_unavailable")
                    {
                        result.Success = false;
                        result.Error = BitrixUnavailableMessage;
                        _logger.LogWarning("RefreshTokenAsync: OAuth-сервер Bitrix24 недоступен");
                        return result;
                    }

                    if (result == null) result = new AuthResult { Success = false };
                    result.ErrorDescription = string.IsNullOrEmpty(result.ErrorDescription)
                        ? MaskSecrets(content)
                        : result.ErrorDescription;
                    if (string.IsNullOrEmpty(result.Error))
                        result.Error = "Ошибка получения токена";
                    _logger.LogWarning("RefreshTokenAsync: ошибка. {Desc}", result.ErrorDescription);
                    return result;
                }

                result.Success = true;
                _logger.LogDebug("RefreshTokenAsync успешен");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RefreshTokenAsync исключение");
                // Unlike HandleCallbackAsync, this puts the exception message into Error itself,
                // and EnsureFreshTokenAsync falls back to it when there is no description.
                return new AuthResult { Success = false, Error = ex.Message };
            }
        }
    }
}
