using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MeldeTia.Text;
using ZalmeZa.REST;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class GitNetworkAndStoreTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-git-" + Guid.NewGuid().ToString("N"));

		public GitNetworkAndStoreTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		void Git(string directory, string arguments)
		{
			var info = new ProcessStartInfo("git", "-c user.name=t -c user.email=t@t " + arguments) { WorkingDirectory = directory, UseShellExecute = false };
			using (var process = Process.Start(info))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		[Fact]
		public void GitClonerClonesABranchOfALocalRepositoryAsABackgroundTask()
		{
			string source = Path.Combine(root, "origin");
			Directory.CreateDirectory(source);
			Git(source, "init -q");
			File.WriteAllText(Path.Combine(source, "README"), "first");
			Git(source, "add README");
			Git(source, "commit -q -m one");
			Git(source, "checkout -q -b feature");
			File.WriteAllText(Path.Combine(source, "README"), "feature");
			Git(source, "commit -q -a -m two");

			var cloner = new GitCloner(new LocalCommandRunner(), new ShellCommand("git", null, root));
			// Over file:// git reports its progress, each step of a line ended by a lone '\r'.
			var clone = cloner.CreateClone("file://" + source, Path.Combine(root, "my clone"), "feature");
			var progress = TaskProgressModel.Create("Cloning");
			var task = new SynchronousDispatcher(null).CreateResultTask(entry => { clone.Run(entry); return true; }, progress);
			for (int i = 0; i < 300 && task.Result2() == null; i++)
				Thread.Sleep(100);

			var outcome = task.Result2().Value;
			Assert.Null(outcome.Error);
			Assert.Equal("feature", File.ReadAllText(Path.Combine(root, "my clone", "README")));
			Assert.Equal(1.0, progress.Progress);

			var failed = cloner.CreateClone(Path.Combine(root, "none"), Path.Combine(root, "x"));
			var failedTask = new SynchronousDispatcher(null).CreateResultTask(entry => { failed.Run(entry); return true; }, TaskProgressModel.Create("Cloning"));
			for (int i = 0; i < 300 && failedTask.Result2() == null; i++)
				Thread.Sleep(100);
			Assert.Contains("exited with code", failedTask.Result2().Value.Error.Message);
		}

		[Fact]
		public void DownloaderFetchesAFileInRangesFromALocalServer()
		{
			byte[] content = Enumerable.Range(0, 300 * 1024).Select(i => (byte)(i * 7)).ToArray();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var http = new HttpListener();
			listener.Stop();
			http.Prefixes.Add("http://127.0.0.1:" + port + "/");
			http.Start();
			var server = new Thread(() =>
			{
				try
				{
					while (true)
					{
						var context = http.GetContext();
						long from = 0, to = content.Length - 1;
						string range = context.Request.Headers["Range"];
						if (range != null)
						{
							var bounds = range.Substring("bytes=".Length).Split('-');
							from = long.Parse(bounds[0]);
							if (bounds[1] != "")
								to = Math.Min(to, long.Parse(bounds[1]));
							context.Response.StatusCode = 206;
							context.Response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + content.Length;
						}
						context.Response.ContentLength64 = to - from + 1;
						context.Response.OutputStream.Write(content, (int)from, (int)(to - from + 1));
						context.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true };
			server.Start();
			try
			{
				string local = Path.Combine(root, "file.bin");
				string completed = null;
				new FileDownloader().DownloadFile("http://127.0.0.1:" + port + "/file.bin", local, content.Length, 4, null, path => completed = path);
				Assert.Equal(local, completed);
				Assert.Equal(content, File.ReadAllBytes(local));
			}
			finally
			{
				http.Stop();
			}
		}

		[Fact]
		public void GithubClientServesReleasesFromAFreshCache()
		{
			string cache = Path.Combine(root, "cache", "releases.json");
			Directory.CreateDirectory(Path.GetDirectoryName(cache));
			File.WriteAllText(cache, "[ { \"tag_name\": \"v1.2\", \"id\": 12, \"draft\": false, \"prerelease\": true, \"assets\": [] } ]");

			var releases = new GithubClient(() => null).GetReleases("owner/repo", cache);
			Assert.Equal("v1.2", releases.Single().tag_name);
			Assert.False(releases.Single().IsStable);
			Assert.Equal("https://github.com/owner/repo", GithubClient.GetRepositoryUrl("owner/repo"));
		}

		public class Profile
		{
			public string Name;
			public int Port;
		}

		public class Connection : XmlSerializationHelper.SerializableObjectWithFileNameTracking
		{
			public string Host;
		}

		[Fact]
		public void StoresKeepOneFilePerObject()
		{
			var store = new KeyedFileStore<string, Profile>(Path.Combine(root, "profiles"), ".xml", p => p.Name);
			store.Add(new Profile { Name = "board:1", Port = 1 });
			Assert.Throws<Exception>(() => store.Add(new Profile { Name = "board:1" }));
			var reread = new KeyedFileStore<string, Profile>(Path.Combine(root, "profiles"), ".xml", p => p.Name);
			Assert.Equal(1, reread.Get("board:1").Current.Port);
			reread.Remove("board:1");
			Assert.Empty(store.Refresh());

			var connections = new DirectoryStore<Connection>(Path.Combine(root, "connections"), ".xml", c => c.Host);
			Assert.True(connections.TrySave(new Connection { Host = "10.0.0.1" }, null));
			Assert.Equal("10.0.0.1", connections.TryLoad("10.0.0.1").Host);
			Assert.Equal("10_0_0_1.xml", Path.GetFileName(connections.ToArray().Single().SavedFileName));
		}

		[Fact]
		public void CsvAndJsonWritersAndEnvironmentExpander()
		{
			string file = Path.Combine(root, "out.csv");
			using (var csv = new CsvWriter(file, CSVSeparatorType.Semicolon))
			{
				csv.WriteRow("a", "b");
				csv.WriteRow(null, "v", new[] { "1", "2" });
			}
			Assert.Equal(new[] { "a;b", "v;1;2" }, File.ReadAllLines(file));

			var json = new FastJsonWriter();
			using (var obj = json.BeginObject())
			{
				obj.WriteField("name", "a \"b\"");
				using (var array = obj.BeginNestedArray("items", true))
				{
					array.WriteValue(-5);
					using (var item = array.BeginObject())
						item.WriteField("ok", true);
				}
				obj.WriteRawObject("raw", " {\"x\": 1} ");
			}
			var parsed = JsonReader.Parse(json.GetJson());
			Assert.Equal("a \"b\"", parsed.TryLookupByPath("name").ToString());
			Assert.Equal("-5", parsed.TryLookupByPath("items[0]").ToString());
			Assert.Equal("True", parsed.TryLookupByPath("items[1].ok").ToString());
			Assert.Equal("1", parsed.TryLookupByPath("raw.x").ToString());

			var env = new EnvironmentExpander(StringComparer.OrdinalIgnoreCase);
			env.Set("ROOT", "/opt", null);
			env.Set("BIN", "${root}/bin:${MISSING}", EnvironmentSyntax.DollarBraces);
			Assert.Equal("/opt/bin:${MISSING}", env.Get("bin"));
			Assert.Equal("a/opt%b", EnvironmentSyntax.Expand("a%ROOT%%b", EnvironmentSyntax.Percent, n => env.Get(n)));
		}
	}
}
