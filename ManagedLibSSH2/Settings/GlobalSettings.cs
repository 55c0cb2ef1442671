/*
 * Holds the application-wide preferences in Settings.xml. The file lives in a PortableSettings
 * folder beside the assembly when portable.txt sits there, and otherwise in a per-user
 * application-data folder. Load deserializes the file with XmlSerializer, falls back to a new
 * default object on any error, then fills in colors the file left empty; Save writes the object
 * back and creates the folder if needed. Clone copies through an XML round trip. CopyValuesTo
 * copies in place with reflection, so nested objects the target already holds stay the same
 * instances. Three setters raise PropertyChanged for listeners.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using ZalmeZa.Terminal;
using ZalmeZa.Terminal.LowLevel;

namespace ManagedLibSSH2.Settings
{
  public class GlobalSettings : INotifyPropertyChanged
  {
    private string _DefaultDownloadDirectory;
    private XServerType _XServer;
    public const string DefaultXMingMode = "-multiwindow";
    private string _BeepFileName;

    public string FontName;
    public float FontSize;
    public DeviceTerminalSettings.TerminalColors PaletteOverride;
    public string DefaultUploadDirectory { get; set; } = "/tmp";
    public bool AutoCloseTabs = true;
    public bool ShowCtrlInsertWarnings { get; set; } = true;
    public bool EmulateDirectionKeysWithMouseWheel { get; set; } = true;
    public bool ShiftPageXXToScroll { get; set; } = true;
    public bool AutoWrapLines = true;
    public bool SendAltPlusLetterToSession { get; set; } = true;
    public bool CopyOnSelection { get; set; } = true;
    public string XMingMode { get; set; } = DefaultXMingMode;
    public BeepMode BeepMode { get; set; } = BeepMode.SystemBeep;
    public bool ShowMinimalisticModeWarning = true;
    public HeaderOrientation TabHeaderOrientation { get; set; } = HeaderOrientation.Bottom;
    public HeaderOrientation SessionHeaderOrientation { get; set; } = HeaderOrientation.Left;
    public ScrollbarMode HorizontalScrollbarMode { get; set; } = ScrollbarMode.Auto;
    public VirtualTerminalSettings VirtualTerminal { get; set; } = new VirtualTerminalSettings();

    /// <summary>
    /// Editor is a struct, so CopyValuesRecursively assigns it whole instead of descending into it,
    /// and the EditorColors objects it references end up shared between source and target.
    /// </summary>
    public EditorSettings Editor = new EditorSettings
    {
      TemporaryDirectory = "/tmp",
      DarkColors = EditorColors.DarkColors,
      LightColors = EditorColors.LightColors,
      TabSize = 4,
      ShowLineNumbers = true
    };

    /// <summary>
    /// 1048576 is 1024 × 1024.
    /// </summary>
    public int LargeBlockCutoffPoint = 1048576;

    public GlobalSettings()
    {
      // Each instance gets a wrapper bound to itself; XmlSerializer and Clone also construct
      // through here, so loaded and cloned objects have one too.
      EditorWrapper = new EditorSettingsWrapper(this);
    }

    public string DefaultDownloadDirectory
    {
      get { return _DefaultDownloadDirectory; }
      set
      {
        _DefaultDownloadDirectory = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DefaultDownloadDirectory"));
      }
    }

    public bool OpenLocalDirAfterDownload { get; set; }
    public bool UseCtrlShortcuts { get; set; }
    public bool InterceptCtrlClipboardShortcuts { get; set; }

    public XServerType XServer
    {
      get { return _XServer; }
      set
      {
        // Unlike the other notifying setters, this one raises nothing when the value is unchanged.
        if (value == _XServer)
          return;
        _XServer = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("XServer"));
      }
    }

    public string CustomXServerPath { get; set; }

    public string BeepFileName
    {
      get { return _BeepFileName; }
      set
      {
        _BeepFileName = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BeepFileName"));
      }
    }

    public bool ShowUnrecognizedCharactersAsHex { get; set; }
    public SmarTTYTheme Theme { get; set; }
    public DeviceTerminalSettings.ColorWrapper DefaultTextColor { get; set; }
    public ScrollbarMode VerticalScrollbarMode { get; set; }

    /// <summary>
    /// Left out of the XML because it only points back at this object; having no setter also keeps
    /// CopyValuesRecursively from replacing it.
    /// </summary>
    [XmlIgnore]
    public EditorSettingsWrapper EditorWrapper { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public static string DataDirectory
    {
      get
      {
        // Any exception while probing for portable.txt counts as not portable.
        bool portable = false;
        try
        {
          portable = File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "portable.txt"));
        }
        catch
        {
        }

        string name = Assembly.GetExecutingAssembly().GetName().Name;
        // A trailing "Core" is cut off case-insensitively, so an assembly named FooCore keeps its
        // settings in a Foo folder under application data.
        if (name.EndsWith("Core", StringComparison.InvariantCultureIgnoreCase))
          name = name.Substring(0, name.Length - 4);

        if (portable)
          return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PortableSettings");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
      }
    }

    private static GlobalSettings DoLoad()
    {
      try
      {
        // A missing file, unreadable XML or any other error is caught and yields a default object,
        // so the caller never sees the exception.
        using (FileStream stream = File.OpenRead(Path.Combine(DataDirectory, "Settings.xml")))
          return (GlobalSettings)new XmlSerializer(typeof(GlobalSettings)).Deserialize(stream);
      }
      catch
      {
        return new GlobalSettings();
      }
    }

    public static GlobalSettings Load()
    {
      GlobalSettings settings = DoLoad();
      if (settings != null)
        settings.FixDefaults();
      return settings;
    }

    /// <summary>
    /// Fills in values that a Settings.xml without these elements leaves at zero or null.
    /// </summary>
    private void FixDefaults()
    {
      // A fully transparent text color is replaced by opaque gray (211, 211, 211).
      if (DefaultTextColor.Alpha == 0)
        DefaultTextColor = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 211, 211, 211);
      // These assignments change Editor in place because it is a field; if it were a property, the
      // returned struct copy could not be assigned to.
      if (Editor.LightColors == null)
        Editor.LightColors = EditorColors.LightColors;
      if (Editor.DarkColors == null)
        Editor.DarkColors = EditorColors.DarkColors;
    }

    public void Save()
    {
      try
      {
        // Any failure, such as a folder without write access, is swallowed, so the caller can't
        // tell whether the settings were stored.
        string dir = DataDirectory;
        Directory.CreateDirectory(dir);
        using (FileStream stream = File.Create(Path.Combine(dir, "Settings.xml")))
          new XmlSerializer(typeof(GlobalSettings)).Serialize(stream, this);
      }
      catch
      {
      }
    }

    public GlobalSettings Clone()
    {
      // The copy holds only what XmlSerializer writes, that is, public read/write fields and
      // properties without XmlIgnore; its EditorWrapper comes from the constructor and points to
      // the copy.
      return XmlSerializationHelper.FromXmlString<GlobalSettings>(XmlSerializationHelper.ToXmlString(this, new Type[0]), new Type[0]);
    }

    /// <summary>
    /// Returns true only for reference types outside the core library that aren't arrays, such as
    /// VirtualTerminalSettings. Strings, arrays and all value types, including the EditorSettings
    /// struct, are assigned whole.
    /// </summary>
    private static bool ShouldCopyMemberwise(Type type)
    {
      if (type.IsClass)
      {
        if (type.Assembly == typeof(string).Assembly)
          return false;
        if (type.IsArray)
          return false;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Copies public instance fields, then writable public properties, into target, descending into
    /// nested objects so the target's existing instances are updated rather than replaced. It
    /// returns false without copying when either side is null or the runtime types differ, and the
    /// caller then assigns the source value directly; for example, a target whose VirtualTerminal
    /// is null receives the source's instance itself.
    /// </summary>
    private static bool CopyValuesRecursively(object source, object target)
    {
      if (source == null || target == null)
        return false;
      if (source.GetType() != target.GetType())
        return false;

      foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
      {
        if (!ShouldCopyMemberwise(field.FieldType) || !CopyValuesRecursively(field.GetValue(source), field.GetValue(target)))
          field.SetValue(target, field.GetValue(source));
      }

      foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
      {
        if (property.CanWrite)
        {
          // Writing through the setters always raises PropertyChanged on the target for
          // DefaultDownloadDirectory and BeepFileName, and for XServer only when the value
          // differs.
          if (!ShouldCopyMemberwise(property.PropertyType) || !CopyValuesRecursively(property.GetValue(source, new object[0]), property.GetValue(target, new object[0])))
            property.SetValue(target, property.GetValue(source, new object[0]), new object[0]);
        }
      }
      return true;
    }

    public void CopyValuesTo(GlobalSettings target)
    {
      // The target keeps its PropertyChanged subscribers, because the event's backing field isn't
      // public, and it keeps its EditorWrapper, because that property has no setter.
      CopyValuesRecursively(this, target);
    }

    public class EditorColors
    {
      public DeviceTerminalSettings.ColorWrapper TextColor { get; set; }
      public DeviceTerminalSettings.ColorWrapper BackColor { get; set; }
      public DeviceTerminalSettings.ColorWrapper LineNumberBackground { get; set; }
      public DeviceTerminalSettings.ColorWrapper LineNumberForeground { get; set; }

      /// <summary>
      /// Each read builds a new object, so callers can change the result without altering these
      /// defaults.
      /// </summary>
      public static EditorColors DarkColors
      {
        get
        {
          return new EditorColors
          {
            TextColor = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 255, 255, 255),
            BackColor = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 58, 46, 15),
            LineNumberBackground = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 64, 64, 64),
            LineNumberForeground = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 211, 211, 211)
          };
        }
      }

      public static EditorColors LightColors
      {
        get
        {
          return new EditorColors
          {
            TextColor = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 0, 0, 0),
            BackColor = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 250, 250, 210),
            LineNumberBackground = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 240, 240, 240),
            LineNumberForeground = DeviceTerminalSettings.ColorWrapper.FromARGB(255, 169, 169, 169)
          };
        }
      }
    }

    public struct EditorSettings
    {
      public string TemporaryDirectory;
      public int TabSize;
      public bool ShowLineNumbers;
      public EditorColors DarkColors;
      public EditorColors LightColors;

      public EditorColors GetEffectiveColors(SmarTTYTheme theme)
      {
        // Any theme other than Dark gets the light colors.
        if (theme != SmarTTYTheme.Dark)
          return LightColors;
        return DarkColors;
      }
    }

    public enum ScrollbarMode
    {
      [DisplayText("Always visible")]
      Show = 0,
      [DisplayText("Always hidden")]
      Hide = 1,
      [DisplayText("Hover mouse to show")]
      Auto = 2,
    }
  }
}
