/// <summary>
/// A reference identified by key, together with either an index and an optional document target, or
/// a reference source. Fields a constructor does not set keep their defaults.
/// </summary>
public class LocatedReference
{
	public readonly DocumentTarget Document;
	readonly IReferenceSource _source;
	readonly string _key;
	readonly int _index;

	public LocatedReference(string key, int index, DocumentTarget document) : this(key, index)
	{
		Document = document;
	}

	public LocatedReference(string key, int index)
	{
		_key = key;
		_index = index;
	}

	public LocatedReference(string key, IReferenceSource source)
	{
		_key = key;
		_source = source;
	}

	public IReferenceSource Source => _source;
	public string Key => _key;
	public int Index => _index;
}
