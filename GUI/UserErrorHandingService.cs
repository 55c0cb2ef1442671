/*
 * Routes exceptions and questions to the user through AdvancedMessageBox windows owned by an
 * AppHost. Report drops cancellations, notifies ErrorOccurred subscribers and wraps the exception
 * in an ExceptionMessageRequest. Report, Confirm and the string overload of Show all go through
 * Show(MessageBoxRequest), which lets Showing handlers supply the answer first, maps the request's
 * CaretMotion value to a fixed set of EditOperation buttons and returns the one pressed.
 * MessageBoxRequest carries text, icon, caption and an optional details text built only on demand,
 * and CheckedOption carries a checkbox state into the dialog and back out.
 */
using System;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using MeldeTia;
using MeldeTia.Settings;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Dialogs.Common;

public class MessageService
{
    readonly AppHost _owner;

    /// <summary>
    /// Raised by Report for every exception that is not an OperationCanceledException, before the
    /// message box is shown.
    /// </summary>
    public event Action<Exception> ErrorOccurred;

    public MessageService(AppHost owner)
    {
        _owner = owner;
    }

    public static Exception UnwrapException(Exception ex)
    {
        return StatusMessage.UnwrapTargetException(ex);
    }

    public void Report(Exception ex)
    {
        // Cancellations, including subclasses of OperationCanceledException, are neither passed to
        // subscribers nor shown.
        if (ex is OperationCanceledException)
            return;

        if (ErrorOccurred != null)
        {
            // An exception thrown by a subscriber is swallowed so the error box is still shown.
            try
            {
                ErrorOccurred(ex);
            }
            catch { }
        }

        Show(new MessageBoxRequest.ExceptionMessageRequest(ex));
    }

    public object ShowMessageBox(string message, string title, CommonMessageBoxImageType icon, params AdvancedMessageBox.ButtonDescription[] buttons)
    {
        var dlg = new AdvancedMessageBox(_owner, message, title, icon, null, buttons);
        _owner.ShowWindow(dlg);
        return dlg.PressedButtonResult;

    }

    public EditOperation Show(MessageBoxRequest context, CheckedOption options = null)
    {
        // Callable only when the dispatcher runs synchronously; other callers get
        // NotSupportedException.
        if (!_owner.Dispatcher.RunsSynchronously)
            throw new NotSupportedException("Cannot show errors from background threads");


        var args = new MessageBoxShowingEventArgs(context);

        Showing?.Invoke(this, args);

        // A Showing handler that sets Result answers the request itself and no window is created.
        if(args.Result.HasValue)
            return args.Result.Value;

        try
        {
            var title = context.Caption ?? _owner.AppName;
            AdvancedMessageBox.ButtonDescription[] buttons;

            // Example: CaretMotion.Down gives Paste and Undo, which Confirm reads as yes and no.
            // Any value outside the six cases throws ArgumentException, which the catch below also
            // handles.
            switch(context.Buttons)
            {
                case CaretMotion.None:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Insert };
                    break;
                case CaretMotion.Down:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Paste, EditOperation.Undo };
                    break;
                case CaretMotion.Up:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Paste, EditOperation.Undo, EditOperation.Delete };
                    break;
                case CaretMotion.Right:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Replace, EditOperation.Cut, EditOperation.Copy };
                    break;
                case CaretMotion.Left:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Insert, EditOperation.Delete };
                    break;
                case CaretMotion.Home:
                    buttons = new AdvancedMessageBox.ButtonDescription[] { EditOperation.Cut, EditOperation.Delete };
                    break;
                default:
                    throw new ArgumentException("Invalid dialog box buttons " + context.Buttons);
            }

            var  msgbox = new AdvancedMessageBox(_owner, context.Message, title, context.Icon, options != null ? options.CheckBoxText : null, buttons);

            if (options != null)
                msgbox.CheckBoxIsChecked = options.IsChecked;

            if (context.DetailsProvider != null)
                msgbox.SetDetailProvider(context.DetailsTitle ?? "Show details", ()=>context.DetailsProvider(this), context.ShowDetails);

            _owner.ShowWindow(msgbox);

            if (options != null)
                options.IsChecked = msgbox.CheckBoxIsChecked;

            // When no button result is recorded, Delete is returned.
            return (EditOperation?)msgbox.PressedButtonResult ?? EditOperation.Delete;
        }
        catch
        {
            // Any failure while building or showing the box, including the ArgumentException
            // above, is answered by GetOptionalResult; if that gives null the original exception
            // is rethrown.
            var fallbackResult = _owner.GetOptionalResult(context);
            if (fallbackResult == null)
                throw;
            else
                return fallbackResult.Value;
        }
    }

    public string GetExceptionText(Exception ex, bool showExceptionTypes = false)
    {
        // The flag only chooses whether AppHost.VersionText or null is handed to BuildDetails.
        return StatusMessage.BuildDetails(ex, showExceptionTypes ? null : AppHost.VersionText);
    }

    public bool Confirm(string message, CommonMessageBoxImageType img = CommonMessageBoxImageType.Question)
    {
        var res = Show(new MessageBoxRequest(message, CaretMotion.Down, img));
        // True only when Paste is the answer, so Undo, a box with no recorded button (Delete) or a
        // Showing handler setting another value all give false.
        return res == EditOperation.Paste;
    }

    public void Show(string message, CommonMessageBoxImageType img)
    {
        Show(new MessageBoxRequest(message, CaretMotion.None, img));
    }

    /// <summary>
    /// A Yes or No that was already stored skips the prompt and returns false. Cancel throws
    /// OperationCanceledException. Otherwise ask is updated to the chosen answer, and the return
    /// value reports whether "do not show again" was ticked.
    /// </summary>
    public bool AskYesNo(ref YesNoAsk ask, string itemName)
    {
        // Only a stored Yes or No skips the prompt; every other value shows the box.
        switch (ask)
        {
            case YesNoAsk.No:
            case YesNoAsk.Yes:
                return false;
        }

        bool isChecked = false;
        var res = AdvancedMessageBox.Show(_owner, itemName, _owner.AppName, CommonMessageBoxImageType.Question, "Do not show this message again", ref isChecked, EditOperation.Paste, EditOperation.Undo, EditOperation.Delete);

        if (res == EditOperation.Delete)
            throw new OperationCanceledException();

        // Paste maps to Yes and Undo to No.
        ask = (res == EditOperation.Paste) ? YesNoAsk.Yes : YesNoAsk.No;
        return isChecked;
    }

    /// <summary>
    /// Raised by Show(MessageBoxRequest) before any window is built, with the request and a
    /// settable Result.
    /// </summary>
    public event EventHandler<MessageBoxShowingEventArgs> Showing;
}

