using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class UtilityTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-003a-" + Guid.NewGuid().ToString("N"));

		public UtilityTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		[Fact]
		public void CommandLineParserReadsSwitchValuesAndLeavesPositionalArguments()
		{
			var parser = new CommandLineParser(new[] { "--out", "file.txt", "input.c", "/V", "--pair", "a", "b", "--last" }, true);

			Assert.True(parser.HasOption("OUT", out string value));
			Assert.Equal("file.txt", value);
			Assert.True(parser.HasOption("/v"));
			Assert.True(parser.HasOption("pair", out string first, out string second));
			Assert.Equal(new[] { "a", "b" }, new[] { first, second });
			Assert.False(parser.HasOption("last", out value));
			Assert.Equal(new[] { "input.c" }, parser.GetPositionalArguments());
		}

		[Fact]
		public void IndentTreeParserNestsLinesByIndentAndStripsComments()
		{
			var tree = IndentTreeParser.ParseTree(new[] { "a", "  b # note", "    c", "", "  d", "e" }, '#');

			Assert.Equal(new[] { "a", "e" }, tree.Select(n => n.Text));
			Assert.Equal(new[] { "b", "d" }, tree[0].Children.Select(n => n.Text));
			Assert.Equal("c", tree[0].Children[0].Children.Single().Text);
			Assert.Equal(4, tree[0].Children[1].Line);
		}

		[Fact]
		public void LineDiffHunksTurnTheFirstSequenceIntoTheSecond()
		{
			string[] a = { "int a;", "int b;", "int c;", "int d;", "int e;" };
			string[] b = { "int a;", "int x;", "int c;", "int d;", "int y;", "int e;", "int z;" };

			var hunks = LineMap.Diff(a, b).ToArray();
			var rebuilt = a.ToList();
			foreach (var hunk in Enumerable.Reverse(hunks))
			{
				rebuilt.RemoveRange(hunk.StartA, hunk.LengthA);
				rebuilt.InsertRange(hunk.StartA, b.Skip(hunk.StartB).Take(hunk.LengthB));
			}
			Assert.Equal(b, rebuilt);
			Assert.Equal(3, hunks.Length);

			var segments = hunks.ToDiffSegments(a.Length, b.Length).ToArray();
			Assert.Equal(a.Length, segments.Sum(s => s.LengthA));
			Assert.Equal(b.Length, segments.Sum(s => s.LengthB));
		}

		[Fact]
		public void FileGlobMatcherMatchesDirectoriesThenFiles()
		{
			Directory.CreateDirectory(Path.Combine(root, "src", "core"));
			Directory.CreateDirectory(Path.Combine(root, "lib"));
			File.WriteAllText(Path.Combine(root, "src", "core", "a.c"), "");
			File.WriteAllText(Path.Combine(root, "src", "core", "a.h"), "");
			File.WriteAllText(Path.Combine(root, "lib", "b.c"), "");

			var matches = FileGlobMatcher.GetMatchingFiles(root, "s*/core/*.c");
			Assert.Equal(new[] { Path.Combine(root, "src", "core", "a.c") }, matches);
			Assert.Single(FileGlobMatcher.GetMatchingFiles(root, "lib\\b.c"));
			Assert.Empty(FileGlobMatcher.GetMatchingFiles(root, "lib/*.h"));
		}

		[Fact]
		public void IntTableReadsBackItsValuesAndNullOutsideThem()
		{
			var stream = new MemoryStream();
			TableSerializer.WriteIntTable(new BinaryWriter(stream), new MeldeTia.Collections.CompactArray<int>(new[] { 7, 0, -3 }));
			stream.Position = 0;
			var table = TableSerializer.ReadTable(new BinaryReader(stream));
			Assert.Equal(new int?[] { null, 7, 0, -3, null }, Enumerable.Range(-1, 5).Select(table.ElementOrNull));
		}
	}
}
