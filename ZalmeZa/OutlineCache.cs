/*
 * Builds outlines for a batch of analysis jobs once and later turns each job into a snippet. The
 * constructor walks the jobs in order, checking for cancellation, skipping jobs not marked
 * analyzable and storing each non-null outline by path; an exception in one job goes to OnError
 * and the loop moves on. MergeCode runs every job through BuildQuotedDocument, which prefers a
 * scoped outline snippet and falls back to the plain text.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;
using System.Linq;

public class OutlineCache : IOutlineProvider, System.IDisposable
{
    readonly DocumentAnalysisJob[] _Jobs;
    /// <summary>
    /// Keyed by path, so a later job with the same path replaces the earlier outline.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<DocumentPath, WrappedSemanticOutline> _Trees = new System.Collections.Generic.Dictionary<DocumentPath, WrappedSemanticOutline>();

    public OutlineCache(IPersistableNode ProgressCallback, DocumentAnalysisJob[] Jobs, System.Action<System.Exception> OnError)
    {
        _Jobs = Jobs;
        foreach (var job in Jobs)
        {
            // Cancellation throws out of the constructor, so no partly filled cache is handed
            // back.
            if (ProgressCallback != null && ProgressCallback.IsCancelled)
                throw new System.OperationCanceledException();
            if (!job.IsAnalyzable)
                continue;
            try
            {
                ProgressCallback?.Attach(new StatusMessage("Analyzing " + job.Path.FileName + "...", -1d));
                var tree = job.Document.WrapOutline(ProgressCallback);
                if (tree != null)
                    _Trees[job.Path] = tree;
            }
            catch (System.Exception ex)
            {
                OnError?.Invoke(ex);
            }
        }
    }

    static Snippet BuildQuotedDocument(DocumentAnalysisJob job, CodeMergingStrategy mode, PersistentScope[] scopes)
    {
        // Splitting on '\n' and trimming '\r' gives the same lines for LF and CRLF text; an empty
        // document yields one empty line.
        var lines = job.Document.Text.Split('\n').ArraySelect(line => line.TrimEnd('\r'));
        Snippet res = default;

        System.Exception error = null;
        try
        {
            // Only scopes for this job's file count; if any of them covers the entire file, no
            // outline snippet is built and the full-text fallback below is used.
            scopes = scopes.ArrayWhere(s => s.FilePath == job.Path);
            if (scopes.Any(s => s.IsEntireFile) == false)
            {
                var info = new MergeRequest(lines, job.Text, job.Path, job.IsCodeFile, job.StepIndex, mode);
                var tree = job.Document.WrapOutline(null);
                if (tree != null)
                    res = tree.BuildCodeSnippet(info, scopes);
            }
        }
        catch (System.Exception ex)
        {
            // The error is kept and attached to the fallback request instead of being rethrown.
            error = ex;
        }

        // A default Snippet has no Source, so this one check covers a whole-file scope, a null
        // outline and an exception.
        if (res.Source == null)
        {
            res = new Snippet
            {
                Name = job.Text,
                Lines = GetNumberedLines(lines, mode),
                Source = new ParseRequest(job.Path, null, null, job.Text, lines, true, job.StepIndex, error)
            };
        }

        return res;
    }

    static string[] GetNumberedLines(string[] lines, CodeMergingStrategy mode)
    {
        // A null strategy gives unnumbered lines; Original and Condensed number alike here because
        // every line is shown, e.g. ["a","b"] becomes ["1: a","2: b"].
        if (mode?.LineNumberMode == CodeMergingStrategy.LineNumberOutputMode.Original ||
            mode?.LineNumberMode == CodeMergingStrategy.LineNumberOutputMode.Condensed)
        {
            var numbered = new string[lines.Length];
            for (int i = 0; i < lines.Length; i++)
                numbered[i] = $"{i + 1}: {lines[i]}";
            return numbered;
        }

        return lines;
    }

    public MergeSet MergeCode(CodeMergingStrategy strategy, PersistentScope[] scopes)
    {
        // One snippet per job in job order, including jobs skipped during analysis.
        return new MergeSet(_Jobs.ArraySelect(j => BuildQuotedDocument(j, strategy, scopes)), new System.Collections.Generic.HashSet<PersistentScopeKey>(), 0);
    }

    public void Dispose()
    {
        // Nothing to dispose
    }

    public WrappedSemanticOutline GetOutline(DocumentPath path) => _Trees.GetOrDefault(path);

    public OutlineDocument[] GetScopes(int timeoutMs, PersistentScope[] scopes)
    {
        return null;
    }
}
