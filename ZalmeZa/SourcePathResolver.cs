using System.Collections.Generic;

/// <summary>
/// The source files of a module, by the indexes that its symbol tables' SourceFile values hold
/// once remapped.
/// </summary>
public class SourcePathResolver
{
	readonly Dictionary<uint, string> _Paths = new Dictionary<uint, string>();

	public void Register(int index, string path)
	{
		lock (_Paths)
			_Paths[(uint)index] = path;
	}

	/// <summary>
	/// The first index after all the registered ones: where the files of the next unit start.
	/// </summary>
	public int NextIndex
	{
		get
		{
			lock (_Paths)
			{
				int next = 0;
				foreach (uint index in _Paths.Keys)
					if (index != uint.MaxValue && index + 1 > next)
						next = (int)index + 1;
				return next;
			}
		}
	}

	/// <summary>
	/// Every registered file, by its index.
	/// </summary>
	public KeyValuePair<uint, string>[] GetAll()
	{
		lock (_Paths)
			return new List<KeyValuePair<uint, string>>(_Paths).ToArray();
	}

	public string GetPath(SourceFile file)
	{
		string path;
		lock (_Paths)
			_Paths.TryGetValue(file.Index, out path);
		return path;
	}

	/// <summary>
	/// The form in which paths are compared: forward slashes, no "." or ".." parts, lower case.
	/// </summary>
	public static string Normalize(string path)
	{
		if (path == null)
			return null;
		var parts = new List<string>();
		string[] split = path.Replace('\\', '/').Split('/');
		for (int i = 0; i < split.Length; i++)
		{
			if (split[i] == "." || (split[i] == "" && i > 0 && i < split.Length - 1))
				continue;
			if (split[i] == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
				parts.RemoveAt(parts.Count - 1);
			else
				parts.Add(split[i]);
		}
		return string.Join("/", parts).ToLowerInvariant();
	}
}
