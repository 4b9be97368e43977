using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalsaDex.Services;

// Очистка текста и выгрузка задач/лент/комментариев в единый CSV-файл.
// Контент тасков и лент приходит с тегами сервиса (BB-код / HTML) и/или как HTML — для
// выгрузки их приводим к чистому тексту: теги убираем, ссылки заменяем на их подпись,
// диск-файлы удаляем, сущности раскодируем.
public sealed record TextRow(string Source, string EntityId, string Title, string Kind, DateTimeOffset? Date, string Author, string Text);

// Одна запись для выгрузки.
public sealed record TextRecord(
    string EntityId,
    string Kind,
    DateTimeOffset? Date,
    string AuthorId,
    // Чистый текст без тегов.
    string Text
);

public static partial class TextExport
{
    public const string Scheme = "lannonex-text:";

    [GeneratedRegex(@"\[(USER|URL)=([^\]]*)\](.*?)\[/\1\]", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LinkTag();
    [GeneratedRegex(@"\[DISK FILE ID=[^\]]*\]", RegexOptions.IgnoreCase)]
    private static partial Regex DiskFileTag();
    [GeneratedRegex(@"\[/?[A-Za-z*]+(=[^\]]*)?\]")]
    private static partial Regex AnyBbTag();
    [GeneratedRegex(@"<\s*(br|/p|/div|/li)\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlLineBreak();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex AnyHtmlTag();
    [GeneratedRegex(@"[ \t]+\n")]
    private static partial Regex TrailingSpaces();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExtraBlankLines();

    // BB-код; дополнительно несёт [USER]/[URL]/[DISK FILE ID].
    public static string FromBbCode(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Links must be handled before AnyBbTag, which would remove the tags together with their
        // URL.
        var result = LinkTag().Replace(text, m =>
        {
            var label = m.Groups[3].Value;
            var url = m.Groups[2].Value;
            return m.Groups[1].Value.Equals("URL", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(url) && url != label
                ? $"{label} ({url})"
                : label;
        });
        result = DiskFileTag().Replace(result, string.Empty);
        result = AnyBbTag().Replace(result, string.Empty);

        // Decoding comes after tag removal, so encoded text like "&lt;b&gt;" ends up as literal
        // "<b>" and is not stripped as a tag.
        return Normalize(WebUtility.HtmlDecode(result));
    }

    // HTML-описание сущности/комментария сервиса (<br/>, <a href>,...).
    public static string FromHtml(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        // Break tags turn into newlines before all tags are stripped, so neighbouring paragraphs
        // do not run together.
        var result = HtmlLineBreak().Replace(html, "\n");
        result = AnyHtmlTag().Replace(result, string.Empty);

        return Normalize(WebUtility.HtmlDecode(result));
    }

    // Описание разбирается по его типу: "3"=HTML, "2"=BB-код, иначе — простой текст.
    public static string FromActivityDescription(string? description, string? descriptionType) => descriptionType switch
    {
        "3" => FromHtml(description),
        "2" => FromBbCode(description),
        _ => Normalize(description ?? string.Empty),
    };

    private static string Normalize(string text)
    {
        // CRLF is replaced first so it becomes one newline, not two. NBSP becomes a space so
        // TrailingSpaces, which matches only space and tab, removes it.
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ');
        s = TrailingSpaces().Replace(s, "\n");
        // For example, "a\n\n\n\nb" becomes "a\n\nb", leaving at most one blank line.
        s = ExtraBlankLines().Replace(s, "\n\n");
        return s.Trim();
    }

    // ISO-дата сервиса; нераспознанная — null.
    public static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    // Дата в локальном формате для выгрузки; пустая дата остаётся пустой.
    public static string FormatDate(DateTimeOffset? date) => date?.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    private static readonly string[] Header = ["Источник", "ID записи", "Название", "Тип", "Дата", "Автор", "Текст"];

    // Строит единый CSV-файл выгрузки.
    public static byte[] BuildCsv(IEnumerable<TextRow> rows) => BuildCsv(Header, rows.Select<TextRow, IReadOnlyList<string>>(row => [row.Source, row.EntityId, row.Title, row.Kind, FormatDate(row.Date), row.Author, row.Text]));

    // Универсальный CSV: шапка `header`, строки — на любое число колонок.
    public static byte[] BuildCsv(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        AppendLine(sb, header);
        foreach (var row in rows)
        {
            AppendLine(sb, row);
        }

        // BOM, чтобы Excel открыл файл в UTF-8.
        var preamble = Encoding.UTF8.GetPreamble();
        // GetBytes does not emit the preamble, so the BOM is prepended by hand.
        var text = Encoding.UTF8.GetBytes(sb.ToString());

        var combined = new byte[preamble.Length + text.Length];
        preamble.CopyTo(combined, 0);
        text.CopyTo(combined, preamble.Length);
        return combined;
    }

    private static void AppendLine(StringBuilder sb, IReadOnlyList<string> values)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (i > 0)
                sb.Append(';');
            sb.Append(Quote(values[i]));
        }
        // Every field is quoted, so newlines inside Text stay within one cell and only CRLF ends a
        // row.
        sb.Append("\r\n");
    }

    internal static string Quote(string value)
    {
        // Null is written as an empty quoted field.
        var renderedValue = value ?? string.Empty;
        
        // A value starting with =, +, - or @ gets a leading space, so Excel reads it as text
        // rather than a formula. For example, "-5" becomes " -5".
        if (renderedValue.Length > 0 && FormulaStartChars.Contains(renderedValue[0]))
        {
            renderedValue = FormulaGuard + renderedValue;
        }
        
        // Inner quotes are doubled, so a"b is written as "a""b".
        return QuoteChar + renderedValue.Replace("\"", "\"\"") + QuoteChar;
    }

    private const char QuoteChar = '"';
    private static readonly char[] FormulaStartChars = new []{ '=', '+', '-', '@' };
    private const char FormulaGuard = ' ';
}
