namespace MeldeTia.Text
{
	/// <summary>
	/// How a settings page shows: always, or only while it has settings to show.
	/// </summary>
	public enum ObservableSettingsPageKind
	{
		Normal = 0,
		AutoHide = 1,
	}
}
