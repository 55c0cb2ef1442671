using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

/// <summary>
/// A project made from its settings file: the tree of its directory, the Debug and Release
/// configurations, and a CMake build that configures into the binary directory and then runs the
/// make tool there.
/// </summary>
public class VisualGDBProjectSettingsImpl : ProjectConfiguration, IProjectConverter, IReloadableProjectImplementation, IBuildActivityEngine, ICodeSenseProviderOwner, IBuildConfigurationSet
{
	protected readonly VisualGDBProjectSettings2 _Settings;
	readonly string _ProjectDirectory;
	readonly BuildConfiguration[] _Configurations = { new BuildConfiguration("Debug"), new BuildConfiguration("Release") };
	readonly Mutex _BuildLock = new Mutex();
	readonly CodeSenseProviderBase _CodeSense;
	ProjectRootModelNode _Tree;
	IProjectListener _Listener;
	IProjectDocumentService _PathMapper;
	IBuildConfiguration _ActiveConfiguration;
	event EventHandler<NavigationRequestEventArgs> NavigationRequested;

	public VisualGDBProjectSettingsImpl(VisualGDBProjectSettings2 settings)
	{
		_Settings = settings;
		_ProjectDirectory = Path.GetDirectoryName(Path.GetFullPath(settings.FileName));
		_ActiveConfiguration = _Configurations[0];
		_CodeSense = new CodeSenseProviderBase(ListFiles, () => _ActiveConfiguration.GetName());
		_Tree = CreateTree();
	}

	public VisualGDBProjectSettings2 Settings => _Settings;

	public static VisualGDBProjectSettingsImpl Load(IProjectSource source, VisualGDBProjectSettings2 settings, IProjectConverterContext context) => new VisualGDBProjectSettingsImpl(settings);

	CMakeBuildSubsystemSettings CMake => _Settings.Build as CMakeBuildSubsystemSettings;

	/// <summary>
	/// The tree leaves out the settings file and the build directories.
	/// </summary>
	ProjectRootModelNode CreateTree()
	{
		string settingsFile = Path.GetFullPath(_Settings.FileName);
		var buildDirectories = _Configurations.Select(c => Path.GetFullPath(GetBuildDirectory(c))).ToArray();
		Func<string, bool> filter = p => !Path.GetFileName(p).StartsWith(".") && p != settingsFile && !buildDirectories.Any(d => d == p || d.StartsWith(p + Path.DirectorySeparatorChar));
		return new ProjectRootModelNode(_ProjectDirectory, filter, new SettingsPropertySource(_Settings));
	}

	IEnumerable<string> ListFiles()
	{
		var result = new List<string>();
		Collect(_Tree, result);
		return result;
	}

	static void Collect(IProjectModelNode node, List<string> files)
	{
		if (node.GetKind() == ModelNodeKind.File)
			files.Add(node.GetLocation().FullPath);
		foreach (var child in node.GetChildCollection() ?? Enumerable.Empty<IProjectModelNode>())
			Collect(child, files);
	}

	/// <summary>
	/// $(ConfigurationName), $(ProjectDir), $(BuildDir), $(InteropBuildSubDir), $(InteropCMake)
	/// and $(ToolchainNinja) stand for the configuration, the directories and the tools.
	/// </summary>
	string Expand(string text, IBuildConfiguration configuration)
	{
		if (text == null)
			return null;
		text = text.Replace("$(InteropBuildSubDir)", "build/$(ConfigurationName)")
			.Replace("$(ConfigurationName)", configuration.GetName())
			.Replace("$(ProjectDir)", _ProjectDirectory)
			.Replace("$(InteropCMake)", "cmake")
			.Replace("$(ToolchainNinja)", "ninja");
		if (text.Contains("$(BuildDir)"))
			text = text.Replace("$(BuildDir)", GetBuildDirectory(configuration));
		return text;
	}

	string GetBuildDirectory(IBuildConfiguration configuration)
	{
		string directory = Expand(CMake?.BinaryDirectory ?? "$(InteropBuildSubDir)", configuration);
		return Path.Combine(_ProjectDirectory, directory);
	}

	public void SetListener(IProjectListener listener)
	{
		_Listener = listener;
		_Listener?.SetDocuments(ListFiles().Select(f => new DocumentPath(f)).ToArray());
	}

	public void SetPathMapper(IProjectDocumentService mapper) => _PathMapper = mapper;

	public IProjectModelNode GetProjectTree() => _Tree;

	public IBuildConfigurationSet GetConfigurationSet() => this;

	public IBuildConfiguration[] GetAll() => _Configurations;

	public void SetActiveConfiguration(IBuildConfiguration configuration)
	{
		_ActiveConfiguration = configuration;
		OnConfigurationChanged();
	}

	public ProjectProfile CreateProfile() => new ProjectProfile(_Settings.FileName);

