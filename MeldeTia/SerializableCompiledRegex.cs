using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace MeldeTia
{
	/// <summary>
	/// A regular expression saved as its pattern text; the compiled regex is built on first use.
	/// </summary>
	public class SerializableCompiledRegex
	{
		public string Pattern;

		Regex _Regex;

		[XmlIgnore]
		public Regex Regex => _Regex ?? (Pattern == null ? null : (_Regex = new Regex(Pattern, RegexOptions.Compiled)));
	}
}
