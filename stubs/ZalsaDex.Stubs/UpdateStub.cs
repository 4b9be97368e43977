// Stand-in for the maker's update server: given a setup file and a version at start
// (Update:Setup, Update:Version, Update:Notes), it builds the update manifest (UpdateInfo as JSON,
// with the file's size and SHA-256) and serves the manifest and the setup's bytes.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZalsaDex.Stubs;

public static class UpdateStub
{
    public static void Map(WebApplication app, IConfiguration config)
    {
        var setup = config["Update:Setup"];
        if (string.IsNullOrEmpty(setup))
            return;
        var setupPath = Path.GetFullPath(setup);
        var fileName = Path.GetFileName(setupPath);
        var bytes = File.ReadAllBytes(setupPath);
        var manifest = new JsonObject
        {
            ["Version"] = config["Update:Version"] ?? "1.0.0",
            ["Published"] = File.GetLastWriteTimeUtc(setupPath).ToString("yyyy-MM-dd"),
            ["Notes"] = new JsonArray((config.GetSection("Update:Notes").Get<string[]>() ?? []).Select(n => (JsonNode?)n).ToArray()),
            ["SetupSha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            ["SetupSize"] = bytes.Length
        };

        app.MapGet("/update/manifest.json", (HttpRequest request) =>
        {
            var answer = (JsonObject)manifest.DeepClone();
            answer["SetupUrl"] = $"{request.Scheme}://{request.Host}/update/{Uri.EscapeDataString(fileName)}";
            return Results.Json(answer);
        });
        // The bytes as the file holds them now, which may no longer be those the manifest describes.
        app.MapGet("/update/{name}", (string name) =>
            name == fileName ? Results.File(File.ReadAllBytes(setupPath), "application/octet-stream", fileName) : Results.NotFound());
    }
}
