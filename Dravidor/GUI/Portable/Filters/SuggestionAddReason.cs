/*
 * Names why a filter suggestion was added: time threshold or Return pressed.
 */
namespace Dravidor.GUI.Portable.Filters
{
	public enum SuggestionAddReason
	{
		TimeThreshold,
		ReturnPressed,
	}
}
