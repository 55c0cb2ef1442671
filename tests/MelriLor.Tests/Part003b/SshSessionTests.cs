using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class SshSessionTests : IClassFixture<SshServerFixture>
	{
		readonly SshServerFixture _Server;

		public SshSessionTests(SshServerFixture server) => _Server = server;

		[Fact]
		public void SessionRunsCommandAndShellAndCopiesFiles()
		{
			var client = new TcpClient("127.0.0.1", _Server.Port);
			using (var session = new ThreadedSshSession(client.Client, "127.0.0.1", _Server.Port, true, true, null))
			{
				Assert.True(session.AuthenticateWithKeyFile(_Server.UserName, out bool passphraseRequired, _Server.ClientKey));

				var lines = session.RunCommandWithExit("echo hello; echo oops >&2; exit 3", out int? exitCode);
				Assert.Equal(new[] { "hello", "oops" }, lines);
				Assert.Equal(3, exitCode);

				using (var shell = session.OpenChannel())
				{
					var input = Encoding.ASCII.GetBytes("echo $((6*7)); exit 5\n");
					shell.OutputStream.Write(input, 0, input.Length);
					using (var reader = new StreamReader(shell.InputStream))
						Assert.Equal("42", reader.ReadToEnd().Trim());
					shell.WaitClosed();
					Assert.True(shell.PollClosed());
					Assert.Equal(5, shell.ExitStatus);
				}

				string remote = Path.Combine(_Server.Folder, "uploaded.bin");
				byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
				using (var upload = session.Upload(remote, data.Length))
					upload.Write(data, 0, data.Length);
				Assert.Equal(data, File.ReadAllBytes(remote));

				var copy = new MemoryStream();
				using (var download = session.Download(remote))
				{
					Assert.Equal(data.Length, download.Length);
					download.CopyTo(copy);
				}
				Assert.Equal(data, copy.ToArray());
			}
		}

		[Fact]
		public void FailedUploadIsExplainedByWhatIsWrongWithTheTarget()
		{
			var client = new TcpClient("127.0.0.1", _Server.Port);
			using (var session = new ThreadedSshSession(client.Client, "127.0.0.1", _Server.Port, true, true, null))
			{
				Assert.True(session.AuthenticateWithKeyFile(_Server.UserName, out bool passphraseRequired, _Server.ClientKey));
				Assert.Equal(JobStatus.Failed, Assert.Throws<UploadException>(() => session.Upload(_Server.Folder + "/missing/file.bin", 3)).Reason);
				Assert.Equal(JobStatus.Pending, Assert.Throws<UploadException>(() => session.Upload(_Server.Folder + "/", 3)).Reason);
			}
		}
	}
}
