using System.Text.Json;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Controllers
{
    public partial class ExporterController : PortalBaseController
    {
        /// <summary>
        /// Плоская таблица комментариев одной задачи (каждая строка: ID, AUTHOR_ID, POST_DATE, POST_MESSAGE, …)
        /// превращается в текстовые записи: POST_MESSAGE переведён из BB-кода в обычный текст, пустые пропускаются,
        /// автор и дата берутся из AUTHOR_ID и POST_DATE.
        /// Выделена как чистая функция (по Element, без HTTP).</summary>
        internal static IEnumerable<TextRecord> ParseTaskCommentTexts(string taskId, JsonElement page)
        {
            // A non-array page, such as null or an object, yields no records.
            if (page.ValueKind != JsonValueKind.Array) yield break;
            foreach (var c in page.EnumerateArray())
            {
                if (c.ValueKind != JsonValueKind.Object) continue;
                var text = TextExport.FromBbCode(TryGetString(c, "POST_MESSAGE"));
                // Messages that become empty once the BB code is converted are skipped.
                if (text.Length == 0) continue;
                // AUTHOR_ID can come as a string or a number; if it is absent, the author is ""
                // and the record is still kept.
                yield return new TextRecord(taskId, CommentKind, TextExport.ParseDate(TryGetString(c, "POST_DATE")),
                    TryGetString(c, "AUTHOR_ID") ?? TryGetIntToString(c, "AUTHOR_ID") ?? "", text);
            }
        }

        /// <summary>Id → название записи (задачи или записи CRM), чтобы колонка «Связанная сущность» в текстовой
        /// выгрузке получила осмысленное имя, а не сырой id. Нечисловые id пропускаются; при ошибке запроса
        /// пишется предупреждение и возвращается то, что удалось собрать.
        /// </summary>
        private async Task<Dictionary<string, string>> GetEntityTitlesAsync(EntitySourceInfo src, string[] ids)
        {
            // Keys are the ids as the portal returns them, not the input strings, so a lookup must
            // use that form (an input "007" is stored under "7").
            var titles = new Dictionary<string, string>(StringComparer.Ordinal);
            // Non-numeric ids map to int.MinValue and are then dropped, so a literal "-2147483648"
            // is dropped as well. Distinct keeps repeated ids from entering the ID filter more
            // than once.
            var intIds = ids.Select(id => int.TryParse(id, out var n) ? n : int.MinValue)
                .Where(n => n != int.MinValue).Distinct().ToArray();
            // When no id is numeric, no request is sent.
            if (intIds.Length == 0) return titles;
            try
            {
                if (src.IsTask)
                {
                    // Название задачи — поле TITLE; в ответе tasks.* ключи id/title
                    var req = new TaskListRequest
                    {
                        Select = new[] { "ID", "TITLE" },
                        Filter = new() { ["ID"] = intIds },
                        Order = new() { ["ID"] = "asc" }
                    };
                    foreach (var t in await GetAllTaskPagesAsync(req))
                    {
                        var id = TryGetString(t, "id") ?? TryGetIntToString(t, "id");
                        // A task without a title still gets a key, with "" as its value; a
                        // repeated id keeps the last title.
                        if (id != null) titles[id] = TryGetString(t, "title") ?? "";
                    }
                }
                else if (!src.IsDynamic)                             // для динамических сущностей названия не запрашиваются
                {
                    // Контакт лишён TITLE: его имя — NAME + LAST_NAME (+ SECOND_NAME)
                    var select = src.Id == "contact"
                        ? new[] { "ID", "NAME", "LAST_NAME", "SECOND_NAME" }
                        : new[] { "ID", "TITLE" };
                    foreach (var el in await GetCrmRowsByIdsAsync(src.ListMethod, select, intIds))
                    {
                        var id = TryGetString(el, "ID") ?? TryGetIntToString(el, "ID");
                        if (id != null)
                            titles[id] = src.Id == "contact" ? BuildContactTitle(el) : TryGetString(el, "TITLE") ?? "";
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
            {
                _logger.LogWarning(ex, "{Source}: не удалось получить названия записей для текстов", src.Id);
            }
            return titles;
        }

        private static readonly HashSet<string> NonFilterableFieldTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "file", "disk_file", "attachment", "crm_multifield", "location"
        };

        private static readonly HashSet<string> AllowedFilterOperators = new(StringComparer.Ordinal)
        {
            "=", "!", "%", ">", ">=", "<", "<="
        };

        private static readonly string[] DownloadUrlKeysByPriority = ["downloadUrl", "DOWNLOAD_URL", "download_url", "urlDownload", "url", "urlMachine", "href"];

        /// <summary>
        /// Запись одной задачи из tasks.task.list для задачной выгрузки.
        /// </summary>
        internal sealed class TaskListRow
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string Created { get; set; } = "";
            public string Modified { get; set; } = "";
            public string Status { get; set; } = "";
            public string ResponsibleId { get; set; } = "";
        }

        /// <summary>
        /// Разрешённая ссылка на файл Drive: Url — ссылка на скачивание, Name — имя файла,
        /// DiskFileId — id файла на диске.
        /// </summary>
        internal sealed record DriveLink(string Url, string Name, int DiskFileId);

        /// <summary>Файл, ожидающий резолва по id Drive: документ и поле, id вложения или файла диска
        /// (по виду Kind) и уже известное имя. Ссылки разрешаются пакетно после раскладки всех страниц.</summary>
        private sealed record PendingDriveFile(string DocumentId, string FieldId, int DriveId, DriveIdKind Kind, string? KnownName);

        /// <summary>Список файлов: готовые записи вперемешку с id Drive, ожидающими пакетного резолва;
        /// при сборке порядок добавления сохраняется.</summary>
        private sealed class PendingFileList
        {
            /// <summary>
            /// Each entry has exactly one non-null side: AddReady sets only Ready, and the Add*
            /// methods set only Pending. AppendTo relies on this.
            /// </summary>
            private readonly List<(FileResultOutputModel? Ready, PendingDriveFile? Pending)> _entries = new();

            /// <summary>Готовая запись идёт в общий список наравне с ожидающими резолва.</summary>
            public void AddReady(FileResultOutputModel file) => _entries.Add((file, null));

            public void AddAttachedObject(string documentId, string fieldId, int attachedObjectId,
                string? knownName = null) => _entries.Add((null, new PendingDriveFile(documentId, fieldId,
                attachedObjectId, DriveIdKind.AttachedObject, knownName)));

            public void AddDiskFile(string documentId, string fieldId, int diskFileId) => _entries.Add((null,
                new PendingDriveFile(documentId, fieldId, diskFileId, DriveIdKind.DiskFile, null)));

            /// <summary>
            /// Distinct means a Drive id used by several fields is resolved only once, while each
            /// of its entries still produces its own result.
            /// </summary>
            public IEnumerable<int> DriveIds(DriveIdKind kind)
                => _entries.Where(e => e.Pending?.Kind == kind).Select(e => e.Pending!.DriveId).Distinct();

            /// <summary>Сборка по итогам пакетов резолва: нерезолвленные id пропускаются.</summary>
            public void AppendTo(List<FileResultOutputModel> list, IReadOnlyDictionary<int, DriveLink> attachedObjects, IReadOnlyDictionary<int, DriveLink> diskFiles)
            {
                foreach (var (ready, p) in _entries)
                {
                    if (ready is not null) { list.Add(ready); continue; }
                    // Attached-object ids and disk-file ids are separate id spaces, so the same
                    // number may appear in both maps; Kind alone decides which one is read.
                    var dict = p!.Kind == DriveIdKind.AttachedObject ? attachedObjects : diskFiles;
                    // Entries whose id is missing from the map are dropped silently, so the output
                    // can be shorter than the number of Add calls.
                    if (dict.TryGetValue(p.DriveId, out var drive))
                        list.Add(BuildFileResultFromParsed(p.DocumentId, p.FieldId, p.DriveId, drive.Url, p.KnownName ?? drive.Name, drive.DiskFileId));
                }
            }
        }

        /// <summary>
        /// Ссылка из file/disk_file-поля: FileId — id вложения или файла диска, Name — имя вложения,
        /// Url — ссылка на скачивание.
        /// </summary>
        internal sealed record ParsedFileRef(int FileId, string Name, string Url);
    }
}
