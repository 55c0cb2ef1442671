/// <summary>
/// Abstract base for an edit group: it keeps the requestor and description from construction and a
/// settable saved position, and subclasses supply the edits.
/// </summary>
public abstract class EditGroupBase
{
    public readonly IUndoGroupRequestor Context;
    public readonly string Description;
    private SavedPosition state;
    public abstract System.Collections.Generic.IEnumerable<TranslatedEdit> EditedItems { get; }
    public SavedPosition State
    {
    get { return state; }
    set { state = value; }
    }
    public EditGroupBase(IUndoGroupRequestor context, string description)
    {
    Context = context;
    Description = description;
    }
}
