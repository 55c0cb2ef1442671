/*
 * Keeps settings as a tree of folders and settings, read and written as indented text: a line
 * ending in a colon opens a section indented one level deeper, "name = value" stores a value,
 * "name => target" stores a link, a bare name stores an empty setting, and a line starting with
 * '#' is a comment. Load runs SettingsParser over the file's lines, WriteTo renders through
 * JsonWriter with one tab per level, and SettingLinkResolver follows links to a final value.
 * MergeWith builds a new tree holding only what differs from another tree.
 */
using MeldeTia;
using MeldeTia.Text;
using System;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.IO;
using System.Linq;


public partial class SettingsTree
{
	/// <summary>
	/// Kept as SettingsRoot so the parser can call AddSetting on it; callers see it only as a
	/// VirtualFolder.
	/// </summary>
	private readonly SettingsRoot _root;

	public VirtualFolder Root => _root;


	public SettingsTree(bool shortenCommonPrefixingSections = false)
	{
		_root = new SettingsRoot(shortenCommonPrefixingSections);
	}

	void WriteChildren(IEnumerable<IVirtualPathElement> elements, JsonWriter output, CaptureFlags priority)
	{
		// Only the Enabled bit of priority is checked: when set, children are sorted by name
		// ignoring case, otherwise they keep the folder's own order.
		if ((priority & CaptureFlags.Enabled) != 0)
			elements = elements.OrderBy(i => i.NameOnly, StringComparer.OrdinalIgnoreCase);

		foreach (var element in elements)
		{
			// A nameless element is skipped together with all its children.
			if (string.IsNullOrEmpty(element.NameOnly))
				continue;

			// A setting writes one line, an element with children writes "name:" and recurses one
			// level deeper, and any other element writes nothing.
			if (element is SettingElement item)
			{
				item.WriteSetting(output);
			}
			else if (element is IVirtualItemWithChildren)
			{
				output.WriteLine(element.NameOnly + ":");
				using (output.IndentScope())
					WriteChildren(((IVirtualItemWithChildren)element).DirectChildren, output, priority);
			}
		}
	}

	public void WriteTo(Stream stream, CaptureFlags priority = CaptureFlags.None, string header = null)
	{
		JsonWriter log = new JsonWriter();
		// The header is written with a leading '#', which the parser skips as a comment when the
		// file is loaded again.
		if (header != null)
			log.WriteLine("#" + header);
		WriteChildren(Root.DirectChildren, log, priority);
		log.WriteTo(stream);
	}

	public void SaveToFile(string fileName, CaptureFlags priority = CaptureFlags.None, string header = null)
	{
		using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			WriteTo(fs, priority, header);
	}

	public static VirtualPathElement CreateElement(string value, bool isLink = false)
	{
		// A null value throws here; CreateEmptyElement is the way to get a null-valued setting,
		// which is written as a bare name.
		return new SettingElement(value ?? throw new Exception("Missing setting value"), isLink);
	}

	public static VirtualPathElement CreateEmptyElement()
	{
		return new SettingElement(null, false);
	}

	public static SettingsTree Load(string fileName, bool shortenCommonPrefixingSections = false)
	{
		string[] lines = File.ReadAllLines(fileName);
		return new SettingsParser(fileName, lines, shortenCommonPrefixingSections).Parse();
	}

	public void SetValue(string path, string value)
	{
		Root.RegisterElementRecursively(path, CreateElement(value, false), VirtualFolder.ElementReplacementPolicy.Throw);
	}

	public void SetValueIfNotNull(string path, string value)
	{
		if (value == null)
			return;
		Root.RegisterElementRecursively(path, CreateElement(value, false), VirtualFolder.ElementReplacementPolicy.Replace);
	}

	public void CopyFrom(SettingsTree other)
	{
		CopyChildren(other.Root, Root, null);
	}

