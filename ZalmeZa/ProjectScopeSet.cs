using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// Container for project filters that can be applied to build log.
/// </summary>
public class ProjectScopeSet : NotifyPropertyChangedImpl
{
    readonly TaskDispatcher _Invoker;
    /// <summary>
    /// Creates a new instance of the <see cref="ProjectScopeSet"/> class.
    /// </summary>
    public ProjectScopeSet(TaskDispatcher invoker)
    {
        _Invoker = invoker;
    }
    Dictionary<string, ProjectScope> _ScopeFilters = new Dictionary<string, ProjectScope>();
    /// <summary>
    /// Options of the currently active project scope filter. Each observer object should keep a reference to the returned <see cref="ProjectScope"/>.
    /// </summary>
    public ProjectScope SelectedProjectScope
    {
        get { return _SelectedScope; }
        set
        {
            _SelectedScope = value;
            // Property notifications are routed through the dispatcher, while the field itself is
            // updated immediately.
            _Invoker.InvokeOrDispatch(() =>
            {
                OnPropertyChanged(nameof(SelectedProjectScope));
                SelectedProjectScopeChanged?.Invoke(this, EventArgs.Empty);
            }, ViewMode.Compact);
        }
    }
    /// <summary>
    /// Notifies the observers about the user selecting a different project scope.
    /// </summary>
    public event EventHandler SelectedProjectScopeChanged;
    ProjectScope _SelectedScope;
    /// <summary>
    /// <c>true</c> if more than one concrete project scope is available.
    /// </summary>
    public bool HasMultipleProjects
    {
        get
        {
            var scopes = ProjectScopes;
            // The "All Projects" entry is excluded from the count. Before any project is
            // registered, ProjectScopes is null and the result is false.
            return scopes?.Except(new[] { _AllScope }).Count() > 1;
        }
    }
    /// <summary>
    /// Notifies the caller about new project scopes being added.
    /// </summary>
    void OnScopesChanged()
    {
        // The "All Projects" entry always comes first, followed by the registered projects.
        ProjectScopes = _ScopeFilters.Values.PrependSlow(_AllScope).ToArray();
        OnPropertyChanged(nameof(ProjectScopes));
        OnPropertyChanged(nameof(HasMultipleProjects));
    }
    /// <summary>
    /// Available project scope filters.
    /// </summary>
    public ProjectScope[] ProjectScopes
    {
        get;
        private set;
    }
    /// <summary>
    /// Adds a project scope and notifies the observers about it.
    /// </summary>
    public void RegisterProject(IProjectScope projectScope)
    {
        // Items without a label are ignored. Items that share a label share one filter.
        var key = projectScope?.Label;
        if (key == null)
            return;
        lock (_ScopeFilters)
        {
            if (_ScopeFilters.ContainsKey(key))
                return;
            _ScopeFilters[key] = new ProjectScope(key);
            OnScopesChanged();
            // The first registered project selects "All Projects", so observers never see a null
            // selection once a project exists.
            if (SelectedProjectScope == null)
                SelectedProjectScope = _AllScope;
        }
    }
    /// <summary>
    /// A nested class implementing <see cref="IFilterable"/>.
    /// </summary>
    public class ProjectScope : IFilterable
    {
        readonly string _ProjectUniqueID;
        /// <summary>
        /// Creates a new instance of the <see cref="ProjectScope"/> class.
        /// </summary>
        public ProjectScope(string unique)
        {
            _ProjectUniqueID = unique;
        }
        /// <summary>
        /// <c>true</c> if the filter represents a particular project scope (as opposed to 'All Projects' filter).
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _ProjectUniqueID != null;
            }
        }
        /// <summary>
        /// The name of the particular project, or <c>null</c> for the 'All Projects' filter.
        /// </summary>
        public string ProjectName => _ProjectUniqueID;

        /// <summary>
        /// Returns <c>true</c> if the project scope matches the active filter (or if 'ALL Projects' filter is selected).
        /// </summary>
        public bool Accepts(IProjectScope scope)
        {
            if (_ProjectUniqueID == null)
                return true;
            else
            {
                // Labels are compared with ordinal string equality. A null scope matches only a
                // filter whose ID is also null.
                return _ProjectUniqueID == scope?.Label;
            }
        }

        /// <summary>
        /// Displays the scope name in a UI control.
        /// </summary>
        public override string ToString()
        {
            return _ProjectUniqueID ?? "All Projects";
        }
    }
    ProjectScope _AllScope = new ProjectScope(null);
}
