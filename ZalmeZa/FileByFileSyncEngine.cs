/*
 * Uploads local files to a remote host one at a time over SSH and prepares the remote tree with
 * generated shell scripts. Populate first runs PrepareTargets, whose script creates the
 * destination root and directories and performs deletions while recording each transferred file's
 * remote path in a TransferState array indexed by source entry. It then streams each file through
 * connection.Upload, and ApplyAttributes runs a second script that replays the same directory walk
 * to set modes, times and symlinks. A null TargetFullPath marks an entry that both later passes
 * skip. BuildPlan serves remote file contents by index from the table Finish fills, so Finish must
 * run first.
 */
using ManagedLibSSH2.QuickSync;
using System;
using System.Collections.Generic;
using System.IO;

class FileByFileSyncEngine : SyncEngineBase
{
    /// <summary>
    /// Read through to settings on each call; Populate sizes its copy buffer with it and FileReader
    /// grows callers' buffers to it.
    /// </summary>
    public int BufferSize { get { return settings.BufferSize; } }
    public FileByFileSyncEngine(ThreadedSshSession connection, SyncRecord options, IContentHost events, IProcessor localFiles, SyncOptions settings, IKeyMatcher preprocessor) : base(connection, options, events, localFiles, settings, preprocessor) { }

    public override string ToString()
    {
        return "File-by-file synchronization engine";
    }

    /// <summary>
    /// Actions is not used: readers are built only from RemoteFiles, which SyncEngineBase.Finish
    /// fills, so calling this before Finish throws.
    /// </summary>
    public override IPageReader BuildPlan(IEnumerable<SyncPlan.SyncAction> Actions)
    {
        if (RemoteFiles == null)
            throw new Exception("Remote file table is not defined");
        return new FileReaderEnumerable(this, RemoteFiles);
    }

