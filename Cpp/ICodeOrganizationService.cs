using System;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A code services driver as the component registry gives it for a file: its outline parser and
/// the editor session that colours the file.
/// </summary>
public interface ICodeOrganizationService
{
	string LanguageId { get; }
	string DisplayName { get; }
	Type TokenType { get; }
	ISemanticOutlineParser OutlineParser { get; }
	ILanguageService2 CreateDocumentDriver(SessionContext context, ICodeScanner scanner);
}

/// <summary>
/// Scans a document in the background for a driver; the drivers here give none.
/// </summary>
public interface ICodeScanner
{
}

public interface IScannerHost
{
}

public class ScannerOptions
{
}

public interface ICodeFormatter
{
}
