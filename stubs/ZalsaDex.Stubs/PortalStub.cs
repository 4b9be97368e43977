// Stand-in for a Bitrix24 portal's REST API (/rest/<method>, GET or POST, and batch) and its file
// downloads. It answers only the methods ZalsaDex calls, from the records of the JSON data file it
// is given at start, in the portal's answer shapes: {result, next, total} in pages of 50, or
// {error, error_description}. Links to files point back at this stand-in (/download/<id>).
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ZalsaDex.Stubs.ListQuery;

namespace ZalsaDex.Stubs;

/// <summary>
/// Handle checks the auth parameter, then Call sends the method name to a table of the data file.
/// List methods go through List, which applies ListQuery's filter, order, paging and select. File
/// ids in rows are replaced by link shapes built from the caller's token. A StubError thrown
/// anywhere in Call becomes an error answer; inside batch it becomes one entry of result_error.
/// </summary>
public sealed class StubError(string code, string description, int status = 400) : Exception(description)
{
    public string Code { get; } = code;

    public int Status { get; } = status;
}

public sealed partial class PortalStub(JsonObject data, TokenStore tokens)
{
    public const int PageSize = 50;

    private sealed record Caller(string Token, string BaseUrl)
    {
        public string Link(int fileId) => $"/download/{fileId}?auth={Token}";
    }

    public IResult Handle(string method, JsonObject parameters, string baseUrl)
    {
        var token = Text(Param(parameters, "auth"));
        if (!tokens.IsValid(token))
            return Results.Json(new JsonObject
            {
                ["error"] = token is null ? "NO_AUTH_FOUND" : "expired_token",
                ["error_description"] = token is null ? "Wrong authorization data" : "The access token provided has expired."
            }, statusCode: 401);
        try
        {
            // A successful answer here holds only result and, for lists, total and next; Bitrix24
            // also adds a time object with timing data to its answers, which this stub leaves out.
            return Results.Json(Call(method, parameters, new Caller(token!, baseUrl)));
        }
        catch (StubError error)
        {
            return Results.Json(new JsonObject { ["error"] = error.Code, ["error_description"] = error.Message }, statusCode: error.Status);
        }
    }

    private IEnumerable<JsonObject> Table(string name) => (data[name] as JsonArray ?? []).OfType<JsonObject>();

    private static JsonObject Result(JsonNode? result) => new() { ["result"] = result };

    private JsonObject Fields(string source) => data["fields"]?[source]?.DeepClone() as JsonObject
        ?? throw new StubError("ERROR_NOT_FOUND", $"Нет описания полей для {source}");

    [GeneratedRegex(@"^crm\.(deal|lead|contact|company)\.(fields|list)$")]
    private static partial Regex CrmEntityMethod();

