/*
 * Content for a text-input dialog. ModelImpl holds the title, prompt, label and text shown by the
 * StringInputDialog control, creates that control when the hosting modal window asks for it, and
 * returns the entered text when the dialog completes. Its four properties raise property-changed
 * notifications for the bound view.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.Dialogs.Common
{
	/// <summary>
	/// Interaction logic for StringInputDialog.xaml
	/// </summary>
	public partial class StringInputDialog : UserControl
	{
		public class ModelImpl : NotifyPropertyChangedImpl, IDialogContentProvider<string>
		{
			private string _Title;
			private string _Prompt;
			private string _SameLineLabel;
			private string _Text;
			private Action<string> _ValidationCallback;

			public ModelImpl(string title, string prompt, string sameLineLabel, string text = null, Action<string> validationCallback = null)
			{
				Title = title;
				Prompt = prompt;
				SameLineLabel = sameLineLabel;
				Text = text;
				_ValidationCallback = validationCallback;
			}

			public string Title { get => _Title; set { _Title = value; OnPropertyChanged("Title"); } }
			public string Prompt { get { return _Prompt; } set { _Prompt = value; OnPropertyChanged("Prompt"); } }
			public string SameLineLabel { get { return _SameLineLabel; } set { _SameLineLabel = value; OnPropertyChanged("SameLineLabel"); } }
			public string Text { get { return _Text; } set { _Text = value; OnPropertyChanged("Text"); } }

			/// <summary>
			/// Any button other than OK gives null. For OK the validation callback sees the text
			/// first and can reject it only by throwing, which stops the text from being returned.
			/// </summary>
			public string CompleteOrThrow(ButtonClickedEventArgs args)
			{
				if (args.ButtonType != CommonBarButton.OK)
					return null;
				_ValidationCallback?.Invoke(_Text);
				return Text;
			}

			public UserControl ConfigureWindowAndCreateControl(AppHost svc, ModalContentWindow window, BottomButtonBar barButtons)
			{
				window.Title = Title;
				return new StringInputDialog(svc, this);
			}
		}

		private readonly AppHost _Service;

		/// <summary>
		/// The constructor is private, so instances come only from ConfigureWindowAndCreateControl.
		/// Model is set before InitializeComponent so it already exists when the XAML content is
		/// built.
		/// </summary>
		private StringInputDialog(AppHost svc, ModelImpl model)
		{
			Model = model;
			_Service = svc;
			InitializeComponent();
		}
		public ModelImpl Model { get; }
	}
}
