/*
 * Provides a folder-path input made of an inner text editor and a browse button. Clicking the
 * button looks up a file-system accessor and an optional path transformer by their resource keys.
 * It maps the current Text with Operation set to Shown, first through the transformer and then
 * through any MapPath handlers. It then asks the accessor's ResolveDirectory for a folder,
 * starting from that result, from InitialPath, or from the text a persistent per-element store
 * remembers. The returned folder is saved back to that store, mapped again with Operation set to
 * Hidden through the same two steps, and written to Text, and exceptions raised after the lookups
 * go to AppHost.ReportError.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.SmartTextEditors;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// Interaction logic for FolderSelector.xaml
	/// </summary>
	public partial class FolderSelector : UserControl, IPathServiceLocator
	{
		public string BrowseDialogTitle { get; set; } = "Browse";
		public FolderSelector()
		{
			InitializeComponent();
		}

		public string Text { get { return TextProperty.GetValue(this); } set { TextProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("Text", null, PropertyOptions.Required);

		public string InitialPath { get { return InitialPathProperty.GetValue(this); } set { InitialPathProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> InitialPathProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("InitialPath", null, PropertyOptions.None);


		/// <summary>
		/// Handlers are attached straight to the inner editor's PortableTextChanged event, so this
		/// control keeps no handler list of its own.
		/// </summary>
		public event EventHandler<TextChangeArgs> TextChanged { add { txt.PortableTextChanged += value; } remove { txt.PortableTextChanged -= value; } }

		public string FSAccessorKey { get { return FSAccessorKeyProperty.GetValue(this); } set { FSAccessorKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> FSAccessorKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("FSAccessorKey", DefaultProviderKeys.DefaultFSAccessorKey, PropertyOptions.None);

		public string RelatedVariableNames { get; set; }

		public bool RequestRelativePaths { get { return RequestRelativePathsProperty.GetValue(this); } set { RequestRelativePathsProperty.SetValue(this, value); } }
		public static readonly TypedProperty<bool> RequestRelativePathsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FolderSelector>("RequestRelativePaths", false, PropertyOptions.None);

		public AutoPathTransformationTypes AllowedPathTransformations { get { return AllowedPathTransformationsProperty.GetValue(this); } set { AllowedPathTransformationsProperty.SetValue(this, value); } }
		public static readonly TypedProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = DependencyPropertyFactory<AutoPathTransformationTypes>.RegisterFrameworkProperty<FolderSelector>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, PropertyOptions.None);


		public string PathTransformerKey { get { return PathTransformerKeyProperty.GetValue(this); } set { PathTransformerKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> PathTransformerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("PathTransformerKey", DefaultProviderKeys.DefaultPathTransformerKey, PropertyOptions.None);

		public string PersistentDirectoryManagerKey { get { return PersistentDirectoryManagerKeyProperty.GetValue(this); } set { PersistentDirectoryManagerKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> PersistentDirectoryManagerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("PersistentDirectoryManagerKey", DefaultProviderKeys.DefaultPersistentDirectoryManagerKey, PropertyOptions.None);

		public string CompletionProviderKey { get { return CompletionProviderKeyProperty.GetValue(this); } set { CompletionProviderKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> CompletionProviderKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelector>("CompletionProviderKey", DefaultProviderKeys.DefaultCompletionProviderKey, PropertyOptions.None);

		public bool? EnableCompletionPopups { get { return EnableCompletionPopupsProperty.GetValue(this); } set { EnableCompletionPopupsProperty.SetValue(this, value); } }
		public static readonly TypedProperty<bool?> EnableCompletionPopupsProperty = DependencyPropertyFactory<bool?>.RegisterFrameworkProperty<FolderSelector>("EnableCompletionPopups", null, PropertyOptions.None);

		/// <summary>
		/// Tries the resource named by FSAccessorKey first and swallows lookup exceptions. When
		/// nothing suitable is found, it wraps the resources of the AppHost found for this element
		/// in an FSAccessorAdapter, and it returns null only when neither source yields an
		/// accessor.
		/// </summary>
		public IFileSystemAccessor LookupFSAccessor()
		{
			IFileSystemAccessor acc = null;
			try
			{
				acc = TryFindResource(FSAccessorKey) as IFileSystemAccessor;
			}
			catch { }
			if (acc == null)
			{
				var svc = AppHost.FromElement(this, false);
				if (svc != null)
					acc = new FSAccessorAdapter(svc.Resources);
			}
			return acc;
		}

		/// <summary>
		/// Returns null when the key resolves to nothing, resolves to an object that is not an
		/// IPathTransformer, or the lookup throws.
		/// </summary>
		public IPathTransformer LookupPathTransformer()
		{
			try
			{
				return TryFindResource(PathTransformerKey) as IPathTransformer;
			}
			catch { }
			return null;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var fsAccessor = LookupFSAccessor();
			var transformer = LookupPathTransformer();
			try
			{
				var req = new FileSelectionEventArgs()
				{
					Path = Text,
					Operation = VisibilityState.Shown,
					RelatedVariables = RelatedVariableNames,
					RequestRelativePaths = RequestRelativePaths,
					AllowedTransformations = AllowedPathTransformations,
					FSAccessor = fsAccessor,
				};
				// Empty text skips this first mapping entirely. The transformer runs before the
				// MapPath handlers, so handlers see the transformer's output in req.Path and can
				// change it further.
				if (!string.IsNullOrEmpty(req.Path))
				{
					if (transformer != null)
						transformer.MapPath(req);
					MapPath?.Invoke(this, req);
				}

				// The starting folder is taken from the mapped text first, then InitialPath, then
				// the text the persistent store remembers for this control. For example, with
				// empty Text and InitialPath set to C:\Data, the request starts at C:\Data and the
				// store is not consulted.
				var initialPath = req.Path;
				if (string.IsNullOrEmpty(initialPath) && !string.IsNullOrEmpty(InitialPath))
					initialPath = InitialPath;
				if (string.IsNullOrEmpty(initialPath))
				{
					try
					{
						initialPath = (TryFindResource(PersistentDirectoryManagerKey) as IElementTextStore)?.GetElementText(this);
					}
					catch { }
				}

				// The starting folder travels in the owner's Filter, and the ShowNewFolderButton
				// setting travels in IsOwnerResolved.
				req.Path = fsAccessor.ResolveDirectory(new DialogOwner(this, BrowseDialogTitle)
				{
					Filter = initialPath,
					IsOwnerResolved = ShowNewFolderButton
				});
				// Remembering every non-empty result lets a later click with empty text and no
				// InitialPath start from the last chosen folder.
				if (!string.IsNullOrEmpty(req.Path))
				{
					(TryFindResource(PersistentDirectoryManagerKey) as IElementTextStore)?.SetElementText(this, req.Path);
				}
				// A null result leaves Text untouched, while an empty string still goes through
				// the second mapping and overwrites Text.
				if (req.Path != null)
				{
					req.Operation = VisibilityState.Hidden;
					if (transformer != null)
						transformer.MapPath(req);
					MapPath?.Invoke(this, req);
					Text = req.Path;
				}
			}
			catch (Exception ex)
			{
				AppHost.ReportError(this, ex);
			}
		}

		public bool ShowNewFolderButton { get { return ShowNewFolderButtonProperty.GetValue(this); } set { ShowNewFolderButtonProperty.SetValue(this, value); } }
		public static readonly TypedProperty<bool> ShowNewFolderButtonProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FolderSelector>("ShowNewFolderButton", false, PropertyOptions.None);

		public FileDialogType BrowseDialogType { get; set; }

		public event EventHandler<FileSelectionEventArgs> MapPath;
		public void FocusTextBox()
		{
			txt.FocusOnEditBox(LetterPositioningMode.SelectAll);
		}

		/// <summary>
		/// Only applies when the sender is a TextBox; the trimming itself is done by
		/// FileSelector.TrimSpaces.
		/// </summary>
		private void txt_TextChanged(object sender, TextChangeArgs e)
		{
			if (sender is TextBox tb)
				FileSelector.TrimSpaces(tb, e);
		}

		public event EventHandler<PreviewKeyArgs> PreviewEditKeyDown;
		/// <summary>
		/// Re-raises the inner editor's key preview with this control as sender, passing the same
		/// args object so handlers act on it directly.
		/// </summary>
		private void txt_PreviewEditKeyDown(object sender, PreviewKeyArgs e)
		{
			PreviewEditKeyDown?.Invoke(this, e);
		}
	}
}
