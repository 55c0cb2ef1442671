/*
 * Shows a modal window whose log box is bound to the given MessageLog2; the caption label stays
 * hidden unless a label is passed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// Interaction logic for LogViewWindow.xaml
	/// </summary>
	public partial class LogViewWindow : Window
	{
		public LogViewWindow()
		{
			InitializeComponent();
		}
		public static void Run(MessageLog2 viewer, string label = null)
		{
			var w = new LogViewWindow();
			if (label != null)
			{
				w.label.Content = label;
				w.label.Visibility = Visibility.Visible;
			}
			w.logBox.DataContext = viewer;
			w.ShowDialog();
		}
	}
}
