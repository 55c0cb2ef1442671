using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelriLor.Tests.Part003b
{
	/// <summary>
	/// Starts Debian's OpenSSH server on 127.0.0.1 on a free port, with an RSA host key and a client
	/// RSA key (PEM) made for the run; the current user logs in with the client key or with a key
	/// added to AuthorizedKeys or to Home/.ssh/authorized_keys. Home is the user's home folder on
	/// this server: sshd reads the user database through nss_wrapper (Debian's libnss-wrapper), from
	/// a copy of /etc/passwd that points the user's home there.
	/// </summary>
	public sealed class SshServerFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrilor-sshd-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		public readonly string UserName = Environment.UserName;
		public string ClientKey => Path.Combine(Folder, "client_rsa");
		public string HostKey => Path.Combine(Folder, "host_rsa");
		public string AuthorizedKeys => Path.Combine(Folder, "authorized_keys");
		public string Home => Path.Combine(Folder, "home");
		readonly Process _Server;

		public SshServerFixture()
		{
			Directory.CreateDirectory(Folder);
			Run("ssh-keygen", $"-q -t rsa -b 2048 -N \"\" -f \"{HostKey}\"");
			Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N \"\" -f \"{ClientKey}\"");
			File.Copy(ClientKey + ".pub", AuthorizedKeys);
			Directory.CreateDirectory(Home);
			string passwd = Path.Combine(Folder, "passwd");
			File.WriteAllLines(passwd, File.ReadAllLines("/etc/passwd").Select(line =>
			{
				string[] fields = line.Split(':');
				if (fields.Length == 7 && fields[0] == UserName)
					fields[5] = Home;
				return string.Join(":", fields);
			}));
			Port = FindFreePort();
			string config = Path.Combine(Folder, "sshd_config");
			File.WriteAllLines(config, new[]
			{
				"Port " + Port,
				"ListenAddress 127.0.0.1",
				"HostKey " + HostKey,
				"AuthorizedKeysFile " + AuthorizedKeys + " %h/.ssh/authorized_keys",
				"PidFile " + Path.Combine(Folder, "sshd.pid"),
				"UsePAM no",
				"StrictModes no",
				"PermitRootLogin yes",
				"PasswordAuthentication no",
				// Debian's libssh2 1.10 signs with RSA keys as ssh-rsa (SHA-1), which OpenSSH 9 no longer takes
				// by default, nor the program's DSS keys.
				"PubkeyAcceptedAlgorithms +ssh-rsa,ssh-dss",
				// The same for an RSA host key; the program's host key checks (KnownHosts) take RSA and DSS keys.
				"HostKeyAlgorithms +ssh-rsa",
				"Subsystem sftp /usr/lib/openssh/sftp-server",
			});
			if (UserName == "root")
				Directory.CreateDirectory("/run/sshd");
			var start = new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f \"{config}\"") { UseShellExecute = false, RedirectStandardError = true };
			start.EnvironmentVariables["LD_PRELOAD"] = "libnss_wrapper.so";
			start.EnvironmentVariables["NSS_WRAPPER_PASSWD"] = passwd;
			start.EnvironmentVariables["NSS_WRAPPER_GROUP"] = "/etc/group";
			_Server = Process.Start(start);
			_Server.ErrorDataReceived += (s, e) => { };
			_Server.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", Port))
						return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new Exception("sshd did not start");
		}

		static int FindFreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static void Run(string file, string args)
		{
			using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
			{
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new Exception(file + " failed");
			}
		}

		/// <summary>
		/// A session logged in with the client key.
		/// </summary>
		public ThreadedSshSession Connect()
		{
			var session = new ThreadedSshSession(new TcpClient("127.0.0.1", Port).Client, "127.0.0.1", Port, true, true, null);
			Xunit.Assert.True(session.AuthenticateWithKeyFile(UserName, out bool passphraseRequired, ClientKey));
			return session;
		}

		public void Dispose()
		{
			try
			{
				_Server.Kill();
				_Server.WaitForExit();
			}
			catch
			{
			}
			try
			{
				Directory.Delete(Folder, true);
			}
			catch
			{
			}
		}
	}
}
