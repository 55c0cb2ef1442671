using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Documents;

namespace VisualGDB
{
	/// <summary>
	/// A settings file open in an editor; a project opened from it reads the settings there.
	/// </summary>
	public class VisualGDBProjectDocument : IProjectConverterContext
	{
		public readonly VisualGDBProjectSettings2 Settings;

		public VisualGDBProjectDocument(VisualGDBProjectSettings2 settings)
		{
			Settings = settings;
		}
	}

	/// <summary>
	/// Asks to open a project: its settings file, and the open settings document if there is one.
	/// </summary>
	public class VisualGDBProjectEditRequest
	{
		public readonly DocumentPath File;
		public readonly VisualGDBProjectDocument Document;

		public VisualGDBProjectEditRequest(DocumentPath file, VisualGDBProjectDocument document = null)
		{
			File = file;
			Document = document;
		}
	}

	/// <summary>
	/// The plug-in's services shared by its projects.
	/// </summary>
	public class VisualGDBServices
	{
		public static VisualGDBServices Current { get; } = new VisualGDBServices();

		static readonly List<Action<string>> _ConfigFileHandlers = new List<Action<string>>();
		readonly OpenDocumentSettings _ProjectManager = new OpenDocumentSettings();

		public OpenDocumentSettings GetProjectManager() => _ProjectManager;

		/// <summary>
		/// The handler is told the path of each configuration file that changes.
		/// </summary>
		public static void WatchConfigFiles(Action<string> handler)
		{
			lock (_ConfigFileHandlers)
				_ConfigFileHandlers.Add(handler);
		}

		public static void OnConfigFileChanged(string path)
		{
			Action<string>[] handlers;
			lock (_ConfigFileHandlers)
				handlers = _ConfigFileHandlers.ToArray();
			foreach (var handler in handlers)
				handler(path);
		}

		public static string GetIntegratedResourcesPath() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisualGDB");

		public class OpenDocumentSettings
		{
			public VisualGDBProjectSettings2 GetSettingsForDocument(VisualGDBProjectDocument document) => document.Settings;
		}
	}

	/// <summary>
	/// The plug-in's engine settings that projects read while loading.
	/// </summary>
	public class VisualGDBEngine
	{
		public readonly RelocationEngine ParserRelocationEngine = new RelocationEngine();

		/// <summary>
		/// Maps the paths that the indexer sees to the build machine's; here both are this machine.
		/// </summary>
		public class RelocationEngine
		{
			public bool IsEnabled => false;

			public bool GetCaseSensitivity() => Path.DirectorySeparatorChar == '/';
		}
	}
}

public static class SourceFileUtils
{
	public static string GetDirectory(string path) => Path.GetDirectoryName(path);

	public static string GetSourceFileExtension(string path) => Path.GetExtension(path).ToLowerInvariant();
}

/// <summary>
/// The project's options; none are read yet.
/// </summary>
public class ProjectOptions
{
}

/// <summary>
/// Where the plug-in keeps what it stores for its projects.
/// </summary>
public class SettingsStore : IProjectSource
{
	public SettingsStore(StoreOptions options)
	{
	}

	public struct StoreOptions
	{
	}
}

public class CacheStore
{
	public CacheStore(CacheOptions options)
	{
	}

	public struct CacheOptions
	{
	}
}

/// <summary>
/// Whether the project's platform is set up: its toolchain and whether it is configured.
/// </summary>
public class PlatformStatus
{
	public readonly string ToolchainID;
	public readonly bool IsConfigured;

	public PlatformStatus(string toolchainID, bool isConfigured)
	{
		ToolchainID = toolchainID;
		IsConfigured = isConfigured;
	}
}
