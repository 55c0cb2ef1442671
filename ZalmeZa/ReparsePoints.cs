using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class ReparsePoints
{
	private const int FSCTL_SET_REPARSE_POINT = 0x000900a4;
	private const int FSCTL_GET_REPARSE_POINT = 0x000900a8;

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool DeviceIoControl(SafeFileHandle deviceHandle, uint ioControlCode, ref MountPointReparseBuffer inBuffer, int sizeOfInBuffer, IntPtr outbuffer, int sizeOfOutBuffer,
	out int bytesReturned,IntPtr overlapped);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool DeviceIoControl(SafeFileHandle deviceHandle, uint ioControlCode, ref SymbolicLinkReparseBuffer inBuffer, int sizeOfInBuffer, IntPtr outbuffer, int sizeOfOutBuffer,
		out int bytesReturned, IntPtr overlapped);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool DeviceIoControl(SafeFileHandle deviceHandle, uint ioControlCode, IntPtr inBuffer, int sizeOfInBuffer, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] buffer, int sizeOfBuffer, out int bytesReturned, IntPtr overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern SafeFileHandle CreateFile(string name, GenericAccess access, ShareMode share, IntPtr securityAttributes, CreationDisposition creationDisposition, FileFlags attributes, IntPtr templateFile);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, BestFitMapping = false)]
	internal static extern bool CreateDirectory(string path, IntPtr securityAttributes);

	public static void CreateJunction(string junctionPath, string targetDirectory)
	{
		// The target must already exist; it is made absolute before being stored.
		if (!Directory.Exists(targetDirectory))
			throw new Exception(targetDirectory + " does not exist.");

		targetDirectory = Path.GetFullPath(targetDirectory);
		// A junction is set on an existing empty directory.
		Directory.CreateDirectory(junctionPath);

		using (SafeFileHandle handle = CreateFile(junctionPath, GenericAccess.Write, ShareMode.Read | ShareMode.Write | ShareMode.Delete, IntPtr.Zero, CreationDisposition.OpenExisting, FileFlags.BackupSemantics | FileFlags.OpenReparsePoint, IntPtr.Zero))
		{
			if (handle.IsInvalid)
				throw new Win32Exception("Failed to open " + junctionPath);

			// Byte length of the four-character "\??\" prefix plus the target in UTF-16, e.g. a
			// 10-character target gives 8 + 20 = 28.
			ushort substituteLength = (ushort)(8 + targetDirectory.Length * 2);
			MountPointReparseBuffer buffer = new MountPointReparseBuffer
			{
				PathBuffer = @"\??\" + targetDirectory,
				ReparseTag = 0xA0000003,
				ReparseDataLength = (ushort)(substituteLength + 12),
				SubstituteNameOffset = 0,
				SubstituteNameLength = substituteLength,
				PrintNameOffset = (ushort)(substituteLength + 2),
				PrintNameLength = 0
			};

			int bytesReturned;
			// The 20 bytes cover the 8-byte header, 8 bytes of name fields and the two 2-byte
			// terminators.
			if (!DeviceIoControl(handle, FSCTL_SET_REPARSE_POINT, ref buffer, substituteLength + 20, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero))
				throw new Win32Exception("FSCTL_SET_REPARSE_POINT failed");
		}
	}

	public static void CreateSymbolicLink(string linkPath, string target, bool isDirectory)
	{
		// Directory links need an existing directory; file links are created by CreateFile below.
		if (isDirectory)
			CreateDirectory(linkPath, IntPtr.Zero);

		try
		{
			using (SafeFileHandle handle = CreateFile(linkPath, GenericAccess.Write, ShareMode.Read | ShareMode.Write | ShareMode.Delete, IntPtr.Zero, isDirectory ? CreationDisposition.OpenExisting : CreationDisposition.CreateAlways, FileFlags.BackupSemantics | FileFlags.OpenReparsePoint, IntPtr.Zero))
			{
				if (handle.IsInvalid)
					throw new Win32Exception("Failed to open " + linkPath);

				// The buffer holds the target twice: print name at offset 0, substitute name right
				// after it.
				ushort targetLength = (ushort)(target.Length * 2);
				SymbolicLinkReparseBuffer buffer = new SymbolicLinkReparseBuffer
				{
					PathBuffer = target + target,
					ReparseTag = 0xA000000C,
					ReparseDataLength = (ushort)(12 + targetLength * 2),
					SubstituteNameOffset = targetLength,
					SubstituteNameLength = targetLength,
					PrintNameOffset = 0,
					PrintNameLength = targetLength,
					Flags = 1
				};

				int bytesReturned;
				// 20 bytes is the header plus name fields and flags, followed by both copies of
				// the target.
				if (!DeviceIoControl(handle, FSCTL_SET_REPARSE_POINT, ref buffer, targetLength * 2 + 20, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero))
					throw new Win32Exception("FSCTL_SET_REPARSE_POINT failed");
			}
		}
		catch
		{
			// Only a file link created here is removed on failure; a directory link's directory is
			// left in place.
			if (!isDirectory)
				EpochTime.FileSystem.Delete(ExtendedPath.Wrap(linkPath), true, false);
			throw;
		}
	}

	public static KeyValuePair<string, bool> GetReparseTarget(string path)
	{
		using (SafeFileHandle handle = CreateFile(path, GenericAccess.Read, ShareMode.Read | ShareMode.Write | ShareMode.Delete, IntPtr.Zero, CreationDisposition.OpenExisting, FileFlags.BackupSemantics | FileFlags.OpenReparsePoint, IntPtr.Zero))
		{
			if (handle.IsInvalid)
				throw new Win32Exception();

			// 64 KB is enough for the largest reparse buffer the system returns.
			byte[] buffer = new byte[65536];
			int bytesReturned;
			if (!DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, buffer, buffer.Length, out bytesReturned, IntPtr.Zero))
				throw new Win32Exception();

			uint tag = BitConverter.ToUInt32(buffer, 0);
			if (tag == 0xA000000C)
			{
				// Symbolic link data has 4 extra flag bytes, so its path buffer starts at 20
				// rather than 16.
				int headerSize = 20;
				int offset = BitConverter.ToInt16(buffer, 8);
				int length = BitConverter.ToInt16(buffer, 10);
				int flags = BitConverter.ToInt32(buffer, 16);
				string target = Encoding.Unicode.GetString(buffer, headerSize + offset, length);
				if (target.StartsWith(@"\??\"))
					target = target.Substring(4);
				// The bool is true for a relative symbolic link and always false for junctions.
				return new KeyValuePair<string, bool>(target, (flags & 1) != 0);
			}

			if (tag == 0xA0000003)
			{
				int headerSize = 16;
				int offset = BitConverter.ToInt16(buffer, 8);
				int length = BitConverter.ToInt16(buffer, 10);
				string target = Encoding.Unicode.GetString(buffer, headerSize + offset, length);
				if (target.StartsWith(@"\??\"))
					target = target.Substring(4);
				return new KeyValuePair<string, bool>(target, false);
			}

			// Reparse points other than symbolic links and junctions are rejected.
			throw new Exception(string.Format("Unknown reparse tag: 0x{0:x8}", tag));
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct MountPointReparseBuffer
	{
		public uint ReparseTag;
		public ushort ReparseDataLength;
		public ushort Reserved;
		public ushort SubstituteNameOffset;
		public ushort SubstituteNameLength;
		public ushort PrintNameOffset;
		public ushort PrintNameLength;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16384)]
		public string PathBuffer;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct SymbolicLinkReparseBuffer
	{
		public uint ReparseTag;
		public ushort ReparseDataLength;
		public ushort Reserved;
		public ushort SubstituteNameOffset;
		public ushort SubstituteNameLength;
		public ushort PrintNameOffset;
		public ushort PrintNameLength;
		public uint Flags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16384)]
		public string PathBuffer;
	}

	[Flags]
	private enum GenericAccess : uint
	{
		Read = 0x80000000,
		Write = 0x40000000,
		Execute = 0x20000000,
		All = 0x10000000,
	}

	[Flags]
	private enum ShareMode : uint
	{
		None = 0x00000000,
		/// <summary>
		/// Enables subsequent open operations on an object to request read access.
		/// Otherwise, other processes cannot open the object if they request read access.
		/// If this flag is not specified, but the object has been opened for read access, the function fails.
		/// </summary>
		Read = 0x00000001,
		/// <summary>
		/// Enables subsequent open operations on an object to request write access.
		/// Otherwise, other processes cannot open the object if they request write access.
		/// If this flag is not specified, but the object has been opened for write access or has a file mapping with write access, the function fails.
		/// </summary>
		Write = 0x00000002,
		/// <summary>
		/// Enables subsequent open operations on an object to request delete access.
		/// Otherwise, other processes cannot open the object if they request delete access.
		/// If this flag is not specified, but the object has been opened for delete access, the function fails.
		/// </summary>
		Delete = 0x00000004
	}

	[Flags]
	private enum FileFlags : uint
	{
		ReadOnly = 0x00000001,
		Hidden = 0x00000002,
		SystemAttribute = 0x00000004,
		DirectoryAttribute = 0x00000010,
		Archive = 0x00000020,
		DeviceAttribute = 0x00000040,
		NormalAttribute = 0x00000080,
		Temporary = 0x00000100,
		Sparse = 0x00000200,
		ReparsePointAttribute = 0x00000400,
		Compressed = 0x00000800,
		Offline = 0x00001000,
		NotContentIndexed = 0x00002000,
		Encrypted = 0x00004000,
		WriteThrough = 0x80000000,
		Overlapped = 0x40000000,
		NoBuffering = 0x20000000,
		RandomAccess = 0x10000000,
		SequentialScan = 0x08000000,
		DeleteOnClose = 0x04000000,
		BackupSemantics = 0x02000000,
		PosixSemantics = 0x01000000,
		OpenReparsePoint = 0x00200000,
		OpenNoRecall = 0x00100000,
		FirstPipeInstance = 0x00080000
	}

	enum CreationDisposition : uint
	{
		/// <summary>
		/// Creates a new file. The function fails if a specified file exists.
		/// </summary>
		CreateNew = 1,
		/// <summary>
		/// Creates a new file, always.
		/// If a file exists, the function overwrites the file, clears the existing attributes, combines the specified file attributes,
		/// and flags with FILE_ATTRIBUTE_ARCHIVE, but does not set the security descriptor that the SECURITY_ATTRIBUTES structure specifies.
		/// </summary>
		CreateAlways = 2,
		/// <summary>
		/// Opens a file. The function fails if the file does not exist.
		/// </summary>
		OpenExisting = 3,
		/// <summary>
		/// Opens a file, always.
		/// If a file does not exist, the function creates a file as if dwCreationDisposition is CREATE_NEW.
		/// </summary>
		OpenAlways = 4,
		/// <summary>
		/// Opens a file and truncates it so that its size is 0 (zero) bytes. The function fails if the file does not exist.
		/// The calling process must open the file with the GENERIC_WRITE access right.
		/// </summary>
		TruncateExisting = 5
	}
}
