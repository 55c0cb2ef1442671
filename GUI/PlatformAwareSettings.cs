/*
 * Maps the current platform to a settings subtree name, registers settings under that name, and
 * fires the Configured callback at most once.
 */
using System;
using Dravidor.GUI.Portable.Theming;
using MeldeTia.Settings;

public class PlatformAwareSettings : SettingsHostBase
{
	public string PlatformName
	{
		get
		{
			// Platforms not matched below share the "Default" subtree.
			switch (PlatformInfo.CurrentPlatform)
			{
				case ReviewStage.WindowsStyle:
					return "Windows";
				case ReviewStage.UnixStyle:
					return "Linux";
				case ReviewStage.MacStyle:
					return "MacOS";
				default:
					return "Default";
			}
		}
	}

	public BoundSettingContainerBase Container { get; private set; }

	public void RegisterForPlatform(BoundSettingContainerBase settings)
	{
		base.RegisterSubtree(PlatformName, settings);
	}

	Action<PlatformAwareSettings> _callback;

	public Action<PlatformAwareSettings> Configured { get => _callback; set => _callback = value; }

	bool hasBeenCalled = false;

	public void NotifyConfigured()
	{
		// The flag is set only when a callback is attached, so a call made before one exists does
		// not use up the single notification.
		if (!hasBeenCalled && Configured != null)
		{
			hasBeenCalled = true;
			Configured?.Invoke(this);
		}
	}
}
