/*
 * Shows an IWindowValidator in a modal OK/Cancel window. The validator becomes the data context
 * and, unless other content is passed, the content as well. Clicking OK calls Validate; any
 * exception sets Cancel on the click event and is reported. The generic Run wraps an
 * IControlHost's presenter in a private adapter whose Validate captures GetValue, so the result is
 * read once at OK time and returned, while a dialog that is not confirmed throws
 * OperationCanceledException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Dravidor.GUI.WPF.Controls.Basic;

namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// Interaction logic for GenericOKCancelWindow.xaml
	/// </summary>
	public partial class GenericOKCancelWindow : Window
	{
		IWindowValidator _Controller;
		public IWindowValidator WindowContent { get { return _Controller; } }

		public GenericOKCancelWindow(IWindowValidator controller, ControlTemplate contentTemplate, object content = null)
		{
			InitializeComponent();
			_Controller = controller;
			contentControl.Content = content ?? controller;
			if (contentTemplate != null)
				contentControl.Template = contentTemplate;
			contentControl.DataContext = controller;
			Title = controller.WindowTitle;
		}

		public static bool Run(IWindowValidator controller, ControlTemplate contentTemplate, double? maxWidth = null)
		{
			// Only this overload requires a template; the generic Run passes null so the content
			// control keeps its default template and shows the host control.
			if (contentTemplate == null)
				throw new ArgumentNullException("contentTemplate");
			var wnd = new GenericOKCancelWindow(controller, contentTemplate);
			if (maxWidth != null)
				wnd.MaxWidth = maxWidth.Value;
			return wnd.ShowDialog() == true;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				WindowContent.Validate();
			}
			catch(Exception ex)
			{
				e.Cancel = true;
				StickyWindowHelper.ReportError(ex);
			}
		}

		private class ContentAdapter<T> : IWindowValidator
		{
			IValueProvider<T> _Controller;

			public T Result { get; private set; }

			public ContentAdapter(IValueProvider<T> controller)
			{
				_Controller = controller;
			}

			public string WindowTitle => _Controller.Label;

			public void Validate()
			{
				// Running GetValue inside Validate means a conversion error surfaces through the
				// OK handler's catch and is reported there, not thrown from Run.
				Result = _Controller.GetValue();
			}
		}

		public static T Run<T>(IControlHost<T> controller, double? maxWidth = null, Action<Window> onLoaded = null)
		{
			var adapter = new ContentAdapter<T>(controller.GetPresenter());
			var wnd = new GenericOKCancelWindow(adapter, null, controller.HostControl);
			if (maxWidth != null)
				wnd.MaxWidth = maxWidth.Value;

			onLoaded?.Invoke(wnd);

			if (wnd.ShowDialog() != true)
				throw new OperationCanceledException();
			return adapter.Result;
		}
	}
}
