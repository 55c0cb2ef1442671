using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

/// <summary>
/// This file contains the necessary helper classes for collecting monitor information.
/// </summary>
public static class MonitorNative
{
	public struct NativeRect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
		public int Width { get { return Right - Left; } }
		public int Height { get { return Bottom - Top; } }
		internal Rect ToWpfRect()
		{
			return new Rect(Left, Top, Width, Height);
		}
	}
	private struct NativePoint
	{
		public int X;
		public int Y;
		public NativePoint(int x, int y)
		{
			this.X = x; this.Y = y;
		}
	}
	/// <summary>
	/// The layout must match the native monitor info structure field by field, and Size must hold
	/// its byte size before the call.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct MonitorInfo
	{
		public int Size;
		public NativeRect monitorRect;
		public NativeRect workRect;
		public uint flags;
	}
	/// <summary>
	/// Falls back to the nearest monitor, so a window or point off screen still yields a monitor.
	/// </summary>
	private const int MONITOR_DEFAULTTONEAREST = 0x00000002;
	[DllImport("user32", CharSet = CharSet.Auto)]
	private extern static bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo mi);
	[DllImport("user32.dll")]
	private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);
	[DllImport("user32.dll")]
	private static extern IntPtr MonitorFromPoint(NativePoint pt, int flags);
	public static MonitorInfo GetMonitorInfoForWindow(IntPtr handle)
	{
		IntPtr monitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
		MonitorInfo mi = new MonitorInfo();
		// The native call reads Size to know which structure version it was given.
		mi.Size = Marshal.SizeOf(typeof(MonitorInfo));
		GetMonitorInfo(monitor, ref mi);
		return mi;
	}

	/// <summary>
	/// Returns the monitor info for the specific x and y parameters.
	/// </summary>
	/// <param name="x">X</param>
	/// <param name="y">Y</param>
	/// <returns>Monitor information.</returns>
	public static MonitorInfo GetMonitorInfoForPoint(Int32 x, Int32 y)
	{
		NativePoint pt = new NativePoint(x, y);
		IntPtr monitor = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
		MonitorInfo mi = new MonitorInfo();
		mi.Size = Marshal.SizeOf(typeof(MonitorInfo));
		GetMonitorInfo(monitor, ref mi);
		return mi;
	}

	/// <summary>
	/// Returns the work area of the monitor showing the WPF Window.
	/// </summary>
	/// <param name="window">The window.</param>
	/// <returns>Work area, or null if there is no window.</returns>
	public static Rect? GetWorkAreaForWindow(Window window)
	{
		if (window == null)
			return null;
		WindowInteropHelper wih = new WindowInteropHelper(window);
		MonitorInfo minfo = GetMonitorInfoForWindow(wih.Handle);
		// The work area excludes task bars and is in device pixels, not DPI-scaled units.
		return minfo.workRect.ToWpfRect();
	}

	/// <summary>
	/// Returns the work area of the monitor showing the window of an element.
	/// </summary>
	/// <param name="el">Framework element.</param>
	/// <returns>Work area, or null if the element has no window.</returns>
	public static Rect? GetWorkAreaForElement(DependencyObject el)
	{
		// Returns null when the element is not hosted in a window.
		var window = Window.GetWindow(el);
		if (window == null)
			return null;
		return GetWorkAreaForWindow(window);
	}
}
