/*
 * Exposes the editor part of a shared GlobalSettings object. The temporary directory and tab size
 * read and write straight through to it, and Colors returns the dark palette only when the global
 * theme is Dark, otherwise the light one.
 */
namespace ManagedLibSSH2.Settings
{
  public class EditorSettingsWrapper
  {
    private GlobalSettings _Settings;

    public EditorSettingsWrapper(GlobalSettings settings)
    {
      _Settings = settings;
    }

    public string TemporaryDirectory
    {
      get { return _Settings.Editor.TemporaryDirectory; }
      set { _Settings.Editor.TemporaryDirectory = value; }
    }

    public int TabSize
    {
      get { return _Settings.Editor.TabSize; }
      set { _Settings.Editor.TabSize = value; }
    }

    public GlobalSettings.EditorColors Colors
    {
      get
      {
        if (_Settings.Theme == SmarTTYTheme.Dark)
          return _Settings.Editor.DarkColors;
        return _Settings.Editor.LightColors;
      }
    }
  }
}
