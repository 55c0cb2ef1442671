/*
 * Runs one SSH connection attempt at a time for a host interface. The steps are: resolve the
 * server or proxy, open TCP (optionally through an HTTP CONNECT proxy), handshake, check the host
 * key against KnownHostsStore, authenticate, optionally install a generated public key, then hand
 * the session to the host. The work runs on a new thread (ConnectInBackground) or on the caller's
 * thread (Connect). Both first dispose the previous ConnectionState, whose cancel event and socket
 * let Disconnect interrupt an attempt. When the dispatcher doesn't run synchronously, reporting
 * and key checks go through it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using ManagedLibSSH2.Connections;

public class SessionConnector : IDisposable
{
	ConnectionState m_CurrentConnection;
	readonly TaskDispatcher m_UI;
	readonly IConnectorHost m_Client;
	readonly ILogger2 m_Logger;
	public SessionConnector(IConnectorHost cli, ILogger2 logger = null)
	{
		m_UI = cli.Dispatcher;
		m_Client = cli;
		m_Logger = logger;
	}

	/// <summary>
	/// True when the dispatcher doesn't run synchronously; the reporting and key-checking methods
	/// then re-invoke themselves through it instead of calling the host directly.
	/// </summary>
	bool OnUI()
	{
		return !m_UI.RunsSynchronously;
	}

	#region IDisposable Members

	public void Dispose()
	{
		Disconnect();
	}
	#endregion

	void ReportSuccess(ThreadedSshSession session, SSHConnectionSettings connectionSettings)
	{
		if (OnUI())
			m_UI.InvokeOrDispatch(() => ReportSuccess(session, connectionSettings), ViewMode.Default);
		else
		{
			connectionSettings.UpdateLastConnectionTime();
			m_Client.OnConnected(this, session, connectionSettings);
			// Once the host has the session, the state drops its TcpClient reference, so a later
			// Disconnect won't close the socket the session now uses.
			if (m_CurrentConnection != null)
				m_CurrentConnection.DetachClient();
		}
	}

	/// <summary>
	/// Each status carries its ConnectionState, so messages from an attempt that Disconnect has
	/// cancelled are dropped.
	/// </summary>
	void ReportStatus(ConnectionState conn, string text, Exception ex = null)
	{
		if (OnUI())
			m_UI.InvokeOrDispatch(() => ReportStatus(conn, text, ex), ViewMode.Default);
		else
		{
			if (conn.IsCancelled)
				return;	//Erroneously tried to access disposed SSHObject
			m_Client.OnStatus(this, text, ex);
		}
	}

	public enum PromptKind
	{
		Confirm = 0,
	}

	void Prompt(PromptKind kind, string text, out bool result)
	{
		result = m_UI.RunSilently(() => m_Client.ConfirmKeyPrompt(this, kind, text));
	}
	bool Prompt(PromptKind kind, string text)
	{
		// ret starts false, and that is the answer returned if the lambda never assigns it.
		bool ret = false;
		m_UI.RunSilently(() => Prompt(kind, text, out ret));
		return ret;
	}

	/// <summary>
	/// Loops until authentication succeeds, the user cancels (OperationCanceledException) or the
	/// type isn't handled. A failed method may switch settings.AuthenticationType, and the loop
	/// then retries with the new type. TryBlank becomes true when public-key auth falls back to a
	/// password, so ConnectTCP later installs a generated key.
	/// </summary>
	void AuthenticateRecursive(SshSession session, SSHConnectionSettings settings, string password, ref bool TryBlank)
	{
		bool retryingPassword = false;
		for (; ; )
		{
			switch (settings.AuthenticationType)
			{
				case AuthType.PublicKey:
					KeyFactory factory = KeyFactory.Default;
					bool authenticated = session.AuthenticateWithKeys(settings.UserName, factory.Create(KeyExtensions.WithFallback(settings.KeyType, PublicKeyType.RSA), true));
					// With KeyType Auto the RSA key is tried first and then DSA, and the type that
					// works is stored back into settings.KeyType.
					if (settings.KeyType == PublicKeyType.Auto && authenticated)
						settings.KeyType = PublicKeyType.RSA;
					if (!authenticated && settings.KeyType == PublicKeyType.Auto)
					{
						authenticated = session.AuthenticateWithKeys(settings.UserName, factory.Create(PublicKeyType.DSA, true));
						if (authenticated)
							settings.KeyType = PublicKeyType.DSA;
					}
					if (authenticated)
						return;
					if (!Prompt(PromptKind.Confirm, "Cannot authenticate using public key. Enter a password instead?"))
						throw new OperationCanceledException();
					settings.AuthenticationType = AuthType.Password;
					TryBlank = true;
					break;
				case AuthType.OpenSSHKey:
					bool requiresPassword = false;
					if (session.AuthenticateWithKeyFile(settings.UserName, out requiresPassword, settings.ExplicitKeyFile, password))
						return;
					// When the key file needs a passphrase the host is asked for it (forKeyFile
					// true) and the loop retries the same key file with it.
					if (requiresPassword)
					{
						bool ret = m_UI.RunSilently(() => m_Client.PromptCredentials(this, settings, ref password, true));
						if (!ret)
							throw new OperationCanceledException();
					}
					else
					{
						if (!Prompt(PromptKind.Confirm, "Cannot authenticate using OpenSSH key. Enter password instead?"))
							throw new OperationCanceledException();
						settings.AuthenticationType = AuthType.Password;
					}
					break;
				case AuthType.Password:
					// A saved password is decrypted only when none was passed in; if decryption
					// fails, password stays null and an empty string is sent.
					if (password == null && settings.EncryptedSavedPassword != null)
						try
						{
							password = PasswordProtector.DecryptPassword(settings.EncryptedSavedPassword, "com.dravidor.smartty.passwords");
						}
						catch
						{
						}
					if (session.Authenticate(settings.UserName, password ?? ""))
					{
						// The stored encrypted password is refreshed only when one was saved and a
						// password entered after a failed attempt succeeded, so the new password
						// replaces the old one.
						if (retryingPassword)
							if (settings.EncryptedSavedPassword != null)
								if (password != null)
								{
									settings.EncryptedSavedPassword = PasswordProtector.EncryptPassword(password, "com.dravidor.smartty.passwords");
									settings.Save();
								}
						return;
					}
					bool ok = m_UI.RunSilently(() => m_Client.PromptCredentials(this, settings, ref password, false));
					if (!ok)
						throw new OperationCanceledException();
					retryingPassword = true;
					break;
				default:
					return;
			}
		}
	}

	/// <summary>
	/// Builds a lowercase hex MD5 fingerprint of the host key blob, with colons between bytes, and
	/// lets the host accept or reject it. If there is no blob or hashing fails, the host receives a
	/// null fingerprint.
	/// </summary>
	private bool CheckKey(SSHConnectionSettings settings, SshSession.PublicKeyInfo ki)
	{
		if (OnUI())
			return m_UI.RunSilently(() => CheckKey(settings, ki));
		string fingerprint = null;
		try
		{
			if (ki != null && ki.Blob != null)
			{
				var md5prov = new MD5CryptoServiceProvider();
				byte[] bytes = md5prov.ComputeHash(ki.Blob);
				if (bytes != null)
				{
					StringBuilder sb = new StringBuilder();
					foreach (byte b in bytes)
						sb.AppendFormat("{0:x2}:", b);
					// Drops the trailing colon: 16 bytes give 16 "xx:" groups, 48 characters
					// trimmed to 47.
					sb.Remove(sb.Length - 1, 1);
					fingerprint = sb.ToString();
				}
			}
		}
		catch
		{
		}
		return m_Client.ValidateHostKeyFingerprint(this, settings, fingerprint);
	}

	private bool PromptKeyMismatch(SSHConnectionSettings settings, SshSession.PublicKeyInfo ki, string reason)
	{
		// A mismatch is accepted without asking when the settings suppress the warning.
		if (settings.SuppressKeyMismatchWarning)
			return true;

		if (OnUI())
			return m_UI.RunSilently(() => PromptKeyMismatch(settings, ki, reason));
		return m_Client.OnKeyMismatch(this, settings, ki, reason);
	}

	/// <summary>
	/// IP literals skip DNS. Otherwise the wait ends on lookup completion or the cancel event; if
	/// cancellation wins, r isn't completed and an exception ends the attempt.
	/// </summary>
	IPAddress[] HandleHostNameLookup(string serv, ConnectionState conn)
	{
		IPAddress ip;
		if (IPAddress.TryParse(serv, out ip))
			return new IPAddress[] { ip };

		ReportStatus(conn, "Looking up host...");
		IAsyncResult r = Dns.BeginGetHostEntry(serv, null, null);
		WaitHandle.WaitAny(new WaitHandle[] { r.AsyncWaitHandle, conn.CancelEvent });
		if(!r.IsCompleted)
		throw new Exception("Cannot lookup host address");
		return Dns.EndGetHostEntry(r).AddressList;
	}

	/// <summary>
	/// Every failure, cancellation included, is reported as an "Error" status, the session is
	/// disposed and null is returned, so Connect's callers get null instead of an exception.
	/// </summary>
	ThreadedSshSession ConnectTCP(SSHConnectionSettings connectionSettings, string password, ConnectionState conn, bool TryBlank, bool BypassKeyCheck = false)
	{
		ThreadedSshSession ret = null;
		try
		{
			int port = 22;

			string host = connectionSettings.HostName;
			// A suffix after the first colon overrides port 22 only if it parses as an integer;
			// e.g. "host:2222" gives host "host" and port 2222, while "fe80::1" keeps port 22 and
			// the full string.
			int n = host.IndexOf(':');

			int parsedPort;
			if (n != -1 && int.TryParse(host.Substring(n + 1), out parsedPort))
			{
				port = parsedPort;
				host = host.Substring(0, n);
			}

			if(string.IsNullOrEmpty(connectionSettings.ProxyServer))
			{
				var ips = HandleHostNameLookup(host, conn);
				ReportStatus(conn, "Connecting...");
				conn.ConnectTo(ips, port);
			}
			else
			{
				var ips = HandleHostNameLookup(connectionSettings.ProxyServer, conn);

				ReportStatus(conn, "Connecting...");
				conn.ConnectTo(ips, connectionSettings.ProxyPort);
                string proxyAuth = connectionSettings.ProxyAuth;
				string realm;
				// On a 407 the host is asked for credentials for the reported realm, a new TCP
				// connection to the proxy is opened and CONNECT is sent again; declining cancels.
				while(!HandleProxyConnect(conn, port, host, proxyAuth, out realm))
				{
					ReportStatus(conn, "Reconnecting...");
					if(m_UI.RunSilently(() => m_Client.PromptProxyAuth(this, realm, ref proxyAuth)))
						conn.ConnectTo(ips, connectionSettings.ProxyPort);
					else
						throw new OperationCanceledException();
				}
			}
			ReportStatus(conn, "Handshaking...");
			ret = new ThreadedSshSession(conn.GetSocket(), connectionSettings.HostName, 22, connectionSettings.EnableCompression, connectionSettings.EnableOnTheFlyTAR, m_Logger);

			ReportStatus(conn, "Checking key...");
			var ki = ret.GetHostKey();

			if (!connectionSettings.BypassHostKeyCheck)
			{
				// Known keys are looked up by the full HostName setting, including any port
				// suffix. An unknown host is recorded once its fingerprint is accepted or
				// BypassKeyCheck is set. A changed type or blob needs confirmation before the new
				// key replaces the stored one.
				KnownHostsStore khf = new KnownHostsStore();
				var khr = khf.FindKnownHost(connectionSettings.HostName);
				if (khr == null)
				{
					if (BypassKeyCheck || CheckKey(connectionSettings, ki))
					{
						khf.Remember(connectionSettings.HostName, ki);
						khf.Save();
					}
					else
						throw new OperationCanceledException();
				}
				else
				{
					byte[] b1 = Convert.FromBase64String(khr.KeyBase64);
					if (khr.KeyType != ki.Algorithm || !PasswordProtector.BytesEqual(b1, ki.Blob))
					{
						string reason = null;
						// reason stays null when only the blob changed.
						if (khr.KeyType != ki.Algorithm)
							reason = "Key type changed from " + khr.KeyType + " to " + ki.Algorithm;
						if (PromptKeyMismatch(connectionSettings, ki, reason))
						{
							khf.Remember(connectionSettings.HostName, ki);
							khf.Save();
						}
						else
							throw new OperationCanceledException();
					}
				}
			}

			ReportStatus(conn, "Authenticating...");
			AuthenticateRecursive(ret, connectionSettings, password, ref TryBlank);

			// TryBlank installs this machine's generated public key, labelled user@machine, into
			// authorized_keys unless it is already there, and switches the settings to public-key
			// auth.
			if (TryBlank)
			{
				var alg = KeyFactory.Default.Create(KeyExtensions.WithFallback(connectionSettings.KeyType, PublicKeyType.RSA), true);
				ReportStatus(conn, "Configuring...");
				if (!AuthorizedKeys.IsKeyAuthorized(ret, alg.GetPublicBlob()))
					AuthorizedKeys.AppendKey(ret, KeyExtensions.FormatAuthorizedKey(alg, Environment.UserName + "@" + Environment.MachineName));

				connectionSettings.AuthenticationType = AuthType.PublicKey;
			}

			// An interval of zero leaves keepalive unset.
			if (connectionSettings.KeepaliveInterval != 0)
				ret.SetKeepAlive(connectionSettings.KeepaliveInterval, false);
			ReportSuccess(ret, connectionSettings);
		}
		catch (Exception ex)
		{
			ReportStatus(conn, "Error", ex);
			DisposeHelper.Dispose(ref ret);
		}
		return ret;
	}

	/// <summary>
	/// Sends an HTTP CONNECT for host:port, with Basic credentials (base64 of proxyAuth's UTF-8
	/// bytes) when proxyAuth is set, then reads the reply headers. Returns false on 407, passing
	/// any quoted realm out in newProxyAuth. Returns true on any 2xx and throws on anything else.
	/// </summary>
	private bool HandleProxyConnect(ConnectionState conn, int port, string host, string proxyAuth, out string newProxyAuth)
	{
		ReportStatus(conn, "HTTP CONNECT...");

		if (!string.IsNullOrEmpty(proxyAuth))
			proxyAuth = string.Format("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(proxyAuth)));
		else
			proxyAuth = "";

		string connectHeader = string.Format("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n{2}\r\n", host, port, proxyAuth);
		conn.GetSocket().Send(Encoding.UTF8.GetBytes(connectHeader));

		//Ugly, but we don't really expect any incoming data, so should be ok
		List<byte> packet = new List<byte>();
		// Reads one byte at a time so nothing past the blank line ending the headers is taken from
		// the socket, leaving the following SSH stream intact.
		byte[] buf = new byte[1];
		byte[] terminator = new byte[] { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
		int terminatorPhase = 0;
		while (true)
		{
			if (conn.GetSocket().Receive(buf) < 1)
				break;

			packet.Add(buf[0]);

			// terminatorPhase counts how many bytes of \r\n\r\n have matched in a row; a byte that
			// doesn't match sets it back to 0.
			if (buf[0] == terminator[terminatorPhase])
			{
				terminatorPhase++;
				if (terminatorPhase >= terminator.Length)
					break;
			}
			else
				terminatorPhase = 0;
		}

		string[] lines = Encoding.UTF8.GetString(packet.ToArray()).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		if (lines.Length < 1)
			throw new Exception("Unrecognized reply from proxy");

		newProxyAuth = null;
		foreach(var line in lines)
		{
			string prox = "Proxy-Authenticate:".ToLower();
			if (line.ToLower().StartsWith(prox))
			{
				string realm = line.Substring(prox.Length).Trim();
				var re = new Regex(@"realm[ \t]*=[ \t]*""([^""]+)""", RegexOptions.IgnoreCase);
				var m = re.Match(realm);
				if (m.Success)
					newProxyAuth = m.Groups[1].ToString();
			}
		}

		// The status code comes from the first line; e.g. "HTTP/1.1 407 Proxy Authentication
		// Required" gives 407.
		Regex reg = new Regex("^HTTP/[0-9\\.]+ ([0-9]+) .*$");
		var mm = reg.Match(lines[0]);
		if (!mm.Success)
			throw new Exception(lines[0]);
		int status = int.Parse(mm.Groups[1].ToString());
		if (status == 407)
			return false;
		else if(status / 100 != 2)
			throw new Exception(lines[0]);
		return true;
	}

	/// <summary>
	/// Returns at once; the outcome reaches the host through its callbacks from the worker thread.
	/// </summary>
	public void ConnectInBackground(SSHConnectionSettings connectionSettings, string password, bool TryBlank)
	{
		Disconnect();

		ConnectionState conn = m_CurrentConnection = new ConnectionState();
		
		conn.Worker = new Thread(new ThreadStart(() => { ConnectTCP(connectionSettings, password, conn, TryBlank, false); }));
		conn.Worker.Start();
	}

	/// <summary>
	/// BypassKeyCheck stores an unknown host key without asking; a known key that has changed still
	/// goes through the mismatch check.
	/// </summary>
	public ThreadedSshSession Connect(SSHConnectionSettings connectionSettings, string password, bool TryBlank, bool BypassKeyCheck)
	{
		Disconnect();
		ConnectionState conn = m_CurrentConnection = new ConnectionState();

		return ConnectTCP(connectionSettings, password, conn, TryBlank, BypassKeyCheck);
	}

	
	/// <summary>
	/// Disposing the state wakes lookup waits, closes the socket and ends the worker thread.
	/// </summary>
	public void Disconnect()
	{
		DisposeHelper.Dispose(ref m_CurrentConnection);
	}

	/// <summary>
	/// Holds one attempt's socket, worker thread and cancel signal; disposing it is how an attempt
	/// is cancelled.
	/// </summary>
	class ConnectionState : IDisposable
	{
		public Thread Worker;
		TcpClient m_TcpClient;
		public bool IsCancelled;
		public EventWaitHandle CancelEvent = new ManualResetEvent(false);

		public Socket GetSocket()
		{
			if (m_TcpClient != null)
				return m_TcpClient.Client;
			return null;
		}

		/// <summary>
		/// Any earlier socket, such as the proxy connection before a 407 retry, is closed first;
		/// the new TcpClient uses the first address's family and Connect tries the addresses in
		/// turn.
		/// </summary>
		public void ConnectTo(IPAddress[] addresses, int port)
		{
			if (addresses == null || addresses.Length == 0)
				throw new Exception("Cannot connect to a host with no IP address");
			if (m_TcpClient != null)
				m_TcpClient.Close();
			m_TcpClient = new TcpClient(addresses[0].AddressFamily);
			m_TcpClient.Connect(addresses, port);
		}

		/// <summary>
		/// The flag and event are set first so status reports stop and lookups wake, then closing
		/// the socket interrupts blocking I/O, and the worker gets 500 ms to finish before Abort.
		/// </summary>
		public void Dispose()
		{
			IsCancelled = true;
			if (CancelEvent != null)
				CancelEvent.Set();
			if (m_TcpClient != null)
			{
				m_TcpClient.Close();
				m_TcpClient = null;
			}
			if (Worker != null)
			{
				if (!Worker.Join(500))
				{
					Worker.Abort();
					Worker.Join();
				}
				Worker = null;
			}
			if (CancelEvent != null)
			{
				CancelEvent.Close();
				CancelEvent = null;
			}
		}

		/// <summary>
		/// Leaves the socket open for the session that now owns it, so Dispose won't close it.
		/// </summary>
		public void DetachClient()
		{
			m_TcpClient = null;
		}
	}

	/// <summary>
	/// Each bool-returning method returns true to go on and false to cancel the attempt.
	/// </summary>
	public interface IConnectorHost
	{
		TaskDispatcher Dispatcher { get; }
		void OnStatus(SessionConnector sender, string text, Exception ex);
		void OnConnected(SessionConnector sender, ThreadedSshSession session, SSHConnectionSettings settings);
		bool PromptCredentials(SessionConnector sender, SSHConnectionSettings settings, ref string password, bool forKeyFile);
		bool PromptProxyAuth(SessionConnector sender, string realm, ref string proxyAuth);
		bool ConfirmKeyPrompt(SessionConnector sender, PromptKind kind, string text);
		bool ValidateHostKeyFingerprint(SessionConnector sender, SSHConnectionSettings settings, string fingerprint);
		bool OnKeyMismatch(SessionConnector sender, SSHConnectionSettings settings, SshSession.PublicKeyInfo key, string reason);
	}
}
