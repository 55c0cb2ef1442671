/*
 * Turns disassembly and stack data from a GDB process into annotated or reconstructed instruction
 * lists, and wraps session failures in an exception that carries logs and a hint.
 * AnnotateSourceLocations fills in function names first, walking backwards, and then source lines,
 * which it resolves only for entries that already have a function name. GetInstructionWindow picks
 * one of three ways to rebuild stack frames for an address and passes each result through
 * ToParsedFrameSet. The lookups cache the last symbol and line range to cut down on calls into the
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using VisualGDBExtensibility;
using VisualGDBExpressions;

/// <summary>
/// Carries the failing session report and whether GDB exited unexpectedly, so handlers can inspect
/// both.
/// </summary>
class DebugSessionException : DebugSessionFailedException
{
    public readonly SessionReport Session;
	public readonly bool ExitedUnexpectedly;

	/// <summary>
	/// A null baseException means a premature exit, and the summary becomes a warning rather than
	/// an explanation. gdb must not be null, because its log files are attached.
	/// </summary>
	public DebugSessionException(Exception baseException, SessionReport gdb, bool wasUnexpectedExit) : base(baseException, baseException != null ? "Debug Session Failed" : "Debug Session Exited Prematurely", baseException != null ? SummaryKind.SummaryIsExplanation : SummaryKind.SummaryIsWarning)
    {
        this.Session = gdb;
		this.ExitedUnexpectedly = wasUnexpectedExit;

		AddAttachedFiles(gdb.GetLogFiles().ToArray());
		
		// An unexpected exit gets the crash hint; otherwise the hint is the base message, or empty
		// when there is none.
		if (wasUnexpectedExit)
			AddHint("GDB session terminated unexpectedly. If GDB crashed due to an internal error, the log could contain details about the cause.");
		else
			AddHint((baseException?.Message) ?? "");

	}
}

static class DisassemblyReader
{
    /// <summary>
    /// Largest offset past the closest symbol that CheckLargeAlignedStackFrames still treats as
    /// lying within one frame.
    /// </summary>
    private const int MaxSingleFrameSize = 4096;
    /// <summary>
    /// Returns one entry per input line, or null for null input; the option flags choose symbol
    /// annotation, source annotation or both.
    /// </summary>
    public static AnnotatedLine[] AnnotateSourceLocations(GdbProcess session, DisassemblyLine[] values, SourceMappingOptions resultTypes, Func<RawSourceFilePath, DocumentPath> pathMapping)
	{
        if (values == null)
            return null;

        AnnotatedLine[] result = new AnnotatedLine[values.Length];

        // Walks frames from last to first, reusing the previous symbol while addresses stay between
        // its start and an address already resolved to it, so lookups are skipped for frames in the same function.
        if (0 != (resultTypes & SourceMappingOptions.ClosestSymbol))
        {
            ulong? lastMemoryOffset = null;
            string lastMemoryFunction = null;
            // Example: a frame at 0x1010 resolves to f+0x10, giving lastMemoryOffset 0x1000 and
            // lastResolvedAddress 0x1010; an earlier frame at 0x1008 then reuses f with offset 8.
            ulong lastResolvedAddress = 0;
            for (int i = values.Length - 1; i >= 0; i--)
            {
                ulong? memoryOffset = values[i].GetBestMemoryAddress();
                if (memoryOffset != null)
                {
                    ulong actualMemoryOffset = memoryOffset.Value;

                    if (lastMemoryOffset.HasValue && actualMemoryOffset >= lastMemoryOffset.Value && actualMemoryOffset <= lastResolvedAddress && lastMemoryFunction != null)
                    {
                        result[i].FunctionName = lastMemoryFunction;
                        result[i].OffsetInFunction = actualMemoryOffset - lastMemoryOffset.Value;
                    }
                    else
                    {
                        // A failed lookup also stores null in lastMemoryFunction, which blocks
                        // reuse until a later lookup succeeds.
                        result[i].FunctionName = lastMemoryFunction = session.SymbolLookupIfAvailable(actualMemoryOffset, out result[i].OffsetInFunction);
                        // The function start is found by subtracting the offset; the reuse range
                        // ends at this resolved address, not at the end of the function.
                        lastMemoryOffset = actualMemoryOffset - result[i].OffsetInFunction;
                        lastResolvedAddress = actualMemoryOffset;
                    }
                }
            }
        }
		if (0 != (resultTypes & SourceMappingOptions.DebugSymbols))
		{
			FileAndOneBasedLine last = new FileAndOneBasedLine();
			// The range from lastBestAddress up to (but not including) lastLineAddress covers the
			// last resolved line; setting lastLineAddress to 0 empties the range and forces a
			// fresh lookup.
			ulong lastLineAddress = 0, lastBestAddress = 0;
			RawSourceFilePath lastRawPath = new RawSourceFilePath();
			DocumentPath lastPath = new DocumentPath();

			for (int i = 0; i < values.Length; i++)
			{
				ulong? memoryOffset = values[i].GetBestMemoryAddress();
				if (memoryOffset != null)
				{
					ulong actualMemoryOffset = memoryOffset.Value;

                    // Only entries that received a function name in the first pass are mapped to
                    // source.
                    if (result[i].FunctionName != null)
					{
						// Example: with the cached range 0x2000 to 0x2010, address 0x2008 reuses
						// it with OffsetInLine 8, while 0x2010 falls outside and triggers a new
						// lookup.
						if (last.IsValid && actualMemoryOffset >= lastBestAddress && actualMemoryOffset < lastLineAddress)
						{
							result[i].CodeLocation = new DebuggerSourceLocation(lastPath, last.Line);
							result[i].LanguageID = "cpp";
							result[i].OffsetInLine = (uint)(actualMemoryOffset - lastBestAddress);
						}
						else
						{
							FileAndOneBasedLine loc = session.SourceLocationByAddressIfAvailable(actualMemoryOffset);
							if (loc.IsValid)
							{
								last = loc;
								// The path mapping runs again only when the file changes between
								// consecutive hits.
								if (last.File != lastRawPath.Path)
								{
									lastRawPath = new RawSourceFilePath(last.File);
									lastPath = pathMapping(lastRawPath);
								}

								result[i].CodeLocation = new DebuggerSourceLocation(lastPath, last.Line);
								result[i].LanguageID = "cpp";
								// Refills the cached range; if the bounds are unknown, the cache
								// is cleared and this entry keeps its location but gets no
								// OffsetInLine.
								if (session.TryGetLineBounds(last.File, last.Line, out lastBestAddress, out lastLineAddress))
									result[i].OffsetInLine = (uint)(actualMemoryOffset - lastBestAddress);
								else
								{
									last = new FileAndOneBasedLine();
									lastLineAddress = 0;
								}
							}
							else
							{
								last = new FileAndOneBasedLine();
								lastLineAddress = 0;
							}
						}
					}
				}
			}
		}

		return result;
	}

    public static InstructionWindow GetInstructionWindow(GdbProcess session, ulong address, StackTraceExtractionMode extractionMode, int frameCount)
    {
        if (extractionMode == StackTraceExtractionMode.Unwind)
        {
            // Requests one frame more than frameCount, then drops the leading frames whose stack
            // pointer is not above address.
            return ToParsedFrameSet(session.ReconstructStackFrames(address, frameCount + 1).SkipWhile(i => i.StackPointer <= address));
        }

        if (extractionMode == StackTraceExtractionMode.CheckLargeAlignedStackFrames)
        {
            var closest = session.SymbolLookupIfAvailable(address, out var offset);
            // When address lies less than MaxSingleFrameSize bytes past a known symbol (and not
            // exactly on it), frames are rebuilt from that symbol's address up to address.
            if(closest != null && offset > 0 && offset < MaxSingleFrameSize)
                return ToParsedFrameSet(ReconstructStackFrameSizeBased(session, address - offset, address));

            // Otherwise a fixed window below address is scanned: a frameCount of 10 gives 10*4+64
            // = 104 bytes.
            var frameStart = address - (uint)((frameCount * 4) + 64);
            var framesInRange = ReconstructStackFrameSizeBased(session, frameStart, address).ToArray();

            // If more than 16 frames are found, the first 16 are dropped and the rest are kept.
            if (framesInRange.Length > 16)
                framesInRange = framesInRange.Skip(16).ToArray();

			return ToParsedFrameSet(framesInRange);
        }

        // Any other mode uses the session's plain reconstruction of frameCount frames.
        return ToParsedFrameSet(session.ReconstructStackFrames(address, frameCount));
    }

    /// <summary>
    /// Steps from header toward stackPointer in batches, keeping only frames whose stack pointer
    /// strictly rises, and stops at the first frame at or past stackPointer.
    /// </summary>
    static IEnumerable<GdbProcess.ReconstructedFrame> ReconstructStackFrameSizeBased(GdbProcess session, ulong header, ulong stackPointer)
    {
        var rv = new List<GdbProcess.ReconstructedFrame>();

        var current = header;
        var length = stackPointer - header;
        // The batch is the length itself when it is under 16 bytes, otherwise half the length
        // capped at 128, and never under 2. For example, a length of 100 gives 50 and a length of
        // 1000 gives 128.
        var loadLength = length < 16 ? (int)length : length / 2 > 128 ? 128 : (int)length / 2;
        if (loadLength < 2)
            loadLength = 2;

        while (current < stackPointer)
        {
            var frames = session.ReconstructStackFrames(current, loadLength);

            if (frames.IsNullOrEmpty())
                break;

            var prevFrames = rv.Count;
            foreach (var f in frames)
            {
                if (rv.Count == 0 || f.StackPointer > rv.LastOrDefault().StackPointer)
                {
                    if (f.StackPointer >= stackPointer)
                        return rv;

                    rv.Add(f);
                    current = f.StackPointer;
                }
            }
            // A batch that adds no frame leaves current unchanged, so the method returns rather
            // than repeating the same request forever.
            if (prevFrames == rv.Count)
                return rv;
        }

        return rv;

    }

    /// <summary>
    /// Null frames give a null window rather than an empty one.
    /// </summary>
    private static InstructionWindow ToParsedFrameSet(IEnumerable<GdbProcess.ReconstructedFrame> frames)
    {
        if (frames == null)
            return null;

        var list = new List<DisassemblyLine>();
        foreach(var f in frames)
        {
            list.Add(new DisassemblyLine(f.ReturnAddress, f.CodeLocation));
        }

        return new InstructionWindow(list.ToArray());
	}
}
