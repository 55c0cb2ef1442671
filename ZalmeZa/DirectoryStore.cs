/*
 * Keeps a directory of XML files, one object per file, loading each through XmlSerializationHelper
 * and recording its path in SavedFileName so that a later save rewrites the same file.
 * ReadAllItems scans for files ending in the extension, and ToArray orders the loaded objects
 * newest first by last write time. New objects get a file name from nameFunc with the listed
 * characters replaced. Read failures go to the optional error handler or, in TryLoad, turn into a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using JetBrains.Annotations;
using MeldeTia.Tools;

public class DirectoryStore<T1> where T1 : XmlSerializationHelper.SerializableObjectWithFileNameTracking
{
	public readonly string DirectoryPath;
	readonly string extension;
	readonly ErrorHandler errorHandler;
	readonly Func<T1, string> nameFunc;

	public DirectoryStore(string directoryPath, string extension, Func<T1, string> nameFunc, ErrorHandler errorHandler = null)
	{
		DirectoryPath = directoryPath;
		this.extension = extension;
		this.errorHandler = errorHandler;
		this.nameFunc = nameFunc;
	}

	XmlSerializationHelper.TimedValue<T1> LoadItem(string fileName)
	{
		// The UTC write time is taken before the load and becomes the sort key in ToArray.
		var lw = File.GetLastWriteTimeUtc(fileName);
		var obj = XmlSerializationHelper.LoadFile<T1>(fileName);
		obj.SavedFileName = fileName;
		return new XmlSerializationHelper.TimedValue<T1>(obj, lw);
	}

	public List<XmlSerializationHelper.TimedValue<T1>> ReadAllItems()
	{
		var list = new List<XmlSerializationHelper.TimedValue<T1>>();
		try
		{
			Directory.CreateDirectory(DirectoryPath);
			foreach (var file in Directory.GetFiles(DirectoryPath, "*" + extension))
				try
				{
					 list.Add(LoadItem(file));
				}
				catch(Exception e)
				{
					// A file that fails to load is reported with its path and skipped, so the
					// other files still load.
					errorHandler?.Invoke(file, e);
				}
		}
		catch (Exception e)
		{
			// Failure to create or list the directory is reported with a null path, and the items
			// loaded so far are still returned.
			errorHandler?.Invoke(null, e);
		}
		return list;
	}

	public T1[] ToArray()
	{
		var r = ReadAllItems();
		// The comparison is negated so the sort is descending: the most recently written file
		// comes first.
		r.Sort((a, b) => { var t = a.Timestamp; return -t.CompareTo(b.Timestamp); } );
		var res = new T1[r.Count];
		for (int i = 0; i < res.Length; i++)
			res[i] = r[i].Item;
		return res;
	}

	/// <summary>
	/// The dot is included, so the name "a.b/c" becomes "a_b_c" before the extension is appended.
	/// </summary>
	const string InvalidFileNameChars = "/\\@:<>*?[].";

	string GetFilePath(string name)
	{
		Directory.CreateDirectory(DirectoryPath);
		var chars = name.ToCharArray();
		for (int i = 0; i < chars.Length; i++)
			if (InvalidFileNameChars.IndexOf(chars[i]) != -1)
				chars[i] = '_';
		return Path.Combine(DirectoryPath, new string(chars) + extension);
	}

	public bool TrySave(T1 item, Action<Exception> onError)
	{
		try
		{
			// Only the first save picks a path; later saves reuse SavedFileName even if nameFunc
			// would now give another name.
			if (item.SavedFileName == null)
				item.SavedFileName = GetFilePath(nameFunc(item));
			XmlSerializationHelper.SaveFile((object)item, item.SavedFileName);
			return true;
		}
		catch (Exception e) when (onError != null)
		{
			onError(e);
			return false;
		}
	}

	public T1 TryLoad(string name)
	{
		try
		{
			// The name is mapped the same way as in TrySave; a missing or unreadable file yields
			// null.
			var s = GetFilePath(name);
			if (File.Exists(s))
				return LoadItem(s).Item;
		}
		catch
		{
		}
		return default(T1);
	}
}
