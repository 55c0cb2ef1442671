using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public static class DiffSegmenter
{
	/// <summary>Represents a matching slice of 2 sequences</summary>
	public struct DiffSegment
	{
		public int StartA;
		public int StartB;
		public int LengthA;
		public int LengthB;
		/// <summary>
		/// Set for matching ranges (see ToDiffSegments) and left false for segments built from
		/// LineMap hunks.
		/// </summary>
		public bool IsChanged;

		/// <summary>Converts this object to LineMap slice</summary>
		public LineMap.DiffHunk ToDiffHunk()
		{
			// IsChanged is not carried over, so callers must track it separately.
			return new LineMap.DiffHunk { StartA = StartA, StartB = StartB, LengthA = LengthA, LengthB = LengthB };
		}

		/// <summary>Returns number of identical tokens if this structure represent such match, and zero if its just a dummy token</summary>
		public int ChangedLength { get { return IsChanged ? LengthA : 0; } }

		/// <summary>Creates a segment from a diff hunk</summary>
		public DiffSegment(LineMap.DiffHunk hunk) : this(hunk.StartA, hunk.StartB, hunk.LengthA, hunk.LengthB) { }
		/// <summary>Creates a segment covering the specified ranges</summary>
		public DiffSegment(int startA, int startB, int count1, int count2, bool equal = false)
		{
			// The equal flag is stored in IsChanged; the hunk constructor leaves it false.
			StartA = startA; StartB = startB; LengthA = count1; LengthB = count2; IsChanged = equal;
		}

		/// <summary>Gets the exclusive end index in the first sequence of this contained token range</summary>
		public int EndA { get { return StartA + LengthA; } }
		/// <summary>Gets the exclusive end index in the second sequence of this contained token range</summary>
		public int EndB { get { return StartB + LengthB; } }

		/// <summary>Formats the structure</summary>
		public override string ToString() { return "@(A=" + StartA + ", B=" + StartB + "): +" + LengthB + ", -" + LengthA; }
	}

	/// <summary>Converts LineMap diff hunks to a stream of segments that also includes the matching ranges</summary>
	public static IEnumerable<DiffSegment> ToDiffSegments(this IEnumerable<LineMap.DiffHunk> hunks, int totalTokensA, int totalTokensB)
	{
		// Fills the gaps between hunks with matching segments. Each gap must have the same length
		// in both sequences. A previous end at (2,3) and a next hunk at (5,6) give a 3-long match.
		// As an iterator, a corrupt stream throws only when enumeration reaches it.
		int startA = 0;
		int startB = 0;
		foreach(LineMap.DiffHunk part in hunks)
		{	//The hunks are sorted in correct order
			if(part.StartA > startA || part.StartB > startB)
			{
				if(part.StartA - startA != part.StartB - startB)
					throw new Exception("Found a corrupt diff stream at position " + part.StartA + "/" + part.StartB);
				int length = part.StartA - startA;
				yield return new DiffSegment { StartA = startA, StartB = startB, LengthA = length, LengthB = length, IsChanged = true };
			}
			yield return new DiffSegment { StartA = part.StartA, StartB = part.StartB, LengthA = part.LengthA, LengthB = part.LengthB };
			startA = part.EndA; startB = part.EndB;
		}
		// Trailing tokens must also agree in count. Totals 10/12 with ends 7/9 give a 3-long
		// match.
		if(startA < totalTokensA || startB < totalTokensB)
		{	//If there is anything left out, treat it as matching data
			if(totalTokensA - startA != totalTokensB - startB)
				throw new Exception("Found a corrupt diff stream at position " + totalTokensA + "/" + totalTokensB);
			int remaining = totalTokensA - startA;
			yield return new DiffSegment { StartA = startA, StartB = startB, LengthA = remaining, LengthB = remaining, IsChanged = true };
		}
	}

	public static IEnumerable<DiffSegment> ToSegmentsWithMatches(LineMap.DiffHunk file1TokenRange, int[] matchingTokensBy1BasedLine)
	{
		// One entry is required per token of the B range. Each entry is an A offset relative to
		// StartA.
		if(matchingTokensBy1BasedLine.Length != file1TokenRange.LengthB)
			throw new ArgumentException("Unexpected size of the best match table");
		int currentLine1 = 0;
		for(int index = 0; index < file1TokenRange.LengthB; index++)
		{
			// An entry ahead of the cursor means the A tokens in between have no match. They are
			// emitted as a removal with LengthB 0.
			if(matchingTokensBy1BasedLine[index] > currentLine1)
			{
				yield return new DiffSegment { StartA = file1TokenRange.StartA + currentLine1, StartB = file1TokenRange.StartB + index, LengthA = matchingTokensBy1BasedLine[index] - currentLine1 };
				currentLine1 = matchingTokensBy1BasedLine[index];
			}
			// This also runs right after the removal above. With cursor 2 and entry 5, A 2..4 is
			// removed, A 5 matches, and the cursor moves to 6.
			if(matchingTokensBy1BasedLine[index] == currentLine1)
			{	//Matching token
				yield return new DiffSegment { StartA = file1TokenRange.StartA + currentLine1, StartB = file1TokenRange.StartB + index, LengthA = 1, LengthB = 1, IsChanged = true };
				++currentLine1;
			}
			else
			{	//Emitting a difference: skip all consecutive tokens matching earlier positions
				// Entries behind the cursor would cross earlier matches. They and any directly
				// following such entries become one insertion with LengthA 0.
				int last = index;
				while(last + 1 < file1TokenRange.LengthB && matchingTokensBy1BasedLine[last + 1] < currentLine1) ++last;
				yield return new DiffSegment { StartA = file1TokenRange.StartA + currentLine1, StartB = file1TokenRange.StartB + index, LengthB = last - index + 1 };
				// The loop's increment then moves past the run.
				index = last; //Shift to the last processed offset
			}
		}
		// A tokens left after the last match become a removal at the end of the B range.
		if(currentLine1 < file1TokenRange.LengthA)
			yield return new DiffSegment { StartA = file1TokenRange.StartA + currentLine1, StartB = file1TokenRange.StartB + file1TokenRange.LengthB, LengthA = file1TokenRange.LengthA - currentLine1 };
	}
}
