/*
 * Holds the editor's themeable colors and sizes as public fields with defaults, plus an exception
 * type for editor errors.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	[ThemeCategory("Editor")]
	public class AdvancedEditorTheme
	{
		/// <summary>
		/// The outline bar, collapsed-region banner text and vertical splitter have no setting of
		/// their own. They follow LineNumberBarPadding or LineNumberText, so changing those fields
		/// changes them too.
		/// </summary>
		public int OutlineBarPadding { get { return LineNumberBarPadding; } }
		public Brush OutlineBarForeground { get { return LineNumberText; } }
		public int CaretBlinkInterval = 500;
		public int AutoScrollInterval = 100;
		public int EndOfLineSelectionWidth = 5;
		public int LineStatusBarWidth = 6;
		public Brush CollapsibleRegionBannerText { get { return LineNumberText; } }
		public int StaleLineOpacity = 50;
		
		public Brush Background = Brushes.White;
		public Brush Foreground = Brushes.Black;
		public Brush LineNumberText = Brushes.DarkGray;
		public Brush TextHighlight = Brushes.LightSkyBlue;
		public Brush EditedLineFill = Brushes.DarkMagenta;
		public Brush EditedLineBorder = Brushes.Yellow;

		public int LineNumberBarPadding = 5;

		public int VerticalSplitterThickness = 1;
		public int VerticalSplitterPadding = 5;
		public Brush VerticalSplitterColor { get { return LineNumberText; } }
	}
}

/// <summary>
/// Declared outside the namespace block, so it lives in the global namespace.
/// </summary>
public class EditorException : Exception
{
	public EditorException(string message) : base(message) { }
}
