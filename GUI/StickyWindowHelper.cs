/*
 * Extends AppHost so that WPF windows it shows get a native Win32 owner window, which keeps them
 * above that owner, and shows message boxes through MessageBoxAdapter. CreateWindowEntry wraps
 * every window in an OwnerWindowHandler, and ShowWindow asks that handler to apply the workaround
 * mode before the base shows the window. In Win32 mode the handler picks an owner among the
 * current thread's visible, enabled windows. Subscribers of WindowSelectionRequested may override
 * that pick. Each handler also starts a short timer once the window's native handle exists, and on
 * the first tick brings the window to the foreground if it is not already active.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.WPF.AttachedProperties;
using Dravidor.GUI.WPF.AttachedProperties.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

public class StickyWindowHelper : AppHost
{
	public StickyWindowHelper(string name, System.Reflection.Assembly assembly, string resourcePath) : base(name, assembly, resourcePath)
	{
	}

	/// <summary>
	/// Null until InitializeStyleTracking runs. After that, AddStyleName appends each name
	/// delivered through MessageRaised.
	/// </summary>
	internal System.Collections.Generic.List<string> StyleNames;

	/// <summary>
	/// Runs at most once. The null check keeps the list and the MessageRaised subscription from
	/// being created twice, which would record every name twice.
	/// </summary>
	public void InitializeStyleTracking()
	{
		if (StyleNames != null)
			return;
		StyleNames = new System.Collections.Generic.List<string>();
		MessageRaised += AddStyleName;
	}

	/// <summary>
	/// Subscribers can replace the owner choice through the args' Handle. An exception from a
	/// handler yields Zero, which ChooseOwnerWindow treats as no suggestion and falls back to its
	/// own candidate.
	/// </summary>
	private System.IntPtr SuggestOwnerWindow(System.IntPtr[] windows, System.IntPtr defaultWindow)
	{
		try
		{
			var e = new WindowHandlesEventArgs(windows, defaultWindow);
			WindowSelectionRequested?.Invoke(this, e);
			return e.Handle;
		}
		catch
		{
			return System.IntPtr.Zero;
		}
	}

	public event System.EventHandler<WindowHandlesEventArgs> WindowSelectionRequested;

	/// <summary>
	/// ShowMessage always returns a value, so this nullable result is never null.
	/// </summary>
	public override EditOperation? GetOptionalResult(MessageBoxRequest request)
	{
		return MessageBoxAdapter.ShowMessage(request);
	}

	/// <summary>
	/// Does nothing unless the current AppHost is a StickyWindowHelper and the window's entry is an
	/// OwnerWindowHandler. The null-conditional chain stops at the first miss.
	/// </summary>
	internal static void ApplyWorkaroundMode(System.Windows.Window window, WindowOrderWorkaroundMode mode)
	{
		((AppHost.Current as StickyWindowHelper)?.GetWindowEntry(window) as OwnerWindowHandler)?.ApplyOwnerWorkaround(mode);
	}

	/// <summary>
	/// The style branch applies the attached workaround mode, and the other branch applies the
	/// Win32 owner workaround, before the base shows the window.
	/// </summary>
	public override Nullable<bool> ShowWindow(System.Windows.Window window)
	{
		if (window.Style != null)
		{
			// ApplyOwnerWorkaround acts only on Win32, so any other attached mode leaves the owner
			// unchanged.
			var mode = WindowOrderWorkaround.GetWorkaroundMode(window);
			(GetWindowEntry(window) as OwnerWindowHandler)?.ApplyOwnerWorkaround(mode);
		}
		else
			(GetWindowEntry(window) as OwnerWindowHandler)?.ApplyOwnerWorkaround(WindowOrderWorkaroundMode.Win32);
		return base.ShowWindow(window);
	}

	protected override bool HasNoOwner(System.Windows.Window window)
	{
		// A window counts as ownerless only when the base agrees and no workaround mode is
		// attached to it.
		return base.HasNoOwner(window) && WindowOrderWorkaround.GetWorkaroundMode(window) == WindowOrderWorkaroundMode.None;
	}

	/// <summary>
	/// Every window entry this host creates is an OwnerWindowHandler.
	/// </summary>
	protected override AppHost.WindowEntry CreateWindowEntry(System.Windows.Window window)
	{
		return new OwnerWindowHandler(this, window);
	}

	private static bool IsVisibleAndEnabled(System.IntPtr handle)
	{
		// Reads the style word (index -16, the same value as GwlStyle) and masks the Visible and
		// Disabled bits. Only Visible set with Disabled clear passes: 0x10C00000 gives true, while
		// 0x18C00000 gives false.
		if (((long)NativeMethods.GetWindowLong(handle, -16)
				& ((long)NativeMethods.WindowStyleFlags.Visible | (long)NativeMethods.WindowStyleFlags.Disabled)) ==
				(long)NativeMethods.WindowStyleFlags.Visible)
			return true;
		return false;
	}

	internal static void ReportError(System.Exception exception)
	{
		AppHost.ReportException(exception);
	}

	internal static void ReportToCurrent(System.Exception exception, string message)
	{
		AppHost.ReportToCurrent(exception, message);
	}

	public void OnStyleLoaded(string styleName)
	{
		RaiseMessage(styleName);
	}

	public static void LoadStickyStyles(AppHost host)
	{
		host.ThemeStyler.AddPackResource(typeof(StickyWindowHelper).Assembly, "Styles/StickyStyles.xaml");
	}

	private void AddStyleName(string styleName)
	{
		StyleNames.Add(styleName);
	}


	/// <summary>
	/// Per-window entry that subscribes to the window's lifecycle events in its constructor and
	/// removes those subscriptions again in Window_Closed.
	/// </summary>
	private class OwnerWindowHandler : AppHost.WindowEntry
	{

		/// <summary>
		/// One-shot timer. Window_SourceInitialized creates it, and it is stopped and cleared after
		/// its first tick or when the window closes.
		/// </summary>
		System.Windows.Threading.DispatcherTimer _activationTimer;
		/// <summary>
		/// Set to the current time on Activated and reset to the default DateTime on Deactivated.
		/// </summary>
		System.DateTime _lastActivationTime;

		public OwnerWindowHandler(AppHost host, System.Windows.Window window) : base(host, window)
		{
			Window.SourceInitialized += new System.EventHandler(Window_SourceInitialized);
			Window.Closed += new System.EventHandler(Window_Closed);
			Window.Activated += new System.EventHandler(Window_Activated);
			Window.Deactivated += new EventHandler(Window_Deactivated);
			IsTracked = true;
		}

		void StopActivationTimer()
		{
			_activationTimer?.Stop();
			_activationTimer = null;
		}

		/// <summary>
		/// Forces the window to the foreground only while the timer is still live and the window is
		/// not already active. Win32 failures are swallowed, and the timer is stopped either way.
		/// </summary>
		void ActivationTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				var helper = new WindowInteropHelper(Window);
				var activeWindow = NativeMethods.GetActiveWindow();
				if (_activationTimer != null && activeWindow != helper.Handle)
				{
					NativeMethods.SetForegroundWindow(helper.Handle);
				}
			}
			catch
			{
			}

			StopActivationTimer();
		}

		void Window_Activated(object sender, EventArgs e)
		{
			_lastActivationTime = System.DateTime.Now;
		}

		void Window_Deactivated(object sender, EventArgs e)
		{
			_lastActivationTime = new System.DateTime();
		}

		/// <summary>
		/// Order of preference: first the thread's active window if it is not topmost, then the
		/// only visible, enabled window of the thread. After that comes the host's suggestion if it
		/// is one of those windows, then a single captionless window, and finally the largest
		/// window by area.
		/// </summary>
		protected IntPtr ChooseOwnerWindow()
		{
			var collector = new WindowHandleCollector();

			Notify("Determining the top-level window to show a WPF popup...");
			var activeWindow = NativeMethods.GetActiveWindow();
			if (activeWindow != IntPtr.Zero && ((long)NativeMethods.GetWindowLong(activeWindow, NativeMethods.GwlExStyle) & NativeMethods.WsExTopmost) == 0)
			{
				Notify(string.Format("GetActiveWindow() returned {0:x}. Will use it.", (ulong)(long)activeWindow));
				return activeWindow;
			}

			collector.WindowHandles = new System.Collections.Generic.List<IntPtr>();
			// Lists only this thread's top-level windows that pass IsVisibleAndEnabled. If none
			// are found, every later step yields Zero and no owner is set.
			NativeMethods.EnumThreadWindows(NativeMethods.GetCurrentThreadId(), new NativeMethods.EnumWindowsProc(collector.CollectVisibleWindow), System.IntPtr.Zero);
			if (collector.WindowHandles.Count == 1)
			{
				Notify(string.Format("Found a single visible window that is not disabled({0:x}). Will use it.", (ulong)(long)collector.WindowHandles[0]));
				return collector.WindowHandles[0];
			}

			Notify(string.Format("Found {0} visible windows. Analyzing...", collector.WindowHandles.Count));
			long largestArea = 0;
			IntPtr result = System.IntPtr.Zero;

			System.Collections.Generic.List<IntPtr> candidateParents = new System.Collections.Generic.List<IntPtr>();

			foreach (var h in collector.WindowHandles)
			{
				NativeMethods.NativeRect r;
				if (NativeMethods.GetWindowRect(h, out r))
				{
					// Area is a long product, so large rectangles cannot overflow int; 1920 by
					// 1080 gives 2073600. Zero-area windows are skipped entirely, including the
					// caption test below.
					var area = r.Width * r.Height;
					if (area == 0)
						continue;

					if (area > largestArea)
					{
						largestArea = area;
						result = h;
					}
				}

				// Caption covers two style bits, and a window with neither bit set is a
				// captionless candidate. Exactly one such window overrides the largest-area pick.
				if (((long)NativeMethods.GetWindowLong(h, NativeMethods.GwlStyle) & (long)NativeMethods.WindowStyleFlags.Caption) == 0)
					candidateParents.Add(h);
			}

			var candidate = result;
			if (candidateParents.Count == 1)
				candidate = candidateParents[0];

			var host = App as StickyWindowHelper;
			var suggested = host == null ? System.IntPtr.Zero : host.SuggestOwnerWindow(collector.WindowHandles.ToArray(), candidate);
			Notify(string.Format("GUI host suggests using {0:x}", (ulong)(long)suggested));
			// A suggestion outside the enumerated list is discarded, so a suggested owner is
			// always one of this thread's visible, enabled windows.
			if (suggested != System.IntPtr.Zero && !collector.WindowHandles.Contains(suggested))
			{
				Notify("Suggested window is not included in the original list. Reverting...");
				suggested = System.IntPtr.Zero;
			}

			if (suggested == IntPtr.Zero)
			{
				Notify(string.Format("Defaulting to {0:x}.", (ulong)(long)candidate));
				suggested = candidate;
			}

			Notify(string.Format("Will show the dialog on top of {0:x}.", (ulong)(long)suggested));

			return suggested;
		}


		/// <summary>
		/// Only Win32 mode does anything here. An existing owner that is still visible and enabled
		/// is kept. A failure to set Owner is ignored and leaves the previous owner in place.
		/// </summary>
		public void ApplyOwnerWorkaround(WindowOrderWorkaroundMode value)
		{
			if (value == WindowOrderWorkaroundMode.Win32)
			{
				var hi = new WindowInteropHelper(Window);
				if (hi.Owner != IntPtr.Zero && IsVisibleAndEnabled(hi.Owner))
					return;

				var nativeOwner = ChooseOwnerWindow();
				if (nativeOwner != IntPtr.Zero)
				{
					try
					{
						hi.Owner = nativeOwner;
					}
					catch
					{
					}
				}
			}
		}

		void Window_Closed(object sender, EventArgs e)
		{
			// EndScope pairs with the Enter call in Window_SourceInitialized. Removing handlers
			// with new delegate instances works because delegates compare equal by target and
			// method.
			EndScope();
			Window.SourceInitialized -= new System.EventHandler(Window_SourceInitialized);
			Window.Closed -= new System.EventHandler(Window_Closed);
			Window.Activated -= new EventHandler(Window_Activated);
			Window.Deactivated -= new EventHandler(Window_Deactivated);
			StopActivationTimer();
		}

		void Window_SourceInitialized(object sender, EventArgs e)
		{
			// Any earlier timer is stopped first so that only one is live at a time. The new timer
			// fires once, 200 ms later.
			Enter();
			StopActivationTimer();

			_activationTimer = new DispatcherTimer();
			_activationTimer.Interval = TimeSpan.FromMilliseconds(200);
			_activationTimer.IsEnabled = true;
			_activationTimer.Tick += new EventHandler(ActivationTimer_Tick);
		}

		private sealed class WindowHandleCollector
		{
			public System.Collections.Generic.List<IntPtr> WindowHandles;

			/// <summary>
			/// Returns true for every window so EnumThreadWindows keeps enumerating, and keeps only
			/// windows that pass IsVisibleAndEnabled. WindowHandles must be assigned before the
			/// enumeration starts.
			/// </summary>
			internal bool CollectVisibleWindow(IntPtr hWnd, IntPtr lParam)
			{
				if (IsVisibleAndEnabled(hWnd))
					WindowHandles.Add(hWnd);
				return true;
			}
		}
	}


	private static class NativeMethods
	{
		public const int GwlStyle = -16;
		public const int GwlExStyle = -20;
		/// <summary>
		/// Equals ExtendedWindowStyles.Topmost and is tested against the extended style read with
		/// GwlExStyle.
		/// </summary>
		public const int WsExTopmost = 8;

		public struct NativeRect
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
			/// <summary>
			/// Returned as long so that Width times Height is computed in 64 bits.
			/// </summary>
			public long Width
			{
				get
				{
					return Right - Left;
				}
			}

			public long Height
			{
				get
				{
					return Bottom - Top;
				}
			}
		}

		[DllImport("kernel32.dll")]
		[PreserveSig]
		public static extern uint GetCurrentThreadId();

		public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern bool EnumThreadWindows(uint dwThreadId,
			EnumWindowsProc lpfn, IntPtr lParam);

		[PreserveSig]
		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rc);

		[DllImport("user32.dll")]
		public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		public static extern IntPtr GetActiveWindow();

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowInfo(IntPtr hwnd, ref NativeWindowInfo pwi);

		[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
		public static extern IntPtr GetParent(IntPtr hWnd);

		/// <summary>
		/// Capacity sets the buffer size passed as nMaxCount, so titles that do not fit, terminator
		/// included, are cut off. The return value is ignored, and a failed call yields an empty
		/// string.
		/// </summary>
		public static string GetWindowTitle(IntPtr hWnd, int maxLength = 1024)
		{
			var builder = new StringBuilder();
			builder.Capacity = maxLength;
			GetWindowText(hWnd, builder, builder.Capacity);
			return builder.ToString();
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct NativeWindowInfo
		{
			public int Size;
			public NativeRect WindowRect;
			public NativeRect ClientRect;
			public int Style;
			public int ExStyle;
			public uint WindowStatus;
			public uint BorderWidth;
			public uint BorderHeight;
			public ushort WindowType;
			public ushort CreatorVersion;
		};

		public enum WindowStyleFlags : uint
		{
			Border = 0x00800000,
			Caption = 0x00C00000,
			Child = 0x40000000,
			ClipChildren = 0x02000000,
			ClipSiblings = 0x04000000,
			Disabled = 0x08000000,
			DialogFrame = 0x00400000,
			MinimizeBox = 0x00020000,
			HScroll = 0x00100000,
			Maximize = 0x01000000,
			MaximizeBox = 0x00010000,
			Minimize = 0x20000000,
			MinimizeBoxAlt = 0x00020000,
			None = 0x00000000,
			OverlappedWindow = 0x00CF0000,
			Popup = 0x80000000,
			PopupWindow = 0x80880000,
			SizeBox = 0x00040000,
			SysMenu = 0x00080000,
			MaximizeBoxAlt = 0x00010000,
			Visible = 0x10000000,
			VScroll = 0x00200000,
		}

		public enum ExtendedWindowStyles : uint
		{
			AcceptFiles = 0x00000010,
			AppWindow = 0x00040000,
			ClientEdge = 0x00000200,
			Composited = 0x02000000,
			ContextHelp = 0x00000400,
			ControlParent = 0x00010000,
			DialogModalFrame = 0x00000001,
			Layered = 0x00080000,
			LayoutRtl = 0x00400000,
			LeftAligned = 0x00000000,
			LeftScrollBar = 0x00004000,
			LtrReading = 0x00000000,
			MdiChild = 0x00000040,
			NoActivate = 0x08000000,
			NoInheritLayout = 0x00100000,
			NoParentNotify = 0x00000004,
			SunkenEdges = 0x00000300,
			ToolTopmost = 0x00000188,
			Right = 0x00001000,
			Unspecified = 0x00000000,
			RtlReading = 0x00002000,
			StaticEdge = 0x00020000,
			ToolWindow = 0x00000080,
			Topmost = 0x00000008,
			Transparent = 0x00000020,
			WindowEdge = 0x00000100,
		}

		/// <summary>
		/// Enum.GetValues yields members in ascending unsigned order, and each matched member's
		/// bits are cleared. Zero-valued members therefore always match, and narrower masks are
		/// consumed first: 0x00C00000 gives "None DialogFrame Border ", and Caption no longer
		/// matches.
		/// </summary>
		public static string FlagsToString(uint value, Type flagsType)
		{
			var result = new StringBuilder();
			foreach (var s in Enum.GetValues(flagsType))
			{
				uint val = Convert.ToUInt32(s);
				if ((value & val) == val)
				{
					value &= ~val;
					result.Append(string.Format("{0} ", s));
				}
			}

			return result.ToString();
		}

		public static string WindowStyleToString(uint style)
		{
			return FlagsToString(style, typeof(WindowStyleFlags));
		}
	}
}
