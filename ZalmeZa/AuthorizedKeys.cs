/*
 * Reads and edits the remote user's .ssh/authorized_keys over an SSH session. Each method takes
 * the home directory to be the first output line of pwd that starts with "/". It treats each file
 * line as space-separated fields whose second field is a base64 key blob, compared byte for byte
 * with the given key. IsKeyAuthorized only reads, RemoveKey rewrites the file through a temporary
 * copy, and AppendKey adds one line and then sets permissions.
 */
using System;
using System.IO;

public static class AuthorizedKeys
{
	/// <summary>
	/// Returns false instead of throwing on any failure, including no home directory or a failed
	/// download.
	/// </summary>
	public static bool IsKeyAuthorized(SshSession session, byte[] key)
	{
		try
		{
			var pwd = session.RunCommand("pwd", true, null);
			var home = pwd?.Find(v => v.StartsWith("/"));
			if (home == null)
				return false;
			using (Stream str = session.Download(home + "/.ssh/authorized_keys"))
			using (StreamReader sr = new StreamReader(str))
			{
				for (; ; )
				{
					string line = sr.ReadLine();
					if (line == null)
						break;
					var lw = line.Split(new char[] { ' ' });
					// Only lines with at least type and base64 blob are compared; the blob is the
					// second field.
					if (lw.Length < 2)
						continue;
					// A line whose second field isn't valid base64 throws here and is skipped,
					// instead of ending the scan.
					try
					{
						byte[] keyData = Convert.FromBase64String(lw[1]);
						if (PasswordProtector.BytesEqual(keyData, key))
							return true;
					}
					catch
					{
					}
				}
				return false;
			}
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Goes through authorized keys and removes any entries that match the key blob. Useful e.g. after a key change
	/// </summary>
	/// <param name="session"></param>
	/// <param name="key"></param>
	public static void RemoveKey(SshSession session, byte[] key)
	{
		var pwd = session.RunCommand("pwd", true, null);
		if (pwd == null || pwd.Count < 1)
			throw new Exception("Cannot determine user profile directory");

		string baseDir = null;
		foreach(var v in pwd)
			if (v.StartsWith("/"))
			{
				baseDir = v;
				break;
			}
		if (baseDir == null)
			throw new Exception("Failed to detect home directory");

		// If this RunCommand returns null, the method returns without downloading or writing
		// anything.
		var c = session.RunCommand(string.Format("test -d {0}", QuoteShellArgument(baseDir + "/.ssh")), true, null);
		if (c == null)
			return;

		MemoryStream ms = new MemoryStream();

		using (Stream str = session.Download(baseDir + "/.ssh/authorized_keys"))
		using (StreamReader sr = new StreamReader(str))
		{
			// Kept lines are written with "\n" endings into memory, so the whole new file exists
			// before anything is uploaded.
			StreamWriter sw = new StreamWriter(ms);
			sw.NewLine="\n";
			using (sw)
			{
				for (; ; )
				{
					string line = sr.ReadLine();

					if (line == null)
						break;
					var lw = line.Split(new char[] { ' ' });
					// Lines with fewer than two fields can't hold a key and are copied through
					// unchanged.
					if (lw.Length < 2)
					{
						sw.WriteLine(line);
						continue;
					}
					try
					{
						byte[] keyData = Convert.FromBase64String(lw[1]);
						if (PasswordProtector.BytesEqual(keyData, key))
							continue;
					}
					catch
					{
					}
					sw.WriteLine(line);
				}
			}
		}

		string targetPath = baseDir + "/.ssh/authorized_keys";
		var data = ms.ToArray();
		// The new content is uploaded beside the original with a .smartty suffix and then moved
		// over it with mv, so the real file is replaced only after the upload completes.
		using (var str = session.Upload(targetPath + ".smartty", data.Length, default(DateTime), null))
			str.Write(data, 0, data.Length);
		if(null == session.RunCommand(string.Format("mv {0} {1}", QuoteShellArgument(targetPath + ".smartty"), QuoteShellArgument(targetPath)), true, null))
			throw new Exception("Cannot rename authorized_keys file");
	}

	public static void AppendKey(SshSession session, string key)
	{
		var pwd = session.RunCommand("pwd", true, null);
		if (pwd == null || pwd.Count < 1)
			throw new Exception("Cannot determine user profile directory");

		string profileDir = null;
		foreach(var v in pwd)
			if (v.StartsWith("/"))
			{
				profileDir = v;
			    break;
			}
		if (profileDir == null)
			throw new Exception("Failed to detect home directory");

		// Creates .ssh with mode 700 only when it doesn't exist; a null result from RunCommand
		// counts as failure.
		if(null == session.RunCommand(string.Format("test -d {0} || mkdir -m 700 {0}", QuoteShellArgument(profileDir + "/.ssh")), true, null))
			throw new Exception("Cannot access .ssh directory");

		string targetPath = profileDir + "/.ssh/authorized_keys";
		session.RunCommand("test -f " + QuoteShellArgument(targetPath), true, null);
		// The key is streamed into a remote "cat >>", which appends to the file or creates it;
		// SendEof ends cat's input.
		using (var h = session.OpenChannel("cat >> " + QuoteShellArgument(targetPath), null, ExportFormat.Text))
		{
			using (StreamWriter sw = new StreamWriter(h.OutputStream))
				sw.Write(key + '\n');
			h.SendEof();
		}

		// Modes 700 for the directory and 600 for the file are set after the append, so they apply
		// whether the file is new or existing.
		session.RunCommand("chmod 700 " + QuoteShellArgument(profileDir + "/.ssh"), true, null);
		session.RunCommand("chmod 600 " + QuoteShellArgument(targetPath), true, null);
	}

	/// <summary>
	/// Wraps the value in single quotes and turns each ' into '\'' so the shell reads it as one
	/// literal word; e.g. it's becomes 'it'\''s'.
	/// </summary>
	static string QuoteShellArgument(string value)
	{
		return "'" + value.Replace("'", "'\\''") + "'";
	}
}
