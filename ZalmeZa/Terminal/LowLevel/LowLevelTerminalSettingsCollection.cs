/*
 * XML-serialized list of terminal connection settings, with a lookup of its serial entries keyed
 * by port name.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalmeZa.Terminal.LowLevel
{
	public class LowLevelTerminalSettingsCollection
	{
		public DeviceTerminalSettings.ConnectionSettings[] SerialPorts;

		public Dictionary<string, DeviceTerminalSettings.ConnectionSettings.Serial> ToDictionary()
		{
			var rs = new Dictionary<string, DeviceTerminalSettings.ConnectionSettings.Serial>();
			// A null array is treated as empty. Only serial entries with a non-empty port name are
			// kept, and a later duplicate name overwrites an earlier one.
			foreach (var d in (SerialPorts ?? new DeviceTerminalSettings.ConnectionSettings[0]).OfType<DeviceTerminalSettings.ConnectionSettings.Serial>())
				if (!string.IsNullOrEmpty(d.ComPortName))
					rs[d.ComPortName] = d;
			return rs;
		}
	}
}
