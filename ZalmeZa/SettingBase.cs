/// <summary>
/// The base of the plain settings such as FlagSetting.
/// </summary>
public class SettingBase
{
}
