using System;
using System.IO;
using System.Linq;
using Dravidor.ObjectSystem.Keyboard;
using MelriLor;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using Xunit;

namespace MelriLor.Tests.Part008
{
	/// <summary>
	/// The calls that AdvancedEditorPresenter makes on a document as the main window opens it
	/// (SourceFiles.Open), without its WPF side: the layout pass's lines and tokens, the command
	/// target that a click and a key press go to.
	/// </summary>
	public class EditorPresenterPathTests
	{
		class TextClipboard : IClipboard
		{
			public string Text { get; set; }
		}

		static readonly Lazy<ComponentRegistry> Registry = new Lazy<ComponentRegistry>(() => SourceFiles.LoadRegistry(Path.Combine(Path.GetTempPath(), "melrilor-" + Guid.NewGuid().ToString("N"))));

		static EditorDocument Open(string text)
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(file, text);
			return SourceFiles.Open(Registry.Value, file);
		}

		[Fact]
		public void LayoutPassLaysOutTheLinesFromTheScrolledTopWithTheDriversTokenTypes()
		{
			var document = Open("{\n  \"a\": 1\n}");
			var view = document.Presenter;

			// ScrollOffset's vertical value, in lines; the pass starts at the first line in view.
			view.Position.Zoom = 1;
			var lines = view.EnumerateRange(view.Position.Anchor, 0, 1, true).ToList();
			var tokens = view.EnumerateNodes(lines[0], null, 0, 1).OfType<IStyledElement>().ToList();

			Assert.Equal(new[] { 1, 2 }, lines.Select(l => ((ICounter)l).Count2));
			Assert.Equal(3.0, view.Position.Offset);
			Assert.Contains(tokens, t => t.Name == "\"a\"" && Equals(t.Appearance?.RawValueForColorMapping, Lexer.TokenType.String));
			Assert.Equal(-1, view.DistanceBetween(document.Caret.Line, lines[0]));
		}

		[Fact]
		public void ClickInATokenPutsTheCaretAtTheCharacterAndShiftClickSelects()
		{
			var document = Open("{\n  \"abc\": 1\n}");
			var target = new EditorCommandTarget(document, document.Presenter, null, new TextClipboard(), null);
			var line = document.Presenter.EnumerateRange(null, 1, 1, true).First();
			var elements = document.Presenter.EnumerateNodes(line, null, 0, 1).OfType<IIndexedNode>().ToList();
			var name = elements.First(e => (e as IStyledElement)?.Name == "\"abc\"");

			Assert.Equal("  \"abc\": 1".Length, elements.Sum(e => e.Index));
			target.Selection.GoToVisualPosition(null, new TextPosition(line, name, 2), DisplayKind.Default, false, false);
			Assert.Equal(new SourceCoordinates(1, 4), document.Editor2.Caret);
			target.Selection.GoToVisualPosition(null, new TextPosition(line, name, name.Index), DisplayKind.Default, true, false);
			Assert.Equal("bc\"", EditorTextExtensions.GetTextInRange(document.Document, document.Editor2.Selection));
		}

		[Fact]
		public void KeyChordsAndTypedTextEditTheDocumentThroughKeyboardHandler()
		{
			var document = Open("{\n  \"a\": 1\n}");
			var target = new EditorCommandTarget(document, document.Presenter, null, new TextClipboard(), null);
			bool Press(PortableKeyCode key, PortableKeyModifiers modifiers = PortableKeyModifiers.None) => KeyboardHandler.TryHandleKey(new KeyboardEventArgs.KeyChord(key, modifiers).WithoutLeftRight(), target);

			Assert.True(Press(PortableKeyCode.Down));
			Assert.True(Press(PortableKeyCode.End));
			// A plain Enter is typed as "\n"; the line's indentation follows it.
			target.Editing.ProcessTypedText(null, "\n");
			target.Editing.ProcessTypedText(null, "x");
			Assert.Equal("{\n  \"a\": 1\n  x\n}", document.GetText());
			Assert.True(Press(PortableKeyCode.Backspace));
			Assert.True(Press(PortableKeyCode.Home, PortableKeyModifiers.Shift));
			Assert.Equal("  ", EditorTextExtensions.GetTextInRange(document.Document, document.Editor2.Selection));
		}
	}
}
