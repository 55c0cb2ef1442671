/*
 * Builds shell commands that stat files on a remote host and parses their output into FileEntry
 * records. DetectFlavor probes the host once to choose a StatFlavor, which the constructor then
 * fixes. BuildStatCommand and BuildSingleStatCommand emit stat formats whose lines start with
 * "StatEntryL:|" or "StatEntryB:|". ParseStatEntry uses that tag to choose how to read the fields.
 * Paths are embedded inside double quotes after EscapeForShell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public class StatCommandBuilder
{
	StatFlavor m_Format; Anchor m_Anchor;
	public StatCommandBuilder(StatFlavor format, Anchor anchor) { m_Format = format; m_Anchor = anchor; }
	/// <summary>
	/// A null result from the runner counts as failure. GNU stat is tried first, and its xargs is
	/// then probed for newline, then NUL, then space delimiting. BSD stat -f is tried only if the
	/// GNU probe fails; if neither probe succeeds, the result is Unknown.
	/// </summary>
	public static StatFlavor DetectFlavor(CommandRunner remoteCommand, string path = ".")
	{
		var tmp = remoteCommand("stat -c \"path=%N\" \"" + EscapeForShell(path) + "\"");
		if (tmp != null && tmp.FirstOrDefault(s => s.StartsWith("path=")) != null)
		{
			//Here we are testing what version of xargs is present: it can be with either -d "\n" or -0
			if (remoteCommand("echo | xargs -d \"\\n\" echo") != null)
				return StatFlavor.GnuNewlineDelimited;
			else if (remoteCommand("echo | xargs -0 echo") != null)
				return StatFlavor.GnuNullDelimited;
			else
				return StatFlavor.GnuSpaceDelimited;
		}

		tmp = remoteCommand("stat -f \"path=%N\" \"" + EscapeForShell(path) + "\"");
		if (tmp != null && tmp.FirstOrDefault(s => s.StartsWith("path=")) != null)
			return StatFlavor.Bsd;

		return StatFlavor.Unknown;
	}

	/// <summary>
	/// Escapes the four characters that stay special inside double quotes. Backslashes must be
	/// escaped first; otherwise the backslashes added for the others would be doubled. Example:
	/// a"b$c becomes a\"b\$c.
	/// </summary>
	static string EscapeForShell(string value)
	{
		if (value == null)
			return value;
		return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
	}

	public StatFlavor Flavor { get { return m_Format; } }
	/// <summary>
	/// With followRemoteSymlinks, ls and stat get L and find gets -L. The ls-based commands pass an
	/// extra "." so the folder itself is also reported. find already lists "." and prints names as
	/// "./name", which ParseStatEntry strips. GnuNewlineDelimited and Unknown both take the final
	/// branch.
	/// </summary>
	public string BuildStatCommand(string folder, bool followRemoteSymlinks = false)
	{
		var lmod = followRemoteSymlinks ? "L" : "";
		var lopt = followRemoteSymlinks ? "-L" : "";
		var quotedFolder = EscapeForShell(folder);

		var prefix = SshSession.BuildLangCommand(m_Anchor);
		if(m_Format == StatFlavor.Bsd)
			return prefix + "cd \"" + quotedFolder + "\" && ls -1A" + lmod + " | xargs -d \"\\n\" stat -" + lmod + "f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" .";
		if(m_Format == StatFlavor.GnuNullDelimited)
			return prefix + "cd \"" + quotedFolder + "\" && find . " + lopt + " -maxdepth 1 -print0 | xargs -0 stat -" + lmod + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\"";
		if (m_Format == StatFlavor.GnuSpaceDelimited)
			return prefix + "cd \"" + quotedFolder + "\" && find . " + lopt + " -maxdepth 1 -print | xargs stat -" + lmod + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\"";
		return prefix + "cd \"" + quotedFolder + "\" && ls -1A" + lmod + " | xargs -d \"\\n\" stat -" + lmod + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\" .";
	}

	/// <summary>
	/// Uses the same formats as BuildStatCommand but without cd or the language prefix, so the path
	/// is taken as given.
	/// </summary>
	public string BuildSingleStatCommand(string path, bool followRemoteSymlinks)
	{
		var lopt = followRemoteSymlinks ? " -L" : "";

		if (m_Format == StatFlavor.Bsd)
			return "stat" + lopt + " -f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" \"" + EscapeForShell(path) + "\"";
		return "stat" + lopt + " -c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\" \"" + EscapeForShell(path) + "\"";
	}

	public FileSystemTypes.FileEntry ParseStatEntry(string line)
	{
		FileSystemTypes.FileEntry rec = new FileSystemTypes.FileEntry();
		if (line.Length < 6)
			return default(FileSystemTypes.FileEntry);

		// Lines shorter than 6 characters, lines with fewer than 6 fields, and non-numeric fields
		// 2 to 5 all give a default entry.
		var parts = line.Split('|');
		if (parts.Length < 6)
			return default(FileSystemTypes.FileEntry);
		if (!long.TryParse(parts[2], out rec.Inode))
			return default(FileSystemTypes.FileEntry);
		if (!int.TryParse(parts[3], out rec.Depth))
			return default(FileSystemTypes.FileEntry);
		if (!long.TryParse(parts[4], out rec.Size))
			return default(FileSystemTypes.FileEntry);

		int fileType;
		if (!int.TryParse(parts[5], NumberStyles.HexNumber, null, out fileType))
			return default(FileSystemTypes.FileEntry);
		// Keeps bits 12 to 15 of the hex mode field. Other values leave Kind at its default.
		fileType = (fileType >> 12) & 0xF;

		switch (fileType)
		{
			case 0x8:
				rec.Kind = FileSystemTypes.FileEntryKind.Directory;
				break;
			case 0x4:
				rec.Kind = FileSystemTypes.FileEntryKind.Link;
				break;
			case 0xA:
				rec.Kind = FileSystemTypes.FileEntryKind.Other;
				break;
		}


		if (line.StartsWith("StatEntryL:|"))
		{
			if (parts.Length < 6)
				return default(FileSystemTypes.FileEntry);

			// The name field is split at "->" and single quotes are trimmed. Example: 'lnk' ->
			// 'tgt' gives Name lnk and Path tgt.
			int idx = parts[1].IndexOf("->");
			if (idx == -1)
				rec.Name = parts[1].Trim(' ', '\'');
			else
			{
				rec.Name = parts[1].Substring(0, idx).Trim(' ', '\'');
				rec.Path = parts[1].Substring(idx + 2).Trim(' ', '\'');
			}

			try
			{
				// Reads the seventh field as an octal number; any exception, including a missing
				// field, leaves ParentIndex unset.
				rec.ParentIndex = Convert.ToInt32(parts[6], 8);
			}
			catch
			{
			}

		}
		else if (line.StartsWith("StatEntryB:|"))
		{
			// The BSD format has exactly seven fields, and the last one fills Path.
			if (parts.Length != 7)
				return default(FileSystemTypes.FileEntry);
			rec.Name = parts[1];
			rec.Path = parts[6];
		}
		if (rec.Name?.StartsWith("./") == true)
			rec.Name = rec.Name.Substring(2);
		return rec;
	}

	public delegate IEnumerable<string> CommandRunner(string command);

	public enum StatFlavor
	{
		Unknown,
		GnuNewlineDelimited,
		Bsd,
		GnuNullDelimited,
		GnuSpaceDelimited,
	}
}
