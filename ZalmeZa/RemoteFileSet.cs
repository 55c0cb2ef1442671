/*
 * Builds an in-memory tree of a remote directory listing from a binary record stream.
 * RemoteFileSetReader.Read expects a RootDirectory record, then root-level records until EndOfSet.
 * A Subdirectory entry only registers a directory by numeric ID, and its contents arrive later in
 * a DirectoryBody record for that ID. Symlinks announced inside a directory as QueuedLink are held
 * by tag and resolved by later root-level records, and each file record with a non-negative ID is
 * remembered so that such links can point at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagedLibSSH2.QuickSync;

public class RemoteFileSet
{
	public RemoteDirectory Root;

	public struct RemoteEntry
	{
		public int Id;
		public string Name;
		public int ModifiedSeconds;
		public long Size;

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Adds ModifiedSeconds to EpochTime.Epoch and converts the result to a UTC file time; for
		/// example, 60 gives the epoch plus one minute. The seconds have already been shifted by
		/// the reader's date adjustment.
		/// </summary>
		public FileStamp ToMetadata()
		{
			long size=Size;
			DateTime lastChange=EpochTime.Epoch;
			lastChange=lastChange.AddSeconds(ModifiedSeconds);
			return new FileStamp(size,lastChange.ToFileTimeUtc());
		}
	}

	public class RemoteDirectory
	{
		public readonly string Name;
		public readonly RemoteDirectory Parent;
		public List<RemoteEntry> Files=new List<RemoteEntry>();
		public List<RemoteDirectory> Subdirectories=new List<RemoteDirectory>();
		public List<SymlinkRecord> Links=new List<SymlinkRecord>();

		public RemoteDirectory(RemoteDirectory parent,string name)
		{
			Parent=parent;
			Name=name;
		}

		/// <summary>
		/// Walks depth-first, so a subdirectory's files come before the current directory's own
		/// files, with '/'-joined paths relative to the starting directory and links left out. For
		/// example, a root with file a and subdirectory s holding b gives s/b, then a.
		/// </summary>
		void CollectPaths(List<string> result,string prefix)
		{
			foreach (var v in Subdirectories)
				v.CollectPaths(result,prefix+v.Name+"/");
			foreach (var f in Files)
				result.Add(prefix+f.Name);
		}

		public string[] AllPaths
		{
			get
			{
				List<string> r=new List<string>();
				CollectPaths(r,"");
				return r.ToArray();
			}
		}

		public IEnumerable<RemoteDirectory> Descendants
		{
			get
			{
				yield return this;
				foreach (var subdir in Subdirectories)
				{
					foreach (var d in subdir.Descendants)
						yield return d;
				}
			}
		}

		/// <summary>
		/// The root is created with a null name, so its FullPath is null and its children's paths
		/// start with their own names. A directory t under s under the root gives s/t, and
		/// CombinePath on the root returns the bare name.
		/// </summary>
		public string FullPath
		{
			get
			{
				if (Parent?.Name!=null)
					return Parent.FullPath+"/"+Name;
				return Name;
			}
		}

		public override string ToString()
		{
			return FullPath??"(root)";
		}

		public string CombinePath(string name)
		{
			if (string.IsNullOrEmpty(FullPath))
				return name;
			return FullPath+"/"+name;
		}

		/// <summary>
		/// Writes one line per directory, tagged with its depth, then its files and links indented
		/// two more spaces, then recurses into its subdirectories.
		/// </summary>
		public void Dump(StreamWriter file,string indent="",int depth=1)
		{
			var root="/";
			file.WriteLine(string.Format("<{0}>{1}{2} ({3}):",depth,indent,Name,FullPath??root));
			indent+="  ";
			foreach (var fi in Files)
			{
				file.WriteLine(string.Format("{0}{1} (size={2}, time={3}, id={4})",indent,fi.Name,fi.Size,fi.ModifiedSeconds,fi.Id));
			}
			foreach (var e in Links)
			{
				file.WriteLine(indent+e.LinkName+" => "+e.Target+(e.IsDirectory?"(dir)":"(file)"));
			}
			foreach (var subd in Subdirectories)
				subd.Dump(file,indent,depth+1);
		}

		public struct SymlinkRecord
		{
			public string LinkName;
			public bool IsDirectory;
			public string Target;
		}
	}

	public struct PendingSymlink
	{
		public RemoteDirectory Directory;
		public string Name;

		public PendingSymlink(RemoteDirectory directory,string name)
		{
			Directory=directory;
			Name=name;
		}
	}

	/// <summary>
	/// Dirs maps protocol IDs to directories, Symlinks holds queued links by tag until a root-level
	/// record resolves them, and TargetFiles maps file IDs to their location for links to known
	/// files.
	/// </summary>
	internal class RemoteFileSetReader
	{
		DravidorStreamReader proto;
		readonly int adjustDate;
		public event Action<SyncWarning> Warning;
		Dictionary<int,RemoteDirectory> Dirs=new Dictionary<int,RemoteDirectory>();
		Dictionary<int,PendingSymlink> Symlinks=new Dictionary<int,PendingSymlink>();
		Dictionary<int,PendingTarget> TargetFiles=new Dictionary<int,PendingTarget>();

		public RemoteFileSetReader(DravidorStreamReader input,int adjust)
		{
			proto=input;
			adjustDate=adjust;
		}

		void RegisterKnownTargetFile(int id,RemoteDirectory dir,string file)
		{
			if (id<0)
				return;
			TargetFiles[id]=new PendingTarget(dir,file);
		}

		/// <summary>
		/// Returns the directory already registered under id, ignoring parent and name, or else
		/// registers a new one. With mustBeNew, a second registration is an error; this is used
		/// when a queued link becomes a real subdirectory.
		/// </summary>
		RemoteDirectory GetOrCreateDirectory(int id,RemoteDirectory parent,string name,bool mustBeNew=false)
		{
			if (id<0)
				throw new ProtocolException("Unexpected directory ID: "+id);
			RemoteDirectory existing;
			if (Dirs.TryGetValue(id,out existing) && existing!=null)
			{
				if (mustBeNew)
					throw new ProtocolException(string.Format("Directory #{0} already has a body",id));
				return existing;
			}
			return Dirs[id]=new RemoteDirectory(parent,name);
		}

		RemoteDirectory GetDirectory(int id)
		{
			RemoteDirectory dir;
			if (!Dirs.TryGetValue(id,out dir) || dir==null)
				throw new ProtocolException("Unexpected directory ID: "+id);
			return dir;
		}

		public RemoteFileSet Read()
		{
			var srvOpcode=proto.ReadRecordType();
			RemoteDirectory root;
			if (srvOpcode==SyncRecordType.RootDirectory)
			{
				root=GetOrCreateDirectory(proto.ReadInt(),null,null);//Create the root directory
			}
			else
				throw new ProtocolException("Unexpected remote file set start: "+srvOpcode);
			while(true)
			{
				srvOpcode=proto.ReadRecordType();
				if (srvOpcode==SyncRecordType.DirectoryBody)
				{
					var id=proto.ReadInt();
					ReadDirectoryContents(GetDirectory(id));
				}
				else if (srvOpcode==SyncRecordType.DirectoryError)
				{
					var id=proto.ReadInt();
					var errno=proto.ReadInt();
					var dir=GetDirectory(id);
					// errno 2 is ENOENT, meaning the target root is missing. Other errors, and
					// errors on directories other than the root, raise a warning.
					if (dir==root && errno==2)
						continue;//Do not report the target directory missing
					Warning?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableRemoteDirectory,dir.FullPath,errno));
				}
				else if (srvOpcode==SyncRecordType.QueuedLinkToKnownDirectory || srvOpcode==SyncRecordType.QueuedLinkAsSubdirectory || srvOpcode==SyncRecordType.QueuedLinkToKnownFile || srvOpcode==SyncRecordType.QueuedLinkAsFile)
				{
					// The second integer is a directory ID for the directory link kinds and a file
					// ID for QueuedLinkToKnownFile.
					var tag=proto.ReadInt();
					var dirId=proto.ReadInt();
					PendingSymlink linkInfo;
					if (!Symlinks.TryGetValue(tag,out linkInfo) || linkInfo.Directory==null)
						throw new ProtocolException("Unexpected queued symlink ID: "+tag);
					if (srvOpcode==SyncRecordType.QueuedLinkAsSubdirectory)
					{
						var subdir=GetOrCreateDirectory(dirId,linkInfo.Directory,linkInfo.Name,true);
						linkInfo.Directory.Subdirectories.Add(subdir);
					}
					else if (srvOpcode==SyncRecordType.QueuedLinkToKnownDirectory)
					{
						var targetDir=GetDirectory(dirId);
						// Both paths get a leading '/', so the root's null FullPath becomes '/'
						// and the target is expressed relative to the link's directory.
						linkInfo.Directory.Links.Add(new RemoteDirectory.SymlinkRecord{LinkName=linkInfo.Name,IsDirectory=true,Target=PathHelper.GetRelativePath("/"+linkInfo.Directory.FullPath,"/"+targetDir.FullPath,false)});
					}
					else if (srvOpcode==SyncRecordType.QueuedLinkToKnownFile)
					{
						PendingTarget target;
						if (!TargetFiles.TryGetValue(dirId,out target) || target.Directory==null)
							throw new ProtocolException("Invalid target file ID: "+dirId);
						linkInfo.Directory.Links.Add(new RemoteDirectory.SymlinkRecord{LinkName=linkInfo.Name,IsDirectory=false,Target=PathHelper.GetRelativePath("/"+linkInfo.Directory.FullPath,"/"+target.FullName,false)});
					}
					else if (srvOpcode==SyncRecordType.QueuedLinkAsFile)
					{
						// The next record must be a File record, which is added to the link's
						// directory in place of the link.
						if (proto.ReadRecordType()!=SyncRecordType.File)
							throw new ProtocolException("In-tree symlink not followed by file record");
						linkInfo.Directory.Files.Add(ReadFileRecord(linkInfo.Directory));
					}
				}
				else if (srvOpcode==SyncRecordType.EndOfSet)
				{
					break;
				}
				else if (srvOpcode==SyncRecordType.IgnoredValue)
				{
					// The value is read only to keep the stream aligned.
					proto.ReadInt();
				}
				else
				{
					throw new ProtocolException("Unexpected root-level record in remote file set: "+srvOpcode);
				}
			}
			return new RemoteFileSet{Root=root};
		}

		/// <summary>
		/// Consumes entries until it meets a record that is not a directory entry. That record must
		/// be EndOfDirectory, otherwise the stream is out of step.
		/// </summary>
		void ReadDirectoryContents(RemoteDirectory dir)
		{
			SyncRecordType opcode;
			while(true)
			{
				opcode=proto.ReadRecordType();
				if (opcode==SyncRecordType.File)
				{
					dir.Files.Add(ReadFileRecord(dir));
				}
				else if (opcode==SyncRecordType.QueuedLink)
				{
					var queueID=proto.ReadInt();
					var name=proto.ReadString();
					if (queueID<0)
						throw new ProtocolException("Unexpected queued symlink ID: "+queueID);
					Symlinks[queueID]=new PendingSymlink(dir,name);
				}
				else if (opcode==SyncRecordType.LinkToKnownDirectory)
				{
					var idx=proto.ReadInt();
					var name=proto.ReadString();
					var subdir=GetDirectory(idx);
					dir.Links.Add(new RemoteDirectory.SymlinkRecord{IsDirectory=true,LinkName=name,Target=PathHelper.GetRelativePath("/"+dir.FullPath,"/"+subdir.FullPath,false)});
				}
				else if (opcode==SyncRecordType.Subdirectory)
				{
					var subdirID=proto.ReadInt();
					var subdirName=proto.ReadString();
					// This only registers the subdirectory; its entries are read when the matching
					// DirectoryBody record arrives at root level.
					var subdir=GetOrCreateDirectory(subdirID,dir,subdirName,false);
					dir.Subdirectories.Add(subdir);
				}
				else if (opcode==SyncRecordType.UnreadableLink)
				{
					var id=proto.ReadInt();
					var name=proto.ReadString();
					Warning?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink,dir.CombinePath(name),id));
				}
				else if (opcode==SyncRecordType.DirectoryLink || opcode==SyncRecordType.FileLink)
				{
					var link=proto.ReadString();
					var text=proto.ReadString();
					// The target text is stored as received, unlike queued links, whose targets
					// are computed relative paths.
					dir.Links.Add(new RemoteDirectory.SymlinkRecord{LinkName=link,Target=text,IsDirectory=opcode==SyncRecordType.DirectoryLink});
				}
				else
				{
					break;
				}
			}
			if (opcode!=SyncRecordType.EndOfDirectory)
				throw new ProtocolException("Unexpected directory entry in remote file set: "+opcode);
		}

		RemoteEntry ReadFileRecord(RemoteDirectory dir)
		{
			// Object initializers run in written order, which fixes the wire layout: 8-byte size,
			// 4-byte time, 4-byte ID, then the name. For example, a time of 1000 with an
			// adjustment of 3600 is stored as -2600.
			var rec=new RemoteEntry{Size=proto.ReadLong(),ModifiedSeconds=proto.ReadInt()-adjustDate,Id=proto.ReadInt(),Name=proto.ReadString()};
			RegisterKnownTargetFile(rec.Id,dir,rec.Name);
			return rec;
		}

		struct PendingTarget
		{
			public readonly RemoteDirectory Directory;
			public readonly string Name;

			public string FullName
			{
				get {return Directory.CombinePath(Name);}
			}

			public PendingTarget(RemoteDirectory directory,string name)
			{
				Directory=directory;
				Name=name;
			}
		}

		public class ProtocolException : Exception
		{
			public ProtocolException(string message) : base(message)
			{
			}
		}
	}
}