    public override void Populate(List<SyncPlan.SyncAction> actions, List<ExtendedPath> sourceEntries, ref SyncStatistics stats, IEditorCommands fileAccessor)
    {
        // One slot per source entry, addressed by an action's Argument; slots no TransferFile
        // action names keep a null path and are skipped below. TransferState is a struct, so
        // writes through remoteHandles[i] change the array element itself.
        TransferState[] remoteHandles = new TransferState[sourceEntries.Count];

        // Must run first: it creates the remote directories the uploads go into and fills
        // TargetFullPath, and it throws if the root cannot be entered, so nothing is uploaded
        // then.
        PrepareTargets(actions, remoteHandles);

        byte[] buf = new byte[BufferSize];
        // Running byte count across all files, reported in progress events.
        long transferredTotal = 0;

        for (int entryIndex = 0; entryIndex < sourceEntries.Count; entryIndex++)
        {
            if (remoteHandles[entryIndex].TargetFullPath == null)
                continue;
            // The warning type tracks how far the attempt got: a failure while opening the local
            // file reports CannotReadLocalFile, and once GetPosition has been read any later
            // failure, including during Upload or Write, reports CannotCreateTargetFile.
            var readErrorType = QuickSyncWarningType.CannotReadLocalFile;
            try
            {
                using (var file = fileAccessor.GetInfo(sourceEntries[entryIndex]))
                {
                    // Saved so ApplyAttributes can set the remote modification time with touch.
                    remoteHandles[entryIndex].Timestamp = file.GetPosition();
                    readErrorType = QuickSyncWarningType.CannotCreateTargetFile;

                    // The declared length comes from the local file at open time; the loop below
                    // writes until ReadInto returns 0.
                    using (var wf = connection.Upload(remoteHandles[entryIndex].TargetFullPath, file.GetLength(), default(DateTime), null))
                    {
                        for (; ; )
                        {
                            var read = file.ReadInto(buf, buf.Length);
                            if (read == 0)
                                break;
                            wf.Write(buf, 0, read);
                            transferredTotal += read;
                            // BytesDone is cumulative across all files, not per file; BytesTotal
                            // is taken from stats.BytesCopied as passed in.
                            events?.Hide(new SyncProgress
                            {
                                Stage = SyncStage.TransferringFiles,
                                Path = remoteHandles[entryIndex].TargetFullPath,
                                BytesDone = transferredTotal,
                                BytesTotal = stats.BytesCopied
                            });
                        }
                    }
                    // Counted only after the upload stream is disposed without an exception.
                    stats.FilesCopied++;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it stops the whole run instead of being reported as
                // one failed file.
                throw;
            }
            catch (Exception ex)
            {
                events?.Update(new SyncError { Cause = ex, Warning = new SyncWarning(readErrorType, remoteHandles[entryIndex].TargetFullPath, 0) });
                // Clearing the path makes ApplyAttributes skip this entry, so no chmod or touch is
                // attempted for a file that was not written.
                remoteHandles[entryIndex].TargetFullPath = null;
            }
        }

        // Runs even when some uploads failed; only entries that still have a TargetFullPath get
        // attributes.
        ApplyAttributes(actions, remoteHandles, sourceEntries);
    }

    void PrepareTargets(List<SyncPlan.SyncAction> actions, TransferState[] remoteHandles)
    {
        // The GUID is echoed first so any output ahead of the script's own is ignored, and it also
        // names the uploaded script file in RunScript.
        var cookie = Guid.NewGuid().ToString();
        var ms = new MemoryStream();

        // Printed only after the root exists and the cd into it succeeded; if it is missing from
        // the output, the script exited at one of the exit 1 guards.
        const string mainEnter = "--- Entered main directory ---";

        // Tracks the shell's working directory as the actions move through the tree; cd commands
        // use this combined path rather than a bare name.
        var currentDir = options.Title;

        var sw = new StreamWriter(ms);
        // Unix line endings so sh reads each command cleanly whatever the local platform's
        // default.
        sw.NewLine = "\n";

        using (sw)
        {
            sw.WriteLine("echo " + cookie);
            sw.WriteLine("mkdir -p " + QuoteShellArgument(options.Title));
            sw.WriteLine("test -d " + QuoteShellArgument(options.Title) + " || exit 1");
            sw.WriteLine("cd " + QuoteShellArgument(options.Title) + " || exit 1");
            sw.WriteLine("echo " + mainEnter);

            // Each failing command echoes cmdfail:i with its action index, which the parser below
            // maps back to the action it reports.
            for (int i = 0; i < actions.Count; i++)
            {
                var stat = actions[i];
                switch (stat.Kind)
                {
                    // Both kinds update currentDir and cd into it; only CreateAndEnterDirectory
                    // issues mkdir first. Example: with Title dst, CreateAndEnterDirectory a emits
                    // mkdir 'a', then a cd into Combine(dst, a).
                    case SyncPlan.ActionType.CreateAndEnterDirectory:
                    case SyncPlan.ActionType.EnterDirectory:
                        if (stat.Kind == SyncPlan.ActionType.CreateAndEnterDirectory)
                            sw.WriteLine($"mkdir {QuoteShellArgument(stat.Path)} || echo \"cmdfail:{i}\"");
                        currentDir = PathHelper.Combine(currentDir, stat.Path);
                        sw.WriteLine($"cd {QuoteShellArgument(currentDir)} || echo \"cmdfail:{i}\"");
                        break;

                    case SyncPlan.ActionType.GoToParentDirectory:
                        currentDir = PathHelper.GetParentDirectory(currentDir);
                        sw.WriteLine("cd " + QuoteShellArgument(currentDir));
                        break;

                    // No shell command: Populate uploads the file later, and this only records its
                    // remote path under the directory the walk is in. Argument is the index into
                    // sourceEntries.
                    case SyncPlan.ActionType.TransferFile:
                        remoteHandles[stat.Argument].TargetFullPath = PathHelper.Combine(currentDir, stat.Path);
                        break;

                    // Delete commands use the bare name, relative to the directory the preceding
                    // cd entered.
                    case SyncPlan.ActionType.DeleteTargetFile:
                        sw.WriteLine($"rm -f {QuoteShellArgument(stat.Path)} || echo \"cmdfail:{i}\"");
                        break;
                    case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
                        sw.WriteLine($"rmdir {QuoteShellArgument(stat.Path)} || echo \"cmdfail:{i}\"");
                        break;
                    case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
                        sw.WriteLine($"rm -rf {QuoteShellArgument(stat.Path)} || echo \"cmdfail:{i}\"");
                        break;
                    // Emits the marker unconditionally, so a warning for this action is raised
                    // whenever the script runs.
                    case SyncPlan.ActionType.PrintStderrMessage:
                        sw.WriteLine($"echo \"cmdfail:{i}\"");
                        break;
                }
            }

            sw.Flush();

            // RunScript ignores the exit status, so output is parsed even when the script stops
            // early.
            var lines = RunScript(cookie, ms.ToArray());

            bool gotCookie = false;
            bool gotMainEnter = false;
            foreach (var line in lines)
            {
                if (!gotCookie)
                {
                    if (line == cookie)
                        gotCookie = true;
                    continue;
                }

                if (line == mainEnter)
                    gotMainEnter = true;

                // cmdfail: is 8 characters, so Substring(8) yields the index; unparsable or
                // out-of-range values are ignored. Example: cmdfail:3 reports actions[3] with a
                // warning type derived from its Kind.
                if (line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out var index) && index >= 0 && index < actions.Count)
                    events?.Update(new SyncError { Warning = new SyncWarning(SyncEngine.ToWarningType(actions[index].Kind), actions[index].Path, -1) });
            }

            // Without the marker the destination root was not created or entered, and Populate
            // never reaches the uploads.
            if (!gotMainEnter)
                throw new Exception("Failed to create " + options.Title);
        }
    }

