/*
 * A ContentPresenter whose template selector hands every request back to the overridable
 * DoSelectTemplate. Selection first raises SelectManualTemplate so handlers can supply a template.
 * It then falls back to the first conditional template whose IsMatch accepts the item, or returns
 * null. Derived presenters override DoSelectTemplate to add their own cases before or after this
 * logic.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	[ContentProperty("DataTemplates")]
	public class RuleBasedContentPresenter : ContentPresenter
	{
		//The DesignerSerializationVisibility.Content flag is crucial. It "forces" the designer to use "x:Type" for arguments.
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

		public RuleBasedContentPresenter()
		{
			ContentTemplateSelector = new SimpleRuleBasedSelector(this);
		}

		protected virtual DataTemplate DoSelectTemplate(object item, DependencyObject container)
		{
			if (SelectManualTemplate != null)
			{
				SelectManualTemplateEventArgs e = new SelectManualTemplateEventArgs(item);
				// All handlers share one args object, so a later handler can overwrite an earlier
				// choice; only the final SelectedTemplate is checked.
				SelectManualTemplate?.Invoke(this, e);
				if (e.SelectedTemplate != null)
					return e.SelectedTemplate;
			}
			foreach (var dt in DataTemplates)
				if (dt.IsMatch(item, container))
					return dt;
			return null;
		}

		public event EventHandler<SelectManualTemplateEventArgs> SelectManualTemplate;

		/// <summary>
		/// Protected so derived classes can install a fresh instance, as the bindable presenter
		/// does after swapping its list.
		/// </summary>
		protected class SimpleRuleBasedSelector : DataTemplateSelector
		{
			RuleBasedContentPresenter _Presenter;
			public SimpleRuleBasedSelector(RuleBasedContentPresenter presenter)
			{
				_Presenter = presenter;
			}

			public override DataTemplate SelectTemplate(object item, DependencyObject container)
			{
				return _Presenter.DoSelectTemplate(item, container);
			}
		}
	}

	/// <summary>
	/// Carries the item being templated to SelectManualTemplate handlers and returns their choice
	/// in SelectedTemplate; null means no choice was made.
	/// </summary>
	public class SelectManualTemplateEventArgs : EventArgs
	{
		public readonly object Item2;
		DataTemplate _Template;

		public SelectManualTemplateEventArgs(object item)
		{
			Item2 = item;
		}

		public DataTemplate SelectedTemplate
		{
			get
			{
				return _Template;
			}
			set
			{
				_Template = value;
			}
		}
	}
}
