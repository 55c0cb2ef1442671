using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;
using ZalmeZa.Editor.Disassembly;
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

		class TextClipboard : IClipboard
		{
			public string Text { get; set; }
		}

		class FileNode : SimpleTreeNode<FileNode>
		{
			public FileNode(string name, params FileNode[] children) : base(name)
			{
				foreach (var child in children)
					Children.Add(child);
			}
		}

		class Location : IOffsetHolder
		{
			public ulong? Address { get; set; }
		}

		class Instruction : ICommandSpec
		{
			public ulong Address { get; set; }
			public IOffsetHolder Location => new Location { Address = Address };
			public string MnemonicAndArguments => "add r" + (Address & 0xFF) / 4;
			public string Hex => "e2";
			public string Text => MnemonicAndArguments;
			public MemoryLocationRequest ToRequest() => new MemoryLocationRequest.AddressSource(Location);
		}

		// The debugger's side: instructions 4 bytes apart; an initial fetch starts at the address,
		// later ones go on after it or end just before it.
		class Debugger : IAsyncTaskSource
		{
			public int? Count => 4;
			public bool IsCancelable => false;
			public IResultTask<IOffsetHolder> Query(MemoryLocationRequest request, bool refresh = false) => new CompletedTask<IOffsetHolder>(((MemoryLocationRequest.AddressSource)request).Anchor);
			public IResultTask<DisassemblyResult> StartTask(FetchRange range)
			{
				ulong start = ((MemoryLocationRequest.AddressSource)range.Request).Anchor.Address.Value;
				if (range.Order == FetchDirection.AfterAnchor)
					start += 4;
				else if (range.Order == FetchDirection.BeforeAnchor)
					start -= 4 * (ulong)range.Count;
				return new CompletedTask<DisassemblyResult>(new DisassemblyResult(Enumerable.Range(0, range.Count).Select(i => (ICommandSpec)new Instruction { Address = start + 4 * (ulong)i }).ToArray()));
			}
			public IResultTask<ICommandResult[]> StartTaskWithOptions(ICommandSpec[] commands, LoadOptions options) => new CompletedTask<ICommandResult[]>(commands.Select(c => new ICommandResult("main.c:" + c.Address)).ToArray());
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

		class CommentFilter : IReaderState
		{
			public int Position => 0;
			public void Read(ref string text, ref ViewOptions2 options)
			{
				if (text.StartsWith("#"))
					text = null;
			}
		}

		[Fact]
		public void PanesDisassemblyTreeAndCompletionShowWhatTheirSourcesGive()
		{
			var coordinator = new RecordingCoordinator();
			using (var session = new BuildOutputSession(coordinator, null))
			{
				session.AddLineFilter(new CommentFilter());
				session.AddLine("make: Entering directory\r\n");
				// A line the filter drops is not stored.
				session.AddLine("# generated");
				session.AddLine("main.c: undefined reference", OutputLineType.Error);
				session.CompleteBuild(VirtualProjectBuildType.Build, false);
			}
			Assert.Equal(new[] { "make: Entering directory", "main.c: undefined reference" }, coordinator.Lines.Select(l => l.Text.Text));
			Assert.Equal(ParsedBuildMessageType.Error, coordinator.Lines[1].Record.MessageType);
			Assert.Null(coordinator.Lines[0].Record.Message);

			var log = new AdvancedBuildLog(new SynchronousDispatcher(null), new ObservableBuildStatus(SimpleBuildOperationType.Build, false, "app"), BuildLogCategory.Build, null);
			var view = new BuildLogView(null, null, log) { Scroll = new Pane() };
			log.AppendLine(new MessageSpan("cc -c main.c", LogLineKind.Normal, default(SourceLocation)), null, null, null);
			log.AppendLine(new MessageSpan("ld -o app main.o", LogLineKind.Normal, default(SourceLocation)), null, null, null);
			Assert.Equal("cc -c main.c\nld -o app main.o\n", view.DocumentText.Replace("\r\n", "\n"));

			var disassembly = new DisassemblyDocument(null, new Debugger(), null, new SynchronousDispatcher(null), null);
			var clipboard = new TextClipboard();
			var disassemblyTarget = new DiasssemblyViewCommandTarget(disassembly, disassembly.Presenter, clipboard);
			disassembly.UpdateView(new MemoryLocationRequest.AddressSource(new Location { Address = 0x1008 }), true);
			var shown = disassembly.Presenter.EnumerateRange(null, 0, 1, false).Take(3).ToArray();
			disassembly.ApplyViewUpdate(new EditorLayoutPassSummary(shown, 3, false));
			disassembly.ApplyViewUpdate(new EditorLayoutPassSummary(shown, 3, false));
			Assert.Equal(new[] { "0x00001008", "0x0000100C", "0x00001010" }, shown.Select(l => l.Text));
			Assert.Equal("main.c:4108", DisassemblyView.GetInstructionInfo(shown[1]).Details.Value.Text);
			disassembly.SelectionRange = new TextRange(new TextPosition(shown[1], null, 0), new TextPosition(shown[0], null, 0));
			disassemblyTarget.Editing.CopyToClipboard(null, false);
			Assert.Equal("0x00001008: add r2 e2" + System.Environment.NewLine + "0x0000100C: add r3 e2", clipboard.Text);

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
			var hint = new CompletionSession(null, new SynchronousDispatcher(null));
			hint.Commit(null, "printf");
			Assert.Equal("printf", hint.Editor.GetText());
			var notifier = new ChangeNotifier();
			hint.Commit(notifier, null);
			notifier.Append("(fmt");
			Assert.Equal("(fmt", hint.Editor.GetText());
		}
	}
}
