/*
 * Wraps the Win32 file dialogs, a folder picker, a string prompt, a progress runner and a wait
 * window around an AppHost owner. File requests come in as FileDialogOptions or OpenFilesOptions
 * and go back as paths, with null meaning the dialog was not confirmed. RunWithProgress first
 * waits briefly for the task on its own and opens an ItemizedProgressWindow only when no finished,
 * uncancelled result is ready by then. ShowWaitDialog builds its window in code and closes it from
 * the control's WaitConditionMet event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MeldeTia;
using MeldeTia.Tasks;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Dialogs.Common;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.Portable.Services;

public struct FileDialogOptions
{
    public FileDialogType DialogType;
    public string Title;
    public string Filter;
    public string InitialDirectory;
    public string FileName;
    public string DefaultExtension;

    /// <summary>
    /// Sets the directory, file name and extension to null, so only the type, title and filter must
    /// be given up front and the rest can be assigned afterwards.
    /// </summary>
    public FileDialogOptions(FileDialogType type, string title, string filter)
    {
        this.DialogType = type;
        this.Title = title;
        this.Filter = filter;
        this.InitialDirectory = null;
        FileName = DefaultExtension = null;
    }
}

public struct OpenFilesOptions
{
    public readonly string Title;
    public readonly string Filter;
    public readonly string InitialDirectory;

    public OpenFilesOptions(string title, string filter, string initialDir = null)
    {
        Title = title;
        Filter = filter;
        InitialDirectory = initialDir;
    }
}

public class FileDialogService
{
    readonly AppHost _owner;
    private const int WaitAfterProgressWindowTimeout = 300;

    public FileDialogService(AppHost owner)
    {
        _owner = owner;
    }

    public string PickFile(FileDialogOptions req)
    {
        // Only Save and Open are handled; any other DialogType ends in InvalidOperationException.
        if(req.DialogType == FileDialogType.Save)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = req.Title,
                Filter = req.Filter,
                InitialDirectory = req.InitialDirectory,
                DefaultExt = req.DefaultExtension,
                FileName = req.FileName,
            };

            // ShowDialog returns a nullable bool, and GetValueOrDefault turns both false and null
            // into false, so a cancelled or closed dialog gives a null path.
            if (!dialog.ShowDialog().GetValueOrDefault())
                return null;

            return dialog.FileName;
        }
        else if (req.DialogType == FileDialogType.Open)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = req.Title,
                Filter = req.Filter,
                InitialDirectory = req.InitialDirectory,
                DefaultExt = req.DefaultExtension,
                FileName = req.FileName
            };

            if (!dialog.ShowDialog().GetValueOrDefault())
                return null;

            return dialog.FileName;
        }
        else
            throw new InvalidOperationException("Invalid dialog type: " + req.DialogType);
    }

    /// <summary>
    /// Multiselect makes FileNames hold every chosen path; null is returned when the dialog is not
    /// confirmed.
    /// </summary>
    public string[] PickFiles(OpenFilesOptions req)
    {
        Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = req.Title,
            Filter = req.Filter,
            InitialDirectory = req.InitialDirectory,
            Multiselect = true
        };

        if (!dialog.ShowDialog().GetValueOrDefault())
            return null;

        return dialog.FileNames;
    }

    public string PickFolder(string title, string initialPath = null)
    {
        // With no active window the folder picker gets IntPtr.Zero and so has no owner window.
        var window = _owner.GetActiveWindow2();

        return FileSelector.SelectFolder(window != null ? new WindowInteropHelper(window).Handle : IntPtr.Zero, title, initialPath);
    }

    public string AskForString(string title, string text, string defaultInput = null, string acceptButtonTitle = null, Action<string> validator = null)
    {
        var model = new Dravidor.GUI.Portable.Dialogs.Common.StringInputDialog.ModelImpl(title, text, acceptButtonTitle, defaultInput, validator);
        return _owner.ShowModel<string>(model);
    }

    /// <summary>
    /// With the default timeout of 100, the task gets up to 100 ms; a timeout of zero or less skips
    /// that wait and goes straight to the result check.
    /// </summary>
    public TaskOutcome<T1> RunWithProgress<T1>(TaskProgressModel progressTracker, Func<IPersistableEntry, T1> operation, int timeout = 100)
    {
        var ctx = _owner.Dispatcher.CreateResultTask(operation, progressTracker);

        if (timeout > 0)
            ctx.TryWait(timeout);

        var res = ctx.Result2();
        // A value that was not cancelled is returned at once and no window appears; a null value
        // or a cancelled one falls through to the progress window.
        if (res != null && !res.Value.WasCancelled)
            return res.Value;
        var win = new Dravidor.GUI.Portable.Dialogs.ItemizedProgressWindow(_owner, ctx);
        _owner.ShowWindow(win);
        // After the progress window returns, the task gets up to 300 more ms; if Result2 is then
        // still null the call throws OperationCanceledException, while a non-null value is
        // returned even when WasCancelled is set.
        ctx.TryWait(WaitAfterProgressWindowTimeout);
        res = ctx.Result2();
        if (res == null)
            throw new OperationCanceledException();
        return res.Value;
    }

    public void ShowWaitDialog(SimpleWaitContext waitContext)
    {
        var ctl = new SimpleWaitControl(waitContext);

        var grid = new Grid();

        // Row 0 is sized to content and gets no child here; the wait control goes into the
        // star-sized row 1, and the grid is handed to ApplyFrame together with row index 0.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(ctl, 1);

        grid.Children.Add(ctl);

        var wnd = new Window
        {
            Content = grid,
            Title = waitContext.Title,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            MinWidth = 400
        };

        // The flag keeps Close from running a second time if WaitConditionMet is raised again, and
        // any exception from Close is dropped.
        bool closed = false;

        _owner.ApplyFrame(wnd, grid, 0);

        ctl.WaitConditionMet += (s, a) =>
        {
            try
            {
                if (!closed)
                    wnd.Close();
                closed = true;
            }
            catch { }
        };

        // Start is tied to the control's Loaded event, so the wait context begins only after the
        // window shown on the next line has loaded the control.
        ctl.Loaded += (s, a) => waitContext.Start();
        _owner.ShowWindow(wnd);
    }

}
