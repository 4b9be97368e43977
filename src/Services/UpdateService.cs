/*
 * Checks for, skips and installs application updates. GetAvailableUpdateAsync reads a JSON
 * manifest from the Update:ManifestUrl setting and offers it only if its version parses, is higher
 * than AppModel.AppVersion and was not skipped. SkipVersion records a skipped version in
 * AppModel.State. DownloadAndStartInstallerAsync requires CanInstall, downloads the setup file to
 * the temp folder, checks its size and SHA-256 against the manifest and deletes it on mismatch,
 * and only then runs it through StartInstaller. Expected network, parsing and file errors are
 * logged and returned as null or a failure message instead of being thrown.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using ZalsaDex.Models;

namespace ZalsaDex.Services;

/// <summary>
/// Проверка обновлений по манифесту (настройка Update:ManifestUrl), пропуск версии и установка.
/// </summary>
public class UpdateService(IConfiguration configuration, ILogger<UpdateService> logger)
{
    /// <summary>
    /// One client per service instance; the ten-minute timeout covers both the manifest request and
    /// the installer download.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Запуск скачанного установщика так, как ОС запускает программу; подменяется тестами.</summary>
    internal Action<string> StartInstaller { get; set; } =
        path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Обновление новее текущей версии; пропущенная версия не предлагается, если не force.</summary>
    public async Task<UpdateInfo?> GetAvailableUpdateAsync(bool force)
    {
        // A missing or blank setting turns update checks off.
        var manifestUrl = configuration["Update:ManifestUrl"];
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return null;
        try
        {
            // A null manifest, or a version that does not parse or is not newer, yields no update.
            var info = await _httpClient.GetFromJsonAsync<UpdateInfo>(manifestUrl);
            if (info is null || !IsNewer(info.Version, AppModel.AppVersion))
                return null;
            // The skipped version is compared as an exact string, and force bypasses the check.
            if (!force && info.Version == AppModel.State.SkippedVersion)
                return null;
            return info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            logger.LogWarning(ex, "Не удалось проверить обновления");
            return null;
        }
    }

    /// <summary>
    /// Both strings must parse as System.Version, and parts compare numerically, so "1.2.10" is
    /// newer than "1.2.9". Missing parts count as lower, so "1.2.0" is newer than "1.2".
    /// </summary>
    internal static bool IsNewer(string? version, string current) =>
        Version.TryParse(version, out var offered) && Version.TryParse(current, out var installed) && offered > installed;

    /// <summary>
    /// Requires an absolute setup URL, a positive size and a hash of 64 characters, the hex length
    /// of SHA-256; the characters themselves are not checked here.
    /// </summary>
    public static bool CanInstall(UpdateInfo info) =>
        Uri.TryCreate(info.SetupUrl, UriKind.Absolute, out _) && info.SetupSize > 0 && info.SetupSha256?.Length == 64;

    public static void SkipVersion(string version)
    {
        AppModel.State.SkippedVersion = version.Trim();
        AppModel.SaveState();
    }

    /// <summary>Скачивает установщик, сверяет размер и SHA-256 и запускает его.</summary>
    public async Task<(bool Started, string Message)> DownloadAndStartInstallerAsync(UpdateInfo info)
    {
        if (!CanInstall(info))
            return (false, "Обновление нельзя установить автоматически: в описании нет ссылки, размера или SHA-256 установщика.");

        // The name is the last path segment of the URL, and an empty segment becomes setup.exe.
        // The GUID prefix keeps downloads from colliding in the temp folder.
        var fileName = Path.GetFileName(new Uri(info.SetupUrl).LocalPath);
        var setupPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{(fileName.Length > 0 ? fileName : "setup.exe")}");
        try
        {
            // Both streams are closed before the file is measured and hashed, so the size and hash
            // cover everything written.
            await using (var source = await _httpClient.GetStreamAsync(info.SetupUrl))
            await using (var target = File.Create(setupPath))
                await source.CopyToAsync(target);

            var size = new FileInfo(setupPath).Length;
            string hash;
            await using (var stream = File.OpenRead(setupPath))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            // Convert.ToHexString returns upper-case hex, so the comparison ignores case to accept
            // a lower-case hash in the manifest.
            if (size != info.SetupSize || !hash.Equals(info.SetupSha256, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Установщик {Version}: размер {Size} или SHA-256 {Hash} не совпадает с описанием", info.Version, size, hash);
                // A file that does not match is deleted and never started.
                File.Delete(setupPath);
                return (false, "Скачанный установщик повреждён: размер или контрольная сумма не совпадают. Попробуйте позже.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            logger.LogWarning(ex, "Не удалось скачать установщик {Url}", info.SetupUrl);
            // A partial download is removed; the file may not exist if the request failed before
            // it was created.
            if (File.Exists(setupPath))
                File.Delete(setupPath);
            return (false, "Не удалось скачать обновление: " + ex.Message);
        }

        try
        {
            // The launch sits outside the download try, so a launch failure keeps the verified
            // file and reports its path.
            StartInstaller(setupPath);
            logger.LogInformation("Запущен установщик версии {Version}", info.Version);
            return (true, $"Запущена установка версии {info.Version}. Приложение будет закрыто.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось запустить установщик {Path}", setupPath);
            return (false, $"Установщик скачан в {setupPath}, но эта система не смогла его запустить: {ex.Message}");
        }
    }
}
