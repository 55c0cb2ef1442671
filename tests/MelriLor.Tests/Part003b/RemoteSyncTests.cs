using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class RemoteSyncTests : IClassFixture<SshServerFixture>, IContentHost
	{
		readonly SshServerFixture _Server;
		readonly List<string> _Warnings = new List<string>();

		public RemoteSyncTests(SshServerFixture server) => _Server = server;

		IIndexLookup IContentHost.Content => null;
		void IContentHost.Show(RemoteOperation operation) { }
		void IContentHost.Hide(SyncProgress progress) { }
		void IContentHost.Update(SyncError error) => _Warnings.Add(error.ToString());

		[Fact]
		public void TarEngineUploadsTheFolderThenOnlyWhatChanged()
		{
			string local = Path.Combine(_Server.Folder, "tar-local"), remote = Path.Combine(_Server.Folder, "tar$remote");
			Directory.CreateDirectory(Path.Combine(local, "src"));
			File.WriteAllText(Path.Combine(local, "readme.txt"), "top");
			File.WriteAllText(Path.Combine(local, "src", "main.c"), "int main() { return 0; }\n");
			File.WriteAllText(Path.Combine(local, "src", "main.o"), "object");
			var record = new SyncRecord
			{
				State = SyncKind.Remote,
				Path = local,
				Title = remote,
				Options = ExpressionOptions.Quoted,
				OverwriteTrigger = QuickSyncOverwriteTrigger.Always,
				Children = SyncFilterRule.ParseExcludes(new[] { "*.o" }, true),
			};
			using (var session = _Server.Connect())
			{
				var stats = new RemoteSynchronizer(null).Synchronize(session, record, this);
				Assert.Equal(2, stats.FilesCopied);
				Assert.Equal("top", File.ReadAllText(Path.Combine(remote, "readme.txt")));
				Assert.Equal("int main() { return 0; }\n", File.ReadAllText(Path.Combine(remote, "src", "main.c")));
				Assert.False(File.Exists(Path.Combine(remote, "src", "main.o")));

				// Again with the remote listing compared by size and time: only the changed file goes,
				// and a file that is only on the server is removed, under a folder whose name holds a $.
				File.WriteAllText(Path.Combine(local, "readme.txt"), "changed");
				File.WriteAllText(Path.Combine(remote, "src", "stale.txt"), "old");
				record.OverwriteTrigger = QuickSyncOverwriteTrigger.Stat;
				record.Options |= ExpressionOptions.Hex;
				stats = new RemoteSynchronizer(null) { InstallMode = RemoteSynchronizer.AgentInstallMode.ForceAgent }.Synchronize(session, record, this);
				Assert.Equal(1, stats.FilesCopied);
				Assert.Equal(1, stats.FilesUpToDate);
				Assert.Equal("changed", File.ReadAllText(Path.Combine(remote, "readme.txt")));
				Assert.False(File.Exists(Path.Combine(remote, "src", "stale.txt")));
			}
			Assert.Empty(_Warnings);
		}

		[Fact]
		public void AgentBuiltOnTheServerUploadsAndDownloadsAFolder()
		{
			string local = Path.Combine(_Server.Folder, "agent-local"), remote = Path.Combine(_Server.Folder, "agent-remote"), back = Path.Combine(_Server.Folder, "agent-back");
			Directory.CreateDirectory(Path.Combine(local, "src"));
			File.WriteAllText(Path.Combine(local, "Makefile"), "all:\n");
			File.WriteAllText(Path.Combine(local, "src", "main.c"), "int main() { return 0; }\n");
			File.WriteAllText(Path.Combine(local, "src", "main.o"), "object");
			Directory.CreateDirectory(remote);
			File.WriteAllText(Path.Combine(remote, "stale.txt"), "old");
			var synchronizer = new RemoteSynchronizer(Path.Combine(Path.GetDirectoryName(typeof(RemoteSynchronizer).Assembly.Location), "DravidorSync.cpp"));
			var excludeObjects = SyncFilterRule.ParseExcludes(new[] { "*.o" }, true);
			using (var session = _Server.Connect())
			{
				// The agent's source goes up to the folder that the session's own setting names.
				session.RemoteRootProvider = () => _Server.Folder;
				var up = synchronizer.Synchronize(session, new SyncRecord { State = SyncKind.Remote, Path = local, Title = remote, Options = ExpressionOptions.Quoted | ExpressionOptions.Hex, OverwriteTrigger = QuickSyncOverwriteTrigger.Stat, Children = excludeObjects }, this);
				Assert.Equal(_Server.Home + "/.DravidorSync/" + RemoteSynchronizer.AgentFileName, session.AgentPath);
				Assert.Equal(2, up.FilesCopied);

				var down = synchronizer.Synchronize(session, new SyncRecord { State = SyncKind.Local, Path = back, Title = remote, Options = ExpressionOptions.Quoted }, this);
				Assert.Equal(2, down.FilesCopied);
			}
			Assert.Empty(_Warnings);
			Assert.Equal(new[] { "Makefile", "src" }, Directory.GetFileSystemEntries(remote).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
			Assert.Equal("int main() { return 0; }\n", File.ReadAllText(Path.Combine(remote, "src", "main.c")));
			Assert.False(File.Exists(Path.Combine(remote, "src", "main.o")));
			Assert.Equal("all:\n", File.ReadAllText(Path.Combine(back, "Makefile")));
			Assert.Equal("int main() { return 0; }\n", File.ReadAllText(Path.Combine(back, "src", "main.c")));
			Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(remote, "src", "main.c")), File.GetLastWriteTimeUtc(Path.Combine(back, "src", "main.c")));
		}
	}
}
