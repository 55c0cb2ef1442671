/*
 * Pairs patch snippets with the files they target. Each patch's JSON metadata supplies an id, a
 * summary and an edit type, and the patch's own name is the target file name. Entries are
 * collected by id, then looked up by name among the candidate files. Each hit becomes a
 * PatchDocument holding the diff lines together with the target's lines, offsets and path. A patch
 * whose target is not found is reported to the patcher through Replace instead.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class PatchFileMatcher
{
    public static List<PatchDocument> MatchPatchesToFiles(Snippet[] patches, ISemanticPatcher manager, Snippet[] files)
    {
        // Keyed by metadata id, so a later patch with the same id replaces an earlier one; patches
        // with no metadata, no JSON object, no id, or whose parsing throws are left out.
        Dictionary<string, PatchEntry> found = new Dictionary<string, PatchEntry>();
        foreach (var patch in patches)
        {
            try
            {
                if (patch.MetadataJson != null)
                {
                    var d = JsonReader.Parse(patch.MetadataJson) as JSONObject.Dictionary;
                    if (d != null)
                    {
                        var id = d.TryGetString("id");
                        if (id != null)
                            found[id] = new PatchEntry { Id = id, TargetName = patch.Name, Summary = d.TryGetString("summary"), Kind = d.TryGetString("type"), SourceFile = patch };
                    }
                }
            }
            catch
            {
            }
        }

        // Only files whose Source is null or cached are candidates, and a file with a null name is
        // keyed as "???".
        var presentFiles = files.Where(f => f.Source?.IsCached ?? true).ToOverridingDictionary(f => f.Name ?? "???");
        var diffs = new List<PatchDocument>();
        foreach (var f in found.Values)
        {
            var f1 = f;
            var target = presentFiles.GetOrDefault(f1.TargetName ?? "");
            // Null Lines marks a target name with no candidate file, so the patch is reported and
            // gets no PatchDocument.
            if (target.Lines == null)
            {
                manager.Replace(f1.SourceFile, "Could not match '" + f1.TargetName + "' to any existing files");
                continue;
            }

            diffs.Add(new PatchDocument
            {
                DiffLines = f1.SourceFile.Lines,
                OriginalLines = target.Lines,
                Lines = target.Source.Tags,
                LineNumbers = target.Offsets,
                EditKind = f1.Kind,
                EditId = f1.Id,
                FilePath = target.Source.SourcePath
            });
        }

        return diffs;
    }

    private struct PatchEntry
    {
        public string TargetName;
        public string Kind;
        public string Id;
        public string Summary;
        public Snippet SourceFile;

        public override string ToString()
        {
            return Summary;
        }
    }
}

namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
	/// <summary>
	/// Pairs an edit id with the message of the exception that stopped that edit; ApplyPatches
	/// returns these.
	/// </summary>
	public record struct RejectedEdit : IEquatable<RejectedEdit>
	{
		public RejectedEdit(string editID, string reason)
		{
			EditID = editID;
			Reason = reason;
		}

		public string EditID { get; set; }
		public string Reason { get; set; }

		public void Deconstruct(out string editID, out string reason)
		{
			editID = EditID;
			reason = Reason;
		}
	}
}
