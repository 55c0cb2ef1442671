using MeldeTia;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.CompilerServices;

public class RemoteSyncClient
{
	public delegate void ProgressHandler(ProgressInfo info);

	public enum ProgressStage : int
	{
		Scanning = 0,
		Transferring = 1,
		Completed = 2,
		Finalizing = 3,
		Failed = 4
	}

	public struct ProgressInfo
	{
		public readonly ProgressStage Stage;
		 public readonly string Path;
		 public readonly int ItemCount;
		 public readonly int TotalItems;
		 public readonly long BytesDone;
		 public readonly long TotalBytes;
	public ProgressInfo(ProgressStage stage, string path, int itemCount, int totalItems, long bytesDone, long totalBytes)
	{
		this.Stage=stage;
		this.Path=path;
		this.ItemCount=itemCount;
		this.TotalItems=totalItems;
		this.BytesDone=bytesDone;
		this.TotalBytes=totalBytes;
	}
	}

	private class OutputCollector
	{
		private byte[] buffer = new byte[0];

		public void AppendOutput(object sender, byte[] data, int offset, int count, int dataType)
		{
			int oldLength = buffer.Length;
			Array.Resize(ref buffer, oldLength + count);
			Array.Copy(data, offset, buffer, oldLength, count);
		}

		internal MemoryStream ToStream()
		{
			if (buffer.Length == 0)
				return null;
			return new MemoryStream(buffer);
		}

		internal void Clear()
		{
			buffer = new byte[0];
		}
	}

	public delegate bool FileFilter(string path);

	private SshSession session;
	private string tempDirectory;
	private int totalFiles;
	private long totalBytes;
	public bool RetryFailedFiles = true;
	public bool UseTarTransfer = true; // use tar instead of per-file transfers
	public bool FollowSymlinks;
	public bool CountBeforeTransfer = true;
	public Func<string, ShellChannel> StreamFactory;
	private const string SpecialSuffixes = "@/=>|";

	public RemoteSyncClient(SshSession session, string tempDirectory = "/tmp")
	{
		this.session = session;
		this.tempDirectory = tempDirectory;
	}

	public event RemoteSyncClient.ProgressHandler ProgressChanged;

	private static string EscapeShellArgument(string value)
	{
		if (value == null)
			return null;
		return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
	}

	private static string EscapeShellPattern(string value)
	{
		if (value == null)
			return null;
		StringBuilder result = new StringBuilder(value.Length);
		foreach (char c in value)
		{
			if (c == '\n' || c == '\r')
			{
				result.Append('\'').Append(c).Append('\'');
				continue;
			}
			if ("\\\"'`$;&|()<>#".IndexOf(c) != -1)
				result.Append('\\');
			result.Append(c);
		}
		return result.ToString();
	}

