using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZalmeZa.Terminal.LowLevel;

namespace MelriLor.Tests.Part003b
{
	public class TerminalTests : IDisposable
	{
		readonly string _Folder = Path.Combine(Path.GetTempPath(), "melrilor-terminal-" + Guid.NewGuid().ToString("N"));

		public TerminalTests() => Directory.CreateDirectory(_Folder);

		public void Dispose() => Directory.Delete(_Folder, true);

		[Fact]
		public void TerminalConnectionExchangesDataWithATcpEndpoint()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var store = new SerialSettingsStore(Path.Combine(_Folder, "LowLevelTerminals.xml"));
			var received = new MemoryStream();
			var states = new List<ConnectionStateEnum>();
			var ended = new ManualResetEvent(false);
			var arrived = new ManualResetEvent(false);
			var terminal = new TerminalConnection(new NetworkTerminalDevice("127.0.0.1", port), new SynchronousDispatcher(null), 0, store.Connections);
			try
			{
				terminal.DataReceived += (sender, data, length) => { received.Write(data, 0, length); arrived.Set(); };
				terminal.StateChanged += (sender, state, message) =>
				{
					states.Add(state);
					if (state == ConnectionStateEnum.Disconnected)
						ended.Set();
				};
				terminal.Open();
				using (var peer = listener.AcceptSocket())
				{
					byte[] command = Encoding.ASCII.GetBytes("AT\r\n");
					terminal.Write2(command, command.Length);
					var buffer = new byte[command.Length];
					Assert.Equal(command.Length, peer.ReceiveFully(buffer));
					Assert.Equal("AT\r\n", Encoding.ASCII.GetString(buffer));
					peer.Send(Encoding.ASCII.GetBytes("OK\r\n"));
					// What the device sent shows while it stays connected.
					Assert.True(arrived.WaitOne(5000));
				}
				Assert.True(ended.WaitOne(10000));
				Assert.Equal("OK\r\n", Encoding.ASCII.GetString(received.ToArray()));
				Assert.Equal(new[] { ConnectionStateEnum.Connecting, ConnectionStateEnum.Connecting, ConnectionStateEnum.Connected, ConnectionStateEnum.Disconnected }, states.ToArray());
			}
			finally
			{
				store.Connections.DisposeAll();
				listener.Stop();
			}
		}

		[Fact]
		public void CommittedBaudRateIsSavedPerPortAndBadTextIgnored()
		{
			string file = Path.Combine(_Folder, "LowLevelTerminals.xml");
			var model = new SerialSettingsStore(file).GetSerialModel("COM7");
			model.UncommittedBaudRate = "9600";
			model.CommitBaudRate();
			model.UncommittedBaudRate = "fast";
			model.CommitBaudRate();

			var reloaded = new SerialSettingsStore(file);
			Assert.Equal(9600, reloaded.GetSerialModel("COM7").CommittedSettings.BaudRate);
			Assert.Equal(115200, reloaded.GetSerialModel("COM8").CommittedSettings.BaudRate);
		}
	}
}