/// <summary>
/// Options for the dialog box operation that also serve as input and output parameters.  
/// </summary>
public class CheckedOption
{
    /// <summary>
    /// Text of the checkbox. If set to null, the checbox will not be shown
    /// </summary>
    public readonly string CheckBoxText;

    /// <summary>
    /// Contains the option of the user choice.
    /// </summary>
    public bool IsChecked;

    public CheckedOption(string checkboxMessage, bool isChecked)
    {
        CheckBoxText = checkboxMessage;
        IsChecked = isChecked;
    }
}

/// <summary>
/// The base class holds fixed text; the Message property is virtual so a subclass can compute the
/// text when it is read.
/// </summary>
public class MessageBoxRequest
{
    readonly string _messageRaw;
    public readonly string Caption;
    public readonly CaretMotion Buttons;
    public readonly CommonMessageBoxImageType Icon;
    bool _DetailsVisibleByDefault;
    string _DetailButtonMessage;
    Func<MessageService, string> _DetailProvider;

    public virtual string Message
    {
        get { return _messageRaw; }
    }

    public bool ShowDetails
    {
        get { return _DetailsVisibleByDefault; }
        set { _DetailsVisibleByDefault = value; }
    }

    public MessageBoxRequest(string message, CaretMotion buttons, CommonMessageBoxImageType icon, string windowTitle = null)
    {
        Caption = windowTitle;
        Buttons = buttons;
        _messageRaw = message;
        Icon = icon;
    }

    public string DetailsTitle
    {
        get { return _DetailButtonMessage; }
        private set { _DetailButtonMessage = value; }
    }

    public Func<MessageService, string> DetailsProvider
    {
        get { return _DetailProvider; }
        private set { _DetailProvider = value; }
    }

    /// <summary>
    /// The setters of DetailsTitle and DetailsProvider are private, so this is the only way to set
    /// them, and both are set together.
    /// </summary>
    public void SetDetails(string message, Func<MessageService, string> valueProvider)
    {
        DetailsTitle = message;
        DetailsProvider = valueProvider;
    }

    public class ExceptionMessageRequest : MessageBoxRequest
    {
        public string FormatText;
        public Exception Exception;

        /// <summary>
        /// The base gets a null message because Message is overridden below and computed from the
        /// exception when read.
        /// </summary>
        public ExceptionMessageRequest(Exception ex, string contextFormat = null, CaretMotion buttons = CaretMotion.None, CommonMessageBoxImageType icon = CommonMessageBoxImageType.Error) : base(null, buttons, icon)
        {
            FormatText = contextFormat;
            Exception = ex;

            SetDetails("Show exception details", GetFormattedExceptionText);
        }

        public virtual string DisplayMessage
        {
            get { return Message; }
        }

        public override string Message
        {
            // Example: with FormatText "Could not save: {0}" and an unwrapped message "Disk full",
            // the result is "Could not save: Disk full"; if string.Format throws, for instance on
            // stray braces in FormatText, the plain message is returned.
            get
            {
                var ex = MessageService.UnwrapException(Exception);
                try
                {
                    if (FormatText == null)
                        return ex.Message;
                    else
                        return string.Format(FormatText, ex.Message);
                }
                catch
                {
                    return ex.Message;
                }
            }
        }

        string GetFormattedExceptionText(MessageService service)
        {
            // Passes false, so the details text is built with AppHost.VersionText supplied.
            return service.GetExceptionText(Exception,false);
        }
    }
}

public class MessageBoxShowingEventArgs : EventArgs
{
    public readonly MessageBoxRequest Request;

    /// <summary>
    /// Left null, the box is shown as normal; set by a Showing handler, Show returns this value
    /// without showing a window.
    /// </summary>
    public EditOperation? Result;

    public MessageBoxShowingEventArgs(MessageBoxRequest context)
    {
        Request = context;
    }
}
