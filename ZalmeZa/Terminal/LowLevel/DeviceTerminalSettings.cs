using System.Xml.Serialization;

namespace ZalmeZa.Terminal.LowLevel
{
	/// <summary>
	/// The saved settings of the device terminals: each connection (serial port) and the terminal's
	/// look. Stored with XmlSerializer.
	/// </summary>
	public class DeviceTerminalSettings
	{
		public ConnectionSettings Connection;

		public enum LineEndingType
		{
			CRLF,
			LF,
			CR,
		}

		public enum CharacterDisplayMode
		{
			Text,
			Hex,
		}

		/// <summary>
		/// A color kept as four bytes, so that it serializes without a UI type.
		/// </summary>
		public struct ColorWrapper
		{
			public byte Alpha, Red, Green, Blue;

			public static ColorWrapper FromARGB(int a, int r, int g, int b)
			{
				return new ColorWrapper { Alpha = (byte)a, Red = (byte)r, Green = (byte)g, Blue = (byte)b };
			}
		}

		public class TerminalColors
		{
		}

		public class HexTerminalSettings
		{
		}

		[XmlInclude(typeof(Serial))]
		public abstract class ConnectionSettings
		{
			/// <summary>
			/// The saved connection's file is named after this.
			/// </summary>
			public abstract string FileNameBase { get; }

			public class Serial : ConnectionSettings
			{
				public string ComPortName;
				public AdvancedSerialPortSettings AdvancedSettings = new AdvancedSerialPortSettings();

				public override string FileNameBase => ComPortName;

				public class AdvancedSerialPortSettings
				{
					public int BaudRate = 115200;

					public AdvancedSerialPortSettings Clone()
					{
						return (AdvancedSerialPortSettings)MemberwiseClone();
					}

					public bool EqualsTo(AdvancedSerialPortSettings other)
					{
						return other != null && BaudRate == other.BaudRate;
					}

					public void CopyTo(AdvancedSerialPortSettings other)
					{
						other.BaudRate = BaudRate;
					}
				}
			}
		}
	}
}
