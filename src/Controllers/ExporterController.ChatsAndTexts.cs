/*
 * Gathers file references and text records for an export from portal list methods: activity
 * attachments, generated CRM documents, task forum comments, task chat messages, timeline comments
 * and activities. Batching and paging go through ForEachRecordInBatchesAsync, which builds one
 * request per record id and hands each response page to a callback. The callbacks here write into
 * lists, sets or dictionaries owned by the caller. For tasks, forum comments are read first, and
 * only tasks with none fall back to their chat. CollectTextsAsync sorts all records, resolves
 * titles and author names, and registers one CSV as a generated file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Controllers;

public partial class ExporterController : PortalBaseController
{
	// Элементы crm.activity.list.Files: число (id без урла), объект со ссылками или строка (urlDownload/urlShow)
	static void AddActivityFileElements(JsonElement container, string documentId, HashSet<string> seen, PendingFileList pending)
	{
		// An object yields its property values and an array yields its items. Any other kind, such
		// as a bare number or string, is wrapped as a single element, so a lone id is still
		// handled.
		var elements = container.ValueKind switch
		{
			JsonValueKind.Object => container.EnumerateObject().Select(p => p.Value),
			JsonValueKind.Array => container.EnumerateArray(),
			_ => new[] { container }
		};
		foreach (var file in elements)
		{
			// Only positive integers are taken as disk ids; zero or negative numbers fall through
			// to the general parser below. The "disk:" prefix keeps these keys apart from "file:"
			// keys, so the same number in both forms is not merged.
			if (TryGetIntFromJsonElement(file, out var idOnly) && idOnly > 0)
			{
				// голый id без урла: метаданные и ссылку добирает диск
				if (seen.Add($"disk:{idOnly}"))
					pending.AddDiskFile(documentId, ActivityFieldLabel, idOnly);
				continue;
			}
			if (!TryParseFileElement(file, out var id, out var url, out var name)) continue;
			if (string.IsNullOrEmpty(url)) continue;
			// Elements without a url are dropped before their key is recorded, so a later element
			// with the same id and a url can still be added. The seen set is shared across calls,
			// so a file is deduplicated across containers.
			if (seen.Add($"file:{id}"))
				pending.AddReady(BuildFileResultFromParsed(documentId, ActivityFieldLabel, id, url, name, 0));
		}
	}

	// Все записи crm.activity.list по списку владельцев, постранично
	async Task<List<JsonElement>> GetActivityPagesAsync(int ownerTypeId, int[] ownerIds, string[] select)
	{
		var rows = new List<JsonElement>();
		// A null start asks for the first page. Afterwards it holds the offset the server returned
		// in Next.
		int? start = null;
		while (true)
		{
			var request = new ActivityListRequest
			{
				Filter = new Dictionary<string, object>
				{
					["OWNER_TYPE_ID"] = ownerTypeId,
					["@OWNER_ID"] = ownerIds
				},
				Select = select,
				Order = new Dictionary<string, string> { ["ID"] = "ASC" },
				Start = start
			};
			var response = await _portalClient.CallMethodFullAsync<JsonElement[]>(false, "crm.activity.list", null, request);
			if (response.Result != null)
				rows.AddRange(response.Result);
			// The total is the larger of the server total and the rows collected so far, so
			// progress never shows fewer items in total than already loaded.
			_listProgress.Report(ProgressStageOf("crm.activity.list"), rows.Count, (int)Math.Max(response.Total, rows.Count));
			// Stops when there is no next offset, or when it does not move past the current one,
			// with -1 standing for the first page. Example: start null gives -1 and Next 50
			// continues; then start 50 and Next 50 breaks instead of looping forever.
			if (response.Next is not int next || next <= start.GetValueOrDefault(-1)) break;
			start = next;
		}
		return rows;
	}

	// Сгенерированные документы CRM: ответ — {"documents":[...]} или массив, ссылка — pdfUrl/downloadUrl
	async Task CollectGeneratedDocumentFilesAsync(int entityTypeId, string[] ids, List<FileResultOutputModel> list)
	{
		// Non-numeric ids are dropped because the filter needs an integer entityId, so int.Parse
		// in the request factory cannot throw.
		var validIds = ids.Where(id => int.TryParse(id, out _)).ToArray();
		await ForEachRecordInBatchesAsync(validIds, "crm.documentgenerator.document.list",
			(id, start) => new DocumentListRequest
			{
				Filter = new Dictionary<string, object>
				{
					["entityTypeId"] = entityTypeId,
					["entityId"] = int.Parse(id)
				},
				Start = start
			},
			(id, page) =>
			{
				// Documents whose parsed url is empty are not exported.
				foreach (var doc in ParseGeneratedDocuments(page))
				{
					if (!string.IsNullOrEmpty(doc.Url))
						list.Add(BuildFileResultFromParsed(id, DocumentsFieldLabel, doc.FileId, doc.Url, doc.Name, 0));
				}
			});
	}

	internal static List<ParsedFileRef> ParseGeneratedDocuments(JsonElement result)
	{
		var list = new List<ParsedFileRef>();
		JsonElement arr;
		// Accepts either {"documents": [...]} or a bare array. Any other shape yields an empty
		// list.
		if (result.ValueKind == JsonValueKind.Object
			&& result.TryGetProperty("documents", out var byKey))
			arr = byKey;
		else if (result.ValueKind == JsonValueKind.Array)
			arr = result;
		else
			return list;
		// Covers a "documents" property that is present but is not an array.
		if (arr.ValueKind != JsonValueKind.Array)
			return list;
		foreach (var doc in arr.EnumerateArray())
		{
			if (doc.ValueKind != JsonValueKind.Object) continue;
			var id = GetIntFromAnyProperty(doc, ["id", "ID"]);
			var title = TryGetStringFromElement(doc, ["title", "TITLE"]);
			var pdf = TryGetStringFromElement(doc, ["pdfUrl"]);
			var download = TryGetStringFromElement(doc, ["downloadUrl"]);
			// pdfUrl wins over downloadUrl when both are set.
			var url = !string.IsNullOrEmpty(pdf) ? pdf : download;
			// Entries whose id reads as 0, or that have no url at all, are skipped.
			if (id == 0 || string.IsNullOrEmpty(url)) continue;
			// при наличии pdfUrl имени добавляется расширение .pdf
			var name = title;
			// Example: title "Contract" with a pdfUrl becomes "Contract.pdf", while "Act.PDF" is
			// left as is. With only a downloadUrl, or with an empty title, the name is not
			// changed.
			if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(pdf)
				&& !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				name += ".pdf";
			list.Add(new ParsedFileRef(id, name, url));
		}
		return list;
	}

	// Комментарии форума задач (task.commentitem.getlist). Возвращает задачи, по которым комментариев нет
	async Task<string[]> ReadForumCommentsAsync(string[] taskIds, Action<string, JsonElement> handlePage)
	{
		var covered = new HashSet<string>(StringComparer.Ordinal);
		// Ids are made distinct and numeric, so each task is requested once and int.Parse below
		// cannot throw.
		var ids = taskIds.Where(id => int.TryParse(id, out _)).Distinct().ToArray();
		await ForEachRecordInBatchesAsync(ids, "task.commentitem.getlist",
			(id, _) => new TaskCommentListRequest { TaskId = int.Parse(id, System.Globalization.CultureInfo.InvariantCulture) },
			(id, page) =>
			{
				// A task counts as covered only if at least one of its pages is a non-empty array.
				// Empty or non-array pages are neither covered nor handled.
				if (page.ValueKind != JsonValueKind.Array || page.GetArrayLength() == 0) return;
				covered.Add(id);
				handlePage(id, page);
			});
		// The result keeps input order and holds only numeric tasks. Non-numeric ids are neither
		// covered nor returned.
		return ids.Where(id => !covered.Contains(id)).ToArray();
	}

	// Чат задачи: id чата берётся из задачи, от последней страницы идём назад по LAST_ID, затем вперёд по FIRST_ID,
	// пока курсор сдвигается. Лимит страницы — 50 сообщений
	async Task ForEachTaskChatPageAsync(string[] taskIds, Action<string, JsonElement> handlePage)
	{
		var chatByTask = await GetTaskChatIdsAsync(taskIds);
		// Tasks without a positive chat id are absent from the map, so their chat is never read.
		if (chatByTask.Count == 0) return;
		// From the first page, older takes the lowest message id and newer the highest. These
		// become the starting cursors for the backward and forward walks.
		var older = new Dictionary<string, int>(StringComparer.Ordinal);
		var newer = new Dictionary<string, int>(StringComparer.Ordinal);
		await ForEachRecordInBatchesAsync(chatByTask.Keys.ToArray(), "im.dialog.messages.get",
			(taskId, _) => new DialogMessagesGetRequest
			{
				ChatId = chatByTask[taskId],
				Limit = DialogMessageLimit
			},
			(taskId, page) =>
			{
				handlePage(taskId, page);
				// A task whose first page has no usable message ids gets no cursor, so neither
				// walk visits it.
				if (TryGetChatMessageBounds(page, out var min, out var max)) { older[taskId] = min; newer[taskId] = max; }
			});
		// The backward walk runs to completion before the forward walk starts. Each walk covers
		// only the tasks present in its cursor dictionary.
		await WalkTaskChatAsync(chatByTask, older, backward: true, handlePage);
		await WalkTaskChatAsync(chatByTask, newer, backward: false, handlePage);
	}

	async Task WalkTaskChatAsync(Dictionary<string, int> chatByTask, Dictionary<string, int> cursors, bool backward, Action<string, JsonElement> handlePage)
	{
		// Each round re-requests only the tasks still moving. The counter caps each direction at
		// DialogMaxPages rounds.
		var current = cursors.Keys.ToList();
		var page = 1;
		while (current.Count > 0 && page <= DialogMaxPages)
		{
			var advanced = new List<string>();
			await ForEachRecordInBatchesAsync(current.ToArray(), "im.dialog.messages.get",
				(taskId, _) => new DialogMessagesGetRequest
				{
					ChatId = chatByTask[taskId],
					Limit = DialogMessageLimit,
					LastId = backward ? cursors[taskId] : null,
					FirstId = backward ? null : cursors[taskId]
				},
				(taskId, pageResult) =>
				{
					if (!TryGetChatMessageBounds(pageResult, out var min, out var max)) return;
					var bound = backward ? min : max;
					// A backward page must reach below the cursor and a forward page must reach
					// above it. Otherwise the chat is exhausted or the same page came back, so the
					// page is not handled. Example: cursor 500 and ids 450..499 move the cursor to
					// 450; a repeated page with min 450 stops that task.
					if (backward ? bound >= cursors[taskId] : bound <= cursors[taskId]) return;
					cursors[taskId] = bound;
					advanced.Add(taskId);
					handlePage(taskId, pageResult);
				});
			// The warning fires only in the last allowed round, and only if some tasks still
			// moved, which means their history may go on.
			if (page == DialogMaxPages && advanced.Count > 0)
				_logger.LogWarning("im.dialog.messages.get: история чата обрезана после {Pages} страниц у задач {Ids}", DialogMaxPages, string.Join(",", advanced));
			current = advanced;
			page++;
		}
	}

	async Task<Dictionary<string, int>> GetTaskChatIdsAsync(string[] taskIds)
	{
		var map = new Dictionary<string, int>(StringComparer.Ordinal);
		// Only distinct numeric task ids are requested.
		await ForEachRecordInBatchesAsync(taskIds.Where(id => int.TryParse(id, out _)).Distinct().ToArray(), "tasks.task.get",
			(id, _) => new TaskGetRequest
			{
				TaskId = int.Parse(id, System.Globalization.CultureInfo.InvariantCulture),
				Select = ["CHAT_ID"]
			},
			(id, page) =>
			{
				var chatId = ParseTaskChatId(page);
				// Tasks without a positive chat id are left out of the map.
				if (chatId > 0) map[id] = chatId;
			});
		return map;
	}

	internal static int ParseTaskChatId(JsonElement result)
	{
		if (result.ValueKind != JsonValueKind.Object) return 0;
		// Accepts a result wrapped as {"task": {...}} or the task object itself. "chatId" is
		// checked before "CHAT_ID", and 0 is returned when neither is an integer.
		var task = result.TryGetProperty("task", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : result;
		return TryGetPropertyInt(task, "chatId", out var id) || TryGetPropertyInt(task, "CHAT_ID", out id) ? id : 0;
	}

	// Сообщения чата: массив объектов в поле messages
	internal static IEnumerable<JsonElement> ChatMessages(JsonElement page)
	{
		// A missing or non-array "messages" yields nothing. Non-object entries are skipped.
		if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty("messages", out var messages)) yield break;
		if (messages.ValueKind != JsonValueKind.Array) yield break;
		foreach (var element in messages.EnumerateArray())
		{
			if (element.ValueKind != JsonValueKind.Object) continue;
			yield return element;
		}
	}

	internal static bool TryGetChatMessageBounds(JsonElement page, out int minId, out int maxId)
	{
		minId = 0;
		maxId = 0;
		var any = false;
		foreach (var m in ChatMessages(page))
		{
			if (!TryGetChatMessageId(m, out var id)) continue;
			// The any flag seeds minId from the first valid id, since a starting value of 0 would
			// never be beaten. Example: ids 7, 3, 9 give min 3 and max 9.
			if (!any || id < minId) minId = id;
			if (id > maxId) maxId = id;
			any = true;
		}
		return any;
	}

	internal static bool TryGetChatMessageId(JsonElement message, out int id) => TryGetPropertyInt(message, "id", out id) && id > 0;

	// Системные записи чата (автор 0 или непустой params.CODE) отбрасываем
	internal static bool IsSystemChatMessage(JsonElement message)
	{
		// An author_id that is missing or not numeric does not make the message system by this
		// test.
		if (message.TryGetProperty("author_id", out var author) && TryGetIntFromJsonElement(author, out var authorId) && authorId == 0) return true;
		return message.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object
			&& p.TryGetProperty("CODE", out var code) && code.ValueKind == JsonValueKind.Array && code.GetArrayLength() > 0;
	}

	internal static TextRecord? ParseChatText(string taskId, JsonElement message)
	{
		if (IsSystemChatMessage(message)) return null;
		// Messages that are empty after BBCode conversion are dropped.
		var text = TextExport.FromBbCode(TryGetString(message, "text"));
		if (text.Length == 0) return null;
		// The author is blank when author_id is missing or not positive.
		var author = TryGetPropertyInt(message, "author_id", out var id) && id > 0 ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
		return new TextRecord(taskId, CommentKind, TextExport.ParseDate(TryGetString(message, "date")), author, text);
	}

	internal static Dictionary<int, (string Name, string Url)> IndexChatFiles(JsonElement page)
	{
		var map = new Dictionary<int, (string, string)>();
		// If a file id appears twice, the later entry overwrites the earlier one.
		if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return map;
		foreach (var f in files.EnumerateArray())
		{
			if (!TryGetPropertyInt(f, "id", out var id) || id <= 0) continue;
			map[id] = (TryGetString(f, "name"), TryGetString(f, "urlDownload"));
		}
		return map;
	}

	internal static List<int> ParseChatFileIds(JsonElement message)
	{
		var ids = new List<int>();
		if (!message.TryGetProperty("params", out var pms) || pms.ValueKind != JsonValueKind.Object) return ids;
		if (!pms.TryGetProperty("FILE_ID", out var fileIds) || fileIds.ValueKind != JsonValueKind.Array) return ids;
		foreach (var f in fileIds.EnumerateArray())
		{
			// Only positive integer entries of FILE_ID are kept.
			if (TryGetIntFromJsonElement(f, out var id) && id > 0) ids.Add(id);
		}
		return ids;
	}

	static void AddChatMessageFiles(JsonElement message, IReadOnlyDictionary<int, (string Name, string Url)> files, string taskId, PendingFileList pending)
	{
		foreach (var id in ParseChatFileIds(message))
		{
			// A file that is listed in the chat's files but has no download url also goes to the
			// disk lookup.
			if (files.TryGetValue(id, out var file) && !string.IsNullOrEmpty(file.Url))
			{
				pending.AddReady(BuildFileResultFromParsed(taskId, CommentsFieldLabel, id, file.Url, file.Name, id));
				continue;
			}
			// файла нет в блоке чата: ссылку ищем на диске по id
			pending.AddDiskFile(taskId, CommentsFieldLabel, id);
		}
	}

	static bool TryGetPropertyInt(JsonElement element, string name, out int value)
	{
		value = 0;
		// Returns false, with value 0, for non-object elements or a missing property.
		return element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(name, out var p)
			&& TryGetIntFromJsonElement(p, out value);
	}

	// псевдо-поля выгрузки текстов
	internal static bool IsTextPseudoField(string field) =>
		field == PseudoFieldTimelineText || field == PseudoFieldActivityText || field == PseudoFieldCommentsText;

	// Выгрузка текстов по выбранным псевдо-полям: комментарии и чат задач, комментарии таймлайна,
	// дела; результат — один CSV на источник
	async Task CollectTextsAsync(EntitySourceInfo src, string[] ids, HashSet<string> pseudoFields, List<FileResultOutputModel> list)
	{
		var records = new List<TextRecord>();
		// Tasks get only comment texts, and dynamic sources get none. Both still reach the CSV
		// step, possibly with no records.
		if (src.IsTask)
		{
			if (pseudoFields.Contains(PseudoFieldCommentsText)) await CollectTaskCommentTextsAsync(ids, records);
		}
		else if (!src.IsDynamic)
		{
			if (pseudoFields.Contains(PseudoFieldTimelineText)) await CollectTimelineTextsAsync(src, ids, records);
			if (pseudoFields.Contains(PseudoFieldActivityText)) await CollectActivityTextsAsync(src, ids, records);
		}
		var titles = await GetEntityTitlesAsync(src, ids);
		// Only distinct, non-empty author ids are resolved.
		var authors = await GetUserNamesAsync(records.Select(r => r.AuthorId).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList());
		// Numeric entity ids sort ascending and non-numeric ones go last via long.MaxValue. Within
		// an entity, undated records come first. OrderBy is stable, so ties keep their collection
		// order. An unresolved author keeps its raw id.
		var rows = records
			.OrderBy(r => long.TryParse(r.EntityId, out var n) ? n : long.MaxValue)
			.ThenBy(r => r.Date ?? DateTimeOffset.MinValue)
			.Select(r => new TextRow(src.Label, r.EntityId, titles.GetValueOrDefault(r.EntityId, ""), r.Kind, r.Date, authors.GetValueOrDefault(r.AuthorId, r.AuthorId), r.Text))
			.ToList();
		_logger.LogInformation("{Source}: собрано текстов {Count} по {Records} записям", src.Id, rows.Count, ids.Length);
		// The file name uses the server's local time.
		var downloadUrl = _exportService.RegisterGeneratedFile(TextExport.BuildCsv(rows));
		list.Add(new FileResultOutputModel
		{
			DocumentId = "",
			FieldId = TextsFieldLabel,
			FileId = 0,
			DownloadUrl = downloadUrl,
			FileName = $"Тексты - {src.Label} - {DateTime.Now:yyyy-MM-dd HH-mm}.csv"
		});
	}

	// комментарии таймлайна: фильтр по ENTITY_ID и типу сущности
	Task CollectTimelineTextsAsync(EntitySourceInfo src, string[] ids, List<TextRecord> records) =>
		ForEachRecordInBatchesAsync(ids, "crm.timeline.comment.list",
			(id, start) => new TimelineCommentListRequest
			{
				Filter = new Dictionary<string, object>
				{
					["ENTITY_ID"] = id,
					["ENTITY_TYPE"] = src.TimelineEntityType!
				},
				Select = ["ID", "COMMENT", "CREATED", "AUTHOR_ID"],
				Order = new Dictionary<string, string> { ["ID"] = "ASC" },
				Start = start
			},
			(id, page) => records.AddRange(ParseTimelineTexts(id, page)));

	internal static IEnumerable<TextRecord> ParseTimelineTexts(string entityId, JsonElement page)
	{
		// Non-array pages and non-object items are skipped. AUTHOR_ID may be a string or a number,
		// and is blank when it is neither.
		if (page.ValueKind != JsonValueKind.Array) yield break;
		foreach (var item in page.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object) continue;
			var comment = TextExport.FromBbCode(TryGetString(item, "COMMENT"));
			if (comment.Length == 0) continue;
			yield return new TextRecord(entityId, CommentKind, TextExport.ParseDate(TryGetString(item, "CREATED")),
				TryGetString(item, "AUTHOR_ID") ?? TryGetIntToString(item, "AUTHOR_ID") ?? "", comment);
		}
	}

	// дела владельца: тема и описание; дела без текста в выгрузку не попадают
	Task CollectActivityTextsAsync(EntitySourceInfo src, string[] ids, List<TextRecord> records) =>
		ForEachRecordInBatchesAsync(ids.Where(id => int.TryParse(id, out _)).ToArray(), "crm.activity.list",
			(id, start) => new ActivityListRequest
			{
				Filter = new Dictionary<string, object>
				{
					["OWNER_TYPE_ID"] = src.OwnerTypeId!.Value,
					["OWNER_ID"] = int.Parse(id)
				},
				Select = ["ID", "TYPE_ID", "DIRECTION", "SUBJECT", "DESCRIPTION", "DESCRIPTION_TYPE", "CREATED", "AUTHOR_ID"],
				Order = new Dictionary<string, string> { ["ID"] = "ASC" },
				Start = start
			},
			(id, page) => records.AddRange(ParseActivityTexts(id, page)));

	internal static IEnumerable<TextRecord> ParseActivityTexts(string entityId, JsonElement page)
	{
		if (page.ValueKind != JsonValueKind.Array) yield break;
		foreach (var item in page.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object) continue;
			var subject = TextExport.FromBbCode(TryGetString(item, "SUBJECT"));
			var description = TextExport.FromActivityDescription(TryGetString(item, "DESCRIPTION"), TryGetString(item, "DESCRIPTION_TYPE") ?? TryGetIntToString(item, "DESCRIPTION_TYPE"));
			// Empty parts are dropped and identical parts kept once. Example: subject "Call" with
			// description "Call" gives "Call", while differing parts are joined by a newline.
			var text = string.Join("\n", new[] { subject, description }.Where(s => s.Length > 0).Distinct());
			if (text.Length == 0) continue;
			yield return new TextRecord(entityId,
				ActivityKind(TryGetString(item, "TYPE_ID") ?? TryGetIntToString(item, "TYPE_ID"), TryGetString(item, "DIRECTION") ?? TryGetIntToString(item, "DIRECTION")),
				TextExport.ParseDate(TryGetString(item, "CREATED")),
				TryGetString(item, "AUTHOR_ID") ?? TryGetIntToString(item, "AUTHOR_ID") ?? "",
				text);
		}
	}

	/// <summary>
	/// Direction refines only calls (2) and emails (4). Any other or missing type falls back to the
	/// generic label.
	/// </summary>
	internal static string ActivityKind(string? typeId, string? direction) => typeId switch
	{
		"1" => "Встреча",
		"2" => direction switch { "1" => "Звонок (входящий)", "2" => "Звонок (исходящий)", _ => "Звонок" },
		"3" => "Задача",
		"4" => direction switch { "1" => "Письмо (входящее)", "2" => "Письмо (исходящее)", _ => "Письмо" },
		_ => "Дело"
	};

	// комментарии задач: форум, а для задач без комментариев форума — сообщения чата
	async Task CollectTaskCommentTextsAsync(string[] taskIds, List<TextRecord> records)
	{
		// Forum pages are handled first. Only the returned tasks, those without forum comments,
		// are read from chat.
		var noForum = await ReadForumCommentsAsync(taskIds, (id, page) => records.AddRange(ParseTaskCommentTexts(id, page)));
		if (noForum.Length == 0) return;
		// повторно пришедшие сообщения (задача, id сообщения) пропускаем
		var seen = new HashSet<(string Task, int Id)>();
		await ForEachTaskChatPageAsync(noForum, (id, page) =>
		{
			foreach (var message in ChatMessages(page))
			{
				// The first chat page and the walk pages can overlap, so repeats are skipped.
				// Messages with no usable id are not deduplicated.
				if (TryGetChatMessageId(message, out var messageId) && !seen.Add((id, messageId))) continue;
				var record = ParseChatText(id, message);
				if (record != null) records.Add(record);
			}
		});
	}
}
