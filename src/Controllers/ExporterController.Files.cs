/*
 * Serves the HTTP endpoints of the file export: listing the exportable fields of a source,
 * collecting the files of chosen records, reporting collection progress, and starting and polling
 * the save to a folder. A source is resolved from the request's entity type or, when that is
 * absent, from the entity type kept in AppModel.State, and get-files writes the resolved id back
 * to that state. Real file fields and pseudo-fields are collected into one result list in a fixed
 * order. _listProgress is started before collection and finished afterwards, so get-files-progress
 * can be polled while get-files runs. Saving is handed to _exportService, whose status
 * get-save-status returns.
 */
using Microsoft.AspNetCore.Mvc;
using ZalsaDex.Models;
using ZalsaDex.Models.Exporter;
using ZalsaDex.Services;

namespace ZalsaDex.Controllers;

/// <summary>
/// Выгрузка файлов: поля источника, список файлов выбранных записей с прогрессом и сохранение в папку.
/// </summary>
public partial class ExporterController : PortalBaseController
{
    /// <summary>Файловые поля источника и псевдо-поля (комментарии, таймлайн, дела, документы, тексты).</summary>
    [HttpGet("get-fields")]
    public async Task<IActionResult> GetFieldsAsync([FromQuery] string? entityType)
    {
        // Both data handlers answer 400 either way: an InvalidOperationException passes its own
        // message to the client, and any other exception gets a generic server-error prefix before
        // its message.
        try
        {
            // An explicit entityType wins and null falls back to the last source saved in state; a
            // null result means the id is unknown, and the request is refused.
            var src = EntitySources.Resolve(entityType ?? AppModel.State.EntityType);
            if (src == null)
                return BadRequest(new { message = "Неизвестный источник данных" });

            // Real file fields from the source's field description come first and pseudo-fields
            // are appended after them; a text pseudo-field is typed "text" and the rest "file",
            // with the title reused as the form label.
            var fields = ParseItemFileFieldsFromJson(await GetSourceFieldsAsync(src));
            fields.AddRange(PseudoFieldsOf(src).Select(p => new FieldInfoModel
            {
                Name = p.Name,
                Type = IsTextPseudoField(p.Name) ? "text" : "file",
                Title = p.Title,
                FormLabel = p.Title
            }));
            return Ok(new { fields });
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, nameof(GetFieldsAsync));
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetFieldsAsync));
            return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
        }
    }

    /// <summary>
    /// Псевдо-поля по виду источника: у задач — комментарии, у CRM-сущностей — таймлайн, дела и
    /// документы, у смарт-процессов — дела и документы; тексты — там, где их собирает CollectTextsAsync.
    /// </summary>
    internal static IEnumerable<(string Name, string Title)> PseudoFieldsOf(EntitySourceInfo src) => src switch
    {
        { IsTask: true } => [(PseudoFieldComments, CommentsFieldLabel), (PseudoFieldCommentsText, $"{TextsFieldLabel}: {CommentsFieldLabel}")],
        { IsDynamic: true } => [(PseudoFieldActivity, ActivityFieldLabel), (PseudoFieldDocuments, DocumentsFieldLabel)],
        _ =>
        [
            (PseudoFieldTimeline, TimelineFieldLabel), (PseudoFieldActivity, ActivityFieldLabel), (PseudoFieldDocuments, DocumentsFieldLabel),
            (PseudoFieldTimelineText, $"{TextsFieldLabel}: {TimelineFieldLabel}"), (PseudoFieldActivityText, $"{TextsFieldLabel}: {ActivityFieldLabel}")
        ]
    };

    /// <summary>Файлы выбранных полей и псевдо-полей выбранных записей; ход сбора — в get-files-progress.</summary>
    [HttpPost("get-files")]
    public async Task<IActionResult> GetFilesAsync(FilesRequestModel request)
    {
        // Same resolution as get-fields: the request's type first, otherwise the type kept in
        // state.
        var src = EntitySources.Resolve(request?.EntityType ?? AppModel.State.EntityType);
        if (src == null)
            return BadRequest(new { message = "Неизвестный источник данных" });

        // Both lists are comma-separated; SplitList trims entries and drops empty ones and
        // duplicates, so "a, b,,a" gives [a, b]. Field names are then matched case-sensitively.
        var ids = SplitList(request!.DealIds);
        var selected = SplitList(request.Fields).ToHashSet(StringComparer.Ordinal);
        // Only pseudo-fields offered by this kind of source are honoured; a selected pseudo-field
        // name that belongs to another kind is ignored by Wanted below.
        var pseudoFields = PseudoFieldsOf(src).Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        // Any name starting with "__" is excluded from the real file fields; every other name goes
        // to the per-kind field collector as a portal field name.
        var fileFields = selected.Where(f => !f.StartsWith("__", StringComparison.Ordinal)).ToArray();
        // Start comes before the try and Finish is in finally, so every Start is paired with a
        // Finish, including when collection throws.
        _listProgress.Start();
        try
        {
            // The resolved source becomes the saved default for later requests that omit
            // entityType. It is saved before any collection, so it persists even when collection
            // fails.
            AppModel.State.EntityType = src.Id;
            AppModel.SaveState();
            var list = new List<FileResultOutputModel>();
            // At most one field collector runs, chosen by the kind of source: tasks first, then
            // smart processes, otherwise CRM entities. When no real fields are selected, none of
            // them runs.
            if (src.IsTask && fileFields.Length > 0)
                await CollectTaskFieldFilesAsync(ids, fileFields, list);
            else if (src.IsDynamic && fileFields.Length > 0)
                await CollectDynamicFieldFilesAsync(src, ids, fileFields, list);
            else if (fileFields.Length > 0)
                await CollectCrmFieldFilesAsync(src, ids, fileFields, list);

            // A pseudo-field is collected only when it is both selected and offered by this
            // source.
            bool Wanted(string pseudoField) => selected.Contains(pseudoField) && pseudoFields.Contains(pseudoField);
            if (Wanted(PseudoFieldComments))
                await CollectTaskCommentFilesAsync(ids, list);
            if (Wanted(PseudoFieldTimeline))
                await CollectTimelineFilesAsync(src, ids, list);
            if (Wanted(PseudoFieldActivity))
                await CollectActivityFilesAsync(src, ids, list);
            // PseudoFieldsOf never offers documents for tasks, so this branch is reached only for
            // CRM entities and smart processes, and it passes their owner type id.
            if (Wanted(PseudoFieldDocuments))
                await CollectGeneratedDocumentFilesAsync(src.OwnerTypeId!.Value, ids, list);
            // Text pseudo-fields are gathered in one call with the whole set, after all file
            // collectors, so their rows follow the file rows in the list.
            var textFields = selected.Where(f => IsTextPseudoField(f) && Wanted(f)).ToHashSet(StringComparer.Ordinal);
            if (textFields.Count > 0)
                await CollectTextsAsync(src, ids, textFields, list);

            // ids.Length counts the distinct requested records, not the records that actually had
            // files.
            _logger.LogInformation("{Source}: найдено файлов {Count} по {Records} записям", src.Id, list.Count, ids.Length);
            return Ok(new { files = list });
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, nameof(GetFilesAsync));
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetFilesAsync));
            return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
        }
        finally
        {
            _listProgress.Finish();
        }
    }

    /// <summary>
    /// Null or empty input yields an empty array; Distinct keeps the order of first occurrences.
    /// </summary>
    private static string[] SplitList(string? value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();

    [HttpGet("get-files-progress")]
    public IActionResult GetFilesProgress() => Ok(_listProgress.Snapshot());

    /// <summary>Запускает сохранение выбранных файлов в папку savePath.</summary>
    [HttpPost("save-files")]
    public IActionResult SaveFiles(FileSelectionModel selection)
    {
        try
        {
            // Only a fully qualified path is accepted, so a relative path is never resolved
            // against the working directory. A null path is treated as empty and rejected.
            if (selection == null || !Path.IsPathFullyQualified(selection.SavePath ?? ""))
                return BadRequest(new { message = "Укажите полный путь к папке для сохранения" });
            // Creates the folder and any missing parents and does nothing if it already exists; an
            // error such as an invalid path or denied access lands in the catch below.
            Directory.CreateDirectory(selection.SavePath);
            // A false result carries the reason for not starting. Success only means the export
            // was started, and the total reported is the number of selected file ids.
            if (!_exportService.TryStart(selection, selection.SavePath, out var error))
                return BadRequest(new { message = error });
            return Ok(new { message = "Экспорт запущен", total = selection.FileIds.Length });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveFiles));
            return BadRequest(new { message = "Не удалось начать сохранение: " + ex.Message });
        }
    }

    [HttpGet("get-save-status")]
    public IActionResult GetSaveStatus() => Ok(_exportService.GetStatus());
}
