/*
 * Holds a primary enum value and an optional secondary one; only Primary decides HasValue and the
 * text returned by ToString.
 */
using System;

public struct EnumValue
{
    public Enum Primary;
    public Enum Secondary;

    public EnumValue(Enum primary)
    {
        Secondary = null;
        Primary = primary;
    }

    public EnumValue(Enum primary, ExecutionState secondary)
    {
        Primary = primary;
        Secondary = secondary;
    }

    public override string ToString()
    {
        return string.Format("{0}", Primary);
    }

    public bool HasValue => Primary != null;
}
