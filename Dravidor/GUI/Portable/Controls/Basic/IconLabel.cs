/*
 * A user control that declares six framework dependency properties: an image with its size and
 * margin, a text, a label column width and a label template. Each CLR accessor forwards to its
 * TypedProperty object, registered with PropertyOptions.None. The constructor loads the partial
 * class's markup through InitializeComponent.
 */
using Dravidor.GUI.Portable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
  public partial class IconLabel : UserControl
  {
	public IconLabel()
	{
	  InitializeComponent();
	}

	public GridLength LabelColumnWidth { get => LabelColumnWidthProperty.GetValue(this); set => LabelColumnWidthProperty.SetValue(this, value); }
	public Thickness ImageMargin { get => ImageMarginProperty.GetValue(this); set => ImageMarginProperty.SetValue(this, value); }
	public double ImageSize { get => ImageSizeProperty.GetValue(this); set => ImageSizeProperty.SetValue(this, value); }
	public ImageSource Image { get => ImageProperty.GetValue(this); set => ImageProperty.SetValue(this, value); }
	public string Text { get => TextProperty.GetValue(this); set => TextProperty.SetValue(this, value); }
	public DataTemplate LabelTemplate { get => LabelTemplateProperty.GetValue(this); set => LabelTemplateProperty.SetValue(this, value); }

	/// <summary>
	/// Defaults to GridLength.Auto rather than a fixed or star width.
	/// </summary>
	public static readonly TypedProperty<GridLength> LabelColumnWidthProperty = DependencyPropertyFactory<GridLength>.RegisterFrameworkProperty<IconLabel>(nameof(LabelColumnWidth), GridLength.Auto, PropertyOptions.None);
	/// <summary>
	/// Thickness takes left, top, right and bottom, so the default margin is 5 on the right only
	/// and 0 on the other sides.
	/// </summary>
	public static readonly TypedProperty<Thickness> ImageMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<IconLabel>(nameof(ImageMargin), new Thickness(0, 0, 5, 0), PropertyOptions.None);
	/// <summary>
	/// Defaults to 16.0. It is a plain double, so any size can be set.
	/// </summary>
	public static readonly TypedProperty<double> ImageSizeProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<IconLabel>(nameof(ImageSize), 16.0, PropertyOptions.None);
	/// <summary>
	/// The image, the text and the template below all default to null.
	/// </summary>
	public static readonly TypedProperty<ImageSource> ImageProperty = DependencyPropertyFactory<ImageSource>.RegisterFrameworkProperty<IconLabel>(nameof(Image), null, PropertyOptions.None);
	public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<IconLabel>(nameof(Text), null, PropertyOptions.None);
	public static readonly TypedProperty<DataTemplate> LabelTemplateProperty = DependencyPropertyFactory<DataTemplate>.RegisterFrameworkProperty<IconLabel>(nameof(LabelTemplate), null, PropertyOptions.None);
  }
}
