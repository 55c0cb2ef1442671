using System;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	/// <summary>
	/// The edited settings of one or more projects.
	/// </summary>
	public abstract class MultipleProjectPropertiesEditModel
	{
		public abstract PropertiesMerger PopulatePropertiesMerger();
	}

	/// <summary>
	/// Makes the edit model of a project's settings: those that its tree's root shows.
	/// </summary>
	public class PropertiesEditModelBuilder : MultipleProjectPropertiesEditModel
	{
		readonly ProjectConfiguration _Configuration;
		PropertiesMerger _Merger;

		public PropertiesEditModelBuilder(ProjectConfiguration configuration, object options)
		{
			_Configuration = configuration;
		}

		/// <summary>
		/// Made on the first call; later calls return the same model.
		/// </summary>
		public override PropertiesMerger PopulatePropertiesMerger()
		{
			if (_Merger == null)
			{
				object settings = (_Configuration as IProjectImplementation)?.GetProjectTree()?.GetChildSource()?.GetRootObject();
				_Merger = new PropertiesMerger(PropertyTreeBuilder.BuildRoot(settings));
			}
			return _Merger;
		}
	}

	/// <summary>
	/// The settings tree being edited; "Unsaved" changes when edits are written.
	/// </summary>
	public class PropertiesMerger : INotifyPropertyChanged
	{
		public readonly SettingsTree.NodeBase Root;

		public PropertiesMerger(SettingsTree.NodeBase root)
		{
			Root = root;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool HasUnsavedChanges() => IsModified(Root);

		static bool IsModified(SettingsTree.NodeBase node) => node.IsModified || (node.Children ?? new SettingsTree.NodeBase[0]).Any(IsModified);

		/// <summary>
		/// Writes the edited values into the settings, then calls onSaved.
		/// </summary>
		public void Save(bool silent, object context, object options, Action onSaved)
		{
			Root.Apply();
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Unsaved"));
			onSaved?.Invoke();
		}
	}
}

namespace VisualGDB.GUI.Portable.Common
{
	/// <summary>
	/// What the docked project properties view shows: the edit model, or the status while it loads.
	/// </summary>
	public class DockedProjectPropertiesWrapper
	{
		public readonly ViewModel Model = new ViewModel();

		public class ViewModel
		{
			public GlobalStatus LoadStatus;
			public Common_GUI.Configuration_editors.PropertiesMerger InnerModel;
		}
	}
}
