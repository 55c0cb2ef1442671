using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Hex;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class EditorModelAndCommandsTests
	{
		class TextClipboard : IClipboard
		{
			public string Text { get; set; }
		}

		class OpenDocument : IEditorDocument
		{
			public OpenDocument(string path)
			{
				FullPath = new DocumentPath(path);
			}

			public DocumentPath FullPath { get; }
			public ILanguageService AttachedLanguageService => null;
			public IParseRequest AttachedSourceContext => null;
			public bool IsUnsaved => false;
			public ReadOptions3 StateFlags => default(ReadOptions3);
			public event EventHandlerWithArgs<IEditorDocument> Saved;
			public event EventHandlerWithArgs<IEditorDocument> Closed;
			public event TypedEventHandler<IEditorDocument, DocumentPathChangedEventArgs> Renamed;
			public IQueryHost GetTextEditor() => null;
		}

		static string Visit(NavigationHistory.IHistoryEntry entry, IRecorder caret)
		{
			// The editor opens the entry's document and puts the caret there while the navigation lasts.
			using (entry.BeginNavigation())
			{
				caret.Activate();
				caret.Update(entry.Location, ContextFlags.None);
			}
			return entry.Path.FullPath + ":" + entry.Location.Line;
		}

		[Fact]
		public void CommandTargetsEditTextAndBytesWhileHistoryAndSnapshotsKeepTheirPlaces()
		{
			var text = new TextDocument("a\n\tb\nc");
			var editor = new EditorDocument(null, text, true, null, null);
			var clipboard = new TextClipboard();
			var target = new EditorCommandTarget(editor, editor.Presenter, null, clipboard, null);
			editor.Editor2.Caret = new SourceCoordinates(1, 1);
			target.Editing.CopyToClipboard(null, true);
			Assert.Equal("\tb\n", clipboard.Text);
			Assert.Equal("a\nc", text.Text);
			editor.Editor2.Caret = new SourceCoordinates(0, 0);
			target.Editing.PasteFromClipboard(null);
			Assert.Equal("\tb\na\nc", text.Text);
			target.Editing.SelectAll(null);
			target.Editing.HandleTab(null, false);
			Assert.Equal("\t\tb\n\ta\n\tc", text.Text);

			var bytes = new MemoryStream(new byte[] { 0x10, 0x20, 0x30 });
			var hex = new HexEditor(null, new StreamDocument(bytes, true), false);
			hex.Presenter.Position.ApplyScroll(new StepCounter(100, 1, 0));
			var hexTarget = new HexEditorCommandTarget(hex, hex.Presenter);
			hex.Caret = new TextPosition(hex.Presenter.Position.Anchor, null, 0);
			hexTarget.Editing.ProcessTypedText(null, "a");
			hexTarget.Editing.ProcessTypedText(null, "B");
			hexTarget.Editing.ProcessTypedText(null, "7");
			Assert.Equal(new byte[] { 0xAB, 0x20, 0x30 }, bytes.ToArray());

			var history = new NavigationHistory(new SourceNavigationTracker());
			var a = history.CreateTrackingPoint(new OpenDocument("/a.c"), new SourceCoordinates(0, 0));
			var b = history.CreateTrackingPoint(new OpenDocument("/b.c"), new SourceCoordinates(0, 0));
			a.Activate();
			a.Update(new SourceCoordinates(40, 0), ContextFlags.None);
			a.Update(new SourceCoordinates(45, 0), ContextFlags.None);
			a.Update(new SourceCoordinates(80, 0), ContextFlags.None);
			b.Activate();
			Assert.Equal("/a.c:80", Visit(history.Navigate(HistoryDirection.Simple), a));
			Assert.Equal("/a.c:45", Visit(history.Navigate(HistoryDirection.Simple), a));
			Assert.Equal("/a.c:80", Visit(history.Navigate(HistoryDirection.Forward), a));

			var snapshot = new TokenSnapshot { FileName = "main.c", Lines = new[] { new TokenSnapshot.LineTokens(new[] { new TokenSnapshot.TokenSpan(200, 5, 0) }) }, Folds = new[] { new TokenSnapshot.FoldRegion(new SourceRange(new SourceCoordinates(1, 4), new SourceCoordinates(300, 1)), "{...}", true) } };
			var read = TokenSnapshot.Read(new MemoryStream(new TokenSnapshot.SnapshotWrapper(snapshot, null, new TokenSnapshot.TokenTypeTable()).ToBytes()), out _);
			Assert.Equal("main.c 200..205 (type=0) Range=(2, 5) - (301, 2), Banner={...}, IsCollapsed=True", read.FileName + " " + read.Lines.Single().Tokens.Single() + " " + read.Folds.Single());
		}
	}
}
