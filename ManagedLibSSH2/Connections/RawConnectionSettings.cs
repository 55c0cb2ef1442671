using System.IO;
using System.Xml.Serialization;
using ZalmeZa.Terminal.LowLevel;

namespace ManagedLibSSH2.Connections
{
	/// <summary>
	/// A saved device terminal connection (a .rawconnection file beside the SSH connections).
	/// </summary>
	public class RawConnectionSettings
	{
		public DeviceTerminalSettings Settings;

		[XmlIgnore]
		public string FileName;

		public void Save()
		{
			XmlSerializer s = new XmlSerializer(typeof(RawConnectionSettings));
			using (FileStream fs = File.Create(FileName))
				s.Serialize(fs, this);
		}
	}
}
