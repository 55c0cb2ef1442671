using System;
using System.Runtime.InteropServices;

public class ShellFileOperations
{
	[DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Auto)]
	static extern int SHFileOperation(ref FileOperationInfo info);

	static bool DeleteWithUndo(string path, FileOperationFlags flags)
	{
		try
		{
			// The From list must end with two null characters; AllowUndo sends the items to the
			// Recycle Bin.
			FileOperationInfo info = new FileOperationInfo { Operation = FileOperationType.Delete, From = path + "\0\0", Flags = FileOperationFlags.AllowUndo | flags };
			// The return code is ignored, so true means only that no exception was thrown.
			SHFileOperation(ref info);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public static bool MoveToRecycleBin(string path)
	{
		// No progress, confirmation or error dialogs are shown.
		return DeleteWithUndo(path, FileOperationFlags.Silent | FileOperationFlags.NoConfirmation | FileOperationFlags.NoErrorUi);
	}

	// Summary:
	//     Specifies the file operation to perform.
	public enum FileOperationType : uint
	{
		// Summary:
		//     Move file(s).
		Move = 0x0001,
		//
		// Summary:
		//     Copy file(s).
		Copy = 0x0002,
		//
		// Summary:
		//     Delete file(s).
		Delete = 0x0003,
		//
		// Summary:
		//     Rename file(s).
		Rename = 0x0004,
	}

	//
	// Summary:
	//     Specifies flags that control the file operation.
	[Flags]
	public enum FileOperationFlags : ushort
	{
		//
		// Summary:
		//     Do not display a progress dialog box.
		Silent = 0x0004,
		//
		// Summary:
		//     Do not ask the user to confirm selection in access or delete dialogs.
		NoConfirmation = 0x0010,
		//
		// Summary:
		//     Send removed files to the Recycle Bin.
		AllowUndo = 0x0040,
		NoConfirmMakeDirectory = 0x0100,
		//
		// Summary:
		//     Do not display a user interface if an error occurs.
		NoErrorUi = 0x0400,
		NoRecurseReparse = 0x4000,
	}

	/// <summary>
	/// Sequential layout must match the native shell structure the call expects.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	struct FileOperationInfo
	{
		public IntPtr WindowHandle;
		[MarshalAs(UnmanagedType.U4)]
		public FileOperationType Operation;
		public string From;
		public string To;
		public FileOperationFlags Flags;
		[MarshalAs(UnmanagedType.Bool)]
		public bool Aborted;
		public IntPtr NameMappings;
		public string ProgressTitle;
	}
}
