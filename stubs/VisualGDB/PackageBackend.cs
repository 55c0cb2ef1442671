// Stand-in for the product backend that loads a package provider (toolchain databases, debug
// method packages and their probe controllers, software tracing, project importers and report
// locators): only the members that 001 calls. Debug methods are read from each package's EDP.xml;
// the toolchains, tracing and importers do no work of their own here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VisualGDB.Interfaces
{
	/// <summary>
	/// A class that the backend loads as a package provider.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class UserApplicationPackageAttribute : Attribute
	{
	}

	public interface IUserApplicationPackage
	{
		Type[] ProjectIdeInfoTypes { get; }
		Type[] ExcludedProjectInfoTypes { get; }
		void LoadDebugMethods(BSPEngine.LoadedBSP.ConfiguredMCU mcu, List<BSPEngine.LoadedBSP.LoadedDebugMethod> data);
		VisualGDBProjectSettings2 CreateProjectSettings(CMakeProjectOpenContext context);
		IProjectImporter[] CreateImporters();
		ISessionHandler CreateSessionHandler();
		void ReleaseProjectContext(object context);
	}

	public interface IProjectImporter
	{
	}

	/// <summary>
	/// The importers of projects made by other tools that a package offers; nothing calls them.
	/// </summary>
	public class ProjectImporter1 : IProjectImporter
	{
	}

	public class ProjectImporter2 : IProjectImporter
	{
	}

	public class ProjectImporter3 : IProjectImporter
	{
	}

	public class ProjectImporter4 : IProjectImporter
	{
	}

	public class ProjectImporter5 : IProjectImporter
	{
	}

	public class ProjectImporter6 : IProjectImporter
	{
	}

	public class ProjectImporter7 : IProjectImporter
	{
	}

	public class ProjectImporter8 : IProjectImporter
	{
	}

	public class ProjectImporter9 : IProjectImporter
	{
	}

	public class ProjectImporter10 : IProjectImporter
	{
	}

	public class ProjectImporter11 : IProjectImporter
	{
	}

	public class ProjectImporter12 : IProjectImporter
	{
	}

	public class ProjectImporter13 : IProjectImporter
	{
	}

	public class ProjectImporter14 : IProjectImporter
	{
	}

	public interface IProjectTemplate
	{
	}

	public interface IProjectUpgrader
	{
	}

	public interface IProjectReportLocator
	{
	}

	public interface ISessionHandler
	{
	}

	/// <summary>
	/// Debug sessions of a package that handles none of their events itself.
	/// </summary>
	public class DefaultSessionHandler : ISessionHandler
	{
	}

	/// <summary>
	/// Where a project opened from a CMake directory lies.
	/// </summary>
	public class CMakeProjectOpenContext
	{
		public string ProjectDirectory;
	}

	public interface IEmbeddedProjectContext
	{
	}

	public interface IEmbeddedTracingConfigurator
	{
	}

	public interface ITracingHost
	{
	}

	public interface ITraceDataSink
	{
	}

	public enum TraceablePlatform
	{
		ARM,
		RISCV,
	}

	public class TracingSessionOptions
	{
	}

	public class EmbeddedSoftwareTracingSettings
	{
	}

	public interface IBuildReportContext
	{
	}

	public static class BuildReportManager
	{
		public enum ReportKind
		{
			Build,
			Memory,
		}
	}

	/// <summary>
	/// A software tracing session of an embedded target; this stand-in records nothing.
	/// </summary>
	public class EmbeddedTracingSession : ITracingSession
	{
		readonly List<BaseHandler> _Listeners = new List<BaseHandler>();

		public EmbeddedTracingSession(IEmbeddedProjectContext context, EmbeddedSoftwareTracingSettings settings, ITracingHost host, ITraceDataSink sink, TraceablePlatform platform, TracingSessionOptions options)
		{
		}

		public ZalmeZa.Debugging.Tracing.ITracingGUIHost Host { get; set; }

		public bool IsRunning { get; private set; }

		public event EventHandler Started;

		public void Start(bool resume = false)
		{
			IsRunning = true;
			Started?.Invoke(this, EventArgs.Empty);
		}

		public void AddListener(BaseHandler handler) => _Listeners.Add(handler);

		public DefaultContext CreateReport() => null;

		public void Stop() => IsRunning = false;

		public void Dispose() => Stop();
	}
}

namespace VisualGDB.Backend
{
	/// <summary>
	/// The folders of the installed product.
	/// </summary>
	public static class ProductPaths
	{
		public static string GetSubdirectory(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

		public static string GetBuildEnginePath() => AppDomain.CurrentDomain.BaseDirectory;
	}

	public static class Log
	{
		public static void HandleException(Exception ex, string description) => Console.Error.WriteLine(description + ": " + ex.Message);
	}

	public interface IAdaptiveToolchainSettingsProvider
	{
	}

	public class LoadingRuleOverrideDictionary : Dictionary<string, string>
	{
	}

	public enum AdaptiveToolchainLoadOperationType
	{
		LoadOldProject,
		CreateNewProject,
	}

	public enum ToolchainLoadOptions
	{
		Default,
	}

	/// <summary>
	/// The toolchains that a project can build with.
	/// </summary>
	public abstract class AdaptiveProjectToolchain
	{
	}

	/// <summary>
	/// Toolchains that a settings file lists.
	/// </summary>
	public class DeviceToolchainDatabase
	{
		public readonly string SettingsFile;

