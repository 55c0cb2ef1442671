/*
 * Picks a decompressor from the first four bytes of a seekable stream and extracts the archive
 * into a LinkingFileSink. Gzip is decoded in-process, and zip entries go through the IFileStore
 * calls. Bzip2 and xz are piped through an external process whose output is parsed as tar. For the
 * tar cases, the entries TarReader returns go to BuildFilter after parsing, with a null tarball
 * root and no callback.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

public class ArchiveExtractor
{
    /// <summary>
    /// bzip2 options: decompress (-d) and write to standard output (-c), which the tar parser then
    /// reads.
    /// </summary>
    public const string DecompressArgs = "-c -d";

    public static void ExtractGzip(Stream aStream, IFilterBuilder aFilter)
    {
        // leaveOpen is true, so disposing the decompressor leaves the caller's stream open.
        using (GZipStream aDecompressed = new GZipStream(aStream, CompressionMode.Decompress, true))
        {
            TarReader aExtractor = new TarReader(aDecompressed, aFilter);
            aExtractor.TarFileStream = aStream;
            List<ArchiveEntry> someFiles = aExtractor.ParseSourceTarball(false);
            if (someFiles.Count > 0)
            {
                List<string> someFailed;
                aFilter.BuildFilter(someFiles, out someFailed, null, null);
            }
        }
    }

    /// <summary>
    /// Has the FileSink.PathMapper shape, so it can serve as a name mangler; the root argument is
    /// ignored. 'pkg/bin/tool' becomes 'bin/tool', '/etc/x' becomes 'etc/x', and 'README' stays as
    /// it is.
    /// </summary>
    public static void StripFirstSegment(string _, ref string aName)
    {
        // Removes the top-level directory from the name
        int aIndexOfSlash = aName.IndexOfAny(new char[] { '\\', '/' });
        if (aIndexOfSlash != -1)
            aName = aName.Substring(aIndexOfSlash + 1);
    }

    /// <summary>
    /// Null names are skipped. Directories get SetModified with a default DateTime, which FileSink
    /// treats as no timestamp. File data goes into the stream OpenRead returns, which FileSink
    /// opens for writing; a null stream skips the entry.
    /// </summary>
    public static void ExtractZip(Stream aStream, IFileStore aFilter)
    {
        ZipReader aZip = new ZipReader(aStream);
        long aBytesDone = 0;
        foreach (ZipReader.Entry aEntry in aZip.Entries)
        {
            if (aEntry.FileName == null)
                continue;

            if (aEntry.IsDirectory)
                aFilter.SetModified(aEntry.FileName, default(DateTime));
            else
            {
                using (Stream aWriter = aFilter.OpenRead(aEntry.FileName, (int)aEntry.UncompressedSize))
                {
                    if (aWriter != null)
                    {
                        // Progress sent through Truncate is the compressed size of earlier file
                        // entries plus this entry's count, against the archive's total compressed
                        // size.
                        aZip.ExtractEntry(aEntry, aWriter, (aDone, aTotal) => aFilter.Truncate(aEntry.FileName, aBytesDone + aDone, aZip.TotalCompressedSize));
                    }
                }
                // Counted even for skipped entries, so progress still moves past them.
                aBytesDone += aEntry.CompressedSize;
            }
        }
    }

    public static void Extract(Stream aStream, LinkingFileSink aFilter, IDebugLogger aLogger, string aBin)
    {
        byte[] aSignature = new byte[0x4];
        if (4 != aStream.Read(aSignature, 0, 4))
            throw new Exception("Cannot read package signature");

        // Rewinds so the chosen extractor starts at byte zero, which needs a seekable stream.
        aStream.Seek(0, SeekOrigin.Begin);
        if (aSignature[0] == 0x1F && aSignature[1] == 0x8B)
            ExtractGzip(aStream, aFilter);
        else if (aSignature[0] == 'P' && aSignature[1] == 'K')
            ExtractZip(aStream, aFilter);
        else if (aSignature[0] == 'B' && aSignature[1] == 'Z' && aSignature[2] == 'h' && aSignature[3] == '9')
            RunExternalExtractor(aStream, aFilter, aLogger, Path.Combine(aBin, @"bzip2.exe"), DecompressArgs, true);
        else if ((aSignature[0] == 'X' && aSignature[1] == 'X' && aSignature[2] == 'A' && aSignature[3] == 'D') ||
                (aSignature[0] == 0xFD && aSignature[1] == '7' && aSignature[2] == 'z' && aSignature[3] == 'X'))
        {
            if (PlatformInfo.IsPrimaryPlatform)
                RunExternalExtractor(aStream, aFilter, aLogger, Path.Combine(aBin, @"xzdec.exe"), "-", true);
            else
            {
                RunExternalExtractor(aStream, aFilter, aLogger, "xz", "-d -", true);
            }
        }
        else
            throw new Exception("Unknown archive format");
    }

    /// <summary>
    /// Read loops until the requested count is filled or the source returns zero or less; every
    /// other member forwards to the source. It wraps the child's output, where one pipe read may
    /// return fewer bytes than asked.
    /// </summary>
    private class FullReadStream : Stream
    {
        private Stream m_Source;

        public FullReadStream(Stream aSource)
        {
            m_Source = aSource;
        }

        public override bool CanRead => m_Source.CanRead;

        public override bool CanSeek => m_Source.CanSeek;

        public override bool CanWrite => m_Source.CanWrite;

        public override void Flush()
        {
            m_Source.Flush();
        }

        public override long Length => m_Source.Length;

        public override long Position
        {
            get => m_Source.Position;
            set => m_Source.Position = value;
        }

        public override int Read(byte[] aMem, int anOffset, int aLen)
        {
            int aTotal = 0;
            while (aTotal < aLen)
            {
                // To handle pipe buffering and EOF conditions
                int n = m_Source.Read(aMem, anOffset + aTotal, aLen - aTotal);
                if (n <= 0)
                    return aTotal > 0 ? aTotal : n;
                aTotal += n;
            }
            return aTotal;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_Source.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            m_Source.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_Source.Write(buffer, offset, count);
        }

        public override int ReadTimeout
        {
            get => m_Source.ReadTimeout;
            set => m_Source.ReadTimeout = value;
        }

        public override void Close()
        {
            m_Source.Close();
        }
    }

    public static void RunExternalExtractor(Stream aStream, IFilterBuilder aFilter, IDebugLogger aContext, string aExe, string anArgs, bool feedStdin)
    {
        Process p = null;
        bool aFinished = false;
        // When the platform is UnixStyle, a bare name is replaced by its first candidate in the
        // map FindExecutablesInPath returns for the extra directory. If none is found, the name
        // goes to Process.Start unchanged.
        if (PlatformInfo.CurrentPlatform == ReviewStage.UnixStyle && !Path.IsPathRooted(aExe))
        {
            List<string> aCandidates = FileSystemHelper.FindExecutablesInPath(new string[] { "/opt/homebrew/bin" }).GetOrDefault(aExe);
            string aFoundExe = aCandidates?.FirstOrDefault();
            if (aFoundExe != null)
                aExe = aFoundExe;
        }

        p = Process.Start(new ProcessStartInfo(aExe, anArgs) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = feedStdin });
        // Standard error is drained asynchronously so the child cannot stall on a full error pipe.
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) aContext?.ReportDebugLine(e.Data, RetryMode.Once); };
        p.BeginErrorReadLine();
        try
        {
            if (feedStdin)
            {
                // Input is copied on its own thread, because writing it all before reading output
                // could block once both pipe buffers fill.
                new Thread(new ThreadStart(delegate
                {
                    try
                    {
                        byte[] aBuf = new byte[1 << 20];
                        while (true)
                        {
                            int n = aStream.Read(aBuf, 0, aBuf.Length);
                            // && binds tighter than ||, so copying stops at end of input, when the
                            // logger requests abort, or once aFinished is set.
                            if (n <= 0 || aContext != null && aContext.AbortRequested || aFinished)
                                break;
                            p.StandardInput.BaseStream.Write(aBuf, 0, n);
                        }
                        // Closing standard input signals end of data, so the decompressor can
                        // finish and close its output.
                        p.StandardInput.BaseStream.Close();
                    }
                    catch (Exception e)
                    {
                        aContext?.AttachException(e, "failed to feed compressed data to bzip2");
                    }
                })).Start();
            }
            List<ArchiveEntry> someFiles = new TarReader(new FullReadStream(p.StandardOutput.BaseStream), aFilter) { TarFileStream = aStream }.ParseSourceTarball(false);
            if (someFiles.Count > 0)
            {
                List<string> someFailed;
                aFilter.BuildFilter(someFiles, out someFailed, null, null);
            }
        }
        finally
        {
            // Tells the feeder thread to stop before its next write; errors from checking or
            // killing the process are swallowed.
            aFinished = true;
            try
            {
                if (!p.HasExited)
                    p.Kill();
            }
            catch
            {
            }
        }
    }
}
