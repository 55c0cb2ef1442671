/*
 * Connects a package of project, build-log and debugging services to a host IDE. The provider
 * class answers the package interface's factory calls: several return null or empty arrays, while
 * the rest build toolchain sources, importers, expression plug-ins, tracing sessions and CMake
 * project settings. Opening a CMake folder with no usable settings file builds default settings,
 * lets the framework and SDK detectors fill them, and then lets DebugDefaults choose a debug
 * method. BuildWindowController ties one configuration run to the build log; its BuildLogScope
 * collects lines and, when disposed, reports the result back to the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.IDE.GUI.ToolWindows;
using ZalmeZa.Commands;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Interfaces;
using VisualGDBExtensibility;
using LiveMemoryDataProvider = VisualGDBExtensibility.LiveWatch.LiveMemoryDataProvider;
using ILiveMemoryEvaluator = VisualGDBExtensibility.LiveWatch.ILiveMemoryEvaluator;
using LiveMemoryManager = VisualGDBExtensibility.LiveWatch.LiveMemoryManager;

internal static class PicoSdkProjectFactory
{
	/// <summary>
	/// Returns a converter only when the CMake build settings' effective project-mode extension is
	/// a PicoSDKSettingsExtension. Non-CMake build settings, a missing mode or any other extension
	/// all give null, so callers must treat null as "not this kind of project".
	/// </summary>
	public static IProjectConverter CreatePicoSdkProject(IProjectSource source, VisualGDBProjectSettings2 ps, IProjectConverterContext context)
	{
		var mode = (ps.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings;
		var extension = mode?.EffectiveExtension as PicoSDKSettingsExtension;
		if (extension != null)
			return new PicoSDKProjectConverter(source, ps, extension, context);
		return null;
	}
};

/// <summary>
/// Registered as a user application package; members returning null or empty arrays decline that
/// service rather than fail.
/// </summary>
[UserApplicationPackage]
public class XilinxVitisProjectProvider : IUserApplicationPackage
{
	public Type[] ProjectIdeInfoTypes => new[] { typeof(XilinxVitisProjectIDEInfo) };
	public Type[] ExcludedProjectInfoTypes => new Type[0];

	public void LoadDebugMethods(BSPEngine.LoadedBSP.ConfiguredMCU mcu, List<BSPEngine.LoadedBSP.LoadedDebugMethod> data)
	{
		_DebugMethodLoader.LoadMethods(mcu, data);
	}

	public VisualGDBProjectSettings2 ParseProjectSettings(System.Xml.XmlElement element)
	{
		return null;
	}

	/// <summary>
	/// Tries the sources in a fixed order: rule overrides win outright, a null settings file gives
	/// null, and otherwise the main database is loaded. With no configuration packages that
	/// database is wrapped alone; otherwise each package is registered on a multi-configuration
	/// object.
	/// </summary>
	public AdaptiveProjectToolchain LoadProjects(IAdaptiveToolchainSettingsProvider _Provider, string settingsFile, string[] configurationPackages,
		LoadingRuleOverrideDictionary _LoadingRuleOverrides = null)
	{
		if (_LoadingRuleOverrides != null)
			return new RuleOverrideToolchain(_LoadingRuleOverrides, _Provider);

		if (settingsFile == null)
			return null;
		DeviceToolchainDatabase db;

		// The settings provider lives only for this load; the database it returns is what is kept.
		using (var conv = new DynamicToolchainSettingsProvider(settingsFile, null, null, false))
			db = conv.LoadDatabase(AdaptiveToolchainLoadOperationType.LoadOldProject, _Provider, ToolchainLoadOptions.Default, null, null);
		if (configurationPackages.IsNullOrEmpty())
			return new ModuleSource(db, null);
		else
		{
			var mc = new AdaptiveToolchainMultiConfiguration(db, null);
			foreach (var cp in configurationPackages)
			{
				// The sanitized path is what gets registered, but the loader lambda opens the raw
				// cp. The lambda captures the foreach variable, which is fresh on each iteration,
				// so each deferred load reads its own package.
				var path = PathUtils.SanitizePackagePath(cp);
				mc.LoadConfigurationPackage(path, () =>
				{
					using (var provider = new DynamicToolchainSettingsProvider(cp, null, null, false))
						return provider.LoadDatabase(AdaptiveToolchainLoadOperationType.LoadOldProject, _Provider, ToolchainLoadOptions.Default, null, null);
				}, null);
			}
			return mc;
		}
	}

	public LiveMemoryDataProvider CreateMemoryEvaluator(GdbProcess gdb, ILiveMemoryEvaluator evaluator,
		bool InVariableView)
	{
		// The final argument is fixed to true for every evaluator made here.
		return new LiveMemoryManager(gdb, evaluator, InVariableView, true);
	}

	public IProjectTemplate GetProjectTemplate(string id)
	{
		return null;
	}

	/// <summary>
	/// Each call returns fourteen new importer instances.
	/// </summary>
	public IProjectImporter[] CreateImporters()
	{
		return new IProjectImporter[]
		{
			new ProjectImporter1(), new ProjectImporter2(), new ProjectImporter3(), new ProjectImporter4(), new ProjectImporter5(),
			new ProjectImporter6(), new ProjectImporter7(), new ProjectImporter8(), new ProjectImporter9(), new ProjectImporter10(),
			new ProjectImporter11(), new ProjectImporter12(), new ProjectImporter13(), new ProjectImporter14()
		};
	}

	public VisualGDBExpressions.IVisualExpressionProvider[] LoadExpressionProviders()
	{
		// A DLL that fails to load or scan is logged and skipped, so the array holds only
		// providers built without error.
		List<VisualGDBExpressions.IVisualExpressionProvider> Result = new List<VisualGDBExpressions.IVisualExpressionProvider>();
		try
		{
			string PluginDirectory = "VisualWatchProviders";

			// Plug-ins are looked up in two folders: one beside the executing assembly and one
			// under the build engine path.
			string[] PluginDirs = new string[2] {Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), PluginDirectory),
				Path.Combine(ProductPaths.GetBuildEnginePath(), PluginDirectory)
			};

			foreach (string PluginDir in PluginDirs)
				if (Directory.Exists(PluginDir))
					foreach (string PluginFile in Directory.GetFiles(PluginDir, "*.dll"))
						try
						{
							// Each type assignable to the interface is built through its
							// parameterless constructor. An abstract type, or one with no such
							// constructor, throws, and because the catch wraps the whole file this
							// ends the scan of the rest of that DLL only.
							foreach (var t in System.Reflection.Assembly.LoadFrom(PluginFile).GetTypes())
								if (typeof(VisualGDBExpressions.IVisualExpressionProvider).IsAssignableFrom(t))
									Result.Add((VisualGDBExpressions.IVisualExpressionProvider)t.GetConstructor(new Type[0]).Invoke(null));
						}
						catch (Exception ex)
						{
							Log.HandleException(ex, "failed to load " + PluginFile);
						}
		}
		catch (Exception ex)
		{
			// This outer catch covers the path lookups; providers already collected are still
			// returned.
			Log.HandleException(ex, "failed to create a list of importers");
		}
		return Result.ToArray();
	}

	public IBuildReporter CreateBuildReporter(BuildReportManager.ReportKind kind, IBuildReportContext context, string primaryPath, string secondaryPath)
	{
		return null;
	}

	public ITracingSession CreateTracingSession(object projectContext, EmbeddedSoftwareTracingSettings settings, ITracingHost host, ITraceDataSink sink, TraceablePlatform platform, TracingSessionOptions options)
	{
		// A context that does not implement IEmbeddedProjectContext throws here, before any
		// session is created.
		return new EmbeddedTracingSession(projectContext as IEmbeddedProjectContext ?? throw new Exception("Invalid project context"), settings, host, sink, platform, options);
	}

	public IEmbeddedTracingConfigurator CreateTracingConfigurator(string id, BSPEngine.LoadedBSP.ConfiguredMCU mcu)
	{
		return null;
	}

	void IUserApplicationPackage.ReleaseProjectContext(object context)
	{
	}

	public IProjectReportLocator[] ProjectReportLocators => _ReportLocators;

	public ISessionHandler CreateSessionHandler()
	{
		return new DefaultSessionHandler();
	}

	public IProjectUpgrader GetProjectUpgrader()
	{
		return null;
	}

	/// <summary>
	/// The settings file is named after the project directory's last segment; for example,
	/// directory C:\src\blink gives C:\src\blink\blink.vgdbcmake.
	/// </summary>
	public VisualGDBProjectSettings2 CreateProjectSettings(CMakeProjectOpenContext context)
	{
		string settingsFile = Path.Combine(context.ProjectDirectory, Path.GetFileNameWithoutExtension(context.ProjectDirectory) + ".vgdbcmake");
		if (File.Exists(settingsFile))
		{
			// Any exception while loading, including the check for CMake settings, is swallowed,
			// so the code falls through to fresh defaults written for the same path. A loaded file
			// is returned without the debug defaults applied below.
			try
			{
				var existing = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(settingsFile));
				if (existing != null)
				{
					if (!(existing.Build is CMakeBuildSubsystemSettings))
						throw new InvalidOperationException("Existing project settings do not contain CMake build settings.");
					existing.InteropMode = "vscode-cmake";
					return existing;
				}
			}
			catch
			{
			}
		}

		// Fresh defaults use the Ninja generator, build with $(ToolchainNinja) in $(BuildDir), and
		// get a new project GUID on each call.
		var build = new CMakeBuildSubsystemSettings
		{
			MakeCommandTemplate = new CommandLineAction { Command = "$(ToolchainNinja)", WorkingDirectory = "$(BuildDir)" },
			CMakeCommand = new CommandLineAction { Command = "$(InteropCMake)" },
			BinaryDirectory = "$(InteropBuildSubDir)",
			CMakeMakefileType = "Ninja",
			ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
			{
				ProjectGUID = Guid.NewGuid(),
				DefaultHeaderDiscoveryMode = CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.Automatic
			}
		};
		var ps = new VisualGDBProjectSettings2(settingsFile) { Build = build, InteropMode = "vscode-cmake" };
		// The SDK detector runs only if the framework detector returns false. When both fail, the
		// default toolchain and a plain embedded project subsystem are used.
		if (!FrameworkProjectDetector.TryDetect(context, ps, build) && !SdkProjectDetector.TryDetect(context, ps, build))
		{
			build.ToolchainID = DefaultToolchains.GetDefaultToolchainID();
			ps.Project = new EmbeddedProjectSubsystemSettings();
		}
		return DebugDefaults.ApplyDefaultDebugMethod(ps, context);
	}

	/// <summary>
	/// One loader per provider, so the debug-package scan is cached for that provider's lifetime.
	/// </summary>
	private readonly DebugMethodLoader _DebugMethodLoader = new DebugMethodLoader();
	private readonly IProjectReportLocator[] _ReportLocators = new IProjectReportLocator[0];

	private class DebugMethodLoader
	{
		/// <summary>
		/// Stays null until the first LoadMethods call; after that the same list is reused and the
		/// directory is not rescanned.
		/// </summary>
		private List<BSPEngine.DMSPSummary> _Packages;

		internal void LoadMethods(BSPEngine.LoadedBSP.ConfiguredMCU mcu, List<BSPEngine.LoadedBSP.LoadedDebugMethod> methods)
		{
			string directory = ProductPaths.GetSubdirectory("DebugMethods");
			if (_Packages == null)
			{
				_Packages = new List<BSPEngine.DMSPSummary>();
				DebugPackageScanner.FindPackages(directory, _Packages);
			}

			// Maps controller names to factories handed to each package load; the dictionary is
			// rebuilt on every call.
			var controllerFactories = new Dictionary<string, Func<BSPEngine.IDebugMethodController>>
			{
				["OpenOCDDebugController"] = () => new OpenOCDPackage.OpenOCDDebugController(),
				["ESP32DebugController"] = () => new ESP8266DebugPackage.ESP32DebugController(),
				["SeggerDebugController"] = () => new SeggerEDP.SeggerDebugController(),
			};

			// Only packages compatible with the MCU's BSP are loaded; a null mcu passes a null BSP
			// to the check.
			foreach (var package in _Packages)
				if (DebugPackageScanner.IsCompatible(package, mcu?.BSP))
					BSPEngine.LoadedBSP.LoadedDebugMethod.LoadMethodsFromPackage(package.Directory, Path.Combine(package.Directory, "EDP.xml"), methods, controllerFactories);

			// One built-in method is appended after the package methods, and only when the BSP
			// package ID equals this exact string.
			if (mcu?.BSP?.BSP?.PackageID == "com.dravidor.xilinx.vitis")
				methods.Add(XilinxDebugMethods.CreateDebugMethod());
		}
	}
};

static class DebugDefaults
{
	/// <summary>
	/// Replaces any debug settings that are not EmbeddedDebugSubsystemSettings with a new instance.
	/// It then sets the debug method ID only if none is set yet, so an ID that is already chosen is
	/// kept.
	/// </summary>
	public static VisualGDBProjectSettings2 ApplyDefaultDebugMethod(VisualGDBProjectSettings2 ps, CMakeProjectOpenContext context)
	{
		var debug = ps.Debug as EmbeddedDebugSubsystemSettings;
		if (debug == null)
			ps.Debug = debug = new EmbeddedDebugSubsystemSettings();
		if (debug.DebugMethod.ID != null)
			return ps;

		// The default ID depends on the project subsystem type: ESPIDFProjectSubsystemSettings
		// gets its own ID, and every other type gets the generic one.
		if (ps.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings)
			debug.DebugMethod.ID = "com.dravidor.arm.portable.openocd.esp32";
		else
			debug.DebugMethod.ID = "com.dravidor.arm.portable.openocd";
		return ps;
	}
}

public class BuildWindowController : IDisposable
{
	/// <summary>
	/// The order of steps matters: BuildLogScope's constructor reads _Engine, _Parameters and
	/// _Output, so Scope must be created after all three are set.
	/// </summary>
	public BuildWindowController(FrameworkSpecificProjectContext context, ConfigurationParameters parameters, VisualGDBProject project)
	{
		_Context = context;
		_Parameters = parameters;
		// The toolchain ID is null when the project has no build service.
		_Engine = _Context.IDE.GetBuildManager().CreateEngine(new OperationEngineParameters("Configuration", project.BuildService?.GetToolchainID()));

		((ICMakeOperationController)_Engine).AddConfigurationChangedHandler((o, e) => project.BuildService?.InvalidateERCaches());

		var reconfigureCommand = project.CreateReconfigureCommand();
		if (reconfigureCommand != null)
			((ICMakeOperationController)_Engine).GetBuildSession().AddPostBuildLink(reconfigureCommand);

		_Output = ((ICMakeOperationController)_Engine).AddOutput(PathUtils.GetProjectName(parameters.ProjectFile));
		_Context.MainWindowPanes.CreatePane(CommonToolWindowType.BuildLog, PaneActivationMode.Activate);

		// Creating the scope starts the Configure operation in the build session immediately.
		Scope = new BuildLogScope(this);

		project.SetBuildSession(this);
	}

	private readonly FrameworkSpecificProjectContext _Context;
	private readonly ConfigurationParameters _Parameters;
	private SimpleVGDBCMakeOperationController _Engine;
	private readonly BuildSubsystemOutput _Output;
	public readonly BuildLogScope Scope;
	private bool _Completed;

	public IBuildMessageSource MessageSource => null;

	/// <summary>
	/// Disposes only the engine; the configuration result is reported through Scope's own Dispose.
	/// </summary>
	public void Dispose() => DisposeHelper.Dispose(ref _Engine);

	/// <summary>
	/// Called from BuildLogScope.Dispose. A success shows the warnings output, a failure shows
	/// errors, and the pane work is queued on the UI dispatcher.
	/// </summary>
	void OnUpdateCompleted(bool isSuccess)
	{
		_Completed = true;
		ToolWindowTypes type = isSuccess ? ToolWindowTypes.Warnings : ToolWindowTypes.Errors;
		_Engine.SetOutputTypeVisibility(type, null);
		_Context.GetUIServices().GetDispatcher().BeginInvoke(new Action(() =>
		{
			if (!isSuccess)
			{
				_Context.MainWindowPanes.CreatePane(CommonToolWindowType.BuildLog, PaneActivationMode.Activate);
				// Selects the first session, in GetAll order, whose source is a
				// SimpleVGDBCMakeOperationController.
				var mostRecentSession = _Context.IDE.GetBuildManager().Sessions.GetAll().FirstOrDefault(s => s.GetSource() is SimpleVGDBCMakeOperationController);
				if (mostRecentSession != null)
					_Context.IDE.GetBuildManager().Sessions.Select(mostRecentSession);
			}
		}), DispatchPriority.Normal);
	}

	/// <summary>
	/// The result starts as success and only MarkFailed changes it. Dispose reports the result to
	/// the build session and to the owner, so it must run once at the end of configuration.
	/// </summary>
	public class BuildLogScope : IConfigurationLog, IDisposable
	{
		private readonly BuildWindowController _Owner;
		private readonly IBuildOperationTracker _Operation;
		private readonly BuildLogWriter _Writer;
		private readonly BuildSubsystemOutput _Output;
		private bool _Result = true;

		public BuildLogScope(BuildWindowController owner)
		{
			_Owner = owner;
			// The operation is labelled with the project file, or with the source directory when
			// the project file is null.
			_Operation = ((ICMakeOperationController)owner._Engine).GetBuildSession().OnProjectBuildStarting(SimpleBuildOperationType.Configure, owner._Parameters.ProjectFile ?? owner._Parameters.SourceDirectory);
			_Writer = new BuildLogWriter(null, default(ConfigurationParameters), null, owner._Output);
			_Output = owner._Output;
		}

		public IBuildMessageSource MessageSink => _Writer;

		public void Dispose()
		{
			// The operation is closed first, then the writer, and only then is the owner notified
			// so that it can switch panes.
			_Operation.OnProjectBuilt(_Result);
			((IBuildLogWriter)_Writer).Dispose();
			_Owner.OnUpdateCompleted(_Result);
		}

		/// <summary>
		/// A line with an action is published as a physical command; other lines are published as
		/// Info when Final is set and as Raw otherwise. The line count grows in both cases.
		/// </summary>
		public void WriteLine(string Title, bool Final = false, CommandLineAction action = null)
		{
			_Operation?.IncreaseLineCount();
			if (action != null)
			{
				((IBuildLogWriter)_Writer).PublishPhysicalCommand(Title, action);
				return;
			}
			((IBuildLogWriter)_Writer).PublishLine(Title, Final ? OutputLineType.Info : OutputLineType.Raw, null);
		}

		public void ReportError(Exception ex, string description, bool createPendingMessage, BuildScope marker = null)
		{
			// A pending message is made only on request. After the full text is stored, it is
			// completed with just ex.Message as its first line.
			var pending = createPendingMessage ? _Output.CreatePendingMessage(marker) : null;
			// Stored text is the description, then ": ", then ex.ToString(); for example
			// "Configure failed: System.IO.IOException: ...".
			_Output.StoreLogLine(new StoredBuildLogLine(new TextMessage(description + ": " + ex.ToString(), TextMessage.TextImportance.High, default(TextMessageStyle)), pending,
				marker, null, default(DuplicateSuppressionChecksum), default(ParsedBuildMessage)));
			if (pending != null)
				pending.Complete(new ParsedBuildMessage {
					FirstLine = ex.Message,
					Type = default(ParsedBuildMessageType)
				}, 0);
		}

		public void MarkFailed()
		{
			_Result = false;
		}

		/// <summary>
		/// Headers are ignored.
		/// </summary>
		public void SetHeader(string header)
		{
		}

		/// <summary>
		/// Returns null when the output creates no scope, so callers must check for null before
		/// writing.
		/// </summary>
		public IScopedBuildLog BeginScope(CommandLineAction action, string scopeGroupName = null)
		{
			var scope = _Output.CreateBuildScope(new BuildSubsystemOperationScopeData { PhysicalAction = action });
			if (scope == null)
				return null;
			((IBuildLogWriter)_Writer).PublishPhysicalCommand(scopeGroupName, action, scope);
			return new BuildScopeHandle(_Writer, scope);
		}

		/// <summary>
		/// Tags each line with its scope; disposing the handle closes the scope.
		/// </summary>
		private class BuildScopeHandle : IScopedBuildLog, IDisposable
		{
			private readonly BuildLogWriter _Writer;
			private BuildScope _Scope;

			public BuildScopeHandle(BuildLogWriter writer, BuildScope scope)
			{
				_Writer = writer;
				_Scope = scope;
			}

			public void Dispose()
			{
				((IDisposable)_Scope).Dispose();
			}

			/// <summary>
			/// Lines marked as modifications are published as Info, and all other lines as Raw.
			/// </summary>
			public void WriteScopedLine(string line, bool modification = false)
			{
				((IBuildLogWriter)_Writer).PublishLine(line, modification ? OutputLineType.Info : OutputLineType.Raw, _Scope, null);
			}
		}
	}
}
