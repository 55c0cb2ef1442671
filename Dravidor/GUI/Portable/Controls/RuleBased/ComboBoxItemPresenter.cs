/*
 * Presents one combo box entry with a template chosen by rules. It tells the closed selection box
 * apart from a dropdown item by whether a ComboBoxItem is found from the container. When it enters
 * the visual tree, it looks for its ComboBox; if that is an AdvancedComboBox, it copies the box's
 * template list, selection-box template and suffix template, and binds its margin to the box's
 * item margin. Dropdown items get the rule-chosen template wrapped in a two-column grid, with the
 * suffix template on the right.
 */
using System.Windows;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	[ContentProperty("DataTemplates")]
	public class ComboBoxItemPresenter : RuleBasedContentPresenter
	{
		public ComboBoxItemPresenter()
		{
			// An empty Binding makes the Content follow the DataContext; the selector from
			// the base constructor picks the template.
			this.SetBinding(ContentProperty, new Binding());
		}

		public DataTemplate SelectionBoxTemplate { get; set; }
		public DataTemplate ItemSuffixTemplate { get; set; }

		protected override DataTemplate DoSelectTemplate(object item, DependencyObject container)
		{
			// isBox is true when no ComboBoxItem is found for the container; in that case
			// SelectionBoxTemplate, if set, wins before any rule is tried.
			var isBox = WpfTreeHelper.FirstOfType<ComboBoxItem>(container) == null;
			if (SelectionBoxTemplate != null && isBox)
				return SelectionBoxTemplate;

			var result = base.DoSelectTemplate(item, container);
			// The suffix is added only for dropdown items that already matched a template; a null
			// result stays null.
			if (result != null && ItemSuffixTemplate != null && !isBox)
				return CreateTemplateWithSuffix(result, ItemSuffixTemplate);
			return result;
		}

		/// <summary>
		/// Builds the wrapper in code as a star-width column holding the chosen template and an
		/// auto-width column holding the suffix. Both presenters bind to the same data item through
		/// empty bindings, so the suffix takes only the width it needs and the item fills the rest.
		/// </summary>
		private static DataTemplate CreateTemplateWithSuffix(DataTemplate aux, DataTemplate suffix)
		{
			var template = new FrameworkElementFactory(typeof(Grid));

			var colAux = new FrameworkElementFactory(typeof(ColumnDefinition));
			colAux.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
			template.AppendChild(colAux);

			var colSuffix = new FrameworkElementFactory(typeof(ColumnDefinition));
			colSuffix.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
			template.AppendChild(colSuffix);

			var presenterAux = new FrameworkElementFactory(typeof(ContentPresenter));
			presenterAux.SetValue(Grid.ColumnProperty, 0);
			presenterAux.SetValue(ContentTemplateProperty, aux);
			presenterAux.SetBinding(ContentProperty, new Binding());
			template.AppendChild(presenterAux);

			var presenterSuffix = new FrameworkElementFactory(typeof(ContentPresenter));
			presenterSuffix.SetValue(Grid.ColumnProperty, 1);
			presenterSuffix.SetValue(ContentTemplateProperty, suffix);
			presenterSuffix.SetBinding(ContentProperty, new Binding());
			template.AppendChild(presenterSuffix);

			return new DataTemplate { VisualTree = template };
		}

		/// <summary>
		/// Walks up the visual ancestors and stops at the first hit: either a ComboBoxItem whose
		/// owning items control is a ComboBox, or a ComboBox reached directly.
		/// </summary>
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			foreach (var anc in WpfTreeHelper.GetVisualAncestors(this))
			{
				if (anc is ComboBoxItem cbi)
				{
					if (System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(cbi) is ComboBox cb)
					{
						AttachToComboBox(cb, true);
						break;
					}
				}

				if (anc is ComboBox cb2)
				{
					AttachToComboBox(cb2, false);
					break;
				}
			}
			base.OnVisualParentChanged(oldParent);
		}

		private void AttachToComboBox(ComboBox cb, bool isContainer)
		{
			if (cb is AdvancedComboBox acb)
			{
				// An empty list on the combo box keeps this presenter's own DataTemplates.
				if (acb.DataTemplates.Count > 0)
					DataTemplates = acb.DataTemplates;
				SelectionBoxTemplate = acb.SelectionBoxTemplate;
				ItemSuffixTemplate = acb.ItemSuffixTemplate;
				// Margin follows the box's ItemMargin through a binding, so later changes to
				// ItemMargin reach this presenter.
				this.SetBinding(MarginProperty, new Binding(nameof(acb.ItemMargin)) { Source = acb });
			}
		}
	}
}
