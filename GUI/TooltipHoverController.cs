/*
 * Shows a hover tooltip popup for a WPF element and manages syntax-coloured tooltip text.
 * TooltipHoverController records mouse moves, and a periodic timer checks how long the mouse has
 * stayed still. After the configured delay it raises TooltipRequested so handlers can supply
 * content and placement in TooltipRequestedEventArgs, then opens one Popup. The popup closes when
 * the mouse strays beyond a tolerance distance from its child. ColoredTextEntry computes its
 * coloured blocks on demand and recomputes them after ResetBlocks.
 */
using MeldeTia.Text;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

public class ColoredTextEntry : ColoredTextBase, INotifyPropertyChanged
{
	ColoredTextBlockCollection __ColoredBlocks;
	private bool _IsUpToDate;
	private TextFilterBase.ITextFilter _LanguageInfoProvider;
	private Type _ContextType;
	private int _Position;

	public ColoredTextEntry(string message) : base(message)
	{
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Highlights lazily on the first read after a reset and caches the result. A null provider
	/// gives null blocks.
	/// </summary>
	public virtual ColoredTextBlockCollection ColoredBlocks
	{
		get
		{	if (!_IsUpToDate)
			{	_IsUpToDate = true;
				__ColoredBlocks = _LanguageInfoProvider?.Highlight(Message, _ContextType, _Position, null);
			}
			return __ColoredBlocks;
		}
	}

	protected virtual void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	/// <summary>
	/// A null provider counts as a match. A message the provider rejects gives
	/// PartialResultsAvailable.
	/// </summary>
	public virtual SourceMatch ValidateSource(TextFilterBase.ITextFilter languageInfoProvider)
	{	if (languageInfoProvider != null && !languageInfoProvider.Matches(Message))
			return SourceMatch.PartialResultsAvailable;
		return SourceMatch.Success;
	}

	/// <summary>
	/// Marks the cache stale and raises a change, so bindings read ColoredBlocks again and
	/// highlighting runs with the new provider, context and position.
	/// </summary>
	internal void ResetBlocks(TextFilterBase.ITextFilter languageInfoProvider, Type contextType, int position)
	{	_IsUpToDate = false;
		_LanguageInfoProvider = languageInfoProvider;
		_ContextType = contextType;
		_Position = position;
		RaisePropertyChanged(nameof(ColoredBlocks));
	}
}

public class TooltipHoverController : IDisposable
{
	readonly FrameworkElement _Owner;
	private DispatcherTimerAdapter _HoverTimer;
	private DispatcherTimerAdapter _DelayedHoverTimer;
	private Popup _ToolTip;
	private MouseEventArgs _LastMouseArgs;
	private DateTime _LastMouseMove;
	private int _DelayMs;
	private int _ToleranceDistance;
	private DateTime _LastDirectionChange;
	private IDisposable _VisibilityMonitor;

	public int InitialShowDelay => ToolTipService.GetInitialShowDelay(_Owner);
	/// <summary>
	/// True while the mouse has moved with no button pressed since the last tooltip or mouse-down.
	/// Timer ticks do nothing while it is false.
	/// </summary>
	bool _IsOnSameDirection = true;
	public TooltipHoverController(FrameworkElement owner, int toleranceDistance = 30, int? delayMs = null)
	{	_Owner = owner;
		_ToleranceDistance = toleranceDistance;
		_Owner.PreviewMouseMove += OnOwnerMouseMove;
		_Owner.PreviewMouseDown += _Owner_PreviewMouseDown;
		_DelayMs = delayMs ?? InitialShowDelay;
		// The hover timer starts only if the owner is visible now; visibility changes enable or
		// disable it later.
		_HoverTimer = new DispatcherTimerAdapter(CalculateTimerIntervalForDelay(_DelayMs), OnTimerTick, _Owner.IsVisible, null, null);
		_VisibilityMonitor = PortableSimpleControl.MonitorVisibility(_Owner, OnVisibilityChanged);
	}

	/// <summary>
	/// Records the press time, so mouse moves in the following window are ignored and a click does
	/// not count as a hover.
	/// </summary>
	private void _Owner_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{	if(_IsOnSameDirection)
		{	_LastDirectionChange = DateTime.Now;
			_IsOnSameDirection = false;
		}
	}

