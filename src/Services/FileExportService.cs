/*
 * Downloads a user-selected list of files into a folder on a background task and exposes progress
 * for polling. TryStart resets the shared counters under one lock and launches RunExportAsync.
 * That worker walks the selection in order, saves each entry through DownloadWithRetryAsync and
 * DownloadOneAsync, records each outcome, and at the end writes a CSV list of files and persists
 * application state. Each entry is tried first by its stored URL, then by a fresh link resolved
 * from its disk file id. Generated CSV files are read from a small in-memory registry instead of
 * the network. GetStatus reads the same locked fields that the worker updates.
 */
using System.Collections.Concurrent;
using System.IO;
using ZalsaDex.Controllers;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Services;

public class FileExportService
{
    private readonly PortalClient _portalClient;
    private readonly ILogger<FileExportService> _logger;
    /// <summary>
    /// Guards _job, _running, _finished, the counters, _failedFileIds and _message, which the
    /// background worker writes while GetStatus and TryStart read them.
    /// </summary>
    private readonly object _lock = new();
    private Task? _job;
    private FileSelectionModel? _selection;
    private bool _running;
    private bool _finished;
    private int _total;
    private int _saved;
    /// <summary>
    /// Ids of entries that ended without a saved file; replaced with a new empty list on every
    /// start.
    /// </summary>
    private List<string> _failedFileIds = [];
    private string _message = string.Empty;

    // Файлы выгрузки текстов генерируются CSV-строками и хранятся только в памяти:
    // ссылки lannonex-text:<guid> перестают быть действительными после перезапуска приложения
    private readonly ConcurrentDictionary<string, byte[]> _generatedFiles = new();
    /// <summary>
    /// Keeps the order in which ids were registered so that the oldest generated files are evicted
    /// first.
    /// </summary>
    private readonly ConcurrentQueue<string> _generatedOrder = new();
    internal const int GeneratedFilesKept = 20;

    /// <summary>
    /// Pause used between download retries; it can be replaced within the assembly so the waits can
    /// be shortened.
    /// </summary>
    internal Func<TimeSpan, Task> DelayAsync { get; set; } = Task.Delay;

    public FileExportService(PortalClient portalClient, ILogger<FileExportService> logger)
    {
        _portalClient = portalClient;
        _logger = logger;
    }

    /// <summary>
    /// Stores the content under a new 32-hex-digit id and returns the scheme plus that id, which
    /// DownloadOneAsync later recognises. Once more than GeneratedFilesKept ids are queued, the
    /// oldest are dropped: registering the 21st file removes the first, so a link to the first then
    /// resolves to nothing.
    /// </summary>
    public string RegisterGeneratedFile(byte[] content)
    {
        var id = Guid.NewGuid().ToString("N");
        _generatedFiles[id] = content;
        _generatedOrder.Enqueue(id);
        while (_generatedOrder.Count > GeneratedFilesKept && _generatedOrder.TryDequeue(out var evictedId))
            _generatedFiles.TryRemove(evictedId, out _);
        return TextExport.Scheme + id;
    }

