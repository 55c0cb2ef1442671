/*
 * Runs one remote sync session over an SSH shell channel. The constructor starts the remote
 * program and waits for its ready banner. Finish then sends the session header and reads back the
 * remote file set. After that, either BuildPlan streams the chosen file IDs back to this side
 * through RemoteFileReader, or Populate streams plan actions and file data out through
 * ActionWriter. During Populate, OutputMonitor parses the remote's progress and stderr into
 * warnings. Welcome and readiness flags make these calls order-dependent.
 */
using ManagedLibSSH2;
using ManagedLibSSH2.QuickSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


internal class SyncEngine : IDisposable, IPlanBuilder 
{
	public override string ToString() { return "DravidorSync synchronization engine"; }

	/// <summary>
	/// Blocks until the remote ready banner arrives, so a constructed engine is already past any
	/// shell noise printed before it.
	/// </summary>
	public SyncEngine(ThreadedSshSession session, SyncRecord opts, IContentHost oh, IProcessor cache, SyncOptions options, string directory, IKeyMatcher matcher)
	{
		m_session = session;
		Options = options;
		m_record = opts;
		callbacks = oh;
		this.cache = cache;
		chdir = directory;

		// A matcher target is looked up only when the record has the Raw option; otherwise the
		// channel is opened directly on chdir.
		INamedTarget target = null;
		if ((opts.Options & ExpressionOptions.Raw) != 0)
			target = matcher != null ? matcher.FindTarget(chdir) : null;


		m_ssc = m_session.OpenChannel(   // start the remote-side sync engine

			target?.Name ?? chdir,  // chdir using a user-requested path, or from the relative/absolute chdir
			null,
			ExportFormat.Text
			);
		if (target != null) target.Attach(m_ssc, chdir);

		// Set before the first read, so the setting is in effect while the banner is scanned.
		m_ssc.ExtendedDataFirst = true;

		SkipForwardTillReady(m_ssc);

	}

	ThreadedSshSession m_session;
	SyncRecord m_record;
	IContentHost callbacks;
	readonly IProcessor cache;
	readonly string chdir;
	public SyncOptions Options;
	/// <summary>
	/// Set by Finish for non-Remote records; BuildPlan throws until then.
	/// </summary>
	bool readyForCombinedList;
	/// <summary>
	/// Set by Finish for Remote records or by Populate after sending its header, so the title
	/// header goes out at most once per engine.
	/// </summary>
	bool wasWelcomeSent;

	/// <summary>
	/// Must be called once, after construction and before Populate or BuildPlan. It sends the
	/// options and filters, then decodes the remote listing from a 64 KiB buffered reader. Reader
	/// warnings are forwarded to callbacks.
	/// </summary>
	public RemoteFileSet Finish()
	{
		WriteWelcomeData(m_ssc);

		var rws = new RemoteFileSet.RemoteFileSetReader(
				new DravidorStreamReader(m_ssc, 65536), m_record.Position.Offset);
		rws.Warning += ReportWarning;

		var rw = rws.Read();
		// A Remote record marks the welcome as already sent, so Populate skips its header. Any
		// other state enables BuildPlan instead.
		if (m_record.State == SyncKind.Remote)
		{
			wasWelcomeSent = true;
			return rw;
		}
		else
		{
			readyForCombinedList = true;
			return rw;
		}

	}

