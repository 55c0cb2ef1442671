/// <summary>
/// The base of the visitors; it adds no members of its own.
/// </summary>
public interface IVisitorBase
{
}
