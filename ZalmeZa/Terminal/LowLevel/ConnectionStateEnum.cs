
/*
 * Tracks a terminal connection through connecting, connected, failed and disconnected states.
 */
namespace ZalmeZa.Terminal.LowLevel
{
	public enum ConnectionStateEnum
	{
		Connecting, Connected, Failed, Disconnected
	}
}
