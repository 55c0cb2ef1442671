/*
 * Adapts a CppProject to the IProjectServices interface, mostly by forwarding properties to the
 * project, its file tracker and its index. Editors are looked up through the workspace settings
 * for one fixed configuration index, on the UI dispatcher. When navigation has several targets,
 * the user picks one in a dialog.
 */
using CppProjectEngine.CLion;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ProjectDocument : IProjectServices
{
	private readonly CppProject _Project;
	private readonly CLionLikeWorkspaceSettings _SettingsManager;
	private readonly int _ProjectConfigurationIndex;
	private object _Customization;
	private readonly string _LocationOfNewIndexFile;
	public bool IsAvailable() => true;

	public ProjectDocument(IProjectServices project, CLionLikeWorkspaceSettings settingsManager, int projectConfigurationIndex, string locationOfNewIndexFile = null)
	{
		// The cast throws if the passed project is not a CppProject.
		_Project = (CppProject)project;
		_SettingsManager = settingsManager;
		_ProjectConfigurationIndex = projectConfigurationIndex;
		_LocationOfNewIndexFile = locationOfNewIndexFile;
	}

	public IServiceHost ServiceProvider => _Project.GetServiceHost();

	public CppProjectEngine.Interfaces.IProjectConfiguration ProjectConfiguration => _Project.GetProjectConfiguration();

	public string FileName => _Project.GetFileName();

	public string FilePath => _Project.GetFilePath();

	public IUIDispatcher Dispatcher => _Project.GetDispatcher();

	public IProjectModel ProjectModel => _Project.ProjectModel;

	/// <summary>
	/// Documents without an attached source context are skipped.
	/// </summary>
	public SessionContext[] SourceContexts => _Project.ProjectModel.AllDocuments.Select(d => ((ProjectDocumentLink)d).AttachedSourceContext).WhereNotNullArray();

	public bool IsIndexed => _Project.Index.IsUpToDate();

	public object Tag { get => _Customization; set => _Customization = value; }

	public bool IsVirtual => false;

	public string ProjectDirectory => _LocationOfNewIndexFile;

	public IFileItemCollection FileItems => _Project.FileTracker.GetSnapshot();

	public IProjectIndex Index => _Project.Index;

	public IProjectFile GetDocument(DocumentPath path)
	{
		return null;
	}

	public IDocumentReference LookupDocument(string path)
	{
		return null;
	}

	public IEnumerable<IProjectNode> GetChildren()
	{
		return new IProjectNode[0];
	}

	public IDocumentEditor GetEditor(string filePath)
	{
		// Runs synchronously on the UI dispatcher. It yields null when the document is not found,
		// or when it is not a CodeFileDocument for this configuration.
		return _Project.GetDispatcher().InvokeSync(() => (_SettingsManager.FindDocument(new DocumentPath(filePath, null, null))?.ForConfiguration(_ProjectConfigurationIndex) as CodeFileDocument)?.GetEditor());
	}

	public void RefreshItems()
	{
		// Only documents whose state is a ReparseableDocumentState are invalidated; all others are
		// left as they are.
		foreach (var doc in _Project.FileTracker.GetTrackedDocuments())
		{
			if (doc.GetState() is ReparseableDocumentState cs)
				cs.Invalidate();
		}
	}

	public CodeNavigationTarget SelectTarget(NavigationRequest request, CodeNavigationTarget[] targets)
	{
		var items = targets.ArraySelect(t => new NavigationItem(t)).ToArray();
		var selected = ItemSelectionDialog.SelectItem((IWindowOwner)_Project.GetMainWindow(), "Select target entity", "Please select an entity to navigate to:", items)?.Target;
		// Closing the dialog without a choice raises OperationCanceledException, so callers never
		// receive a null target.
		if (selected == null)
			throw new OperationCanceledException();
		return selected;
	}

	public void OnOpened()
	{
	}

	public void OnClosed()
	{
	}

	public void OnActivationChanged(IWorkspaceDocument document, ActivationState state, WorkspaceActivation.ActivationReason reason)
	{
		// The activation change is passed to the project's activation tracker, and nothing happens
		// when _Project is null.
		_Project?.GetActivationTracker().OnActivationChanged(document, state);
	}

	public string GetConfigPath(string directory)
	{
		// For example, on Windows "C:\src" gives "C:\src\.visualgdb".
		return Path.Combine(directory, ".visualgdb");
	}

	private class NavigationItem : ISelectionDialogItem
	{
		private readonly Enum _Icon;
		private readonly string _Text;
		private readonly CodeNavigationTarget _Target;

		public Enum Icon => _Icon;

		public string Text => _Text;

		public CodeNavigationTarget Target => _Target;

		public NavigationItem(CodeNavigationTarget target)
		{
			_Target = target;
			_Text = target.GetDisplayText();
			// The icon comes from the kind of the target's symbol, and the text comes from the
			// target's display text.
			_Icon = (Enum)SymbolIcons.GetIcon(target.Symbol.Kind);
		}
	}
}
