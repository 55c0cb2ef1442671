/*
 * Exposes the rule-based template list as a bindable dependency property. Whenever
 * BindableTemplates changes, the new collection replaces DataTemplates and a fresh selector is
 * installed, so the presenter picks its template again from the replaced list.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	public class BindableRuleBasedContentPresenter : RuleBasedContentPresenter
	{
		public BindableRuleBasedContentPresenter()
		{
		}

		public static readonly TypedProperty<ConditionalDataTemplateCollection> BindableTemplatesProperty = DependencyPropertyFactory<ConditionalDataTemplateCollection>.RegisterFrameworkProperty<BindableRuleBasedContentPresenter>(nameof(BindableTemplates), null, PropertyOptions.None);
		public ConditionalDataTemplateCollection BindableTemplates
		{
			get { return BindableTemplatesProperty.GetValue(this); }
			set { BindableTemplatesProperty.SetValue(this, value); }
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (BindableTemplatesProperty.IsProperty(e.Property))
			{
				// A null or non-matching value leaves DataTemplates empty, so template selection
				// still has a collection to enumerate.
				DataTemplates = e.NewValue as ConditionalDataTemplateCollection ?? new ConditionalDataTemplateCollection();
				// A new selector instance is needed because assigning the same instance would not
				// count as a property change.
				ContentTemplateSelector = new SimpleRuleBasedSelector(this);
			}
		}
	}
}
