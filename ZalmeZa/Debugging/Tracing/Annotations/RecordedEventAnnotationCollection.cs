using System.Collections.Generic;

namespace ZalmeZa.Debugging.Tracing.Annotations;

/// <summary>
/// Persisted summary of AI annotations attached to recorded events.
/// </summary>
public class RecordedEventAnnotationCollection
{
	public RecordedEventAnnotationRecord[] EventAnnotations;
	public EvaluatedMemoryRangeRecord[] MemoryRanges;
	public string PrimaryReport;

	/// <summary>
	/// Serializable summary of one annotated recorded-event AI operation.
	/// </summary>
	public class RecordedEventAnnotationRecord
	{
		/// <summary>
		/// Key of the event in the recorded trace; the builder writes these records in ascending
		/// index order.
		/// </summary>
		public int TraceEventIndex;
		/// <summary>
		/// The builder hands over its live list here rather than a copy.
		/// </summary>
		public List<AIControlStepSummary> LinkedAISteps = new();
		public AIToolCallSummary[] ToolCalls;
	}

	/// <summary>
	/// Serializable summary of a memory range evaluated while annotations were attached.
	/// </summary>
	public struct EvaluatedMemoryRangeRecord
	{
		/// <summary>
		/// Arguments come in a different order from the fields: start, element size, then the
		/// annotated event index.
		/// </summary>
		public EvaluatedMemoryRangeRecord(ulong start, int elementSize, int annotatedEventIndex)
		{
			Start = start;
			ElementSize = elementSize;
			AnnotatedEventIndex = annotatedEventIndex;
		}

		/// <summary>
		/// A range counts as invalid when Start is ulong.MaxValue or ElementSize is 0, so a
		/// default-constructed record (Start 0, ElementSize 0) is invalid.
		/// </summary>
		public bool IsValid => Start != ulong.MaxValue && ElementSize != 0;

		/// <summary>
		/// Returns the concrete address for an element inside an annotated range.
		/// </summary>
		public ulong? ToAddress(int index) => IsValid ? Start + (ulong)(index * ElementSize) : null;

		/// <summary>
		/// Element N sits at Start + N * ElementSize; for example, Start 0x1000 with ElementSize 8
		/// puts index 3 at 0x1018.
		/// </summary>
		public ulong Start;
		public int ElementSize;
		public int AnnotatedEventIndex;
	}
}
