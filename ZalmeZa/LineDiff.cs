/*
 * Computes the differing ranges between two arrays with a divide-and-conquer middle-snake search.
 * Items are first mapped to integer ids through one dictionary shared by both arrays, so equal
 * items become equal ints. FindLcs trims common ends and splits what is left at a point found by
 * FindMiddleSnake, marking unmatched positions in each DiffSequence's Modified flags. The generic
 * path then slides marked runs forward, and CreateHunks walks both flag arrays together to turn
 * marked runs into DiffHunk values.
 */
using System;
using System.Collections.Generic;

/// <summary>Myers diff implementation, used in various places where file contents need to be compared</summary>
public static class LineMap
{
	/// <summary>
	/// Half-open ranges: End is one past the last index, and a zero length on one side means the
	/// other side's items were purely inserted or deleted at that start.
	/// </summary>
	public struct DiffHunk
	{
		public int StartA;
		public int StartB;
		public int LengthA;
		public int LengthB;

		public int EndA { get { return StartA + LengthA; } }
		public int EndB { get { return StartB + LengthB; } }
		
		/// <summary>
		/// CreateHunks never emits a hunk where this is false.
		/// </summary>
		public bool HasChanges { get { return LengthA > 0 || LengthB > 0; } }

		public override string ToString()
		{
			return "@(A=" + StartA + ", B=" + StartB + "): +" + LengthB + ", -" + LengthA;
		}
	}
	
