/*
 * Event arguments whose nested subclasses tell expansion changes apart from content changes.
 */
using System;

public class TreeChangedEventArgs: EventArgs
{
    public class ExpandedChangedArgs: TreeChangedEventArgs { }
    public class ContentChangedArgs: TreeChangedEventArgs { }
}
