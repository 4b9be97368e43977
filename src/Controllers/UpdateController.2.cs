/*
 * Serves the app's self-update over HTTP. Status reports the running version and any available
 * release, skip records a version to ignore, and install downloads and launches the installer,
 * then stops the host. Install proceeds only when no export is running and an update is still
 * found.
 */
using ZalsaDex.Models;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace ZalsaDex.Controllers
{
    /// <summary>
    /// REST API для авто-обновления приложения:
    ///   GET  /api/update/status   — есть ли новая версия
    ///   POST /api/update/install  — скачать/запустить установщик и закрыть приложение
    ///   POST /api/update/skip     — пропустить версию
    /// </summary>
    [Route("api/update")]
    [ApiController]
    public class UpdateController : ControllerBase
    {
        /// <summary>
        /// One second gives the install response time to be written before StopApplication shuts
        /// the host down.
        /// </summary>
        internal static readonly System.TimeSpan StopDelay = System.TimeSpan.FromSeconds(1);

        private readonly UpdateService _updates;
        private readonly FileExportService _exportService;
        private readonly IHostApplicationLifetime _lifetime;

        public UpdateController(
            UpdateService updates,
            FileExportService exportService,
            IHostApplicationLifetime lifetime)
        {
            _updates = updates;
            _exportService = exportService;
            _lifetime = lifetime;
        }

        /// <summary>Проверяет, есть ли новая версия.</summary>
        [HttpGet("status")]
        public async Task<IActionResult> GetStatusAsync([FromQuery] bool force = false)
        {
            // The force flag is passed through unchanged and defaults to false when the query
            // omits it.
            var info = await _updates.GetAvailableUpdateAsync(force);
            // Notes fall back to an empty array so clients always get a list; installable
            // short-circuits to false when there is no update, so CanInstall is never called with
            // null.
            return Ok(new
            {
                currentVersion = AppModel.AppVersion,
                updateAvailable = info != null,
                version = info?.Version,
                published = info?.Published,
                notes = info?.Notes ?? System.Array.Empty<string>(),
                installable = info != null && UpdateService.CanInstall(info)
            });
        }

        public sealed record SkipRequest(string? Version);

        /// <summary>Пропускает версию.</summary>
        [HttpPost("skip")]
        public IActionResult Skip([FromBody] SkipRequest request)
        {
            // The null-conditional check rejects a null body as well as a missing, empty or
            // whitespace version, so {"version":" "} yields 400.
            if (string.IsNullOrWhiteSpace(request?.Version))
            {
                return BadRequest(new { message = "Не указана версия" });
            }

            UpdateService.SkipVersion(request.Version);
            return Ok(new { message = "OK" });
        }

        /// <summary>Скачивает и запускает установщик, затем закрывает приложение.</summary>
        [HttpPost("install")]
        public async Task<IActionResult> InstallAsync()
        {
            // Installing would stop the host mid-export, so a running export returns 409 before
            // anything is downloaded.
            if (_exportService.IsRunning)
            {
                return Conflict(new { message = "Идёт экспорт. Дождитесь его окончания и обновите приложение." });
            }

            var info = await _updates.GetAvailableUpdateAsync(false);
            if (info == null)
            {
                return BadRequest(new { message = "Новой версии нет." });
            }

            // On failure the service's error text is returned with a 400 and the app keeps
            // running.
            var (ok, error) = await _updates.DownloadAndStartInstallerAsync(info);
            if (!ok)
            {
                return BadRequest(new { message = error });
            }

            // даём ответу дойти до браузера, затем закрываем приложение
            _ = Task.Delay(StopDelay).ContinueWith(_ => _lifetime.StopApplication());

            return Ok(new { message = error });
        }
    }
}
