/*
 * Attribute carrying a name and activation reason flags, which default to None when omitted.
 */
using System;
using ZalmeZa.GUI;

public class ActivationAttribute : Attribute
{
    public readonly string Name;
    public readonly ActivationReasonFlags Flags;

    public ActivationAttribute(string name, ActivationReasonFlags flags = ActivationReasonFlags.None)
    {
        Name = name;
        Flags = flags;
    }
}