    internal Task? CurrentJob
    {
        get
        {
            lock (_lock)
                return _job;
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_lock)
                return _running;
        }
    }

    /// <summary>
    /// Refuses only while the previous job is still incomplete; a finished job is simply replaced.
    /// The selection is changed in place: Done and SavedPaths are sized to FileIds, and it becomes
    /// the current application file selection.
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

            selection.Done = new int[selection.FileIds.Length];
            selection.SavedPaths = new string[selection.FileIds.Length];
            AppModel.State.Files = selection;
            _selection = selection;
            _running = true;
            _finished = false;
            _total = selection.FileIds.Length;
            _saved = 0;
            _failedFileIds = [];
            _message = "Экспорт выполняется";
            // The worker starts last, after every field is reset under the lock, so the first
            // status read already shows running with zero saved.
            _job = Task.Run(() => RunExportAsync(selection, savePath));
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Returns an anonymous snapshot whose arrays are copies, so the caller never sees later writes
    /// by the worker. states holds one code per file: 0 untouched, 1 started, 2 response received,
    /// 3 saved, -1 failed.
    /// </summary>
    public object GetStatus()
    {
        lock (_lock)
        {
            return new
            {
                running = _running,
                finished = _finished,
                total = _total,
                saved = _saved,
                failed = _failedFileIds.Count,
                failedFileIds = _failedFileIds.ToArray(),
                message = _message,
                fileIds = _selection?.FileIds ?? Array.Empty<string>(),
                states = _selection?.Done.ToArray() ?? Array.Empty<int>()
            };
        }
    }

    /// <summary>
    /// Processes entries strictly one after another. An exception from one entry is logged and
    /// counts as a failure of that entry only, so the loop goes on to the next.
    /// </summary>
    private async Task RunExportAsync(FileSelectionModel selection, string savePath)
    {
        try
        {
            for (var index = 0; index < selection.FileIds.Length; index++)
            {
                var ok = false;
                try
                {
                    var path = await DownloadWithRetryAsync(selection, index, savePath);
                    selection.SavedPaths[index] = path;
                    // A null path counts as a failure just like an exception. It comes back when
                    // there is nothing to download, the link is unusable or the generated file is
                    // gone.
                    ok = path != null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка при загрузке файла {Url}", PortalClient.MaskSecrets(index < selection.Urls.Length ? selection.Urls[index] : ""));
                }

                lock (_lock)
                {
                    if (ok)
                    {
                        selection.Done[index] = 3;
                        _saved++;
                    }
                    else
                    {
                        selection.Done[index] = -1;
                        _failedFileIds.Add(selection.FileIds[index]);
                    }
                }
                // A fixed 300 ms pause between files, independent of DelayAsync.
                await Task.Delay(300);
            }
        }
        finally
        {
            // This finally block runs even if the loop throws, so the file list is written, the
            // job is marked finished and state is saved in every case. Each step catches its own
            // errors so that a failure in one does not skip the next.
            try
            {
                await WriteFileListAsync(selection, savePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось записать список файлов");
            }

            lock (_lock)
            {
                _running = false;
                _finished = true;
                // For example, 10 files with 2 failures gives a message with 8 saved of 10 and 2
                // not downloaded.
                _message = _failedFileIds.Count == 0 ? "Файлы успешно загружены и сохранены" : $"Сохранено файлов: {_saved} из {_total}. Не удалось загрузить: {_failedFileIds.Count}";
            }

            try
            {
                AppModel.SaveState();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось сохранить состояние после экспорта");
            }
        }
    }

    /// <summary>
    /// Two delays allow at most three attempts: a 1 s wait after the first transient failure, 2 s
    /// after the second, and a third failure propagates.
    /// </summary>
    internal static readonly TimeSpan[] DownloadRetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

    /// <summary>
    /// Non-transient exceptions and the third transient one escape to RunExportAsync. A null result
    /// is returned as it is, without another attempt.
    /// </summary>
    private async Task<string?> DownloadWithRetryAsync(FileSelectionModel selection, int index, string savePath)
    {
        // Транспортные сбои (обрыв соединения, таймаут, пустой ответ прокси) чаще разовые:
        // один запрос вернул бы файл «не загружен». Две попытки с паузой лечат большинство
        var attempt = 0;
        while (true)
        {
            try
            {
                return await DownloadOneAsync(selection, index, savePath);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < DownloadRetryDelays.Length)
            {
                _logger.LogWarning(ex, "Сбой при загрузке файла {FileId}, повтор через {Delay} с",
                    selection.FileIds[index], DownloadRetryDelays[attempt].TotalSeconds);
                await DelayAsync(DownloadRetryDelays[attempt]);
            }
            // Reached only after a caught failure, because a successful attempt returns from
            // inside the try.
            attempt++;
        }
    }

    /// <summary>
    /// GetFileAsync turns 5xx and 429 replies into HttpRequestException, so those replies are
    /// retried too.
    /// </summary>
    internal static bool IsTransient(Exception ex) => ex is HttpRequestException or TaskCanceledException or IOException;

    /// <summary>
    /// Reads only the headers before returning so the body can be streamed to disk; the caller owns
    /// the response and must dispose it. Other non-success codes, such as 404, are returned rather
    /// than thrown and are rejected later by IsUsableFileResponse.
    /// </summary>
    private async Task<HttpResponseMessage> GetFileAsync(string url)
    {
        var response = await _portalClient.HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        var statusCode = (int)response.StatusCode;
        if (statusCode >= 500 || statusCode == 429)
        {
            response.Dispose();
            throw new HttpRequestException($"Портал ответил {statusCode}", null, response.StatusCode);
        }
        return response;
    }

    /// <summary>
    /// Returns the saved path or null. The order is: the generated in-memory file, then the stored
    /// URL, then a fresh link by disk file id, used only if the stored URL is empty or gave an
    /// unusable response.
    /// </summary>
    private async Task<string?> DownloadOneAsync(FileSelectionModel selection, int index, string savePath)
    {
        var url = index < selection.Urls.Length ? selection.Urls[index] : string.Empty;
        // Missing or too-short parallel arrays fall back to 0 and null, so a selection without
        // these arrays still works.
        var diskFileId = selection.DiskFileIds is not null && index < selection.DiskFileIds.Length ? selection.DiskFileIds[index] : 0;
        var knownName = selection.FileNames is not null && index < selection.FileNames.Length ? selection.FileNames[index] : null;
        if (string.IsNullOrEmpty(url) && diskFileId <= 0)
            return null;

        selection.Done[index] = 1;

        // Сформированный файл выгрузки текстов: готовые CSV-строки уже лежат в памяти приложения
        if (url.StartsWith(TextExport.Scheme, StringComparison.Ordinal))
            return await SaveGeneratedFileAsync(url, knownName, savePath);

        // Ссылка с токеном доступа может протухнуть — перед загрузкой обновляем токен у портала
        HttpResponseMessage? response = null;
        if (!string.IsNullOrEmpty(url))
        {
            if (PortalClient.HasAccessToken(url))
            {
                await _portalClient.EnsureFreshTokenAsync("загрузкой файла");
                // After the refresh, the token in the URL is replaced with the current one from
                // application state.
                url = PortalClient.WithAccessToken(url, AppModel.State.AuthResult.AccessToken);
            }
            response = await GetFileAsync(url);
            if (!IsUsableFileResponse(response))
            {
                // Ссылка протухла или портал вместо файла вернул HTML-страницу ошибки:
                // сохранять её как «скачанный файл» нельзя — лучше перейти к свежей ссылке
                _logger.LogWarning(
                    "Загрузка файла {Url} вернула {StatusCode} ({ContentType}), пробуем получить свежую ссылку",
                    PortalClient.MaskSecrets(url), response.StatusCode,
                    response.Content.Headers.ContentType?.MediaType);
                response.Dispose();
                response = null;
            }
        }
        if (response == null && diskFileId > 0)
        {
            var (freshUrl, freshName) = await GetFreshLinkAsync(diskFileId);
            if (!string.IsNullOrEmpty(freshUrl))
            {
                // A name supplied with the selection takes priority over the name returned by the
                // portal.
                if (string.IsNullOrEmpty(knownName))
                    knownName = freshName;
                url = freshUrl;
                response = await GetFileAsync(freshUrl);
                if (!IsUsableFileResponse(response))
                {
                    _logger.LogWarning("Загрузка файла по свежей ссылке {Url} вернула {StatusCode}",
                        PortalClient.MaskSecrets(freshUrl), response.StatusCode);
                    response.Dispose();
                    response = null;
                }
            }
        }

        if (response == null)
            return null;

        // The response is disposed whether saving finishes or throws.
        using (response)
        {
            selection.Done[index] = 2;
            var fileName = ResolveFileName(knownName, response, url);
            // With GroupByRecord, files go into source and record subfolders; otherwise they go
            // directly into savePath.
            var folder = selection.GroupByRecord ? RecordDirectory(selection, index, savePath) : savePath;
            Directory.CreateDirectory(folder);
            return await SaveCompletelyAsync(response, Path.Combine(folder, fileName));
        }
    }

    /// <summary>
    /// Returns "" for a null array, an index past its end or a null element, so callers never
    /// receive null.
    /// </summary>
    private static string ValueAt(string[]? values, int index) => values is not null && index < values.Length ? (values[index] ?? "") : "";

    internal const int RecordFolderNameLimit = 80;

    /// <summary>
    /// Builds savePath/source/record. For example, id "42" with title "Contract" gives the folder
    /// "42 - Contract", while a blank title or one equal to the id gives just "42". The name is cut
    /// to 80 characters, and trailing dots and spaces are removed after the cut because truncation
    /// can leave them at the end. Empty parts fall back to fixed folder names.
    /// </summary>
    internal static string RecordDirectory(FileSelectionModel selection, int index, string savePath)
    {
        var source = ExporterController.SanitizeFileName(ValueAt(selection.SourceLabels, index));
        var recordId = ValueAt(selection.DocumentIds, index);
        var title = ValueAt(selection.DocumentTitles, index);
        var record = ExporterController.SanitizeFileName(string.IsNullOrWhiteSpace(title) || title == recordId ? recordId : $"{recordId} - {title}");
        if (record.Length > RecordFolderNameLimit)
            record = record[..RecordFolderNameLimit];
        record = record.TrimEnd('.', ' ');
        return Path.Combine(savePath, source.Length > 0 ? source : "Записи", record.Length > 0 ? record : "Без записи");
    }

    // Частично загруженный файл никогда не попадает под итоговое имя: сеть могла
    // оборваться до конца. Поток закрывается до переименования файла
    internal const string PartialSuffix = ".part";

    /// <summary>
    /// Streams the body to a temporary name beside the target: the target, a dot, 8 hex digits of a
    /// new GUID and .part. A unique final name is chosen only after the copy completes, and then
    /// the file is moved. If the copy or the move throws, the finally block removes the temporary
    /// file; after a successful move it no longer exists, so nothing is deleted.
    /// </summary>
    private static async Task<string> SaveCompletelyAsync(HttpResponseMessage response, string targetPath)
    {
        var partialPath = $"{targetPath}.{Guid.NewGuid().ToString("N")[..8]}{PartialSuffix}";
        try
        {
            await using (var sourceStream = await response.Content.ReadAsStreamAsync())
            await using (var fileStream = File.Create(partialPath))
                await sourceStream.CopyToAsync(fileStream);

            var filePath = ExporterController.GetUniqueFilePath(targetPath);
            File.Move(partialPath, filePath);
            return filePath;
        }
        finally
        {
            if (File.Exists(partialPath))
                File.Delete(partialPath);
        }
    }

    /// <summary>
    /// Looks up the id that follows the scheme prefix. Writes straight into savePath, regardless of
    /// GroupByRecord, using texts.csv when no name is known.
    /// </summary>
    private async Task<string?> SaveGeneratedFileAsync(string url, string? knownName, string savePath)
    {
        if (!_generatedFiles.TryGetValue(url[TextExport.Scheme.Length..], out var content))
        {
            _logger.LogWarning("Сформированный файл {Name} не найден: список файлов строился до перезапуска приложения", knownName);
            return null;
        }

        var fileName = ExporterController.SanitizeFileName(knownName ?? "texts.csv");
        var filePath = ExporterController.GetUniqueFilePath(Path.Combine(savePath, fileName));
        await File.WriteAllBytesAsync(filePath, content);
        return filePath;
    }

    /// <summary>
    /// Возвращает свежую ссылку на скачивание файла диска и его имя. Если disk.file.get такой id не находит,
    /// ищет его среди прикреплённых объектов (disk.attachedObject.get).
    /// </summary>
    private async Task<(string? url, string? fileName)> GetFreshLinkAsync(int fileId)
    {
        // Every failure ends in (null, null) rather than an exception, so DownloadOneAsync treats
        // the entry as not downloadable.
        try
        {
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
                // The pattern matches only a non-null positive id.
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

            return (null, null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GetFreshLinkAsync {FileId}: не удалось получить свежую ссылку", fileId);
            return (null, null);
        }
    }

    /// <summary>
    /// Absolute http or https URLs are kept. Anything else is treated as a portal path and appended
    /// to PortalUrl with its trailing slash removed, so "/disk/x" on a base ending in "/" gets
    /// exactly one slash between them.
    /// </summary>
    internal static string? ToAbsoluteUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return url;
        return url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url
            : AppModel.State.Urls.PortalUrl.TrimEnd('/') + url;
    }

    /// <summary>
    /// Rejects non-2xx responses and HTML pages without Content-Disposition. An HTML file sent as
    /// an attachment is still accepted.
    /// </summary>
    internal static bool IsUsableFileResponse(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            return false;
        var contentType = response.Content.Headers.ContentType?.MediaType;
        var hasContentDisposition = response.Content.Headers.ContentDisposition is not null;
        if (string.Equals(contentType, "text/html", StringComparison.OrdinalIgnoreCase) && !hasContentDisposition)
            return false;
        return true;
    }

    /// <summary>
    /// Path.GetFileName drops any folder part of the known name, so "a/b/report.pdf" becomes
    /// "report.pdf". If cleaning leaves nothing, the name comes from the response headers or the
    /// URL.
    /// </summary>
    internal static string ResolveFileName(string? knownName, HttpResponseMessage response, string fileUrl)
    {
        if (!string.IsNullOrWhiteSpace(knownName))
        {
            var cleaned = ExporterController.SanitizeFileName(Path.GetFileName(knownName.Trim()));
            if (!string.IsNullOrEmpty(cleaned))
                return cleaned;
        }
        return ExporterController.GetFileNameFromResponse(response, fileUrl);
    }

    /// <summary>
    /// Writes one row per FileIds entry, in selection order, whether or not the download succeeded.
    /// Saved files are shown relative to savePath, so grouped files appear as source/record/name,
    /// while unsaved ones show their known name. A unique path is used so an existing list is not
    /// overwritten.
    /// </summary>
    private static async Task WriteFileListAsync(FileSelectionModel selection, string savePath)
    {
        var rows = new List<IReadOnlyList<string>>();
        for (var i = 0; i < selection.FileIds.Length; i++)
        {
            var saved = i < selection.SavedPaths.Length ? selection.SavedPaths[i] : null;
            rows.Add(
            [
                ValueAt(selection.SourceLabels, i),
                ValueAt(selection.DocumentIds, i),
                ValueAt(selection.DocumentTitles, i),
                ValueAt(selection.FieldLabels, i),
                saved is not null ? Path.GetRelativePath(savePath, saved) : ValueAt(selection.FileNames, i),
                saved is not null ? "сохранён" : "не загружен"
            ]);
        }

        var filePath = ExporterController.GetUniqueFilePath(Path.Combine(savePath, FileListName));
        await File.WriteAllBytesAsync(filePath, TextExport.BuildCsv(FileListHeader, rows));
    }

    private static readonly string[] FileListHeader = ["Источник", "ID записи", "Название записи", "Поле", "Файл", "Статус"];

    internal const string FileListName = "Список файлов.csv";
}
