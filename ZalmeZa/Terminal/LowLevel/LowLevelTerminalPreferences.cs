/*
 * User preferences for the low-level terminal window, stored under the persisted section named by
 * the attribute.
 */
namespace ZalmeZa.Terminal.LowLevel
{
	[PersistedSection("GUI\\Tool Windows\\Low-Level Terminal")]
	public class LowLevelTerminalPreferences
	{
		public bool ClearContentsWhenReconnecting;

		public bool ReconnectAutomatically;

		public bool EchoTypedCharacters;
	
	};
}
