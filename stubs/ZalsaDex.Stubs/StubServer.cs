// Stand-in for the outside servers ZalsaDex talks to, on loopback: the Bitrix24 portal (OAuth
// authorize page, REST API, file downloads), the app's own token server, the update server
// (UpdateStub.cs) and an SMTP server (SmtpStub.cs).
// Start: dotnet run --project stubs/ZalsaDex.Stubs -- --urls http://127.0.0.1:5090 [--Data <data.json>]
// Settings: Data (the portal's records, default sample-data.json), AppUrl (where authorize sends the code; default
// http://127.0.0.1:5080/), TokenLifetime (seconds, default 3600), RateLimit (requests a second
// before the portal answers QUERY_LIMIT_EXCEEDED / 429; 0 = none); the update server's in UpdateStub.cs.
using System.Text.Json.Nodes;
using System.Web;

namespace ZalsaDex.Stubs;

public static class StubServer
{
    public static async Task Main(string[] args) => await Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var dataFile = config["Data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile)) as JsonObject ?? [];
        var tokens = new TokenStore(TimeSpan.FromSeconds(config.GetValue("TokenLifetime", 3600)));
        var portal = new PortalStub(data, tokens);
        var limiter = new RateLimiter(config.GetValue("RateLimit", 0));
        var appUrl = config["AppUrl"] ?? "http://127.0.0.1:5080/";

        var app = builder.Build();
        string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        // Portal sign-in page: the user is taken as agreeing; a one-time code goes back to the app.
        app.MapGet("/oauth/authorize/", (HttpRequest request) =>
        {
            var query = HttpUtility.ParseQueryString("");
            query["code"] = tokens.IssueCode();
            query["state"] = request.Query["state"];
            query["domain"] = request.Host.Value;
            query["scope"] = request.Query["scope"];
            return Results.Redirect(appUrl + "?" + query);
        });

        // The app's token server.
        app.MapGet("/oauth/token/", (HttpRequest request) =>
        {
            var (answer, error, description) = tokens.Exchange(request.Query["grant_type"], request.Query["code"], request.Query["refresh_token"]);
            return answer is not null
                ? Results.Json(answer)
                : Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);
        });

        app.Map("/rest/{method}", async (string method, HttpRequest request) =>
        {
            if (!limiter.TryAcquire())
                return Results.Json(new JsonObject { ["error"] = "QUERY_LIMIT_EXCEEDED", ["error_description"] = "Too many requests" }, statusCode: 503);
            var parameters = ListQuery.ParseQuery(request.QueryString.Value?.TrimStart('?') ?? "");
            if (HttpMethods.IsPost(request.Method) && request.ContentLength != 0
                && await JsonNode.ParseAsync(request.Body) is JsonObject body)
            {
                foreach (var (key, value) in body)
                    parameters[key] = value?.DeepClone();
            }
            return portal.Handle(method.EndsWith(".json") ? method[..^5] : method, parameters, BaseUrl(request));
        });

        // A file's bytes; the portal answers with an HTML page where the link is dead or its auth is.
        app.MapGet("/download/{id:int}", (int id, HttpRequest request) =>
        {
            if (!limiter.TryAcquire())
                return Results.StatusCode(429);
            var auth = request.Query["auth"].ToString();
            var file = portal.FileRecord(id);
            if ((auth.Length > 0 && !tokens.IsValid(auth)) || file is null)
                return Results.Content("<html><body><h1>Файл не найден или доступ запрещён</h1></body></html>", "text/html; charset=utf-8");
            return Results.File(portal.Content(file), ListQuery.Text(file["TYPE"]) ?? "application/octet-stream", ListQuery.Text(file["NAME"]));
        });

        UpdateStub.Map(app, config);
        SmtpStub.Start(app, config);
        return app;
    }
}

/// <summary>The portal's request limit: at most N requests within any one second.</summary>
public sealed class RateLimiter(int perSecond)
{
    private readonly Queue<DateTime> _recent = new();

    public bool TryAcquire()
    {
        if (perSecond <= 0)
            return true;
        lock (_recent)
        {
            var now = DateTime.UtcNow;
            while (_recent.Count > 0 && now - _recent.Peek() >= TimeSpan.FromSeconds(1))
                _recent.Dequeue();
            if (_recent.Count >= perSecond)
                return false;
            _recent.Enqueue(now);
            return true;
        }
    }
}
