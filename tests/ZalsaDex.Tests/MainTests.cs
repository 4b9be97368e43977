/*
 * Tests the main endpoints through an in-process host: ping, setting the portal address, the login
 * redirect, logout, and whether the sign-in state survives a restart. xUnit builds a new instance
 * for every test, so each test gets its own AppFactory host, which Dispose tears down. The
 * assertions read server state through the static AppModel.State, so each request must finish
 * before its state is checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZalsaDex.Models;

namespace ZalsaDex.Tests;

public class MainTests : IDisposable
{
    private readonly AppFactory _app = new();
    private readonly HttpClient _client;

    public MainTests() => _client = _app.Client();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// The body is sent as raw JSON, so callers pass an already quoted JSON string literal rather
    /// than an object.
    /// </summary>
    private Task<HttpResponseMessage> SetPortalUrl(string json) =>
        _client.PostAsync("api/main/set-portal-url", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

    [Fact]
    public async Task Ping_AnswersOk()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("api/main/ping");
        Assert.Equal("OK", body.GetProperty("status").GetString());
    }

    /// <summary>
    /// Each case gives an address, the root the endpoint must return and store, and the host it
    /// must record as the domain. The second case also checks that surrounding spaces are accepted.
    /// </summary>
    [Theory]
    [InlineData("https://crm.example.org/corp/crm/deal/details/5/?x=1", "https://crm.example.org/corp/", "crm.example.org")]
    [InlineData(" https://demo.bitrix24.ru/anything/crm/ ", "https://demo.bitrix24.ru/", "demo.bitrix24.ru")]
    public async Task SetPortalUrl_KeepsThePortalRoot(string address, string expected, string domain)
    {
        // JsonSerializer.Serialize turns the plain string into a quoted JSON string, which is the
        // body shape the endpoint reads.
        var response = await SetPortalUrl(JsonSerializer.Serialize(address));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(expected, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("portalUrl").GetString());
        // Both the response and the global state are checked, because the stored URL is what later
        // login calls use.
        Assert.Equal(expected, AppModel.State.Urls.PortalUrl);
        Assert.Equal(domain, AppModel.State.Urls.PortalDomain);
    }

    [Theory]
    [InlineData("\"\"")]
    [InlineData("\"ftp://files.example.org/\"")]
    public async Task SetPortalUrl_RefusesEmptyAndNonHttpAddresses(string json)
    {
        var response = await SetPortalUrl(json);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The URL stays empty after a refusal because each test starts from a fresh host with no
        // portal set.
        Assert.Equal("", AppModel.State.Urls.PortalUrl);
    }

    [Fact]
    public async Task Login_RedirectsToThePortalAuthorizePage()
    {
        // Login is refused while no portal is set, so the portal address must be posted before a
        // redirect can be made.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("api/main/login")).StatusCode);
        await SetPortalUrl("\"https://crm.example.org/\"");

        var response = await _client.GetAsync("api/main/login");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!;
        // GetLeftPart(UriPartial.Path) drops the query string, so only the scheme, host and
        // authorize path are compared.
        Assert.Equal("https://crm.example.org/oauth/authorize/", location.GetLeftPart(UriPartial.Path));
        var query = System.Web.HttpUtility.ParseQueryString(location.Query);
        // The redirect's state must equal the value the app stored, which a later callback is
        // compared against. The test also expects it to be 32 characters long.
        Assert.Equal(AppModel.State.AuthState, query["state"]);
        Assert.Equal(32, query["state"]!.Length);
        Assert.Equal("crm,task,disk,user_brief,im", query["scope"]);
        Assert.NotNull(query["client_id"]);
    }

    [Fact]
    public async Task Logout_DropsTokensAndKeepsThePortal()
    {
        await SetPortalUrl("\"https://crm.example.org/\"");
        // The tokens are placed directly in state instead of going through a real sign-in.
        AppModel.State.AuthResult = new AuthResult { AccessToken = "a", RefreshToken = "r", Success = true };
        AppModel.State.IsAuthorized = true;

        var response = await _client.PostAsync("api/main/logout", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Logout clears the access token but leaves the AuthResult object in place, and it keeps
        // the portal URL.
        Assert.Null(AppModel.State.AuthResult.AccessToken);
        Assert.False(AppModel.State.IsAuthorized);
        Assert.Equal("https://crm.example.org/", AppModel.State.Urls.PortalUrl);
    }

    [Fact]
    public async Task Page_ShowsTheSignInStateSavedByAnEarlierRun()
    {
        Assert.Contains("Не авторизован", await _client.GetStringAsync("/"));
        await SetPortalUrl("\"https://crm.example.org/\"");
        AppModel.State.IsAuthorized = true;
        // SaveState writes the state into the data directory, which the second host below is
        // given.
        AppModel.SaveState();

        using var restarted = new AppFactory(dataDir: _app.DataDir);
        var page = await restarted.Client().GetStringAsync("/");

        Assert.Contains("https://crm.example.org/", page);
        // The angle brackets match the whole element text, so the check cannot be satisfied by a
        // longer label that contains the word.
        Assert.Contains(">Авторизован<", page);
    }
}
