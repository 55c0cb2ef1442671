/*
 * Defines the exceptions raised by the SSH layer and the upload target they describe.
 * Libssh2Exception turns a native negative error code into its symbolic name. UploadException
 * builds its message from an UploadTarget and a JobStatus, and CreateError rebuilds it with a
 * project name. PtyRequestException wraps a Libssh2Exception from a failed PTY request.
 */
using System;

internal class Libssh2Exception : Exception
{
	int _errorCode;

	/// <summary>
	/// Ordered so that entry i names native error code -(i + 1); the 45 entries cover codes -1
	/// through -45.
	/// </summary>
	static readonly string[] ErrorNames =
	{
		"LIBSSH2_ERROR_SOCKET_NONE",
		"LIBSSH2_ERROR_BANNER_RECV",
		"LIBSSH2_ERROR_BANNER_SEND",
		"LIBSSH2_ERROR_INVALID_MAC",
		"LIBSSH2_ERROR_KEX_FAILURE",
		"LIBSSH2_ERROR_ALLOC",
		"LIBSSH2_ERROR_SOCKET_SEND",
		"LIBSSH2_ERROR_KEY_EXCHANGE_FAILURE",
		"LIBSSH2_ERROR_TIMEOUT",
		"LIBSSH2_ERROR_HOSTKEY_INIT",
		"LIBSSH2_ERROR_HOSTKEY_SIGN",
		"LIBSSH2_ERROR_DECRYPT",
		"LIBSSH2_ERROR_SOCKET_DISCONNECT",
		"LIBSSH2_ERROR_PROTO",
		"LIBSSH2_ERROR_PASSWORD_EXPIRED",
		"LIBSSH2_ERROR_FILE",
		"LIBSSH2_ERROR_METHOD_NONE",
		"LIBSSH2_ERROR_AUTHENTICATION_FAILED",
		"LIBSSH2_ERROR_PUBLICKEY_UNVERIFIED",
		"LIBSSH2_ERROR_CHANNEL_OUTOFORDER",
		"LIBSSH2_ERROR_CHANNEL_FAILURE",
		"LIBSSH2_ERROR_CHANNEL_REQUEST_DENIED",
		"LIBSSH2_ERROR_CHANNEL_UNKNOWN",
		"LIBSSH2_ERROR_CHANNEL_WINDOW_EXCEEDED",
		"LIBSSH2_ERROR_CHANNEL_PACKET_EXCEEDED",
		"LIBSSH2_ERROR_CHANNEL_CLOSED",
		"LIBSSH2_ERROR_CHANNEL_EOF_SENT",
		"LIBSSH2_ERROR_SCP_PROTOCOL",
		"LIBSSH2_ERROR_ZLIB",
		"LIBSSH2_ERROR_SOCKET_TIMEOUT",
		"LIBSSH2_ERROR_SFTP_PROTOCOL",
		"LIBSSH2_ERROR_REQUEST_DENIED",
		"LIBSSH2_ERROR_METHOD_NOT_SUPPORTED",
		"LIBSSH2_ERROR_INVAL",
		"LIBSSH2_ERROR_INVALID_POLL_TYPE",
		"LIBSSH2_ERROR_PUBLICKEY_PROTOCOL",
		"LIBSSH2_ERROR_EAGAIN",
		"LIBSSH2_ERROR_BUFFER_TOO_SMALL",
		"LIBSSH2_ERROR_BAD_USE",
		"LIBSSH2_ERROR_COMPRESS",
		"LIBSSH2_ERROR_OUT_OF_BOUNDARY",
		"LIBSSH2_ERROR_AGENT_PROTOCOL",
		"LIBSSH2_ERROR_SOCKET_RECV",
		"LIBSSH2_ERROR_ENCRYPT",
		"LIBSSH2_ERROR_BAD_SOCKET",
	};

	public Libssh2Exception(int errorCode)
		: base("LIBSSH2 returned " + GetErrorName(errorCode))
	{
		_errorCode = errorCode;
	}

	/// <summary>
	/// The message text is appended directly after the error name.
	/// </summary>
	public Libssh2Exception(int errorCode, string message)
		: base(GetErrorName(errorCode) + message)
	{
		_errorCode = errorCode;
	}

	public static string GetErrorName(int errorCode)
	{
		// Maps -1 to index 0 and -37 to index 36, which is LIBSSH2_ERROR_EAGAIN. Zero, positive
		// codes and codes below -45 fall outside the table and get the generic text, for example
		// "LIBSSH2 Error 0".
		int index = -errorCode - 1;
		if (index >= 0 && index < ErrorNames.Length)
			return ErrorNames[index];
		return string.Format("LIBSSH2 Error {0}", errorCode);
	}
}

public struct UploadTarget
{
	public readonly string Path;
	public readonly string Host;
	public readonly string UserName;

	public UploadTarget(string path, string host, string userName)
	{
		Path = path;
		Host = host;
		UserName = userName;
	}
}

public class UploadException : Exception, IErrorFactory
{
	public readonly UploadTarget Target;
	public readonly JobStatus Reason;

	public UploadException(UploadTarget target, JobStatus reason, string projectName = null)
		: base(BuildMessage(target, reason, projectName))
	{
		Target = target;
		Reason = reason;
	}

	static string BuildMessage(UploadTarget target, JobStatus reason, string projectName)
	{
		string suffix = "";
		// A null or empty project name adds no suffix, giving the same text as the two-argument
		// overload.
		if (!string.IsNullOrEmpty(projectName))
			suffix = " Related project name: " + projectName + ".";
		return BuildMessage(target, reason) + suffix;
	}

	static string BuildMessage(UploadTarget target, JobStatus reason)
	{
		// Each listed status picks a fixed message built from the target; any other status yields
		// the generic "Failed to upload" text.
		switch (reason)
		{
			case JobStatus.None:
				return "Remote file path is empty.";
			case JobStatus.Pending:
				return "Remote file path ('" + target.Path + "') ends with '/'. The path should point to a file, not directory.";
			case JobStatus.Running:
				return "Remote file path ('" + target.Path + "') is not absolute.";
			case JobStatus.Done:
				return "The '" + target.Path + "' file on '" + target.Host + "' is not writable by '" + target.UserName + "'. Please double-check file permissions or try deleting it with sudo.";
			case JobStatus.Failed:
				// This message names the directory part of the path, taken from
				// PathHelper.GetDirectoryName, rather than the file itself.
				return "The '" + PathHelper.GetDirectoryName(target.Path) + "' directory on '" + target.Host + "' is not writable by '" + target.UserName + "'. Please double-check file permissions or try deleting it with sudo.";
			default:
				return "Failed to upload " + target.Path + ".";
		}
	}

	public Exception CreateError(string projectName)
	{
		// Builds a new exception with the same target and reason, so the only change is the
		// project name suffix added to the message.
		return new UploadException(Target, Reason, projectName);
	}
}

public class PtyRequestException : Exception
{
	/// <summary>
	/// The native error is kept as the inner exception, and its message is embedded in this text.
	/// </summary>
	internal PtyRequestException(Libssh2Exception inner)
		: base("SSH PTY request failed (" + inner.Message + "). Try increasing minimal delay between PTY requests and the extra PTY request delay under Tools->Options->VisualGDB->General->SSH.", inner)
	{
	}
}
