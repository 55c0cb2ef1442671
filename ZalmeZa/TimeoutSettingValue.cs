/// <summary>
/// How long a status message stays shown.
/// </summary>
public class TimeoutSettingValue
{
}