	/// <summary> Called by the caller to run the file synchronization process (after the instance is ready) </summary>
	/// <param name="fileList">The complete list of work to do</param>
	public void Populate(List<SyncPlan.SyncAction> fileList, List<ExtendedPath> localPaths, ref SyncStatistics stats, IEditorCommands commands)
	{
		SyncSession session = new SyncSession();
		session.engine = this;
		session.plan = fileList;

		if (!wasWelcomeSent)
		{
			// Header is a 0x02 byte followed by the length-prefixed UTF-8 title.
			List<byte> welcome = new List<byte>();
			welcome.AddRange(new byte[] { (byte)'\x02' });
			MarshalString(welcome, m_record.Title);
			m_ssc.OutputStream.Write(welcome.ToArray(), 0, welcome.Count);
			wasWelcomeSent = true;
		}

		session.results = null;
		session.symlinks = null;

		if (cache != null)
		{
			// Stamps are only collected when a cache exists and the record asks for LocalCache
			// overwrite tracking; otherwise results and symlinks stay null and nothing is saved
			// afterwards.
			if (m_record.OverwriteTrigger == ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.LocalCache)
			{	// when LocalCache is enabled, we have to track the results of each transfer
				session.results = new FileStamp[localPaths.Count];
				session.symlinks = new Dictionary<int, KeyValuePair<string, string>>();
			}
		}


		// Subscribing here sets the channel listening. Remote failure reports can then arrive
		// while the loop below is still writing.
		var excp = new OutputMonitor(this, m_ssc);

		excp.StderrLine += session.ReportStderr;
		excp.CorruptOutput += session.ReportCorruptOutput;
		excp.Progress += session.OnFileResult;

		// Plan index of the current action, matching the index the remote uses in Progress
		// messages.
		int fileIdx3 = -1;

		using (var uf = new ActionWriter(m_ssc, Options.BufferSize, callbacks, m_record.Position.Offset))
		{
			foreach (var fl in session.plan)
			{
				++fileIdx3;

				switch (fl.Kind)
				{
					case SyncPlan.ActionType.CreateAndEnterDirectory:
						uf.WriteAction(RemoteCommand.CreateAndEnterDirectory, fl.Path);
						break;
					case SyncPlan.ActionType.EnterDirectory:
						uf.WriteAction(RemoteCommand.EnterDirectory, fl.Path);
						break;
					case SyncPlan.ActionType.GoToParentDirectory:
						uf.WriteAction(RemoteCommand.GoToParentDirectory);
						break;
					case SyncPlan.ActionType.TransferFile:
						try
						{
							// A local read failure is reported as a warning and the loop continues
							// with the next action.
							FileStamp stamp = uf.SendFile(fl.Path, localPaths[fl.Argument], ref stats, commands);
							if (session.results != null)
								session.results[fl.Argument] = stamp;
						}
						catch (Exception ex)
						{
							callbacks?.Update(new SyncError() { Cause = ex, Warning = new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, localPaths[fl.Argument].Value, 0) });
						}
						break;
					case SyncPlan.ActionType.DeleteTargetFile:
						uf.WriteAction(RemoteCommand.DeleteTargetFile, fl.Path);
						break;
					case SyncPlan.ActionType.DeleteEmptyTargetDirectory:
						uf.WriteAction(RemoteCommand.DeleteEmptyTargetDirectory, fl.Path);
						break;
					case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
						uf.WriteAction(RemoteCommand.DeleteTargetDirectoryRecursively, fl.Path);
						break;
					case SyncPlan.ActionType.CreateRemoteSymlink:
						{
							// Symlink paths are queued as "source\ntarget"; a missing half aborts
							// the whole Populate with an exception.
							var rlp = StringHelpers.SplitKeyValue(fl.Path, '\n', null, null);
							if (rlp.Key == null || rlp.Value == null)
								throw new Exception("Invalid queued symlink: " + fl.Path);

							var srcTildeExpanded = PathHelper.Normalize(rlp.Key);

							// Locked because OnFileResult removes entries from the channel's data
							// event while this loop adds them.
							if (session.symlinks != null)
								lock(session.symlinks)
									session.symlinks[fileIdx3] = rlp;

							// The command carries the normalized source, followed by the raw
							// target as a second string.
							uf.WriteAction(RemoteCommand.CreateRemoteSymlink, srcTildeExpanded);
							uf.WriteString(rlp.Value);
						}
						break;
					case SyncPlan.ActionType.PrintStderrMessage:
						uf.WriteAction(RemoteCommand.PrintStderrMessage, fl.Path);
						break;
				}
			}
			// EndOfList tells the remote no more commands follow. The flush pushes any buffered
			// bytes before waiting for the channel to close.
			uf.WriteAction(RemoteCommand.EndOfList);
			uf.Flush();

			excp.WaitForExit(Options.TimeoutMs);
		}

