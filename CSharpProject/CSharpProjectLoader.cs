/*
 * Loads C# projects through a separate host process. QueueLoad posts each project to one worker
 * thread; the first load creates a ProjectHostConnection, which starts the host executable named
 * in the registry and exchanges length-prefixed XML messages with it over a named pipe. Load
 * results and errors are posted back to the dispatcher. Each ProjectLoadResult keeps the
 * connection, so later symbol queries use the same pipe and carry unsaved editor text. When the
 * workspace closes, the connection and the MSBuild logger are disposed, and they are created again
 * on next use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.IDE.Interfaces.DocumentSystem;
using ZalmeZa.Building;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;

[ServiceRegistration(typeof(CSharpProjectLoader))]
internal partial class CSharpProjectLoader : DockedEditorBase
{
	/// <summary>
	/// A new GUID is appended per connection, so each host process gets its own pipe name.
	/// </summary>
	private const string PipeNamePrefix = "dravidor.remotedprojects.csharp.";
	private readonly PluginHost mServices;
	private CSharpProjectLoader.ProjectHostConnection mHostedIndexer;
	private DocumentTracker mDocumentManager;
	private CSharpProjectLoader.MSBuildLogger mHostedBuildLoader;
	private readonly WorkerThread mProjectLoadingThread = new WorkerThread("C# Project Loading Thread");
	/// <summary>
	/// Shared by the static SendRequest and ReceiveReply used by every connection.
	/// </summary>
	private static readonly XmlSerializer mRequestSerializer = new XmlSerializer(typeof(RemoteProjectRequest));
	private static readonly XmlSerializer mReplySerializer = new XmlSerializer(typeof(RemoteProjectReply));

	public CSharpProjectLoader(ServiceContainer services)
		: base(services.Context.CreateChildContext("CSharpProjectServiceClient", null))
	{
		this.mServices = services.Host;
		this.mServices.Shell.Workspace.SubscribeStateChanged(this.OnWorkbenchDisposed);
		this.mDocumentManager = this.mServices.Shell.Workspace.Documents;
	}

	/// <summary>
	/// Only the Closing state is handled. Nulling the fields makes the next QueueLoad or
	/// GetMSBuildLogger build fresh instances.
	/// </summary>
	private void OnWorkbenchDisposed(ProjectWorkspace sender, WorkspaceStateEventArgs args)
	{
		if (args is WorkspaceStateEventArgs.Closing)
		{
			mHostedIndexer?.Dispose();
			mHostedIndexer = null;
			mHostedBuildLoader?.Dispose();
			mHostedBuildLoader = null;
		}
	}

	internal MSBuildLogger GetMSBuildLogger()
	{
		return mHostedBuildLoader ?? (mHostedBuildLoader = new MSBuildLogger(mServices));
	}

	/// <summary>
	/// The connection is created on the calling thread, while the load runs on the worker thread.
	/// Failures in either place are passed to ReportError.
	/// </summary>
	internal void QueueLoad(CSharpProject project)
	{
		try
		{
			CSharpProjectLoader.ProjectHostConnection connection = mHostedIndexer ?? (mHostedIndexer = new CSharpProjectLoader.ProjectHostConnection(this, mServices.Shell.Workspace.GetDispatcher()));
			mProjectLoadingThread.Post(new ThreadStart(delegate
			{
				try
				{
					connection.LoadProject(project);
				}
				catch (Exception ex)
				{
					project.ReportError(ex);
				}
			}));
		}
		catch (Exception ex2)
		{
			project.ReportError(ex2);
		}
	}

	/// <summary>
	/// Frames a message as a 4-byte length from BitConverter, in the machine's byte order, followed
	/// by the XML body. On little-endian machines a 300-byte body is preceded by 2C 01 00 00.
	/// </summary>
	private static void SendRequest(Stream pipe, RemoteProjectRequest request)
	{
		using (MemoryStream memoryStream = new MemoryStream())
		{
			CSharpProjectLoader.mRequestSerializer.Serialize(memoryStream, request);
			byte[] body = memoryStream.ToArray();
			byte[] bytes = BitConverter.GetBytes(body.Length);
			pipe.Write(bytes, 0, 4);
			pipe.Flush();
			pipe.Write(body, 0, body.Length);
			pipe.Flush();
		}
	}

	/// <summary>
	/// Reads the same framing back: the 4-byte length first, then exactly that many body bytes.
	/// </summary>
	private static RemoteProjectReply ReceiveReply(Stream pipe)
	{
		byte[] lengthBytes = new byte[4];
		CSharpProjectLoader.ReadBytes(pipe, lengthBytes, 4);
		int length = BitConverter.ToInt32(lengthBytes, 0);
		byte[] body = new byte[length];
		CSharpProjectLoader.ReadBytes(pipe, body, length);
		using (MemoryStream memoryStream = new MemoryStream(body))
		{
			return (RemoteProjectReply)CSharpProjectLoader.mReplySerializer.Deserialize(memoryStream);
		}
	}

	/// <summary>
	/// Loops because a pipe Read may return fewer bytes than requested. A read of zero before count
	/// is reached throws EndOfStreamException.
	/// </summary>
	private static void ReadBytes(Stream pipe, byte[] target, int count)
	{
		int offset = 0;
		while (offset < count)
		{
			int read = pipe.Read(target, offset, count - offset);
			if (read <= 0)
			{
				throw new EndOfStreamException("Pipe closed unexpectedly");
			}
			offset += read;
		}
	}

	/// <summary>
	/// Writes host messages as lines in the output pane named MSBuild; the same pane object is also
	/// held as an IBuildCoordinator.
	/// </summary>
	internal class MSBuildLogger : IDisposable
	{
		private readonly OutputPane mProcessHandle;
		private readonly IBuildCoordinator mLogWindow;

		public MSBuildLogger(PluginHost services)
		{
			this.mProcessHandle = services.GetOutputPane("MSBuild");
			this.mLogWindow = this.mProcessHandle;
		}

		public void LogLine(string message)
		{
			IBuildCoordinator logWindow = this.mLogWindow;
			logWindow?.StoreLogLine(new OutputLineData(new MessageSpan(message, default(LogLineKind), default(SourceLocation)), null, null, null, default(BuildMessageSlot), default(BuildMessage2)));
		}

		public void Dispose()
		{
			((IDisposable)this.mProcessHandle)?.Dispose();
		}
	}

	public class ProjectLoadResult
	{
		private readonly CSharpProjectLoader.ProjectHostConnection mParent;
		public readonly int ProjectIndex;
		public readonly string[] Files;
		public readonly string[] ReferencedProjects;

		public ProjectLoadResult(CSharpProjectLoader parent, CSharpProjectLoader.ProjectHostConnection host, int index, string[] files, string[] projects)
		{
			this.mParent = host;
			this.ProjectIndex = index;
			// For each .xaml.cs entry, the matching .xaml path is added by dropping the last three
			// characters, and duplicates are then removed ignoring case. For example, [A.xaml.cs,
			// B.cs] becomes [A.xaml.cs, B.cs, A.xaml].
			this.Files = files.Concat(files.Where((string a) => a.EndsWith(".xaml.cs", StringComparison.OrdinalIgnoreCase)).Select((string a) => a.Substring(0, a.Length - 3))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray<string>();
			this.ReferencedProjects = projects;
		}

		/// <summary>
		/// Asks the host about symbols of one file of this project, sending the unsaved text of
		/// the open files with the request.
		/// </summary>
		public RemoteProjectReply.ResolvedSymbolGroup[] ResolveSymbols(string path, RemoteProjectRequest.SymbolRequestGroup[] groups)
		{
			// Unsaved editor changes are collected on the dispatcher first, so the host resolves
			// against the text currently being edited.
			return this.mParent.SendRequest<RemoteProjectReply.SymbolsResolved>(new RemoteProjectRequest.ResolveSymbols
			{
				ProjectIndex = this.ProjectIndex,
				Path = path,
				UpdatedFiles = this.mParent.GetRequestedFileUpdates(),
				Requests = groups
			}).Symbols;
		}
	}

	internal partial class ProjectHostConnection : IDisposable
	{
		/// <summary>
		/// Null until the first request. CheckConnection disposes it on failure, so the next
		/// SendRequest reconnects.
		/// </summary>
		private NamedPipeClientStream mPipe;
		private FileChangeMonitor mFileChangeMonitor;
		private bool mDisposed;
		private readonly Dispatcher mDispatcher;
		private readonly CSharpProjectLoader mParent;
		private Process mActualProcess;
		private IDisposable mJobObject;
		private readonly string mPipeName;
		/// <summary>
		/// For each path, the document object and version last sent. GetRequestedFileUpdates uses
		/// it to resend text only when one of them changes.
		/// </summary>
		private readonly Dictionary<string, ValueTuple<ShellTextDocument, int>> mLastTrackedTimestamps = new Dictionary<string, ValueTuple<ShellTextDocument, int>>();

		public ProjectHostConnection(CSharpProjectLoader parent, Dispatcher dispatcher)
		{
			this.mParent = parent;
			this.mDispatcher = dispatcher;
			dispatcher.CheckLicense();
			this.mPipeName = PipeNamePrefix + Guid.NewGuid().ToString();
			this.mFileChangeMonitor = new FileChangeMonitor(parent.mDocumentManager);
		}

		public void Dispose()
		{
			this.mDisposed = true;
			mDispatcher.CheckLicense();
			DisposeHelper.Dispose(ref mPipe);
			DisposeHelper.Dispose(ref mFileChangeMonitor);
			if (mActualProcess != null)
			{
				try
				{
					if (!mActualProcess.HasExited)
					{
						mActualProcess.Kill();
					}
				}
				catch { }
				DisposeHelper.Dispose(ref mActualProcess);
			}
		}

		/// <summary>
		/// Round-trips a test message. Any failure drops the pipe, so the next request reconnects
		/// and starts a new process if the old one has exited.
		/// </summary>
		private void CheckConnection()
		{
			try
			{
				string uniqueString = Guid.NewGuid().ToString();
				this.SendRequest<RemoteProjectReply.TestReply>(new RemoteProjectRequest.TestConnection
				{
					UniqueString = uniqueString
				});
			}
			catch
			{
				DisposeHelper.Dispose(ref mPipe);
			}
		}

		/// <summary>
		/// Without a pipe, it starts the host process when there is none or it has exited, passing
		/// the pipe name as the only argument. It then connects with a 5-second timeout. The lock
		/// keeps each request and reply together when the worker thread and symbol queries use the
		/// pipe at the same time.
		/// </summary>
		private RemoteProjectReply SendRequest(RemoteProjectRequest request)
		{
			if (mPipe == null)
			{
				if ((mActualProcess == null) || mActualProcess.HasExited)
				{
					string file = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Dravidor\CSProjectHost", "Location", null) as string;

					if (String.IsNullOrEmpty(file) || !File.Exists(file))
						throw new Exception("CSProjectHost location not found in registry or file missing.");

					mActualProcess = Process.Start(new ProcessStartInfo
					{
						FileName = file,
						Arguments = mPipeName,
						CreateNoWindow = true,
						UseShellExecute = false,
					});

					mJobObject = JobObject.Create(true, new Process[] { mActualProcess });
				}

				mPipe = new NamedPipeClientStream(".", mPipeName, PipeDirection.InOut);
				mPipe.Connect(5000);
			}
			lock (mPipe)
			{
				CSharpProjectLoader.SendRequest(mPipe, request);
				return CSharpProjectLoader.ReceiveReply(mPipe);
			}
		}

		/// <summary>
		/// Runs on the worker thread in a fixed sequence: disposed check, connection probe,
		/// LoadProject request, then LoadNewMessages to copy MSBuild messages to the output pane.
		/// The result is built and applied on the dispatcher. Any exception is also posted to the
		/// dispatcher as ReportError.
		/// </summary>
		public void LoadProject(CSharpProject project)
		{
			try
			{
				if (this.mDisposed)
					throw new ObjectDisposedException("Pipe handle");
				this.CheckConnection();

				CSharpProjectLoader.MSBuildLogger hostedBuildTarget = mParent.GetMSBuildLogger();
				RemoteProjectReply.ProjectLoaded projectLoaded = this.SendRequest<RemoteProjectReply.ProjectLoaded>(new RemoteProjectRequest.LoadProject
				{
					FilePath = project.ProjectPath.FullPath
				});
				RemoteProjectReply.MessagesLoaded messagesLoaded = this.SendRequest<RemoteProjectReply.MessagesLoaded>(new RemoteProjectRequest.LoadNewMessages());
				if ((messagesLoaded.Messages != null) && (hostedBuildTarget != null))
				{
					foreach (RemoteProjectRequest.MSBuildMessage mSBuildMessage in messagesLoaded.Messages)
					{
						hostedBuildTarget.LogLine(mSBuildMessage.Text);
					}
				}

				ProjectLoadResult fixup = new ProjectLoadResult(this.mParent, this, projectLoaded.ProjectIndex, projectLoaded.Files, projectLoaded.ReferencedProjects);

				mDispatcher.BeginInvoke(delegate
				{
					project.ApplyLoadResult(fixup);
				}, default(DispatchPriority));
			}
			catch (Exception ex)
			{
				mDispatcher.BeginInvoke(delegate
				{
					project.ReportError(ex);
				}, default(DispatchPriority));
			}
		}

		/// <summary>
		/// Runs synchronously on the dispatcher and takes the pending snapshots from the file
		/// change monitor. A file is sent only if its document object or version differs from the
		/// last one recorded. A tracked document at version 5 is skipped until an edit moves it to
		/// 6, when its text is sent as UTF-8. Entries with no text document are sent with null
		/// contents on every call and recorded as (null, -1).
		/// </summary>
		public RemoteProjectRequest.RequestedFileUpdate[] GetRequestedFileUpdates()
		{
			return mDispatcher.Invoke<RemoteProjectRequest.RequestedFileUpdate[]>(() => {
				List<RemoteProjectRequest.RequestedFileUpdate> results = new List<RemoteProjectRequest.RequestedFileUpdate>();
				foreach (PendingSnapshot update in mFileChangeMonitor.DetachPendingSnapshots() ?? Array.Empty<PendingSnapshot>())
				{
					ShellTextDocument ims = (update.Document as ITextDocumentObject)?.DocumentObject;
					string path = update.Path.FullPath;
					var lastTracked = mLastTrackedTimestamps.GetOrDefault(path);
					if (ims == null || ims != lastTracked.Item1 || ims.Version != lastTracked.Item2)
					{
						mLastTrackedTimestamps[path] = (ims, (ims?.Version) ?? -1);
						results.Add(new RemoteProjectRequest.RequestedFileUpdate
						{
							FullPath = path,
							UnsavedContents = ims == null ? null : System.Text.Encoding.UTF8.GetBytes(ims.Text)
						});
					}
				}
				return results.ToArray();
			});
		}
	}
}
