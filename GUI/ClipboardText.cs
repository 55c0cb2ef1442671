/*
 * Reads and writes Unicode text on the Windows clipboard through user32 and kernel32 calls, using
 * the window that hosts a given WPF element as the clipboard owner. The Text property looks up
 * that window's handle on each access. It then hands the handle to TryGetText or SetText, which
 * open the clipboard, do the work and close it again in a finally block. The static helpers take
 * any object, act only when it is a FrameworkElement, and turn any exception into a false or null
 * result.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

public class ClipboardText : IClipboard
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseClipboard();

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(IntPtr hMem);
    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("user32.dll")]
    static extern IntPtr GetClipboardData(uint uFormat);
    [DllImport("user32.dll")]
    static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
    /// <summary>
    /// Standard Win32 clipboard format identifiers; this class uses only UnicodeText.
    /// </summary>
    private enum ClipboardFormat : uint
    {
        Text = 1,   // CF_TEXT
        Bitmap = 2, // CF_BITMAP
        MetaFilePicture = 3, // CF_METAFILEPICT
        SymbolicLink = 4,   // CF_SYLK
        DataInterchangeFormat = 5,   // CF_DIF
        Tiff = 6,	// CF_TIFF
        OemText = 7,	// CF_OEMTEXT
        DeviceIndependentBitmap = 8,	// CF_DIB
        Palette = 9,	// CF_PALETTE
        PenData = 10,  // CF_PENDATA
        Riff = 11,   // CF_RIFF
        WaveAudio = 12,  // CF_WAVE
        UnicodeText = 13,  // CF_UNICODETEXT
        EnhancedMetafile = 14,   // CF_ENHMETAFILE
        HardwareDrop = 15,   // CF_HDROP
        Locale = 16,  // CF_LOCALE
        DibV5 = 17,  // CF_DIBV5
        OwnerDisplay = 0x80, // CF_OWNERDISPLAY
        DisplayText = 0x81,// CF_DSPTEXT
        DisplayBitmap = 0x82, // CF_DSPBITMAP
        DisplayMetafile = 0x83,// CF_DSPMETAFILEPICT
        DisplayEnhancedMetafile = 0x8E // CF_DSPENHMETAFILE
    }

    FrameworkElement _Control;

    public ClipboardText(FrameworkElement control)
    {
        _Control = control;
    }

    /// <summary>
    /// Returns null for anything that is not a FrameworkElement, and the static helpers treat that
    /// as failure.
    /// </summary>
    public static ClipboardText FromElement(object target)
    {
        if(target is FrameworkElement fw)
            return new ClipboardText(fw);
        return null;
    }

    /// <summary>
    /// Any exception, such as SetText's failure to open the clipboard, is swallowed and reported as
    /// false.
    /// </summary>
    public static bool TrySetClipboardText(object target, string text)
    {
        try
        {
            var cb = FromElement(target);
            if(cb != null)
            {
                cb.Text = text;
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Null here means either failure or that the clipboard holds no Unicode text; callers cannot
    /// tell which.
    /// </summary>
    public static string GetClipboardText(object target)
    {
        try
        {
            var cb = FromElement(target);
            if(cb != null)
                return cb.Text;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns null without throwing when the clipboard cannot be opened or holds no CF_UNICODETEXT
    /// data.
    /// </summary>
    private static string TryGetText(IntPtr window)
    {
        IntPtr retval = IntPtr.Zero;
        if(!OpenClipboard(window))
            return null;
        try
        {
            IntPtr handle = GetClipboardData((uint)ClipboardFormat.UnicodeText);
            if(handle == IntPtr.Zero)
                return null;

            retval = GlobalLock(handle);
            // Reads UTF-16 characters up to the terminating null from the locked memory.
            return Marshal.PtrToStringUni(retval);
        }
        finally
        {
            // Runs on every exit after a successful open, including the early return for missing
            // data, so the clipboard is always closed again.
            if(retval != IntPtr.Zero)
                GlobalUnlock(retval);
            CloseClipboard();
        }
    }

    /// <summary>
    /// Unlike TryGetText, this throws InvalidOperationException with the Win32 error code when
    /// opening, emptying or setting fails. The clipboard is still closed in the finally block.
    /// </summary>
    private static void SetText(IntPtr window, string text)
    {
        if(!OpenClipboard(window))
            throw new InvalidOperationException("Cannot open clipboard, error " + Marshal.GetLastWin32Error());
        try
        {
            // Emptying the clipboard takes ownership for this window, which SetClipboardData
            // requires.
            if(!EmptyClipboard())
                throw new InvalidOperationException("EmptyClipboard() failed, error " + Marshal.GetLastWin32Error());
            if(text == null)
                text = "";

            // Allocates a null-terminated UTF-16 copy. When SetClipboardData succeeds the system
            // owns this memory, so it is freed here only on failure.
            IntPtr hMem = Marshal.StringToHGlobalUni(text);
            if(SetClipboardData((uint)ClipboardFormat.UnicodeText, hMem) == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hMem);
                throw new InvalidOperationException("Cannot set clipboard data, error" + Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// The host window is looked up on each access, so the element must already sit in a window.
    /// </summary>
    public string Text
    {
        get => TryGetText(new WindowInteropHelper(Window.GetWindow(_Control)).Handle);
        set => SetText(new WindowInteropHelper(Window.GetWindow(_Control)).Handle, value ?? "");
    }

    string IClipboard.Text { get => Text; set => Text = value; }
}
