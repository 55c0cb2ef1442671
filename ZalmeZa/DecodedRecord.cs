/// <summary>
/// Holds one decoded record: a file-and-line or address location, its id, leftover payload bytes
/// and a source label; the constructor starts IsResolved as false.
/// </summary>
public struct DecodedRecord
{
    public readonly GigatraceLocation Location;
    public readonly ulong Id;
    public readonly byte[] Payload;
    public string Source;
    public bool IsResolved;

    public bool IsEmpty { get; }

    public DecodedRecord(GigatraceLocation location, ulong id, byte[] payload, string source)
    {
        IsResolved = false;
        IsEmpty = false;
        Location = location;
        Id = id;
        Payload = payload;
        Source = source;
    }
}
