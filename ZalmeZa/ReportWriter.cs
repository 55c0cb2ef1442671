/*
 * Measures how many bytes each area adds to an output stream and writes a plain-text report to a
 * separate file. Callers wrap writing in MeasureArea scopes and may call CompareTimestamps to sort
 * files into matching and outdated lists. Dispose then writes the area sizes and both lists and
 * closes the report writer. The measured stream itself is not closed here.
 */
using ZalmeZa.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

public class ReportWriter : IDisposable
{
    long[] m_AreaSizes = new long[8];
    private readonly System.IO.FileStream m_Stream;
    private readonly System.IO.StreamWriter m_AuxWriter;

    List<string> m_TouchedFiles = new List<string>();
    List<string> m_OutdatedFiles = new List<string>();
    public ReportWriter(System.IO.FileStream stream, string auxDumpPath)
    {
        m_Stream = stream;
        m_AuxWriter = new System.IO.StreamWriter(auxDumpPath);
    }


    /// <summary>
    /// Records the stream position when created and stores the distance moved when disposed;
    /// measuring the same area twice keeps only the last size.
    /// </summary>
    private class AreaTimer : IDisposable
    {
        readonly ReportWriter m_Writer;
        readonly AreaKind m_Identifier;
        readonly long m_StartPos;

        public AreaTimer(ReportWriter writer, AreaKind identifier)
        {
            m_Writer = writer;
            m_Identifier = identifier;
            m_StartPos = m_Writer.m_Stream.Position;
        }

        public void Dispose()
        {
            m_Writer.m_AreaSizes[(int)m_Identifier] = m_Writer.m_Stream.Position - m_StartPos;
        }
    }

    public enum AreaKind
    {
        None,
        Sources,
        Headers,
        Resources,
        Code,
        Data,
        Metadata,
        Other,
        Total,
    }

    internal IDisposable MeasureArea(AreaKind identifier)
    {
        return new AreaTimer(this, identifier);
    }

    public void WriteAreaSizes()
    {
        m_AuxWriter.WriteLine("=== Area sizes ===");
        // Lists every area except Total, largest first.
        foreach (var area in Enum.GetValues(typeof(AreaKind)).OfType<AreaKind>().Where(x => x != AreaKind.Total).Select(x => new
        {
            AreaID = x,
            Size = m_AreaSizes[(int)x]
        }).OrderByDescending(x => x.Size))
            m_AuxWriter.WriteLine($"{area.AreaID}: {StringHelpers.FormatBytesTruncated(area.Size, true)}");

    }

    internal void WriteLine(string line)
    {
        m_AuxWriter.WriteLine(line);
    }

    /// <summary>
    /// Writes the report sections in order and then disposes the aux writer, so nothing can be
    /// written to the report afterwards.
    /// </summary>
    public void Dispose()
    {
        WriteAreaSizes();

        m_AuxWriter.WriteLine($"{m_TouchedFiles.Count} matching files");

        foreach (var f in m_TouchedFiles)
            m_AuxWriter.WriteLine(f);

        m_AuxWriter.WriteLine($"{m_OutdatedFiles.Count} outdated files");

        foreach (var f in m_OutdatedFiles)
            m_AuxWriter.WriteLine(f);
        
        m_AuxWriter.Dispose();
    }

    /// <summary>
    /// Zero entries are skipped; the others hold expected Unix seconds and are compared with the
    /// file's last write time in UTC.
    /// </summary>
    public void CompareTimestamps(DocumentSource outputFiles, IntArrayView timeModificationTable)
    {
        for (int i = 0; i < timeModificationTable.Count; i++)
        {
            var expected = timeModificationTable[i];
            if (expected == 0)
                continue;
            var doc = outputFiles.GetDocumentPath(i, SwitchState.IgnoreCase).ToDocumentPath();
            int actual = System.IO.File.GetLastWriteTime(doc.FullPath).ToUniversalTime().ToUnixSeconds();
            if (actual == expected)
                m_TouchedFiles.Add(doc.FullPath);
            else
            {
                // diff is actual minus expected: a file written at 1060 against an expected 1000
                // gives 60.
                int diff = actual - expected;
                m_OutdatedFiles.Add($"{doc.FullPath} ({diff} seconds older)");
            }
        }
    }
}
