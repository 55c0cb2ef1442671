/*
 * Extends the virtual folder with an optional list that records children in insertion order, and
 * that list replaces dictionary order in DirectChildren. The DoAddChild and RemoveChild hooks keep
 * the list in step, and subfolders created here inherit whether a list is kept.
 */
using MeldeTia;
using System.Collections.Generic;

public class OrderedVirtualFolder : VirtualFolder
{
    List<IVirtualPathElement> _OrderedContents;

    protected override VirtualFolder DoCreateSubfolder()
    {
        // A subfolder keeps an ordered list exactly when this folder does.
        return new OrderedVirtualFolder(_OrderedContents != null);
    }

    public override IEnumerable<IVirtualPathElement> DirectChildren => _OrderedContents ?? base.DirectChildren;

    public OrderedVirtualFolder(bool createOrderedList, string nameOnly = null) : base(nameOnly)
    {
        if (createOrderedList)
            _OrderedContents = new List<IVirtualPathElement>();
    }

    /// <summary>
    /// Returns an existing virtual subfolder with the specified name. Throws an exception if there is a non-folder element registered with this name.
    /// Creates a new subfolder if none is registered. 
    /// </summary>
    public new OrderedVirtualFolder ProvideSubfolder(string nameOnly)
    {
        // The cast holds for subfolders created by DoCreateSubfolder.
        return (OrderedVirtualFolder)base.ProvideSubfolder(nameOnly);
    }

    protected override void DoAddChild(string name, IVirtualPathElement child)
    {
        base.DoAddChild(name, child);
        _OrderedContents?.Add(child);
    }

    public override void RemoveChild(string name, IVirtualPathElement child)
    {
        base.RemoveChild(name, child);
        _OrderedContents?.Remove(child);
    }

    /// <summary>
    /// With a list, KeepOld leaves any element already registered under the name in the dictionary.
    /// el is then still appended to the list and given this folder as parent, so it appears in
    /// DirectChildren. A newly attached el is already listed through DoAddChild, hence the
    /// comparison.
    /// </summary>
    public void RegisterOrdered(string name, IVirtualPathElement el)
    {
        if (_OrderedContents == null)
            this.RegisterElementRecursively(name, el);
        else if (this.RegisterElementRecursively(name, el, ElementReplacementPolicy.KeepOld) != el)
        {
            _OrderedContents.Add(el);
            el.OnAttachedToParent(this, name);
        }
    }

    protected List<IVirtualPathElement> GetChildList() => _OrderedContents;
}
