/*
 * Holds a native known-hosts collection tied to a session handle. It is loaded from a file at
 * construction, changed or queried through AddHostKey and CheckHost, and written back to the same
 * path by Save; Dispose frees it.
 */
using System;
using System.IO;

internal class KnownHosts : IDisposable
{
	IntPtr _handle;
	string _fileName;

	public const int TypePlain = 1;
	public const int TypeSha1 = 2;
	public const int FormatOpenSsh = 65536;
	public const int KeyEncodingPlain = 1;
	public const int KeyEncodingBase64 = 2;
	public const int KeyTypeRsa = 524288;
	public const int KeyTypeDss = 786432;
	public const int KeyTypeEcdsa = 1048576;

	internal KnownHosts(IntPtr session, string fileName, bool mustExist)
	{
		_handle = Ssh2Interop.Api.KnownHostInit(session);
		// A zero handle means the native init failed, so the session's last error code is reported
		// instead.
		if (_handle == IntPtr.Zero)
			throw new Libssh2Exception(Ssh2Interop.Api.SessionLastErrno(session));

		_fileName = fileName;
		// A missing file is an error only when mustExist is set; otherwise the collection starts
		// empty and Save later writes to that path.
		if (File.Exists(fileName))
		{
			int result = Ssh2Interop.Api.KnownHostReadFile(_handle, fileName, 1);
			if (result < 0)
				throw new Libssh2Exception(result);
		}
		else if (mustExist)
			throw new IOException(fileName + " does not exist");
	}

	public void Save()
	{
		int result = Ssh2Interop.Api.KnownHostWriteFile(_handle, _fileName, 1);
		if (result < 0)
			throw new Libssh2Exception(result);
	}

	public void AddHostKey(string host, int port, IntPtr key, int keyLength, int keyType, string comment = null)
	{
		int typeMask;
		// Only RSA (1) and DSS (2) host keys are accepted; any other type throws.
		switch (keyType)
		{
			case 1:
				typeMask = KeyTypeRsa;
				break;
			case 2:
				typeMask = KeyTypeDss;
				break;
			default:
				throw new Exception("Unknown host key type");
		}

		// The type mask ORs the plain-host, OpenSSH-format and key-type flags, so an RSA key gives
		// 1 | 65536 | 524288 = 589825. The comment length is 0 when no comment is given.
		int result = Ssh2Interop.Api.KnownHostAdd(_handle, host, null, key, keyLength, comment, comment == null ? 0 : comment.Length, TypePlain | FormatOpenSsh | typeMask, IntPtr.Zero);
		if (result < 0)
			throw new Libssh2Exception(result);
	}

	public ButtonKind CheckHost(string host, int port, IntPtr key, int keyLength)
	{
		ButtonKind result = Ssh2Interop.Api.KnownHostCheck(_handle, host, port, key, keyLength, TypePlain | FormatOpenSsh, IntPtr.Zero);
		// Native results from 0 to 2 pass through as ButtonKind values; any other result is
		// reported as ButtonKind.Yes.
		if ((int)result >= 0 && (int)result <= 2)
			return result;
		return ButtonKind.Yes;
	}

	public void Dispose()
	{
		// The handle is zeroed after freeing, so repeated Dispose calls free it only once.
		if (_handle != IntPtr.Zero)
		{
			Ssh2Interop.Api.KnownHostFree(_handle);
			_handle = IntPtr.Zero;
		}
	}
}
