using Dravidor.GUI.Portable.AdvancedEditor;

public class DocumentLineNumberBar : LineNumberBarWithText
{
    public DocumentLineNumberBar(AdvancedEditorPresenter presenter)
        : base(presenter)
    {
    }

    /// <summary>
    /// Falls back to five digits when the document is not a TextDocument.
    /// </summary>
    protected override int MaxTextWidthInCharacters
    {
        get
        {
            var document = presenter.Document as TextDocument;
            if (document != null)
                return document.GetLineNumberDigitCount();
            return 5;
        }
    }

    protected override string GetLineText(ILineRenderContext context)
    {
        // Lines without a line object get no number, because null produces no element.
        return context.Line?.GetLineNumberText();
    }
}
