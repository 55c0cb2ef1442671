/// <summary>
/// The group that an anchor's annotation belongs to.
/// </summary>
public interface IAnnotationGroup
{
}
