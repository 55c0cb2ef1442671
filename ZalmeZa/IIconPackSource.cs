/// <summary>
/// The loader that an IconEnum attribute names in CustomLoaderType: it tells IconProvider where
/// the icons of that enum lie.
/// </summary>
public interface IIconPackSource
{
	RuleBasedIconPackDefinition GetSmallIconsLayout();
}