	public ICodeSenseProvider ProvideCodeSenseProvider() => _CodeSense;

	public bool IsLoaded() => _Tree != null;

	/// <summary>
	/// Lists the directory again and tells the listener and the indexer.
	/// </summary>
	public void Reload(object reason, bool force)
	{
		_Tree = CreateTree();
		_Listener?.OnReload();
		_Listener?.SetDocuments(ListFiles().Select(f => new DocumentPath(f)).ToArray());
		_Listener?.OnRefreshed();
		_CodeSense.NotifyReloaded();
	}

	public override void NotifyReloaded(ReloadReason reason) => Reload(reason, true);

	public override State GetState() => new State(IsLoaded() ? ConfigurationLoadStatus.Loaded : ConfigurationLoadStatus.Loading, null);

	public override void Save(SaveMode mode) => _Settings.Save();

	public override SimplifiedProjectReference[] GetReferencedProjects() => new SimplifiedProjectReference[0];

	public override IEnumerable<string> GetFilesInDirectory(string directory) => Directory.Exists(directory) ? Directory.GetFiles(directory) : new string[0];

	public override void FillItems(List<ProjectItemDescriptor> items)
	{
		items.AddRange(ListFiles().Select(f => new ProjectItemDescriptor { Path = f, Kind = ModelNodeKind.File }));
	}

	public override string GetDescription() => string.Format("{0} ({1})", Path.GetFileName(_Settings.FileName), CMake != null ? "CMake" : _Settings.Build?.GetType().Name);

