using System;
using System.Collections.Generic;
using System.Threading;
using ZalmeZa.Building;
using ZalmeZa.Documents;

/// <summary>
/// A loaded project of one kind (generic, Arduino, Xilinx, Pico): its tree and configurations.
/// </summary>
public interface IProjectImplementation
{
	void SetListener(IProjectListener listener);
	void SetPathMapper(IProjectDocumentService mapper);
	IProjectModelNode GetProjectTree();
	IBuildConfigurationSet GetConfigurationSet();
	void SetActiveConfiguration(IBuildConfiguration configuration);
	ProjectProfile CreateProfile();
}

/// <summary>
/// A project implementation made from a settings file.
/// </summary>
public interface IProjectConverter : IProjectImplementation
{
}

/// <summary>
/// Where a converter keeps what it stores between loads.
/// </summary>
public interface IProjectSource
{
}

/// <summary>
/// The open settings document a converter loads from, if any.
/// </summary>
public interface IProjectConverterContext
{
}

public interface IReloadableProjectImplementation
{
	bool IsLoaded();
	void Reload(object reason, bool force);
}

/// <summary>
/// Told by the implementation when its project changed.
/// </summary>
public interface IProjectListener
{
	void OnPropertyChanged(PropertyChangeInfo info);
	void OnRefreshed();
	void OnReferencesChanged();
	void OnReload();
	void SetDocuments(DocumentPath[] documents);
}

public class PropertyChangeInfo
{
	public readonly string PropertyName;

	public PropertyChangeInfo(string propertyName)
	{
		PropertyName = propertyName;
	}
}

public interface IBuildConfiguration
{
	string GetName();
}

public interface IBuildConfigurationSet
{
	IBuildConfiguration[] GetAll();
}

/// <summary>
/// What the debugger covers of a project's build.
/// </summary>
public interface GDBEngineCoverageSet
{
	string ProjectFile { get; }
}

public interface IProjectProfile : GDBEngineCoverageSet
{
}

/// <summary>
/// The settings of a project as a whole, for the shell's project profile.
/// </summary>
public class ProjectProfile : IProjectProfile
{
	public string ProjectFile { get; }

	public ProjectProfile(string projectFile)
	{
		ProjectFile = projectFile;
	}
}

public class NavigationRequestEventArgs : EventArgs
{
	public readonly ZalmeZa.Debugging.DebuggerSourceLocation Location;

	public NavigationRequestEventArgs(ZalmeZa.Debugging.DebuggerSourceLocation location)
	{
		Location = location;
	}
}

/// <summary>
/// One build, rebuild or clean of a configuration, with its output.
/// </summary>
public interface IMultiMessageBuildActivityLogger : IDisposable
{
	void WriteLine(string line);
	void ReportBuildActivityStatus(VirtualProjectBuildType type, bool succeeded);
}

/// <summary>
/// Builds a project's configurations.
/// </summary>
public interface IBuildActivityEngine
{
	bool? Build(bool rebuild, IBuildConfiguration configuration);
	void AddNavigationRequestHandler(EventHandler<NavigationRequestEventArgs> handler);
	IMultiMessageBuildActivityLogger StartSession(object context, VirtualProjectBuildType type, EventWaitHandle cancelEvent, IBuildLogger logger);
	Mutex GetMultiInstanceLock();
	void BuildActivityItem(VirtualProjectBuildType type, IBuildConfiguration configuration, IMultiMessageBuildActivityLogger session, EventWaitHandle cancelEvent, NavigationRequestEventArgs context);
}

/// <summary>
/// A project that can program its target's FLASH memory.
/// </summary>
public interface IProjectWithPeripheralAccess
{
	void RunProgramCpu(object options);
}
