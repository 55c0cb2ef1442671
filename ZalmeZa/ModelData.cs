/// <summary>
/// The model data that a node holds for its view.
/// </summary>
public interface ModelData
{
}
