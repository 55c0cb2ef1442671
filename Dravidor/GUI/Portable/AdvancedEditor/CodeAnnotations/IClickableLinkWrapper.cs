/*
 * Pairs a clickable code annotation link with a flag saying whether to highlight it.
 */
using System.Windows;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	public interface IClickableLinkWrapper
	{
		IClickableCodeAnnotationLink Link { get; }
		bool HighlightLink { get; }
	}


}
