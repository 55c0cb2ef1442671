/*
 * Turns the rows of an IRowSource into BoundsSegment values for drawing from a given X onward, in
 * one of three ways: one segment per row, rows merged on the fly by a SegmentMerger, or merged
 * segments kept in a cache. Each provider starts at or before the last row whose X is below the
 * requested xMin, so the segment just left of the view is included. The cached provider listens to
 * RowChanged, drops cached segments from the changed row onward and resumes merging from the last
 * kept one. Its reads bring the cache up to date first.
 */
using System;
using System.Collections.Generic;
using System.Windows;

#pragma warning disable 0067

public class DirectPointProvider : ISampleSource
{
	readonly IRowSource _data;

	public bool HasData => _data.RowCount != 0;

	public DirectPointProvider(IRowSource data)
	{
		this._data = data;
	}

	public IEnumerable<BoundsSegment> GetSamples(double xMin)
	{
		int N = _data.RowCount;
		// FindLastIndexBelow returns -1 for an empty source or when no row lies below xMin; that
		// becomes 0.
		for (int ip = Math.Max(0, _data.FindLastIndexBelow(xMin)); ip < N; ip++)
		{
			var p = _data.ValueAt(ip);
			yield return new BoundsSegment(p.X, p.Y);
		}
	}

	public Range1D? TryGetValue(double minVisiblePosition, double maxVisiblePosition)
	{
		return null;
	}
}

public class BucketedPointProvider : ISampleSource
{
	readonly IRowSource _data;
	readonly double _buferZone;


	public bool HasData => _data.RowCount != 0;

	public BucketedPointProvider(IRowSource data, double buferZone)
	{
		this._data = data;
		this._buferZone = buferZone;
	}

	/// <summary>
	/// Returns 0 when the source is empty or startPoint is at or before the first row's X, which
	/// skips the binary search; otherwise the last row below startPoint, clamped to 0.
	/// </summary>
	int FindStartPoint(double startPoint)
	{
		if (_data.RowCount == 0)
			return 0;
		
		var first = _data.GetHeight(0);
		if (startPoint <= first)
			return 0;

		var pos= _data.FindLastIndexBelow(startPoint);

		return Math.Max(0, pos);
	}

	public IEnumerable<BoundsSegment> GetSamples(double xMin)
	{
		int N = _data.RowCount;
		var merger = new SegmentMerger(_buferZone);
		for (int ip = FindStartPoint(xMin); ip < N; ip++)
		{
			var p = _data.ValueAt(ip);
			// AddSample returns null until the merger has a finished segment to hand out.
			var segment = merger.AddSample(p.X, p.Y);
			if (segment.HasValue)
				yield return segment.Value;
		}

		// Hands out the segment still open when the rows run out, so the rightmost rows are not
		// lost.
		var pending = merger.GetPending();
		if (pending.HasValue)
			yield return pending.Value;
	}


	public Range1D? TryGetValue(double minVisiblePosition, double maxVisiblePosition)
	{
		return null;
	}
}

public class CachedPointProvider : ISampleSource, IDisposable
{
	readonly IRowSource _data;
	/// <summary>
	/// Buffer zone given to every SegmentMerger this class creates, including those made after a
	/// reset or invalidation.
	/// </summary>
	public readonly double binWidth;
	readonly bool _DisableIncrementalProcessing;
	private SegmentMerger _currentFilter;
	/// <summary>
	/// First source row not yet fed to _currentFilter by UpdateCache.
	/// </summary>
	private int _pendingSourceIndex;

	public bool HasData => _data.RowCount != 0;

	/// <summary>
	/// Merged segments in the order UpdateCache produced them, each with the span of source rows
	/// behind it.
	/// </summary>
	readonly MeldeTia.Collections.CompactArray<CacheEntry> _visiblePoints = new MeldeTia.Collections.CompactArray<CacheEntry>(256, 4, 3);

	public CachedPointProvider(IRowSource data, double bufferZone, bool disableIncrementalProcessing)
	{
		this._data = data;
		this.binWidth = bufferZone;
		this._DisableIncrementalProcessing = disableIncrementalProcessing;
		_currentFilter = new SegmentMerger(bufferZone);
		// The source holds a reference to this provider through the handler until Dispose
		// unsubscribes.
		_data.RowChanged += this.OnVisiblePointsPossiblyChanged;
	}

	public void Dispose()
	{
		_data.RowChanged -= this.OnVisiblePointsPossiblyChanged;
	}

	void OnVisiblePointsPossiblyChanged(object sender, ChangeEventArgs e)
	{
		// A negative index means any row may have changed, so the cache is rebuilt from row 0.
		if (e.Index < 0)
			ResetAll();
		else
		{
			var checkFrom = e.Index;
			var forceRemoveFrom = _visiblePoints.Length;
			// Walks back from the newest entry and marks every entry that touches the changed row
			// or starts after it. It stops at the first entry that ends before the row.
			for (int i = _visiblePoints.Length - 1; i >= 0; i--)
			{
				ref var point = ref _visiblePoints[i];
				if (point.EndIndex < checkFrom)
				{
					//No overlap, we can stop the search
					break;
				}
				forceRemoveFrom = i;
			}

			// Example: entries end at rows 3, 7 and 10, and row 8 changes. The loop marks index 2
			// and stops at the entry ending at 7. The cache shrinks to two entries, and merging
			// resumes at row 7 with a fresh merger.
			if (forceRemoveFrom < _visiblePoints.Length)
			{
				_visiblePoints.Resize(forceRemoveFrom);
				_currentFilter = new SegmentMerger(binWidth);
				// Resumes at the row that closed the last kept entry and feeds that row again to
				// the new merger; with nothing kept, at row 0.
				_pendingSourceIndex = forceRemoveFrom > 0 ? _visiblePoints[forceRemoveFrom - 1].EndIndex : 0;
			}
		}
		// With incremental processing disabled, the rebuild waits for the next GetSamples or
		// TryGetValue call.
		if(!_DisableIncrementalProcessing)
			UpdateCache();	
	}