    private JsonObject Call(string method, JsonObject p, Caller caller)
    {
        var crm = CrmEntityMethod().Match(method.ToLowerInvariant());
        if (crm.Success)
        {
            var entity = crm.Groups[1].Value;
            if (crm.Groups[2].Value == "fields")
                return Result(Fields(entity));
            var fileFields = FileFieldNames(Fields(entity));
            return List(Table(entity), p, row => RenderFileFields(row, fileFields, caller));
        }

        switch (method.ToLowerInvariant())
        {
            case "profile":
                // In Bitrix24, profile answers for the user the token belongs to; here it is
                // always the first record of users, whatever the token.
                return Result(Table("users").FirstOrDefault()?.DeepClone());
            case "crm.item.fields":
                return Result(new JsonObject { ["fields"] = Fields("dynamic_" + Int(Param(p, "entityTypeId"))) });
            case "crm.item.list":
            {
                var typeId = Int(Param(p, "entityTypeId"));
                var fileFields = FileFieldNames(Fields("dynamic_" + typeId));
                return List(Items(typeId), p, row => RenderFileFields(row, fileFields, caller), page => new JsonObject { ["items"] = page });
            }
            case "crm.item.file.get":
                return Result(ItemFiles(p, caller));
            case "tasks.task.getfields":
                return Result(new JsonObject { ["fields"] = Fields("task") });
            case "tasks.task.list":
                return List(Table("tasks"), p, row => row, page => new JsonObject { ["tasks"] = page });
            case "tasks.task.get":
            {
                var task = Table("tasks").FirstOrDefault(t => Int(Field(t, "id")) == Int(Param(p, "taskId")))
                    ?? throw new StubError("ERROR_CORE", "Задача не найдена или доступ к ней запрещён");
                return Result(new JsonObject { ["task"] = Select(task, Param(p, "select")) });
            }
            case "crm.status.list":
                return List(Table("statuses"), p, row => row);
            case "user.get":
                return List(Table("users"), p, row => row);
            case "crm.timeline.comment.list":
                return List(Table("timeline"), p, row => Render(row, "FILES", ids => TimelineFiles(ids, caller)));
            case "crm.activity.list":
                return List(Table("activities"), p, row => Render(row, "FILES",
                    ids => new JsonArray(ids.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["url"] = caller.Link(id) }).ToArray())));
            case "task.commentitem.getlist":
            {
                // Bitrix24's task.commentitem.getlist also takes ORDER and FILTER; this stub
                // ignores both and always sorts the task's comments by ID ascending.
                var comments = Apply(Table("taskComments").Where(c => Int(Field(c, "TASK_ID")) == Int(Param(p, "TASKID"))), null, null)
                    .Select(c => (JsonNode)Render(c, "ATTACHED_OBJECTS", ids => CommentAttachments(ids, caller))).ToArray();
                return new JsonObject { ["result"] = new JsonArray(comments), ["total"] = comments.Length };
            }
            case "im.dialog.messages.get":
                return Result(DialogMessages(p, caller));
            case "crm.documentgenerator.document.list":
                return List(Table("documents"), p, row => RenderDocument(row, caller), page => new JsonObject { ["documents"] = page });
            case "disk.file.get":
                return Result(DiskFile(Int(Param(p, "id")) ?? 0, caller));
            case "disk.attachedobject.get":
                return Result(AttachedObject(Int(Param(p, "id")) ?? 0, caller));
            case "batch":
                return Result(Batch(p, caller));
            default:
                throw new StubError("ERROR_METHOD_NOT_FOUND", "Method not found!", 404);
        }
    }

    /// <summary>A page of 50 of the filtered and ordered rows, with next and total.</summary>
    private static JsonObject List(IEnumerable<JsonObject> rows, JsonObject p, Func<JsonObject, JsonObject> render, Func<JsonArray, JsonNode>? wrap = null)
    {
        var all = Apply(rows, Param(p, "filter"), Param(p, "order"));
        var start = Math.Max(Int(Param(p, "start")) ?? 0, 0);
        var page = new JsonArray(all.Skip(start).Take(PageSize).Select(row => (JsonNode)Select(render(row), Param(p, "select"))).ToArray());
        var answer = new JsonObject { ["result"] = wrap?.Invoke(page) ?? page, ["total"] = all.Count };
        if (start + PageSize < all.Count)
            answer["next"] = start + PageSize;
        return answer;
    }

    private IEnumerable<JsonObject> Items(int? entityTypeId) => (data["items"]?[entityTypeId?.ToString() ?? ""] as JsonArray ?? []).OfType<JsonObject>();

    private static HashSet<string> FileFieldNames(JsonObject fields)
    {
        var map = fields["fields"] as JsonObject ?? fields;
        return map.Where(f => Text(f.Value?["type"])?.Equals("file", StringComparison.OrdinalIgnoreCase) == true)
            .Select(f => Key(f.Key)).ToHashSet();
    }

    private static List<int> Ids(JsonNode? node) =>
        (node is JsonArray array ? array.Select(Int) : [Int(node)]).OfType<int>().ToList();

    /// <summary>A copy of the row where the file ids of one field are replaced by their answer shape.</summary>
    private static JsonObject Render(JsonObject row, string field, Func<List<int>, JsonNode> files)
    {
        var copy = (JsonObject)row.DeepClone();
        if (copy[field] is { } ids)
            copy[field] = files(Ids(ids));
        return copy;
    }

    private JsonObject RenderFileFields(JsonObject row, HashSet<string> fileFields, Caller caller)
    {
        var copy = (JsonObject)row.DeepClone();
        foreach (var key in row.Select(p => p.Key).Where(k => fileFields.Contains(Key(k))).ToList())
        {
            var files = Ids(row[key]).Select(id => (JsonNode)CrmFile(id, caller)).ToArray();
            copy[key] = row[key] is JsonArray ? new JsonArray(files) : files.FirstOrDefault();
        }
        return copy;
    }

    private static JsonObject CrmFile(int id, Caller caller) => new()
    {
        ["id"] = id,
        ["showUrl"] = caller.Link(id),
        ["downloadUrl"] = caller.Link(id)
    };

    public JsonObject? FileRecord(int id) => Table("files").FirstOrDefault(f => Int(f["ID"]) == id);

    private JsonObject? AttachedRecord(int id) => Table("attachedObjects").FirstOrDefault(a => Int(a["ID"]) == id);

    public byte[] Content(JsonObject file) => Encoding.UTF8.GetBytes(Text(file["CONTENT"]) ?? "");

    /// <summary>The name of a disk file, or of the file behind an attached object.</summary>
    private string NameOf(int id) =>
        Text(FileRecord(id)?["NAME"]) ?? Text(FileRecord(Int(AttachedRecord(id)?["OBJECT_ID"]) ?? 0)?["NAME"]) ?? "";

    private JsonObject TimelineFiles(List<int> ids, Caller caller)
    {
        var files = new JsonObject();
        foreach (var id in ids)
            files[id.ToString()] = new JsonObject { ["id"] = id, ["name"] = NameOf(id), ["urlDownload"] = caller.Link(id) };
        return files;
    }

    private JsonObject CommentAttachments(List<int> ids, Caller caller)
    {
        var attachments = new JsonObject();
        foreach (var id in ids)
        {
            var objectId = Int(AttachedRecord(id)?["OBJECT_ID"]) ?? 0;
            attachments[id.ToString()] = new JsonObject
            {
                ["ATTACHMENT_ID"] = id.ToString(),
                ["NAME"] = NameOf(id),
                ["FILE_ID"] = objectId.ToString(),
                ["DOWNLOAD_URL"] = caller.Link(objectId)
            };
        }
        return attachments;
    }

    private JsonObject RenderDocument(JsonObject row, Caller caller)
    {
        var copy = (JsonObject)row.DeepClone();
        if (Int(copy["fileId"]) is { } fileId)
        {
            copy["downloadUrl"] = caller.BaseUrl + caller.Link(fileId);
            if (copy["pdf"]?.GetValue<bool>() == true)
                copy["pdfUrl"] = caller.BaseUrl + caller.Link(fileId);
        }
        return copy;
    }

    private JsonArray ItemFiles(JsonObject p, Caller caller)
    {
        var item = Items(Int(Param(p, "entityTypeId"))).FirstOrDefault(i => Int(Field(i, "id")) == Int(Param(p, "id")))
            ?? throw new StubError("NOT_FOUND", "Элемент не найден");
        return new JsonArray(Ids(Field(item, Text(Param(p, "fieldName")) ?? ""))
            .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = NameOf(id), ["downloadUrl"] = caller.Link(id) }).ToArray());
    }

    private JsonObject DiskFile(int id, Caller caller)
    {
        var file = FileRecord(id) ?? throw new StubError("ERROR_NOT_FOUND", $"Could not find entity with id '{id}'");
        return new JsonObject
        {
            ["ID"] = id,
            ["NAME"] = Text(file["NAME"]),
            ["SIZE"] = Content(file).Length,
            ["DOWNLOAD_URL"] = caller.BaseUrl + caller.Link(id)
        };
    }

    private JsonObject AttachedObject(int id, Caller caller)
    {
        var attached = AttachedRecord(id) ?? throw new StubError("ERROR_NOT_FOUND", $"Could not find entity with id '{id}'");
        var objectId = Int(attached["OBJECT_ID"]) ?? 0;
        var answer = new JsonObject { ["ID"] = id, ["OBJECT_ID"] = objectId, ["NAME"] = NameOf(id) };
        if (FileRecord(objectId) is not null)
            answer["DOWNLOAD_URL"] = caller.BaseUrl + caller.Link(objectId);
        return answer;
    }

    /// <summary>
    /// Messages of chat N (DIALOG_ID "chatN"), newest first: the last LIMIT, those before LAST_ID or
    /// those after FIRST_ID; files holds the files their FILE_ID params name.
    /// </summary>
    private JsonObject DialogMessages(JsonObject p, Caller caller)
    {
        var chatId = int.TryParse(Text(Param(p, "DIALOG_ID"))?.Replace("chat", ""), out var n) ? n
            : throw new StubError("DIALOG_ID_EMPTY", "Dialog ID can't be empty");
        var limit = Int(Param(p, "LIMIT")) ?? 20;
        var lastId = Int(Param(p, "LAST_ID"));
        var firstId = Int(Param(p, "FIRST_ID"));
        var messages = Table("chatMessages").Where(m => Int(m["chat_id"]) == chatId).OrderBy(m => Int(m["id"])).ToList();
        var page = firstId is { } first
            ? messages.Where(m => Int(m["id"]) > first).Take(limit)
            : messages.Where(m => lastId is null || Int(m["id"]) < lastId).TakeLast(limit);
        var list = page.Reverse().ToList();
        var files = list.SelectMany(m => Ids(m["params"]?["FILE_ID"])).Distinct().Where(id => FileRecord(id) is not null)
            .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = NameOf(id), ["urlDownload"] = caller.BaseUrl + caller.Link(id) });
        return new JsonObject
        {
            ["chat_id"] = chatId,
            ["messages"] = new JsonArray(list.Select(m => m.DeepClone()).ToArray()),
            ["files"] = new JsonArray(files.ToArray())
        };
    }

    /// <summary>batch: each cmd is its own call; answers under result, result_error, result_next, result_total.</summary>
    private JsonObject Batch(JsonObject p, Caller caller)
    {
        JsonObject results = new(), errors = new(), next = new(), totals = new();
        // Bitrix24 accepts at most 50 commands in one batch; this stub runs every command it is
        // given.
        foreach (var (key, command) in Param(p, "cmd") as JsonObject ?? [])
        {
            var text = Text(command) ?? "";
            var query = text.Contains('?') ? text[(text.IndexOf('?') + 1)..] : "";
            try
            {
                var answer = Call(text.Split('?')[0], ParseQuery(query), caller);
                results[key] = answer["result"]?.DeepClone();
                if (answer["next"] is { } n)
                    next[key] = n.DeepClone();
                if (answer["total"] is { } t)
                    totals[key] = t.DeepClone();
            }
            catch (StubError error)
            {
                errors[key] = new JsonObject { ["error"] = error.Code, ["error_description"] = error.Message };
                if (Int(Param(p, "halt")) == 1)
                    break;
            }
        }
        return new JsonObject { ["result"] = results, ["result_error"] = errors, ["result_next"] = next, ["result_total"] = totals };
    }
}
