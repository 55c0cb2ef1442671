/*
 * Event data for session state changes, carrying no extra fields.
 */
using System;

public class GrapherChangedEventArgs : EventArgs
{
}
