/*
 * Shows Windows Forms message boxes for portable MessageBoxRequest objects and translates between
 * Windows Forms DialogResult values and EditOperation values. ShowMessage maps the request's
 * Buttons and Icon to Windows Forms button and icon sets, shows the box, and passes the clicked
 * button through ToMessageResult. ToDialogResult is the reverse table, so the eight listed values
 * round-trip.
 */
using System.Windows;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows.Forms;

public class MessageBoxAdapter
{
	/// <summary>
	/// Fixed one-to-one table. Any DialogResult outside the eight cases also gives None, so a None
	/// result does not tell DialogResult.None apart from an unlisted value.
	/// </summary>
	public static EditOperation ToMessageResult(DialogResult dr)
	{
		switch (dr)
		{
			case DialogResult.None:
				return EditOperation.None;
			case DialogResult.OK:
				return EditOperation.Insert;
			case DialogResult.Cancel:
				return EditOperation.Delete;
			case DialogResult.Abort:
				return EditOperation.Replace;
			case DialogResult.Retry:
				return EditOperation.Cut;
			case DialogResult.Ignore:
				return EditOperation.Copy;
			case DialogResult.Yes:
				return EditOperation.Paste;
			case DialogResult.No:
				return EditOperation.Undo;
			default:
				return EditOperation.None;
		}
	}

	/// <summary>
	/// Mirror of ToMessageResult: Paste gives Yes, and Yes maps back to Paste. Unlisted values give
	/// DialogResult.None.
	/// </summary>
	public static DialogResult ToDialogResult(EditOperation cr)
	{
		switch (cr)
		{
			case EditOperation.None:
				return DialogResult.None;
			case EditOperation.Insert:
				return DialogResult.OK;
			case EditOperation.Delete:
				return DialogResult.Cancel;
			case EditOperation.Replace:
				return DialogResult.Abort;
			case EditOperation.Cut:
				return DialogResult.Retry;
			case EditOperation.Copy:
				return DialogResult.Ignore;
			case EditOperation.Paste:
				return DialogResult.Yes;
			case EditOperation.Undo:
				return DialogResult.No;
			default:
				return DialogResult.None;
		}
	}

	public static EditOperation ShowMessage(MessageBoxRequest request)
	{
		MessageBoxButtons buttons;
		MessageBoxIcon icon;
		// Buttons holds CaretMotion values used here as button-set selectors. Any value not listed
		// falls back to a single OK button.
		switch (request.Buttons)
		{
			case CaretMotion.None:
				buttons = MessageBoxButtons.OK;
				break;
			case CaretMotion.Left:
				buttons = MessageBoxButtons.OKCancel;
				break;
			case CaretMotion.Right:
				buttons = MessageBoxButtons.AbortRetryIgnore;
				break;
			case CaretMotion.Up:
				buttons = MessageBoxButtons.YesNoCancel;
				break;
			case CaretMotion.Down:
				buttons = MessageBoxButtons.YesNo;
				break;
			case CaretMotion.Home:
				buttons = MessageBoxButtons.RetryCancel;
				break;
			default:
				buttons = MessageBoxButtons.OK;
				break;
		}
		switch (request.Icon)
		{
			case CommonMessageBoxImageType.None:
				icon = MessageBoxIcon.None;
				break;
			case CommonMessageBoxImageType.Info:
				icon = MessageBoxIcon.Asterisk;
				break;
			case CommonMessageBoxImageType.Question:
				icon = MessageBoxIcon.Question;
				break;
			case CommonMessageBoxImageType.Warning:
				icon = MessageBoxIcon.Exclamation;
				break;
			case CommonMessageBoxImageType.Error:
				icon = MessageBoxIcon.Error;
				break;
			// Hint has no Windows Forms counterpart and shows no icon, the same as None.
			case CommonMessageBoxImageType.Hint:
				icon = MessageBoxIcon.None;
				break;
			default:
				icon = MessageBoxIcon.None;
				break;
		}
		// Blocks until the user closes the box. The clicked button then goes through
		// ToMessageResult, so clicking Yes returns Paste and No returns Undo.
		var result = System.Windows.Forms.MessageBox.Show(request.Message, request.Caption, buttons, icon);
		return ToMessageResult(result);
	}
}
