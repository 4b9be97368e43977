/*
 * Downloads a selection of files one at a time into a save folder on a background task and reports
 * progress for polling. TryStart resets the counters, publishes the selection as
 * AppModel.State.Files, and launches RunExportAsync. RunExportAsync calls DownloadOneAsync for
 * each index, which tries the snapshot link first and falls back to GetFreshLinkAsync. Every field
 * that GetStatus reads is written under _lock, so a status poll never sees half-updated counters.
 * When the loop ends, the finally block writes the final message and saves the application state.
 */
using System.Text.Json;
using ZalsaDex.Controllers;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;

namespace ZalsaDex.Services;

/// <summary>
/// Синглтон, который качает файлы по ссылкам из снэпшота и складывает в папку сохранения по одному,
/// публикуя прогресс в <c>AppModel.State.Files.Done</c> и сохраняя состояние по завершении.
/// </summary>
public class FileExportService
{
    private readonly PortalClient _portalClient;
    private readonly ILogger<FileExportService> _logger;

    /// <summary>
    /// Guards _job and every status field, since the export loop and status requests run on
    /// different threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds the last started export, and stays after it completes, so TryStart can tell whether a
    /// run is still in progress.
    /// </summary>
    private Task? _job;
    private bool _running;
    private bool _finished;
    private int _total;
    private int _saved;
    /// <summary>
    /// Replaced with a new list on every start, so ids failed in an earlier run never show up in
    /// the next run's status.
    /// </summary>
    private List<string> _failedFileIds = new();
    private string _message = string.Empty;

    public FileExportService(PortalClient portalClient, ILogger<FileExportService> logger)
    {
        _portalClient = portalClient;
        _logger = logger;
    }

    /// <summary>Текущая фоновая задача — нужна тестам, чтобы дождаться завершения скачивания.</summary>
    internal Task? CurrentJob
    {
        get { lock (_lock) return _job; }
    }

