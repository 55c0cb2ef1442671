using System;
using System.Reflection;
using Microsoft.Win32;

namespace VisualGDB
{
	/// <summary>
	/// The plug-in's own settings. Under Visual Studio they are kept in the registry, one value a
	/// public field; elsewhere a derived class keeps them in the shell's settings files.
	/// </summary>
	public class VisualGDBSettings
	{
		const string RegistryPath = @"Software\Dravidor\VisualGDB\Settings";

		public VisualGDBSettings(bool autoSave)
		{
		}

		public virtual void Save() => DoSaveToRegistry();

		public void DoLoadFromRegistry()
		{
			using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				if (key == null)
					return;
				foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
					if (key.GetValue(field.Name) is string value)
						field.SetValue(this, System.ComponentModel.TypeDescriptor.GetConverter(field.FieldType).ConvertFromInvariantString(value));
			}
		}

		public void DoSaveToRegistry()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
				foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
					key.SetValue(field.Name, Convert.ToString(field.GetValue(this), System.Globalization.CultureInfo.InvariantCulture) ?? "");
		}
	}
}