	public void SetShowDelay(int? delayMs)
	{	int delay = delayMs ?? InitialShowDelay;
		if (delay == _DelayMs)
			return;
		_DelayMs = delay;
		_HoverTimer.Interval = TimeSpan.FromMilliseconds(CalculateTimerIntervalForDelay(delay));
	}

	/// <summary>
	/// Polls five times per delay, with a 50 ms floor. For example, a 500 ms delay polls every 100
	/// ms and a 200 ms delay every 50 ms.
	/// </summary>
	static int CalculateTimerIntervalForDelay(int delay)
	{	return Math.Max(50, delay / 5);
	}

	public event EventHandler<TooltipRequestedEventArgs> TooltipRequested;

	UIElement WrapToolTipForNoFocus(UIElement element)
	{
		return new Border() { Child = new ContentControl() { Content = element } };
	}

	/// <summary>
	/// Clearing the flag stops repeat tooltips until the mouse moves again. Handlers set the
	/// content; without a UIElement no popup opens.
	/// </summary>
	void ShowToolTip()
	{	
		_DelayedHoverTimer?.Stop();
		_DelayedHoverTimer = null;
		_IsOnSameDirection = false;

		if (!WpfExtensions.IsHovered(_Owner) || _LastMouseArgs == null)
			return;

		var args = new TooltipRequestedEventArgs(_LastMouseArgs, _Owner.IsKeyboardFocusWithin);
		TooltipRequested?.Invoke(this, args);
		OpenToolTipWindow(args.Content, args.Placement, args.KeepContentAsIs);
	}

	/// <summary>
	/// Only one popup exists at a time. _ToolTip is cleared only by its Closed event. Unless
	/// KeepContentAsIs is set, content is wrapped in a Border and ContentControl. PopupOpening runs
	/// before IsOpen so handlers can adjust it.
	/// </summary>
	private void OpenToolTipWindow(object data, TooltipPlacement data2, bool v)
	{	if (_ToolTip != null)
			return;
		if (data is UIElement element)
		{	_ToolTip = new Popup()
			{	PlacementTarget = _Owner,
				Child = v ? element : WrapToolTipForNoFocus(element),
				HorizontalOffset = 5,
				Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
				StaysOpen = false
			};
			if (data is IWindowCloseNotifier container)
				container.CloseRequested += (a, b) => { if (_ToolTip != null) _ToolTip.IsOpen = false; };
			// Absolute placement switches to RelativePoint mode. Relative placement keeps mouse
			// placement and replaces the default horizontal offset of 5.
			if (data2 is TooltipPlacement.AbsolutePlacement placement)
			{	var pt = placement.Offset;
				_ToolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
				_ToolTip.HorizontalOffset = pt.X;
				_ToolTip.VerticalOffset = pt.Y;
			}
			else if (data2 is TooltipPlacement.RelativePlacement e)
			{	_ToolTip.HorizontalOffset = e.Offset.X;
				_ToolTip.VerticalOffset = e.Offset.Y;
			}
			_ToolTip.PreviewMouseMove += OnToolTipMouseMove;
			_ToolTip.Closed += OnToolTipClosed;
			PopupOpening?.Invoke(_ToolTip);
			_ToolTip.IsOpen = true;
		}
	}

	/// <summary>
	/// Allows modifications on the tooltip before opening happens.
	/// </summary>
	public event Action<Popup> PopupOpening;

	public bool IsPopupOpen => _ToolTip?.IsOpen ?? false;

	public event EventHandler PopupClosed;

	private void OnToolTipMouseMove(object sender, MouseEventArgs e)
	{	
		if (_ToolTip?.IsOpen == true)
		{	var el = _ToolTip?.Child as FrameworkElement;
			if (el != null)
			{	var point = e.GetPosition(el);
				var tolerantSize = WpfExtensions.GetRenderSize(el);
				double x = 0, y = 0;
				// Measures how far the mouse is outside the child on each axis and closes when the
				// larger distance exceeds the tolerance. For example, with tolerance 30 a point at
				// (-40, 10) gives x = 40, so the popup closes.
				if (point.X < 0)
					x = -point.X;
				else if (point.X > tolerantSize.Width)
					x = point.X - tolerantSize.Width;

				if (point.Y < 0)
					y = -point.Y;
				else if (point.Y > tolerantSize.Height)
					y = point.Y - tolerantSize.Height;
				
				if (Math.Max(x, y) > _ToleranceDistance)
					_ToolTip.IsOpen = false;
			}
		}
	}

