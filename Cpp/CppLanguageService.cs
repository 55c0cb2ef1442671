/*
 * Creates the C/C++ language service over a ProjectDocument that wraps the project, reading its
 * settings from the project's service host. The two constructors differ only in the index file
 * location they pass. After construction, indexing settings are reapplied to the project's indexer
 * whenever they change.
 */
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using System;

[CodeServicesDriver("cpp", "Cpp", "C/C++", true)]
[ExtensionProbing(".c;.cpp;.h;.hpp;.hxx;.cc", 1000)]
public class CppLanguageService : VisualGdbLanguageService
{
	IDisposable _ProjectActivationWatcher;
	bool _Disposed;
	public CppLanguageService(VisualGdbLanguageServiceProps services)
		:base(new ProjectDocument(services.Project, services.WorkspaceSettings, services.ConfigurationIndex, null), services.DocumentLifetimes, GetMainWindow(services), services.Project.GetServiceHost().GetSettings<CppLanguageServiceSettings>())
	{
		SubscribeToSettings(services);
	}

	public CppLanguageService(VisualGdbLanguageServiceProps services, string locationOfNewIndexFile)
		:base(new ProjectDocument(services.Project, services.WorkspaceSettings, services.ConfigurationIndex, locationOfNewIndexFile), services.DocumentLifetimes, GetMainWindow(services), services.Project.GetServiceHost().GetSettings<CppLanguageServiceSettings>())
	{
		SubscribeToSettings(services);
	}

	private void SubscribeToSettings(VisualGdbLanguageServiceProps services)
	{
		// Disposes the previous watcher before requesting a new one, so at most one is held; after
		// Dispose, it returns at once.
		void ApplySettings()
		{
			if (_Disposed)
				return;
			DisposeHelper.Dispose(ref _ProjectActivationWatcher);
			_ProjectActivationWatcher = ((CppProject)services.Project).FileTracker.GetIndexer().ApplySettings((IIndexingSettings)Settings.GetCurrent());
		}

		Settings.AddChangeHandler(ApplySettings);
		// Runs once right away so the indexer gets the current settings without waiting for a
		// change.
		ApplySettings();
	}

	public override void Dispose()
	{
		_Disposed = true;
		// The change handler stays registered but applies nothing once the service is disposed.
		DisposeHelper.Dispose(ref _ProjectActivationWatcher);
		base.Dispose();
	}

	private static IWindowOwner GetMainWindow(VisualGdbLanguageServiceProps services)
	{
		// The project must implement IMainWindowProvider, or this cast throws.
		return (IWindowOwner)((IMainWindowProvider)services.Project).GetMainWindow();
	}

	public override string LanguageId => "cpp";
}
