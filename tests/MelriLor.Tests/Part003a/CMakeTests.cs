using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class CMakeTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-cmake-" + Guid.NewGuid().ToString("N"));

		public CMakeTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		[Fact]
		public void ACommandWithAnAddedArgumentIsRewrittenInItsOwnFormat()
		{
			string[] lines =
			{
				"cmake_minimum_required(VERSION 3.15)",
				"add_executable(app # the program",
				"    main.c",
				"    \"my util.c\")",
				"target_link_libraries(app PRIVATE m)",
			};
			var parser = new CMakeParser(null, 80);
			var commands = parser.EnumerateFileCommands("CMakeLists.txt", lines).ToArray();
			Assert.Equal(new[] { "cmake_minimum_required", "add_executable", "target_link_libraries" }, commands.Select(c => c.Name));

			var add = commands[1];
			Assert.Equal(new[] { "app", "main.c", "my util.c" }, add.Children.OfType<CMakeNode.CMakeArgument>().Select(a => a.Value));
			add.Children.Add(new CMakeNode.CMakeArgument("extra dir/x.c", true, parser));
			var writer = new CMakeNode.NodeWriter(add.DetectStyle());
			add.Write(writer);
			Assert.Equal(new[] { "add_executable(app", "    main.c", "    \"my util.c\"", "    \"extra dir/x.c\")" }, writer.GetLines());

			var sources = parser.EnumerateFileCommands("CMakeLists.txt", new[] { "target_sources(app PRIVATE", "\ta.c b.c", "\tc.c d.c)" }).Single();
			sources.Children.Add(new CMakeNode.CMakeArgument("e.c", true, parser));
			var pairs = new CMakeNode.NodeWriter(sources.DetectStyle());
			sources.Write(pairs);
			Assert.Equal(new[] { "target_sources(app PRIVATE", "\ta.c b.c", "\tc.c d.c", "\te.c)" }, pairs.GetLines());

			var single = new CMakeNode.NodeWriter(commands[2].DetectStyle());
			commands[2].Write(single);
			Assert.Equal(new[] { lines[4] }, single.GetLines());

			var empty = parser.EnumerateFileCommands("CMakeLists.txt", new[] { "set(A \"\" B)" }).Single();
			var kept = new CMakeNode.NodeWriter(empty.DetectStyle());
			empty.Write(kept);
			Assert.Equal(new[] { "set(A \"\" B)" }, kept.GetLines());
		}

		[Fact]
		public void MalformedCommandsNameTheirPlace()
		{
			var parser = new CMakeParser(null);
			var error = Assert.Throws<CMakeNode.ParseException>(() => parser.EnumerateFileCommands("x", new[] { "set(A", "  B]" }).ToArray());
			Assert.Contains("line 2", error.Message);
			Assert.Throws<CMakeNode.ParseException>(() => parser.EnumerateFileCommands("x", new[] { "set(A B" }).ToArray());
			Assert.Equal("$<CONFIG:Debug>", parser.EnumerateFileCommands("x", new[] { "add_definitions($<CONFIG:Debug> -DX)" }).Single().Children[0].ToString().Replace(" ", ""));
		}

		[Fact]
		public void ScriptWriterQuotesValuesAndIndentsBlocks()
		{
			var script = new CMakeScriptWriter();
			script.SetVariable("SOURCES", new[] { "a.c", "my file.c", "" });
			script.SetVariable("EMPTY", new string[0]);
			using (script.If("WIN32"))
				script.Command("add_definitions(-DWIN)");

			Assert.Equal("set(SOURCES a.c \"my file.c\" \"\")\nif(WIN32)\n\tadd_definitions(-DWIN)\nendif()\n", script.ReadText().Replace("\r\n", "\n"));

			var paths = new CMakeScriptWriter();
			paths.SetVariable("DIRS", new[] { @"C:\My Apps\", @"C:\src" });
			Assert.Equal(@"set(DIRS ""C:\\My Apps\\"" C:\\src)", paths.ReadText().TrimEnd());
		}

		[Fact]
		public void WorkspaceReadsKitsSettingsAndTheBuildDirectory()
		{
			string vscode = Path.Combine(root, ".vscode");
			Directory.CreateDirectory(vscode);
			Assert.Null(CMakeWorkspace.Load(root));

			File.WriteAllText(Path.Combine(vscode, "cmake-kits.json"), "[\n  // the kit\n  { \"name\": \"GCC\", \"toolchainFile\": \"t.cmake\", \"cmakeSettings\": { \"A\": \"1\", \"N\": 2 } }\n]");
			File.WriteAllText(Path.Combine(vscode, "settings.json"), "{ \"cmake.cmakePath\": \"/opt/cmake\", \"cmake.configureArgs\": [\"-G\", 5, \"Ninja\"] }");
			File.WriteAllText(Path.Combine(vscode, "c_cpp_properties.json"), "{ \"configurations\": [ { \"name\": \"Linux\", \"compileCommands\": \"${workspaceFolder}/out/x64/compile_commands.json\" } ] }");

			var workspace = CMakeWorkspace.Load(root);
			Assert.Equal("t.cmake", workspace.FindKit("other", true).ToolchainFile);
			Assert.Null(workspace.FindKit("other", false));
			Assert.Equal(new[] { "A" }, workspace.Kits[0].CMakeSettings.Keys);
			Assert.Equal("/opt/cmake", workspace.CMakePath);
			Assert.Equal(new[] { "-G", "Ninja" }, workspace.ConfigureArguments);
			Assert.Equal("out/x64", workspace.BuildDirectory);
			Assert.Equal("Linux", workspace.CppConfigurations.Single().Name);
		}
	}
}
