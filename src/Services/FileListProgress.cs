/*
 * Holds the latest progress of a file-list build as a single immutable snapshot: Start, Report and
 * Finish replace it under a lock, and Snapshot returns it for polling.
 */
namespace ZalsaDex.Services;

public sealed record FileListProgressSnapshot(bool Running, string Stage, int Done, int Total);

public sealed class FileListProgress
{
    private readonly object _lock = new();
    private FileListProgressSnapshot _current = new(false, "", 0, 0);

    public void Start()
    {
        lock (_lock)
            _current = new FileListProgressSnapshot(true, "", 0, 0);
    }

    public void Report(string stage, int done, int total)
    {
        lock (_lock)
            _current = _current with { Stage = stage, Done = done, Total = total };
    }

    public void Finish()
    {
        lock (_lock)
            _current = new FileListProgressSnapshot(false, "", 0, 0);
    }

    public FileListProgressSnapshot Snapshot()
    {
        lock (_lock)
            return _current;
    }
}