	private void OnTimerTick(object sender, EventArgs e)
	{	
		if (!_IsOnSameDirection || _ToolTip != null || _DelayedHoverTimer != null)
			return;
		// Waits until the mouse has been still for more than half the delay, then shows at once or
		// schedules the rest. For example, with a 500 ms delay, 300 ms still starts a 200 ms
		// one-shot timer, and 600 ms still shows immediately.
		int tolerance = (int)(DateTime.Now - _LastMouseMove).TotalMilliseconds;
		if (tolerance > _DelayMs/2)
		{	int delay = _DelayMs - tolerance;
			if (delay <= 0)
				ShowToolTip();
			else
			{	_DelayedHoverTimer?.Stop();
				_DelayedHoverTimer = new DispatcherTimerAdapter(delay, OnDelayTimerTick, true, null, null);
			}
		}
	}

	private void OnOwnerMouseMove(object sender, MouseEventArgs e)
	{
		// Moves are ignored while the left or right button is held, or until
		// TimeHelpers.HasElapsed reports 200 since the last mouse-down.
		if(!WpfExtensions.IsLeftButtonDown(e, _Owner) && !WpfExtensions.IsRightButtonDown(e, _Owner) && TimeHelpers.HasElapsed(_LastDirectionChange, 200))
		{	_LastMouseArgs = e;
			_LastMouseMove = DateTime.Now;
			_IsOnSameDirection = true;
		}
	}

	public void Dispose()
	{	_Owner.PreviewMouseMove -= OnOwnerMouseMove;
		_Owner.PreviewMouseDown -= _Owner_PreviewMouseDown;
		_VisibilityMonitor.Dispose();

		_HoverTimer?.Stop();
		_DelayedHoverTimer?.Stop();
		_DelayedHoverTimer = null;
	}

	public void ShowNow()
	{
		ShowToolTip();
	}

	private void OnVisibilityChanged(bool isVisible)
	{
		_HoverTimer.IsEnabled = isVisible;
	}

	private void OnToolTipClosed(object sender, EventArgs e)
	{	
		// Clearing the reference lets the next hover open a new popup.
		_ToolTip = null;
		PopupClosed?.Invoke(this, EventArgs.Empty);
	}

	private void OnDelayTimerTick(object sender, EventArgs e)
	{
		ShowToolTip();
	}
}

public class TooltipRequestedEventArgs : EventArgs
{
	/// <summary>
	/// Handlers set Content, Placement and KeepContentAsIs. The controller reads them after
	/// TooltipRequested returns.
	/// </summary>
	public readonly MouseEventArgs MouseArgs;
	public readonly bool IsKeyboardFocused;

	private bool _Reuse;
	private object _ToolTipData;
	private TooltipPlacement _Placement;

	public bool KeepContentAsIs
	{
		get { return _Reuse; }
		set { _Reuse = value; }
	}

	public object Content
	{
		get { return _ToolTipData; }
		set { _ToolTipData = value; }
	}

	public TooltipPlacement Placement
	{
		get { return _Placement; }
		set { _Placement = value; }
	}

	public TooltipRequestedEventArgs(MouseEventArgs sourceArgs, bool isKeyboardFocusWithin)
	{	MouseArgs = sourceArgs;
		IsKeyboardFocused = isKeyboardFocusWithin;
	}
}

public abstract class TooltipPlacement
{
	protected TooltipPlacement()
	{	
	}

	public class AbsolutePlacement : TooltipPlacement
	{
		public readonly Point Offset;

		public AbsolutePlacement(Point position)
		{	Offset = position;
		}
		public AbsolutePlacement(double x, double y)
		{	Offset = new Point(x, y);
		}
	}

	public class RelativePlacement : TooltipPlacement
	{
		public readonly Point Offset;

		public RelativePlacement(Point offset)
		{	Offset = offset;
		}

		public RelativePlacement(double x, double y)
		{	Offset = new Point(x, y);
		}
	}
}
