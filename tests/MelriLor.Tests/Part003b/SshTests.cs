using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class SshTests : IClassFixture<SshServerFixture>
	{
		readonly SshServerFixture _Server;

		public SshTests(SshServerFixture server) => _Server = server;

		/// <summary>
		/// Like SshSession, runs the session non-blocking and repeats a call while it answers -37
		/// (would block); a blocking session's poll is cut short by Mono's signals.
		/// </summary>
		static int Retry(Func<int> call)
		{
			int rc;
			while ((rc = call()) == -37)
				Thread.Sleep(1);
			return rc;
		}

		[Fact]
		public void NativeBindingAuthenticatesWithKeyAndRunsCommand()
		{
			var api = Ssh2Interop.Api;
			Assert.Equal(0, api.Init(0));
			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.Connect("127.0.0.1", _Server.Port);
				IntPtr session = api.SessionInitEx(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				try
				{
					api.SessionSetBlocking(session, 0);
					Assert.Equal(0, Retry(() => api.SessionHandshake(session, socket.Handle)));
					Assert.Equal(0, Retry(() => api.UserAuthPublicKeyFromFile(session, _Server.UserName, _Server.UserName.Length, _Server.ClientKey + ".pub", _Server.ClientKey, "")));
					IntPtr channel;
					while ((channel = Ssh2Interop.CreateSession(session)) == IntPtr.Zero && api.SessionLastErrno(session) == -37)
						Thread.Sleep(1);
					Assert.NotEqual(IntPtr.Zero, channel);
					const string command = "echo hello; exit 3";
					Assert.Equal(0, Retry(() => api.ChannelProcessStartup(channel, "exec", 4, command, command.Length)));
					var output = new StringBuilder();
					var buffer = new byte[4096];
					int read;
					while ((read = Retry(() => api.ChannelReadBytes(channel, 0, buffer, buffer.Length))) > 0)
						output.Append(Encoding.UTF8.GetString(buffer, 0, read));
					Retry(() => api.ChannelClose(channel));
					Retry(() => api.ChannelWaitClosed(channel));
					Assert.Equal("hello\n", output.ToString());
					Assert.Equal(3, api.ChannelGetExitStatus(channel));
					api.ChannelFree(channel);
				}
				finally
				{
					api.SessionFree(session);
				}
			}
		}
	}
}
