/*
 * Records a document path with its origin and timestamp; a record whose timestamp is the default
 * DateTime counts as empty.
 */
using System;

public struct FileRecord
{
    public readonly ZalmeZa.Documents.DocumentPath Path;
    public readonly ConnectionFlags Origin;
    public readonly DateTime Timestamp;

    public bool IsEmpty => Timestamp == default(DateTime);

    public FileRecord(ZalmeZa.Documents.DocumentPath path, ConnectionFlags origin, DateTime ts)
    {
        Path = path;
        Origin = origin;
        Timestamp = ts;
    }

    public override string ToString()
    {
        return Path.ToString();
    }
}