	/// <summary>
	/// Copies source into target, creating subfolders as needed. A null baseline copies every
	/// setting; otherwise a setting is copied only when the baseline lacks it or differs in value
	/// or link flag, and a target folder left empty is removed. For example, source a=1, b=2
	/// against baseline a=1, b=3 copies only b=2. Any element that is neither a folder nor a
	/// setting throws.
	/// </summary>
	static void CopyChildren(VirtualFolder source, VirtualFolder target, VirtualFolder baseline)
	{
		foreach (var element in source.DirectChildren)
		{
			if (element is VirtualFolder folder)
			{
				var targetFolder = target.ProvideSubfolder(folder.NameOnly);
				var baselineFolder = baseline?.LookupOutermostElementForPath<VirtualFolder>(folder.NameOnly, out var len);
				CopyChildren(folder, targetFolder, baselineFolder);
				if (baseline != null && !targetFolder.DirectChildren.Any())
					target.RemoveChild(targetFolder.NameOnly, targetFolder);
			}
			else if (element is SettingElement setting)
			{
				var baselineSetting = baseline?.LookupOutermostElementForPath<SettingElement>(setting.NameOnly, out var len);
				if (baselineSetting == null || baselineSetting.IsLink != setting.IsLink || baselineSetting.Value != setting.Value)
					target.RegisterElementRecursively(setting.NameOnly, setting.Clone(), VirtualFolder.ElementReplacementPolicy.Replace);
			}
			else
				throw new Exception("Don't know how to copy " + element?.ToString());
		}
	}

	public SettingsTree MergeWith(SettingsTree other)
	{
		// The result always gets shortening turned off, whatever either input used.
		SettingsTree result = new SettingsTree(false);
		CopyChildren(Root, result.Root, other.Root);
		return result;
	}

	void TransformFolderValues(VirtualFolder folder, Func<string, string> transform)
	{
		foreach (var element in folder.DirectChildren)
		{
			// The transform receives null for empty settings, and whatever it returns is stored as
			// the new value.
			if (element is SettingElement setting)
				setting.Value = transform(setting.Value);
			else if (element is VirtualFolder subfolder)
				TransformFolderValues(subfolder, transform);
		}
	}

	public void TransformValues(Func<string, string> transform)
	{
		TransformFolderValues(Root, transform);
	}

	public void RemoveEmptyFolders()
	{
		RemoveEmptySubfolders(Root);
	}

	static void RemoveEmptySubfolders(VirtualFolder folder)
	{
		// The loop runs over a snapshot so children can be removed while iterating.
		foreach (var element in folder.DirectChildren.ToArray())
		{
			if (element is VirtualFolder subfolder)
			{
				RemoveEmptySubfolders(subfolder);
				// Recursing first lets a folder whose only content is an empty folder become empty
				// and be removed too; the root itself is never removed.
				if (!subfolder.DirectChildren.Any())
					folder.RemoveChild(subfolder.NameOnly, subfolder);
			}
		}
	}

	class SettingsRoot : OrderedVirtualFolder
	{
		public SettingsRoot(bool shortenCommonPrefixingSections, string nameOnly = null) : base(shortenCommonPrefixingSections, nameOnly)
		{
		}

		public void AddSetting(string name, string value, bool resolveLinks = false)
		{
			this.RegisterOrdered(name, new SettingElement(value, resolveLinks));
		}
	}

	/// <summary>
	/// A value plus a link flag; the name comes from the base element and is empty at construction,
	/// so Clone copies only value and flag and the name is supplied again when the clone is
	/// registered.
	/// </summary>
	class SettingElement : VirtualPathElement, ISettingElement
	{
		private string _value;
		private bool _isLink;

		public string Value
		{
			get => _value;
			set => _value = value;
		}

		public bool IsLink
		{
			get => _isLink;
			set => _isLink = value;
		}

		public string Name => NameOnly;

		public SettingElement Clone()
		{
			return new SettingElement(Value, IsLink);
		}

		public SettingElement(string value, bool isLink = false) : base(null)
		{
			Value = value;
			IsLink = isLink;
		}

		/// <summary>
		/// Null or empty values write a bare name, which reloads as a null value; links write
		/// "=&gt;", which the parser reads as '=' followed by a value starting with '&gt;'.
		/// </summary>
		internal void WriteSetting(JsonWriter log)
		{
			if (string.IsNullOrEmpty(Value))
				log.WriteLine(NameOnly);
			else if (IsLink)
				log.WriteLine(NameOnly + " => " + Value);
			else
				log.WriteLine(NameOnly + " = " + Value);
		}
	}



	/// <summary>
	/// One line cursor is shared by all recursive ParseLines calls, so a nested section consumes
	/// its own lines and the caller resumes at the first line it did not take.
	/// </summary>
	class SettingsParser
	{
		readonly string[] _lines;
		readonly bool _shortenCommonPrefixingSections;
		int _curLine;
		string _fileName;

		public SettingsParser(string fileName, string[] lines, bool shortenCommonPrefixingSections)
		{
			_fileName = fileName;
			_lines = lines;
			_shortenCommonPrefixingSections = shortenCommonPrefixingSections;
		}

		public SettingsTree Parse()
		{
			SettingsTree ret = new SettingsTree(_shortenCommonPrefixingSections);
			ParseLines(ret._root, null);
			return ret;
		}

