/*
 * Shows a project's properties as a docked, embeddable editor. If the project's build
 * configuration is missing or still loading at construction, it shows a loading status and retries
 * on each ReferencesChanged notification until it can build the model. Once loaded, it builds the
 * property merger and registers a host with the configuration, through which the configuration can
 * read unsaved state, save or rebuild the model. Unsaved-state changes reach listeners through
 * IsUnsavedChanged.
 */
using System;
using System.ComponentModel;
using VisualGDB.Common_GUI.Configuration_editors;
using VisualGDB.GUI.Portable.Common;

class ProjectPropertiesPresenter : DockedEditorBase, IEmbeddedEditor, IDockableEditor, IDisposable
{
    private ProjectConfiguration _projectManager;
    private readonly VisualGDBProject _projectInfo;
    private DockedProjectPropertiesWrapper _innerModel;
    public ProjectPropertiesPresenter(EditorContext parent, VisualGDBProject projectInfo) : base(parent)
    {
        _projectInfo = projectInfo;

        _projectManager = projectInfo.BuildService;
        _innerModel = new DockedProjectPropertiesWrapper();

        // A missing or still-loading configuration defers model creation to OnProjectStateChanged.
        if(_projectManager == null || _projectManager.GetState().Status == ConfigurationLoadStatus.Loading)
        {
            _projectInfo.ReferencesChanged += OnProjectStateChanged;
            // Prefers the configuration's own job status, otherwise falls back to a generic
            // loading status named after the project.
            _innerModel.Model.LoadStatus = _projectManager?.GetState().job
                ?? new GlobalStatus("Loading " + projectInfo.ProjectPath.NameWithoutExtension, -1);
        }
        else
            LoadProjectManager();
    }

    private void OnProjectStateChanged()
    {
        // BuildService may only appear after construction, so it is re-read on every notification
        // until found.
        if (_projectManager == null)
            _projectManager = _projectInfo.BuildService;

        if (_projectManager == null)
            return;

        // The InnerModel check keeps the model from being built twice, and unsubscribing first
        // ends further retries.
        if (_projectManager.GetState().Status != ConfigurationLoadStatus.Loading && _innerModel.Model.InnerModel == null)
        {
            _projectInfo.ReferencesChanged -= OnProjectStateChanged;
            LoadProjectManager();
            _innerModel.Model.LoadStatus = null;
        }
        else
        {
            // While loading continues, the shown status changes only when a job is reported,
            // otherwise the previous one stays.
            GlobalStatus info = _projectManager.GetState().job;
            if (info != null)
                _innerModel.Model.LoadStatus = info;
        }
    }

    private void LoadProjectManager()
    {
        if (_projectManager == null)
            return;

        ModelImpl();

        // The event fires so listeners re-read IsUnsaved now that a model exists.
        _projectManager.SetEditModelHost(new PropertiesModelHost(this));
        IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ModelImpl()
    {
        MultipleProjectPropertiesEditModel wrapper = new PropertiesEditModelBuilder(_projectManager, null);
        var merger = wrapper.PopulatePropertiesMerger();
        _innerModel.Model.InnerModel = merger;
        merger.PropertyChanged += PropertiesMergerOnPropertyChanged;
    }

    private void PropertiesMergerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "Unsaved")
            IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// False until a model has been built.
    /// </summary>
    public bool IsUnsaved => _innerModel.Model?.InnerModel?.HasUnsavedChanges() == true;

    public string Title => _projectInfo.ProjectPath.NameWithoutExtension + " Properties";

    public object EmbeddedPresenter => _innerModel;

    public event EventHandler2<IEmbeddedEditor> IsUnsavedChanged;

    public void OnFocusStateChanged(FocusState state)
    {

    }

    public override void Dispose()
    {
        PropertiesModelHost w = _projectManager?.GetEditModelHost() as PropertiesModelHost;
        // Another presenter may have registered its host since, so the host is cleared only when
        // it still points here.
        if(w != null && w.presenter == this)
            _projectManager.SetEditModelHost(null);
        _projectInfo.ReferencesChanged -= OnProjectStateChanged;
        base.Dispose();
    }

    public void Save()
    {
        // Pending edits are saved and listeners notified before the configuration itself is saved.
        _innerModel.Model?.InnerModel?.Save(false, null, null, null);
        IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
        _projectInfo.BuildService?.Save(ProjectConfiguration.SaveMode.Normal);
    }
    
    private class PropertiesModelHost : IEditModelHost
    {
        public readonly ProjectPropertiesPresenter presenter;

        public PropertiesModelHost(ProjectPropertiesPresenter presenter)
        {
            this.presenter = presenter;
        }

        public bool HasUnsavedChanges => presenter.IsUnsaved;

        public void SaveModel(Action onSave)
        {
            // Requires the model to be built already; onSave goes straight to the merger's save.
            presenter._innerModel.Model.InnerModel.Save(false, null, null, onSave);
        }

        public void RebuildModel()
        {
            presenter.ModelImpl();
        }
    }
}