	void ResetAll()
	{
		_visiblePoints.ClearPreservingInternalBuffer();
		_currentFilter = new SegmentMerger(binWidth);
		_pendingSourceIndex = 0;
	}

	public void UpdateCache()
	{
		var N = _data.RowCount;

		var fromSourceIndex = _pendingSourceIndex;
		
		// Rows already fed are skipped. A segment still open in the merger stays out of the cache
		// until a later row makes AddSample emit it.
		for (var i = _pendingSourceIndex; i < N; i++)
		{
			var point = _data.ValueAt(i);
			var processedPoint = _currentFilter.AddSample(point.X, point.Y);
			if (processedPoint.HasValue)
			{
				// Within one pass, the next entry starts at the row that closed this one.
				_visiblePoints.Add(new CacheEntry(processedPoint.Value, fromSourceIndex, i));
				fromSourceIndex = i;
			}
		}

		_pendingSourceIndex = N;
	}

	/// <summary>
	/// Binary search for the last cached entry whose X1 is below xValue, with entries assumed
	/// ordered by X1 and NaN entries stepped over. Returns 0 when no entry qualifies, so output
	/// starts at the first entry.
	/// </summary>
	int FindStartPoint(double xValue)
	{
		var N = _visiblePoints.Length;
		if (N == 0)
			return 0;
		
		var smallest = 0;
		var largest = N - 1;
		var bestMatch = 0;
		while (smallest <= largest)
		{
			var testPoint = smallest + (largest - smallest) / 2;

			var realIndex = FindClosestNonNaNPoint(testPoint, smallest, largest);

			// Every entry left in the window has NaN, so the best match so far stands.
			if (realIndex < 0)
				break;

			if (_visiblePoints[realIndex].Point.X1 < xValue)
			{
				//that's a better match, might not be the best though.
				bestMatch = realIndex;
				smallest = testPoint + 1;
			}
			else
			{
				largest = testPoint - 1;
			}


		}

		return bestMatch;
	}


	/// <summary>
	/// Probes testPoint, then +1, -1, +2, -2 and so on within [minRange, maxRange], preferring the
	/// higher index at equal distance. Returns -1 once both sides pass the range without a non-NaN
	/// entry.
	/// </summary>
	int FindClosestNonNaNPoint(int testPoint, int minRange, int maxRange)
	{
		var offset = 0;
		while (true)
		{

			bool outOfRange1 = false;
			bool outOfRange2 = false;

			var realIndex1 = testPoint + offset;
			if (realIndex1 < minRange || realIndex1 > maxRange)
			{
				outOfRange1 = true;
			}
			else if (!_visiblePoints[realIndex1].Point.HasNaN)
			{
				return realIndex1;
			}

			if (offset > 0)
			{
				var realIndex2 = testPoint - offset;
				if (realIndex2 < minRange || realIndex2 > maxRange)
				{
					outOfRange2 = true;
				}
				else if (!_visiblePoints[realIndex2].Point.HasNaN)
				{
					return realIndex2;
				}
			}


			if (outOfRange1 && outOfRange2)
				break;

			offset++;
			continue;
		}

		return -1;
	}

	public IEnumerable<BoundsSegment> GetSamples(double xMin)
	{
		// Because this is an iterator, this update only runs when enumeration begins, not when
		// GetSamples is called.
		UpdateCache();
		int N = _visiblePoints.Length;
		for (int ip = FindStartPoint(xMin); ip < N; ip++)
		{
			yield return _visiblePoints[ip].Point;
		}
	}

	/// <summary>
	/// Returns min and max Y of cached segments from the start point up to the first segment whose
	/// X1 passes maxVisiblePosition. Null means the cache is empty; a NaN range means only NaN
	/// segments were found.
	/// </summary>
	public Range1D? TryGetValue(double minVisiblePosition, double maxVisiblePosition)
	{
		UpdateCache();

		int N = _visiblePoints.Length;
		var firstIndex = FindStartPoint(minVisiblePosition);
		if (N == 0)
			return null;
		double minY = double.NaN;
		double maxY = double.NaN;
		for (int ip = firstIndex; ip < N; ip++)
		{
			var point = _visiblePoints[ip].Point;
			if(point.HasNaN)
				continue;

			if (point.X1 > maxVisiblePosition)
				break;
			if (double.IsNaN(minY) || point.MinY < minY)
				minY = point.MinY;
			if (double.IsNaN(maxY) || point.MaxY > maxY)
				maxY = point.MaxY;
		}
		if (double.IsNaN(minY) || double.IsNaN(maxY))
			return new Range1D(double.NaN, double.NaN);
		return new Range1D(minY, maxY);
	}

	/// <summary>
	/// Pairs a merged segment with the first and last source rows fed to produce it; the change
	/// handler compares EndIndex to decide which entries to drop.
	/// </summary>
	public struct CacheEntry
	{
		public readonly BoundsSegment Point;
		public readonly int StartIndex;
		public readonly int EndIndex;

		public CacheEntry(BoundsSegment point, int startIndex, int endIndex)
		{
			Point = point;
			StartIndex = startIndex;
			EndIndex = endIndex;
		}
	}
}

#pragma warning restore 0067
