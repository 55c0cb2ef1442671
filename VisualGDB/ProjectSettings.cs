using System;
using System.IO;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Commands;

namespace VisualGDB
{
	/// <summary>
	/// A project's settings file (.vgdbproj, .vgdbcmake): what the project is, how it builds and
	/// how it is debugged. It is stored as XML.
	/// </summary>
	[XmlRoot("VisualGDBProjectSettings2")]
	public class VisualGDBProjectSettings2
	{
		[XmlIgnore]
		public string FileName;

		public ProjectSubsystemSettings Project;
		public BuildSubsystemSettings Build;
		public DebugSubsystemSettings Debug;
		public string InteropMode;

		public VisualGDBProjectSettings2()
		{
		}

		public VisualGDBProjectSettings2(string fileName)
		{
			FileName = fileName;
		}

		static readonly XmlSerializer Serializer = new XmlSerializer(typeof(VisualGDBProjectSettings2));

		public void Save(string fileName = null)
		{
			FileName = fileName ?? FileName;
			using (var stream = File.Create(FileName))
				Serializer.Serialize(stream, this);
		}

		internal static VisualGDBProjectSettings2 Read(string fileName)
		{
			using (var stream = File.OpenRead(fileName))
			{
				var settings = (VisualGDBProjectSettings2)Serializer.Deserialize(stream);
				settings.FileName = fileName;
				return settings;
			}
		}
	}

	[XmlInclude(typeof(EmbeddedProjectSubsystemSettings))]
	[XmlInclude(typeof(ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings))]
	[XmlInclude(typeof(ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectSubsystemSettings))]
	[XmlInclude(typeof(ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings))]
	public abstract class ProjectSubsystemSettings
	{
	}

	[XmlInclude(typeof(CMakeBuildSubsystemSettings))]
	public abstract class BuildSubsystemSettings
	{
		/// <summary>
		/// The toolchain the project builds with.
		/// </summary>
		public string ToolchainID;
	}

	[XmlInclude(typeof(EmbeddedDebugSubsystemSettings))]
	public abstract class DebugSubsystemSettings
	{
		/// <summary>
		/// The threads of an RTOS are listed only when the debugger asks for them.
		/// </summary>
		public bool EnableDelayedVirtualThreadLoading;
	}

	/// <summary>
	/// The path of a settings file.
	/// </summary>
	public class ProjectSettingsFileInfo
	{
		public readonly string Path;

		public ProjectSettingsFileInfo(string path)
		{
			Path = path;
		}
	}

	public static class ProjectSettingsLoader
	{
		public static VisualGDBProjectSettings2 Load(ProjectSettingsFileInfo file) => VisualGDBProjectSettings2.Read(file.Path);
	}
}

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// A plain embedded project.
	/// </summary>
	public class EmbeddedProjectSubsystemSettings : ProjectSubsystemSettings
	{
	}
}

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public class EmbeddedDebugSubsystemSettings : DebugSubsystemSettings
	{
		public DebugMethodReference DebugMethod = new DebugMethodReference();

		public class DebugMethodReference
		{
			public string ID;
		}
	}
}

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// A project that CMake configures into BinaryDirectory and the make tool then builds.
	/// </summary>
	public class CMakeBuildSubsystemSettings : BuildSubsystemSettings
	{
		public CommandLineAction CMakeCommand;
		public CommandLineAction MakeCommandTemplate;
		public string BinaryDirectory;
		public string CMakeMakefileType;
		public CMakeProjectModeSettings ProjectModeSettings;

		public enum TargetHeaderDiscoveryMode
		{
			None,
			Automatic,
		}

		public class CMakeProjectModeSettings
		{
			public Guid ProjectGUID;
			public TargetHeaderDiscoveryMode DefaultHeaderDiscoveryMode;
			public Integration.RaspberryPi.Subsystems.PicoSDKSettingsExtension PicoSDK;

			/// <summary>
			/// The framework extension that the project uses, if any.
			/// </summary>
			[XmlIgnore]
			public object EffectiveExtension => PicoSDK;
		}
	}
}

namespace VisualGDB.Integration.RaspberryPi.Subsystems
{
	/// <summary>
	/// A project built against the Raspberry Pi Pico SDK.
	/// </summary>
	public class PicoSDKSettingsExtension
	{
	}
}

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	public class ArduinoProjectSubsystemSettings : ProjectSubsystemSettings
	{
	}
}

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
	public class XilinxVitisProjectSubsystemSettings : ProjectSubsystemSettings
	{
	}
}

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	public class ESPIDFProjectSubsystemSettings : ProjectSubsystemSettings
	{
	}
}
