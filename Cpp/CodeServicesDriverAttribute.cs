using CppProjectEngine.Interfaces;

/// <summary>
/// Registers a code services driver with the component registry under its language id; the driver
/// is built from VisualGdbLanguageServiceProps and given as ICodeOrganizationService. The files it
/// claims come from ExtensionProbingAttribute beside it.
/// </summary>
public class CodeServicesDriverAttribute : ComponentAttribute
{
	public readonly bool IsSemantic;

	public CodeServicesDriverAttribute(string languageId, string name, string displayName, bool isSemantic)
		: base(languageId, typeof(VisualGdbLanguageServiceProps), typeof(ICodeOrganizationService))
	{
		NodeName = name;
		FriendlyName = displayName;
		IsSemantic = isSemantic;
	}
}
