/*
 * Exposes the self-update flow to the browser: status reports whether a newer release exists and
 * can be installed, skip stores a version to pass over, and install downloads and launches the
 * installer, then stops the host. Install refuses with 409 while FileExportService reports an
 * export running, since the shutdown would end the export.
 */
using System;
using System.Threading.Tasks;
using ZalsaDex.Models;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace ZalsaDex.Controllers;

[ApiController]
[Route("api/update")]
public class UpdateController(UpdateService updates, FileExportService exportService, IHostApplicationLifetime lifetime) : ControllerBase
{
    private readonly UpdateService _updates = updates;
    private readonly FileExportService _exportService = exportService;
    private readonly IHostApplicationLifetime _lifetime = lifetime;

    /// <summary>Time for the HTTP response to leave before the host shuts down.</summary>
    internal static readonly TimeSpan StopDelay = TimeSpan.FromSeconds(1);

    [HttpGet("status")]
    public async Task<IActionResult> GetStatusAsync([FromQuery] bool force = false)
    {
        // force is passed straight through to UpdateService. With no update, every field except
        // currentVersion and available is null or false, and notes becomes an empty list.
        var update = await _updates.GetAvailableUpdateAsync(force);
        return Ok(new
        {
            currentVersion = AppModel.AppVersion,
            available = update is not null,
            version = update?.Version,
            published = update?.Published,
            notes = update?.Notes ?? [],
            canInstall = update is not null && UpdateService.CanInstall(update),
        });
    }

    [HttpPost("skip")]
    public IActionResult Skip([FromBody] SkipRequest request)
    {
        // The null-conditional check also covers a missing or null JSON body, and it rejects a
        // blank version.
        if (string.IsNullOrWhiteSpace(request?.Version))
        {
            return BadRequest(new { message = "Не указана версия" });
        }
        UpdateService.SkipVersion(request.Version);
        return Ok(new { message = "OK" });
    }

    [HttpPost("install")]
    public async Task<IActionResult> InstallAsync()
    {
        if (_exportService.IsRunning)
        {
            return Conflict(new { message = "Идёт экспорт. Дождитесь его окончания и обновите приложение." });
        }

        // The update is looked up again without force, so a release found only by a forced status
        // check may not be found here.
        var update = await _updates.GetAvailableUpdateAsync(false);
        if (update is null)
        {
            return BadRequest(new { message = "Новой версии нет." });
        }

        var (started, message) = await _updates.DownloadAndStartInstallerAsync(update);
        if (!started)
        {
            return BadRequest(new { message = message });
        }

        // Give the response a moment to reach the browser, then shut down.
        _ = Task.Delay(StopDelay).ContinueWith(_ => _lifetime.StopApplication());
        return Ok(new { message = message });
    }

    public sealed record SkipRequest(string Version);
}
