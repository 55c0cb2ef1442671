/*
 * Attribute that stores one text label exactly as it is passed in.
 */
using System;

public class DisplayTextAttribute : Attribute
{
    public readonly string Label;

    public DisplayTextAttribute(string label)
    {
        Label = label;
    }
}
