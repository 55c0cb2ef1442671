/*
 * Builds ordered lists of sync actions by walking a source directory tree and comparing it with a
 * RemoteFileSet snapshot of the other side. Both planners are nested in SyncPlan so they can
 * append through its private AddAction, and each CreatePlan call starts a fresh SyncPlan.
 * Directory context comes from EnterScope blocks, which pair enter actions with go-to-parent
 * actions. UploadPlanner walks the mapping against local listings, while RemotePlanner first reads
 * the whole local source tree and then walks it against the mapping, optionally asking a
 * per-directory database store whether entries are unchanged. Both report unusable paths through
 * WarningRaised and update the shared Stats counters.
 */
#region Using directives

using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#endregion

/// <summary>
/// Ordered result of one planning pass. TransferFile and enter actions name entries relative to the
/// directory made current by the enter and go-to-parent actions before them, while UploadPlanner's
/// delete actions carry full local paths. The planner classes are nested here so they can call the
/// private AddAction.
/// </summary>
class SyncPlan
{
    public List<SyncAction> Actions = new List<SyncAction>();
    public List<PendingSymlink> PendingSymlinks = new List<PendingSymlink>();

    public SyncPlan()
    {
    }

    /// <summary>
    /// Private, yet reachable from the nested planner and scope classes; argument stays 0 when an
    /// action needs no id or number.
    /// </summary>
    void AddAction(ActionType kind, string path, int argument = 0)
    {
        Actions.Add(new SyncAction(kind, path, argument));
    }

    /// <summary>
    /// EnterDirectory is used when the directory already exists, CreateAndEnterDirectory otherwise.
    /// scopeIndex is the action count right after that append, so Dispose can tell whether anything
    /// was added inside; open it with using so scopes close in reverse order.
    /// </summary>
    public IDisposable EnterScope(string path, bool exists, int argument)
    {
        AddAction(exists ? ActionType.EnterDirectory : ActionType.CreateAndEnterDirectory, path, argument);
        int scopeIndex = Actions.Count;
        return new DirectoryScope(this, scopeIndex);
    }

    /// <summary>
    /// Remembers the plan and the position at which one directory scope was opened.
    /// </summary>
    private class DirectoryScope : IDisposable
    {
        private SyncPlan _entry;
        private int _index;

        public DirectoryScope(SyncPlan entry, int index)
        {
            _entry = entry;
            _index = index;
        }

        /// <summary>
        /// If nothing was appended since EnterScope, the enter action at index-1 is removed, so an
        /// empty directory leaves no actions; e.g. entering at count 4 records 5, and disposing at
        /// count 5 removes Actions[4]. A count below the index throws, and any other count closes
        /// the scope with GoToParentDirectory.
        /// </summary>
        public void Dispose()
        {
            if (_entry.Actions.Count == _index)
            {
                _entry.Actions.RemoveAt(_index - 1);
                return;
            }
            else if (_entry.Actions.Count < _index)
                throw new Exception("DravidorSync directory scope underflow");

            _entry.AddAction(ActionType.GoToParentDirectory, null);
        }
    }

    /// <summary>
    /// Immutable plan step; Path is null for GoToParentDirectory, and Argument carries a transfer
    /// id or the number given to EnterScope.
    /// </summary>
    public struct SyncAction
    {
        public readonly ActionType Kind;
        public readonly string Path;
        public readonly int Argument;

        public SyncAction(ActionType kind, string path, int argument = 0)
        {
            Kind = kind;
            Path = path;
            Argument = argument;
        }

