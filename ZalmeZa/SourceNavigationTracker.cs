using System.Collections.Generic;
using ZalmeZa.Documents;

/// <summary>
/// Keeps the text moves made in each document, numbered by version, so that a position saved at
/// one version can be carried to the current text (NavigationHistory).
/// </summary>
public class SourceNavigationTracker
{
	public struct VersionMarker
	{
		public int Version;
	}

	readonly List<KeyValuePair<DocumentPath, RangeMapping>> _Mappings = new List<KeyValuePair<DocumentPath, RangeMapping>>();

	public VersionMarker GetCurrentVersion()
	{
		lock (_Mappings)
			return new VersionMarker { Version = _Mappings.Count };
	}

	public void Record(DocumentPath path, RangeMapping mapping)
	{
		lock (_Mappings)
			_Mappings.Add(new KeyValuePair<DocumentPath, RangeMapping>(path, mapping));
	}

	public List<RangeMapping> GetMappingsSince(DocumentPath path, VersionMarker version)
	{
		var result = new List<RangeMapping>();
		lock (_Mappings)
			for (int i = version.Version; i < _Mappings.Count; i++)
				if (_Mappings[i].Key.Equals(path))
					result.Add(_Mappings[i].Value);
		return result;
	}
}