	/// <summary>Calculates the diff between the specified sequences</summary>
	public static IEnumerable<DiffHunk> Diff<T1>(T1[] sequenceA, T1[] sequenceB, IEqualityComparer<T1> comparer = null)
	{
		var itemIDToInteger = new Dictionary<T1, int>(comparer);
		DiffSequence dataA = new DiffSequence(ToIntegerIds(sequenceA, itemIDToInteger));
		DiffSequence dataB = new DiffSequence(ToIntegerIds(sequenceB, itemIDToInteger));
		// The vectors are indexed by diagonal plus an offset and sized from the full lengths, so
		// one pair serves every recursive call, which run one after another.
		int max = dataA.Length + dataB.Length + 1; int[] downVector = new int[2 * max + 2], upVector = new int[2 * max + 2];
		FindLcs(dataA, 0, dataA.Length, dataB, 0, dataB.Length, downVector, upVector);
		ShiftChangesForward(dataA); ShiftChangesForward(dataB); return CreateHunks(dataA, dataB);
	}
	/// <summary>Shifts groups of differing tokens forward if possible.
	/// Not necessary, but makes it easier to combine the diffs so that the resulting ranges make sense to the user</summary>
	static void ShiftChangesForward(DiffSequence data)
	{
		for (int start = 0; start < data.Length; start++)
		{
			// Skips to the first marked position; reaching Length ends the pass.
			for (; start < data.Length && data.Modified[start] == false; start++) ;
			int end = start;
			for (; end < data.Length && data.Modified[end] == true; end++) ;
			// If the item after a run equals the run's first item, the run can slide one place
			// later and still cover equal content: ids [7,3,7] marked [T,T,F] become [F,T,T].
			if (end < data.Length && data.Ids[start] == data.Ids[end])
			{
				// Leaving start in place lets the loop's increment land on the shifted run, so it
				// keeps sliding until the following item differs.
				data.Modified[start] = false; data.Modified[end] = true;
			}
			else start = end;
		}
	}
	/// <summary>Calculates the diff between the specified sequences</summary>
	public static IEnumerable<DiffHunk> DiffIntegers(int[] sequenceA, int[] sequenceB)
	{
		// The arrays are used as ids directly without copying, and no forward sliding is applied.
		DiffSequence dataA = new DiffSequence(sequenceA); DiffSequence dataB = new DiffSequence(sequenceB);
		int max = dataA.Length + dataB.Length + 1; int[] downVector = new int[2 * max + 2], upVector = new int[2 * max + 2];
		FindLcs(dataA, 0, dataA.Length, dataB, 0, dataB.Length, downVector, upVector);
		return CreateHunks(dataA, dataB);
	}
	/// <summary>Converts items to integers</summary>
	private static int[] ToIntegerIds<T1>(T1[] items, Dictionary<T1, int> idMap)
	{
		// Numbering continues from the map's current size, so the second sequence reuses the ids
		// of items already seen in the first.
		int nextId = idMap.Count; int[] ids = new int[items.Length];
		for (int index = 0; index < items.Length; index++)
		{
			T1 item = items[index];
			// TryGetValue writes 0 into the slot when the key is missing, and the next line
			// overwrites it; a null item throws, since dictionary keys can't be null.
			if (!idMap.TryGetValue(item, out ids[index]))
			{
				idMap[item] = ids[index] = nextId++;
			}
		}
		return ids;
	}
	private struct MiddleSnake
	{
		internal int SnakeX;
		internal int SnakeY;
	}
	/// <summary>
	/// Runs a forward search from (lowerA, lowerB) and a backward search from (upperA, upperB) one
	/// edit step at a time, keeping for each diagonal k = posA - posB the furthest posA reached,
	/// and returns the point where the two paths meet.
	/// </summary>
	private static MiddleSnake FindMiddleSnake(DiffSequence dataA, int lowerA, int upperA, DiffSequence dataB, int lowerB, int upperB,
			int[] downVector, int[] upVector)
	{
		int max = dataA.Length + dataB.Length + 1; MiddleSnake snake; int downK; int upK; bool oddDelta;
		// The parity of the size difference decides which pass can meet the other first, so
		// overlap is tested in the forward pass when it is odd and in the backward pass when even.
		downK = lowerA - lowerB; upK = upperA - upperB; oddDelta = (((upperA - lowerA) - (upperB - lowerB)) & 1) != 0;
		// Offsets map diagonal downK±step to index max±step, which stays within the 2 * max + 2
		// slots because maxSteps never exceeds max.
		int downOffset = max - downK, upOffset = max - upK;
		int maxSteps = (upperA - lowerA + upperB - lowerB) / 2 + 1;
		// Seeds let step 0 start exactly at lowerA on diagonal downK and at upperA on diagonal
		// upK.
		downVector[downOffset + downK + 1] = lowerA; upVector[upOffset + upK - 1] = upperA;

		for (int step = 0; step <= maxSteps; step++)
		{
			for (int diagonal = downK - step; diagonal <= downK + step; diagonal += 2)
			{
				int posA;
				// At the lower edge the path can only come from diagonal k+1; otherwise it moves
				// right from k-1 unless k+1 already reached as far or farther.
				if (diagonal == downK - step)
					posA = downVector[downOffset + diagonal + 1];
				else
				{
					posA = downVector[downOffset + diagonal - 1] + 1;
					if ((diagonal < downK + step) && (downVector[downOffset + diagonal + 1] >= posA))
						posA = downVector[downOffset + diagonal + 1];
				}
				// Follows the run of equal ids along the diagonal.
				for (int posB = posA - diagonal; posA < upperA && posB < upperB && dataA.Ids[posA] == dataB.Ids[posB]; posA++, posB++) ;
				downVector[downOffset + diagonal] = posA;
				// The backward pass already reached this diagonal at or before the forward point,
				// so the paths join here.
				if (oddDelta && upK - step < diagonal && diagonal < upK + step && upVector[upOffset + diagonal] <= downVector[downOffset + diagonal])
				{
					snake.SnakeX = downVector[downOffset + diagonal];
					snake.SnakeY = downVector[downOffset + diagonal] - diagonal;
					return snake;
				}
			}
			for (int diagonal = upK - step; diagonal <= upK + step; diagonal += 2)
			{
				int posA;
				// Mirror of the forward choice, moving toward lower indices.
				if (diagonal == upK + step)
					posA = upVector[upOffset + diagonal - 1];
				else
				{
					posA = upVector[upOffset + diagonal + 1] - 1;
					if ((diagonal > upK - step) && upVector[upOffset + diagonal - 1] < posA)
						posA = upVector[upOffset + diagonal - 1];
				}
				for (int posB = posA - diagonal; posA > lowerA && posB > lowerB && dataA.Ids[posA - 1] == dataB.Ids[posB - 1]; posA--, posB--) ;
				upVector[upOffset + diagonal] = posA;
				if (!oddDelta && downK - step <= diagonal && diagonal <= downK + step && upVector[upOffset + diagonal] <= downVector[downOffset + diagonal])
				{
					// SnakeY follows from posB = posA - diagonal.
					snake.SnakeX = downVector[downOffset + diagonal];
					snake.SnakeY = downVector[downOffset + diagonal] - diagonal;
					return snake;
				}
			}
		}
		throw new ApplicationException("the algorithm should never come here.");
	}
	/// <summary>
	/// Marks every position in the two ranges that isn't in the common subsequence; for A=[1,2,3],
	/// B=[1,3] trimming leaves A[1..2) against an empty B, so only A[1] is marked.
	/// </summary>
	private static void FindLcs(DiffSequence dataA, int lowerA, int upperA, DiffSequence dataB, int lowerB, int upperB, int[] downVector, int[] upVector)
	{
		while (lowerA < upperA && lowerB < upperB && dataA.Ids[lowerA] == dataB.Ids[lowerB])
		{
			++lowerA; ++lowerB;
		}
		while (lowerA < upperA && lowerB < upperB && dataA.Ids[upperA - 1] == dataB.Ids[upperB - 1])
		{
			--upperA; --upperB;
		}
		// One side is empty, so everything left on the other side is an insertion or a deletion.
		if (lowerA == upperA)
		{
			while (lowerB < upperB)
				dataB.Modified[lowerB++] = true;
		}
		else if (lowerB == upperB)
		{
			while (lowerA < upperA)
				dataA.Modified[lowerA++] = true;
		}
		else
		{
			MiddleSnake snake;
			snake = FindMiddleSnake(dataA, lowerA, upperA, dataB, lowerB, upperB, downVector, upVector);
			// Both halves reuse the same vectors; each FindMiddleSnake call writes the entries it
			// reads before reading them.
			FindLcs(dataA, lowerA, snake.SnakeX, dataB, lowerB, snake.SnakeY, downVector, upVector);
			FindLcs(dataA, snake.SnakeX, upperA, dataB, snake.SnakeY, upperB, downVector, upVector);
		}
	}

