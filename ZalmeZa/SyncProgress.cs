using MeldeTia;

public class SyncProgress
{
	public string Path;
	public long BytesDone, BytesTotal;
	public SyncStage Stage;
	/// <summary>
	/// Returns -1 when the total is zero instead of dividing by zero, letting callers show an
	/// indeterminate bar.
	/// </summary>
	public double Fraction { get { return BytesTotal == 0 ? -1 : (double)BytesDone / BytesTotal; } }
	public string StatusText
	{
		get
		{
			switch (Stage)
			{
			// Each SyncStage value stands for one sync stage; any other value falls back to a
			// generic text.
			case SyncStage.Initializing: return "Initializing...";
			case SyncStage.BuildingFileList: return "Building file list...";
			case SyncStage.TransferringFiles: return "Transferring files...";
			case SyncStage.UpdatingSymlinks: return "Updating symlinks...";
			case SyncStage.DeletingPreviousContents: return "Deleting previous contents...";
			default: return "Synchronizing...";
			}
		}
	}
}
