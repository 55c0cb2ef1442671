/*
 * Reads and writes an installation folder on disk. Each installed version lives in a subfolder
 * named after its version, and that subfolder holds a key=value summary with the version and the
 * executable name. A version file in the root records the main version. InstalledVersion writes a
 * summary, VersionEntry reads one back, and both go through the private KeyValueFile, which loads
 * a whole file into a dictionary and rewrites the whole file on Save.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;

using SICO = System.Collections.Generic;

/// <summary>
/// Provides (normal file-based) access to the versions stored in an installation folder and to the file naming the main one
/// </summary>
public class InstallFolder
{
	public InstallFolder(string p)
	{
		rootPath = p;
	}

	public string RootPath => rootPath;
	readonly string rootPath;

	const string SummaryFileName = "DravidorProductSummary.txt";
	const string VersionFileName = "version.txt";

	public string MainVersion
	{
		get
		{
			try
			{
				// Any failure gives null, as does a missing file or a missing 'main' key; App
				// treats null as no previous default.
				var settings = KeyValueFile.Load(Path.Combine(rootPath, VersionFileName));
				return settings.Get("main");
			}
			catch
			{
				return null;
			}
		}
		set
		{
			// The file is reloaded first so keys other than 'main' survive the rewrite; unlike the
			// getter, I/O errors propagate.
			var settings = KeyValueFile.Load(Path.Combine(rootPath, VersionFileName));
			settings.Set("main", value);
			settings.Save();
		}
	}

	public VersionEntry[] Versions
	{
		get
		{
			var l = new SICO.List<VersionEntry>();
			foreach (var folder in Directory.GetDirectories(rootPath))
			{
				var name = Path.GetFileName(folder);
				Version v;
				if (Version.TryParse(name, out v))
					try
					{
						l.Add(new VersionEntry(this, name));
					}
					catch
					{
					}
			}
			return l.ToArray();
		}
	}

	public InstalledVersion CreateEntry(string ver, string execName) => new InstalledVersion(this, ver, execName);

	public static void DeleteVersionFile(string rootFolder)
	{
		if (File.Exists(Path.Combine(rootFolder, VersionFileName)))
			File.Delete(Path.Combine(rootFolder, VersionFileName));
	}

	public VersionEntry GetVersion(string ver, bool andCheckDefault)
	{
		VersionEntry vd = new VersionEntry(this, ver);
		// Without the check, the entry is returned even if its folder or summary file does not
		// exist.
		if (andCheckDefault)
			try
			{
				if (vd.Version != ver)
					return null;
				if (vd.ExecutablePath == null || ! File.Exists(vd.ExecutablePath))
					return null;
			}
			catch
			{
				return null;
			}
		return vd;
	}

	class KeyValueFile
	{
		readonly string path;

		public
static KeyValueFile Load(string fl)
		{
			var r = new KeyValueFile(fl);
			if (File.Exists(fl))
			{
				foreach (var line in File.ReadAllLines(fl))
				{
					// The split is at the first '=', so 'a=b=c' gives key 'a' and value 'b=c'; a
					// line with no '=', or one that starts with '=', is ignored.
					var n = line.IndexOf('=');
					if (n > 0)
					{
						var k = line.Substring(0, n).Trim();
						var v = line.Substring(n + 1).Trim();
						// Empty keys or values are dropped, and a repeated key keeps its last
						// value.
						if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v))
							r.Set(k, v);
					}
				}
			}
			return r;
		}

		SICO.Dictionary<string, string> values = new SICO.Dictionary<string, string>();

		public
KeyValueFile(string fl) => path = fl;

		public void Save()
		{
			// A KeyValueFile with no path is never written; otherwise the file is replaced by the
			// dictionary's current contents.
			if (! string.IsNullOrEmpty(path))
				using (var sw = new StreamWriter(path))
					foreach (var kv in values)
						sw.WriteLine(kv.Key + "=" + kv.Value);
		}

		public void Set(string k, string v) { values[k] = v; }
		public string Get(string k) => values.TryGetValue(k, out var v) ? v : null;
	}

	public class InstalledVersion
	{
		public readonly string Version;
		readonly string exeName;
		public readonly string folder;
		public readonly InstallFolder owner;

		public string ExePath
		{
			get { return Path.Combine(folder, exeName); }
		}

		public InstalledVersion(InstallFolder tr, string ver, string execName)
		{
			owner = tr;
			Version = ver;
			exeName = execName;
			folder = Path.Combine(tr.rootPath, ver);
		}

		public void WriteSummary()
		{
			var settings = KeyValueFile.Load(Path.Combine(folder, SummaryFileName));
			settings.Set("version", Version);
			settings.Set("exe", exeName);
			settings.Save();
		}
	}

	public class VersionEntry
	{
		readonly KeyValueFile summary;
		public readonly string Folder;
		public readonly string Name;

		public VersionEntry(InstallFolder tr, string ver)
		{
			Folder = Path.Combine(tr.rootPath, ver);
			Name = ver;
			summary = KeyValueFile.Load(Path.Combine(Folder, SummaryFileName));
		}

		public string Version => summary.Get("version");
		public string ExeName => summary.Get("exe");

		public string ExecutablePath
		{
			get
			{
				var n = ExeName;
				if (n != null)
					return Path.Combine(Folder, n);
				return null;
			}
		}

		public bool PreventsAutoCleanup
		{
			get { return File.Exists(Path.Combine(Folder, "PreventAutoCleanup.txt")); }
		}
	}
}
