/*
 * Wraps the native libssh2 library behind the ISsh2Api interface and, during type initialization,
 * picks one of three bindings to serve every call. The 32-bit binding uses explicit cdecl calls,
 * and the x64 and ARM64 bindings each load their own build of the library. Callers go through the
 * static Api field, so session setup, authentication, channel I/O, SCP and known-hosts checks all
 * reach whichever binding matched the running process. Each binding keeps its extern declarations
 * private and exposes them only through explicit interface implementations that pass arguments
 * straight through. The only exceptions are host-key length widening on the 64-bit bindings and
 * banner reads that copy a native string. The delegates, enums and structs at the end describe
 * what native code calls back with or fills in, so their field order, widths and size indexes must
 * match the native layouts.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Static holder with no per-session state: every call takes the native session, channel or
/// known-hosts pointer it acts on, and whoever obtained such a pointer is responsible for releasing
/// it through the matching free call.
/// </summary>
internal static class Ssh2Interop
{
	/// <summary>
	/// Mode values for ChannelHandleExtendedData. 1 makes the library drop extended data such as
	/// stderr output. 2 merges it into the normal stream, so a plain read on stream 0 returns both
	/// kinds of output interleaved.
	/// </summary>
	public const int ExtendedDataIgnore = 1;
	public const int ExtendedDataMerge = 2;
	/// <summary>
	/// A stream id, not a mode: pass it as streamId to ChannelRead, ChannelWrite or ChannelFlush to
	/// address stderr, while 0 addresses the normal stream. It has the same value 1 as
	/// ExtendedDataIgnore, so the two kinds of constant cannot be told apart at run time and must
	/// each go only to the parameter they belong to.
	/// </summary>
	public const int ExtendedDataStderr = 1;

	/// <summary>
	/// Opens a channel of type "session" on a session that has already completed the handshake and
	/// authentication, and returns the channel pointer. The result is IntPtr.Zero on failure, with
	/// the cause available from SessionLastErrno. In non-blocking mode, a zero result together with
	/// the would-block error means the call has to be repeated.
	/// </summary>
	public static IntPtr CreateSession(IntPtr session)
	{
		// The type is passed with its length, 7 here, because the native side reads exactly that
		// many bytes. 262144 bytes (256 KiB) is the initial receive window, so the peer may send
		// that much before the window must grow again. 32768 bytes (32 KiB) is the largest packet
		// accepted. No extra message goes with the request, so it is null with length 0.
		return Api.ChannelOpen(session, "session", "session".Length, 262144, 32768, null, 0);
	}

	/// <summary>
	/// Chooses a binding by process bitness first: a 4-byte IntPtr means a 32-bit process, which
	/// gets the x86 binding even on a 64-bit or ARM64 machine. A 64-bit process then reads
	/// PROCESSOR_ARCHITECTURE; if it is unset, ?. yields null, the comparison fails and x64 is
	/// used. For example "arm64" upper-cases to "ARM64" and picks Arm64Bindings, while "AMD64"
	/// falls through to X64Bindings. No library is loaded here: each DllImport loads on its first
	/// call, so a missing or wrong-architecture library surfaces as an exception from the first Api
	/// call.
	/// </summary>
	private static ISsh2Api CreateApi()
	{
		if (IntPtr.Size == 4)
			return new X86Bindings();

		if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")?.ToUpper() == "ARM64")
			return new Arm64Bindings();

		return new X64Bindings();
	}

	/// <summary>
	/// Built once during type initialization and then shared by all callers and threads, which
	/// works because none of the binding classes has instance fields. Being readonly, the choice
	/// cannot change for the life of the process. If CreateApi threw, every later use of
	/// Ssh2Interop would fail with a TypeInitializationException.
	/// </summary>
	public static readonly ISsh2Api Api = CreateApi();

	/// <summary>
	/// Binding for 32-bit processes. Every import is marked Cdecl because the default DllImport
	/// convention resolves to stdcall in a 32-bit Windows process, and a convention mismatch leaves
	/// the stack unbalanced after each call. The imports are public static but the class is
	/// private, so only Ssh2Interop can reach them directly. Everyone else goes through the
	/// explicit ISsh2Api implementations further down, which are callable only through an ISsh2Api
	/// reference such as Api.
	/// </summary>
	private class X86Bindings : ISsh2Api
	{
		/// <summary>
		/// Name without extension; the runtime adds the platform's usual suffix when it searches,
		/// so on Windows the file it looks for is libssh2-x86.dll.
		/// </summary>
		private const string LibraryName = "libssh2-x86";

		/// <summary>
		/// Process-wide library setup that has to run before any session is created; flags 0 asks
		/// for the default setup, including the crypto backend, and 0 is returned on success.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_init", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_init(int flags);
		/// <summary>
		/// IntPtr.Zero for the three allocator pointers makes the library use its default
		/// allocator. context is kept with the session and later reaches callbacks as their context
		/// pointer. A zero result means no session was created.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_init_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_session_init_ex(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_free", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_free(IntPtr session);
		/// <summary>
		/// socket is the native handle of an already connected TCP socket. Native code then reads
		/// and writes that socket itself, so the managed socket object must stay open and unread
		/// for as long as the session uses it.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_handshake", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);
		/// <summary>
		/// secondsToNext receives how many seconds remain before another keepalive is due, which
		/// suits a timer that calls this again at that point.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_send", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_keepalive_send(IntPtr session, out int secondsToNext);
		/// <summary>
		/// A nonzero wantReply asks the server to answer each keepalive; interval is in seconds,
		/// and 0 switches keepalives off.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_config", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_keepalive_config(IntPtr session, int wantReply, int interval);
		/// <summary>
		/// Sets one SessionFlag option, with value 1 to enable and 0 to disable. Compress only has
		/// an effect when set before the handshake, because compression is agreed during key
		/// exchange.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_flag", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_flag(IntPtr session, SessionFlag flag, int value);
		/// <summary>
		/// CharSet.Ansi turns the strings into single-byte ANSI text, so the length arguments must
		/// count bytes after that conversion. For plain ASCII that equals string.Length, e.g.
		/// "admin" gives 5. changeCallback may be IntPtr.Zero when password-change requests are not
		/// to be handled.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_password_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_userauth_password_ex(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback);
		/// <summary>
		/// Reports 1 once an authentication step on this session has succeeded and 0 otherwise; it
		/// only reads session state and sends nothing.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_authenticated", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_userauth_authenticated(IntPtr session);
		/// <summary>
		/// Both strings are length-delimited: native code reads channelTypeLength and messageLength
		/// bytes instead of stopping at a terminator, so a null message must be paired with length
		/// 0.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_open_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_channel_open_ex(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength);
		/// <summary>
		/// No CharSet is named, and the DllImport default is ANSI, so these strings are marshaled
		/// exactly like those in imports that state CharSet.Ansi. The two lengths again count the
		/// converted bytes.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_setenv_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_setenv_ex(IntPtr channel, string name, int nameLength, string value, int valueLength);
		/// <summary>
		/// Releases the channel structure itself; after this the pointer is dangling and must not
		/// reach any other call.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_free", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_free(IntPtr channel);
		/// <summary>
		/// Sends the close request for this channel but does not release it; the pointer stays
		/// valid until ChannelFree.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_close", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_close(IntPtr channel);
		/// <summary>
		/// Starts what runs on the channel. request is the request name, such as "shell", "exec" or
		/// "subsystem", and message is its argument, such as the command line for exec. Both travel
		/// with explicit lengths; a shell request passes a null message and 0.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_process_startup", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_process_startup(IntPtr channel, string request, int requestLength, string message, int messageLength);
		/// <summary>
		/// Returns 1 once the remote side has signalled end of data on this channel and 0 before
		/// that; it reflects only what has already arrived.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_eof", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_eof(IntPtr channel);
		/// <summary>
		/// Discards unread incoming data on the chosen stream: 0 for the normal stream or
		/// ExtendedDataStderr for stderr.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_flush_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_flush_ex(IntPtr channel, int streamId);
		/// <summary>
		/// Tells the remote side nothing more will be written. A remote command that reads its
		/// input until the end needs this before it can finish.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_send_eof", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_send_eof(IntPtr channel);
		/// <summary>
		/// Waits for the remote side's own close after ChannelClose; the exit status is settled
		/// only once this has returned.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_closed", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_wait_closed(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_eof", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_wait_eof(IntPtr channel);
		/// <summary>
		/// Returns the remote exit code once it has arrived, and 0 while none has, so a 0 by itself
		/// cannot tell success from not yet known.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_get_exit_status", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_get_exit_status(IntPtr channel);
		/// <summary>
		/// buffer is raw native memory, so the caller keeps it valid for the whole call. The result
		/// is the count of bytes accepted, which can be less than length and then needs another
		/// call for the rest, or a negative error.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_write_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_write_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		/// <summary>
		/// Two imports share this entry point: this one writes into caller-supplied native memory,
		/// and the next one into a managed array. Both return the bytes read, with 0 meaning
		/// nothing arrived yet or the stream has ended, which ChannelEof can tell apart.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		/// <summary>
		/// [Out] makes the marshaler copy what native code wrote back into the array. length must
		/// not exceed buffer.Length, because native code writes up to length bytes with no idea how
		/// big the array is.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, [Out] byte[] buffer, int length);
		/// <summary>
		/// term is the terminal type name, such as "xterm", and modes is the encoded terminal-mode
		/// blob, which may be null with length 0. width and height count character cells; the pixel
		/// sizes may be 0.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_request_pty_ex(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels);
		/// <summary>
		/// Changes the size of a terminal already granted by the pty request, for instance after
		/// the local window has been resized.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_size_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_request_pty_size_ex(IntPtr channel, int width, int height, int widthPixels, int heightPixels);
		/// <summary>
		/// After a would-block result, reports which socket directions the library was waiting on:
		/// bit 1 for reading and bit 2 for writing. For example 3 means the caller should wait
		/// until the socket is ready in either direction before retrying.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_block_directions", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_block_directions(IntPtr session);
		/// <summary>
		/// Gives the error code of the most recent failure on the session, negative, or 0 if there
		/// was none. Later calls overwrite it, so it has to be read right after the call that
		/// failed.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_last_errno", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_last_errno(IntPtr session);
		/// <summary>
		/// 1 makes calls wait until they complete. 0 makes them return the would-block code
		/// instead, after which the same call must be repeated with the same arguments until it
		/// finishes.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_set_blocking", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);
		/// <summary>
		/// size is IntPtr so it is as wide as a pointer in each process, 4 bytes in this 32-bit
		/// binding and 8 in the 64-bit ones.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_alloc", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_alloc(IntPtr session, IntPtr size);
		/// <summary>
		/// Returns a pointer to the server's host key bytes and writes their count and key type. In
		/// a 32-bit process the native length is 4 bytes wide, so an int out parameter holds it
		/// exactly.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_hostkey", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_session_hostkey(IntPtr session, out int length, out int type);
		/// <summary>
		/// No CharSet is named, so the user name is marshaled as ANSI by default. The callback runs
		/// from inside this call whenever the server sends prompts, and the delegate argument stays
		/// reachable until the call returns.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_keyboard_interactive_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_userauth_keyboard_interactive_ex(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback);
		/// <summary>
		/// Opens a channel that delivers the remote file at path and fills stat with its details.
		/// The returned channel is then read until stat.Size bytes have arrived; a zero pointer
		/// means the transfer could not start.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_recv2", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_scp_recv2(IntPtr session, string path, out FileStat stat);
		/// <summary>
		/// mode carries permission bits as a plain number, e.g. octal 644 is 420 decimal. size is
		/// the exact byte count that will then be written to the returned channel, 64-bit so files
		/// over 2 GiB fit. The two times are seconds since the Unix epoch.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_send64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_scp_send64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime);
		/// <summary>
		/// mode is ExtendedDataIgnore, ExtendedDataMerge, or 0 for keeping stderr separate. It
		/// governs how incoming extended data is stored, so it belongs before the first read.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_handle_extended_data2", CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_handle_extended_data2(IntPtr channel, int mode);
		/// <summary>
		/// The library keeps the function pointer built from callback after this returns. The
		/// caller must therefore hold its own reference to the delegate for as long as the session
		/// may call it, or the garbage collector can reclaim it and a later native call would jump
		/// into released code.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_callback_set", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_session_callback_set(IntPtr session, int callbackType, DebugCallback callback);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_enable_blocking_send", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_session_enable_blocking_send(IntPtr session);
		/// <summary>
		/// A nonzero singleConnection permits only one forwarded X11 connection. A null
		/// authProtocol and authCookie leave the library to pick the protocol and generate a
		/// cookie, and screenNumber selects the display screen.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_x11_req_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_channel_x11_req_ex(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern string libssh2_session_banner_get(IntPtr session);
		/// <summary>
		/// Same native function as the import above, but it returns the raw pointer.
		/// SessionBannerGet copies the text with Marshal.PtrToStringAnsi, which leaves native
		/// memory untouched. A string return type would let the marshaler free a buffer that
		/// belongs to the session.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_session_banner_get_ptr(IntPtr session);
		/// <summary>
		/// Fills two 64-bit values through out parameters, so native code must write eight bytes at
		/// each address.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_stats_get", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_session_stats_get(IntPtr session, out long sent, out long received);
		/// <summary>
		/// publicKey is sent as is, and [In] means it is only copied toward native code. When the
		/// server wants proof of the private key, the library calls signCallback with the data to
		/// sign and hands context back unchanged.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_userauth_publickey(IntPtr session, string userName, [In] byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context);
		/// <summary>
		/// reason travels to the server as the numeric disconnect code. description is readable
		/// text and language a language tag, which may be an empty string.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_disconnect_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_session_disconnect_ex(IntPtr session, DisconnectCode reason, string description, string language);
		/// <summary>
		/// The key paths are opened by native code, so relative paths resolve against the process
		/// working directory. passphrase may be null for a key that is not encrypted.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey_fromfile_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase);
		/// <summary>
		/// Returns a pointer to comma-separated method names, e.g. "publickey,password". A null
		/// pointer comes back when there is no list, including when the server let the user in
		/// without further steps, which UserAuthenticated tells apart from an error.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_list", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_userauth_list(IntPtr session, string userName, int userNameLength);
		/// <summary>
		/// Creates an empty known-hosts collection tied to the session. Entries come from
		/// KnownHostReadFile or KnownHostAdd, and the collection must be released with
		/// KnownHostFree before the session is freed.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_init", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr libssh2_knownhost_init(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_free", CallingConvention = CallingConvention.Cdecl)]
		public static extern void libssh2_knownhost_free(IntPtr knownHosts);
		/// <summary>
		/// type selects the file format, 1 being the OpenSSH format; the result is the number of
		/// entries read or a negative error.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_readfile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_knownhost_readfile(IntPtr knownHosts, string fileName, int type);
		/// <summary>
		/// Writes every entry held in the collection to fileName in the format chosen by type, 1
		/// again meaning OpenSSH.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_writefile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_knownhost_writefile(IntPtr knownHosts, string fileName, int type);
		/// <summary>
		/// Compares keyLength bytes of key with the stored entries for host and port. The native
		/// integer result comes back typed as ButtonKind, so callers compare it against that enum's
		/// members. typeMask states how the host name and key are encoded, and knownHost may be
		/// IntPtr.Zero when the matching entry itself is not wanted.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_checkp", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern ButtonKind libssh2_knownhost_checkp(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost);
		/// <summary>
		/// Adds one entry with a comment of commentLength bytes. salt only matters for hashed host
		/// names and may be null otherwise, and store may be IntPtr.Zero when the new entry's
		/// pointer is not needed. The entry lives only in memory until KnownHostWriteFile saves it.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_addc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int libssh2_knownhost_addc(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store);

		/// <summary>
		/// Each explicit implementation below passes its arguments unchanged to the import with the
		/// same meaning; none adds checks, retries or conversions apart from the banner copy.
		/// </summary>
		int ISsh2Api.Init(int flags) { return libssh2_init(flags); }
		IntPtr ISsh2Api.SessionInitEx(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context) { return libssh2_session_init_ex(allocFunc, freeFunc, reallocFunc, context); }
		int ISsh2Api.SessionFree(IntPtr session) { return libssh2_session_free(session); }
		int ISsh2Api.SessionHandshake(IntPtr session, IntPtr socket) { return libssh2_session_handshake(session, socket); }
		int ISsh2Api.KeepAliveSend(IntPtr session, out int secondsToNext) { return libssh2_keepalive_send(session, out secondsToNext); }
		void ISsh2Api.KeepAliveConfig(IntPtr session, int wantReply, int interval) { libssh2_keepalive_config(session, wantReply, interval); }
		int ISsh2Api.SetSessionFlag(IntPtr session, SessionFlag flag, int value) { return libssh2_session_flag(session, flag, value); }
		int ISsh2Api.UserAuthPassword(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback) { return libssh2_userauth_password_ex(session, userName, userNameLength, password, passwordLength, changeCallback); }
		int ISsh2Api.UserAuthenticated(IntPtr session) { return libssh2_userauth_authenticated(session); }
		IntPtr ISsh2Api.ChannelOpen(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength) { return libssh2_channel_open_ex(session, channelType, channelTypeLength, windowSize, packetSize, message, messageLength); }
		int ISsh2Api.ChannelSetEnv(IntPtr channel, string name, int nameLength, string value, int valueLength) { return libssh2_channel_setenv_ex(channel, name, nameLength, value, valueLength); }
		int ISsh2Api.ChannelFree(IntPtr channel) { return libssh2_channel_free(channel); }
		int ISsh2Api.ChannelClose(IntPtr channel) { return libssh2_channel_close(channel); }
		int ISsh2Api.ChannelProcessStartup(IntPtr channel, string request, int requestLength, string message, int messageLength) { return libssh2_channel_process_startup(channel, request, requestLength, message, messageLength); }
		int ISsh2Api.ChannelEof(IntPtr channel) { return libssh2_channel_eof(channel); }
		int ISsh2Api.ChannelFlush(IntPtr channel, int streamId) { return libssh2_channel_flush_ex(channel, streamId); }
		int ISsh2Api.ChannelSendEof(IntPtr channel) { return libssh2_channel_send_eof(channel); }
		int ISsh2Api.ChannelWaitClosed(IntPtr channel) { return libssh2_channel_wait_closed(channel); }
		int ISsh2Api.ChannelWaitEof(IntPtr channel) { return libssh2_channel_wait_eof(channel); }
		int ISsh2Api.ChannelGetExitStatus(IntPtr channel) { return libssh2_channel_get_exit_status(channel); }
		int ISsh2Api.ChannelWrite(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_write_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRead(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		/// <summary>
		/// Picks the byte[] overload of the read import purely by the static type of buffer, so the
		/// array-copying [Out] marshaling applies here and not to ChannelRead.
		/// </summary>
		int ISsh2Api.ChannelReadBytes(IntPtr channel, int streamId, byte[] buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRequestPty(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_ex(channel, term, termLength, modes, modesLength, width, height, widthPixels, heightPixels); }
		int ISsh2Api.ChannelRequestPtySize(IntPtr channel, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_size_ex(channel, width, height, widthPixels, heightPixels); }
		int ISsh2Api.SessionBlockDirections(IntPtr session) { return libssh2_session_block_directions(session); }
		int ISsh2Api.SessionLastErrno(IntPtr session) { return libssh2_session_last_errno(session); }
		void ISsh2Api.SessionSetBlocking(IntPtr session, int blocking) { libssh2_session_set_blocking(session, blocking); }
		IntPtr ISsh2Api.Alloc(IntPtr session, IntPtr size) { return libssh2_alloc(session, size); }
		/// <summary>
		/// No widening step is needed in this binding, since the native length already fits the int
		/// out parameter in a 32-bit process.
		/// </summary>
		IntPtr ISsh2Api.SessionHostKey(IntPtr session, out int length, out int type) { return libssh2_session_hostkey(session, out length, out type); }
		int ISsh2Api.UserAuthKeyboardInteractive(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback) { return libssh2_userauth_keyboard_interactive_ex(session, userName, userNameLength, callback); }
		IntPtr ISsh2Api.ScpRecv(IntPtr session, string path, out FileStat stat) { return libssh2_scp_recv2(session, path, out stat); }
		IntPtr ISsh2Api.ScpSend64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime) { return libssh2_scp_send64(session, path, mode, size, modifiedTime, accessTime); }
		int ISsh2Api.ChannelHandleExtendedData(IntPtr channel, int mode) { return libssh2_channel_handle_extended_data2(channel, mode); }
		void ISsh2Api.SessionCallbackSet(IntPtr session, int callbackType, DebugCallback callback) { libssh2_session_callback_set(session, callbackType, callback); }
		void ISsh2Api.SessionEnableBlockingSend(IntPtr session) { libssh2_session_enable_blocking_send(session); }
		int ISsh2Api.ChannelX11Request(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber) { return libssh2_channel_x11_req_ex(channel, singleConnection, authProtocol, authCookie, screenNumber); }
		/// <summary>
		/// PtrToStringAnsi returns null for a zero pointer, so a session with no banner gives null
		/// rather than an empty string.
		/// </summary>
		string ISsh2Api.SessionBannerGet(IntPtr session) { return Marshal.PtrToStringAnsi(libssh2_session_banner_get_ptr(session)); }
		void ISsh2Api.SessionStatsGet(IntPtr session, out long sent, out long received) { libssh2_session_stats_get(session, out sent, out received); }
		int ISsh2Api.UserAuthPublicKey(IntPtr session, string userName, byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context) { return libssh2_userauth_publickey(session, userName, publicKey, publicKeyLength, signCallback, context); }
		int ISsh2Api.SessionDisconnect(IntPtr session, DisconnectCode reason, string description, string language) { return libssh2_session_disconnect_ex(session, reason, description, language); }
		int ISsh2Api.UserAuthPublicKeyFromFile(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase) { return libssh2_userauth_publickey_fromfile_ex(session, userName, userNameLength, publicKeyFile, privateKeyFile, passphrase); }
		IntPtr ISsh2Api.UserAuthList(IntPtr session, string userName, int userNameLength) { return libssh2_userauth_list(session, userName, userNameLength); }
		IntPtr ISsh2Api.KnownHostInit(IntPtr session) { return libssh2_knownhost_init(session); }
		void ISsh2Api.KnownHostFree(IntPtr knownHosts) { libssh2_knownhost_free(knownHosts); }
		int ISsh2Api.KnownHostReadFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_readfile(knownHosts, fileName, type); }
		int ISsh2Api.KnownHostWriteFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_writefile(knownHosts, fileName, type); }
		ButtonKind ISsh2Api.KnownHostCheck(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost) { return libssh2_knownhost_checkp(knownHosts, host, port, key, keyLength, typeMask, knownHost); }
		int ISsh2Api.KnownHostAdd(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store) { return libssh2_knownhost_addc(knownHosts, host, salt, key, keyLength, comment, commentLength, typeMask, store); }
	}

	/// <summary>
	/// Binding for 64-bit processes whose PROCESSOR_ARCHITECTURE is not ARM64. No calling
	/// convention is named because x64 has a single native convention, so the default already
	/// matches the library. String marshaling is the same as in the 32-bit binding.
	/// </summary>
	private class X64Bindings : ISsh2Api
	{
		/// <summary>
		/// Loaded on first use, so the x64 build must sit where the runtime searches, such as next
		/// to the application, under this name plus the platform suffix.
		/// </summary>
		private const string LibraryName = "libssh2-x64";

		[DllImport(LibraryName, EntryPoint = "libssh2_init")]
		public static extern int libssh2_init(int flags);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_init_ex")]
		public static extern IntPtr libssh2_session_init_ex(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_free")]
		public static extern int libssh2_session_free(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_handshake")]
		public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_send")]
		public static extern int libssh2_keepalive_send(IntPtr session, out int secondsToNext);
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_config")]
		public static extern void libssh2_keepalive_config(IntPtr session, int wantReply, int interval);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_flag")]
		public static extern int libssh2_session_flag(IntPtr session, SessionFlag flag, int value);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_password_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_password_ex(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_authenticated")]
		public static extern int libssh2_userauth_authenticated(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_open_ex", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_channel_open_ex(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_setenv_ex")]
		public static extern int libssh2_channel_setenv_ex(IntPtr channel, string name, int nameLength, string value, int valueLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_free")]
		public static extern int libssh2_channel_free(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_close")]
		public static extern int libssh2_channel_close(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_process_startup", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_process_startup(IntPtr channel, string request, int requestLength, string message, int messageLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_eof")]
		public static extern int libssh2_channel_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_flush_ex")]
		public static extern int libssh2_channel_flush_ex(IntPtr channel, int streamId);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_send_eof")]
		public static extern int libssh2_channel_send_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_closed")]
		public static extern int libssh2_channel_wait_closed(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_eof")]
		public static extern int libssh2_channel_wait_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_get_exit_status")]
		public static extern int libssh2_channel_get_exit_status(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_write_ex")]
		public static extern int libssh2_channel_write_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex")]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex")]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, [Out] byte[] buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_request_pty_ex(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_size_ex")]
		public static extern int libssh2_channel_request_pty_size_ex(IntPtr channel, int width, int height, int widthPixels, int heightPixels);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_block_directions")]
		public static extern int libssh2_session_block_directions(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_last_errno")]
		public static extern int libssh2_session_last_errno(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_set_blocking")]
		public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);
		[DllImport(LibraryName, EntryPoint = "libssh2_alloc")]
		public static extern IntPtr libssh2_alloc(IntPtr session, IntPtr size);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_hostkey")]
		public static extern IntPtr libssh2_session_hostkey(IntPtr session, out int length, out int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_keyboard_interactive_ex")]
		public static extern int libssh2_userauth_keyboard_interactive_ex(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback);
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_recv2", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_scp_recv2(IntPtr session, string path, out FileStat stat);
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_send64", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_scp_send64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_handle_extended_data2")]
		public static extern int libssh2_channel_handle_extended_data2(IntPtr channel, int mode);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_callback_set")]
		public static extern void libssh2_session_callback_set(IntPtr session, int callbackType, DebugCallback callback);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_enable_blocking_send")]
		public static extern void libssh2_session_enable_blocking_send(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_x11_req_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_x11_req_ex(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get", CharSet = CharSet.Ansi)]
		public static extern string libssh2_session_banner_get(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_stats_get")]
		public static extern void libssh2_session_stats_get(IntPtr session, out long sent, out long received);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_publickey(IntPtr session, string userName, [In] byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_disconnect_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_session_disconnect_ex(IntPtr session, DisconnectCode reason, string description, string language);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey_fromfile_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_list", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_userauth_list(IntPtr session, string userName, int userNameLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_init")]
		public static extern IntPtr libssh2_knownhost_init(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_free")]
		public static extern void libssh2_knownhost_free(IntPtr knownHosts);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_readfile", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_readfile(IntPtr knownHosts, string fileName, int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_writefile", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_writefile(IntPtr knownHosts, string fileName, int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_checkp", CharSet = CharSet.Ansi)]
		public static extern ButtonKind libssh2_knownhost_checkp(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_addc", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_addc(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store);

		int ISsh2Api.Init(int flags) { return libssh2_init(flags); }
		IntPtr ISsh2Api.SessionInitEx(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context) { return libssh2_session_init_ex(allocFunc, freeFunc, reallocFunc, context); }
		int ISsh2Api.SessionFree(IntPtr session) { return libssh2_session_free(session); }
		int ISsh2Api.SessionHandshake(IntPtr session, IntPtr socket) { return libssh2_session_handshake(session, socket); }
		int ISsh2Api.KeepAliveSend(IntPtr session, out int secondsToNext) { return libssh2_keepalive_send(session, out secondsToNext); }
		void ISsh2Api.KeepAliveConfig(IntPtr session, int wantReply, int interval) { libssh2_keepalive_config(session, wantReply, interval); }
		int ISsh2Api.SetSessionFlag(IntPtr session, SessionFlag flag, int value) { return libssh2_session_flag(session, flag, value); }
		int ISsh2Api.UserAuthPassword(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback) { return libssh2_userauth_password_ex(session, userName, userNameLength, password, passwordLength, changeCallback); }
		int ISsh2Api.UserAuthenticated(IntPtr session) { return libssh2_userauth_authenticated(session); }
		IntPtr ISsh2Api.ChannelOpen(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength) { return libssh2_channel_open_ex(session, channelType, channelTypeLength, windowSize, packetSize, message, messageLength); }
		int ISsh2Api.ChannelSetEnv(IntPtr channel, string name, int nameLength, string value, int valueLength) { return libssh2_channel_setenv_ex(channel, name, nameLength, value, valueLength); }
		int ISsh2Api.ChannelFree(IntPtr channel) { return libssh2_channel_free(channel); }
		int ISsh2Api.ChannelClose(IntPtr channel) { return libssh2_channel_close(channel); }
		int ISsh2Api.ChannelProcessStartup(IntPtr channel, string request, int requestLength, string message, int messageLength) { return libssh2_channel_process_startup(channel, request, requestLength, message, messageLength); }
		int ISsh2Api.ChannelEof(IntPtr channel) { return libssh2_channel_eof(channel); }
		int ISsh2Api.ChannelFlush(IntPtr channel, int streamId) { return libssh2_channel_flush_ex(channel, streamId); }
		int ISsh2Api.ChannelSendEof(IntPtr channel) { return libssh2_channel_send_eof(channel); }
		int ISsh2Api.ChannelWaitClosed(IntPtr channel) { return libssh2_channel_wait_closed(channel); }
		int ISsh2Api.ChannelWaitEof(IntPtr channel) { return libssh2_channel_wait_eof(channel); }
		int ISsh2Api.ChannelGetExitStatus(IntPtr channel) { return libssh2_channel_get_exit_status(channel); }
		int ISsh2Api.ChannelWrite(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_write_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRead(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelReadBytes(IntPtr channel, int streamId, byte[] buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRequestPty(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_ex(channel, term, termLength, modes, modesLength, width, height, widthPixels, heightPixels); }
		int ISsh2Api.ChannelRequestPtySize(IntPtr channel, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_size_ex(channel, width, height, widthPixels, heightPixels); }
		int ISsh2Api.SessionBlockDirections(IntPtr session) { return libssh2_session_block_directions(session); }
		int ISsh2Api.SessionLastErrno(IntPtr session) { return libssh2_session_last_errno(session); }
		void ISsh2Api.SessionSetBlocking(IntPtr session, int blocking) { libssh2_session_set_blocking(session, blocking); }
		IntPtr ISsh2Api.Alloc(IntPtr session, IntPtr size) { return libssh2_alloc(session, size); }
		/// <summary>
		/// Declares the length as IntPtr because the native length is a size_t, 8 bytes wide in a
		/// 64-bit process, and an int slot would give native code only 4 of the 8 bytes it writes.
		/// The explicit SessionHostKey below calls this overload.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_hostkey")]
		public static extern IntPtr libssh2_session_hostkey(IntPtr session, out IntPtr length, out int type);
		/// <summary>
		/// Returns the banner as a raw pointer so the copy into a managed string happens in
		/// SessionBannerGet without freeing session memory.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get")]
		public static extern IntPtr libssh2_session_banner_get_ptr(IntPtr session);
		/// <summary>
		/// Reads the pointer-sized length into nativeLength, then narrows it to int for the
		/// interface; any length below 2^31 passes through unchanged, e.g. 279 stays 279.
		/// </summary>
		IntPtr ISsh2Api.SessionHostKey(IntPtr session, out int length, out int type) { IntPtr nativeLength; IntPtr key = libssh2_session_hostkey(session, out nativeLength, out type); length = (int)nativeLength; return key; }
		int ISsh2Api.UserAuthKeyboardInteractive(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback) { return libssh2_userauth_keyboard_interactive_ex(session, userName, userNameLength, callback); }
		IntPtr ISsh2Api.ScpRecv(IntPtr session, string path, out FileStat stat) { return libssh2_scp_recv2(session, path, out stat); }
		IntPtr ISsh2Api.ScpSend64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime) { return libssh2_scp_send64(session, path, mode, size, modifiedTime, accessTime); }
		int ISsh2Api.ChannelHandleExtendedData(IntPtr channel, int mode) { return libssh2_channel_handle_extended_data2(channel, mode); }
		void ISsh2Api.SessionCallbackSet(IntPtr session, int callbackType, DebugCallback callback) { libssh2_session_callback_set(session, callbackType, callback); }
		void ISsh2Api.SessionEnableBlockingSend(IntPtr session) { libssh2_session_enable_blocking_send(session); }
		int ISsh2Api.ChannelX11Request(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber) { return libssh2_channel_x11_req_ex(channel, singleConnection, authProtocol, authCookie, screenNumber); }
		string ISsh2Api.SessionBannerGet(IntPtr session) { return Marshal.PtrToStringAnsi(libssh2_session_banner_get_ptr(session)); }
		void ISsh2Api.SessionStatsGet(IntPtr session, out long sent, out long received) { libssh2_session_stats_get(session, out sent, out received); }
		int ISsh2Api.UserAuthPublicKey(IntPtr session, string userName, byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context) { return libssh2_userauth_publickey(session, userName, publicKey, publicKeyLength, signCallback, context); }
		int ISsh2Api.SessionDisconnect(IntPtr session, DisconnectCode reason, string description, string language) { return libssh2_session_disconnect_ex(session, reason, description, language); }
		int ISsh2Api.UserAuthPublicKeyFromFile(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase) { return libssh2_userauth_publickey_fromfile_ex(session, userName, userNameLength, publicKeyFile, privateKeyFile, passphrase); }
		IntPtr ISsh2Api.UserAuthList(IntPtr session, string userName, int userNameLength) { return libssh2_userauth_list(session, userName, userNameLength); }
		IntPtr ISsh2Api.KnownHostInit(IntPtr session) { return libssh2_knownhost_init(session); }
		void ISsh2Api.KnownHostFree(IntPtr knownHosts) { libssh2_knownhost_free(knownHosts); }
		int ISsh2Api.KnownHostReadFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_readfile(knownHosts, fileName, type); }
		int ISsh2Api.KnownHostWriteFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_writefile(knownHosts, fileName, type); }
		ButtonKind ISsh2Api.KnownHostCheck(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost) { return libssh2_knownhost_checkp(knownHosts, host, port, key, keyLength, typeMask, knownHost); }
		int ISsh2Api.KnownHostAdd(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store) { return libssh2_knownhost_addc(knownHosts, host, salt, key, keyLength, comment, commentLength, typeMask, store); }
	}

	/// <summary>
	/// Binding for 64-bit processes on ARM64, loading the ARM64 build of the library. Its imports
	/// and forwarding match the x64 binding, including the pointer-sized host-key length. Because
	/// each binding implements ISsh2Api explicitly, the compiler rejects any of the three that
	/// lacks an interface member, so interface changes must be carried into all of them.
	/// </summary>
	private class Arm64Bindings : ISsh2Api
	{
		/// <summary>
		/// Must name the ARM64 build; loading an x64 library into an ARM64 process fails at the
		/// first call.
		/// </summary>
		private const string LibraryName = "libssh2-arm64";

		[DllImport(LibraryName, EntryPoint = "libssh2_init")]
		public static extern int libssh2_init(int flags);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_init_ex")]
		public static extern IntPtr libssh2_session_init_ex(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_free")]
		public static extern int libssh2_session_free(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_handshake")]
		public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_send")]
		public static extern int libssh2_keepalive_send(IntPtr session, out int secondsToNext);
		[DllImport(LibraryName, EntryPoint = "libssh2_keepalive_config")]
		public static extern void libssh2_keepalive_config(IntPtr session, int wantReply, int interval);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_flag")]
		public static extern int libssh2_session_flag(IntPtr session, SessionFlag flag, int value);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_password_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_password_ex(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_authenticated")]
		public static extern int libssh2_userauth_authenticated(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_open_ex", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_channel_open_ex(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_setenv_ex")]
		public static extern int libssh2_channel_setenv_ex(IntPtr channel, string name, int nameLength, string value, int valueLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_free")]
		public static extern int libssh2_channel_free(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_close")]
		public static extern int libssh2_channel_close(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_process_startup", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_process_startup(IntPtr channel, string request, int requestLength, string message, int messageLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_eof")]
		public static extern int libssh2_channel_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_flush_ex")]
		public static extern int libssh2_channel_flush_ex(IntPtr channel, int streamId);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_send_eof")]
		public static extern int libssh2_channel_send_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_closed")]
		public static extern int libssh2_channel_wait_closed(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_wait_eof")]
		public static extern int libssh2_channel_wait_eof(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_get_exit_status")]
		public static extern int libssh2_channel_get_exit_status(IntPtr channel);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_write_ex")]
		public static extern int libssh2_channel_write_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex")]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, IntPtr buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_read_ex")]
		public static extern int libssh2_channel_read_ex(IntPtr channel, int streamId, [Out] byte[] buffer, int length);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_request_pty_ex(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_request_pty_size_ex")]
		public static extern int libssh2_channel_request_pty_size_ex(IntPtr channel, int width, int height, int widthPixels, int heightPixels);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_block_directions")]
		public static extern int libssh2_session_block_directions(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_last_errno")]
		public static extern int libssh2_session_last_errno(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_set_blocking")]
		public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);
		[DllImport(LibraryName, EntryPoint = "libssh2_alloc")]
		public static extern IntPtr libssh2_alloc(IntPtr session, IntPtr size);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_hostkey")]
		public static extern IntPtr libssh2_session_hostkey(IntPtr session, out int length, out int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_keyboard_interactive_ex")]
		public static extern int libssh2_userauth_keyboard_interactive_ex(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback);
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_recv2", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_scp_recv2(IntPtr session, string path, out FileStat stat);
		[DllImport(LibraryName, EntryPoint = "libssh2_scp_send64", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_scp_send64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_handle_extended_data2")]
		public static extern int libssh2_channel_handle_extended_data2(IntPtr channel, int mode);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_callback_set")]
		public static extern void libssh2_session_callback_set(IntPtr session, int callbackType, DebugCallback callback);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_enable_blocking_send")]
		public static extern void libssh2_session_enable_blocking_send(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_channel_x11_req_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_channel_x11_req_ex(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get", CharSet = CharSet.Ansi)]
		public static extern string libssh2_session_banner_get(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_stats_get")]
		public static extern void libssh2_session_stats_get(IntPtr session, out long sent, out long received);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_publickey(IntPtr session, string userName, [In] byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_disconnect_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_session_disconnect_ex(IntPtr session, DisconnectCode reason, string description, string language);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_publickey_fromfile_ex", CharSet = CharSet.Ansi)]
		public static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase);
		[DllImport(LibraryName, EntryPoint = "libssh2_userauth_list", CharSet = CharSet.Ansi)]
		public static extern IntPtr libssh2_userauth_list(IntPtr session, string userName, int userNameLength);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_init")]
		public static extern IntPtr libssh2_knownhost_init(IntPtr session);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_free")]
		public static extern void libssh2_knownhost_free(IntPtr knownHosts);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_readfile", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_readfile(IntPtr knownHosts, string fileName, int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_writefile", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_writefile(IntPtr knownHosts, string fileName, int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_checkp", CharSet = CharSet.Ansi)]
		public static extern ButtonKind libssh2_knownhost_checkp(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost);
		[DllImport(LibraryName, EntryPoint = "libssh2_knownhost_addc", CharSet = CharSet.Ansi)]
		public static extern int libssh2_knownhost_addc(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store);

		int ISsh2Api.Init(int flags) { return libssh2_init(flags); }
		IntPtr ISsh2Api.SessionInitEx(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context) { return libssh2_session_init_ex(allocFunc, freeFunc, reallocFunc, context); }
		int ISsh2Api.SessionFree(IntPtr session) { return libssh2_session_free(session); }
		int ISsh2Api.SessionHandshake(IntPtr session, IntPtr socket) { return libssh2_session_handshake(session, socket); }
		int ISsh2Api.KeepAliveSend(IntPtr session, out int secondsToNext) { return libssh2_keepalive_send(session, out secondsToNext); }
		void ISsh2Api.KeepAliveConfig(IntPtr session, int wantReply, int interval) { libssh2_keepalive_config(session, wantReply, interval); }
		int ISsh2Api.SetSessionFlag(IntPtr session, SessionFlag flag, int value) { return libssh2_session_flag(session, flag, value); }
		int ISsh2Api.UserAuthPassword(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback) { return libssh2_userauth_password_ex(session, userName, userNameLength, password, passwordLength, changeCallback); }
		int ISsh2Api.UserAuthenticated(IntPtr session) { return libssh2_userauth_authenticated(session); }
		IntPtr ISsh2Api.ChannelOpen(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength) { return libssh2_channel_open_ex(session, channelType, channelTypeLength, windowSize, packetSize, message, messageLength); }
		int ISsh2Api.ChannelSetEnv(IntPtr channel, string name, int nameLength, string value, int valueLength) { return libssh2_channel_setenv_ex(channel, name, nameLength, value, valueLength); }
		int ISsh2Api.ChannelFree(IntPtr channel) { return libssh2_channel_free(channel); }
		int ISsh2Api.ChannelClose(IntPtr channel) { return libssh2_channel_close(channel); }
		int ISsh2Api.ChannelProcessStartup(IntPtr channel, string request, int requestLength, string message, int messageLength) { return libssh2_channel_process_startup(channel, request, requestLength, message, messageLength); }
		int ISsh2Api.ChannelEof(IntPtr channel) { return libssh2_channel_eof(channel); }
		int ISsh2Api.ChannelFlush(IntPtr channel, int streamId) { return libssh2_channel_flush_ex(channel, streamId); }
		int ISsh2Api.ChannelSendEof(IntPtr channel) { return libssh2_channel_send_eof(channel); }
		int ISsh2Api.ChannelWaitClosed(IntPtr channel) { return libssh2_channel_wait_closed(channel); }
		int ISsh2Api.ChannelWaitEof(IntPtr channel) { return libssh2_channel_wait_eof(channel); }
		int ISsh2Api.ChannelGetExitStatus(IntPtr channel) { return libssh2_channel_get_exit_status(channel); }
		int ISsh2Api.ChannelWrite(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_write_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRead(IntPtr channel, int streamId, IntPtr buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelReadBytes(IntPtr channel, int streamId, byte[] buffer, int length) { return libssh2_channel_read_ex(channel, streamId, buffer, length); }
		int ISsh2Api.ChannelRequestPty(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_ex(channel, term, termLength, modes, modesLength, width, height, widthPixels, heightPixels); }
		int ISsh2Api.ChannelRequestPtySize(IntPtr channel, int width, int height, int widthPixels, int heightPixels) { return libssh2_channel_request_pty_size_ex(channel, width, height, widthPixels, heightPixels); }
		int ISsh2Api.SessionBlockDirections(IntPtr session) { return libssh2_session_block_directions(session); }
		int ISsh2Api.SessionLastErrno(IntPtr session) { return libssh2_session_last_errno(session); }
		void ISsh2Api.SessionSetBlocking(IntPtr session, int blocking) { libssh2_session_set_blocking(session, blocking); }
		IntPtr ISsh2Api.Alloc(IntPtr session, IntPtr size) { return libssh2_alloc(session, size); }
		/// <summary>
		/// Same pointer-sized length declaration as in the x64 binding, needed for the same reason
		/// in a 64-bit ARM process.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "libssh2_session_hostkey")]
		public static extern IntPtr libssh2_session_hostkey(IntPtr session, out IntPtr length, out int type);
		[DllImport(LibraryName, EntryPoint = "libssh2_session_banner_get")]
		public static extern IntPtr libssh2_session_banner_get_ptr(IntPtr session);
		/// <summary>
		/// Narrows the native length exactly as the x64 binding does, so both 64-bit bindings
		/// report host-key lengths identically to callers.
		/// </summary>
		IntPtr ISsh2Api.SessionHostKey(IntPtr session, out int length, out int type) { IntPtr nativeLength; IntPtr key = libssh2_session_hostkey(session, out nativeLength, out type); length = (int)nativeLength; return key; }
		int ISsh2Api.UserAuthKeyboardInteractive(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback) { return libssh2_userauth_keyboard_interactive_ex(session, userName, userNameLength, callback); }
		IntPtr ISsh2Api.ScpRecv(IntPtr session, string path, out FileStat stat) { return libssh2_scp_recv2(session, path, out stat); }
		IntPtr ISsh2Api.ScpSend64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime) { return libssh2_scp_send64(session, path, mode, size, modifiedTime, accessTime); }
		int ISsh2Api.ChannelHandleExtendedData(IntPtr channel, int mode) { return libssh2_channel_handle_extended_data2(channel, mode); }
		void ISsh2Api.SessionCallbackSet(IntPtr session, int callbackType, DebugCallback callback) { libssh2_session_callback_set(session, callbackType, callback); }
		void ISsh2Api.SessionEnableBlockingSend(IntPtr session) { libssh2_session_enable_blocking_send(session); }
		int ISsh2Api.ChannelX11Request(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber) { return libssh2_channel_x11_req_ex(channel, singleConnection, authProtocol, authCookie, screenNumber); }
		string ISsh2Api.SessionBannerGet(IntPtr session) { return Marshal.PtrToStringAnsi(libssh2_session_banner_get_ptr(session)); }
		void ISsh2Api.SessionStatsGet(IntPtr session, out long sent, out long received) { libssh2_session_stats_get(session, out sent, out received); }
		int ISsh2Api.UserAuthPublicKey(IntPtr session, string userName, byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context) { return libssh2_userauth_publickey(session, userName, publicKey, publicKeyLength, signCallback, context); }
		int ISsh2Api.SessionDisconnect(IntPtr session, DisconnectCode reason, string description, string language) { return libssh2_session_disconnect_ex(session, reason, description, language); }
		int ISsh2Api.UserAuthPublicKeyFromFile(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase) { return libssh2_userauth_publickey_fromfile_ex(session, userName, userNameLength, publicKeyFile, privateKeyFile, passphrase); }
		IntPtr ISsh2Api.UserAuthList(IntPtr session, string userName, int userNameLength) { return libssh2_userauth_list(session, userName, userNameLength); }
		IntPtr ISsh2Api.KnownHostInit(IntPtr session) { return libssh2_knownhost_init(session); }
		void ISsh2Api.KnownHostFree(IntPtr knownHosts) { libssh2_knownhost_free(knownHosts); }
		int ISsh2Api.KnownHostReadFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_readfile(knownHosts, fileName, type); }
		int ISsh2Api.KnownHostWriteFile(IntPtr knownHosts, string fileName, int type) { return libssh2_knownhost_writefile(knownHosts, fileName, type); }
		ButtonKind ISsh2Api.KnownHostCheck(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost) { return libssh2_knownhost_checkp(knownHosts, host, port, key, keyLength, typeMask, knownHost); }
		int ISsh2Api.KnownHostAdd(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store) { return libssh2_knownhost_addc(knownHosts, host, salt, key, keyLength, comment, commentLength, typeMask, store); }
	}

	/// <summary>
	/// Called from native code with the server's prompts. SizeParamIndex = 4 points at promptCount,
	/// counting name as 0, so prompts and responses are each built with promptCount elements; 2
	/// prompts give two-element arrays. The callback fills Text and Length of each response, and
	/// [In][Out] copies those back to the native array on return. Text must point at memory the
	/// library may release, because the response text is handed over to it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void KeyboardInteractiveCallback(
		[MarshalAs(UnmanagedType.LPStr)] string name,
		int nameLength,
		[MarshalAs(UnmanagedType.LPStr)] string instruction,
		int instructionLength,
		int promptCount,
		[In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] KeyboardPrompt[] prompts,
		[In] [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] KeyboardResponse[] responses,
		IntPtr context);

	/// <summary>
	/// Called when a signature is needed: data holds dataLength bytes to sign, found through
	/// SizeParamIndex = 4. The result goes out through signature and signatureLength, the latter
	/// pointer-sized to match a native size_t. signature must point at memory the library can free
	/// after sending it. Returning 0 reports success and any other value fails the attempt.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate int PublicKeySignCallback(
		IntPtr session,
		out IntPtr signature,
		out IntPtr signatureLength,
		[In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] data,
		int dataLength,
		IntPtr context);

	/// <summary>
	/// Reason numbers carried in the SSH disconnect message. The values are fixed by the protocol
	/// and the peer reads them as numbers, so members must keep their values if renamed or
	/// reordered.
	/// </summary>
	public enum DisconnectCode : int
	{
		HostNotAllowedToConnect = 1,
		ProtocolError = 2,
		KeyExchangeFailed = 3,
		Reserved = 4,
		MacError = 5,
		CompressionError = 6,
		ServiceNotAvailable = 7,
		ProtocolVersionNotSupported = 8,
		HostKeyNotVerifiable = 9,
		ConnectionLost = 10,
		/// <summary>
		/// The usual reason to send for an orderly close that the client itself chose to make.
		/// </summary>
		ByApplication = 11,
		TooManyConnections = 12,
		AuthCancelledByUser = 13,
		NoMoreAuthMethodsAvailable = 14,
		IllegalUserName = 15,
	}

	/// <summary>
	/// message is copied into a managed string before the delegate runs, so the native text does
	/// not have to outlive the call; messageLength gives its native byte count. alwaysDisplay and
	/// context arrive as raw pointers and are not interpreted here.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void DebugCallback(IntPtr session, IntPtr alwaysDisplay, [MarshalAs(UnmanagedType.LPStr)] string message, int messageLength, IntPtr context);

	/// <summary>
	/// Contract shared by the three bindings, named after the native functions they forward to.
	/// Calls that report success or failure use 0 or a count for success and negative error codes
	/// for failure, and pointer results are IntPtr.Zero on failure. Handles are bare native
	/// pointers with no ownership tracking, so each must be freed once and never used afterwards.
	/// </summary>
	public interface ISsh2Api
	{
		/// <summary>
		/// Runs before SessionInitEx; further sessions can be created afterwards without calling it
		/// again.
		/// </summary>
		int Init(int flags);
		IntPtr SessionInitEx(IntPtr allocFunc, IntPtr freeFunc, IntPtr reallocFunc, IntPtr context);
		/// <summary>
		/// Anything created from the session, such as channels and known-hosts collections, has to
		/// be freed first. The server only sees an orderly close if SessionDisconnect was sent
		/// before this.
		/// </summary>
		int SessionFree(IntPtr session);
		/// <summary>
		/// Follows SessionInitEx and any SetSessionFlag calls, and must complete before
		/// authentication or any channel can be opened.
		/// </summary>
		int SessionHandshake(IntPtr session, IntPtr socket);
		int KeepAliveSend(IntPtr session, out int secondsToNext);
		void KeepAliveConfig(IntPtr session, int wantReply, int interval);
		int SetSessionFlag(IntPtr session, SessionFlag flag, int value);
		/// <summary>
		/// Returns 0 once the server accepts the password. In non-blocking mode it may need
		/// repeating until it stops returning the would-block code.
		/// </summary>
		int UserAuthPassword(IntPtr session, string userName, int userNameLength, string password, int passwordLength, IntPtr changeCallback);
		int UserAuthenticated(IntPtr session);
		/// <summary>
		/// Only succeeds after authentication; the window and packet sizes bound how much the peer
		/// may send before the window is enlarged.
		/// </summary>
		IntPtr ChannelOpen(IntPtr session, string channelType, int channelTypeLength, int windowSize, int packetSize, string message, int messageLength);
		int ChannelSetEnv(IntPtr channel, string name, int nameLength, string value, int valueLength);
		int ChannelFree(IntPtr channel);
		int ChannelClose(IntPtr channel);
		int ChannelProcessStartup(IntPtr channel, string request, int requestLength, string message, int messageLength);
		int ChannelEof(IntPtr channel);
		int ChannelFlush(IntPtr channel, int streamId);
		/// <summary>
		/// An orderly end of a command channel is ChannelSendEof, ChannelWaitEof, ChannelClose,
		/// ChannelWaitClosed, then ChannelGetExitStatus, and finally ChannelFree.
		/// </summary>
		int ChannelSendEof(IntPtr channel);
		int ChannelWaitClosed(IntPtr channel);
		int ChannelWaitEof(IntPtr channel);
		int ChannelGetExitStatus(IntPtr channel);
		/// <summary>
		/// The count returned may be smaller than length; the rest has to be sent with further
		/// calls starting at the first unsent byte.
		/// </summary>
		int ChannelWrite(IntPtr channel, int streamId, IntPtr buffer, int length);
		int ChannelRead(IntPtr channel, int streamId, IntPtr buffer, int length);
		/// <summary>
		/// Same read as ChannelRead, but into a managed array that the marshaler fills for the
		/// caller.
		/// </summary>
		int ChannelReadBytes(IntPtr channel, int streamId, byte[] buffer, int length);
		int ChannelRequestPty(IntPtr channel, string term, int termLength, string modes, int modesLength, int width, int height, int widthPixels, int heightPixels);
		int ChannelRequestPtySize(IntPtr channel, int width, int height, int widthPixels, int heightPixels);
		/// <summary>
		/// Meaningful only after a call has returned the would-block code; the caller waits on the
		/// reported socket directions before repeating that call.
		/// </summary>
		int SessionBlockDirections(IntPtr session);
		int SessionLastErrno(IntPtr session);
		void SessionSetBlocking(IntPtr session, int blocking);
		IntPtr Alloc(IntPtr session, IntPtr size);
		/// <summary>
		/// length and type describe the bytes at the returned pointer, which lives inside the
		/// session, so the bytes must be copied out before the session is freed.
		/// </summary>
		IntPtr SessionHostKey(IntPtr session, out int length, out int type);
		int UserAuthKeyboardInteractive(IntPtr session, string userName, int userNameLength, KeyboardInteractiveCallback callback);
		/// <summary>
		/// The FileStat filled here gives the exact number of bytes to read from the returned
		/// channel.
		/// </summary>
		IntPtr ScpRecv(IntPtr session, string path, out FileStat stat);
		IntPtr ScpSend64(IntPtr session, string path, int mode, long size, int modifiedTime, int accessTime);
		int ChannelHandleExtendedData(IntPtr channel, int mode);
		void SessionCallbackSet(IntPtr session, int callbackType, DebugCallback callback);
		void SessionEnableBlockingSend(IntPtr session);
		int ChannelX11Request(IntPtr channel, int singleConnection, string authProtocol, string authCookie, int screenNumber);
		/// <summary>
		/// Text the server sent ahead of key exchange, or null when none is available.
		/// </summary>
		string SessionBannerGet(IntPtr session);
		void SessionStatsGet(IntPtr session, out long sent, out long received);
		int UserAuthPublicKey(IntPtr session, string userName, byte[] publicKey, int publicKeyLength, PublicKeySignCallback signCallback, IntPtr context);
		int SessionDisconnect(IntPtr session, DisconnectCode reason, string description, string language);
		int UserAuthPublicKeyFromFile(IntPtr session, string userName, int userNameLength, string publicKeyFile, string privateKeyFile, string passphrase);
		/// <summary>
		/// The returned text stays inside the session and is read from the pointer with an ANSI
		/// string copy.
		/// </summary>
		IntPtr UserAuthList(IntPtr session, string userName, int userNameLength);
		IntPtr KnownHostInit(IntPtr session);
		void KnownHostFree(IntPtr knownHosts);
		int KnownHostReadFile(IntPtr knownHosts, string fileName, int type);
		int KnownHostWriteFile(IntPtr knownHosts, string fileName, int type);
		/// <summary>
		/// The result compares against ButtonKind members; the host string and port identify the
		/// entry being looked up.
		/// </summary>
		ButtonKind KnownHostCheck(IntPtr knownHosts, string host, int port, IntPtr key, int keyLength, int typeMask, IntPtr knownHost);
		int KnownHostAdd(IntPtr knownHosts, string host, string salt, IntPtr key, int keyLength, string comment, int commentLength, int typeMask, IntPtr store);
	}

	/// <summary>
	/// Natively a pointer followed by a 32-bit length, so the struct is 8 bytes in a 32-bit process
	/// and 16 in a 64-bit one after padding. Length counts the bytes at Text, and no terminator is
	/// needed.
	/// </summary>
	public struct KeyboardResponse
	{
		public IntPtr Text;
		public int Length;
	}

	/// <summary>
	/// Field order and widths decide where native code's values land, so nothing here may be
	/// reordered or resized. With sequential layout and 8-byte alignment for the 64-bit fields, the
	/// offsets are 0 Device, 4 Inode, 6 Mode, 8 LinkCount, 10 UserId, 12 GroupId, 16 RawDevice, 24
	/// Size, 32 AccessTime, 40 ModifiedTime and 48 ChangeTime, 56 bytes in all.
	/// </summary>
	public struct FileStat
	{
		public uint Device;
		public ushort Inode;
		/// <summary>
		/// Holds file-type and permission bits together. Masking with octal 777 (511) keeps only
		/// the permissions, e.g. 33188 becomes 420, which is octal 644.
		/// </summary>
		public ushort Mode;
		public short LinkCount;
		public short UserId;
		public short GroupId;
		public uint RawDevice;
		/// <summary>
		/// Byte length of the remote file as a signed 64-bit value; a transfer is complete once
		/// this many bytes have been read.
		/// </summary>
		public long Size;
		/// <summary>
		/// This and the next two times are seconds since the Unix epoch, held as unsigned 64-bit
		/// values.
		/// </summary>
		public ulong AccessTime;
		public ulong ModifiedTime;
		public ulong ChangeTime;
	}

	/// <summary>
	/// Prompt text arrives as a pointer plus a byte count, so it is read using Length, e.g.
	/// Marshal.PtrToStringAnsi(Text, Length), rather than relying on a terminator. The struct is 12
	/// bytes in a 32-bit process and 16 in a 64-bit one.
	/// </summary>
	public struct KeyboardPrompt
	{
		public IntPtr Text;
		public int Length;
		/// <summary>
		/// Echo is a single byte natively; without I1 a bool field marshals as a 4-byte value,
		/// which would change the struct size and shift every later array element. Nonzero means
		/// the typed answer may be shown.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool Echo;
	}

	/// <summary>
	/// Values given to SetSessionFlag; each member is one native option number, not a bit to
	/// combine with the others.
	/// </summary>
	public enum SessionFlag : int
	{
		/// <summary>
		/// Lets SIGPIPE from socket writes reach the process instead of being suppressed; it only
		/// matters on systems that raise that signal.
		/// </summary>
		SigPipe = 1,
		/// <summary>
		/// Asks for compression during key exchange, so it takes effect only if set before the
		/// handshake and the server agrees.
		/// </summary>
		Compress = 2,
	}
}
