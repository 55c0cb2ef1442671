using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class OutputPanesAndViewsTests
	{
		class RecordingCoordinator : IBuildCoordinator
		{
			public readonly List<OutputLineData> Lines = new List<OutputLineData>();
			public void StoreLogLine(OutputLineData line) => Lines.Add(line);
			public IBuildScope CreateBuildScope(CompilerDiagnostic diagnostic) => null;
			public IPendingMessage CreatePendingMessage(IBuildScope scope) => null;
			public void OnBuildCompleted(VirtualProjectBuildType buildType, bool succeeded)
			{
			}
		}

		enum SymbolKind { Function }

		class FileNode : SimpleTreeNode<FileNode>
		{
			public FileNode(string name, params FileNode[] children) : base(name)
			{
				foreach (var child in children)
					Children.Add(child);
			}
		}

		class Pane : IFocusable
		{
			public void Invalidate()
			{
			}

			public void RequestFocus()
			{
			}
		}

		[Fact]
		public void BuildOutputBecomesMessagesAndCompletionRanksMatches()
		{
			var coordinator = new RecordingCoordinator();
			using (var session = new BuildOutputSession(coordinator, null))
			{
				session.AddLine("make: Entering directory\r\n");
				session.AddLine("main.c: undefined reference", OutputLineType.Error);
				session.CompleteBuild(VirtualProjectBuildType.Build, false);
			}
			Assert.Equal(new[] { "make: Entering directory", "main.c: undefined reference" }, coordinator.Lines.Select(l => l.Text.Text));
			Assert.Equal(ParsedBuildMessageType.Error, coordinator.Lines[1].Record.MessageType);
			Assert.Null(coordinator.Lines[0].Record.Message);

			var log = new AdvancedBuildLog(new SynchronousDispatcher(null), new ObservableBuildStatus(SimpleBuildOperationType.Build, false, "app"), BuildLogCategory.Build, null);
			var view = new BuildLogView(null, null, log) { Scroll = new Pane() };
			log.AppendLine(new MessageSpan("cc -c main.c", ConnectionState4.Normal, default(SourceLocation)), null, null, null);
			log.AppendLine(new MessageSpan("ld -o app main.o", ConnectionState4.Normal, default(SourceLocation)), null, null, null);
			Assert.Equal("cc -c main.c\nld -o app main.o\n", view.DocumentText.Replace("\r\n", "\n"));

			var tree = new FilteredTree<FileNode>();
			tree.Nodes.Add(new FileNode("src", new FileNode("main.c"), new FileNode("util.c")));
			tree.Nodes.Add(new FileNode("docs", new FileNode("readme")));
			Assert.Equal(new[] { "src", "main.c", "util.c", "docs", "readme" }, tree.TypedLinearNodes.Select(n => n.Name));
			tree.TextFilter.Text = "main";
			Assert.Equal(new[] { "src", "main.c" }, tree.TypedLinearNodes.Select(n => n.Name));

			var completion = new CompletionSet(new CompletionSource(new[] { "getValue", "setValue", "value", "GetName" }, SymbolKind.Function));
			var result = completion.Search("Val", CompletionSet.SearchOptions.Default);
			Assert.Equal(new[] { "getValue", "setValue", "value" }, result.Matches.Select(m => completion.Items[m.Index].DisplayText));
			Assert.Equal("value", completion.Items[result.BestMatch.Index].DisplayText);
			result = completion.Search("gn", CompletionSet.SearchOptions.Default);
			Assert.Equal("GetName", completion.Items[result.BestMatch.Index].DisplayText);
		}
	}
}