	/// <summary>
	/// Creates the item's file (a path relative to the project directory) and lists the project again.
	/// </summary>
	public override void AddItem(ProjectItemDescriptor item)
	{
		string path = Path.Combine(_ProjectDirectory, item.Path);
		if (item.Kind == ModelNodeKind.Folder)
			Directory.CreateDirectory(path);
		else if (!File.Exists(path))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "");
		}
		Reload(null, false);
	}

	/// <summary>
	/// The project keeps no cached build results.
	/// </summary>
	public override void InvalidateERCaches()
	{
	}

	public override object GetBuildItem() => CreateProfile();

	public override string GetToolchainID() => _Settings.Build?.ToolchainID;

	public override GDBEngineCoverageSet GetProjectInfo() => CreateProfile();

	/// <summary>
	/// Debugs the program that the active configuration built: the first ELF file in its build
	/// directory, started in the project directory.
	/// </summary>
	public override VisualGDBExtensibility.GdbDebugEngine CreateDebugEngine()
	{
		string buildDirectory = GetBuildDirectory(_ActiveConfiguration);
		string program = Directory.Exists(buildDirectory) ? Directory.GetFiles(buildDirectory).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault(IsElfFile) : null;
		if (program == null)
			throw new FileNotFoundException("The " + _ActiveConfiguration.GetName() + " configuration has not built a program in " + buildDirectory);
		return new VisualGDBExtensibility.GdbDebugEngine { Executable = program, WorkingDirectory = _ProjectDirectory };
	}

	static bool IsElfFile(string path)
	{
		var header = new byte[4];
		using (var stream = File.OpenRead(path))
			return stream.Read(header, 0, 4) == 4 && header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F';
	}

	public void AddNavigationRequestHandler(EventHandler<NavigationRequestEventArgs> handler) => NavigationRequested += handler;

	public Mutex GetMultiInstanceLock() => _BuildLock;

	public IMultiMessageBuildActivityLogger StartSession(object context, VirtualProjectBuildType type, EventWaitHandle cancelEvent, IBuildLogger logger) => new BuildSession(logger);

	public bool? Build(bool rebuild, IBuildConfiguration configuration)
	{
		var type = rebuild ? VirtualProjectBuildType.Rebuild : VirtualProjectBuildType.Build;
		using (var session = StartSession(null, type, null, null))
		{
			bool succeeded = true;
			try
			{
				BuildActivityItem(type, configuration, session, null, null);
			}
			catch (Exception ex)
			{
				session.WriteLine(ex.Message);
				succeeded = false;
			}
			session.ReportBuildActivityStatus(type, succeeded);
			return succeeded;
		}
	}

	/// <summary>
	/// Clean and rebuild remove the build directory first. CMake configures the directory when it
	/// holds no cache yet; then the make tool builds. A tool that fails throws.
	/// </summary>
	public void BuildActivityItem(VirtualProjectBuildType type, IBuildConfiguration configuration, IMultiMessageBuildActivityLogger session, EventWaitHandle cancelEvent, NavigationRequestEventArgs context)
	{
		var cmake = CMake ?? throw new NotSupportedException(GetDescription() + " has no CMake build settings");
		configuration = configuration ?? _ActiveConfiguration;
		string buildDirectory = GetBuildDirectory(configuration);
		if (type != VirtualProjectBuildType.Build && Directory.Exists(buildDirectory))
			Directory.Delete(buildDirectory, true);
		if (type == VirtualProjectBuildType.Clean)
			return;

		if (!File.Exists(Path.Combine(buildDirectory, "CMakeCache.txt")))
			Configure(cmake, configuration, session, cancelEvent);

		var make = cmake.MakeCommandTemplate ?? new CommandLineAction { Command = "make" };
		Run(Expand(make.Command, configuration), Expand(make.Arguments, configuration), Expand(make.WorkingDirectory, configuration) ?? buildDirectory, session, cancelEvent);
	}

	void Configure(CMakeBuildSubsystemSettings cmake, IBuildConfiguration configuration, IMultiMessageBuildActivityLogger session, EventWaitHandle cancelEvent)
	{
		string arguments = string.Format("-S \"{0}\" -B \"{1}\" -DCMAKE_BUILD_TYPE={2}", _ProjectDirectory, GetBuildDirectory(configuration), configuration.GetName());
		if (!string.IsNullOrEmpty(cmake.CMakeMakefileType))
			arguments += string.Format(" -G \"{0}\"", cmake.CMakeMakefileType);
		Run(Expand(cmake.CMakeCommand?.Command ?? "cmake", configuration), arguments + " " + Expand(cmake.CMakeCommand?.Arguments, configuration), _ProjectDirectory, session, cancelEvent);
	}

	/// <summary>
	/// Configures the active configuration again, from an empty build directory when clean is set.
	/// </summary>
	public void ReconfigureProject(bool clean)
	{
		var cmake = CMake ?? throw new NotSupportedException(GetDescription() + " has no CMake build settings");
		string buildDirectory = GetBuildDirectory(_ActiveConfiguration);
		if (clean && Directory.Exists(buildDirectory))
			Directory.Delete(buildDirectory, true);
		using (var session = new BuildSession(null))
			Configure(cmake, _ActiveConfiguration, session, null);
	}

	public PlatformStatus GetPlatformStatus() => new PlatformStatus(GetToolchainID(), File.Exists(Path.Combine(GetBuildDirectory(_ActiveConfiguration), "CMakeCache.txt")));

	static void Run(string command, string arguments, string directory, IMultiMessageBuildActivityLogger session, EventWaitHandle cancelEvent)
	{
		session.WriteLine(command + " " + arguments);
		var info = new ProcessStartInfo(command, arguments ?? "") { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		using (var process = Process.Start(info))
		{
			process.OutputDataReceived += (s, e) => { if (e.Data != null) session.WriteLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) session.WriteLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			while (!process.WaitForExit(100))
			{
				if (cancelEvent?.WaitOne(0) == true)
				{
					process.Kill();
					throw new OperationCanceledException(command + " was canceled");
				}
			}
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception(string.Format("{0} exited with code {1}", command, process.ExitCode));
		}
	}

	class BuildConfiguration : IBuildConfiguration
	{
		readonly string _Name;

		public BuildConfiguration(string name)
		{
			_Name = name;
		}

		public string GetName() => _Name;
	}

	/// <summary>
	/// The output of one build, passed on to the shell's logger.
	/// </summary>
	class BuildSession : IMultiMessageBuildActivityLogger
	{
		readonly IBuildLogger _Logger;

		public BuildSession(IBuildLogger logger)
		{
			_Logger = logger;
		}

		public void WriteLine(string line)
		{
			lock (this)
				_Logger?.WriteLine(line);
		}

		public void ReportBuildActivityStatus(VirtualProjectBuildType type, bool succeeded) => WriteLine(string.Format("{0} {1}", type, succeeded ? "succeeded" : "failed"));

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The project's settings as its root node's properties.
	/// </summary>
	class SettingsPropertySource : IPropertySource
	{
		readonly VisualGDBProjectSettings2 _Settings;

		public SettingsPropertySource(VisualGDBProjectSettings2 settings)
		{
			_Settings = settings;
		}

		public object GetRootObject() => _Settings;

		public PropertySourceContents GetContents() => new PropertySourceContents(new object[] { _Settings.Project, _Settings.Build, _Settings.Debug }.Where(o => o != null).ToArray());
	}
}

/// <summary>
/// An Arduino sketch project, kept with the generic project's tree and build.
/// </summary>
public class VisualGDBArduinoProjectImpl : VisualGDBProjectSettingsImpl
{
	public VisualGDBArduinoProjectImpl(CacheStore cache, VisualGDBProjectSettings2 settings) : base(settings)
	{
	}
}

/// <summary>
/// A Xilinx Vitis project, kept with the generic project's tree and build.
/// </summary>
public class VisualGDBXilinxProjectImpl : VisualGDBProjectSettingsImpl
{
	public VisualGDBXilinxProjectImpl(CacheStore cache, VisualGDBProjectSettings2 settings) : base(settings)
	{
	}
}
