/*
 * Converts WPF keyboard input into the portable key codes, modifier flags, chords and key presses.
 */
using System.Windows.Input;
using Dravidor.ObjectSystem.Keyboard;

public static class KeyboardInputMapper
{
    /// <summary>
    /// The cast keeps the numeric value, so it maps correctly only where PortableKeyCode's values
    /// line up with Key's.
    /// </summary>
    public static PortableKeyCode ToPortableKey(Key key)
    {
        return (PortableKeyCode)key;
    }

    /// <summary>
    /// Reads the live keyboard state rather than anything stored in the event.
    /// </summary>
    public static PortableKeyModifiers GetModifiers(KeyEventArgs e)
    {
        return GetCurrentModifiers();
    }

    public static PortableKeyModifiers GetCurrentModifiers()
    {
        var mods = PortableKeyModifiers.None;
        if(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            mods |= PortableKeyModifiers.Shift;
        if(Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            mods |= PortableKeyModifiers.Alt;
        if(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            mods |= PortableKeyModifiers.Control;
        return mods;
    }

    public static KeyboardEventArgs.KeyChord ToPortableKeyChord(KeyEventArgs kea)
    {
        var key = kea.Key;
        var mods = GetModifiers(kea);
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        if(key == Key.System)
            key = kea.SystemKey;
        return new KeyboardEventArgs.KeyChord(ToPortableKey(key), mods);
    }

    /// <summary>
    /// Only Escape (character 27) and capital letters map; lowercase letters and everything else
    /// give null. For example, 'C' (67) gives A + 2.
    /// </summary>
    public static KeyPress? ToPortableKeyFromChar(int key, int mods)
    {
        var m = GetCurrentModifiers();
        if(key == 27)
            return new KeyPress(m, PortableKeyCode.Escape);
        if(key >= 'A' && key <= 'Z')
            return new KeyPress(m, PortableKeyCode.A + key - 'A');
        return null;
    }
}
