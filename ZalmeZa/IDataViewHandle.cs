/// <summary>
/// A data view that the development tools display.
/// </summary>
public interface IDataViewHandle
{
}
