/*
 * Request bodies for the portal's REST methods, serialized with System.Text.Json. Each one derives
 * from PortalBaseRequest, so the auth token travels in the same body. Optional members use
 * WhenWritingNull, so unset filters, ordering or paging are left out of the JSON instead of being
 * sent as null. The empty subclasses of PortalListRequest add no fields and only give each list
 * method its own type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalsaDex.Models.Exporter
{
    /// <summary>
    /// Тело запроса к порталу; PortalClient подставляет в AuthToken токен доступа.
    /// </summary>
    public class PortalBaseRequest
    {
        /// <summary>
        /// The auth key is omitted from the body while AuthToken is null.
        /// </summary>
        [JsonPropertyName("auth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AuthToken { get; set; }
    }

    /// <summary>Запрос без параметров, только с токеном.</summary>
    public class AuthOnlyRequest : PortalBaseRequest
    {
    }

    /// <summary>Списочный запрос: select, filter, order и смещение start.</summary>
    public class PortalListRequest : PortalBaseRequest
    {
        /// <summary>
        /// With select, filter and order all null, the list body carries only the token and any
        /// start.
        /// </summary>
        [JsonPropertyName("select")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[]? Select { get; set; }

        [JsonPropertyName("filter")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, object>? Filter { get; set; }

        [JsonPropertyName("order")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? Order { get; set; }

        /// <summary>
        /// Paging offset; when it is null, the start key is left out entirely.
        /// </summary>
        [JsonPropertyName("start")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Start { get; set; }
    }

    /// <summary>crm.&lt;entity&gt;.list и прочие списки со схемой select/filter/order/start.</summary>
    public class DealListRequest : PortalListRequest
    {
    }

    /// <summary>tasks.task.list.</summary>
    public class TaskListRequest : PortalListRequest
    {
    }

    /// <summary>crm.timeline.comment.list.</summary>
    public class TimelineCommentListRequest : PortalListRequest
    {
    }

    /// <summary>crm.activity.list.</summary>
    public class ActivityListRequest : PortalListRequest
    {
    }

    /// <summary>crm.documentgenerator.document.list.</summary>
    public class DocumentListRequest : PortalListRequest
    {
    }

    /// <summary>crm.item.list: элементы смарт-процесса (и списки CRM-сущностей).</summary>
    public class CrmItemListRequest : PortalListRequest
    {
        /// <summary>
        /// Nullable, so a list request without a type id sends no entityTypeId key.
        /// </summary>
        [JsonPropertyName("entityTypeId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? EntityTypeId { get; set; }
    }

    /// <summary>crm.item.fields.</summary>
    public class CrmItemFieldsRequest : PortalBaseRequest
    {
        /// <summary>
        /// Always written, even when 0, unlike the nullable entityTypeId of CrmItemListRequest.
        /// </summary>
        [JsonPropertyName("entityTypeId")]
        public int EntityTypeId { get; set; }
    }

    /// <summary>task.commentitem.getlist.</summary>
    public class TaskCommentListRequest : PortalBaseRequest
    {
        /// <summary>
        /// Serialized under the upper-case key TASKID.
        /// </summary>
        [JsonPropertyName("TASKID")]
        public int TaskId { get; set; }
    }

    /// <summary>tasks.task.get.</summary>
    public class TaskGetRequest : PortalBaseRequest
    {
        [JsonPropertyName("taskId")]
        public int TaskId { get; set; }

        /// <summary>
        /// Defaults to an empty array and is always written.
        /// </summary>
        [JsonPropertyName("select")]
        public string[] Select { get; set; } = [];
    }

    /// <summary>im.dialog.messages.get: диалог чата — «chat» + id чата.</summary>
    public class DialogMessagesGetRequest : PortalBaseRequest
    {
        /// <summary>
        /// ChatId itself is never serialized and only feeds DIALOG_ID, so ChatId 15 sends DIALOG_ID
        /// "chat15".
        /// </summary>
        [JsonIgnore]
        public int ChatId { get; set; }

        [JsonPropertyName("DIALOG_ID")]
        public string DialogId => "chat" + ChatId;

        /// <summary>
        /// LAST_ID and FIRST_ID are each omitted when null, while LIMIT is always sent, 0 included.
        /// </summary>
        [JsonPropertyName("LAST_ID")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? LastId { get; set; }

        [JsonPropertyName("FIRST_ID")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? FirstId { get; set; }

        [JsonPropertyName("LIMIT")]
        public int Limit { get; set; }
    }

    /// <summary>disk.file.get.</summary>
    public class DiskFileGetRequest : PortalBaseRequest
    {
        /// <summary>
        /// Same body shape as DiskAttachedObjectGetRequest; ResolveDriveLinksAsync builds one of
        /// them per id.
        /// </summary>
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }

    /// <summary>disk.attachedObject.get.</summary>
    public class DiskAttachedObjectGetRequest : PortalBaseRequest
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }

    /// <summary>crm.item.file.get: файлы одного поля элемента смарт-процесса.</summary>
    public class EntityPortalFileRequest : PortalBaseRequest
    {
        [JsonPropertyName("entityTypeId")]
        public int EntityTypeId { get; set; }

        /// <summary>
        /// ItemId is sent under the key id and FieldId under fieldName.
        /// </summary>
        [JsonPropertyName("id")]
        public int ItemId { get; set; }

        [JsonPropertyName("fieldName")]
        public string FieldId { get; set; } = string.Empty;
    }
}
