/*
 * Data shapes of the exporter. EntitySourceInfo describes one export source and derives the list
 * fields to use for it. The remaining classes are JSON contracts exchanged with the client, and
 * their wire names are fixed by JsonPropertyName, so renaming a C# property leaves the JSON
 * unchanged. File collection produces FileResultOutputModel rows, and a save request arrives as
 * FileSelectionModel, whose arrays share positions, one per file.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalsaDex.Models.Exporter
{
    /// <summary>
    /// Источник выгрузки: CRM-сущность, задачи или смарт-процесс, и методы портала для него.
    /// </summary>
    public class EntitySourceInfo
    {
        /// <summary>
        /// Id is the value kept in state and passed as entityType, such as deal, task or dynamic_N.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Names of the portal methods that describe this source's fields and list its records.
        /// </summary>
        public string FieldsMethod { get; set; } = string.Empty;

        public string ListMethod { get; set; } = string.Empty;

        /// <summary>ENTITY_TYPE комментариев таймлайна.</summary>
        public string? TimelineEntityType { get; set; }

        /// <summary>OWNER_TYPE_ID дел и генератора документов.</summary>
        public int? OwnerTypeId { get; set; }

        /// <summary>ENTITY_ID справочника crm.status.list со стадиями или статусами.</summary>
        public string? StatusDictionaryId { get; set; }

        /// <summary>Поле названия записи, если оно не TITLE.</summary>
        public string? TitleFilterField { get; set; }

        /// <summary>
        /// IsTask and IsDynamic choose the collectors and pseudo-fields in the controller, which
        /// tests IsTask first; with both false, the source is handled as a CRM entity.
        /// </summary>
        public bool IsTask { get; set; }

        /// <summary>
        /// IsDynamic also switches the derived list fields to stageId and createdTime. Otherwise
        /// StatusDictionaryId "DEAL_STAGE" gives STAGE_ID and "STATUS" gives STATUS_ID. Any other
        /// value, null included, gives an empty StatusField, meaning the source has no status
        /// column, and the creation filter uses DATE_CREATE.
        /// </summary>
        public bool IsDynamic { get; set; }

        public int? EntityTypeId { get; set; }

        /// <summary>Поле названия в списке записей.</summary>
        public string TitleField => TitleFilterField ?? "TITLE";

        /// <summary>Поле стадии или статуса в списке записей; пустое — у источника его нет.</summary>
        public string StatusField => IsDynamic ? "stageId" : StatusDictionaryId switch
        {
            "DEAL_STAGE" => "STAGE_ID",
            "STATUS" => "STATUS_ID",
            _ => string.Empty,
        };

        /// <summary>Поле даты создания для фильтра списка.</summary>
        public string CreatedFilterField => IsDynamic ? "createdTime" : "DATE_CREATE";
    }

    /// <summary>
    /// One selectable field as sent to the client; for pseudo-fields get-fields sets Type to "file"
    /// or "text".
    /// </summary>
    public class FieldInfoModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("formLabel")]
        public string FormLabel { get; set; } = string.Empty;

        /// <summary>
        /// get-fields leaves it false.
        /// </summary>
        [JsonPropertyName("isSelected")]
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// A stored list of fields, kept under the dealFields key.
    /// </summary>
    public class DealFieldStoreModel
    {
        [JsonPropertyName("dealFields")]
        public List<FieldInfoModel> DealFields { get; set; } = new();
    }

    /// <summary>
    /// FieldNames is null when the client sends no list.
    /// </summary>
    public class DealFieldSelectionModel
    {
        [JsonPropertyName("fieldNames")]
        public string[]? FieldNames { get; set; }
    }

    /// <summary>
    /// A filterable field; Items stays null for fields without a fixed list of values.
    /// </summary>
    public class FilterFieldModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("items")]
        public List<FilterFieldItemModel>? Items { get; set; }
    }

    /// <summary>
    /// One choice of a list field: the id used in filters and the value shown to the user.
    /// </summary>
    public class FilterFieldItemModel
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>Условие фильтра: поле, оператор (=, !, %, &gt;, &gt;=, &lt;, &lt;=) и значение.</summary>
    public class FilterConditionModel
    {
        /// <summary>
        /// All three parts are nullable, so an incomplete condition can arrive from the client.
        /// </summary>
        [JsonPropertyName("field")]
        public string? Field { get; set; }

        [JsonPropertyName("operator")]
        public string? Operator { get; set; }

        [JsonPropertyName("value")]
        public string? Value { get; set; }
    }

    /// <summary>
    /// Dates arrive as DateTime values; GetTaskRowsAsync turns them into whole-day bounds and
    /// ignores their time part.
    /// </summary>
    public class DealFilterModel
    {
        [JsonPropertyName("titleContains")]
        public string? TitleContains { get; set; }

        [JsonPropertyName("createdAfter")]
        public DateTime? CreatedAfter { get; set; }

        [JsonPropertyName("createdBefore")]
        public DateTime? CreatedBefore { get; set; }

        [JsonPropertyName("conditions")]
        public List<FilterConditionModel>? Conditions { get; set; }
    }

    /// <summary>
    /// The same criteria, plus the source whose records are listed.
    /// </summary>
    public class EntityListFilterModel : DealFilterModel
    {
        /// <summary>Источник: deal, lead, contact, company, task или dynamic_N.</summary>
        [JsonPropertyName("source")]
        public string? Source { get; set; }
    }

    /// <summary>
    /// One record row for the list: DateCreate is required, while the modification date, stage,
    /// responsible person and amount are optional.
    /// </summary>
    public class DealOutputModel
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("dateCreate")]
        public DateTime DateCreate { get; set; }

        [JsonPropertyName("dateModify")]
        public DateTime? DateModify { get; set; }

        [JsonPropertyName("stageId")]
        public string? StageId { get; set; }

        [JsonPropertyName("stageTitle")]
        public string? StageTitle { get; set; }

        [JsonPropertyName("assignedById")]
        public string? AssignedById { get; set; }

        [JsonPropertyName("assignedByName")]
        public string? AssignedByName { get; set; }

        [JsonPropertyName("opportunity")]
        public decimal? Opportunity { get; set; }
    }

    /// <summary>Найденный файл: запись, поле, id файла, ссылка и имя; DiskFileId — для свежей ссылки.</summary>
    public class FileResultOutputModel
    {
        [JsonPropertyName("documentId")]
        public string DocumentId { get; set; } = string.Empty;

        [JsonPropertyName("fieldId")]
        public string FieldId { get; set; } = string.Empty;

        /// <summary>
        /// FileId is 0 when the file is known only by its link, as TryParseFileElement produces for
        /// a plain link string.
        /// </summary>
        [JsonPropertyName("fileId")]
        public int FileId { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("fileName")]
        public string? FileName { get; set; }

        /// <summary>
        /// DiskFileId is 0 when no disk file is known; BuildFileResultFromParsed uses 0 unless a
        /// value is passed.
        /// </summary>
        [JsonPropertyName("diskFileId")]
        public int DiskFileId { get; set; }
    }

    /// <summary>
    /// Файлы для сохранения: массивы по одному элементу на файл, папка сохранения; Done и SavedPaths
    /// заполняет экспорт.
    /// </summary>
    public class FileSelectionModel
    {
        /// <summary>
        /// FileIds and Urls are non-null arrays, and save-files reports FileIds.Length as the
        /// total. The nullable arrays are optional extras at the same positions.
        /// </summary>
        [JsonPropertyName("fileIds")]
        public string[] FileIds { get; set; } = [];

        [JsonPropertyName("urls")]
        public string[] Urls { get; set; } = [];

        [JsonPropertyName("diskFileIds")]
        public int[]? DiskFileIds { get; set; }

        [JsonPropertyName("fileNames")]
        public string[]? FileNames { get; set; }

        [JsonPropertyName("sourceLabels")]
        public string[]? SourceLabels { get; set; }

        [JsonPropertyName("documentIds")]
        public string[]? DocumentIds { get; set; }

        [JsonPropertyName("documentTitles")]
        public string[]? DocumentTitles { get; set; }

        [JsonPropertyName("fieldLabels")]
        public string[]? FieldLabels { get; set; }

        [JsonPropertyName("groupByRecord")]
        public bool GroupByRecord { get; set; }

        [JsonPropertyName("savePath")]
        public string SavePath { get; set; } = string.Empty;

        /// <summary>
        /// Done and SavedPaths start empty on every request.
        /// </summary>
        [JsonPropertyName("done")]
        public int[] Done { get; set; } = [];

        [JsonPropertyName("savedPaths")]
        public string?[] SavedPaths { get; set; } = [];
    }
}
