/*
 * A ContentControl that picks its content template from an ordered list of conditional templates,
 * which is filled from markup as the content property. The first entry whose IsMatch accepts the
 * item and container is used; otherwise the default selector result applies.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	[ContentProperty("DataTemplates")]
	public class RuleBasedContentControl : ContentControl
	{
		//The DesignerSerializationVisibility.Content flag is crucial. It "forces" the designer to use "x:Type" for arguments.
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ConditionalDataTemplateCollection DataTemplates { get; set; }  = new ConditionalDataTemplateCollection();
		public RuleBasedContentControl()
		{
			ContentTemplateSelector = new SimpleRuleBasedSelector(this);
		}

		private class SimpleRuleBasedSelector : DataTemplateSelector
		{
			RuleBasedContentControl _Presenter;
			public SimpleRuleBasedSelector(RuleBasedContentControl presenter)
			{
				_Presenter = presenter;
			}

			/// <summary>
			/// List order is priority. With no match, the base DataTemplateSelector returns null,
			/// so no template comes from this list.
			/// </summary>
			public override DataTemplate SelectTemplate(object item, DependencyObject container)
			{
				foreach (var dt in _Presenter.DataTemplates)
					if (dt.IsMatch(item, container))
						return dt;
				return base.SelectTemplate(item, container);
			}
		}
	}
}
