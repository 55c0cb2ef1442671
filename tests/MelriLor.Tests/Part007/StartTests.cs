using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dravidor.LanguageDrivers.Cpp;
using MelriLor;
using MelriLor.Shared;
using Microsoft.Win32;
using Xunit;

namespace MelriLor.Tests.Part007
{
	public class StartTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-" + Guid.NewGuid().ToString("N"));

		public StartTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		[Fact]
		public void AFileTheProgramIsStartedWithOpensWithTheDriverTheRegistryGives()
		{
			string file = Path.Combine(root, "data.json");
			File.WriteAllText(file, "{ \"name\": 1 }");
			var registry = SourceFiles.LoadRegistry(Path.Combine(root, "settings"));
			var document = SourceFiles.Open(registry, file);

			Assert.True(File.Exists(Path.Combine(root, "settings", ComponentRegistry.RegistryFileName)));
			Assert.Equal("{ \"name\": 1 }", document.GetText());
			Assert.Contains(("\"name\"", (object)Lexer.TokenType.String), Part004.Drivers.Tokenize(document.Editor.Tokenizer, new[] { "{ \"name\": 1 }" })[0]);

			// CMake has a code services driver; the C/C++ one needs a project, so a lone C file stays plain text.
			File.WriteAllText(file = Path.Combine(root, "CMakeLists.txt"), "add_executable(demo main.c) # app");
			var line = Part004.Drivers.Tokenize(SourceFiles.Open(registry, file).Editor.Tokenizer, new[] { "add_executable(demo main.c) # app" })[0];
			Assert.Equal(("add_executable", (object)HighLevelCMakeTokenType.Statement), line[0]);
			Assert.Equal(("# app", (object)HighLevelCMakeTokenType.Comment), line[line.Count - 1]);
			File.WriteAllText(file = Path.Combine(root, "main.c"), "int main;");
			Assert.Null(SourceFiles.Open(registry, file).Editor);
		}

		[Fact]
		public void InstallFolderKeepsMainVersionAndListsVersionFolders()
		{
			var folder = new InstallFolder(root);
			Assert.Null(folder.MainVersion);

			var entry = folder.CreateEntry("1.2.3", "MelriLor.exe");
			Directory.CreateDirectory(entry.folder);
			entry.WriteSummary();
			File.WriteAllText(entry.ExePath, "");
			Directory.CreateDirectory(Path.Combine(root, "beta"));
			folder.MainVersion = "1.2.3";

			Assert.Equal("1.2.3", new InstallFolder(root).MainVersion);
			Assert.Equal(new[] { "1.2.3" }, Array.ConvertAll(folder.Versions, v => v.Name));
			Assert.NotNull(folder.GetVersion("1.2.3", true));
			Assert.Null(folder.GetVersion("2.0", true));
		}

		[Fact]
		public void RegisterThenUnregisterRoundTripsFileAssociations()
		{
			var jobPath = Path.Combine(root, "job.xml");
			File.WriteAllText(jobPath, "<InstallationJob><AssociateWithFileExtensions>true</AssociateWithFileExtensions></InstallationJob>");
			var installDir = Path.Combine(root, "1.0");
			Directory.CreateDirectory(installDir);
			File.WriteAllText(Path.Combine(installDir, Settings.DefaultInstance.MainExeName), "");

			var job = InstallationJob.Load(jobPath);
			Assert.False(job.CreateDesktopShortcut);
			Assert.False(Elevation.IsRequired(job));
			Registry.CurrentUser.CreateSubKey(@"Software\Classes").Dispose();

			ProductInstaller.RegisterInstallation(Settings.DefaultInstance, job, installDir);
			using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Settings.DefaultInstance.ShellProgID + @"\shell\open\command"))
				Assert.Contains(installDir, (string)k.GetValue(null));
			using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.cs"))
				Assert.Equal(Settings.DefaultInstance.ShellProgID, k.GetValue(null));

			ProductInstaller.UnregisterInstallation(Settings.DefaultInstance, false);
			using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes"))
				Assert.Null(k.OpenSubKey(Settings.DefaultInstance.ShellProgID));
		}

		[Fact]
		public void RegisterRejectsAFolderWithoutTheProgram()
		{
			Assert.Throws<FileNotFoundException>(() => ProductInstaller.RegisterInstallation(Settings.DefaultInstance, new InstallationJob(), root));
			Assert.Throws<Exception>(() => ProductInstaller.RegisterInstallation(Settings.DefaultInstance, new InstallationJob(), "relative"));
		}

		[Fact]
		public void ElevatedRestartRepeatsTheRegisterLine()
		{
			var line = PipeArguments.RegisterArguments(@"C:\My Apps\job.xml", @"C:\My Apps\1.0");
			Assert.Equal(@"--register ""C:\My Apps\job.xml"" ""C:\My Apps\1.0""", line);
			Assert.Equal(PipeArguments.RegisterOption, PipeArguments.RegisterSwitch);
			Assert.Equal(@"--install ""j"" --log ""l"" --register", PipeArguments.InstallArguments("j", "l", true));
		}

		[Fact]
		public async Task PipeRequestsAreAnsweredLineByLine()
		{
			var closed = false;
			var handler = new RemoteRequestHandler(@"C:\base\", () => closed = true);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var server = Task.Run(() =>
			{
				using (var c = listener.AcceptTcpClient())
					handler.Serve(c.GetStream());
			});
			using (var client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
				using (var session = new PipeEnumerator.PipeSession(client.GetStream()))
				{
					Assert.Equal(@"+C:\base\", session.Request("getbasedir"));
					Assert.StartsWith("-", session.Request("open x.cs"));
					Assert.False(closed);
					Assert.Equal("+OK", session.Request("shutdown"));
				}
			}
			await server;
			listener.Stop();
			Assert.True(closed);
		}

		[Fact]
		public void SplashLauncherHandsTheShellToTheHookThenReportsLoaded()
		{
			object shell = null;
			SplashLauncher.InitializationHook = s => shell = s;
			var launcher = new SplashLauncher(false);
			var changed = false;
			launcher.PropertyChanged += (s, e) => changed = launcher.IsLoaded;
			launcher.Launch("window");
			SplashLauncher.InitializationHook = null;
			Assert.Equal("window", shell);
			Assert.True(changed);
		}
	}
}
