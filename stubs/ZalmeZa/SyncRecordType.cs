/// <summary>
/// Stand-in: the record types of the file lists that the remote DravidorSync agent sends
/// (DravidorStreamReader reads them, RemoteFileSet and SyncEngine act on them). The agent is not
/// part of this project and cannot be had, so the byte values here are this stand-in's own; a
/// replacement agent must send the same ones.
/// </summary>
public enum SyncRecordType : byte
{
	RootDirectory = 1,
	DirectoryBody = 2,
	DirectoryError = 3,
	QueuedLinkToKnownDirectory = 4,
	QueuedLinkAsSubdirectory = 5,
	QueuedLinkToKnownFile = 6,
	QueuedLinkAsFile = 7,
	File = 8,
	EndOfSet = 9,
	IgnoredValue = 10,
	Subdirectory = 11,
	DirectoryLink = 12,
	UnreadableLink = 13,
	FileLink = 14,
	QueuedLink = 15,
	EndOfDirectory = 16,
	LinkToKnownDirectory = 17,
}
