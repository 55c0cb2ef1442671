/*
 * Lists the XML token kinds under the "XML" language name, with ValueCount last so its value
 * equals the seven kinds before it.
 */
using Dravidor.LanguageDrivers.Declarative.XML;

namespace Dravidor.LanguageDrivers.Declarative.XML
{
	[LanguageName("XML")]
	public enum XMLTokenType
	{
		Text,

		Tag,

		EscapedCharacter,

		AttributeName,
		AttributeAssignment,
		AttributeValue,
		Comment,

		ValueCount,
	}
}
