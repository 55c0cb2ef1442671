using Dravidor.GUI.Portable.AdvancedEditor;

public class DocumentLineNumberBar : LineNumberBarWithText
{
    public DocumentLineNumberBar(AdvancedEditorPresenter presenter)
        : base(presenter)
    {
    }

    /// <summary>
    /// As many digits as the text document's line count has; five when the document is no text
    /// document.
    /// </summary>
    protected override int MaxTextWidthInCharacters
    {
        get
        {
            var document = presenter.Document as ISession4;
            if (document?.Document != null)
                return document.Document.ThreadId.ToString().Length;
            return 5;
        }
    }

    protected override string GetLineText(ILineRenderContext context)
    {
        // Lines without a line number (a negative index) get none, because null produces no
        // element; the numbers shown start at 1.
        int index = (context.Line as ICounter)?.Count2 ?? -1;
        return index < 0 ? null : (index + 1).ToString();
    }
}
