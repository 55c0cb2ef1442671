/*
 * Carries sync warnings and errors from the QuickSync library to the caller as plain values and
 * turns them into one-line messages. A SyncWarning is built either directly or from a LabeledItem.
 * Its ToString joins a caption chosen from the warning kind, the quoted path and an optional
 * error-code suffix. SyncError wraps a warning with an optional exception and appends that
 * exception's message. PathEntry pairs a path with its FileStamp.
 */
using System;
using QS = ManagedLibSSH2.QuickSync;

public struct PathEntry
{
	public readonly string Path;
	public readonly FileStamp Info;
	public PathEntry(string path, FileStamp info)
	{
		Path = path;
		Info = info;
	}
}

public struct SyncWarning
{
	public QS.QuickSyncWarningType Kind;
	public string Path;
	public int ErrorCode;

	/// <summary>
	/// Maps the item's Label to the path and its Priority to the error code, and casts its Owner to
	/// the warning kind; the cast does not check that Owner is a defined value.
	/// </summary>
	public SyncWarning(LabeledItem item)
	{
		Path = item.Label;
		ErrorCode = item.Priority;
		Kind = (QS.QuickSyncWarningType)item.Owner;
	}

	public SyncWarning(QS.QuickSyncWarningType kind, string path, int errorCode)
	{
		Kind = kind;
		Path = path;
		ErrorCode = errorCode;
	}

	/// <summary>
	/// Empty when ErrorCode is 0, so a warning without a code ends right after the quoted path.
	/// </summary>
	public string ErrorCodeSuffix { get { if (ErrorCode == 0) return ""; else return string.Format(", error code {0}", ErrorCode); } }
	string Caption
	{
		get
		{
			switch (Kind)
			{
				case QS.QuickSyncWarningType.UnreadableRemoteDirectory:
					return "Unreadable remote directory";
				case QS.QuickSyncWarningType.UnreadableSourceSymlink:
					return "Unreadable symbolic link";
				case QS.QuickSyncWarningType.CannotCreateTargetDirectory:
					return "Failed to create target directory";
				case QS.QuickSyncWarningType.CannotDeleteTargetFile:
					return "Failed to delete target file";
				case QS.QuickSyncWarningType.CannotRemoveTargetDirectory:
					return "Failed to remove target directory";
				case QS.QuickSyncWarningType.CannotExpandRecursiveDirectorySymlink:
					return "Failed to expand directory symlink";
				case QS.QuickSyncWarningType.CreateSymlinkFailed:
					return "Failed to create symlink";
				case QS.QuickSyncWarningType.CreateHardlinkFailed:
					return "Failed to create hardlink";
				case QS.QuickSyncWarningType.CopyFileFailed:
					return "Failed to copy file";
				case QS.QuickSyncWarningType.UnreadableLocalDirectory:
					return "Unreadable local directory";
				case QS.QuickSyncWarningType.CannotUpdateLocalFile:
					return "Failed to update file";
				case QS.QuickSyncWarningType.CannotCreateTargetFile:
					return "Failed to create file";
				case QS.QuickSyncWarningType.CannotReadRemoteFile:
				case QS.QuickSyncWarningType.CannotReadLocalFile:
					return "Failed to read file";
				case QS.QuickSyncWarningType.StderrLine:
					return "Stderr line received";
				case QS.QuickSyncWarningType.UnknownRemoteAction:
					return "Unknown remote action";
				case QS.QuickSyncWarningType.CannotStatLocalSymlink:
					return "Failed to resolve local symlink";
				case QS.QuickSyncWarningType.RemoteOutputCorrupt:
					return "Remote output is corrupt";
				case QS.QuickSyncWarningType.RemoteCommandFailed:
					return "Remote command failed";
				case QS.QuickSyncWarningType.SkippingUnsupportedPath:
					return "Skipping unsupported path";
				case QS.QuickSyncWarningType.UsingSlowEngine:
					return "Using slow synchronization engine";
				// Kinds without a caption fall back to the enum member's name, or to the bare
				// number for undefined values.
				default:
					return Kind.ToString();
			}
		}
	}
	/// <summary>
	/// Example: CopyFileFailed with path "a/b" and code 13 gives "Failed to copy file 'a/b', error
	/// code 13".
	/// </summary>
	public override string ToString()
	{
		return Caption + " '" + Path + "'" + ErrorCodeSuffix;
	}
}

public class SyncError
{
	public SyncWarning Warning;
	public Exception Cause;

	public override string ToString()
	{
		string text = Warning.ToString();
		if (Cause != null)
			text = text + ": " + Cause.Message;
		return text;
	}
}
