using MeldeTia;

public class SyncProgress
{
	public string Path;
	public long BytesDone, BytesTotal;
	public Priority3 Stage;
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
			// Each Priority3 value stands for one sync stage; any other value falls back to a
			// generic text.
			case Priority3.Low: return "Initializing...";
			case Priority3.Normal: return "Building file list...";
			case Priority3.High: return "Transferring files...";
			case Priority3.Urgent: return "Updating symlinks...";
			case Priority3.Critical: return "Deleting previous contents...";
			default: return "Synchronizing...";
			}
		}
	}
}
