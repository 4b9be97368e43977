using System.Text.RegularExpressions;
using ZalsaDex.Models.Exporter;

namespace ZalsaDex.Services;

/// <summary>
/// Каталог «типов сущностей», из которых можно выгружать файлы: 5 стандартных (сделки, лиды, контакты,
/// компании, задачи) и произвольные смарт-процессы (SPA), которые здесь не перечисляются — их id
/// (dynamic_N) разбираются отдельно.
/// </summary>
public static class EntitySources
{
    /// <summary>
    /// Only whole ids of the form dynamic_&lt;digits&gt; match; the captured digits become both
    /// EntityTypeId and OwnerTypeId of the smart process.
    /// </summary>
    private static readonly Regex DynamicSourceRegex = new("^dynamic_(\\d+)$", RegexOptions.Compiled);

    /// <summary>Стандартные источники.</summary>
    public static readonly IReadOnlyList<EntitySourceInfo> Static = new List<EntitySourceInfo>
    {
        new()
        {
            // ownerTypeId стандартных сущностей — константы из API: 2 — сделка, 1 — лид, 3 — контакт, 4 — компания.
            Id = "deal", Label = "Сделки",
            FieldsMethod = "crm.deal.fields", ListMethod = "crm.deal.list",
            TimelineEntityType = "deal", OwnerTypeId = 2,
            StatusDictionaryId = "DEAL_STAGE",
        },
        new()
        {
            Id = "lead", Label = "Лиды",
            FieldsMethod = "crm.lead.fields", ListMethod = "crm.lead.list",
            TimelineEntityType = "lead", OwnerTypeId = 1,
            StatusDictionaryId = "STATUS",
        },
        new()
        {
            Id = "contact", Label = "Контакты",
            FieldsMethod = "crm.contact.fields", ListMethod = "crm.contact.list",
            TimelineEntityType = "contact", OwnerTypeId = 3,
            TitleFilterField = "NAME",
        },
        new()
        {
            Id = "company", Label = "Компании",
            FieldsMethod = "crm.company.fields", ListMethod = "crm.company.list",
            TimelineEntityType = "company", OwnerTypeId = 4,
        },
        new()
        {
            Id = "task", Label = "Задачи",
            FieldsMethod = "tasks.task.getFields", ListMethod = "tasks.task.list",
            IsTask = true,
        },
    };

    /// <summary>
    /// Возвращает описание источника по его id: сначала из <see cref="Static"/>, затем через dynamic_N.
    /// null — такого источника нет.
    /// </summary>
    public static EntitySourceInfo Resolve(string source)
    {
        // Null or empty id means no source; Static has no entry with an empty Id, so checking
        // early only skips the lookups.
        if (string.IsNullOrEmpty(source)) return null;

        // Standard ids are checked first, so a static id always wins over the dynamic pattern.
        var info = Static.FirstOrDefault(s => s.Id == source);
        if (info != null) return info;

        var match = DynamicSourceRegex.Match(source);
        // The regex accepts any digit run, but TryParse rejects values beyond int range (for
        // example dynamic_99999999999), which then resolves to null.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var typeId)) return null;

        // A new instance is built on each call for dynamic ids; callers cannot rely on reference
        // equality between two resolutions of the same id.
        return new EntitySourceInfo
        {
            Id = source,
            // Временная подпись с номером типа смарт-процесса.
            Label = $"Смарт-процесс {typeId}",
            FieldsMethod = "crm.item.fields",
            ListMethod = "crm.item.list",
            IsDynamic = true,
            EntityTypeId = typeId,
            OwnerTypeId = typeId,
            TitleFilterField = "title",
        };
    }

    /// <summary>true — такой id источника разбирается в <see cref="Resolve"/>.</summary>
    public static bool IsValidSourceId(string source) => Resolve(source) != null;
}
