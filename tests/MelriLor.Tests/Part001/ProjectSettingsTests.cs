using System.IO;
using System.Linq;
using Dravidor.ProjectSystem.VisualGDB;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Interfaces;
using Xunit;

namespace MelriLor.Tests.Part001
{
	/// <summary>
	/// What of the plug-in runs on the stand-in shell without its start, which docks tool windows
	/// with WPF's Dock: the settings, the package provider and the project implementation.
	/// </summary>
	[Collection("Part001 shell")]
	public class ProjectSettingsTests
	{
		/// <summary>
		/// The settings file is read and its implementation loaded as VisualGDBProject loads them,
		/// with a settings store of its own.
		/// </summary>
		[Fact]
		public void TheSettingsFileLoadsIntoAnImplementationThatListsItsTreeAndConfigurationsAndBuildsWithCMake()
		{
			using (var fixture = new ShellFixture(false))
			{
				fixture.WriteProject();
				var settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(fixture.SettingsFile));
				var project = VisualGDBProjectSettingsImpl.Load(new SettingsStore(default(SettingsStore.StoreOptions)), settings, null);
				Assert.Equal(new[] { "CMakeLists.txt", "main.c" }, project.GetProjectTree().GetChildCollection().Select(n => n.GetShortName()).ToArray());
				var configurations = project.GetConfigurationSet().GetAll();
				Assert.Equal(new[] { "Debug", "Release" }, configurations.Select(c => c.GetName()).ToArray());

				Assert.Equal(true, project.Build(false, configurations[1]));
				Assert.True(File.Exists(Path.Combine(fixture.ProjectDirectory, "build", "Release", "demo")));
				File.WriteAllText(Path.Combine(fixture.ProjectDirectory, "main.c"), "int main(void) { return missing; }\n");
				Assert.Equal(false, project.Build(false, configurations[1]));
			}
		}

		[Fact]
		public void SettingsAndTheProviderOfNewCMakeProjects()
		{
			using (var fixture = new ShellFixture(false))
			{
				var settings = fixture.Shell.Host.GetSettings().Get<ManagedVisualGDBSettings>().Value;
				settings.Save();
				Assert.True(File.Exists(Path.Combine(fixture.Root, "config", "VisualGDBSettings.tree")));

				var provider = (XilinxVitisProjectProvider)fixture.Shell.LoadPackages().Single();
				string esp = Path.Combine(fixture.Root, "blink");
				Directory.CreateDirectory(esp);
				File.WriteAllText(Path.Combine(esp, "CMakeLists.txt"), "include($ENV{IDF_PATH}/tools/cmake/project.cmake)\nproject(blink)\n");
				var espSettings = provider.CreateProjectSettings(new CMakeProjectOpenContext { ProjectDirectory = esp });
				Assert.Equal(Path.Combine(esp, "blink.vgdbcmake"), espSettings.FileName);
				Assert.Equal("com.dravidor.arm.portable.openocd.esp32", ((EmbeddedDebugSubsystemSettings)espSettings.Debug).DebugMethod.ID);

				string plain = Path.Combine(fixture.Root, "plain");
				Directory.CreateDirectory(plain);
				var plainSettings = provider.CreateProjectSettings(new CMakeProjectOpenContext { ProjectDirectory = plain });
				Assert.Equal("arm-none-eabi", plainSettings.Build.ToolchainID);
				Assert.Equal("com.dravidor.arm.portable.openocd", ((EmbeddedDebugSubsystemSettings)plainSettings.Debug).DebugMethod.ID);

				var methods = new System.Collections.Generic.List<BSPEngine.LoadedBSP.LoadedDebugMethod>();
				provider.LoadDebugMethods(null, methods);
				Assert.Equal(new[] { "com.dravidor.arm.portable.openocd", "com.dravidor.arm.portable.openocd.esp32", "com.dravidor.arm.portable.segger" }, methods.Select(m => m.ID).ToArray());
				Assert.IsType<ESP8266DebugPackage.ESP32DebugController>(methods[1].Controller);
			}
		}
	}
}
