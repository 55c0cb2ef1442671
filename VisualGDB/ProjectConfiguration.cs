using System;
using System.Collections.Generic;
using ZalmeZa.Building;

public enum ConfigurationLoadStatus
{
	Loading,
	Loaded,
	Failed,
}

/// <summary>
/// The editor that holds a project's unsaved property changes.
/// </summary>
public interface IEditModelHost
{
	bool HasUnsavedChanges { get; }
	void SaveModel(Action onSave);
	void RebuildModel();
}

/// <summary>
/// A loaded project's build side: its items, settings file and load state.
/// </summary>
public abstract class ProjectConfiguration
{
	public enum SaveMode
	{
		Normal,
	}

	public enum ReloadReason
	{
		UserReloadedProject,
	}

	public class State
	{
		public readonly ConfigurationLoadStatus Status;
		public readonly GlobalStatus job;

		public State(ConfigurationLoadStatus status, GlobalStatus job)
		{
			Status = status;
			this.job = job;
		}
	}

	IEditModelHost _EditModelHost;
	event EventHandler ConfigurationChanged;

	public void AddConfigurationChangedHandler(EventHandler handler) => ConfigurationChanged += handler;

	protected void OnConfigurationChanged() => ConfigurationChanged?.Invoke(this, EventArgs.Empty);

	public IEditModelHost GetEditModelHost() => _EditModelHost;

	public void SetEditModelHost(IEditModelHost host) => _EditModelHost = host;

	public abstract State GetState();
	public abstract void Save(SaveMode mode);
	public abstract SimplifiedProjectReference[] GetReferencedProjects();
	public abstract IEnumerable<string> GetFilesInDirectory(string directory);
	public abstract void FillItems(List<ProjectItemDescriptor> items);
	public abstract string GetDescription();
	public abstract void AddItem(ProjectItemDescriptor item);
	public abstract void NotifyReloaded(ReloadReason reason);
	public abstract void InvalidateERCaches();
	public abstract object GetBuildItem();
	public abstract string GetToolchainID();
	public abstract GDBEngineCoverageSet GetProjectInfo();
	public abstract VisualGDBExtensibility.GdbDebugEngine CreateDebugEngine();
}
