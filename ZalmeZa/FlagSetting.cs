/*
 * Holds one boolean setting; Default holds a disabled instance.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Tools;

public class FlagSetting : SettingBase
{
	public bool Enabled;
	
	public FlagSetting(bool enabled = false)
	{
		Enabled = enabled;
	}
	
	public static FlagSetting Default = new FlagSetting(false);
}
