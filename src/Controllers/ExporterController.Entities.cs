/*
 * Lists the records of one entity source (CRM entity, smart-process items or tasks) for the
 * get-entities endpoint, and gathers file references for export from record fields, task comments
 * and task chats, timeline comments and activities. The portal client is called in three ways:
 * single calls, offset paging that follows Next, and batches of keyed commands. Static helpers
 * parse the returned JSON into ParsedFileRef values or file results. References that still need a
 * disk lookup go into a PendingFileList, and AppendResolvedAsync adds them to the output list at
 * the end. Progress goes to _listProgress under a stage name derived from the REST method, and
 * GetEntitiesAsync stores the chosen source in AppModel.State.
 */
using System.Text.Json;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Controllers;

/// <summary>
/// Экспорт файлов из сущностей CRM и задач.
/// </summary>
public partial class ExporterController : PortalBaseController
{
    /// <summary>
    /// Extracts the file-type fields from a field-metadata object and returns an empty list for any
    /// non-object input. Example:
    /// {"fields":{"UF_DOC":{"type":"file","title":"Contract"},"UF_X":{"type":"string"}}} yields one
    /// entry with Name "UF_DOC" and Title and FormLabel "Contract". If the title is empty, the
    /// property name is used for both labels.
    /// </summary>
    internal static List<FieldInfoModel> ParseItemFileFieldsFromJson(JsonElement result)
    {
        var list = new List<FieldInfoModel>();
        if (result.ValueKind != JsonValueKind.Object)
        {
            return list;
        }

        // The "fields" wrapper is optional; without it the whole object is treated as the field
        // map, but a "fields" value that is not an object gives an empty result.
        var metaRoot = result.TryGetProperty("fields", out var fieldsProp) ? fieldsProp : result;
        if (metaRoot.ValueKind != JsonValueKind.Object)
        {
            return list;
        }

        foreach (var prop in metaRoot.EnumerateObject())
        {
            var fieldEl = prop.Value;
            if (fieldEl.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Both lower- and upper-case keys are accepted, and the type is compared with "file"
            // ignoring case, so "FILE" also matches.
            var typeStr = TryGetStringFromElement(fieldEl, "type", "TYPE");
            if (!string.Equals(typeStr, "file", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var title = TryGetStringFromElement(fieldEl, "title", "TITLE");
            list.Add(new FieldInfoModel
            {
                Name = prop.Name,
                Type = "file",
                Title = !string.IsNullOrEmpty(title) ? title : prop.Name,
                FormLabel = !string.IsNullOrEmpty(title) ? title : prop.Name
            });
        }

        return list;
    }

    /// <summary>
    /// Список записей сущности.
    /// Источник задаётся полем <paramref name="filterModel"/>.Source (или активным источником состояния).
    /// </summary>
    [HttpPost("get-entities")]
    public async Task<IActionResult> GetEntitiesAsync(EntityListFilterModel? filterModel)
    {
	    // The source is resolved before a null model is replaced, so a request without a body
	    // falls back to the source stored in state; an unresolvable source returns 400 before
	    // state is touched.
	    var src = EntitySources.Resolve(filterModel?.Source ?? AppModel.State.EntityType);
	    filterModel ??= new EntityListFilterModel();
        if (src == null)
        {
            return BadRequest(new { message = "Неизвестный источник данных" });
        }

        try
        {
            // Выбранный источник становится активным: его читают фильтры и отчёт о проблеме.
            AppModel.State.EntityType = src.Id;
            // State is saved before the rows are fetched, so the new source stays active even if
            // the fetch below fails.
            AppModel.SaveState();
            List<object> rows;
            // Task sources are checked first, then smart-process sources; everything else goes
            // through the plain CRM list method.
            if (src.IsTask)
            {
                rows = await GetTaskRowsAsync(filterModel.TitleContains, filterModel.CreatedAfter, filterModel.CreatedBefore, filterModel.Conditions);
            }
            else if (src.IsDynamic)
            {
                rows = await GetDynamicRowsAsync(src, filterModel);
            }
            else
            {
                rows = await GetCrmRowsAsync(src, filterModel);
            }
            return Ok(new { items = rows });
        }
        catch (InvalidOperationException invalidOperationException)
        {
            _logger.LogWarning(invalidOperationException, "GetEntitiesAsync ({Source}): {Message}", src.Id, invalidOperationException.Message);
            // InvalidOperationException carries messages meant for the user (such as a missing
            // entityTypeId or a batch command error) and is returned unchanged; any other
            // exception is returned with a prefix. Both cases answer 400.
            return BadRequest(new { message = invalidOperationException.Message });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetEntitiesAsync ({Source}) исключение", src.Id);
            return BadRequest(new { message = "Внутренняя ошибка сервера: " + exception.Message });
        }
    }

    /// <summary>Первая страница записей CRM-сущности с фильтром по названию и дате создания (<c>&gt;=DATE_CREATE</c>), если заданы.</summary>
    private async Task<List<object>> GetCrmRowsAsync(EntitySourceInfo src, EntityListFilterModel filterModel)
    {
        // Filter keys come from the source's own field names via CreatedFilterKey and
        // TitleFilterKey, and the created-after date goes through BuildDateFilter with true.
        var filter = new Dictionary<string, object>();
        if (filterModel.CreatedAfter.HasValue)
        {
            filter[CreatedFilterKey(src.CreatedFilterField)] = BuildDateFilter(filterModel.CreatedAfter.Value, true);
        }

        if (!string.IsNullOrWhiteSpace(filterModel.TitleContains))
        {
            // The title text is trimmed and wrapped in percent signs, so "  acme " becomes
            // "%acme%".
            filter[TitleFilterKey(src.TitleField)] = $"%{filterModel.TitleContains.Trim()}%";
        }

        // Makes one call without Start and reads the result as an array; Next in the response is
        // not followed.
        var response = await _portalClient.CallMethodFullAsync<JsonElement>(false, src.ListMethod, null, new CrmItemListRequest
        {
            EntityTypeId = src.EntityTypeId
            , Select = new[] { "ID", src.TitleField, src.StatusField }
            , Filter = filter
        });

        var rows = new List<object>();
        if (response.Result.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in response.Result.EnumerateArray())
            {
                // A missing title or status becomes an empty string, while a missing ID stays
                // null.
                rows.Add(new
                {
                    id = TryGetString(item, "ID"),
                    title = TryGetString(item, src.TitleField) ?? "",
                    status = TryGetString(item, src.StatusField) ?? ""
                });
            }
        }

        return rows;
    }

    /// <summary>Наименование контакта: «Фамилия Имя Отчество», если нет — TITLE.</summary>
    internal static string BuildContactTitle(JsonElement el)
    {
        // Non-blank parts are joined in the order last, first, middle name. For example, LAST_NAME
        // "Ivanov", NAME "Petr" and a blank SECOND_NAME give "Ivanov Petr". If all three are
        // blank, the result is TITLE, or "" when TITLE is absent.
        var name = string.Join(" ", new[] { "LAST_NAME", "NAME", "SECOND_NAME" }
            .Select(k => TryGetStringFromElement(el, k))
            .Where(s => !string.IsNullOrWhiteSpace(s)))
            .Trim();
        
        return name.Length > 0
        	? name
        	: TryGetStringFromElement(el, "TITLE") ?? "";
    }

    /// <summary>Список элементов смарт-процесса постранично с фильтром по дате создания, если задан.</summary>
    private async Task<List<object>> GetDynamicRowsAsync(EntitySourceInfo src, EntityListFilterModel filterModel)
    {
        if (src.EntityTypeId == null)
        {
            // Thrown as InvalidOperationException so that GetEntitiesAsync passes this message to
            // the client.
            throw new InvalidOperationException($"Для источника «{src.Label}» не определён entityTypeId");
        }

        var filter = new Dictionary<string, object>();
        if (filterModel.CreatedAfter.HasValue)
        {
            filter[CreatedFilterKey(src.CreatedFilterField)] = BuildDateFilter(filterModel.CreatedAfter.Value, true);
        }

        if (!string.IsNullOrWhiteSpace(filterModel.TitleContains))
        {
            filter[TitleFilterKey(src.TitleField)] = $"%{filterModel.TitleContains.Trim()}%";
        }

        var rows = new List<object>();
        const int maxPages = 20;
        // -1 marks the first request, which is sent with a null Start.
        var start = -1;
        // Makes at most 20 requests. The accumulated row count is checked after each page, so the
        // result can exceed ListPageSize by up to one page of items.
        for (var page = 0; page < maxPages; page++)
        {
            var response = await _portalClient.CallMethodFullAsync<JsonElement>(false, src.ListMethod, null, new CrmItemListRequest
            {
                EntityTypeId = src.EntityTypeId
                , Select = new[] { "ID", src.TitleField, src.StatusField }
                , Filter = filter
                , Start = start < 0 ? null : start
            });
            // Unlike the plain CRM list, this method returns an object whose "items" property
            // holds the array.
            if (response.Result.ValueKind == JsonValueKind.Object
                && response.Result.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    rows.Add(new
                    {
                        id = TryGetString(item, "ID") ?? TryGetIntToString(item, "id"),
                        title = TryGetString(item, src.TitleField) ?? "",
                        status = TryGetString(item, src.StatusField) ?? ""
                    });
                }
            }

            if (rows.Count >= ListPageSize || response.Next is null)
            {
                break;
            }

            start = response.Next.Value;
        }

        return rows;
    }

    /// <summary>Все страницы <c>crm.item.list</c>.</summary>
    private async Task<List<JsonElement>> GetAllItemPagesAsync(CrmItemListRequest request)
    {
        var rows = new List<JsonElement>();
        // Keeps the Total from the last response so that it can be logged against the number of
        // rows actually collected.
        long portalTotal = 0;
        int? start = null;
        while (true)
        {
            // The caller's request object is reused and mutated, so after the loop its Start holds
            // the last offset that was sent.
            request.Start = start;
            var response = await _portalClient.CallMethodFullAsync<JsonElement>(false, "crm.item.list", null, request);
            portalTotal = response.Total;
            if (response.Result.ValueKind == JsonValueKind.Object
                && response.Result.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                rows.AddRange(items.EnumerateArray());
            }

            if (response.Next is null)
            {
                break;
            }

            var next = response.Next.Value;
            // Stops when Next does not move past the current offset, so a repeated offset cannot
            // loop forever. On the first page start is null and compared as -1; Next 50 continues,
            // and a later Next 50 while start is already 50 stops.
            if (next <= (start ?? -1))
            {
                break;
            }

            start = next;
        }

        LogListTotals("crm.item.list (entityTypeId=" + request.EntityTypeId + ")", portalTotal, rows.Count);
        return rows;
    }

    /// <summary>Файлы из выбранных полей задач.</summary>
    private async Task CollectTaskFieldFilesAsync(string[] taskIds, string[] fieldArray, List<FileResultOutputModel> list)
    {
        // Selects "id" plus the chosen fields, filtered by the whole ID array and ordered
        // ascending, and all pages are read through GetAllTaskPagesAsync.
        var select = new List<string> { "id" };
        select.AddRange(fieldArray);
        var request = new TaskListRequest
        {
            Select = select.ToArray(),
            Filter = new Dictionary<string, object> { ["ID"] = taskIds },
            Order = new Dictionary<string, string> { ["ID"] = "asc" },
            Start = null
        };
        // Task field names are compared after removing underscores and lower-casing, so
        // "UF_TASK_WEBDAV_FILES" and "ufTaskWebdavFiles" both become "uftaskwebdavfiles" and
        // match.
        var fieldSet = fieldArray.Select(NormalizeTaskFieldKey).ToHashSet(StringComparer.Ordinal);
        var rows = await GetAllTaskPagesAsync(request);
        var pending = new PendingFileList();
        foreach (var row in rows)
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var docId = GetTaskDocumentIdFromElement(row);
            foreach (var p in row.EnumerateObject())
            {
                if (!fieldSet.Contains(NormalizeTaskFieldKey(p.Name)))
                {
                    continue;
                }

                var val = p.Value;
                // Each element of an array value is processed separately; any other non-null value
                // is treated as a single file value.
                if (val.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in val.EnumerateArray())
                    {
                        AddTaskFileElement(el, docId, p.Name, pending);
                    }
                }
                else if (val.ValueKind != JsonValueKind.Null && val.ValueKind != JsonValueKind.Undefined)
                {
                    AddTaskFileElement(val, docId, p.Name, pending);
                }
            }
        }
        
