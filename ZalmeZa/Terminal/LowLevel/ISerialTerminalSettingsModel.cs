/*
 * Exposes serial settings for editing; the baud rate is held as a string with a separate
 * CommitBaudRate step, beside suggested integer rates.
 */
using System.ComponentModel;
using static ZalmeZa.Terminal.LowLevel.DeviceTerminalSettings.ConnectionSettings.Serial;
using System.IO.Ports;

namespace ZalmeZa.Terminal.LowLevel
{
	public interface ISerialTerminalSettingsModel : IEditable, INotifyPropertyChanged
	{
		string UncommittedBaudRate { get; set; }

		void CommitBaudRate();

		int[] SuggestedBaudRates { get; }

		AdvancedSerialPortSettings MutableSettings { get; }
	}
}
