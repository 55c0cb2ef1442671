/*
 * Holds a font family and an integer size, and converts them to and from text of the form {Font
 * Family, Size=N}.
 */
using System;

namespace Dravidor.GUI.Portable.Theming
{
	public struct PortableFontSpecifier
	{
		public string FontFamily;
		public int Size;

		public bool IsValid => !string.IsNullOrEmpty(FontFamily) && Size > 0;

		public string AsStringIfDefined => IsValid ? ToString() : null;

		/// <summary>
		/// Returns the empty default when both fields equal those of other, and otherwise returns
		/// this value unchanged.
		/// </summary>
		public PortableFontSpecifier DefaultIfMatches(PortableFontSpecifier other)
		{
			if (FontFamily == other.FontFamily && Size == other.Size)
				return default(PortableFontSpecifier);
			return this;
		}

		public static PortableFontSpecifier? TryParse(string text)
		{
			if (text?.StartsWith("{Font") == true && text.EndsWith("}"))
			{
				// Cuts off the five characters of "{Font" and the closing brace; for example
				// "{Font Consolas, Size=12}" yields the family Consolas and the size 12.
				text = text.Substring(5, text.Length - 6).Trim();
				var result = default(PortableFontSpecifier);
				foreach (var part in text.Split(','))
				{
					var item = part.Trim();
					if (item.Contains("="))
					{
						var keyAndValue = item.Split('=');
						if (keyAndValue.Length == 2)
						{
							var key = keyAndValue[0].Trim();
							var value = keyAndValue[1].Trim();
							if (key.Equals("Size", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int size))
								result.Size = size;
						}
					}
					else
						result.FontFamily = item;
				}

				// Text with no family part yields null even if a size was parsed; when there are
				// several family parts, the last one wins.
				if (!string.IsNullOrEmpty(result.FontFamily))
					return result;
			}

			return null;
		}

		public override string ToString()
		{
			if (FontFamily == null)
				return null;
			return string.Format("{{Font {0}, Size={1}}}", FontFamily, Size);
		}
	}
}
