/// <summary>
/// Holds a document path with an alignment. The one-argument constructor expands the path to a full
/// path, keeps the raw string if that throws, and uses Center alignment.
/// </summary>
public struct DocumentLocation
{
    public readonly string FullPath;
    public Alignment Kind;
    public DocumentLocation(string path) { Kind = Alignment.Center; try { FullPath = System.IO.Path.GetFullPath(path); } catch { FullPath = path; } }
    public DocumentLocation(string path, Alignment kind) { FullPath = path; Kind = kind; }
    public bool HasPath { get { return !string.IsNullOrEmpty(FullPath); } }
    public override string ToString()
    {
        return FullPath;
    }
}
