using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ManagedLibSSH2.Connections;
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	// One at a time: both make the program's keys (KeyFactory.Default) on first use.
	[Collection("ProgramKeys")]
	public class SshHelperTests : IClassFixture<SshServerFixture>, IContentHost
	{
		readonly SshServerFixture _Server;
		readonly List<string> _Warnings = new List<string>();

		public SshHelperTests(SshServerFixture server) => _Server = server;

		IIndexLookup IContentHost.Content => null;
		void IContentHost.Show(RemoteOperation operation) { }
		void IContentHost.Hide(SyncProgress progress) { }
		void IContentHost.Update(SyncError error) => _Warnings.Add(error.ToString());

		[Fact]
		public void KnownHostsFileRemembersTheHostKeyAndFlagsAnotherKey()
		{
			string file = Path.Combine(_Server.Folder, "ssh", "known_hosts");
			using (var session = _Server.Connect())
			{
				Assert.Equal(ButtonKind.Cancel, session.OpenFile(file));
				session.ReceiveFile(file);
				Assert.Equal(ButtonKind.None, session.OpenFile(file));

				File.WriteAllText(file, "127.0.0.1 " + File.ReadAllText(_Server.ClientKey + ".pub"));
				Assert.Equal(ButtonKind.Ok, session.OpenFile(file));
			}
		}

		[Fact]
		public void AuthorizedKeysAddsTheProgramsKeySoItLogsInAndRemovesIt()
		{
			var key = KeyFactory.Default.Create(PublicKeyType.RSA);
			using (var session = _Server.Connect())
			{
				Assert.Equal(new[] { _Server.Home }, session.RunCommand("pwd", true));
				Assert.False(AuthorizedKeys.IsKeyAuthorized(session, key.GetPublicBlob()));
				AuthorizedKeys.AppendKey(session, key.FormatAuthorizedKey("test@melrilor"));
				Assert.True(AuthorizedKeys.IsKeyAuthorized(session, key.GetPublicBlob()));

				using (var second = new ThreadedSshSession(new TcpClient("127.0.0.1", _Server.Port).Client, "127.0.0.1", _Server.Port, true, true, null))
					Assert.True(second.AuthenticateWithKeys(_Server.UserName, key));

				AuthorizedKeys.RemoveKey(session, key.GetPublicBlob());
				Assert.False(AuthorizedKeys.IsKeyAuthorized(session, key.GetPublicBlob()));

				// A key stored without a comment is found and removed alike.
				AuthorizedKeys.AppendKey(session, key.FormatAuthorizedKey("").TrimEnd());
				Assert.True(AuthorizedKeys.IsKeyAuthorized(session, key.GetPublicBlob()));
				AuthorizedKeys.RemoveKey(session, key.GetPublicBlob());
				Assert.False(AuthorizedKeys.IsKeyAuthorized(session, key.GetPublicBlob()));
			}
		}

		[Fact]
		public void FileByFileEngineUploadsAndDownloadsAFolder()
		{
			string local = Path.Combine(_Server.Folder, "fbf-local"), remote = Path.Combine(_Server.Folder, "fbf-remote"), back = Path.Combine(_Server.Folder, "fbf-back");
			Directory.CreateDirectory(Path.Combine(local, "inc"));
			File.WriteAllText(Path.Combine(local, "main.c"), "#include \"inc/a.h\"\n");
			File.WriteAllText(Path.Combine(local, "inc", "a.h"), "#define A 1\n");
			var synchronizer = new RemoteSynchronizer(null) { InstallMode = RemoteSynchronizer.AgentInstallMode.FileByFile };
			using (var session = _Server.Connect())
			{
				var up = synchronizer.Synchronize(session, new SyncRecord { State = SyncKind.Remote, Path = local, Title = remote, Options = ExpressionOptions.Quoted }, this);
				Assert.Equal(2, up.FilesCopied);
				Assert.Equal("#define A 1\n", File.ReadAllText(Path.Combine(remote, "inc", "a.h")));

				var down = synchronizer.Synchronize(session, new SyncRecord { State = SyncKind.Local, Path = back, Title = remote, Options = ExpressionOptions.Quoted }, this);
				Assert.Equal(2, down.FilesCopied);
			}
			Assert.Equal("#include \"inc/a.h\"\n", File.ReadAllText(Path.Combine(back, "main.c")));
			Assert.Equal("#define A 1\n", File.ReadAllText(Path.Combine(back, "inc", "a.h")));
			Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(remote, "main.c")), File.GetLastWriteTimeUtc(Path.Combine(back, "main.c")));
			Assert.Empty(_Warnings);
		}
	}
}
