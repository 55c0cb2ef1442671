/*
 * Declares small delegates and structs: generic one- and two-argument callbacks, a value factory,
 * data-received and editing handlers, a one-field Cell, and TerminalSettings.
 */
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Terminal.LowLevel;

public delegate void ItemHandler<TFirst, TSecond>(TFirst first, TSecond second);

public struct Cell
{
    public int Value;
}

public delegate void DataReceivedHandler2(object sender, byte[] data, RunMode mode);

public delegate T ValueFactory<T>();

/// <summary>
/// TerminalSettings is a struct, so assignment copies it, and changing a field on the copy leaves
/// the original unchanged.
/// </summary>
public struct TerminalSettings
{
    public string Name;
    public string Font;
    public bool EchoEnabled;
    public DeviceTerminalSettings.TerminalColors Colors;
    public DeviceTerminalSettings.LineEndingType LineEnding;
    public string Encoding;
    public DeviceTerminalSettings.HexTerminalSettings HexSettings;
    public DeviceTerminalSettings.CharacterDisplayMode DisplayMode;
    public bool AutoScroll;
}

public delegate void ValueAction<T>(T value);

public delegate void EditingHandler(int line, EditingParameters parameters);
