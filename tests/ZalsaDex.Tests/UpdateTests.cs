/*
 * Tests the update endpoints: status, skip and install, plus the static UpdateService.CanInstall
 * rules. StartAsync starts a session whose update settings give a version, one note and a setup
 * file. WriteSetup writes each setup file under a unique name in its own temporary directory. The
 * install tests change the setup bytes after start-up, or replace UpdateService.StartInstaller and
 * watch ApplicationStopping, to check what happens before and after the setup is verified.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalsaDex.Models;
using ZalsaDex.Services;

namespace ZalsaDex.Tests;

public class UpdateTests
{
    /// <summary>The update stand-in given a setup file and a version; the program's manifest setting points at it.</summary>
    private static async Task<PortalSession> StartAsync(string version, string setupPath)
    {
        // "--Update:Notes:0" uses configuration array syntax to set the first element of the notes
        // list.
        var session = new PortalSession("--Update:Setup", setupPath, "--Update:Version", version, "--Update:Notes:0", "Исправления");
        await session.InitializeAsync();
        return session;
    }

    private static string WriteSetup(string content)
    {
        // The GUID keeps setup names unique, and the check after a refused install searches the
        // temporary directory by this name.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"ZalsaDexSetup-{Guid.NewGuid():N}.exe");
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task Status_OffersOnlyANewerVersionThatWasNotSkipped()
    {
        // A version equal to AppModel.AppVersion is not offered. That session is disposed before
        // the "1.2.0" session starts, so two hosts never run at the same time.
        var same = await StartAsync(AppModel.AppVersion, WriteSetup("setup"));
        var sameStatus = await same.Client.GetFromJsonAsync<JsonElement>("api/update/status");
        await same.DisposeAsync();
        var newer = await StartAsync("1.2.0", WriteSetup("setup"));
        try
        {
            var status = await newer.Client.GetFromJsonAsync<JsonElement>("api/update/status");
            // Skipping writes SkippedVersion to the state file. The text match depends on the
            // exact spacing of the saved JSON.
            var skip = await newer.Client.PostAsJsonAsync("api/update/skip", new { version = "1.2.0" });
            var afterSkip = await newer.Client.GetFromJsonAsync<JsonElement>("api/update/status");
            // force=true reports the version even though it was skipped.
            var forced = await newer.Client.GetFromJsonAsync<JsonElement>("api/update/status?force=true");
            // A blank version cannot be skipped and answers 400.
            var emptySkip = await newer.Client.PostAsJsonAsync("api/update/skip", new { version = " " });

            Assert.False(sameStatus.GetProperty("available").GetBoolean());
            Assert.True(status.GetProperty("available").GetBoolean());
            Assert.True(status.GetProperty("canInstall").GetBoolean());
            Assert.Equal("Исправления", status.GetProperty("notes")[0].GetString());
            Assert.Equal(HttpStatusCode.OK, skip.StatusCode);
            Assert.Contains("\"SkippedVersion\": \"1.2.0\"", File.ReadAllText(AppModel.Paths.StateFile));
            Assert.False(afterSkip.GetProperty("available").GetBoolean());
            Assert.Equal("1.2.0", forced.GetProperty("version").GetString());
            Assert.Equal(HttpStatusCode.BadRequest, emptySkip.StatusCode);
        }
        finally
        {
            await newer.DisposeAsync();
        }
    }

    [Fact]
    public async Task Status_WithTheUpdateServerUnreachableIsNoUpdate()
    {
        // Nothing is expected to answer at this manifest address, and a failed manifest fetch must
        // report no update rather than an error.
        using var app = new AppFactory(new() { ["Update:ManifestUrl"] = "http://127.0.0.1:9/update/manifest.json" });

        var status = await app.Client().GetFromJsonAsync<JsonElement>("api/update/status");

        Assert.False(status.GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task Install_RefusesASetupWhoseBytesDifferFromTheManifest()
    {
        var setup = WriteSetup("setup 1.2.0");
        var session = await StartAsync("1.2.0", setup);
        try
        {
            // The setup is rewritten after the session has started, so its bytes no longer match
            // what the manifest describes.
            File.WriteAllText(setup, "setup 1.2.0 changed");

            var response = await session.Client.PostAsync("api/update/install", null);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("повреждён", await response.Content.ReadAsStringAsync());
            // No copy of the refused setup may remain in the temporary directory, searched as any
            // prefix, a dash, then the setup's file name.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*-" + Path.GetFileName(setup)));
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task Install_WithoutANewerVersionIsRefused()
    {
        // The test expects "0.9.0" not to be newer, so install is refused with 400 and a message.
        var session = await StartAsync("0.9.0", WriteSetup("old setup"));
        try
        {
            var response = await session.Client.PostAsync("api/update/install", null);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Новой версии нет", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task Install_StartsTheCheckedSetupAndStopsTheHost()
    {
        var session = await StartAsync("1.2.0", WriteSetup("setup 1.2.0"));
        try
        {
            var started = new List<string>();
            // StartInstaller is replaced to capture the file's contents instead of launching it.
            // The captured text proves that the checked setup is the file that was handed over.
            session.App.Services.GetRequiredService<UpdateService>().StartInstaller = path => started.Add(File.ReadAllText(path));
            var stopping = new TaskCompletionSource();
            // The stop handler is registered before the request so the stop cannot be missed.
            // WaitAsync limits the wait to ten seconds.
            session.App.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => stopping.TrySetResult());

            var response = await session.Client.PostAsync("api/update/install", null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(["setup 1.2.0"], started);
            await stopping.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public void CanInstall_NeedsAnAbsoluteSetupLinkItsSizeAndItsHash()
    {
        // The last three arguments are the setup link, its hash and its size. Only the first case
        // passes. The other cases fail because of a relative link, a hash that is not 64
        // characters long, and a size of zero.
        Assert.True(UpdateService.CanInstall(new UpdateInfo("1.2.0", "", [], "http://127.0.0.1/s.exe", new string('a', 64), 10)));
        Assert.False(UpdateService.CanInstall(new UpdateInfo("1.2.0", "", [], "setup.exe", new string('a', 64), 10)));
        Assert.False(UpdateService.CanInstall(new UpdateInfo("1.2.0", "", [], "http://127.0.0.1/s.exe", "abc", 10)));
        Assert.False(UpdateService.CanInstall(new UpdateInfo("1.2.0", "", [], "http://127.0.0.1/s.exe", new string('a', 64), 0)));
    }
}
