using System.Windows.Media;
using Dravidor.GUI.Portable.CommonThemeKeys;
using Application = System.Windows.Application;

namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	/// <summary>
	/// Defines fonts which can be referred to in application styles. 
	/// </summary>
	public static class Fonts
	{
		/// <summary>
		/// A private key type, so these resource keys cannot clash with string keys or keys defined
		/// elsewhere.
		/// </summary>
		private class FontKey
		{
			private string _Name;

			public FontKey(string name)
			{
				_Name = name;
			}

			public override string ToString() => _Name;
		}

		/// <summary>
		/// The keys can be replaced, but ProvideDefaultFonts fills in only keys that are still
		/// FontKey instances.
		/// </summary>
		public static object ControlFontFamilyKey { get; set; } = new FontKey("ControlFontFamily");
		public static object ControlFontSizeKey { get; set; } = new FontKey("ControlFontSize");

		public static object HeaderFontFamilyKey { get; set; } = new FontKey("HeaderFontFamily");
		public static object HeaderFontSizeKey { get; set; } = new FontKey("HeaderFontSize");

		public static object CodeFontFamilyKey { get; set; } = new FontKey("CodeFontFamily");
		public static object CodeFontSizeKey { get; set; } = new FontKey("CodeFontSize");

		public static object TerminalFontFamilyKey { get; set; } = new FontKey("TerminalFontFamily");
		public static object TerminalFontSizeKey { get; set; } = new FontKey("TerminalFontSize");

		public static void ProvideDefaultFonts()
		{
			var app = Application.Current;
			// Without a running WPF application there is nowhere to put the resources, so nothing
			// is set.
			if (app == null)
				return;

			//Control is the usual text which appears everywhere in the UI.
			SetResource(app, ControlFontFamilyKey, () => System.Windows.Controls.Control.FontFamilyProperty.DefaultMetadata.DefaultValue);
			// The control size uses WPF's default control font size, so undecorated controls and
			// styles using this key match.
			SetResource(app, ControlFontSizeKey, () => System.Windows.Controls.Control.FontSizeProperty.DefaultMetadata.DefaultValue);

			//Headers are used for wizard page titles and similar elements
			SetResource(app, HeaderFontFamilyKey, () => System.Windows.Controls.Control.FontFamilyProperty.DefaultMetadata.DefaultValue);
			SetResource(app, HeaderFontSizeKey, () => 22.0);

			//Code is the font for the code editor
			SetResource(app, CodeFontFamilyKey, () => new FontFamily("Consolas"));
			SetResource(app, CodeFontSizeKey, () => 12.0);

			//Terminal is the font for terminal-based applications
			SetResource(app, TerminalFontFamilyKey, () => new FontFamily("Consolas"));
			SetResource(app, TerminalFontSizeKey, () => 12.0);
		}

		private static void SetResource(Application app, object key, System.Func<object> value)
		{
			// A key replaced by the host is left alone, so defaults never overwrite resources the
			// host provides.
			if (key is FontKey)
			{
				// A failed value or resource assignment leaves that key undefined instead of
				// stopping the other defaults.
				try
				{
					app.Resources[key] = value();
				}
				catch
				{
				}
			}
		}
	}
}
