/// <summary>
/// Registers a language driver with the component registry under its language id; the driver is
/// built from DriverInitArgs and given as IDriverInfo. The file extensions it claims come from
/// ExtensionProbingAttribute beside it.
/// </summary>
public class LanguageIDMappingAttribute : ComponentAttribute
{
	public readonly bool IsSemantic;

	public LanguageIDMappingAttribute(string languageId, string name, string displayName, bool isSemantic)
		: base(languageId, typeof(DriverInitArgs), typeof(IDriverInfo))
	{
		NodeName = name;
		FriendlyName = displayName;
		IsSemantic = isSemantic;
	}
}
