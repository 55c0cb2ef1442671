/*
 * Carries one document through outline analysis and merging, with flags deciding whether its
 * outline is built and how it is merged.
 */
using ZalmeZa.Documents;

public struct DocumentAnalysisJob
{
    public readonly IParsedDocument Document;
    public readonly bool IsAnalyzable;
    public readonly bool IsCodeFile;
    public readonly int StepIndex;
    /// <summary>
    /// The only mutable field; OutlineCache passes it on as the snippet name, while the merged
    /// lines come from Document.Text.
    /// </summary>
    public string Text;
    public readonly DocumentPath Path;

    public DocumentAnalysisJob(string text, DocumentPath path, IParsedDocument document, bool isAnalyzable, bool isCodeFile, int stepIndex)
    {
        Text = text;
        Path = path;
        Document = document;
        IsAnalyzable = isAnalyzable;
        IsCodeFile = isCodeFile;
        StepIndex = stepIndex;
    }

    public override string ToString() => Path.ToString();
}
