/*
 * Binds dialogs to an owner window and forwards file and folder picking to a FileDialogService.
 * DialogOwner records the window handle of an element's window, and FSAccessorAdapter serves as
 * the fallback IFileSystemAccessor for FileSelector.
 */
using System;
using System.Windows;
using System.Windows.Interop;

public struct DialogOwner
{
	public string Filter;
	public readonly string Title;
	public IntPtr WindowHandle;
	public bool IsOwnerResolved;

	/// <summary>
	/// A Window gives its own handle; any other element gives the handle of the window that
	/// contains it. Otherwise WindowHandle stays IntPtr.Zero, as it also does for a window with no
	/// native handle yet.
	/// </summary>
	public DialogOwner(DependencyObject owner, string title)
		: this()
	{
		Title = title;
		if (owner is Window window)
		{
			WindowHandle = new WindowInteropHelper(window).Handle;
			return;
		}

		if (owner != null)
		{
			var parentWindow = Window.GetWindow(owner);
			if (parentWindow != null)
				WindowHandle = new WindowInteropHelper(parentWindow).Handle;
		}
	}
}

public class FSAccessorAdapter : IFileSystemAccessor
{
	private readonly FileDialogService _DialogService;

	public FSAccessorAdapter(FileDialogService dialogService)
	{
		_DialogService = dialogService;
	}

	public string ResolveFileName(FileDialogOptions options)
	{
		return _DialogService.PickFile(options);
	}

	public string ResolveDirectory(DialogOwner owner)
	{
		// Only the title and filter are passed; the window handle is not used here.
		return _DialogService.PickFolder(owner.Title, owner.Filter);
	}
}
