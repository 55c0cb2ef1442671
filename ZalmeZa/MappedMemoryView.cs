/*
 * Creates a shared-memory section backed by the paging file and named by the caller, maps a view
 * of it into this process, and copies bytes in and out of that view with bounds checks. The
 * constructor throws Win32Exception if either step fails. Dispose unmaps the view before it closes
 * the section handle. Every read or write addresses BaseAddress plus an offset that is checked
 * against Length.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

public class MappedMemoryView : IDisposable
{
	SafeFileHandle _MappingHandle;

	public const int FileMapWrite = 0x0002;
	public const int FileMapRead = 0x0004;
	public const int MapOptionEight = 0x0008;
	public const uint PageReadWrite = 0x0004;
	public const uint PageReadOnly = 0x0002;
	public const uint PageNoAccess = 0x0001;
	public readonly int Length;
	public readonly IntPtr BaseAddress;

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
	public static extern SafeFileHandle CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow,
		[MarshalAs(UnmanagedType.LPTStr)] string lpName);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern IntPtr MapViewOfFile(SafeFileHandle hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

	public MappedMemoryView(string name, int size, bool writable)
	{
		// A file handle of -1 asks for a section backed by the system paging file. The section is
		// always created read-write, which a writable view needs.
		_MappingHandle = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PageReadWrite, 0, (uint)size, name);
		if (_MappingHandle.IsInvalid)
			throw new Win32Exception(Marshal.GetLastWin32Error());

		BaseAddress = MapViewOfFile(_MappingHandle, (uint)(writable ? FileMapWrite | FileMapRead : FileMapRead), 0, 0, (UIntPtr)(ulong)size);
		if (BaseAddress == IntPtr.Zero)
			throw new Win32Exception(Marshal.GetLastWin32Error());
		Length = size;
	}

	public void Dispose()
	{
		UnmapViewOfFile(BaseAddress);
		_MappingHandle.Dispose();
	}

	public IntPtr OffsetAddress(int offset)
	{
		return new IntPtr(BaseAddress.ToInt64() + (uint)offset);
	}

	public byte[] ReadBytes(int offset, int size)
	{
		// The check rejects any span that ends past Length. For example, with Length 16, offset 12
		// and size 8 the span ends at 20, which exceeds 16, so the call throws.
		if (offset < 0 || size < 0 || offset > Length || offset + size > Length)
			throw new Exception(string.Format("Could not read mapped data of size {0} at {1}..{2}", Length, offset, offset + size));
		byte[] result = new byte[size];
		Marshal.Copy(OffsetAddress(offset), result, 0, size);
		return result;
	}

	public void WriteBytes(int offset, byte[] data, int fromIndex = 0, int size = -1)
	{
		// A negative size means copy from fromIndex to the end of data.
		if (size < 0)
			size = data.Length - fromIndex;
		if (offset < 0 || size < 0 || offset > Length || offset + size > Length)
			throw new Exception(string.Format("Could not write mapped data of size {0} at {1}..{2}", Length, offset, offset + size));
		Marshal.Copy(data, fromIndex, OffsetAddress(offset), size);
	}
}
