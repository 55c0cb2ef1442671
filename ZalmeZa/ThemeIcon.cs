/// <summary>
/// An icon of the current theme, named through the theme service.
/// </summary>
public class ThemeIcon
{
}
