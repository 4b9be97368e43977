using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ZalsaDex.Stubs;

namespace ZalsaDex.Tests;

/// <summary>
/// The portal stand-in started on a loopback port and the program, started from Program, whose
/// token server and portal address point at it.
/// </summary>
public class PortalSession : IAsyncLifetime
{
    private readonly string[] _stubSettings;
    private WebApplication? _stub;

    public PortalSession(params string[] stubSettings) => _stubSettings = stubSettings;

    /// <summary>Settings of the program beside those that point it at the stand-in.</summary>
    public Dictionary<string, string?> AppSettings { get; init; } = [];

    public string PortalUrl { get; private set; } = "";
    public AppFactory App { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public virtual async Task InitializeAsync()
    {
        _stub = StubServer.Create(["--urls", "http://127.0.0.1:0", .. _stubSettings]);
        await _stub.StartAsync();
        PortalUrl = _stub.Urls.First() + "/";
        App = new AppFactory(new(AppSettings)
        {
            ["App:OAuthUrl"] = PortalUrl + "oauth/token/",
            ["App:ClientId"] = "local.test",
            ["Update:ManifestUrl"] = PortalUrl + "update/manifest.json"
        });
        Client = App.Client();
    }

    public async Task DisposeAsync()
    {
        App.Dispose();
        await _stub!.DisposeAsync();
    }

    /// <summary>set-portal-url, login, the portal's authorize page, then the callback on the page.</summary>
    public async Task<HttpResponseMessage> SignInAsync(Func<string, string>? alterCallback = null)
    {
        await Client.PostAsJsonAsync("api/main/set-portal-url", PortalUrl + "crm/deal/");
        var authorize = (await Client.GetAsync("api/main/login")).Headers.Location!;
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await browser.GetAsync(authorize)).Headers.Location!;
        return await Client.GetAsync((alterCallback ?? (c => c))(callback.PathAndQuery));
    }

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await Client.PostAsJsonAsync(path, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();
}