	public void DownloadDirectory(string remoteDir, string localDir, string statisticsFile = null, string[] excludeMasks = null, bool preserveTimestamps = false)
	{
		Directory.CreateDirectory(localDir);

		if (ProgressChanged != null)
			ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Scanning, null, 0, 0, 0, 0));

		Regex[] excludeRegexes = null;
		if (excludeMasks != null)
		{
			excludeRegexes = new Regex[excludeMasks.Length];
			for (int i = 0; i < excludeMasks.Length; i++)
				excludeRegexes[i] = GlobPattern.MakeFileNameFilter(excludeMasks[i], false, false);
		}

		if (!CountBeforeTransfer || !CountRemoteFiles(remoteDir, out totalFiles, out totalBytes, excludeRegexes))
		{
			totalFiles = 0;
			totalBytes = 0;
		}

		if (UseTarTransfer)
		{
			DownloadWithTar(remoteDir, localDir, statisticsFile, excludeMasks, preserveTimestamps);
			return;
		}

		long byteCount=0;
		int fileCount=0;
		DownloadRecursive(remoteDir, localDir, ref fileCount, ref byteCount, excludeRegexes);
		if (!string.IsNullOrEmpty(statisticsFile))
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DirectoryStatistics));
			using (FileStream stream = File.Create(statisticsFile))
				serializer.Serialize(stream, new DirectoryStatistics() { TotalBytes = byteCount, TotalFiles = fileCount });
		}
	}

	public void DownloadWithTar(string remoteDir, string localDir, string statisticsFile, string[] excludeMasks, bool preserveTimestamps = false, string fileMask = "*")
	{
		OutputCollector output = new RemoteSyncClient.OutputCollector();
		List<string> failedFiles;
		string command = RemoteSyncClient.TarCommands.CreateArchiveCommand(remoteDir, FollowSymlinks, fileMask, excludeMasks);
		DirectoryStatistics statistics = statisticsFile == null ? null : new DirectoryStatistics();
		using (ShellChannel channel = session.OpenChannel(command, null, ExportFormat.Text))
		{
			Directory.CreateDirectory(localDir);
			channel.DataReceived += output.AppendOutput;
			channel.ExtendedDataFirst = true;
			channel.InputStream.readFully = true;
			LinkingFileSink sink = new LinkingFileSink(localDir, null, null, null)
			{
				IgnoreErrors = true
			};
			TarReader reader = new TarReader(channel.InputStream, sink)
			{
				PreserveTimestamps = preserveTimestamps
			};
			if (SkipFileRequested != null)
				sink.FileFilter += SkipFileRequested;
			sink.ErrorReported += OnMessage;
			reader.Progress = OnArchiveProgress;
			List<ArchiveEntry> entries = reader.ReadEntries(false);
			sink.BuildFilter(entries, out failedFiles, remoteDir, OnFileFailed);
			reader.UpdateStatistics(statistics);
			FlushOutput(output);
		}

		if (failedFiles != null && failedFiles.Count != 0 && RetryFailedFiles)
		{
			string listFile = tempDirectory + "/" + string.Format("ssh{0}-{1}-{2}", DateTime.Now.ToFileTimeUtc(), Process.GetCurrentProcess().Id, Environment.MachineName);
			for (int attempt = 0; attempt < 1; attempt++)
			{
				using (MemoryStream listStream = new MemoryStream())
				{
					using (StreamWriter writer = new StreamWriter(listStream))
					{
						writer.NewLine = "\n";
						foreach (string file in failedFiles)
							writer.WriteLine(file);
						writer.Flush();
						using (SftpChannelStream upload = session.Upload(listFile, listStream.Length, new DateTime(), null))
						{
							upload.Write(listStream.GetBuffer(), 0, (int)listStream.Length);
						}
					}
				}

				command = RemoteSyncClient.TarCommands.CreateArchiveFromListCommand(remoteDir, true, listFile, excludeMasks);
				using (ShellChannel retryChannel = session.OpenChannel(command, null, ExportFormat.Text))
				{
					retryChannel.DataReceived += output.AppendOutput;
					retryChannel.ExtendedDataFirst = true;
					retryChannel.InputStream.readFully = true;
					LinkingFileSink retrySink = new LinkingFileSink(localDir, null, null, null)
					{
						IgnoreErrors = true
					};
					TarReader retryReader = new TarReader(retryChannel.InputStream, retrySink)
					{
						PreserveTimestamps = preserveTimestamps,
						Progress = OnRetryProgress
					};
					List<ArchiveEntry> retryEntries = retryReader.ReadEntries(false);
					retrySink.BuildFilter(retryEntries, out failedFiles, remoteDir, OnRetryFileFailed);
					retryReader.UpdateStatistics(statistics);
					FlushOutput(output);
				}

				if (failedFiles.Count == 0)
					break;
			}

			session.RunCommand(string.Format("rm \"{0}\"", EscapeShellArgument(listFile)), false, null);
		}

		if (!string.IsNullOrEmpty(statisticsFile) && statistics != null)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DirectoryStatistics));
			using (FileStream stream = File.Create(statisticsFile))
				serializer.Serialize(stream, statistics);
		}
	}

	private void DownloadRecursive(string remoteDir, string localDir, ref int fileCount, ref long byteCount, Regex[] excludeRegexes)
	{
		List<string> files = new List<string>();
		List<string> directories = new List<string>();
		List<string> lines = session.RunCommand("ls -1ALF \"" + EscapeShellArgument(remoteDir) + "\"", true, null);
		if (lines == null)
		{
			OnMessage("Cannot list contents of " + remoteDir);
			return;
		}

		foreach (string line in lines)
			if (!string.IsNullOrEmpty(line))
			{
				if (line[line.Length - 1] == '/')
					directories.Add(line.Substring(0, line.Length - 1));
				else
					if (line[line.Length - 1] == '*')
						files.Add(line.Substring(0, line.Length - 1));
					else
						if (SpecialSuffixes.IndexOf(line[line.Length - 1]) == -1)
							files.Add(line);
			}

		Directory.CreateDirectory(localDir);
		foreach (string file in files)
		{
			var localPath = Path.Combine(localDir, file);
			if (ShouldSkip(file, excludeRegexes))
				continue;
			try { DownloadFile(remoteDir + "/" + file, ref fileCount, ref byteCount, localPath); }
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				OnMessage("Cannot retrieve contents of " + localPath + ": " + ex.Message);
			}
		}

		foreach (string directory in directories)
		{
			DownloadRecursive(remoteDir + "/" + directory, localDir + "\\" + directory, ref fileCount, ref byteCount, excludeRegexes);
		}
	}

	public event FileSink.FileFilterHandler SkipFileRequested;

	public void DownloadFile(string remotePath, ref int fileCount, ref long byteCount, string localPath)
	{
		if (SkipFileRequested != null && File.Exists(localPath)) // skip existing files for replay support
		{
			bool skip = false;
			SkipFileRequested(localPath, ref skip);
			if (skip)
				return;
		}

		using (var remoteStream = session.Download(remotePath))
		using (FileStream localStream = File.Create(localPath))
		{
			remoteStream.PartialReadsAllowed = true;
			CopyStream(remoteStream, localStream, ref fileCount, ref byteCount, localPath);
		}
	}

	byte[] copyBuffer;

	private void CopyStream(Stream source, Stream destination, ref int fileCount, ref long byteCount, string path, long length = -1)
	{
		if (copyBuffer == null)
			copyBuffer = new byte[1048576];
		byte[] buffer = copyBuffer;
		long copied = 0;
		if (length < 0) length = source.Length;
		while (copied < length)
		{
			long chunk = Math.Min(buffer.Length, length - copied);
			int done = source.Read(buffer, 0, (int)chunk);
			if (done <= 0)
				break;
			destination.Write(buffer, 0, done);
			copied += done;
			byteCount += done;
			if (ProgressChanged != null)
				ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Transferring, path, fileCount, totalFiles, byteCount, totalBytes));
		}

		fileCount++;
	}

	long archiveBytes;

	private void OnArchiveProgress(bool skipped, string path, long entrySize, long entryOffset, int fileIndex, long entryProgress)
	{
		if (!skipped)
		archiveBytes = Math.Max(archiveBytes, entryOffset + entryProgress);
		if (ProgressChanged != null)
			ProgressChanged(new RemoteSyncClient.ProgressInfo(skipped ? RemoteSyncClient.ProgressStage.Completed : RemoteSyncClient.ProgressStage.Transferring, path, fileIndex, totalFiles, entryOffset+entryProgress, totalBytes));
	}

	private void OnRetryProgress(bool skipped, string path, long entrySize, long entryOffset, int fileIndex, long entryProgress)
	{
		if (ProgressChanged != null)
			ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Finalizing, path, 0, 0, archiveBytes+entryOffset+entryProgress, 0));
	}

	public bool CountRemoteFiles(string remoteDir, out int fileCount, out long byteCount, Regex[] excludeRegexes = null)
	{
		RemoteSyncClient.OutputCollector output = new RemoteSyncClient.OutputCollector();

		string currentDir = remoteDir;
		fileCount = 0;
		byteCount = 0;
		Regex sizeWithGroup = new Regex("^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
		Regex sizeWithoutGroup = new Regex("^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
		Regex totalLine = new Regex("^[a-zA-Z]+ [0-9]+$");
		using (ShellChannel channel = session.OpenChannel("ls -laRFH \"" + EscapeShellArgument(remoteDir) + "\"", null, ExportFormat.Text))
		{
			channel.DataReceived += output.AppendOutput;
			channel.ExtendedDataFirst = true;
			using (StreamReader reader = new StreamReader(channel.InputStream))
			{
				while (!reader.EndOfStream)
				{
					string line = reader.ReadLine();
					if (line == null)
						break;
					if (!totalLine.IsMatch(line) && line.Length != 0)
					{
						if (line[line.Length - 1] == ':')
						{
							currentDir = line.Substring(0, line.Length - 1);
							if (ProgressChanged != null)
								ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Scanning, currentDir, fileCount, 0, byteCount, 0));
						}
						else
						{
							int pos = line.IndexOf(':');
							pos = line.IndexOf(' ', pos + 1);
							if (pos == -1)
								OnMessage("Cannot parse 'ls' output: " + line);
							string name = line.Substring(pos + 1);
							pos = name.IndexOf("->");
							if (pos != -1)
							{
								name = name.Substring(0, pos).Trim();
							}
							else
								name = name.Trim();

							if (name.Length == 0)
								continue;
							bool isSpecial = name[name.Length - 1] == '/' || name[name.Length - 1] == '=' || name[name.Length - 1] == '>' || name[name.Length - 1] == '@' || name[name.Length - 1] == '|';
							if (isSpecial)
								name = name.Substring(0, name.Length - 1);

							if (name == "." || name == "..")
								continue;

							if (ShouldSkip(name, excludeRegexes))
								continue;

							Match match = sizeWithGroup.Match(line);
							if (!match.Success)
								match = sizeWithoutGroup.Match(line);
							long size = 0;
							if (!match.Success || !long.TryParse(match.Groups[1].ToString(), out size))
								OnMessage("Cannot determine file size from 'ls' output: " + line);
							byteCount += size;
							if (!isSpecial)
								fileCount++;
						}
					}
				}
			}
		}

		FlushOutput(output);
		return true;
	}

	static bool ShouldSkip(string fileName, Regex[] excludeRegexes) => excludeRegexes != null && excludeRegexes.Any(rx => rx.IsMatch(fileName));

	private void FlushOutput(OutputCollector output)
	{
		if (LogMessage != null)
		{
			using (MemoryStream stream = output.ToStream())
				if (stream != null)
					using (StreamReader reader = new StreamReader(stream))
						while (!reader.EndOfStream)
						{
							string line = reader.ReadLine();
							if (line == null)
								break;
							OnMessage(line);
						}
		}

		output.Clear();
	}

	public event PairHandler<object, string> LogMessage;

	public bool CountLocalFiles(string localDir, out int fileCount, out long byteCount, RemoteSyncClient.FileFilter filter = null)
	{
		fileCount = 0;
		byteCount = 0;
		return CountLocalFilesRecursive(localDir, ref fileCount, ref byteCount, filter);
	}

	private bool CountLocalFilesRecursive(string localDir, ref int fileCount, ref long byteCount, FileFilter filter)
	{
		if (ProgressChanged != null)
			ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Scanning, localDir, fileCount, 0, byteCount, 0));

		List<string> directories = new List<string>();
		try
		{
			foreach (FileMetadata entry in EpochTime.FileSystem.EnumerateFiles(ExtendedPath.FromPath(localDir), false))
			{
				if (entry.IsDotEntry)
					continue;

				if (entry.IsDirectory)
					directories.Add(entry.Name);
				else
					if (filter == null || filter(Path.Combine(localDir, entry.Name)))
				{
					fileCount++;
					byteCount += entry.FileIndex;
				}
			}
		}
		catch { return false; }

		foreach (string directory in directories)
		{
			if (!CountLocalFilesRecursive(Path.Combine(localDir, directory), ref fileCount, ref byteCount, filter))
				return false;
		}

		return true;
	}

	private int RunRemoteCommand(string command)
	{
		using (ShellChannel channel = StreamFactory?.Invoke(command) ?? session.OpenChannel(command, null, ExportFormat.Json))
		{
			using (StreamReader reader = new StreamReader(channel.InputStream))
				while (reader.ReadLine() != null)
				{
				}

			int exitStatus = channel.ExitStatus;
			channel.WaitClosed();
			return exitStatus;
		}
	}

	public void UploadDirectory(string localDir, string remoteDir, RemoteSyncClient.FileFilter filter = null, string[] excludeMasks = null)
	{
		if (ProgressChanged != null)
			ProgressChanged(new RemoteSyncClient.ProgressInfo(RemoteSyncClient.ProgressStage.Scanning, null, 0, 0, 0, 0));

		if (!CountBeforeTransfer || !CountLocalFiles(localDir, out totalFiles, out totalBytes))
		{
			totalFiles = 0;
			totalBytes = 0;
		}

		RunRemoteCommand(string.Format("mkdir -p \"{0}\"", EscapeShellArgument(remoteDir)));
		if (UseTarTransfer)
		{
			UploadWithTar(remoteDir, localDir, filter, excludeMasks);
			return;
		}

		long byteCount = 0;
		int fileCount=0;
		UploadRecursive(remoteDir, localDir, ref fileCount, ref byteCount, filter);
	}

	private void UploadRecursive(string remoteDir, string localDir, ref int fileCount, ref long byteCount, RemoteSyncClient.FileFilter filter)
	{
		FileMetadata[] entries;
		try{entries=EpochTime.FileSystem.EnumerateFiles(ExtendedPath.FromPath(localDir), false).ToArray();}catch{return;}
		session.RunCommand("mkdir \"" + EscapeShellArgument(remoteDir) + "\"", true, null);
		List<string> directories = new List<string>();
		foreach (FileMetadata entry in entries)
		{
			if (entry.IsDotEntry)
				continue;
			if (entry.IsDirectory)
				directories.Add(entry.Name);
			else
			{
				string localPath = Path.Combine(localDir, entry.Name);
				if (filter == null || filter(localPath))
				{
					try
					{
						UploadFile(remoteDir + "/" + entry.Name, ref fileCount, ref byteCount, localPath);
					}
					catch (Exception ex)
					{
						OnMessage("Cannot upload " + localPath + ": " + ex.Message);
					}
				}
			}
		}

		foreach (string directory in directories)
			UploadRecursive(remoteDir + "/" + directory, Path.Combine(localDir, directory), ref fileCount, ref byteCount, filter);
	}

	public void UploadFile(string remotePath, ref int fileCount, ref long byteCount, string localPath)
	{
		if (SkipFileRequested != null && session.RunCommand("test -f \"" + EscapeShellArgument(remotePath) + "\"", true, null) != null) // skip existing files for replay support
		{
			bool skip = false;
			SkipFileRequested(remotePath, ref skip);
			if (skip)
				return;
		}

		using (FileStream localStream = File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		using (SftpChannelStream remoteStream = session.Upload(remotePath, localStream.Length, new DateTime(), null))
		{
			CopyStream(localStream, remoteStream, ref fileCount, ref byteCount, localPath);
		}
	}

	private void UploadWithTar(string remoteDir, string localDir, RemoteSyncClient.FileFilter filter, string[] excludeMasks)
	{
		RunRemoteCommand("mkdir -p \"" + EscapeShellArgument(remoteDir) + "\"");
		string command = RemoteSyncClient.TarCommands.ExtractCommand(remoteDir, false);
		byte[] padding = new byte[1024];
		RemoteSyncClient.OutputCollector output = new RemoteSyncClient.OutputCollector();
		int fileCount = 0;
		long byteCount = 0;
		using (ShellChannel channel = StreamFactory?.Invoke(command) ?? session.OpenChannel(command, null, ExportFormat.Text))
		{
			channel.DataReceived += output.AppendOutput;
			channel.ExtendedDataFirst = true;
			channel.InputStream.readFully = true;
			WriteTarEntries(new TarHeaderBuilder(excludeMasks), channel.OutputStream, localDir, "", ref fileCount, ref byteCount, filter, padding);
			channel.OutputStream.Write(padding, 0, 1024);
			channel.SendEof();
		}

		FlushOutput(output);
	}

	private void WriteTarEntries(TarHeaderBuilder headerBuilder, Stream output, string localDir, string archiveDir, ref int fileCount, ref long byteCount, RemoteSyncClient.FileFilter filter, byte[] padding)
	{
		FileMetadata[] entries;
		try{entries=EpochTime.FileSystem.EnumerateFiles(ExtendedPath.FromPath(localDir), false).ToArray();}catch{return;}
		List<RemoteSyncClient.FileEntry> directories = new List<RemoteSyncClient.FileEntry>();
		int paddingSize;
		foreach (FileMetadata entry in entries)
		{
			if (entry.IsDotEntry)
				continue;
			if (entry.IsDirectory)
				directories.Add(new RemoteSyncClient.FileEntry() { Name = entry.Name, Modified = DateTime.FromFileTime(entry.LastWriteTime) });
			else
			{
				string localPath = Path.Combine(localDir, entry.Name);
				if (filter == null || filter(localPath))
				{
					try
					{
						using (FileStream file = File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							string archivePath = archiveDir;
							if (archivePath != "")
								archivePath += "/";
							archivePath += entry.Name;
							DateTime modified = DateTime.FromFileTimeUtc(entry.LastWriteTime);
							long length = file.Length;
							byte[] header = headerBuilder.CreateHeader(archivePath, false, length, modified, out paddingSize, null);
							output.Write(header, 0, header.Length);
							CopyStream(file, output, ref fileCount, ref byteCount, localPath, length);
							output.Write(padding, 0, paddingSize);
						}
					}
					catch (OperationCanceledException) { throw; }
					catch (Exception ex) { OnMessage("Cannot upload " + localPath + ": " + ex.Message); }
				}
			}
		}

		foreach (RemoteSyncClient.FileEntry directory in directories)
		{
			string archivePath = archiveDir;
			if (archivePath != "")
				archivePath += "/";
			archivePath += directory.Name;
			output.Write(headerBuilder.CreateHeader(archivePath, true, 0, directory.Modified, out paddingSize, null), 0, 512);
			WriteTarEntries(headerBuilder, output, Path.Combine(localDir, directory.Name), archivePath, ref fileCount, ref byteCount, filter, padding);
		}
	}

	private class FileEntry
	{
		public string Name;
		public DateTime Modified;
	}

	public static long CopyBetweenHosts(SshSession source, string sourceDir, SshSession target, string targetDir, PairHandler<object, string> logHandler)
	{
		string archiveCommand = RemoteSyncClient.TarCommands.CreateArchiveCommand(sourceDir, false, "*");
		string extractCommand = RemoteSyncClient.TarCommands.ExtractCommand(targetDir, false);
		string mkdirCommand = string.Format("mkdir -p \"{0}\"", EscapeShellArgument(targetDir));
		long transferred = 0;
		target.RunCommand(mkdirCommand, false, null);
		bool failed = false;
		RemoteSyncClient.OutputCollector output = new RemoteSyncClient.OutputCollector();
		using (ShellChannel sourceChannel = source.OpenChannel(archiveCommand, null, ExportFormat.Text))
		{
			sourceChannel.DataReceived += output.AppendOutput;
			sourceChannel.ExtendedDataFirst = true;
			sourceChannel.InputStream.readFully = true;
			using (ShellChannel targetChannel = target.OpenChannel(extractCommand, null, ExportFormat.Text))
			{
				targetChannel.DataReceived += output.AppendOutput;
				targetChannel.ExtendedDataFirst = true;
				targetChannel.InputStream.readFully = true;
				byte[] buffer = new byte[262144];
				while (true)
				{
					int done = sourceChannel.InputStream.Read(buffer, 0, buffer.Length);
					if (done == 0)
						break;
					targetChannel.OutputStream.Write(buffer, 0, done);
					transferred += done;
				}

				targetChannel.SendEof();
			}

			failed |= sourceChannel.ExitStatus != 0;
		}

		if (logHandler != null)
			using (MemoryStream stream = output.ToStream())
				if (stream != null)
					using (StreamReader reader = new StreamReader(stream))
					{
						while (!reader.EndOfStream)
						{
							string line = reader.ReadLine();
							if (line == null)
								break;
							logHandler(null, line);
						}
					}

		if (failed)
			throw new Exception("Failed to transfer " + sourceDir + " to " + targetDir);
		return transferred;
	}

	public static class TarCommands
	{
		public static string ExtractCommand(string directory, bool skipTimestamps)
		{
			if (skipTimestamps)
				return string.Format("cd \"{0}\" && tar -xmf -", EscapeShellArgument(directory));
			return string.Format("cd \"{0}\" && tar -xf -", EscapeShellArgument(directory));
		}

		public static string CreateArchiveCommand(string directory, bool followSymlinks, string fileMask = "*", string[] excludeMasks = null)
		{
			string symlinkFlag = followSymlinks ? "h" : "";
			StringBuilder excludes = new StringBuilder();
			if (excludeMasks != null)
				foreach (string mask in excludeMasks)
					excludes.AppendFormat(" --exclude='{0}'", mask?.Replace("'", "'\\''"));
			return string.Format("cd \"{0}\" && tar{1} -c{2}f - {3}", EscapeShellArgument(directory), excludes, symlinkFlag, EscapeShellPattern(fileMask));
		}

		public static string CreateArchiveFromListCommand(string directory, bool followSymlinks, string listFile, string[] excludeMasks = null)
		{
			string symlinkFlag = followSymlinks ? "h" : "";
			StringBuilder excludes = new StringBuilder();
			if (excludeMasks != null)
				foreach (string mask in excludeMasks)
					excludes.AppendFormat(" --exclude='{0}'", mask?.Replace("'", "'\\''"));
			return string.Format("cd \"{0}\" && tar{1} -c{2}T \"{3}\" -f -", EscapeShellArgument(directory), excludes, symlinkFlag, EscapeShellArgument(listFile));
		}
	}

	private void OnMessage(string message)
	{
		if (LogMessage != null)
			LogMessage(this, message);
	}

	private void OnFileFailed(string path)
	{
		OnArchiveProgress(true, path, 0, 0, 0, 0);
	}

	private void OnRetryFileFailed(string path)
	{
		OnArchiveProgress(true, path, 0, 0, 0, 0);
	}
}
