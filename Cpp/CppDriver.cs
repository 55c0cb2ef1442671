/*
 * Declares two internal attributes: a parameterless marker, and a module-level attribute that
 * stores its constructor's integer in version.
 */
using System;

[Marker]
internal sealed class MarkerAttribute : System.Attribute
{
    public MarkerAttribute()
    {
    }
}

[Marker]
[AttributeUsage(AttributeTargets.Module, Inherited = false, AllowMultiple = false)]
internal sealed class ModuleVersionAttribute : System.Attribute
{
    public readonly int version;
    public ModuleVersionAttribute(int apiLevel)
    {
        version = apiLevel;
    }
}