		public DeviceToolchainDatabase(string settingsFile)
		{
			SettingsFile = settingsFile;
		}
	}

	public class DynamicToolchainSettingsProvider : IDisposable
	{
		readonly string _File;

		public DynamicToolchainSettingsProvider(string file, object cache, object progress, bool readOnly)
		{
			_File = file;
		}

		public DeviceToolchainDatabase LoadDatabase(AdaptiveToolchainLoadOperationType operation, IAdaptiveToolchainSettingsProvider provider, ToolchainLoadOptions options, object rules, object progress) => new DeviceToolchainDatabase(_File);

		public void Dispose()
		{
		}
	}

	public class RuleOverrideToolchain : AdaptiveProjectToolchain
	{
		public readonly LoadingRuleOverrideDictionary Overrides;

		public RuleOverrideToolchain(LoadingRuleOverrideDictionary overrides, IAdaptiveToolchainSettingsProvider provider)
		{
			Overrides = overrides;
		}
	}

	public class ModuleSource : AdaptiveProjectToolchain
	{
		public readonly DeviceToolchainDatabase Database;

		public ModuleSource(DeviceToolchainDatabase database, object options)
		{
			Database = database;
		}
	}

	/// <summary>
	/// A database with configuration packages laid over it; a package is read when first needed.
	/// </summary>
	public class AdaptiveToolchainMultiConfiguration : AdaptiveProjectToolchain
	{
		public readonly DeviceToolchainDatabase Database;
		readonly Dictionary<string, Lazy<DeviceToolchainDatabase>> _Packages = new Dictionary<string, Lazy<DeviceToolchainDatabase>>();

		public AdaptiveToolchainMultiConfiguration(DeviceToolchainDatabase database, object options)
		{
			Database = database;
		}

		public void LoadConfigurationPackage(string key, Func<DeviceToolchainDatabase> loader, object options) => _Packages[key] = new Lazy<DeviceToolchainDatabase>(loader);

		public DeviceToolchainDatabase GetPackage(string key) => _Packages[key].Value;
	}

	/// <summary>
	/// The debug method packages installed under a folder: each subfolder with an EDP.xml.
	/// </summary>
	public static class DebugPackageScanner
	{
		public static void FindPackages(string directory, List<BSPEngine.DMSPSummary> packages)
		{
			if (!Directory.Exists(directory))
				return;
			foreach (var folder in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.Ordinal))
			{
				string file = Path.Combine(folder, "EDP.xml");
				if (!File.Exists(file))
					continue;
				var root = XElement.Load(file);
				packages.Add(new BSPEngine.DMSPSummary
				{
					Directory = folder,
					PackageID = (string)root.Element("PackageID"),
					CompatibleBSPs = root.Element("CompatibleBSPs")?.Elements("BSP").Select(e => e.Value).ToArray() ?? new string[0],
				});
			}
		}

		/// <summary>
		/// A package that names no BSPs fits every device.
		/// </summary>
		public static bool IsCompatible(BSPEngine.DMSPSummary package, BSPEngine.LoadedBSP bsp) => package.CompatibleBSPs.Length == 0 || package.CompatibleBSPs.Contains(bsp?.BSP?.PackageID);
	}
}

namespace VisualGDBExpressions
{
	/// <summary>
	/// A plug-in that shows expressions of some types in its own way.
	/// </summary>
	public interface IVisualExpressionProvider
	{
	}
}

namespace BSPEngine
{
	public partial class LoadedBSP
	{
		public BoardSupportPackage BSP;

		/// <summary>
		/// A device of the BSP as a project uses it.
		/// </summary>
		public class ConfiguredMCU
		{
			public LoadedBSP BSP;
		}

		/// <summary>
		/// A way to debug a device, with the controller that starts its probe.
		/// </summary>
		public class LoadedDebugMethod
		{
			public string ID, Name, PackageDirectory;
			public IDebugMethodController Controller;

			/// <summary>
			/// Adds the methods of an EDP.xml; a method whose controller type has no factory is left out.
			/// </summary>
			public static void LoadMethodsFromPackage(string directory, string edpFile, List<LoadedDebugMethod> methods, Dictionary<string, Func<IDebugMethodController>> controllerFactories)
			{
				foreach (var method in XElement.Load(edpFile).Element("Methods").Elements("DebugMethod"))
				{
					if (!controllerFactories.TryGetValue((string)method.Attribute("Controller") ?? "", out var factory))
						continue;
					methods.Add(new LoadedDebugMethod { ID = (string)method.Attribute("ID"), Name = (string)method.Attribute("Name"), PackageDirectory = directory, Controller = factory() });
				}
			}
		}
	}

	public class BoardSupportPackage
	{
		public string PackageID;
	}

	/// <summary>
	/// What a debug method package describes of itself.
	/// </summary>
	public class DMSPSummary
	{
		public string Directory, PackageID;
		public string[] CompatibleBSPs;
	}

	/// <summary>
	/// Starts and stops the probe of a debug method.
	/// </summary>
	public interface IDebugMethodController
	{
	}
}

namespace OpenOCDPackage
{
	/// <summary>
	/// The OpenOCD probe server's controller; it starts no server here.
	/// </summary>
	public class OpenOCDDebugController : BSPEngine.IDebugMethodController
	{
	}
}

namespace ESP8266DebugPackage
{
	public class ESP32DebugController : BSPEngine.IDebugMethodController
	{
	}
}

namespace SeggerEDP
{
	public class SeggerDebugController : BSPEngine.IDebugMethodController
	{
	}
}
