/*
 * Shared base for engines that manage a remote tree over an SSH session by running shell commands.
 * RunCommand runs one command and collects its stdout lines, reporting stderr lines as warnings
 * and returning null on failure; RunScript uploads a generated script to a temporary file, runs it
 * with sh and returns its output. Finish walks the destination root with DirectoryWalker, which
 * batches stat calls into one script per level, builds a RemoteFileSet tree, and stores the files
 * found in RemoteFiles for derived engines. Each script first echoes a GUID cookie, and parsers
 * skip all output until that line.
 */
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

abstract class SyncEngineBase : IPlanBuilder, IDisposable
{
    /// <summary>
    /// Prefix for temporary script names; RunScript appends the cookie GUID and resolves the result
    /// through the session.
    /// </summary>
    public const string SyncFallbackPrefix = "DravidorSyncFallback-";

    protected readonly ThreadedSshSession connection;
    protected readonly SyncRecord options;
    protected readonly IContentHost events;
    protected readonly IProcessor localFiles;
    public readonly SyncOptions settings;
    /// <summary>
    /// Entry of the remote file table: FilePath is the shell path used for download, and Size holds
    /// the InodeLow value the walker read from stat.
    /// </summary>
    protected struct PendingFile
    {
        public string FilePath;
        public int Size;
    }
    /// <summary>
    /// Set by Finish; null until then.
    /// </summary>
    List<PendingFile> remoteFiles;
    protected readonly IKeyMatcher preprocessor;

    public abstract IPageReader BuildPlan(IEnumerable<SyncPlan.SyncAction> Actions);
    public abstract void Populate(List<SyncPlan.SyncAction> actions, List<ExtendedPath> sourceEntries, ref SyncStatistics stats, IEditorCommands fileAccessor);

    protected List<PendingFile> RemoteFiles
    {
        get { return remoteFiles; }
        private set { remoteFiles = value; }
    }

    public override string ToString()
    {
        return "Command-based file synchronization engine";
    }

    /// <summary>
    /// In remote mode, symlinks found in the tree are recorded with their literal targets instead
    /// of being followed or rewritten relative to scanned directories.
    /// </summary>
    bool IsRemoteMode { get { return options.State == SyncKind.Remote; } }

    protected SyncEngineBase(ThreadedSshSession connection, SyncRecord options, IContentHost events, IProcessor localFiles, SyncOptions settings, IKeyMatcher preprocessor)
    {
        this.connection = connection;
        this.preprocessor = preprocessor;
        this.options = options;
        this.events = events;
        this.localFiles = localFiles;
        this.settings = settings;
    }

