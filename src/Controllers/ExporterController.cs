/*
 * Serves HTTP endpoints that read field descriptions and deal lists from the portal's REST methods
 * and turn the JSON into the app's models. get-deal-fields keeps only file-type deal fields and
 * stores them in AppModel.State. select-deal-fields then flags that stored list, so it relies on
 * get-deal-fields having filled it first. get-deals builds a filter dictionary, reads every page,
 * drops repeated IDs and then adds stage and user names through two further lookups. Each endpoint
 * returns BadRequest on failure: an InvalidOperationException passes its message through, and any
 * other exception gets a server-error prefix.
 */
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalsaDex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class ExporterController : PortalBaseController
    {
        private readonly FileExportService _exportService;
        /// <summary>
        /// Progress sink for the task paging loop. The constructor substitutes a fresh instance
        /// when none is injected, so Report can be called without a null check.
        /// </summary>
        private readonly FileListProgress _listProgress;
        internal const string PseudoFieldComments = "__comments";
        internal const string PseudoFieldTimeline = "__timeline";
        internal const string PseudoFieldActivity = "__activity";
        internal const string PseudoFieldDocuments = "__documents";
        internal const string CommentsFieldLabel = "Комментарии задачи";
        internal const string TimelineFieldLabel = "Таймлайн (комментарий)";
        internal const string ActivityFieldLabel = "Дело (активность)";
        internal const string DocumentsFieldLabel = "Документ (генератор)";

        /// <summary>Размер страницы списочных запросов к порталу.</summary>
        internal const int ListPageSize = 50;

        /// <summary>Максимум последних сообщений диалога (имя и описание файлов).</summary>
        internal const int DialogMessageLimit = 50;

        /// <summary>Защита от бесконечного цикла nextLastId / пагинации.</summary>
        private const int DialogMaxPages = 200;

        internal const string PseudoFieldTimelineText = "__timeline_text";
        internal const string PseudoFieldActivityText = "__activity_text";
        internal const string PseudoFieldCommentsText = "__comments_text";
        internal const string TextsFieldLabel = "Тексты (CSV)";
        internal const string CommentKind = "Комментарий";

        /// <summary>
        /// The listProgress parameter is optional, so the controller also works where dependency
        /// injection supplies no FileListProgress.
        /// </summary>
        public ExporterController(PortalClient portalClient, Microsoft.Extensions.Logging.ILogger<ExporterController> logger, FileExportService exportService, FileListProgress? listProgress = null)
            : base(portalClient, logger)
        {
            _exportService = exportService;
            _listProgress = listProgress ?? new FileListProgress();
        }

        /// <summary>
        /// Served as GET api/Exporter/get-deal-fields, because [controller] resolves to the class
        /// name without its suffix.
        /// </summary>
        [HttpGet("get-deal-fields")]
        public async Task<IActionResult> GetDealFieldsAsync()
        {
            try
            {
                var result = await _portalClient.CallMethodAsync<JsonElement>(isGet: true, "crm.deal.fields");
                var list = ParseDealFieldsFromJson(result);
                // Replaces the stored list with newly built models, so IsSelected flags set on the
                // previous list objects are not carried over; SaveState then persists the
                // replacement.
                AppModel.State.DealFields = new DealFieldStoreModel { DealFields = list };
                AppModel.SaveState();
                return Ok(new { fields = list });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, nameof(GetDealFieldsAsync));
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(GetDealFieldsAsync));
                return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
            }
        }

        /// <summary>
        /// Expects an object keyed by field code and keeps only entries whose type is "file" in any
        /// letter case. Title falls back to the code. FormLabel falls back to the title, then to
        /// the code. Example: "UF_X": {"type":"FILE","title":""} yields Name, Title and FormLabel
        /// all equal to "UF_X". A non-object payload gives an empty list rather than an error.
        /// </summary>
        internal static List<FieldInfoModel> ParseDealFieldsFromJson(JsonElement result)
        {
            var list = new List<FieldInfoModel>();
            if (result.ValueKind != JsonValueKind.Object)
                return list;
            foreach (var p in result.EnumerateObject())
            {
                var v = p.Value;
                if (v.ValueKind != JsonValueKind.Object)
                    continue;
                var ftype = TryGetStringFromElement(v, "type", "TYPE");
                if (!string.Equals(ftype, "file", StringComparison.OrdinalIgnoreCase))
                    continue;
                var title = TryGetStringFromElement(v, "title", "TITLE");
                var formLabel = TryGetStringFromElement(v, "formLabel", "FORM_LABEL");
                list.Add(new FieldInfoModel
                {
                    Name = p.Name,
                    Type = "file",
                    Title = string.IsNullOrEmpty(title) ? p.Name : title,
                    FormLabel = string.IsNullOrEmpty(formLabel) ? (string.IsNullOrEmpty(title) ? p.Name : title) : formLabel
                });
            }
            return list;
        }

        /// <summary>Список полей для конструктора условий фильтра.</summary>
        [HttpGet("get-filter-fields")]
        public async Task<IActionResult> GetFilterFieldsAsync([FromQuery] string? entityType)
        {
            try
            {
                // An entityType given in the query takes precedence over the source saved in
                // state. A name that Resolve cannot map produces a 400 before any portal call is
                // made.
                var et = EntitySources.Resolve(entityType ?? AppModel.State.EntityType);
                if (et == null)
                    return BadRequest(new { message = "Неизвестный источник данных" });

                var list = ParseFilterFieldsFromJson(await GetSourceFieldsAsync(et));
                return Ok(new { fields = list });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, nameof(GetFilterFieldsAsync));
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(GetFilterFieldsAsync));
                return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
            }
        }

        /// <summary>Описание полей источника: задачи и смарт-процессы — POST с телом, CRM-сущности — GET.</summary>
        private async Task<JsonElement> GetSourceFieldsAsync(EntitySourceInfo et)
        {
            // Task sources send a POST whose body is only an AuthOnlyRequest. Dynamic sources send
            // a POST carrying EntityTypeId, and the ! assumes IsDynamic always comes with an id.
            // Every other source uses a plain GET.
            if (et.IsTask)
                return await _portalClient.CallMethodAsync<JsonElement>(isGet: false, et.FieldsMethod, fields: null, selectModel: new AuthOnlyRequest());
            if (et.IsDynamic)
                return await _portalClient.CallMethodAsync<JsonElement>(isGet: false, et.FieldsMethod, fields: null, selectModel: new CrmItemFieldsRequest { EntityTypeId = et.EntityTypeId!.Value });
            return await _portalClient.CallMethodAsync<JsonElement>(isGet: true, et.FieldsMethod);
        }

        internal static List<FilterFieldModel> ParseFilterFieldsFromJson(JsonElement result)
        {
            var list = new List<FilterFieldModel>();
            if (result.ValueKind != JsonValueKind.Object)
                return list;
            // Uses the nested "fields" object when the response wraps its descriptions in one;
            // otherwise the top-level object is itself the field map.
            var root = result.TryGetProperty("fields", out var fieldsEl) && fieldsEl.ValueKind == JsonValueKind.Object ? fieldsEl : result;
            foreach (var p in root.EnumerateObject())
            {
                var v = p.Value;
                if (v.ValueKind != JsonValueKind.Object)
                    continue;
                // A field with no type is treated as "string". The exclusion check runs on the raw
                // value, before it is lowercased for the model.
                var type = TryGetStringFromElement(v, "type", "TYPE") ?? "string";
                if (NonFilterableFieldTypes.Contains(type))
                    continue;
                // The ?? operator falls through only on null, not on "". Example: title "",
                // formLabel "X" and listLabel "Y" give Title "Y", because the empty title stops
                // the chain and the later empty check picks listLabel.
                var title = TryGetStringFromElement(v, "title", "TITLE") ?? TryGetStringFromElement(v, "formLabel", "FORM_LABEL");
                var listLabel = TryGetStringFromElement(v, "listLabel", "LIST_LABEL");
                list.Add(new FilterFieldModel
                {
                    Name = p.Name,
                    Type = type.ToLowerInvariant(),
                    Title = string.IsNullOrEmpty(title) ? (string.IsNullOrEmpty(listLabel) ? p.Name : listLabel) : title,
                    Items = ParseFilterFieldItems(v)
                });
            }
            return list;
        }

        /// <summary>
        /// Reads choice lists in two shapes: an "items" array of objects with ID/VALUE (string or
        /// integer ID), or a "values" object that maps ids to labels. "items" wins whenever it is
        /// an array, even an empty one. Example: values {"Y":"Yes","N":""} gives (Y,Yes) and (N,N).
        /// The method returns null, never an empty list, when nothing is collected or neither shape
        /// is present.
        /// </summary>
        internal static List<FilterFieldItemModel>? ParseFilterFieldItems(JsonElement field)
        {
            if (field.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                var items = new List<FilterFieldItemModel>();
                foreach (var it in itemsEl.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object)
                        continue;
                    var id = TryGetString(it, "ID") ?? TryGetString(it, "id") ?? TryGetIntToString(it, "ID") ?? TryGetIntToString(it, "id");
                    var value = TryGetString(it, "VALUE") ?? TryGetString(it, "value");
                    if (!string.IsNullOrEmpty(id))
                        items.Add(new FilterFieldItemModel { Id = id, Value = string.IsNullOrEmpty(value) ? id : value });
                }
                return items.Count > 0 ? items : null;
            }
            if (field.TryGetProperty("values", out var valuesEl) && valuesEl.ValueKind == JsonValueKind.Object)
            {
                var items = new List<FilterFieldItemModel>();
                foreach (var kv in valuesEl.EnumerateObject())
                {
                    // Non-string labels keep their raw JSON text, so the number 3 becomes "3".
                    var val = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : kv.Value.ToString();
                    items.Add(new FilterFieldItemModel { Id = kv.Name, Value = string.IsNullOrEmpty(val) ? kv.Name : val! });
                }
                return items.Count > 0 ? items : null;
            }
            return null;
        }

        /// <summary>
        /// Turns each condition into a portal filter key by prefixing the field with its operator;
        /// "=" uses the bare field name. Example: Field "STAGE_ID", Operator "&gt;=", Value " 5 "
        /// sets filter["&gt;=STAGE_ID"] = "5". Conditions with a blank field or value, a field
        /// outside ASCII letters, digits and underscore, or an operator not in
        /// AllowedFilterOperators are skipped silently. A later condition with the same key
        /// overwrites an earlier one or a key already put in the dictionary.
        /// </summary>
        internal static void ApplyFilterConditions(Dictionary<string, object?> filter, List<FilterConditionModel>? conditions)
        {
            if (conditions == null)
                return;
            foreach (var c in conditions)
            {
                if (c == null)
                    continue;
                var fieldName = c.Field?.Trim();
                // Only a null operator defaults to "=". A whitespace-only operator trims to "" and
                // must then pass the allowed-set check on its own.
                var op = c.Operator?.Trim() ?? "=";
                var val = c.Value?.Trim();
                if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(val))
                    continue;
                if (!Regex.IsMatch(fieldName, @"^[A-Za-z0-9_]+$"))
                    continue;
                if (!AllowedFilterOperators.Contains(op))
                    continue;
                var key = op == "=" ? fieldName : op + fieldName;
                filter[key] = val;
            }
        }

        /// <summary>
        /// Compares by code when the field has one and falls back to Title otherwise. Both
        /// comparisons ignore letter case.
        /// </summary>
        internal static bool FieldMatches(FieldInfoModel field, string selected)
        {
            if (!string.IsNullOrEmpty(field.Name))
                return field.Name.Equals(selected, StringComparison.OrdinalIgnoreCase);
            return field.Title.Equals(selected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first key that is present, even when its value is JSON null; later keys are
        /// then not tried. GetString throws InvalidOperationException for numbers or objects, and
        /// the endpoints report that through their warning branch.
        /// </summary>
        private static string? TryGetStringFromElement(JsonElement el, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (el.TryGetProperty(k, out var v))
                    return v.GetString();
            }
            return null;
        }

        [HttpPost("select-deal-fields")]
        public IActionResult SelectDealFields(DealFieldSelectionModel selectionModel)
        {
            try
            {
                // Rejects an empty selection before touching state, so stored flags are never
                // cleared by an empty request.
                if (selectionModel == null || selectionModel.FieldNames == null || selectionModel.FieldNames.Length == 0)
                {
                    _logger.LogWarning("SelectDealFields: пустой выбор полей");
                    return BadRequest(new { message = "Необходимо указать хотя бы одно поле" });
                }

                // Each stored field's flag is recomputed, so a field not named in the request is
                // deselected; requested names that match no field are ignored.
                foreach (var field in AppModel.State.DealFields.DealFields)
                    field.IsSelected = selectionModel.FieldNames.Any(x => FieldMatches(field, x));

                AppModel.SaveState();
                return Ok(new { message = "OK" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(SelectDealFields));
                return BadRequest(new { message = ex is InvalidOperationException ? ex.Message : "Внутренняя ошибка сервера: " + ex.Message });
            }
        }

        [HttpPost("get-deals")]
        public async Task<IActionResult> GetDealsAsync(DealFilterModel dealFilter)
        {
            var filter = new Dictionary<string, object?>();
            if (dealFilter != null)
            {
                if (!string.IsNullOrEmpty(dealFilter.TitleContains))
                    filter["%TITLE"] = dealFilter.TitleContains;
                if (dealFilter.CreatedAfter.HasValue)
                    filter[">=DATE_CREATE"] = dealFilter.CreatedAfter.Value.ToString("yyyy-MM-dd HH:mm:ss");
                // Moves to the last moment of the chosen day so the whole day is included. A
                // midnight value becomes 23:59:59.999, which the format prints as 23:59:59.
                if (dealFilter.CreatedBefore.HasValue)
                    filter["<=DATE_CREATE"] = dealFilter.CreatedBefore.Value.AddDays(1).AddMilliseconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
                // Runs after the built-in keys, so a condition on the same key replaces them.
                ApplyFilterConditions(filter, dealFilter.Conditions);
            }
            // Ascending order by ID keeps page offsets stable between requests. A null Start
            // requests the first page.
            var request = new DealListRequest
            {
                Select = new[] { "ID", "TITLE", "DATE_CREATE", "DATE_MODIFY", "STAGE_ID", "ASSIGNED_BY_ID", "OPPORTUNITY" },
                Filter = filter,
                Order = new Dictionary<string, string> { ["ID"] = "ASC" },
                Start = null
            };
            try
            {
                var all = await GetAllPagesAsync(request, "crm.deal.list");
                var deals = new List<DealOutputModel>();
                foreach (var el in all)
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    // The portal may send IDs as strings or numbers, so both forms are tried. A
                    // row with neither keeps an empty Id.
                    var id = TryGetString(el, "ID") ?? TryGetIntToString(el, "ID") ?? "";
                    var title = TryGetString(el, "TITLE") ?? "";
                    var dateCreate = TryGetDateTime(el, "DATE_CREATE");
                    var dateModify = TryGetDateTime(el, "DATE_MODIFY");
                    var stageId = TryGetString(el, "STAGE_ID") ?? TryGetIntToString(el, "STAGE_ID");
                    var assignedById = TryGetString(el, "ASSIGNED_BY_ID") ?? TryGetIntToString(el, "ASSIGNED_BY_ID");
                    var opportunity = TryGetDecimal(el, "OPPORTUNITY");
                    if (!opportunity.HasValue)
                        opportunity = TryGetDecimal(el, "opportunity");
                    deals.Add(new DealOutputModel
                    {
                        Id = id,
                        Title = title,
                        DateCreate = dateCreate ?? DateTime.MinValue,
                        DateModify = dateModify,
                        StageId = stageId,
                        AssignedById = assignedById,
                        Opportunity = opportunity
                    });
                }
                // Distinct ids keep the two name lookups to one entry per stage or user. A deal
                // whose id is absent from the returned maps keeps StageTitle or AssignedByName
                // unset.
                var stageIds = deals.Where(d => !string.IsNullOrEmpty(d.StageId)).Select(d => d.StageId!).Distinct().ToList();
                var assignedIds = deals.Where(d => !string.IsNullOrEmpty(d.AssignedById)).Select(d => d.AssignedById!).Distinct().ToList();
                var stageNames = await GetStatusNamesAsync("DEAL_STAGE", stageIds);
                var userNames = await GetUserNamesAsync(assignedIds);
                foreach (var d in deals)
                {
                    if (d.StageId != null && stageNames.TryGetValue(d.StageId, out var sn))
                        d.StageTitle = sn;
                    if (d.AssignedById != null && userNames.TryGetValue(d.AssignedById, out var un))
                        d.AssignedByName = un;
                }
                return Ok(new { deals });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, nameof(GetDealsAsync));
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(GetDealsAsync));
                return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
            }
        }

        /// <summary>
        /// Accepts only JSON strings and returns null for numbers, which is why callers pair it
        /// with TryGetIntToString.
        /// </summary>
        private static string? TryGetString(JsonElement el, string name)
        {
            return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Handles integer numbers only; fractional numbers and strings yield null.
        /// </summary>
        private static string? TryGetIntToString(JsonElement el, string name)
        {
            if (el.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i))
                    return i.ToString();
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l))
                    return l.ToString();
            }
            return null;
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, and DateTimeStyles.None converts a string
        /// that carries an offset to local time. Integer numbers are read as Unix seconds and
        /// returned as UTC.
        /// </summary>
        internal static DateTime? TryGetDateTime(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v)) return null;
            if (v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var ts))
                return DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;
            return null;
        }

        /// <summary>
        /// Null, missing and blank values give null. For strings, a strict invariant parse is tried
        /// first; if that fails, commas become dots and spaces are removed. Example: "1 500,50"
        /// fails the first parse and then reads as 1500.50.
        /// </summary>
        internal static decimal? TryGetDecimal(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v)) return null;
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (string.IsNullOrWhiteSpace(s)) return null;
                if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var invD)) return invD;
                var normalized = s.Replace(",", ".").Replace(" ", "");
                if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedD)) return parsedD;
            }
            return null;
        }

        /// <summary>
        /// Maps portal task status codes 1 to 7 to Russian titles after trimming, so " 5 " gives
        /// "Завершена". Any other value, such as "9", is returned as received, untrimmed. Null or
        /// empty input gives null.
        /// </summary>
        internal static string? GetTaskStatusTitle(string? status)
        {
            if (string.IsNullOrEmpty(status)) return null;
            return status.Trim() switch
            {
                "1" => "Новая",
                "2" => "Ждёт выполнения",
                "3" => "Выполняется",
                "4" => "Ждёт контроля",
                "5" => "Завершена",
                "6" => "Отложена",
                "7" => "Отклонена",
                _ => status
            };
        }

        /// <summary>Пакетная загрузка страниц: после первой известно Total; start 50,100,...</summary>
        private async Task<List<JsonElement>> GetAllPagesAsync(DealListRequest request, string method)
        {
            // The request object is reused and mutated, so Start is reset to fetch the first page
            // even if an earlier call left an offset on it.
            request.Start = null;
            var first = await _portalClient.CallMethodFullAsync<JsonElement[]>(isGet: false, method, fields: null, selectModel: request);
            var rows = new List<JsonElement>(first.Result ?? Array.Empty<JsonElement>());

            // When the reported total does not exceed the next offset, page offsets cannot be
            // computed ahead, so the method follows next links one by one. When Next is absent,
            // neither branch runs and only the first page is returned.
            if (first.Next is { } nextStart && first.Total <= nextStart)
            {
                await ReadRemainingPagesSequentiallyAsync(request, method, nextStart, rows);
            }
            else if (first.Next is { } step && step > 0)
            {
                // Example: Total 230 and Next 50 give offsets 50, 100, 150 and 200, which are sent
                // in groups of at most BatchCommandLimit commands.
                var starts = new List<int>();
                for (var s = step; s < first.Total; s += step)
                    starts.Add(s);

                foreach (var chunk in starts.Chunk(PortalClient.BatchCommandLimit))
                {
                    var batch = new Dictionary<string, string>();
                    foreach (var s in chunk)
                    {
                        // Start is set on the shared request just before each Command call because
                        // the returned command string captures the offset at that moment.
                        request.Start = s;
                        batch[$"p{s}"] = BatchResult.Command(method, request);
                    }

                    var batchResult = await _portalClient.CallBatchAsync(batch);
                    foreach (var s in chunk)
                    {
                        var key = $"p{s}";
                        // Any failed page aborts the whole listing with an
                        // InvalidOperationException, whose message the endpoint returns. A missing
                        // or non-array result for a page is skipped.
                        if (batchResult.Errors.TryGetValue(key, out var err))
                            throw new InvalidOperationException("Ошибка Bitrix24: " + err);
                        if (batchResult.Results.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Array)
                            foreach (var x in el.EnumerateArray())
                                rows.Add(x);
                    }
                }
            }

            // Overlapping pages are merged before logging, so the logged count is the number of
            // rows after duplicates are removed.
            rows = DistinctById(rows);
            LogListTotals(method, first.Total, rows.Count);
            return rows;
        }

        /// <summary>Страницы 2 и далее не параллельно, пока портал продолжает выдавать next.</summary>
        private async Task ReadRemainingPagesSequentiallyAsync(DealListRequest request, string method, int start, List<JsonElement> rows)
        {
            while (true)
            {
                request.Start = start;
                var pageFull = await _portalClient.CallMethodFullAsync<JsonElement[]>(isGet: false, method, fields: null, selectModel: request);
                if (pageFull.Result != null)
                    rows.AddRange(pageFull.Result);
                // Stops when the portal stops sending next or sends an offset that does not move
                // forward, which prevents repeating the same page forever.
                if (pageFull.Next is not { } next || next <= start)
                    break;
                start = next;
            }
        }

        /// <summary>Portal may return overlapping pages when order/filter is ambiguous; keep first occurrence per ID.</summary>
        internal static List<JsonElement> DistinctById(List<JsonElement> rows)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<JsonElement>(rows.Count);
            foreach (var el in rows)
            {
                // Rows that are not objects or have no ID are always kept. IDs compare ordinally,
                // so "7" and "07" count as different.
                var id = el.ValueKind != JsonValueKind.Object
                    ? null
                    : TryGetString(el, "ID") ?? TryGetIntToString(el, "ID") ?? TryGetString(el, "id") ?? TryGetIntToString(el, "id");
                if (id != null && !seen.Add(id))
                    continue;
                result.Add(el);
            }
            return result;
        }

        /// <summary>tasks.task.list: элементы в result.tasks, пагинация по start, пока портал выдаёт next.</summary>
        private async Task<List<JsonElement>> GetAllTaskPagesAsync(TaskListRequest request)
        {
            var rows = new List<JsonElement>();
            // Holds the total from the most recent page, which is the value logged at the end.
            long total = 0;
            int? start = null;

            while (true)
            {
                request.Start = start;
                var page = await _portalClient.CallMethodFullAsync<JsonElement>(
                    isGet: false,
                    "tasks.task.list",
                    fields: null,
                    selectModel: request);

                total = page.Total;
                if (page.Result.ValueKind == JsonValueKind.Object)
                {
                    if (page.Result.TryGetProperty("tasks", out var tasksEl) &&
                        tasksEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in tasksEl.EnumerateArray())
                            rows.Add(el);
                    }
                }

                // The denominator is the larger of the reported total and the rows gathered, so
                // the reported count never exceeds the reported total.
                _listProgress.Report(ProgressStageOf("tasks.task.list"), rows.Count, (int)Math.Max(total, rows.Count));

                // On the first page start is null and counts as -1, so a next of 0 still
                // continues. A next equal to the current start ends the loop.
                if (page.Next is not { } next || next <= (start ?? -1))
                    break;
                start = next;
            }

            LogListTotals("tasks.task.list", total, rows.Count);
            return rows;
        }

        /// <summary>
        /// Logs with named placeholders so the portal's total and the received count can be
        /// compared in structured logs.
        /// </summary>
        private void LogListTotals(string method, long portalTotal, int receivedCount)
        {
            _logger.LogInformation("{Method}: портал сообщил total={Total}, получено строк {Received}",
                method, portalTotal, receivedCount);
        }
    }
}
