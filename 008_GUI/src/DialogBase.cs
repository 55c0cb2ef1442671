/// <summary>
/// The base of the dialog helpers that a control asks its questions through. DialogAdapter holds
/// all of their work.
/// </summary>
public abstract class DialogBase
{
}
