using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Lists;
using Dravidor.GUI.Portable.Abstractions;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using MeldeTia.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Dravidor.ObjectSystem.Keyboard;
using System.Windows.Controls.Primitives;

public class AppHost : IVersioned
{
    public readonly string AppName;
    readonly Assembly _entryAssembly;
    /// <summary>
    /// Thread data slot that gives each thread its own WindowSession, so the active-window stack of
    /// one UI thread never sees another thread's dialogs.
    /// </summary>
    private readonly LocalDataStoreSlot _storeSlot;
    public readonly ThemeManager ThemeStyler;
    public readonly MessageService Messages;
    public readonly FileDialogService Resources;
    private readonly TaskDispatcher _dispatcher;
    private string _title;
    public bool IsDpiScaled;
    public readonly MenuBuilder Menus;
    /// <summary>
    /// Set by every constructor call, so the most recently constructed host wins; static helpers
    /// fall back to it.
    /// </summary>
    protected static AppHost Current;
    private bool _useFrameless;
    private Version _version;
    /// <summary>
    /// Fallback owner for dialogs when no dialog is active, and the icon source for model dialogs
    /// that have none.
    /// </summary>
    private Window _mainWindow;

    public TaskDispatcher Dispatcher => _dispatcher;

    public string Title
    {
        get => _title;
        set => _title = value;
    }

    public readonly PlatformAwareSettings Commands = new PlatformAwareSettings();
    /// <summary>
    /// Shared across threads, unlike the per-thread session, so every access is done under a lock
    /// on the dictionary itself.
    /// </summary>
    Dictionary<Window, WindowEntry> _windows = new Dictionary<Window, WindowEntry>();
    public readonly IconEnumRegistry Styles = new IconEnumRegistry();
    public readonly IconProvider Icons = new IconProvider();

    public AppHost(string appName, Assembly assembly, string theme)
    {
        // With no name given, the entry assembly's simple name is used; if both are null, AppName
        // stays null.
        AppName = appName ?? assembly?.GetName().Name;
        _dispatcher = new UiDispatcherScheduler();
        _entryAssembly = assembly;
        _storeSlot = Thread.AllocateDataSlot();
        Messages = new MessageService(this);
        Resources = new FileDialogService(this);
        ThemeStyler = new ThemeManager(theme);
        Menus = new MenuBuilder(this);
        Current = this;
    }

