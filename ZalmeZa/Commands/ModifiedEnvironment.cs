/*
 * Holds a set of environment variable assignments plus a list of setup files, and converts it to
 * and from several text forms: a '|'-joined string with '<'-prefixed setup files, a newline-joined
 * string, string arrays and dictionaries. Merge combines two sets, letting right-hand values
 * override left-hand ones and optionally embed them. Set updates or appends a single variable.
 * NamedEnvironment and ExpandedEnvironment derive from it, and ToCanonicalType turns those back
 * into the base type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZalmeZa.Commands
{
	/// <summary>
	/// Represents environment modification to be applied before launching the tool.
	/// </summary>
	public class ModifiedEnvirionment
	{
		public class Record
		{
			public string VariableName;
			public string Value;

			public string ValueWithLinuxSyntax => Value.MakeHostAgnosticShellCommandLine();

			public override string ToString()
			{
				return string.Format("{0}={1}", VariableName, Value);
			}

			public Record()
			{
			}

			public Record(string name, string value)
			{
				VariableName = name;
				Value = value;
			}

			public Record(Record r) : this(r.VariableName, r.Value)
			{
			}

			/// <summary>
			/// Splits at the first '=' only and trims both sides, so ' PATH = a=b ' gives name
			/// 'PATH' and value 'a=b'; text without '=' becomes a name with an empty value.
			/// </summary>
			public static Record FromString(string str)
			{
				int idx = str.IndexOf('=');
				if (idx == -1)
					return new Record { VariableName = str.Trim(), Value = "" };
				else
					return new Record { VariableName = str.Substring(0, idx).Trim(), Value = str.Substring(idx + 1).Trim() };
			}
		}

		/// <summary>
		/// List of environment variables and their target values.
		/// </summary>
		public List<Record> Records = new List<Record>();
		public List<string> EnvironmentSetupFiles;

		public bool IsEmpty => Records.IsNullOrEmpty() && EnvironmentSetupFiles.IsNullOrEmpty();
		/// <summary>
		/// Copies every record and the setup file list, so changing the clone leaves this instance
		/// untouched.
		/// </summary>
		public ModifiedEnvirionment Clone()
		{
			var records = new List<Record>();
			foreach (var r in Records)
				records.Add(new Record(r));
			return new ModifiedEnvirionment { Records = records, EnvironmentSetupFiles = EnvironmentSetupFiles == null ? null : new List<string>(EnvironmentSetupFiles) };
		}

		public ModifiedEnvirionment()
		{
		}

		/// <summary>
		/// Reads the arguments as alternating name and value; the loop bound drops an unpaired last
		/// argument, so ('A', '1', 'B') yields only A=1.
		/// </summary>
		public ModifiedEnvirionment(params string[] pairsValueKey)
		{
			for (int i = 0; i < pairsValueKey.Length - 1; i += 2)
			{
				Records.Add(new Record { VariableName = pairsValueKey[i], Value = pairsValueKey[i + 1] });
			}
		}

		/// <summary>
		/// Writes the form TestConversionFromSingleString reads back; a name or value holding '|'
		/// would split into extra pieces when read back.
		/// </summary>
		public override string ToString()
		{
			List<string> records = new List<string>();
			foreach (var r in Records)
				records.Add(r.ToString());
			if (EnvironmentSetupFiles != null)
			{
				foreach (var s in EnvironmentSetupFiles)
					records.Add("<" + s);
			}
			return string.Join("|", records.ToArray());
		}

		/// <summary>
		/// Create an environment record from a string like 'PATH=Z:\C\Cygwin\bin;Z:\C\Cygwin\usr\bin'
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static ModifiedEnvirionment FromSingleString(string str)
		{
			// The success flag is dropped, so pieces that fail to parse are silently left out.
			TestConversionFromSingleString(str, out var results);
			return results;
		}

		/// <summary>
		/// A null or empty string yields an empty instance and true. Each '|'-separated piece
		/// splits at its first '=' without trimming. A piece with no '=' is a setup file if it
		/// starts with '&lt;'; otherwise it makes the result false, though parsing continues. For
		/// 'A=1|&lt;setup.sh|junk' the method returns false with one record and one setup file.
		/// </summary>
		public static bool TestConversionFromSingleString(string str, out ModifiedEnvirionment record)
		{
			record = new ModifiedEnvirionment();
			if (string.IsNullOrEmpty(str))
				return true;

			bool success = true;
			foreach (string pair in str.Split('|'))
			{
				int idx = pair.IndexOf('=');
				if (idx == -1)
				{
					if (pair.StartsWith("<"))
					{
						if (record.EnvironmentSetupFiles == null)
							record.EnvironmentSetupFiles = new List<string>();
						record.EnvironmentSetupFiles.Add(pair.Substring(1));
					}
					else
						success = false;
					continue;
				}

				string name = pair.Substring(0, idx);
				string value = pair.Substring(idx + 1);

				record.Records.Add(new Record { VariableName = name, Value = value });
			}

			return success;
		}

		/// <summary>
		/// Creates an environment record from a <see cref="System.Diagnostics.ProcessStartInfo.EnvironmentVariables"/> dictionary.
		/// </summary>
		/// <param name="dict"></param>
		/// <returns></returns>
		public static ModifiedEnvirionment FromDictionary(Dictionary<string, string> dict)
		{
			ModifiedEnvirionment result = new ModifiedEnvirionment();
			if (dict == null)
				return result;
			foreach (var kv in dict)
			{
				result.Records.Add(new Record { VariableName = kv.Key, Value = kv.Value });
			}
			return result;
		}

		/// <summary>
		/// Converts the environment record to a list of key/value pairs.
		/// </summary>
		/// <returns></returns>
		public List<KeyValuePair<string, string>> ToKeyValueList()
		{
			List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
			foreach (Record r in Records)
				result.Add(new KeyValuePair<string, string>(r.VariableName, r.Value));
			return result;
		}

		/// <summary>
		/// Converts the environment record to an array of strings like :
		/// [
		///		"PATH=Z:\C\Cygwin\bin;Z:\C\Cygwin\usr\bin",
		///		"HOMECYGWIN=Z:\C\Cygwin"
		/// ]
		/// </summary>
		/// <returns></returns>
		public string[] ToStringArray()
		{
			return Records.Select(r => r.ToString()).ToArray();
		}

		public static ModifiedEnvirionment FromStringArray(string[] strings)
		{
			// A null array gives null here, whereas FromDictionary turns null into an empty
			// instance.
			if (strings == null)
				return null;
			return new ModifiedEnvirionment() { Records = strings.Select(str => Record.FromString(str)).ToList() };
		}

		/// <summary>
		/// Only the first record whose name matches exactly, case included, is updated; otherwise
		/// the pair is appended.
		/// </summary>
		public void Set(string name, string value)
		{
			foreach (var r in Records)
			{
				if (r.VariableName == name)
				{
					r.Value = value;
					return;
				}
			}
			Records.Add(new Record(name, value));
		}

		/// <summary>
		/// When either side is null the other is returned as is, not copied.
		/// </summary>
		public static ModifiedEnvirionment Merge(ModifiedEnvirionment left, ModifiedEnvirionment right, bool recursive = true)
		{
			if (left == null)
				return right;
			if (right == null)
				return left;
			// Maps each name to its slot in the result, so a right-hand record replaces the
			// left-hand one in place and the left order is kept; if left repeats a name, the last
			// slot is the one replaced.
			Dictionary<string, int> indices = new Dictionary<string, int>();
			var result = new ModifiedEnvirionment();
			foreach (var r in left.Records)
			{
				indices[r.VariableName] = result.Records.Count;
				result.Records.Add(new Record(r));
			}
			foreach (var r in right.Records)
			{
				if (indices.TryGetValue(r.VariableName, out var idx))
				{
					var l = result.Records[idx].Value;
					var replaced = new Record(r);
					// References to the variable's own name in %NAME% or ${NAME} form are replaced
					// by the left value, so left PATH=/a and right PATH=/b:${PATH} give
					// PATH=/b:/a.
					if (recursive)
					{
						replaced.Value = replaced.Value.Replace("%" + r.VariableName + "%", l);
						replaced.Value = replaced.Value.Replace("${" + r.VariableName + "}", l);
					}
					result.Records[idx] = replaced;
				}
				else
					result.Records.Add(new Record(r));
			}

			// When only one side has setup files, that list itself is shared with the result; when
			// both do, a new list holds left's files followed by right's.
			if (left.EnvironmentSetupFiles == null)
				result.EnvironmentSetupFiles = right.EnvironmentSetupFiles;
			else if (right.EnvironmentSetupFiles == null)
				result.EnvironmentSetupFiles = left.EnvironmentSetupFiles;
			else
			{
				result.EnvironmentSetupFiles = new List<string>();
				result.EnvironmentSetupFiles.AddRange(left.EnvironmentSetupFiles);
				result.EnvironmentSetupFiles.AddRange(right.EnvironmentSetupFiles);
			}

			return result;
		}

		/// <summary>
		/// Only the records are written; setup files are not part of this form.
		/// </summary>
		public string ToMultiLineString()
		{
			return string.Join("\n", ToStringArray());
		}

		/// <summary>
		/// Each line goes through Record.FromString, and lines whose trimmed name is empty, such as
		/// blank lines, are skipped.
		/// </summary>
		public static ModifiedEnvirionment FromMultiLineString(string str)
		{
			if (str == null)
				return null;

			ModifiedEnvirionment env = new ModifiedEnvirionment();
			foreach (var line in str.Split('\n'))
			{
				var r = Record.FromString(line);
				if (!string.IsNullOrEmpty(r.VariableName))
					env.Records.Add(r);
			}

			return env;
		}

		public static ModifiedEnvirionment ForceEnglishLanguage
		{
			get
			{
				return FromSingleString("LANG=en_US.UTF-8");
			}
		}

		/// <summary>
		/// Converts this instance or its descendants to its canonical type to avoid over-the-air serialization issues.
		/// </summary>
		/// <returns></returns>
		public ModifiedEnvirionment ToCanonicalType()
		{
			// The copy it makes shares its lists with this instance.
			if (GetType() != typeof(ModifiedEnvirionment))
				return new ModifiedEnvirionment { EnvironmentSetupFiles = EnvironmentSetupFiles, Records = Records };
			else
				return this;
		}
	}

	/// <summary>
	/// ToString returns only Name, so it no longer gives the '|' form the base class writes.
	/// </summary>
	public class NamedEnvironment : ModifiedEnvirionment
	{
		public string Name { get; set; }
		public override string ToString() => Name;
	}

	public class ExpandedEnvironment : ModifiedEnvirionment
	{
	}
}
