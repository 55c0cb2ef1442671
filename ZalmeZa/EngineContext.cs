/*
 * Bundles one debug session with its observable settings and editable preferences so other classes
 * reach all three through one object. FormattingOptions is recomputed on every read from the
 * current settings and the extended-format preference.
 */
using ZalmeZa.Debugging;

public class EngineContext
{
    public readonly IEditableValue<DebuggerExpressionPreferences> Preferences;
    public readonly IDebugSession2 Session;
    public readonly IObservableValue<DebuggerExpressionSettings> Settings;
    private object tag;

    public PortableValueFormattingOptions FormattingOptions => Settings.Value.GetEffectiveFormattingOptions(Preferences.Value.UseExtendedFormat);

    public object Tag
    {
        get => tag;
        set => tag = value;
    }

    public EngineContext(IDebugSession2 session, IObservableValue<DebuggerExpressionSettings> settings, IEditableValue<DebuggerExpressionPreferences> preferences)
    {
        Preferences = preferences;
        Session = session;
        Settings = settings;
    }
}
