using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	/// <summary>
	/// C sources written into a temporary folder and built there with the machine's gcc.
	/// </summary>
	public sealed class NativeBuild : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrilor-native-" + Guid.NewGuid().ToString("N"));

		public NativeBuild() => Directory.CreateDirectory(Folder);

		public string Write(string name, string text)
		{
			string path = Path.Combine(Folder, name);
			File.WriteAllText(path, text.Replace("\r\n", "\n"));
			return path;
		}

		public string Build(string output, string arguments)
		{
			Run("gcc", arguments + " -o " + output);
			return Path.Combine(Folder, output);
		}

		/// <summary>
		/// Runs a tool in the folder and returns what it printed; a failing tool fails the test.
		/// </summary>
		public string Run(string tool, string arguments)
		{
			var info = new ProcessStartInfo(tool, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				string errors = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, tool + " " + arguments + " failed: " + errors);
				return output;
			}
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
