/*
 * Modal dialog that edits a list of strings, one per line, and returns the edited lines, or null
 * when the dialog is not confirmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// Interaction logic for MultiStringInputWindow.xaml
	/// </summary>
	public partial class MultiStringInputWindow : Window
	{
		public MultiStringInputWindow()
		{
			InitializeComponent();
		}

		public static string[] Run(string title, string prompt, string[] existing = null)
		{
			var w = new MultiStringInputWindow { Title = title };
			w.txtPrompt.Text = prompt;
			w.txtValue.Text = string.Join("\r\n", existing ?? new string[0]);
			if (w.ShowDialog() == true)
				return (w.txtValue.Text ?? "").Split('\n').ArraySelect(s => s.TrimEnd('\r'));
			return null;

		}
	}
}