    /// <summary>
    /// Second pass after the uploads: replays the cd sequence of PrepareTargets without mkdir, then
    /// for each uploaded file sets mode and modification time, and recreates queued remote
    /// symlinks. It must receive the same actions list so cmdfail indexes and Argument values line
    /// up.
    /// </summary>
    void ApplyAttributes(List<SyncPlan.SyncAction> actions, TransferState[] remoteHandles, List<ExtendedPath> sourceEntries)
    {
        var cookie = Guid.NewGuid().ToString();
        var ms = new MemoryStream();

        var currentDir = options.Title;

        var fiProvider = events?.Content;
        // Octal 755 parses to 493, and Convert.ToString(mode, 8) below turns it back into 755 for
        // chmod; used only when events has no Content provider.
        int defaultMode = Convert.ToInt32("755", 8);

        var sw = new StreamWriter(ms);
        sw.NewLine = "\n";

        using (sw)
        {
            sw.WriteLine("echo " + cookie);
            sw.WriteLine("cd " + QuoteShellArgument(options.Title) + " || exit 1");

            for (int i = 0; i < actions.Count; i++)
            {
                var stat = actions[i];
                switch (stat.Kind)
                {
                    case SyncPlan.ActionType.EnterDirectory:
                    case SyncPlan.ActionType.CreateAndEnterDirectory:
                        currentDir = PathHelper.Combine(currentDir, stat.Path);
                        sw.WriteLine($"cd {QuoteShellArgument(currentDir)} || echo \"cmdfail:{i}\"");
                        break;

                    case SyncPlan.ActionType.GoToParentDirectory:
                        currentDir = PathHelper.GetParentDirectory(currentDir);
                        sw.WriteLine("cd " + QuoteShellArgument(currentDir));
                        break;

                    case SyncPlan.ActionType.TransferFile:
                        // Skips entries never assigned a path or cleared by a failed upload.
                        if (remoteHandles[stat.Argument].TargetFullPath == null)
                            break;
                        remoteHandles[stat.Argument].TargetFullPath = PathHelper.Combine(currentDir, stat.Path);
                        // The mode comes from the content provider's IndexOf for the source entry
                        // when a provider exists.
                        var mode = fiProvider != null ? fiProvider.IndexOf(sourceEntries[stat.Argument]) : defaultMode;
                        sw.WriteLine("chmod " + Convert.ToString(mode, 8) + " " + QuoteShellArgument(stat.Path));
                        // The time is the saved Timestamp plus options.Position.Offset, converted
                        // by FileStamp to Unix seconds for touch -d @N. Neither chmod nor touch
                        // echoes cmdfail, so their failures surface only as stderr warnings from
                        // RunCommand.
                        sw.WriteLine($"touch -d @{new FileStamp(0, remoteHandles[stat.Argument].Timestamp + options.Position.Offset).UnixSeconds} {QuoteShellArgument(stat.Path)}");

                        break;

                    case SyncPlan.ActionType.CreateRemoteSymlink:
                        // stat.Path packs the link location and its target as key and value
                        // separated by a newline; only the key's file name is used, because the
                        // shell is already in the link's directory.
                        var parts = StringHelpers.SplitKeyValue(stat.Path, '\n', null, null);
                        var newLink = PathHelper.GetFileName(parts.Key);

                        // Throwing here happens before RunScript, so none of this script runs.
                        if (parts.Key == null || parts.Value == null)
                            throw new Exception("Invalid queued symlink: " + stat.Path);

                        // Removes any existing entry of that name so ln -s does not fail on it.
                        sw.WriteLine("rm -f " + QuoteShellArgument(newLink));
                        sw.WriteLine($"ln -s {QuoteShellArgument(parts.Value)} {QuoteShellArgument(newLink)} || echo \"cmdfail:{i}\"");
                        break;
                }
            }
            sw.Flush();

            // Parsed like the PrepareTargets output, but without a root marker check.
            var lines = RunScript(cookie, ms.ToArray());

            bool gotCookie = false;
            foreach (var line in lines)
            {
                if (!gotCookie)
                {
                    if (line == cookie)
                        gotCookie = true;
                    continue;
                }

                if (line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out var index) && index >= 0 && index < actions.Count)
                    events?.Update(new SyncError { Warning = new SyncWarning(SyncEngine.ToWarningType(actions[index].Kind), actions[index].Path, -1) });
            }
        }
    }

    /// <summary>
    /// Streams one remote file's contents for a plan reader. The download opens in the constructor;
    /// if that throws, _Length becomes -1, and because Count returns _Length, ReadInto returns 0
    /// whenever the open failed.
    /// </summary>
    class FileReader : IBufferReader, IDisposable
    {
        readonly SftpFileStream file;
        private FileByFileSyncEngine owner;
        PendingFile fileInformation;
        readonly int _Length;
        public FileReader(FileByFileSyncEngine owner, PendingFile fileInformation)
        {
            this.owner = owner;
            this.fileInformation = fileInformation;
            try
            {
                file = owner.connection.Download(fileInformation.FilePath);
            }
            catch
            {
                _Length = -1;
            }
        }

        public int Count { get { return _Length; } }
        /// <summary>
        /// Converts the table entry's Size through FileStamp and returns its FileTime.
        /// </summary>
        public long Offset { get { return new FileStamp(0, fileInformation.Size).FileTime; } }

        public void Dispose()
        {
            file?.Close();
        }

        /// <summary>
        /// Replaces buf with a BufferSize array when it is null or smaller, so callers may pass
        /// null; returns 0 at end of stream or when the download never opened.
        /// </summary>
        public int ReadInto(ref byte[] buf)
        {
            if (buf == null || buf.Length < owner.BufferSize)
                buf = new byte[owner.BufferSize];

            if (Count != 0 || file == null)
                return 0;

            return file.Read(buf, 0, buf.Length);
        }
    }

    /// <summary>
    /// Hands out a FileReader per table index. Index 0 is the placeholder DirectoryWalker.Walk
    /// adds, since entry Ids are assigned from the table count and start at 1.
    /// </summary>
    class FileReaderEnumerable : IPageReader, IDisposable
    {
        private FileByFileSyncEngine owner;
        private List<PendingFile> remoteFileTable;
        public FileReaderEnumerable(FileByFileSyncEngine owner, List<PendingFile> remoteFileTable)
        {
            this.owner = owner;
            this.remoteFileTable = remoteFileTable;
        }
        public IBufferReader ReadPage(int uniqueFileID)
        {
            // IDs outside the table throw ArgumentException; each call opens a separate download
            // stream owned by the returned reader.
            if (uniqueFileID < 0 || uniqueFileID >= remoteFileTable.Count)
                throw new ArgumentException(nameof(uniqueFileID));
            return new FileReader(owner, remoteFileTable[uniqueFileID]);
        }
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Per source entry: Timestamp holds the value GetPosition returned before upload, and
    /// TargetFullPath the remote destination, with null meaning skip.
    /// </summary>
    struct TransferState
    {
        public long Timestamp;
        public string TargetFullPath;
    }
}
