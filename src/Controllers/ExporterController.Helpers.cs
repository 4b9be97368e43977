/*
 * Shared helpers for the exporter controller. They read integers, file references, names and
 * download links out of loosely shaped portal JSON, resolve drive ids to download links in
 * batches, and recognise not-found errors. They also make file names and paths usable on Windows,
 * build date and title filter keys, and load status names, user names and task rows. Portal file
 * values can arrive as a number, a string or an object with varying key casing, so the Try and Get
 * helpers probe several keys in order and report failure instead of throwing. AppendResolvedAsync
 * turns a PendingFileList into result rows once the drive ids it gathered have been looked up.
 */
using System.Globalization;
using System.Text.Json;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;

namespace ZalsaDex.Controllers;

public partial class ExporterController : PortalBaseController
{
    /// <summary>Целое из числа или строки с числом.</summary>
    internal static bool TryGetIntFromJsonElement(JsonElement element, out int value)
    {
        // value is reset first, so every false path leaves 0. Strings are parsed with the
        // invariant culture and NumberStyles.Integer, so " 42 " and "-7" parse but "4.0" and "4,2"
        // do not. A JSON number that is fractional or outside Int32 fails TryGetInt32.
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out value),
            JsonValueKind.String => int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            _ => false
        };
    }

    /// <summary>
    /// Файловое значение: число — id файла без ссылки, строка — ссылка, объект — id, ссылка и имя.
    /// Ложь, если в значении нет ни id, ни ссылки.
    /// </summary>
    internal static bool TryParseFileElement(JsonElement element, out int fileId, out string url, out string name)
    {
        // All outputs start empty, so callers can rely on them even when the result is false.
        fileId = 0;
        url = "";
        name = "";
        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                // A numeric value is a bare file id with no link, and zero counts as no file.
                return TryGetIntFromJsonElement(element, out fileId) && fileId != 0;
            case JsonValueKind.String:
                // A numeric string is taken as an id and never as a link, and "0" is rejected here
                // instead of falling through to the link branch. Any other non-empty string is
                // taken as the link.
                if (TryGetIntFromJsonElement(element, out fileId))
                    return fileId != 0;
                url = element.GetString() ?? "";
                return url.Length > 0;
            case JsonValueKind.Object:
                // Objects may carry the id under any of four keys and the link under any key in
                // DownloadUrlKeysByPriority. The element counts as a file if it has either one.
                fileId = GetIntFromAnyProperty(element, "id", "ID", "fileId", "FILE_ID");
                url = GetDownloadUrlFromJsonElement(element) ?? "";
                name = GetFileNameFromJsonElement(element) ?? "";
                return fileId != 0 || url.Length > 0;
            default:
                return false;
        }
    }

    /// <summary>Строка результата; относительная ссылка портала становится абсолютной.</summary>
    internal static FileResultOutputModel BuildFileResultFromParsed(string documentId, string fieldId, int fileId, string url, string? name, int attachmentDiskObjectId = 0) => new()
    {
        DocumentId = documentId,
        FieldId = fieldId,
        FileId = fileId,
        DownloadUrl = FileExportService.ToAbsoluteUrl(url) ?? "",
        FileName = string.IsNullOrEmpty(name) ? null : name,
        DiskFileId = attachmentDiskObjectId
    };

    /// <summary>
    /// Разрешает id прикреплённых объектов и файлов диска пакетами (disk.attachedObject.get, disk.file.get)
    /// и добавляет все записи в порядке их добавления.
    /// </summary>
    private async Task AppendResolvedAsync(PendingFileList pending, List<FileResultOutputModel> list)
    {
        // Attached-object ids and disk-file ids are looked up with separate portal methods, one
        // after the other. Ids that fail to resolve are simply absent from the dictionaries handed
        // to AppendTo.
        var attachedObjects = await ResolveDriveLinksAsync(pending.DriveIds(DriveIdKind.AttachedObject), "disk.attachedObject.get",
            id => new DiskAttachedObjectGetRequest { Id = id });
        var diskFiles = await ResolveDriveLinksAsync(pending.DriveIds(DriveIdKind.DiskFile), "disk.file.get",
            id => new DiskFileGetRequest { Id = id });
        pending.AppendTo(list, attachedObjects, diskFiles);
    }

    /// <summary>
    /// Maps each drive id to its download link, file name and disk file id. Ids are turned into
    /// invariant strings because the batching helper works on string record ids, and each one is
    /// parsed back to build its request and to key its result.
    /// </summary>
    private async Task<Dictionary<int, DriveLink>> ResolveDriveLinksAsync(IEnumerable<int> driveIds, string method, Func<int, PortalBaseRequest> buildRequest)
    {
        var links = new Dictionary<int, DriveLink>();
        var ids = driveIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray();
        // An empty id set makes no portal call and yields an empty map.
        if (ids.Length == 0)
            return links;
        await ForEachRecordInBatchesAsync(ids, method,
            (id, _) => buildRequest(int.Parse(id, CultureInfo.InvariantCulture)),
            (id, result) =>
            {
                var url = GetDownloadUrlFromJsonElement(result);
                // A result without a download link is dropped, so that id stays unresolved.
                if (string.IsNullOrEmpty(url))
                    return;
                // У прикреплённого объекта файл диска — OBJECT_ID, у файла диска — его ID.
                var diskFileId = GetObjectIdFromJsonElement(result) ?? GetIntFromAnyProperty(result, "ID", "id");
                // The map is keyed by the requested id, not by an id in the response, so callers
                // look up what they asked for. A missing file name is stored as an empty string.
                links[int.Parse(id, CultureInfo.InvariantCulture)] = new DriveLink(url, GetFileNameFromJsonElement(result) ?? "", diskFileId);
            });
        return links;
    }

    /// <summary>Файлы поля элемента смарт-процесса через crm.item.file.get.</summary>
    private async Task AppendFieldFilesByRequestAsync(EntityPortalFileRequest request, string fieldId, string documentId, List<FileResultOutputModel> list)
    {
        // The method can return a single file object or an array, and both are normalised to a
        // list.
        var result = await _portalClient.CallMethodAsync<JsonElement>(false, "crm.item.file.get", null, request);
        var elements = result.ValueKind == JsonValueKind.Array ? result.EnumerateArray().ToList() : [result];
        foreach (var element in elements)
        {
            // Only elements with a link are kept, so a bare numeric id returned by this method
            // produces no row.
            if (TryParseFileElement(element, out var fileId, out var url, out var name) && !string.IsNullOrEmpty(url))
                list.Add(BuildFileResultFromParsed(documentId, fieldId, fileId, url, name));
        }
    }

    /// <summary>
    /// Tries "id" and then "ID", each first as a string and then as a number, and returns an empty
    /// string when none is present.
    /// </summary>
    internal static string GetTaskDocumentIdFromElement(JsonElement row) =>
        TryGetString(row, "id") ?? TryGetIntToString(row, "id") ?? TryGetString(row, "ID") ?? TryGetIntToString(row, "ID") ?? "";

    /// <summary>Ошибка портала «не найдено» (запись удалена или нет доступа).</summary>
    internal static bool IsNotFoundMessage(string? message) =>
        !string.IsNullOrEmpty(message)
        && (message.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("could not find", StringComparison.OrdinalIgnoreCase));

    /// <summary>Ошибка портала из ответа 2xx (InvalidOperationException) или с кодом ошибки HTTP (HttpRequestException).</summary>
    internal static bool IsNotFoundError(Exception exception) =>
        exception is (InvalidOperationException or HttpRequestException) && IsNotFoundMessage(exception.Message);

    /// <summary>
    /// The Windows-reserved characters are added to the platform's own list, so names are made
    /// Windows-safe even where the platform forbids fewer. SanitizeFileName then turns
    /// "a&lt;b&gt;.txt." into "a_b_.txt": each bad character becomes "_" and trailing dots and
    /// spaces are cut.
    /// </summary>
    private static readonly char[] InvalidFileNameChars =
        Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).Distinct().ToArray();

    /// <summary>Имя файла без символов, недопустимых в Windows; пробелы и точки по краям убираются.</summary>
    internal static string SanitizeFileName(string name) =>
        new string(name.Select(c => char.IsControl(c) || InvalidFileNameChars.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');

    /// <summary>Путь, не занятый файлом или папкой: «имя (1).ext», «имя (2).ext»…</summary>
    internal static string GetUniqueFilePath(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = path;
        // Counts up from 1 until neither a file nor a folder has the name. For example, if "a.pdf"
        // and "a (1).pdf" already exist in the folder, "a.pdf" becomes "a (2).pdf".
        for (var i = 1; System.IO.File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
        return candidate;
    }

    internal static string? GetDownloadUrlFromJsonElement(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        // Keys are tried in DownloadUrlKeysByPriority order and the first non-empty string wins;
        // anything that is not an object gives null.
        foreach (var key in DownloadUrlKeysByPriority)
        {
            var url = TryGetString(element, key);
            if (!string.IsNullOrEmpty(url))
                return url;
        }
        return null;
    }

    /// <summary>
    /// Checks NAME, then name, originalName and fileName, and the first non-empty value wins;
    /// anything that is not an object gives null.
    /// </summary>
    internal static string? GetFileNameFromJsonElement(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new[] { "NAME", "name", "originalName", "fileName" }.Select(key => TryGetString(element, key)).FirstOrDefault(n => !string.IsNullOrEmpty(n));

    /// <summary>
    /// OBJECT_ID is checked before objectId, and the result is null when neither can be read as an
    /// integer.
    /// </summary>
    internal static int? GetObjectIdFromJsonElement(JsonElement element) =>
        TryGetPropertyInt(element, "OBJECT_ID", out var id) || TryGetPropertyInt(element, "objectId", out id) ? id : null;

    /// <summary>Имя из Content-Disposition, иначе из последнего сегмента ссылки.</summary>
    internal static string GetFileNameFromResponse(HttpResponseMessage response, string fileUrl)
    {
        var disposition = response.Content.Headers.ContentDisposition;
        // The RFC 5987 encoded filename* is preferred over the plain filename, and surrounding
        // quotes are stripped.
        var name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        // Falls back to the last path segment of an absolute URL, unescaped, so
        // ".../My%20File.pdf" gives "My File.pdf"; a relative URL gives no name.
        if (string.IsNullOrWhiteSpace(name) && Uri.TryCreate(fileUrl, UriKind.Absolute, out var uri))
            name = Uri.UnescapeDataString(Path.GetFileName(uri.LocalPath));
        // A name that sanitises to nothing becomes "file".
        var cleaned = SanitizeFileName(name ?? "");
        return cleaned.Length > 0 ? cleaned : "file";
    }

    /// <summary>
    /// Builds filter keys by prefixing the operator to the field: CreatedFilterKey("DATE_CREATE")
    /// gives "&gt;=DATE_CREATE", and TitleFilterKey("TITLE") gives "%TITLE".
    /// </summary>
    internal static string CreatedFilterKey(string field) => ">=" + field;

    internal static string TitleFilterKey(string field) => "%" + field;

    /// <summary>Граница дня для фильтра по дате: начало дня или его последняя секунда.</summary>
    internal static string BuildDateFilter(DateTime date, bool startOfDay) =>
        (startOfDay ? date.Date : date.Date.AddDays(1).AddSeconds(-1)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Названия стадий или статусов crm.status.list по справочнику.</summary>
    private async Task<Dictionary<string, string>> GetStatusNamesAsync(string entityId, List<string> statusIds)
    {
        // Keys are compared ordinally, and no request is made when no ids are asked for.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (statusIds.Count == 0)
            return names;
        // Loads every page of the whole dictionary, ordered by SORT, and keeps only the requested
        // ids. DealListRequest serves here only as a generic select, filter and order body.
        var rows = await GetAllPagesAsync(new DealListRequest
        {
            Filter = new Dictionary<string, object> { ["ENTITY_ID"] = entityId },
            Order = new Dictionary<string, string> { ["SORT"] = "ASC" }
        }, "crm.status.list");
        foreach (var row in rows)
        {
            var statusId = TryGetString(row, "STATUS_ID");
            if (statusId != null && statusIds.Contains(statusId))
                names[statusId] = TryGetString(row, "NAME") ?? statusId;
        }
        return names;
    }

    /// <summary>Имена пользователей user.get: «Имя Фамилия».</summary>
    private async Task<Dictionary<string, string>> GetUserNamesAsync(List<string> userIds)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (userIds.Count == 0)
            return names;
        // The whole id array goes into one paged user.get query.
        var rows = await GetAllPagesAsync(new DealListRequest
        {
            Filter = new Dictionary<string, object> { ["ID"] = userIds.ToArray() }
        }, "user.get");
        foreach (var row in rows)
        {
            var id = TryGetString(row, "ID") ?? TryGetIntToString(row, "ID");
            // NAME and LAST_NAME are joined by a space, skipping blank parts. A user with neither
            // is left out, so callers must handle ids that are missing from the map.
            var name = string.Join(" ", new[] { TryGetString(row, "NAME"), TryGetString(row, "LAST_NAME") }
                .Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
            if (id != null && name.Length > 0)
                names[id] = name;
        }
        return names;
    }

    /// <summary>Задачи для списка записей: фильтр по названию, датам создания и условиям.</summary>
    private async Task<List<object>> GetTaskRowsAsync(string? titleContains, DateTime? createdAfter, DateTime? createdBefore, List<FilterConditionModel>? conditions)
    {
        // The filter holds only the criteria that were supplied, so with none of them and no
        // conditions it places no restriction.
        var filter = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(titleContains))
            filter[TitleFilterKey("TITLE")] = $"%{titleContains.Trim()}%";
        // BuildDateFilter drops the input's time of day: the lower bound is 00:00:00 of that day
        // and the upper bound is 23:59:59, both in yyyy-MM-dd HH:mm:ss with the invariant culture.
        if (createdAfter.HasValue)
            filter[CreatedFilterKey("CREATED_DATE")] = BuildDateFilter(createdAfter.Value, true);
        if (createdBefore.HasValue)
            filter["<=CREATED_DATE"] = BuildDateFilter(createdBefore.Value, false);
        // Extra user conditions are added after the fixed criteria.
        ApplyFilterConditions(filter, conditions);

        var request = new TaskListRequest
        {
            Select = ["ID", "TITLE", "CREATED_DATE", "CHANGED_DATE", "STATUS", "RESPONSIBLE_ID"],
            Filter = filter!,
            Order = new Dictionary<string, string> { ["ID"] = "asc" }
        };
        var rows = new List<object>();
        // Rows are read back by camelCase keys; status and responsible id are accepted either as a
        // string or as a number.
        foreach (var task in await GetAllTaskPagesAsync(request))
        {
            // Entries that are not JSON objects are skipped.
            if (task.ValueKind != JsonValueKind.Object)
                continue;
            rows.Add(new TaskListRow
            {
                Id = GetTaskDocumentIdFromElement(task),
                Title = TryGetString(task, "title") ?? "",
                Created = TryGetString(task, "createdDate") ?? "",
                Modified = TryGetString(task, "changedDate") ?? "",
                Status = GetTaskStatusTitle(TryGetString(task, "status") ?? TryGetIntToString(task, "status")) ?? "",
                ResponsibleId = TryGetString(task, "responsibleId") ?? TryGetIntToString(task, "responsibleId") ?? ""
            });
        }
        return rows;
    }
}
