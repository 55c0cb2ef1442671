/// <summary>
/// The state of a bus, handed back as it is.
/// </summary>
public interface IBusState
{
}
