using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public partial class FileSelector
	{
		/// <summary>
		/// Shows the system folder picker over the owner window (none when the handle is zero) and
		/// returns the chosen folder, or null when the user cancels.
		/// </summary>
		public static string SelectFolder(IntPtr owner, string title, string initialPath)
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = title, SelectedPath = initialPath ?? "" })
			{
				var result = owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new OwnerWindow(owner));
				return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
			}
		}

		class OwnerWindow : System.Windows.Forms.IWin32Window
		{
			public IntPtr Handle { get; }

			public OwnerWindow(IntPtr handle)
			{
				Handle = handle;
			}
		}
	}
}
