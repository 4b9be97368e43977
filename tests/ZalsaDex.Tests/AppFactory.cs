/*
 * Starts the whole web program in memory for tests, with App:DataDir set to a fresh temp folder
 * unless one is passed, and any extra settings applied after it; tests in this assembly never run
 * in parallel.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaDex.Tests;

/// <summary>The program as it starts from Program, with its data folder in a temp dir.</summary>
public sealed class AppFactory(Dictionary<string, string?>? settings = null, string? dataDir = null) : WebApplicationFactory<Program>
{
    public string DataDir { get; } = dataDir ?? Directory.CreateTempSubdirectory("zalsadex-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("App:DataDir", DataDir);
        foreach (var (key, value) in settings ?? [])
            builder.UseSetting(key, value);
    }

    /// <summary>
    /// Redirects are not followed, so a test sees the redirect answer itself.
    /// </summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
}
