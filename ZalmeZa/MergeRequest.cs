/*
 * Holds one merge's inputs, built by OutlineCache from a job and read by OutlineSnippetBuilder
 * while copying source lines.
 */
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

public class MergeRequest
{
    #region Fields
    /// <summary>
    /// Indexed by zero-based source line; LineCollector reads quote ranges straight from this
    /// array, so it must match the text the outline was built from.
    /// </summary>
    public readonly string[] Lines;
    public readonly string Name;
    public readonly DocumentPath Path;
    public readonly bool IncludeAll;
    public readonly int StepIndex;
    public readonly CodeMergingStrategy MergingStrategy;
    #endregion

    #region Constructors and destructors
    public MergeRequest(
        string[] lines,
        string name,
        DocumentPath path,
        bool includeAll,
        int stepIndex,
        CodeMergingStrategy mergingStrategy)
    {
        Lines = lines;
        Name = name;
        Path = path;
        IncludeAll = includeAll;
        StepIndex = stepIndex;
        MergingStrategy = mergingStrategy;
    }
    #endregion
}
