/*
 * Icons for low-level terminal endpoints: none, serial port or network.
 */
using MeldeTia.Settings;

namespace ZalmeZa.Terminal.LowLevel
{
	public enum LowLevelTerminalEndpointIcon
	{
		None, SerialPort, Network
	}
}
