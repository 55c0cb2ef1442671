/*
 * Gives a resource key for each brush role of the UI, grouped by kind of control, with defaults
 * taken from the WPF system color keys that ThemeBrushKeys passes through. Properties with a
 * setter hold a key that can be replaced at run time. Get-only properties read another class's
 * property on every access, so replacing Control.TextBrushKey also changes what Button, ComboBox,
 * ListBox, TabControl and BoldPanel report. Settable properties whose initializer reads another
 * class copy that key once, when their class is first initialized, and do not follow later
 * replacements.
 */
using System.Windows;

/// <summary>
/// Passes through fourteen SystemColors brush keys unchanged; it is internal and in the global
/// namespace, so the classes below can name it without qualification.
/// </summary>
internal static class ThemeBrushKeys
{
	public static object WindowBrushKey => SystemColors.WindowBrushKey;
	public static object ControlBrushKey => SystemColors.ControlBrushKey;
	public static object ActiveBorderBrushKey => SystemColors.ActiveBorderBrushKey;
	public static object ControlTextBrushKey => SystemColors.ControlTextBrushKey;
	public static object HighlightBrushKey => SystemColors.HighlightBrushKey;
	public static object HighlightTextBrushKey => SystemColors.HighlightTextBrushKey;
	public static object ControlDarkBrushKey => SystemColors.ControlDarkBrushKey;
	public static object MenuBarBrushKey => SystemColors.MenuBarBrushKey;
	public static object MenuTextBrushKey => SystemColors.MenuTextBrushKey;
	public static object MenuHighlightBrushKey => SystemColors.MenuHighlightBrushKey;
	public static object InactiveBorderBrushKey => SystemColors.InactiveBorderBrushKey;
	public static object ScrollBarBrushKey => SystemColors.ScrollBarBrushKey;
	public static object ControlLightBrushKey => SystemColors.ControlLightBrushKey;
	public static object GrayTextBrushKey => SystemColors.GrayTextBrushKey;
}

namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	/// <summary>
	/// Border defaults to the window brush and fill to the control brush, while text follows
	/// whatever Control.TextBrushKey holds at the moment it is read.
	/// </summary>
	public static class BoldPanel
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.WindowBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
	}

	/// <summary>
	/// Normal and hover text forward to Control.TextBrushKey, but pushed text has its own settable
	/// key, so restyling control text leaves the pushed state unchanged.
	/// </summary>
	public static class Button
	{
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ActiveBorderBrushKey;
		public static object DefaultButtonBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object HoverFillBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
		/// <summary>
		/// Defaults to the same key as FillBrushKey, so pressed and resting fills differ only after
		/// one of the two is reassigned.
		/// </summary>
		public static object PushFillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
		public static object PushTextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
		public static object HoverTextBrushKey => Control.TextBrushKey;
	}

	public static class CodeAnnotation
	{
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	/// <summary>
	/// Has no setters: border, fill and text follow Control, and the hover border follows
	/// ActiveControl, all resolved at the moment of reading.
	/// </summary>
	public static class ComboBox
	{
		public static object BorderBrushKey => Control.BorderBrushKey;

		public static object FillBrushKey => Control.FillBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
		public static object HoverTextBrushKey => TextBrushKey;
		/// <summary>
		/// Resolves through HoverBorderBrushKey to ActiveControl.HoverBorderBrushKey, so pushed and
		/// hovered borders are always the same key.
		/// </summary>
		public static object PushBorderBrushKey => HoverBorderBrushKey;
	}

	/// <summary>
	/// The border tracks Popup.BorderBrushKey on each read, but the fill is a separate settable key
	/// that does not follow Popup.FillBrushKey.
	/// </summary>
	public static class ComboBoxPopup
	{
		public static object BorderBrushKey => Popup.BorderBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	/// <summary>
	/// Forwards in the same way as ComboBox, but has no hover-text or pushed-border keys.
	/// </summary>
	public static class ListBox
	{
		public static object BorderBrushKey => Control.BorderBrushKey;

		public static object FillBrushKey => Control.FillBrushKey;

		public static object TextBrushKey => Control.TextBrushKey;

		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
	}

	/// <summary>
	/// Hover, selected and inactive-selected states all default to the highlight keys, so they look
	/// alike until one is reassigned. TabControl reads its tab fill and text keys from here, so
	/// reassigning these also restyles tabs.
	/// </summary>
	public static class ListBoxItem
	{
		public static object HoverBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object HoverFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object HoverTextBrushKey => Control.TextBrushKey;
		public static object SelectedBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object SelectedFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object SelectedTextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
		public static object SelectedInactiveBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object SelectedInactiveFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object SelectedInactiveTextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
	}

	/// <summary>
	/// Separate from ListBoxItem's selected keys although the defaults are the same;
	/// SuggestionPopup reads its selection colors from here.
	/// </summary>
	public static class BoldListBoxItem
	{
		public static object SelectedFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object SelectedTextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
	}

	/// <summary>
	/// Base keys that several classes forward to. Inside this namespace the name Control means this
	/// class, not the WPF Control type. No class here forwards to its ActiveBorderBrushKey.
	/// </summary>
	public static class Control
	{
		public static object ActiveBorderBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ActiveBorderBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.WindowBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
	}

	/// <summary>
	/// HoverBorderBrushKey feeds the hover borders of ComboBox and ListBox; no class here reads
	/// FocusedBorderBrushKey.
	/// </summary>
	public static class ActiveControl
	{
		public static object HoverBorderBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
		public static object FocusedBorderBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	public static class Grid
	{
		public static object HeaderFillBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
		public static object HeaderTextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
		public static object HeaderLineBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
		public static object LineBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;
	}

	public static class Highlight
	{
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
	}

	/// <summary>
	/// Pushed and checked states share the highlight defaults; SuggestionPopup.ListBorderBrushKey
	/// reads PushBorderBrushKey from here.
	/// </summary>
	public static class HoverButton
	{
		public static object HoverBorderBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object HoverFillBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
		public static object PushBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object PushFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object PushTextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
		public static object CheckedBorderBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object CheckedFillBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object CheckedTextBrushKey { get; set; } = ThemeBrushKeys.HighlightTextBrushKey;
	}

	/// <summary>
	/// All three states default to the highlight key and differ only after one of them is
	/// reassigned.
	/// </summary>
	public static class Hyperlink
	{
		public static object HoverBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object NormalBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
		public static object PushBrushKey { get; set; } = ThemeBrushKeys.HighlightBrushKey;
	}

	/// <summary>
	/// Selected and highlighted items share the menu-highlight key for fill and border, while
	/// disabled highlighted items fall back to the control brush.
	/// </summary>
	public static class Menu
	{
		public static object BackgroundBrushKey { get; set; } = ThemeBrushKeys.MenuBarBrushKey;
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.MenuBarBrushKey;
		public static object ForegroundBrushKey { get; set; } = ThemeBrushKeys.MenuTextBrushKey;
		public static object SeparatorBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object DisabledForegroundBrushKey { get; set; } = ThemeBrushKeys.ControlDarkBrushKey;

		public static object SelectedItemBackgroundBrushKey { get; set; } = ThemeBrushKeys.MenuHighlightBrushKey;
		public static object SelectedItemBorderBrushKey { get; set; } = ThemeBrushKeys.MenuHighlightBrushKey;
		public static object HighlightedItemBackgroundBrushKey { get; set; } = ThemeBrushKeys.MenuHighlightBrushKey;
		public static object HighlightedItemBorderBrushKey { get; set; } = ThemeBrushKeys.MenuHighlightBrushKey;

		public static object DisabledHighlightedItemBackgroundBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object DisabledHighlightedItemBorderBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	/// <summary>
	/// ComboBoxPopup reads its border from here, and SuggestionPopup reads its fill and text.
	/// </summary>
	public static class Popup
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
	}

	/// <summary>
	/// Only the fill, the border and the three thumb keys can be set. Hover and pressed fills and
	/// borders forward to the resting ones, and each glyph key forwards to the thumb key of the
	/// same state.
	/// </summary>
	public static class ScrollBar
	{
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.InactiveBorderBrushKey;
		public static object ThumbBrushKey { get; set; } = ThemeBrushKeys.ScrollBarBrushKey;
		public static object HoverFillBrushKey => FillBrushKey;
		public static object HoverBorderBrushKey => BorderBrushKey;
		public static object PressedFillBrushKey => FillBrushKey;
		public static object PressedBorderBrushKey => BorderBrushKey;
		public static object GlyphBrushKey => ThumbBrushKey;
		/// <summary>
		/// Forwards to HoverThumbBrushKey, declared below; declaration order does not matter for
		/// expression-bodied properties.
		/// </summary>
		public static object HoverGlyphBrushKey => HoverThumbBrushKey;
		public static object HoverThumbBrushKey { get; set; } = ThemeBrushKeys.ScrollBarBrushKey;
		public static object PressedThumbBrushKey { get; set; } = ThemeBrushKeys.ScrollBarBrushKey;
		public static object PressedGlyphBrushKey => PressedThumbBrushKey;
	}

	public static class TextBox
	{
		public static object ReadOnlyFillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	/// <summary>
	/// Stores nothing itself: frame and text follow Control, tab fills and text follow ListBoxItem,
	/// and the hovered and selected tab borders both resolve to Control.BorderBrushKey.
	/// </summary>
	public static class TabControl
	{
		public static object BorderBrushKey => Control.BorderBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;
		public static object FillBrushKey => Control.FillBrushKey;

		public static object SelectedTabFillBrushKey => ListBoxItem.SelectedFillBrushKey;
		public static object SelectedTabBorderBrushKey => BorderBrushKey;
		public static object SelectedTabTextBrushKey => ListBoxItem.SelectedTextBrushKey;

		public static object HoveredTabFillBrushKey => ListBoxItem.HoverFillBrushKey;
		public static object HoveredTabBorderBrushKey => BorderBrushKey;
		public static object HoveredTabTextBrushKey => ListBoxItem.HoverTextBrushKey;
	}

	public static class ToolBar
	{
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
		public static object SeparatorBrushKey { get; set; } = ThemeBrushKeys.GrayTextBrushKey;
	}

	/// <summary>
	/// Shares its defaults with DockedTip but is a separate group of settings, so either one can be
	/// restyled alone.
	/// </summary>
	public static class Tooltip
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ControlLightBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlLightBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
	}

	public static class DockedTip
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ControlLightBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushKeys.ControlLightBrushKey;
		public static object TextBrushKey { get; set; } = ThemeBrushKeys.ControlTextBrushKey;
	}

	public static class Wizard
	{
		public static object PageFillBrushKey { get; set; } = ThemeBrushKeys.ControlBrushKey;
	}

	public static class Other
	{
		/// <summary>
		/// Reads ScrollBar.FillBrushKey each time, so it follows any reassignment of that key.
		/// </summary>
		public static object GroupHeaderFillBrushKey => ScrollBar.FillBrushKey;
		/// <summary>
		/// Copies Control.BorderBrushKey once, when Other is first used; later changes to
		/// Control.BorderBrushKey do not reach it.
		/// </summary>
		public static object InnerToolWindowBorderBrushKey { get; set; } = Control.BorderBrushKey;
	}

	public static class ThemedWindow
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushKeys.ActiveBorderBrushKey;
	}

	/// <summary>
	/// Stores no keys of its own: the list border comes from HoverButton, fill and text from Popup,
	/// and the selection keys from BoldListBoxItem.
	/// </summary>
	public static class SuggestionPopup
	{
		public static object ListBorderBrushKey => HoverButton.PushBorderBrushKey;
		public static object FillBrushKey => Popup.FillBrushKey;
		public static object TextBrushKey => Popup.TextBrushKey;
		public static object SelectedFillBrushKey => BoldListBoxItem.SelectedFillBrushKey;
		public static object SelectedTextBrushKey => BoldListBoxItem.SelectedTextBrushKey;
	}

	public static class DockedSettingsView
	{
		public static object ListBackgroundBrushKey { get; set; } = ThemeBrushKeys.WindowBrushKey;
		public static object PageBackgroundBrushKey { get; set; } = ThemeBrushKeys.WindowBrushKey;
	}
}
