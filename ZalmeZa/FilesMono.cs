/*
 * Writes extracted archive entries below a root directory and then creates the archive's links
 * there. FileSink turns each entry name into a full path: dot segments are normalized, an optional
 * PathMapper is applied, and the result is joined to the root. It creates parent folders once,
 * hands out output streams, reports errors through ErrorReported, and lets a PathTooLongEventArgs
 * handler absorb over-long paths on Windows-style platforms. LinkingFileSink adds BuildFilter,
 * which resolves each entry's link target and keeps only targets that stay inside the root. It
 * creates junctions or hard links, falling back to copies, in repeated passes so that a link whose
 * source is another link is made once that source exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class FileSink : IFileStore
{
    protected readonly string rootPath;
    private readonly PathMapper m_Converter;
    private readonly EventHandler<PathTooLongEventArgs> TooLongFilePath;
    private readonly IProgressReporter m_Progress;
    private bool m_SkipErrors;

    public bool IgnoreErrors
    {
        get { return m_SkipErrors; }
        set { m_SkipErrors = value; }
    }

    public event Action<string> ErrorReported;

    /// <summary>
    /// Parent folders already created by OpenRead, so each one is passed to
    /// Directory.CreateDirectory only once.
    /// </summary>
    private Dictionary<string, bool> PreparedDirectories = new Dictionary<string, bool>(PlatformInfo.PathComparer);
    private HashSet<string> m_DuplicatingWrites = new HashSet<string>();
    private HashSet<string> m_CreatedDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

    public FileSink(string path, PathMapper aNameMangler = null, EventHandler<PathTooLongEventArgs> aTooLongFilePath = null, IProgressReporter aProgress = null)
    {
        rootPath = path;
        m_Converter = aNameMangler;
        TooLongFilePath = aTooLongFilePath;
        m_Progress = aProgress;
    }

    public event FileFilterHandler FileFilter;

    /// <summary>
    /// Callers test the result for null. The mangler may rewrite the name in place before it is
    /// joined to the root.
    /// </summary>
    protected string ResolvePath(string aName)
    {
        aName = PathApi.NormalizeDotSegments(aName);
        if (m_Converter != null)
            m_Converter(rootPath, ref aName);
        return System.IO.Path.Combine(rootPath, aName);
    }

    /// <summary>
    /// Despite the name, this creates a directory at the resolved path and, for a non-default time,
    /// sets its UTC write time; failures of that second step are ignored. Creation errors are
    /// reported, then rethrown unless HandleTooLongPath absorbs them.
    /// </summary>
    public void SetModified(string aPath, DateTime aLastWriteTime)
    {
        string aResolvedPath = ResolvePath(aPath);
        if (aResolvedPath == null) return;
        try
        {
            Directory.CreateDirectory(aResolvedPath);
            if (aLastWriteTime != default(DateTime))
            {
                try
                {
                    Directory.SetLastWriteTimeUtc(aResolvedPath, aLastWriteTime);
                }
                catch
                {
                }
            }
        }
        catch (Exception e)
        {
            ErrorReported?.Invoke(aResolvedPath + ": " + e.Message);
            if (!HandleTooLongPath(e, aResolvedPath, false))
                throw;
        }
    }

    /// <summary>
    /// Returns a new writable file, where FileMode.Create truncates an existing one. It returns
    /// null to skip the entry for a case-only duplicate, a file the FileFilter vetoes, a name
    /// containing '?', or a failure that IgnoreErrors or the too-long handler absorbs.
    /// </summary>
    public Stream OpenRead(string name, int aLength)
    {
        string aFullPath = ResolvePath(name);
        if (aFullPath == null)
            return null;

        if (IsDuplicate(aFullPath))
            return null;

        try
        {
            // The filter is only asked when the file already exists; setting the flag keeps the
            // existing file.
            if (aFullPath != null && FileFilter != null && File.Exists(aFullPath))
            {
                bool aIsReported = false;
                FileFilter(aFullPath, ref aIsReported);
                if (aIsReported)
                    return null;
            }
            if (aFullPath?.Contains("?") == true)
                return null;
            string aFolder = System.IO.Path.GetDirectoryName(aFullPath);
            if (!PreparedDirectories.ContainsKey(aFolder))
            {
                Directory.CreateDirectory(aFolder);
                PreparedDirectories[aFolder] = true;
            }
            return new FileStream(aFullPath, FileMode.Create);
        }
        catch (Exception e)
        {
            ErrorReported?.Invoke(aFullPath + ": " + e.Message);
            // IgnoreErrors is checked before the too-long check, which could otherwise throw
            // PathTooLongException.
            if (m_SkipErrors)
                return null;
            if (HandleTooLongPath(e, aFullPath, false))
                return null;
            throw;
        }
    }

    /// <summary>
    /// Acts only on Windows-style platforms for paths of 260 characters or more, the classic
    /// MAX_PATH limit. The handler receives the path and the link flag, and a handled event returns
    /// true. With no handler, or if the event is unhandled, a PathTooLongException wraps the
    /// original error. Otherwise it returns false so the caller rethrows.
    /// </summary>
    bool HandleTooLongPath(Exception e, string aPath, bool aIsSymLink)
    {
        if (PlatformInfo.CurrentPlatform == ReviewStage.WindowsStyle && aPath.Length >= 260)
        {
            if (TooLongFilePath != null)
            {
                PathTooLongEventArgs a = new PathTooLongEventArgs() { Message = aPath, IsRequired = aIsSymLink };
                TooLongFilePath(this, a);
                if (a.IsHandled)
                    return true;
            }
            throw new PathTooLongException("Path too long: " + aPath, e);
        }
        return false;
    }

    /// <summary>
    /// Despite the name, this only reports progress as the ratio of written to total bytes, and it
    /// does nothing without a reporter.
    /// </summary>
    public void Truncate(string name, long aWrittenBytes, long aTotalBytes)
    {
        if (m_Progress == null)
            return;
        ProgressExtensions.ReportRatio(m_Progress, null, aWrittenBytes, aTotalBytes);
    }

    public void SetCreated(string aPath, DateTime aLastWriteTime)
    {
        File.SetLastWriteTimeUtc(ResolvePath(aPath), aLastWriteTime);
    }

    /// <summary>
    /// Both sets receive every path checked, but the created set ignores case and the other does
    /// not. A path therefore counts as a duplicate only when it differs from an earlier one by case
    /// alone. After 'D\a.txt', 'D\A.txt' is a duplicate and is skipped, while 'D\a.txt' again is
    /// not and gets overwritten.
    /// </summary>
    bool IsDuplicate(string aPath)
    {
        bool aIsDuplicate = m_CreatedDirectories.Contains(aPath) && !m_DuplicatingWrites.Contains(aPath);
        m_DuplicatingWrites.Add(aPath);
        m_CreatedDirectories.Add(aPath);
        return aIsDuplicate;
    }

    public delegate void FileFilterHandler(string aPath, ref bool aSkip);

    /// <summary>
    /// Rewrites an entry name before it is joined to the root; StripFirstSegment matches this
    /// shape.
    /// </summary>
    public delegate void PathMapper(string aRoot, ref string aName);
}

public class LinkingFileSink : FileSink, IFilterBuilder, IFileStore
{
    private readonly ILinker m_Linker;

    public LinkingFileSink(string aPath, PathMapper aNameMangler = null, EventHandler<PathTooLongEventArgs> aTooLongFilePath = null, IProgressReporter aProgress = null) : base(aPath, aNameMangler, aTooLongFilePath, aProgress)
    {
        if (m_Linker == null)
            m_Linker = new LinkCreator(rootPath, ResolvePath);
    }

    public void BuildFilter(List<ArchiveEntry> aLinks, out List<string> aFailedFiles, string aTarballRoot, Action<string> aOnSourceExists)
    {
        m_Linker.CreateLinks(aLinks, out aFailedFiles, aTarballRoot, aOnSourceExists);
    }

    private class LinkCreator : ILinker
    {
        /// <summary>
        /// GetFileAttributes returns -1 for a missing path, and the 0x10 bit marks a directory.
        /// </summary>
        const int INVALID_FILE_ATTRIBUTES = -1;
        const int FILE_ATTRIBUTE_DIRECTORY = 0x10;

        private readonly string m_RootPath;
        private readonly Func<string, string> m_ResolvePath;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern int GetFileAttributes(string lpFileName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        public LinkCreator(string aRootPath, Func<string, string> aResolvePath)
        {
            m_RootPath = aRootPath;
            m_ResolvePath = aResolvePath;
        }

        /// <summary>
        /// Walks '/'-separated components, skipping empty ones: '..' raises the level by one, and
        /// any other name, '.' included, lowers it. With aCountUp the result is the highest level
        /// reached; otherwise it is the deepest descent. '../../x' gives 2 upward, 'a/b/c' gives 3
        /// downward, and 'a/../b' gives 1 downward.
        /// </summary>
        private int CountLeadingUpLevels(string aPath, bool aCountUp)
        {
            int aMax = 0;
            int aLevel = 0;
            foreach (string aComponent in aPath.Split('/'))
            {
                if (aComponent == "")
                    continue;

                if (aComponent == "..")
                    aLevel++;
                else
                    aLevel--;

                if (aCountUp)
                    aMax = Math.Max(aMax, aLevel);
                else
                    aMax = Math.Max(aMax, -aLevel);
            }
            return aMax;
        }

        private static void CopyDirectory(string aSource, string aDestination, bool aRecursive)
        {
            DirectoryInfo aDir = new DirectoryInfo(aSource);
            if (!aDir.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + aSource);

            // Subdirectories are listed before the destination is created, so a destination made
            // directly inside the source is not copied into itself.
            DirectoryInfo[] aSubdirs = aDir.GetDirectories();
            if (!Directory.Exists(aDestination))
                Directory.CreateDirectory(aDestination);

            foreach (FileInfo aFile in aDir.GetFiles())
                aFile.CopyTo(Path.Combine(aDestination, aFile.Name), true);

            if (aRecursive)
            {
                foreach (DirectoryInfo aSubdir in aSubdirs)
                    CopyDirectory(aSubdir.FullName, Path.Combine(aDestination, aSubdir.Name), aRecursive);
            }
        }

        /// <summary>
        /// For a file, an existing path is deleted first, since a hard link cannot replace it; a
        /// hard link is then tried, with File.Copy as fallback. For a directory, a junction is
        /// tried, then a full recursive copy. Returns false only when the fallback fails too.
        /// </summary>
        private bool CreateLink(string aLinkPath, string aLinkTarget, string aResolvedTarget, bool aIsDirectory)
        {
            if (GetFileAttributes(aLinkPath) != INVALID_FILE_ATTRIBUTES && !aIsDirectory)
            {
                try
                {
                    File.Delete(aLinkPath);
                }
                catch
                {
                }
            }

            if (aIsDirectory)
            {
                try
                {
                    try
                    {
                        ReparsePoints.CreateJunction(aLinkPath, aResolvedTarget);
                    }
                    catch
                    {
                        CopyDirectory(aResolvedTarget, aLinkPath, true);
                    }
                }
                catch
                {
                    return false;
                }
            }
            else if (!CreateHardLink(aLinkPath, aResolvedTarget, IntPtr.Zero))
            {
                try
                {
                    File.Copy(aResolvedTarget, aLinkPath);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public void CreateLinks(List<ArchiveEntry> aLinks, out List<string> aFailedFiles, string aTarballRoot, Action<string> aOnSourceExists)
        {
            aFailedFiles = new List<string>();
            List<PendingLink> lPending = new List<PendingLink>();
            foreach (ArchiveEntry aFile in aLinks)
            {
                // Entries with no link target are skipped.
                if (string.IsNullOrEmpty(aFile.linkTarget))
                    continue;

                string aRelativeTargetPath = null;
                if (aFile.linkTarget[0] == '/')
                {
                    string aAbsoluteTargetPath = aFile.linkTarget;
                    if (aTarballRoot != null && aAbsoluteTargetPath.StartsWith(aTarballRoot))
                    {
                        // Convert to a relative path
                        int aBacks = CountLeadingUpLevels(aFile.path, false) - 1;
                        for (int i = 0; i < aBacks; i++)
                            aRelativeTargetPath += "../";

                        aRelativeTargetPath += aAbsoluteTargetPath.Substring(aTarballRoot.TrimEnd('/').Length + 1);
                        aRelativeTargetPath = aRelativeTargetPath.Replace('/', '\\');
                    }
                }
                else
                {
                    // Verify that the link does not go outside of the extraction root
                    int aBackshift = CountLeadingUpLevels(aFile.linkTarget, true);
                    // A relative target is accepted when its highest climb does not exceed the
                    // number of folders above the link. For link 'a/b/l' that number is 2, so
                    // '../../x' passes and '../../../x' goes to the failed list.
                    int aTargetLevel = CountLeadingUpLevels(aFile.path, false) - 1;

                    if (aBackshift <= aTargetLevel)
                        aRelativeTargetPath = aFile.linkTarget.Replace('/', '\\');
                }

                if (aRelativeTargetPath != null)
                {
                    string aRootPath = null;
                    // With usesRoot, the target is resolved from the extraction root instead of
                    // from the link's folder.
                    if (aFile.usesRoot)
                        aRootPath = m_RootPath;
                    string aSymLinkLocalPath = m_ResolvePath(aFile.path);
                    lPending.Add(new PendingLink(aSymLinkLocalPath, aRelativeTargetPath, aFile.path, aRootPath));
                }
                else
                    aFailedFiles.Add(aFile.path);
            }

            bool aMadeProgress;
            do //Repeatedly iterate over the links until all of them are created, or until we fail to make a progress
            {
                aMadeProgress = false;
                foreach (PendingLink aLink in lPending)
                {
                    if (aLink.created)
                        continue;

                    // A link whose source is not on disk yet waits for a later pass, since that
                    // source may be another pending link. If A points at B, B points at a file,
                    // and A comes first, then pass one makes B, pass two makes A, and pass three
                    // stops.
                    int aAttributes = GetFileAttributes(aLink.resolvedSource);
                    if (aAttributes == INVALID_FILE_ATTRIBUTES)
                        continue;

                    if (aOnSourceExists != null)
                        aOnSourceExists(aLink.targetPath);

                    if (CreateLink(aLink.targetPath, aLink.linkTarget, aLink.resolvedSource, (aAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0))
                    {
                        aMadeProgress = true;
                        aLink.created = true;
                    }
                }
            } while (aMadeProgress);

            foreach (var aLink in lPending)
            {
                if (!aLink.created)
                    aFailedFiles.Add(aLink.originalPath);
            }
        }

        private class PendingLink
        {
            public readonly string targetPath;
            public readonly string linkTarget;
            public readonly string resolvedSource;
            public bool created;
            public readonly string originalPath;

            public PendingLink(string aTargetPath, string aLinkTarget, string aOriginalPath, string aRootPath)
            {
                targetPath = aTargetPath;
                linkTarget = aLinkTarget;
                // targetPath is where the link is made. resolvedSource joins the root, or else the
                // link's folder, with the relative target.
                resolvedSource = Path.Combine(aRootPath ?? Path.GetDirectoryName(aTargetPath), aLinkTarget);
                originalPath = aOriginalPath;
            }
        }
    }

    private interface ILinker
    {
        void CreateLinks(List<ArchiveEntry> aLinks, out List<string> aFailedFiles, string aTarballRoot, Action<string> aOnSourceExists);
    }
}
