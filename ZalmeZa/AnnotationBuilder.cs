/*
 * Collects AI annotations per recorded trace event during a replay and turns them into the
 * persisted collection format or into read-only snapshots. Annotations for an event whose trace
 * index is still negative are parked under the event object itself. ResolvePendingKeys later moves
 * them into index-keyed storage, and GetSnapshot and BuildCollection call it before reading. Each
 * index maps to one accumulator that gathers control steps and tool calls by appending. The
 * constructor seeds that storage and the report from a previously persisted collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing.Annotations;

/// <summary>
/// Mutable annotation container used while an AI replay is still running.
/// </summary>
public class AnnotationBuilder : ITraceReader
{
	/// <summary>
	/// Set only by MergeAnnotations and SetPrimaryReport, so a builder seeded only through the
	/// constructor reports no recorded data.
	/// </summary>
	public bool HasRecordedData { get; private set; }

	public string PrimaryReportText { get; set; }

	private readonly Dictionary<int, EventAnnotationAccumulator> AnnotationsByAIToolEventIndex = new();
	private readonly Dictionary<ITaggable, EventAnnotationAccumulator> InternalAnnotationStorageByTrackedEvent = new();
	private readonly List<MemoryRangeEntry> RegisteredMemoryRanges = new();

	/// <summary>
	/// Starts a collection with the annotations and report already known at trace-load time.
	/// </summary>
	public AnnotationBuilder(RecordedEventAnnotationCollection annotationStorage)
	{
		// A null collection or null annotation list yields no entries, and if two records share a
		// TraceEventIndex the later one replaces the earlier.
		foreach(var step in annotationStorage?.EventAnnotations ?? Array.Empty<RecordedEventAnnotationCollection.RecordedEventAnnotationRecord>())
		{
			if(step == null)
				continue;
			var storage = new EventAnnotationAccumulator();
			storage.LinkedSteps.AddRange(step.LinkedAISteps ?? new());
			storage.ToolCalls.AddRange(step.ToolCalls ?? Array.Empty<AIToolCallSummary>());
			AnnotationsByAIToolEventIndex[step.TraceEventIndex] = storage;
		}
		PrimaryReportText = annotationStorage?.PrimaryReport;
	}

	public static IAnnotationSummary CreateSnapshot(List<AIControlStepSummary> controlSteps, AIToolCallSummary[] toolCalls)
	{
		if(controlSteps.IsNullOrEmpty() && toolCalls.IsNullOrEmpty())
			return null;
		return new AnnotationSnapshot(controlSteps?.ToArray(), toolCalls);
	}

	public static IAnnotationSummary CreateSnapshot(string rawAIReply)
	{
		if(string.IsNullOrEmpty(rawAIReply))
			return null;
		// A raw reply becomes a single control step with step number -1 and no tool calls.
		return new AnnotationSnapshot(new[] { new AIControlStepSummary(rawAIReply, -1) }, null);
	}

	/// <summary>
	/// Moves annotations of tracked events that have received a trace event index into the indexed storage.
	/// </summary>
	public void ResolvePendingKeys()
	{
		// Keys are gathered and removed after the loop because removing from a dictionary while
		// enumerating it throws.
		var resolved = new List<ITaggable>();
		foreach(var pair in InternalAnnotationStorageByTrackedEvent)
		{
			int index = pair.Key.GetTraceEventIndex();
			if(index >= 0)
			{
				// Merges into any accumulator already stored at that index.
				if(AnnotationsByAIToolEventIndex.TryGetValue(index, out var existing))
				{
					// Pending items are appended after the ones already stored at that index, so
					// earlier indexed entries keep their order first.
					existing.LinkedSteps.AddRange(pair.Value.LinkedSteps);
					existing.ToolCalls.AddRange(pair.Value.ToolCalls);
				}
				else
					AnnotationsByAIToolEventIndex[index] = pair.Value;
				resolved.Add(pair.Key);
			}
		}
		foreach(var key in resolved)
			InternalAnnotationStorageByTrackedEvent.Remove(key);
	}

	/// <summary>
	/// Reads only index-keyed storage without resolving pending keys first, so annotations still
	/// parked under an unindexed event are not counted here.
	/// </summary>
	public bool HasAnnotations(int traceEventIndex) => AnnotationsByAIToolEventIndex.GetOrDefault(traceEventIndex)?.HasContent ?? false;

	public IAnnotationSummary GetSnapshot(int traceEventIndex)
	{
		ResolvePendingKeys();
		var annotations = AnnotationsByAIToolEventIndex.GetOrDefault(traceEventIndex);
		if(annotations == null)
			return null;
		return CreateSnapshot(annotations.LinkedSteps, annotations.ToolCalls?.ToArray());
	}

	public void AppendCollection(ref List<RecordedEventAnnotationCollection> collections, bool onlyIfAnnotationsPresent)
	{
		var collection = BuildCollection(onlyIfAnnotationsPresent);
		if(collection == null)
			return;
		// The caller's list is created only when a collection was built, so a null list stays null
		// when nothing is added.
		if(collections == null)
			collections = new();
		collections.Add(collection);
	}

	/// <summary>
	/// Copies the current mutable state into the trace metadata file format.
	/// </summary>
	public RecordedEventAnnotationCollection BuildCollection(bool onlyIfAnnotationsPresent)
	{
		// Returns before resolving pending keys, so those entries stay parked.
		if(onlyIfAnnotationsPresent && !HasRecordedData)
			return null;
		ResolvePendingKeys();

		return new RecordedEventAnnotationCollection
		{
			EventAnnotations   = AnnotationsByAIToolEventIndex.Keys.OrderBy(x => x).Select(x => AnnotationsByAIToolEventIndex[x].ToRecord(x)).ToArray(),
			MemoryRanges       = RegisteredMemoryRanges.ArraySelect(x => x.Range),
			PrimaryReport      = PrimaryReportText
		};
	}

	/// <summary>
	/// An out-of-range index returns the default record, whose ElementSize of 0 makes IsValid false
	/// and ToAddress return null.
	/// </summary>
	public RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord GetMemoryRange(int registeredMemoryRangeIndex) => registeredMemoryRangeIndex < 0 || registeredMemoryRangeIndex >= RegisteredMemoryRanges.Count ? default : RegisteredMemoryRanges[registeredMemoryRangeIndex].Range;

	public void MergeAnnotations(ITaggable traceEvent, AttachableStepAnnotations links)
	{
		if(traceEvent == null)
			return;
		// Set before any content check, so even an empty payload marks the builder as having data.
		HasRecordedData = true;

		var step = traceEvent.GetTraceEventIndex();
		EventAnnotationAccumulator tracked;
		// A non-negative index goes straight to index storage; otherwise the event object is the
		// key until ResolvePendingKeys sees an index.
		if(step >= 0)
			tracked = AnnotationsByAIToolEventIndex.GetOrInsert(step, static _ => new EventAnnotationAccumulator());
		else
			tracked = InternalAnnotationStorageByTrackedEvent.GetOrInsert(traceEvent, static _ => new EventAnnotationAccumulator());
		tracked.Merge(links);
	}

	public void SetPrimaryReport(string report)
	{
		// Null or empty reports are ignored, so they never clear an existing report or set
		// HasRecordedData.
		if(string.IsNullOrEmpty(report))
			return;
		PrimaryReportText = report;
		HasRecordedData = true;
	}

	private class AnnotationSnapshot : IAnnotationSummary
	{
		public AnnotationSnapshot(AIControlStepSummary[] controlSteps, AIToolCallSummary[] toolCalls)
		{
			ControlSteps = controlSteps;
			ToolCalls = toolCalls;
		}

		public AIControlStepSummary[] ControlSteps { get; }
		public AIToolCallSummary[] ToolCalls { get; }
		/// <summary>
		/// Always null; snapshots carry only steps and tool calls.
		/// </summary>
		public string Summary => null;
	}

	private class EventAnnotationAccumulator
	{
		public List<AIControlStepSummary> LinkedSteps = new();
		public List<AIToolCallSummary> ToolCalls = new();

		public bool HasContent => LinkedSteps.Count > 0 || ToolCalls.Count > 0;

		public void Merge(AttachableStepAnnotations links)
		{
			if(!links.ControlSteps.IsNullOrEmpty())
				LinkedSteps.AddRange(links.ControlSteps);
			if(!links.ToolCalls.IsNullOrEmpty())
				ToolCalls.AddRange(links.ToolCalls);
		}

		/// <summary>
		/// LinkedAISteps receives this accumulator's own list rather than a copy, while ToolCalls
		/// is copied into a new array.
		/// </summary>
		public RecordedEventAnnotationCollection.RecordedEventAnnotationRecord ToRecord(int traceEventIndex) => new()
		{
			TraceEventIndex = traceEventIndex,
			LinkedAISteps = LinkedSteps,
			ToolCalls = ToolCalls?.ToArray()
		};
	}

	private class MemoryRangeEntry
	{
		public readonly RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord Range;

		public MemoryRangeEntry(int annotatedEventIndex, ulong start, int elementSize)
		{
			// The arguments are passed on in the record constructor's order of start, element
			// size, then event index.
			Range = new RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord(start, elementSize, annotatedEventIndex);
		}
	}
}
