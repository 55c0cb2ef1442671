/*
 * A ListBox subclass that adds only styling values: an orientation, item thicknesses, and brushes
 * for the hovered and selected item states. Each one is registered as a dependency property
 * through DependencyPropertyFactory and wrapped by a plain CLR property. No code here reads any of
 * these values, so they change nothing on screen unless a style or template binds to them. Item
 * handling and selection stay exactly as ListBox provides them, and SplitButtonOptionListBox
 * builds on this class to show drop-down options.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class AdvancedListBox : ListBox
	{
		/// <summary>
		/// Orientation defaults to Vertical, but the value is only stored here, so switching the
		/// item layout depends on a template that reads it.
		/// </summary>
		public static readonly TypedProperty<AdvancedListBoxOrientation> OrientationProperty = DependencyPropertyFactory<AdvancedListBoxOrientation>.RegisterFrameworkProperty<AdvancedListBox>("Orientation", AdvancedListBoxOrientation.Vertical, PropertyOptions.None);
		/// <summary>
		/// ItemMargin, ItemPadding and ItemBorderThickness all default to zero thickness, so items
		/// get no extra spacing or border until a caller or style sets them.
		/// </summary>
		public static readonly TypedProperty<Thickness> ItemMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedListBox>("ItemMargin", new Thickness(), PropertyOptions.None);
		public static readonly TypedProperty<Thickness> ItemPaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedListBox>("ItemPadding", new Thickness(0.0), PropertyOptions.None);
		public static readonly TypedProperty<Thickness> ItemBorderThicknessProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedListBox>("ItemBorderThickness", new Thickness(0.0), PropertyOptions.None);
		/// <summary>
		/// The hovered and selected brushes default to null, so a template that binds to one that
		/// was never set receives null.
		/// </summary>
		public static readonly TypedProperty<Brush> HoveredItemBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("HoveredItemBackground", null, PropertyOptions.None);
		public static readonly TypedProperty<Brush> HoveredItemForegroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("HoveredItemForeground", null, PropertyOptions.None);
		public static readonly TypedProperty<Brush> HoveredItemBorderProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("HoveredItemBorder", null, PropertyOptions.None);
		public static readonly TypedProperty<Brush> SelectedItemBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("SelectedItemBackground", null, PropertyOptions.None);
		public static readonly TypedProperty<Brush> SelectedItemForegroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("SelectedItemForeground", null, PropertyOptions.None);
		public static readonly TypedProperty<Brush> SelectedItemBorderProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("SelectedItemBorder", null, PropertyOptions.None);
		/// <summary>
		/// HoverBorder is registered separately from HoveredItemBorder with its own null default,
		/// so setting one leaves the other unchanged.
		/// </summary>
		public static readonly TypedProperty<Brush> HoverBorderProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedListBox>("HoverBorder", null, PropertyOptions.None);

		public AdvancedListBox()
		{
		}

		/// <summary>
		/// Each accessor goes through the matching static TypedProperty, so values set from code
		/// and values set by XAML styles or bindings use the same registered property.
		/// </summary>
		public AdvancedListBoxOrientation Orientation
		{
			get { return OrientationProperty.GetValue(this); }
			set { OrientationProperty.SetValue(this, value); }
		}

		public Thickness ItemMargin
		{
			get { return ItemMarginProperty.GetValue(this); }
			set { ItemMarginProperty.SetValue(this, value); }
		}

		public Thickness ItemPadding
		{
			get { return ItemPaddingProperty.GetValue(this); }
			set { ItemPaddingProperty.SetValue(this, value); }
		}

		public Thickness ItemBorderThickness
		{
			get { return ItemBorderThicknessProperty.GetValue(this); }
			set { ItemBorderThicknessProperty.SetValue(this, value); }
		}

		public Brush HoveredItemBackground
		{
			get { return HoveredItemBackgroundProperty.GetValue(this); }
			set { HoveredItemBackgroundProperty.SetValue(this, value); }
		}

		public Brush HoveredItemForeground
		{
			get { return HoveredItemForegroundProperty.GetValue(this); }
			set { HoveredItemForegroundProperty.SetValue(this, value); }
		}

		public Brush HoveredItemBorder
		{
			get { return HoveredItemBorderProperty.GetValue(this); }
			set { HoveredItemBorderProperty.SetValue(this, value); }
		}

		public Brush SelectedItemBackground
		{
			get { return SelectedItemBackgroundProperty.GetValue(this); }
			set { SelectedItemBackgroundProperty.SetValue(this, value); }
		}

		public Brush SelectedItemForeground
		{
			get { return SelectedItemForegroundProperty.GetValue(this); }
			set { SelectedItemForegroundProperty.SetValue(this, value); }
		}

		public Brush SelectedItemBorder
		{
			get { return SelectedItemBorderProperty.GetValue(this); }
			set { SelectedItemBorderProperty.SetValue(this, value); }
		}

		public Brush HoverBorder
		{
			get { return HoverBorderProperty.GetValue(this); }
			set { HoverBorderProperty.SetValue(this, value); }
		}
	}
}
