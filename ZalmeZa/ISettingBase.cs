/// <summary>
/// The base of the setting nodes that hold a value.
/// </summary>
public interface ISettingBase
{
}
