/*
 * Event arguments carrying a name together with a file version.
 */
using System;

public class VersionChangedEventArgs : EventArgs
{
    public System.String Name;
    public FileVersion Version;
}
