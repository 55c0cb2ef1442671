/// <summary>
/// Holds the dialog text and options for one SSH connection entry. The window title, button text
/// and description default to new-connection wording, IsEnabled starts true, and the other values
/// start unset. The properties only read and write their backing fields. Clone uses
/// MemberwiseClone, so the copy refers to the same strings, and later setter calls on either object
/// leave the other unchanged.
/// </summary>
public class ConnectionProfile
{
  public bool IsVisible;
  private string _Address;
  private bool _SaveOnExit;
  private bool _IsDefault;
  private string _WindowTitle = "SmarTTY - New SSH Connection";
  private string _ConnectButtonText = "_Connect";
  private string _Description = "Setup new SSH connection";
  private bool _IsEnabled = true;

  public string WindowTitle
  {
    get { return _WindowTitle; }
    set { _WindowTitle = value; }
  }

  public string ConnectButtonText
  {
    get { return _ConnectButtonText; }
    set { _ConnectButtonText = value; }
  }

  public string Description
  {
    get { return _Description; }
    set { _Description = value; }
  }

  public bool IsEnabled
  {
    get { return _IsEnabled; }
    set { _IsEnabled = value; }
  }

  public string Address
  {
    get { return _Address; }
    set { _Address = value; }
  }

  public bool SaveOnExit
  {
    get { return _SaveOnExit; }
    set { _SaveOnExit = value; }
  }

  public bool IsDefault
  {
    get { return _IsDefault; }
    set { _IsDefault = value; }
  }

  public ConnectionProfile Clone()
  {
    return (ConnectionProfile)MemberwiseClone();
  }
}
