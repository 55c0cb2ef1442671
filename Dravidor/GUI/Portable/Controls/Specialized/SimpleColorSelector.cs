/*
 * Shows a choice of brushes and keeps the SelectedColor dependency property and the bound
 * ModelImpl in step in both directions, while Colors flows only from the property into the model.
 * Each side's change handler writes to the other side. The equality check in the model's setters
 * ends the exchange after one round trip.
 */
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace Dravidor.GUI.Portable.Controls.Specialized
{
	/// <summary>
	/// Interaction logic for SimpleColorSelector.xaml
	/// </summary>
	public partial class SimpleColorSelector : UserControl
	{
		public static readonly TypedProperty<Brush> SelectedColorProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<SimpleColorSelector>("SelectedColor", null, PropertyOptions.Required);
		public ModelImpl Model { get; } = new ModelImpl();
		public SimpleColorSelector()
		{
			InitializeComponent();

			// Copies a selection made through the model back into the dependency property.
			Model.PropertyChanged += (sender, p) =>
			{ if (p.PropertyName == nameof(Model.SelectedColor)) SelectedColor = Model.SelectedColor; };
		}

		public Brush SelectedColor
		{
			get => SelectedColorProperty.GetValue(this);
			set => SelectedColorProperty.SetValue(this, value);
		}

		public IEnumerable<Brush> Colors
		{
			get => ColorsProperty.GetValue(this);
			set => ColorsProperty.SetValue(this, value);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Pushes property values into the model that the view binds to.
			if (SelectedColorProperty.IsProperty(e.Property))
				Model.SelectedColor = SelectedColor;
			else if (ColorsProperty.IsProperty(e.Property))
				Model.Colors = Colors;
		}

		public static readonly TypedProperty<IEnumerable<Brush>> ColorsProperty = DependencyPropertyFactory<IEnumerable<Brush>>.RegisterFrameworkProperty<SimpleColorSelector>("Colors", null, PropertyOptions.None);

		/// <summary>
		/// Binding source for the view; its setters raise PropertyChanged only when the reference
		/// changes.
		/// </summary>
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			private Brush _selectedColor;
			private IEnumerable<Brush> _colors;

			public Brush SelectedColor
			{
				get => _selectedColor;
				set
				{
					if (_selectedColor != value)
					{
						_selectedColor = value;
						OnPropertyChanged(nameof(SelectedColor));
					}
				}
			}

			public IEnumerable<Brush> Colors
			{
				get => _colors;
				set
				{
					if (_colors != value)
					{
						_colors = value;
						OnPropertyChanged(nameof(Colors));
					}
				}
			}
		}
	}
}