        // Deferred disk references are resolved and appended only after all task rows have been
        // scanned.
        await AppendResolvedAsync(pending, list);
    }

    internal static string NormalizeTaskFieldKey(string name) => name.Replace("_", "").ToLowerInvariant();

    /// <summary>Файловое значение задачи: число — идентификатор объекта диска, иначе — ссылка/сложный объект.</summary>
    private static void AddTaskFileElement(JsonElement element, string documentId, string fieldId, PendingFileList pending)
    {
        // A non-zero integer is treated as an attached disk object and deferred for lookup.
        // Anything else becomes a ready result only if it parses with a non-empty URL; all other
        // values are dropped.
        if (TryGetIntFromJsonElement(element, out var attachedId) && attachedId != 0)
        {
            pending.AddAttachedObject(documentId, fieldId, attachedId);
            return;
        }

        if (TryParseFileElement(element, out var fallbackId, out var url, out var name) && !string.IsNullOrEmpty(url))
        {
            pending.AddReady(BuildFileResultFromParsed(documentId, fieldId, fallbackId, url, name));
        }
    }

    /// <summary>Файлы полей CRM-записей, полученных пакетно по ID.</summary>
    private async Task CollectCrmFieldFilesAsync(EntitySourceInfo src, string[] ids, string[] fieldArray, List<FileResultOutputModel> list)
    {
        // IDs that are not integers are dropped and duplicates are removed, so "12", "x", "12"
        // gives [12]. If none remain, no request is made.
        var intIds = ids
            .Select(id => int.TryParse(id, out var n) ? n : int.MinValue)
            .Where(id => id != int.MinValue)
            .Distinct()
            .ToArray();
        if (intIds.Length == 0)
        {
            return;
        }

        var select = new List<string> { "ID" };
        select.AddRange(fieldArray);
        var rows = await GetCrmRowsByIdsAsync(src.ListMethod, select.ToArray(), intIds);
        foreach (var row in rows)
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var docId = TryGetStringFromElement(row, "ID", "id") ?? "";
            foreach (var p in row.EnumerateObject())
            {
                // Every property except ID is treated as a possible file field; here that means
                // the selected fields.
                if (p.Name.Equals("ID", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var val = p.Value;
                // Arrays are parsed element by element, and single objects, numbers and strings
                // are parsed once. Other kinds are ignored, and only entries with a URL are added,
                // with no deferred lookup.
                if (val.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in val.EnumerateArray())
                    {
                        if (TryParseFileElement(el, out var fileId, out var url, out var name) && !string.IsNullOrEmpty(url))
                        {
                            list.Add(BuildFileResultFromParsed(docId, p.Name, fileId, url, name));
                        }
                    }
                }
                else if (val.ValueKind == JsonValueKind.Object || val.ValueKind == JsonValueKind.Number || val.ValueKind == JsonValueKind.String)
                {
                    if (TryParseFileElement(val, out var fileId, out var url, out var name) && !string.IsNullOrEmpty(url))
                    {
                        list.Add(BuildFileResultFromParsed(docId, p.Name, fileId, url, name));
                    }
                }
            }
        }
    }

    /// <summary>Пакетный запрос списка записей CRM по ID: до 50 ID в команде, до 50 команд в пакете.</summary>
    private async Task<List<JsonElement>> GetCrmRowsByIdsAsync(string method, string[] select, int[] ids)
    {
        var rows = new List<JsonElement>();
        // Progress is reported in IDs requested, not rows received, starting at zero.
        var stage = ProgressStageOf(method);
        var done = 0;
        _listProgress.Report(stage, done, ids.Length);

        // The IDs are split into commands of ListPageSize IDs each, and the commands are grouped
        // BatchCommandLimit to a batch. With both set to 50, 120 IDs give one batch of three
        // commands holding 50, 50 and 20 IDs.
        foreach (var commandChunk in ids.Chunk(ListPageSize).Chunk(PortalClient.BatchCommandLimit))
        {
            var commands = new Dictionary<string, string>();
            for (var i = 0; i < commandChunk.Length; i++)
            {
                var request = new DealListRequest
                {
                    Select = select,
                    Filter = new Dictionary<string, object> { ["@ID"] = commandChunk[i] },
                    Order = new Dictionary<string, string> { ["ID"] = "ASC" }
                };
                // The keys c0, c1 and so on are only unique within one batch and are reused in
                // every batch.
                commands[$"c{i}"] = BatchResult.Command(method, request);
            }

            var batch = await _portalClient.CallBatchAsync(commands);
            for (var i = 0; i < commandChunk.Length; i++)
            {
                var key = $"c{i}";
                // An error in any single command throws and ends the whole collection; rows from
                // earlier batches are not returned.
                if (batch.Errors.TryGetValue(key, out var error))
                {
                    throw new InvalidOperationException("Ошибка Bitrix24: " + error);
                }

                if (batch.Results.TryGetValue(key, out var result) && result.ValueKind == JsonValueKind.Array)
                {
                    rows.AddRange(result.EnumerateArray());
                }
            }
            done += commandChunk.Sum(c => c.Length);
            _listProgress.Report(stage, done, ids.Length);
        }

        // Logs the requested and received counts, which differ when some IDs return no record.
        _logger.LogInformation("{Method}: запрошено записей {Requested}, получено {Received}", method, ids.Length, rows.Count);
        return rows;
    }

    /// <summary>Файлы полей элементов смарт-процесса: отдельный запрос на каждую запись и поле.</summary>
    private async Task CollectDynamicFieldFilesAsync(EntitySourceInfo src, string[] ids, string[] fieldArray, List<FileResultOutputModel> list)
    {
        // The list only provides the item IDs; the file contents of each field are requested
        // separately below.
        var select = new[] { "ID", "TITLE", "STORAGE_ID", "STORAGE_TYPE_ID" };
        var rows = await GetAllItemPagesAsync(new CrmItemListRequest
        {
            EntityTypeId = src.EntityTypeId,
            Select = select,
            Filter = new Dictionary<string, object> { ["@id"] = ids.Select(int.Parse).ToArray() }
        });
        foreach (var row in rows)
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var docId = TryGetString(row, "ID") ?? TryGetIntToString(row, "id") ?? "";
            foreach (var fieldId in fieldArray)
            {
                // One request is made per record and per field. A failure is logged and skipped,
                // so one bad field does not stop the others.
                try
                {
                    var request = new EntityPortalFileRequest
                    {
                        EntityTypeId = src.EntityTypeId!.Value,
                        ItemId = int.Parse(docId),
                        FieldId = fieldId
                    };
                    await AppendFieldFilesByRequestAsync(request, fieldId, docId, list);
                    
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "crm.item.file.get: {Source}:{Id}.{Field}", src.Id, docId, fieldId);
                }
            }
        }
    }

    /// <summary>
    /// Комментарии задач и сообщения задачных чатов. Повторно пришедшие сообщения чата
    /// (с тем же идентификатором в той же задаче) не обрабатываются дважды.
    /// </summary>
    private async Task CollectTaskCommentFilesAsync(string[] taskIds, List<FileResultOutputModel> list)
    {
        // A single pending list is shared by the comment phase and the chat phase and is resolved
        // once at the end.
        var pending = new PendingFileList();

        // 1) Комментарии задач: файлы прикреплены к комментарию (ATTACHED_OBJECTS) либо UF_FORUM_MESSAGE_DOC -> форум.
        var chatTaskIds = await ReadForumCommentsAsync(
            taskIds,
            (taskId, page) =>
            {
                foreach (var comment in page.EnumerateArray())
                {
                    AddTaskCommentFiles(comment, taskId, pending);
                }
            });

        // 2) Сообщения задачных чатов: повторные сообщения пропускаются.
        if (chatTaskIds.Length > 0)
        {
            // Duplicates are keyed on the task and message ID together, so the same message ID in
            // two tasks is processed in both. Messages without a readable ID are never treated as
            // duplicates.
            var seenMessages = new HashSet<(string TaskId, int MessageId)>();

            await ForEachTaskChatPageAsync(chatTaskIds, (taskId, page) =>
            {
                // The chat files of a page are indexed before its messages are processed, so each
                // message can look up its files in that page's index.
                var chatFiles = IndexChatFiles(page);
                foreach (var message in ChatMessages(page))
                {
                    if (TryGetChatMessageId(message, out var messageId)
                        && !seenMessages.Add((taskId, messageId)))
                    {
                        continue; // это сообщение уже обработано
                    }

                    AddChatMessageFiles(message, chatFiles, taskId, pending);
                }
            });
        }

        await AppendResolvedAsync(pending, list);
    }

    /// <summary>
    /// Разбор комментария задачи: вложения <c>ATTACHED_OBJECTS</c>, а при их отсутствии —
    /// документы форума <c>UF_FORUM_MESSAGE_DOC</c>.
    /// </summary>
    private static void AddTaskCommentFiles(JsonElement comment, string taskId, PendingFileList pending)
    {
        // When ATTACHED_OBJECTS yields any entry, UF_FORUM_MESSAGE_DOC is not read. Entries with a
        // URL are ready at once, entries with a positive ID and no URL are deferred with their
        // name, and any other entries are dropped.
        var attached = ParseAttachedObjects(comment);
        if (attached.Count > 0)
        {
            foreach (var item in attached)
            {
                if (!string.IsNullOrEmpty(item.Url))
                {
                    pending.AddReady(BuildFileResultFromParsed(taskId, CommentsFieldLabel, item.FileId, item.Url, item.Name));
                }
                else if (item.FileId > 0)
                {
                    pending.AddAttachedObject(taskId, CommentsFieldLabel, item.FileId, item.Name);
                }
            }
    
            return;
        }

        foreach (var fileId in ParseForumDocIds(comment))
        {
            pending.AddAttachedObject(taskId, CommentsFieldLabel, fileId);
        }
    }

    /// <summary>Элементы <c>ATTACHED_OBJECTS</c> комментария (объект-контейнер или массив объектов).</summary>
    internal static List<ParsedFileRef> ParseAttachedObjects(JsonElement comment)
    {
        var refs = new List<ParsedFileRef>();
        if (comment.ValueKind != JsonValueKind.Object || !comment.TryGetProperty("ATTACHED_OBJECTS", out var attached))
        {
            return refs;
        }

        // The attachments may come as an object whose property values are the items, or as an
        // array; any other kind yields nothing.
        var items = attached.ValueKind switch
        {
            JsonValueKind.Object => attached.EnumerateObject().Select(p => p.Value),
            JsonValueKind.Array => attached.EnumerateArray(),
            _ => Enumerable.Empty<JsonElement>()
        };
        foreach (var item in items)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // ATTACHMENT_ID is preferred over ID, and zero counts as absent. An item is kept if it
            // has either a non-zero ID or a download URL.
            var attachmentId = GetIntFromAnyProperty(item, "ATTACHMENT_ID", "ID");
            var downloadUrl = TryGetStringFromElement(item, "DOWNLOAD_URL", "downloadUrl");
            var name = TryGetStringFromElement(item, "NAME", "name");
            if (attachmentId != 0 || !string.IsNullOrEmpty(downloadUrl))
            {
                refs.Add(new ParsedFileRef(attachmentId, name, downloadUrl));
            }
        }
        
        return refs;
    }

    /// <summary>Идентификаторы документов форума комментария (<c>UF_FORUM_MESSAGE_DOC</c>) — для диска.</summary>
    internal static List<int> ParseForumDocIds(JsonElement comment)
    {
        var ids = new List<int>();
        if (comment.ValueKind != JsonValueKind.Object
            || !comment.TryGetProperty("UF_FORUM_MESSAGE_DOC", out var docIds)
            || docIds.ValueKind != JsonValueKind.Array)
        {
            return ids;
        }

        // Only positive integers are kept; other elements of the array are skipped.
        foreach (var item in docIds.EnumerateArray())
        {
            if (TryGetIntFromJsonElement(item, out var id) && id > 0)
            {
                ids.Add(id);
            }
        }
        
        return ids;
    }

    /// <summary>
    /// Returns the first non-zero integer found under the keys in the given order, or 0. For
    /// example, {"ATTACHMENT_ID":0,"ID":7} gives 7.
    /// </summary>
    private static int GetIntFromAnyProperty(JsonElement el, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (el.TryGetProperty(key, out var prop) && TryGetIntFromJsonElement(prop, out var n) && n != 0)
            {
                return n;
            }
        }
    
        return 0;
    }

    /// <summary>
    /// Файлы комментариев таймлайна CRM-записей, постранично по каждой записи.
    /// </summary>
    private async Task CollectTimelineFilesAsync(
        EntitySourceInfo src,
        string[] ids,
        List<FileResultOutputModel> list)
    {
        // The request builder gets a null start for the batched first page and an offset for the
        // pages read later. Only files with a URL are added, with the parsed file ID also passed
        // as attachmentDiskObjectId.
        await ForEachRecordInBatchesAsync(ids, "crm.timeline.comment.list", (id, start) => new TimelineCommentListRequest
        {
            Filter = new Dictionary<string, object>
            {
                ["ENTITY_ID"] = id,
                ["ENTITY_TYPE"] = src.TimelineEntityType
            },
            Select = new[] { "ID", "FILES" },
            Order = new Dictionary<string, string> { ["ID"] = "ASC" },
            Start = start
        }, (id, page) =>
        {
            // A page that is not an array is skipped without error.
            if (page.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var comment in page.EnumerateArray())
            {
                foreach (var parsed in ParseTimelineFiles(comment))
                {
                    if (!string.IsNullOrEmpty(parsed.Url))
                    {
                        list.Add(BuildFileResultFromParsed(id, TimelineFieldLabel, parsed.FileId, parsed.Url, parsed.Name, attachmentDiskObjectId: parsed.FileId));
                    }
                }
            }
        });
    }

    /// <summary>
    /// Выполняет пакетным запросом endpoint списка по каждому уникальному id в части до 50 команд,
    /// показывает прогресс по запросу/обработке записей и дочитывает страницы постранично для записей, для которых пришёл <c>next</c>.
    /// </summary>
    private async Task ForEachRecordInBatchesAsync(
        string[] ids,
        string method,
        Func<string, int?, object> buildRequest,
        Action<string, JsonElement> handlePage)
    {
        // Duplicate IDs are removed first, because each becomes the dictionary key "r" + id and
        // ToDictionary would throw on a repeated key.
        var distinctIds = ids.Distinct().ToArray();
        var stage = ProgressStageOf(method);
        var done = 0;
        _listProgress.Report(stage, done, distinctIds.Length);

        foreach (var chunk in distinctIds.Chunk(PortalClient.BatchCommandLimit))
        {
            BatchResult batch;
            // If a whole batch fails, it is logged and its chunk is skipped. The finally block
            // still counts the chunk as done, so progress reaches the total.
            try
            {
                var commands = chunk.ToDictionary(
                    id => "r" + id,
                    id => BatchResult.Command(method, buildRequest(id, null))
                );
                batch = await _portalClient.CallBatchAsync(commands);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "{Method}: не удалось получить данные записей {Ids}", method, string.Join(",", chunk));
                continue;
            }
            finally
            {
                done += chunk.Length;
                _listProgress.Report(stage, done, distinctIds.Length);
            }

            foreach (var id in chunk)
            {
                var key = "r" + id;
                if (batch.Errors.TryGetValue(key, out var error))
                {
                    // Errors that IsNotFoundMessage recognizes are logged at Debug, and all other
                    // errors at Warning; the record is skipped either way.
                    _logger.Log(IsNotFoundMessage(error) ? LogLevel.Debug : LogLevel.Warning,
                        "{Method}: не удалось получить данные записи {Id}: {Error}", method, id, error);
                    continue;
                }

                if (batch.Results.TryGetValue(key, out var firstPage))
                {
                    handlePage(id, firstPage);
                }

                // When the batch reports Next for this record, its remaining pages are read one
                // request at a time before the next record in the chunk is handled.
                if (batch.Next.TryGetValue(key, out var nextStart))
                {
                    await ReadRecordPagesSequentiallyAsync(id, method, nextStart, buildRequest, handlePage);
                }
            }
        }
    }

    /// <summary>Название этапа прогресса по имени REST-метода (прочие методы <c>crm.*</c> — поля записей).</summary>
    internal static string ProgressStageOf(string method) => method switch
    {
        "crm.timeline.comment.list" => "комментарии таймлайна",
        "crm.activity.list" => "дела",
        "task.commentitem.getlist" or "tasks.task.get" or "im.dialog.messages.get" => "комментарии задач",
        "tasks.task.list" => "задачи",
        "crm.documentgenerator.document.list" => "документы",
        "disk.attachedObject.get" or "disk.file.get" => "ссылки на файлы",
        var m when m.StartsWith("crm.", StringComparison.Ordinal) => "поля записей",
        _ => method
    };

    /// <summary>Дочитывает остальные страницы одной записи; ошибка записи не останавливает остальные.</summary>
    private async Task ReadRecordPagesSequentiallyAsync(
        string id,
        string method,
        int start,
        Func<string, int?, object> buildRequest,
        Action<string, JsonElement> handlePage)
    {
        // Any exception stops paging for this record only; it is logged, and pages already passed
        // to the handler are kept.
        try
        {
            while (true)
            {
                var response = await _portalClient.CallMethodFullAsync<JsonElement>(
                    false,
                    method,
                    null,
                    buildRequest(id, start));
                // Every page, including the last one, is handed to the handler before Next is
                // checked.
                handlePage(id, response.Result);
                if (response.Next is null)
                {
                    break;
                }

                var next = response.Next.Value;
                // Stops when Next does not advance past the current offset, for example Next 50
                // after a request made with start 50.
                if (next <= start)
                {
                    break;
                }

                start = next;
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "{Method}: не удалось дочитать данные записи {Id}", method, id);
        }
    }

    /// <summary>
    /// Разбор файлов комментария таймлайна: <c>FILES</c> приходит массивом или объектом.
    /// </summary>
    internal static List<ParsedFileRef> ParseTimelineFiles(JsonElement comment)
    {
        var refs = new List<ParsedFileRef>();
        // Any TryParseFileElement success is kept, even without a URL; callers filter on the URL
        // themselves.
        if (comment.ValueKind != JsonValueKind.Object || !comment.TryGetProperty("FILES", out var filesEl))
        {
            return refs;
        }

        // FILES may be an object whose property values are the items, or an array; any other kind
        // yields nothing.
        var items = filesEl.ValueKind switch
        {
            JsonValueKind.Object => filesEl.EnumerateObject().Select(p => p.Value),
            JsonValueKind.Array => filesEl.EnumerateArray(),
            _ => Enumerable.Empty<JsonElement>()
        };
        foreach (var item in items)
        {
            if (TryParseFileElement(item, out var fileId, out var url, out var name))
            {
                refs.Add(new ParsedFileRef(fileId, name, url));
            }
        }
    
        return refs;
    }

    /// <summary>Файлы дел: массив <c>FILES</c> или storage элементы <c>STORAGE_ELEMENT_IDS</c>.</summary>
    private async Task CollectActivityFilesAsync(EntitySourceInfo src, string[] ids, List<FileResultOutputModel> list)
    {
        // Applies the same integer parsing and deduplication as the CRM field path, and returns
        // early when no ID remains.
        var ownerIds = ids
            .Select(id => int.TryParse(id, out var n) ? n : int.MinValue)
            .Where(id => id != int.MinValue)
            .Distinct()
            .ToArray();
        if (ownerIds.Length == 0)
        {
            return;
        }

        List<JsonElement> rows;
        try
        {
            // Requires the source to have OwnerTypeId, which is used as the owner type for all the
            // given owner IDs.
            rows = await GetActivityPagesAsync(
                src.OwnerTypeId!.Value,
                ownerIds,
                new[] { "ID", "OWNER_ID", "FILES", "STORAGE_ELEMENT_IDS" }
            );
        }
        catch (InvalidOperationException exception)
        {
            // Повтор запроса без поля FILES.
            _logger.LogWarning(exception, "CollectActivityFilesAsync: повтор без поля FILES");
            // An InvalidOperationException from the first request causes one retry without FILES;
            // a failure of the retry propagates.
            rows = await GetActivityPagesAsync(
                src.OwnerTypeId!.Value,
                ownerIds,
                new[] { "ID", "OWNER_ID", "STORAGE_ELEMENT_IDS" }
            );
        }

        var pending = new PendingFileList();
        foreach (var row in rows)
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Files are attributed to the owning record through OWNER_ID, not to the activity
            // itself.
            var docId = TryGetString(row, "OWNER_ID") ?? TryGetIntToString(row, "OWNER_ID") ?? "";
            // A new set is created for each activity row and passed to both calls, so FILES and
            // STORAGE_ELEMENT_IDS of the same row share it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (row.TryGetProperty("FILES", out var filesEl))
            {
                AddActivityFileElements(filesEl, docId, seen, pending);
            }

            if (row.TryGetProperty("STORAGE_ELEMENT_IDS", out var storageEl))
            {
                AddActivityFileElements(storageEl, docId, seen, pending);
            }
        }
        
        // The deferred storage references are resolved and appended after all activities have been
        // scanned.
        await AppendResolvedAsync(pending, list);
    }
}
