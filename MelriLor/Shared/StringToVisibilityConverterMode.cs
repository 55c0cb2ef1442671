/*
 * Lists the modes a string-to-visibility converter can be set to.
 */
namespace MelriLor.Shared
{
    public enum StringToVisibilityConverterMode
    {
        Normal,
        Inverted,
        List,
    }
} 
