using System;
using System.IO;

/// <summary>
/// The operating system that the program runs on.
/// </summary>
public enum PlatformKind
{
	Windows,
	Linux,
	MacOS,
}

public static class HostPlatform
{
	public static readonly PlatformKind Current = Detect();

	public static PlatformKind CurrentPlatform => Current;

	/// <summary>
	/// Mono reports Unix for both Linux and macOS; macOS is told apart by its system folders.
	/// </summary>
	static PlatformKind Detect()
	{
		switch (Environment.OSVersion.Platform)
		{
			case PlatformID.Win32NT:
			case PlatformID.Win32S:
			case PlatformID.Win32Windows:
			case PlatformID.WinCE:
				return PlatformKind.Windows;
			case PlatformID.MacOSX:
				return PlatformKind.MacOS;
			default:
				return Directory.Exists("/System/Library/CoreServices") ? PlatformKind.MacOS : PlatformKind.Linux;
		}
	}
}
