/*
 * Reads a VS Code workspace's .vscode folder to describe a CMake project: kits from
 * cmake-kits.json, C/C++ configurations and a compile-commands path from c_cpp_properties.json,
 * and cmake.* keys from settings.json, plus whether CMakePresets.json and launch.json exist. Load
 * is the entry point and runs the private loaders in a fixed order, so later sources override
 * BuildDirectory: first the default "build", then cmake.buildDirectory, then the compile-commands
 * folder. Each loader catches parse errors, reports them to the optional logger, and leaves its
 * part null or unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using JSONObject = ZalmeZa.FileFormats.JSONObject;
using Dictionary = ZalmeZa.FileFormats.JSONObject.Dictionary;
using List = ZalmeZa.FileFormats.JSONObject.List;
using String = ZalmeZa.FileFormats.JSONObject.String;

public class CMakeWorkspace : IPathPair
{
	public const string ProviderIdValue = "cmake";
	/// <summary>
	/// Paths stay null when the matching file or setting is absent; a BuildDirectory taken from
	/// c_cpp_properties.json is relative to WorkspaceRoot.
	/// </summary>
	public string CMakePath = null, WorkspaceRoot = null, BuildDirectory = null, LaunchConfigPath = null, PresetsPath = null;
	public CMakeKit [] Kits;
	public string [] ConfigureArguments;
	public CppConfiguration [] CppConfigurations;
	public Dictionary Settings;

	/// <summary>
	/// These IPathPair members give the provider id and a fixed description, not file paths.
	/// </summary>
	public string SourcePath => ProviderIdValue;
	public string TargetPath => "CMake-based VS Code Workspace";

	/// <summary>
	/// Matches the name exactly and case-sensitively; with fallBackToFirst, an unknown name yields
	/// the first kit instead. Returns null when Kits is null or empty.
	/// </summary>
	public CMakeKit FindKit(string name, bool fallBackToFirst)
	{
		var ok = Kits?.FirstOrDefault(kit => kit.Name == name);
		if (ok != null || !fallBackToFirst)
			return ok;
		return Kits?.FirstOrDefault();
	}

	public static CMakeWorkspace Load(string workspaceRoot, ILogger2 logger = null)
	{
		if (workspaceRoot == null)
			return null;
		// Without a .vscode folder there is nothing to read, so no workspace is returned.
		var workspaceDir = Path.Combine(workspaceRoot, ".vscode");
		if (!Directory.Exists(workspaceDir))
			return null;
		var ww = new CMakeWorkspace { WorkspaceRoot = workspaceRoot, BuildDirectory = "build" };
		var presetsFile = Path.Combine(workspaceRoot, "CMakePresets.json");
		if (File.Exists(presetsFile))
			ww.PresetsPath = presetsFile;

		ww.Kits = LoadKits(workspaceDir, logger);
		ww.CppConfigurations = LoadCppConfigurations(workspaceDir, logger);

		// A workspace needs at least one of kits, presets or C/C++ configurations; settings alone
		// are not enough.
		if (ww.Kits.IsNullOrEmpty() && ww.PresetsPath == null && ww.CppConfigurations.IsNullOrEmpty())
			return null;
		// Order matters here: c_cpp_properties.json is read after settings.json, so its
		// compile-commands folder wins over cmake.buildDirectory.
		LoadSettings(ww, workspaceDir, logger);
		LoadBuildDirectoryFromCppProperties(ww, workspaceDir, logger);
		var launchJson = Path.Combine(workspaceDir, "launch.json");
		if (File.Exists(launchJson))
			ww.LaunchConfigPath = launchJson;
		return ww;
	}

	/// <summary>
	/// Returns null if the file is missing, its top level is not a JSON list, or parsing throws.
	/// Entries that are not objects are skipped, and within an object only string values are kept
	/// for cmakeSettings and environmentVariables.
	/// </summary>
	static CMakeKit [] LoadKits(string workspaceDir, ILogger2 logger)
	{
		var cmakeKitsFn = Path.Combine(workspaceDir, "cmake-kits.json");
		if (!File.Exists(cmakeKitsFn))
			return null;

		try
		{
			var list = JsonReader.ParseLines(File.ReadAllText(cmakeKitsFn)) as List;
			if (list == null)
				return null;

			var knownKits = new List<CMakeKit>();
			foreach (var kit in list.Contents)
			{
				var kitDef = kit as Dictionary;
				if (kitDef == null)
					continue;

				var knownKit = new CMakeKit();
				var kitName = kitDef.TryLookupValue("name") as String;
				if (kitName != null)
					knownKit.Name = kitName.Value;

				var cmakeSettings = kitDef.TryLookupValue("cmakeSettings") as Dictionary;
				if (cmakeSettings != null)
				{
					knownKit.CMakeSettings = new Dictionary<string, string>();
					foreach (var setting in cmakeSettings.Contents)
					{
						var value = setting.Value as String;
						if (value != null)
							knownKit.CMakeSettings[setting.Key] = value.Value;
					}
				}

				var envVars = kitDef.TryLookupValue("environmentVariables") as Dictionary;
				if (envVars != null)
				{
					knownKit.EnvironmentVariables = new Dictionary<string, string>();
					foreach (var setting in envVars.Contents)
					{
						var value = setting.Value as String;
						if (value != null)
							knownKit.EnvironmentVariables[setting.Key] = value.Value;
					}
				}

				var toolChainFile = kitDef.TryLookupValue("toolchainFile") as String;
				if (toolChainFile != null)
					knownKit.ToolchainFile = toolChainFile.Value;

				knownKits.Add(knownKit);
			}
			return knownKits.ToArray();
		}
		catch (Exception ex)
		{
			logger?.ReportError(ex, "Failed to parse .vscode/cmake-kits.json", LineFlags.Error);
		}
		return null;
	}

	static bool LoadSettings(CMakeWorkspace workspace, string workspaceDir, ILogger2 logger)
	{
		var settingsJson = Path.Combine(workspaceDir, "settings.json");

		if (!File.Exists(settingsJson))
			return false;

		try
		{
			var settings = JsonReader.ParseLines(File.ReadAllText(settingsJson)) as Dictionary;
			if (settings == null)
				return false;
			var cmakePath = settings.TryLookupValue("cmake.cmakePath") as String;
			if (cmakePath != null)
				workspace.CMakePath = cmakePath.Value;

			var buildDirectory = settings.TryLookupValue("cmake.buildDirectory") as String;
			if (buildDirectory != null)
				workspace.BuildDirectory = buildDirectory.Value;

			var configureArgs = settings.TryLookupValue("cmake.configureArgs") as List;
			if (configureArgs != null)
				workspace.ConfigureArguments = configureArgs.Contents?.OfType<String>().ArraySelect(arg => arg.Value);
			workspace.Settings = settings;
			return true;
		}
		catch (Exception ex)
		{
			logger?.ReportError(ex, "Failed to parse .vscode/settings.json", LineFlags.Error);
		}
		return false;
	}

	/// <summary>
	/// Scans every configuration and takes the folder part of any compileCommands of the form
	/// ${workspaceFolder}/dir/file, so the last matching configuration wins. For example,
	/// ${workspaceFolder}/out/debug/compile_commands.json sets BuildDirectory to out/debug. A path
	/// without that prefix, or with no further slash, leaves BuildDirectory unchanged.
	/// </summary>
	static bool LoadBuildDirectoryFromCppProperties(CMakeWorkspace workspace, string workspaceDir, ILogger2 logger)
	{
		var cppPropertiesJson = Path.Combine(workspaceDir, "c_cpp_properties.json");
		if (!File.Exists(cppPropertiesJson))
			return false;

		try
		{
			var configs = JsonReader.ParseLines(File.ReadAllText(cppPropertiesJson)) as Dictionary;
			var cfgs = configs?.TryLookupValue("configurations") as List;
			foreach (var cfg0 in cfgs?.Contents ?? new JSONObject[0])
			{
				var commands = (cfg0 as Dictionary)?.TryLookupValue("compileCommands") as String;
				if (commands != null)
				{
					var val = commands.Value;
					if (val.StartsWith("${workspaceFolder}/"))
					{
						var val2 = val.Substring("${workspaceFolder}/".Length);
						var lastSlash = val2.LastIndexOf('/');
						if (lastSlash != -1)
							workspace.BuildDirectory = val2.Substring(0, lastSlash);
					}
				}
			}
			// Returns true whenever the file parsed, even if no configuration set a directory.
			return true;
		}
		catch (Exception ex)
		{
			logger?.ReportError(ex, "Failed to parse .vscode/c_cpp_properties.json", LineFlags.Error);
		}
		return false;
	}
	
	/// <summary>
	/// Parses the same file independently of the loader above. Entries that are not objects are
	/// skipped, and Name or CompilerPath stays null when its key is missing or not a string.
	/// </summary>
	static CppConfiguration[] LoadCppConfigurations(string workspaceDir, ILogger2 logger)
	{
		var cppPropertiesJson = Path.Combine(workspaceDir, "c_cpp_properties.json");
		if (!File.Exists(cppPropertiesJson))
			return null;

		try
		{
			var configs = ((JsonReader.ParseLines(File.ReadAllText(cppPropertiesJson)) as Dictionary)?.TryLookupValue("configurations") as List);
			if (configs == null)
				return null;
				
			var rv = new List<CppConfiguration>();
			foreach (var cfg0 in configs.Contents)
			{
				var cfg = cfg0 as Dictionary;
				if (cfg == null)
					continue;
					
				var rv0 = new CppConfiguration();
				 var name  = (cfg.TryLookupValue("name")  as String);
				if (name != null) rv0.Name = name.Value;
				 var compiler  = (cfg.TryLookupValue("compilerPath")  as String);
				if (compiler != null) rv0.CompilerPath = compiler.Value;
				rv.Add(rv0);
			}
			return rv.ToArray();
		}
		catch (Exception ex)
		{
			logger?.ReportError(ex, "Failed to parse configurations from .vscode/c_cpp_properties.json", LineFlags.Error);
		}
		return null;
	}

	/// <summary>
	/// One entry of cmake-kits.json; each member stays null when its key is absent.
	/// </summary>
	public class CMakeKit
	{
		public string Name;
		public Dictionary<string, string> CMakeSettings;
		public Dictionary<string, string> EnvironmentVariables;
		public string ToolchainFile;
	}
	public class CppConfiguration
	{
		public string Name;
		public string CompilerPath;
	}
}
