/*
 * Hosts a document editor whose arrange step does the text layout. Edge-docked bars are measured
 * and placed first, the remaining rectangle becomes the text area, and a DocumentLayoutPass walks
 * lines from the view's anchor, letting each line's cached LinePresenter place its glyph, spacer,
 * marker and overlay elements. Wheel, scroll-bar, command and drag auto-scroll input all funnel
 * into DoScrollAndUpdateBars and ScrollOffset, which move the view position and invalidate
 * arrange. Document view-change events and resizes only record a pending scroll-into-view action
 * or scroll-to-end request; ArrangeOverride consumes them by re-running passes until the caret is
 * placed, then resets them. Each pass stamps _LayoutGeneration on the presenters it touches,
 * presenters left with an older stamp are removed after arrange, and mouse handling converts
 * pixels to text positions through each line's last layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dravidor.ObjectSystem.Keyboard;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Hex;
using MeldeTia;
using static ZalmeZa.Editor.TextDocumentCommands;
using System.Windows.Controls.Primitives;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.AttachedProperties;
using System.Collections;
using ZalmeZa.Editor.Disassembly;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;

namespace Dravidor.GUI.Portable.AdvancedEditor;

///<summary>This is the main class of the advanced editor component.</summary>
public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IEditorHost, ICompletionHost, IElementWithFocusHook, IPopupHost
{
    /// <summary>
    /// Bits are tested one by one in the constructor, so any combination is accepted. When both
    /// font bits are set, UseCodeFonts wins, because the terminal font is only applied in an else
    /// branch.
    /// </summary>
    [Flags]
    public enum AdvancedEditorPresenterFlags
    {
        None = 0,

        ///<summary>Creates a tray with additional functions</summary>
        CreateAdvancedTray = 1,
        /// <summary>
        /// Default for both constructors. It makes the constructor set UseCodeFont, which binds
        /// font family and size to the code-font theme resources.
        /// </summary>
        UseCodeFonts = 2,
        /// <summary>
        /// When set, Foreground and Background are not bound to ObservableTheme, so theme changes
        /// no longer recolour the editor's own text and background brushes.
        /// </summary>
        ReuseRegularTextBoxColors = 8,
        /// <summary>
        /// Copied into a readonly field and handed to the word selection, caret placement and drag
        /// selection calls in TextArea. It cannot change after construction.
        /// </summary>
        EnableTerminalCaretSemantics = 16,
        /// <summary>
        /// Skips creating the vertical scroll bar, so _VerticalScrollBar stays null. The three
        /// scroll-bar overlay properties then read null and ignore writes.
        /// </summary>
        HideVerticalScrollBar = 32,
        /// <summary>
        /// Takes effect only when UseCodeFonts is clear, because the constructor checks the
        /// code-font bit first.
        /// </summary>
        UseTerminalFonts = 64,
    }

    /// <summary>
    /// Tells the next ArrangeOverride how to bring the caret into view. View-change events and
    /// resizes set it, and arrange resets it to None once it has laid out the document.
    /// </summary>
    private enum ScrollIntoViewAction
    {
        None = 0,
        /// <summary>
        /// Keeps the caret's line at its last known row from the top. Horizontally, it shifts only
        /// as far as needed to reveal the caret.
        /// </summary>
        OffsetPreserving = 1,
        /// <summary>
        /// Recenters around the caret only when the first pass did not show the whole caret.
        /// Horizontal correction is the same minimal shift as OffsetPreserving.
        /// </summary>
        RecenterIfNotVisible = 2,
        /// <summary>
        /// Centers the caret before the normal pass, even if the caret was visible. Horizontally,
        /// it scrolls so the caret sits half a text-area width from the left edge.
        /// </summary>
        ForceRecenter = 3,
    }

    private bool _IsReadOnly;
    private ISessionBase _Document;
    /// <summary>
    /// Set when the document changes. The next arrange then copies the logical height and the
    /// view's Zoom straight into the vertical scroll bar instead of running the clamp logic.
    /// </summary>
    private bool _ScrollBarUpdatePending;
    /// <summary>
    /// The document's Presenter. Its Position.Zoom serves as the vertical scroll offset, and
    /// Position.Offset as the logical document height used for clamping and for the scroll-bar
    /// range.
    /// </summary>
    private IOutlineCursor _View;
    protected ThemeOverrideSet _ThemeOverrides;
    private CaretPresenter _Caret;
    private OverlayPanel _OverlayLayer;
    private AdvancedScrollBar _VerticalScrollBar;
    private IScrollBarAdorner _HorizontalScrollbarTray;
    private TextArea _TextArea;
    private readonly bool _EnableTerminalCaretSemantics;
    private bool _HideCaret;
    private bool _UseCodeFont;
    private bool _UseTerminalFont;
    private bool _MeasureFPS;
    /// <summary>
    /// Phase of the sine wave that drives synthetic scrolling while FPS is measured; each arrange
    /// adds 0.01 to it.
    /// </summary>
    private double _FPSPhase;
    private SystematicEditorObject _EditorObject;
    private Rebuilder _Rebuilder;
    protected readonly AppLocator _GUIServiceLocator;
    /// <summary>
    /// Horizontal scroll offset in pixels. HorizontalScrollValueToPixels truncates it, so a
    /// fractional part is kept here but not used for layout.
    /// </summary>
    private double _ScrollX;
    /// <summary>
    /// Incremented for every DocumentLayoutPass and for each arrange without a document. Presenters
    /// and attached hosts are stamped with it, and PostArrange removes line presenters whose stamp
    /// differs. In FPS mode it also counts frames.
    /// </summary>
    private int _LayoutGeneration;
    /// <summary>
    /// ArrangeOverride increments it before its layout work, and its finally block decrements it.
    /// Element sources cannot be added or removed while it is above zero, because each pass
    /// snapshots _ElementSources into arrays whose indexes match the per-line slots.
    /// </summary>
    private int _LayoutInProgress;
    private DateTime _MeasurementStart;
    /// <summary>
    /// Refreshed from _View.Position.Offset on each arrange. It caps the vertical offset in
    /// DoScrollAndUpdateBars and becomes the vertical bar's MaxValue.
    /// </summary>
    private double _LogicalDocumentHeight;
    private ScrollIntoViewAction _PendingScrollIntoViewAction;
    private bool _ScrollToEndPending;
    /// <summary>
    /// Index of the caret's line among the lines rendered by the last pass. Scroll-into-view and
    /// centring scroll back by this many lines so the caret keeps its row.
    /// </summary>
    private int _LastKnownRelativeCaretLine;
    /// <summary>
    /// Whether the last pass found the caret. An Edit-flagged view change schedules an
    /// offset-preserving scroll only when this is true, so edits made off screen do not move the
    /// view.
    /// </summary>
    private bool _CaretIsWithinViewport;
    /// <summary>
    /// Chosen in OnDocumentChanged from the document's type. Key handling, caret placement,
    /// clipboard copies and undo references all go through it, and each does nothing when it is
    /// null.
    /// </summary>
    private IEditableDocument _CommandTarget;
    private IDisposable _CommandTargetRegistration;
    private KeyboardShortcutHandler _KeyboardShortcutSink;
    /// <summary>
    /// Text-area rectangle in editor coordinates from the last arrange. Wheel handling, tooltips
    /// and pixel-to-position conversion ignore points outside it.
    /// </summary>
    private Rect _LastKnownTextAreaClip;
    private IDisposable _ThemeHandle;
    private DocumentLineNumberBar _LineNumberBar;
    private TooltipHoverController _TooltipManager;
    private SplitLinePresenter _SplitLines;
    private bool _HideHorizontalScrollBar;
    private ColorSourceBase _TokenColors;
    /// <summary>
    /// Padding held as BoxBounds: Width is left, Height is top, X is right and Y is bottom. Bar
    /// measuring and arranging start their margins from it.
    /// </summary>
    private BoxBounds _Padding;
    private AdvancedEditorTheme _Theme = new AdvancedEditorTheme();
    private ArrangeTimeAnalyzer _ArrangeTimeAnalyzer = new ArrangeTimeAnalyzer();
    /// <summary>
    /// Bumped when the theme or token colours change. Cached line element holders stamped with an
    /// older value are discarded and rebuilt on the next pass, which refreshes their brushes.
    /// </summary>
    private int _ThemeGeneration = 1;

    /// <summary>
    /// Changes reach OnDocumentChanged through OnPropertyChanged.
    /// </summary>
    public static readonly TypedProperty<ISessionBase> DocumentProperty = DependencyPropertyFactory<ISessionBase>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(Document), null,
        PropertyOptions.None);

    public ISessionBase Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    /// <summary>
    /// Written during arrange, and only while FPS measurement is on.
    /// </summary>
    public static readonly TypedProperty<string> FPSTextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(FPSText), null, PropertyOptions.Required);

    public string FPSText
    {
        get => GetValue(FPSTextProperty);
        set => SetValue(FPSTextProperty, value);
    }

    /// <summary>
    /// While true, every arrange scrolls along a sine wave and posts another scroll. Arranges
    /// therefore keep repeating, and FPSText reports their rate.
    /// </summary>
    public static readonly TypedProperty<bool> MeasureFPSProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(MeasureFPS), false, PropertyOptions.None);

    public bool MeasureFPS
    {
        get => GetValue(MeasureFPSProperty);
        set => SetValue(MeasureFPSProperty, value);
    }

    /// <summary>
    /// Toggling it creates the line number bar at the front of the bar list, or removes it. The
    /// constructor always adds one.
    /// </summary>
    public static readonly TypedProperty<bool> ShowLineNumberBarProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(ShowLineNumberBar), true, PropertyOptions.None);

    public bool ShowLineNumberBar
    {
        get => GetValue(ShowLineNumberBarProperty);
        set => SetValue(ShowLineNumberBarProperty, value);
    }

    /// <summary>
    /// Mirrored into _TokenColors. When null, token brushes come from the app's common theme
    /// colours.
    /// </summary>
    public static readonly TypedProperty<ColorSourceBase> TokenColorsProperty = DependencyPropertyFactory<ColorSourceBase>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(TokenColors), null, PropertyOptions.None);

    public ColorSourceBase TokenColors
    {
        get => TokenColorsProperty.GetValue(this);
        set => TokenColorsProperty.SetValue(this, value);
    }

    /// <summary>
    /// Sets whether to highlight the line rectangle for the line where the caret is placed
    /// </summary>
    public bool HighlightEditedLine { get; set; }

    /// <summary>
    /// Overlay presenter to be placed in the left area of the vertical scroll bar
    /// </summary>
    public IScrollMarkSource LeftScrollBarOverlay
    {
        // Without a vertical scroll bar this getter returns null and the setter drops the value.
        // The right and middle overlays below behave the same way.
        get => _VerticalScrollBar?.LeftOverlay;
        set
        {
            if (_VerticalScrollBar != null)
                _VerticalScrollBar.LeftOverlay = value;
        }
    }

    /// <summary>
    /// Overlay presenter to be placed in the right area of the vertical scroll bar
    /// </summary>
    public IScrollMarkSource RightScrollBarOverlay
    {
        get => _VerticalScrollBar?.RightOverlay;
        set
        {
            if (_VerticalScrollBar != null)
                _VerticalScrollBar.RightOverlay = value;
        }
    }

    /// <summary>
    /// Overlay presenter to be placed in the middle of the vertical scroll bar
    /// </summary>
    public IScrollMarkSource MidScrollBarOverlay
    {
        get => _VerticalScrollBar?.MidOverlay;
        set
        {
            if (_VerticalScrollBar != null)
                _VerticalScrollBar.MidOverlay = value;
        }
    }

    /// <summary>
    /// Makes MeasureOverride request the full available width and exactly one line height, unless
    /// MinimizeWidth is also set.
    /// </summary>
    public bool IsSingleLine { get; set; }

    /// <summary>
    /// Mapped onto the text area's focus role by ApplyAutoFocusReceiver, both at construction and
    /// on every change.
    /// </summary>
    public static readonly TypedProperty<bool> IsAutoFocusReceiverProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(IsAutoFocusReceiver), true, PropertyOptions.None);

    public bool IsAutoFocusReceiver
    {
        get => IsAutoFocusReceiverProperty.GetValue(this);
        set => IsAutoFocusReceiverProperty.SetValue(this, value);
    }

    /// <summary>
    /// Converted into _Padding on change. OnRender fills the whole control with Background when the
    /// right or bottom part is positive.
    /// </summary>
    public static readonly TypedProperty<Thickness> PaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedEditorPresenter>(nameof(Padding), new Thickness(), PropertyOptions.Persistent | PropertyOptions.Cached);

    public Thickness Padding
    {
        get => PaddingProperty.GetValue(this);
        set => PaddingProperty.SetValue(this, value);
    }

    /// <summary>
    /// Shares the Control background property. The text area fills its bounds with it, and changes
    /// are also pushed to the advanced tray.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty = Control.BackgroundProperty.AddOwner(typeof(AdvancedEditorPresenter));

    public Brush Background
    {
        get => (Brush)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }


    public static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty.AddOwner(typeof(AdvancedEditorPresenter));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }


    ///<summary>The current editor theme.</summary>
    public AdvancedEditorTheme PortableTheme => _Theme;
    /// <summary>
    /// Holds the theme's brushes. Unless ReuseRegularTextBoxColors is given, Foreground and
    /// Background are bound to it, and the theme subscription updates it.
    /// </summary>
    public ObservableThemeWrapper ObservableTheme { get; } = new ObservableThemeWrapper();

    ///<summary>
    ///Forces the editor to split long lines by breaking them before they hit the text area margin.
    ///</summary>
    public bool WrapLines { get; set; }


    ///<summary>Forces the scrollable region of the editor to be scrolled to its end when the last line occupies less
    ///than this proportion of the available region.</summary>
    public double ScrollToEndProportion { get; set; } = 0.75;

    ///<summary>The read-only flag of the editor.</summary>
    public bool IsReadOnly
    {
        get => _IsReadOnly;
        set
        {
            // Only EditorCommandTarget receives the flag, and OnDocumentChanged copies it into a
            // newly created EditorCommandTarget. Hex and disassembly targets are not given it.
            _IsReadOnly = value;
            if (_CommandTarget is EditorCommandTarget commandTarget)
                commandTarget.IsReadOnly = value;
        }
    }

    ///<summary>Pointer X position starting from which the auto-hidden vertical scrollbar is shown.</summary>
    private int _RightAutoHideBarTrigger = int.MaxValue;

    ///<summary>Pointer Y position starting from which the auto-hidden horizontal scrollbar is shown.</summary>
    private int _BottomAutoHideBarTrigger = int.MaxValue;

    ///<summary>Max height of a line-attached overlay, in lines.</summary>
    public int MaxLineAttachmentHeightInLines { get; set; } = 10;

    /// <summary>
    /// Makes DoScrollAndUpdateBars stop the vertical offset one screen before the logical end, so
    /// the last page of lines fills the view.
    /// </summary>
    public bool EnableTerminalScrollingLimits { get; set; }

    /// <summary>
    /// Copies the selection to the clipboard after a double-click word selection and during drag
    /// selection.
    /// </summary>
    public bool AutoCopySelection { get; set; }

    /// <summary>
    /// Hides the caret through opacity, so its visual stays in place. Showing it also starts the
    /// blink timer if the timer is stopped.
    /// </summary>
    private bool DisplayCaret
    {
        get => _Caret != null && _Caret.Opacity == 1;
        set
        {
            if (_Caret != null)
            {
                _Caret.Opacity = value ? 1 : 0;
                if (value && !_CaretTimer.IsEnabled)
                    _CaretTimer.Start();
            }
        }
    }

    /// <summary>
    /// Created disabled with the theme's blink interval, and each tick flips DisplayCaret. Focus
    /// changes start or stop it.
    /// </summary>
    private DispatcherTimer _CaretTimer;

    /// <summary>
    /// Edge-docked bars in insertion order. Within each edge group, this order decides which bar
    /// sits closest to the edge.
    /// </summary>
    private List<IEdgeDockedControl> _Bars = new List<IEdgeDockedControl>();

    /// <summary>
    /// Top and bottom bars come first, so ArrangeBars gives them the whole width inside the
    /// padding. Left and right bars then get only the height between them. Example: a 20 px bottom
    /// tray in a 400 px tall editor leaves left bars 380 px tall.
    /// </summary>
    private IEnumerable<IEdgeDockedControl> OrderedBars =>
        _Bars.Where(bar => bar.Edge == PortableDirection.Top || bar.Edge == PortableDirection.Bottom)
        .Concat(_Bars.Where(bar => bar.Edge == PortableDirection.Left || bar.Edge == PortableDirection.Right));

    /// <summary>
    /// Maps a bar's layout host to the bar, so Wrap-kind line elements can be placed in that bar's
    /// column. Arrange passes each host the current generation.
    /// </summary>
    private Dictionary<IInlineLayoutHost, ILayoutNodeWithDestination> _BarDestinations = new Dictionary<IInlineLayoutHost, ILayoutNodeWithDestination>();

    /// <summary>
    /// With insertFirst the bar is inserted at the front, making it first in its edge group. A bar with a
    /// HostElement also becomes an element source, so this must not run during layout.
    /// </summary>
    public void AddEditorBar(IEdgeDockedControl bar, bool insertFirst = false)
    {
        if (insertFirst)
            _Bars.Insert(0, bar);
        else
            _Bars.Add(bar);
        // The bar's control joins the editor's children, so it is measured and arranged here.
        Children.Add(bar.Control);
        if (bar is ILayoutNodeWithDestination barWithDestination && barWithDestination.HostElement != null)
        {
            // This call throws during layout. The host's elements then take part in every
            // DocumentLayoutPass.
            AddCustomElementSource(barWithDestination.HostElement);
            if (barWithDestination.Target is IInlineLayoutHost host)
            {
                // A later bar with the same host replaces the earlier entry.
                _BarDestinations[host] = barWithDestination;
            }
        }
        InvalidateArrange();
    }

    public void RemoveEditorBar(IEdgeDockedControl bar)
    {
        // Mirrors AddEditorBar. Removing the element source also shifts the per-line slots of
        // later sources down by one.
        _Bars.Remove(bar);
        Children.Remove(bar.Control);
        if (bar is ILayoutNodeWithDestination barWithDestination && barWithDestination.HostElement != null)
        {
            RemoveCustomElementSource(barWithDestination.HostElement);
            if (barWithDestination.Target is IInlineLayoutHost host)
            {
                _BarDestinations.Remove(host);
            }
        }
        InvalidateArrange();
    }

    /// <summary>
    /// Always true, so every exception filter that uses it catches. The handlers report through
    /// ReportPluginException when a document is set and otherwise swallow the exception silently.
    /// </summary>
    private bool CatchExceptions => true;

    public event EventHandler<KeyboardEventArgs> PreviewPortableKeyboardEvent;

    /// <summary>
    /// Completion and argument-hint popups subscribe here. They see keys before the text area and
    /// can stop them by marking the event handled.
    /// </summary>
    private bool RaisePreviewPortableKeyboardEvent(KeyboardEventArgs e)
    {
        PreviewPortableKeyboardEvent?.Invoke(this, e);
        return e.IsHandled();
    }

    /// <summary>
    /// Returns false for points outside the text area. isRelease is false on press and true on release. A
    /// non-null document must implement IEditorSource for the cast below; a null document
    /// skips the call.
    /// </summary>
    private bool RaiseClickedWithModifiers(PortableKeyModifiers modifiers, MouseEventArgs mouseArgs, bool isRelease)
    {
        // A point outside the last text-area rectangle yields an invalid position, which ends the
        // call before the document is asked.
        Point point = mouseArgs.GetPosition(this);
        TextPosition position = PixelCoordinatesToVisualPosition(point);
        if (!position.IsValid)
            return false;
        KeyCommandEventArgs args = new KeyCommandEventArgs(modifiers, position, isRelease);
        ((IEditorSource)_Document)?.Editor?.HandleClickWithModifiers(args);
        // Only a handled click marks the mouse event handled, so unhandled clicks still move the
        // caret in OnMouseDown.
        if (!args.Handled)
            return false;
        mouseArgs.Handled = true;
        return true;
    }

    /// <summary>
    /// Does nothing when no command target exists.
    /// </summary>
    private void GoToVisualPosition(ICommandExecutor executor, TextPosition position, DisplayKind kind, bool extendSelection, bool isDragging)
    {
        _CommandTarget?.Selection.GoToVisualPosition(executor, position, kind, extendSelection, isDragging);
    }

    /// <summary>
    /// Copies only a non-empty selection of a ISession4. Clipboard failures are swallowed, so
    /// the mouse gesture that triggered the copy still completes.
    /// </summary>
    private void AutoCopySelectionIfEnabled()
    {
        if (!AutoCopySelection)
            return;
        // Only ISession4 documents expose the selection needed here, so other document types never
        // auto-copy.
        if (_Document is ISession4 session)
        {
            SourceRange selection = session.Editor2.Selection;
            // Invalid or zero-length selections are skipped, so clicking without dragging leaves
            // the clipboard alone.
            if (selection.IsValid && selection.ExclusiveEnd != selection.InclusiveStart)
            {
                try
                {
                    _CommandTarget?.Editing.CopyToClipboard(_Document == null ? null : EditorServices.GetSelectionContext(_Document), false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Terminal subscribers see button, move and wheel input in cell coordinates before normal
    /// editor handling. A handled event stops that handling.
    /// </summary>
    protected event EventHandler<TerminalMouseEventArgs> PreviewTerminalMouseEvent;

    /// <summary>
    /// Divides pixel coordinates by the capital-M width and the line height, then truncates.
    /// Example: M width 8, line height 16 and point (20, 35) give cell (2, 2). If either size is
    /// zero, the default coordinates are returned.
    /// </summary>
    private TerminalCoordinates GetTerminalCoordinates(Point point)
    {
        double charWidth = GlyphFactory.CapitalMWidth;
        double lineHeight = GlyphFactory.LineHeight;
        if (charWidth == 0 || lineHeight == 0)
            return default;
        return new TerminalCoordinates((int)(point.X / charWidth), (int)(point.Y / lineHeight));
    }

    private bool RaisePreviewTerminalMouseEvent(MouseButtonEventArgs args)
    {
        // With no subscriber, nothing is allocated and the caller goes on with normal handling.
        if (PreviewTerminalMouseEvent == null)
            return false;
        TerminalMouseEventArgs e;
        // LeftPressed and LeftReleased map to Left, RightPressed and RightReleased to Right, and
        // MiddlePressed and MiddleReleased to Middle. The second action of each pair passes true as
        // the last argument. Any other action raises nothing and returns false.
        switch (args.GetClickedButtonAction())
        {
            case ClickedButtonAction.LeftPressed:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Left, LastKnownKeyModifiers, false);
                break;
            case ClickedButtonAction.LeftReleased:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Left, LastKnownKeyModifiers, true);
                break;
            case ClickedButtonAction.RightPressed:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Right, LastKnownKeyModifiers, false);
                break;
            case ClickedButtonAction.RightReleased:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Right, LastKnownKeyModifiers, true);
                break;
            case ClickedButtonAction.MiddlePressed:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Middle, LastKnownKeyModifiers, false);
                break;
            case ClickedButtonAction.MiddleReleased:
                e = new TerminalMouseEventArgs.TerminalPressEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), TerminalMouseEventArgs.TerminalMouseButton.Middle, LastKnownKeyModifiers, true);
                break;
            default:
                e = null;
                break;
        }
        if (e != null)
            PreviewTerminalMouseEvent?.Invoke(this, e);
        // An unrecognised action leaves e null, so the method reports false.
        return e?.IsHandled() ?? false;
    }

    private bool RaisePreviewTerminalMouseEvent(MouseEventArgs args)
    {
        if (PreviewTerminalMouseEvent == null)
            return false;
        // Each move raises a move event carrying the current modifiers.
        var e = new TerminalMouseEventArgs.TerminalMoveEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), LastKnownKeyModifiers);
        PreviewTerminalMouseEvent?.Invoke(this, e);
        return e.IsHandled();
    }

    private bool RaisePreviewTerminalMouseEvent(PortableMouseWheelEventArgs args)
    {
        if (PreviewTerminalMouseEvent == null)
            return false;
        // Passes the wheel's vertical delta, truncated to an integer.
        var e = new TerminalMouseEventArgs.TerminalWheelEventArgs(GetTerminalCoordinates(args.GetPosition(_TextArea)), LastKnownKeyModifiers, (int)args.Delta.Y);
        PreviewTerminalMouseEvent?.Invoke(this, e);
        return e.IsHandled();
    }

    /// <summary>
    /// Starts with no document and with code fonts.
    /// </summary>
    public AdvancedEditorPresenter()
        : this(null, AdvancedEditorPresenterFlags.UseCodeFonts)
    {
    }

    public AdvancedEditorPresenter(ISessionBase document, AdvancedEditorPresenterFlags flags = AdvancedEditorPresenterFlags.UseCodeFonts)
    {
        // The caret timer starts disabled and runs only once the text area gains keyboard focus.
        _CaretTimer = CreateDisabledTimer(_Theme.CaretBlinkInterval, CaretTimer_Tick);
        _Rebuilder = new Rebuilder(this);
        _GUIServiceLocator = new AppLocator(this);
        _EnableTerminalCaretSemantics = (flags & AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics) != 0;

        // The text area is the first child and the overlay layer the second. Both are later
        // arranged across the full control and clipped to the text-area rectangle.
        Children.Add(_TextArea = new TextArea(this));
        Children.Add(_OverlayLayer = new OverlayPanel());
        
        // The I-beam cursor applies over the text area only, not over the bars.
        TextAreaCursor = Cursors.IBeam;

        // The line number bar is always created here; the ShowLineNumberBar handler adds or
        // removes it later.
        AddEditorBar(_LineNumberBar = new DocumentLineNumberBar(this), false);

        if ((flags & AdvancedEditorPresenterFlags.HideVerticalScrollBar) == 0)
            AddEditorBar(_VerticalScrollBar = new AdvancedScrollBar { Orientation = System.Windows.Controls.Orientation.Vertical}, false);
        // The advanced tray shows caret coordinates, selection size and line counts, fed by
        // _Document_VisualStateChanged; otherwise a plain tray is used. Either way,
        // _HorizontalScrollbarTray is set.
        if((flags & AdvancedEditorPresenterFlags.CreateAdvancedTray) !=0)
            AddEditorBar(_HorizontalScrollbarTray = new HorizontalScrollBarTray(new HorizontalScrollBarTray.ModelImpl(this)), false);
        else
            AddEditorBar(_HorizontalScrollbarTray = new ScrollBarTrayPanel(), false);

        // The delta filters turn raw scroll-bar deltas into lines and pixels. The action filter
        // lets a self-scrolling view take bar actions, and the scrolled event writes the new value
        // into ScrollOffset.
        if (_VerticalScrollBar != null)
        {
            _VerticalScrollBar.FilterScrollDelta += _VerticalScrollBar_FilterScrollDelta;
            _VerticalScrollBar.FilterScrollBarAction += _VerticalScrollBar_FilterScrollBarAction;
            _VerticalScrollBar.AdvancedScrollBarScrolled += OnScrollBarScrolled;
        }
        if (_HorizontalScrollbarTray != null) {
            _HorizontalScrollbarTray.ScrollBar.FilterScrollDelta += HorizontalScrollBar_FilterScrollDelta;
            _HorizontalScrollbarTray.ScrollBar.AdvancedScrollBarScrolled += OnScrollBarScrolled;
        }

        // Registers the selection element source. Element sources are asked for extra elements on
        // every line pass.
        AddCustomElementSource(new SelectionLayoutProvider());

        // The handler is attached to the preview event, so it runs before children see the wheel.
        PreviewMouseWheel += HandlePreviewMouseWheel;
        // OnDocumentChanged returns early when document is already current, so this call applies document at
        // most once even if the property change already did.
        Document = document;
        OnDocumentChanged(document);
        // Sets the initial focus role, since the property handler only fires on later changes.
        ApplyAutoFocusReceiver(IsAutoFocusReceiver);
        // Self-relative bindings to ObservableTheme make theme brush changes flow into Foreground
        // and Background.
        if ((flags & AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors) == 0)
        {
            SetBinding(ForegroundProperty, new Binding("ObservableTheme.Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            SetBinding(BackgroundProperty, new Binding("ObservableTheme.Background") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        }
        // A font resource reference is set only for the chosen font kind. With neither flag, the
        // inherited font stays.
        if ((flags & AdvancedEditorPresenterFlags.UseCodeFonts) != 0)
            UseCodeFont = true;
        else if ((flags & AdvancedEditorPresenterFlags.UseTerminalFonts) != 0)
            UseTerminalFont = true;
    }

    /// <summary>
    /// Hands a scroll-bar action to a view that scrolls itself, as the wheel event that it takes:
    /// line and page steps, a wheel turn by its delta, a thumb drag to its value. The action counts
    /// as handled when the view consumed it.
    /// </summary>
    private static void NotifyScrollInvoked(IListener listener, ScrollBarActionEventArgs e)
    {
        ScrollUnit unit;
        switch (e.ActionType)
        {
            case ScrollBarAction.DecrementScrollBarValue: unit = ScrollUnit.LineBack; break;
            case ScrollBarAction.IncrementScrollBarValue: unit = ScrollUnit.LineForward; break;
            case ScrollBarAction.PageBack: unit = ScrollUnit.PageBack; break;
            case ScrollBarAction.PageForward: unit = ScrollUnit.PageForward; break;
            case ScrollBarAction.Scroll: unit = ScrollUnit.Thumb; break;
            // Any other action type is passed on as a wheel step.
            default: unit = ScrollUnit.Wheel; break;
        }
        var args = new WheelEventArgs(unit, e.MouseWheelDelta);
        listener.Notify(args);
        // The OR keeps the action handled if it already was.
        e.IsHandled |= args.Handled;
    }

    /// <summary>
    /// Only views whose position implements IListener are offered bar actions; otherwise the bar
    /// handles the action itself.
    /// </summary>
    private void _VerticalScrollBar_FilterScrollBarAction(object sender, ScrollBarActionEventArgs e)
    {
        if (_View?.Position is IListener listener)
            NotifyScrollInvoked(listener, e);
    }

    /// <summary>
    /// Setting false only clears the flag. Resource references set earlier stay in place.
    /// </summary>
    public bool UseCodeFont
    {
        get => _UseCodeFont;
        set
        {
            _UseCodeFont = value;
            if (value)
            {
                SetResourceReference(PortableSimpleControl.FontFamilyProperty, CommonThemeKeys.Fonts.CodeFontFamilyKey);
                SetResourceReference(PortableSimpleControl.FontSizeProperty, CommonThemeKeys.Fonts.CodeFontSizeKey);
            }
        }
    }

    public bool UseTerminalFont
    {
        get => _UseTerminalFont;
        set
        {
            _UseTerminalFont = value;
            if (value)
            {
                SetResourceReference(PortableSimpleControl.FontFamilyProperty, CommonThemeKeys.Fonts.TerminalFontFamilyKey);
                SetResourceReference(PortableSimpleControl.FontSizeProperty, CommonThemeKeys.Fonts.TerminalFontSizeKey);
            }
        }
    }

    private void HorizontalScrollBar_FilterScrollDelta(ref double delta)
    {
        // Converts character units into pixels. Example: delta 3 with an M width of 8 becomes 24
        // pixels.
        delta = delta * GlyphFactory.CapitalMWidth;
    }

    private void _VerticalScrollBar_FilterScrollDelta(ref double delta)
    {
        // Multiplies by _VerticalScrollingSpeed, so one wheel or bar unit scrolls three lines by
        // default.
        delta = delta * _VerticalScrollingSpeed;
    }

    private double _VerticalScrollingSpeed = 3;

    /// <summary>
    /// Wheel input causes scrolling only when it comes from inside this editor, misses the
    /// line-attached overlay, is not taken by a terminal subscriber, and lies over the text area.
    /// </summary>
    private void HandlePreviewMouseWheel(object sender, PortableMouseWheelEventArgs args)
    {
        try
        {
            // Sources that are not visual descendants of this editor are ignored.
            if (args.OriginalSource is DependencyObject e && !WpfTreeHelper.GetVisualAncestors(e).Any(gv => ReferenceEquals(gv, this)))
                return;

            // Wheel turns over the line-attached overlay are left to that overlay's content.
            if (_LineLinkedOverlay != null)
            {
                if (args.OriginalSource is DependencyObject k && WpfTreeHelper.GetVisualAncestors(k).Contains(_LineLinkedOverlay))
                    return;
            }

            Point position = args.GetPosition(this);
            if (RaisePreviewTerminalMouseEvent(args))
                return;

            // Both deltas are negated, so a positive wheel delta reduces the offsets, then scaled
            // to pixels and lines. Example: Delta.Y of -2 becomes +2, which times the speed of 3
            // moves the vertical offset by six.
            if (_LastKnownTextAreaClip.Contains(position))
            {
                double deltaX = -args.Delta.X;
                double deltaY = -args.Delta.Y;
                HorizontalScrollBar_FilterScrollDelta(ref deltaX);
                _VerticalScrollBar_FilterScrollDelta(ref deltaY);
                DoScrollAndUpdateBars(new Vector(deltaX, deltaY));
            }
        }
        catch (Exception ex) when (CatchExceptions)
        {
            if (_Document != null)
                EditorServices.ReportPluginException(_Document, ex, "failed to process mouse wheel");
        }
    }

    /// <summary>
    /// The sender picks the axis: the vertical bar sets the Y offset, and anything else sets the X
    /// offset.
    /// </summary>
    private void OnScrollBarScrolled(object sender, ScrollValueEventArgs e)
    {
        try
        {
            if (sender == _VerticalScrollBar)
            {
                ScrollOffset = new Vector(ScrollOffset.X, e.NewValue);
            }
            else
            {
                ScrollOffset = new Vector(e.NewValue, ScrollOffset.Y);
            }
        }
        catch (Exception ex) when (CatchExceptions)
        {
            if (_Document != null)
                EditorServices.ReportPluginException(_Document, ex, "failed to process scroll bar update");
        }
    }

    /// <summary>
    /// Appended at the end, so the new source takes the last slot in every pass's scope array.
    /// Lines grow their slot arrays to match during layout.
    /// </summary>
    public void AddCustomElementSource(ILayoutPassProvider source)
    {
        if (_LayoutInProgress > 0)
            throw new InvalidOperationException("Cannot add custom element sources while the a layout is active");
        _ElementSources.Add(source);
        InvalidateLayout();
    }

    public void RemoveCustomElementSource(ILayoutPassProvider source)
    {
        if (_LayoutInProgress > 0)
            throw new InvalidOperationException("Cannot add custom element sources while the a layout is active");
        // Lines shift their external slots past that index, so slot i keeps matching source i.
        int index = _ElementSources.IndexOf(source);
        // Unknown sources are ignored.
        if (index < 0)
            return;
        _ElementSources.RemoveAt(index);
        // Lines must drop the same slot, or later sources would read their neighbours' elements.
        _TextArea.OnCustomElementSourceDeleted(index);
        InvalidateLayout();
    }

    private void CaretTimer_Tick(object sender, EventArgs e)
    {
        // Ignored while no caret is shown.
        if (_Caret == null)
            return;
        DisplayCaret = !DisplayCaret;
    }

    /// <summary>
    /// The order defines the slot indexes for per-line external elements. Add and remove refuse to
    /// run during layout.
    /// </summary>
    private List<ILayoutPassProvider> _ElementSources = new List<ILayoutPassProvider>();

    /// <summary>
    /// Only arrange is invalidated and measurement stays, since the layout is done in
    /// ArrangeOverride.
    /// </summary>
    private void InvalidateLayout()
    {
        InvalidateArrange();
    }

    /// <summary>
    /// The branches form an else-if chain, so one change runs at most one of them. Only
    /// IsAutoFocusReceiver is checked separately after the chain.
    /// </summary>
    protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        try
        {
            if (e.IsPropertyChanged(FontSizeProperty)
                || e.IsPropertyChanged(FontFamilyProperty)
                || e.IsPropertyChanged(FontStyleProperty)
                || e.IsPropertyChanged(FontWeightProperty)
                || e.IsPropertyChanged(FontStretchProperty))
            {
                // The measurer is rebuilt lazily from the new font on its next use, which also
                // refreshes the line height and character widths.
                _GlyphFactory = null;
                InvalidateLayout();
            }
            else if (e.IsPropertyChanged(MeasureFPSProperty) && e.NewValue is bool measureFps)
            {
                // Restarting the counters makes the reported rate cover only the new measurement
                // period.
                _MeasureFPS = measureFps;
                _MeasurementStart = DateTime.Now;
                _LayoutGeneration = 0;
                InvalidateLayout();
            }
            else if (e.IsPropertyChanged(DocumentProperty))
            {
                OnDocumentChanged(e.NewValue as ISessionBase);
            }
            else if (e.IsPropertyChanged(ShowLineNumberBarProperty) && e.NewValue is bool show)
            {
                if (show && _LineNumberBar == null)
                {
                    // Inserted first, so it ends up closest to its edge, ahead of other bars on
                    // the same edge.
                    AddEditorBar(_LineNumberBar = new DocumentLineNumberBar(this), true);
                }
                else if (!show && _LineNumberBar != null)
                {
                    RemoveEditorBar(_LineNumberBar);
                    _LineNumberBar = null;
                }
            }
            else if (e.IsPropertyChanged(BackgroundProperty))
            {
                // Only the advanced tray takes the editor background.
                if (_HorizontalScrollbarTray is HorizontalScrollBarTray tray)
                {
                    tray.Background = Background;
                }
            }
            else if (e.IsPropertyChanged(TokenColorsProperty))
            {
                _TokenColors = (ColorSourceBase)e.NewValue;
            }
            else if (e.IsPropertyChanged(PaddingProperty) && e.NewValue is Thickness padding)
            {
                // The Thickness sides are stored in the BoxBounds fields that bar layout reads as
                // left (Width), top (Height), right (X) and bottom (Y).
                _Padding = new BoxBounds { Height = padding.Top, Y = padding.Bottom, Width = padding.Left, X = padding.Right };
            }

            if (e.IsPropertyChanged(IsAutoFocusReceiverProperty) && e.NewValue is bool isReceiver)
            {
                ApplyAutoFocusReceiver(isReceiver);
            }
        }
        catch (Exception ex) when (CatchExceptions)
        {
            if (_Document != null)
                EditorServices.ReportPluginException(_Document, ex, "failed to update text editor");
        }
    }

    /// <summary>
    /// A receiver text area is marked as a focus target; otherwise its role is cleared.
    /// </summary>
    private void ApplyAutoFocusReceiver(bool isReceiver)
    {
        AdvancedFocusManager.SetAdvancedFocusRole(_TextArea, isReceiver ? AdvancedFocusRole.FocusTarget : AdvancedFocusRole.None);
    }

    /// <summary>
    /// When set, MeasureOverride asks for zero width and lets the parent decide.
    /// </summary>
    public bool MinimizeWidth { get; set; }

    /// <summary>
    /// MinimizeWidth wins over IsSingleLine. With infinite height it asks for MinHeight, otherwise
    /// for all the offered height. The line-attached overlay is measured in every case.
    /// </summary>
    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        System.Windows.Size e;
        if (MinimizeWidth)
        {
            if (double.IsInfinity(availableSize.Height))
            {
                e = new System.Windows.Size(0, MinHeight);
            }
            else
            {
                e = new System.Windows.Size(0, availableSize.Height);
            }
        }
        else if (IsSingleLine)
        {
            e = new System.Windows.Size(availableSize.Width, GlyphFactory.LineHeight);
        }
        else
        {
            e = base.MeasureOverride(availableSize);
        }

        _LineLinkedOverlay?.Measure(availableSize);
        return e;
    }

    /// <summary>
    /// Null when there is no command target.
    /// </summary>
    public IUndoStateReference CreateUndoStateReference()
    {
        return _CommandTarget?.CreateUndoStateReference();
    }

    private void OnDocumentChanged(ISessionBase newDocument)
    {
        // Setting the same document again is a no-op. The constructor relies on this when it calls
        // here after assigning Document.
        if (ReferenceEquals(newDocument, _Document))
            return;
        // Stops listening to the old document and drops its command registration before anything
        // else is replaced.
        if (_Document != null)
        {
            _Document.ViewChanged -= _Document_VisualStateChanged;
            DisposeHelper.Dispose(ref _CommandTargetRegistration);
        }
        _Document = newDocument;
        // The vertical bar is reset to the new document's range on the next arrange.
        _ScrollBarUpdatePending = true;
        _View = newDocument?.Presenter;
        // Cancels any drag in progress.
        _TextArea.OnDocumentChanged(_Document);
        // The theme subscription, shortcut map and editor object belong to the old document, so
        // they are released whether or not a new one is set.
        DisposeHelper.Dispose(ref _ThemeHandle);
        DisposeHelper.Dispose(ref _KeyboardShortcutSink);
        DisposeHelper.Dispose(ref _EditorObject);
        if (_Document != null)
        {
            _Document.ViewChanged += _Document_VisualStateChanged;
            // The first matching interface decides, so a document that is both ISession4 and
            // another kind gets the text-editing target.
            if (_Document is ISession4 session)
            {
                _CommandTarget = new EditorCommandTarget(session, _View, new ViewCommandsImpl(this), ClipboardText.FromElement(this), new DialogAdapter(this)) { IsReadOnly = IsReadOnly };
            }
            else if (_Document is IRemoteSession remoteSession)
            {
                _CommandTarget = new HexEditorCommandTarget(remoteSession, _View);
            }
            else if (_Document is DisassemblyDocument disassembly)
            {
                _CommandTarget = new DiasssemblyViewCommandTarget(disassembly, _View, ClipboardText.FromElement(this));
            }
            // Without a systematic node there is no command registration and no shortcut map, so
            // every key chord goes straight to KeyboardHandler.
            if (_Document.SystematicNode != null)
            {
                _EditorObject = new SystematicEditorObject(EditorServices.CreateChild(_Document.SystematicNode, "Editor"));
                if (_CommandTarget != null)
                    _CommandTargetRegistration = EditorServices.RegisterCommandTarget((ISystematicNodeHandle)_EditorObject.SystematicNode, _CommandTarget, CommandTargetPriority.Default);
                _KeyboardShortcutSink = ((ISystematicNodeHandle)_EditorObject.SystematicNode).GetObjectRegistry().CreateShortcutMap(this);
            }
            // The callback swaps in the new theme and bumps the theme generation so cached element
            // holders are rebuilt. It then pushes brushes into ObservableTheme, drops the
            // line-highlight visuals and invalidates everything.
            _ThemeHandle = LayoutMetrics.SubscribeToTheme<AdvancedEditorTheme>(this, theme =>
            {
                _Theme = theme;
                _ThemeGeneration++;
                ObservableTheme.Background = theme.Background;
                ObservableTheme.Foreground = theme.Foreground;
                _TextArea.OnThemeChanged();
                InvalidateEverything();
            });
            // Seeds the tray's line counts; later updates come from view-change events.
            if (_HorizontalScrollbarTray is HorizontalScrollBarTray tray) {
                tray.Model.ApplyLineCounts(_Document.GetStyle());
            }
        }
        else
        {
            // With no document, key handling, caret placement and EditFilter all become no-ops.
            _CommandTarget = null;
        }
        // Existing line presenters belong to the old document's lines and are dropped; the next
        // pass creates new ones.
        _TextArea.ResetLines();
        _LineNumberBar?.InvalidateMeasure();
        InvalidateLayout();
    }

    /// <summary>
    /// For derived classes whose colours changed outside the theme. The generation bump forces
    /// every line element to be recreated with new brushes.
    /// </summary>
    protected void InvalidateAfterColorsChanged()
    {
        _ThemeGeneration++;
        InvalidateEverything();
    }

    /// <summary>
    /// A write while there is no command target drops the value; it is not carried over to a later
    /// target.
    /// </summary>
    public IRuleChecker EditFilter { get => _CommandTarget?.EditFilter;
        set
        {
            if (_CommandTarget != null) {
                _CommandTarget.EditFilter = value;
            }
        }
    }

    /// <summary>
    /// Updates the caret blink and the tray read-outs, then turns the event's flags into a pending
    /// scroll action or scroll-to-end request for the next arrange.
    /// </summary>
    private void _Document_VisualStateChanged(object sender, OptionsEventArgs args)
    {
        var caretTracker = _HorizontalScrollbarTray as HorizontalScrollBarTray;
        // For this kind of change the caret is shown and its blink restarted, so it stays solid
        // right after it moves.
        if (args is OptionsEventArgs.OptionFlags)
        {
            if (IsKeyboardFocusWithin)
            {
                DisplayCaret = true;
                _CaretTimer.Stop();
                _CaretTimer.Start();
            }

            if (caretTracker != null) {
                if (_Document is ISession4 session)
                {
                    var sel = session.Editor2;
                    if (sel != null)
                    {
                        caretTracker.Model.CurrentCoordinates = sel?.Caret.ToString();
                        var range = sel?.Selection ?? default;
                        // The size is shown only for a non-empty selection within one line.
                        // Example: offsets 4 to 10 give "Sel 6 chr". A multi-line selection clears
                        // the text.
                        if (!range.IsEmpty && range.InclusiveStart.Line == range.ExclusiveEnd.Line)
                            caretTracker.Model.SelectionSize = $"Sel {range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset} chr";
                        else
                            caretTracker.Model.SelectionSize = null;
                    }
                }
            }
        }
        if (args is OptionsEventArgs.SimpleFlagsEventArgs && caretTracker != null)
        {
            caretTracker.Model.ApplyLineCounts(_Document.GetStyle());
        }

        // The checks run in order and the first match decides. A text or size change outranks a
        // content change, which outranks copy and edit.
        if (args.HasFlag(AccessRights.TextChanged | AccessRights.DimensionsModified))
            _PendingScrollIntoViewAction = ScrollIntoViewAction.RecenterIfNotVisible;
        else if (args.HasFlag(AccessRights.ContentChanged))
            _PendingScrollIntoViewAction = ScrollIntoViewAction.ForceRecenter;
        else if (args.HasFlag(AccessRights.Copy))
            _PendingScrollIntoViewAction = ScrollIntoViewAction.OffsetPreserving;
        else if (args.HasFlag(AccessRights.Edit) && _CaretIsWithinViewport)
            _PendingScrollIntoViewAction = ScrollIntoViewAction.OffsetPreserving;

        // Scroll-to-end is requested independently of the action chosen above.
        if (args.HasFlag(AccessRights.AutoScroll | AccessRights.ScrolledToEnd | AccessRights.MultiLineSelectionChanged))
            _ScrollToEndPending = true;
        // Nothing is laid out here; the next arrange consumes the pending values.
        InvalidateLayout();
    }

    /// <summary>
    /// Brushes are cached on the IPresentable and reused while the color source's Generation is
    /// unchanged. A null result is cached too, and callers fall back to Foreground.
    /// </summary>
    private Brush DoComputeTokenBrush(IPresentable token)
    {
        // Explicit TokenColors override the app's common colours.
        ColorSourceBase colorSource = _TokenColors ?? _GUIServiceLocator?.App?.ThemeStyler?.CommonColors;
        if (token == null)
            return null;

        var presenterCache = token?.PresenterCache as BrushCache;

        // A cached brush is reused while its generation equals the colour source's. A generation
        // change makes every token recompute.
        if (presenterCache != null && presenterCache.Generation == colorSource.Generation)
            return presenterCache.Brush;

        if (token != null && colorSource != null)
        {
            var inputToken = token?.RawValueForColorMapping;
            if (inputToken != null)
            {
                var color = colorSource.GetTokenColor(inputToken);
                SolidColorBrush br = null;
                if (color.HasValue)
                    br = new SolidColorBrush(color.Value);
                // Muted tokens are drawn at half opacity. When the source has no colour for them,
                // a copy of the foreground colour is used.
                if ((token.Flags & ViewOptions.Muted) != 0)
                {
                    if (br == null && Foreground is SolidColorBrush fg)
                        br = new SolidColorBrush(fg.Color);
                    if (br != null)
                        br.Opacity = 0.5;
                }
                // A null brush is cached too, so tokens without a colour do not query the source
                // again until its generation changes.
                token.PresenterCache = new BrushCache(br, colorSource.Generation);
                return br;
            }
        }
        return null;
    }

    /// <summary>
    /// X is the horizontal pixel offset, and Y is the view position's Zoom, which the vertical bar
    /// also uses as its value.
    /// </summary>
    public Vector ScrollOffset
    {
        get => new Vector(_ScrollX, _View?.Position.Zoom ?? 0);
        set
        {
            Vector current = ScrollOffset;
            if (value.Equals(current))
                return;

            // A change that moves neither the whole-pixel X nor the rounded Y is remembered, not
            // applied. Example: going from Y 10.0 to 10.3 rounds to 10 both times, so 0.3 is
            // stored. The next DoScrollAndUpdateBars starts from 10.3, and a further 0.3 reaches
            // 10.6, which rounds to 11 and is applied.
            if (!_MeasureFPS && HorizontalScrollValueToPixels(current.X) == HorizontalScrollValueToPixels(value.X)
                && ((int)Math.Round(current.Y) == (int)Math.Round(value.Y)))
            {
                _ScrollingFractionAccumulator.OnScrollingDeferred(current, value);
                return;
            }

            // Applying a change clears the remembered remainder.
            _ScrollingFractionAccumulator.OnScrollOffsetApplied(value);
            _ScrollX = value.X;
            // Without a view, only X is stored.
            if (_View != null)
                _View.Position.Zoom = value.Y;
            InvalidateLayout();
        }
    }
    /// <summary>
    /// Horizontal values are already pixels, so converting a value to pixels only truncates it.
    /// </summary>
    double HorizontalScrollPixelsToValue(double pixels) => pixels;
    int HorizontalScrollValueToPixels(double value) => (int)value;
    /// <summary>
    /// A mutable struct held in a field, so its methods update the field in place.
    /// </summary>
    ScrollingFractionAccumulator _ScrollingFractionAccumulator;

    /// <summary>
    /// Applies a delta given in pixels and lines. A self-scrolling view may take the vertical part;
    /// then both axes are clamped, written to ScrollOffset and mirrored into the bars.
    /// </summary>
    private void DoScrollAndUpdateBars(Vector delta)
    {
        var offset = ScrollOffset;
        // Adds any sub-unit remainder left by earlier deferred scrolls.
        _ScrollingFractionAccumulator.ApplyAccumulatedOffset(ref offset);

        // A view that consumes the vertical part has already moved. The bar is synced to its Zoom,
        // and only a horizontal delta, if any, continues.
        if (_View?.Position is IListener listener)
        {
            var scrollArgs = new ScrollBarActionEventArgs(ScrollBarAction.Scroll, delta.Y);
            NotifyScrollInvoked(listener, scrollArgs);
            if (scrollArgs.ScrollHandleConsumed)
            {
                if (_VerticalScrollBar != null)
                    _VerticalScrollBar.Value = listener.Zoom;
                if (delta.X == 0)
                    return;
                else
                    delta = new Vector(delta.X, 0);
            }
        }

        // Clamped between zero and the horizontal bar's MaxValue.
        var DesiredHorizontalOffset = offset.X + delta.X;
        if (DesiredHorizontalOffset < 0)
            DesiredHorizontalOffset = 0;
        else if (_HorizontalScrollbarTray != null && DesiredHorizontalOffset > _HorizontalScrollbarTray.ScrollBar.MaxValue)
            DesiredHorizontalOffset = _HorizontalScrollbarTray.ScrollBar.MaxValue;

        // Clamped between zero and the logical document height from the last arrange.
        double desiredVerticalOffset = offset.Y + delta.Y;
        if (desiredVerticalOffset < 0)
            desiredVerticalOffset = 0;
        else if (desiredVerticalOffset > _LogicalDocumentHeight)
            desiredVerticalOffset = _LogicalDocumentHeight;

        // Keeps a full screen of lines below the offset. Example: height 100 with a 400 px area
        // and 16 px lines gives 25 visible lines, so the offset stops at 75.
        if(EnableTerminalScrollingLimits && GlyphFactory.LineHeight > 0)
        {
            var visibleLineCount = (int)Math.Floor(_TextAreaSize.Height / GlyphFactory.LineHeight);
            if (_LogicalDocumentHeight > visibleLineCount)
                desiredVerticalOffset = Math.Min(desiredVerticalOffset, _LogicalDocumentHeight - visibleLineCount);
        }
            
        // The setter may defer a sub-unit change, but the bars are still set to the requested
        // values.
        ScrollOffset = new Vector(DesiredHorizontalOffset, desiredVerticalOffset);
        if (_VerticalScrollBar != null)
            _VerticalScrollBar.Value = desiredVerticalOffset;
        if (_HorizontalScrollbarTray != null)
            _HorizontalScrollbarTray.ScrollBar.Value = DesiredHorizontalOffset;
    }

    /// <summary>
    /// Measures every bar and adds its desired size to the margin of its edge, on top of the
    /// padding. Auto-hidden bars are measured but not counted, so the text area runs under them.
    /// </summary>
    private BoxBounds MeasureBarMargins(System.Windows.Size size)
    {
        BoxBounds margins = _Padding;
        foreach (IEdgeDockedControl bar in OrderedBars)
        {
            bar.Control.Measure(size);
            if (AutoHideVScrollBar && bar == _VerticalScrollBar)
                continue;
            if (AutoHideHScrollBar && bar == _HorizontalScrollbarTray)
                continue;

            if (bar.Edge == PortableDirection.Left)
                margins.Width += bar.Control.DesiredSize.Width;
            else if (bar.Edge == PortableDirection.Right)
                margins.X += bar.Control.DesiredSize.Width;
            else if (bar.Edge == PortableDirection.Top)
                margins.Height += bar.Control.DesiredSize.Height;
            else if (bar.Edge == PortableDirection.Bottom)
                margins.Y += bar.Control.DesiredSize.Height;
        }
        return margins;
    }

    private bool IsSameLine(IEditorLine first, IEditorLine second)
    {
        // Two lines count as the same when the view reports zero distance between them.
        return _View.DistanceBetween(first, second) == 0;
    }

    private GlyphTextMeasurer _GlyphFactory;

    /// <summary>
    /// Built on first use and dropped on any font property change.
    /// </summary>
    public GlyphTextMeasurer GlyphFactory => _GlyphFactory ?? (_GlyphFactory = new GlyphTextMeasurer(this));

    /// <summary>
    /// Switching on creates the hover controller; switching off disposes it.
    /// </summary>
    public bool EnableTooltipManager
    {
        get => _TooltipManager != null;
        set
        {
            if (value == EnableTooltipManager)
                return;
            if (value)
            {
                _TooltipManager = new TooltipHoverController(this, 30, null);
                _TooltipManager.TooltipRequested += _TooltipManager_ProvideTooltipContent;
            }
            else
            {
                DisposeHelper.Dispose(ref _TooltipManager);
            }
        }
    }

    public void SetTooltipDelay(int? delay)
    {
        _TooltipManager?.SetShowDelay(delay);
    }

    public event EventHandler<TooltipRequestedEventArgs> ProvideTooltipContent;

    /// <summary>
    /// Outside the text area, the first position-aware bar whose rendered bounds hold the pointer
    /// supplies the tooltip for the line under the pointer's Y. Inside, ProvideTooltipContent
    /// subscribers do. Exceptions are swallowed.
    /// </summary>
    private void _TooltipManager_ProvideTooltipContent(object sender, TooltipRequestedEventArgs e)
    {
        try
        {
            var relativeToUs = e.MouseArgs.GetPosition(this);
            if (!_LastKnownTextAreaClip.Contains(relativeToUs))
            {
                foreach (var bar in _Bars.OfType<IPositionedAdornment>())
                {
                    var relativeToControl = this.TranslatePointNullable(relativeToUs, bar.Control).GetValueOrDefault();
                    var size = bar.Control.GetRenderSize();
                    if (relativeToControl.X >= 0 && relativeToControl.X <= size.Width && relativeToControl.Y >= 0 && relativeToControl.Y <= size.Height)
                    {
                        var line = _TextArea.LocateLineForPosition((int)e.MouseArgs.GetPosition(_TextArea).Y);
                        bar.Arrange(e, line);
                        return;
                    }
                }
            }
            else
                ProvideTooltipContent?.Invoke(this, e);
        }
        catch { }
    }

    /// <summary>
    /// Set during arrange. OnTextAreaResized runs only when the size actually changes.
    /// </summary>
    public System.Windows.Size TextAreaSize
    {
        get => _TextAreaSize;
        private set
        {
            if (_TextAreaSize == value)
                return;
            _TextAreaSize = value;
            OnTextAreaResized(value);
        }
    }

    protected virtual void OnTextAreaResized(System.Windows.Size newSize) { }

    /// <summary>
    /// Remembered so that changing auto-hide settings or showing an overlay can reapply visibility
    /// without a new pointer move.
    /// </summary>
    Point _LastKnownPointerPositionForScrollBars;
    private System.Windows.Size _TextAreaSize;

    /// <summary>
    /// Shows an auto-hidden vertical bar when the pointer is within 20 px of the right edge (the
    /// trigger set in ArrangeBars) or a top-right overlay is shown. The horizontal tray is shown
    /// likewise within 20 px of the bottom. Without auto-hide, both follow only their hide
    /// settings.
    /// </summary>
    private void UpdateAutoHiddenScrollBars(Point pointerPosition)
    {
        _LastKnownPointerPositionForScrollBars = pointerPosition;
        if (AutoHideVScrollBar)
        {
            _VerticalScrollBar?.SetVisibility(pointerPosition.X >= _RightAutoHideBarTrigger || _TopRightOverlay != null);
        }
        else
        {
            _VerticalScrollBar?.SetVisibility(true);
        }

        if (AutoHideHScrollBar && _HorizontalScrollbarTray != null) {
            _HorizontalScrollbarTray.ShouldShow = !HideHorizontalScrollBar && pointerPosition.Y >= _BottomAutoHideBarTrigger;
        } else {
            _HorizontalScrollbarTray.ShouldShow = !HideHorizontalScrollBar;
        }
    }

    public bool AutoHideVScrollBar { get; set; }

    private bool _AutoHideHScrollBar;
    /// <summary>
    /// Switching on recomputes visibility from the last pointer position. Any change relayouts,
    /// since the tray stops or starts taking space.
    /// </summary>
    public bool AutoHideHScrollBar
    {
        get => _AutoHideHScrollBar;
        set
        {
            _AutoHideHScrollBar = value;
            if (value)
                UpdateAutoHiddenScrollBars(_LastKnownPointerPositionForScrollBars);
            InvalidateEverything();
        }
    }

    protected Cursor TextAreaCursor
    {
        get => _TextArea.Cursor;
        set => _TextArea.Cursor = value;
    }

    /// <summary>
    /// Arrange removes the caret visual while this is set.
    /// </summary>
    public bool HideCaret
    {
        get => _HideCaret;
        set
        {
            if (_HideCaret == value)
                return;
            _HideCaret = value;
            InvalidateEverything();
        }
    }

    /// <summary>
    /// Lays out the bars and text area, then runs one or more document passes to place the caret as
    /// the pending action asks. It then updates the caret, split lines, bars and scroll ranges, and
    /// finally clears the pending requests.
    /// </summary>
    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
        try
        {
            // A zero-height arrange lays out nothing and reports a zero size.
            if (finalSize.Height == 0)
                return new System.Windows.Size(0, 0);

            _LayoutInProgress++;
            // Times each arrange for the FPS read-out.
            using (_ArrangeTimeAnalyzer?.Analyze())
            {
                // Scroll-bar thickness is reset to WpfTreeHelper's scroll-bar size on every
                // arrange.
                if (_VerticalScrollBar != null)
                    _VerticalScrollBar.Width = WpfTreeHelper.ScrollBarWidth;
                if (_HorizontalScrollbarTray != null)
                    _HorizontalScrollbarTray.ScrollBar.Height = WpfTreeHelper.ScrollBarHeight;

                // Margins come from measuring, but placement happens in ArrangeBars, which
                // recomputes its own margins in the same order.
                BoxBounds margins = MeasureBarMargins(finalSize);
                ArrangeBars(finalSize);

                // Starts at the accumulated left and top margins. The size subtracts margins.Right
                // and margins.Bottom and is floored at zero.
                Rect textAreaRect = new Rect(margins.Width, margins.Height, Math.Max(0, finalSize.Width - margins.Right),
                    Math.Max(0, finalSize.Height - margins.Bottom));
                _LastKnownTextAreaClip = textAreaRect;

                // One clip serves both, so line content and overlays never draw over the bars,
                // even though both are arranged over the full control in editor coordinates.
                _TextArea.Clip = _OverlayLayer.Clip = new RectangleGeometry(textAreaRect);

                _TextArea.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                _OverlayLayer.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                TextAreaSize = textAreaRect.Size;
                _LogicalDocumentHeight = _View?.Position?.Offset ?? 0;
                AdvancedScrollBar VerticalScrollBar = _VerticalScrollBar;
                if (VerticalScrollBar != null)
                {
                    // Viewport size in lines. Example: a 400 px height with no bottom margin and
                    // 16 px lines gives 25.
                    VerticalScrollBar.ViewportSize = (GlyphFactory.LineHeight == 0) ? 0 : (finalSize.Height - margins.Bottom) / GlyphFactory.LineHeight;
                    if (_ScrollBarUpdatePending)
                    {
                        VerticalScrollBar.MaxValue = _LogicalDocumentHeight;
                        VerticalScrollBar.Value = _View?.Position?.Zoom ?? 0;
                        _ScrollBarUpdatePending = false;
                    }
                    else if (VerticalScrollBar.MaxValue != _LogicalDocumentHeight)
                    {
                        // When the range shrank below the current value, small documents (max of 2
                        // or less) jump to the top, and larger ones request a scroll to the end.
                        double oldValue = VerticalScrollBar.Value;
                        VerticalScrollBar.MaxValue = _LogicalDocumentHeight;
                        if (oldValue > VerticalScrollBar.MaxValue)
                        {
                            if (VerticalScrollBar.MaxValue <= 2)
                            {
                                VerticalScrollBar.Value = 0;
                                if (_View != null)
                                    _View.Position.Zoom = VerticalScrollBar.Value;
                            }
                            else
                                _ScrollToEndPending = true;
                        }
                    }
                }

                DocumentLayoutPass.PassSummary lineRenderingCollection = default;
                if (_Document != null && _View != null)
                {
                    // Passes the text-area width, the M width and the splitter padding to the view
                    // position before any pass reads it.
                    _View.Position.ApplyScroll(new StepCounter(textAreaRect.Width, _GlyphFactory.CapitalMWidth, _Theme.VerticalSplitterPadding));
                    // The bar is resynced only when it drifted more than three units from the
                    // view, so smaller differences are left alone.
                    if (_VerticalScrollBar != null && Math.Abs(_VerticalScrollBar.Value - _View.Position.Zoom) > 3 && _VerticalScrollBar != null)
                        _VerticalScrollBar.Value = _View.Position.Zoom;

                    lineRenderingCollection = default;
                    TextPosition caret = _Document.Caret;
                    ///When the user reports that the cursor has moved, the view might place the cursor somewhere way down (due to us using a conservative estimate of the number of glyphs fitting in the area and not correctly tracking wraps).
                    ///Since we don't know the exact target position, we first render starting from the caret and make it centered.
                    LayoutPassClip clip = new LayoutPassClip(textAreaRect, HorizontalScrollValueToPixels(_ScrollX));
                    // Forced recentring runs first. If it rendered nothing, LastLine is null and
                    // the normal pass below runs instead.
                    if (_PendingScrollIntoViewAction == ScrollIntoViewAction.ForceRecenter && caret.Line != null)
                        lineRenderingCollection = DoLayoutPassCenteredAroundCaret(caret, clip);

                    if (lineRenderingCollection.LastLine == null)
                        using (var aDocumentLayoutPass = new DocumentLayoutPass(this, ++_LayoutGeneration))
                            lineRenderingCollection = aDocumentLayoutPass.Run(clip, caret);

                    bool scrolledToCaret = false;
                    if (_PendingScrollIntoViewAction == ScrollIntoViewAction.OffsetPreserving || _PendingScrollIntoViewAction == ScrollIntoViewAction.RecenterIfNotVisible)
                    {
                        Rect textArea = clip.TextAreaBounds;
                        // Acts only when the caret is missing or its bottom lies below the text
                        // area, the caret is valid, and the pass rendered at least one line.
                        if (lineRenderingCollection.IsCaretMissingOrVerticallyClipped((int)textArea.Bottom) && caret.IsValid && lineRenderingCollection.LinesRendered > 0)
                        {
                            // Signed distance from the caret line to the first rendered line. Its
                            // sign tells which side of the rendered block the caret lies on.
                            var top = _View.DistanceBetween(caret.Line, lineRenderingCollection.FirstLine?.Line);
                            if (_PendingScrollIntoViewAction == ScrollIntoViewAction.RecenterIfNotVisible)
                                lineRenderingCollection = DoLayoutPassCenteredAroundCaret(caret, clip);
                            else
                            {
                                // Scrolls so the caret line sits at its previous row. Example: if
                                // it was the sixth rendered line (index 5), the view starts five
                                // lines before it.
                                _View.Position.ScrollTo(caret.Line, -Math.Max(0, _LastKnownRelativeCaretLine));
                                using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
                                    lineRenderingCollection = pass.Run(clip, caret);

                            }
                            ///If the caret is still not visible and lies above the rendered area, re-render starting from the caret line.
                            IEditorLine topStartingLine = null;
                            if (!lineRenderingCollection.FoundCaret)
                            {
                                if (top < 0)
                                {
                                    _View.Position.ScrollTo(caret.Line, 0);
                                    using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
                                        lineRenderingCollection = pass.Run(clip, caret);
                                }
                                else if (top > 0)
                                    topStartingLine = caret.Line;
                            }

                            // && binds tighter than ||. The condition therefore reads: the caret
                            // was found, lies below the start, nothing is left to render and the
                            // view is scrolled; or else a start line was chosen above.
                            if (lineRenderingCollection.FoundCaret && top > 0 && !lineRenderingCollection.HasMoreLinesToRender && _View.Position.Zoom > 0 || topStartingLine != null)
                                lineRenderingCollection = DoScrollToEndAndRender(caret, clip, topStartingLine);
                            if (_VerticalScrollBar != null)
                                _VerticalScrollBar.Value = _View.Position.Zoom;
                            // Skips the scroll-to-end checks below, since caret placement already
                            // decided the position.
                            scrolledToCaret = true;
                        }
                    }

                    if (!scrolledToCaret)
                    {
                        // A pending scroll-to-end acts only when the document does not fit, so a
                        // short document stays at its start.
                        if (_ScrollToEndPending && lineRenderingCollection.HasMoreLinesToRender)
                            lineRenderingCollection = DoScrollToEndAndRender(caret, clip, null);

                        ///If the document is not scrollable, but its bottom is cut off (e.g. because the visible area starts too low), jump to end rendering the full canvas.
                        else if (!lineRenderingCollection.WasAtStart && !lineRenderingCollection.HasMoreLinesToRender && ScrollToEndProportion < 1 && lineRenderingCollection.TotalUsedHeight < _TextArea.GetActualHeight() * ScrollToEndProportion)
                            lineRenderingCollection = DoScrollToEndAndRender(caret, clip, null, true);
                    }


                    // Horizontal correction runs once the vertical position is final and the caret
                    // rectangle falls left or right of the text area.
                    if (_PendingScrollIntoViewAction != ScrollIntoViewAction.None && lineRenderingCollection.FoundCaret)
                    {
                        if (lineRenderingCollection.Caret.CaretRect.Left < textAreaRect.Left || lineRenderingCollection.Caret.CaretRect.Right > textAreaRect.Right)
                        {
                            if (_PendingScrollIntoViewAction == ScrollIntoViewAction.OffsetPreserving || _PendingScrollIntoViewAction == ScrollIntoViewAction.RecenterIfNotVisible)
                            {
                                double shift;
                                if (lineRenderingCollection.Caret.CaretRect.Left < textAreaRect.Left)
                                    shift = lineRenderingCollection.Caret.CaretRect.Left - textAreaRect.Left;
                                else
                                    shift = lineRenderingCollection.Caret.CaretRect.Right - textAreaRect.Right;
                                // Shifts by the overflow. Example: a caret right edge at 830 with
                                // the area ending at 800 moves _ScrollX 30 px right.
                                _ScrollX = Math.Round(_ScrollX + HorizontalScrollPixelsToValue(shift));
                            }
                            else
                                _ScrollX = HorizontalScrollPixelsToValue(Math.Max(0, lineRenderingCollection.Caret.CaretRect.Left - textAreaRect.Width / 2));
                            if (_HorizontalScrollbarTray != null)
                                _HorizontalScrollbarTray.ScrollBar.Value = _ScrollX;

                            // A new clip with the updated offset and a fresh pass are needed,
                            // because line offsets include the scroll.
                            clip = new LayoutPassClip(textAreaRect, HorizontalScrollValueToPixels(_ScrollX));
                            using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
                                lineRenderingCollection = pass.Run(clip, caret);
                        }
                    }

                    _CaretIsWithinViewport = lineRenderingCollection.FoundCaret;
                    if (lineRenderingCollection.FoundCaret)
                    {
                        // Stored for the next offset-preserving scroll or centring.
                        _LastKnownRelativeCaretLine = lineRenderingCollection.RelativeCaretLineNumber;
                        
                        if (HighlightEditedLine)
                        {
                            // Spans the full text-area width at the caret's height.
                            _TextArea.HighlightedLineRect = new Rect(textAreaRect.Left, lineRenderingCollection.Caret.CaretRect.Top, textAreaRect.Width, lineRenderingCollection.Caret.CaretRect.Height);
                        }
                        else
                        {
                            _TextArea.HighlightedLineRect = new Rect();
                        }
                    }

                    // The caret visual exists only when the caret was rendered, is not outside the
                    // active area, and HideCaret is clear.
                    if (lineRenderingCollection.FoundCaret && !lineRenderingCollection.Caret.ClippedOut && !HideCaret)
                    {
                        // CaretPresenter keeps its size in readonly fields and records its brush
                        // at render time, so a new one is made whenever the size or the foreground
                        // changes.
                        if (_Caret?.Width != lineRenderingCollection.Caret.CaretRect.Width || _Caret?.Height != lineRenderingCollection.Caret.CaretRect.Height || _Caret?.LastUsedBrush != Foreground)
                        {
                            if (_Caret != null)
                                Children.Remove(_Caret);
                            _Caret = new CaretPresenter(this, lineRenderingCollection.Caret.CaretRect.Width, lineRenderingCollection.Caret.CaretRect.Height);
                            Children.Add(_Caret);
                        }
                        _Caret.Offset = new Vector(lineRenderingCollection.Caret.CaretRect.Left, lineRenderingCollection.Caret.CaretRect.Top);
                        // If the blink timer is stopped, it starts only when the control has
                        // keyboard focus; otherwise the caret stays hidden.
                        if (!_CaretTimer.IsEnabled)
                        {
                            if (IsKeyboardFocused)
                                _CaretTimer.Start();
                            else
                                DisplayCaret = false;
                        }
                    }
                    else if (_Caret != null)
                    {
                        // Also clears the line highlight, which exists only alongside a visible
                        // caret.
                        Children.Remove(_Caret);
                        _Caret = null;
                        _TextArea.HighlightedLineRect = new Rect();
                    }
                    UpdateSplitLines(lineRenderingCollection.SplitLines, textAreaRect);
                    // Page up and page down move by the number of lines just rendered.
                    if (_CommandTarget != null)
                        _CommandTarget.PageUpDownAmount = lineRenderingCollection.LinesRendered;

                    IRenderedDocument renderedDocument = null;
                    // The wrapper is built lazily, only when some bar listens for completed
                    // passes, and is shared by all of them.
                    foreach (ILayoutPassListener customLayoutAwareEditorBar in _Bars.OfType<ILayoutPassListener>())
                    {
                        renderedDocument = renderedDocument ?? new LayoutSummaryWrapper(lineRenderingCollection, _Document);
                        customLayoutAwareEditorBar.OnLayoutPassCompleted(renderedDocument);
                    }

                    _LineLinkedOverlay?.OnLayoutPassCompleted(lineRenderingCollection, textAreaRect);
                    // Reports the presented lines, how many were rendered, and whether the pass
                    // reached the end.
                    _Document.ApplyViewUpdate(new EditorLayoutPassSummary(lineRenderingCollection.PresentedLines?.ArraySelect(lp => lp?.Line), lineRenderingCollection.LinesRendered, !lineRenderingCollection.HasMoreLinesToRender));
                    if (_HorizontalScrollbarTray != null && _HorizontalScrollbarTray.ScrollBar.ViewportSize != textAreaRect.Width)
                        _HorizontalScrollbarTray.ScrollBar.ViewportSize = textAreaRect.Width;
                    // The limit is raised to the current offset, so the horizontal bar never
                    // clamps a position that is already scrolled to.
                    if (lineRenderingCollection.MaxScrollLimit < (int)_ScrollX)
                        lineRenderingCollection.MaxScrollLimit = (int)_ScrollX;

                    if (_HorizontalScrollbarTray != null && _HorizontalScrollbarTray.ScrollBar.MaxValue != lineRenderingCollection.MaxScrollLimit)
                        _HorizontalScrollbarTray.ScrollBar.MaxValue = lineRenderingCollection.MaxScrollLimit;
                }
                else
                    _LayoutGeneration++;

                // Pending requests are consumed whether or not a document exists. Without one, the
                // generation still advances, so PostArrange removes every line presenter.
                _PendingScrollIntoViewAction = ScrollIntoViewAction.None;
                _ScrollToEndPending = false;

                // Removes presenters not stamped with the final generation, so only lines from the
                // last pass of this arrange survive, and re-sorts the rest by Y.
                _TextArea.PostArrange(_LayoutGeneration);
                _OverlayLayer.SetWrapIndex(_LayoutGeneration);
                foreach (var kv in _BarDestinations)
                    kv.Key.SetWrapIndex(_LayoutGeneration);
                _VerticalScrollBar?.InvalidateIfOverlaysChanged();
                // Synthetic scrolling: the offset follows 20 + 20·sin(phase), swinging between 0
                // and 40, and a posted scroll keeps arranges coming. The rate is layout
                // generations per elapsed second.
                if (_MeasureFPS)
                {
                    double min = 20, width = 20;
                    double phase;
                    _FPSPhase = phase = _FPSPhase + 0.01;
                    var arg = min + width * Math.Sin(phase);
                    ScrollOffset = new Vector(0, arg);
                    this.Dispatcher.BeginInvoke((Action)(() => { DoScrollAndUpdateBars(new Vector(0, arg)); }));
                    FPSText = string.Format("{0:f0} fps ({1} per render)", _LayoutGeneration / (DateTime.Now - _MeasurementStart).TotalSeconds, _ArrangeTimeAnalyzer);
                }

                // With an auto-hidden vertical bar, the overlay's right margin grows by the bar's
                // width, so the overlay stays clear of the bar when it appears.
                if (_TopRightOverlay != null)
                {
                    var overlayMargins = margins;
                    if (AutoHideVScrollBar && _VerticalScrollBar != null)
                        overlayMargins.X += _VerticalScrollBar.DesiredSize.Width;
                    _TopRightOverlay.Rearrange(finalSize, overlayMargins);
                }
                return finalSize;
            }
        }
        catch (Exception ex) when (CatchExceptions)
        {
            // The arrange still returns the full size after reporting, so the control keeps its
            // slot.
            if (_Document != null)
                EditorServices.ReportPluginException(_Document, ex, "failed to update the text editor");
            return finalSize;
        }
        finally
        {
            _LayoutInProgress--;
        }
    }

    /// <summary>
    /// Scrolls to the caret, then renders lines enumerated in direction -1 from the caret line into
    /// the top half of the area. A full pass then starts from the last line that pass reached.
    /// </summary>
    private DocumentLayoutPass.PassSummary DoLayoutPassCenteredAroundCaret(TextPosition caret, LayoutPassClip fullClip)
    {
        _View.Position.ScrollTo(caret.Line, -Math.Max(0, _LastKnownRelativeCaretLine));

        DocumentLayoutPass.PassSummary lineRenderingCollection;
        var textArea = fullClip.TextAreaBounds;
        // Uses the same bounds with the bottom halved, so the first pass fills at most about half
        // the area.
        var clip = new LayoutPassClip(new Rect(textArea.Left, textArea.Top, textArea.Right, textArea.Bottom / 2), fullClip.XScrollOffset);
        using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
            lineRenderingCollection = pass.Run(clip, caret, _View.EnumerateRange(caret.Line, 0, -1, true));

        // If that pass rendered nothing, its empty summary is returned and the caller falls back
        // to a normal pass.
        if (lineRenderingCollection.LastLine != null)
        {
            _View.Position.ScrollTo(lineRenderingCollection.LastLine.Line, 0);
            using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
                lineRenderingCollection = pass.Run(fullClip, caret);
        }

        return lineRenderingCollection;
    }

    /// <summary>
    /// Sends a prepared keyboard event through the same path as real keys, minus the preview event,
    /// and returns whether it was handled.
    /// </summary>
    public bool ProcessSynthesizedEvent(KeyboardEventArgs e)
    {
        return _TextArea.ProcessSynthesizedEvent(e);
    }

    /// <summary>
    /// Renders lines from startLine, with enumeration direction -1, into ScrollToEndProportion of the area
    /// height. It then scrolls so the last line reached is first in view, offset by one line when
    /// lines remained, and runs a full pass. With skipScrollDown set, the scroll is skipped when the distance
    /// from that line to the current first line in view is positive.
    /// </summary>
    private DocumentLayoutPass.PassSummary DoScrollToEndAndRender(TextPosition caret, LayoutPassClip clip, IEditorLine startLine, bool skipScrollDown = false)
    {
        DocumentLayoutPass.PassSummary summary;
        using (var pass = new DocumentLayoutPass(this, ++_LayoutGeneration))
            summary = pass.Run(clip, caret, _View.EnumerateRange(startLine, 0, -1, true), ScrollToEndProportion);
        // If nothing was rendered, that summary is returned without a full pass.
        if (summary.LastLine == null)
            return summary;
        bool skipScroll = false;
        if (skipScrollDown)
        {
            var distance = _View.DistanceBetween(summary.LastLine.Line, _View.Position.Anchor);
            if (distance is int lineDistance && lineDistance > 0)
                skipScroll = true;
        }
        if (!skipScroll)
        {
            var lastLine = summary.LastLine.Line;
            _View.Position.ScrollTo(lastLine, summary.HasMoreLinesToRender ? 1 : 0);
        }
        // The caller uses this full pass; the first pass only chose where to start.
        using (var aDocumentLayoutPass = new DocumentLayoutPass(this, ++_LayoutGeneration))
            summary = aDocumentLayoutPass.Run(clip, caret);
        return summary;
    }

    /// <summary>
    /// An identical layout keeps the current visual; a different one replaces it, and null removes
    /// it.
    /// </summary>
    internal void UpdateSplitLines(SplitLineSummary splitLines, Rect textArea)
    {
        if (splitLines != null && (_SplitLines?.Lines.IsMatch(splitLines) ?? false))
            return;
        if (_SplitLines != null)
        {
            Children.Remove(_SplitLines);
            _SplitLines = null;
        }
        if (splitLines != null)
        {
            // Offset by the text-area left, since split positions are relative to the text area.
            _SplitLines = new SplitLinePresenter(_Theme, splitLines) { Offset = new Vector(textArea.Left, 0) };
            Children.Add(_SplitLines);
        }
    }

    public bool HideHorizontalScrollBar
    {
        get { return _HideHorizontalScrollBar; }
        set
        {
            _HideHorizontalScrollBar = value;
            UpdateAutoHiddenScrollBars(_LastKnownPointerPositionForScrollBars);
        }
    }

    FrameworkElement IPopupHost.HostElement => this;

    /// <summary>
    /// The text area paints its own background, so the editor fills only when right or bottom
    /// padding leaves an uncovered area.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        //Make sure editor displays native background outside the render regions

        if (_Padding.Bottom > 0 || _Padding.Right > 0)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));
        }
    }

    /// <summary>
    /// Places bars in OrderedBars order, each taking the space left inside the margins so far, and
    /// sets the auto-hide triggers 20 px inside the right and bottom edges. Example: an 800 px wide
    /// editor shows a hidden vertical bar from x 780.
    /// </summary>
    private BoxBounds ArrangeBars(System.Windows.Size size)
    {
        BoxBounds margins = _Padding;
        _BottomAutoHideBarTrigger = (int)(size.Height - 20);
        _RightAutoHideBarTrigger = (int)(size.Width - 20);
        foreach (IEdgeDockedControl bar in OrderedBars)
        {
            if (bar.Edge == PortableDirection.Left)
            {
                // Left bars stack inward from the left padding, with heights fitted between the
                // top and bottom bars.
                int width = (int)Math.Round(bar.Control.DesiredSize.Width);
                int height = (int)Math.Max(0, size.Height - margins.Height - margins.Y);
                bar.Control.Arrange(new Rect(margins.Width, margins.Height, width, height));
                margins.Width += width;
            }
            else if (bar.Edge == PortableDirection.Right)
            {
                int width = (int)Math.Round(bar.Control.DesiredSize.Width);
                int height = (int)Math.Max(0, size.Height - margins.Height - margins.Y);
                bar.Control.Arrange(new Rect(size.Width - margins.X - width, margins.Height, width, height));
                // An auto-hidden vertical bar is arranged but consumes no margin, so it lies over
                // the text.
                if (bar != _VerticalScrollBar || !AutoHideVScrollBar)
                    margins.X += width;
            }
            else if (bar.Edge == PortableDirection.Top)
            {
                int height = (int)Math.Round(bar.Control.DesiredSize.Height);
                int width = (int)Math.Max(0, size.Width - margins.Width - margins.X);
                bar.Control.Arrange(new Rect(margins.Width, margins.Height, width, height));
                margins.Height += height;
            }
            else if (bar.Edge == PortableDirection.Bottom)
            {
                int height = (int)Math.Round(bar.Control.DesiredSize.Height);
                int width = (int)Math.Max(0, size.Width - margins.Width - margins.X);
                bar.Control.Arrange(new Rect(margins.Width, size.Height - margins.Y - height, width, height));
                // The same rule applies to an auto-hidden horizontal tray.
                if (bar != _HorizontalScrollbarTray || !AutoHideHScrollBar)
                    margins.Y += height;
            }
        }
        return margins;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A resize keeps the caret in view unless a stronger action is already pending.
        if (_PendingScrollIntoViewAction == ScrollIntoViewAction.None)
            _PendingScrollIntoViewAction = ScrollIntoViewAction.OffsetPreserving;
        InvalidateLayout();
    }

    /// <summary>
    /// Points outside the text area give an invalid position; others are converted by the text
    /// area's line lookup.
    /// </summary>
    public TextPosition PixelCoordinatesToVisualPosition(Point point)
    {
        if (!_LastKnownTextAreaClip.Contains(point))
            return default;
        DisplayKind md;
        return _TextArea.TranslatePixelCoordinatesToPosition(this.TranslatePointNullable(point, _TextArea).GetValueOrDefault(), out md);
    }

    /// <summary>
    /// Null when the coordinates' line is not among the laid-out lines.
    /// </summary>
    public Point? TranslateCoordinatesToPosition(SourceCoordinates coordinates)
    {
        return _TextArea.TranslateCoordinatesToPosition(coordinates);
    }

    public void AttachPopup(Popup popup)
    {

    }

    InteractivePopup _GenericInteractivePopup;
    CompletionPopup _ActiveCompletionPopup;
    private ArgumentHintPopup _ActiveHintPopup;

    /// <summary>
    /// Only one generic popup is open at a time, so an open one is asked to close first.
    /// </summary>
    public void ShowContentAsPopup(PopupContent content, SourceCoordinates? coordinates = null)
    {
        if (_GenericInteractivePopup != null)
        {
            _GenericInteractivePopup.RequestClose();
            _GenericInteractivePopup = null;
        }
        _GenericInteractivePopup = new InteractivePopup(this, content, coordinates);
        // The content learns that it is displayed before the popup opens.
        if (content != null)
            ((IPresentableItem)content).OnIsDisplayedChanged(true);
        _GenericInteractivePopup.IsOpen = true;
    }

    public void ShowCompletionPopup(AnchorSource anchor)
    {
        // Opening completion closes any generic popup. Completion is shown only for ISession4
        // documents.
        if (_GenericInteractivePopup != null)
        {
            _GenericInteractivePopup.RequestClose();
            _GenericInteractivePopup = null;
        }

        if (Document is ISession4 session)
        {
            // A new completion popup replaces any earlier one.
            if (_ActiveCompletionPopup != null)
            {
                _ActiveCompletionPopup.RequestClose();
                _ActiveCompletionPopup = null;
            }
            _ActiveCompletionPopup = new CompletionPopup(this, anchor.Source, anchor.Anchor, session)
            {
                IsOpen = true
            };
        }
    }

    /// <summary>
    /// Copies family and style from the nearest Control ancestor; size and weight are not copied.
    /// Nothing happens without such an ancestor.
    /// </summary>
    public void CopyParentFontTo(FrameworkElement element)
    {
        if (element == null)
            return;
        var parent = WpfTreeHelper.GetVisualAncestors(this).OfType<Control>().FirstOrDefault();
        if (parent != null)
        {
            if (element is Control ctl)
            {
                ctl.FontFamily = parent.FontFamily;
                ctl.FontStyle = parent.FontStyle;
            }
            else if (element is PortableSimpleControl sctl)
            {
                sctl.FontFamily = parent.FontFamily;
                sctl.FontStyle = parent.FontStyle;
            }
        }
    }

    /// <summary>
    /// Only one hint popup is open at a time, so the previous one is closed first.
    /// </summary>
    public void ShowArgumentHint(IEditorHintState hintState)
    {
        if (_ActiveHintPopup != null)
        {
            _ActiveHintPopup.RequestClose();
            _ActiveHintPopup = null;
        }
        _ActiveHintPopup = new ArgumentHintPopup(this, hintState)
        {
            IsOpen = true
        };
    }

    /// <summary>
    /// Replaces the top-right overlay unless the same item is already shown, then moves focus: back
    /// to the text for null, or into a resizable overlay.
    /// </summary>
    public void ShowContentAsOverlay(DefaultKind slot, IPresentableItem item)
    {
        if (_TopRightOverlay?.Controller != item)
        {
            if (_TopRightOverlay != null)
            {
                // The old item is told it is hidden, and its handlers are released.
                Children.Remove(_TopRightOverlay.Control);
                _TopRightOverlay.Controller.OnIsDisplayedChanged(false);
                DisposeHelper.Dispose(ref _TopRightOverlay);
            }

            // Items without a FrameworkElement control are not shown, but the old overlay is still
            // removed.
            var control = (item?.PresentableControl) as FrameworkElement;
            if (control != null)
            {
                _TopRightOverlay = new PresentableOverlay(this, item, control, slot);
                Children.Add(control);
                item.OnIsDisplayedChanged(true);
                // Visibility is recomputed, because a shown overlay keeps an auto-hidden vertical
                // bar visible.
                UpdateAutoHiddenScrollBars(_LastKnownPointerPositionForScrollBars);

            }
            InvalidateArrange();
        }

        if (item == null)
            _TextArea.FocusProgrammatically();
        else if (item is IResizableOverlay resizable)
            resizable.RequestFocus(FocusRequestOptions.Initial);
    }

    void IElementWithFocusHook.FocusProgrammatically()
    {
        FocusOnTextArea();
    }
    LineLinkedOverlay _LineLinkedOverlay;
    private PresentableOverlay _TopRightOverlay;

    /// <summary>
    /// Replaces any previous overlay. lineNumber is a line number, looked up at column 0; when no line is
    /// found, no overlay is shown.
    /// </summary>
    public void SetLineAttachedOverlay(IPresentableItem item, int lineNumber)
    {
        DisposeHelper.Dispose(ref _LineLinkedOverlay);
        var element = (item?.PresentableControl) as FrameworkElement;
        if (element != null)
        {
            // Looks up the line at column 0 of lineNumber through the document's presenter.
            var line = _Document?.Presenter?.ToPosition(new SourceCoordinates(lineNumber, 0)).Line;
            if (line != null)
                _LineLinkedOverlay = new LineLinkedOverlay(this, item, element, line);
        }
        // Full invalidation lets the next pass place or hide the overlay.
        InvalidateEverything();
    }

    /// <summary>
    /// Casts the kind to Severity, hands it to the document's layout change, and returns focus to
    /// the text.
    /// </summary>
    internal void RequestLineClassChange(LineClassKind kind)
    {
        _Document.OnLayoutChanged((Severity)kind, 0);
        _TextArea.FocusProgrammatically();
    }

    public void FocusOnTextArea()
    {
        _TextArea.FocusProgrammatically();
    }

    public void SynthesizeCharEvent(char ch)
    {
        _TextArea.SynthesizeCharEvent(ch);
    }

    /// <summary>
    /// Null when the line was not laid out in the last pass.
    /// </summary>
    public double? GetLineBottom(IEditorLine line)
    {
        return _TextArea.GetLineBottom(line);
    }

    public PortableKeyModifiers GetPortableKeyModifiers()
    {
        return KeyboardInputMapper.GetCurrentModifiers();
    }

    /// <summary>
    /// Invalidates arrange and the visuals of the text area, every bar and all children, so cached
    /// drawings are redrawn.
    /// </summary>
    public void InvalidateEverything()
    {
        InvalidateArrange();
        _TextArea?.InvalidateVisual();
        foreach (var childHeader in _Bars)
        {
            childHeader.Control?.InvalidateVisual();
        }
        foreach (Visual ch in Children)
        {
            if (ch != null)
                ch.InvalidateDeep();
        }
    }

    /// <summary>
    /// Text surface that owns the line presenters, four highlight hosts and an overlay host, and
    /// handles the editor's mouse and keyboard input.
    /// </summary>
    private class TextArea : PortableSimpleControlWithChildren, IElementWithFocusHook
    {
        private AdvancedEditorPresenter _Editor;
        /// <summary>
        /// Child order sets the stacking: highlight hosts come first, and line content is inserted
        /// before OverlayLayer, which stays last. U1 receives the edited-line fill and OverlayLayer
        /// its border; U2, U3 and U4 are exposed to line passes as highlight layers.
        /// </summary>
        public readonly AttachedVisualHost U1_SelectedLineHighlight;
        public readonly AttachedVisualHost U2_CustomTextHighlights;
        public readonly AttachedVisualHost U3_DebuggerHighlights;
        public readonly AttachedVisualHost U4_SelectionHighlights;
        public readonly AttachedVisualHost OverlayLayer;
        /// <summary>
        /// True from a left press until the release, or until a move finds the button up. While it
        /// is true, moves extend the selection.
        /// </summary>
        private bool _IsMouseDown;
        /// <summary>
        /// Fires at the theme's auto-scroll interval while a drag leaves the text vertically.
        /// </summary>
        private DispatcherTimer _ScrollTimer;
        private SelectedLineHighlightPresenter _SelectedLineFill;
        private SelectedLineHighlightPresenter _SelectedLineBorder;
        private Rect _HighlightedLineRect;
        /// <summary>
        /// Main presenters, sorted by Y after each arrange; hit testing walks them in order.
        /// </summary>
        private readonly List<LinePresenter> _OrderedLines = new List<LinePresenter>();
        /// <summary>
        /// Presenters for the secondary pane of split lines. They are reached through
        /// LinkedPresenter and share cleanup with the main list.
        /// </summary>
        private readonly List<LinePresenter> _AuxiliaryLines = new List<LinePresenter>();

        public TextArea(AdvancedEditorPresenter editor)
        {
            _Editor = editor;
            _ScrollTimer = CreateDisabledTimer(_Editor._Theme.AutoScrollInterval, AutoScrollTimer_Tick);
            Children.Add(U1_SelectedLineHighlight = new AttachedVisualHost());
            Children.Add(U2_CustomTextHighlights = new AttachedVisualHost());
            Children.Add(U3_DebuggerHighlights = new AttachedVisualHost());
            Children.Add(U4_SelectionHighlights = new AttachedVisualHost());
            Children.Add(OverlayLayer = new AttachedVisualHost());
            Focusable = true;
        }

        /// <summary>
        /// Detaching clears each line's attachment, so a later pass cannot reuse a presenter whose
        /// visual was removed.
        /// </summary>
        public void ResetLines()
        {
            Children.RemoveAll(DataExtensions.ToHashSet2(_OrderedLines.Concat(_AuxiliaryLines).Select(l => l.InlinePresenter), null));
            foreach (var line in _OrderedLines.Concat(_AuxiliaryLines))
                line.DetachFromLine();
            _OrderedLines.Clear();
            _AuxiliaryLines.Clear();
        }

        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            // Scrolls one line per tick in the drag direction.
            _Editor.DoScrollAndUpdateBars(new Vector(0, AutoScrollDelta));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            drawingContext.DrawRectangle(_Editor.Background, null, Bounds);
        }

        /// <summary>
        /// Inserting before the last child keeps the overlay host above all line content.
        /// </summary>
        public void AddLinePresenter(LinePresenter presenter, bool isAuxiliary = false)
        {
            Children.Insert(Children.Count - 1, presenter.InlinePresenter);
            if (isAuxiliary)
                _AuxiliaryLines.Add(presenter);
            else
                _OrderedLines.Add(presenter);
        }

        public TextPosition TranslatePixelCoordinatesToPosition(Point point, out DisplayKind kind)
        {
            return TranslatePixelCoordinatesToPosition(new Vector(point.X, point.Y), out kind);
        }

        /// <summary>
        /// Picks the first line whose bottom is at or below point.Y, or the last line for points
        /// below every line. Example: for lines at 0 and 16, each 16 high, Y 20 skips the first
        /// (bottom 16) and takes the second. Returns default when there are no lines.
        /// </summary>
        public TextPosition TranslatePixelCoordinatesToPosition(Vector point, out DisplayKind kind)
        {
            foreach (var line in _OrderedLines)
            {
                if (!(line.InlinePresenter.RelativeY + line.Height < point.Y) || line == _OrderedLines.LastOrDefault())
                {
                    double x = point.X - line.InlinePresenter.RelativeX;
                    // An X outside this line's active area switches to the linked pane's
                    // presenter.
                    LinePresenter target = line.SubstituteAuxiliaryLine(x);
                    kind = target.LastViewMode;
                    IIndexedNode element = target.LocatePrecedingTextElement(x, point.Y - line.InlinePresenter.RelativeY, out int offset);
                    return new TextPosition(target.Line, element, offset);
                }
            }
            kind = DisplayKind.Default;
            return default;
        }

        /// <summary>
        /// Maps coordinates to a pixel only for lines in the current layout. The line's top margin
        /// is added so the point lands on the text row.
        /// </summary>
        public Point? TranslateCoordinatesToPosition(SourceCoordinates coordinates)
        {
            TextPosition position = _Editor.Document.Presenter.ToPosition(coordinates);
            if (position.Line == null)
                return null;
            foreach (var line in _OrderedLines)
            {
                if (line.Line == position.Line)
                {
                    LinePosition pixels = line.StructuredPositionToPixels(position.Anchor, position.Offset);
                    return new Point(line.InlinePresenter.RelativeX + pixels.X, line.InlinePresenter.RelativeY + line.TopMargin + pixels.Top);
                }
            }
            return null;
        }

        public double? GetLineBottom(IEditorLine editorLine)
        {
            foreach (var line in _OrderedLines)
            {
                if (line.Line == editorLine)
                    return line.InlinePresenter.RelativeY + line.Height;
            }
            return null;
        }

        /// <summary>
        /// Uses the same line rule as pixel conversion but returns only the line.
        /// </summary>
        public IEditorLine LocateLineForPosition(int y)
        {
            foreach (var line in _OrderedLines)
            {
                if (!(line.InlinePresenter.RelativeY + line.Height < y) || line == _OrderedLines.LastOrDefault())
                    return line.Line;
            }
            return null;
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Called after every arrange with the final generation, so only presenters stamped by the
        /// last pass survive.
        /// </summary>
        internal void PostArrange(int generation)
        {
            CleanupPresenters(_OrderedLines, generation);
            if (_AuxiliaryLines.Count > 0)
                CleanupPresenters(_AuxiliaryLines, generation);
            _OrderedLines.Sort((x, y) => x.InlinePresenter.RelativeY.CompareTo(y.InlinePresenter.RelativeY));
            U1_SelectedLineHighlight.SetWrapIndex(generation);
            U2_CustomTextHighlights.SetWrapIndex(generation);
            U3_DebuggerHighlights.SetWrapIndex(generation);
            U4_SelectionHighlights.SetWrapIndex(generation);
            OverlayLayer.SetWrapIndex(generation);
        }

        /// <summary>
        /// Removed presenters lose their line attachment and their visual.
        /// </summary>
        private void CleanupPresenters(List<LinePresenter> lines, int generation)
        {
            var removedPresenters = new HashSet<Visual>();
            foreach (var line in lines)
            {
                if (line.Generation != generation)
                {
                    line.DetachFromLine();
                    removedPresenters.Add(line.InlinePresenter);
                }
            }
            lines.RemoveAll(l => removedPresenters.Contains(l.InlinePresenter));
            Children.RemoveAll(removedPresenters);
        }

        /// <summary>
        /// Each presenter drops the slot of the removed source.
        /// </summary>
        public void OnCustomElementSourceDeleted(int index)
        {
            foreach (var line in _OrderedLines)
                line.OnCustomElementSourceDeleted(index);
            foreach (var line in _AuxiliaryLines)
                line.OnCustomElementSourceDeleted(index);
        }

        private ISessionBase Document => _Editor._Document;

        private ICommandExecutor CurrentSelectionContext => _Editor._Document == null ? null : EditorServices.GetSelectionContext(_Editor._Document);

        /// <summary>
        /// Order of handling: focus on a left press, terminal preview, modifier clicks, then
        /// selection. A double-click selects a word, other presses move the caret, and a left press
        /// starts a drag with mouse capture.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            try
            {
                bool isLeftPress = e.GetClickedButtonAction() == ClickedButtonAction.LeftPressed;
                if (isLeftPress)
                    Focus();
                if (_Editor.RaisePreviewTerminalMouseEvent(e))
                    return;
                if (Document == null)
                    return;
                if (isLeftPress && LastKnownKeyModifiers != PortableKeyModifiers.None && _Editor.RaiseClickedWithModifiers(LastKnownKeyModifiers, e, false))
                    return;
                // Other buttons leave a non-empty selection untouched, so a right press over it
                // does not collapse it.
                if (!isLeftPress)
                {
                    TextRange selection = _Editor.Document.SelectionRange;
                    if (selection.IsValid && !selection.Start.SameAs(selection.End))
                        return;
                }

                // The single & evaluates both sides. A double left press selects the word under
                // the pointer.
                if (e.ClickCount == 2 & isLeftPress)
                {
                    TextPosition position = TranslatePixelCoordinatesToPosition(e.GetPosition(this), out DisplayKind mode);
                    _Editor._CommandTarget?.Selection.SelectCurrentWordEx(CurrentSelectionContext, position, _Editor._EnableTerminalCaretSemantics);
                    _Editor.AutoCopySelectionIfEnabled();
                }
                else
                {
                    TextPosition position = TranslatePixelCoordinatesToPosition(e.GetPosition(this), out DisplayKind mode);
                    // Shift extends the selection from the caret.
                    _Editor.GoToVisualPosition(CurrentSelectionContext, position, mode, IsSelectionModifierActive, _Editor._EnableTerminalCaretSemantics);
                }

                if (isLeftPress)
                {
                    _IsMouseDown = true;
                    // Capture keeps moves and the release coming here, even outside the text area.
                    e.SetMouseCapture(this, true);
                }
            }
            catch (Exception ex) when (_Editor.CatchExceptions)
            {
                if (_Editor._Document != null)
                    EditorServices.ReportPluginException(_Editor._Document, ex, "failed to process mouse down");
            }
        }

        protected override void OnPortableKeyboardEvent(KeyboardEventArgs e)
        {
            // A preview subscriber, such as an open completion list, can take the key first.
            if (_Editor.RaisePreviewPortableKeyboardEvent(e))
                return;
            DoHandlePortableKeyboardEvent(e);
        }

        private void DoHandlePortableKeyboardEvent(KeyboardEventArgs e)
        {
            try
            {
                // Watches overwrite mode across the handling, since that mode changes the caret
                // width.
                using (new SelectionUpdater(this))
                {
                    var chord = e as KeyboardEventArgs.KeyChord;
                    // A plain Enter becomes the text input "\n". When a shortcut map exists, every
                    // other chord goes only to that map and never reaches KeyboardHandler.
                    if (chord != null && chord.Key == PortableKeyCode.Enter && chord.Modifiers == PortableKeyModifiers.None)
                    {
                        HandleKeyEvent(new KeyboardEventArgs.TextInputEvent("\n"));
                        chord.SetHandled(true);
                    }
                    else if (_Editor._KeyboardShortcutSink != null && chord != null)
                    {
                        if (_Editor._KeyboardShortcutSink?.ProcessShortcut(chord.WithoutLeftRight()) ?? false)
                            e.SetHandled(true);
                    }
                    else
                        HandleKeyEvent(e);
                }
            }
            catch (Exception ex) when (_Editor.CatchExceptions)
            {
                if (_Editor._Document != null)
                    EditorServices.ReportPluginException(_Editor._Document, ex, "failed to process keydown");
            }
        }

        /// <summary>
        /// Either -1, 0 or 1 lines per timer tick. Caret summaries are skipped while it is
        /// non-zero.
        /// </summary>
        public int AutoScrollDelta { get; private set; }

        private bool IsSelectionModifierActive => (LastKnownKeyModifiers & PortableKeyModifiers.Shift) != 0;

        private void HandleKeyEvent(KeyboardEventArgs e)
        {
            IEditableDocument target = _Editor._CommandTarget;
            if (target == null)
                return;
            if (e is KeyboardEventArgs.KeyChord chord)
            {
                if (KeyboardHandler.TryHandleKey(chord.WithoutLeftRight(), target))
                    chord.SetHandled(true);
            }
            else if (e is KeyboardEventArgs.TextInputEvent input)
            {
                // Carriage return and line feed both insert "\n". Text starting with a control
                // character is dropped but still marked handled.
                if (input.Text == "\r" || input.Text == "\n")
                    target.Editing.ProcessTypedText(null, "\n");
                else if (input.Text.Length > 0 && input.Text[0] >= ' ')
                    target.Editing.ProcessTypedText(null, input.Text);
                input.SetHandled(true);
            }
        }

        /// <summary>
        /// An empty rectangle removes the highlight. A rectangle of the same size moves the
        /// existing visuals, and a new size recreates them.
        /// </summary>
        internal Rect HighlightedLineRect
        {
            get => _HighlightedLineRect;
            set
            {
                if (_HighlightedLineRect == value)
                    return;
                _HighlightedLineRect = value;
                if (value.Width == 0 && value.Height == 0)
                {
                    DisposeHelper.Dispose(ref _SelectedLineFill);
                    DisposeHelper.Dispose(ref _SelectedLineBorder);
                    return;
                }

                // When border and fill share one solid colour, the fill is drawn 1 px larger on
                // each side and no separate border is made.
                bool sameColor = _Editor._Theme.EditedLineBorder is SolidColorBrush border && _Editor._Theme.EditedLineFill is SolidColorBrush fill && border.Color == fill.Color;

                if (_SelectedLineFill?.TryMove(value) != true)
                {
                    DisposeHelper.Dispose(ref _SelectedLineFill);
                    if (_Editor._Theme.EditedLineFill != null)
                        _SelectedLineFill = new SelectedLineHighlightPresenter(U1_SelectedLineHighlight, _Editor, value, false, sameColor);
                }
                if (_SelectedLineBorder?.TryMove(value) != true)
                {
                    DisposeHelper.Dispose(ref _SelectedLineBorder);
                    if (_Editor._Theme.EditedLineBorder != null && !sameColor)
                        _SelectedLineBorder = new SelectedLineHighlightPresenter(OverlayLayer, _Editor, value, true, false);
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_Editor.RaisePreviewTerminalMouseEvent(e))
                return;
            // Only the LeftReleased action ends a drag here.
            if (Document == null || e.GetClickedButtonAction() != ClickedButtonAction.LeftReleased)
                return;
            ProcessMouseUp(e);
        }

        /// <summary>
        /// Ends a drag. If auto-scroll was running, the caret goes to the top-left corner when
        /// scrolling up and to the bottom-right corner when scrolling down, extending the selection
        /// there.
        /// </summary>
        private void ProcessMouseUp(MouseEventArgs e)
        {
            try
            {
                _IsMouseDown = false;
                _ScrollTimer.IsEnabled = false;
                e.SetMouseCapture(this, false);
                if (AutoScrollDelta != 0)
                {
                    Vector corner = AutoScrollDelta <= 0 ? new Vector(0, 0) : new Vector(Bounds.Width, Bounds.Height);
                    TextPosition position = TranslatePixelCoordinatesToPosition(corner, out DisplayKind mode);
                    _Editor.GoToVisualPosition(CurrentSelectionContext, position, mode, IsSelectionModifierActive, _Editor._EnableTerminalCaretSemantics);
                }
                AutoScrollDelta = 0;
                // The modifier-release notice goes out only for a real button event, not when a
                // move found the button already up.
                bool isLeftRelease = e is MouseButtonEventArgs buttonArgs && buttonArgs.GetClickedButtonAction() == ClickedButtonAction.LeftReleased;
                if (isLeftRelease && LastKnownKeyModifiers != PortableKeyModifiers.None)
                    _Editor.RaiseClickedWithModifiers(LastKnownKeyModifiers, e, true);
            }
            catch (Exception ex) when (_Editor.CatchExceptions)
            {
                if (_Editor._Document != null)
                    EditorServices.ReportPluginException(_Editor._Document, ex, "failed to process mouse up");
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            try
            {
                // Every move updates the auto-hidden bars, even without a drag.
                _Editor.UpdateAutoHiddenScrollBars(e.GetPosition(_Editor));
                if (_Editor.RaisePreviewTerminalMouseEvent(e))
                    return;
                if (_IsMouseDown)
                {
                    // A release that never arrived is detected here and processed as one.
                    if (!e.IsLeftButtonDown(this))
                    {
                        ProcessMouseUp(e);
                        return;
                    }
                    Point point = e.GetPosition(this);
                    TextPosition position = TranslatePixelCoordinatesToPosition(point, out DisplayKind mode);
                    LinePresenter line = position.Line?.Attributes as LinePresenter;
                    // Auto-scroll goes up when the pointer is above the line found, and down when
                    // it is below that line and below the text area; otherwise it stops.
                    if (line != null && point.Y < line.InlinePresenter.RelativeY)
                        AutoScrollDelta = -1;
                    else if (line != null && point.Y > line.InlinePresenter.RelativeY + line.Height && point.Y > Bounds.Height)
                        AutoScrollDelta = 1;
                    else
                        AutoScrollDelta = 0;

                    _ScrollTimer.IsEnabled = AutoScrollDelta != 0;
                    // A drag always extends the selection.
                    _Editor.GoToVisualPosition(CurrentSelectionContext, position, mode, true, _Editor._EnableTerminalCaretSemantics);
                    _Editor.AutoCopySelectionIfEnabled();
                }
            }
            catch (Exception ex) when (_Editor.CatchExceptions)
            {
                if (_Editor._Document != null)
                    EditorServices.ReportPluginException(_Editor._Document, ex, "failed to process mouse move");
            }
        }

        protected override void OnIsKeyboardFocusedChanged(EventArgs e)
        {
            // Caret display and blinking follow keyboard focus.
            _Editor.DisplayCaret = _Editor._CaretTimer.IsEnabled = IsKeyboardFocused;
            base.OnIsKeyboardFocusedChanged(e);
        }

        internal void OnDocumentChanged(ISessionBase newDocument)
        {
            _IsMouseDown = false;
        }

        internal void OnThemeChanged()
        {
            DisposeHelper.Dispose(ref _SelectedLineFill);
            DisposeHelper.Dispose(ref _SelectedLineBorder);
        }

        /// <summary>
        /// A resizable overlay may take focus back; the text area takes it only when the overlay
        /// declines or none is shown.
        /// </summary>
        public void FocusProgrammatically()
        {
            if ((_Editor._TopRightOverlay?.Controller as IResizableOverlay)?.RequestFocus(FocusRequestOptions.Restore) ?? false)
                return;
            Focus();
        }

        /// <summary>
        /// Backspace and tab become key chords so they reach shortcuts and KeyboardHandler; every
        /// other character becomes text input.
        /// </summary>
        internal void SynthesizeCharEvent(char ch)
        {
            if (ch == '\b')
            {
                DoHandlePortableKeyboardEvent(new KeyboardEventArgs.KeyChord(PortableKeyCode.Backspace, PortableKeyModifiers.None));
                return;
            }
            if (ch == '\t')
            {
                DoHandlePortableKeyboardEvent(new KeyboardEventArgs.KeyChord(PortableKeyCode.Tab, PortableKeyModifiers.None));
                return;
            }
            DoHandlePortableKeyboardEvent(new KeyboardEventArgs.TextInputEvent(new string(ch, 1)));
        }

        public bool ProcessSynthesizedEvent(KeyboardEventArgs e)
        {
            DoHandlePortableKeyboardEvent(e);
            return e.IsHandled();
        }

        /// <summary>
        /// Created around each key handling. On dispose, a change in overwrite mode triggers a
        /// relayout, so the caret switches between 1 px and M width, and restarts the blink.
        /// </summary>
        private class SelectionUpdater : IDisposable
        {
            private TextArea _TextArea;
            private bool _WasOverwriteMode;

            public SelectionUpdater(TextArea textArea)
            {
                _TextArea = textArea;
                _WasOverwriteMode = textArea._Editor._CommandTarget?.Editing.IsOverwriteMode ?? false;
            }

            public void Dispose()
            {
                if (_TextArea._Editor._CommandTarget?.Editing.IsOverwriteMode != _WasOverwriteMode)
                {
                    _TextArea._Editor.InvalidateLayout();
                    if (_TextArea._Editor._CaretTimer.IsEnabled)
                    {
                        _TextArea._Editor._CaretTimer.Stop();
                        _TextArea._Editor._CaretTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Edited-line fill or frame visual whose size is fixed at creation. TryMove refuses a
        /// different size, so the owner recreates it.
        /// </summary>
        private class SelectedLineHighlightPresenter : RenderOnceVisual, IDisposable
        {
            private readonly ChildVisualContainer _Container;
            private AdvancedEditorPresenter _Editor;
            private readonly bool _IsFrame;
            private readonly bool _ExtendRect;
            private System.Windows.Size _Size;

            public SelectedLineHighlightPresenter(ChildVisualContainer container, AdvancedEditorPresenter editor, Rect rect, bool isFrame, bool extendRect = false)
            {
                _Container = container;
                _Editor = editor;
                _IsFrame = isFrame;
                _ExtendRect = extendRect;
                _Size = rect.Size;
                _Container.ChildVisuals.Add(this);
                TryMove(rect);
            }

            public override void Render(DrawingContext drawingContext)
            {
                Rect rect = new Rect(new Point(0, 0), _Size);
                // Extends 1 px on every side; used when the fill stands in for a matching border.
                if (_ExtendRect)
                    rect = new Rect(-1, -1, _Size.Width + 2, _Size.Height + 2);
                if (_IsFrame)
                {
                    drawingContext.DrawRectangle(null, new Pen(_Editor.PortableTheme.EditedLineBorder, 1), rect);
                    return;
                }
                drawingContext.DrawRectangle(_Editor._Theme.EditedLineFill, null, rect);
            }

            public bool TryMove(Rect rect)
            {
                if (rect.Size != _Size)
                    return false;
                Offset = new Vector(rect.Left, rect.Top);
                return true;
            }

            public void Dispose()
            {
                _Container.ChildVisuals.Remove(this);
            }
        }
    }

    private class ViewCommandsImpl : IDocumentViewCommands, ISystematicCommandTarget
    {
        private AdvancedEditorPresenter _Editor;

        public ViewCommandsImpl(AdvancedEditorPresenter editor)
        {
            _Editor = editor;
        }

        /// <summary>
        /// Bypasses the wheel speed multiplier and the bar filters, so lineCount goes straight into
        /// the vertical delta. It is still subject to the self-scrolling view check and to
        /// clamping.
        /// </summary>
        public void ScrollLines(ICommandExecutor executor, int lineCount)
        {
            // lineCount counts lines.
            _Editor.DoScrollAndUpdateBars(new Vector(0, lineCount));
        }
    }

    private class SystematicEditorObject : TextViewBase
    {
        public SystematicEditorObject(ICommandSource source)
            : base(source)
        {
        }
    }

    /// <summary>
    /// Raises a change on every set, even for an unchanged value, so bindings always refresh.
    /// </summary>
    public class ObservableThemeWrapper : NotifyPropertyChangedImpl
    {
        private Brush _Foreground;
        private Brush _Background;

        public Brush Foreground
        {
            get => _Foreground;
            set
            {
                _Foreground = value;
                OnPropertyChanged("Foreground");
            }
        }

        public Brush Background
        {
            get => _Background;
            set
            {
                _Background = value;
                OnPropertyChanged("Background");
            }
        }
    }

    /// <summary>
    /// Stored on a token's PresenterCache. Generation is the colour source's generation when the
    /// brush was made.
    /// </summary>
    private class BrushCache
    {
        public readonly Brush Brush;
        public readonly int Generation;

        public BrushCache(Brush brush, int generation)
        {
            Brush = brush;
            Generation = generation;
        }
    }

    /// <summary>
    /// Fixed-size caret rectangle painted with the editor foreground. LastUsedBrush lets arrange
    /// notice a foreground change.
    /// </summary>
    private class CaretPresenter : NonHitTestableVisual
    {
        private readonly AdvancedEditorPresenter _Editor;
        public readonly double Width;
        public readonly double Height;

        public CaretPresenter(AdvancedEditorPresenter editor, double width, double height)
        {
            _Editor = editor;
            Width = width;
            Height = height;
        }

        public Brush LastUsedBrush { get; private set; }

        public override void Render(DrawingContext drawingContext)
        {
            LastUsedBrush = _Editor.Foreground;
            drawingContext.DrawRectangle(LastUsedBrush, null, new Rect(0, 0, Width, Height));
        }
    }

    /// <summary>
    /// Built during a pass when lines are split into panes, and describes where the vertical
    /// splitter is drawn.
    /// </summary>
    public class SplitLineSummary
    {
        public int TotalWidth;
        public int VerticalSplitterPosition;
        public int VerticalSplitterThickness;
        public List<int> HorizontalSplitPositions = new List<int>();
        public List<Segment> VerticalSplitSegments = new List<Segment>();

        public struct Segment
        {
            public int Start;
            public int End;

            public Segment(int start, int end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Extends the last segment when the new one starts where it ended. Example: (0, 16)
        /// followed by (16, 32) becomes (0, 32); a later (40, 56) starts a new segment.
        /// </summary>
        public void AppendVerticalSegment(int start, int end)
        {
            if (VerticalSplitSegments.Count > 0 && VerticalSplitSegments.Last().End == start)
            {
                VerticalSplitSegments[VerticalSplitSegments.Count - 1] = new Segment(VerticalSplitSegments[VerticalSplitSegments.Count - 1].Start, end);
                return;
            }
            VerticalSplitSegments.Add(new Segment(start, end));
        }

        /// <summary>
        /// Compares every field, including both lists element by element; null never matches.
        /// </summary>
        public bool IsMatch(SplitLineSummary other)
        {
            return other != null
                && TotalWidth == other.TotalWidth
                && VerticalSplitterPosition == other.VerticalSplitterPosition
                && VerticalSplitterThickness == other.VerticalSplitterThickness
                && HorizontalSplitPositions.SequenceEqual(other.HorizontalSplitPositions)
                && VerticalSplitSegments.SequenceEqual(other.VerticalSplitSegments);
        }
    }

    private class SplitLinePresenter : NonHitTestableVisual
    {
        public readonly SplitLineSummary Lines;
        private AdvancedEditorTheme _Theme;

        public SplitLinePresenter(AdvancedEditorTheme theme, SplitLineSummary lines)
        {
            _Theme = theme;
            Lines = lines;
        }

        public override void Render(DrawingContext drawingContext)
        {
            Pen pen = new Pen(_Theme.VerticalSplitterColor, _Theme.VerticalSplitterThickness);
            // Each segment is drawn as a vertical line at the splitter position plus half a pixel.
            foreach (var segment in Lines.VerticalSplitSegments)
                drawingContext.DrawLine(pen, new Point(Lines.VerticalSplitterPosition + 0.5, segment.Start), new Point(Lines.VerticalSplitterPosition + 0.5, segment.End));
        }
    }

    /// <summary>
    /// Holds one line's inline content. Offset is hidden behind an error-level Obsolete so that
    /// placement goes through SetOffsetAndClip, which keeps offset and clip in step.
    /// </summary>
    private class LineContentPresenter : AttachedVisualHost
    {
        private bool _HasClip;

        [Obsolete("Use OffsetRelativeToEditor instead", true)]
        public new Vector Offset
        {
            get => base.Offset;
            set => base.Offset = value;
        }

        public Vector OffsetRelativeToEditor => base.Offset;

        /// <summary>
        /// The X offset is the text-area left minus the scroll, and the clip adds the scroll back.
        /// Example: left 40, scroll 100 and active area 0 to 300 give offset -60 and a clip
        /// starting at 100, 300 wide.
        /// </summary>
        public void SetOffsetAndClip(LayoutPassClip clip, double y)
        {
            base.Offset = new Vector(clip.TextAreaBounds.Left - clip.XScrollOffset, y);
            if (clip.HasClip)
            {
                Rect rect = new Rect(clip.ActiveAreaStart + clip.XScrollOffset, 0, clip.ActiveAreaEnd - clip.ActiveAreaStart, clip.TextAreaBounds.Height);
                // An existing clip geometry is updated in place rather than replaced.
                if (_HasClip && Clip is RectangleGeometry geometry)
                {
                    geometry.Rect = rect;
                    return;
                }
                _HasClip = true;
                Clip = new RectangleGeometry(rect);
                return;
            }
            // Without an active area, any earlier clip is removed.
            if (_HasClip)
            {
                _HasClip = false;
                Clip = null;
            }
        }

        public double RelativeX => base.Offset.X;
        public double RelativeY => base.Offset.Y;
    }

    private class MultiViewLineContext
    {
    }

    /// <summary>
    /// Handed to line elements, so their invalidation requests become a full editor invalidation.
    /// </summary>
    private class Rebuilder : IEditorLayoutInvalidator
    {
        private AdvancedEditorPresenter _AdvancedEditorPresenter;

        public Rebuilder(AdvancedEditorPresenter editor)
        {
            _AdvancedEditorPresenter = editor;
        }

        public void InvalidateEditorLayout()
        {
            _AdvancedEditorPresenter.InvalidateEverything();
        }
    }

    /// <summary>
    /// Lays out one IEditorLine in this order: blocks above the text, blocks below it, inline elements
    /// with optional wrapping, elements stretched over the line, then elements sent to bar
    /// destinations. It is held as the IEditorLine's attachment and reused across passes.
    /// </summary>
    private class LinePresenter : LineAttributes
    {
        /// <summary>
        /// Stamp of the last pass that laid out this line. PostArrange removes presenters with a
        /// stale stamp.
        /// </summary>
        internal int Generation;
        private readonly AdvancedEditorPresenter _Editor;
        public LineContentPresenter InlinePresenter;
        /// <summary>
        /// One slot per element source index. The array is grown to the pass's scope count and
        /// shifted when a source is removed.
        /// </summary>
        private ExternalElementPresenterHolder[] _ExternalElements;
        /// <summary>
        /// Layout from the most recent pass; hit testing and caret placement read positions from
        /// it.
        /// </summary>
        private LineLayoutPass _LastLayoutPass;

        public IEditorLine Line { get; }
        /// <summary>
        /// Sum of the blocks above, the inline rows and the blocks below, in pixels.
        /// </summary>
        public int Height { get; private set; }
        /// <summary>
        /// Height of the blocks above the text, which is where the first inline row starts.
        /// </summary>
        public int TopMargin { get; private set; }
        public int BaseHeight => _Editor.GlyphFactory.LineHeight;
        public IEditorLayoutInvalidator Rebuilder => _Editor._Rebuilder;

        public LinePresenter(AdvancedEditorPresenter editor, IEditorLine line)
        {
            InlinePresenter = new LineContentPresenter();
            _Editor = editor;
            Line = line;
        }

        public override string ToString()
        {
            return string.Format("{0} (y={1})", Line, InlinePresenter.RelativeY);
        }

        public IInlineTextLine LastLayoutSummary => _LastLayoutPass;

        public int DoLayout(DocumentLayoutPass documentPass, LayoutPassClip clip, int generation, MultiViewLineContext context, DisplayKind viewMode)
        {
            int effectiveWidth = clip.GetEffectiveWidth();
            int textAreaTop = (int)clip.TextAreaBounds.Top;
            LineLayoutPass pass = _LastLayoutPass = new LineLayoutPass(this, generation, textAreaTop, viewMode, clip.ActiveAreaStart, clip.ActiveAreaEnd);
            // Grows the slot array when sources were added; it is never shrunk here.
            if ((_ExternalElements?.Length ?? 0) < documentPass.Scopes.Length)
                Array.Resize(ref _ExternalElements, documentPass.Scopes.Length);

            // Elements come from the view for this line, and each gets a reused or new holder.
            foreach (IModelHolder element in _Editor._View.EnumerateNodes(Line, null, 0, 1))
                pass.AddPresenterFromElement(element);
            // Sources working in the collapsed phase add their elements before any measuring.
            pass.AddPresentersFromExternalSources(pass, documentPass.Scopes, ExpansionState.Collapsed);

            int topHeight = 0, bottomHeight = 0;
            int baseHeight = BaseHeight;
            // Auto elements stack top-down above the text, each measured at full width. Example:
            // two 20 px blocks put the text at 40 px.
            foreach (var holder in pass.AllHolders.Where(h => h.Presenter.LayoutKind == LayoutMode.Auto))
            {
                int height = (int)Math.Round(holder.Presenter.Measure(new System.Windows.Size(effectiveWidth, double.MaxValue)).Height);
                ArrangeElementOnLayer(holder, pass, TranslateRect(new Rect(0, topHeight, effectiveWidth, height), holder.Presenter.Destination, clip));
                topHeight += height;
            }

            // Fixed elements stack below one base line height of text, under the blocks above.
            foreach (var holder in pass.AllHolders.Where(h => h.Presenter.LayoutKind == LayoutMode.Fixed))
            {
                int height = (int)Math.Round(holder.Presenter.Measure(new System.Windows.Size(effectiveWidth, double.MaxValue)).Height);
                ArrangeElementOnLayer(holder, pass, TranslateRect(new Rect(0, topHeight + baseHeight + bottomHeight, effectiveWidth, height), holder.Presenter.Destination, clip));
                bottomHeight += height;
            }

            int x = (int)clip.ActiveAreaStart;
            int? firstTextX = null;
            int wrapOffset = 0;
            int subLine = 0;
            List<int> wrapPositions = null;
            bool wrap = documentPass.WrapLines;
            foreach (var holder in pass.AllHolders.Where(h => h.Presenter.LayoutKind == LayoutMode.Unset))
            {
                System.Windows.Size size = holder.Presenter.Measure(new System.Windows.Size(double.MaxValue, baseHeight));
                int width = (int)Math.Round(size.Width);
                int height = (int)Math.Round(size.Height);
                // Centres shorter elements in the line. Example: a 16 px line and a 12 px element
                // give a padding of 2.
                int verticalPadding = (baseHeight - height) / 2;
                // With wrapping, an element that would pass the text-area width starts a new row
                // at the active-area start. Example: with width 300 and x 290, a 20 px element
                // wraps and moves one line height down.
                if (wrap && x + width > clip.TextAreaBounds.Width)
                {
                    wrapOffset += baseHeight;
                    if (wrapPositions == null)
                        wrapPositions = new List<int>();
                    wrapPositions.Add(x);
                    x = (int)clip.ActiveAreaStart;
                    subLine++;
                }

                // The first non-spacer element marks where visible text begins.
                if (!firstTextX.HasValue && !(holder.Presenter is SpacerElement))
                    firstTextX = x;

                holder.InlineX = x;
                holder.InlineWidth = width;
                holder.SubLineIfWrapped = subLine;
                ArrangeSlot slot = TranslateRect(new Rect(x, topHeight + verticalPadding + wrapOffset, width, height), holder.Presenter.Destination, clip);
                if (clip.HasClip && !ReferenceEquals(holder.Presenter.Destination, InlinePresenter))
                    slot.SetClipRect(clip.ClipRectRelativeToLine.OffsetBy(InlinePresenter.OffsetRelativeToEditor));
                ArrangeElementOnLayer(holder, pass, slot);
                x += width;
            }

            // One base height per row. Example: two wraps give three rows, which is 48 px with 16
            // px lines.
            int inlineHeight = baseHeight * (subLine + 1);
            Rect inlineRect = new Rect(0, topHeight, effectiveWidth + clip.XScrollOffset, inlineHeight);
            pass.OnInlineElementsPositioned(inlineRect, clip, firstTextX.GetValueOrDefault(), x, topHeight, bottomHeight, new WrappedLineInfo(x, wrapPositions));

            // Adjusters see the final inline positions before stretched elements are added.
            foreach (var holder in pass.AllHolders)
            {
                if (holder.Presenter is ILayoutAdjuster adjuster)
                    adjuster.PerformFinalAdjustments(pass);
            }

            // Sources in the expanded phase can now read the positioned inline area.
            pass.AddPresentersFromExternalSources(pass, documentPass.Scopes, ExpansionState.Expanded);
            Rect lineRect = new Rect(inlineRect.Left, 0, inlineRect.Width, inlineRect.Height + inlineRect.Top);
            foreach (var holder in pass.AllHolders.Where(h => h.Presenter.LayoutKind == LayoutMode.Stretch))
            {
                System.Windows.Size size = holder.Presenter.Measure(new System.Windows.Size(double.MaxValue, inlineHeight));
                ArrangeSlot slot = TranslateRect(lineRect, holder.Presenter.Destination, clip);
                // A stretched element wider than the line is clipped when the slot has a clip.
                if (slot.HasClip && size.Width > lineRect.Width)
                    slot.ForceClip = true;
                ArrangeElementOnLayer(holder, pass, slot);
            }

            foreach (var holder in pass.AllHolders.Where(h => h.Presenter.LayoutKind == LayoutMode.Wrap))
            {
                // Wrap elements go only to a bar registered for their destination; others are
                // skipped. They are placed at the bar's width and at the line's Y relative to the
                // text-area top.
                if (_Editor._BarDestinations.TryGetValue(holder.Presenter.Destination as IInlineLayoutHost, out var bar))
                {
                    holder.Presenter.Measure(new System.Windows.Size(double.MaxValue, inlineHeight));
                    double barWidth = bar.Control.DesiredSize.Width;
                    ArrangeElementOnLayer(holder, pass, new ArrangeSlot(new Rect(0, InlinePresenter.OffsetRelativeToEditor.Y + topHeight - textAreaTop, barWidth, inlineHeight)));
                }
            }

            InlinePresenter.SetWrapIndex(generation);
            Height = topHeight + inlineHeight + bottomHeight;
            TopMargin = topHeight;
            // Returns the inline end X, which the pass uses for the horizontal scroll limit.
            return x;
        }

        private void ArrangeElementOnLayer(IInlineElementLayout layout, LineLayoutPass pass, ArrangeSlot slot)
        {
            layout.Presenter.ArrangeOnLayer(pass, slot);
        }

        /// <summary>
        /// Layers other than this line's own presenter use editor coordinates, so the rectangle is
        /// moved by the line's offset and given the active-area clip.
        /// </summary>
        private ArrangeSlot TranslateRect(Rect rect, LayoutDestination destination, LayoutPassClip clip)
        {
            if (!ReferenceEquals(destination, InlinePresenter))
                rect = rect.OffsetBy(InlinePresenter.OffsetRelativeToEditor);
            ArrangeSlot slot = new ArrangeSlot(rect);
            if (clip.HasClip && !ReferenceEquals(destination, InlinePresenter))
                slot.SetClipRect(clip.ClipRectRelativeToLine.OffsetBy(InlinePresenter.OffsetRelativeToEditor));
            return slot;
        }

        /// <summary>
        /// Clears the attachment, so the next pass over this line makes a new presenter.
        /// </summary>
        public void DetachFromLine()
        {
            Line.Attributes = null;
            InlinePresenter.SetWrapIndex(null);
        }

        public IIndexedNode LocatePrecedingTextElement(double x, double y, out int index)
        {
            index = 0;
            return _LastLayoutPass?.LocatePrecedingTextElement(x, y, out index);
        }

        public LinePosition StructuredPositionToPixels(IModelHolder holder, int column)
        {
            return _LastLayoutPass?.StructuredPositionToPixels(holder, column) ?? default;
        }

        /// <summary>
        /// Mirrors the removal of the source at index. Later slots shift down by one and their Index is
        /// updated, so slot i keeps matching source i.
        /// </summary>
        public void OnCustomElementSourceDeleted(int index)
        {
            if (_ExternalElements != null && index < _ExternalElements.Length)
            {
                for (int i = index; i < _ExternalElements.Length - 1; i++)
                {
                    _ExternalElements[i] = _ExternalElements[i + 1];
                    if (_ExternalElements[i] != null)
                        _ExternalElements[i].Index = i;
                }
                Array.Resize(ref _ExternalElements, _ExternalElements.Length - 1);
            }
        }

        /// <summary>
        /// Only a point outside this line's active area goes to the linked pane; without a link,
        /// this presenter answers.
        /// </summary>
        public LinePresenter SubstituteAuxiliaryLine(double x)
        {
            if (_LastLayoutPass?.IsOutOfActiveArea(x) != true)
                return this;
            return LinkedPresenter ?? this;
        }

        public LinePresenter LinkedPresenter { get; set; }

        public DisplayKind LastViewMode => _LastLayoutPass.ViewMode;

        /// <summary>
        /// The caret is 1 px wide, or one M width in overwrite mode, and one base line high below
        /// the top margin. It counts as clipped out when it lies wholly left or right of the active
        /// area, both measured in line-local pixels that include the scroll.
        /// </summary>
        internal DocumentLayoutPass.CaretSummary ComputeCaretLocation(TextPosition caret, LayoutPassClip clip)
        {
            Vector pixelOffset = StructuredPositionToPixels(caret.Anchor, caret.Offset).PixelOffset;
            Vector position = new Vector(InlinePresenter.RelativeX, InlinePresenter.RelativeY) + pixelOffset;
            double width = 1;
            if (_Editor._CommandTarget?.Editing.IsOverwriteMode ?? false)
                width = _Editor.GlyphFactory.CapitalMWidth;

            var summary = new DocumentLayoutPass.CaretSummary { CaretRect = new Rect(position.X, position.Y + TopMargin, width, BaseHeight) };
            if (clip.HasClip)
            {
                if (pixelOffset.X + width < clip.ActiveAreaStart + clip.XScrollOffset)
                    summary.ClippedOut = true;
                if (pixelOffset.X > clip.ActiveAreaEnd + clip.XScrollOffset)
                    summary.ClippedOut = true;
            }
            return summary;
        }

        private enum ExternalInvalidationReason
        {
            None = 0,
            ChangedTheme = 1,
            ChangedOwningLine = 2,
        }

        /// <summary>
        /// Wraps a layout element and attaches it to its destination host once. A failed attach
        /// makes the holder detach from its element.
        /// </summary>
        private abstract class PresenterHolderBase : IInlineElementLayout, ModelData
        {
            private bool _IsAttached;

            public abstract bool IsBroken { get; }
            public abstract void DetachFromElement();

            /// <summary>
            /// Stays -1 until inline layout places the element.
            /// </summary>
            public int InlineX { get; set; } = -1;
            public int InlineWidth { get; set; } = -1;

            public PresenterHolderBase(ILineLayoutElement presenter)
            {
                Presenter = presenter;
            }

            public ILineLayoutElement Presenter { get; }
            public int LastLayoutGeneration { get; set; }
            public int SubLineIfWrapped { get; set; }

            public override string ToString() => Presenter.ToString();

            public bool EnsureIsAttachedToDestination()
            {
                if (_IsAttached)
                    return true;
                if (Presenter.Destination is IInlineLayoutHost host && host.TryAttach(this))
                {
                    _IsAttached = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stored in the element's Model, and becomes broken as soon as the Model points elsewhere.
        /// Its theme generation decides whether it is reused.
        /// </summary>
        private class LineElementPresenterHolder : PresenterHolderBase
        {
            public readonly IModelHolder Element;
            public readonly int ThemeGeneration;
            public readonly LinePresenter OwningLinePresenter;
            private ExternalInvalidationReason _ExternalInvalidationReason;

            public override bool IsBroken => Element.Model != this;

            public LineElementPresenterHolder(LinePresenter owningLinePresenter, IModelHolder element, ILineLayoutElement presenter, int themeGeneration)
                : base(presenter)
            {
                OwningLinePresenter = owningLinePresenter;
                Element = element;
                ThemeGeneration = themeGeneration;
            }

            public override void DetachFromElement()
            {
                if (Element.Model == this)
                    Element.Model = null;
            }

            internal void OnInvalidatedExternally(ExternalInvalidationReason reason)
            {
                _ExternalInvalidationReason = reason;
                DetachFromElement();
            }
        }

        /// <summary>
        /// Lives in its line's slot at Index, and is broken once that slot holds something else.
        /// </summary>
        private class ExternalElementPresenterHolder : PresenterHolderBase
        {
            private readonly LinePresenter _Line;
            public int Index;
            public readonly ILineLayoutElement Element;

            public override bool IsBroken => _Line._ExternalElements?.TryGet(Index) != this;

            public ExternalElementPresenterHolder(LinePresenter line, int index, ILineLayoutElement element)
                : base(element)
            {
                _Line = line;
                Index = index;
                Element = element;
            }

            public override void DetachFromElement()
            {
                if (_Line._ExternalElements.TryGet(Index) == this)
                    _Line._ExternalElements[Index] = null;
            }
        }

        /// <summary>
        /// One line's layout in one pass. It collects holders, records the inline area once
        /// elements are placed, and answers pixel and column queries, which throw until inline
        /// positions exist.
        /// </summary>
        private class LineLayoutPass : ILineRenderContext, IInlineTextLine
        {
            public readonly int Generation;
            private readonly int _TopBarHeight;
            private LinePresenter _Line;
            private readonly bool _IsStale;
            private readonly double _ActiveAreaStart;
            private readonly double _ActiveAreaEnd;
            private Rect _InlineAreaRelativeToLine;
            private Rect _InlineAreaWithMarginsRelativeToLine;
            private ExpansionState _CurrentAdvancedPass;
            private List<IInlineElementLayout> _Holders = new List<IInlineElementLayout>();

            public IEnumerable<IInlineElementLayout> AllHolders => _Holders;
            public DisplayKind ViewMode { get; }
            public IEditorLayoutInvalidator Rebuilder => _Line.Rebuilder;

            public LineLayoutPass(LinePresenter line, int generation, int topBarHeight, DisplayKind viewMode, double activeAreaStart, double activeAreaEnd)
            {
                Generation = generation;
                _TopBarHeight = topBarHeight;
                _ActiveAreaStart = activeAreaStart;
                _ActiveAreaEnd = activeAreaEnd;
                _Line = line;
                ViewMode = viewMode;
                _IsStale = false;
            }

            /// <summary>
            /// With no active area, no point is outside it; otherwise points beyond the
            /// start-to-end span are.
            /// </summary>
            public bool IsOutOfActiveArea(double x)
            {
                if (_ActiveAreaStart <= 0 && _ActiveAreaEnd <= 0)
                    return false;
                return x < _ActiveAreaStart || x > _ActiveAreaEnd;
            }

            public IEditorLine Line => _Line.Line;
            public Rect InlineAreaRelativeToLine => _InlineAreaRelativeToLine;
            public Rect EntireAreaRelativeToLine => _InlineAreaWithMarginsRelativeToLine;
            /// <summary>
            /// The inline area in text-area coordinates, with the top offset given at creation
            /// removed.
            /// </summary>
            public Rect InlineRectangleRelativeToTextArea => _InlineAreaRelativeToLine.OffsetBy(_Line.InlinePresenter.OffsetRelativeToEditor - new Vector(0, _TopBarHeight));
            public Rect NonWhitespaceTextAreaRelativeToLine { get; private set; }
            public LayoutDestination InteractiveControlsLayer => _Line._Editor._OverlayLayer;
            public LayoutDestination BelowSelectionHighlightLayer => _Line._Editor._TextArea.U2_CustomTextHighlights;
            public LayoutDestination DebuggerHighlightsLayer => _Line._Editor._TextArea.U3_DebuggerHighlights;
            public LayoutDestination SelectionHighlightLayer => _Line._Editor._TextArea.U4_SelectionHighlights;
            public LayoutDestination StaticOverlayLayer => _Line._Editor._TextArea.OverlayLayer;
            public WrappedLineInfo SubLines { get; private set; }

            /// <summary>
            /// Records the inline area (clipped to the active area when one is present), the
            /// visible-text span, and the area including the blocks above and below. It also marks
            /// inline layout as complete.
            /// </summary>
            public void OnInlineElementsPositioned(Rect inlineRect, LayoutPassClip clip, int firstTextX, int textEndX, int topHeight, int bottomHeight, WrappedLineInfo subLines)
            {
                SubLines = subLines;
                if (clip.HasClip)
                    _InlineAreaRelativeToLine = new Rect(clip.ActiveAreaStart, inlineRect.Top, clip.ActiveAreaEnd - clip.ActiveAreaStart + clip.XScrollOffset, inlineRect.Height);
                else
                    _InlineAreaRelativeToLine = inlineRect;
                NonWhitespaceTextAreaRelativeToLine = new Rect(firstTextX, inlineRect.Top, textEndX - firstTextX, inlineRect.Height);
                _InlineAreaWithMarginsRelativeToLine = new Rect(_InlineAreaRelativeToLine.Left, _InlineAreaRelativeToLine.Top - topHeight, _InlineAreaRelativeToLine.Width, _InlineAreaRelativeToLine.Height + topHeight + bottomHeight);
                _CurrentAdvancedPass = ExpansionState.Expanded;
            }

            /// <summary>
            /// Picks a presenter by element type, in this order: styled token, spacer, decorated
            /// marker, overlay arrow, labelled banner. Other elements give null and are skipped.
            /// </summary>
            private ILineLayoutElement CreateInlinePresenter(IModelHolder holder)
            {
                if (holder is IStyledElement token)
                {
                    Brush brush = _Line._Editor.DoComputeTokenBrush(token.Appearance) ?? _Line._Editor.Foreground;
                    var run = new TextRunElement(_Line._Editor.GlyphFactory.GetGlyphRun(token.Name, out double[] advances), advances, brush, _Line.BaseHeight, _Line.InlinePresenter, token.Name);
                    // The theme opacity is a percentage. Example: 60 gives 0.6.
                    if (_IsStale || (token.Owner & Severity2.Critical) != 0)
                        run.Opacity = _Line._Editor._Theme.StaleLineOpacity / 100.0;
                    return run;
                }

                // A spacer with no limit counts as one space.
                if (holder is IRangedSetting spacer)
                    return new SpacerElement(_Line.InlinePresenter, spacer.Limit.GetValueOrDefault(1), _Line._Editor.GlyphFactory.SpaceWidth);

                if (holder is DecoratedElement decorated)
                {
                    Brush brush = _Line._Editor.DoComputeTokenBrush(decorated.GetTokenStyle()) ?? _Line._Editor.Foreground;
                    AppHost app = _Line._Editor._GUIServiceLocator.App ?? throw new Exception("Missing GUI service");
                    return new GeometryMarker(_Line.InlinePresenter, _Line.BaseHeight, brush, app, decorated.Tag, decorated.Shape, decorated.Label);
                }

                if (holder is OverlayElement overlay)
                {
                    Brush brush = _Line._Editor.Foreground;
                    IPresentable style = overlay.GetTokenStyle();
                    if (style != null)
                        brush = _Line._Editor.DoComputeTokenBrush(style);
                    return new ElementLayer<DropDownArrow>(_Line._Editor._OverlayLayer, new DropDownArrow(overlay.GetArrowState(), brush), LayoutMode.Unset);
                }

                if (holder is INodeWithLabel banner)
                {
                    Brush background = _Line._Editor.Background;
                    Brush foreground = _Line._Editor._Theme.CollapsibleRegionBannerText;
                    var glyphs = new ClickableGlyphRun(_Line._Editor.GlyphFactory.GetGlyphRun(banner.Label, out double[] advances), advances, background, foreground, _Line.BaseHeight, banner.Label);
                    // Clicking the banner activates its node.
                    glyphs.Clicked += (sender, args) => banner.Activate();
                    glyphs.ToolTip = banner.Tag;
                    return new ElementLayer<ClickableGlyphRun>(_Line._Editor._OverlayLayer, glyphs, LayoutMode.Unset);
                }

                return null;
            }

            /// <summary>
            /// Reuses the element's holder unless the theme changed or the holder belongs to
            /// another presenter; such holders are invalidated and replaced.
            /// </summary>
            public void AddPresenterFromElement(IModelHolder element)
            {
                var holder = element.Model as LineElementPresenterHolder;
                if (holder != null && holder.ThemeGeneration != _Line._Editor._ThemeGeneration)
                {
                    holder.OnInvalidatedExternally(ExternalInvalidationReason.ChangedTheme);
                    holder = null;
                }
                else if (holder != null && holder.OwningLinePresenter != _Line)
                {
                    holder.OnInvalidatedExternally(ExternalInvalidationReason.ChangedOwningLine);
                    holder = null;
                }

                if (holder == null)
                {
                    ILineLayoutElement presenter = CreateInlinePresenter(element);
                    if (presenter == null)
                        return;
                    holder = new LineElementPresenterHolder(_Line, element, presenter, _Line._Editor._ThemeGeneration);
                    element.Model = holder;
                }
                AddOrDetachIfBroken(holder);
            }

            /// <summary>
            /// A holder is kept only when it is attached to its destination and not broken;
            /// otherwise it detaches from its element.
            /// </summary>
            private void AddOrDetachIfBroken(PresenterHolderBase holder)
            {
                if (holder?.EnsureIsAttachedToDestination() != true)
                {
                    holder?.DetachFromElement();
                    return;
                }
                if (holder.IsBroken)
                {
                    holder.DetachFromElement();
                    return;
                }
                if (_CurrentAdvancedPass > ExpansionState.Expanded && holder.Presenter.LayoutKind != LayoutMode.Stretch)
                    throw new EditorException("Can only add over-entire-line elements once the inline elements have been positioned.");
                holder.LastLayoutGeneration = Generation;
                _Holders.Add(holder);
            }

            /// <summary>
            /// For each source in this phase, the builder gets its previous element so it can
            /// return it unchanged. A different result replaces the slot, and null empties it.
            /// </summary>
            public void AddPresentersFromExternalSources(LineLayoutPass pass, ILineLayoutBuilder[] builders, ExpansionState phase)
            {
                for (int i = 0; i < builders.Length; i++)
                {
                    ILineLayoutBuilder builder = builders[i];
                    if (builder != null && builder.Pass == phase)
                    {
                        ILineLayoutElement element = builders[i]?.CreateLineRelatedElement(pass, _Line._ExternalElements[i]?.Element);
                        if (element != _Line._ExternalElements[i]?.Element)
                        {
                            _Line._ExternalElements[i]?.DetachFromElement();
                            if (element != null)
                                _Line._ExternalElements[i] = new ExternalElementPresenterHolder(_Line, i, element);
                            else
                                _Line._ExternalElements[i] = null;
                        }
                        AddOrDetachIfBroken(_Line._ExternalElements[i]);
                    }
                }
            }

            /// <summary>
            /// Finds the inline text element under x on the row given by y, together with the
            /// column inside it. Example: with wrapped rows, a row height of 16 and a top margin of
            /// 0, y 20 falls on row 1.
            /// </summary>
            public IIndexedNode LocatePrecedingTextElement(double x, double y, out int index)
            {
                ThrowIfInlineLayoutIncomplete();
                index = 0;
                LineElementPresenterHolder last = null;
                int subLine = 0;
                if (SubLines.SubLineCount > 1 && _Line.BaseHeight > 0)
                    subLine = (int)(y - _Line.TopMargin) / _Line.BaseHeight;

                foreach (var holder in _Holders.OfType<LineElementPresenterHolder>())
                {
                    var span = holder.Element as IIndexedNode;
                    bool notInline = holder.Presenter == null || holder.Presenter.LayoutKind != LayoutMode.Unset;
                    if (!notInline && span != null)
                    {
                        last = holder;
                        // The first holder on or after that row whose right edge is not left of x
                        // wins.
                        if (holder.SubLineIfWrapped >= subLine && !(holder.InlineX + holder.InlineWidth < x))
                        {
                            if (holder.Presenter is IColumnMetrics metrics)
                                index = metrics.GetColumnIndex(x - holder.InlineX);
                            else if (last?.Element is IIndexedNode lastSpan)
                            {
                                // Without column metrics, an x past the element's middle gives the
                                // span's Index instead of 0.
                                double middle = holder.InlineX + holder.InlineWidth / 2;
                                if (x > middle)
                                    index = lastSpan.Index;
                            }
                            return span;
                        }
                    }
                }

                // Past every element, the position falls at the last element's Index, or at 1
                // after a trailing spacer.
                if (last?.Element is IIndexedNode finalSpan)
                    index = finalSpan.Index;
                else if (last?.Presenter is SpacerElement)
                    index = 1;
                return last?.Element as IIndexedNode;
            }

            private void ThrowIfInlineLayoutIncomplete()
            {
                if (_CurrentAdvancedPass < ExpansionState.Expanded)
                    throw new EditorException("Inline element positions are not yet available.");
            }

            /// <summary>
            /// int.MaxValue means the line end, taken as the right edge of the last inline element.
            /// An anchor without a layout gives the start of the inline area. Elements without
            /// column metrics map column 0 to their left edge and any other column to their right
            /// edge.
            /// </summary>
            public LinePosition StructuredPositionToPixels(IModelHolder anchor, int column)
            {
                ThrowIfInlineLayoutIncomplete();
                if (column == int.MaxValue)
                {
                    foreach (var holder in Enumerable.Reverse(_Holders))
                    {
                        bool notInline = holder.Presenter == null || holder.Presenter.LayoutKind != LayoutMode.Unset;
                        if (!notInline && holder?.Presenter is IPositioned positioned)
                            return new LinePosition(positioned.Offset.X + positioned.Extent.Width, holder.SubLineIfWrapped, _Line.BaseHeight);
                    }
                    return new LinePosition(_InlineAreaRelativeToLine.Left, 0, _Line.BaseHeight);
                }

                var layout = anchor?.Model as IInlineElementLayout;
                if (layout == null)
                    return new LinePosition(_InlineAreaRelativeToLine.Left, 0, _Line.BaseHeight);

                double offset;
                if (layout.Presenter is IColumnMetrics metrics)
                    offset = metrics.GetColumnOffset(column);
                else
                    offset = column == 0 ? 0 : layout.InlineWidth;
                return new LinePosition(layout.InlineX + offset, layout.SubLineIfWrapped, _Line.BaseHeight);
            }
        }
    }

    /// <summary>
    /// Remembers the part of a scroll too small to apply and adds it to the next scroll, provided
    /// the offset has not moved since.
    /// </summary>
    private struct ScrollingFractionAccumulator
    {
        private Vector _AccumulatedDelta;
        private Vector _LastAppliedPosition;

        public void OnScrollOffsetApplied(Vector position)
        {
            _AccumulatedDelta = default;
            _LastAppliedPosition = position;
        }

        public void OnScrollingDeferred(Vector position, Vector target)
        {
            _LastAppliedPosition = position;
            _AccumulatedDelta = target - position;
        }

        /// <summary>
        /// If the offset changed in between, the remainder no longer applies and is dropped.
        /// </summary>
        public void ApplyAccumulatedOffset(ref Vector offset)
        {
            if (offset == _LastAppliedPosition)
            {
                offset = offset + _AccumulatedDelta;
                return;
            }
            _AccumulatedDelta = default;
        }
    }

    /// <summary>
    /// Averages arrange durations over all arranges since creation; its text goes into FPSText.
    /// </summary>
    private class ArrangeTimeAnalyzer
    {
        private double _totalMsec;
        private int _scopeCount;

        public double AverageMsec => _scopeCount <= 0 ? 0 : _totalMsec / _scopeCount;

        internal IDisposable Analyze() => new Scope(this);

        private void AddScopeDuration(double msec)
        {
            _totalMsec += msec;
            _scopeCount++;
        }

        public override string ToString() => string.Format("{0:f1} msec average", AverageMsec);

        private class Scope : IDisposable
        {
            private readonly ArrangeTimeAnalyzer _Analyzer;
            private readonly DateTime _StartTime;

            public Scope(ArrangeTimeAnalyzer analyzer)
            {
                _Analyzer = analyzer;
                _StartTime = DateTime.Now;
            }

            public void Dispose()
            {
                _Analyzer.AddScopeDuration((DateTime.Now - _StartTime).TotalMilliseconds);
            }
        }
    }

    /// <summary>
    /// Snapshot of the element sources for one pass. Each source begins a scope, and disposing the
    /// pass disposes the scopes, so every use here sits in a using block.
    /// </summary>
    private class DocumentLayoutPass : IEditorRenderContext, IDisposable
    {
        public readonly ILayoutPassProvider[] ElementSources;
        public readonly ILineLayoutBuilder[] Scopes;
        private readonly AdvancedEditorPresenter _Editor;
        private readonly int _LayoutGeneration;

        public bool WrapLines => _Editor.WrapLines;

        public DocumentLayoutPass(AdvancedEditorPresenter editor, int layoutGeneration)
        {
            ElementSources = editor._ElementSources.ToArray();
            Scopes = new ILineLayoutBuilder[ElementSources.Length];
            SelectionRange = editor._Document?.SelectionRange ?? default;
            _Editor = editor;
            _LayoutGeneration = layoutGeneration;
            for (int i = 0; i < ElementSources.Length; i++)
                Scopes[i] = ElementSources[i].BeginLayoutPass(this);
        }

        public TextRange SelectionRange { get; }
        public int AutoScrollDelta => _Editor._TextArea.AutoScrollDelta;
        public AdvancedEditorTheme Theme => _Editor._Theme;
        public ThemeOverrideSet ThemeOverrides => _Editor._ThemeOverrides;
        public IOutlineCursor View => _Editor._View;
        public bool HasLineLinkedOverlay => _Editor._LineLinkedOverlay != null;

        public Brush TryGetBrushForTokenType(IPresentable token) => _Editor.DoComputeTokenBrush(token);

        public void Dispose()
        {
            for (int i = 0; i < ElementSources.Length; i++)
                Scopes[i]?.Dispose();
        }

        /// <summary>
        /// Lays out lines top-down from the given start and stops at the first line that would
        /// start below the bottom; a line crossing the bottom is still laid out. heightProportion
        /// trims the bottom. Example: 0.75 of a 400 px area stops at 300 px.
        /// </summary>
        public PassSummary Run(LayoutPassClip clip, TextPosition caret, IEnumerable<IEditorLine> linesToLayOut = null, double heightProportion = 1)
        {
            IEnumerable<IEditorLine> lines = linesToLayOut ?? _Editor._View.EnumerateRange(_Editor._View.Position.Anchor, 0, 1, true);
            var summary = new PassSummary { RelativeCaretLineNumber = -1, PresentedLines = new List<LinePresenter>(), WasAtStart = _Editor._View.Position.CanScroll };
            summary.LinesRendered = 0;
            double y = clip.TextAreaBounds.Top;
            double bottom = clip.TextAreaBounds.Bottom;
            if (heightProportion > 0 && heightProportion < 1)
                bottom = y + clip.TextAreaBounds.Height * heightProportion;

            // With a splitter, each line may appear in one pane or in both.
            IDocumentLoader splitter = _Editor._View.Anchor;
            SplitLineSummary splitLines = null;
            foreach (IEditorLine line in lines)
            {
                if (y > bottom)
                {
                    summary.HasMoreLinesToRender = true;
                    break;
                }

                IEditorLine primaryLine = line;
                IEditorLine secondaryLine = null;
                LayoutPassClip primaryClip = clip;
                LayoutPassClip secondaryClip = primaryClip;
                MultiViewLineContext context = null;
                DisplayKind primaryMode = DisplayKind.Default;
                DisplayKind secondaryMode = DisplayKind.LeftPane;
                if (splitter != null)
                {
                    AdvancedEditorTheme theme = Theme;
                    int? position = _Editor.Document?.Presenter?.Anchor?.Compare(clip.TextAreaBounds.Width, _Editor.GlyphFactory.CapitalMWidth);
                    // Without a position from the anchor, the splitter sits in the middle of the
                    // area.
                    int splitterPosition = position.HasValue ? position.GetValueOrDefault() : (int)(clip.TextAreaBounds.Width / 2);
                    // The thickness is split around the position. Example: thickness 3 gives 1
                    // before and 2 after.
                    int thicknessBefore = theme.VerticalSplitterThickness / 2;
                    int thicknessAfter = theme.VerticalSplitterThickness - thicknessBefore;
                    LineRange3 split = splitter.Load(line);
                    if (split.Start != null || split.End != null)
                    {
                        if (splitLines == null)
                            splitLines = new SplitLineSummary { TotalWidth = (int)clip.TextAreaBounds.Width, VerticalSplitterPosition = splitterPosition - thicknessBefore, VerticalSplitterThickness = theme.VerticalSplitterThickness };
                    }

                    // When both sides exist, End goes to the right pane as the main presenter and
                    // Start to the left pane as the secondary.
                    if (split.Start != null && split.End != null)
                    {
                        primaryLine = split.End;
                        secondaryLine = split.Start;
                        // Example: with the splitter at 400, 2 after and padding 4, the right pane
                        // starts at 406 and the left pane ends at 395.
                        primaryClip = clip.WithExtraClip(splitterPosition + thicknessAfter + theme.VerticalSplitterPadding, clip.TextAreaBounds.Width);
                        secondaryClip = clip.WithExtraClip(0, splitterPosition - thicknessBefore - theme.VerticalSplitterPadding);
                        primaryMode = DisplayKind.RightPane;
                        context = new MultiViewLineContext();
                    }
                    else if (split.Start != null)
                    {
                        primaryLine = split.Start;
                        primaryClip = clip.WithExtraClip(0, splitterPosition - thicknessBefore - theme.VerticalSplitterPadding);
                        primaryMode = DisplayKind.LeftPane;
                    }
                    else if (split.End != null)
                    {
                        primaryLine = split.End;
                        primaryClip = clip.WithExtraClip(splitterPosition + thicknessAfter + theme.VerticalSplitterPadding, clip.TextAreaBounds.Width);
                        primaryMode = DisplayKind.RightPane;
                    }
                }

                // Presenters are cached on the IEditorLine attachment and reused across passes; new
                // ones are added to the text area.
                var presenter = primaryLine.Attributes as LinePresenter;
                if (presenter == null)
                {
                    primaryLine.Attributes = presenter = new LinePresenter(_Editor, primaryLine);
                    _Editor._TextArea.AddLinePresenter(presenter, false);
                }
                summary.PresentedLines.Add(presenter);
                presenter.InlinePresenter.SetOffsetAndClip(primaryClip, y);
                presenter.Generation = _LayoutGeneration;
                // Cleared on each pass and set again only when a secondary line is laid out.
                presenter.LinkedPresenter = null;
                int lineWidth = presenter.DoLayout(this, primaryClip, _LayoutGeneration, context, primaryMode);
                // No caret summary is taken while auto-scrolling, so drag scrolling does not
                // trigger caret placement.
                if (_Editor.IsSameLine(primaryLine, caret.Line) && _Editor._TextArea.AutoScrollDelta == 0)
                    summary.AttachCaretSummary(presenter.ComputeCaretLocation(caret, primaryClip));

                if (secondaryLine != null)
                {
                    var secondary = secondaryLine.Attributes as LinePresenter;
                    if (secondary == null)
                    {
                        secondaryLine.Attributes = secondary = new LinePresenter(_Editor, secondaryLine);
                        _Editor._TextArea.AddLinePresenter(secondary, true);
                    }
                    secondary.InlinePresenter.SetOffsetAndClip(secondaryClip, y);
                    secondary.Generation = _LayoutGeneration;
                    secondary.DoLayout(this, secondaryClip, _LayoutGeneration, context, secondaryMode);
                    presenter.LinkedPresenter = secondary;
                    secondary.LinkedPresenter = presenter;
                    if (_Editor.IsSameLine(secondaryLine, caret.Line) && _Editor._TextArea.AutoScrollDelta == 0)
                        summary.AttachCaretSummary(secondary.ComputeCaretLocation(caret, secondaryClip));
                }

                summary.LinesRendered++;
                // Horizontal scroll needed for this line, keeping two M widths of slack. Example:
                // line end 1000, width 800 and M width 8 give 1000 - 784 = 216.
                int scrollLimit = Math.Max(0, lineWidth - (int)(primaryClip.GetEffectiveWidth() - _Editor.GlyphFactory.CapitalMWidth * 2));
                summary.MaxScrollLimit = Math.Max(summary.MaxScrollLimit, scrollLimit);
                // Splitter segments cover only lines shown in panes.
                if (primaryClip.HasClip)
                    splitLines?.AppendVerticalSegment((int)y, (int)(y + presenter.Height));
                y += presenter.Height;
            }

            summary.TotalUsedHeight = y - clip.TextAreaBounds.Top;
            summary.SplitLines = splitLines;
            return summary;
        }

        /// <summary>
        /// Returned by value, so callers replace it wholesale after each pass.
        /// </summary>
        public struct PassSummary
        {
            public List<LinePresenter> PresentedLines;
            public int LinesRendered;
            public int MaxScrollLimit;
            public int RelativeCaretLineNumber;
            public double TotalUsedHeight;
            public bool HasMoreLinesToRender;
            public SplitLineSummary SplitLines;
            public bool WasAtStart;

            public CaretSummary Caret { get; private set; }

            public bool FoundCaret => RelativeCaretLineNumber >= 0;

            public bool IsCaretMissingOrVerticallyClipped(int bottom)
            {
                if (!FoundCaret)
                    return true;
                return Caret.CaretRect.Bottom > bottom;
            }

            public LinePresenter FirstLine => PresentedLines?.FirstOrDefault();
            public LinePresenter LastLine => PresentedLines?.LastOrDefault();

            /// <summary>
            /// The caret's line index is the count of lines rendered before it, that is, its row in
            /// this pass.
            /// </summary>
            public void AttachCaretSummary(CaretSummary caret)
            {
                Caret = caret;
                RelativeCaretLineNumber = LinesRendered;
            }
        }

        public struct CaretSummary
        {
            public Rect CaretRect;
            public bool ClippedOut;
        }
    }

    /// <summary>
    /// Builds the array of per-line layouts once, on first read.
    /// </summary>
    private class LayoutSummaryWrapper : IRenderedDocument
    {
        private DocumentLayoutPass.PassSummary _Summary;
        private IInlineTextLine[] _RenderedLines;

        public LayoutSummaryWrapper(DocumentLayoutPass.PassSummary summary, ISessionBase document)
        {
            _Summary = summary;
            Document = document;
        }

        public IInlineTextLine[] RenderedLines
        {
            get
            {
                if (_RenderedLines == null)
                    _RenderedLines = _Summary.PresentedLines?.Select(l => l.LastLayoutSummary).WhereNotNullArray();
                return _RenderedLines;
            }
        }

        public ISessionBase Document { get; }
    }

    /// <summary>
    /// Holds the text-area bounds, the horizontal scroll and an optional active span; a zero start
    /// and end mean the whole width.
    /// </summary>
    private struct LayoutPassClip
    {
        public readonly Rect TextAreaBounds;
        public readonly int XScrollOffset;
        public readonly double ActiveAreaStart;
        public readonly double ActiveAreaEnd;
        public readonly Rect ClipRectRelativeToLine;

        public bool HasClip => ActiveAreaStart > 0 || ActiveAreaEnd > 0;

        public LayoutPassClip(Rect textAreaBounds, int xScrollOffset)
            : this(textAreaBounds, xScrollOffset, 0, 0)
        {
        }

        private LayoutPassClip(Rect textAreaBounds, int xScrollOffset, double activeAreaStart, double activeAreaEnd)
        {
            TextAreaBounds = textAreaBounds;
            XScrollOffset = xScrollOffset;
            ActiveAreaStart = activeAreaStart;
            ActiveAreaEnd = activeAreaEnd;
            ClipRectRelativeToLine = new Rect(ActiveAreaStart + XScrollOffset, 0, ActiveAreaEnd - ActiveAreaStart, TextAreaBounds.Height);
        }

        /// <summary>
        /// Example: an active area from 406 to 800 gives 394; with no active area, the rounded
        /// text-area width is returned.
        /// </summary>
        public int GetEffectiveWidth()
        {
            if (ActiveAreaStart == 0 && ActiveAreaEnd == 0)
                return (int)Math.Round(TextAreaBounds.Width);
            return (int)(ActiveAreaEnd - ActiveAreaStart);
        }

        public LayoutPassClip WithExtraClip(double activeAreaStart, double activeAreaEnd) => new LayoutPassClip(TextAreaBounds, XScrollOffset, activeAreaStart, activeAreaEnd);
    }

    /// <summary>
    /// Placed by a custom callback near the caret or given coordinates. It closes on outside clicks
    /// (StaysOpen false), and closing returns focus to the text area.
    /// </summary>
    private class InteractivePopupBase : Popup
    {
        protected readonly AdvancedEditorPresenter _Editor;
        protected readonly SourceCoordinates? _SpecificCoordinates;
        protected bool _CloseRequested;

        public InteractivePopupBase(AdvancedEditorPresenter editor, SourceCoordinates? specificCoordinates)
        {
            _Editor = editor;
            _SpecificCoordinates = specificCoordinates;
            PlacementTarget = editor;
            StaysOpen = false;
            SnapsToDevicePixels = true;
            Placement = PlacementMode.Custom;
            CustomPopupPlacementCallback = InteractivePopup_PlacementCallback;
            Opened += (s, e) => HandleOpened();
            Closed += (s, e) => HandleClosed();
        }

        protected virtual void HandleOpened()
        {
        }

        /// <summary>
        /// Marks the close as requested before closing.
        /// </summary>
        public virtual void RequestClose()
        {
            _CloseRequested = true;
            IsOpen = false;
        }

        protected virtual void HandleClosed()
        {
            _Editor._TextArea.FocusProgrammatically();
        }

        private CustomPopupPlacement[] InteractivePopup_PlacementCallback(System.Windows.Size popupSize, System.Windows.Size targetSize, Point offset)
        {
            return AppHost.ComputePlacement(ComputePosition(popupSize), _Editor, PopupPrimaryAxis.Vertical);
        }

        /// <summary>
        /// Starts from the given coordinates when they map to a laid-out line, otherwise from the
        /// caret, and moves below an open hint popup. It then goes above the anchor if the popup
        /// would pass the monitor's work area, or below the caret line otherwise.
        /// </summary>
        protected Point ComputePosition(System.Windows.Size popupSize)
        {
            double caretHeight = _Editor._Caret?.Height ?? 0;
            Point position;
            Point? specific = null;
            if (_SpecificCoordinates.HasValue)
                specific = _Editor._TextArea.TranslateCoordinatesToPosition(_SpecificCoordinates.Value);
            if (specific.HasValue)
                position = specific.Value;
            else
            {
                Vector caretOffset = _Editor._Caret?.Offset ?? default;
                position = new Point(caretOffset.X, caretOffset.Y);
            }

            ArgumentHintPopup hint = _Editor._ActiveHintPopup;
            if (hint != null && hint.IsOpen && hint != this && hint.Child is FrameworkElement hintChild)
                position = position.WithY(position.Y + hintChild.GetActualHeight() + 1);

            Rect? workArea = MonitorNative.GetWorkAreaForElement(PlacementTarget);
            if (workArea.HasValue && PlacementTarget.PointToScreen(position).Y + caretHeight + popupSize.Height > workArea.Value.Height)
                return new Point(position.X, position.Y - popupSize.Height);

            return position + new Vector(0, caretHeight);
        }
    }

    /// <summary>
    /// Shows a PopupContent control, and the content may request its own close.
    /// </summary>
    private class InteractivePopup : InteractivePopupBase
    {
        private readonly PopupContent _Popup;

        public InteractivePopup(AdvancedEditorPresenter editor, PopupContent popup, SourceCoordinates? specificCoordinates)
            : base(editor, specificCoordinates)
        {
            _Popup = popup;
            Child = ((IPresentableItem)popup).PresentableControl as FrameworkElement ?? throw new InvalidOperationException("Invalid/missing control");
            ((IPresentableItem)popup).RequestingClose += Popup_RequestingClose;
        }

        private void Popup_RequestingClose(IPresentableItem sender, EventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// Unsubscribes, refocuses the text, then tells the content it is no longer displayed.
        /// </summary>
        protected override void HandleClosed()
        {
            ((IPresentableItem)_Popup).RequestingClose -= Popup_RequestingClose;
            base.HandleClosed();
            ((IPresentableItem)_Popup)?.OnIsDisplayedChanged(false);
        }
    }

    /// <summary>
    /// Completion list tied to a session. Caret moves, edits and keys feed the controller until the
    /// popup closes or is asked to close.
    /// </summary>
    private class CompletionPopup : InteractivePopupBase
    {
        private ICompletionHandler _Controller;
        private ISession4 _Document;
        private bool _Disconnected;

        public CompletionPopup(AdvancedEditorPresenter editor, ICompletionHandler controller, SourceCoordinates? specificCoordinates, ISession4 document)
            : base(editor, specificCoordinates)
        {
            _Controller = controller;
            Child = controller.Control as FrameworkElement ?? throw new InvalidOperationException("Invalid/missing control");
            controller.CloseRequested += RequestClose;
            _Document = document;
            _Document.Editor2.SelectionChanged += LogicalSelection_CaretMoved;
            _Editor.PreviewPortableKeyboardEvent += _Editor_PreviewPortableKeyboardEvent;
            _Document.Document.StateChanged += _Editor_DocumentEdited;
        }

        protected override void HandleClosed()
        {
            base.HandleClosed();
            _Controller.Dispose();
            DisconnectFromEditor();
        }

        /// <summary>
        /// Runs only once; later calls return early. It clears the editor's active completion
        /// reference only if that reference still points here.
        /// </summary>
        private void DisconnectFromEditor()
        {
            if (_Disconnected)
                return;
            _Disconnected = true;
            _Document.Editor2.SelectionChanged -= LogicalSelection_CaretMoved;
            _Editor.PreviewPortableKeyboardEvent -= _Editor_PreviewPortableKeyboardEvent;
            _Document.Document.StateChanged -= _Editor_DocumentEdited;
            if (_Editor._ActiveCompletionPopup == this)
                _Editor._ActiveCompletionPopup = null;
        }

        public override void RequestClose()
        {
            DisconnectFromEditor();
            base.RequestClose();
        }

        private void _Editor_DocumentEdited(object sender, DocumentEventArgs e)
        {
            // The document reports each edit before and after it is applied; only the second
            // counts here.
            if (!(e is EditEventArgs))
                return;
            try
            {
                _Controller.RefilterCollection();
            }
            catch (Exception ex)
            {
                if (_Editor.Document != null)
                    EditorServices.ReportPluginException(_Editor.Document, ex, "failed to refilter suggestions");
            }
        }

        /// <summary>
        /// Navigation keys go to the controller and are handled only if it says so. Escape closes
        /// the popup, and Tab is treated as a typed tab; other chords pass on. Single-character
        /// text input is offered as typed.
        /// </summary>
        private void _Editor_PreviewPortableKeyboardEvent(object sender, KeyboardEventArgs e)
        {
            if (e is KeyboardEventArgs.KeyChord chord)
            {
                switch (chord.Key)
                {
                    case PortableKeyCode.Up:
                        e.SetHandled(_Controller.OnCompletionKeyIntercepted(KeyAction.Up));
                        return;
                    case PortableKeyCode.Down:
                        e.SetHandled(_Controller.OnCompletionKeyIntercepted(KeyAction.Down));
                        return;
                    case PortableKeyCode.PageUp:
                        e.SetHandled(_Controller.OnCompletionKeyIntercepted(KeyAction.PageUp));
                        return;
                    case PortableKeyCode.PageDown:
                        e.SetHandled(_Controller.OnCompletionKeyIntercepted(KeyAction.PageDown));
                        return;
                    case PortableKeyCode.Escape:
                        RequestClose();
                        e.SetHandled(true);
                        return;
                    case PortableKeyCode.Tab:
                        ProcessTypedChar(e, '\t');
                        return;
                }
                return;
            }

            if (e is KeyboardEventArgs.TextInputEvent input)
            {
                if (input.Text?.Length == 1)
                    ProcessTypedChar(e, input.Text[0]);
            }
        }

        /// <summary>
        /// The key is stopped only when the controller reports a line break.
        /// </summary>
        private void ProcessTypedChar(KeyboardEventArgs e, char ch)
        {
            if (_Controller.OnCharacterIntercepted(ch).IsLineBreak)
                e.SetHandled(true);
        }

        private void LogicalSelection_CaretMoved(object sender, ChangedEventArgs e)
        {
            _Controller.OnCaretMoved(_Document.Editor2.Caret);
        }
    }

    private partial class ArgumentHintPopup : InteractivePopupBase
    {
        public const int ArgumentHintToCompletionPopupOffset = 1;
        private IEditorHintState _Session;

        /// <summary>
        /// Shows the session's hint at its position; the session's Refreshed event (its dismissal)
        /// closes the popup, and Refresh detaches it once the popup has closed.
        /// </summary>
        public ArgumentHintPopup(AdvancedEditorPresenter editor, IEditorHintState hintState)
            : base(editor, hintState.Position)
        {
            _Session = hintState;
            Child = new ArgumentHintPopupPresenter(hintState);
            hintState.Refreshed += _Session_Dismissed;
            _Editor.PreviewPortableKeyboardEvent += _Editor_PreviewPortableKeyboardEvent;
        }

        /// <summary>
        /// An open completion popup is moved down by the hint's height plus 1, so the two do not
        /// overlap.
        /// </summary>
        protected override void HandleOpened()
        {
            base.HandleOpened();
            if (_Editor._ActiveCompletionPopup != null && Child is FrameworkElement child)
                _Editor._ActiveCompletionPopup.VerticalOffset += child.GetActualHeight() + 1;
        }

        /// <summary>
        /// Escape closes the popup. Up and Down move the hint only while no completion list is
        /// open, since completion claims those keys then.
        /// </summary>
        private void _Editor_PreviewPortableKeyboardEvent(object sender, KeyboardEventArgs e)
        {
            if (e is KeyboardEventArgs.KeyChord chord)
            {
                switch (chord.Key)
                {
                    case PortableKeyCode.Escape:
                        RequestClose();
                        e.SetHandled(true);
                        return;
                    case PortableKeyCode.Up:
                    case PortableKeyCode.Down:
                        if (_Editor._ActiveCompletionPopup == null)
                        {
                            if (_Session.TryMove(chord.Key == PortableKeyCode.Up ? -1 : 1))
                                e.SetHandled(true);
                        }
                        return;
                }
            }
        }

        private void _Session_Dismissed(object sender, EventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// Clears the editor's reference and stops intercepting keys.
        /// </summary>
        protected override void HandleClosed()
        {
            base.HandleClosed();
            _Editor._ActiveHintPopup = null;
            _Session.Refreshed -= _Session_Dismissed;
            _Session.Refresh();
            _Editor.PreviewPortableKeyboardEvent -= _Editor_PreviewPortableKeyboardEvent;
        }
    }

    /// <summary>
    /// Top-right overlay that closes itself through the editor when its content asks. Resizable
    /// content can be dragged wider from its left 5 px.
    /// </summary>
    private class PresentableOverlay : IDisposable
    {
        public IPresentableItem Controller;
        public FrameworkElement Control;
        private AdvancedEditorPresenter _Presenter;
        private DefaultKind _Slot;
        private Rect _LastRect;
        private double? _ResizeBase;

        public PresentableOverlay(AdvancedEditorPresenter presenter, IPresentableItem controller, FrameworkElement control, DefaultKind slot)
        {
            Controller = controller;
            Control = control;
            _Presenter = presenter;
            _Slot = slot;
            controller.RequestingClose += OnRequestingClose;
            if (Controller is IResizableOverlay)
            {
                Control.MouseMove += Control_MouseMove;
                Control.MouseDown += Control_MouseDown;
                Control.MouseUp += Control_MouseUp;
            }
        }

        private void Control_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_ResizeBase.HasValue)
            {
                _ResizeBase = null;
                e.SetMouseCapture(Control, false);
            }
        }

        private void Control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(Control);
            if (position.X > 0 && position.X < 5)
            {
                double width = Control.ActualWidth;
                // The resize base is the press X plus the current width. Example: pressing at 500
                // with width 200 gives 700; dragging to 450 then sets the width to 250.
                _ResizeBase = e.GetPosition(_Presenter).X + width;
                e.SetMouseCapture(Control, true);
            }
        }

        private void Control_MouseMove(object sender, MouseEventArgs e)
        {
            if (_ResizeBase.HasValue)
            {
                (Controller as IResizableOverlay).SetWidth(_ResizeBase.Value - e.GetPosition(_Presenter).X);
                _Presenter.InvalidateArrange();
                return;
            }

            Point position = e.GetPosition(Control);
            if (position.X > 0 && position.X < 5)
                Control.Cursor = Cursors.SizeWE;
            else
                Control.Cursor = null;
        }

        private void OnRequestingClose(object sender, EventArgs e)
        {
            // Only the overlay currently shown can remove itself.
            if (_Presenter._TopRightOverlay == this)
                _Presenter.ShowContentAsOverlay(_Slot, null);
        }

        public void Dispose()
        {
            Control.MouseMove -= Control_MouseMove;
            Control.MouseDown -= Control_MouseDown;
            Control.MouseUp -= Control_MouseUp;
            Controller.RequestingClose -= OnRequestingClose;
        }

        /// <summary>
        /// Measured within the space inside the right and bottom margins, then placed at the top
        /// right inside the margins, clamped to the control size. A zero desired size is not
        /// arranged.
        /// </summary>
        internal void Rearrange(System.Windows.Size size, BoxBounds margins)
        {
            Control.Measure(new System.Windows.Size(size.Width - margins.Right, size.Height - margins.Bottom));
            System.Windows.Size desired = Control.DesiredSize;
            if (desired.Width > 0 && desired.Height > 0)
            {
                double width = Math.Min(desired.Width, size.Width);
                double height = Math.Min(desired.Height, size.Height);
                Rect rect = new Rect(size.Width - margins.X - width, margins.Height, width, height);
                Control.Arrange(_LastRect = rect);
            }
        }
    }

    /// <summary>
    /// Shows content beside one line with a connector and a tag. Each layout pass repositions it,
    /// or hides it when the line is not rendered.
    /// </summary>
    private class LineLinkedOverlay : PortableSimpleControlWithChildren, IDisposable
    {
        private AdvancedEditorPresenter _Presenter;
        private IPresentableItem _Content;
        private readonly FrameworkElement _Element;
        private IEditorLine _PresentedLine;
        private LayoutMetrics _Metrics;
        private Rect _ElementRect;
        private System.Windows.Size _LastReportedElementSize;
        private int _PostLineContentMargin = 10;
        private int _TagTriangleWidth = 10;

        /// <summary>
        /// Adds itself to the editor's children; Dispose removes it again.
        /// </summary>
        public LineLinkedOverlay(AdvancedEditorPresenter presenter, IPresentableItem content, FrameworkElement element, IEditorLine presentedLine)
        {
            _Presenter = presenter;
            _Presenter.Children.Add(this);
            _Content = content;
            _Element = element;
            _PresentedLine = presentedLine;
            Children.Add(element);
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            // The height is capped. Example: 16 px lines and a limit of 10 lines allow 160 px.
            _Element.Measure(new System.Windows.Size(availableSize.Width, Math.Min(availableSize.Height, _Presenter.GlyphFactory.LineHeight * _Presenter.MaxLineAttachmentHeightInLines)));
            System.Windows.Size size = _Element.DesiredSize;
            if (_LastReportedElementSize != size)
            {
                _LastReportedElementSize = size;
                InvalidateVisual();
            }
            return size;
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            double width = Math.Min(finalSize.Width, _Element.DesiredSize.Width);
            // The left edge lies past the widest overlapped line end or the trigger line end, plus
            // the margin and the tag width, clamped to the width. Example: ends at 300 and 250
            // give 320.
            double left = Math.Min(Math.Max(_Metrics.MaxAffectedLineEndX, _Metrics.MaxTriggerLineX) + _PostLineContentMargin + _TagTriangleWidth, finalSize.Width);
            _ElementRect = new Rect(left, _Metrics.ElementTop, width, _Metrics.ElementHeight);
            _Element.Arrange(_ElementRect);
            return base.ArrangeOverride(finalSize);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The connector runs from just after the trigger line's end to the tag point, at the
            // element's marker height.
            DrawingContextExtensions.DrawHorizontalLine(drawingContext, new Pen(_Presenter.Foreground, 1), _Metrics.MaxTriggerLineX + _PostLineContentMargin, _ElementRect.Left - _TagTriangleWidth, _Metrics.ElementTop + _Metrics.CenterMarkerOffset, false);
            PathGeometry tag = ShapeGeometry.CreateTag(_ElementRect.Left - _TagTriangleWidth, _ElementRect.Top, _TagTriangleWidth, _ElementRect.Width, _ElementRect.Height, _ElementRect.Top + _Metrics.CenterMarkerOffset);
            drawingContext.DrawGeometry(_Presenter.Background, new Pen(_Presenter.Foreground, 1), tag);
        }

        public void Dispose()
        {
            _Presenter.Children.Remove(this);
        }

        /// <summary>
        /// Finds the line among the presented lines, centres the content on it, keeps it inside the
        /// text area, and records the widest end of any line the content overlaps.
        /// </summary>
        internal void OnLayoutPassCompleted(DocumentLayoutPass.PassSummary summary, Rect textArea)
        {
            bool found = false;
            List<LinePresenter> lines = summary.PresentedLines;
            for (int index = 0; index < (lines?.Count ?? 0); index++)
            {
                LinePresenter line = lines[index];
                if (line.Line != _PresentedLine)
                    continue;

                try
                {
                    this.SetVisibility(true);
                    int center = (int)(line.InlinePresenter.OffsetRelativeToEditor.Y + line.Height / 2);
                    double height = Math.Max(_Element.DesiredSize.Height, line.Height);
                    double top = center - height / 2;
                    // The bottom limit is applied last, so content taller than the area aligns to
                    // the bottom.
                    top = Math.Max(top, textArea.Top);
                    top = Math.Min(top, textArea.Bottom - height);
                    double triggerLineX = line.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX;
                    triggerLineX = Math.Min(triggerLineX, textArea.Width);
                    double maxLineEnd = 0;
                    // Scans upward and then downward from the line for as long as lines overlap
                    // the content's vertical span.
                    for (int i = index; i >= 0; i--)
                    {
                        LinePresenter other = lines[i];
                        if (other.InlinePresenter.OffsetRelativeToEditor.Y + other.Height < top)
                            break;
                        maxLineEnd = Math.Max(maxLineEnd, other.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX);
                    }
                    for (int i = index + 1; i < lines.Count; i++)
                    {
                        LinePresenter other = lines[i];
                        if (other.InlinePresenter.OffsetRelativeToEditor.Y > top + height)
                            break;
                        maxLineEnd = Math.Max(maxLineEnd, other.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX);
                    }

                    Arrange(textArea);
                    // Only a change in metrics triggers a relayout and a redraw.
                    var metrics = new LayoutMetrics((int)(center - top), triggerLineX, maxLineEnd, top - textArea.Top, height);
                    if (_Metrics != metrics)
                    {
                        _Metrics = metrics;
                        InvalidateArrange();
                        InvalidateVisual();
                    }
                    found = true;
                }
                catch when (_Presenter.CatchExceptions)
                {
                }
                break;
            }

            // Hidden when its line is not among the presented lines.
            if (!found)
                this.SetVisibility(false);
        }

        private record struct LayoutMetrics(int CenterMarkerOffset, double MaxTriggerLineX, double MaxAffectedLineEndX, double ElementTop, double ElementHeight);
    }
}
