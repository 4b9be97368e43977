/*
 * Turns a source id into its descriptor. It first looks for an exact match in the fixed Static
 * list; otherwise an id of the form "dynamic_N" gets a freshly built descriptor that uses the
 * crm.item methods, with N as both the entity and owner type id. IsValidSourceId accepts exactly
 * the ids that Resolve can map, so validation and lookup cannot diverge.
 */
using System.Text.RegularExpressions;
using ZalsaDex.Models.Exporter;

namespace ZalsaDex.Services;

/// <summary>
/// Реестр источников выгрузки: статические сущности и смарт-процессы вида "dynamic_N".
/// </summary>
public static class EntitySources
{
    /// <summary>
    /// The anchors require the whole id to match, and digits-only means forms like "dynamic_-1" or
    /// "dynamic_" never match.
    /// </summary>
    private static readonly Regex DynamicSourceRegex = new(@"^dynamic_(\d+)$", RegexOptions.Compiled);

    /// <summary>Resolve a stored or submitted source id to its source descriptor.</summary>
    public static EntitySourceInfo? Resolve(string? source)
    {
        // A null or empty id resolves to null.
        if (string.IsNullOrEmpty(source))
            return null;
        // The comparison is exact and case-sensitive, so "Deal" does not match "deal".
        var staticSource = Static.FirstOrDefault(s => s.Id == source);
        if (staticSource is not null)
            return staticSource;
        var match = DynamicSourceRegex.Match(source);
        // TryParse rejects digit runs too large for an int: "dynamic_99999999999" returns null
        // instead of throwing.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var entityTypeId))
            return null;
        // A new instance is built on every call. The Id keeps the submitted text, so
        // "dynamic_0128" resolves with EntityTypeId 128 but keeps Id "dynamic_0128".
        return new EntitySourceInfo
        {
            Id = source,
            Label = $"Смарт-процесс {entityTypeId}",
            FieldsMethod = "crm.item.fields",
            ListMethod = "crm.item.list",
            IsDynamic = true,
            EntityTypeId = entityTypeId,
            OwnerTypeId = entityTypeId,
            TitleFilterField = "title",
        };
    }

    /// <summary>True when the submitted source id resolves to a known source.</summary>
    public static bool IsValidSourceId(string? source) => Resolve(source) is not null;

    /// <summary>The static CRM entities and tasks.</summary>
    public static readonly IReadOnlyList<EntitySourceInfo> Static =
    [
        new()
        {
            // Among the static entries, only deal and lead set StatusDictionaryId and only contact
            // sets TitleFilterField. The task entry sets neither a timeline entity type nor an
            // owner type id.
            Id = "deal",
            Label = "Сделки",
            FieldsMethod = "crm.deal.fields",
            ListMethod = "crm.deal.list",
            TimelineEntityType = "deal",
            OwnerTypeId = 2,
            StatusDictionaryId = "DEAL_STAGE",
        },
        new()
        {
            Id = "lead",
            Label = "Лиды",
            FieldsMethod = "crm.lead.fields",
            ListMethod = "crm.lead.list",
            TimelineEntityType = "lead",
            OwnerTypeId = 1,
            StatusDictionaryId = "STATUS",
        },
        new()
        {
            Id = "contact",
            Label = "Контакты",
            FieldsMethod = "crm.contact.fields",
            ListMethod = "crm.contact.list",
            TimelineEntityType = "contact",
            OwnerTypeId = 3,
            TitleFilterField = "NAME",
        },
        new()
        {
            Id = "company",
            Label = "Компании",
            FieldsMethod = "crm.company.fields",
            ListMethod = "crm.company.list",
            TimelineEntityType = "company",
            OwnerTypeId = 4,
        },
        new()
        {
            Id = "task",
            Label = "Задачи",
            FieldsMethod = "tasks.task.getFields",
            ListMethod = "tasks.task.list",
            IsTask = true,
        },
    ];
}