    /// <summary>
    /// Returns false with a message while a previous job is unfinished; otherwise resets all
    /// progress and starts the download loop without waiting for it.
    /// </summary>
    public bool TryStart(FileSelectionModel selection, string savePath, out string error)
    {
        lock (_lock)
        {
            if (_job is { IsCompleted: false })
            {
                error = "Экспорт уже выполняется. Дождитесь его завершения.";
                return false;
            }

            // One progress cell per file id, all starting at 0; the loop later moves each cell
            // through 1, 2 and 3, or sets it to -1 on failure.
            selection.Done = new int[selection.FileIds.Length];
            AppModel.State.Files = selection;
            _running = true;
            _finished = false;
            _total = selection.FileIds.Length;
            _saved = 0;
            _failedFileIds = new List<string>();
            _message = "Экспорт выполняется";
            // Assigned inside the lock, so a second TryStart waiting on the lock already sees this
            // unfinished job and is refused.
            _job = Task.Run(() => RunExportAsync(selection, savePath));
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Returns an anonymous snapshot; failedIds is copied with ToArray, so the caller never
    /// enumerates the list the loop keeps adding to.
    /// </summary>
    public object GetStatus()
    {
        lock (_lock)
        {
            return new
            {
                isRunning = _running,
                isFinished = _finished,
                total = _total,
                saved = _saved,
                failed = _failedFileIds.Count,
                failedIds = _failedFileIds.ToArray(),
                message = _message,
            };
        }
    }

    private async Task RunExportAsync(FileSelectionModel selection, string savePath)
    {
        try
        {
            for (var i = 0; i < selection.FileIds.Length; i++)
            {
                var ok = false;
                // An exception from one file is logged and counted as a failure, so one bad file
                // does not stop the remaining downloads.
                try
                {
                    ok = await DownloadOneAsync(selection, i, savePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка при загрузке файла {Url}",
                        PortalClient.MaskSecrets(i < selection.Urls.Length ? selection.Urls[i] : ""));
                }

                // Each file ends up as either saved or failed, so saved plus failed reaches total
                // once the loop completes normally.
                lock (_lock)
                {
                    if (ok)
                    {
                        selection.Done[i] = 3;
                        _saved++;
                    }
                    else
                    {
                        selection.Done[i] = -1;
                        _failedFileIds.Add(selection.FileIds[i]);
                    }
                }

                // Waits 300 ms after every file, including failed ones, before starting the next
                // request.
                await Task.Delay(300);
            }
        }
        finally
        {
            // Runs even if the loop throws, so isRunning is always cleared and a new export can be
            // started. For example, 5 files with 2 failures give "Сохранено файлов: 3 из 5".
            lock (_lock)
            {
                _running = false;
                _finished = true;
                _message = _failedFileIds.Count == 0
                    ? "Файлы успешно загружены и сохранены"
                    : $"Сохранено файлов: {_saved} из {_total}. Не удалось загрузить: {_failedFileIds.Count}";
            }

            // A failure to save state is only logged, so it cannot turn a finished export into an
            // unhandled task error.
            try { AppModel.SaveState(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Не удалось сохранить состояние после экспорта"); }
        }
    }

    /// <summary>
    /// Скачивает один файл по известной ссылке снэпшота. Если ссылка не годится (портал вернул html или
    /// не-успех) и известен id файла диска — берёт свежую ссылку через disk.file.get, а если файл там
    /// не найден — через disk.attachedObject.get (или по его objectId).
    /// </summary>
    private async Task<bool> DownloadOneAsync(FileSelectionModel selection, int index, string savePath)
    {
        // The Urls, DiskFileIds and FileNames arrays may be shorter than FileIds, so a missing
        // entry becomes an empty url, disk id 0 or no name.
        var url = index < selection.Urls.Length ? selection.Urls[index] : string.Empty;
        var diskFileId = selection.DiskFileIds != null && index < selection.DiskFileIds.Length
            ? selection.DiskFileIds[index]
            : 0;
        var knownName = selection.FileNames != null && index < selection.FileNames.Length
            ? selection.FileNames[index]
            : null;

        // With no link and no disk id there is nothing to try, and the file counts as failed
        // without any request.
        if (string.IsNullOrEmpty(url) && diskFileId <= 0) return false;

        selection.Done[index] = 1;

        HttpResponseMessage? response = null;
        if (!string.IsNullOrEmpty(url))
        {
            response = await _portalClient.HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // An unusable response is disposed right away, and response is set to null, which is
            // what triggers the disk fallback below.
            if (!IsUsableFileResponse(response))
            {
                _logger.LogWarning("Загрузка файла {Url} вернула {StatusCode} ({ContentType}), пробуем получить свежую ссылку",
                    PortalClient.MaskSecrets(url), response.StatusCode, response.Content.Headers.ContentType?.MediaType);
                response.Dispose();
                response = null;
            }
        }

        if (response == null && diskFileId > 0)
        {
            var (freshUrl, fileName) = await GetFreshLinkAsync(diskFileId);
            if (!string.IsNullOrEmpty(freshUrl))
            {
                // A name that came with the selection takes priority over the one the disk API
                // reports; url is switched so the name fallback uses the link actually downloaded.
                if (string.IsNullOrEmpty(knownName)) knownName = fileName;
                url = freshUrl;
                response = await _portalClient.HttpClient.GetAsync(freshUrl, HttpCompletionOption.ResponseHeadersRead);
                if (!IsUsableFileResponse(response))
                {
                    _logger.LogWarning("Загрузка файла по свежей ссылке {Url} вернула {StatusCode}",
                        PortalClient.MaskSecrets(freshUrl), response.StatusCode);
                    response.Dispose();
                    response = null;
                }
            }
        }

        if (response == null) return false;

        using (response)
        {
            // Headers are read at this point, but the body is still streamed below with
            // CopyToAsync rather than buffered whole.
            selection.Done[index] = 2;
            var baseFileName = ResolveFileName(knownName, response, url);
            // The name is resolved from the known name, the response or the url before being
            // joined to savePath.
            var targetPath = ExporterController.GetUniqueFilePath(Path.Combine(savePath, baseFileName));

            await using var stream = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(targetPath);
            await stream.CopyToAsync(target);
        }

        return true;
    }

    /// <summary>
    /// For example, 404 gives false; 200 with text/html and no Content-Disposition gives false; the
    /// same response with Content-Disposition gives true.
    /// </summary>
    internal static bool IsUsableFileResponse(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode) return false;
        // text/html без Content-Disposition — это страница ошибки, а не файл.
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        var isAttachment = response.Content.Headers.ContentDisposition != null;
        if (string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase) && !isAttachment) return false;
        return true;
    }

    /// <summary>
    /// For example, "  dir/report.pdf " is trimmed to its last path part "report.pdf" and
    /// sanitized; if sanitizing leaves nothing, the name is taken from the response and url
    /// instead.
    /// </summary>
    internal static string ResolveFileName(string? knownName, HttpResponseMessage response, string fileUrl)
    {
        if (!string.IsNullOrWhiteSpace(knownName))
        {
            var sanitized = ExporterController.SanitizeFileName(Path.GetFileName(knownName!.Trim()));
            if (!string.IsNullOrEmpty(sanitized)) return sanitized;
        }
        return ExporterController.GetFileNameFromResponse(response, fileUrl);
    }

    /// <summary>
    /// Возвращает свежую ссылку на скачивание файла диска и его имя. Если disk.file.get такой id не находит,
    /// ищет его среди прикреплённых объектов (disk.attachedObject.get).
    /// </summary>
    private async Task<(string? url, string? fileName)> GetFreshLinkAsync(int fileId)
    {
        try
        {
            // If the reply has no download link, the url part is null and DownloadOneAsync treats
            // the file as failed without another request.
            var fileInfo = await _portalClient.CallMethodAsync<JsonElement>(false, "disk.file.get",
                null, new DiskFileGetRequest { Id = fileId });
            return (ToAbsoluteUrl(ExporterController.GetDownloadUrlFromJsonElement(fileInfo)),
                ExporterController.GetFileNameFromJsonElement(fileInfo));
        }
        catch (Exception ex) when (ExporterController.IsNotFoundError(ex))
        {
            // disk.file.get не нашёл id — пробуем disk.attachedObject. Если у прикреплённого объекта нет
            // ссылки на скачивание, берём его objectId и запрашиваем настоящий файл через disk.file.get.
            try
            {
                var attached = await _portalClient.CallMethodAsync<JsonElement>(false, "disk.attachedObject.get",
                    null, new DiskAttachedObjectGetRequest { Id = fileId });
                var downloadUrl = ExporterController.GetDownloadUrlFromJsonElement(attached);
                if (!string.IsNullOrEmpty(downloadUrl))
                    return (ToAbsoluteUrl(downloadUrl), ExporterController.GetFileNameFromJsonElement(attached));

                var objectId = ExporterController.GetObjectIdFromJsonElement(attached);
                // The second disk.file.get uses the attached object's objectId instead of the
                // original id.
                if (objectId is > 0)
                {
                    var file = await _portalClient.CallMethodAsync<JsonElement>(false, "disk.file.get",
                        null, new DiskFileGetRequest { Id = objectId.Value });
                    return (ToAbsoluteUrl(ExporterController.GetDownloadUrlFromJsonElement(file)),
                        ExporterController.GetFileNameFromJsonElement(file));
                }
            }
            catch (Exception innerEx)
            {
                _logger.LogDebug(innerEx, "GetFreshLinkAsync {FileId}: не удалось получить ссылку через attachedObject", fileId);
            }

            // Reached when the attached object has neither a link nor a positive objectId, or when
            // one of those calls threw.
            return (null, null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GetFreshLinkAsync {FileId}: не удалось получить свежую ссылку", fileId);
            return (null, null);
        }
    }

    /// <summary>Приводит относительную ссылку портала к абсолютной на PortalUrl.</summary>
    private static string? ToAbsoluteUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        // Any value starting with "http" in any case, including "https", is left as it is; only
        // other values are prefixed.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // The trailing slash of PortalUrl is trimmed, so a path such as "/disk/x" is joined
            // with a single slash.
            return AppModel.State.Urls.PortalUrl.TrimEnd('/') + url;
        }
        return url;
    }
}
