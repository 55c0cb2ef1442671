/*
 * Merges several document trackers into one aggregate tracker that is rebuilt whenever its inputs
 * change. A non-null Source replaces the list registered through AddSource. ResetViewWithNewFilter
 * disposes the old aggregate, builds a new one, rebinds every live locator to the new source
 * array, and then raises Changed. Locators from CreateLocator stay registered in m_ActiveSubviews
 * until disposed and pass each call on to one attacher per source. The aggregate concatenates the
 * items of all its sources, forwards their Changed events and exposes a task holder that reports
 * the first running task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZalmeZa.Documents;
using MeldeTia.Tasks;

public class SourceMultiplexer
{
	private SourceAggregate m_Aggregate;
	private IDocumentTracker m_Source;
	private readonly List<IDocumentTracker> m_Sources = new List<IDocumentTracker>();
	public Func<string> LabelProvider { get; set; }
	
	public IDocumentTracker Source
	{
		get { return m_Source; }
		set
		{
			// Setting Source back to null makes the next rebuild use the sources added through
			// AddSource again.
			m_Source = value;
			ResetViewWithNewFilter();
		}
	}

	public IDocumentTracker Aggregate
	{
		get { return m_Aggregate; }
	}

	public IDisposable AddSource(IDocumentTracker source)
	{
		// A null source is ignored and yields no disposer, so callers must allow a null return.
		if (source == null)
			return null;
		m_Sources.Add(source);
		ResetViewWithNewFilter();
		// Disposing the returned handle removes the source and rebuilds the aggregate without it.
		return new DisposeHelper(() =>
		{
			m_Sources.Remove(source);
			ResetViewWithNewFilter();
		});
	}

	public event Action Changed;
	private void ResetViewWithNewFilter()
	{
		// Disposing the previous aggregate unsubscribes it from its sources' Changed events;
		// without this, stale aggregates would keep forwarding changes.
		if (m_Aggregate != null)
			m_Aggregate.Dispose();
		// Example: with Source set and two added sources, the new aggregate wraps only Source;
		// with Source null, it wraps both added sources.
		m_Aggregate = new SourceAggregate(this, m_Source != null ? new[] { m_Source } : m_Sources.ToArray());
		foreach(var v in m_ActiveSubviews)
			v.Rebind(m_Aggregate.sources);
		if (Changed != null)
			Changed();
	}

	public Dictionary<CanonicalDebugSourceLocation, IFrameInfo> GetTracepointMap()
	{
		Dictionary<CanonicalDebugSourceLocation, IFrameInfo> result = new Dictionary<CanonicalDebugSourceLocation, IFrameInfo>();
		// Before the first rebuild Aggregate is null, so the map is empty; when frames share a
		// canonical location, the later one overwrites the earlier.
		foreach (var r in Aggregate?.Items ?? new IFrameInfo[0])
		{
			if (r.Location.IsValid)
				result[r.Location.ToCanonicalLocation()] = r;
		}
		return result;
	}

	public IItemAttacher CreateLocator(DocumentPath documentPath, IDebugSession session)
	{
		LocatorSet result = new LocatorSet(this, documentPath);
		// When no aggregate exists yet, Rebind(null) leaves the locator with an empty view list
		// until the next rebuild rebinds it.
		result.Rebind(m_Aggregate?.sources);
		return result;
	}

	private readonly HashSet<LocatorSet> m_ActiveSubviews = new HashSet<LocatorSet>();
	private class LocatorSet : IItemAttacher, IMessageSink, IDisposable
	{
		readonly SourceMultiplexer m_Provider;
		readonly DocumentPath m_DocumentPath;
		public LocatorSet(SourceMultiplexer provider, DocumentPath documentPath)
		{
			m_Provider = provider;
			m_DocumentPath = documentPath;
			// Registering here lets every later rebuild rebind this locator; it stays registered
			// until Dispose.
			provider.m_ActiveSubviews.Add(this);
		}
		IItemAttacher[] m_Views = new IItemAttacher[0];
		public void Rebind(IDocumentTracker[] sources)
		{
			foreach(var v in m_Views)
				v?.Dispose();
			// Views are disposed before being replaced; a null sources array or result falls back
			// to an empty array.
			m_Views = (sources != null ? MeldeTia.Tools.DataExtensions.WhereNotNullArray(sources.Select(s => s.GetState(m_DocumentPath))) : null) ?? new IItemAttacher[0];
		}

		public void Apply(SemanticOutlinePresenter presenter)
		{
			foreach (var d in m_Views)
				d?.Apply(presenter);
		}

		public IFrameInfo GetTracepoint(int index)
		{
			// Views are queried in source order, and the first non-null tracepoint wins.
			return m_Views.Select(v => v?.GetTracepoint(index)).FirstOrDefault(v => v != null);
		}

		public void Dispose()
		{
			// Unregistering first keeps later rebuilds from rebinding a disposed locator;
			// Rebind(null) then disposes its views.
			m_Provider.m_ActiveSubviews.Remove(this);
			Rebind(null);
		}

		public void Post(string message)
		{
			foreach (var h in m_Views)
				h.Post(message);
		}
	}

	private class SourceAggregate : IDocumentTracker, IDisposable
	{
		public readonly IDocumentTracker[] sources;
		private readonly AggregateTaskSource m_Document;
		private readonly SourceMultiplexer m_Owner;

		public SourceAggregate(SourceMultiplexer owner, IDocumentTracker[] sources)
		{
			m_Owner = owner;
			this.sources = sources;
			// These subscriptions are undone in Dispose, which the owner calls before it builds a
			// replacement aggregate.
			foreach (var s in this.sources)
				s.Changed += OnSourceChanged;
			// Sources with no document are left out of the combined task holder.
			m_Document = new AggregateTaskSource(this.sources.Select(s => s.Document).Where(d => d != null).ToArray());
		}

		public IFrameInfo[] Items
		{
			// Recomputed on each access, treating a source's null item array as empty.
			get { return sources.SelectMany(s => s.Items ?? new IFrameInfo[0]).ToArray(); }
		}

		public event Action Changed;

		public ITaskHolder Document
		{
			get { return m_Document; }
		}

		public void SetTracking(bool tracking)
		{
			foreach (var h in sources)
				h.SetTracking(tracking);
		}

		public IItemAttacher GetState(DocumentPath documentPath)
		{
			// Delegates to the owner, so the locator binds to the owner's current aggregate
			// sources and registers with the owner.
			return m_Owner.CreateLocator(documentPath, null);
		}

		void OnSourceChanged()
		{
			if (Changed != null)
				Changed();
		}

		public void Dispose()
		{
			foreach (var h in sources)
				h.Changed -= OnSourceChanged;
			m_Document.Dispose();
		}

		private class AggregateTaskSource : ITaskHolder, INotifyPropertyChanged, IDisposable
		{
			private readonly ITaskHolder[] m_Holders;

			public AggregateTaskSource(ITaskHolder[] holders)
			{
				m_Holders = holders;
				foreach (var h in m_Holders)
					h.PropertyChanged += OnHolderPropertyChanged;
			}

			void OnHolderPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Only changes to the Task property are relayed, and they are re-raised with this
				// object as sender.
				if (e.PropertyName == "Task")
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Task"));
			}

			public IRunningTask Task
			{
				// Returns the first non-null task in holder order, or null when none is running.
				get { return m_Holders.Select(h => h.Task).FirstOrDefault(t => t != null); }
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public void Dispose()
			{
				foreach (var h in m_Holders)
					h.PropertyChanged -= OnHolderPropertyChanged;
			}
		}
	}
}
