namespace ZalsaDex.Services;

/// <summary>
/// Represents an extracted text record.
/// </summary>
public sealed record TextRecord(
    string EntityId,
    string? Kind,
    DateTimeOffset? Date,
    string? AuthorId,
    string Text);
