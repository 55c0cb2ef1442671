/*
 * Uploads a planned set of changes to the remote side as a single tar stream piped into a remote
 * extract command. Populate creates the target directory and opens the channel, then PatchProlog
 * walks the actions in order. It writes directory and file entries into the archive and collects
 * the commands tar cannot express, symlinks and deletions, into a shell script. After the archive
 * ends, the script runs only if it holds such commands, and its 'cmdfail:N' lines are mapped back
 * to action N as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagedLibSSH2.QuickSync;

class TarSyncEngine : SyncEngineBase
{
	public TarSyncEngine(ThreadedSshSession session,SyncRecord record,IContentHost host,IProcessor processor,SyncOptions syncOptions,IKeyMatcher matcher) : base(session,record,host,processor,syncOptions,matcher) {}
	public override string ToString()
	{
		return "TAR synchronization engine";
	}
	/// <summary>
	/// Incoming transfers are not handled by this engine, so any call throws.
	/// </summary>
	public override IPageReader BuildPlan(IEnumerable<SyncPlan.SyncAction> actions)
	{
		throw new NotSupportedException("Incoming sync transfers via tar are not yet supported");
	}
	public override void Populate(List<SyncPlan.SyncAction> actions,List<ExtendedPath> paths,ref SyncStatistics stats,IEditorCommands commands)
	{
		string command=SshSession.BuildLangCommand(connection.Shell)+RemoteSyncClient.TarCommands.ExtractCommand(options.Title,options.Position.IsHighlighted);
		INamedTarget logFile=null;
		// The command's output is attached to a log target only when the Raw option is set.
		if ((options.Options & ExpressionOptions.Raw)!=0)
			logFile=preprocessor?.FindTarget(command);
		ScriptPayload upload;

		var sizes=new FileStamp[paths.Count];
		if (connection.RunCommand("mkdir -p \""+EscapeShellArg(options.Title)+"\"",true,null)==null)
			throw new Exception("Failed to create "+options.Title);
		using (var tar=connection.OpenChannel(logFile?.Name ?? command,null,ExportFormat.Text))
		{
			logFile?.Attach(tar,"Outgoing file transfers");
			var errorReader=new ProcessOutputReader(this,tar);
			tar.IsListening=true;
			errorReader.OutputLine+=LogLine;
			upload=PatchProlog(new TarHeaderBuilder(),tar.OutputStream,actions,paths,ref stats,sizes,commands);
			// Two zero-filled 512-byte blocks mark the end of a tar archive.
			tar.OutputStream.Write(new byte[1024],0,1024);
			tar.SendEof();
			tar.TryWaitReadable(-1);
			// File stamps are handed to localFiles only if the extract command printed nothing and
			// exited with 0.
			if (!errorReader.ReceivedOutput && tar.ExitStatus==0 && localFiles!=null)
			{
				for (int i=0;i<paths.Count;i++)
				{
					if (sizes[i].HasFileTime)
						localFiles.SetPriority(i,sizes[i]);
				}
			}
		}
		if (upload.ScriptData!=null)
		{
			var patched=RunScript(upload.ScriptName,upload.ScriptData);
			bool success=false;
			// Output before the marker line echoed at the start of the script is ignored. After
			// it, a 'cmdfail:N' line with N a valid action index becomes a warning for that
			// action.
			foreach(var s in patched)
			{
				if (!success)
				{
					if (s==upload.ScriptName)
						success=true;
				}
				else
				{
					int index;
					if (s.StartsWith("cmdfail:") && int.TryParse(s.Substring(8),out index) && index>=0 && index<actions.Count)
						events?.Update(new SyncError{Warning=new SyncWarning(SyncEngine.ToWarningType(actions[index].Kind),actions[index].Path,-1)});
				}
			}
		}
	}
	/// <summary>
	/// Writes archive entries to output and builds the script alongside them. remotePath tracks the
	/// script's cd position as a full remote path, while rtd tracks the same position relative to
	/// the archive root, for entry names. numCmdFails counts only symlink and delete lines, so a
	/// script holding nothing but cd commands is not returned.
	/// </summary>
	ScriptPayload PatchProlog(TarHeaderBuilder headers,Stream output,List<SyncPlan.SyncAction> update,List<ExtendedPath> filters,ref SyncStatistics stats,FileStamp[] sizes,IEditorCommands commands)
	{
		var marker=Guid.NewGuid().ToString();
		var tarFileBuffer=new byte[settings.BufferSize];
		var result=new MemoryStream();
		var remotePath=options.Title;
		RemotePath rtd=default(RemotePath);
		var tarPacket=new byte[1024];
		IIndexLookup permissionLookup=events?.Content;
		// Octal 755, which is 493, is the mode used when no permission lookup is available.
		int mask=Convert.ToInt32("755",8);
		int numCmdFails=0;
		int padding;
		using (var writer=new StreamWriter(result){NewLine="\n"})
		{
			writer.WriteLine("echo "+marker);
			writer.WriteLine("cd \""+EscapeShellArg(options.Title)+"\" || exit 1");
			for (int i=0;i<update.Count;i++)
			{
				var u=update[i];
				switch(u.Kind)
				{
					case SyncPlan.ActionType.CreateAndEnterDirectory:
					case SyncPlan.ActionType.EnterDirectory:
						if (u.Kind==SyncPlan.ActionType.CreateAndEnterDirectory)
						{
							DateTime baseTime,dirTime;
							// An Argument of 0 stamps the new directory five seconds before now;
							// otherwise Argument is seconds since the Unix epoch. Either time is
							// then shifted by the configured offset.
							if (u.Argument==0)
							{
								baseTime=DateTime.UtcNow;
								dirTime=baseTime.AddSeconds(-5);
							}
							else
							{
								baseTime=SshSession.UnixEpoch;
								dirTime=baseTime.AddSeconds(u.Argument);
							}
							output.Write(headers.CreateHeader(rtd.Combine(u.Path).Path,true,0,dirTime.AddSeconds(options.Position.Offset),out padding,null),0,512);
						}
						remotePath=PathHelper.Combine(remotePath,u.Path);
						rtd=rtd.Combine(u.Path);
						writer.WriteLine(string.Format("cd \"{0}\" || echo \"cmdfail:{1}\"",EscapeShellArg(remotePath),i));
						continue;
					case SyncPlan.ActionType.GoToParentDirectory:
						remotePath=PathHelper.GetParentDirectory(remotePath);
						rtd=new RemotePath(PathHelper.GetParentDirectory(rtd.Path));
						writer.WriteLine("cd \""+EscapeShellArg(remotePath)+"\"");
						continue;
					case SyncPlan.ActionType.CreateRemoteSymlink:
						// The action's Path holds the link name and its target, separated by a
						// newline.
						var kv=StringHelpers.SplitKeyValue(u.Path,'\n',null,null);
						var remoteFn=PathHelper.Normalize(kv.Key);
						if (kv.Key==null || kv.Value==null)
							throw new Exception("Invalid queued symlink: "+u.Path);
						writer.WriteLine("rm -f \""+EscapeShellArg(remoteFn)+"\"");
						writer.WriteLine(string.Format("ln -s \"{0}\" \"{1}\" || echo \"cmdfail:{2}\"",EscapeShellArg(kv.Value),EscapeShellArg(remoteFn),i));
						numCmdFails++;
						continue;
					case SyncPlan.ActionType.TransferFile:
						// Until the source has been opened and measured, a failure counts as an
						// unreadable local file; after that, it counts as a target that cannot be
						// created.
						var failureReason=QuickSyncWarningType.CannotReadLocalFile;
						bool startedUpload=false;
						try
						{
							using (var src=commands.GetInfo(filters[u.Argument]))
							{
								long srcFileTime=src.GetPosition();
								// File times are in 100-nanosecond ticks, so the offset in seconds
								// is scaled by 10,000,000; an offset of 3600 adds 36,000,000,000.
								srcFileTime+=options.Position.Offset*10000000L;

								long fileSize=src.GetLength();
								failureReason=QuickSyncWarningType.CannotCreateTargetFile;
								int srcIndex=u.Argument;
								int permissions=permissionLookup!=null?permissionLookup.IndexOf(filters[srcIndex]):mask;
								sizes[srcIndex]=new FileStamp(fileSize,srcFileTime);

								var hdr=headers.CreateHeader(rtd.Combine(u.Path).Path,false,fileSize,DateTime.FromFileTimeUtc(srcFileTime),out padding,permissions);
								output.Write(hdr,0,hdr.Length);
								startedUpload=true;
								bool failureEncountered=false;
								long numCopiedBytes=0;
								while(numCopiedBytes<fileSize)
								{
									int numBytes=(int)Math.Min(fileSize-numCopiedBytes,tarFileBuffer.Length);
									int readBytes;
									try
									{
										readBytes=src.ReadInto(tarFileBuffer,numBytes);
									}
									catch
									{
										readBytes=0;
									}
									if (readBytes<numBytes)
									{
										//The archive entry must contain exactly as many bytes as announced in its header
										failureEncountered=true;
										while (readBytes<numBytes)
											tarFileBuffer[readBytes++]=0;
									}
									output.Write(tarFileBuffer,0,readBytes);
									numCopiedBytes+=readBytes;
									stats.TotalBytes+=readBytes;
									events?.Hide(new SyncProgress{Stage=SyncStage.TransferringFiles,Path=filters[u.Argument].Value,BytesDone=stats.TotalBytes,BytesTotal=stats.BytesCopied});
								}
								stats.FilesCopied++;

								// Writes the padding count reported by CreateHeader as zero bytes
								// after the data, growing the never-written zero buffer if it is
								// too small.
								if (tarPacket.Length<padding)
									tarPacket=new byte[padding];
								output.Write(tarPacket,0,padding);
								if (failureEncountered)
									events?.Update(new SyncError{Warning=new SyncWarning(QuickSyncWarningType.CannotReadLocalFile,filters[u.Argument].Value,0)});
							}
							continue;
						}
						catch (OperationCanceledException) {throw;}
						catch (Exception ex)
						{
							// Once a header is in the stream, the archive cannot skip this entry,
							// so the failure aborts the transfer. Before that point, the file is
							// reported and skipped.
							if (startedUpload)
								throw;
							events?.Update(new SyncError{Cause=ex,Warning=new SyncWarning(failureReason,filters[u.Argument].Value,0)});
						}
						continue;
					case SyncPlan.ActionType.DeleteTargetFile:
						writer.WriteLine(string.Format("rm -f \"{0}\" || echo \"cmdfail:{1}\"",EscapeShellArg(u.Path),i));
						numCmdFails++;
						continue;
					default:
						continue;
				}
			}
			writer.Flush();
			// A default payload has null ScriptData, which tells Populate to skip running the
			// script.
			if (numCmdFails==0)
				return default(ScriptPayload);
			else
				return new ScriptPayload(marker,result.ToArray());
		}
	}
	/// <summary>
	/// Prepares a value for use inside double quotes. Backslashes are doubled first, so the escapes
	/// added later for quotes, $ and backticks are not doubled again; null stays null.
	/// </summary>
	static string EscapeShellArg(string s)
	{
		return s?.Replace("\\","\\\\").Replace("\"","\\\"").Replace("$","\\$").Replace("`","\\`");
	}
	void LogLine(string s)
	{
		events?.Update(new SyncError{Warning=new SyncWarning(QuickSyncWarningType.StderrLine,s,0)});
	}

	//Forwards the output of the tar command to the log
	class ProcessOutputReader
	{
		public bool ReceivedOutput{get;private set;}
		LineBuffer assembler=new LineBuffer();

		public ProcessOutputReader(TarSyncEngine engine,ShellChannel channel)
		{
			channel.DataReceived+=OnDataReceived;
			channel.Closed+=OnClosed;
			channel.IsListening=true;
		}

		void OnClosed(object sender)
		{
		}

		public event Action<string> OutputLine;

		/// <summary>
		/// Only data on stream 1 is assembled into lines, and ReceivedOutput becomes true on the
		/// first complete line.
		/// </summary>
		internal void OnDataReceived(object sender,byte[] buf,int ofs,int cnt,int fd)
		{
			try
			{
				if (fd==1)
				{
					foreach (var l in assembler.Append(buf,ofs,cnt))
					{
						ReceivedOutput=true;
						OutputLine?.Invoke(l);
					}
				}
			}
			catch {}
		}
	}

	struct ScriptPayload
	{
		public readonly string ScriptName;
		public readonly byte[] ScriptData;

		public ScriptPayload(string name,byte[] data)
		{
			ScriptName=name;
			ScriptData=data;
		}
	}
}
