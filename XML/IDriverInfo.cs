using System;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A language driver as the component registry gives it for a file extension.
/// </summary>
public interface IDriverInfo
{
	string DisplayName { get; }
	string LanguageName { get; }
	Type TokenType { get; }
	ISemanticOutlineParser OutlineParser { get; }
	ILanguageService2 CreateSession(SessionContext context, ScopeInfo scope);
}
