using System.Linq;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class TextEditorCoreTests
	{
		class TextClipboard : IClipboard
		{
			public string Text { get; set; }
		}

		class LockedMark : IAnchorAnnotation, ILockable
		{
			public bool IsLocked => true;
		}

		static bool Key(EditorCommandTarget target, PortableKeyCode key, PortableKeyModifiers modifiers = PortableKeyModifiers.None) => KeyboardHandler.TryHandleKey(new KeyPress(modifiers, key), target);

		[Fact]
		public void KeysEditTheDocumentAndUndoRestoresIt()
		{
			var text = new TextDocument("int a;\nint b;");
			var editor = new EditorDocument(null, text, true, null, null);
			var target = new EditorCommandTarget(editor, editor.Presenter, null, new TextClipboard(), null);

			var anchor = editor.Select(new SourceCoordinates(1, 4), SelectionMode.None);
			editor.Editor2.Caret = new SourceCoordinates(0, 3);
			target.Editing.ProcessTypedText(null, "xy");
			Assert.Equal("intxy a;\nint b;", text.Text);
			Assert.True(Key(target, PortableKeyCode.Back));
			Assert.Equal("intx a;\nint b;", text.Text);
			Assert.True(Key(target, PortableKeyCode.Right));
			Assert.Equal(new SourceCoordinates(0, 5), editor.Editor2.Caret);
			Assert.True(Key(target, PortableKeyCode.D, PortableKeyModifiers.Control));
			Assert.Equal("intx a;\nintx a;\nint b;", text.Text);
			Assert.Equal(new SourceCoordinates(2, 4), anchor.Position);

			Assert.True(Key(target, PortableKeyCode.Z, PortableKeyModifiers.Control));
			Assert.Equal("intx a;\nint b;", text.Text);
			Assert.Equal(new SourceCoordinates(1, 4), anchor.Position);
			Key(target, PortableKeyCode.Z, PortableKeyModifiers.Control);
			Assert.Equal("intxy a;\nint b;", text.Text);
			Key(target, PortableKeyCode.Z, PortableKeyModifiers.Control);
			Assert.Equal("int a;\nint b;", text.Text);
			Key(target, PortableKeyCode.Z, PortableKeyModifiers.Control | PortableKeyModifiers.Shift);
			Assert.Equal("intxy a;\nint b;", text.Text);
		}

		[Fact]
		public void LockedAnchorsSplitTheLineAtEachOffsetThroughEditsAndRetokenizing()
		{
			var text = new TextDocument("abcdefgh");
			var editor = new EditorDocument(null, text, true, null, null);
			var target = new EditorCommandTarget(editor, editor.Presenter, null, new TextClipboard(), null);
			editor.CreateAnchorCore(new SourceCoordinates(0, 2), SelectionMode.None, new LockedMark());
			var line = (PageCache.SourceLine)editor.CreateAnchorCore(new SourceCoordinates(0, 5), SelectionMode.None, new LockedMark()).Line;

			editor.Editor2.Caret = new SourceCoordinates(0, 0);
			target.Editing.ProcessTypedText(null, "x");
			var segments = line.GetElements();
			Assert.Equal(new[] { 3, 3, 3 }, segments.Select(s => s.Index));
			Assert.True(segments.Contains(segments[2]));
			editor.Clear();
			Assert.Equal(new[] { 3, 3, 3 }, line.GetElements().Select(s => s.Index));
		}
	}
}
