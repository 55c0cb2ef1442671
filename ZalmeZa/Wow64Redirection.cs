/*
 * While an instance lives, WOW64 file system redirection is turned off for the calling thread, and
 * Dispose restores it. This happens only when the process runs under WOW64. Errors are swallowed
 * in both steps, so creation and disposal never throw. The instance should be created and disposed
 * on the same thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

public class Wow64Redirection : IDisposable
{
	private IntPtr OldValue;
	private bool Suppress;

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
	public static extern bool IsWow64Process([In] IntPtr hProcess, [Out, MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool Wow64DisableWow64FsRedirection(out IntPtr OldValue);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool Wow64RevertWow64FsRedirection(IntPtr OldValue);

	private static IntPtr DisableWow64()
	{
		IntPtr OldValue;
		Wow64DisableWow64FsRedirection(out OldValue);
		return OldValue;
	}

	private static void RevertWow64(IntPtr OldValue)
	{
		Wow64RevertWow64FsRedirection(OldValue);
	}

	public static bool IsRunningInWow64()
	{
		bool b;
		IsWow64Process(Process.GetCurrentProcess().Handle, out b);
		return b;
	}

	public Wow64Redirection()
	{
		try
		{
			if (IsRunningInWow64())
			{
				OldValue = DisableWow64();
				// Suppress records that redirection was actually disabled, so Dispose reverts only
				// in that case.
				Suppress = true;
			}
		}
		catch { }
	}

	public void Dispose()
	{
		try
		{
			if(Suppress)
				RevertWow64(OldValue);
		}
		catch { }
	}

	/// <summary>
	/// True for a 64-bit process or for a 32-bit process running on 64-bit Windows.
	/// </summary>
	public static bool Is64BitProcess()
	{
		return IntPtr.Size == 8 || IsRunningInWow64();
	}
}
