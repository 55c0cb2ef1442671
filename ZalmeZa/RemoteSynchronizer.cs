/*
 * Synchronizes a local folder with a remote path over an SSH session. Synchronize canonicalizes
 * the record, gets an engine from CreateEngine and a remote file set, then for State Local plans
 * locally and streams remote file contents into local files through ExecutePlan and
 * CreateSymlinks, or for State Remote hands a RemotePlanner plan to the engine's Populate.
 * GetRemoteFileSet reuses Synchronize with a FileSetCollector sink that throws
 * OperationCanceledException once the file set arrives, so no plan runs. Once an agent is found or
 * built, its path is stored on the session's AgentPath, and later CreateEngine calls skip the
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

public class RemoteSynchronizer
{
	/// <summary>
	/// Local agent source file that AgentUploader reads, sends over SFTP and compiles on the host.
	/// </summary>
	private readonly string _AgentSourcePath;
	/// <summary>
	/// Optional: Transform(host) proposes an agent path, and Apply(uploader) replaces the default
	/// UploadAndBuild call.
	/// </summary>
	private readonly ITextTransformer _AgentLocator;

	/// <summary>
	/// Read by CreateEngine on each call; the enum default is Auto.
	/// </summary>
	internal AgentInstallMode InstallMode;

	/// <summary>
	/// Looked up with which, and used as the file name inside the .DravidorSync folder under the
	/// remote working directory.
	/// </summary>
	public const string AgentFileName = "DravidorSync-v1.2";

	public SyncOptions DefaultTransferMode = SyncOptions.Default;

	public RemoteSynchronizer(string agentSourcePath, ITextTransformer agentLocator = null)
	{
		_AgentSourcePath = agentSourcePath;
		_AgentLocator = agentLocator;
	}

	public SyncStatistics Synchronize(ThreadedSshSession ssh, SyncRecord record, IContentHost progress, IProcessor processor = null, IKeyMatcher matcher = null, StreamWriter debugLogWriter = null)
	{
		// The wrapper is installed before CreateEngine, so progress calls made by the engine are
		// logged too; the finally block writes the warnings gathered here.
		if (debugLogWriter != null)
			progress = new LoggingProgressSink(progress, debugLogWriter);

		try
		{
			// Path is used as the local folder and Title as the remote path in the steps below.
			record.Path = record.Path == null ? null : NameSanitizer.CanonicalizePath(record.Path);
			record.Title = PathHelper.Normalize(record.Title);
			// The engine is disposed even when the collector's cancel exception leaves this block.
			using (IPlanBuilder engine = CreateEngine(ssh, record, progress, processor, matcher))
			{
				IEditorCommands fileSystem = matcher?.Commands ?? new DirectFileSystem();
				fileSystem.Cut(record);
				ssh.Logger?.Write(string.Format("Synchronizing '{0}' <=> '{1}' [{2}, {3}] via {4}", record.Path, record.Title, record.State, record.OverwriteTrigger, engine), PrintFlags.None);

				progress?.Hide(new SyncProgress() { Stage = SyncStage.BuildingFileList });
				(progress as IMarkerSink)?.ClearMarkers();

				RemoteFileSet remoteFiles;

				// In this case the remote listing is skipped and an empty root is used, so the
				// planner sees no existing remote entries.
				if (record.State == SyncKind.Remote &&
					record.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache &&
					processor != null)
				{
					remoteFiles = new RemoteFileSet()
					{
						Root = new RemoteFileSet.RemoteDirectory(null, null),
					};
				}
				else
					remoteFiles = engine.Finish();

				(progress as IMarkerSink)?.RemoveMarker(engine, remoteFiles);

				// Focus creates the local root before planning (DirectFileSystem maps it to
				// CreateDirectory).
				if (record.State == SyncKind.Local)
				{
					fileSystem.Focus(ExtendedPath.FromPath(record.Path));
					var planner = new SyncPlan.UploadPlanner(record, remoteFiles, fileSystem);
					planner.WarningRaised += (warning, ex) => progress?.Update(new SyncError() { Warning = warning, Cause = ex });
					SyncPlan plan = planner.CreatePlan();
					SyncStatistics stats = planner.Stats;
					(progress as IMarkerSink)?.AddMarker(plan);

					// Option bits map onto symlink flags: Signed to Read, Verbose to Write, Hex to
					// Evict.
					CacheFlags symlinkFlags = CacheFlags.None;
					if ((record.Options & ExpressionOptions.Signed) == ExpressionOptions.Signed)
						symlinkFlags |= CacheFlags.Read;
					if ((record.Options & ExpressionOptions.Verbose) == ExpressionOptions.Verbose)
						symlinkFlags |= CacheFlags.Write;
					if ((record.Options & ExpressionOptions.Hex) == ExpressionOptions.Hex)
						symlinkFlags |= CacheFlags.Evict;

					// File contents are read from this reader by each TransferFile's Argument;
					// symlinks are created after all files and while it is still open.
					using (IPageReader reader = engine.BuildPlan(plan.Actions))
					{
						ExecutePlan(ExtendedPath.FromPath(record.Path), plan, reader, progress, ref stats, fileSystem, false);
						CreateSymlinks(plan, symlinkFlags, progress, fileSystem);
					}
					return stats;
				}
				else if (record.State == SyncKind.Remote)
				{
					bool remoteDirectoryMissing;
					// Any entry in the listing proves the remote directory exists, so only an
					// empty listing costs a test -d round trip, and a null command result means it
					// is missing.
					if (remoteFiles.Root.Files.Count > 0 || remoteFiles.Root.Subdirectories.Count > 0 || remoteFiles.Root.Links.Count > 0)
						remoteDirectoryMissing = false;
					else
						remoteDirectoryMissing = ssh.RunCommand("test -d " + QuoteShellArgument(record.Title), true, null) == null;

					var planner = new SyncPlan.RemotePlanner(record, remoteFiles, processor, remoteDirectoryMissing, matcher, fileSystem);
					planner.WarningRaised += (warning, ex) => progress?.Update(new SyncError() { Warning = warning, Cause = ex });
					SyncPlan plan = planner.CreatePlan();
					SyncStatistics stats = planner.Stats;
					(progress as IMarkerSink)?.AddMarker(plan);
					// The engine carries out the plan and adds its counts into stats through the
					// ref.
					engine.Populate(plan.Actions, planner.RemotePaths, ref stats, fileSystem);
					return stats;
				}
				else
					throw new ArgumentException("Direction");
			}
		}
		finally
		{
			(progress as LoggingProgressSink)?.WriteWarningSummary();
		}
	}

	/// <summary>
	/// Builds a RemoteFileSet tree from a local folder without following reparse points, which are
	/// stored as links. Each file's Size comes from the stamp's FileIndex and ModifiedSeconds from
	/// its UnixSeconds.
	/// </summary>
	private void CaptureLocalDirectory(RemoteFileSet.RemoteDirectory directory, ExtendedPath folder, IContentHost progress)
	{
		if (progress != null)
			progress.Hide(new SyncProgress() { Stage = SyncStage.BuildingFileList });

		foreach (FileMetadata item in EpochTime.FileSystem.EnumerateEntries(folder, false))
		{
			if (item.HasAttribute(FileAttributes.ReparsePoint))
			{
				directory.Links.Add(new RemoteFileSet.RemoteDirectory.SymlinkRecord()
				{
					LinkName = item.Name,
					IsDirectory = item.HasAttribute(FileAttributes.Directory)
				});
				continue;
			}

			if (item.HasAttribute(FileAttributes.Directory))
			{
				var subDir = new RemoteFileSet.RemoteDirectory(directory, item.Name);
				try
				{
					CaptureLocalDirectory(subDir, folder.Combine(item.Name), progress);
					// Added only after its whole subtree is read, so a failure anywhere below
					// drops this subdirectory, and the warning names the parent folder.
					directory.Subdirectories.Add(subDir);
				}
				catch (Exception ex)
				{
					if (progress != null)
						progress.Update(new SyncError() { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.UnreadableLocalDirectory, folder.ToString(), 0) });
				}
				continue;
			}

			var stamp = new FileStamp(item);
			directory.Files.Add(new RemoteFileSet.RemoteEntry() { Name = item.Name, Size = stamp.FileIndex, ModifiedSeconds = stamp.UnixSeconds });
		}
	}

	/// <summary>
	/// With a null session the path is listed on the local disk instead of on a remote host.
	/// </summary>
	public RemoteFileSet GetRemoteFileSet(ThreadedSshSession ssh, string path, IContentHost progress, ExpressionOptions options = ExpressionOptions.None, SyncFilterRule[] filters = null)
	{
		if (ssh == null)
		{
			path = NameSanitizer.CanonicalizePath(path);
			var root = new RemoteFileSet.RemoteDirectory(null, null);
			CaptureLocalDirectory(root, ExtendedPath.FromPath(path), progress);

			return new RemoteFileSet()
			{
				Root = root
			};
		}

		var collector = new FileSetCollector(progress);
		path = PathHelper.Normalize(path);
		try
		{
			// No processor is given, so the listing goes through engine.Finish, and the
			// collector's RemoveMarker stops the run with OperationCanceledException.
			Synchronize(ssh, new SyncRecord() { State = SyncKind.Local, Title = path, Options = options, Children = filters }, collector, null, null, null);
			// Reached only if Synchronize returned without delivering a file set.
			throw new Exception("Failed to obtain remote file set");
		}
		catch (OperationCanceledException)
		{
			// A cancel that did not come with a collected set is passed on to the caller.
			return collector.CollectedSet ?? throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// The first filter whose Matches returns true decides; if none matches, the path is excluded.
	/// Example: with filters ["-tmp", "."] a path matched by both is excluded because the exclude
	/// rule comes first. Empty paths and null filter arrays are always included.
	/// </summary>
	public static bool IsPathIncluded(string path, SyncFilterRule[] filters)
	{
		if (string.IsNullOrEmpty(path) || filters == null)
			return true;

		foreach (SyncFilterRule filter in filters)
		{
			if (filter.Matches(path))
				return filter.Action == QuickSyncAction.Include;
		}
		return false;
	}

	public void MirrorDirectory(string localPath, string[] removedPaths, IContentHost progress, IEditorCommands fileSystem = null)
	{
		if (fileSystem == null)
			fileSystem = new DirectFileSystem();

		// An empty remote set and Title "/" let the planner build only the removal plan for
		// removedPaths.
		var planner = new SyncPlan.UploadPlanner(new SyncRecord() { Path = localPath, Title = "/" }, new RemoteFileSet(), fileSystem);
		ExtendedPath root = ExtendedPath.FromPath(localPath);
		if (progress != null)
			progress.Hide(new SyncProgress() { Stage = SyncStage.BuildingFileList, BytesTotal = -1L });

		SyncPlan plan = planner.PlanDirectoryRemoval(root, removedPaths);
		SyncStatistics stats = planner.Stats;
		// No page reader is passed, so the plan must contain no TransferFile actions;
		// reportDeletions makes each delete report progress.
		ExecutePlan(root, plan, null, progress, ref stats, fileSystem, true);
	}

	public void UploadAgent(ThreadedSshSession ssh, string targetPath, Action<string> logger)
	{
		var uploader = new AgentUploader(ssh, _AgentSourcePath, targetPath);
		uploader.UploadAndBuild(logger);
	}

	/// <summary>
	/// Picks the engine in this order: FileByFile mode, then tar, then the agent already on the
	/// session, then an agent found by the locator, by `which`, or under ~/.DravidorSync, then one
	/// built from source. If all of these fail it falls back to file-by-file unless the mode is
	/// Required.
	/// </summary>
	private IPlanBuilder CreateEngine(ThreadedSshSession ssh, SyncRecord record, IContentHost progress, IProcessor processor, IKeyMatcher matcher)
	{
		if (progress != null)
			progress.Hide(new SyncProgress() { Stage = SyncStage.Preparing });

		if (InstallMode == AgentInstallMode.FileByFile)
			return new FileByFileSyncEngine(ssh, record, progress, processor, DefaultTransferMode, matcher);

		// Lazy skips the agent search and later forces the file-by-file fallback, which becomes an
		// exception under Required.
		bool skipAgent = (record.Options & ExpressionOptions.Lazy) == ExpressionOptions.Lazy;
		bool useTar = false;
		// ForceAgent selects the tar engine. Because && binds tighter than ||, Auto picks tar for
		// a non-Cached, remote-side sync on a tar-capable session when the trigger is Always, or
		// is LocalCache with a processor.
		if (InstallMode == AgentInstallMode.ForceAgent)
			useTar = true;
		else if (InstallMode == AgentInstallMode.Auto && (record.Options & ExpressionOptions.Cached) != ExpressionOptions.Cached && record.State == SyncKind.Remote && ssh.SupportsTarTransfers)
		{
			if (record.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && processor != null || record.OverwriteTrigger == QuickSyncOverwriteTrigger.Always)
				useTar = true;
		}

		if (useTar)
			return new TarSyncEngine(ssh, record, progress, processor, DefaultTransferMode, matcher);

		if (ssh.AgentPath == null && !skipAgent)
		{
			// The locator's candidate is used only if test -f confirms the file on the host.
			string agentPath = _AgentLocator?.Transform(ssh.Host);
			if (agentPath != null && ssh.RunCommand("test -f " + QuoteShellArgument(agentPath), true, null) != null)
				ssh.AgentPath = agentPath;
			else
			{
				string agentName = AgentFileName;
				// which -f is tried before plain which; if either succeeds the bare name is stored
				// and resolved through PATH.
				if (ssh.RunCommand("which -f \"" + agentName + "\"", true, null) != null || ssh.RunCommand("which \"" + agentName + "\"", true, null) != null)
					ssh.AgentPath = agentName;
				else
				{
					// The working directory is the first pwd line starting with '/'; otherwise it
					// is the directory of the resolved relative name "test".
					List<string> output = ssh.RunCommand("pwd", true, null);
					string workingDirectory = output?.FirstOrDefault(line => line.StartsWith("/"));
					if (workingDirectory == null)
						workingDirectory = PathHelper.GetDirectoryName(ssh.ResolvePath("test"));

					agentPath = workingDirectory + "/.DravidorSync/" + agentName;
					if (ssh.RunCommand("test -f " + QuoteShellArgument(agentPath), true, null) != null)
						ssh.AgentPath = agentPath;
					else
					{
						string agentDirectory = workingDirectory + "/.DravidorSync";
						ssh.RunCommand("mkdir -p " + QuoteShellArgument(agentDirectory), false, null);
						agentPath = agentDirectory + "/" + AgentFileName;
						var uploader = new AgentUploader(ssh, _AgentSourcePath, agentPath);
						// Build failures are ignored here, so AgentPath stays null and the
						// fallback below applies.
						try
						{
							if (_AgentLocator == null)
								uploader.UploadAndBuild(null);
							else
								_AgentLocator.Apply(uploader);
							ssh.AgentPath = agentPath;
						}
						catch
						{
						}
					}
				}
			}
		}

		// Reached with no agent or with Lazy set: Required throws, otherwise a UsingSlowEngine
		// warning is reported before the file-by-file engine is returned.
		if (ssh.AgentPath == null | skipAgent)
		{
			if (InstallMode == AgentInstallMode.Required)
				throw new Exception("Could not install DravidorSync");
			if (progress != null)
				progress.Update(new SyncError() { Warning = new SyncWarning(QuickSyncWarningType.UsingSlowEngine, "file-by-file", 0) });
			return new FileByFileSyncEngine(ssh, record, progress, processor, DefaultTransferMode, matcher);
		}

		return new SyncEngine(ssh, record, progress, processor, DefaultTransferMode, ssh.AgentPath, matcher);
	}

	/// <summary>
	/// Wraps the value in double quotes and escapes with a backslash the four characters that stay
	/// special inside POSIX double quotes, so the shell sees one literal word. Example: a$b"c
	/// becomes "a\$b\"c". Null is treated as an empty value.
	/// </summary>
	private static string QuoteShellArgument(string value)
	{
		var builder = new StringBuilder("\"");
		foreach (char c in value ?? "")
		{
			if (c == '"' || c == '\\' || c == '$' || c == '`')
				builder.Append('\\');
			builder.Append(c);
		}
		builder.Append('"');
		return builder.ToString();
	}

	/// <summary>
	/// Each pending link is tried separately; an exception becomes a CreateSymlinkFailed warning
	/// and the loop moves on, while onFailure reports item problems raised inside the call.
	/// </summary>
	private void CreateSymlinks(SyncPlan plan, CacheFlags flags, IContentHost progress, IEditorCommands fileSystem)
	{
		progress?.Hide(new SyncProgress() { Stage = SyncStage.UpdatingSymlinks });
		Action<LabeledItem> onFailure = item => progress?.Update(new SyncError() { Warning = new SyncWarning(item) });

		foreach (SyncPlan.PendingSymlink link in plan.PendingSymlinks)
		{
			try
			{
				fileSystem.Replace2(ExtendedPath.Wrap(link.Path), link.Target, link.IsDirectory, flags, onFailure);
			}
			catch (Exception ex)
			{
				progress?.Update(new SyncError() { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.CreateSymlinkFailed, link.Path, 0) });
			}
		}
	}

	/// <summary>
	/// Strips a case-insensitive root prefix and uses forward slashes: root C:\a and path
	/// C:\a\b\c.txt give "b/c.txt". A path outside the root is returned whole.
	/// </summary>
	private static string GetRelativePath(ExtendedPath root, ExtendedPath path)
	{
		if (path.Value.StartsWith(root.Value, StringComparison.InvariantCultureIgnoreCase))
			return path.Value.Substring(root.Value.Length).TrimStart('\\').Replace('\\', '/');
		return path.Value;
	}

	/// <summary>
	/// Runs the plan as a navigation script: enter actions push the current frame and open a child,
	/// GoToParentDirectory pops, and file and delete actions act on the current frame. The buffer
	/// is shared by all files, and ReadInto may replace it through the ref.
	/// </summary>
	private void ExecutePlan(ExtendedPath root, SyncPlan plan, IPageReader reader, IContentHost progress, ref SyncStatistics stats, IEditorCommands fileSystem, bool reportDeletions = false)
	{
		var navigationStack = new Stack<DirectoryFrame>();
		var currentFolder = new DirectoryFrame(root);
		fileSystem.Focus(root);
		byte[] buffer = null;

		foreach (SyncPlan.SyncAction action in plan.Actions)
		{
			switch (action.Kind)
			{
				case SyncPlan.ActionType.CreateAndEnterDirectory:
				case SyncPlan.ActionType.EnterDirectory:
					navigationStack.Push(currentFolder);
					currentFolder = currentFolder.EnterChild(action.Path);
					// Only CreateAndEnterDirectory creates a folder, and not when a parent already
					// failed; a failure marks this frame, and EnterChild passes the mark to all
					// children below.
					if (!currentFolder.CreateFailed && action.Kind == SyncPlan.ActionType.CreateAndEnterDirectory)
					{
						try
						{
							fileSystem.Focus(currentFolder.Directory);
						}
						catch (Exception ex)
						{
							currentFolder.CreateFailed = true;
							if (progress != null)
								progress.Update(new SyncError()
								{
									Cause = ex,
									Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotCreateTargetDirectory, Path = currentFolder.Directory.Value }
								});
						}
					}
					break;

				case SyncPlan.ActionType.GoToParentDirectory:
					// An unmatched GoToParentDirectory aborts the whole run.
					if (navigationStack.Count == 0)
						throw new Exception("Unbalanced directory stack detected");
					currentFolder = navigationStack.Pop();
					break;

				case SyncPlan.ActionType.TransferFile:
					{
						IByteSink target = null;
						string relativePath = GetRelativePath(root, currentFolder.Directory.Combine(action.Path));
						// Under a failed folder no target is opened, but the remote data below is
						// still read and counted.
						if (!currentFolder.CreateFailed)
						{
							try
							{
								target = fileSystem.GetRange(currentFolder.Directory.Combine(action.Path));
							}
							catch (Exception ex)
							{
								if (progress != null)
									progress.Update(new SyncError()
									{
										Cause = ex,
										Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotCreateTargetFile, Path = relativePath }
									});
							}
						}

						bool writeFailed = false;
						using (IBufferReader remoteFile = reader.ReadPage(action.Argument))
						using (target)
						{
							// A nonzero Count is treated as the remote read's error code; the data
							// is still drained.
							if (remoteFile.Count != 0 && progress != null)
								progress.Update(new SyncError()
								{
									Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotReadRemoteFile, Path = relativePath, ErrorCode = remoteFile.Count }
								});

							while (true)
							{
								int bytesRead = remoteFile.ReadInto(ref buffer);
								if (bytesRead == 0)
									break;

								// Progress shows the running TotalBytes as done against
								// stats.BytesCopied as the total.
								stats.TotalBytes += bytesRead;
								if (progress != null)
									progress.Hide(new SyncProgress() { Stage = SyncStage.TransferringFiles, Path = relativePath, BytesDone = stats.TotalBytes, BytesTotal = stats.BytesCopied });

								// After the first failed write the remaining chunks are read and
								// discarded.
								if (target != null && !writeFailed)
								{
									try
									{
										if (target.Write(buffer, bytesRead) != bytesRead)
											throw new IOException("Could not write all bytes to the file");
									}
									catch (Exception ex)
									{
										writeFailed = true;
										if (progress != null)
											progress.Update(new SyncError()
											{
												Cause = ex,
												Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotUpdateLocalFile, Path = currentFolder.Directory.Combine(action.Path).Value }
											});
									}
								}
							}

							// A file counts as copied only if the remote read reported no error,
							// every write succeeded and a target was open.
							if (remoteFile.Count == 0 && !writeFailed && target != null)
							{
								target.SetPosition(remoteFile.Offset);
								stats.FilesCopied++;
							}
						}
						break;
					}

				case SyncPlan.ActionType.DeleteTargetFile:
					try
					{
						// Deletion uses action.Path as given, not joined to the current frame. On
						// success SymlinksCreated is incremented and, with reportDeletions, shown
						// as done against FilesDeleted.
						fileSystem.Select(ExtendedPath.Wrap(action.Path), true, false);
						stats.SymlinksCreated++;
						if (reportDeletions && progress != null)
							progress.Hide(new SyncProgress() { Stage = SyncStage.DeletingPreviousContents, BytesDone = stats.SymlinksCreated, BytesTotal = stats.FilesDeleted });
					}
					catch (Exception ex)
					{
						if (progress != null)
							progress.Update(new SyncError()
							{
								Cause = ex,
								Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotDeleteTargetFile, Path = currentFolder.Directory.Combine(action.Path).Value }
							});
					}
					break;

				case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
					try
					{
						fileSystem.Deselect(ExtendedPath.Wrap(action.Path));
					}
					catch (Exception ex)
					{
						if (progress != null)
							progress.Update(new SyncError()
							{
								Cause = ex,
								Warning = new SyncWarning() { Kind = QuickSyncWarningType.CannotRemoveTargetDirectory, Path = currentFolder.Directory.Combine(action.Path).Value }
							});
					}
					break;
			}
		}

		if (progress != null)
			progress.Hide(new SyncProgress() { Stage = SyncStage.TransferringFiles });
	}

	/// <summary>
	/// Feeds a local folder to the processor: links are annotated with their target when
	/// GetReparseTarget's flag is true, with errors ignored; files go into the store from
	/// Process(folder); and each subdirectory, when recursive, gets its own Process call.
	/// </summary>
	public static void WriteTreeToSink(IProcessor processor, ExtendedPath folder, bool recursive)
	{
		IStringStore store = processor.Process(folder);
		foreach (FileMetadata item in EpochTime.FileSystem.EnumerateEntries(folder, true))
		{
			if (item.HasAttribute(FileAttributes.ReparsePoint))
			{
				try
				{
					ExtendedPath linkPath = folder.Combine(item.Name);
					KeyValuePair<string, bool> target = ReparsePoints.GetReparseTarget(linkPath.Value);
					if (target.Value)
						processor.Annotate(linkPath, target.Key);
				}
				catch
				{
				}
				continue;
			}

			if (item.HasAttribute(FileAttributes.Directory))
			{
				if (recursive)
					WriteTreeToSink(processor, folder.Combine(item.Name), recursive);
			}
			else
			{
				store.SetName(1, item.Name);
				processor.SetPriority(1, new FileStamp(item));
			}
		}
	}

	/// <summary>
	/// Forwards every call to the wrapped sink, which may be null, and also writes the chosen
	/// engine, the received file set and both action lists to the debug writer. It keeps the text
	/// of each error for WriteWarningSummary and never disposes the writer.
	/// </summary>
	private class LoggingProgressSink : IMarkerSink, IContentHost
	{
		private IContentHost wrappedProgress;
		private StreamWriter debugLogWriter;

		public IIndexLookup Content
		{
			get
			{
				return wrappedProgress?.Content;
			}
		}

		private StringBuilder warnings = new StringBuilder();

		public LoggingProgressSink(IContentHost progress, StreamWriter debugLogWriter)
		{
			this.wrappedProgress = progress;
			this.debugLogWriter = debugLogWriter;
		}

		public void Show(RemoteOperation operation)
		{
			wrappedProgress?.Show(operation);
		}

		public void AddMarker(SyncPlan plan)
		{
			(wrappedProgress as IMarkerSink)?.AddMarker(plan);
			debugLogWriter.WriteLine("Regular action list:");
			foreach (SyncPlan.SyncAction action in plan.Actions)
			{
				debugLogWriter.WriteLine(string.Format("  {0} {1} {2}", action.Kind, action.Path, action.Argument));
			}
			debugLogWriter.WriteLine("--------------------------------------");
			debugLogWriter.WriteLine();

			debugLogWriter.WriteLine("Symlink action list:");
			foreach (SyncPlan.PendingSymlink link in plan.PendingSymlinks)
			{
				debugLogWriter.WriteLine("  " + link.Path + " => " + link.Target + (link.IsDirectory ? "(dir)" : "(file)"));
			}
			debugLogWriter.WriteLine("--------------------------------------");
			debugLogWriter.WriteLine();
		}

		public void Hide(SyncProgress progress)
		{
			wrappedProgress?.Hide(progress);
		}

		public void RemoveMarker(IPlanBuilder engine, RemoteFileSet fileSet)
		{
			(wrappedProgress as IMarkerSink)?.RemoveMarker(engine, fileSet);
			debugLogWriter.WriteLine(string.Format("Using {0}", engine));
			debugLogWriter.WriteLine("Received remote file set:");
			fileSet.Root.Dump(debugLogWriter, "", 1);
			debugLogWriter.WriteLine("--------------------------------------");
			debugLogWriter.WriteLine();
		}

		public void ClearMarkers()
		{
			(wrappedProgress as IMarkerSink)?.ClearMarkers();
		}

		public void Update(SyncError error)
		{
			wrappedProgress?.Update(error);
			// Every error is kept, even when there is no wrapped sink.
			warnings.AppendLine(error.ToString());
		}

		internal void WriteWarningSummary()
		{
			debugLogWriter.WriteLine("Warnings:");
			debugLogWriter.WriteLine(warnings);
			debugLogWriter.WriteLine("--------------------------------------");
			debugLogWriter.WriteLine();
		}

		internal void WriteLogLine(string line)
		{
			debugLogWriter.WriteLine(line);
		}
	}

	/// <summary>
	/// Maps the edit commands straight onto EpochTime.FileSystem: Focus creates a directory,
	/// GetRange opens with ToggleMode.Off, GetInfo and GetState open with On, Select deletes a
	/// file, Deselect removes a directory, and Cut does nothing.
	/// </summary>
	private class DirectFileSystem : IEditorCommands
	{
		public void Focus(ExtendedPath path)
		{
			EpochTime.FileSystem.CreateDirectory(path);
		}

		public IByteSink GetRange(ExtendedPath path)
		{
			return EpochTime.FileSystem.OpenFile(path, ToggleMode.Off);
		}

		public IReadableFile GetInfo(ExtendedPath path)
		{
			return EpochTime.FileSystem.OpenFile(path, ToggleMode.On);
		}

		public void Replace2(ExtendedPath path, string target, bool isDirectory, CacheFlags flags, Action<LabeledItem> onFailure)
		{
			if (!isDirectory)
			{
				EpochTime.FileSystem.CreateFileSymlink(path, target, flags, onFailure);
				return;
			}
			EpochTime.FileSystem.CreateDirectorySymlink(path, target, flags, onFailure);
		}

		public void Select(ExtendedPath path, bool force, bool recursive = false)
		{
			EpochTime.FileSystem.DeleteFile(path, force, recursive);
		}

		public IEnumerable<FileMetadata> GetMatches(ExtendedPath path, bool includeAll)
		{
			return EpochTime.FileSystem.EnumerateEntries(path, includeAll);
		}

		public FileStamp GetState(ExtendedPath path)
		{
			using (FileInfoHandle handle = EpochTime.FileSystem.OpenFile(path, ToggleMode.On))
			{
				return new FileStamp(handle.GetLength(), handle.GetPosition());
			}
		}

		public void Cut(SyncRecord record)
		{
		}

		public void Deselect(ExtendedPath path)
		{
			EpochTime.FileSystem.RemoveDirectory(path);
		}

		public ExtendedPath Duplicate(ExtendedPath path)
		{
			return EpochTime.FileSystem.Resolve(path);
		}
	}

	/// <summary>
	/// RemoveMarker is where Synchronize hands over the remote file set; it stores the set and
	/// throws OperationCanceledException, so the run ends before any plan is built.
	/// </summary>
	private class FileSetCollector : IMarkerSink, IContentHost
	{
		private IContentHost wrappedProgress;

		public RemoteFileSet CollectedSet { get; private set; }

		public IIndexLookup Content
		{
			get
			{
				return wrappedProgress?.Content;
			}
		}

		public FileSetCollector(IContentHost progress)
		{
			wrappedProgress = progress;
		}

		public void Show(RemoteOperation operation)
		{
			wrappedProgress?.Show(operation);
		}

		public void AddMarker(SyncPlan plan)
		{
		}

		public void Hide(SyncProgress progress)
		{
			wrappedProgress?.Hide(progress);
		}

		public void RemoveMarker(IPlanBuilder engine, RemoteFileSet fileSet)
		{
			CollectedSet = fileSet;
			throw new OperationCanceledException();
		}

		public void ClearMarkers()
		{
		}

		public void Update(SyncError error)
		{
			wrappedProgress?.Update(error);
		}
	}

	/// <summary>
	/// Sends the agent source over SFTP, compiles it with g++ -O3 and checks the result with
	/// --selftest.
	/// </summary>
	private class AgentUploader : IAgentUploader
	{
		private readonly ThreadedSshSession _Session;
		private readonly string _SourceFile;
		private string _TargetPath;

		public AgentUploader(ThreadedSshSession session, string sourceFile, string targetPath)
		{
			_Session = session;
			_SourceFile = sourceFile;
			_TargetPath = targetPath;
		}

		public string HostName
		{
			get
			{
				return _Session.Host;
			}
		}

		public void UploadAndBuild(Action<string> logger)
		{
			// The source goes to the session-resolved path of DravidorSync.cpp.
			string remoteSource = _Session.ResolvePath("DravidorSync.cpp");
			if (logger != null)
				logger("Sending " + _SourceFile + " to " + remoteSource + "...");

			byte[] data = File.ReadAllBytes(_SourceFile);
			// Mode "666" is parsed as octal, 438, giving permissions 0666.
			using (SftpChannelStream stream = _Session.Upload(remoteSource, data.Length, default(DateTime), Convert.ToInt32("666", 8)))
			{
				stream.Write(data, 0, data.Length);
			}

			// Flags only grow and the loop stops once a pass adds none, so at most three builds
			// run: none, one flag, then both.
			BuildFlags flags = BuildFlags.None;
			BuildFlags previousFlags;
			do
			{
				string command = "g++ " + QuoteShellArgument(remoteSource) + " -O3 -o " + QuoteShellArgument(_TargetPath);
				if ((flags & BuildFlags.LegacyRegex) != 0)
					command += " -DUSE_REGEX_H";
				else
					command += " -std=c++11";
				if ((flags & BuildFlags.LargeFileOffsets) != 0)
					command += " -D_FILE_OFFSET_BITS=64";

				int? exitCode;
				List<string> output = _Session.RunCommandWithExit(command, out exitCode, null);
				// Saved before scanning the output so the loop condition can see whether this pass
				// learned a flag.
				previousFlags = flags;
				foreach (string line in DataExtensions.EnsureNotNull(output))
				{
					if (logger != null)
						logger(line);
					if (line.Contains("stat64"))
						flags |= BuildFlags.LargeFileOffsets;
					// These words switch to the regex.h build, which drops -std=c++11.
					if (line.Contains("regex") || line.Contains("c++11"))
						flags |= BuildFlags.LegacyRegex;
				}

				if (exitCode == 0)
				{
					List<string> selfTestOutput = _Session.RunCommandWithExit(QuoteShellArgument(_TargetPath) + " --selftest", out exitCode, null);
					if (exitCode == 0)
						return;
					foreach (string line in DataExtensions.EnsureNotNull(selfTestOutput))
					{
						if (logger != null)
							logger(line);
					}
					// A build that compiles but fails its self-test is retried with LegacyRegex;
					// if that flag is already set and nothing new was learned, the loop ends and
					// the method throws.
					flags |= BuildFlags.LegacyRegex;
				}
			} while (flags != previousFlags);

			throw new Exception("Failed to build remote DravidorSync executable. Please try building it manually.");
		}

		private enum BuildFlags
		{
			None = 0,
			LegacyRegex = 1,
			LargeFileOffsets = 2,
		}
	}

	/// <summary>
	/// A value type, so setting CreateFailed on the current frame leaves copies on the stack
	/// unchanged, while EnterChild copies the mark into each child.
	/// </summary>
	private struct DirectoryFrame
	{
		public ExtendedPath Directory;
		public bool CreateFailed;

		public DirectoryFrame(ExtendedPath directory)
		{
			Directory = directory;
			CreateFailed = false;
		}

		public DirectoryFrame EnterChild(string name)
		{
			return new DirectoryFrame(Directory.Combine(name)) { CreateFailed = CreateFailed };
		}
	}

	/// <summary>
	/// Required throws instead of falling back to file-by-file, FileByFile skips the agent search,
	/// and ForceAgent selects the tar engine.
	/// </summary>
	public enum AgentInstallMode
	{
		Auto = 0,
		Required = 1,
		FileByFile = 2,
		ForceAgent = 3,
	}
}
