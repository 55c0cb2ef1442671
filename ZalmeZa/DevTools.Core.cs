/*
 * Provides a reflection-based binary writer, a cached value backed by a file, a downloader that
 * fetches byte ranges on parallel threads, and a small HTTP request helper. FileBackedCache reads
 * its file through Evaluate, which checks the file's write time at most once per second and
 * reloads when it changes. Save and Update write the file, and Save records the new write time so
 * the next check does not reload it. DownloadFile tries each source in turn: first a
 * ChunkedDownload whose workers take or split chunks and request them as ranges through
 * SendRequest, then a single WebClient download. A source that fails is deleted locally and the
 * next source is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using MeldeTia.Tools;

/// <summary>
/// Writes values depth-first with no type tags or field names, so a reader must already know the
/// exact layout. Integers use BitConverter and so follow the machine's byte order.
/// </summary>
public class BinarySerializer
{
	[Flags] public enum SerializerFlags
	{
		None,
		/// <summary>
		/// When set, every reference-typed value is preceded by one byte: 0 means null and nothing
		/// else follows, 1 means the value follows.
		/// </summary>
		WriteNullMarker = 1
	}

	/// <summary>
	/// Writes a 4-byte count of UTF-8 bytes, not characters, then the bytes themselves; "é" gives a
	/// count of 2.
	/// </summary>
	static void SerializeString(Stream stm, string val)
	{
		var bytes = Encoding.UTF8.GetBytes(val);
		StreamHelper.WriteBytes(stm, BitConverter.GetBytes(bytes.Length));
		StreamHelper.WriteBytes(stm, bytes);
	}

	/// <summary>
	/// Here type is the declared type and obj is the runtime value. The branches are tested in
	/// order, and arrays and composite types recurse with the element or field type.
	/// </summary>
	static void SerializeValue(Stream stm, object obj, Assembly asm, Type type, SerializerFlags flags)
	{
		// A Nullable gets its own presence byte whatever the flags are. A boxed Nullable holding a
		// value is the underlying type, so obj.GetType() picks the real branch: int? 5 writes 01,
		// then 05 00 00 00 on a little-endian machine.
		if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if(obj == null)
				StreamHelper.WriteBytes(stm, new byte[1]);
			else
			{
				StreamHelper.WriteBytes(stm, new byte[] { 1 });
				SerializeValue(stm, obj, asm, obj.GetType(), flags);
			}
			return;
		}
		// This runs before the null substitution below, so with the flag a null string is the
		// single byte 0 rather than an empty string.
		if(type.IsClass && (flags & SerializerFlags.WriteNullMarker) != 0)
		{
			if(obj == null)
			{
				StreamHelper.WriteBytes(stm, new byte[1]);
				return;
			}
			else
				StreamHelper.WriteBytes(stm, new byte[] { 1 });
		}
		// Without the marker, only string and byte[] may be null, and they are written as length
		// 0, the same as an empty value.
		if(obj == null)
		{
			if(type == typeof(String))
				obj = "";
			else if(type == typeof(byte[]))
				obj = new byte[0];
			else
				throw new Exception("Could not obtain default value for the null field of type " + type);
		}
		if(obj is string)
		{
			SerializeString(stm, (string)obj);
			return;
		}
		if(obj is Int32)
		{
			int val = (int)obj;
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(val));
			return;
		}
		if(obj is UInt32)
		{
			var val = (uint)obj;
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(val));
			return;
		}
		if(obj is UInt64)
		{
			var val = (ulong)obj;
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(val));
			return;
		}
		if(obj is Int64)
		{
			var val = (long)obj;
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(val));
			return;
		}

		if(obj is Boolean)
		{
			bool val = (bool)obj;
			StreamHelper.WriteBytes(stm, new byte[] { val ? (byte)1 : (byte)0 });
			return;
		}

		// Enums are always written as a 4-byte Int32, whatever their underlying type;
		// Convert.ToInt32 throws OverflowException for values outside the int range.
		if(type.IsEnum)
		{
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(Convert.ToInt32(obj)));
			return;
		}

		// Checked before the general Array branch so the bytes go out as one block after a single
		// length.
		if(obj is byte[])
		{
			int len = ((byte[])obj).Length;
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(len));
			StreamHelper.WriteBytes(stm, (byte[])obj);
			return;
		}

		// Writes the element count, then each element serialized with the array's declared element
		// type.
		if(obj is Array)
		{
			var a = ((Array)obj);
			var n = a.Length;
			var et = type.GetElementType();
			StreamHelper.WriteBytes(stm, BitConverter.GetBytes(n));
			for(int i = 0; i < n; i++)
				SerializeValue(stm, a.GetValue(i), asm, et, flags);
			return;
		}

		// Types from the root object's assembly, or carrying [Serializable] directly (inherited
		// attributes are not checked), are written as their public instance fields in the order
		// reflection returns them; properties are skipped.
		if(type.Assembly == asm || type.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
		{
			var fields = type.GetFields();
			foreach(var f in fields)
			{
				if(!f.IsStatic)
					SerializeValue(stm, f.GetValue(obj), asm, f.FieldType, flags);
			}
			return;
		}

		throw new Exception("Unsupported type: " + type.ToString());
	}

	/// <summary>
	/// The root object's assembly decides which types are written field by field. A null obj throws
	/// NullReferenceException before anything is written.
	/// </summary>
	public static byte[] Serialize(object obj, SerializerFlags flags = SerializerFlags.None)
	{
		using(var stm = new MemoryStream())
		{
			SerializeValue(stm, obj, obj.GetType().Assembly, obj.GetType(), flags);
			return stm.ToArray();
		}
	}
}

/// <summary>
/// Holds one T loaded from FilePath through the subclass's Deserialize. new T() is the fallback
/// whenever nothing could be loaded.
/// </summary>
public abstract class FileBackedCache<T> where T : new()
{
	readonly FileBackedCacheFlags _Flags;
	public readonly string FilePath;
	protected readonly object syncRoot = new object();
	/// <summary>
	/// Write time of the file at the last load or Save; MinValue means nothing is loaded. Evaluate
	/// compares it with the file to decide whether to reload.
	/// </summary>
	DateTime _LastLoadedTime;
	/// <summary>
	/// Incremented each time a change in write time is seen, before the read, so failed reads count
	/// as well.
	/// </summary>
	int _LoadCounter;
	private const int MaxRetries = 5;
	DateTime _LastEvaluationTime;
	T _Item;
	protected FileBackedCache(string path, FileBackedCacheFlags flags = FileBackedCacheFlags.Default)
	{
		_Flags = flags;
		FilePath = path;
	}
	public DateTime GetFileLastWriteTime()
	{
		if(!File.Exists(FilePath))
			return DateTime.MinValue;
		return File.GetLastWriteTime(FilePath);
	}
	/// <summary>
	/// With NoLockingAfterLoad, once an item exists it is returned without locking and without
	/// checking the file, so later changes to the file are not picked up. Otherwise every read runs
	/// Evaluate under syncRoot.
	/// </summary>
	public T Value3
	{
		get
		{
			if((_Flags & FileBackedCacheFlags.NoLockingAfterLoad) != 0 && _Item != null)
				return _Item;
			lock(syncRoot)
			return Evaluate();
		}
	}

	/// <summary>
	/// Throttles disk checks: reads at 0.0 s and 0.4 s both return the cached item without touching
	/// the disk, and a read at 1.2 s checks the write time. A missing file keeps the previous item,
	/// and an empty file also leaves it unchanged.
	/// </summary>
	private T Evaluate()
	{
		try
		{
			var diff = DateTime.Now - _LastEvaluationTime;
			if(diff.TotalSeconds >= 1)
			{
				var update = GetFileLastWriteTime();
				if(update != _LastLoadedTime)
				{
					Interlocked.Increment(ref _LoadCounter);
					// Cleared before reading, so if Deserialize throws the state stays "not
					// loaded" and the next check tries again.
					_LastLoadedTime = DateTime.MinValue;
					if(update != DateTime.MinValue)
					{
						using(var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							if(fs.Length > 0)
								_Item = Deserialize(fs);
						}
						_LastLoadedTime = File.GetLastWriteTime(FilePath);
					}
				}
			}
			// Covers a missing file, an empty file, or a Deserialize that returned null.
			if(_Item == null)
				_Item = new T();
			_LastEvaluationTime = DateTime.Now;
			return _Item;
		}
		catch(Exception) when((_Flags & FileBackedCacheFlags.DefaultValueForMissingFile) != 0)
		{
			// Only with DefaultValueForMissingFile: the cached item is replaced by a fresh T.
			// Without the flag, the exception propagates and the throttle time is not updated.
			_LastEvaluationTime = DateTime.Now;
			return _Item = new T();
		}
	}

	protected abstract T Deserialize(Stream stm);

	protected abstract void Serialize(Stream stm, T obj);

	/// <summary>
	/// Runs Evaluate first so that a pending file change is counted, but it does so without taking
	/// syncRoot.
	/// </summary>
	public int ReloadCount
	{
		get
		{
			Evaluate();
			return _LoadCounter;
		}
	}

	/// <summary>
	/// Writes the current item under syncRoot. With KeepBackup the old file is first copied to the
	/// same name with the extension ".old", and any failure of that copy is ignored. Nothing is
	/// written while _Item is null.
	/// </summary>
	public void Save()
	{
		try
		{
			lock(syncRoot)
			{
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
				if((_Flags & FileBackedCacheFlags.KeepBackup) != 0)
				{
					try
					{
						if(File.Exists(FilePath))
							File.Copy(FilePath, System.IO.Path.ChangeExtension(FilePath, ".old"), true);
					}
					catch { }
				}
				// The filter lets attempts 0 to 4 sleep 100 ms and retry, while a sixth
				// IOException propagates, so there are six attempts in all.
				for(int i = 0; ; i++)
				{
					try
					{
						if(_Item != null)
							XmlSerializationHelper.SaveFile(_Item, FilePath, new Type[0]);
						break;
					}
					catch(IOException) when(i < MaxRetries)
					{
						Thread.Sleep(100);
					}
				}
				// Records the write time of this save so the next Evaluate does not reload what
				// was just written.
				_LastLoadedTime = File.GetLastWriteTime(FilePath);
			}
		}
		catch when((_Flags & FileBackedCacheFlags.IgnoreSaveErrors) != 0) { }
	}

	/// <summary>
	/// Read-modify-write on the file itself rather than on the cached item. FileShare.None keeps
	/// other openers out until the write finishes, and a sharing violation surfaces as an
	/// IOException that is retried like in Save. The cached item is not touched; the next Evaluate
	/// sees the new write time and reloads.
	/// </summary>
	public void Update(Func<T, T> updater)
	{
		try
		{
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
			for(int i = 0; ; i++)
			{
				try
				{
					using(var fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					{
						T obj;
						if(fs.Length == 0)
							obj = new T();
						else
						{
							// A corrupt file is replaced by a default T only when IgnoreSaveErrors
							// is set.
							try { obj = Deserialize(fs); }
							catch when((_Flags & FileBackedCacheFlags.IgnoreSaveErrors) != 0) { obj = new T(); }
						}
						var newVersion = updater(obj);
						// Rewrites from the start and then truncates at the end of the new
						// content: old 500 bytes and new 300 bytes give a length of 300, with no
						// leftover tail.
						fs.Position = 0;
						XmlSerializationHelper.WriteTo<T>(newVersion, fs, new Type[0]);
						fs.SetLength(fs.Position);
					}
					break;
				}
				catch(IOException) when(i < MaxRetries)
				{
					Thread.Sleep(100);
				}
			}
		}
		catch when((_Flags & FileBackedCacheFlags.IgnoreSaveErrors) != 0) { }
	}
}

/// <summary>
/// XML-backed cache; reads through IValueHolder go through Value3 and so follow the same reload
/// rules.
/// </summary>
[CacheEntity]
public class SerializedFileCache<T> : FileBackedCache<T>, IValueHolder<T> where T : new()
{
	public SerializedFileCache(string path, FileBackedCacheFlags flags = FileBackedCacheFlags.Default) : base(path, flags)
	{
	}

	T IValueHolder<T>.Value
	{
		get
		{
			return Value3;
		}
	}
	protected override T Deserialize(Stream stm)
	{
		return XmlSerializationHelper.FromStream<T>(stm, new Type[0]);
	}

	protected override void Serialize(Stream stm, T obj)
	{
		XmlSerializationHelper.WriteTo<T>(obj, stm, new Type[0]);
	}
}


/// <summary>
/// These attributes have no members and no logic of their own.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ExposedMethodAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public class CacheEntityAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public class TransientAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Interface)]
public class ContractAttribute : Attribute
{
}


public class FileDownloader
{
	private readonly IWebProxy _Proxy;
	public FileDownloader(IWebProxy iwebProxy = null)
	{
		_Proxy = iwebProxy;
	}

	/// <summary>
	/// Downloads one remote file of known size into a preallocated local file. Worker threads share
	/// the chunk list, which is guarded by locking _Chunks.
	/// </summary>
	public class ChunkedDownload : IDisposable
	{
		public readonly string Url;
		private readonly FileStream _LocalStrm;
		private readonly IWebProxy _Proxy;
		private long _RemoteSize, _CompletedBytes;
		public ChunkedDownload(string remote, string local, long size, IWebProxy proxy)
		{
			Url = remote;
			_RemoteSize = size;
			_Proxy = proxy;
			// Starts with one chunk covering the whole file; workers split it as they start.
			_Chunks.Add(new Chunk { Offset = 0, Size = size });
			_LocalStrm = new FileStream(local, FileMode.Create);
			// Preallocating lets each worker seek to its own offset and write.
			_LocalStrm.SetLength(size);
		}
		List<Chunk> _Chunks = new List<Chunk>();
		List<Thread> _Threads = new List<Thread>();
		const int TimeoutInt = 600000;                                  // 10 minutes
		/// <summary>
		/// Set by Cancel or by any worker that fails, which makes every other worker stop at its
		/// next wait.
		/// </summary>
		ManualResetEvent _Cancelled = new ManualResetEvent(false);
		private DateTime _DownloadStarted;
		/// <summary>
		/// Each thread gets its own Thread object so it can mark the chunks it owns. The start time
		/// is set only on the first call, so the speed covers the whole download.
		/// </summary>
		public void StartWorkers(int nParallel)
		{
			if(_DownloadStarted == DateTime.MinValue)
				_DownloadStarted = DateTime.Now;
			for(int i = 0; i < nParallel; i++)
			{
				var th = new Thread(DownloadThread);
				_Threads.Add(th);
				th.Start(th);
			}
		}
		public void CloseStream() { _LocalStrm.Close(); }
		/// <summary>
		/// Signals cancellation, then gives each thread 100 ms to finish before aborting it; all
		/// exceptions here are swallowed.
		/// </summary>
		public void Cancel()
		{
			try
			{
				_Cancelled.Set();
				foreach(var th in _Threads)
					if(!th.Join(100))
						th.Abort();
			}
			catch { }
		}

		public event ChunkProgressHandler ProgressChanged;
		public bool IsRunning
		{
			get
			{
				foreach(var th in _Threads)
					if(th.IsAlive)
						return true;
				return false;
			}
		}
		/// <summary>
		/// Returns null when there are no errors. OperationCanceledException is left out because it
		/// only follows Cancel or another worker's failure.
		/// </summary>
		public Exception[] GetErrors()
		{
			var res = new List<Exception>();
			lock(_Chunks)
				foreach(var c in _Chunks)
					if(c.Error != null && !(c.Error is OperationCanceledException))
						res.Add(c.Error);
			if(res.Count == 0)
				return null;
			return res.ToArray();
		}

		void DownloadThread(object obj)
		{
			var th = (Thread)obj;
			th.Name = "Multi-threaded download thread";
			while(DownloadSegment((Thread)obj)) ;
		}

		/// <summary>
		/// One unit of work. The worker takes a free chunk with bytes remaining, or else splits the
		/// chunk with the most remaining bytes, even one held by another worker. The worker stops
		/// once every remaining piece is below 10240 bytes. Returns true to keep looping and false
		/// to stop.
		/// </summary>
		bool DownloadSegment(Thread th)
		{
			Chunk chunk = null;
			try
			{
				int size;
				lock(_Chunks)
				{
					foreach(var ch in _Chunks)
						if(ch.Worker == null && ch.Remaining > 0)
						{
							chunk = ch;
							break;
						}
					if(chunk == null)
					{
						Chunk biggestChunk = null;
						foreach(var ch in _Chunks)
							if(biggestChunk == null || ch.Remaining > biggestChunk.Remaining)
								biggestChunk = ch;
						if(biggestChunk.Remaining < 10240)
							return false;
						chunk = biggestChunk.Split();
						_Chunks.Add(chunk);
					}
					chunk.Worker = th;
					// Size is read inside the lock because another worker may shrink this chunk
					// later through Split.
					size = (int)chunk.Size;
				}
				WebResponse resp;
				var req = SendRequest(chunk, size, out resp);
				// The server must return exactly the requested range; a response of any other
				// length fails this chunk.
				if(resp.ContentLength != size)
				{
					try { req.Abort(); }
					catch { }
					throw new Exception(string.Format("Unexpected chunk size: {0}, expected {1}, offset = {2}", resp.ContentLength, chunk.Size, chunk.Offset));
				}
				byte[] buf = new byte[262144];
				using(var stm = resp.GetResponseStream())
				{
					do
					{
						var abr = stm.BeginRead(buf, 0, buf.Length, null, null);
						// WaitAny returns 0 on cancellation, 1 when the read completes, and
						// WaitTimeout after 10 minutes; any result other than 1 aborts.
						if(WaitHandle.WaitAny(new WaitHandle[] { _Cancelled, abr.AsyncWaitHandle }, TimeoutInt) != 1)
						{
							try { req.Abort(); }
							catch { }
							throw new OperationCanceledException();
						}
						int read = stm.EndRead(abr);
						// A read of zero bytes means the stream ended before the chunk was
						// complete.
						if(read <= 0)
							throw new Exception("Failed to download data at offset " + (chunk.Offset + chunk.Downloaded));
						// Writes are done under the lock because all workers share one FileStream
						// and its position.
						lock(_Chunks)
						{
							_LocalStrm.Seek(chunk.Offset + chunk.Downloaded, SeekOrigin.Begin);
							_LocalStrm.Write(buf, 0, read);
							chunk.Downloaded += read;
							_CompletedBytes += read;
							if(ProgressChanged != null)
							{
								var elapsed = (DateTime.Now - _DownloadStarted).TotalMilliseconds;
								long speed;
								// Bytes per second: 5,000,000 bytes after 2,000 ms gives
								// 5,000,000*1000/2000 + 1 = 2,500,001.
								speed = _CompletedBytes * 1000 / (long)elapsed + 1;
								ProgressChanged(this, _CompletedBytes, _RemoteSize, speed);
							}
							// Also ends the loop early when another worker has split this chunk,
							// because Remaining is clamped at zero.
							if(chunk.Remaining == 0)
								break;
						}
					}
					while(true);
				}

				return true;
			}
			catch(Exception ex)
			{
				// A request timeout returns true, so the loop continues; the finally block frees
				// the chunk so it can be picked up again.
				if(ex is WebException && (ex as WebException).Status == WebExceptionStatus.Timeout)
					return true;
				if(chunk != null)
					chunk.Error = ex;
				// Any other error is stored on the chunk and stops all workers.
				_Cancelled.Set();
				return false;
			}
			finally
			{
				if(chunk != null)
					chunk.Worker = null;
			}
		}

		/// <summary>
		/// Requests the inclusive range from Offset to Offset+size-1; Offset 600000 with size
		/// 400000 asks for bytes 600000-999999. The int overload of AddRange is used when it fits,
		/// and the long overload is reached through reflection otherwise. Each call starts again
		/// from Url and follows up to 10 redirects, each a 301 or 302, before rethrowing.
		/// </summary>
		HttpWebRequest SendRequest(Chunk chunk, int size, out WebResponse response)
		{
			var host = Url;
			int nRedirects = 0;
			for(; ; )
			{
				var req = (HttpWebRequest)System.Net.HttpWebRequest.Create(host);
				if(_Proxy != null)
					req.Proxy = _Proxy;
				if(chunk.Offset > int.MaxValue || (chunk.Offset + size) > int.MaxValue)
				{
					var meth = req.GetType().GetMethod("AddRange", new Type[] { typeof(long), typeof(long) });
					if(meth == null)
						throw new Exception("No 64-bit AddRange() method in HttpWebRequest");
					meth.Invoke(req, new object[] { chunk.Offset, chunk.Offset + size - 1 });
				}
				else req.AddRange((int)chunk.Offset, (int)(chunk.Offset + size - 1));
				req.Timeout = 10000;
				var ares = req.BeginGetResponse(null, null);
				if(WaitHandle.WaitAny(new WaitHandle[] { _Cancelled, ares.AsyncWaitHandle }, TimeoutInt) != 1)
				{
					try { req.Abort(); }
					catch { }
					throw new OperationCanceledException();
				}
				try
				{
					response = req.EndGetResponse(ares);
				}
				catch(WebException ex)
				{
					if(nRedirects < 10)
					{
						var loc = FileDownloader.GetRedirectUrl(ex);
						if(loc != null)
						{
							host = loc;
							nRedirects++;
							continue;
						}
					}
					throw;
				}
				return req;
			}
		}

		public void Dispose()
		{
			_LocalStrm.Dispose();
		}

		/// <summary>
		/// Joins only the threads started so far.
		/// </summary>
		public void WaitForWorkers()
		{
			foreach(var th in _Threads)
				th.Join();
		}

		private class Chunk
		{
			public long Offset;
			public long Size;
			public long Downloaded;
			public Thread Worker;
			public Exception Error;

			/// <summary>
			/// Gives away half of the undownloaded part. For Size 1,000,000 with Downloaded
			/// 200,000, Remaining is 800,000, so this chunk shrinks to 600,000 and a new chunk
			/// covers 600,000 to 999,999.
			/// </summary>
			public Chunk Split()
			{
				long newSize = Size - Remaining / 2;
				long oldSize = Size;
				Size = newSize;
				return new Chunk { Offset = Offset + Size, Size = oldSize - newSize };
			}

			public long Remaining
			{
				get
				{
					return Math.Max(0, Size - Downloaded);
				}
			}
		}

		public delegate void ChunkProgressHandler(ChunkedDownload download, long completed, long totalSize, long avgSpeed);
	}
	/// <summary>
	/// Returns a Location header only for 302 and 301 responses; any other status or exception
	/// gives null.
	/// </summary>
	public static string GetRedirectUrl(Exception ex)
	{
		if(ex is WebException)
		{
			var resp = (ex as WebException).Response as HttpWebResponse;
			if(resp != null)
				if(resp.StatusCode == HttpStatusCode.Found || resp.StatusCode == HttpStatusCode.MovedPermanently)
					return resp.Headers.Get("Location");
		}
		return null;
	}
	/// <summary>
	/// Sends a HEAD request and returns ContentLength, which HttpWebResponse reports as -1 when the
	/// header is missing. realUrl is the address after any redirects. Any exception returns -1.
	/// </summary>
	public long ProbeFileSize(string url, out string realUrl)
	{
		HttpWebResponse resp = null;
		try
		{
			var req = WebRequest.Create(url) as HttpWebRequest;
			if(_Proxy != null)
				req.Proxy = _Proxy;
			req.Method = "HEAD";
			resp = (req.GetResponse() as HttpWebResponse);
			realUrl = resp.ResponseUri.ToString();
			var res = resp.ContentLength;
			resp.Close();
			return res;
		}
		catch
		{
			if(resp != null)
			{
				realUrl = resp.ResponseUri.ToString();
				resp.Close();
			}
			else
				realUrl = null;
			return -1;
		}
	}
	/// <summary>
	/// Adds TLS 1.2 only when the process-wide setting is exactly Ssl3|Tls; since
	/// ServicePointManager is global, this affects every later request in the process.
	/// </summary>
	private void UseTLSIfNeeded()
	{
		if(ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
		{
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
			catch { }
		}
	}
	public WebClient CreateWebClient()
	{
		var res = new WebClient();
		UseTLSIfNeeded();
		if(_Proxy != null)
			res.Proxy = _Proxy;
		return res;
	}

	/// <summary>
	/// A MaxThreads of zero or less places no extra limit on the caller's thread count.
	/// </summary>
	public struct DownloadSource
	{
		public string Url;
		public int MaxThreads;

		public override string ToString()
		{
			return Url;
		}

		public static DownloadSource[] FromUrl(string url)
		{
			return new[] { new DownloadSource { Url = url } };
		}
	}

	public void DownloadFile(string url, string localPath, long overrideContentLength, int nParallelThreads, IPersistableEntry progress = null, DownloadCompletedHandler onCompletion = null)
	{
		DownloadFile(DownloadSource.FromUrl(url), localPath, overrideContentLength, nParallelThreads, progress, onCompletion);
	}

	/// <summary>
	/// Tries each source in order. The parallel path is used only when the size is known and above
	/// 131072 bytes, onCompletion is given, and more than one thread is allowed; if it fails, the
	/// partial file is deleted and the same source is retried on one thread. A single-thread
	/// failure deletes the file and moves on to the next source, unless this is the last source or
	/// the download was cancelled.
	/// </summary>
	public void DownloadFile(DownloadSource[] urls, string localPath, long overrideContentLength, int nParallelThreads, IPersistableEntry progress = null, DownloadCompletedHandler onCompletion = null)
	{
		ChunkedDownload.ChunkProgressHandler progressHandler = delegate (ChunkedDownload bdl, long completed, long totalSize, long avgSpeed)
		{
			ProgressExtensions.ReportProgressRatio(progress, completed, totalSize, string.Format("Average speed: {0}KB/s", avgSpeed / 1024));
		};
		if(urls.IsNullOrEmpty())
			throw new Exception("No download URLs provided");
		for(int uc = 0; uc < urls.Length; uc++)
		{
			var url = urls[uc].Url;
			// For example, 8 requested threads and a source with MaxThreads 2 give 2, while
			// MaxThreads 0 keeps 8.
			var np = nParallelThreads;
			if(urls[uc].MaxThreads > 0 && urls[uc].MaxThreads < np)
				np = urls[uc].MaxThreads;

			bool isLast = uc == urls.Length - 1;

			try
			{
				if(overrideContentLength > 128 * 1024 && onCompletion != null && np > 1)
				{
					try
					{
						using(var dl = CreateChunkedDownload(url, localPath, overrideContentLength))
						{
							if(progress != null)
							{
								progress.Subscribe(dl.Cancel, true);
								dl.ProgressChanged += progressHandler;
								if(progress.IsCancelled)
									throw new OperationCanceledException();
							}
							if(progress != null)
								ProgressExtensions.ReportDebugLine2(progress, "Downloading " + url + " using " + np + " parallel threads...", RetryMode.Never);
							dl.StartWorkers(np);
							dl.WaitForWorkers();
							if(progress?.IsCancelled ?? false)
								throw new OperationCanceledException();
							var errors = dl.GetErrors();
							if(errors != null)
							{
								foreach(var e in errors)
								{
									if(progress != null)
										ProgressExtensions.ReportDebugLine2(progress, "Multi-thread download exception: " + e.Message, RetryMode.Once);
								}
								throw new Exception("Failed to download " + url);
							}
						}
						// Runs after the using block, so the local file is already closed.
						onCompletion(localPath);
						return;
					}
					catch(Exception ex)
					{
						if(progress != null)
							ProgressExtensions.ReportDebugLine2(progress, "Multi-thread download exception: " + ex.Message, RetryMode.Once);
						try { File.Delete(localPath); }
						catch { }
					}
				}
				if(progress?.IsCancelled ?? false)
					throw new OperationCanceledException();
				if(progress != null)
					ProgressExtensions.ReportDebugLine2(progress, "Trying to download the file with a single thread...", RetryMode.Never);
				{
					var cli = CreateWebClient();
					try
					{
						// Signalled either by the completion event or by the cancellation
						// subscription.
						var completed = new ManualResetEvent(false);
						var startTime = DateTime.Now;
						bool cancelled = false;
						if(progress != null)
						{
							cli.DownloadProgressChanged += (s, e) =>
							{
								var span = DateTime.Now - startTime;
								string append = "";
								if(span.TotalSeconds > 1)
									append = " @" + StringHelpers.FormatBytesTruncated((long)(e.BytesReceived / span.TotalSeconds), true) + "/sec";
								ProgressExtensions.ReportProgressRatio(progress, e.BytesReceived, e.TotalBytesToReceive, (StringHelpers.FormatBytesTruncated(e.BytesReceived, true) + " done" + append));
							};
							progress.Subscribe(delegate
							{
								cancelled = true;
								completed.Set();
								cli.CancelAsync();
							}, true);
						}
						Exception asyncEx = null;
						cli.DownloadFileCompleted += (s, e) =>
						{
							asyncEx = e.Error;
							completed.Set();
						};
						cli.DownloadFileAsync(new Uri(url), localPath);
						// Polls every 300 ms so a cancellation flag is noticed even if no callback
						// fires.
						while(!completed.WaitOne(300))
							if(progress?.IsCancelled ?? false)
							{
								cli.CancelAsync();
								throw new OperationCanceledException();
							}
						if(cancelled || (progress?.IsCancelled ?? false))
							throw new OperationCanceledException();
						if(asyncEx != null)
							throw asyncEx;
						if(onCompletion != null)
							onCompletion(localPath);
						return;
					}
					finally
					{
						cli?.Dispose();
					}
				}
			}
			catch(Exception ex)
			{
				try { File.Delete(localPath); }
				catch { }
				if(isLast || ex is OperationCanceledException)
					throw;
				continue;
			}
		}
		throw new Exception("Could not download " + urls?.FirstOrDefault().Url);
	}

	/// <summary>
	/// Creating the download immediately creates or overwrites the local file at its full size.
	/// </summary>
	public ChunkedDownload CreateChunkedDownload(string remote, string local, long size)
	{
		UseTLSIfNeeded();
		return new ChunkedDownload(remote, local, size, _Proxy);
	}

	public delegate void DownloadCompletedHandler(string finalAddress);
}

/// <summary>
/// A null Body means GET, and otherwise POST with ContentType defaulting to application/json; the
/// default timeout is 5 minutes.
/// </summary>
public struct HttpRequestSpec
{
	public readonly string Url;
	public readonly string Body;
	public struct HeaderEntry
	{
		public string Name;
		public string Value;
		public bool IsOptional;
		public HeaderEntry(string n, string v, bool isOptional)
		{
			Name = n;
			Value = v;
			IsOptional = isOptional;
		}
	}
	public HeaderEntry[] Headers;
	public string ContentType;
	public int TimeoutMs;

	public HttpRequestSpec(string url, string body, params HeaderEntry[] hdr)
	{
		Url = url;
		Body = body;
		Headers = hdr;
		ContentType = null;
		TimeoutMs = 5 * 60 * 1000;
	}
}

public class HttpRequester
{
	public event Action<System.Net.HttpWebRequest> RequestCreated;

	/// <summary>
	/// Builds a new request for each hop and sends the body again each time. 301 and 302 are
	/// followed by hand until the counter exceeds 20, so at most 21 redirects are followed. Other
	/// HTTP errors read the body and throw HttpResponseException, and failures with no HTTP
	/// response are rethrown unchanged.
	/// </summary>
	public Stream OpenStream(HttpRequestSpec req, ISubscribable kind = null)
	{
		string URL = req.Url;
		for(int nRedirects = 0; ; nRedirects++)
		{
			var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
			foreach(var h in req.Headers.EnsureNotNull())
				webReq.Headers.Add(h.Name, h.Value);
			webReq.Timeout = req.TimeoutMs;
			webReq.AllowAutoRedirect = true;
			// Lets callers adjust every request, including redirected ones, before the body is
			// written.
			RequestCreated?.Invoke(webReq);
			if(kind != null)
				kind.Subscribe(webReq.Abort, false);
			if(req.Body != null)
			{
				webReq.Method = "POST";
				webReq.ContentType = req.ContentType ?? "application/json";
				var buf = System.Text.Encoding.UTF8.GetBytes(req.Body);
				webReq.ContentLength = buf.Length;
				using(var stm = webReq.GetRequestStream())
					stm.Write(buf, 0, buf.Length);
			}
			if(nRedirects > 20)
				throw new Exception("Too many redirects on " + URL);
			try
			{
				// The wrapper keeps the response open until the returned stream is disposed.
				return new ResponseStream(webReq.GetResponse());
			}
			catch(System.Net.WebException ex)
			{
				var resp = ex.Response as System.Net.HttpWebResponse;
				if(resp == null)
					throw;
				if(resp.StatusCode == System.Net.HttpStatusCode.MovedPermanently || resp.StatusCode == System.Net.HttpStatusCode.Found)
				{
					URL = resp.Headers["Location"];
					continue;
				}
				using(var stm = ex.Response.GetResponseStream())
				using(var rdr = new StreamReader(stm))
				{
					var error = rdr.ReadToEnd();
					throw new HttpResponseException(ex, ex.Response.ContentType, error);
				}
			}
		}
	}

	public string GetString(string URL, System.Text.Encoding encoding = null)
	{
		using(var stm = OpenStream(new HttpRequestSpec(URL, null), null))
		using(var rdr = new StreamReader(stm, encoding ?? System.Text.Encoding.UTF8))
			return rdr.ReadToEnd();
	}

	/// <summary>
	/// Copies the response in 64 KB blocks until Read returns 0.
	/// </summary>
	public byte[] GetBytes(string URL)
	{
		using(var stm = OpenStream(new HttpRequestSpec(URL, null), null))
		{
			var mStm = new MemoryStream();
			var buf = new byte[0x10000];
			for(;;)
			{
				int n = stm.Read(buf, 0, buf.Length);
				if(n == 0)
					break;
				mStm.Write(buf, 0, n);
			}
			return mStm.ToArray();
		}
	}

	private class ResponseStream : WrappedStream
	{
		private readonly System.Net.WebResponse _Rsp;

		public ResponseStream(System.Net.WebResponse rsp) : base(rsp.GetResponseStream(), true)
		{
			_Rsp = rsp;
		}

		/// <summary>
		/// Closes the underlying response only after the base stream is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if(disposing)
				_Rsp.Close();
		}

		/// <summary>
		/// Reports the response's ContentLength, which is -1 when the server did not send one.
		/// </summary>
		public override long Length
		{
			get
			{
				return _Rsp.ContentLength;
			}
		}
	}
}

public class HttpResponseException : Exception
{
	public readonly string ContentType;
	public readonly string ResponseBody;

	/// <summary>
	/// The message is the WebException message followed directly by the response body, with no
	/// separator.
	/// </summary>
	public HttpResponseException(System.Net.WebException ex, string ct, string rsp) : base(ex.Message + rsp, ex)
	{
		ContentType = ct;
		ResponseBody = rsp;
	}
}

/// <summary>
/// Owns the listener created for the pipe; disposing the subscription disposes the listener.
/// </summary>
public class PipeSubscription : IDisposable
{
	public readonly PipeName Pipe;
	private IDisposable _Strm;
	public PipeSubscription(PipeName pipe, Action<Stream> onRequest)
	{
		Pipe = pipe;
		_Strm = new PipeListener(pipe, onRequest);
	}
	public void Dispose()
	{
		_Strm.Dispose();
	}
}

