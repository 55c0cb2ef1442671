/*
 * Describes one grid column, with header, width, cell template, visibility and span settings.
 * Changes to IsVisible or Width are announced through LayoutPropertyChanged so listeners can lay
 * the grid out again. ApplyDataContext points the IsVisible and Width bindings at a given data
 * entry. For an IsVisible binding with a RelativeSource ancestor type, it uses the first matching
 * logical ancestor of the host instead. The first bindings found are kept as templates for every
 * later call.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	[ContentProperty(nameof(CellTemplate))]
	public class HyperGridColumn : DependencyObject
	{
		/// <summary>
		/// The actual width of cell after measurement 
		/// </summary>
		public double ActualWidth { get; set; }

		public CommonColumnSortKey CommonSortKey { get; set; }

		public object Header
		{
			get => HeaderProperty.GetValue(this);
			set => HeaderProperty.SetValue(this, value);
		}

		public GridLength Width
		{
			get => WidthProperty.GetValue(this);
			set => WidthProperty.SetValue(this, value);
		}

		public BindingBase DisplayMemberBinding { get; set; }

		
		public double MaxWidth { get; set; } = double.NaN;
		public int SpanWidth { get; set; } = 1073741823;

		/// <summary>
		/// Overrides the default behavior which splits the layout if a spanning cell is encountered. Use with caution.
		/// </summary>
		public bool IgnoreComputedMinimumWidth { get; set; } = false;

		public Dravidor.GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection SpanningRowPresenterTemplates { get; set; }
		internal bool BreakForSpanningCells = true;
		public DataTemplate CellTemplate
		{
			get => CellTemplateProperty.GetValue(this);
			set => CellTemplateProperty.SetValue(this, value);
		}

		public bool IsVisible
		{
			get => IsVisibleProperty.GetValue(this);
			set => IsVisibleProperty.SetValue(this, value);
		}

		public event EventHandler<LayoutPropertyChangedEventArgs> LayoutPropertyChanged;

		/// <summary>
		/// An IsVisible change sends RebuildColumnList = true and a Width change sends false. Other
		/// properties raise nothing.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (IsVisibleProperty.IsProperty(e.Property))
				LayoutPropertyChanged?.Invoke(this, new LayoutPropertyChangedEventArgs(true));
			else if (WidthProperty.IsProperty(e.Property))
				LayoutPropertyChanged?.Invoke(this, new LayoutPropertyChangedEventArgs(false));
		}

		public static readonly TypedProperty<object> HeaderProperty = DependencyPropertyFactory<object>.Register<HyperGridColumn>(
			nameof(Header), null, PropertyOptions.None);

		public static readonly TypedProperty<GridLength> WidthProperty = DependencyPropertyFactory<GridLength>.Register<HyperGridColumn>(
			nameof(Width), default(GridLength), PropertyOptions.None);

		public static readonly TypedProperty<DataTemplate> CellTemplateProperty = DependencyPropertyFactory<DataTemplate>.Register<HyperGridColumn>(
			nameof(CellTemplate), null, PropertyOptions.None);

		public static readonly TypedProperty<bool> IsVisibleProperty = DependencyPropertyFactory<bool>.Register<HyperGridColumn>(
			nameof(IsVisible), true, PropertyOptions.None);

		/// <summary>
		/// The original bindings are captured only on the first call that finds them, since
		/// SetBinding below replaces them. Later calls rebuild from the captured Path with a new
		/// Source.
		/// </summary>
		internal void ApplyDataContext(HyperGridBox host, object dataEntry)
		{
			if (_OriginalIsVisibleBinding == null)
				_OriginalIsVisibleBinding = BindingOperations.GetBinding(this, IsVisibleProperty.Property);

			if (_OriginalIsVisibleBinding != null)
			{
				object newSource = dataEntry;
				// The source becomes the first logical ancestor of the host assignable to
				// AncestorType, or null when none matches.
				if (_OriginalIsVisibleBinding.RelativeSource?.AncestorType != null)
				{
					var type = _OriginalIsVisibleBinding.RelativeSource.AncestorType;
					newSource = WpfTreeHelper.GetLogicalAncestors(host).FirstOrDefault(o => type.IsAssignableFrom(o.GetType()));
				}
				// The new binding keeps only the original Path; its Source is set explicitly.
				BindingOperations.SetBinding(this, IsVisibleProperty.Property, new Binding { Path = _OriginalIsVisibleBinding.Path, Source = newSource });
			}

			if (_OriginalWidthBinding == null)
				_OriginalWidthBinding = BindingOperations.GetBinding(this, WidthProperty.Property);
			if (_OriginalWidthBinding != null)
				BindingOperations.SetBinding(this, WidthProperty.Property, new Binding { Path = _OriginalWidthBinding.Path, Source = dataEntry });

		}

		Binding _OriginalIsVisibleBinding;
		Binding _OriginalWidthBinding;

		/// <summary>
		/// RebuildColumnList tells listeners whether the set of columns changed (visibility) or
		/// only sizes (width).
		/// </summary>
		public class LayoutPropertyChangedEventArgs : EventArgs
		{
			public readonly bool RebuildColumnList;
			public LayoutPropertyChangedEventArgs(bool rebuildColumnList)
			{
				RebuildColumnList = rebuildColumnList;
			}
		}
	}
}
