/*
 * A path field with a browse button. The browse click finds a file-system accessor and a path
 * transformer by resource key, lets them and the MapPath subscribers rewrite the current text into
 * a real path, and picks a start directory. It then shows the accessor's file dialog, saves the
 * chosen folder in a per-element directory store, and maps the result back before writing it into
 * Text. Each resource lookup swallows its own exceptions, and any other failure during browsing is
 * passed to AppHost.ReportError. Leading insertions into the text box are trimmed of spaces, with
 * a static counter to stop re-entry.
 */
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;

using Dravidor.GUI.Portable.FilesAndLists;
using System;
using System.IO;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public partial class FileSelector : UserControl, IPathServiceLocator
	{
		public FileSelector()
		{
			InitializeComponent();
		}

		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("Text", null, PropertyOptions.Required);



		public AutoPathTransformationTypes AllowedPathTransformations
		{
			get { return AllowedPathTransformationsProperty.GetValue(this); }
			set { AllowedPathTransformationsProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = DependencyPropertyFactory<AutoPathTransformationTypes>.RegisterFrameworkProperty<FileSelector>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, PropertyOptions.None);

		public string FSAccessorKey
		{
			get { return FSAccessorKeyProperty.GetValue(this); }
			set { FSAccessorKeyProperty.SetValue(this, value); }
		}
		/// <summary>
		/// The key used with TryFindResource, so any dictionary up the element tree can supply the
		/// accessor.
		/// </summary>
		public static readonly TypedProperty<string> FSAccessorKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("FSAccessorKey", DefaultProviderKeys.DefaultFSAccessorKey, PropertyOptions.None);

		public string PersistentDirectoryManagerKey
		{
			get { return PersistentDirectoryManagerKeyProperty.GetValue(this); }
			set { PersistentDirectoryManagerKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> PersistentDirectoryManagerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("PersistentDirectoryManagerKey", DefaultProviderKeys.DefaultPersistentDirectoryManagerKey, PropertyOptions.None);


		public string PathTransformerKey
		{
			get { return PathTransformerKeyProperty.GetValue(this); }
			set { PathTransformerKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> PathTransformerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("PathTransformerKey", DefaultProviderKeys.DefaultPathTransformerKey, PropertyOptions.None);

		public bool RequestRelativePaths
		{
			get { return RequestRelativePathsProperty.GetValue(this); }
			set { RequestRelativePathsProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<bool> RequestRelativePathsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FileSelector>("RequestRelativePaths", false, PropertyOptions.None);


		public string BrowseDialogTitle { get; set; } = "Browse";

		public event EventHandler<FilterFSAccessorEventArgs> FilterRemoteFSAccessor;

		/// <summary>
		/// Copied into FileSelectionEventArgs.RelatedVariables on each browse.
		/// </summary>
		public string RelatedVariableNames { get; set; }

		/// <summary>
		/// Resolution order: the resource under FSAccessorKey, then any FilterRemoteFSAccessor
		/// subscriber, which may replace or clear it, and finally an FSAccessorAdapter over the
		/// AppHost resources if the result is still null. The result can be null when none of these
		/// supplies one.
		/// </summary>
		public IFileSystemAccessor LookupFSAccessor()
		{
			IFileSystemAccessor accessor = null;
			try
			{
				accessor = TryFindResource(FSAccessorKey) as IFileSystemAccessor;
			}
			catch
			{
			}

			if (FilterRemoteFSAccessor != null)
			{
				var args = new FilterFSAccessorEventArgs { FSAccessor = accessor };
				FilterRemoteFSAccessor(this, args);
				// The value left in the args after all handlers have run is the one used.
				accessor = args.FSAccessor;
			}
			if (accessor == null)
			{
				// The fallback is used only when the resource lookup and the filter together
				// produced no accessor.
				var nsp = AppHost.FromElement(this, false);
				if (nsp != null)
					accessor = new FSAccessorAdapter(nsp.Resources);
			}
			return accessor;
		}

		public IPathTransformer LookupPathTransformer()
		{
			try
			{
				return TryFindResource(PathTransformerKey) as IPathTransformer;
			}
			catch
			{
				return null;
			}
		}

		void Button_Click(object sender, RoutedEventArgs e)
		{
			var accessor = LookupFSAccessor();
			var transformer = LookupPathTransformer();

			try
			{
				// The first mapping pass works on the stored text with Operation set to Shown,
				// turning it into a path the dialog can open.
				var args = new FileSelectionEventArgs { Operation = VisibilityState.Shown, Path = Text, FSAccessor = accessor, RequestRelativePaths = RequestRelativePaths, AllowedTransformations = AllowedPathTransformations, RelatedVariables = RelatedVariableNames};
				// The transformer is skipped for an empty path, while MapPath subscribers may
				// still get one if MapEmptyPath is allowed.
				if (!string.IsNullOrEmpty(args.Path))
					transformer?.MapPath(args);
				if (!string.IsNullOrEmpty(args.Path) || (AllowedPathTransformations & AutoPathTransformationTypes.MapEmptyPath) != 0)
					MapPath?.Invoke(this, args);

				var initialDir = InitialDirectory;
				// With no explicit InitialDirectory, the current path is split: "C:\data\a.txt"
				// gives a start folder of "C:\data" and a file name of "a.txt".
				if (!string.IsNullOrEmpty(args.Path) && string.IsNullOrEmpty(initialDir))
				{
					try
					{
						initialDir = Path.GetDirectoryName(args.Path);
						args.Path = Path.GetFileName(args.Path);
					}
					catch
					{
					}
				}

				// The remembered folder for this element is used only when neither
				// InitialDirectory nor the current path gave one.
				if (string.IsNullOrEmpty(initialDir))
				{
					try
					{
						initialDir = (TryFindResource(PersistentDirectoryManagerKey) as IElementTextStore)?.GetElementText(this);
					}
					catch
					{
					}
				}

				// A null result leaves Text unchanged and skips the second mapping pass.
				args.Path = accessor.ResolveFileName(new FileDialogOptions { Filter = Filter, Title = BrowseDialogTitle, InitialDirectory = initialDir, FileName = args.Path, DialogType = BrowseDialogType });
				if (args.Path != null)
				{
					// The part before the last forward or back slash is saved as this element's
					// folder: "C:\data\a.txt" stores "C:\data"; a bare file name stores nothing.
					var lastDelim = args.Path.LastIndexOfAny(new[] {'/', '\\'});
					if (lastDelim != -1)
					{
						try
						{
							(TryFindResource(PersistentDirectoryManagerKey) as IElementTextStore)?.SetElementText(this, args.Path.Substring(0, lastDelim));
						}
						catch
						{
						}
					}

					// The second pass runs with Operation set to Hidden, so the transformer and
					// MapPath handlers can turn the chosen path back into the stored form. Unlike
					// the first pass, MapPath is raised even if the path is empty.
					args.Operation = VisibilityState.Hidden;
					transformer?.MapPath(args);
					MapPath?.Invoke(this, args);
					Text = args.Path;
				}
			}
			catch (Exception exc)
			{
				AppHost.ReportError(this, exc);
			}
		}

		public string Filter
		{
			get { return FilterProperty.GetValue(this); }
			set { FilterProperty.SetValue(this, value); }
		}
		/// <summary>
		/// A file-dialog filter in "description|pattern" pairs; the default matches every file.
		/// </summary>
		public static readonly TypedProperty<string> FilterProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("Filter", "All Files|*.*", PropertyOptions.None);

		public string InitialDirectory
		{
			get { return InitialDirectoryProperty.GetValue(this); }
			set { InitialDirectoryProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> InitialDirectoryProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>("InitialDirectory", null, PropertyOptions.None);

		public FileDialogType BrowseDialogType { get; set; }

		public event EventHandler<FileSelectionEventArgs> MapPath;

		public string CompletionProviderKey
		{
			get { return CompletionProviderKeyProperty.GetValue(this); }
			set { CompletionProviderKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> CompletionProviderKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelector>(nameof(CompletionProviderKey), DefaultProviderKeys.DefaultCompletionProviderKey, PropertyOptions.None);

		public bool? EnableCompletionPopups
		{
			get { return EnableCompletionPopupsProperty.GetValue(this); }
			set { EnableCompletionPopupsProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<bool?> EnableCompletionPopupsProperty = DependencyPropertyFactory<bool?>.RegisterFrameworkProperty<FileSelector>(nameof(EnableCompletionPopups), null, PropertyOptions.None);

		private void txt_TextChanged(object sender, TextChangeArgs e)
		{
			if (e?.Editor is TextBox txt)
				TrimSpaces(txt, e);
		}

		/// <summary>
		/// Runs only for leading insertions. The text is trimmed at both ends and the caret moved
		/// to the end, so "  abc" becomes "abc" with SelectionStart 3.
		/// </summary>
		public static void TrimSpaces(TextBox txt, TextChangeArgs args)
		{
			// Setting txt.Text raises another change that comes back here; the counter makes that
			// nested call do nothing.
			if (args.IsLeadingInsertion && _SpaceTrimInProgress == 0)
			{
				try
				{
					_SpaceTrimInProgress++;

					var text = txt.Text;
					var trimmedText = text.Trim();
					if (trimmedText != text)
					{
						txt.Text = trimmedText;
						txt.SelectionStart = txt.Text.Length;
					}
				}
				finally 
				{
					_SpaceTrimInProgress--;				
				}
			}
		}

		/// <summary>
		/// Static, so it is shared by every FileSelector and every text box passed to TrimSpaces.
		/// </summary>
		static int _SpaceTrimInProgress = 0;

		public event EventHandler<PreviewKeyArgs> PreviewEditKeyDown;

		private void SmartTextBox_PreviewEditKeyDown(object sender, PreviewKeyArgs e)
		{
			PreviewEditKeyDown?.Invoke(this, e);
		}
	}
}

/// <summary>
/// Carries the accessor through the FilterRemoteFSAccessor event; handlers overwrite FSAccessor to
/// substitute or clear it.
/// </summary>
public class FilterFSAccessorEventArgs : System.EventArgs
{
	public IFileSystemAccessor FSAccessor;
}
