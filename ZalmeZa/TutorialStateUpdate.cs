/// <summary>
/// What changed in a tutorial when it was opened.
/// </summary>
public class TutorialStateUpdate
{
}
