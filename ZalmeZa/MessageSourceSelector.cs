/*
 * Keeps a list of message sources and the current selection, raising property changes so a view
 * can show tabs and follow the selection. A source whose LogSource is null or itself counts as a
 * log source. The log view follows the selected source's LogSource and falls back to the source
 * itself. AddSource returns a disposable that removes the source again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa.Building;

public class MessageSourceSelector : NotifyPropertyChangedImpl
{
    public PresentableBuildMessagesSource[] MessageSources { get { return _FixedSources.ToArray(); } }
    public PresentableBuildMessagesSource[] LogSources { get { return _FixedSources.ArrayWhere(d => d.LogSource == null || d.LogSource == d); } }

    public bool HasMultipleLogSources { get { return LogSources.Length > 1; } }
    public PresentableBuildMessagesSource SelectedMessageSource
    {
        get { return _SelectedSource; }
        set
        {
            _SelectedSource = value;
            OnPropertyChanged("SelectedMessageSource");
            OnPropertyChanged("SelectedLogSource");
            if (SelectedMessageSourceChanged != null)
                SelectedMessageSourceChanged(this, EventArgs.Empty);
        }
    }

    public PresentableBuildMessagesSource SelectedLogSource
    {
        get
        {
            // Choosing a message source that points elsewhere shows the other source's log; a null
            // selection gives null.
            return _SelectedSource?.LogSource ?? _SelectedSource;
        }
        set
        {
            // Setting the log source simply selects it as the message source, which raises both
            // notifications.
            SelectedMessageSource = value;
        }
    }

    List<PresentableBuildMessagesSource> _FixedSources = new List<PresentableBuildMessagesSource>();
    public event EventHandler SelectedMessageSourceChanged;
    PresentableBuildMessagesSource _SelectedSource;

    public MessageSourceSelector(params PresentableBuildMessagesSource[] options)
    {
        _FixedSources.AddRange(options);
        // The last option passed starts selected; with no options the selection is null.
        SelectedMessageSource = _FixedSources.LastOrDefault();
    }

    void OnSourceListChanged()
    {
        OnPropertyChanged("MessageSources");
        OnPropertyChanged("LogSources");
        OnPropertyChanged("HasMultipleLogSources");
    }

    public IDisposable AddSource(PresentableBuildMessagesSource src, bool selectNewTab)
    {
        _FixedSources.Add(src);
        OnSourceListChanged();
        if (selectNewTab)
            SelectedMessageSource = src;
        // Disposing only removes the source and raises the list notifications; the current
        // selection is left as it is.
        return new DisposeHelper(() =>
        {
            _FixedSources.Remove(src);
            OnSourceListChanged();
        });
    }
}
