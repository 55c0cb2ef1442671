/*
 * Installs a value formatter that turns Color and PortableFontSpecifier setting values into text
 * and back, and passes every other node type to the base formatter. Colors are written as hex with
 * alpha only when not opaque, and the all-zero default color is written as the empty marker.
 * Parsing accepts the same forms.
 */
using MeldeTia.Settings;
using Dravidor.GUI.Portable.Theming;
using System.Windows.Media;
using Dravidor.GUI.Portable.CommonThemeKeys;

public class SettingsHostBase : SettingsStoreBase
{
	public SettingsHostBase()
	{
		base.ValueFormatter = new ValueFormatter();
	}

	protected class ValueFormatter : SettingsStoreBase.SettingTreeValueFormatter
	{
		static class EmptyMarkers
		{
			public const string EmptyText = "<empty>";
		}

		static string GetColorStringRepresentation(Color c)
		{
			if (c == default(Color))
				return EmptyMarkers.EmptyText;

			// For example, (A=255,R=255,G=0,B=0) gives "#ff0000" and (A=128,R=255,G=0,B=0) gives
			// "#80ff0000".
			return (c.A != 255 ? string.Format("#{0:x2}", c.A) : "#") + string.Format("{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
		}

		public static Color? ParseColor(string text)
		{
			if (text == EmptyMarkers.EmptyText)
				return default(Color);

			if (string.IsNullOrEmpty(text) || text[0] != '#')
				return null;

			byte alpha = 0xff;
			int ofs = 1;


			// Nine characters means '#', two alpha digits and six color digits. Otherwise alpha
			// stays 255 and exactly six digits must follow, so "#ff0000" parses as opaque red.
			if (text.Length == 1 + 2 + 6)
			{
				if (!byte.TryParse(text.Substring(ofs, 2), System.Globalization.NumberStyles.HexNumber, null, out alpha))
					return null;
				ofs += 2;
			}

			if (text.Length != ofs + 6)
				return null;


			byte red, green, blue;
			if (!byte.TryParse(text.Substring(ofs, 2), System.Globalization.NumberStyles.HexNumber, null, out red) ||
				!byte.TryParse(text.Substring(ofs + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out green) ||
				!byte.TryParse(text.Substring(ofs + 4, 2), System.Globalization.NumberStyles.HexNumber, null, out blue))
				return null;

			return Color.FromArgb(alpha, red, green, blue);
		}

		public override string NodeValueToString(IBoundSettingNode node)
		{
			if (node is ISettingValueNode<Color> colorProperty)
				return GetColorStringRepresentation(colorProperty.Value);

			if (node is ISettingValueNode<PortableFontSpecifier> fontProperty)
				return fontProperty.Value.ToString();

			return base.NodeValueToString(node);
		}

		/// <summary>
		/// If a color or font parse fails, the node falls through to the base formatter instead of
		/// returning.
		/// </summary>
		public override void TrySetNodeValue(IBoundSettingNode node, string value)
		{
			if (node is ISettingValueNode<Color> colorProperty)
			{
				var c = ParseColor(value);
				if (c != null)
				{
					colorProperty.Value = c.Value;
					return;
				}
			}

			if (node is ISettingValueNode<PortableFontSpecifier> fontProperty)
			{
				var f = PortableFontSpecifier.TryParse(value);
				if (f != null)
				{
					fontProperty.Value = f.Value;
					return;
				}
			}
			base.TrySetNodeValue(node, value);
		}
	}
}
