/*
 * Keeps an ordered list of bands, each holding a list of graph-and-style records, and raises a
 * change event whenever either list gains or loses an entry. BandCollection creates every Band
 * itself, so InsertBand and RemoveBand find bands by reference. Band.AddRecord hands back a
 * disposable whose callback removes the record again and raises RecordsChanged only if something
 * was actually removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Ordered collection of graph bands</summary>
public class BandCollection
{
	/// <summary>Owner</summary>
	public readonly IClockSource Owner;
	/// <summary>
	/// Callers only ever see a fresh array copy through Bands, so the list changes only through the
	/// methods below, each of which raises BandsChanged.
	/// </summary>
	private readonly List<Band> _bands = new List<Band>();

	/// <summary>Construct</summary>
	public BandCollection(IClockSource owner = null, bool addDefaultBand = true)
	{
		Owner = owner;
		// With the default true, FirstBand is non-null right after construction; no BandsChanged
		// is raised because no handler can be attached yet.
		if (addDefaultBand)
			_bands.Add(new Band());
	}

	/// <summary>First band, or null</summary>
	public Band FirstBand { get { return _bands.FirstOrDefault(); } }

	/// <summary>All bands</summary>
	public Band[] Bands { get { return _bands.ToArray(); } }

	/// <summary>Raised when bands are added or removed</summary>
	public event EventHandler BandsChanged;

	/// <summary>Append a new band</summary>
	public Band AddBand()
	{
		Band band = new Band();
		_bands.Add(band);
		BandsChanged?.Invoke(this, EventArgs.Empty);
		return band;
	}

	/// <summary>Insert a new band before or after an existing one</summary>
	public Band InsertBand(Band existingBand, bool after)
	{
		// Band does not override Equals, so this matches the exact instance.
		int index = _bands.IndexOf(existingBand);
		if (index < 0)
			throw new ArgumentException("Existing band not found in document", "existingBand");
		Band band = new Band();
		// Example: with bands [A, B] and existingBand B at index 1, after=true inserts at 2 (the
		// end) while after=false inserts at 1 and pushes B to 2.
		_bands.Insert(after ? index + 1 : index, band);
		BandsChanged?.Invoke(this, EventArgs.Empty);
		return band;
	}

	/// <summary>Remove a band</summary>
	public void RemoveBand(Band band)
	{
		// Removing a band that is not in the list is a silent no-op and raises no event.
		if (_bands.Remove(band))
			BandsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Graph together with its style</summary>
	public struct GraphStyleRecord : IEquatable<GraphStyleRecord>
	{
		private IRowSource _graph;
		private GraphStyle _style;

		/// <summary>Construct</summary>
		public GraphStyleRecord(IRowSource graph, GraphStyle style)
		{
			_graph = graph;
			_style = style;
		}

		/// <summary>Graph</summary>
		public IRowSource Graph { get { return _graph; } set { _graph = value; } }

		/// <summary>Style</summary>
		public GraphStyle Style { get { return _style; } set { _style = value; } }

		/// <summary>Debug print</summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("GraphRecord");
			sb.Append(" { ");
			// PrintMembers always returns true, giving for example "GraphRecord { Graph = g, Style
			// = s }"; a null member appends nothing after its "=".
			if (PrintMembers(sb))
				sb.Append(' ');
			sb.Append('}');
			return sb.ToString();
		}

		private bool PrintMembers(StringBuilder stringBuilder)
		{
			stringBuilder.Append("Graph = ");
			stringBuilder.Append(Graph);
			stringBuilder.Append(", Style = ");
			stringBuilder.Append(Style);
			return true;
		}

#pragma warning disable 1591
		public static bool operator !=(GraphStyleRecord left, GraphStyleRecord right) { return !(left == right); }

		public static bool operator ==(GraphStyleRecord left, GraphStyleRecord right) { return left.Equals(right); }

		public override int GetHashCode()
		{
			return EqualityComparer<IRowSource>.Default.GetHashCode(_graph) * -1521134295 + EqualityComparer<GraphStyle>.Default.GetHashCode(_style);
		}

		public override bool Equals(object obj)
		{
			return obj is GraphStyleRecord && Equals((GraphStyleRecord)obj);
		}

		public bool Equals(GraphStyleRecord obj)
		{
			// Two records are equal when both graph and style are equal under default comparers,
			// which is what List.Remove relies on in AddRecord.
			return EqualityComparer<IRowSource>.Default.Equals(_graph, obj._graph) && EqualityComparer<GraphStyle>.Default.Equals(_style, obj._style);
		}

		public void Deconstruct(out IRowSource graph, out GraphStyle style)
		{
			graph = Graph;
			style = Style;
		}
#pragma warning restore 1591
	}

	/// <summary>Band holding graph records</summary>
	public class Band
	{
		private readonly List<GraphStyleRecord> _records = new List<GraphStyleRecord>();

		/// <summary>All records</summary>
		public GraphStyleRecord[] Records { get { return _records.ToArray(); } }

		/// <summary>Raised when records are added or removed</summary>
		public event EventHandler RecordsChanged;

		/// <summary>Add a record; disposing the result removes it</summary>
		public IDisposable AddRecord(IRowSource graph, GraphStyle style = null)
		{
			// Style may be null; the record keeps it as given.
			GraphStyleRecord record = new GraphStyleRecord(graph, style);
			_records.Add(record);
			RecordsChanged?.Invoke(this, EventArgs.Empty);
			return new DisposeHelper(() =>
			{
				// Remove removes the first record equal to this one and returns false once none is
				// left, so disposing the handle a second time raises no event.
				if (_records.Remove(record))
					RecordsChanged?.Invoke(this, EventArgs.Empty);
			});
		}
	}
}
