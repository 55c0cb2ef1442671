/*
 * Declares the enumerations used by the SSH connection options, the quick-sync engine and the
 * settings screens, across three namespaces. Every member has an explicit number, so reordering
 * members keeps their values. Only some settings members carry a DisplayText attribute.
 */
namespace ManagedLibSSH2.Connections
{
	public enum AuthType
	{
		Password = 0,
		PublicKey = 1,
		OpenSSHKey = 2,
	}

	public enum PublicKeyType
	{
		Auto = 0,
		RSA = 1,
		DSA = 2,
	}
}

namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncAction
	{
		Include = 0,
		Exclude = 1,
	}

	public enum QuickSyncOverwriteTrigger
	{
		Always = 0,
		Stat = 1,
		LocalCache = 2,
		OnlyIfMissing = 3,
	}

	public enum QuickSyncWarningType
	{
		CannotCreateTargetDirectory = 0,
		CannotDeleteTargetFile = 1,
		CannotRemoveTargetDirectory = 2,
		CannotExpandRecursiveDirectorySymlink = 3,
		CreateSymlinkFailed = 4,
		CreateHardlinkFailed = 5,
		CopyFileFailed = 6,
		/// <summary>
		/// Warning values fall into two ranges: 0 through 6, then 128 upward, with no members in
		/// between.
		/// </summary>
		UnreadableSourceSymlink = 128,
		UnreadableRemoteDirectory = 129,
		UnreadableLocalDirectory = 130,
		CannotUpdateLocalFile = 131,
		CannotCreateTargetFile = 132,
		CannotReadRemoteFile = 133,
		CannotReadLocalFile = 134,
		StderrLine = 135,
		UnknownRemoteAction = 136,
		CannotStatLocalSymlink = 137,
		RemoteOutputCorrupt = 138,
		RemoteCommandFailed = 139,
		SkippingUnsupportedPath = 140,
		UsingSlowEngine = 141,
	}
}

namespace ManagedLibSSH2.Settings
{
	public enum BeepMode
	{
		None = 0,
		[DisplayText("Default system beep")]
		SystemBeep = 1,
		[DisplayText("Beep through PC speaker")]
		ConsoleBeep = 2,
		[DisplayText("Custom")]
		WaveFile = 3,
	}

	public enum HeaderOrientation
	{
		Top = 0,
		Left = 1,
		Right = 2,
		Bottom = 3,
	}

	public enum SmarTTYTheme
	{
		Dark = 0,
		Light = 1,
	}

	public enum VirtualTerminalMode
	{
		Ask = 0,
		Enabled = 1,
		Disabled = 2,
	}

	public enum XServerType
	{
		[DisplayText("Ask on first use")]
		Ask = 0,
		[DisplayText("vcxsrv (recommended)")]
		Vcxsrv = 1,
		[DisplayText("XMing (legacy)")]
		XMing = 2,
		/// <summary>
		/// Custom has no DisplayText attribute, unlike the other three members.
		/// </summary>
		Custom = 3,
	}
}