    public static bool MatchesAnyPattern(string Name, SyncFilterRule[] Patterns)
    {
        return RemoteSynchronizer.IsPathIncluded(Name, Patterns);
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Single-quotes the value for sh, closing and reopening the quote around each embedded quote:
    /// it's becomes 'it'\''s'. Null yields an empty quoted string.
    /// </summary>
    protected static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Returns stdout lines, or null when the command fails to run or, with failOnStatusCode, exits
    /// non-zero; callers treat null as failure.
    /// </summary>
    protected List<string> RunCommand(string cmd, bool failOnStatusCode = true)
    {
        events?.Show(new RemoteOperation.CommandOperation(cmd));
        var stderrConverter = new LineBuffer();

        try
        {
            INamedTarget target = null;
            // With the Raw option, the preprocessor may map the command to a named target whose
            // Name is sent instead of cmd and which is attached to the channel.
            if ((options.Options & ExpressionOptions.Raw) != 0)
                target = preprocessor?.FindTarget(cmd);

            using (var h = connection.OpenChannel(target?.Name ?? cmd, null, ExportFormat.Text))
            {
                target?.Attach(h, "File synchronization");

                // streamType 1 is stderr: LineBuffer reassembles chunks into whole lines and each
                // is reported as a StderrLine warning, so stderr never mixes into the returned
                // lines.
                h.DataReceived += (ch, buf, offset, length, streamType) =>
                {
                    if (streamType == 1)
                    {
                        foreach (var line in stderrConverter.Append(buf, offset, length))
                            events?.Update(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.StderrLine, line, 0) });
                    }
                };
                h.ExtendedDataFirst = true;

                var reply = new List<string>();
                // Reads stdout to the end before WaitClosed, so the exit status is checked only
                // after all output is collected.
                using (var sr = new StreamReader(h.InputStream))
                {
                    for (; ;)
                    {
                        var line = sr.ReadLine();
                        if (line == null)
                            break;
                        reply.Add(line);
                    }
                }
                h.WaitClosed();
                if (h.ExitStatus != 0 && failOnStatusCode)
                    return null;
                return reply;
            }
        }
        catch (Exception ex)
        {
            // Any exception is reported with the command text and turned into a null result rather
            // than propagated.
            events?.Update(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.RemoteCommandFailed, cmd, 0), Cause = ex });
            return null;
        }
    }

    /// <summary>
    /// Must run before BuildPlan in derived engines, which read RemoteFiles. If the root test
    /// fails, the returned set has an empty root and the table holds only the placeholder.
    /// </summary>
    public RemoteFileSet Finish()
    {
        var root = new RemoteFileSet.RemoteDirectory(null, null);

        using (var r = new DirectoryWalker(options.Title, this))
        {
            r.Walk(root);

            RemoteFiles = r.PendingFiles;
        }

        return new RemoteFileSet { Root = root };
    }

    protected List<string> RunScript(string cmd, byte[] script)
    {
        // The cookie gives each script a distinct file name.
        string scriptPath = connection.ResolvePath(SyncFallbackPrefix + cmd);
        try
        {
            using (var fs = connection.Upload(scriptPath, script.Length, default(DateTime), null))
                fs.Write(script, 0, script.Length);

            events?.Show(new RemoteOperation.ScriptOperation(script));

            // The exit status is ignored so callers can parse partial output; a null from a failed
            // run becomes an empty list, which parsers treat as having no cookie line.
            return RunCommand("sh \"" + scriptPath + "\"", false) ?? new List<string>();
        }
        finally
        {
            // The script file is removed only when ShowProgress is off; otherwise it stays on the
            // remote host.
            if (!settings.ShowProgress)
                RunCommand("rm \"" + scriptPath + "\"");
        }
    }

    /// <summary>
    /// Breadth-first scan of the remote tree from path. directories maps each scanned directory's
    /// full shell path to its DirNode, so a link pointing at a known directory becomes a symlink
    /// record instead of a second copy. PendingFiles collects every file to transfer, and its index
    /// is the entry Id.
    /// </summary>
    class DirectoryWalker : IDisposable
    {
        ThreadedSshSession connection;
        readonly SyncEngineBase owner;
        string path;
        readonly SyncRecord options;
        StatCommandBuilder.StatFlavor flavor;
        Dictionary<string, DirNode> directories = new Dictionary<string, DirNode>();
        public List<PendingFile> PendingFiles = new List<PendingFile>();

        public DirectoryWalker(string path, SyncEngineBase owner)
        {
            connection = owner.connection;
            this.owner = owner;
            this.path = path;
            options = owner.options;
        }

        public void Dispose()
        {
        }

        List<string> RunCommand(string cmd, bool failOnStatusCode = true)
        {
            return owner.RunCommand(cmd, failOnStatusCode);
        }

        /// <summary>
        /// Used only for stat flavor detection; it runs through the session directly, without the
        /// Raw target mapping or null-on-failure of RunCommand.
        /// </summary>
        IEnumerable<string> ListNames(string cmd)
        {
            owner.events?.Show(new RemoteOperation.CommandOperation(cmd));
            return connection.RunCommand(cmd, true, null);
        }

        public void Walk(RemoteFileSet.RemoteDirectory root)
        {
            // Placeholder at index 0: entry Ids are taken from PendingFiles.Count, so real files
            // get Ids from 1.
            PendingFiles.Add(default(PendingFile));

            // A null result means the root is missing or unreachable, and the walk stops with an
            // empty tree.
            if (RunCommand("test -d " + QuoteShellArgument(path)) == null)
                return;

            // The flavor is detected once per walker; if detection throws, Unknown is used.
            if (flavor == default(StatCommandBuilder.StatFlavor))
            {
                try
                {
                    flavor = StatCommandBuilder.DetectFlavor(ListNames, ".");
                }
                catch
                {
                    flavor = StatCommandBuilder.StatFlavor.Unknown;
                }
            }

            var resolver = new StatCommandBuilder(flavor, connection.Shell);
            var rootLines = RunCommand(resolver.BuildSingleStatCommand(path, true));
            // The root's Depth comes from the first line that parses to a named entry, or 0 when
            // the stat failed; it becomes the root DirNode's mode.
            var rootEntry = rootLines == null
                ? default(FileSystemTypes.FileEntry)
                : rootLines.Select(line => resolver.ParseStatEntry(line)).FirstOrDefault(e => e.Name != null);

            List<DirNode> PendingDirectories = new List<DirNode>();
            List<PendingLink> PendingLinks = new List<PendingLink>();

            PendingDirectories.Add(new DirNode(root, new RemotePath(""), path, rootEntry.Depth));

            // Each pass scans one whole level in a single script and returns the next level. Links
            // are resolved only once no directories remain, and their results can add directories,
            // so the loop runs until both lists are empty.
            while (PendingDirectories.Count > 0 || PendingLinks.Count > 0)
            {
                PendingDirectories = ScanDirectories(resolver, PendingDirectories, PendingLinks);

                owner.events?.Hide(new SyncProgress { Stage = SyncStage.BuildingFileList });

                if (PendingDirectories.Count == 0)
                {
                    ResolveLinks(PendingLinks, resolver, PendingDirectories);
                    PendingLinks.Clear();
                }
            }
        }

        /// <summary>
        /// Stats every pending link target in one script and files each result by kind. Output is
        /// grouped under ---link#i markers, and a badlink:i line under the matching marker reports
        /// an unreadable link; both prefixes are 8 characters, so Substring(8) yields the index.
        /// Directories created here go into PendingDirectories for the next Walk pass.
        /// </summary>
        void ResolveLinks(List<PendingLink> links, StatCommandBuilder resolver, List<DirNode> PendingDirectories)
        {
            var cookie = Guid.NewGuid().ToString();
            var ms = new MemoryStream();

            var sw = new StreamWriter(ms);
            sw.NewLine = "\n";

            using (sw)
            {
                sw.WriteLine("echo " + cookie);
                for (int i = 0; i < links.Count; i++)
                {
                    sw.WriteLine($"echo ---link#{i}");
                    sw.WriteLine(resolver.BuildSingleStatCommand(links[i].RelativeKey, true) + $" || echo badlink:{i}");
                }

                sw.Flush();

                var lines = owner.RunScript(cookie, ms.ToArray());

                bool gotCookie = false;
                int lastLinkIndex = -1;
                foreach (var line in lines)
                {
                    if (!gotCookie)
                    {
                        if (line == cookie)
                            gotCookie = true;
                        continue;
                    }

                    if (line.StartsWith("---link#"))
                    {
                        if (!int.TryParse(line.Substring(8), out lastLinkIndex))
                            lastLinkIndex = -1;
                    }
                    else if (lastLinkIndex >= 0 && lastLinkIndex < links.Count)
                    {
                        if (line.StartsWith("badlink:") && int.TryParse(line.Substring(8), out var badlinkIndex) && badlinkIndex == lastLinkIndex)
                            owner.events?.Update(new SyncError { Warning = new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, links[badlinkIndex].parent.path.Combine(links[badlinkIndex].linkName).Path, 0) });
                        else
                        {
                            var link = links[lastLinkIndex];
                            var target = resolver.ParseStatEntry(line);
                            // The Inode value is shifted by options.Position.Offset before
                            // InodeLow is read below.
                            target.Inode -= options.Position.Offset;

                            // Kind Link is handled as ScanDirectories handles it, as a directory
                            // to descend into.
                            if (target.Kind == FileSystemTypes.FileEntryKind.Link)
                            {
                                if (MatchesAnyPattern(link.parent.path.Combine(link.linkName).Path, options.Items))
                                {
                                    // Remote mode keeps the raw target; otherwise a target already
                                    // scanned becomes a relative directory link, and a new target
                                    // becomes a child whose full path is the real target, so its
                                    // contents are copied under the link name.
                                    if (owner.IsRemoteMode)
                                        link.parent.node.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord
                                        {
                                            IsDirectory = true,
                                            LinkName = link.linkName,
                                            Target = link.targetPath
                                        });
                                    else if (directories.TryGetValue(link.RelativeKey, out var srcDir))
                                        link.parent.node.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord
                                        {
                                            IsDirectory = true,
                                            LinkName = link.linkName,
                                            Target = PathHelper.GetRelativePath("/" + link.parent.path.ToString(), "/" + srcDir.path.ToString(), false)
                                        });
                                    else
                                    {
                                        var newDir = link.parent.CreateChild(link.linkName, target.Depth, link.RelativeKey);
                                        link.parent.node.Subdirectories.Add(newDir.node);
                                        PendingDirectories.Add(newDir);
                                    }
                                }
                            }
                            else if (target.Kind == FileSystemTypes.FileEntryKind.Directory && link.parent.IsEnterable && MatchesAnyPattern(PathHelper.GetFileName(link.linkName), options.Children))
                            {
                                var relPath = link.RelativeKey;
                                if (owner.IsRemoteMode)
                                    link.parent.node.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord
                                    {
                                        IsDirectory = false,
                                        LinkName = link.linkName,
                                        Target = link.targetPath
                                    });
                                else if (directories.TryGetValue(PathHelper.GetParentDirectory(relPath), out var targetDir) && targetDir.IsEnterable && MatchesAnyPattern(PathHelper.GetFileName(link.targetPath), options.Children))
                                {
                                    link.parent.node.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord
                                    {
                                        IsDirectory = false,
                                        LinkName = link.linkName,
                                        Target = PathHelper.GetRelativePath("/" + link.parent.path.ToString(), "/" + targetDir.path.ToString() + "/" + PathHelper.GetFileName(link.targetPath), false)
                                    });
                                }
                                else
                                {
                                    link.parent.node.Files.Add(new RemoteFileSet.RemoteEntry { Id = PendingFiles.Count, Name = link.linkName, Size = target.Size, ModifiedSeconds = target.InodeLow });
                                    PendingFiles.Add(new PendingFile { FilePath = relPath, Size = target.InodeLow });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists every directory of one level in a single script. Each directory is registered in
        /// directories and announced by a quoted --dir: header before its stat output, so following
        /// lines can be attributed to it. Returns the subdirectories to scan next and queues links
        /// that have a target in PendingLinks.
        /// </summary>
        List<DirNode> ScanDirectories(StatCommandBuilder resolver, List<DirNode> PendingDirectories, List<PendingLink> PendingLinks)
        {
            var reply = new List<DirNode>();

            var cookie = Guid.NewGuid().ToString();
            var ms = new MemoryStream();

            var sw = new StreamWriter(ms);
            sw.NewLine = "\n";

            using (sw)
            {
                sw.WriteLine("echo " + cookie);
                foreach (var dir in PendingDirectories)
                {
                    var nativePath = dir.fullPath;
                    directories[nativePath] = dir;

                    sw.WriteLine("echo " + QuoteShellArgument("--dir:" + nativePath));
                    sw.WriteLine(resolver.BuildStatCommand(nativePath, false));
                }

                sw.Flush();

                var lines = owner.RunScript(cookie, ms.ToArray());

                bool gotCookie = false;
                DirNode currentDir = null;
                foreach (var line in lines)
                {
                    if (!gotCookie)
                    {
                        if (line == cookie)
                            gotCookie = true;
                        continue;
                    }

                    if (line.StartsWith("--dir:"))
                    {
                        // --dir: is 6 characters; a header with no registered directory clears
                        // currentDir, so its lines are skipped until the next header.
                        currentDir = directories.GetOrDefault(line.Substring(6).Trim());
                        if (currentDir != null)
                            currentDir.IsEnterable = MatchesAnyPattern((currentDir.path.Path + "/.").TrimStart('/'), options.Items);
                    }
                    else if (currentDir != null)
                    {
                        var fi2 = resolver.ParseStatEntry(line);
                        // Self and parent entries are skipped so the walk does not loop.
                        if (fi2.Name == "." || fi2.Name == "..")
                            continue;
                        var path = currentDir.fullPath + "/" + fi2.Name;
                        switch (fi2.Kind)
                        {
                            // Entries of Kind Directory become file entries with a table slot;
                            // they are skipped when the directory is not enterable or the name
                            // fails Children.
                            case FileSystemTypes.FileEntryKind.Directory:
                                if (!currentDir.IsEnterable || !MatchesAnyPattern(fi2.Name, options.Children))
                                    break;
                                fi2.Inode -= options.Position.Offset;
                                currentDir.node.Files.Add(new RemoteFileSet.RemoteEntry { Id = PendingFiles.Count, Name = fi2.Name, Size = fi2.Size, ModifiedSeconds = fi2.InodeLow });
                                PendingFiles.Add(new PendingFile { FilePath = path, Size = fi2.InodeLow });
                                break;
                            // Entries with a Path are queued as links and resolved after all
                            // directories are scanned.
                            case FileSystemTypes.FileEntryKind.Other:
                                if (fi2.Path != null)
                                    PendingLinks.Add(new PendingLink(currentDir, fi2.Name, fi2.Path));
                                break;

                            // Entries of Kind Link become subdirectories, filtered by Items
                            // against the relative path.
                            case FileSystemTypes.FileEntryKind.Link:
                                {
                                    if (!MatchesAnyPattern(currentDir.path.Combine(fi2.Name).Path, options.Items))
                                        break;

                                    // A full path already in directories is not scanned twice; it
                                    // becomes a link relative to the known copy.
                                    if (directories.TryGetValue(path, out var srcDir))
                                    {
                                        currentDir.node.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord
                                        {
                                            IsDirectory = true,
                                            LinkName = fi2.Name,
                                            Target = PathHelper.GetRelativePath("/" + currentDir.path.ToString(), "/" + srcDir.path.ToString(), false)
                                        });
                                    }
                                    else
                                    {
                                        var cds = currentDir.CreateChild(fi2.Name, fi2.Depth);
                                        currentDir.node.Subdirectories.Add(cds.node);
                                        // The child node is always added to the tree, but with the
                                        // Quoted option it is queued for scanning only when the
                                        // parent's mode is 0 or the child's Depth equals it.
                                        if ((options.Options & ExpressionOptions.Quoted) != ExpressionOptions.Quoted
                                            || currentDir.mode == 0 || fi2.Depth == currentDir.mode)
                                            reply.Add(cds);
                                    }
                                    break;
                                }
                        }
                    }
                }
            }
            return reply;
        }

        /// <summary>
        /// One directory in the walk: node is its place in the output tree, path its path relative
        /// to the root, fullPath the shell path used in commands and as the directories key, and
        /// mode the Depth from stat.
        /// </summary>
        class DirNode
        {
            public RemoteFileSet.RemoteDirectory node;
            public RemotePath path;
            public int mode;
            public string fullPath;
            public bool IsEnterable;

            public DirNode(RemoteFileSet.RemoteDirectory node, RemotePath path, string fullPath, int mode = 0)
            {
                this.node = node;
                this.mode = mode;
                this.path = path;
                this.fullPath = fullPath;
            }

            public DirNode CreateChild(string name, int mode, string childFullPath = null)
            {
                // childFullPath lets a link child be scanned at the link's real target; otherwise
                // the parent's path without trailing slashes is joined with name, so / plus x
                // gives /x.
                return new DirNode(new RemoteFileSet.RemoteDirectory(node, name), path.Combine(name), childFullPath ?? fullPath.TrimEnd('/') + "/" + name, mode);
            }
        }

        /// <summary>
        /// A link found while scanning, waiting for its target to be stat'ed.
        /// </summary>
        struct PendingLink
        {
            public DirNode parent;
            public string linkName;
            public string targetPath;

            public string RelativeKey
            {
                // The target is combined with the link's directory and normalized, so relative
                // targets resolve from where the link lives; this value is both the stat argument
                // and the directories lookup key.
                get { return PathHelper.Normalize(PathHelper.Combine(parent.fullPath, targetPath)); }
            }

            public PendingLink(DirNode parent, string linkName, string targetPath)
            {
                this.parent = parent;
                this.linkName = linkName;
                this.targetPath = targetPath;
            }
        }
    }
}
