/*
 * A properties editor for one project item, or for the whole project when no node path is given.
 * Construction sets the document moniker and title, then loads the property tree at once if the
 * project's build configuration is ready. Otherwise it shows a loading status and waits on the
 * project's ReferencesChanged event. Each event refreshes the status until the configuration has
 * finished loading; the handler then unsubscribes and loads the properties. Saving saves the tree
 * and then the configuration, and disposal drops the event subscription.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

internal class ItemPropertiesEditor : SettingsTreeEditorBase
{
    ProjectConfiguration _Configuration;
    IPropertySource _PropertySource;
    /// <summary>
    /// Child names from the root node down to the edited item. Null or empty means the root itself.
    /// </summary>
    readonly string[] _NodePath;
    readonly ProjectNode _RootNode;
    readonly VisualGDBProject _Project;
    readonly string _ItemName;

    public ItemPropertiesEditor(EditorContext context, VisualGDBProject project, string[] nodePath, ProjectNode rootNode)
        : base(context, project.PortableHost.services.Core.Shell.GetSettings<DravidorDevGUI.Settings.SelectedPreferencesPageCollection>())
    {
        _Project = project;
        _NodePath = nodePath;
        DocumentMoniker = project.ProjectPath.FullPath;
        _RootNode = rootNode;
        _Configuration = project.BuildService;

        // The moniker gains the slash-joined node path. For a path of src and main.c it becomes
        // the project path followed by :src/main.c, which keeps the item editors of one project
        // distinct.
        if (!nodePath.IsNullOrEmpty())
        {
            _ItemName = nodePath.Last();
            DocumentMoniker = DocumentMoniker + ":" + string.Join("/", nodePath);
        }
        else
            _ItemName = System.IO.Path.GetFileNameWithoutExtension(rootNode.Name);

        Editor.Model.Title = "Properties for " + _ItemName;
        Editor.LocateItem += OnLocateItem;

        // A missing configuration is handled like one still loading. The status shows the
        // configuration's job if there is one, otherwise a generic loading status naming the
        // project.
        if (_Configuration == null || _Configuration.GetState().Status == ConfigurationLoadStatus.Loading)
        {
            _Project.ReferencesChanged += OnReferencesChanged;
            Editor.Model.LoadStatus = _Configuration?.GetState().job ?? new GlobalStatus("Loading " + project.ProjectPath.NameWithoutExtension, -1d);
            return;
        }

        LoadProperties();
    }

    void OnLocateItem(object sender, EventArgs e)
    {
        // The project tree is navigated only when the Files tool window that was shown is the
        // expected view model type.
        if (_Project.PortableHost.services.ToolWindows.ShowToolWindow(Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType.Files, ToolWindowActivation.Focus) is Dravidor.IDE.GUI.ToolWindows.FilesToolWindow.ViewModel)
            _Project.PortableHost.services.Core.Shell.GetProjectTreeNavigator().SelectNode(_Project, new NodePath(_NodePath));
    }

    void OnReferencesChanged()
    {
        // The configuration may not have existed when the constructor ran, so it is fetched again
        // on each event.
        if (_Configuration == null)
            _Configuration = _Project.BuildService;
        if (_Configuration == null)
            return;

        // Once loading has finished and no property source is held yet, the handler unsubscribes
        // before loading, so later events no longer reach it.
        if (_Configuration.GetState().Status != ConfigurationLoadStatus.Loading && _PropertySource == null)
        {
            _Project.ReferencesChanged -= OnReferencesChanged;
            LoadProperties();
            Editor.Model.LoadStatus = null;
            return;
        }

        // Still loading: show the configuration's current job, keeping the previous status when
        // there is none.
        GlobalStatus job = _Configuration.GetState().job;
        if (job != null)
            Editor.Model.LoadStatus = job;
    }

    void LoadProperties()
    {
        ProjectNode node = _RootNode;
        // FindChild walks the name path from index 0. A name missing anywhere along it yields null
        // and the exception below.
        if (!_NodePath.IsNullOrEmpty())
            node = node.FindChild(_NodePath, 0);
        if (node == null)
            throw new Exception("Could not find matching project node");

        _PropertySource = node.Node.GetChildSource();
        // A node with no child source passes a null root object to the tree builder.
        LoadTree(PropertyTreeBuilder.BuildRoot(_PropertySource?.GetRootObject()));
    }

    public override string Title => _ItemName + " - Properties";

    public override void Dispose()
    {
        // Removing an event handler that was never attached, or was already removed, does nothing,
        // so Dispose does it unconditionally.
        _Project.ReferencesChanged -= OnReferencesChanged;
        base.Dispose();
    }

    public override void Save()
    {
        // The tree editor saves first; then the configuration, if there is one, is saved in normal
        // mode.
        base.Save();
        _Configuration?.Save(ProjectConfiguration.SaveMode.Normal);
    }
}
