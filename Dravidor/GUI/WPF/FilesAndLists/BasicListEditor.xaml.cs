/*
 * Text editor whose Text property reads and writes the inner TextBox txt directly, with a button
 * that lets an EditValue handler replace the text. Each edit in txt is also written into the
 * source of any binding on TextProperty by setting the bound property through reflection and then
 * refreshing the target; any exception there is swallowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for BasicListEditor.xaml
	/// </summary>
	public partial class BasicListEditor : UserControl
	{

		public string Text
		{
			get
			{
				return txt.Text;
			}
			set
			{
				txt.Text = value;
			}
		}

		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(BasicListEditor), new PropertyMetadata(false));
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(BasicListEditor), new PropertyMetadata(TextChanged));

		static void TextChanged(DependencyObject a, DependencyPropertyChangedEventArgs e)
		{
			var _this = a as BasicListEditor;
			_this.txt.Text = e.NewValue == null ? null : e.NewValue.ToString();
		}

		public bool IsReadOnly
		{
			get { return (bool)GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}



		public event EventHandler<StatusEventArgs> EditValue;
		void Button_Click(object sender, RoutedEventArgs e)
		{
			// The handler gets the current text in Message and may overwrite it; with no handler,
			// Text is reassigned unchanged.
			StatusEventArgs args = new StatusEventArgs { Message = Text };
			if (EditValue != null)
				EditValue(this, args);
			Text = args.Message;
		}

		public BasicListEditor()
		{
			InitializeComponent();
		}

		private void txt_TextChanged(object sender, TextChangedEventArgs eventArgs)
		{
			var bindingTarget = this.GetBindingExpression(TextProperty);
			if (bindingTarget != null)
			{
				try
				{
					var obj = bindingTarget.DataItem;
					// The path string is looked up as a single property name on the binding's
					// DataItem, which is given the text as a string; UpdateTarget then reads the
					// source back into TextProperty.
					obj.GetType().GetProperty(bindingTarget.ParentBinding.Path.Path).SetValue(obj, txt.Text, null);
					bindingTarget.UpdateTarget();
				}
				catch
				{
				}
			}
		}
	}
}