		// now save the transfer results, if local cache is enabled
		if (session.results != null)
		{
			// Entries cleared by a reported failure, or never filled, are skipped by the
			// HasFileTime check.
			for (int obj = 0; obj < session.results.Length; ++obj)

				if (session.results[obj].HasFileTime)
					cache.SetPriority(obj, session.results[obj]);

			// Surviving symlinks are recorded in the cache under the record path joined with each
			// source.
			var fp = ExtendedPath.FromPath(m_record.Path);
			// write down all the newly set symlink targets
			foreach(var rlp in session.symlinks)
				cache.Annotate(fp.Combine(rlp.Value.Key), rlp.Value.Value);

		}
	}

	/// <summary>
	/// Maps a plan action kind to the warning raised when the remote reports a failure for that
	/// action. Both directory-navigation kinds share one type, as do both directory deletions.
	/// </summary>
	public static QuickSyncWarningType ToWarningType(SyncPlan.ActionType vbz1)
	{
		switch(vbz1)
		{
			case SyncPlan.ActionType.CreateAndEnterDirectory:
				return QuickSyncWarningType.CannotCreateTargetDirectory;
			case SyncPlan.ActionType.EnterDirectory:
			case SyncPlan.ActionType.GoToParentDirectory:
				return QuickSyncWarningType.UnreadableRemoteDirectory;
			case SyncPlan.ActionType.TransferFile:
				return QuickSyncWarningType.CannotCreateTargetFile;
			case SyncPlan.ActionType.DeleteTargetFile:
				return QuickSyncWarningType.CannotDeleteTargetFile;
			case SyncPlan.ActionType.DeleteEmptyTargetDirectory: 
			case SyncPlan.ActionType.DeleteTargetDirectoryRecursively:
				return QuickSyncWarningType.CannotRemoveTargetDirectory;
			case SyncPlan.ActionType.CreateRemoteSymlink :
				return QuickSyncWarningType.CreateSymlinkFailed;
			default:
				return QuickSyncWarningType.UnknownRemoteAction;
		}
	}

	/// <summary>
	/// Only valid after Finish on a non-Remote record. The message is the buffer size, then the
	/// byte count of the ID list, then one 4-byte Argument per TransferFile action, all in host
	/// byte order. For example, three transfers send a count of 12 followed by 12 bytes. The
	/// returned reader rejects chunks larger than that buffer size.
	/// </summary>
	public IPageReader BuildPlan(IEnumerable<SyncPlan.SyncAction> fileList)
	{
		if (!readyForCombinedList)
			throw new Exception("Remote DravidorSync instance is not ready to receive the file list");

		var ef = new List<byte>();
		foreach (var fl in fileList)
			if (fl.Kind == SyncPlan.ActionType.TransferFile)
				ef.AddRange(BitConverter.GetBytes(fl.Argument));

		int sz = Options.BufferSize;
		m_ssc.OutputStream.Write(BitConverter.GetBytes(sz), 0, 4);
		m_ssc.OutputStream.Write(BitConverter.GetBytes(ef.Count), 0, 4);
		m_ssc.OutputStream.Write(ef.ToArray(), 0, ef.Count);
		return new RemoteFileReader(m_ssc) { maxChunkSize = sz };
	}

	

	/// <summary> Reads and analyzes DravidorSync progress messages </summary>
	class OutputMonitor
	{
		/// <summary>
		/// Hooks the channel's data and close events and enables listening immediately, so the
		/// monitor must be created before any remote output is expected.
		/// </summary>
		public OutputMonitor(SyncEngine kw, ShellChannel ua)
		{
			m_engine = kw;
			ua.DataReceived += new DataReceivedHandler(OnOutput);

			ua.Closed += new ValueChangedHandler2(OnClosed);
			ua.IsListening = true; // start listening

		}
		private void OnClosed(object a1)
		{
			exited.Set();
		}

		public event Action<string> StderrLine;
		public event Action CorruptOutput;
		public event Action<int, int> Progress;

		/// <summary>
		/// Signalled once the channel closes; WaitForExit waits on it.
		/// </summary>
		ManualResetEvent exited = new ManualResetEvent(false);
		
		SyncEngine m_engine;

		/// <summary>
		/// Unparsed stdout bytes carried over between data events, since a message may be split
		/// across reads.
		/// </summary>
		List<byte> m_pe = new List<byte>();

		LineBuffer m_vy = new LineBuffer();

		DateTime h25 = DateTime.Now;
		/// <summary>
		/// Waits in slices of half the timeout until the channel closes, or throws once the elapsed
		/// time since the call exceeds the timeout. With 1000 ms it waits 500 ms at a time and
		/// gives up after about 1000 ms.
		/// </summary>
		public void WaitForExit(int v)
		{
			h25 = DateTime.Now;

			do {
				if (exited.WaitOne(v / 2)) return;
			}
			while ((DateTime.Now - h25).TotalMilliseconds <= v);

			throw new Exception("Remote DravidorSync session did not exit within the timeout");
		}
		/// <summary>
		/// Once set, further stdout is ignored for the rest of the session.
		/// </summary>
		bool qel2;
		internal void OnOutput(object sender, byte[] buff, int offset, int count, int stream)
		{
			try {
				// Stream 1 carries stderr text, split into whole lines; anything else is treated
				// as the binary progress stream.
				if (stream == 1)
				{
					foreach (var s in m_vy.Append(buff, offset, count))
					{
						StderrLine?.Invoke(s);
					}
				}
				else if (!qel2)
				{
					for (int i = 0; i < count; ++i) m_pe.Add(buff[offset + i]);
					int ptr = 0;
					bool incomplete = false;
					// Parses as many whole messages as are buffered; a partial message stops the
					// loop and waits for more data.
					while (ptr < m_pe.Count && !qel2 && !incomplete)
					{
						var b = m_pe.ToArray();
						var marker = (OutputMarker)m_pe[ptr];
						switch (marker)
						{
							case OutputMarker.Progress:
								{
									// A Progress message is 12 bytes: a 4-byte marker whose first
									// byte is read, then the plan index and result code. With the
									// marker at ptr 0, the ints are read from offsets 4 and 8.
									if (ptr + 12 > m_pe.Count)
									{
										incomplete = true;
										break;
									}
									ptr += 12;
									Progress?.Invoke(BitConverter.ToInt32(b, ptr - 8), BitConverter.ToInt32(b, ptr - 4));
									break;
								}
							case OutputMarker.Acknowledge:
								{
									// An Acknowledge message is 4 bytes and carries nothing else.
									if (ptr + 4 > m_pe.Count)
									{
										incomplete = true;
										break;
									}
									ptr += 4; 
									break;
								}
							// An unknown marker stops all further stdout parsing and raises
							// CorruptOutput once.
							default:
								this.qel2 = true;
								this.CorruptOutput?.Invoke();
								++ptr;
								break;
						}
					}

					// drop the processed part of the buffer
					if (ptr > 0)
						this.m_pe.RemoveRange(0, ptr);
				}
			}
			catch(Exception Ex)
			{
				StderrLine?.Invoke("Failed to process DravidorSync output: " + Ex.Message);
				qel2 = true;
			}
		}
	}

	/// <summary>
	/// State shared between Populate and the OutputMonitor event handlers for a single run.
	/// </summary>
	sealed class SyncSession
	{
		public SyncEngine engine;
		public List<SyncPlan.SyncAction> plan;
		public FileStamp[] results;
		public Dictionary<int, KeyValuePair<string, string>> symlinks;

		internal void ReportStderr(string line)
		{
			engine.callbacks?.Update(new SyncError() { Warning = new SyncWarning(QuickSyncWarningType.StderrLine, line, 0) });
		}

		internal void ReportCorruptOutput()
		{
			engine.callbacks?.Update(new SyncError() { Warning = new SyncWarning(QuickSyncWarningType.RemoteOutputCorrupt, null, 0) });
		}

		/// <summary>
		/// Ignores indices outside the plan. For a failed transfer, the stamp is reset so it is not
		/// cached. For a failed symlink, the entry is dropped so it is not annotated. A warning is
		/// always raised, carrying the action's path and the remote code.
		/// </summary>
		internal void OnFileResult(int index, int code)
		{
			if (index >= 0 && index < plan.Count)
			{
				if (results != null)
				{
					if (plan[index].Kind == SyncPlan.ActionType.TransferFile)
						results[plan[index].Argument] = default(FileStamp);
					else if (plan[index].Kind == SyncPlan.ActionType.CreateRemoteSymlink)
						lock (symlinks)
							symlinks.Remove(index);
				}
				engine.callbacks?.Update(new SyncError() { Warning = new SyncWarning(ToWarningType(plan[index].Kind), plan[index].Path, code) });
			}
		}
	}

	static readonly string RemoteWelcomeMessage = "DravidorSync v1.2 Ready\n";

	private ShellChannel m_ssc;
	/// <summary>
	/// Reads one byte at a time and keeps only the last banner-length bytes, stopping when they
	/// equal the banner. Any preceding output is discarded. End of stream before a match throws.
	/// </summary>
	void SkipForwardTillReady(ShellChannel d2)
	{
		var messageBytes = System.Text.Encoding.UTF8.GetBytes(RemoteWelcomeMessage);
		List<byte> cleanBuffer = new List<byte>();
		byte[] oneByte = new byte[1];
		do
		{
			if (d2.InputStream.Read(oneByte, 0, 1) != 1)
				throw new Exception("Remote DravidorSync instance exited unexpectedly");
			cleanBuffer.Add(oneByte[0]);
			while (cleanBuffer.Count > messageBytes.Length)
				cleanBuffer.RemoveAt(0);
		}
		while (!cleanBuffer.SequenceEqual(messageBytes));
	}

	/// <summary>Sends the session options and filters to the remote DravidorSync instance</summary>
	void WriteWelcomeData(ShellChannel d2)
	{
		List<byte> initialMessage = new List<byte>();
		SessionMode mode = m_record.State == SyncKind.Remote ? SessionMode.Mirror : SessionMode.Standard;

		initialMessage.Add((byte)mode);

		SessionFlags rf = SessionFlags.None;
		// The Quoted option is sent as the Recursive flag, and a Remote record adds DryRun
		// alongside Mirror mode.
		if ((m_record.Options & ExpressionOptions.Quoted) == ExpressionOptions.Quoted)
			rf |= SessionFlags.Recursive;

		if (m_record.State == SyncKind.Remote)
			rf |= SessionFlags.DryRun;



		initialMessage.AddRange(BitConverter.GetBytes((int)rf));

		initialMessage.AddRange(BitConverter.GetBytes(m_record.Items?.Length ?? SyncFilterRule.DefaultFilters.Length));
		initialMessage.AddRange(BitConverter.GetBytes(m_record.Children?.Length ?? SyncFilterRule.DefaultFilters.Length));

		MarshalString(initialMessage, m_record.Title);

		foreach (var ii in m_record.Items ?? SyncFilterRule.DefaultFilters)
		{
			AddMatchRule(initialMessage, ii);
		}
		foreach (var ii in m_record.Children ?? SyncFilterRule.DefaultFilters)
		{
			AddMatchRule(initialMessage, ii);
		}


		d2.OutputStream.Write(initialMessage.ToArray(), 0, initialMessage.Count);
	}
	/// <summary>
	/// Each rule is an int (1 for Include, 0 otherwise) followed by its pattern text, with ".*"
	/// standing in for a null pattern.
	/// </summary>
	static void AddMatchRule(List<byte> initialMessage, SyncFilterRule rule)
	{
		initialMessage.AddRange(BitConverter.GetBytes(rule.Action == ManagedLibSSH2.QuickSync.QuickSyncAction.Include ? 1 : 0));
		MarshalString(initialMessage, rule.Pattern != null ? rule.Pattern.ToString() : ".*");
	}
	/// <summary>
	/// Length-prefixed UTF-8: a 4-byte byte count in host order, then the bytes.
	/// </summary>
	static void MarshalString(List<byte> initialMessage, string title)
	{
		var message = System.Text.Encoding.UTF8.GetBytes(title);
		initialMessage.AddRange(BitConverter.GetBytes(message.Length));
		initialMessage.AddRange(message);
	}

	public void Dispose()
	{
		m_ssc.Dispose();
	}

	private void ReportWarning(SyncWarning warning)
	{
		callbacks?.Update(new SyncError() { Warning = warning });
	}



	/// <summary>Wrapper for all our streaming operations</summary>
	class ActionWriter : IDisposable
	{
		/// <summary>
		/// bufsz sizes the file read buffer. maxPayload is the record position offset, which is
		/// added to each file's time header.
		/// </summary>
		public ActionWriter(ShellChannel d2, int bufsz, IContentHost callbacks, int maxPayload)
		{
			this.callbacks = callbacks;
			this.maxPayload = maxPayload;
			this.m_ssc = d2;

			buff = new byte[bufsz];
		}

		/// <summary>Semi-buffered writer: small chunks are collected in the buffer, large ones are written directly</summary>
		void WriteSemiBuffered(byte[] data, int from = 0, int count = -1)
		{
			if (count == -1) count = data.Length;
			while (count > 0)
			{
				if (count >= buffer.Length && bufferCounter == 0)
				{	// write bulk data from caller's buffer directly
					m_ssc.OutputStream.Write(data, from, count);
					break;
				}
				while (bufferCounter < buffer.Length && count > 0)
				{	// copy data to our buffer
					buffer[bufferCounter++] = data[from++];
					--count;
				}

				if (bufferCounter == buffer.Length)
				{   // flush full buffers
					m_ssc.OutputStream.Write(buffer, 0, bufferCounter);
					bufferCounter = 0;
					continue;

				}
			}
		}

		public void Flush()
		{
			if (bufferCounter > 0)
			{	// flush the current buffer
				m_ssc.OutputStream.Write(buffer, 0, bufferCounter);
				bufferCounter = 0;
			}
		}

		public void Dispose() { Flush(); }

		public void WriteAction(RemoteCommand ar, string str) { WriteSemiBuffered(new byte[] {(byte)ar }); WriteString(str); }

		public void WriteAction(RemoteCommand ar) { WriteSemiBuffered(new byte[] { (byte)ar }); }

		public void WriteString(string str) { byte[] byt = System.Text.Encoding.UTF8.GetBytes(str ?? ""); WriteInt(byt.Length); WriteSemiBuffered(byt, 0, byt.Length);  }
		public void WriteInt(int tgt)
		{
			WriteSemiBuffered(BitConverter.GetBytes(tgt));
		}
		int bufferCounter = 0;

		/// <summary>
		/// Sends the TransferFile command, an adjusted time int, an attribute int, and the remote
		/// name. The contents follow as length-prefixed chunks ended by a zero-length chunk. The
		/// returned stamp holds the bytes actually sent and the original file time.
		/// </summary>
		public FileStamp SendFile(string whichName, ExtendedPath path, ref SyncStatistics stats, IEditorCommands commands)
		{
			using (var f = commands.GetInfo(path))
			{
				var actualLength = f.GetPosition();
				FileStamp stamp = new FileStamp(0, actualLength); long lengthSentSoFar = 0;

				WriteAction(RemoteCommand.TransferFile);

				WriteInt(stamp.UnixSeconds + maxPayload); 
				
				// Uses the path's index in the host content list, or DefaultFileAttr when there is
				// no host or content.
				WriteInt(callbacks?.Content?.IndexOf(path) ?? DefaultFileAttr);
				WriteString(whichName);

				do
				{
					try
					{
						int bytes = f.ReadInto(buff, buff.Length);
						lengthSentSoFar += bytes;
						WriteInt(bytes);

						if (bytes == 0)
						{
							stats.FilesCopied++;
							
							return new FileStamp(lengthSentSoFar, stamp.FileTime);
						}
						WriteSemiBuffered(buff,0, bytes);
						// Cumulative over every file sent by this writer, not just the current
						// one.
						tollCollected += bytes;

						{
							callbacks?.Hide(new SyncProgress() { Path = whichName, BytesDone = tollCollected, BytesTotal = stats.BytesCopied, Stage = SyncStage.TransferringFiles });
						}
					}
					catch // report file read faults by closing 
					{
						WriteInt(0);
						throw;
					}
				}
				while (true);
			}
		}
		IContentHost callbacks;
		int maxPayload;
		readonly byte[] buff;
		byte[] buffer = new byte[131072];
		long tollCollected = 0;
		ShellChannel m_ssc;
		const int DefaultFileAttr = 493;
	}


	/// <summary>
	/// Reads file pages sent by the remote after BuildPlan, one ReadPage per file in the order of
	/// the requested IDs. Disposing it consumes and checks the trailing end marker.
	/// </summary>
	class RemoteFileReader : IPageReader, IDisposable
	{
		DravidorStreamReader d2;

		const int HeaderSize = 12;

		internal int maxChunkSize;

		public RemoteFileReader(ShellChannel d2) { this.d2 = new DravidorStreamReader(d2, 1048576); }
		public void Dispose()
		{
			int endByte = d2.ReadInt();
			if (endByte != EndOfStreamMarker)
				throw new Exception("Expected end of remote DravidorSync stream, got " + endByte.ToString());
		}


		const int EndOfStreamMarker = 1162760004;

		/// <summary>
		/// Set while a page is open; cleared when its zero-length chunk is read. This blocks
		/// interleaved page reads.
		/// </summary>
		private bool leWhat = false;
		byte[] header = new byte[HeaderSize];
		public IBufferReader ReadPage(int fileId)
		{
			if (leWhat) throw new Exception("The previous file transfer is still in progress");
			// Header is three ints: file ID, count, file time. An ID mismatch means the stream
			// order differs from the request and throws.
			d2.ReadExactly(header, HeaderSize);

			
			var receivedId = BitConverter.ToInt32(header, 0);
			if (receivedId != fileId)
				throw new Exception(string.Format("Remote DravidorSync sent unexpected fileID: {0}, expected {1}", receivedId, fileId));

			var count = BitConverter.ToInt32(header, 4);

			FileStamp stamp = new FileStamp(0, BitConverter.ToInt32(header, 8));

			leWhat = count == 0;
			return new RemoteFileStream(this, stamp, count);

		}

	    class RemoteFileStream : IBufferReader, IDisposable
		{
			RemoteFileReader parent;
			public int Count => m_count;
			public long Offset => m_offset;

			bool dontReadMore = false;


			readonly int m_count;
			readonly long m_offset;

			public RemoteFileStream(RemoteFileReader pa, FileStamp what, int more)
			{
				this.parent = pa;
				this.m_offset = what.FileTime;
				this.m_count = more;
				if (more != 0) dontReadMore = true;
			}

			public void Dispose()
			{
				if (!dontReadMore) throw new Exception("Remote file stream deleted before reaching EOF. The remaining stream will be unreadable.");
			}


			/// <summary>Standard read which knows how to read in parts</summary>
			public int ReadInto(ref byte[] buffer)
			{
				if (dontReadMore) return 0;

				int length = parent.d2.ReadInt();
				if (length < 0 || length > parent.maxChunkSize)
					throw new Exception("Remote DravidorSync sent invalid chunk length: " + length.ToString());
				if (buffer == null || buffer.Length < length)
					buffer = new byte[length];

				if (length == 0)
				{
					dontReadMore = true;
					parent.leWhat = false;
				}
				parent.d2.ReadExactly(buffer, length);

				return length;
			}
		}
	}
	public class SyncException : Exception {	public SyncException(string msg) : base(msg) { }}

	enum OutputMarker
	{
		None = 0,
		Progress = 1,
		Acknowledge = 2,
	}

	/// <summary>
	/// Sent to the remote as single command bytes, so these values must match what the remote
	/// program expects.
	/// </summary>
	enum RemoteCommand
	{
		None = 0,
		CreateAndEnterDirectory = 1,
		EnterDirectory = 2,
		GoToParentDirectory = 3,
		TransferFile = 4,
		DeleteTargetFile = 5,
		DeleteEmptyTargetDirectory = 6,
		DeleteTargetDirectoryRecursively = 7,
		CreateRemoteSymlink = 8,
		PrintStderrMessage = 9,
		EndOfList = 10,
		
	}

	enum SessionMode
	{
		Standard = 0,
		Mirror = 1,
		Verify = 2,
	}

	[Flags]
	enum SessionFlags
	{
		None = 0,
		Recursive = 1,
		DryRun = 2,
	}
}