		/// <summary>
		/// The first content line fixes this level's indent, which must extend the header's indent
		/// in maxIndent. Later lines must match it exactly; a shorter indent that is a prefix of it
		/// ends the level without consuming the line, and any other indent throws. For example,
		/// after "colors:" and "\tfg = 1", a line "bg = 2" returns to the root, which reads it.
		/// </summary>
		void ParseLines(SettingsRoot parent, string maxIndent)
		{
			string indent = null;
			while (_curLine < _lines.Length)
			{
				// Trailing whitespace is removed so whitespace-only lines are skipped and a
				// trailing space cannot hide a closing colon; only a '#' in the very first column
				// marks a comment.
				string curText = _lines[_curLine].TrimEnd();
				if (curText.Length == 0 || curText[0] == '#')
				{
					_curLine ++;
					continue;
				}

				string newIndent = LineTokenizer.GetLeadingWhitespace(curText);
				if (indent == null)
				{
					// A first line at or above the header's own indent means the section is empty.
					if (maxIndent != null && maxIndent.StartsWith(newIndent))
						return;
					if (!newIndent.StartsWith(maxIndent ?? ""))
						throw new ThemeParseException(_fileName, _curLine, "Inconsistent theme indent: " + curText);
					indent = newIndent;
				}
				else if (newIndent != indent)
				{
					if (indent.StartsWith(newIndent))
						return;
					throw new ThemeParseException(_fileName, _curLine, "Inconsistent line indent: " + curText);
				}

				var text = curText.Substring(newIndent.Length);
				// The cursor moves past the line before any recursion, so a nested call starts on
				// the line after the header.
				_curLine++;

				if (text.EndsWith(":"))
				{
					// TrimEnd removes every trailing colon, so "colors::" names the section
					// "colors".
					SettingsRoot section = new SettingsRoot(_shortenCommonPrefixingSections, text.TrimEnd(':'));
					parent.RegisterElementRecursively(new[] { section.NameOnly }, section, VirtualFolder.ElementReplacementPolicy.Throw);
					ParseLines(section, newIndent);
				}
				else
				{
					// The split is at the first '=', so "size = 12" gives name "size" and value
					// "12", and "fg => base\text" gives a link to "base\text"; with no '=' the
					// whole text becomes a name with a null value.
					int idx = text.IndexOf('=');
					if (idx < 0)
						parent.AddSetting(text, null);
					else
					{
						string name = text.Substring(0, idx).Trim();
						string value = text.Substring(idx + 1).Trim();
						if (value.StartsWith(">"))
							parent.AddSetting(name, value.Substring(1).Trim(), true);
						else
							parent.AddSetting(name, value);
					}
				}
			}
		}
	}

	public interface ISettingElement
	{
		string Name { get; }
		string Value { get; set; }
		bool IsLink { get; set; }
	}

	/// <summary>
	/// Follows links from a path until it reaches a setting that is not a link and returns that
	/// setting's value, which may be null.
	/// </summary>
	public class SettingLinkResolver
	{
		SettingsTree _theme;
		public SettingLinkResolver(SettingsTree theme)
		{
			_theme = theme;
		}


		public string Resolve(string path)
		{
			HashSet<string> forbidden = null;
			ISettingElement link;
			while (true)
			{
				link = _theme.Root.LookupOutermostElementForPath<ISettingElement>(path, out var  len);
				// Each step must resolve the whole path; a missing element or a partial match
				// throws.
				if (link == null || len != path.Length)
					throw new Exception("Invalid setting link: " + path);
				if (!link.IsLink)
					break;

				if (forbidden == null)
					forbidden = new HashSet<string>();
				// Every link target is recorded, so a => b with b => a throws when b is reached a
				// second time.
				if (forbidden.Contains(link.Value))
					throw new Exception("Found an infinite setting loop link involving " + path);
				forbidden.Add(link.Value);
				path = link.Value;
			}

			return link.Value;
		}
	}
}

/// <summary>
/// Parse error that carries the file name and the zero-based line index where parsing stopped.
/// </summary>
public class ThemeParseException : Exception
{
	private readonly string _fileName;
	private readonly int _line;

	public string File => _fileName;
	public int Line => _line;

	public ThemeParseException(string fileName, int line, string message) : base(message)
	{
		_fileName = fileName;
		_line = line;
	}

	public override string ToString()
	{
		// The stored index is zero-based, so a failure on the third line shows as "(file, 3):
		// message".
		return $"({File}, {Line + 1}): {Message}";
	}
}
