using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ManagedLibSSH2.Connections;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	/// <summary>
	/// The test is the caller of SessionConnector and answers its prompts as its IConnectorHost.
	/// It runs apart from SshHelperTests: both make the program's keys (KeyFactory.Default) on
	/// first use.
	/// </summary>
	[Collection("ProgramKeys")]
	public class SessionConnectorTests : IClassFixture<SshServerFixture>, SessionConnector.IConnectorHost
	{
		readonly SshServerFixture _Server;
		readonly List<string> _Fingerprints = new List<string>();
		readonly List<Exception> _Errors = new List<Exception>();
		ThreadedSshSession _Connected;
		bool _AcceptChangedKey;
		int _Mismatches;

		public SessionConnectorTests(SshServerFixture server) => _Server = server;

		TaskDispatcher SessionConnector.IConnectorHost.Dispatcher { get; } = new SynchronousDispatcher(null);
		void SessionConnector.IConnectorHost.OnStatus(SessionConnector sender, string text, Exception ex)
		{
			if (ex != null)
				_Errors.Add(ex);
		}
		void SessionConnector.IConnectorHost.OnConnected(SessionConnector sender, ThreadedSshSession session, SSHConnectionSettings settings) => _Connected = session;
		bool SessionConnector.IConnectorHost.PromptCredentials(SessionConnector sender, SSHConnectionSettings settings, ref string password, bool forKeyFile) => false;
		bool SessionConnector.IConnectorHost.PromptProxyAuth(SessionConnector sender, string realm, ref string proxyAuth) => false;
		bool SessionConnector.IConnectorHost.ConfirmKeyPrompt(SessionConnector sender, SessionConnector.PromptKind kind, string text) => false;
		bool SessionConnector.IConnectorHost.ValidateHostKeyFingerprint(SessionConnector sender, SSHConnectionSettings settings, string fingerprint)
		{
			_Fingerprints.Add(fingerprint);
			return true;
		}
		bool SessionConnector.IConnectorHost.OnKeyMismatch(SessionConnector sender, SSHConnectionSettings settings, SshSession.PublicKeyInfo key, string reason)
		{
			_Mismatches++;
			return _AcceptChangedKey;
		}

		string Host => "127.0.0.1:" + _Server.Port;

		/// <summary>
		/// portable.txt beside the program keeps its data (KnownHosts.xml) beside it.
		/// </summary>
		static void KeepProgramDataBesideIt()
		{
			string programFolder = Path.GetDirectoryName(typeof(SessionConnector).Assembly.Location);
			File.WriteAllText(Path.Combine(programFolder, "portable.txt"), "");
			File.Delete(Path.Combine(programFolder, "PortableSettings", "KnownHosts.xml"));
		}

		[Fact]
		public void SavedConnectionLogsInWithTheProgramsKeyAfterTheHostKeyCheck()
		{
			KeepProgramDataBesideIt();
			File.AppendAllText(_Server.AuthorizedKeys, KeyFactory.Default.Create(PublicKeyType.RSA).FormatAuthorizedKey("program-rsa") + "\n");

			string host = Host;
			string folder = Path.Combine(_Server.Folder, "SavedConnections");
			new SavedConnectionStore(folder).Save(new SSHConnectionSettings
			{
				HostName = host,
				UserName = _Server.UserName,
				AuthenticationType = AuthType.PublicKey,
				EncryptedSavedPassword = PasswordProtector.EncryptPassword("secret", SavedConnectionStore.PasswordsContainerName),
			});
			var settings = new SavedConnectionStore(folder).Find(host, _Server.UserName);
			Assert.Equal("secret", PasswordProtector.DecryptPassword(settings.EncryptedSavedPassword, SavedConnectionStore.PasswordsContainerName));

			using (var connector = new SessionConnector(this))
			{
				for (int i = 0; i < 2; i++)
				{
					using (var session = connector.Connect(settings, null, false, false))
					{
						Assert.Empty(_Errors);
						Assert.Same(_Connected, session);
						Assert.Equal("ssh-rsa", session.GetHostKey().Algorithm);
						Assert.Equal(new[] { "ok" }, session.RunCommand("echo ok", true));
					}
				}
			}

			// The host key was confirmed once, then found in KnownHosts.xml.
			byte[] hostKey = Convert.FromBase64String(File.ReadAllText(_Server.HostKey + ".pub").Split(' ')[1]);
			string fingerprint = string.Join(":", new MD5CryptoServiceProvider().ComputeHash(hostKey).Select(b => b.ToString("x2")));
			Assert.Equal(new[] { fingerprint }, _Fingerprints);
			var saved = new SavedConnectionStore(folder).Find(host, _Server.UserName);
			Assert.Equal(PublicKeyType.RSA, saved.KeyType);
			Assert.NotEqual(0, saved.LastConnectionTime);

			// Without the RSA key on the server, Auto falls back to the DSA key and keeps to it.
			File.WriteAllLines(_Server.AuthorizedKeys, File.ReadAllLines(_Server.AuthorizedKeys).Where(line => !line.EndsWith(" program-rsa")));
			File.AppendAllText(_Server.AuthorizedKeys, KeyFactory.Default.Create(PublicKeyType.DSA).FormatAuthorizedKey("program-dsa") + "\n");
			saved.KeyType = PublicKeyType.Auto;
			using (var connector = new SessionConnector(this))
			using (var session = connector.Connect(saved, null, false, false))
				Assert.NotNull(session);
			Assert.Equal(PublicKeyType.DSA, new SavedConnectionStore(folder).Find(host, _Server.UserName).KeyType);
		}

		[Fact]
		public void ChangedHostKeyIsAskedAboutAndRememberedOnlyWhenAccepted()
		{
			KeepProgramDataBesideIt();
			var known = new KnownHostsStore();
			known.Remember(Host, new SshSession.PublicKeyInfo { Algorithm = "ssh-rsa", Blob = new byte[] { 1, 2, 3 } });
			known.Save();
			var settings = new SSHConnectionSettings { HostName = Host, UserName = _Server.UserName, AuthenticationType = AuthType.OpenSSHKey, ExplicitKeyFile = _Server.ClientKey };
			using (var connector = new SessionConnector(this))
			{
				Assert.Null(connector.Connect(settings, null, false, false));
				Assert.IsType<OperationCanceledException>(Assert.Single(_Errors));
				_AcceptChangedKey = true;
				using (var session = connector.Connect(settings, null, false, false))
					Assert.Equal(new[] { "ok" }, session.RunCommand("echo ok", true));
			}
			Assert.Equal(2, _Mismatches);
			Assert.Empty(_Fingerprints);
			Assert.Equal(File.ReadAllText(_Server.HostKey + ".pub").Split(' ')[1], new KnownHostsStore().FindKnownHost(Host).KeyBase64);
		}
	}
}
