/*
 * Declares a hook for focusing an element from code, and enums for auto-focus modes and focus
 * roles.
 */
namespace Dravidor.GUI.Portable.AttachedProperties
{
	public interface IElementWithFocusHook
	{
		void FocusProgrammatically();
	}

	public enum AutoFocusMode
	{
		None,
		FocusOnLoad,
		FocusAndSelectAllOnLoad,
	}

	public enum AdvancedFocusRole
	{
		None,
		FocusTarget,
		FocusInitiator,
		FocusTargetWithSelectAll
	}
}