	/// <summary>
	/// Paired unmarked positions advance together; a marked position starts a hunk taking A's
	/// marked run, then B's, and once one side is used up the other's rest joins it. For A=[1,2,3],
	/// B=[1,3] with A[1] marked this yields one hunk {StartA=1, StartB=1, LengthA=1, LengthB=0}.
	/// </summary>
	private static IEnumerable<DiffHunk> CreateHunks(DiffSequence dataA, DiffSequence dataB)
	{
		List<DiffHunk> hunks = new List<DiffHunk>();
		int startA, startB; int indexA = 0; int indexB = 0;
		while (indexA < dataA.Length || indexB < dataB.Length)
		{
			if (indexA < dataA.Length && !dataA.Modified[indexA] && indexB < dataB.Length && !dataB.Modified[indexB])
			{
				++indexA; ++indexB;
			}
			else
			{
				startA = indexA; startB = indexB;
				while (indexA < dataA.Length && (indexB >= dataB.Length || dataA.Modified[indexA])) ++indexA;
				while (indexB < dataB.Length && (indexA >= dataA.Length || dataB.Modified[indexB])) ++indexB;
				if ((startA < indexA) || (startB < indexB)) hunks.Add(new DiffHunk { StartA = startA, StartB = startB, LengthA = indexA - startA, LengthB = indexB - startB });
			}
		}
		return hunks;
	}
}
/// <summary>Used by LineMap for maintaining the information about each file being diffed</summary>
class DiffSequence
{
	/// <summary>number of elements (lines)</summary>
	internal int Length;
	/// <summary>buffer of numbers that will be compared</summary>
	internal int[] Ids;
	/// <summary>a vector used to mark if an element at a given position is different</summary>
	internal bool[] Modified;

	internal DiffSequence(int[] ids)
	{
		Ids = ids; Length = ids.Length;
		Modified = new bool[Length + 2];
	}
}
