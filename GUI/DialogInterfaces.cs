/*
 * Global contracts for dialogs, lists, dropdowns, popups, path handling and resizing.
 * IDialogContentProvider ties in with BottomButtonBar: a provider first configures the modal
 * window and the button bar and returns the content control, then turns the ButtonClickedEventArgs
 * of a click into a typed T1 result or throws. Most of the other members are getters, single
 * actions or events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public interface IDialogContentProvider<T1>
{
	UserControl ConfigureWindowAndCreateControl(AppHost host, Dravidor.GUI.Portable.Dialogs.ModalContentWindow window, Dravidor.GUI.Portable.Controls.Basic.BottomButtonBar buttonBar);
	/// <summary>
	/// Receives the same arguments that BottomButtonBar.ButtonClicked carries, so the result can
	/// depend on ButtonType, ButtonIndex or InnerModel.
	/// </summary>
	T1 CompleteOrThrow(ButtonClickedEventArgs args);
}

public interface IWindowCloseNotifier
{
	event EventHandler CloseRequested;
}

public interface ICloseRequestSource
{
	event EventHandler<ButtonClickedEventArgs> RequestClose;
}

public interface IClickHandler
{
	void HandleClickOrThrow();
}

public interface IElementTextStore
{
	string GetElementText(FrameworkElement element);
	void SetElementText(FrameworkElement element, string text);
}

public interface IPathServiceLocator
{
	IFileSystemAccessor LookupFSAccessor();
	IPathTransformer LookupPathTransformer();
}

public interface IPathTransformer
{
	/// <summary>
	/// Both methods return void, so any result has to travel back through the event-args object
	/// that is passed in.
	/// </summary>
	void MapPath(FileSelectionEventArgs args);
	void RebasePath(PathResolutionEventArgs args);
}

public interface IFileSystemAccessor
{
	string ResolveFileName(FileDialogOptions options);
	string ResolveDirectory(DialogOwner owner);
}

public interface IKeyedStore
{
	SizedImage Lookup(string key);
	Dictionary<string, string> Entries { get; }
}

public interface IItemFactory : INotifyPropertyChanged
{
	object CreateItem();
}

public interface IItemFilter
{
	bool MatchesItem(object item);
	void Reset();
	bool MatchesAll { get; }
	event EventHandler RefilteringRequested;
}

public interface IObjectValueSource
{
	object GetValue();
}

public interface IMarkable
{
	bool IsMarked { get; }
}

public interface IControlHost<T1>
{
	Control HostControl { get; }
	/// <summary>
	/// Returns an IValueProvider, which pairs a Label with a typed GetValue.
	/// </summary>
	IValueProvider<T1> GetPresenter();
}

public interface IDropdownItem
{
	string DisplayText { get; }
	IBatchScope BeginBatch();
}

public interface IDropdownSource
{
	ObservableCollection<IDropdownItem> Items { get; }
	IDropdownItem GetCurrentItem();
	event Action ItemsChanged;
}

/// <summary>
/// Because IBatchScope extends IDisposable, a using block can hold it, and Complete is a separate
/// call from Dispose.
/// </summary>
public interface IBatchScope : IDisposable
{
	void Complete();
}

public interface IStyleApplicable
{
	void ApplyDefaultStyle();
}

public interface IRuleLookup
{
	Dravidor.GUI.Portable.Controls.RuleBased.PresentationRule LookupRule(object item);
}

public interface IPopupHost
{
	void AttachPopup(Popup popup);
	event EventHandler<KeyboardEventArgs> PreviewPortableKeyboardEvent;
	FrameworkElement HostElement { get; }
}

public interface IResizable
{
	double MinWidth { get; }
	double Width { get; set; }
}

public interface IDragDeltaTarget : IDisposable
{
	void ApplyDelta(Vector delta);
}

public interface IRectHitFilter
{
	bool Accepts(UIElement element, Rect rect);
}

/// <summary>
/// handled is passed by ref, so a handler can both read and change the flag the caller sees after
/// the call.
/// </summary>
public delegate void ExceptionHandler(Exception exception, ref bool handled);

public interface IValueProvider<T>
{
	string Label { get; }
	T GetValue();
}

public interface IWindowValidator
{
	string WindowTitle { get; }
	void Validate();
}

public interface IEditableMarker
{
	bool IsEditable { get; }
}
