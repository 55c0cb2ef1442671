using System.IO;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Interfaces;

namespace VisualGDB
{
	static class CMakeListsReader
	{
		public static string Read(CMakeProjectOpenContext context)
		{
			string file = Path.Combine(context.ProjectDirectory, "CMakeLists.txt");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}
	}

	/// <summary>
	/// Finds the framework that a CMake project is built on: an ESP-IDF project includes the
	/// framework's project.cmake.
	/// </summary>
	public static class FrameworkProjectDetector
	{
		public static bool TryDetect(CMakeProjectOpenContext context, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings build)
		{
			if (!CMakeListsReader.Read(context).Contains("tools/cmake/project.cmake"))
				return false;
			settings.Project = new ESPIDFProjectSubsystemSettings();
			build.ToolchainID = "xtensa-esp32-elf";
			return true;
		}
	}

	/// <summary>
	/// Finds the vendor SDK that a CMake project uses: a Raspberry Pi Pico project imports the
	/// Pico SDK.
	/// </summary>
	public static class SdkProjectDetector
	{
		public static bool TryDetect(CMakeProjectOpenContext context, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings build)
		{
			string text = CMakeListsReader.Read(context);
			if (!text.Contains("pico_sdk_import.cmake") && !text.Contains("pico_sdk_init"))
				return false;
			settings.Project = new EmbeddedProjectSubsystemSettings();
			build.ProjectModeSettings.PicoSDK = new PicoSDKSettingsExtension();
			build.ToolchainID = DefaultToolchains.GetDefaultToolchainID();
			return true;
		}
	}

	public static class DefaultToolchains
	{
		/// <summary>
		/// The GNU toolchain for ARM microcontrollers.
		/// </summary>
		public static string GetDefaultToolchainID() => "arm-none-eabi";
	}

	/// <summary>
	/// The debug method of Xilinx Vitis devices, which no package describes.
	/// </summary>
	public static class XilinxDebugMethods
	{
		public static BSPEngine.LoadedBSP.LoadedDebugMethod CreateDebugMethod() => new BSPEngine.LoadedBSP.LoadedDebugMethod { ID = "com.dravidor.xilinx.vitis.xsdb", Name = "Xilinx System Debugger" };
	}
}

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
	/// <summary>
	/// What the IDE shows of a Xilinx Vitis project.
	/// </summary>
	public class XilinxVitisProjectIDEInfo
	{
	}
}

namespace VisualGDB.Integration.RaspberryPi.Subsystems
{
	/// <summary>
	/// A Raspberry Pi Pico project, kept with the generic project's tree and build.
	/// </summary>
	public class PicoSDKProjectConverter : VisualGDBProjectSettingsImpl
	{
		public readonly PicoSDKSettingsExtension Extension;

		public PicoSDKProjectConverter(IProjectSource source, VisualGDBProjectSettings2 settings, PicoSDKSettingsExtension extension, IProjectConverterContext context) : base(settings)
		{
			Extension = extension;
		}
	}
}
