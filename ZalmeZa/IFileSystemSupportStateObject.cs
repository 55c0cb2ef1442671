/// <summary>
/// Marks a settings store that lives in the file system.
/// </summary>
public interface IFileSystemSupportStateObject
{
}
