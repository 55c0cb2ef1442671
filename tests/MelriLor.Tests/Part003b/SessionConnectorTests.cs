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
	/// </summary>
	public class SessionConnectorTests : IClassFixture<SshServerFixture>, SessionConnector.IConnectorHost
	{
		readonly SshServerFixture _Server;
		readonly List<string> _Fingerprints = new List<string>();
		readonly List<Exception> _Errors = new List<Exception>();
		SshSession2 _Connected;

		public SessionConnectorTests(SshServerFixture server) => _Server = server;

		public TaskDispatcher Dispatcher { get; } = new SynchronousDispatcher(null);
		public void OnStatus(SessionConnector sender, string text, Exception ex)
		{
			if (ex != null)
				_Errors.Add(ex);
		}
		public void OnConnected(SessionConnector sender, SshSession2 session, SSHConnectionSettings settings) => _Connected = session;
		public bool PromptCredentials(SessionConnector sender, SSHConnectionSettings settings, ref string password, bool forKeyFile) => false;
		public bool PromptProxyAuth(SessionConnector sender, string realm, ref string proxyAuth) => false;
		public bool ConfirmKeyPrompt(SessionConnector sender, SessionConnector.PromptKind kind, string text) => false;
		public bool ValidateHostKeyFingerprint(SessionConnector sender, SSHConnectionSettings settings, string fingerprint)
		{
			_Fingerprints.Add(fingerprint);
			return true;
		}
		public bool OnKeyMismatch(SessionConnector sender, SSHConnectionSettings settings, SshSession.PublicKeyInfo key, string reason) => false;

		[Fact]
		public void SavedConnectionLogsInWithTheProgramsKeyAfterTheHostKeyCheck()
		{
			// portable.txt beside the program keeps its data (KnownHosts.xml) beside it.
			string programFolder = Path.GetDirectoryName(typeof(SessionConnector).Assembly.Location);
			File.WriteAllText(Path.Combine(programFolder, "portable.txt"), "");
			File.Delete(Path.Combine(programFolder, "PortableSettings", "KnownHosts.xml"));
			File.AppendAllText(_Server.AuthorizedKeys, KeyFactory.Default.Create(PublicKeyType.RSA).FormatAuthorizedKey("test") + "\n");

			string host = "127.0.0.1:" + _Server.Port;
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
		}
	}
}