    public string GetCopyright()
    {
        var attribute = _entryAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true).FirstOrDefault() as AssemblyCopyrightAttribute;
        return attribute?.Copyright;
    }

    public static string VersionText
    {
        get
        {
            var assembly = Current?._entryAssembly ?? Assembly.GetExecutingAssembly();
            var version = Current?.Version ?? GetVersion(assembly);
            return string.Format("{0} version: {1}", Current?.AppName ?? assembly.GetName().Name, version);
        }
    }

    private WindowSession _slotData
    {
        get
        {
            // Created lazily: the first access on a thread stores a fresh WindowSession in that
            // thread's slot.
            var data = Thread.GetData(_storeSlot) as WindowSession;
            if (data == null)
                Thread.SetData(_storeSlot, data = new WindowSession());
            return data;
        }
    }

    /// <summary>
    /// True while the current thread has a window either shown (active) or registered but not yet
    /// shown (pending).
    /// </summary>
    public bool HasOpenWindows => _slotData.HasWindows;

    public bool UseFrameless
    {
        get => _useFrameless;
        set => _useFrameless = value;
    }

    public PortableKeyModifiers Modifiers => KeyboardInputMapper.GetCurrentModifiers();

    /// <summary>
    /// Pops the entry from this thread's stack and announces the new top window, which is null once
    /// the stack is empty.
    /// </summary>
    protected void UnregisterWindow(WindowEntry e)
    {
        try
        {
            var data = _slotData;
            data.ActiveStack.Remove(e);
            WindowChanged?.Invoke(this, new WindowEventArgs(data.ActiveStack.LastOrDefault()?.Window, ActivationState.Active));
        }
        catch
        { }
        // Runs outside the try so that the mapping is removed even if a WindowChanged handler
        // throws; the next ShowWindow of the same window then builds a fresh entry.
        lock (_windows) _windows.Remove(e.Window);
    }

    protected void ActivateWindow(WindowEntry e)
    {
        try
        {
            // Moves the entry from the pending set to the top of the active stack.
            _slotData.MarkActive(e);
            // Here the event carries the window just pushed, tagged Active.
            WindowChanged?.Invoke(this, new WindowEventArgs(e.Window, ActivationState.Active));
        }
        catch
        { }
    }

    /// <summary>
    /// Top of the current thread's active stack, or null when no tracked dialog is showing on this
    /// thread.
    /// </summary>
    public Window GetActiveWindow2()
    {
        return _slotData.ActiveWindow;
    }

    protected void RaiseMessage(string e)
    {
        MessageRaised?.Invoke(e);
    }

    public event Action<string> MessageRaised;

    public event Action<Exception, string> ErrorRaised;

    protected void RaiseError(Exception exception, string context)
    {
        ErrorRaised?.Invoke(exception, context);
    }

    /// <summary>
    /// Factory method.
    /// </summary>
    /// <param name="w">The window being created.</param>
    /// <returns>The new <see cref="WindowEntry"/>-derived object tracking the <paramref name="w"/>.</returns>
    protected virtual WindowEntry CreateWindowEntry(Window w)
    {
        return new WindowEntry(this, w);
    }

    /// <summary>
    /// Returns the cached entry for a window, or creates one through the overridable factory on
    /// first use.
    /// </summary>
    protected WindowEntry GetWindowEntry(Window w)
    {
        lock (_windows)
        {
            if (!_windows.TryGetValue(w, out var windowEntry))
            {
                _windows[w] = windowEntry = CreateWindowEntry(w);
                // Only entries marked as tracked count as pending before they are shown; the base
                // WindowEntry leaves IsTracked false.
                if (windowEntry.IsTracked)
                    _slotData.PendingWindows.Add(windowEntry);
            }
            return windowEntry;
        }
    }

    public event EventHandler<WindowEventArgs> WindowChanged;

    protected internal static void ReportException(Exception ex)
    {
        (Current ?? new AppHost(null, null, null)).ReportError(ex);
    }

    public void ReportError(Exception exception)
    {
        Messages.Report(exception);
    }

    public void ReportTaskFailure(IRunningTask t, string context)
    {
        // A status exception is preferred and goes to the full error report; otherwise the status
        // text is shown, falling back to the caller's context string.
        var ex = t.StatusMessage?.Exception;
        if (ex != null)
        {
            ReportError(ex);
            return;
        }
        Messages.Show(t.StatusMessage?.Text ?? context, CommonMessageBoxImageType.Error);
    }

    public static void ReportError(FrameworkElement control, Exception ex)
    {
        // The host is found only through the element's resources, with no fallback to Current, so
        // the error is dropped when none is found.
        FromElement(control, false)?.ReportError(ex);
    }

    protected internal static void ReportToCurrent(Exception ex, string context)
    {
        // Goes through the ErrorRaised event rather than the message service, and does nothing
        // when no host exists.
        Current?.RaiseError(ex, context);
    }

    public virtual EditOperation? GetOptionalResult(MessageBoxRequest request)
    {
        // The base host supplies no result; derived hosts can override this.
        return null;
    }

    protected virtual bool HasNoOwner(Window w)
    {
        return w.Owner == null;
    }

    /// <summary>
    /// Creates and shows a modal window with the specified content and returns the result of that dialog.
    /// </summary>
    /// <typeparam name="T1">Return type specified by the <paramref name="model"/></typeparam>
    /// <param name="model">A model which defines the content of the window, as well as return handling.</param>
    public T1 ShowModel<T1>(IDialogContentProvider<T1> model)
    {
        // The slot receives the dialog's result; it is read after ShowWindow returns, because
        // ShowDialog blocks until the window closes.
        var cw = ModalContentWindow.CreateForModel(this, model, out var slot);
        if (cw.Icon == null)
        {
            if (_mainWindow?.Icon != null)
            {
                cw.Icon = _mainWindow.Icon;
            }
        }

        ShowWindow(cw);

        return slot.Result;
    }

    public void ApplyResources(FrameworkElement _control)
    {
        // Keyed by the AppHost type, so FromElement's TryFindResource finds this host from the
        // element or any descendant that inherits its resources.
        _control.Resources[typeof(AppHost)] = this;
    }

    /// <summary>
    /// Computed once from the entry assembly and cached.
    /// </summary>
    public Version Version => _version ?? (_version = GetVersion(_entryAssembly));

    private static Version GetVersion(Assembly ass)
    {
        if (ass == null)
            return new Version();
        // The file version is tried first; if it cannot be parsed, for example when it is null or
        // contains text like "1.2 beta", the assembly version is returned instead.
        var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(ass.Location);
        try
        {
            return new Version(versionInfo.FileVersion);
        }
        catch
        { }
        return ass.GetName().Version;
    }

    public virtual bool? ShowWindow(Window w)
    {
        // Styles and the host resource are applied before showing, so content inside the dialog
        // can already resolve this host.
        ThemeStyler.ApplyDefaultStyles(w);
        ApplyResources(w);
        if (HasNoOwner(w))
        {
            // Nested dialogs chain: with main window M showing dialog A, a dialog B shown from A
            // gets A as owner, because A is on top of this thread's stack.
            var owner = _slotData.ActiveWindow ?? _mainWindow;
            if (owner != null)
            {
                w.Owner = owner;
            }
        }

        // The scope spans the blocking ShowDialog, and disposing it unregisters the entry after
        // the window closes, even if ShowDialog throws.
        using (GetWindowEntry(w).BeginScope())
        {
            return w.ShowDialog();
        }
    }

    public void SetMainWindow(Window w)
    {
        // Passing the same window again returns early, so its resources and styles are not applied
        // twice.
        if (ReferenceEquals(_mainWindow, w))
            return;
        _mainWindow = w;
        ApplyResources(w);
        ThemeStyler.ApplyDefaultStyles(w);
    }

    public void InvokeOnDispatcher(Action a) => Dispatcher.InvokeOrDispatch(a, ViewMode.Default);

    /// <summary>
    /// Checks the element's window first, then the element itself, which helps before the element
    /// is attached to a window (GetWindow then returns null), and finally Current if allowed.
    /// </summary>
    public static AppHost FromElement(FrameworkElement control, bool canUseMain = false)
    {
        var w = GetParentWindow(control);
        var frame = w?.TryFindResource(typeof(AppHost)) as AppHost;
        if (frame != null)
            return frame;
        frame = control?.TryFindResource(typeof(AppHost)) as AppHost;
        if (frame != null)
            return frame;
        return canUseMain ? Current : null;
    }

    public static Window GetParentWindow(DependencyObject from)
    {
        return Window.GetWindow(from);
    }

    public static void OpenLink(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;
        if (url?.StartsWith("https://") != true && !System.IO.Directory.Exists(url))
            return;
        System.Diagnostics.Process.Start(url);
    }

    public void ApplyFrame(Window window, Grid grid, int row = 0)
    {
        // A title bar is added only when frameless mode is on and the window was converted; a
        // column span of 99 makes the bar cover every column of the grid.
        if (UseFrameless && TopWindowBar.MakeWindowFrameless(window))
        {
            var bar = new TopWindowBar();
            grid.Children.Add(bar);
            Grid.SetRow(bar, row);
            Grid.SetColumnSpan(bar, 99);
            // The theme's border brush, when present, gives the frameless window a visible 1-pixel
            // edge.
            if (window.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.ThemedWindow.BorderBrushKey) is Brush b)
            {
                window.BorderBrush = b;
                window.BorderThickness = new Thickness(1);
            }
        }
    }

    public WizardViewModel CreateItems(string title, params WizardPage[] pages) => new WizardViewModel(title, pages, this, 0, 0);

    public WizardViewModel CreateItems(string title, int width, int height, params WizardPage[] pages) => new WizardViewModel(title, pages, this, width, height);

    public static BitmapImage LoadImage(string uri)
    {
        return new BitmapImage(new Uri(uri));
    }

    public static void SafeInvoke(FrameworkElement window, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Exceptions from the action are reported through the host found from the element, and
            // are dropped when no host is found.
            ReportError(window, ex);
        }
    }

    public static CustomPopupPlacement[] ComputePlacement(Point menuScreenCoordinates, FrameworkElement placeTarget, PopupPrimaryAxis axis = PopupPrimaryAxis.Vertical)
    {
        // Falls back to Current, so placement still works for targets outside any host's
        // resources.
        var me = FromElement(placeTarget, true);
        var src = PresentationSource.FromVisual(placeTarget);
        if (me?.IsDpiScaled == true)
        {
            var ct = src?.CompositionTarget;
            if (ct != null)
            {
                // Converts device-independent units to device pixels; at 150% scaling the point
                // (100, 40) becomes (150, 60).
                menuScreenCoordinates = ct.TransformToDevice.Transform(menuScreenCoordinates);
            }
        }
        return new[] { new CustomPopupPlacement(menuScreenCoordinates, axis) };
    }

    /// <summary>
    /// Builds one menu item per source item; without replaceExistingItems the new items are
    /// appended after the existing ones.
    /// </summary>
    public void BuildMenu<T1>(ContextMenu ctm, IEnumerable<T1> items, Func<T1, ContextMenuItem> getItemInfo, bool replaceExistingItems)
    {
        if (replaceExistingItems)
        {
            ctm.Items.Clear();
        }
        foreach (var item in items)
        {
            var mi = getItemInfo(item);
            MenuItem menuItem = new MenuItem { Header = mi.Text };
            if (mi.IsChecked)
            {
                menuItem.IsChecked = true;
            }
            if (mi.Icon != null)
            {
                menuItem.Icon = Icons.GetImage(mi.Icon).CreateImageControl();
            }
            // Items without a handler are still added, but clicking them does nothing.
            if (mi.Handler != null)
            {
                // The entry's handler runs when the item is clicked.
                menuItem.Click += (a, b) => mi.Handler();
            }
            ctm.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// Creates menu items whose click actions are wrapped so that exceptions go to the host's error
    /// report instead of escaping the click event.
    /// </summary>
    public class MenuBuilder
    {
        private readonly AppHost _f;

        public MenuBuilder(AppHost f)
        {
            _f = f;
        }

        public MenuItem CreateButton(string name, Action a)
        {
            var item = new MenuItem() { Header = name };
            item.Click += (e, b) => { try { a(); } catch (Exception ex) { _f.ReportError(ex); } };
            return item;
        }

        public MenuItem CreateCheckItem(string name, bool enabled, Action a)
        {
            var item = new MenuItem() { Header = name, IsCheckable = true, IsChecked = enabled };
            item.Click += (e, b) => { try { a(); } catch (Exception ex) { _f.ReportError(ex); } };
            return item;
        }

        public Separator CreateSeparator()
        {
            // An explicit empty Style takes the place of any implicit Separator style found in the
            // resources.
            return new Separator() { Style = new Style() };
        }
    }

    /// <summary>
    /// Per-thread window state: ActiveStack is ordered with the top at the end, and PendingWindows
    /// holds tracked entries not yet shown.
    /// </summary>
    private class WindowSession
    {
        public Window ActiveWindow => ActiveStack.LastOrDefault()?.Window;

        public bool HasWindows => ActiveStack.Count > 0 || PendingWindows.Count > 0;

        public void MarkActive(WindowEntry t)
        {
            // The entry leaves the pending set and becomes the new top; List.Remove later drops
            // only its first occurrence, so closing a window that is not on top still works.
            PendingWindows.Remove(t);
            ActiveStack.Add(t);
        }
        public List<WindowEntry> ActiveStack = new List<WindowEntry>();

        public HashSet<WindowEntry> PendingWindows = new HashSet<WindowEntry>();
    }

    /// <summary>
    /// Tracks the state of a window during its display.
    /// </summary>
    protected class WindowEntry
    {
        protected readonly AppHost App;
        public readonly Window Window;
        private bool _isTracked = false;
        /// <summary>
        /// Guards Enter and EndScope so that repeated calls push or pop the entry only once per
        /// scope.
        /// </summary>
        private bool _entered = false;
        public bool IsTracked { get => _isTracked; protected set => _isTracked = value; }

        public WindowEntry(AppHost parent, Window window)
        {
            App = parent;
            Window = window;
            // The window icon is applied as soon as the entry is created, before the window is
            // shown.
            App?.ThemeStyler.ApplyWindowIcon(window);
        }

        public IDisposable BeginScope()
        {
            // Entering activates the entry on the calling thread; the returned object calls
            // EndScope when disposed.
            Enter();

            return new DisposeHelper(EndScope);
        }

        protected void EndScope()
        {
            if (!_entered)
                return;
            _entered = false;
            App?.UnregisterWindow(this);
        }

        protected void Enter()
        {
            if (_entered)
                return;
            _entered = true;
            App?.ActivateWindow(this);
        }

        protected void Notify(string error)
        {
            // Forwards text to the host's MessageRaised event; does nothing without a host.
            App?.RaiseMessage(error);
        }
    }
}

/// <summary>
/// Resolves the host for a control once the control can find it, and raises AppResolved the single
/// time the lookup first succeeds.
/// </summary>
public class AppLocator
{
    public AppLocator(FrameworkElement region)
    {
        // The callback ignores the visibility value and retries the lookup on each notification
        // until a host is found, after which App is never replaced.
        PortableSimpleControl.MonitorVisibility(region, visible =>
        {
            if (App == null)
            {
                App = AppHost.FromElement(region, false);
                if (App != null)
                {
                    AppResolved?.Invoke(this, App);
                }
            }
        });
    }

    public static void WhenAvailable(FrameworkElement from, Action<AppHost> initHandler)
    {
        // If the host is already known, the handler runs at once; the subscription added
        // afterwards fires only if the host is resolved later.
        var h = new AppLocator(from);
        if (h.App != null)
            initHandler(h.App);
        h.AppResolved += (a, b) => initHandler(b);
    }

    /// <summary>
    /// Is signaled when the parent AppHost becomes available
    /// </summary>
    public event ValueChangedHandler<AppLocator, AppHost> AppResolved;
    private AppHost _app;
    public AppHost App
    {
        get => _app;
        private set => _app = value;
    }

    public void ReportError(Exception ex)
    {
        App?.ReportError(ex);
    }
}

public class WindowHandlesEventArgs : EventArgs
{
    public readonly IntPtr[] Handles;
    public IntPtr Handle;

    public WindowHandlesEventArgs(IntPtr[] handles, IntPtr handle)
    {
        Handles = handles;
        Handle = handle;
    }
}

public class WindowEventArgs : EventArgs
{
    public Window Window;
    public readonly ActivationState Kind;

    public WindowEventArgs(Window window, ActivationState kind)
    {
        Window = window;
        Kind = kind;
    }
}

public class DialogAdapter : IPrompt
{
    private AppHost _app;
    private FrameworkElement _element;

    /// <summary>
    /// Uses the bound host's dispatcher, or else looks the host up from the element on each call
    /// without caching it, returning null when none is found.
    /// </summary>
    public TaskDispatcher Options
    {
        get
        {
            var dispatcher = _app?.Dispatcher;
            if (dispatcher == null)
            {
                var app = AppHost.FromElement(_element, false);
                if (app == null)
                    return null;
                dispatcher = app.Dispatcher;
            }
            return dispatcher;
        }
    }

    public DialogAdapter(FrameworkElement element)
    {
        _element = element;
    }

    public DialogAdapter(AppHost app)
    {
        _app = app;
    }

    public bool? TryAnswer(string question)
    {
        // The host is resolved from the element on first use and cached in the field.
        if (_app == null)
            _app = AppHost.FromElement(_element, false);
        // Returns null when no host or message service is available.
        return _app?.Messages?.Confirm(question, CommonMessageBoxImageType.Question);
    }

    public bool ShowPrompt(ref YesNoAsk setting, string question)
    {
        if (_app == null)
            _app = AppHost.FromElement(_element, false);
        bool? result = _app?.Messages?.AskYesNo(ref setting, question);
        // A missing answer is turned into OperationCanceledException, so callers only ever receive
        // true or false.
        if (!result.HasValue)
            throw new OperationCanceledException();
        return result.Value;
    }
}

public struct IconGeometry
{
    public readonly Geometry Geometry;
    public readonly PenLineJoin Join;

    public Size Size
    {
        get
        {
            if (Geometry == null)
                return new Size();
            var bounds = Geometry.Bounds;
            // Doubling the offset gives the same margin on the right and bottom as on the left and
            // top: bounds at left 2, top 1, width 10, height 6 give a size of 14 by 8.
            return new Size(bounds.Left * 2 + bounds.Width, bounds.Top * 2 + bounds.Height);
        }
    }

    public IconGeometry(Geometry geometry, PenLineJoin penLinejoin = PenLineJoin.Miter)
    {
        Geometry = geometry;
        Join = penLinejoin;
    }
}

/// <summary>
/// Exposes a list of strings as dropdown items; ItemsChanged fires when the collection changes and
/// when an item edit is completed.
/// </summary>
public class EditableList : IDropdownSource
{
    public readonly bool LiveEdit;

    public ObservableCollection<IDropdownItem> Items => _items;
    public event Action ItemsChanged;

    private readonly ObservableCollection<IDropdownItem> _items = new ObservableCollection<IDropdownItem>();

    public EditableList(IEnumerable<string> values, bool liveEdit = false)
    {
        foreach (var item in DataExtensions.EnsureNotNull(values))
        {
            Items.Add(new EditableItem(this, item));
        }

        // Subscribed after the initial items are added, so construction itself never raises
        // ItemsChanged.
        Items.CollectionChanged += OnItemsCollectionChanged;
        LiveEdit = liveEdit;
    }

    /// <summary>
    /// Only EditableItem entries contribute text; other IDropdownItem types in the collection are
    /// skipped.
    /// </summary>
    public string[] Values => DataExtensions.ArraySelect(Items.OfType<EditableItem>(), item => item.DisplayText);

    public IDropdownItem GetCurrentItem()
    {
        // Returns a new empty item that is not part of the list.
        return new EditableItem(this, "");
    }

    private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        ItemsChanged?.Invoke();
    }

    public class EditableItem : IDropdownItem
    {
        private readonly EditableList _owner;
        string _displayText;

        public EditableItem(EditableList parent, string text)
        {
            _owner = parent;
            DisplayText = text;
        }

        public string DisplayText { get => _displayText; set => _displayText = value; }

        public IBatchScope BeginBatch()
        {
            // The editor works on a copy of the text; the item changes only when Complete runs.
            return new TextEditor(this);
        }

        class TextEditor : NotifyPropertyChangedImpl, IStringEditingContext, IBatchScope, IDisposable
        {
            private EditableItem _item;
            string _text;

            public string Text
            {
                get => _text;
                set
                {
                    _text = value;
                    OnPropertyChanged("Text");
                    // In live-edit mode every assignment is pushed to the item immediately and
                    // raises ItemsChanged.
                    if (_item._owner.LiveEdit)
                        Complete();
                }
            }
            public TextEditor(EditableItem p)
            {
                _item = p;
                _text = p.DisplayText;
            }

            public void Complete()
            {
                _item.DisplayText = Text;
                // Raises ItemsChanged even though the collection itself is unchanged, so listeners
                // also learn about text edits.
                _item._owner.ItemsChanged?.Invoke();
            }

            /// <summary>
            /// Disposing commits nothing, so edits not completed are discarded unless LiveEdit
            /// already applied them.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
