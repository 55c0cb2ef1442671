/// <summary>
/// Marks the setting containers that the theme registers.
/// </summary>
public interface ISettingMarker
{
}