        /// <summary>
        /// Argument is left out of the text form.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", Kind, Path);
        }
    }

    public struct PendingSymlink
    {
        public readonly string Path;
        public readonly string Target;
        public readonly bool IsDirectory;

        public PendingSymlink(ExtendedPath path, string target, bool isDirectory)
        {
            Path = path.Value;
            Target = target;
            IsDirectory = isDirectory;
        }
    }

    /// <summary>
    /// Holds the lister used for directory listings, the Stats counters the planners increment, and
    /// the WarningRaised event for entries that can't be read or used.
    /// </summary>
    public class SyncPlannerBase
    {
        public SyncStatistics Stats;
        protected readonly IEditorCommands lister;
        public event Action<SyncWarning, Exception> WarningRaised;

        public SyncPlannerBase(IEditorCommands commands)
        {
            lister = commands;
        }

        /// <summary>
        /// Case-insensitive name lookup of a directory's entries; a later name equal ignoring case
        /// replaces an earlier one. If listing throws, an UnreadableLocalDirectory warning is
        /// raised and whatever was gathered is returned, so an unreadable directory looks empty or
        /// partial instead of aborting the plan.
        /// </summary>
        protected Dictionary<string, FileMetadata> IndexByName(ExtendedPath path)
        {
            var ret = new Dictionary<string, FileMetadata>(StringComparer.InvariantCultureIgnoreCase);
            try
            {
                foreach (var f in lister.GetMatches(path, true))
                    ret[f.Name] = f;
            }
            catch (Exception ex)
            {
                WarningRaised?.Invoke(new SyncWarning
                {
                    Path = path.Value,
                    Kind = QuickSyncWarningType.UnreadableLocalDirectory
                }, ex);
            }
            return ret;
        }

        protected void RaiseWarning(SyncWarning warning, Exception ex)
        {
            WarningRaised?.Invoke(warning, ex);
        }

        /// <summary>
        /// Callers pass bare names with the Children patterns and slash-separated relative paths
        /// with the Items patterns.
        /// </summary>
        protected bool MatchesFilter(string path, SyncFilterRule[] patterns)
        {
            return RemoteSynchronizer.IsPathIncluded(path, patterns);
        }
    }

    public class UploadPlanner : SyncPlannerBase
    {
        /// <summary>
        /// Replaced by each CreatePlan or PlanDirectoryRemoval call, so one instance builds one
        /// plan at a time.
        /// </summary>
        private SyncPlan _analysis;
        private SyncRecord _options_;
        private RemoteFileSet _zLocalRemoteMapping;

        public UploadPlanner(SyncRecord options, RemoteFileSet zLocalRemoteMapping, IEditorCommands commands) : base(commands)
        {
            _options_ = options;
            _zLocalRemoteMapping = zLocalRemoteMapping;
        }

        public SyncPlan CreatePlan()
        {
            _analysis = new SyncPlan();
            PlanUpload(ExtendedPath.FromPath(_options_.Path), _zLocalRemoteMapping.Root);
            return _analysis;
        }

        /// <summary>
        /// Handles files, then subdirectories, then links of one mapping directory against the
        /// local directory at localPath. Each matched local entry is removed from localFiles, so
        /// what remains at the end has no counterpart in the mapping. The visit tracker is per
        /// directory and ignores case, so among names equal ignoring case only the first one
        /// processed is planned.
        /// </summary>
        private void PlanUpload(ExtendedPath localPath, RemoteFileSet.RemoteDirectory mapping)
        {
            var localFiles = IndexByName(localPath);
            PathVisitTracker opt = new PathVisitTracker();
            Stats.FilesSkipped++;

            foreach (var f in mapping.Files)
            {
                // Names containing ':' are reported and skipped before any filtering.
                if (f.Name.Contains(":"))
                {
                    RaiseWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localPath.Combine(f.Name).Value, 0), null);
                    continue;
                }

                if (!MatchesFilter(f.Name, _options_.Children))
                    continue;

                if (!opt.TryVisit(f.Name))
                    continue;

                FileMetadata localFile;

                if (localFiles.TryGetValue(f.Name, out localFile))
                {
                    // Removing the entry marks it as matched so the extras pass at the end won't
                    // delete it.
                    localFiles.Remove(f.Name);
                    // A local directory or reparse point where the mapping has a file is queued
                    // for deletion, and the code then goes straight to the transfer without
                    // consulting OverwriteTrigger.
                    if (localFile.HasAttribute(FileAttributes.Directory | FileAttributes.ReparsePoint))
                    {
                        DeleteExtraneous(localPath, localFile);
                    }
                    else switch (_options_.OverwriteTrigger)
                    {
                        // Always, and any trigger not listed, falls through to the transfer;
                        // OnlyIfMissing skips every file present locally; Stat skips only when the
                        // mapping's stamp equals the local one.
                        case QuickSyncOverwriteTrigger.Always:
                            break;
                        case QuickSyncOverwriteTrigger.OnlyIfMissing:
                            Stats.FilesUpToDate++;
                            Stats.BytesSkipped += localFile.FileIndex;
                            continue;
                        case QuickSyncOverwriteTrigger.Stat:
                            if (f.ToMetadata() == new FileStamp(localFile))
                            {
                                Stats.FilesUpToDate++;
                                Stats.BytesSkipped += localFile.FileIndex;
                                continue;
                            }
                            break;
                    }
                }

                // The action path is the bare name within the current scope and its argument is
                // the mapping entry's Id.
                Stats.BytesCopied += f.Size;
                _analysis.AddAction(ActionType.TransferFile, f.Name, f.Id);
                Stats.FilesAttempted++;
            }

            foreach (var d in mapping.Subdirectories)
            {
                if (d.Name.Contains(":"))
                {
                    RaiseWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localPath.Combine(d.Name).Value, 0), null);
                    continue;
                }

                // Filtered on the full path with backslashes turned into slashes; an entry with no
                // FullPath is never filtered out.
                if (d.FullPath != null && !MatchesFilter(d.FullPath.Replace('\\', '/'), _options_.Items))
                    continue;

                if (!opt.TryVisit(d.Name))
                    continue;

                FileMetadata localEntry;
                bool isOptional = false;
                // An existing real directory makes the scope emit EnterDirectory; a local file or
                // reparse point under that name is deleted first, and the directory is then
                // created.
                if (localFiles.TryGetValue(d.Name, out localEntry))
                {
                    localFiles.Remove(d.Name);
                    if (localEntry.HasAttribute(FileAttributes.ReparsePoint) || !localEntry.HasAttribute(FileAttributes.Directory))
                    {
                        DeleteExtraneous(localPath, localEntry);
                    }
                    else
                        isOptional = true;
                }

                // Pairs the enter action with a go-to-parent action after the recursion, or drops
                // it if the recursion added nothing.
                using (_analysis.EnterScope(d.Name, isOptional, 0))
                {
                    PlanUpload(localPath.Combine(d.Name), d);
                }
            }
            foreach (var s in mapping.Links)
            {
                if (s.LinkName.Contains(":"))
                {
                    RaiseWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localPath.Combine(s.LinkName).Value, 0), null);
                    continue;
                }

                // Unlike files and subdirectories, links are marked visited before filtering, so a
                // filtered-out link still blocks another link of the same name.
                if (!opt.TryVisit(s.LinkName))
                    continue;

                Stats.SymlinksDeleted++;

                // Directory links are filtered by their path within the mapping against Items,
                // file links by bare name against Children.
                if (s.IsDirectory)
                {
                    if (!MatchesFilter(mapping.CombinePath(s.LinkName).Replace('\\', '/'), _options_.Items))
                        continue;
                }
                else if (!MatchesFilter(s.LinkName, _options_.Children))
                    continue;

                FileMetadata localEntry;
                if (localFiles.TryGetValue(s.LinkName, out localEntry))
                {
                    localFiles.Remove(s.LinkName);
                    // A local reparse point of the same directory-ness is kept when its reparse
                    // target equals the mapping target and the result's Value is true; any
                    // exception while reading it is swallowed, so the link is planned again.
                    if (localEntry.HasAttribute(FileAttributes.ReparsePoint) && localEntry.HasAttribute(FileAttributes.Directory) == s.IsDirectory)
                    {
                        try
                        {
                            var remote = ReparsePoints.GetReparseTarget(localPath.Combine(s.LinkName).Value);
                            if (remote.Key == s.Target && remote.Value)
                                continue;
                        }
                        catch
                        {
                        }
                    }
                }

                // Links go to PendingSymlinks with full local paths rather than to Actions, so
                // they don't keep a directory scope from being dropped.
                _analysis.PendingSymlinks.Add(new PendingSymlink(localPath.Combine(s.LinkName), s.Target, s.IsDirectory));
            }

            // With the Hex option bit set, unmatched local entries are deleted, but only those
            // passing the Items or Children filter for their kind; the rest are left alone.
            if ((_options_.Options & ExpressionOptions.Hex) != 0)
            {
                foreach (var entry in localFiles)
                {
                    if (entry.Value.HasAttribute(FileAttributes.Directory))
                    {
                        if (!MatchesFilter(mapping.CombinePath(entry.Key).Replace('\\', '/'), _options_.Items))
                            continue;
                    }
                    else if (!MatchesFilter(entry.Key, _options_.Children))
                        continue;

                    DeleteExtraneous(localPath, entry.Value);
                }
            }
        }

        /// <summary>
        /// Queues deletion of one local entry by full path. A reparse point is deleted as a link
        /// without being followed. A real directory is listed and emptied depth-first before its
        /// own DeleteEmptyTargetDirectory action; if listing throws, a warning is raised, no
        /// directory action is added, and child deletions already queued stay in the plan.
        /// </summary>
        public void DeleteExtraneous(ExtendedPath path, FileMetadata localFile)
        {
            ExtendedPath fullLocal = path.Combine(localFile.Name);
            if (localFile.HasAttribute(FileAttributes.ReparsePoint))
            {
                if (localFile.HasAttribute(FileAttributes.Directory))
                {
                    _analysis.AddAction(ActionType.DeleteEmptyTargetDirectory, fullLocal.Value);
                }
                else
                {
                    Stats.FilesDeleted++;
                    _analysis.AddAction(ActionType.DeleteTargetFile, fullLocal.Value);
                }
            }
            else if (localFile.HasAttribute(FileAttributes.Directory))
            {
                try
                {
                    foreach (var subdir in lister.GetMatches(fullLocal, false))
                        DeleteExtraneous(fullLocal, subdir);
                    _analysis.AddAction(ActionType.DeleteEmptyTargetDirectory, fullLocal.Value);
                }
                catch (Exception ex)
                {
                    RaiseWarning(new SyncWarning
                    {
                        Path = fullLocal.Value,
                        Kind = QuickSyncWarningType.UnreadableLocalDirectory
                    }, ex);
                }
            }
            else
            {
                Stats.FilesDeleted++;
                _analysis.AddAction(ActionType.DeleteTargetFile, fullLocal.Value);
            }
        }

        /// <summary>
        /// Starts a fresh plan holding only deletions: each top-level directory of path whose name
        /// is in directoryNamesToMirror, ignoring case, is deleted with all its contents; files are
        /// left untouched, and a null name is looked up as the empty string.
        /// </summary>
        public SyncPlan PlanDirectoryRemoval(ExtendedPath path, string[] directoryNamesToMirror)
        {
            _analysis = new SyncPlan();
            var filter = directoryNamesToMirror.EnsureNotNull().ToHashSet2(StringComparer.InvariantCultureIgnoreCase);
            foreach (var entry in lister.GetMatches(path, true))
            {
                if (entry.HasAttribute(FileAttributes.Directory))
                    if (filter.Contains(entry.Name ?? ""))
                        DeleteExtraneous(path, entry);
            }

            return _analysis;
        }

        /// <summary>
        /// TryVisit is true only the first time a name is seen, ignoring case; e.g. "Readme" then
        /// "README" gives true, then false.
        /// </summary>
        private class PathVisitTracker
        {
            private HashSet<string> _visited = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            public bool TryVisit(string path)
            {
                if (_visited.Contains(path))
                    return false;
                _visited.Add(path);
                return true;
            }
        }
    }

    public class RemotePlanner : SyncPlannerBase
    {
        private SyncPlan _analysis;
        private SyncRecord _options;
        private RemoteFileSet _zLocalRemoteMapping;
        private readonly IProcessor _database;
        private readonly bool _ignoreExistingInDatabase;
        private readonly IKeyMatcher _filenameConversionProvider;

        /// <summary>
        /// Filled by ReadRemoteDir for every directory read, keyed by local path ignoring case;
        /// PlanDownload resolves links through it, which is why CreatePlan reads the whole tree
        /// first.
        /// </summary>
        private Dictionary<string, LinkTargetInfo> _sourceStatusChecks =
            new Dictionary<string, LinkTargetInfo>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Paths of planned transfers, indexed by the id in each TransferFile action; the
        /// constructor fills slot 0 with an empty path, so ids start at 1.
        /// </summary>
        public readonly List<ExtendedPath> RemotePaths = new List<ExtendedPath>();

        /// <summary>
        /// Empty mapping passed when a source directory has no matching mapping directory, so
        /// everything below it is planned as new.
        /// </summary>
        private RemoteFileSet.RemoteDirectory _classes = new RemoteFileSet.RemoteDirectory(null, null);

        public RemotePlanner(SyncRecord options, RemoteFileSet zLocalRemoteMapping, IProcessor database, bool ignoreExistingInDatabase, IKeyMatcher filenameConversionProvider, IEditorCommands commands) : base(
            commands)
        {
            _options = options;
            _zLocalRemoteMapping = zLocalRemoteMapping;
            _database = database;
            _ignoreExistingInDatabase = ignoreExistingInDatabase;
            _filenameConversionProvider = filenameConversionProvider;
            RemotePaths.Add(ExtendedPath.Wrap(""));
        }

        /// <summary>
        /// The directory counts as included when its own path combined with "." passes Items.
        /// Subdirectories are kept regardless, subject to IsExcluded and the Items filter on their
        /// relative path; files are kept only in an included directory, subject to IsMatch and
        /// Children on the bare name. A null provider excludes nothing, and a listing failure gives
        /// an empty listing with the include flag still set.
        /// </summary>
        private EntryListing ReadRemoteDir(ExtendedPath zPath, RemotePath path)
        {
            bool isOptional = MatchesFilter(path.Combine(".").Path, _options.Items);
            _sourceStatusChecks[zPath.Value] = new LinkTargetInfo(path, isOptional);
            var remoteFilesOrdered = new List<RemoteEntry>();

            FileMetadata[] localEntries;
            try
            {
                localEntries = lister.GetMatches(zPath, true).ToArray();
            }
            catch (Exception ex)
            {
                RaiseWarning(new SyncWarning(QuickSyncWarningType.UnreadableLocalDirectory, zPath.Value, 0), ex);
                localEntries = new FileMetadata[0];
            }

            foreach (var entry in localEntries)
            {
                if (entry.HasAttribute(FileAttributes.Directory))
                {
                    if (!(_filenameConversionProvider?.IsExcluded(zPath, entry.Name) ?? false))
                    {
                        if (MatchesFilter(path.Combine(entry.Name).Path, _options.Items))
                            remoteFilesOrdered.Add(new RemoteEntry
                            {
                                Name = entry.Name,
                                Attributes = entry.Attributes,
                                Stat = new FileStamp(entry)
                            });
                    }
                }
                else if (isOptional)
                {
                    if (!(_filenameConversionProvider?.IsMatch(zPath, entry.Name) ?? false))
                    {
                        if (MatchesFilter(entry.Name, _options.Children))
                            remoteFilesOrdered.Add(new RemoteEntry
                            {
                                Name = entry.Name,
                                Attributes = entry.Attributes,
                                Stat = new FileStamp(entry)
                            });
                    }
                }
            }

            return new EntryListing
            {
                Entries = remoteFilesOrdered.ToArray(),
                IsIncluded = isOptional
            };
        }


        /// <summary>
        /// Reading the full tree first means every scanned directory is in _sourceStatusChecks
        /// before PlanDownload resolves links, including links to directories visited later in the
        /// walk.
        /// </summary>
        public SyncPlan CreatePlan()
        {
            _analysis = new SyncPlan();
            EntryListing root = ReadListAtRecursively(ExtendedPath.FromPath(_options.Path), new RemotePath(""));
            PlanDownload(ExtendedPath.FromPath(_options.Path), _zLocalRemoteMapping.Root, new RemotePath(""), root);
            return _analysis;
        }

        /// <summary>
        /// Entries are updated through the array index because RemoteEntry is a struct, so a
        /// foreach copy would drop the Children assignment. Directory reparse points aren't
        /// descended into, leaving their Entries null for PlanDownload to read on demand.
        /// </summary>
        private EntryListing ReadListAtRecursively(ExtendedPath zPath, RemotePath path)
        {
            EntryListing ret = ReadRemoteDir(zPath, path);
            for (int i = 0; i < ret.Entries.Length; i++)
            {
                if (ret.Entries[i].HasAttribute(FileAttributes.Directory) && !ret.Entries[i].HasAttribute(FileAttributes.ReparsePoint))
                    ret.Entries[i].Children = ReadListAtRecursively(zPath.Combine(ret.Entries[i].Name), path.Combine(ret.Entries[i].Name));
            }

            return ret;
        }

        /// <summary>
        /// With only the constructor's empty slot present, Count is 1, so the first call returns 1
        /// and stores the path at RemotePaths[1].
        /// </summary>
        private int AddNewDownload(ExtendedPath localPath, long size)
        {
            int ret = RemotePaths.Count;
            RemotePaths.Add(localPath);
            Stats.BytesCopied += size;
            Stats.FilesAttempted++;
            return ret;
        }

        /// <summary>
        /// Compares one source directory listing with the mapping's entries for the same directory.
        /// Each source entry removes its same-named mapping entry from localFileMapping, so the
        /// names left at the end exist only on the mapping side. pdbScope is null without a
        /// database; with one, LocalCache mode skips entries for which the store returns false.
        /// </summary>
        private void PlanDownload(ExtendedPath zLocalPath, RemoteFileSet.RemoteDirectory zRemoteFilesMapping, RemotePath path, EntryListing remoteFiles)
        {
            Dictionary<string, EntryRef> localFileMapping = GetLocalFileMapping(zRemoteFilesMapping);

            IStringStore pdbScope = _database?.Process(zLocalPath);
            // Null Entries means the directory wasn't read up front, as happens for directories
            // reached through a reparse point.
            if (remoteFiles.Entries == null)
                remoteFiles = ReadRemoteDir(zLocalPath, path);

            foreach (var remoteFile in remoteFiles.Entries)
            {
                ExtendedPath localFilePath = zLocalPath.Combine(remoteFile.Name);

                bool hasLocalFileMapping = localFileMapping.TryGetValue(remoteFile.Name, out var existing);
                if (hasLocalFileMapping)
                    localFileMapping.Remove(remoteFile.Name);

                FileStamp stat = remoteFile.Stat;

                // A reparse point is resolved with lister.Duplicate first; if that throws, the
                // entry is skipped entirely.
                if (remoteFile.HasAttribute(FileAttributes.ReparsePoint))
                {
                    string target;
                    try
                    {
                        localFilePath = lister.Duplicate(localFilePath);
                    }
                    catch (Exception ex)
                    {
                        RaiseWarning(new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, localFilePath.Value, 0), ex);
                        continue;
                    }

                    target = null;
                    // A directory link becomes a symlink only if its resolved path was scanned;
                    // its target is then that directory's path relative to the current one.
                    if (remoteFile.HasAttribute(FileAttributes.Directory))
                    {
                        if (_sourceStatusChecks.TryGetValue(localFilePath.Value, out var newCheckSource))
                            target = PathHelper.GetRelativePath("/" + path.Path, "/" + newCheckSource.Path.ToString(), false);
                    }
                    else if (_sourceStatusChecks.TryGetValue(localFilePath.GetParent().Value, out var parentCheckInfo) &&
                        parentCheckInfo.IsDirectoryLink &&
                        MatchesFilter(localFilePath.NormalizedPath, _options.Children))
                    {
                        // A file link targets its file through the relative path of its scanned,
                        // included parent directory; a relative path of "" or "." means the same
                        // directory, so the normalized path alone is used.
                        string remote = PathHelper.GetRelativePath("/" + path.Path, "/" + parentCheckInfo.Path.ToString(), false);
                        string local = localFilePath.NormalizedPath;
                        if (remote == "" || remote == ".")
                            target = local;
                        else
                            target = remote + "/" + local;
                    }
                    else
                    {
                        // Any other link gets no target and falls through to regular handling as
                        // content, using the resolved path's stamp when GetState succeeds and the
                        // listing's stamp otherwise.
                        try
                        {
                            stat = lister.GetState(localFilePath);
                        }
                        catch (Exception ex)
                        {
                            RaiseWarning(new SyncWarning(QuickSyncWarningType.CannotStatLocalSymlink, localFilePath.Value, 0), ex);
                        }
                    }

                    if (target != null)
                    {
                        // An existing mapping link with the same target needs nothing; any other
                        // entry of that name is deleted before the symlink is created.
                        if (hasLocalFileMapping && existing.Kind == EntryKind.Symlink &&
                            zRemoteFilesMapping.Links[existing.Index].Target == target)
                            continue;

                        bool newEntry;

                        if (hasLocalFileMapping)
                            DeleteRemotePath(existing, zRemoteFilesMapping, remoteFile.Name);

                        // Without a store every link counts as new; with one, LocalCache mode
                        // skips links whose CompareKeys result is false unless
                        // _ignoreExistingInDatabase is set.
                        newEntry = pdbScope != null ? pdbScope.CompareKeys(remoteFile.Name, target) : true;

                        if (_options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && pdbScope != null && !_ignoreExistingInDatabase && !newEntry)
                            continue;

                        // Path packs the relative link path and its target, separated by a
                        // newline; e.g. "docs/latest" and "../v2" give "docs/latest\n../v2".
                        _analysis.AddAction(ActionType.CreateRemoteSymlink, path.Combine(remoteFile.Name).ToString() + "\n" + target);
                        continue;
                    }
                }

                // A kind mismatch deletes the mapping entry first, so a directory replacing a file
                // or link is created rather than entered. For file against file, Stat skips when
                // stamps match and OnlyIfMissing always skips; other triggers go on to the
                // database check and transfer.
                if (hasLocalFileMapping)
                {
                    if (remoteFile.HasAttribute(FileAttributes.Directory))
                    {
                        if (existing.Kind != EntryKind.Directory)
                            DeleteRemotePath(existing, zRemoteFilesMapping, remoteFile.Name);
                    }
                    else if (existing.Kind != EntryKind.File)
                        DeleteRemotePath(existing, zRemoteFilesMapping, remoteFile.Name);
                    else switch (_options.OverwriteTrigger)
                        {
                            case QuickSyncOverwriteTrigger.Stat:
                                if (stat == zRemoteFilesMapping.Files[existing.Index].ToMetadata())
                                {
                                    Stats.FilesUpToDate++;
                                    Stats.BytesSkipped += stat.FileIndex;
                                    continue;
                                }

                                break;
                            case QuickSyncOverwriteTrigger.OnlyIfMissing:
                                Stats.FilesUpToDate++;
                                Stats.BytesSkipped += stat.FileIndex;
                                continue;
                        }
                }

                if (remoteFile.HasAttribute(FileAttributes.Directory))
                {
                    RemotePath newRPath = path.Combine(remoteFile.Name);
                    // The scope argument is the source directory's SecondsSinceEpoch; an existing
                    // mapping directory is entered and walked with its own mapping, otherwise
                    // _classes is used so every child is new.
                    using (_analysis.EnterScope(remoteFile.Name,
                        hasLocalFileMapping && existing.Kind == EntryKind.Directory,
                        remoteFile.Stat.SecondsSinceEpoch))
                    {
                        PlanDownload(localFilePath, hasLocalFileMapping && existing.Kind == EntryKind.Directory ? zRemoteFilesMapping.Subdirectories[existing.Index] : _classes, newRPath,
                            remoteFile.Children);
                    }
                }
                else
                {
                    // A false TryLoad result, with a store present and _ignoreExistingInDatabase
                    // clear, counts the file as up to date in LocalCache mode.
                    bool newEntry = pdbScope != null ? pdbScope.TryLoad(remoteFile.Name, stat) : true;

                    if (_options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && pdbScope != null && !_ignoreExistingInDatabase && !newEntry)
                    {
                        Stats.FilesUpToDate++;
                        Stats.BytesSkipped += stat.FileIndex;
                        continue;
                    }

                    // The id indexes RemotePaths, which holds the resolved local path, while the
                    // action path is only the name within the current scope; the store records the
                    // id against that name.
                    int downloadId = AddNewDownload(localFilePath, stat.FileIndex);
                    pdbScope?.SetName(downloadId, remoteFile.Name);

                    _analysis.AddAction(ActionType.TransferFile, remoteFile.Name, downloadId);
                }
            }

            // Requires both the Hex option and an included directory: mapping entries that no
            // source entry claimed are deleted, and in LocalCache mode each store name passing
            // Children gets a DeleteTargetFile under the Title prefix.
            if ((_options.Options & ExpressionOptions.Hex) == ExpressionOptions.Hex &&
                remoteFiles.IsIncluded)
            {
                foreach (var staleTargetFile in localFileMapping)
                    DeleteRemotePath(staleTargetFile.Value, zRemoteFilesMapping, staleTargetFile.Key);

                if (_options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && pdbScope != null && !_ignoreExistingInDatabase)
                {
                    foreach (var entry in pdbScope.GetNames().EnsureNotNull())
                    {
                        if (MatchesFilter(entry, _options.Children))
                        {
                            // E.g. Title "T", current path "a/b" and name "x" give "T/a/b/x".
                            string rp = path.PrependTo(_options.Title) + "/" + entry;
                            Stats.FilesDeleted++;
                            _analysis.AddAction(ActionType.DeleteTargetFile, rp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties a mapping directory entry by entry between explicit enter and go-to-parent
        /// actions, then removes it as empty; these bypass EnterScope, so they appear even for a
        /// directory with no entries.
        /// </summary>
        private void RemoteAll(RemoteFileSet.RemoteDirectory zRemoteFilesMapping, string rpath)
        {
            _analysis.AddAction(ActionType.EnterDirectory, rpath);

            foreach (var file in GetLocalFileMapping(zRemoteFilesMapping))
                DeleteRemotePath(file.Value, zRemoteFilesMapping, file.Key);

            _analysis.AddAction(ActionType.GoToParentDirectory, null);
            _analysis.AddAction(ActionType.DeleteEmptyTargetDirectory, rpath);
        }

        /// <summary>
        /// Names are relative to the current scope, and files and links both use DeleteTargetFile.
        /// A directory gets one recursive delete when neither Children nor Items patterns are set,
        /// otherwise RemoteAll with its own mapping.
        /// </summary>
        private void DeleteRemotePath(EntryRef descriptor, RemoteFileSet.RemoteDirectory parent, string path)
        {
            switch (descriptor.Kind)
            {
                case EntryKind.File:
                case EntryKind.Symlink:
                    _analysis.AddAction(ActionType.DeleteTargetFile, path);
                    break;
                case EntryKind.Directory:
                    if (_options.Children.IsNullOrEmpty() && _options.Items.IsNullOrEmpty())
                        _analysis.AddAction(ActionType.DeleteTargetDirectoryRecursively, path);
                    else
                        RemoteAll(parent.Subdirectories[descriptor.Index], path);
                    break;
            }
        }

        /// <summary>
        /// Maps each name to its kind and its index in the matching list. The comparer is the
        /// default case-sensitive one, unlike the other lookups here, and for a shared name a link
        /// replaces a subdirectory, which replaces a file.
        /// </summary>
        private static Dictionary<string, EntryRef> GetLocalFileMapping(RemoteFileSet.RemoteDirectory remoteFiles)
        {
            Dictionary<string, EntryRef> localFileMapping = new Dictionary<string, EntryRef>();
            for (int idx = 0; idx < remoteFiles.Files.Count; idx++)
                localFileMapping[remoteFiles.Files[idx].Name] = new EntryRef(EntryKind.File, idx);
            for (int idx = 0; idx < remoteFiles.Subdirectories.Count; idx++)
                localFileMapping[remoteFiles.Subdirectories[idx].Name] = new EntryRef(EntryKind.Directory, idx);
            for (int idx = 0; idx < remoteFiles.Links.Count; idx++)
                localFileMapping[remoteFiles.Links[idx].LinkName] = new EntryRef(EntryKind.Symlink, idx);
            return localFileMapping;
        }

        /// <summary>
        /// Path is the directory's relative path; IsDirectoryLink holds ReadRemoteDir's include
        /// flag for it.
        /// </summary>
        private struct LinkTargetInfo
        {
            public RemotePath Path;
            public bool IsDirectoryLink;

            public LinkTargetInfo(RemotePath path, bool isDirectoryLink)
            {
                Path = path;
                IsDirectoryLink = isDirectoryLink;
            }
        }

        /// <summary>
        /// HasAttribute is true when any bit of the mask is set; Children is filled only for
        /// directories read up front.
        /// </summary>
        private struct RemoteEntry
        {
            public string Name;
            public FileAttributes Attributes;
            public FileStamp Stat;
            public EntryListing Children;

            public bool HasAttribute(FileAttributes attribute)
            {
                return (Attributes & attribute) != 0;
            }
        }

        /// <summary>
        /// Index points into the Files, Subdirectories or Links list of the same mapping directory,
        /// as chosen by Kind.
        /// </summary>
        private struct EntryRef
        {
            public EntryKind Kind;
            public int Index;

            public EntryRef(EntryKind kind, int index)
            {
                Kind = kind;
                Index = index;
            }
        }

        /// <summary>
        /// A default value has null Entries, which PlanDownload treats as not yet read.
        /// </summary>
        private struct EntryListing
        {
            public RemoteEntry[] Entries;
            public bool IsIncluded;
        }

        private enum EntryKind
        {
            None,
            File,
            Directory,
            Symlink
        }
    }

    public enum ActionType
    {
        CreateAndEnterDirectory,
        EnterDirectory,
        GoToParentDirectory,
        TransferFile,
        DeleteTargetFile,
        DeleteEmptyTargetDirectory,
        DeleteTargetDirectoryRecursively,
        CreateRemoteSymlink,
        PrintStderrMessage
    }
}

struct RemotePath
{
    public readonly string Path;

    public RemotePath(string path)
    {
        Path = path;
    }

    /// <summary>
    /// A "/" is inserted only when IsNonTrivial holds for the current path; e.g. "a" combined with
    /// "b" gives "a/b".
    /// </summary>
    public RemotePath Combine(string child)
    {
        var cur = Path;
        if (cur.IsNonTrivial())
            cur += "/";
        cur += child;
        return new RemotePath(cur);
    }

    /// <summary>
    /// Trailing slashes are ignored when finding the last separator, e.g. "a/b/" gives "a"; a path
    /// with no "/" throws, so a single segment has no parent here.
    /// </summary>
    public RemotePath Parent()
    {
        var k = Path.TrimEnd('/').LastIndexOf('/');
        if (k == -1)
            throw new Exception("Cannot get parent path for " + Path);
        return new RemotePath(Path.Substring(0, k));
    }

    /// <summary>
    /// E.g. prefix "T" and path "a" give "T/a".
    /// </summary>
    public string PrependTo(string prefix)
    {
        if (Path.IsNonTrivial())
            return prefix + "/" + Path;
        return prefix;
    }

    public override string ToString()
    {
        return Path;
    }
}
